// Stand-in helper for UnityEngine's audio loading: decodes WAV (PCM 8/16/24/32-bit, float 32-bit), MP3 (NLayer) and Ogg Vorbis (NVorbis) to interleaved float samples.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
    internal sealed class DecodedAudio
    {
        public float[] Data;
        public int Channels, Frequency;
    }

    internal static class AudioDecode
    {
        public static DecodedAudio Decode(byte[] bytes, AudioType type)
        {
            switch (type)
            {
                case AudioType.WAV: return Wav(bytes);
                case AudioType.OGGVORBIS:
                    using (var r = new NVorbis.VorbisReader(new MemoryStream(bytes), true))
                        return ReadAll(r.Channels, r.SampleRate, r.ReadSamples);
                case AudioType.MPEG:
                    using (var m = new NLayer.MpegFile(new MemoryStream(bytes)))
                        return ReadAll(m.Channels, m.SampleRate, m.ReadSamples);
                // Unity can load AIFF and tracker modules (MOD, IT, S3M, XM), but in this stub
                // those and any other audio type except WAV, Ogg Vorbis and MPEG throw
                // InvalidDataException.
                default: throw new InvalidDataException("Unknown audio type");
            }
        }

        static DecodedAudio ReadAll(int channels, int rate, Func<float[], int, int, int> read)
        {
            var all = new List<float>();
            var buf = new float[4096 * channels];
            int n;
            while ((n = read(buf, 0, buf.Length)) > 0)
                for (int i = 0; i < n; i++) all.Add(buf[i]);
            if (all.Count == 0 || channels < 1) throw new InvalidDataException("No audio frames");
            all.RemoveRange(all.Count - all.Count % channels, all.Count % channels);
            return new DecodedAudio { Data = all.ToArray(), Channels = channels, Frequency = rate };
        }

        static DecodedAudio Wav(byte[] b)
        {
            if (b.Length < 12 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE")
                throw new InvalidDataException("Not a RIFF/WAVE file");
            int format = 0, channels = 0, rate = 0, bits = 0, p = 12;
            while (p + 8 <= b.Length)
            {
                string id = Encoding.ASCII.GetString(b, p, 4);
                int len = BitConverter.ToInt32(b, p + 4);
                if (id == "fmt ")
                {
                    format = BitConverter.ToUInt16(b, p + 8);
                    channels = BitConverter.ToInt16(b, p + 10);
                    rate = BitConverter.ToInt32(b, p + 12);
                    bits = BitConverter.ToInt16(b, p + 22);
                    if (format == 0xFFFE) format = BitConverter.ToUInt16(b, p + 32);
                }
                else if (id == "data")
                {
                    bool pcm = format == 1 && (bits == 8 || bits == 16 || bits == 24 || bits == 32), flt = format == 3 && bits == 32;
                    if (!pcm && !flt || channels < 1) throw new InvalidDataException("Unsupported WAV format");
                    int bps = bits / 8, count = Math.Min(len, b.Length - p - 8) / (bps * channels) * channels;
                    var data = new float[count];
                    for (int i = 0, o = p + 8; i < count; i++, o += bps)
                        data[i] = flt ? BitConverter.ToSingle(b, o)
                            : bits == 8 ? (b[o] - 128) / 128f
                            : bits == 16 ? BitConverter.ToInt16(b, o) / 32768f
                            : bits == 24 ? ((b[o] << 8 | b[o + 1] << 16 | b[o + 2] << 24) >> 8) / 8388608f
                            : BitConverter.ToInt32(b, o) / 2147483648f;
                    return new DecodedAudio { Data = data, Channels = channels, Frequency = rate };
                }
                p += 8 + len + (len & 1);
            }
            throw new InvalidDataException("WAV has no data chunk");
        }
    }
}
