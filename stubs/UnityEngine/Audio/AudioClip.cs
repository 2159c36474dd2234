// Stand-in for UnityEngine.AudioClip and AudioType: interleaved float samples held in memory.
using System;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, MPEG = 13, OGGVORBIS = 14, WAV = 20 }

    public class AudioClip : Object
    {
        internal float[] data;

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => (float)samples / frequency;

        /// <summary>
        /// The stream flag is ignored here, and every clip keeps all its samples in memory, unlike
        /// Unity's streamed clips.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            int n = Math.Min(data.Length, this.data.Length - offsetSamples * channels);
            Array.Copy(data, 0, this.data, offsetSamples * channels, n);
            return true;
        }

        public bool GetData(float[] data, int offsetSamples)
        {
            int n = Math.Min(data.Length, this.data.Length - offsetSamples * channels);
            Array.Copy(this.data, offsetSamples * channels, data, 0, n);
            return true;
        }
    }
}
