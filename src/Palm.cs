using System;
using System.Globalization;
using UnityEngine;

namespace TorriFen;

/// <summary>
/// Palm tracking for the holographic mode; this works out which way the palm is actually facing.
/// Different headsets rest their hands differently, so rather than assume which local axis is the
/// palm, the player records it once: whichever hand axis currently points most nearly up is taken
/// as the palm. The axis is saved as three numbers and reused after that.
/// </summary>
public static class Palm
{
    private static string raw;
    private static Vector3 axis;

    private static bool Calibrated
    {
        get
        {
            // Reparses only when the stored string changes. Otherwise the cached axis is reused.
            if (raw != S.PalmAxis.Value)
            {
                raw = S.PalmAxis.Value;
                var parts = (raw ?? "").Split(',');
                // Anything other than exactly three invariant-culture numbers gives zero, which
                // means not calibrated.
                axis = parts.Length == 3
                    && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x)
                    && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y)
                    && float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var z)
                    ? new Vector3(x, y, z) : Vector3.zero;
            }
            return axis != Vector3.zero;
        }
    }

    /// <summary>True once the player has recorded their palm's orientation.</summary>
    public static bool IsCalibrated => Calibrated;

    /// <summary>The world direction this hand's palm currently faces.</summary>
    public static Vector3 Normal(bool left)
    {
        var hand = G.Hand(left);
        if (hand == null) return Vector3.up;
        return Calibrated ? hand.TransformDirection(axis).normalized : Vector3.up;
    }

    /// <summary>Palm facing the sky, within the configured tolerance.</summary>
    public static bool IsUp(bool left)
        => !Calibrated || Vector3.Angle(Normal(left), Vector3.up) <= S.PalmAngle.Value;

    /// <summary>Palm facing the ground.</summary>
    public static bool IsDown(bool left)
        => Calibrated && Vector3.Angle(Normal(left), Vector3.up) > 120f;

    /// <summary>
    /// Records whichever hand axis currently points most nearly up as "palm up". Call with the palm
    /// held flat, facing the sky.
    /// </summary>
    public static void Calibrate(bool left)
    {
        var hand = G.Hand(left);
        if (hand == null) return;
        var candidates = new[] { Vector3.right, -Vector3.right, Vector3.up, -Vector3.up, Vector3.forward, -Vector3.forward };
        var best = Vector3.up;
        // Starts below any possible dot product, so the first candidate always sets a value.
        var bestDot = -2f;
        foreach (var a in candidates)
        {
            var d = Vector3.Dot(hand.TransformDirection(a), Vector3.up);
            if (d > bestDot)
            {
                bestDot = d;
                best = a;
            }
        }
        // Invariant culture keeps decimals as points, so the comma split in Calibrated works in
        // any locale.
        S.PalmAxis.Value = string.Format(CultureInfo.InvariantCulture, "{0},{1},{2}", best.x, best.y, best.z);
    }
}
