// Stand-in for UnityEngine.AudioSource and FFTWindow: no sound device; playback advances time each frame and stops at the clip's end, one-shots are recorded, the spectrum is computed from the clip's samples.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum FFTWindow { BlackmanHarris = 5 }

    public class AudioSource : Behaviour
    {
        bool playing, paused;
        AudioClip current;

        public bool playOnAwake { get; set; } = true;
        public float spatialBlend { get; set; }
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool mute { get; set; }
        public float time { get; set; }
        public bool isPlaying => playing;

        // Every PlayOneShot call, in order (stand-in record for tests and the host).
        public readonly List<(AudioClip clip, float volumeScale)> OneShots = new List<(AudioClip, float)>();

        public AudioClip clip
        {
            get => current;
            set { if (value != current) { playing = paused = false; time = 0f; } current = value; }
        }

        public void Play()
        {
            if (playing) time = 0f;
            playing = current != null;
            paused = false;
        }

        public void Stop() { playing = paused = false; time = 0f; }
        public void Pause() { if (playing) { playing = false; paused = true; } }
        public void UnPause() { if (paused) { paused = false; playing = true; } }
        public void PlayOneShot(AudioClip clip, float volumeScale) => OneShots.Add((clip, volumeScale));

        protected internal override void StandInFrame()
        {
            if (!playing) return;
            if (current == null) { Stop(); return; }
            time += Time.unscaledDeltaTime * pitch;
            if (time < current.length) return;
            if (loop && current.length > 0f) time %= current.length;
            else Stop();
        }

        // The magnitude spectrum of the last 2 * samples.Length frames of the channel before the play position (Blackman-Harris window), scaled by volume.
        public void GetSpectrumData(float[] samples, int channel, FFTWindow window)
        {
            // The window argument is ignored. The length is not checked either, whereas Unity
            // requires a power of two from 64 to 8192, and Fft assumes a power of two.
            Array.Clear(samples, 0, samples.Length);
            if (!playing || mute || current == null || current.samples == 0) return;
            int n = samples.Length * 2, ch = current.channels, c = Math.Min(channel, ch - 1);
            var re = new double[n];
            var im = new double[n];
            double wsum = 0;
            int start = (int)(time * current.frequency) - n;
            for (int i = 0; i < n; i++)
            {
                double x = 2 * Math.PI * i / (n - 1);
                double w = 0.35875 - 0.48829 * Math.Cos(x) + 0.14128 * Math.Cos(2 * x) - 0.01168 * Math.Cos(3 * x);
                wsum += w;
                int f = start + i;
                if (loop) f = ((f % current.samples) + current.samples) % current.samples;
                if (f >= 0 && f < current.samples) re[i] = current.data[f * ch + c] * volume * w;
            }
            Fft(re, im);
            for (int k = 0; k < samples.Length; k++) samples[k] = (float)(Math.Sqrt(re[k] * re[k] + im[k] * im[k]) / wsum);
        }

        static void Fft(double[] re, double[] im)
        {
            int n = re.Length;
            for (int i = 1, j = 0; i < n; i++)
            {
                int bit = n >> 1;
                for (; (j & bit) != 0; bit >>= 1) j ^= bit;
                j ^= bit;
                if (i < j) { (re[i], re[j]) = (re[j], re[i]); (im[i], im[j]) = (im[j], im[i]); }
            }
            for (int len = 2; len <= n; len <<= 1)
            {
                double a = -2 * Math.PI / len, wr = Math.Cos(a), wi = Math.Sin(a);
                for (int i = 0; i < n; i += len)
                {
                    double cr = 1, ci = 0;
                    for (int k = 0; k < len / 2; k++)
                    {
                        int p = i + k, q = p + len / 2;
                        double tr = re[q] * cr - im[q] * ci, ti = re[q] * ci + im[q] * cr;
                        re[q] = re[p] - tr; im[q] = im[p] - ti;
                        re[p] += tr; im[p] += ti;
                        double nr = cr * wr - ci * wi; ci = cr * wi + ci * wr; cr = nr;
                    }
                }
            }
        }
    }
}
