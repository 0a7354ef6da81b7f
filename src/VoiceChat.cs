/*
 * Connects to a Vivox audio channel and places each remote voice in 3D. Join creates a runner that
 * persists across scenes, initialises and logs in if needed, and joins the channel. OnAdded and
 * OnRemoved keep the taps keyed by player id. Each LateUpdate then mutes, positions and filters
 * those taps from both players' dead flags and from line of sight. Leave destroys the taps and
 * leaves all channels.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Unity.Services.Vivox;
using UnityEngine;

namespace LorlaRia
{
    // Voz posicional: cada participante remoto ganha um tap de áudio 3D do Vivox preso à cabeça dele.
    // Fantasmas ouvem todos; vivos não ouvem fantasmas. Geometria entre a câmera e quem fala abafa a voz (low-pass 900Hz).
    // Push-to-talk (Settings.PushToTalk): mic mutado enquanto a tecla não está segurada.
    // Erros Vivox desativam a voz sem derrubar o jogo.
    public class VoiceChat : MonoBehaviour
    {
        static readonly Dictionary<string, VivoxParticipant> remotes = new();
        static readonly Dictionary<string, GameObject> taps = new();
        /// <summary>
        /// Latest audio energy of the local participant, updated by a Vivox event.
        /// </summary>
        public static float LocalEnergy;
        /// <summary>
        /// True only after a successful Join and until Leave or a failure; it gates push-to-talk
        /// and LateUpdate.
        /// </summary>
        public static bool Active;
        static string channel;
        static VoiceChat runner;

        /// <summary>
        /// The runner object survives scene loads, so LateUpdate keeps serving the taps.
        /// Participant handlers are subscribed only on the path that logs in, so later Joins while
        /// logged in do not subscribe them again. Any exception is logged and leaves voice
        /// inactive.
        /// </summary>
        public static async Task Join(string channelName)
        {
            try
            {
                if (runner == null)
                {
                    var go = new GameObject("VoiceChat");
                    DontDestroyOnLoad(go);
                    runner = go.AddComponent<VoiceChat>();
                }
                var vs = VivoxService.Instance;
                if (vs.InitializationState != VivoxInitializationState.Initialized)
                    await vs.InitializeAsync();
                if (!vs.IsLoggedIn)
                {
                    await vs.LoginAsync(new LoginOptions { DisplayName = Settings.PlayerName,
                        ParticipantUpdateFrequency = ParticipantPropertyUpdateFrequency.FivePerSecond });
                    vs.ParticipantAddedToChannel += OnAdded;
                    vs.ParticipantRemovedFromChannel += OnRemoved;
                }
                channel = channelName;
                await vs.JoinGroupChannelAsync(channelName, ChatCapability.AudioOnly);
                Active = true;
                // Applies the push-to-talk setting at once, muting the mic when the key is
                // required.
                ApplyPushToTalk(false);
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("Vivox: " + e.Message);
                Active = false;
            }
        }

        public static async Task Leave()
        {
            // Cleared first, so LateUpdate stops touching taps that are being destroyed.
            Active = false;
            foreach (var tap in taps.Values) if (tap) Destroy(tap);
            taps.Clear(); remotes.Clear();
            try { if (VivoxService.Instance != null && VivoxService.Instance.IsLoggedIn)
                  await VivoxService.Instance.LeaveAllChannelsAsync(); }
            catch (System.Exception e) { Debug.LogWarning(e.Message); }
        }

        static void OnAdded(VivoxParticipant p)
        {
            // The local participant gets no tap; only its energy is tracked.
            if (p.IsSelf) { p.ParticipantAudioEnergyChanged += () => LocalEnergy = (float)p.AudioEnergy; return; }
            remotes[p.PlayerId] = p;
            var holder = p.CreateVivoxParticipantTap("Voice_" + p.DisplayName, true);
            DontDestroyOnLoad(holder);
            var src = p.ParticipantTapAudioSource;
            // Fully 3D, with a custom rolloff over 0 to VoiceRange: full volume at the speaker,
            // 0.9 at 15%, 0.35 at 60% and silent at the range limit.
            src.spatialBlend = 1f; src.rolloffMode = AudioRolloffMode.Custom;
            src.maxDistance = Cfg.VoiceRange; src.dopplerLevel = 0f; src.spread = 40f;
            src.SetCustomCurve(AudioSourceCurveType.CustomRolloff,
                new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(0.15f, 0.9f), new Keyframe(0.6f, 0.35f), new Keyframe(1f, 0f)));
            var lpf = holder.AddComponent<AudioLowPassFilter>();
            // The cutoff starts at 22 kHz, which leaves the voice effectively unfiltered until
            // LateUpdate finds geometry in the way.
            lpf.cutoffFrequency = 22000f;
            taps[p.PlayerId] = holder;
        }
        static void OnRemoved(VivoxParticipant p)
        {
            if (taps.TryGetValue(p.PlayerId, out var t) && t) Destroy(t);
            taps.Remove(p.PlayerId); remotes.Remove(p.PlayerId);
        }

        /// <summary>
        /// Calls into Vivox only when the mute state has to change.
        /// </summary>
        public static void ApplyPushToTalk(bool keyHeld)
        {
            if (!Active) return;
            var vs = VivoxService.Instance;
            bool mute = Settings.PushToTalk && !keyHeld;
            if (mute && !vs.IsInputDeviceMuted) vs.MuteInputDevice();
            else if (!mute && vs.IsInputDeviceMuted) vs.UnmuteInputDevice();
        }

        void LateUpdate()
        {
            if (!Active || taps.Count == 0) return;
            var me = PlayerController.Local; var cam = Camera.main;
            if (me == null || cam == null) return;
            bool iGhost = me.Dead.Value;
            foreach (var kv in taps)
            {
                var tap = kv.Value; if (!tap) continue;
                var src = tap.GetComponent<AudioSource>(); var lpf = tap.GetComponent<AudioLowPassFilter>();
                var player = PlayerController.FindByAuth(kv.Key);
                // A speaker with no matching player is heard unmuted and without spatialisation.
                if (player == null) { src.mute = false; src.spatialBlend = 0f; continue; }
                bool theyGhost = player.Dead.Value;
                src.mute = theyGhost && !iGhost; // fantasma ouve vivos; vivo só ouve vivos
                // Two ghosts hear each other flat and unmuffled, at any distance.
                if (theyGhost && iGhost) { src.spatialBlend = 0f; lpf.cutoffFrequency = 22000f; continue; }
                src.spatialBlend = 1f; src.volume = Settings.VoiceVol;
                tap.transform.position = player.head.position;
                // abafa quando há geometria entre a câmera e a cabeça de quem fala
                bool muffled = Physics.Linecast(cam.transform.position, player.head.position, Layers.Env, QueryTriggerInteraction.Ignore);
                // Eases the cutoff at rate 8/s, about 13% of the gap per frame at 60 fps, so
                // occlusion fades in and out rather than snapping.
                lpf.cutoffFrequency = Mathf.Lerp(lpf.cutoffFrequency, muffled ? 900f : 22000f, Time.deltaTime * 8f);
            }
        }
    }
}
