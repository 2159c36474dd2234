using System.Diagnostics;

namespace TorriFen;

/// <summary>
/// Roughly what the menu costs one frame: the time measured between Begin and End,
/// summed per frame and smoothed.
/// </summary>
public static class Perf
{
    private static readonly Stopwatch sw = new();
    private static double frameMs;
    private static double smoothMs;
    private static int lastFrame = -1;

    public static void Begin() => sw.Restart();

    public static void End()
    {
        sw.Stop();
        int f = UnityEngine.Time.frameCount;
        if (f != lastFrame)   // fold completed frames into the smoothed figure once each
        {
            // This is a moving average with weight 0.05, roughly the last 20 frames. A frame's
            // total is folded in by the first End of a later frame.
            smoothMs = smoothMs * 0.95 + frameMs * 0.05;
            frameMs = 0;
            lastFrame = f;
        }
        // Several Begin and End pairs in one frame add up. Begin restarts the stopwatch, so the
        // pairs must not nest.
        frameMs += sw.Elapsed.TotalMilliseconds;
    }

    public static string Text => $"{smoothMs:0.00} ms / frame";
}
