/*
 * Loads audio clips from Resources by id, caches them and plays them in three ways. These are
 * positioned 3D one-shots, a single persistent narrator that also shows subtitles, and UI sounds
 * at the camera. Get picks a random clip from the id's folder, so repeated calls can sound
 * different.
 */
using System.Collections.Generic;
using UnityEngine;

namespace LorlaRia {
    public static class Sfx {
        static readonly Dictionary<string, AudioClip[]> cache = new Dictionary<string, AudioClip[]>();
        public static AudioClip Get(string id) {
            // An empty result is cached as well, so a missing id is loaded only once, and later
            // calls return null without retrying.
            if (!cache.TryGetValue(id, out var a)) cache[id] = a = Resources.LoadAll<AudioClip>("Audio/" + id);
            return a.Length > 0 ? a[Random.Range(0, a.Length)] : null;
        }
        /// <summary>One-shot 3D spatial clip (AudioSource temp). Aux channel.</summary>
        public static AudioSource At(string id, Vector3 pos, float vol = 1f, float maxDist = 25f, float pitchJitter = .08f) {
            var clip = Get(id); if (clip == null) return null;
            var go = new GameObject("sfx_" + id) { transform = { position = pos } };
            var s = go.AddComponent<AudioSource>();
            s.clip = clip; s.volume = vol * Settings.SfxVol;
            s.spatialBlend = 1f; s.rolloffMode = AudioRolloffMode.Linear;
            s.minDistance = 1.5f; s.maxDistance = maxDist; s.dopplerLevel = 0f;
            s.pitch = 1f + Random.Range(-pitchJitter, pitchJitter);
            s.Play();
            // Higher pitch shortens playback, so the lifetime is the clip length divided by pitch
            // plus a 0.1 s margin: a 2 s clip at pitch 1.08 is destroyed after about 1.95 s. The
            // 0.1 floor keeps a near-zero pitch from producing a huge lifetime.
            Object.Destroy(go, clip.length / Mathf.Max(.1f, s.pitch) + 0.1f);
            return s;
        }
        static AudioSource narrator;
        /// <summary>Narrador 2D — interrompe a fala anterior e mostra a legenda.</summary>
        public static void Voice(string id, float vol = 1f) {
            var clip = Get(id); if (clip == null) return;
            // Created on first use and kept across scene loads; ignoreListenerPause keeps speech
            // playing while the listener is paused.
            if (!narrator) { var go = new GameObject("Narrator"); Object.DontDestroyOnLoad(go); narrator = go.AddComponent<AudioSource>(); narrator.spatialBlend = 0f; narrator.ignoreListenerPause = true; }
            // Calling Stop first lets the new line cut off any line still playing.
            narrator.Stop(); narrator.clip = clip; narrator.volume = vol * Settings.NarratorVol; narrator.Play();
            Hud.Subtitle(Subtitles.For(id));
        }
        public static void VoiceOneOf(params string[] ids) => Voice(ids[Random.Range(0, ids.Length)]);
        public static void UI(string id, float vol = 0.8f) {
            var c = Get(id); if (c == null) return;
            var cam = Camera.main;
            // Plays at the world origin when there is no main camera.
            AudioSource.PlayClipAtPoint(c, cam ? cam.transform.position : Vector3.zero, vol * Settings.SfxVol);
        }
    }
}
