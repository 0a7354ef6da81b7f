// The Hud's panels as the host plays them through keys and clicks: pause and leave, streamer mode, the tool keys
// and the shop, the journal, difficulty and endless mode, the boss night, recap → shop → next night / game over /
// restart, levels and perks; plus the rules those rest on (prices, the recap's money and awards, XP, contracts,
// the endless record).
using System.Linq;
using LorlaRia;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Xunit;

namespace Tests
{
    public class HudTests : GameTest
    {
        /// <summary>What a client's RPC carries: a sender that is not the host.</summary>
        static readonly Unity.Netcode.RpcParams FromClient = new() { Receive = new Unity.Netcode.RpcReceiveParams { SenderClientId = 1 } };

        /// <summary>
        /// base.Dispose does not reset these AutoTest statics, so they are put back before it runs.
        /// Otherwise the next test would inherit the long night and God.
        /// </summary>
        public override void Dispose() { AutoTest.NightSecondsOverride = -1f; AutoTest.God = false; base.Dispose(); }

        static GameDirector Gd => GameDirector.I;

        /// <summary>
        /// The extra frame after the phase switch lets the Hud draw that phase's panel before Shows
        /// reads the texts.
        /// </summary>
        static void UntilPhase(Phase p) { Until(() => Gd.CurPhase.Value == p, 20f); Frames(1); }

        /// <summary>Night one as host with no contracts drawn, so the recap's money is the quota's alone.</summary>
        PlayerController Night()
        {
            // 1e5 s keeps the night from ending on its own. The helpers jump the clock to dawn
            // instead.
            AutoTest.NightSecondsOverride = 1e5f;
            var me = HostLocal();
            StartNight();
            Gd.ContractA.Value = Gd.ContractB.Value = -1;
            return me;
        }

        /// <summary>Ends the night at dawn with the quota beaten by 150 (the host's shortcut) and waits for the recap.</summary>
        static void WinNight() { Gd.CheatRpc(); Gd.Clock.Value = Gd.LeaveAt.Value; UntilPhase(Phase.Recap); }

        /// <summary>Everyone alive is in the carriage, so the bell leaves at once, short of the quota unless set.</summary>
        static void LeaveEarly() { Gd.BellRpc(); UntilPhase(Phase.Recap); }

        // J19
        [Fact]
        public void ToolKeysSpendOneChargeEachAndTheShopSellsAtPriceOf()
        {
            var me = Night();
            // One charge each, so a single press of each key must leave zero.
            foreach (var t in new[] { ToolId.Sal, ToolId.Camera, ToolId.Sino }) me.Inv.GiveServer(t, 1);
            // Facing the open yard, away from the coach, with a monster 5 m ahead.
            me.AutoLook(180f, 0f);
            Frames(2);
            var flashed = Gd.SpawnMonster(1, 0f);
            flashed.TrailerPlace(me.transform.position + new Vector3(0, 0, -5f), 0f, MState.Wander);
            Vector3 heardAt = default;
            // Only a noise with radius 30 is kept. heardAt therefore stays default unless that
            // noise is raised, which the assertion after the loop checks.
            System.Action<Vector3, float, bool> hear = (at, r, _) => { if (r == 30f) heardAt = at; };
            Noise.OnNoise += hear;
            try
            {
                // G, Q and T use salt, camera and bell. The 25 frames let each use finish before
                // the charge count is read.
                foreach (var (key, tool) in new[] { (Key.G, ToolId.Sal), (Key.Q, ToolId.Camera), (Key.T, ToolId.Sino) })
                {
                    Press(key);
                    Frames(25);
                    Assert.Equal(0, me.Inv.Has(tool));
                }
            }
            finally { Noise.OnNoise -= hear; }
            Assert.True(Gd.InSalt(me.transform.position));
            Assert.Equal(MState.Stunned, flashed.State.Value);
            Assert.True(heardAt != default);
            // A fourth G with no salt left must show the refusal message instead of using
            // anything.
            Press(Key.G);
            Assert.True(Shows("Sem Sal Grosso. A loja abre depois da noite."));

            WinNight();
            Press(Key.Enter);
            UntilPhase(Phase.Shop);
            // Set after the recap's payout, so the shop starts from a known 100. Salt costs 60:
            // 100 - 60 = 40, and one purchase gives two charges.
            Gd.Money.Value = 100;
            Frames(1);
            Assert.True(Shows("Espólio da família: 100"));
            Click("COMPRAR · " + Gd.PriceOf(ToolId.Sal));
            Assert.Equal((40, 2), (Gd.Money.Value, me.Inv.Has(ToolId.Sal)));
            Assert.True(Shows("comprou Sal Grosso"));
            // Too little money: the button is off, and the server refuses the RPC anyway.
            var salt = FindButton("COMPRAR · 60");
            Assert.False(salt.interactable);
            salt.onClick.Invoke();
            Frames(2);
            Assert.Equal((40, 2), (Gd.Money.Value, me.Inv.Has(ToolId.Sal)));
            // A permanent tool is sold once.
            Gd.Money.Value = 500;
            // 500 - 150 leaves 350. The label then reads JÁ É SEU, and even a direct BuyRpc buys
            // nothing more.
            Click("COMPRAR · 150");
            Assert.Equal((350, 1), (Gd.Money.Value, me.Inv.Has(ToolId.LanternaForte)));
            Assert.True(Shows("JÁ É SEU"));
            me.Inv.BuyRpc(ToolId.LanternaForte);
            Frames(2);
            Assert.Equal((350, 1), (Gd.Money.Value, me.Inv.Has(ToolId.LanternaForte)));
        }

        // J21
        [Fact]
        public void JournalMarksEvidenceAndTheGuessPaysAtDawn()
        {
            Night();
            var ed = EntityDirector.I;
            Press(Key.J);
            Assert.True(Shows("DIÁRIO"));
            Assert.True(Hud.BlocksInput);
            // Evidence index 2 sets bit 1 << 2 = 4 in Marked.
            Click("· " + Entities.EvidenceNames[2]);
            Assert.Equal(1 << 2, ed.Marked.Value);
            Click(Entities.Names[(int)ed.Type.Value]);
            Assert.Equal((sbyte)ed.Type.Value, ed.Guess.Value);
            Press(Key.J);
            Assert.False(Shows("DIÁRIO") || Hud.BlocksInput);
            WinNight();
            // (550/4 + 150 + 60 for the right entity) XP, rounded to 5.
            Assert.True(Shows("Palpite certo: +250") && Shows("+350 XP"));
            // The 150 surplus from WinNight, plus the 100 a won night pays, plus 250 for the right
            // guess.
            Assert.Equal(150 + 100 + 250, Gd.Money.Value);
            // The next night, a wrong guess costs 100.
            Press(Key.Enter);
            UntilPhase(Phase.Shop);
            Press(Key.Enter);
            UntilPhase(Phase.Night);
            Gd.ContractA.Value = Gd.ContractB.Value = -1;
            Press(Key.J);
            // Adding 1 modulo the list length always names a different entity, wrapping from the
            // last one to the first.
            Click(Entities.Names[((int)ed.Type.Value + 1) % Entities.Names.Length]);
            int before = Gd.Money.Value;
            WinNight();
            Assert.True(Shows("O tabelião desconta 100."));
            // The same 150 + 100 as before, minus the 100 deducted for the wrong guess.
            Assert.Equal(before + 150 + 100 - 100, Gd.Money.Value);
        }

        // J6
        [Fact]
        public void EscOpensThePauseAndSairDaCasaGoesBackToTheMenu()
        {
            HostLocal();
            Press(Key.Escape);
            // While paused, the Hud blocks player input and frees the cursor. A second Escape
            // closes the pause and locks the cursor again.
            Assert.True(Shows("SAIR DA CASA") && Hud.BlocksInput);
            Assert.Equal(CursorLockMode.None, Cursor.lockState);
            Press(Key.Escape);
            Assert.False(Shows("SAIR DA CASA") || Hud.BlocksInput);
            Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
            Press(Key.Escape);
            Click("SAIR DA CASA");
            // Waits for both the Menu scene and its MainMenu. After that, the network manager must
            // have stopped listening.
            Until(() => SceneManager.GetActiveScene().name == Session.MenuScene && Object.FindFirstObjectByType<MainMenu>());
            Assert.False(Unity.Netcode.NetworkManager.Singleton.IsListening);
        }

        // J10, with the night's other readouts
        [Fact]
        public void TheNightsReadoutsShowAndStreamerModeHidesTheCode()
        {
            var me = Night();
            Assert.True(Shows("SALA  " + Session.Code));
            // Night one starts at 22:00 with eight hours until the carriage leaves, and a quota of
            // 400.
            Assert.True(Shows("22:00  ·  Noite 1  ·  a carroça parte em 8h") && Shows("Entregue 0 de 400"));
            Assert.True(Shows($"Pedido do tabelião: {Gd.Request.Value}  +150"));
            Assert.True(Shows("♥♥♥   Fôlego 100%   Bateria 100%"));
            // Dies first, so the Hud switches to the ghost's readout.
            me.Die("Teste.");
            Frames(2);
            Press(Key.E);
            Assert.True(Shows("FANTASMA  ·  [E] piscar luzes  ·  [Q] bater porta  6s"));
            Press(Key.Escape);
            Click("Jogo");
            Click("Modo streamer");
            Press(Key.Escape);
            // The option is reached through the pause menu. Once it is on, the readout starting
            // with SALA and the room code is gone.
            Assert.True(Settings.StreamerMode);
            Assert.False(Shows("SALA"));
        }

        // J24
        [Fact]
        public void NightmareScalesTheNightAndEndlessGoesPastSeven()
        {
            // The menu sets endless and Pesadelo before hosting. Session.HostLocal is then called
            // directly, because the HostLocal helper would call Boot again.
            Boot();
            Click("HOSPEDAR A LIVE");
            Click("CASA INFINITA");
            Click("PESADELO");
            Click("VOLTAR");
            AutoTest.NightSecondsOverride = 1e5f;
            Session.HostLocal();
            Until(() => PlayerController.Local != null && GameDirector.I != null);
            var me = PlayerController.Local;
            StartNight();
            Gd.ContractA.Value = Gd.ContractB.Value = -1;
            Assert.Equal((Difficulty.Pesadelo, true), (Gd.Diff.Value, Gd.Endless.Value));
            // 520, against the 400 that night one shows in the readouts test.
            Assert.Equal(520, Gd.Quota.Value);
            Assert.Equal((1.15f, 1.4f), (Gd.MonsterSpeedMul, ChatMods.HearingMul));
            Assert.True(Shows("PESADELO") && Shows("Casa Infinita"));
            Assert.True(me.FlashlightOn.Value);
            float b0 = me.Battery;
            Frames(90);
            // 90 frames at 1/30 s is 3 s. The drain is 3 × 1.6 / 300 = 0.016, checked to 3
            // decimals.
            Assert.Equal(3f * 1.6f / 300f, b0 - me.Battery, 3);
            // (670/4 + 150) XP × 1.5, rounded to 5; a won endless night is a record.
            WinNight();
            // 520 + 150 = 670 delivered. 670/4 = 167.5, plus 150 gives 317.5, and × 1.5 gives
            // 476.25, which rounds to 475.
            Assert.True(Shows("+475 XP"));
            Assert.True(Shows("Novo recorde da Casa Infinita: 1 noites"));
            Press(Key.Enter);
            UntilPhase(Phase.Shop);
            // Jumps to night 7 in the shop. In endless play that night is neither the finale nor a
            // boss night.
            Gd.Night.Value = 7;
            Press(Key.Enter);
            UntilPhase(Phase.Night);
            Assert.False(Gd.IsFinale);
            Assert.Equal(Gd.QuotaFor(7), Gd.Quota.Value);
            Assert.False(BossNight.I.Active);
            WinNight();
            Assert.Equal(7, Progress.Record);
            Press(Key.Enter);
            UntilPhase(Phase.Shop);
            Assert.Equal(8, Gd.Night.Value);
            // Night 8's quota is night 7's × 1.15, rounded to tens.
            Assert.Equal(Mathf.RoundToInt(Gd.QuotaFor(7) * 1.15f / 10f) * 10, Gd.Quota.Value);
        }

        // J29
        [Fact]
        public void FinaleGoesFromSealsToRitualToEscapeAndVictory()
        {
            AutoTest.God = true;
            AutoTest.NightSecondsOverride = 1e5f;
            var me = HostLocal();
            Gd.FinaleRpc();
            UntilPhase(Phase.Night);
            var boss = BossNight.I;
            Assert.True(Shows("Levem os Selos de Aldric ao altar da capela (leste): 0/3"));
            Assert.Contains(Monster.All, m => m.kind == MonsterKind.Aldric);
            var seals = Relic.All.Where(r => r.Title == "Selo de Aldric").ToList();
            Assert.Equal(3, seals.Count);
            // The three seals are put at the altar, 1 m up and 1 m apart along x (-1, 0, +1).
            for (int i = 0; i < 3; i++) seals[i].Warp(boss.altar.position + new Vector3(i - 1, 1f, 0));
            Until(() => boss.Stage.Value == 2, 5f);
            Frames(1);
            Assert.True(Shows("O RITUAL") && Shows("Fiquem nos círculos do ritual: 0%"));
            // Standing in the first ritual circle moves the boss to stage 3 within 20 s.
            me.TeleportRpc(boss.circles[0].position, 0);
            Until(() => boss.Stage.Value == 3, 20f);
            Frames(1);
            Assert.True(Shows("FUJAM! Todos para a carroça!"));
            // Home: the spawn faces the coach, and E on it is the early departure.
            var spawn = Gd.carriage.spawns[0];
            me.TeleportRpc(spawn.position, spawn.eulerAngles.y);
            me.AutoLook(spawn.eulerAngles.y, 0);
            // Teleporting does not guarantee that the flag is set by the next frame, so the test
            // waits up to 2 s for InCarriage.
            Until(() => me.InCarriage.Value, 2f);
            Frames(2);
            Assert.True(Shows("[E] Partir agora"));
            Press(Key.E);
            UntilPhase(Phase.Victory);
            Assert.True(Shows("VITÓRIA") && Shows("[Enter] jogar de novo"));
        }

        // J31
        [Fact]
        public void RecapShopNextNightThenALossGameOverAndRestart()
        {
            var me = Night();
            WinNight();
            Assert.True(Shows("COTA BATIDA") && Shows("[Enter] continuar"));
            // Only the host's Enter moves on.
            Gd.ContinueRpc(FromClient);
            Frames(2);
            Assert.Equal(Phase.Recap, Gd.CurPhase.Value);
            Press(Key.Enter);
            UntilPhase(Phase.Shop);
            Assert.True(Shows("LOJA") && Shows("[Enter] começar a noite") && Shows($"Noite 2, cota {Gd.QuotaFor(2)}"));
            Press(Key.Enter);
            UntilPhase(Phase.Night);
            Assert.Equal(2, Gd.Night.Value);
            Assert.True(Shows("NOITE 2"));
            int money = Gd.Money.Value;
            // Two bells are given, so the restart can be shown to clear the inventory.
            me.Inv.GiveServer(ToolId.Sino, 2);
            LeaveEarly();
            Assert.True(Shows("COTA PERDIDA"));
            // The lost night pays nothing, so the money is unchanged.
            Assert.Equal(money, Gd.Money.Value);
            Press(Key.Enter);
            UntilPhase(Phase.GameOver);
            Assert.True(Shows("A CASA VENCEU") && Shows("A família caiu na noite 2") && Shows("[Enter] jogar de novo"));
            Press(Key.Enter);
            UntilPhase(Phase.Night);
            // The two nights' XP (290 + 40) reached level 2, whose perk starts the campaign with 150.
            Assert.Equal((1, 150, 0), (Gd.Night.Value, Gd.Money.Value, me.Inv.Has(ToolId.Sino)));
        }

        // J32
        [Fact]
        public void RecapXpRaisesTheLevelAndItsPerksApplyAtTheBell()
        {
            // Starts at 250 XP, still level 1, since level 2 needs 300.
            Progress.AddXp(250);
            Night();
            // 4000/4 + 150 = 1150 XP, so 250 becomes 1400. That passes 900 (level 3) but not 1800
            // (level 4).
            Gd.Delivered.Value = 4000;
            LeaveEarly();
            // 4000/4 + 150 = 1150 XP: from 250 to 1400, two levels up.
            Assert.True(Shows("+1150 XP") && Shows("Família nível 3") && Shows("SUBIU DE NÍVEL!"));
            Assert.True(Shows("Desbloqueado: Herança adiantada") && Shows("Desbloqueado: Kit do caçador"));
            // The level-4 perk must not be unlocked yet.
            Assert.False(Shows("Freguês da casa"));
            Assert.Equal(1400, Progress.Xp);
            // Lose the next night: the restart rings in the new level's perks.
            Press(Key.Enter);
            UntilPhase(Phase.Shop);
            Press(Key.Enter);
            UntilPhase(Phase.Night);
            LeaveEarly();
            Press(Key.Enter);
            UntilPhase(Phase.GameOver);
            Press(Key.Enter);
            UntilPhase(Phase.Night);
            var me = PlayerController.Local;
            // With level 3's perks, the restart starts with 150, one salt and one camera, but no
            // battery.
            Assert.Equal((150, 1, 1, 0), (Gd.Money.Value, me.Inv.Has(ToolId.Sal), me.Inv.Has(ToolId.Camera), me.Inv.Has(ToolId.Bateria)));
            Session.Leave();
            Until(() => Object.FindFirstObjectByType<MainMenu>());
            Click("BESTIÁRIO");
            Assert.True(Shows("Família Vane · nível 3 · " + Progress.Title(3)));
        }

        [Fact]
        public void PriceOfTakesFifteenPercentOffFromLevelFourRoundedToFive()
        {
            var gd = new GameObject("gd").AddComponent<GameDirector>();
            var all = Enumerable.Range(0, ToolInfo.All.Length).Select(i => (ToolId)i).ToArray();
            gd.HostLevel.Value = 3;
            // Up to level 3, every price equals its list price.
            Assert.Equal(ToolInfo.All.Select(t => t.price), all.Select(gd.PriceOf));
            // Rounded half to even, as Unity's RoundToInt: 42.5/5 = 8.5 gives 40.
            gd.HostLevel.Value = 4;
            Assert.Equal(new[] { 130, 50, 70, 100, 170, 35, 40, 0 }, all.Select(gd.PriceOf));
        }

        [Fact]
        public void AWonRecapPaysTheSurplusPlusAHundredAndEachPlayerGetsOneAward()
        {
            var me = Night();
            Gd.Money.Value = 70;
            Gd.Delivered.Value = Gd.Quota.Value + 37;
            me.Stats.relicDamage = 300;
            LeaveEarly();
            Assert.Equal(70 + 37 + 100, Gd.Money.Value);
            Assert.True(Shows("espólio +137"));
            Assert.True(Shows("Primo  ·  Mão de Alface  300 em prejuízo. Culpa o vento."));
            // One title per player, in the list's order, the best scorer first; the rest are tourists.
            var ps = Enumerable.Range(0, 5).Select(i => new GameObject("p" + i).AddComponent<PlayerController>()).ToList();
            ps[0].Stats.delivered = 500; ps[0].Stats.relicDamage = 900;
            ps[1].Stats.relicDamage = 100;
            ps[2].Stats.deathTime = 5f; ps[2].Dead.Value = true;
            ps[4].Stats.hits = 1;
            // Awards is private and static, so it is called through reflection. It returns
            // (player, title, text) tuples.
            var awards = (System.Collections.IEnumerable)typeof(GameDirector).GetMethod("Awards", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                .Invoke(null, new object[] { ps });
            Assert.Equal(new[] { "Carregador Oficial", "Mão de Alface", "Primeiro a Cair", "Imortal", "Turista" },
                awards.Cast<System.ValueTuple<PlayerController, string, string>>().Select(a => a.Item2));
        }

        [Fact]
        public void XpThresholdsGrowAndAddXpCountsTheLevelsGained()
        {
            Assert.Equal(new[] { 0, 300, 900, 1800, 3000 }, new[] { 1, 2, 3, 4, 5 }.Select(Progress.XpFor));
            // 299 stays at level 1, and the next 1 XP reaches 300, one level gained. Another 300
            // makes 600, still level 2, with LevelFrac (600 - 300) / (900 - 300) = 0.5.
            Assert.Equal(0, Progress.AddXp(299));
            Assert.Equal(1, Progress.AddXp(1));
            Assert.Equal(0, Progress.AddXp(300));
            Assert.Equal(0.5f, Progress.LevelFrac, 3);
            // 600 + 1500 = 2100 passes 900 and 1800 but not 3000: two levels, ending at level 4.
            Assert.Equal(2, Progress.AddXp(1500));
            Assert.Equal((4, 2100), (Progress.Level, Progress.Xp));
            // A large negative amount leaves 0 XP and level 1.
            Progress.AddXp(-99999);
            Assert.Equal((1, 0), (Progress.Level, Progress.Xp));
        }

        [Fact]
        public void ContractsPayWhenDoneAndHalfAgainFromLevelSix()
        {
            var gd = new GameObject("gd").AddComponent<GameDirector>();
            gd.QuotaAt.Value = -1;
            // With nothing delivered, contracts 0 and 7 count as done only when the third argument
            // is true.
            Assert.Equal(new[] { false, false, false, false, false, false, false, false }, Enumerable.Range(0, 8).Select(i => Contracts.Done(i, gd, false)));
            Assert.Equal(new[] { true, false, false, false, false, false, false, true }, Enumerable.Range(0, 8).Select(i => Contracts.Done(i, gd, true)));
            gd.CatDelivered.Value = 2; gd.OtherDelivered.Value = 1; gd.QuotaAt.Value = 300; gd.CursedDelivered.Value = true;
            gd.CountDelivered.Value = 10; gd.DeathsNight.Value = 1; gd.Broken.Value = 1;
            Assert.Equal(new[] { false, true, true, true, true, false, true, false }, Enumerable.Range(0, 8).Select(i => Contracts.Done(i, gd, true)));
            // Moving QuotaAt from 300 to 301 makes contract 3 fail.
            gd.QuotaAt.Value = 301;
            Assert.False(Contracts.Done(3, gd, true));
            Object.Destroy(gd.gameObject);
            Frames(1);

            // Played at level 6: nobody dies and nothing breaks, 200 and 150 paid at 1.5×.
            Progress.AddXp(Progress.XpFor(6));
            Night();
            Gd.ContractA.Value = 0; Gd.ContractB.Value = 7;
            Frames(1);
            Assert.True(Shows("Ninguém morre esta noite  +300 de espólio"));
            WinNight();
            Assert.True(Shows("✓ Ninguém morre esta noite +300") && Shows("✓ Nenhuma relíquia quebra +225"));
            // 150 of starting money, the 150 surplus, the 100 a won night pays, then 200 × 1.5 =
            // 300 and 150 × 1.5 = 225 for the two contracts.
            Assert.Equal(150 + 150 + 100 + 300 + 225, Gd.Money.Value);
        }

        [Fact]
        public void AnEndlessGameOverRecordsTheNightsSurvivedOnlyWhenMore()
        {
            // Recording 2 succeeds once. The same number a second time is not a record.
            Assert.True(Progress.TryRecord(2));
            Assert.False(Progress.TryRecord(2));
            Settings.Endless = true;
            AutoTest.NightSecondsOverride = 1e5f;
            HostLocal();
            // Starts on night 4. Losing it counts as 3 nights survived, which beats the record of
            // 2.
            Gd.Night.Value = 4;
            StartNight();
            LeaveEarly();
            Press(Key.Enter);
            UntilPhase(Phase.GameOver);
            Assert.True(Shows("Novo recorde da Casa Infinita: 3 noites"));
            Assert.Equal(3, Progress.Record);
            Press(Key.Enter);
            UntilPhase(Phase.Night);
            LeaveEarly();
            Press(Key.Enter);
            UntilPhase(Phase.GameOver);
            // The restarted game falls on night 1. That does not beat 3, so the record is shown
            // without "Novo".
            Assert.True(Shows("A família caiu na noite 1") && Shows("Recorde da Casa Infinita: 3 noites"));
            Assert.False(Shows("Novo recorde"));
        }
    }
}
