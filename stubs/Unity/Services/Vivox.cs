// Stand-in for Unity.Services.Vivox: login and channels succeed; the channel holds the self participant plus the
// peers other processes on this machine recorded for the same channel in the sessions folder (silent taps).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Unity.Services.Authentication;
using UnityEngine;

namespace Unity.Services.Vivox
{
    public enum VivoxInitializationState { Uninitialized, Initializing, Initialized }
    public enum ChatCapability { TextOnly, AudioOnly, TextAndAudio }
    public enum ParticipantPropertyUpdateFrequency { OnePerSecond, FivePerSecond, TenPerSecond }

    public class LoginOptions
    {
        public string DisplayName { get; set; }
        public ParticipantPropertyUpdateFrequency ParticipantUpdateFrequency { get; set; }
    }

    public interface IVivoxService
    {
        VivoxInitializationState InitializationState { get; }
        bool IsLoggedIn { get; }
        bool IsInputDeviceMuted { get; }
        event Action<VivoxParticipant> ParticipantAddedToChannel, ParticipantRemovedFromChannel;
        Task InitializeAsync();
        Task LoginAsync(LoginOptions options = null);
        Task JoinGroupChannelAsync(string channelName, ChatCapability chatCapability);
        Task LeaveAllChannelsAsync();
        void MuteInputDevice();
        void UnmuteInputDevice();
    }

    public static class VivoxService
    {
        public static IVivoxService Instance => LocalVivox.I;
    }

    public class VivoxParticipant
    {
        public string DisplayName { get; }
        public string PlayerId { get; }
        public bool IsSelf { get; }
        public string ChannelName { get; }
        public double AudioEnergy { get; private set; }
        public event Action ParticipantAudioEnergyChanged;
        public AudioSource ParticipantTapAudioSource { get; private set; }

        internal VivoxParticipant(string channel, string playerId, string displayName, bool self)
        { ChannelName = channel; PlayerId = playerId; DisplayName = displayName; IsSelf = self; }

        // Fed by the microphone stand-in for the self participant (0 until then); peers stay silent.
        internal void SetAudioEnergy(double energy)
        {
            if (energy == AudioEnergy) return;
            AudioEnergy = energy;
            ParticipantAudioEnergyChanged?.Invoke();
        }

        /// <summary>
        /// The silenceInChannelAudioMix argument is ignored. The tap's AudioSource is given no
        /// participant audio, whereas the real tap plays that participant's voice.
        /// </summary>
        public GameObject CreateVivoxParticipantTap(string gameObjectName = "", bool silenceInChannelAudioMix = true)
        {
            var go = new GameObject(string.IsNullOrEmpty(gameObjectName) ? "VivoxParticipantTap" : gameObjectName);
            ParticipantTapAudioSource = go.AddComponent<AudioSource>();
            return go;
        }
    }

    class LocalVivox : IVivoxService
    {
        internal static readonly LocalVivox I = new LocalVivox();
        public VivoxInitializationState InitializationState { get; private set; }
        public bool IsLoggedIn { get; private set; }
        public bool IsInputDeviceMuted { get; private set; }
        public event Action<VivoxParticipant> ParticipantAddedToChannel, ParticipantRemovedFromChannel;
        string displayName, playerId;
        // channel -> participants by player id (self included)
        readonly Dictionary<string, Dictionary<string, VivoxParticipant>> channels = new Dictionary<string, Dictionary<string, VivoxParticipant>>();
        long nextPoll;

        LocalVivox() { Engine.Quitting += () => { foreach (var c in channels.Keys) File.Delete(Mark(c, playerId)); }; }

        // Each joined process marks itself as <sessions folder>/voice/<channel>/<playerId> holding its display name.
        static string Dir(string channel)
        {
            var d = Environment.GetEnvironmentVariable("LORLARIA_SESSIONS");
            d = Path.Combine(string.IsNullOrEmpty(d) ? "/tmp/lorlaria-sessions" : d, "voice", channel);
            Directory.CreateDirectory(d);
            return d;
        }
        static string Mark(string channel, string id) => Path.Combine(Dir(channel), id);

        public async Task InitializeAsync() => InitializationState = VivoxInitializationState.Initialized;

        public async Task LoginAsync(LoginOptions options = null)
        {
            displayName = options?.DisplayName ?? "";
            playerId = AuthenticationService.Instance.PlayerId ?? Guid.NewGuid().ToString("N");
            IsLoggedIn = true;
        }

        /// <summary>
        /// chatCapability is ignored and no audio or text is ever sent. Only the presence mark on
        /// disk is shared with other processes.
        /// </summary>
        public async Task JoinGroupChannelAsync(string channelName, ChatCapability chatCapability)
        {
            if (!IsLoggedIn) throw new InvalidOperationException("Vivox: not logged in.");
            if (channels.ContainsKey(channelName)) return;
            if (channels.Count == 0) Engine.BeforeUpdate += Poll;
            channels[channelName] = new Dictionary<string, VivoxParticipant>();
            File.WriteAllText(Mark(channelName, playerId), displayName);
            Add(channelName, new VivoxParticipant(channelName, playerId, displayName, true));
            Sync(channelName);
        }

        public async Task LeaveAllChannelsAsync()
        {
            foreach (var (name, members) in channels.ToArray())
            {
                File.Delete(Mark(name, playerId));
                channels.Remove(name);
                // Removed events fire for every member, the self participant included, before the
                // poll hook is detached.
                foreach (var p in members.Values) ParticipantRemovedFromChannel?.Invoke(p);
            }
            Engine.BeforeUpdate -= Poll;
        }

        /// <summary>
        /// In this stub, muting only sets a flag. While it is set, Poll reports zero energy for the
        /// self participant.
        /// </summary>
        public void MuteInputDevice() => IsInputDeviceMuted = true;
        public void UnmuteInputDevice() => IsInputDeviceMuted = false;

        // Poll reports the microphone stand-in's level here each frame.
        internal static void FeedSelfEnergy(double energy)
        {
            foreach (var c in I.channels.Values)
                if (c.TryGetValue(I.playerId, out var me)) me.SetAudioEnergy(energy);
        }

        void Add(string channel, VivoxParticipant p)
        {
            channels[channel][p.PlayerId] = p;
            ParticipantAddedToChannel?.Invoke(p);
        }

        void Poll()
        {
            FeedSelfEnergy(IsInputDeviceMuted ? 0 : Microphone.DeviceLevel());   // a muted input sends nothing
            // Energy is fed every frame, but the channel folders are rescanned at most once per
            // 1000 ms of TickCount64. As a result, peers appear or leave up to about a second
            // late.
            if (Environment.TickCount64 < nextPoll) return;
            nextPoll = Environment.TickCount64 + 1000;
            foreach (var c in channels.Keys.ToArray()) Sync(c);
        }

        // Peers appear when their mark shows up and leave when it goes.
        void Sync(string channel)
        {
            var members = channels[channel];
            var marks = Directory.GetFiles(Dir(channel)).ToDictionary(f => Path.GetFileName(f), f => f);
            foreach (var (id, file) in marks)
                if (!members.ContainsKey(id))
                {
                    string name;
                    try { name = File.ReadAllText(file); } catch (IOException) { continue; }
                    Add(channel, new VivoxParticipant(channel, id, name, false));
                }
            foreach (var p in members.Values.ToArray())
                if (!p.IsSelf && !marks.ContainsKey(p.PlayerId))
                {
                    members.Remove(p.PlayerId);
                    ParticipantRemovedFromChannel?.Invoke(p);
                }
        }
    }
}
