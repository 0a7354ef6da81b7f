/*
 * Runs the game's night cycle on the server: lobby, night, recap, shop, and then game over or
 * victory. Phase, clock and scores live in network variables that clients read and show. Host RPCs
 * (bell, continue, debug) move between phases. StartNight clears the previous spawns, rolls a
 * modifier, contracts and a catacomb seed, then places relics and monsters. Update advances the
 * clock, checks carriage deliveries four times a second and ends the night at the leave time or
 * after everyone is dead. EndNight settles success, contracts, XP and money and sends a
 * pipe-delimited recap string that each client parses in Earn.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LorlaRia
{
    public class GameDirector : NetworkBehaviour
    {
        /// <summary>
        /// Static handle assigned in Awake, so the most recently awakened director wins; IsNight
        /// and outside callers reach the director through it.
        /// </summary>
        public static GameDirector I;

        public GameObject playerPrefab;
        public Carriage carriage;
        /// <summary>
        /// Shuffled by SpawnRelics for house relics and reused by OpenOtherSide with
        /// OtherSide.Offset added, so each spot also stands for its mirrored position.
        /// </summary>
        public Transform[] relicSpots;
        public Transform[] bigSpots;        // dispersos pela casa pra NÃO forrarem o labirinto
        public Transform[] monsterSpots;
        public Transform[] outdoorSpots;    // fora da fortaleza (Lobisomem)
        public Relic[] relicPrefabs;
        public Relic pianoPrefab;           // Item G
        public Monster[] monsterPrefabs;    // 0 Dama 1 Armadura 2 Mordomo 3 Lobisomem 4 Ghoul 5 Bruxa 7 Demônio
        public Pickup keyPrefab;

        /// <summary>
        /// All phase changes are written on the server; clients only read this value and react to
        /// it.
        /// </summary>
        public NetworkVariable<Phase> CurPhase = new(Phase.Lobby);
        public NetworkVariable<int> Night = new(1);
        public NetworkVariable<int> Quota = new(0);
        public NetworkVariable<int> Delivered = new(0);
        /// <summary>
        /// Game minutes after 22:00 at which Update ends the night; StartNight resets it to
        /// Cfg.NightGameMinutes every night.
        /// </summary>
        public NetworkVariable<int> LeaveAt = new(Cfg.NightGameMinutes);
        /// <summary>
        /// Game minutes since 22:00, advanced only in the server branch of Update and reset to zero
        /// in StartNight.
        /// </summary>
        public NetworkVariable<float> Clock = new(0f);
        public NetworkVariable<int> Money = new(0);
        public NetworkVariable<NightMod> Mod = new(NightMod.Nenhum);
        /// <summary>
        /// Set in EndNight from the sign of the entity reward and not synced, so it only holds a
        /// meaningful value on the server.
        /// </summary>
        public bool EntityRight { get; private set; }
        /// <summary>
        /// A non-zero value packs a random number above the low five bits and the catacomb size in
        /// those five bits; BuildCatacombs splits them again with seed &amp; 31.
        /// </summary>
        public NetworkVariable<int> CatacombSeed = new(0);  // 0 = casa sem catacumba (finale)
        /// <summary>
        /// In endless mode this is never true, so endless runs go past FinalNight with growing
        /// quotas instead of a boss night.
        /// </summary>
        public bool IsFinale => !Endless.Value && Night.Value >= Cfg.FinalNight;

        /// <summary>
        /// With perk 4 for the host level, the price drops 15% and rounds to the nearest 5: base
        /// 100 gives 85, base 30 gives 25.5, which becomes 25.
        /// </summary>
        public int PriceOf(ToolId t)
        {
            int basePrice = ToolInfo.All[(int)t].price;
            return Progress.Has(HostLevel.Value, 4) ? Mathf.RoundToInt(basePrice * 0.85f / 5f) * 5 : basePrice;
        }
        /// <summary>
        /// Past FinalNight the quota grows 15% per extra night from the final night's value, so two
        /// nights past gives 1.3225 times it. The result is then scaled by the difficulty
        /// multiplier and rounded to the nearest 10.
        /// </summary>
        public int QuotaFor(int n)
        {
            float q = n <= Cfg.FinalNight ? Cfg.QuotaFor(n) : Cfg.QuotaFor(Cfg.FinalNight) * Mathf.Pow(1.15f, n - Cfg.FinalNight);
            return Mathf.RoundToInt(q * Progress.QuotaMul(Diff.Value) / 10f) * 10;
        }
        /// <summary>
        /// Full moon makes monsters 15% faster, and this multiplies with the difficulty speed
        /// factor.
        /// </summary>
        public float MonsterSpeedMul => (Mod.Value == NightMod.LuaCheia ? 1.15f : 1f) * Progress.SpeedMul(Diff.Value);
        /// <summary>
        /// thunderUntil is only written in the server branch of Update, so on a pure client this
        /// stays false.
        /// </summary>
        public bool ThunderMasking => Time.time < thunderUntil;
        float thunderUntil, nextLightning;
        int lastHour;
        /// <summary>
        /// OpenOtherSide sets at most three bits; EndNight and the early-return path of
        /// OpenOtherSide both reset it to zero.
        /// </summary>
        public NetworkVariable<int> MirrorMask = new(0);   // bit i = portal i aberto esta noite
        public NetworkVariable<Difficulty> Diff = new(Difficulty.Profissional);
        public NetworkVariable<bool> Endless = new(false);
        public NetworkVariable<int> HostLevel = new(1);
        /// <summary>
        /// -1 means no contract; StartNight sets both together and EndNight skips negative indexes.
        /// </summary>
        public NetworkVariable<int> ContractA = new(-1), ContractB = new(-1);

        // contagem pro cartão de estatísticas (server)
        public NetworkVariable<int> DeathsNight = new(0);
        /// <summary>
        /// origin 1 marks catacomb relics and origin 2 marks Other Side relics; both counts go up
        /// only for non-fake deliveries.
        /// </summary>
        public NetworkVariable<int> CatDelivered = new(0), OtherDelivered = new(0), CountDelivered = new(0);
        public NetworkVariable<int> Broken = new(0);          // quedas de tensão nesta noite
        /// <summary>
        /// Written only once per night, the first time Delivered reaches Quota, and reset to -1 in
        /// StartNight.
        /// </summary>
        public NetworkVariable<int> QuotaAt = new(-1);       // Clock em que a cota bateu (server)
        public NetworkVariable<bool> CursedDelivered = new(false);

        // O Tabelião pede o objeto da noite.
        public NetworkVariable<FixedString64Bytes> Request = new("");
        public NetworkVariable<bool> RequestPaid = new(false);
        /// <summary>
        /// Each entry is a position and an expiry time; expired entries are pruned lazily inside
        /// InSalt, and EndNight clears the whole list.
        /// </summary>
        readonly List<(Vector3 at, float until)> salt = new();
        public void AddSalt(Vector3 pos, float seconds) => salt.Add((pos, Time.time + seconds));
        /// <summary>
        /// A point counts as salted within 1.8 m of any live entry, because 3.24 is 1.8 squared and
        /// compared against the squared distance.
        /// </summary>
        public bool InSalt(Vector3 p)
        {
            salt.RemoveAll(s => Time.time > s.until);
            foreach (var s in salt) if ((s.at - p).sqrMagnitude < 3.24f) return true;
            return false;
        }

        /// <summary>
        /// Holds every network object this director spawns: relics, keys and monsters from all
        /// spawn paths. ClearWorld despawns them all between nights.
        /// </summary>
        readonly List<NetworkObject> spawned = new();
        /// <summary>
        /// allDeadAt stays at -1 while nobody is waiting on a full wipe; otherwise it holds the
        /// time the wipe was first seen.
        /// </summary>
        float nextZoneCheck, allDeadAt = -1f;
        /// <summary>
        /// Filled by OnPlayerDied with the clock text at death, cleared in StartNight and read by
        /// BuildRecap for each player's last death.
        /// </summary>
        readonly List<(string name, string cause, string time)> deathsTonight = new();

        /// <summary>
        /// StartNight leaves this modifier out of the draw, so paid modifiers never repeat two
        /// nights in a row; Nenhum is not in the draw list, so after a quiet night all six are
        /// possible.
        /// </summary>
        NightMod lastMod;
        /// <summary>
        /// These results are computed in EndNight and then used by BuildRecap and ContinueRpc.
        /// </summary>
        bool lastSuccess;
        string entityLine;
        int entityReward, contractMoney, nightXp, moneyGained;

        /// <summary>
        /// False when there is no director yet, so static callers do not need their own null check.
        /// </summary>
        public static bool IsNight => I && I.CurPhase.Value == Phase.Night;
        /// <summary>
        /// For example, Clock 150.7 floors to 150, so h = (22 + 2) % 24 = 0 and the text is
        /// "00:30".
        /// </summary>
        public string ClockText
        {
            get
            {
                int m = Mathf.FloorToInt(Clock.Value);             // começa às 22:00
                int h = (22 + m / 60) % 24;
                return $"{h:00}:{m % 60:00}";
            }
        }
        /// <summary>
        /// Integer division drops partial hours: LeaveAt 480 and Clock 250.9 give 230 / 60 = 3.
        /// </summary>
        public int HoursLeft => Mathf.Max(0, (LeaveAt.Value - Mathf.FloorToInt(Clock.Value)) / 60);

        // ---------- spawn ----------

        static readonly string[] Rules = {
            "A Dama de Branco odeia luz. Lanterna na cara dela.",
            "A Armadura Viva dorme até ouvir barulho. Fale baixo perto dela.",
            "O Mordomo patrulha com uma vela e fecha portas. Ele vê longe.",
            "O Lobisomem só caça ao ar livre. Dentro da casa você some pra ele.",
            "O Ghoul vive nas paredes. Ouviu arranhar? Saia dali ou ilumine.",
            "A Bruxa Cega não vê nada. Ela só ouve vozes. Fiquem calados.",
            "",
            "O Demônio do Outro Lado só anda quando ninguém olha. Não pisquem. Andem de costas." };
        /// <summary>
        /// Monster kinds already announced with IntroRpc; it survives across nights and is only
        /// cleared when a new run starts after game over or victory.
        /// </summary>
        readonly HashSet<int> introduced = new();
        /// <summary>
        /// Rich-text lines rebuilt in EndNight, one per active contract, and copied into the recap
        /// as C| lines.
        /// </summary>
        readonly List<string> contractLines = new();

        void Awake()
        {
            I = this;
        }

        /// <summary>
        /// Every peer subscribes to modifier and seed changes so lights and catacombs rebuild
        /// locally, then applies the current values at once for late joiners. The server then hooks
        /// scene, sync and disconnect events, spawns players already connected and copies local
        /// settings into network variables.
        /// </summary>
        public override void OnNetworkSpawn()
        {
            // welcomed is static, so the welcome voice plays at most once per process even if the
            // director spawns again.
            if (!welcomed && CurPhase.Value == Phase.Lobby)
            {
                welcomed = true;
                StartCoroutine(Welcome());
            }
            Mod.OnValueChanged += (_, m) => HouseLights.I?.ApplyNight(m);
            Catacombs.Ensure(); OtherSide.Ensure();
            CatacombSeed.OnValueChanged += (_, s) => BuildCatacombs(s);
            BuildCatacombs(CatacombSeed.Value);
            HouseLights.I?.ApplyNight(Mod.Value);
            if (!IsServer) return;

            NetworkManager.SceneManager.OnLoadEventCompleted += OnLoadCompleted;
            NetworkManager.SceneManager.OnSynchronizeComplete += SpawnPlayer;
            NetworkManager.OnClientDisconnectCallback += OnDisconnect;

            // host
            foreach (var id in NetworkManager.ConnectedClientsIds) SpawnPlayer(id);
            // Diff is assigned before the QuotaFor call below, because QuotaFor reads the
            // difficulty multiplier.
            Diff.Value = Settings.Difficulty;
            Endless.Value = Settings.Endless;
            HostLevel.Value = Progress.Level;
            Quota.Value = QuotaFor(1);
            // não começa a noite: o host toca o sino quando quiser
        }

        /// <summary>
        /// The second line plays only if the lobby is still open about 24.5 seconds after spawn.
        /// </summary>
        IEnumerator Welcome()
        {
            yield return new WaitForSeconds(2.5f);
            Sfx.Voice("graves_abertura", 1f);
            yield return new WaitForSeconds(22f);
            if (CurPhase.Value == Phase.Lobby) Sfx.Voice("graves_morwen", 1f);
        }
        static bool welcomed;

        /// <summary>
        /// Removes the server-side event handlers added in OnNetworkSpawn; the checks avoid
        /// touching a NetworkManager or scene manager that is already gone.
        /// </summary>
        public override void OnNetworkDespawn()
        {
            if (NetworkManager && NetworkManager.SceneManager != null)
            {
                NetworkManager.SceneManager.OnLoadEventCompleted -= OnLoadCompleted;
                NetworkManager.SceneManager.OnSynchronizeComplete -= SpawnPlayer;
            }
            if (NetworkManager) NetworkManager.OnClientDisconnectCallback -= OnDisconnect;
        }

        /// <summary>
        /// Players whose scene load timed out are not spawned here; they can still be spawned
        /// through OnSynchronizeComplete.
        /// </summary>
        void OnLoadCompleted(string scene, LoadSceneMode mode, List<ulong> done, List<ulong> timedOut)
        {
            foreach (var id in done) SpawnPlayer(id);
        }

        void OnDisconnect(ulong id)
        {
            if (CurPhase.Value == Phase.Night) Toast("Alguém caiu da live.");
        }

        /// <summary>
        /// Called from the host loop, scene-load completion and client sync, so the early returns
        /// make repeated calls for the same client harmless. Spawn points wrap by player count:
        /// with four points, the fifth player uses point 0. Someone who joins mid-night is spawned
        /// and then killed at once.
        /// </summary>
        void SpawnPlayer(ulong clientId)
        {
            if (!NetworkManager.ConnectedClients.TryGetValue(clientId, out var client)) return;
            if (client.PlayerObject != null) return;
            int nth = PlayerController.All.Count;
            var spawn = carriage.spawns[nth % carriage.spawns.Length];
            var go = Instantiate(playerPrefab, spawn.position, spawn.rotation);
            var pc = go.GetComponent<PlayerController>();
            pc.Skin.Value = (byte)(clientId % 251);      // 251 peles cobrem qualquer tamanho de lobby
            go.GetComponent<NetworkObject>().SpawnAsPlayerObject(clientId, true);

            if (CurPhase.Value == Phase.Night) pc.Die("Chegou atrasado.");
        }

        // ---------- server loops ----------

        void Update()
        {
            if (!IsServer) return;

            // The zone check runs every 0.25 s in every phase. It tests a point 1 m above each
            // player's feet, and deliveries are checked at the same rate but only at night.
            if (Time.time > nextZoneCheck)
            {
                nextZoneCheck = Time.time + 0.25f;
                foreach (var pc in PlayerController.All)
                    pc.InCarriage.Value = carriage.Contains(pc.transform.position + Vector3.up);
                if (CurPhase.Value == Phase.Night) CheckDeliveries();
            }

            // From here on only night logic runs; the clock rate maps Cfg.NightSeconds of real
            // time onto Cfg.NightGameMinutes of game time.
            if (CurPhase.Value != Phase.Night) return;

            // 8 horas de relógio (22:00 a 06:00) em Cfg.NightSeconds
            Clock.Value += (Cfg.NightGameMinutes / Cfg.NightSeconds) * Time.deltaTime;

            // h counts whole hours since 22:00; StartNight resets lastHour to 0, so the first
            // chime comes at hour 1, and each chime also shuffles doors.
            int h = Mathf.FloorToInt(Clock.Value / 60f);
            if (h != lastHour) { lastHour = h; BadaladaRpc(h); ChatDirector.I?.OnHour(h); DoorSystem.I?.ShuffleServer(0.35f); }
            // Strikes come 18 to 40 s apart, and monster noise is masked for the flash delay plus
            // 4 s.
            if (Mod.Value == NightMod.Tempestade && Time.time > nextLightning)
            {
                nextLightning = Time.time + Random.Range(18f, 40f);
                float d = Random.Range(0.4f, 1.6f);
                thunderUntil = Time.time + d + 4f;    // o ruído do monstro no trovão não conta no chat
                LightningRpc(d);
            }
            // Reaching LeaveAt ends the night before the wipe check runs.
            if (Clock.Value >= LeaveAt.Value) { EndNight(); return; }

            // On a full wipe the toast is shown once and the night ends after 6 s; if anyone is
            // alive again, the timer resets to -1.
            int alive = PlayerController.AliveCount;
            if (alive == 0 && PlayerController.All.Count > 0)
            {
                if (allDeadAt < 0) { allDeadAt = Time.time; Toast("<color=#ff2b3d>Ninguém sobrou.</color> A carroça parte sem vocês."); }
                else if (Time.time - allDeadAt > 6f) EndNight();
            }
            else allDeadAt = -1f;
        }

        /// <summary>
        /// Loops over a copy of Relic.All because despawning a relic during the loop can change the
        /// live collection. A relic counts only when nobody holds it and it sits inside the
        /// carriage. Fake relics give 0 and are still consumed. A real relic worth 120 whose title
        /// matches the request gives 270, and only once per night.
        /// </summary>
        void CheckDeliveries()
        {
            foreach (var r in Relic.All.ToArray())
            {
                if (!r.IsSpawned || r.HolderCount > 0) continue;
                if (!carriage.Contains(r.transform.position)) continue;

                int gained = r.fake ? 0 : r.Value.Value;
                if (!RequestPaid.Value && !r.fake && r.Title == Request.Value.ToString())
                {
                    RequestPaid.Value = true; gained += 150;
                    Toast("<color=#e3c06a>Pedido do tabelião entregue: +150</color>");
                }
                Delivered.Value += gained;
                if (!r.fake) { CountDelivered.Value++; if (r.origin == 1) CatDelivered.Value++; if (r.origin == 2) OtherDelivered.Value++; if (r.Cursed.Value) CursedDelivered.Value = true; }
                // Floors the clock so the stats card records the game minute the quota was met.
                if (QuotaAt.Value < 0 && Delivered.Value >= Quota.Value) QuotaAt.Value = Mathf.FloorToInt(Clock.Value);
                // Credit goes to the last holder only if that client is still connected and has a
                // player object.
                if (NetworkManager.ConnectedClients.TryGetValue(r.lastHolderClient, out var cl) && cl.PlayerObject)
                    cl.PlayerObject.GetComponent<PlayerController>().Stats.delivered += gained;
                DeliveredRpc(r.Title, gained, r.fake, r.transform.position);

                r.NetworkObject.Despawn(true);     // relíquia consumida (falsa também some)
            }
        }

        /// <summary>
        /// Debug shortcut: the sender must be the server's own client and it must be night. It then
        /// raises Delivered to at least quota plus 150 and the clock to 10 minutes before leaving,
        /// without ever lowering either.
        /// </summary>
        [Rpc(SendTo.Server)]
        public void CheatRpc(RpcParams rp = default)
        {
            if (rp.Receive.SenderClientId != NetworkManager.ServerClientId) return;   // só o host
            if (CurPhase.Value != Phase.Night) return;
            Delivered.Value = Mathf.Max(Delivered.Value, Quota.Value + 150);
            Clock.Value = Mathf.Max(Clock.Value, LeaveAt.Value - 10);   // 05:50
            Toast("<color=#9146ff>[teste]</color> cota preenchida, 05:50");
        }

        // Menu > Debug (só o host): pula direto pra Noite 7 e o finale do monstro final.
        [Rpc(SendTo.Server)]
        public void FinaleRpc(RpcParams rp = default)
        {
            // Sets the night to FinalNight and starts it directly. It skips ApplyPerks and is
            // ignored while a night is running.
            if (rp.Receive.SenderClientId != NetworkManager.ServerClientId) return;
            if (CurPhase.Value == Phase.Night) return;
            Night.Value = Cfg.FinalNight;
            StartNight();
        }

        /// <summary>
        /// The early-leave count only includes living players outside the carriage; dead players
        /// never block departure.
        /// </summary>
        public string CarriagePrompt()
        {
            bool host = IsHost;
            switch (CurPhase.Value)
            {
                case Phase.Lobby:
                    return host ? "[E] Tocar o sino: começar a noite" : "Esperando o host tocar o sino";
                case Phase.Night:
                    int missing = PlayerController.All.Count(p => p.Alive && !p.InCarriage.Value);
                    if (missing <= 0) return host ? "[E] Partir agora" : "Todos dentro. O host pode partir.";
                    return $"Carroça: faltam {missing} primo(s) dentro para partir cedo";
                default:
                    return "";
            }
        }

        // o sino da carroça: no lobby começa a noite, de noite parte cedo se todos os vivos estão dentro
        [Rpc(SendTo.Server)]
        public void BellRpc(RpcParams rp = default)
        {
            // In the lobby the order is: ring on every client, apply perks, start the night. At
            // night it ends early only if every player is dead or inside the carriage.
            if (rp.Receive.SenderClientId != NetworkManager.ServerClientId) return;   // só o host
            if (CurPhase.Value == Phase.Lobby)
            {
                BellRungRpc();
                ApplyPerks();
                StartNight();
                return;
            }
            if (CurPhase.Value == Phase.Night && PlayerController.All.All(p => !p.Alive || p.InCarriage.Value))
                EndNight();
        }

        /// <summary>
        /// After a successful recap it moves to the next night's quota and the shop; after a
        /// failure it goes to game over. From game over or victory it resets night, money, intros
        /// and inventories before starting night 1. StartNight computes the quota again either way.
        /// </summary>
        [Rpc(SendTo.Server)]
        public void ContinueRpc(RpcParams rp = default)
        {
            if (rp.Receive.SenderClientId != NetworkManager.ServerClientId) return;   // só o host
            if (CurPhase.Value == Phase.Recap)
            {
                if (lastSuccess)
                {
                    Night.Value++;
                    Quota.Value = QuotaFor(Night.Value);
                    CurPhase.Value = Phase.Shop;
                }
                else
                {
                    CurPhase.Value = Phase.GameOver;
                    GameOverRpc(Night.Value);
                }
            }
            else if (CurPhase.Value == Phase.Shop) StartNight();
            else if (CurPhase.Value == Phase.GameOver || CurPhase.Value == Phase.Victory)
            {
                Night.Value = 1;
                Money.Value = 0;
                introduced.Clear();
                foreach (var pc in PlayerController.All) pc.Inv.ResetServer();
                ApplyPerks();
                StartNight();
            }
        }

        /// <summary>
        /// ClearWorld runs first so last night's objects are gone before anything new is placed.
        /// Per-night stats, deaths and the clock are then reset. The catacomb is built before
        /// relics and monsters so PopulateCatacombs can find its cells. Phase becomes Night only at
        /// the end, right before clients are told.
        /// </summary>
        void StartNight()
        {
            ClearWorld();
            deathsTonight.Clear();
            int n = Night.Value;
            Quota.Value = QuotaFor(n);
            bool finale = IsFinale;
            if (finale) Quota.Value = 0;

            // Six modifiers minus last night's, so usually five are drawn from; night 1 and the
            // finale always get Nenhum.
            var mods = new[] { NightMod.LuaCheia, NightMod.Tempestade, NightMod.Silenciosa, NightMod.Apagao, NightMod.Banquete, NightMod.Neblina }
                .Where(m => m != lastMod).ToArray();
            Mod.Value = n == 1 || finale ? NightMod.Nenhum : mods[Random.Range(0, mods.Length)];
            lastMod = Mod.Value;
            // A silent night doubles hearing, multiplied by the difficulty's hearing factor;
            // EndNight puts it back to 1.
            ChatMods.HearingMul = (Mod.Value == NightMod.Silenciosa ? 2f : 1f) * Progress.HearMul(Diff.Value);

            DeathsNight.Value = 0;
            CatDelivered.Value = 0; OtherDelivered.Value = 0; CountDelivered.Value = 0;
            Broken.Value = 0;
            QuotaAt.Value = -1;
            CursedDelivered.Value = false;

            // Available contracts are shuffled and the first two are offered; with fewer than two,
            // or in the finale, both stay at -1.
            var offers = Enumerable.Range(0, Contracts.All.Length).Where(i => Contracts.Available(i, n)).OrderBy(_ => Random.value).ToList();
            ContractA.Value = finale || offers.Count < 2 ? -1 : offers[0];
            ContractB.Value = finale || offers.Count < 2 ? -1 : offers[1];

            // The first storm strike can come 8 s after the night starts.
            nextLightning = Time.time + 8f;
            Delivered.Value = 0;
            Clock.Value = 0f;
            lastHour = 0;
            LeaveAt.Value = Cfg.NightGameMinutes;     // 06:00

            // Every player is revived at a carriage spawn, whether or not they died last night.
            for (int i = 0; i < PlayerController.All.Count; i++)
            {
                var s = carriage.spawns[i % carriage.spawns.Length];
                PlayerController.All[i].Revive(s.position, s.eulerAngles.y);
            }

            if (!finale)
            {
                // Packs a random value from 1 to 2^25 - 1, shifted left five bits, with the size
                // in the low bits. The size tops out at 26, so it always fits in 5 bits; night 3
                // stores 20.
                CatacombSeed.Value = Random.Range(1, 1 << 25) << 5 | CatacombSize(n);
                BuildCatacombs(CatacombSeed.Value);
            }
            SpawnRelics(n);
            SpawnMonsters(n);
            if (!finale) PopulateCatacombs(n);
            OpenOtherSide(n, finale);

            // Full moon adds one werewolf, or two from night 5, using outdoor spots and 30 m from
            // the carriage.
            if (Mod.Value == NightMod.LuaCheia)
            {
                SpawnMonster((int)MonsterKind.Lobisomem, 30f);
                if (n >= 5) SpawnMonster((int)MonsterKind.Lobisomem, 30f);
            }
            if (Mod.Value == NightMod.Banquete)
            {
                SpawnMonster((int)MonsterKind.Armadura, 25f);
                // Banquet doubles every relic already spawned, including catacomb and Other Side
                // ones. Other Side relics, already doubled, end at four times their rolled value.
                foreach (var r in Relic.All) r.Value.Value *= 2;
            }

            if (finale) BossNight.I?.Begin();
            else EntityDirector.I?.NewNight();
            HouseReactions.I?.NewNight();
            ChatDirector.I?.ResetNight();
            DoorSystem.I?.NightSetup(carriage.transform.position);

            // Setting the phase just before the RPC means clients get the night card as Night goes
            // live.
            CurPhase.Value = Phase.Night;
            NightStartRpc(n, Quota.Value, (byte)Mod.Value, finale, ContractA.Value, ContractB.Value, (byte)Diff.Value);
        }

        /// <summary>
        /// Relics go on grounded spots in random order, capped by the spot count. There is a 15%
        /// chance to draw from the big pool, and a P-size pick has a 30% chance to be redrawn among
        /// small ones. Leftover spots then hold the will at the first spot and up to two keys at
        /// the next two.
        /// </summary>
        void SpawnRelics(int n)
        {
            var spots = relicSpots.Where(s => Grounded(s.position)).OrderBy(_ => Random.value).ToList();
            int count = Mathf.Min(Cfg.RelicCountFor(n), spots.Count);
            var small = relicPrefabs.Where(r => r.size <= RelicSize.M).ToArray();
            var big = relicPrefabs.Where(r => r.size == RelicSize.G).ToArray();
            for (int i = 0; i < count; i++)
            {
                var from = Random.value < 0.15f && big.Length != 0 ? big : small;
                var prefab = from[Random.Range(0, from.Length)];
                if (prefab.size == RelicSize.P && Random.value < 0.3f) prefab = small[Random.Range(0, small.Length)];
                SpawnRelic(prefab, spots[i].position + Vector3.up * 0.3f, Quaternion.Euler(0, Random.Range(0, 360), 0));
            }
            if (pianoPrefab && bigSpots.Length != 0)
            {
                var b = bigSpots[Random.Range(0, bigSpots.Length)];
                SpawnRelic(pianoPrefab, b.position + Vector3.up * 0.2f, b.rotation);
            }

            var rest = spots.Skip(count).ToList();
            var will = relicPrefabs.FirstOrDefault(r => r.displayName.StartsWith("Testamento"));
            if (will && rest.Count > 0)
            {
                var w = SpawnRelic(will, rest[0].position + Vector3.up * 0.3f, Quaternion.identity);
                w.NameVar.Value = "Testamento da Família";
                w.Value.Value = 250;
                w.fragility = 40f;
            }

            // uma relíquia amaldiçoada a partir da Noite 2, e o pedido do tabelião
            var candidates = Relic.All.Where(r => r.size != RelicSize.Enorme && !r.Title.StartsWith("Testamento")).ToList();
            if (n >= 2 && candidates.Count > 0)
            {
                var c = candidates[Random.Range(0, candidates.Count)];
                c.Cursed.Value = true;
                // A cursed relic is worth triple. It is removed from the candidates so the
                // notary's request never names that same instance.
                c.Value.Value *= 3;
                c.NameVar.Value = c.Title + " Amaldiçoado";
                candidates.Remove(c);
            }
            RequestPaid.Value = false;
            Request.Value = candidates.Count > 0 ? candidates[Random.Range(0, candidates.Count)].Title : "";

            for (int k = 0; k < 2 && keyPrefab && rest.Count > k + 1; k++)
            {
                var key = Instantiate(keyPrefab, rest[k + 1].position + Vector3.up * 0.6f, Quaternion.identity);
                key.NetworkObject.Spawn(true);
                spawned.Add(key.NetworkObject);
            }
        }

        /// <summary>
        /// Casts from 0.5 m above p down 2 m against the environment layer, so ground counts if it
        /// lies no more than 1.5 m below p.
        /// </summary>
        public static bool Grounded(Vector3 p) =>
            Physics.Raycast(p + Vector3.up * 0.5f, Vector3.down, 2f, Layers.Env, QueryTriggerInteraction.Ignore);

        /// <summary>
        /// Grows by 2 per night up to night 6: night 1 gives 16, night 6 and later give 26.
        /// </summary>
        public static int CatacombSize(int night) => 14 + Mathf.Min(night, 6) * 2;

        /// <summary>
        /// Seed 0 means there is no catacomb, so nothing is built; the low five bits pass the size.
        /// </summary>
        void BuildCatacombs(int seed)
        {
            if (seed != 0) Catacombs.I?.Build(seed, seed & 31);
        }

        // ---------- CATACUMBA ----------
        void PopulateCatacombs(int n)
        {
            // Catacomb relics number min(4 + n/2, 7): 5 on night 2 and 7 from night 6. Each one's
            // value is multiplied by 1.6 and rounded to the nearest 5, so 100 becomes 160.
            var cat = Catacombs.I;
            if (!cat || cat.cells.Count == 0) return;
            var pool = relicPrefabs.Where(r => r.size <= RelicSize.M && !r.displayName.StartsWith("Testamento")).ToArray();
            foreach (var at in cat.RelicSpots(Mathf.Min(4 + n / 2, 7), CatacombSeed.Value))
            {
                var r2 = SpawnRelic(pool[Random.Range(0, pool.Length)], at,
                    Quaternion.Euler(0, Random.Range(0, 360), 0));
                r2.Value.Value = Mathf.RoundToInt(r2.Value.Value * 1.6f / 5f) * 5;
                r2.origin = 1;
            }
            // o monstro pesado aparece lá embaixo: você pega o objeto e recua
            if (n >= 2)
            {
                // From night 2 one heavy monster guards the farthest cell: the Mordomo before night 4
                // and the Ghoul from then on. If no navmesh point is found within 3 m, none spawns.
                int kind = n >= 4 ? (int)MonsterKind.Ghoul : (int)MonsterKind.Mordomo;
                // The bounds check skips the guard if the prefab array does not reach that kind.
                if (kind < monsterPrefabs.Length && UnityEngine.AI.NavMesh.SamplePosition(cat.FarthestCell(), out var h, 3f, -1))
                {
                    var m = Instantiate(monsterPrefabs[kind], h.position, Quaternion.Euler(0, Random.Range(0, 360), 0));
                    m.NetworkObject.Spawn(true); spawned.Add(m.NetworkObject);
                }
            }
        }

        // ---------- OUTRO LADO ----------
        void OpenOtherSide(int n, bool finale)
        {
            // Opens up to three random mirrors; with five mirrors, three distinct bits are set,
            // and with two, both are set.
            var otherSide = OtherSide.I;
            int count = otherSide ? otherSide.Mirrors.Count : 0;
            if (finale || n < 2 || count == 0) { MirrorMask.Value = 0; return; }
            int mask = 0;
            foreach (int i in Enumerable.Range(0, count).OrderBy(_ => Random.value).Take(Mathf.Min(3, count)))
                mask |= 1 << i;
            MirrorMask.Value = mask;

            var pool = relicPrefabs.Where(r => r.size <= RelicSize.M && !r.displayName.StartsWith("Testamento")).ToArray();
            // Places 5 + n/2 relics at house spots shifted by OtherSide.Offset, keeping only spots
            // whose shifted position is grounded. Each is worth double and tagged origin 2.
            foreach (var s in relicSpots.Where(s => Grounded(s.position + OtherSide.Offset)).OrderBy(_ => Random.value).Take(5 + n / 2))
            {
                var r = SpawnRelic(pool[Random.Range(0, pool.Length)], s.position + OtherSide.Offset + Vector3.up * 0.3f,
                    Quaternion.Euler(0, Random.Range(0, 360), 0));
                r.Value.Value *= 2;
                r.NameVar.Value = r.Title + " do Outro Lado";
                r.origin = 2;
            }

            // a Bruxa e o Demônio guardam o outro lado
            foreach (int sp in new[] { (int)MonsterKind.Bruxa, (int)MonsterKind.Demonio })
                if (sp < monsterPrefabs.Length)
                    for (int t = 0; t < 30; t++)
                    {
                        // Each guard gets up to 30 tries at a random shifted monster spot that has
                        // navmesh within 3 m and is grounded. If all 30 fail, that guard does not
                        // spawn and is not announced.
                        if (!UnityEngine.AI.NavMesh.SamplePosition(monsterSpots[Random.Range(0, monsterSpots.Length)].position + OtherSide.Offset, out var h, 3f, -1)) continue;
                        if (!Grounded(h.position)) continue;
                        var m = Instantiate(monsterPrefabs[sp], h.position, Quaternion.Euler(0, Random.Range(0, 360), 0));
                        m.NetworkObject.Spawn(true); spawned.Add(m.NetworkObject);
                        if (introduced.Add(sp)) IntroRpc((byte)sp);
                        break;
                    }
        }

        /// <summary>
        /// Rolls a value from 80% to 125% of baseValue, rounded to the nearest 5, after the spawn
        /// so the network variable can be written. The relic is returned so callers can override
        /// its name, value or origin.
        /// </summary>
        public Relic SpawnRelic(Relic prefab, Vector3 pos, Quaternion rot)
        {
            var r = Instantiate(prefab, pos, rot);
            r.NetworkObject.Spawn(true);
            r.Value.Value = Mathf.RoundToInt(prefab.baseValue * Random.Range(0.8f, 1.25f) / 5f) * 5;
            r.NameVar.Value = prefab.displayName;
            spawned.Add(r.NetworkObject);
            return r;
        }

        void SpawnMonsters(int n)
        {
            var kinds = new List<int> { (int)MonsterKind.Dama };                 // Dama sempre
            if (n >= 2) kinds.Add((int)MonsterKind.Armadura);
            if (n >= 3) kinds.Add((int)MonsterKind.Mordomo);
            if (n >= 4) kinds.Add((int)MonsterKind.Ghoul);
            if (n >= 5) kinds.Add((int)MonsterKind.Bruxa);
            // The Armadura is listed twice from night 6, so two Armors spawn.
            if (n >= 6) kinds.Add((int)MonsterKind.Armadura);                                        // Noite 6: segunda Armadura
            if (Diff.Value == Difficulty.Pesadelo) kinds.Add(n >= 3 ? (int)MonsterKind.Mordomo : (int)MonsterKind.Dama);   // +1 extra
            // One random extra monster for each even night from 8 on: night 8 adds one, night 10
            // adds two.
            for (int i = 8; i <= n; i += 2) kinds.Add(new[] { (int)MonsterKind.Dama, (int)MonsterKind.Armadura, (int)MonsterKind.Mordomo, (int)MonsterKind.Ghoul, (int)MonsterKind.Bruxa }[Random.Range(0, 5)]);  // +1 a cada 2 noites depois da 7
            foreach (int k in kinds) SpawnMonster(k, 25f);
            // The werewolf is added after the spawn loop, so it only serves the intro; full-moon
            // werewolves are spawned in StartNight.
            if (Mod.Value == NightMod.LuaCheia) kinds.Add((int)MonsterKind.Lobisomem);
            foreach (int k in kinds.Distinct())
                if (introduced.Add(k)) IntroRpc((byte)k);
        }

        /// <summary>Spawna 1 monstro a >= minDist da carroça e longe dos jogadores.</summary>
        public Monster SpawnMonster(int kind, float minDistFromCarriage)
        {
            // Returns null when the prefab array does not reach the kind or the chosen pool is
            // empty.
            var pool = kind == (int)MonsterKind.Lobisomem && outdoorSpots != null && outdoorSpots.Length > 0 ? outdoorSpots : monsterSpots;
            if (kind >= monsterPrefabs.Length || pool.Length == 0) return null;
            Vector3 cp = carriage.transform.position;
            Transform best = null;
            // Up to 20 random tries for a spot at least minDist from the carriage and more than 12
            // m from every player; if none qualify, any spot in the pool is used.
            for (int t = 0; t < 20 && best == null; t++)
            {
                var s = pool[Random.Range(0, pool.Length)];
                if (Vector3.Distance(s.position, cp) < minDistFromCarriage) continue;
                // NADA aparece na sua cara: mínimo 12m de qualquer jogador
                if (Enumerable.All(PlayerController.All, p => Vector3.Distance(p.transform.position, s.position) > 12f)) best = s;
            }
            if (best == null) best = pool[Random.Range(0, pool.Length)];
            var m = Instantiate(monsterPrefabs[kind], best.position, Quaternion.Euler(0, Random.Range(0, 360), 0));
            m.NetworkObject.Spawn(true);
            spawned.Add(m.NetworkObject);
            return m;
        }


        /// <summary>
        /// Objects already destroyed or despawned elsewhere are skipped before the list is emptied.
        /// </summary>
        void ClearWorld()
        {
            foreach (var no in spawned)
                if (no && no.IsSpawned) no.Despawn(true);
            spawned.Clear();
        }

        /// <summary>Encerra a noite por fora (trailer).</summary>
        public void TrailerEndNight() => EndNight();

        /// <summary>
        /// The phase guard makes repeat calls do nothing. Everyone drops their items with no
        /// fragility damage, and anyone outside the carriage dies. The world is cleared, then
        /// success, contracts, XP and money are settled. It moves to Victory only on a won finale,
        /// and to Recap otherwise.
        /// </summary>
        void EndNight()
        {
            if (CurPhase.Value != Phase.Night) return;

            foreach (var pc in PlayerController.All)
            {
                pc.DropServer(applyFragility: false);
                if (pc.Alive && !pc.InCarriage.Value) pc.Die("Perdeu a carroça. Ela não espera ninguém.");
            }
            ClearWorld();
            salt.Clear();
            Mod.Value = NightMod.Nenhum;
            MirrorMask.Value = 0;
            ChatMods.HearingMul = 1f;

            bool finale = IsFinale;
            entityLine = EntityDirector.I ? EntityDirector.I.Resolve(out entityReward) : null;
            EntityRight = entityReward > 0;
            // The finale is won by escaping the boss with at least one survivor; other nights are
            // won by meeting the quota.
            lastSuccess = finale
                ? BossNight.I && BossNight.I.Escaped && PlayerController.AliveCount > 0
                : Delivered.Value >= Quota.Value;
            BossNight.I?.End();

            contractMoney = 0;
            contractLines.Clear();
            bool doubleContracts = Progress.Has(HostLevel.Value, 6);
            foreach (int ci in new[] { ContractA.Value, ContractB.Value })
                if (ci >= 0)
                {
                    bool done = Contracts.Done(ci, this, true);
                    // With perk 6, contracts pay 1.5 times, using integer math: 200 pays 300, 75
                    // pays 112.
                    int pay = doubleContracts ? Contracts.All[ci].Item2 * 3 / 2 : Contracts.All[ci].Item2;
                    if (done) contractMoney += pay;
                    contractLines.Add((done ? "<color=#e3c06a>✓</color> " : "<color=#ff2b3d>✗</color> ")
                        + Contracts.All[ci].Item1 + (done ? $" <color=#e3c06a>+{pay}</color>" : ""));
                }

            // Example: 800 delivered, a win, 300 in contracts, the entity guessed right, not the
            // finale: 200 + 150 + 150 + 60 = 560. That is scaled by difficulty and rounded to the
            // nearest 5.
            float earned = Delivered.Value / 4f + (lastSuccess ? 150 : 40) + contractMoney / 2f + (EntityRight ? 60 : 0)
                         + (finale && lastSuccess ? 600 : 0);
            nightXp = Mathf.RoundToInt(earned * Progress.XpMul(Diff.Value) / 5f) * 5;
            string[] ps = PlayerController.All.Select(p => p.Name).ToArray();
            if (finale && lastSuccess)
            {
                CurPhase.Value = Phase.Victory;
                VictoryRpc(BuildRecap());
                ChatDirector.I?.StartFavorite(ps);
            }
            else
            {
                int before = Money.Value;
                // Only a win changes money: the surplus over quota plus 100, the entity reward and
                // the contract pay, floored at zero. moneyGained then takes the difference.
                if (lastSuccess) Money.Value = Mathf.Max(0, Money.Value + Delivered.Value - Quota.Value + 100 + entityReward + contractMoney);
                moneyGained = Money.Value - before;
                CurPhase.Value = Phase.Recap;
                RecapRpc(BuildRecap());
                ChatDirector.I?.StartFavorite(ps);
            }
        }

        /// <summary>
        /// Deaths are always logged for the recap, but the stats count only rises during the night
        /// phase.
        /// </summary>
        public void OnPlayerDied(PlayerController p, string cause)
        {
            deathsTonight.Add((p.Name, cause, ClockText));
            if (CurPhase.Value == Phase.Night) DeathsNight.Value++;
            DiedRpc(p.Name, cause);
        }
        /// <summary>
        /// Damage goes to the player object of a still-connected client; otherwise it is dropped.
        /// </summary>
        public void CreditDamage(ulong clientId, int loss)
        {
            if (NetworkManager.ConnectedClients.TryGetValue(clientId, out var c) && c.PlayerObject)
                c.PlayerObject.GetComponent<PlayerController>().Stats.relicDamage += loss;
        }

        /// <summary>
        /// Refreshes HostLevel from the host's local Progress before granting money and tools, so
        /// perks follow the current level.
        /// </summary>
        void ApplyPerks()
        {
            int L = HostLevel.Value = Progress.Level;
            if (Progress.Has(L, 2)) Money.Value += 150;
            foreach (var p in PlayerController.All)
            {
                if (Progress.Has(L, 3)) { p.Inv.GiveServer(ToolId.Sal); p.Inv.GiveServer(ToolId.Camera); }
                if (Progress.Has(L, 5)) p.Inv.GiveServer(ToolId.Bateria);
            }
        }

        /// <summary>
        /// The first line is "COTA BATIDA|night|delivered|quota|money" or its failing form.
        /// Optional E, N and C lines follow, then X|xp|endless, then one P line per player. Earn
        /// and RecapRpc depend on this exact layout.
        /// </summary>
        string BuildRecap()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append(lastSuccess ? "COTA BATIDA" : "COTA PERDIDA").Append('|')
              .Append(Night.Value).Append('|').Append(Delivered.Value).Append('|').Append(Quota.Value).Append('|')
              .Append(moneyGained).Append('\n');
            if (!string.IsNullOrEmpty(entityLine)) sb.Append("E|").Append(entityLine).Append('\n');
            if (!string.IsNullOrEmpty(entityLine) && EntityDirector.I) sb.Append("N|").Append((int)EntityDirector.I.Type.Value).Append('\n');
            foreach (var l in contractLines) sb.Append("C|").Append(l).Append('\n');
            sb.Append("X|").Append(nightXp).Append('|').Append(Endless.Value ? 1 : 0).Append('\n');
            // awards: um troféu por jogador, com a hora e a causa da morte
            foreach ((PlayerController p, string title, string detail) in Awards(PlayerController.All))
            {
                var death = deathsTonight.LastOrDefault(x => x.name == p.Name);
                sb.Append("P|").Append(p.Name).Append('|').Append(p.Skin.Value).Append('|')
                  .Append(title).Append('|').Append(detail).Append('|')
                  .Append(death.name != null ? death.time : "").Append('|')
                  .Append(death.name != null ? death.cause : "").Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>awards: (jogador, título, descrição). Um troféu por pessoa, sem repetição.</summary>
        static System.Collections.Generic.List<(PlayerController, string, string)> Awards(List<PlayerController> ps)
        {
            // Formats a whole number with group separators, then swaps commas for dots. Under a
            // comma-grouping culture, 12345 becomes "12.345".
            static string MonoNumber(float v) => $"<font=\"Mono\">{v:#,0}</font>".Replace(',', '.');   // número inteiro mono com milhar
            // A negative deathTime means the player did not die, so firstDead is the one with the
            // earliest recorded death.
            PlayerController firstDead = ps.Where(p => p.Stats.deathTime >= 0).OrderBy(p => p.Stats.deathTime).FirstOrDefault();
            var defs = new (string title, System.Func<PlayerController, float> score, System.Func<PlayerController, string> desc)[]
            {
                ("Carregador Oficial", p => p.Stats.delivered, p => "Levou " + MonoNumber(p.Stats.delivered) + " em relíquias até a carroça."),
                ("Mão de Alface",      p => p.Stats.relicDamage, p => MonoNumber(p.Stats.relicDamage) + " em prejuízo. Culpa o vento."),
                ("Primeiro a Cair",    p => p == firstDead ? 1 : 0, p => "Alguém tinha que ser o primeiro."),
                ("Isca Profissional",  p => p.Stats.chased > 3f ? p.Stats.chased : 0, p => MonoNumber(p.Stats.chased) + " s com um monstro no calcanhar."),
                ("Boca de Sino",       p => p.Stats.noise, p => "A casa inteira ouviu."),
                ("Imortal",            p => p.Alive && p.Stats.hits == 0 ? 1 : 0, p => "Nem um arranhão. Suspeito."),
            };
            var list = new System.Collections.Generic.List<(PlayerController, string, string)>();
            // Destroyed player objects are filtered out before awards are handed out.
            var left = ps.Where(p => p).ToList();
            foreach (var (title, score, desc) in defs)
            {
                // Awards go out greedily in list order, only to scores above zero. Ties go to the
                // earlier player because the sort is stable, and each winner is removed so nobody
                // gets two.
                var w = left.Where(p => score(p) > 0).OrderByDescending(score).FirstOrDefault();
                if (w) { list.Add((w, title, desc(w))); left.Remove(w); }
            }
            // Anyone left with no award gets the fallback title; the result is then put back in
            // the original player order.
            foreach (var p in left) list.Add((p, "Turista", "Passou a noite olhando os quadros."));
            return list.OrderBy(r => ps.IndexOf(r.Item1)).ToList();
        }

        /// <summary>
        /// Rings the bell visual on every peer when the carriage marker is present.
        /// </summary>
        [Rpc(SendTo.ClientsAndHost)]
        void BellRungRpc()
        {
            var marker = carriage ? carriage.GetComponent<CarriageMarker>() : null;
            if (marker) marker.Ring();
        }

        /// <summary>
        /// Hides the difficulty label for value 1. The contract line assumes cb is set whenever ca
        /// is, as StartNight guarantees. Voice priority is finale, then full moon, then storm, then
        /// night 1.
        /// </summary>
        [Rpc(SendTo.ClientsAndHost)]
        void NightStartRpc(int night, int quota, byte mod, bool finale, int ca, int cb, byte diff)
        {
            Hud.Fade(2.2f);
            var m = (NightMod)mod;
            if (finale) Progress.SeeMonster((int)MonsterKind.Aldric);
            string extra = (Endless.Value ? "  <color=#b47cff>· Casa Infinita</color>" : "")
                         + (diff != 1 ? $"  <color=#8fa8c8>· {Progress.DiffNames[diff]}</color>" : "");
            if (ca >= 0) extra += $"\n<size=70%>Contratos: {Contracts.All[ca].Item1} · {Contracts.All[cb].Item1}</size>";
            if (finale) Sfx.Voice("graves_noite7");
            else if (m == NightMod.LuaCheia) Sfx.Voice("graves_lua");
            else if (m == NightMod.Tempestade) Sfx.Voice("graves_tempestade");
            else if (night == 1) Sfx.Voice("graves_noite1");
            if (m != NightMod.Nenhum)
            {
                Hud.Card($"NOITE {night}", $"Cota: {quota}{extra}\n<color=#8fa8c8>{NightMods.Name(m)}</color> <size=75%>· {NightMods.Desc(m)}</size>", false);
                Sfx.UI("badalada", 0.6f);
            }
            else
            {
                Hud.Card($"NOITE {night}", $"Cota do tabelião: {quota}{extra}", false);
                Hud.ShowRecap(null, "");
            }
        }

        [Rpc(SendTo.ClientsAndHost)]
        void BadaladaRpc(int hour)
        {
            Sfx.UI("badalada");
            ScreenFX.Shake(0.15f, 0.6f);
            Hud.Toast($"<size=120%>{(22 + hour) % 24}h</size>   A casa se mexe.");
        }

        [Rpc(SendTo.ClientsAndHost)]
        void DeliveredRpc(string name, int value, bool fake, Vector3 at)
        {
            if (fake)
            { Hud.Toast($"<color=#9146ff>{name} era FALSA!</color> O chat agradece."); Sfx.At("risada", at, 1f, 40f); }
            else { Hud.Toast($"+{value}  {name}"); Sfx.At("entrega", at, 0.9f, 30f); }
        }

        [Rpc(SendTo.ClientsAndHost)]
        void DiedRpc(string name, string cause)
        {
            Hud.Toast($"<color=#ff2b3d>† {name}</color>  {cause}");
            if (PlayerController.Local && PlayerController.Local.Name == name) Progress.Died(cause);
            if (Random.value < 0.35f) Sfx.Voice("graves_morte");
        }

        [Rpc(SendTo.ClientsAndHost)]
        void RecapRpc(string data)
        {
            Hud.ShowRecap(data, Earn(data));
            Sfx.UI("recap", 0.9f);
            bool win = data.StartsWith("COTA BATIDA");
            if (PlayerController.All.Count > 0 && PlayerController.All.TrueForAll(p => !p.Alive))
                Sfx.Voice("graves_ninguem");
            else if (win) Sfx.VoiceOneOf("graves_cota_batida", "graves_cota_batida2");
            else Sfx.VoiceOneOf("graves_cota_perdida", "graves_cota_perdida2");
        }

        [Rpc(SendTo.ClientsAndHost)]
        void GameOverRpc(int reached)
        {
            Hud.ShowGameOver(reached, Endless.Value, Endless.Value && Progress.TryRecord(reached - 1), Progress.Record);
        }

        [Rpc(SendTo.ClientsAndHost)]
        void VictoryRpc(string data)
        {
            Hud.ShowVictory(data, Earn(data));
            Sfx.Voice("graves_vitoria");
        }

        /// <summary>Lê X|xp|endless e N|entidade do resumo, aplica o XP e monta a linha de progresso.</summary>
        string Earn(string data)
        {
            // Runs on every client and adds the recap XP to each machine's own Progress. A missing
            // X line adds zero.
            int gained = 0;
            bool endless = false;
            foreach (var line in data.Split('\n'))
            {
                var f = line.Split('|');
                if (f[0] == "X" && f.Length >= 3) { int.TryParse(f[1], out gained); endless = f[2] == "1"; }
                if (f[0] == "N" && f.Length >= 2 && int.TryParse(f[1], out var mi)) Progress.SeeEntity(mi);
            }
            int ups = Progress.AddXp(gained);
            // Night.Value has not advanced yet at recap time, so the record is the night just
            // survived.
            bool rec = endless && data.StartsWith("COTA BATIDA") && Progress.TryRecord(Night.Value);
            int lvl = Progress.Level;
            string s = $"<color=#e3c06a>+{gained} XP</color>   Família nível {lvl} · <i>{Progress.Title(lvl)}</i>  ·  {Mathf.RoundToInt(Progress.LevelFrac * 100)}% para o nível {lvl + 1}";
            if (ups > 0)
            {
                s += "   <color=#b47cff>SUBIU DE NÍVEL!</color>";
                // Lists perks unlocked by the jump: going from level 3 to 5 (ups 2) lists perks
                // for levels 4 and 5.
                foreach (var (lv, name, what) in Progress.Perks)
                    if (lv > lvl - ups && lv <= lvl) s += $"\n<size=85%>Desbloqueado: <color=#e3c06a>{name}</color> · {what}</size>";
            }
            if (rec) s += $"\n<size=85%><color=#b47cff>Novo recorde da Casa Infinita: {Night.Value} noites</color></size>";
            return s;
        }

        [Rpc(SendTo.ClientsAndHost)]
        public void FlickerRpc(Vector3 pos, float radius, float seconds)
        {
            HouseLights.I?.Flicker(pos, radius, seconds);
            Sfx.At("fantasma", pos, 0.8f, 20f);
        }

        // primeiro avisto de cada monstro: nome e regra dele
        [Rpc(SendTo.ClientsAndHost)]
        void IntroRpc(byte kind)
        {
            // Kinds past the end of Rules use its last entry; the name is looked up only when the
            // prefab array reaches that kind.
            Progress.SeeMonster(kind);
            // The Dama is recorded as seen but gets no toast.
            if (kind == (byte)MonsterKind.Dama) return;
            string mName = monsterPrefabs.Length > kind ? monsterPrefabs[kind].displayName : "";
            Hud.Toast($"<color=#e3c06a>Novo na casa: {mName}.</color> {Rules[Mathf.Min(kind, Rules.Length - 1)]}");
        }

        /// <summary>
        /// The delay is the same value used on the server to size the thunder masking window.
        /// </summary>
        [Rpc(SendTo.ClientsAndHost)]
        void LightningRpc(float delay) => HouseLights.I?.Lightning(delay);

        /// <summary>
        /// Server-side shortcut that broadcasts a toast to every client and the host.
        /// </summary>
        public void Toast(string msg) => ToastRpc(msg);

        [Rpc(SendTo.ClientsAndHost)]
        void ToastRpc(string msg) => Hud.Toast(msg);
    }
}
