// A night as host: hosting locally, the bell, the clock, contracts, night modifiers, the house's atmosphere and
// the host's shortcuts; plus the rules they rest on (the quota, the clock readout, the modifier and contract draws).
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using LorlaRia;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Each test hosts a night and steps frames; tests that shorten the night set
    /// AutoTest.NightSecondsOverride, which is static, so Dispose sets it back.
    /// </summary>
    public class NightTests : GameTest
    {
        /// <summary>What a client's RPC carries: a sender that is not the host.</summary>
        static readonly RpcParams FromClient = new RpcParams { Receive = new RpcReceiveParams { SenderClientId = 1 } };

        /// <summary>
        /// Restores -1 whatever a test set, so a short night does not carry into later tests in the
        /// process.
        /// </summary>
        public override void Dispose() { AutoTest.NightSecondsOverride = -1f; base.Dispose(); }

        static GameDirector Gd => GameDirector.I;

        /// <summary>
        /// The extra frame after the phase changes lets the HUD and effects catch up before the
        /// asserts read them.
        /// </summary>
        static void UntilPhase(Phase p) { Until(() => Gd.CurPhase.Value == p, 20f); Frames(1); }

        [Fact]
        public void HostLocalPutsThePlayerAtTheCarriageAndLeaveGoesBackToTheMenu()
        {
            var me = HostLocal();
            Frames(10);
            Assert.True(NetworkManager.Singleton.IsHost);
            Assert.Equal(Phase.Lobby, Gd.CurPhase.Value);
            Assert.True(me.InCarriage.Value);
            // The player starts in the carriage, so the bell prompt is on screen in the lobby.
            Assert.True(Shows("[E] Tocar o sino: começar a noite"));
            Session.Leave();
            Until(() => SceneManager.GetActiveScene().name == Session.MenuScene && Object.FindFirstObjectByType<MainMenu>());
            Assert.False(NetworkManager.Singleton.IsListening);
            Assert.True(PlayerController.Local == null);
        }

        [Fact]
        public void EOnTheBellStartsNightOneButAClientsBellIsIgnored()
        {
            HostLocal();
            // A bell whose sender is client 1 must leave the phase at Lobby; the two frames give
            // it time to show if it did not.
            Gd.BellRpc(FromClient);
            Frames(2);
            Assert.Equal(Phase.Lobby, Gd.CurPhase.Value);
            Press(Key.E);
            UntilPhase(Phase.Night);
            Assert.Equal(1, Gd.Night.Value);
            Assert.True(Shows("NOITE 1"));
            // Night 1's quota is 400, the same value QuotaFor(1) gives below.
            Assert.True(Shows("Cota do tabelião: 400"));
        }

        [Fact]
        public void TheClockChimesEveryHourAndTheNightEndsAtSix()
        {
            AutoTest.NightSecondsOverride = 4f;   // half a second an hour
            HostLocal();
            StartNight();
            // Some clock has passed by the time StartNight returns, so the whole hours left
            // already read 7 and not the 8 shown at exactly 0.
            Assert.True(Shows("22:0") && Shows("Noite 1  ·  a carroça parte em 7h"));   // whole hours left
            // The clock runs 60 units an hour from 22:00, so 60 is the 23h chime.
            Until(() => Gd.Clock.Value >= 60f);
            Frames(1);
            Assert.True(Shows("23h   A casa se mexe."));
            Assert.True(Shows("23:0") && Shows("Noite 1  ·  a carroça parte em 6h"));
            Until(() => Shows("O CHAT DECIDE"), 1f);
            UntilPhase(Phase.Recap);
            // 480 is six o'clock: 8 hours × 60.
            Assert.True(Gd.Clock.Value >= 480f);
            // Nothing was delivered, so the quota is lost, while the player, who stayed in the
            // carriage, lives.
            Assert.True(Shows("COTA PERDIDA"));
            Assert.True(PlayerController.Local.Alive);   // waited in the carriage
        }

        [Fact]
        public void TwoContractsAreDrawnShownAndPaidAtDawn()
        {
            // 48 s is long enough that CheatRpc, not the clock, ends this night.
            AutoTest.NightSecondsOverride = 48f;
            HostLocal();
            StartNight();
            int a = Gd.ContractA.Value, b = Gd.ContractB.Value;
            Assert.True(a >= 0 && b >= 0 && a != b);
            string na = Contracts.All[a].Item1, nb = Contracts.All[b].Item1;
            Assert.True(Shows($"Contratos: {na} · {nb}"));
            Assert.True(Shows(Plain(Contracts.Line(a, Gd, false))) && Shows(Plain(Contracts.Line(b, Gd, false))));
            Gd.CheatRpc();
            UntilPhase(Phase.Recap);
            // Nobody died and nothing broke, and nothing else was done: only those two can pay.
            int pay = 0;
            foreach (var c in new[] { a, b })
            {
                // Contracts 0 and 7 are the two counted as met with this run's outcome; any other
                // drawn contract must show ✗ and pay nothing.
                bool done = c == 0 || c == 7;
                if (done) pay += Contracts.All[c].Item2;
                Assert.True(Shows((done ? "✓ " : "✗ ") + Contracts.All[c].Item1), Contracts.All[c].Item1);
            }
            // Expected money is 150 + 100 plus the met contracts; drawing 0 and 3, for example,
            // expects 250 + Contracts.All[0].Item2.
            Assert.Equal(150 + 100 + pay, Gd.Money.Value);
        }

        [Fact]
        public void ModifiersFollowTheirRulesAndEachHasItsEffect()
        {
            // Endless keeps nights coming, so the loop can run until all six modifiers have
            // appeared, capped at night 60.
            Settings.Endless = true;
            Settings.SfxVol = 0f;   // the rain too is silent then
            AutoTest.NightSecondsOverride = 2f;
            HostLocal();
            StartNight();
            Assert.Equal(NightMod.Nenhum, Gd.Mod.Value);
            // The baselines come from night 1, which draws no modifier, and each modifier's effect
            // is measured against them.
            float fog = RenderSettings.fogDensity;
            var moon = Object.FindObjectsByType<Light>(FindObjectsSortMode.None).First(l => l.type == LightType.Directional);
            float moonI = moon.intensity;
            var rooms = Object.FindObjectsByType<Light>(FindObjectsSortMode.None).Where(l => l.name == "RoomLight").ToArray();
            var seen = new HashSet<NightMod>();
            var last = NightMod.Nenhum;
            while (seen.Count < 6 && Gd.Night.Value < 60)
            {
                Gd.CheatRpc();
                UntilPhase(Phase.Recap);
                // Two ContinueRpc calls: one from Recap to Shop, one from Shop to the next Night.
                Gd.ContinueRpc();
                Gd.ContinueRpc();
                UntilPhase(Phase.Night);
                var m = Gd.Mod.Value;
                Assert.NotEqual(NightMod.Nenhum, m);
                // After night 1 a modifier is always drawn, and it never repeats the night before.
                Assert.NotEqual(last, m);
                Assert.True(Shows(NightMods.Name(m)));
                seen.Add(last = m);
                Assert.Equal(m == NightMod.LuaCheia ? 1.15f : 1f, Gd.MonsterSpeedMul, 3);
                Assert.Equal(m == NightMod.LuaCheia, Monster.All.Any(x => x.kind == MonsterKind.Lobisomem));
                Assert.Equal(m == NightMod.LuaCheia ? moonI * 2.4f : moonI, moon.intensity, 3);
                Assert.Equal(m == NightMod.Tempestade, Ambience.Rain);
                Frames(10);
                var ambience = Object.FindFirstObjectByType<Ambience>();
                // With SfxVol at 0 the private rain source stays at volume 0 even during
                // Tempestade.
                Assert.Equal(0f, ((AudioSource)typeof(Ambience).GetField("rain", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(ambience)).volume);
                Assert.Equal(m == NightMod.Silenciosa ? 2f : 1f, ChatMods.HearingMul);
                Assert.Equal(m == NightMod.Apagao, rooms.All(l => l.intensity == 0f));
                Assert.Equal(m == NightMod.Neblina ? fog * 2.8f : fog, RenderSettings.fogDensity, 4);
                var house = Relic.All.Where(r => r.origin == 0 && !r.Cursed.Value).ToList();
                Assert.Equal(m == NightMod.Banquete, house.All(r => r.Value.Value >= 1.5f * r.baseValue));
                foreach (var x in Monster.All.ToArray()) x.NetworkObject.Despawn(true);   // fewer agents, faster frames
            }
            Assert.Equal(6, seen.Count);
            Gd.CheatRpc();
            UntilPhase(Phase.Recap);
            // At the recap the modifier is cleared and the fog returns exactly to its night-1
            // value.
            Assert.Equal(NightMod.Nenhum, Gd.Mod.Value);
            Assert.Equal(fog, RenderSettings.fogDensity);
        }

        [Fact]
        public void NightOneDrawsNoModifierAndOnlyItsContracts()
        {
            HostLocal();
            for (int i = 0; i < 10; i++)
            {
                StartNightOrRestart(i);
                Assert.Equal(1, Gd.Night.Value);
                Assert.Equal(NightMod.Nenhum, Gd.Mod.Value);
                Assert.NotEqual(Gd.ContractA.Value, Gd.ContractB.Value);
                // Night 1 may only draw contracts available on night 1, and never 2 or 4.
                Assert.All(new[] { Gd.ContractA.Value, Gd.ContractB.Value }, c => Assert.True(Contracts.Available(c, 1) && c != 2 && c != 4));
                // Everyone alive is in the carriage: the bell leaves early, short of the quota.
                Gd.BellRpc();
                UntilPhase(Phase.Recap);
                // The early bell left before the first hour had struck.
                Assert.True(Gd.Clock.Value < 60f);
                Gd.ContinueRpc();
                // Leaving short of the quota on night 1 ends in GameOver, and ContinueRpc from
                // there must give a fresh night 1.
                UntilPhase(Phase.GameOver);
            }
        }

        /// <summary>
        /// The first pass starts the night from the lobby; each later pass continues out of the
        /// GameOver the previous pass reached.
        /// </summary>
        static void StartNightOrRestart(int i)
        {
            if (i == 0) StartNight();
            else { Gd.ContinueRpc(); UntilPhase(Phase.Night); }
        }

        [Fact]
        public void CheatEndsTheNightWonAndOnlyTheHostStartsTheFinale()
        {
            AutoTest.NightSecondsOverride = 48f;
            HostLocal();
            StartNight();
            // A client's cheat is ignored, so nothing is delivered.
            Gd.CheatRpc(FromClient);
            Assert.Equal(0, Gd.Delivered.Value);
            Gd.CheatRpc();
            // The host's cheat jumps the clock to 05:50 and delivers the quota plus 150.
            Assert.Equal("05:50", Gd.ClockText);
            Assert.Equal(Gd.Quota.Value + 150, Gd.Delivered.Value);
            UntilPhase(Phase.Recap);
            Assert.True(Shows("COTA BATIDA"));
            // A client's finale request leaves the game in Recap.
            Gd.FinaleRpc(FromClient);
            Assert.Equal(Phase.Recap, Gd.CurPhase.Value);
            Gd.FinaleRpc();
            UntilPhase(Phase.Night);
            Assert.True(Gd.IsFinale);
            Assert.True(Shows("NOITE 7"));
            Assert.Equal(NightMod.Nenhum, Gd.Mod.Value);
            // The finale night has no quota and no contracts, with -1 marking an empty contract
            // slot.
            Assert.Equal((0, -1, -1), (Gd.Quota.Value, Gd.ContractA.Value, Gd.ContractB.Value));
        }

        [Fact]
        public void TheNarratorIsSubtitledAndTheChimeShakesTheView()
        {
            AutoTest.NightSecondsOverride = 4f;
            HostLocal();
            StartNight();
            Assert.True(Shows("Primeira noite."));
            Until(() => Gd.Clock.Value >= 60f);
            Frames(1);
            // The chime shakes the camera off its resting local position.
            Assert.NotEqual(Vector3.zero, Camera.main.transform.localPosition);
            // The next line replaces the last; with subtitles off it shows nothing.
            Settings.Subtitles = false;
            Gd.CheatRpc();
            UntilPhase(Phase.Recap);
            // The recap narration replaces "Primeira noite.", and with subtitles off none of those
            // lines shows.
            Assert.False(Shows("Primeira noite.") || Shows("Cota batida") || Shows("Pagaram"));
        }

        [Fact]
        public void QuotaGrowsEachNightPastSevenAndWithDifficulty()
        {
            var gd = new GameObject("gd").AddComponent<GameDirector>();
            // Nights 1–3 and 7–9; 400 matches the quota shown on night 1.
            Assert.Equal(new[] { 400, 540, 730, 2420, 2780, 3200 }, new[] { 1, 2, 3, 7, 8, 9 }.Select(gd.QuotaFor));
            gd.Diff.Value = Difficulty.Amador;
            Assert.Equal((300, 2090), (gd.QuotaFor(1), gd.QuotaFor(8)));
            gd.Diff.Value = Difficulty.Pesadelo;
            Assert.Equal((520, 3620), (gd.QuotaFor(1), gd.QuotaFor(8)));
        }

        [Fact]
        public void ClockReadsFromTenAtNightAndCountsWholeHoursLeft()
        {
            var gd = new GameObject("gd").AddComponent<GameDirector>();
            // Each tuple is clock, text and hours left. 150.7 is 2 h 30.7 min after 22:00, so it
            // reads 00:30, and (480 − 150.7) / 60 ≈ 5.49 gives 5 whole hours. Past 480 the text
            // keeps counting (560 reads 07:20) while hours left stays at 0.
            foreach (var (clock, text, left) in new[] { (0f, "22:00", 8), (150.7f, "00:30", 5), (359f, "03:59", 2), (479.9f, "05:59", 0), (560f, "07:20", 0) })
            {
                gd.Clock.Value = clock;
                Assert.Equal((text, left), (gd.ClockText, gd.HoursLeft));
            }
        }
    }
}
