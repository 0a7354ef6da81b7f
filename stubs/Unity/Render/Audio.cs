// Stand-in for UnityEngine audio (Unity engine): AudioClip with a real sample buffer, AudioSource play state and settings as data, AudioListener, AudioLowPassFilter. Nothing is heard.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic = 0, Linear = 1, Custom = 2 }
    public enum AudioSourceCurveType { CustomRolloff = 0, SpatialBlend = 1, ReverbZoneMix = 2, Spread = 3 }

    public class AudioClip : Object
    {
        float[] data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            channels = Math.Max(1, channels);
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[Math.Max(0, lengthSamples) * channels] };
        }
        // Offsets are in sample frames; reads and writes wrap around the end of the clip.
        public bool GetData(float[] dest, int offsetSamples)
        {
            if (dest == null || data.Length == 0) return false;
            int start = (offsetSamples * channels) % data.Length; if (start < 0) start += data.Length;
            for (int i = 0; i < dest.Length; i++) dest[i] = data[(start + i) % data.Length];
            return true;
        }
        public bool SetData(float[] src, int offsetSamples)
        {
            if (src == null || data.Length == 0) return false;
            int start = (offsetSamples * channels) % data.Length; if (start < 0) start += data.Length;
            for (int i = 0; i < src.Length; i++) data[(start + i) % data.Length] = src[i];
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop, mute, ignoreListenerPause;
        public float pitch = 1f, spatialBlend, spread, dopplerLevel = 1f, minDistance = 1f, maxDistance = 500f;
        public AudioRolloffMode rolloffMode = AudioRolloffMode.Logarithmic;
        [SerializeField] float vol = 1f;
        bool playing; float startAt;
        readonly Dictionary<AudioSourceCurveType, AnimationCurve> curves = new Dictionary<AudioSourceCurveType, AnimationCurve>();
        public float volume { get => vol; set => vol = Mathf.Clamp01(value); }
        // True from Play until the clip's length (at pitch) has run by Time.time; looping clips play until Stop.
        public bool isPlaying => playing && clip && (loop || Time.time < startAt + clip.length / Math.Max(0.01f, Math.Abs(pitch)));
        public void Play() { playing = true; startAt = Time.time; }
        public void PlayDelayed(float delay) { playing = true; startAt = Time.time + delay; }
        public void PlayOneShot(AudioClip c, float volumeScale = 1f) { }
        public void Stop() => playing = false;
        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => curves[type] = curve;
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => curves.TryGetValue(type, out var c) ? c : null;
        // As in Unity: a temporary "One shot audio" object at the point, destroyed when the clip ends.
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position, float volume = 1f)
        {
            if (!clip) return;
            var go = new GameObject("One shot audio");
            go.transform.position = position;
            var s = go.AddComponent<AudioSource>();
            s.clip = clip; s.volume = volume; s.spatialBlend = 1f; s.Play();
            Destroy(go, clip.length);
        }
    }

    public class AudioListener : Behaviour { public static float volume = 1f; }

    public class AudioLowPassFilter : Behaviour { public float cutoffFrequency = 5000f; }
}
