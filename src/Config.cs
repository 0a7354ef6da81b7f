/*
 * Holds game tuning constants, player preferences and two small pieces of shared runtime state.
 * Every Settings property reads or writes PlayerPrefs on each access, so no value is cached in
 * memory and the getter's default applies until a key is first written. Some setters also apply
 * their change at once: Volume updates the audio listener, and the video setters call ApplyVideo.
 * Noise is a static event that game code raises through Emit. ChatMods stores deadlines that are
 * compared against Time.time.
 */
using UnityEngine;

namespace LorlaRia {
    /// <summary>Constantes de jogo.</summary>
    public static class Cfg {
        public const int NightGameMinutes = 480;          // 08:00 PM → 04:00 AM
        /// <summary>
        /// Uses the AutoTest override only when it is positive; zero or a negative value falls back
        /// to 840 real seconds per night.
        /// </summary>
        public static float NightSeconds => AutoTest.NightSecondsOverride > 0
            ? AutoTest.NightSecondsOverride : 840f;
        public const int MaxPlayers = 4;
        public const int FinalNight = 7;
        /// <summary>
        /// Grows the quota 35% per night, then divides by 10, rounds and multiplies back to snap it
        /// to the nearest 10: night 1 gives 400, night 3 gives 729 → 730, and night 7 gives about
        /// 2421.4 → 2420.
        /// </summary>
        public static int QuotaFor(int night) => Mathf.RoundToInt(400f * Mathf.Pow(1.35f, night - 1) / 10f) * 10;
        /// <summary>
        /// Adds two relics per night on top of a base of 14, so night 1 gets 16 and night 7 gets
        /// 28.
        /// </summary>
        public static int RelicCountFor(int night) => 14 + night * 2;

        public const float WalkSpeed = 2.8f, RunSpeed = 5.4f, CrouchSpeed = 1.5f;
        public const float VoiceRange = 22f;
        public const string TwitchClientId = "YOUR_TWITCH_CLIENT_ID"; // público (PKCE, sem secret)
    }

    public static class Settings {
        public static float Sensitivity { get => PlayerPrefs.GetFloat("sens", 0.08f); set => PlayerPrefs.SetFloat("sens", value); }
        /// <summary>
        /// The getter only reads the stored value; AudioListener.volume changes only when this
        /// setter runs.
        /// </summary>
        public static float Volume { get => PlayerPrefs.GetFloat("vol", 0.8f); set { PlayerPrefs.SetFloat("vol", value); AudioListener.volume = value; } }
        public static float MicGate { get => PlayerPrefs.GetFloat("micgate", 0.15f); set => PlayerPrefs.SetFloat("micgate", value); }
        public static bool PushToTalk { get => PlayerPrefs.GetInt("ptt", 0) == 1; set => PlayerPrefs.SetInt("ptt", value ? 1 : 0); }
        public static bool StreamerMode { get => PlayerPrefs.GetInt("streamer", 0) == 1; set => PlayerPrefs.SetInt("streamer", value ? 1 : 0); }
        public static string PlayerName { get => PlayerPrefs.GetString("name", "Primo"); set => PlayerPrefs.SetString("name", value); }
        public static string TwitchChannel { get => PlayerPrefs.GetString("twitch", ""); set => PlayerPrefs.SetString("twitch", value); }

        // Per-channel volumes
        public static float MusicVol { get => PlayerPrefs.GetFloat("v_music", 0.8f); set => PlayerPrefs.SetFloat("v_music", value); }
        public static float SfxVol { get => PlayerPrefs.GetFloat("v_sfx", 1f); set => PlayerPrefs.SetFloat("v_sfx", value); }
        public static float VoiceVol { get => PlayerPrefs.GetFloat("v_voice", 1f); set => PlayerPrefs.SetFloat("v_voice", value); }
        public static float NarratorVol { get => PlayerPrefs.GetFloat("v_narr", 1f); set => PlayerPrefs.SetFloat("v_narr", value); }

        // Video
        public static float Fov { get => PlayerPrefs.GetFloat("fov", 72f); set => PlayerPrefs.SetFloat("fov", value); }
        /// <summary>
        /// Values other than 0 or 1 fall through to the highest tier in ApplyVideo, so any
        /// out-of-range number behaves like 2.
        /// </summary>
        public static int Quality { get => PlayerPrefs.GetInt("quality", 2); set { PlayerPrefs.SetInt("quality", value); ApplyVideo(); } }
        public static bool Fullscreen { get => PlayerPrefs.GetInt("full", 1) == 1; set { PlayerPrefs.SetInt("full", value ? 1 : 0); ApplyVideo(); } }
        public static bool VSync { get => PlayerPrefs.GetInt("vsync", 1) == 1; set { PlayerPrefs.SetInt("vsync", value ? 1 : 0); ApplyVideo(); } }

        // Controls/comfort
        public static bool InvertY { get => PlayerPrefs.GetInt("invy", 0) == 1; set => PlayerPrefs.SetInt("invy", value ? 1 : 0); }
        public static bool Subtitles { get => PlayerPrefs.GetInt("subs", 1) == 1; set => PlayerPrefs.SetInt("subs", value ? 1 : 0); }

        // Gameplay (lobby only)
        public static Difficulty Difficulty { get => (Difficulty)PlayerPrefs.GetInt("diff", 1); set => PlayerPrefs.SetInt("diff", (int)value); }
        public static bool Endless { get => PlayerPrefs.GetInt("endless", 0) == 1; set => PlayerPrefs.SetInt("endless", value ? 1 : 0); }
        public static bool ShowNames { get => PlayerPrefs.GetInt("names", 1) == 1; set => PlayerPrefs.SetInt("names", value ? 1 : 0); }

        /// <summary>
        /// Re-reads the stored preferences and applies them. The render scale, MSAA and shadow
        /// values are written only when the active pipeline is a URP asset, and they change that
        /// asset itself. Tier 0 gives 0.75 scale, no MSAA and 15 m shadows; tier 1 gives 0.9, 2x
        /// and 25 m; any other tier gives 1, 4x and 35 m.
        /// </summary>
        public static void ApplyVideo() {
            QualitySettings.vSyncCount = VSync ? 1 : 0;
            Screen.fullScreenMode = Fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed;
            if (UnityEngine.Rendering.GraphicsSettings.currentRenderPipeline is UnityEngine.Rendering.Universal.UniversalRenderPipelineAsset u) {
                u.renderScale = Quality == 0 ? 0.75f : Quality == 1 ? 0.9f : 1f;
                u.msaaSampleCount = Quality == 0 ? 1 : Quality == 1 ? 2 : 4;
                u.shadowDistance = Quality == 0 ? 15f : Quality == 1 ? 25f : 35f;
            }
        }
        public static bool HouseListens { get => PlayerPrefs.GetInt("listens", 1) == 1; set => PlayerPrefs.SetInt("listens", value ? 1 : 0); }
        public static float Brightness { get => PlayerPrefs.GetFloat("bright", 0.5f); set => PlayerPrefs.SetFloat("bright", value); }
    }

    public static class Noise {
        // Emite evento de ruído com posição/raio.
        public static event System.Action<Vector3, float, bool> OnNoise; // pos, raio, viaVoz
        /// <summary>
        /// With no subscribers the null-conditional makes this a no-op; the flag lets listeners
        /// tell voice noise from other noise.
        /// </summary>
        public static void Emit(Vector3 pos, float radius, bool voice = false) => OnNoise?.Invoke(pos, radius, voice);
    }

    public static class ChatMods {
        /// <summary>
        /// Absolute Time.time deadlines: an effect stays active while the current time is below its
        /// value, so starting one for d seconds means storing Time.time + d.
        /// </summary>
        public static float DiscoUntil, BlackoutUntil, InvertUntil;
        public static bool Inverted => Time.time < InvertUntil;
        public static bool Disco => Time.time < DiscoUntil;
        /// <summary>
        /// Multipliers that stay at 1 unless other code changes them.
        /// </summary>
        public static float GravityMul = 1f, HearingMul = 1f;
    }
}
