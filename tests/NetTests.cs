// Two processes in one session: this test process plays the client through the menu and the game's own calls,
// while a second process (Peer.Main below, this same assembly run as a program) hosts and answers commands on stdin.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using LorlaRia;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Xunit;

namespace Tests
{
    public class NetTests : GameTest
    {
        Process host;
        readonly ConcurrentQueue<string> said = new ConcurrentQueue<string>();

        public override void Dispose()
        {
            if (host != null && !host.HasExited) host.Kill(true);
            host?.Dispose();
            base.Dispose();
        }

        /// <summary>Starts the host process with its own data folder, sharing this test's sessions folder and LAN port.</summary>
        void StartHost(params string[] commands)
        {
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, UseShellExecute = false };
            psi.ArgumentList.Add(typeof(Peer).Assembly.Location);
            psi.Environment["LORLARIA_DATA"] = Path.Combine(Data, "host");
            host = Process.Start(psi);
            host.OutputDataReceived += (_, e) => { if (e.Data != null && e.Data.StartsWith("@peer ")) said.Enqueue(e.Data.Substring(6)); };
            host.BeginOutputReadLine();
            foreach (var c in commands) Tell(c);
        }

        void Tell(string command) => host.StandardInput.WriteLine(command);

        /// <summary>Steps this process in real time until the host says a line starting with `start`.</summary>
        string Hear(string start)
        {
            string line = null;
            Wait(() => said.TryDequeue(out line) && line.StartsWith(start), 30);
            return line.Substring(start.Length);
        }

        /// <summary>Asks the host for its view of the session.</summary>
        string Report() { Tell("report"); return Hear("report "); }

        static void Wait(Func<bool> done, float seconds = 20)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(clock.Elapsed.TotalSeconds < seconds, "condition not reached in " + seconds + " s");
                Engine.Step(1 / 30f);
                Thread.Sleep(5);
            }
        }

        static TMP_InputField Field(string row) =>
            UnityEngine.Object.FindObjectsByType<TMP_InputField>(FindObjectsSortMode.None).First(f => f.transform.parent.name == row);

        void Enter(string code)
        {
            Field("CodeRow").text = code;
            Click("ENTRAR");
        }

        Mouse mouse;
        void Button(bool left)
        {
            if (mouse == null) { mouse = InputSystem.AddDevice<Mouse>(); mouse.MakeCurrent(); }
            InputSystem.QueueStateEvent(mouse, new MouseState { buttons = (ushort)(left ? 1 : 0) });
            Frames(2);
        }

        // J3, J4, J6, J33: the host goes online; the client gets the code wrong twice, then joins, sees the lobby and
        // the night the host starts, carries a relic that counts on the host, hears the host's voice at its head, and
        // is sent to the menu when the host leaves.
        [Fact]
        public void JoinByCodeThenPlayANightUntilTheHostLeaves()
        {
            StartHost("name Anfitriã", "host");
            var code = Hear("code ");
            Boot();
            Click("ENTRAR COM CÓDIGO");
            Field("Ident").text = "Visita";
            Enter("abc");
            Assert.True(Shows("Digite o código que o host passou."));
            Enter("ZZZZZZ");
            Wait(() => Shows("Código não encontrado."));
            Enter(code[..3].ToLowerInvariant() + " " + code[3..].ToLowerInvariant());   // a stray space is dropped as typed

            Wait(() => PlayerController.Local && PlayerController.All.Count == 2 && GameDirector.I);
            var me = PlayerController.Local;
            var other = PlayerController.All.First(p => p != me);
            Wait(() => other.Name == "Anfitriã");
            Wait(() => Report().Contains("names=Anfitriã|Visita"));
            Assert.Equal(Phase.Lobby, GameDirector.I.CurPhase.Value);
            // Voice: the host's tap sits at the host player's head.
            Wait(() => UnityEngine.Object.FindObjectsByType<AudioLowPassFilter>(FindObjectsSortMode.None)
                .Any(t => t.name == "Voice_Anfitriã" && Vector3.Distance(t.transform.position, other.head.position) < 0.01f));
            // A client's RPC reaches the server, whose list change comes back.
            bool open = DoorSystem.I.IsOpen(0);
            DoorSystem.I.ToggleRpc(0);
            Wait(() => DoorSystem.I.IsOpen(0) != open && Report().Contains("door=" + !open));

            Tell("bell");
            Wait(() => GameDirector.I.CurPhase.Value == Phase.Night && Shows("NOITE 1"));
            var carriage = GameDirector.I.carriage.transform.position;
            var r = Relic.All.Where(x => x.size <= RelicSize.M).OrderBy(x => Vector3.Distance(x.transform.position, carriage)).First();
            var at = r.transform.position - Vector3.forward * 1.5f;
            me.TeleportRpc(new Vector3(at.x, 0, at.z), 0);
            Frames(3);
            var to = r.GetComponentInChildren<Collider>().bounds.center - me.head.position;
            me.AutoLook(0, -Mathf.Atan2(to.y, new Vector3(to.x, 0, to.z).magnitude) * Mathf.Rad2Deg);
            Frames(2);
            Button(true);
            Wait(() => me.HoldingId.Value == r.NetworkObjectId && r.IsOwner);
            me.TeleportRpc(carriage, 0);
            r.Warp(carriage + new Vector3(0, 1.2f, 1f));
            Wait(() => Report().Contains("held=" + r.NetworkObjectId + "@" + Mathf.RoundToInt(r.transform.position.z)));
            Button(false);
            // What it is worth after the drop counts on the host, and the host says so to everyone.
            Wait(() => GameDirector.I.Delivered.Value > 0 && Shows("+" + GameDirector.I.Delivered.Value));
            Assert.Contains("delivered=" + GameDirector.I.Delivered.Value, Report());

            Tell("leave");
            Wait(() => Scene() == Session.MenuScene && Shows("Conexão encerrada."));
        }

        // J5, J6: a LAN host already in its night; the client joins by a blank address, arrives dead, and goes back
        // to the menu when the host's process ends.
        [Fact]
        public void JoinLocalMidNightArrivesDeadAndLosingTheHostEndsIt()
        {
            StartHost("hostlocal", "bell");
            Hear("night");
            Boot();
            Session.JoinLocal("");
            Wait(() => PlayerController.Local && PlayerController.All.Count == 2);
            Wait(() => PlayerController.Local.Dead.Value && Shows("Chegou atrasado."));
            host.Kill(true);
            Wait(() => Scene() == Session.MenuScene && Shows("Conexão encerrada."));
        }

        static string Scene() => UnityEngine.SceneManagement.SceneManager.GetActiveScene().name;
    }

    /// <summary>The host process: boots the game and runs it in real time, doing what the test asks on stdin.</summary>
    public static class Peer
    {
        public static int Main()
        {
            var commands = new ConcurrentQueue<string>();
            new Thread(() => { string l; while ((l = Console.ReadLine()) != null) commands.Enqueue(l); commands.Enqueue("quit"); }) { IsBackground = true }.Start();
            Host.Scenes.Register();
            Engine.Boot(typeof(Session).Assembly, Session.MenuScene);
            var clock = Stopwatch.StartNew();
            double last = 0;
            string c = null;
            while (true)
            {
                double now = clock.Elapsed.TotalSeconds;
                Engine.Step((float)Math.Min(now - last, 0.1));
                last = now;
                Thread.Sleep(10);
                var gd = GameDirector.I;
                // Commands wait their turn; game commands wait for the game.
                if (c == null && !commands.TryDequeue(out c) || !gd && (c == "bell" || c == "report")) continue;
                if (c.StartsWith("name ")) Settings.PlayerName = c.Substring(5);
                else if (c == "host") Say(Session.Host(), () => "code " + Session.Code);
                else if (c == "hostlocal") Session.HostLocal();
                else if (c == "bell") { gd.BellRpc(); Say(null, () => "night"); }
                else if (c == "leave") Session.Leave();
                else if (c == "quit") return 0;
                else if (c == "report")
                    Console.WriteLine($"@peer report names={string.Join("|", PlayerController.All.Select(p => p.Name).OrderBy(n => n))}"
                        + $" delivered={gd.Delivered.Value} door={DoorSystem.I.IsOpen(0)}"
                        + string.Concat(PlayerController.All.Where(p => p.HeldRelic).Select(p => $" held={p.HoldingId.Value}@{Mathf.RoundToInt(p.HeldRelic.transform.position.z)}")));
                c = null;
            }
        }

        static async void Say(System.Threading.Tasks.Task<bool> task, Func<string> line)
        {
            if (task != null) await task;
            Console.WriteLine("@peer " + line());
        }
    }
}
