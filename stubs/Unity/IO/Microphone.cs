// Stand-in for UnityEngine.Microphone (Unity engine): one device fed in real time from the WAV file named by LORLARIA_MIC_WAV.
using System;
using System.IO;

namespace UnityEngine
{
    public static class Microphone
    {
        const string EnvVar = "LORLARIA_MIC_WAV";
        static AudioClip clip;
        static float[] source;      // the file at the clip's rate, mono
        static long written;        // samples written since Start
        static float startTime;
        static int rate;
        static string opened;       // the file the source was read from
        static bool looping, hooked;

        static string File => Environment.GetEnvironmentVariable(EnvVar);
        public static string[] devices => !string.IsNullOrEmpty(File) && System.IO.File.Exists(File)
            ? new[] { "WAV " + Path.GetFileName(File) } : new string[0];

        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            if (devices.Length == 0) return null;
            Open(frequency);
            clip = AudioClip.Create("Microphone", lengthSec * frequency, 1, frequency, false);
            looping = loop; written = 0;
            if (!hooked) { hooked = true; Engine.BeforeUpdate += Advance; }
            return clip;
        }

        // The device's clock: the file plays from its start at Start, or at the first level read.
        static void Open(int frequency)
        {
            source = StubAudio.Convert(StubAudio.ReadWav(File, out int fileRate, out int channels), channels, fileRate, frequency);
            rate = frequency; startTime = Time.realtimeSinceStartup; opened = File;
        }

        // Level of the last 512 samples the device heard, on the game's meter scale (RMS x 6): the Vivox self energy.
        internal static double DeviceLevel()
        {
            if (devices.Length == 0) return 0;
            if (source == null || opened != File) Open(16000);
            if (source.Length == 0) return 0;
            long at = (long)((Time.realtimeSinceStartup - startTime) * rate), n = source.Length;
            double s = 0;
            for (int i = 1; i <= 512; i++) { float v = source[((at - i) % n + n) % n]; s += v * v; }
            return Math.Min(1, Math.Sqrt(s / 512) * 6);
        }

        public static int GetPosition(string deviceName)
        {
            if (clip == null) return 0;
            int len = clip.samples;
            return looping ? (int)(written % len) : (int)Math.Min(written, len);
        }

        // Writes the samples that real time has produced since the last frame, looping the file.
        static void Advance()
        {
            if (clip == null || source.Length == 0) return;
            int len = clip.samples;
            long target = (long)((Time.realtimeSinceStartup - startTime) * rate);
            if (!looping) target = Math.Min(target, len);
            if (target <= written) return;
            if (target - written > len) written = target - len;   // more than a whole clip passed: only the last one shows
            var chunk = new float[target - written];
            for (int i = 0; i < chunk.Length; i++) chunk[i] = source[(written + i) % source.Length];
            clip.SetData(chunk, (int)(written % len));   // SetData wraps at the clip's end
            written = target;
        }
    }

    // WAV reading and format conversion shared by the microphone and Whisper stand-ins.
    internal static class StubAudio
    {
        // Interleaved samples in -1..1 from a PCM (8/16/24/32-bit) or float32 WAV.
        internal static float[] ReadWav(string path, out int rate, out int channels)
        {
            using var r = new BinaryReader(System.IO.File.OpenRead(path));
            if (new string(r.ReadChars(4)) != "RIFF") throw new InvalidDataException("not a WAV file: " + path);
            r.ReadInt32(); r.ReadChars(4);
            int format = 1, bits = 16; rate = 16000; channels = 1;
            while (r.BaseStream.Position + 8 <= r.BaseStream.Length)
            {
                string id = new string(r.ReadChars(4)); int size = r.ReadInt32();
                long next = r.BaseStream.Position + size + (size & 1);
                if (id == "fmt ")
                {
                    format = r.ReadInt16(); channels = r.ReadInt16(); rate = r.ReadInt32(); r.ReadInt32(); r.ReadInt16(); bits = r.ReadInt16();
                    if (format == -2 && size >= 26) { r.ReadInt16(); r.ReadInt16(); r.ReadInt32(); format = r.ReadInt16(); }  // WAVE_FORMAT_EXTENSIBLE
                }
                else if (id == "data")
                {
                    // Some writers leave the size at 0 or -1 for streamed output: read to the end then.
                    if (size <= 0 || next > r.BaseStream.Length) size = (int)(r.BaseStream.Length - r.BaseStream.Position);
                    var bytes = r.ReadBytes(size);
                    int step = bits / 8, n = bytes.Length / step;
                    var s = new float[n];
                    for (int i = 0, o = 0; i < n; i++, o += step)
                        s[i] = format == 3 ? BitConverter.ToSingle(bytes, o)
                             : step == 1 ? (bytes[o] - 128) / 128f
                             : step == 2 ? BitConverter.ToInt16(bytes, o) / 32768f
                             : step == 3 ? ((bytes[o] << 8 | bytes[o + 1] << 16 | bytes[o + 2] << 24) >> 8) / 8388608f
                             : BitConverter.ToInt32(bytes, o) / 2147483648f;
                    return s;
                }
                r.BaseStream.Position = next;
            }
            return new float[0];
        }

        // Averages the channels, then resamples linearly to the wanted rate.
        internal static float[] Convert(float[] interleaved, int channels, int from, int to)
        {
            var mono = interleaved;
            if (channels > 1)
            {
                mono = new float[interleaved.Length / channels];
                for (int i = 0; i < mono.Length; i++)
                {
                    float sum = 0; for (int c = 0; c < channels; c++) sum += interleaved[i * channels + c];
                    mono[i] = sum / channels;
                }
            }
            if (from == to || mono.Length == 0) return mono;
            var res = new float[(int)((long)mono.Length * to / from)];
            for (int i = 0; i < res.Length; i++)
            {
                double p = (double)i * from / to; int a = (int)p; int b = Math.Min(a + 1, mono.Length - 1);
                res[i] = (float)(mono[a] + (mono[b] - mono[a]) * (p - a));
            }
            return res;
        }
    }
}
