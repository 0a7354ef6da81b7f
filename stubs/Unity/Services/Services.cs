// Stand-in for Unity Gaming Services Core, Authentication and Multiplayer: a local profile, an anonymous player id
// kept on disk per profile, and sessions recorded as code -> loopback address files instead of the Relay.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Unity.Services.Core;
using UnityEngine;

namespace Unity.Services.Core
{
    public enum ServicesInitializationState { Uninitialized, Initializing, Initialized }

    public class InitializationOptions
    {
        internal string Profile = "default";
        public InitializationOptions SetProfile(string profile) { Profile = profile; return this; }
    }

    public static class UnityServices
    {
        internal static string Profile = "default";
        public static ServicesInitializationState State { get; private set; }
        public static async Task InitializeAsync(InitializationOptions options = null)
        {
            Profile = options?.Profile ?? "default";
            // The state jumps straight to Initialized without contacting any service. The chosen
            // profile only names the local id file.
            State = ServicesInitializationState.Initialized;
        }
    }
}

namespace Unity.Services.Authentication
{
    public interface IAuthenticationService
    {
        bool IsSignedIn { get; }
        string PlayerId { get; }
        Task SignInAnonymouslyAsync();
    }

    public static class AuthenticationService
    {
        public static IAuthenticationService Instance { get; } = new LocalAuthentication();
    }

    // The anonymous id lives in persistentDataPath/auth-<profile>.id, so a profile keeps its id across runs.
    class LocalAuthentication : IAuthenticationService
    {
        public bool IsSignedIn { get; private set; }
        public string PlayerId { get; private set; }
        public async Task SignInAnonymouslyAsync()
        {
            Directory.CreateDirectory(Application.persistentDataPath);
            var file = Path.Combine(Application.persistentDataPath, "auth-" + UnityServices.Profile + ".id");
            var id = File.Exists(file) ? File.ReadAllText(file).Trim() : "";
            if (id.Length == 0) File.WriteAllText(file, id = Guid.NewGuid().ToString("N"));
            PlayerId = id;
            IsSignedIn = true;
        }
    }
}

namespace Unity.Services.Multiplayer
{
    public interface ISession
    {
        string Id { get; }
        string Code { get; }
        bool IsHost { get; }
        Task LeaveAsync();
    }

    public class SessionOptions
    {
        public int MaxPlayers { get; set; }
        public bool IsPrivate { get; set; }
    }

    public static class SessionOptionsExtensions
    {
        /// <summary>
        /// Returns the options unchanged. No Relay allocation is made, and hosts are reached over
        /// loopback instead.
        /// </summary>
        public static T WithRelayNetwork<T>(this T options) where T : SessionOptions => options;
    }

    public interface IMultiplayerService
    {
        Task<ISession> CreateSessionAsync(SessionOptions sessionOptions);
        Task<ISession> JoinSessionByCodeAsync(string sessionCode);
    }

    public static class MultiplayerService
    {
        public static IMultiplayerService Instance { get; } = new LocalMultiplayer();
    }

    // A session is the file <folder>/<CODE>.session holding "127.0.0.1:port" and the session id.
    class LocalMultiplayer : IMultiplayerService
    {
        internal static string Folder
        {
            get
            {
                var d = Environment.GetEnvironmentVariable("LORLARIA_SESSIONS");
                if (string.IsNullOrEmpty(d)) d = "/tmp/lorlaria-sessions";
                Directory.CreateDirectory(d);
                return d;
            }
        }
        static string FileOf(string code) => Path.Combine(Folder, code + ".session");

        /// <summary>
        /// MaxPlayers and IsPrivate are ignored here, unlike the real service. Any process on this
        /// machine that knows the code can join.
        /// </summary>
        public async Task<ISession> CreateSessionAsync(SessionOptions sessionOptions)
        {
            var nm = NetworkManager.Singleton;
            if (!nm) throw new Exception("There is no NetworkManager to host the session.");
            // Binding to port 0 makes the OS choose a free port. The listener is then released so
            // that the transport can take that port.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            var t = nm.GetComponent<UnityTransport>();
            if (t) t.SetConnectionData("127.0.0.1", (ushort)port);
            if (!nm.StartHost()) throw new Exception("Could not start the host.");
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            string code;
            do code = new string(Enumerable.Range(0, 6).Select(_ => chars[System.Random.Shared.Next(chars.Length)]).ToArray());
            while (File.Exists(FileOf(code)));
            var id = Guid.NewGuid().ToString("N");
            File.WriteAllText(FileOf(code), $"127.0.0.1:{port}\n{id}\n");
            return new LocalSession(id, code, true);
        }

        public async Task<ISession> JoinSessionByCodeAsync(string sessionCode)
        {
            var code = sessionCode ?? "";
            if (code.Length == 0 || !code.All(char.IsLetterOrDigit) || !File.Exists(FileOf(code)))
                throw new Exception($"Session with code '{sessionCode}' not found.");
            var lines = File.ReadAllLines(FileOf(code));
            var at = lines[0].LastIndexOf(':');
            var nm = NetworkManager.Singleton;
            if (!nm) throw new Exception("There is no NetworkManager to join the session.");
            var t = nm.GetComponent<UnityTransport>();
            if (t) t.SetConnectionData(lines[0].Substring(0, at), ushort.Parse(lines[0].Substring(at + 1)));
            if (!nm.StartClient()) throw new Exception("Could not start the client.");
            return new LocalSession(lines.Length > 1 ? lines[1].Trim() : code, code, false);
        }

        class LocalSession : ISession
        {
            public string Id { get; }
            public string Code { get; }
            public bool IsHost { get; }
            public LocalSession(string id, string code, bool host) { Id = id; Code = code; IsHost = host; }
            // The host leaving ends the session, so its record goes.
            public async Task LeaveAsync() { if (IsHost) File.Delete(FileOf(Code)); }
        }
    }
}
