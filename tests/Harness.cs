// Test helper: each test gets a fresh engine with PlayerPrefs and the session records in temp folders, the
// host's own scene builders, and frame stepping through the stand-in's player loop.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Host;
using LorlaRia;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public abstract class GameTest : IDisposable
    {
        protected readonly string Data = Path.Combine(Path.GetTempPath(), "lorlaria-test-" + Guid.NewGuid().ToString("N"));
        Keyboard keyboard;

        protected GameTest()
        {
            Directory.CreateDirectory(Data);
            Environment.SetEnvironmentVariable("LORLARIA_DATA", Data);
            Environment.SetEnvironmentVariable("LORLARIA_SESSIONS", Path.Combine(Data, "sessions"));
            // The LAN port 7777 gets a free port of its own, so test runs never take each other's.
            var port = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            port.Start();
            Environment.SetEnvironmentVariable("LORLARIA_PORT", ((System.Net.IPEndPoint)port.LocalEndpoint).Port.ToString());
            port.Stop();
            Engine.Reset();
            Scenes.Register();
        }

        public virtual void Dispose()
        {
            // The game keeps its session and voice state in statics: leave as a player would.
            if (VoiceChat.Active || Unity.Netcode.NetworkManager.Singleton && Unity.Netcode.NetworkManager.Singleton.IsListening)
            {
                Session.Leave();
                Frames(10);
            }
            Engine.Reset();
            // The chat's pranks are timestamps in game time, which restarts at 0 with the next test.
            ChatMods.DiscoUntil = ChatMods.BlackoutUntil = ChatMods.InvertUntil = 0;
            ChatMods.GravityMul = ChatMods.HearingMul = 1f;
            Physics.gravity = new Vector3(0, -9.81f, 0); // the chat's low gravity is undone by a timer of the last night
            try { Directory.Delete(Data, true); } catch (IOException) { }
        }

        /// <summary>Boots as the host program does: the Menu scene, then the game's boot methods.</summary>
        protected void Boot() { Engine.Boot(typeof(Session).Assembly, Session.MenuScene); Frames(2); }

        /// <summary>Hosts a local session from the menu, as the LAN path does, and waits for the player in the lobby.</summary>
        protected PlayerController HostLocal()
        {
            Boot();
            Session.HostLocal();
            Until(() => PlayerController.Local != null && GameDirector.I != null);
            return PlayerController.Local;
        }

        /// <summary>Rings the bell as the host and waits for the night to start and for the frame that shows its card.</summary>
        protected static void StartNight()
        {
            GameDirector.I.BellRpc();
            Until(() => GameDirector.I.CurPhase.Value == Phase.Night);
            Frames(1);
        }

        protected static void Frames(int n, float dt = 1f / 30f) { for (int i = 0; i < n; i++) Engine.Step(dt); }

        /// <summary>Steps frames until the condition holds, failing after the given game seconds.</summary>
        protected static void Until(Func<bool> done, float seconds = 10f, float dt = 1f / 30f)
        {
            for (float t = 0; t < seconds; t += dt)
            {
                if (done()) return;
                Engine.Step(dt);
            }
            Assert.True(done(), "condition not reached in " + seconds + " s");
        }

        protected static string Plain(string s) => Regex.Replace(s ?? "", "<[^>]*>", "").Trim();

        protected static Button FindButton(string label) =>
            UnityEngine.Object.FindObjectsByType<Button>(FindObjectsSortMode.None)
                .FirstOrDefault(b => b.GetComponentsInChildren<TMP_Text>(true).Any(t => Plain(t.text).StartsWith(label)));

        protected static void Click(string label)
        {
            var b = FindButton(label);
            Assert.True(b != null, "no button " + label);
            b.onClick.Invoke();
            Frames(2);
        }

        protected static bool Shows(string text) =>
            UnityEngine.Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None).Any(t => Plain(t.text).Contains(text));

        /// <summary>Presses a key for one frame through the input stand-in, as AutoTest does.</summary>
        protected void Press(Key key)
        {
            if (keyboard == null) { keyboard = InputSystem.AddDevice<Keyboard>(); keyboard.MakeCurrent(); }
            InputSystem.QueueStateEvent(keyboard, new KeyboardState(key));
            Frames(1);
            InputSystem.QueueStateEvent(keyboard, new KeyboardState());
            Frames(1);
        }
    }
}
