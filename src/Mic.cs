/*
 * Holds a single looping 10-second, 16 kHz recording from the default microphone, started on first
 * use by Ensure. Level gives a throttled loudness estimate from the newest 512 samples without
 * moving the read cursor. Read hands out the samples recorded since its previous call, so Level
 * and Read can be used side by side.
 */
using UnityEngine;

namespace LorlaRia
{
    /// <summary>Microfone compartilhado: um clipe contínuo + nível pra HUD e VAD.</summary>
    public static class Mic
    {
        public const int Rate = 16000;
        const int Seconds = 10;
        static AudioClip clip;
        static int readPos;
        static float level, lastLevel;

        public static bool Running => clip != null;

        public static bool Ensure()
        {
            if (clip) return true;
            // With no devices it returns false and does not try again to start recording.
            if (Microphone.devices.Length == 0) return false;
            clip = Microphone.Start(null, true, Seconds, Rate);
            readPos = 0;
            // Gives false if Microphone.Start produced no clip.
            return clip;
        }

        /// <summary>RMS 0..1 do último pedaço.</summary>
        public static float Level
        {
            get
            {
                // Values are refreshed at most every 0.05 s, and the cached value is returned in
                // between.
                if (Time.time - lastLevel < 0.05f || !Ensure()) return level;
                lastLevel = Time.time;
                int pos = Microphone.GetPosition(null) - probe.Length;
                // Just after the ring wraps, the write position is under 512 and the previous
                // level is kept.
                if (pos < 0) return level;
                clip.GetData(probe, pos);
                float s = 0;
                foreach (float v in probe) s += v * v;
                // RMS is scaled by 6 and clamped. An RMS of 0.1 becomes 0.6, and anything above
                // about 0.167 becomes 1.
                level = Mathf.Clamp01(Mathf.Sqrt(s / probe.Length) * 6f);
                return level;
            }
        }
        static readonly float[] probe = new float[512];

        /// <summary>Lê os samples novos desde a última chamada (para o chunk do player e para o VAD).</summary>
        public static int Read(float[] into)
        {
            if (!Ensure()) return 0;
            int pos = Microphone.GetPosition(null);
            int total = clip.samples;
            int avail = pos - readPos;
            // The ring has wrapped. With total 160000, readPos 159000 and pos 1000, avail is 2000.
            if (avail < 0) avail += total;
            // Anything past the buffer's length stays unread for the next call.
            avail = Mathf.Min(avail, into.Length);
            if (avail <= 0) return 0;
            if (readPos + avail <= total)
            {
                var tmp = new float[avail];
                clip.GetData(tmp, readPos);
                System.Array.Copy(tmp, into, avail);
            }
            else
            {
                // In the wrap case above, 1000 samples come from the end of the clip and 1000 from
                // its start.
                int first = total - readPos;
                var tmp = new float[first];
                clip.GetData(tmp, readPos);
                System.Array.Copy(tmp, into, first);
                var rest = new float[avail - first];
                clip.GetData(rest, 0);
                System.Array.Copy(rest, 0, into, first, avail - first);
            }
            readPos = (readPos + avail) % total;
            return avail;
        }
    }
}
