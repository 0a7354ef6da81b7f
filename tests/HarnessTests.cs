// The game's own harness and trailer (J39-J42), each started as the README starts it: the built host program as a
// child process with its own data folder and LAN port, watched only until its first lines or frames appear.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Runs the host program as real child processes, in real time rather than stepped frames. Each
    /// instance keeps its own temp root and port, and records every process it starts so that
    /// Dispose can end them all, even when an assertion fails part way.
    /// </summary>
    public class HarnessTests : IDisposable
    {
        readonly string root = Path.Combine(Path.GetTempPath(), "lorlaria-harness-" + Guid.NewGuid().ToString("N"));
        readonly List<Process> started = new List<Process>();
        readonly string port;

        public HarnessTests()
        {
            // Binding to port 0 makes the OS choose a free port. Stopping the listener at once
            // releases it, so the children can bind the number themselves.
            var l = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            l.Start();
            port = ((System.Net.IPEndPoint)l.LocalEndpoint).Port.ToString();
            l.Stop();
        }

        public void Dispose()
        {
            // Kill(true) ends the whole process tree. The wait is capped at 5 s, so a stuck child
            // cannot hang the test run. If a file is still held and the folder delete throws an
            // IOException, that error is swallowed.
            foreach (var p in started) { if (!p.HasExited) p.Kill(true); p.WaitForExit(5000); p.Dispose(); }
            try { Directory.Delete(root, true); } catch (IOException) { }
        }

        /// <summary>Starts `dotnet Host.dll args` with its own LORLARIA_DATA (returned), sharing this test's port and sessions.</summary>
        string Start(string name, params string[] args)
        {
            var data = Path.Combine(root, name);
            // Both streams are redirected and drained asynchronously into empty handlers. A
            // redirected pipe that nobody reads can fill up and block the child's writes.
            var psi = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            // The Host assembly's own file is handed to dotnet, so the child runs the same build
            // the tests reference.
            psi.ArgumentList.Add(typeof(Host.Program).Assembly.Location);
            foreach (var a in args) psi.ArgumentList.Add(a);
            psi.Environment["LORLARIA_DATA"] = data;
            psi.Environment["LORLARIA_PORT"] = port;
            psi.Environment["LORLARIA_SESSIONS"] = Path.Combine(root, "sessions");
            var p = Process.Start(psi);
            p.OutputDataReceived += (_, e) => { };
            p.ErrorDataReceived += (_, e) => { };
            p.BeginOutputReadLine(); p.BeginErrorReadLine();
            started.Add(p);
            return data;
        }

        static string Read(string path)
        {
            // A missing file and a read that clashes with the child's write both give "". The
            // caller's polling then simply tries again.
            try { return File.Exists(path) ? File.ReadAllText(path) : ""; } catch (IOException) { return ""; }
        }

        /// <summary>
        /// Polls every 200 ms of wall-clock time. The condition is checked before the time limit,
        /// so a condition that is already true passes at once, and a late one fails with the given
        /// description.
        /// </summary>
        static void Wait(Func<bool> done, int seconds, string what)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(clock.Elapsed.TotalSeconds < seconds, what + " not seen in " + seconds + " s");
                Thread.Sleep(200);
            }
        }

        [Fact]
        public void Trailer_writes_its_first_frames_as_jpeg_files()
        {
            var frames = Path.Combine(Start("trailer", "-trailer"), "trailer", "frames");
            // 40 s allows for the child's start-up. Waiting for three frames, rather than one,
            // means the first file has already been followed by others before its bytes are read.
            Wait(() => Directory.Exists(frames) && Directory.GetFiles(frames, "f*.jpg").Length >= 3, 40, "three frames");
            var first = File.ReadAllBytes(Path.Combine(frames, "f00000.jpg"));
            // 0xFF 0xD8 is the JPEG start-of-image marker.
            Assert.True(first.Length > 2 && first[0] == 0xFF && first[1] == 0xD8, "f00000.jpg is not a JPEG");
        }

        [Fact]
        public void Trailer_cues_keep_decimal_points_under_a_comma_culture()
        {
            var culture = CultureInfo.CurrentCulture;
            var go = new UnityEngine.GameObject("Trailer");
            try
            {
                // pt-BR writes 0.9 as "0,9". A cue formatted with the current culture would
                // therefore fail the regex's literal dots.
                CultureInfo.CurrentCulture = new CultureInfo("pt-BR");
                var trailer = go.AddComponent<LorlaRia.Trailer>();
                // Cue and cues are private, so reflection reaches them. The component is only
                // created, with no frames stepped.
                typeof(LorlaRia.Trailer).GetMethod("Cue", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(trailer, new object[] { "badalada", 0.9f });
                var cues = (List<string>)typeof(LorlaRia.Trailer).GetField("cues", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(trailer);
                // Accepts a line such as "12.345 badalada 0.90": a time with three decimals, the
                // name, then the value with two decimals.
                Assert.Matches(@"^\d+\.\d{3} badalada 0\.90$", cues.Single());
            }
            finally { CultureInfo.CurrentCulture = culture; UnityEngine.Object.DestroyImmediate(go); }
        }

        [Fact]
        public void Full_harness_writes_its_first_pass_lines()
        {
            var report = Path.Combine(Start("full", "-autotest", "full"), "autotest_full", "report.txt");
            Wait(() => Read(report).Contains("PASS  menu_modo_salvo"), 60, "menu checks");
            // The wait keys on one line, and StartsWith then checks that menu_dificuldade_salva is
            // the report's first line.
            Assert.StartsWith("PASS  menu_dificuldade_salva", Read(report));
        }

        [Fact]
        public void Client_joins_the_full_harness_beside_it()
        {
            // Both children share this test's port and sessions folder through Start, which is how
            // the client finds the host.
            var host = Path.Combine(Start("full", "-autotest", "full"), "autotest_full", "report.txt");
            var client = Path.Combine(Start("client", "-autotest", "client"), "autotest_client", "report.txt");
            Wait(() => Read(client).Contains("cliente_entra"), 60, "the client's first check");
            Assert.StartsWith("PASS  cliente_entra", Read(client));
            Wait(() => Read(host).Contains("cliente_conectou"), 20, "the host seeing the client");
            Assert.Contains("PASS  cliente_conectou", Read(host));
        }

        [Fact]
        public void Cine_films_its_first_take_with_the_extra_cousin_beside_it()
        {
            var cine = Path.Combine(Start("cine", "-autotest", "cine"), "autotest_cine");
            var extra = Path.Combine(Start("extra", "-autotest", "extra"), "autotest_extra", "log.txt");
            Wait(() => Read(extra).Contains("extra idle"), 60, "the extra idling in the session");
            var take = Path.Combine(cine, "clips", "000_c01_mansao");
            Wait(() => Directory.Exists(take) && Directory.GetFiles(take, "f*.jpg").Length >= 2, 60, "the first take's frames");
            Assert.Contains("cine: cousin=True", Read(Path.Combine(cine, "log.txt")));
        }

        [Fact]
        public void A_trailing_autotest_with_no_mode_starts_nothing()
        {
            // started[0] is this test's only process. After its data folder appears, 2 s more
            // pass, and it must still be running with no autotest_ folder created.
            var data = Start("none", "-autotest");
            Wait(() => Directory.Exists(data), 20, "the program's data folder");
            Thread.Sleep(2000);
            Assert.False(started[0].HasExited, "the program quit");
            Assert.Empty(Directory.GetDirectories(data, "autotest_*"));
        }
    }
}
