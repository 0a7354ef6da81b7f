// Twitch sign-in and chat against the replacement server (stubs/TwitchServer) run in-process on loopback.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using LorlaRia;
using TMPro;
using UnityEngine;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test starts the replacement Twitch server on a free loopback port and points the game
    /// at it through LORLARIA_TWITCH. It then checks the console, which holds both the server's and
    /// the game's output, for joins, posts and opened addresses. Sign-in and chat run over real
    /// sockets, so the waits use the real clock.
    /// </summary>
    public class TwitchTests : GameTest
    {
        /// <summary>
        /// Shared by every test. The 5 s timeout stops a stuck approval request from hanging a test
        /// for long.
        /// </summary>
        static readonly HttpClient web = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        /// <summary>
        /// Captured when the test is built, so Dispose can restore the real console after the
        /// redirect.
        /// </summary>
        readonly TextWriter console = Console.Out;
        readonly StringWriter output = new StringWriter();   // the server's console (and the game's log)
        string root;
        int port;
        /// <summary>
        /// Tells Dispose whether the server still needs stopping. A test that stops the server
        /// itself clears this flag.
        /// </summary>
        bool serving;

        /// <summary>
        /// TextWriter.Synchronized makes writes from more than one thread go into the StringWriter
        /// one at a time.
        /// </summary>
        public TwitchTests() => Console.SetOut(TextWriter.Synchronized(output));

        /// <summary>
        /// Teardown order: base first, then close the chat, empty its queue and stop the server.
        /// The console is restored last, so anything written during teardown is still captured.
        /// </summary>
        public override void Dispose()
        {
            base.Dispose();
            TwitchChat.Disconnect();
            // The inbox is static. Draining it keeps lines a test left behind out of the next
            // test's ballots.
            while (TwitchChat.Inbox.TryDequeue(out _)) { }
            if (serving) TwitchServer.Stop();
            Environment.SetEnvironmentVariable("LORLARIA_TWITCH", null);
            Console.SetOut(console);
        }

        string Log() => output.ToString();

        /// <summary>
        /// Binding port 0 makes the OS pick an unused port. The listener is released at once so
        /// TwitchServer can bind that port.
        /// </summary>
        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return p;
        }

        /// <summary>
        /// Tests call this before Boot, so the game starts with the server's address already in the
        /// environment. codeSeconds is how long a sign-in code lives on the server.
        /// </summary>
        void Serve(int codeSeconds = 60)
        {
            port = FreePort();
            TwitchServer.Start(port, codeSeconds);
            serving = true;
            root = "http://127.0.0.1:" + port;
            Environment.SetEnvironmentVariable("LORLARIA_TWITCH", root);
        }

        /// <summary>Steps frames until the condition holds, failing after the given real seconds (the sign-in polls on the real clock).</summary>
        static void UntilReal(Func<bool> done, double seconds = 10)
        {
            var sw = Stopwatch.StartNew();
            // Each pass steps one 1/30 s frame and then sleeps 5 ms, so real time passes for the
            // socket work.
            while (!done() && sw.Elapsed.TotalSeconds < seconds) { Engine.Step(1f / 30f); Thread.Sleep(5); }
            // The condition is checked once more after the loop, so a condition that turns true on
            // the final step still passes.
            Assert.True(done(), "condition not reached in " + seconds + " real s");
        }

        /// <summary>
        /// Waiting on each line in turn makes the server deliver them in the given order before the
        /// test goes on. Lines use the form "name: text".
        /// </summary>
        static void Viewers(params string[] lines) { foreach (var l in lines) TwitchServer.Viewer(l).Wait(); }

        /// <summary>What opening the verification address in a browser does, signed in as the given login.</summary>
        void Approve(string code, string login) =>
            Assert.StartsWith("Code", web.GetStringAsync($"{root}/activate?device-code={code}&login={login}").Result);

        void SignIn(string login)
        {
            string code = null;
            // The callback receives the device code. The test waits for it, approves it as the
            // given login, then requires the sign-in task to finish with true.
            var signIn = TwitchAuth.SignIn((c, _) => code = c);
            UntilReal(() => code != null);
            Approve(code, login);
            UntilReal(() => signIn.IsCompleted);
            Assert.True(signIn.Result);
        }

        /// <summary>Hosts from the menu with the channel as the menu saves it and waits for the chat to join.</summary>
        PlayerController HostWithChannel(bool signIn = false)
        {
            Serve();
            Boot();
            if (signIn) SignIn("canal");
            else Settings.TwitchChannel = "Canal";
            Session.HostLocal();
            Until(() => PlayerController.Local != null && GameDirector.I != null);
            UntilReal(() => Log().Contains("joined #canal") && TwitchChat.Connected);
            return PlayerController.Local;
        }

        /// <summary>
        /// Returns null when nothing matches. Object order is unspecified, so the substring should
        /// pick out a single text.
        /// </summary>
        static string Text(string contains) => UnityEngine.Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None)
            .Select(t => Plain(t.text)).FirstOrDefault(t => t.Contains(contains));

        /// <summary>The hourly ballot as the Hud shows it: (number, name, votes) per line.</summary>
        static (string name, int votes)[] Ballot() => Regex.Matches(Text("O CHAT DECIDE") ?? "", @"^\d  (.+)  (\d+)$", RegexOptions.Multiline)
            .Select(m => (m.Groups[1].Value, int.Parse(m.Groups[2].Value))).ToArray();

        [Fact]
        public void TwitchButtonShowsTheCodeSignsInAndSignsOut()
        {
            Serve();
            Boot();
            Click("HOSPEDAR A LIVE");
            Click("CONECTAR COM TWITCH");
            UntilReal(() => Shows("confirme o código"));
            // The code is the word after "código" in the prompt, and it must match the address the
            // game opened.
            string code = Regex.Match(Text("confirme o código"), @"código (\w+)").Groups[1].Value;
            // The game opened the verification address; the streamer approves it there.
            Assert.Contains($"OpenURL {root}/activate?device-code={code}", Log());
            Approve(code, "ana");
            UntilReal(() => Shows("Conectado como @ana"));
            // The name field is found by its placeholder. Signing in fills it with the login, and
            // signing out brings back the placeholder text.
            var name = UnityEngine.Object.FindObjectsByType<TMP_InputField>(FindObjectsSortMode.None)
                .First(f => f.placeholder.GetComponent<TMP_Text>().text == "Primo");
            Assert.Equal("ana", name.text);
            Assert.Equal("ana", Settings.TwitchChannel);
            Click("@ana");
            Assert.True(Shows("Saiu da Twitch."));
            Assert.False(TwitchAuth.LoggedIn);
            Assert.NotNull(FindButton("CONECTAR COM TWITCH"));
            Assert.Equal("Primo", name.text);
        }

        [Fact]
        public void RefusedSignInSaysTryAgain()
        {
            Serve();
            Boot();
            Click("HOSPEDAR A LIVE");
            // The server goes away while the game waits for the approval: no answer at all.
            Click("CONECTAR COM TWITCH");
            UntilReal(() => Shows("confirme o código"));
            TwitchServer.Stop();
            // The server is already stopped, so Dispose must not stop it again.
            serving = false;
            UntilReal(() => Shows("Não deu pra entrar na Twitch. Tente de novo."));
            // The code is never approved: it runs out and the server answers an error.
            Serve(codeSeconds: 2);
            Click("CONECTAR COM TWITCH");
            // Starting a new attempt must clear the message from the earlier failure.
            Assert.False(Shows("Não deu pra entrar"));
            UntilReal(() => Shows("Não deu pra entrar na Twitch. Tente de novo."));
            Assert.False(TwitchAuth.LoggedIn);
            Assert.NotNull(FindButton("CONECTAR COM TWITCH"));
        }

        [Fact]
        public void ChatLinesAreParsedPingIsAnsweredAndAnAnonymousBotStaysQuiet()
        {
            // A bare HttpListener stands in for the chat server, so the test sees the raw IRC text
            // the game sends.
            port = FreePort();
            using var http = new HttpListener();
            http.Prefixes.Add($"http://127.0.0.1:{port}/");
            http.Start();
            Environment.SetEnvironmentVariable("LORLARIA_TWITCH", $"http://127.0.0.1:{port}");
            Boot();
            var accept = http.GetContextAsync();
            // The channel is passed with a space, a '#' and a capital letter, yet the expected
            // JOIN is "#canal", so Connect trims and lowercases it.
            TwitchChat.Connect(" #Canal");
            UntilReal(() => accept.IsCompleted);
            var ws = accept.Result.AcceptWebSocketAsync(null).Result.WebSocket;
            var sent = new StringBuilder();
            // Gathers everything the game sends until the socket closes. The lock guards the
            // builder because the test thread reads it through Sent.
            _ = Task.Run(async () =>
            {
                var buf = new byte[4096];
                while (ws.State == WebSocketState.Open)
                {
                    var r = await ws.ReceiveAsync(buf, CancellationToken.None);
                    lock (sent) sent.Append(Encoding.UTF8.GetString(buf, 0, r.Count));
                }
            });
            string Sent() { lock (sent) return sent.ToString(); }
            UntilReal(() => Sent().Contains("JOIN #canal\r\n"));
            // The exact anonymous handshake: the tags capability, PASS, a justinfan nick with five
            // digits, and JOIN.
            Assert.Matches(@"^CAP REQ :twitch.tv/tags\r\nPASS SCHMOOPIIE\r\nNICK justinfan\d{5}\r\nJOIN #canal\r\n$", Sent());

            // One batch split over two frames: a PING, a tagged line, an untagged one, an empty display-name, a numeric.
            string batch = "PING :tmi.twitch.tv\r\n"
                + "@badge-info=;color=#FF0000;display-name=Ana;emotes= :ana!ana@ana.tmi.twitch.tv PRIVMSG #canal :oi: tudo bem\r\n"
                + ":bia!bia@bia.tmi.twitch.tv PRIVMSG #canal :!grito\r\n"
                + "@display-name=;mod=0 :caio!caio@caio.tmi.twitch.tv PRIVMSG #canal :2\r\n"
                + ":tmi.twitch.tv 001 justinfan1 :Welcome, GLHF!\r\n";
            var bytes = Encoding.UTF8.GetBytes(batch);
            // The batch is all ASCII. Byte 120 falls inside the second line, between "oi: " and
            // "tudo bem", so the game must hold the partial line until the final frame arrives.
            ws.SendAsync(new ArraySegment<byte>(bytes, 0, 120), WebSocketMessageType.Text, false, CancellationToken.None).Wait();
            ws.SendAsync(new ArraySegment<byte>(bytes, 120, bytes.Length - 120), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
            UntilReal(() => TwitchChat.Inbox.Count == 3 && Sent().Contains("PONG"));
            // The name comes from display-name when that tag is set (Ana). Otherwise it comes from
            // the prefix nick: bia has no tags, and caio's display-name is empty. The text starts
            // after the first " :", so "oi: tudo bem" keeps its colon. PING and the 001 numeric
            // are not queued.
            Assert.Equal(new[] { ("Ana", "oi: tudo bem"), ("bia", "!grito"), ("caio", "2") }, TwitchChat.Inbox.ToArray());
            // The PONG repeats the PING's argument and follows the JOIN.
            Assert.EndsWith("JOIN #canal\r\nPONG :tmi.twitch.tv\r\n", Sent());

            // Watching anonymously, the bot never posts.
            Assert.True(TwitchChat.Connected);
            TwitchChat.Say("oi, chat");
            ws.SendAsync(Encoding.UTF8.GetBytes("PING :tmi.twitch.tv\r\n"), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
            // A second PING marks the point to check: once its PONG has come back, the chat has
            // not posted the earlier Say.
            UntilReal(() => Regex.Matches(Sent(), "PONG").Count == 2);
            Assert.DoesNotContain("PRIVMSG", Sent());
        }

        [Fact]
        public void SignedInHostJoinsItsChannelPostsAndRejoinsAfterADrop()
        {
            // Signing in as "canal" makes the login the same as the channel, so the host can post
            // there.
            HostWithChannel(signIn: true);
            Assert.Contains("chat: canal connected (signed in)", Log());
            StartNight();
            UntilReal(() => Log().Contains("#canal <canal> 🕯 Noite 1 começou."));
            // The server goes down and comes back: the chat reconnects by itself.
            TwitchServer.Stop();
            // Same port, so LORLARIA_TWITCH still points at the new server. Up to 15 real seconds
            // are allowed for the second join.
            TwitchServer.Start(port, 60);
            UntilReal(() => Regex.Matches(Log(), @"chat: canal joined #canal").Count == 2, 15);
            Assert.True(TwitchChat.CanSend);
        }

        [Fact]
        public void ViewersDecideTheHourlyVoteOneVoteEach()
        {
            HostWithChannel();
            StartNight();
            GameDirector.I.Clock.Value = 59.5f;   // the next hour's bell opens the ballot
            Until(() => Ballot().Length == 3);
            Assert.DoesNotContain("(simulado)", Text("O CHAT DECIDE"));
            // Later votes replace earlier ones, only the first digit counts, out-of-range numbers are dropped.
            Viewers("ana: 1", "ana: 3", "bia: 31", "caio: !2", "dani: 9", "eva: 0");
            UntilReal(() => Ballot().Sum(b => b.votes) == 3);
            var ballot = Ballot();
            Assert.Equal(new[] { 0, 1, 2 }, ballot.Select(b => b.votes));
            // Waits up to 35 s of game time in 0.1 s steps. The winner is the third line, the one
            // with the most votes.
            Until(() => Shows("O CHAT DECIDIU"), 35f, 0.1f);
            Assert.True(Shows(ballot[2].name));
            Assert.Null(Text("O CHAT DECIDE"));
        }

        [Fact]
        public void WithoutAChannelSimulatedViewersVote()
        {
            Serve();   // a server is there, but no channel was given: no connection
            HostLocal();
            StartNight();
            GameDirector.I.Clock.Value = 59.5f;
            Until(() => Ballot().Length >= 2);
            Assert.Contains("(simulado)", Text("O CHAT DECIDE"));
            // With no chat, simulated votes build up by themselves.
            Until(() => Ballot().Sum(b => b.votes) >= 3, 10f, 0.1f);
            Until(() => Shows("O CHAT DECIDIU"), 35f, 0.1f);
            Assert.DoesNotContain(" joined #", Log());
            Assert.False(TwitchChat.Connected);
            // A staged vote (trailer, harness) shows the forced effect between two of other categories.
            for (int i = 0; i < 20; i++)
            {
                ChatDirector.I.TrailerVote("apagao", 3f);
                Frames(16);
                // The category is the text before " · " on each ballot line. Across 20 staged
                // votes, the three lines must always have three different categories.
                var cats = Regex.Matches(Text("O CHAT DECIDE"), @"^(\S+) · ", RegexOptions.Multiline).Select(m => m.Groups[1].Value);
                Assert.Equal(3, cats.Distinct().Count());
            }
        }

        [Fact]
        public void ReactionsAndPossessionFollowTheirCooldowns()
        {
            var me = HostWithChannel();
            StartNight();
            Viewers("ana: !grito", "bia: !risada");   // one reaction every 12 s overall
            UntilReal(() => Shows($"ana mandou um grito para {me.Name}"));
            Frames(30);
            Assert.False(Shows("bia mandou"));
            // 125 steps of 0.1 s is 12.5 s, just past the 12 s overall gap. bia's first reaction
            // was dropped, so her per-viewer minute never started, while ana's has.
            Frames(125, 0.1f);
            Viewers("ana: !grito", "bia: !risada");   // and one a minute per viewer
            UntilReal(() => Shows($"bia mandou um risada para {me.Name}"));
            Assert.False(Shows("ana mandou"));

            me.TeleportRpc(new Vector3(40f, 0.1f, 10f), 0f);   // mid-room, away from doors, 9-18 m from monster spots
            // Waits for the teleport to take the player out of the carriage.
            Until(() => !me.InCarriage.Value);
            Viewers("caio: !possuir " + me.Name);
            UntilReal(() => Monster.All.Any(m => m.Possessor.Value.ToString() == "caio"));
            var armour = Monster.All.Single(m => m.Possessor.Value.ToString() == "caio");
            Assert.Equal(MonsterKind.Armadura, armour.kind);
            Assert.Contains(armour.GetComponentsInChildren<TMP_Text>(), t => t.text == "@caio");
            Assert.True(Shows($"@caio possuiu uma armadura e foi atrás de {me.Name}!"));
            Viewers("dani: !possuir");   // one possession a minute overall
            Frames(30);
            // dani's call is refused, so only caio's armour has a possessor.
            Assert.Equal(1, Monster.All.Count(m => !m.Possessor.Value.IsEmpty));
        }

        [Fact]
        public void FavouriteVoteAtTheRecapCountsViewersLines()
        {
            var me = HostWithChannel();
            StartNight();
            GameDirector.I.CheatRpc();
            // CheatRpc runs the night on to the recap. The wait allows up to 30 s of game time.
            Until(() => GameDirector.I.CurPhase.Value == Phase.Recap, 30f, 0.1f);
            // Alone, the host gets no ballot from the recap; the director opens it with two names.
            ChatDirector.I.StartFavorite(new[] { me.Name, "Bia" });
            // Three votes go to the host: ana's later 1, bia naming the host, and caio's 12 read
            // as its first digit. dani's 5 is out of range.
            Viewers("ana: 2", "ana: 1", $"bia: {me.Name}", "caio: 12", "dani: 5", "eva: bia");
            // The favourite ballot shows each line as "number) name votes".
            UntilReal(() => Text("FAVORITO DO CHAT")?.Contains($"1) {me.Name} 3") == true);
            Until(() => Shows($"O chat escolheu: {me.Name}"), 30f, 0.1f);
        }
    }
}
