/*
 * Runs a viewer-driven layer on the server. Twitch chat messages, or simulated 'fantasma' viewers
 * when offline, vote among random house effects each hour, vote for a favorite during Recap or
 * Victory, and trigger scare reactions or armor possessions. Update drains the chat inbox each
 * frame and passes each message to OnChat, which tries the favorite ballot first, then the effect
 * ballot, then '!' commands. OnHour opens an effect ballot, and Resolve applies the winner through
 * Apply, spending from a budget that grows by 1.5 per hour up to 6. Timed undos wait in a timer
 * list, and results reach every client through the Rpc methods.
 */
using System;
using System.Collections;
using System.Linq;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace LorlaRia
{
    public class ChatDirector : NetworkBehaviour
    {
        /// <summary>
        /// Set to the latest instance in Awake; other code reaches the director through it.
        /// </summary>
        public static ChatDirector I;

        /// <summary>
        /// One votable house effect: id selects the branch in Apply, cat keeps ballots varied, and
        /// cost is taken from budget when the effect wins.
        /// </summary>
        private class Effect
        {
            public string id, name, cat, desc; public int cost;
        }
        /// <summary>
        /// Fixed catalog that OnHour and TrailerVote draw ballots from; costs run from 1 to 3, and
        /// OnHour offers an effect only once budget reaches its cost.
        /// </summary>
        private static readonly Effect[] Pool =
        {
            new Effect{id="apagao",cat="Caos",cost=2,name="Apagão",desc="Todas as velas apagam."},
            new Effect{id="portas",cat="Caos",cost=2,name="Corrente de Ar",desc="Todas as portas batem."},
            new Effect{id="fome",cat="Ameaça",cost=3,name="Ela Está com Fome",desc="Um monstro escolhe alguém."},
            new Effect{id="reforco",cat="Ameaça",cost=3,name="Visita Inesperada",desc="Mais uma armadura acorda."},
            new Effect{id="ouvido",cat="Ameaça",cost=2,name="Ouvido Absoluto",desc="Monstros ouvem o dobro."},
            new Effect{id="falsa",cat="Trapaça",cost=2,name="Relíquia Falsa",desc="Uma relíquia não vale nada."},
            new Effect{id="pressa",cat="Trapaça",cost=2,name="Carroça Apressada",desc="A carroça sai 30 min antes."},
            new Effect{id="troca",cat="Trapaça",cost=1,name="Dança das Cadeiras",desc="Dois primos trocam de lugar."},
            new Effect{id="cabecao",cat="Zoeira",cost=1,name="Cabeção",desc="Cabeças enormes por 1 min."},
            new Effect{id="disco",cat="Zoeira",cost=1,name="Lanterna Disco",desc="Lanternas coloridas."},
            new Effect{id="lua",cat="Zoeira",cost=1,name="Gravidade de Lua",desc="Pulos e relíquias flutuam."},
            new Effect{id="ventania",cat="Caos",cost=1,name="Ventania",desc="Todas as lanternas apagam."},
            new Effect{id="sussurros",cat="Caos",cost=1,name="Sussurros",desc="Passos e vozes que não existem."},
            new Effect{id="cacada",cat="Ameaça",cost=3,name="Caçada ao Barulhento",desc="Todos os monstros atrás de quem mais falou."},
            new Effect{id="escorrega",cat="Trapaça",cost=2,name="Mãos de Manteiga",desc="Todo mundo solta o que carrega."},
            new Effect{id="invertido",cat="Zoeira",cost=1,name="Tudo ao Contrário",desc="Controles invertidos por 20 s."},
            new Effect{id="corpos",cat="Zoeira",cost=1,name="Troca de Corpos",desc="Os primos trocam de corpo por 1 min."},
        };
        /// <summary>
        /// Words accepted after '!' as night scare reactions; ReactionRpc also builds the sound id
        /// 'reacao_' plus the word from them.
        /// </summary>
        private static readonly string[] Reactions = { "grito", "sussurro", "risada", "passos", "batida" };

        /// <summary>
        /// Current ballot of two or three effects; vote values are indexes into it.
        /// </summary>
        private Effect[] options;
        /// <summary>
        /// Time after which Update sends the next VoteRpc, which limits tally updates to one every
        /// 0.5 s.
        /// </summary>
        private float nextBroadcast;
        /// <summary>
        /// Last choice per viewer name, so a viewer who votes again replaces their vote instead of
        /// adding one.
        /// </summary>
        private readonly Dictionary<string, int> votes = new Dictionary<string, int>();
        /// <summary>
        /// Per-viewer time before which that viewer's reactions are ignored.
        /// </summary>
        private readonly Dictionary<string, float> userCooldown = new Dictionary<string, float>();
        /// <summary>
        /// End time of the open effect ballot; -1 means no ballot is open.
        /// </summary>
        private float voteEnds = -1;
        private float budget = 2;
        /// <summary>
        /// Option index that Resolve forces to win, or -1 for none; while it is set, Update also
        /// speeds up and skews the fake votes.
        /// </summary>
        private int bias = -1;

        /// <summary>
        /// Opens a staged ballot whose middle option is the given effect, and that option always
        /// wins because bias 1 forces index 1 in Resolve. Budget is set to 6. First throws if
        /// effectId is not in Pool.
        /// </summary>
        public void TrailerVote(string effectId, float seconds)
        {
            var win = Pool.First(e => e.id == effectId);
            // Grouping after the shuffle keeps one random effect per other category, so the two
            // flanking options never share a category with each other or with the winner.
            var others = Pool.Where(e => e.cat != win.cat).OrderBy(_ => UnityEngine.Random.value)
                          .GroupBy(e => e.cat).Select(g => g.First()).Take(2).ToList();
            options = new[] { others.First(), win, others.Last() };
            bias = 1;
            votes.Clear();
            budget = 6;
            voteEnds = Time.time + seconds;
            AnnounceVote(Mathf.RoundToInt(seconds));
        }

        public void ResetNight()
        {
            budget = 2; voteEnds = -1; votes.Clear(); favEnds = -1;
            if (GameDirector.I) TwitchChat.Say($"🕯 Noite {GameDirector.I.Night.Value} começou. Em cada badalada vocês votam com 1, 2 ou 3. Assustem os primos: !grito !sussurro !risada !passos !batida · !possuir [nome] solta uma armadura atrás de alguém");
            // Runs every pending undo now, so head scale, swapped skins and lowered gravity from
            // the previous night do not carry over.
            RunUndos(true);
            HideVoteRpc();
        }

        /// <summary>
        /// Pending timed undos as (due time, action); Update runs and removes each one once
        /// Time.time passes its due time.
        /// </summary>
        private readonly List<(float at, Action run)> timers = new List<(float, Action)>();

        /// <summary>
        /// Opens an effect ballot for hours 1 through 7 only. On a fresh night the budget goes from
        /// 2 to 3.5 at hour 1, so cost-3 effects are already eligible. Effects in the 'Ameaça'
        /// category are left out while any monster is hunting.
        /// </summary>
        public void OnHour(int hour)
        {
            if (hour < 1 || hour > 7) return;
            budget = Mathf.Min(6f, budget + 1.5f);
            bool recentHunt = Monster.All.Any(m => m.IsHunting);
            var opts = Pool.Where(e => e.cost <= budget && !(recentHunt && e.cat == "Ameaça"))
                           .OrderBy(_ => UnityEngine.Random.value).ToList();
            var pick = new List<Effect>();
            // The first pass takes at most one effect per category; the second fills up to three
            // from the rest, so a category can repeat when fewer than three categories qualify.
            foreach (var e in opts) if (pick.Count < 3 && pick.All(p => p.cat != e.cat)) pick.Add(e);
            foreach (var e in opts) if (pick.Count < 3 && !pick.Contains(e)) pick.Add(e);
            // With fewer than two eligible effects no ballot opens, and the budget gain is kept
            // for the next hour.
            if (pick.Count < 2) return;
            options = pick.ToArray();
            votes.Clear();
            voteEnds = Time.time + 30f;
            AnnounceVote(30);
        }

        /// <summary>
        /// Numbers the options from 1 to match the digit parsing in OnChat.
        /// </summary>
        private void AnnounceVote(int seconds)
        {
            TwitchChat.Say($"🔔 O CHAT DECIDE ({seconds}s): " + string.Join(" · ", options.Select((o, i) => $"{i + 1}) {o.name}")) + " — digitem o número!");
        }

        private void Awake() => I = this;

        /// <summary>
        /// Only the server connects, and only when a channel name is set; clients get everything
        /// through the Rpc methods.
        /// </summary>
        public override void OnNetworkSpawn()
        {
            if (IsServer && !string.IsNullOrWhiteSpace(Settings.TwitchChannel))
                TwitchChat.Connect(Settings.TwitchChannel);
        }

        /// <summary>Chat picks the night's favorites (scoreboard): numbers or names.</summary>
        public void StartFavorite(string[] names)
        {
            // With fewer than two names no favorite vote starts and the earlier state is left
            // unchanged.
            if (names.Length < 2) return;
            favNames = names;
            favVotes.Clear();
            // A positive favEnds makes Update call FavoriteTick every frame until the tally
            // closes.
            favEnds = Time.time + 25f;
            TwitchChat.Say("🏆 FAVORITO DO CHAT (25s): " + string.Join(" · ", names.Select((n, i) => $"{i + 1}) {n}")) + " — digitem o número ou o nome!");
        }
        /// <summary>
        /// Viewer name to favorite index; each viewer has one vote and the latest one counts.
        /// </summary>
        private readonly Dictionary<string, int> favVotes = new Dictionary<string, int>();
        private string[] favNames;
        private float favEnds = -1;
        /// <summary>
        /// Earliest time FavoriteTick may send the next live tally, at most one every 0.5 s.
        /// </summary>
        private float favNextBroadcast;

        /// <summary>
        /// While the game is in Recap or Victory, this adds an occasional fake vote when offline
        /// and sends counts and time left to clients every 0.5 s, with winner -1. In any other
        /// phase it cancels the ballot. When time is up it picks the top count, posts its share to
        /// chat and sends the winner index.
        /// </summary>
        private void FavoriteTick()
        {
            var dir = GameDirector.I;
            if (!dir || (dir.CurPhase.Value != Phase.Recap && dir.CurPhase.Value != Phase.Victory)) { favEnds = -1; return; }
            if (!TwitchChat.Connected && Time.time > nextFake)
            {
                nextFake = Time.time + UnityEngine.Random.Range(0.15f, 0.6f);
                // Half of the fake votes go to one of the first two names and half to any name.
                // With three names the first gets about 0.5·0.5 + 0.5·(1/3) ≈ 42%.
                int i = UnityEngine.Random.value < 0.5f ? UnityEngine.Random.Range(0, Mathf.Min(2, favNames.Length)) : UnityEngine.Random.Range(0, favNames.Length);
                // Random viewer names can repeat, and a repeated name overwrites its earlier fake
                // vote.
                favVotes["fantasma" + UnityEngine.Random.Range(0, 4000)] = i;
            }
            bool done = Time.time > favEnds;
            if (Time.time < favNextBroadcast && !done) return;
            favNextBroadcast = Time.time + 0.5f;
            var counts = new int[favNames.Length];
            foreach (int v in favVotes.Values) counts[v]++;
            int w = -1;
            if (done)
            {
                favEnds = -1;
                w = 0;
                // Ties keep the lower index, since only a strictly larger count replaces w.
                for (int i = 1; i < counts.Length; i++) if (counts[i] > counts[w]) w = i;
                // Max(1, …) avoids dividing by zero when nobody voted; the first name then wins
                // with 0%.
                int total = Mathf.Max(1, counts.Sum());
                TwitchChat.Say($"🏆 O chat escolheu: {favNames[w]} ({Mathf.RoundToInt(100f * counts[w] / total)}% dos votos)");
            }
            // favEnds is already -1 on the final send, so secondsLeft goes out as 0 and Update
            // stops calling this method.
            FavoriteRpc(string.Join(",", counts), Mathf.Max(0, favEnds - Time.time), w);
        }

        /// <summary>
        /// Returns true when the message counts as a favorite vote, which ends OnChat's handling. A
        /// leading digit maps '1' to index 0, and only that digit is read, so '12' counts as 1.
        /// Without a digit, the whole text must equal a lowercased name.
        /// </summary>
        private bool FavoriteVote(string user, string msg)
        {
            // With no favorite ballot open this returns false, so digits reach the effect ballot
            // instead.
            if (favEnds < 0 || favNames == null) return false;
            var m = msg.TrimStart('!', '#').Trim();
            int idx = m.Length >= 1 && char.IsDigit(m[0]) ? m[0] - '1' : Array.FindIndex(favNames, n => n.ToLowerInvariant() == m);
            if (idx < 0 || idx >= favNames.Length) return false;
            favVotes[user] = idx;
            return true;
        }

        [Rpc(SendTo.ClientsAndHost)]
        private void FavoriteRpc(string counts, float secondsLeft, int winner)
        {
            // counts arrives as comma-separated integers and is parsed back into one tally per
            // name.
            Hud.FavoriteVote(counts.Split(',').Select(int.Parse).ToArray(), secondsLeft, winner);
        }

        /// <summary>
        /// Earliest time for the next simulated offline vote; the effect and favorite ballots share
        /// it.
        /// </summary>
        private float nextFake;
        /// <summary>
        /// Global reaction cooldown: no reaction is accepted before this time.
        /// </summary>
        private float nextReaction;

        /// <summary>
        /// Server-only frame loop: it handles queued chat, moves the favorite ballot forward, adds
        /// fake votes offline, broadcasts and closes the effect ballot, then runs due timers.
        /// </summary>
        private void Update()
        {
            if (!IsServer) return;
            while (TwitchChat.Inbox.TryDequeue(out var m)) OnChat(m.Item1, m.Item2);
            if (favEnds > 0) FavoriteTick();

            // Offline: simulated viewers fill the effect ballot.
            if (!TwitchChat.Connected && voteEnds > 0 && Time.time > nextFake)
            {
                nextFake = Time.time + UnityEngine.Random.Range(0.2f, 0.9f);
                // With a forced winner, 60% of fake votes go to it and a new one arrives every
                // 0.05 s, so the staged ballot visibly fills toward that option.
                int bi = bias >= 0 && UnityEngine.Random.value < 0.6f ? bias : UnityEngine.Random.Range(0, options.Length);
                if (bias >= 0) nextFake = Time.time + 0.05f;
                OnChat("fantasma" + UnityEngine.Random.Range(0, 4000), (bi + 1).ToString());
            }
            if (voteEnds > 0)
            {
                if (Time.time > nextBroadcast)
                {
                    nextBroadcast = Time.time + 0.5f;
                    // Options are packed as 'name|cat|desc' lines, and three counts are always
                    // sent, the third being 0 for a two-option ballot. live is true when connected
                    // to Twitch or when a vote is staged.
                    VoteRpc(string.Join("\n", options.Select(o => o.name + "|" + o.cat + "|" + o.desc)),
                        Count(0), Count(1), Count(2), voteEnds - Time.time,
                        TwitchChat.Connected || bias >= 0);
                }
                // Resolve sets voteEnds to -1, which skips this block until a new ballot opens.
                if (Time.time > voteEnds) Resolve();
            }
            // Walks backward so that RemoveAt does not skip the entry that shifts into the removed
            // slot.
            for (int i = timers.Count - 1; i >= 0; i--)
                if (Time.time > timers[i].at) { timers[i].run(); timers.RemoveAt(i); }
        }

        /// <summary>
        /// Number of viewers whose current vote is option i.
        /// </summary>
        private int Count(int i) => votes.Values.Count(v => v == i);

        /// <summary>
        /// Messages are trimmed and lowercased before any check, so the ballots and commands ignore
        /// case.
        /// </summary>
        private void OnChat(string user, string msg)
        {
            msg = msg.Trim().ToLowerInvariant();
            if (FavoriteVote(user, msg)) return;
            if (voteEnds > 0 && options != null) // effect ballot
            {
                // '1', '!1' and '#1' all read as option 1. A digit outside the ballot is dropped
                // and does not go on to the reaction handling.
                var n = msg.TrimStart('!', '#');
                if (n.Length >= 1 && char.IsDigit(n[0]))
                {
                    int vote = n[0] - '1'; // 1..3 -> index
                    if (vote >= 0 && vote < options.Length) votes[user] = vote;
                    return;
                }
            }
            // Reactions: "!word" at night, one every 12 s overall and one per viewer each minute.
            if (!msg.StartsWith("!") || !GameDirector.IsNight) return;
            // The command word is the text between '!' and the first space.
            string word = msg.Substring(1).Split(' ')[0];
            // '!possuir ' is nine characters, so Substring(9) is the target text; with nothing
            // after it the target is empty and Possess picks at random.
            if (word == "possuir") { Possess(user, msg.Length > 9 ? msg.Substring(9).Trim() : ""); return; }
            if (Array.IndexOf(Reactions, word) < 0) return;
            if (Time.time < nextReaction) return;
            // The per-viewer check follows the global one, and both cooldowns are stamped only
            // when a reaction actually fires.
            if (userCooldown.TryGetValue(user, out float cd) && Time.time < cd) return;
            var alive = PlayerController.All.Where(p => p.Alive).ToList();
            if (alive.Count == 0) return;
            var victim = alive[UnityEngine.Random.Range(0, alive.Count)];
            nextReaction = Time.time + 12f;
            userCooldown[user] = Time.time + 60f;
            // The point is 2.5 units behind the victim and 1.5 above, so the scare sounds from
            // behind them; the server also emits noise there.
            var p = victim.transform.position - victim.transform.forward * 2.5f + Vector3.up * 1.5f;
            Noise.Emit(p, 9f);
            ReactionRpc(word, p, user, victim.Name);
        }

        /// <summary>
        /// The highest count wins. On a tie with the current leader a coin flip decides, so counts
        /// 4, 4, 2 give option 0 or 1 with equal chance. A staged bias overrides the counts and is
        /// then cleared.
        /// </summary>
        private void Resolve()
        {
            voteEnds = -1;
            int w = 0;
            for (int i = 1; i < options.Length; i++) if (Count(i) > Count(w) || Count(i) == Count(w) && UnityEngine.Random.value < 0.5f) w = i;
            if (bias >= 0) { w = bias; bias = -1; }
            var e = options[w];
            // Cost is spent only here, once the effect is chosen.
            budget -= e.cost;
            Apply(e);
            ResultRpc(e.name, e.desc);
            TwitchChat.Say("A casa obedece: " + e.name + ". " + e.desc);
        }

        /// <summary>
        /// Carries out the winning effect on the server; an id with no case does nothing. Effects
        /// with a duration add an undo to timers.
        /// </summary>
        private void Apply(Effect e)
        {
            var dir = GameDirector.I;
            var alive = PlayerController.All.Where(p => p.Alive).ToList();
            switch (e.id)
            {
                case "apagao": BlackoutRpc(25); break;
                case "portas": DoorSystem.I?.ShuffleServer(0f); SoundEverywhereRpc("porta_bate"); break;
                case "fome":
                    // Only living players outside the carriage can be picked, and one random
                    // monster is sent after one random such player.
                    var inside = alive.Where(p => !p.InCarriage.Value).ToList();
                    if (inside.Count > 0 && Monster.All.Count > 0)
                        Monster.All[UnityEngine.Random.Range(0, Monster.All.Count)].ForceHunt(inside[UnityEngine.Random.Range(0, inside.Count)]);
                    break;
                case "reforco": if (dir) dir.SpawnMonster((int)MonsterKind.Armadura, 20); break;
                case "ouvido": foreach (var m in Monster.All) m.BoostHearing(60); break;
                case "falsa":
                    // Marks one random relic among the four most valuable ones that are unheld and
                    // not yet fake; if none qualify, nothing changes.
                    var fake = Relic.All.Where(x => !x.fake && x.HolderCount == 0)
                              .OrderByDescending(x => x.Value.Value).Take(4).OrderBy(_ => UnityEngine.Random.value).FirstOrDefault();
                    if (fake) fake.fake = true;
                    break;
                // The departure time moves 30 earlier but never to less than 20 past the current
                // clock, and never later. For example, with the clock at 100 and LeaveAt at 130,
                // the result is 120, not 100; with LeaveAt at 110 it stays 110.
                case "pressa": if (dir) dir.LeaveAt.Value = Mathf.Min(dir.LeaveAt.Value, Mathf.Max(Mathf.CeilToInt(dir.Clock.Value) + 20, dir.LeaveAt.Value - 30)); break;
                case "troca":
                    if (alive.Count >= 2)
                    {
                        // Both positions and yaws are read before either teleport, so each player
                        // lands where the other stood.
                        var two = alive.OrderBy(_ => UnityEngine.Random.value).Take(2).ToArray();
                        var pa = two[0].transform.position; var pb = two[1].transform.position;
                        var ra = two[0].transform.eulerAngles.y; var rb = two[1].transform.eulerAngles.y;
                        two[0].DropServer(); two[1].DropServer(); // swapped people should not keep a stolen prize
                        two[0].TeleportRpc(pb, rb);
                        two[1].TeleportRpc(pa, ra);
                    }
                    break;
                case "cabecao":
                    foreach (var p in PlayerController.All) p.HeadScale.Value = 2.6f;
                    // The undo sets every current player's head scale to 1 after 60 s.
                    timers.Add((Time.time + 60f, () => { foreach (var p in PlayerController.All) p.HeadScale.Value = 1f; }));
                    break;
                case "disco": ModsRpc(1f, 45f, 0f); break;
                case "ventania": foreach (var p in alive) p.LightsOutRpc(); SoundEverywhereRpc("reacao_apagao"); break;
                case "sussurros": WhispersRpc(25); break;
                case "cacada":
                    // The living player with the highest noise stat becomes the target of every
                    // monster.
                    var loud = alive.OrderByDescending(p => p.Stats.noise).FirstOrDefault();
                    if (loud) foreach (var m in Monster.All) m.ForceHunt(loud);
                    break;
                case "escorrega": foreach (var p in alive) p.DropServer(true); break;
                case "invertido": InvertRpc(20); break;
                case "corpos":
                    var people = PlayerController.All.ToList();
                    if (people.Count >= 2)
                    {
                        // Each player takes the next player's skin, wrapping around: skins A, B, C
                        // become B, C, A. The captured originals return after 60 s, skipping
                        // destroyed players.
                        var orig = people.Select(p => p.Skin.Value).ToArray();
                        for (int i = 0; i < people.Count; i++)
                            people[i].Skin.Value = orig[(i + 1) % people.Count];
                        timers.Add((Time.time + 60f, () =>
                        {
                            for (int i = 0; i < people.Count; i++) if (people[i]) people[i].Skin.Value = orig[i];
                        }));
                    }
                    break;
                case "lua":
                    ModsRpc(0.35f, 0f, 30f);
                    // Captures gravity before scaling it, so the undo restores exactly that value
                    // after 30 s.
                    var g = Physics.gravity;
                    Physics.gravity = g * 0.35f;
                    timers.Add((Time.time + 30f, () => Physics.gravity = g));
                    break;
            }
        }

        /// <summary>
        /// Runs every pending undo now and empties the list.
        /// </summary>
        private void RunUndos(bool all)
        {
            foreach (var t in timers) t.run();
            timers.Clear();
        }

        /// <summary>
        /// Client side of the tally: options are split back into lines and the counts arrive as a
        /// three-element array.
        /// </summary>
        [Rpc(SendTo.ClientsAndHost)] private void VoteRpc(string opts, int a, int b, int c, float secondsLeft, bool live)
            => Hud.ShowVote(opts.Split('\n'), new[] { a, b, c }, secondsLeft, live);
        [Rpc(SendTo.ClientsAndHost)] private void HideVoteRpc() => Hud.HideVote();
        /// <summary>
        /// Hides the ballot and shows the winning effect as a card on every client, with a sound
        /// and a screen glitch.
        /// </summary>
        [Rpc(SendTo.ClientsAndHost)]
        private void ResultRpc(string name, string desc)
        {
            Hud.HideVote();
            Hud.Card("O CHAT DECIDIU", $"{name}\n<size=70%>{desc}</size>", true);
            Sfx.UI("chat_resultado", 0.9f);
            ScreenFX.Glitch(0.6f);
        }
        /// <summary>
        /// The blackout is skipped when no house lights instance exists, but the sound still plays.
        /// </summary>
        [Rpc(SendTo.ClientsAndHost)] private void BlackoutRpc(float seconds) { HouseLights.I?.Blackout(seconds); Sfx.UI("reacao_apagao", 1f); }
        [Rpc(SendTo.ClientsAndHost)] private void SoundEverywhereRpc(string id) => Sfx.UI(id, 1f);

        // ── pranks ──────────────────────────────────────────────────────────

        [Rpc(SendTo.ClientsAndHost)]
        private void ModsRpc(float gravityMul, float discoSeconds, float gravitySeconds)
        {
            // A zero duration leaves that mod alone, so the disco call (1, 45, 0) never touches
            // gravity and the moon call (0.35, 0, 30) never touches disco.
            if (discoSeconds > 0) ChatMods.DiscoUntil = Time.time + discoSeconds;
            if (gravitySeconds > 0)
            {
                ChatMods.GravityMul = gravityMul;
                // Calls the Hud's ResetGravity method by name after the duration, through
                // MonoBehaviour.Invoke.
                Hud.Instance?.Invoke("ResetGravity", gravitySeconds);
            }
        }

        /// <summary>Server: a viewer possesses a suit of armor and hunts a named or random survivor for 12 s.</summary>
        private readonly Dictionary<string, float> possessCd = new Dictionary<string, float>();
        /// <summary>
        /// The target is the first outside player whose lowercased name contains the text, else a
        /// random outside player. An armor spawns at a random monster spot 9 to 18 units from them
        /// and hunts them. A 60 s global and a 300 s per-viewer cooldown apply.
        /// </summary>
        private void Possess(string user, string targetName)
        {
            if (!GameDirector.IsNight || Time.time < nextPossess) return;
            if (possessCd.TryGetValue(user, out float cd) && Time.time < cd) return;
            var outside = PlayerController.All.Where(p => p.Alive && !p.InCarriage.Value).ToList();
            if (outside.Count == 0) return;
            var victim = outside.FirstOrDefault(p => targetName.Length > 0 && p.Name.ToLowerInvariant().Contains(targetName.ToLowerInvariant()))
                         ?? outside[UnityEngine.Random.Range(0, outside.Count)];
            var dir = GameDirector.I;
            Vector3? spot = null;
            foreach (var p in dir.monsterSpots.OrderBy(_ => UnityEngine.Random.value))
            {
                float d = Vector3.Distance(p.position, victim.transform.position);
                if (d > 9f && d < 18f) { spot = p.position; break; }
            }
            // With no spot in range nothing happens and neither cooldown is used.
            if (spot == null) return;
            nextPossess = Time.time + 60f;
            possessCd[user] = Time.time + 300f;
            var m = dir.SpawnMonster((int)MonsterKind.Armadura, 0);
            if (!m) return;
            m.TrailerPlace(spot.Value, 0, MState.Wander);
            // The Possessor value is cut to 30 characters, while the death cause keeps the full
            // name.
            m.Possessor.Value = user.Length > 30 ? user.Substring(0, 30) : user;
            m.deathCause = "Possuído por @" + user + ". O chat mandou.";
            m.ForceHunt(victim);
            ReactionToastRpc($"<color=#9146ff>@{user}</color> possuiu uma armadura e foi atrás de {victim.Name}!");
            TwitchChat.Say($"⚔ @{user} possuiu uma armadura e está caçando {victim.Name}!");
            // The possession lasts 12 s.
            StartCoroutine(Unpossess(m));
        }
        private float nextPossess;

        /// <summary>
        /// After 12 s, despawns the armor with a collapse effect, unless it was already destroyed
        /// or despawned.
        /// </summary>
        private IEnumerator Unpossess(Monster m)
        {
            yield return new WaitForSeconds(12f);
            if (m && m.IsSpawned)
            {
                CollapseRpc(m.transform.position);
                m.NetworkObject.Despawn();
            }
        }

        [Rpc(SendTo.ClientsAndHost)]
        private void CollapseRpc(Vector3 at)
        {
            Sfx.At("ataque_armadura", at, 1f, 30f, 0.08f);
            FX.Spawn("FX_Smoke_Black_Small_01", at + Vector3.up, 4f);
        }

        /// <summary>Shows a toast on every client.</summary>
        [Rpc(SendTo.ClientsAndHost)]
        private void ReactionToastRpc(string msg) => Hud.Toast(msg);

        /// <summary>
        /// Stores the end time in ChatMods.InvertUntil, measured by each client's own clock.
        /// </summary>
        [Rpc(SendTo.ClientsAndHost)]
        private void InvertRpc(float seconds) => ChatMods.InvertUntil = Time.time + seconds;

        /// <summary>
        /// Each client runs its own loop around its local player, so each player hears different
        /// fake sounds.
        /// </summary>
        [Rpc(SendTo.ClientsAndHost)]
        private void WhispersRpc(float seconds) => StartCoroutine(Whispers(seconds));

        /// <summary>
        /// Every 1.5 to 3.5 s, plays a random sound 3 to 7 units from the local player in a random
        /// direction until the duration ends; a cycle with no local player plays nothing.
        /// </summary>
        private IEnumerator Whispers(float seconds)
        {
            string[] ids = { "reacao_passos", "reacao_sussurro", "passo", "sig_dama", "sig_armadura", "sig_mordomo", "reacao_batida" };
            float end = Time.time + seconds;
            while (Time.time < end)
            {
                var me = PlayerController.Local;
                if (me) Sfx.At(ids[UnityEngine.Random.Range(0, ids.Length)],
                    me.transform.position + UnityEngine.Random.onUnitSphere * UnityEngine.Random.Range(3f, 7f),
                    0.8f, 12, 0.08f);
                yield return new WaitForSeconds(UnityEngine.Random.Range(1.5f, 3.5f));
            }
        }

        /// <summary>
        /// Plays the sound 'reacao_' plus the reaction word at the given point, and a toast names
        /// the viewer and the victim.
        /// </summary>
        [Rpc(SendTo.ClientsAndHost)]
        private void ReactionRpc(string kind, Vector3 pos, string viewer, string victim)
        {
            Sfx.At("reacao_" + kind, pos, 1f, 25, 0.08f);
            Hud.Toast($"<color=#9146ff>{viewer}</color> mandou um {kind} para {victim}");
        }
    }
}
