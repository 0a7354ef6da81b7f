/*
 * Builds the in-game interface in code on Awake, then each LateUpdate reads GameDirector,
 * EntityDirector and the local PlayerController to refresh the readouts and to show or hide the
 * shop, journal and recap screen. Other systems reach it through static calls such as Toast, Card,
 * Fade, Flash, Subtitle and the vote and recap methods, which set text or timestamps on the single
 * Instance. LateUpdate later compares those timestamps with Time.time to expire them. LateUpdate
 * runs after every Update, so a prompt written during this frame's Update is shown in the same
 * frame.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace LorlaRia
{
    /// <summary>
    /// The in-game interface, built in code: readouts, prompt, toasts, cards and subtitles on the
    /// main panel (child 0, which the trailer hides), and the screens that take input (recap, shop,
    /// journal, pause) with the fade and flash on a second canvas above it.
    /// </summary>
    public class Hud : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points here; most static calls
        /// do nothing while it is null.
        /// </summary>
        public static Hud Instance { get; private set; }
        /// <summary>Written every frame by whoever has something to say; "" means none.</summary>
        public static string Prompt { get; set; } = "";
        /// <summary>
        /// Callers set it only while in range and never clear it, so it is dropped after every
        /// frame it is shown.
        /// </summary>
        public static string PromptOverride { get; set; }
        /// <summary>
        /// pause is null whenever the settings panel is closed, so any open journal, shop, recap
        /// screen or pause panel makes this true.
        /// </summary>
        public static bool BlocksInput => Instance && (Instance.pause || Instance.journal.gameObject.activeSelf
            || Instance.shop.gameObject.activeSelf || Instance.screen.gameObject.activeSelf);

        /// <summary>
        /// Static, so Toast can queue messages even with no Hud; each entry keeps the Time.time at
        /// which it expires.
        /// </summary>
        static readonly List<(string msg, float until)> toasts = new();
        static readonly Vector2 TL = new(0, 1), T = new(.5f, 1), B = new(.5f, 0), BL = Vector2.zero, C = new(.5f, .5f);

        Transform screens;
        TextMeshProUGUI status, room, vitals, kit, prompt, toastText, sub, cardTitle, cardBody, voteText;
        TextMeshProUGUI screenTitle, screenBody, favText, hint, money;
        RectTransform card, vote, screen, shop, journal, pause;
        Image fade, flash;
        /// <summary>
        /// buy is indexed by ToolId, and the entries of tools priced 0 stay null; evid holds the
        /// six evidences and ent the eight entities.
        /// </summary>
        readonly Button[] buy = new Button[ToolInfo.All.Length], evid = new Button[6], ent = new Button[8];
        readonly TextMeshProUGUI[] entHint = new TextMeshProUGUI[8];
        /// <summary>
        /// flashAt starts at -10 so the flash alpha, 1 - Clamp01((t + 10) / 0.5), is already 0 on
        /// the first frame; fadeLen 0 means no fade.
        /// </summary>
        float cardUntil, subUntil, fadeAt, fadeLen, flashAt = -10f;
        /// <summary>
        /// blocked remembers the cursor state last applied, so the cursor is changed only when
        /// BlocksInput flips.
        /// </summary>
        bool screenOn, journalOpen, blocked;
        /// <summary>
        /// Player names in the order of the recap's P lines; FavoriteVote's winner indexes into it.
        /// </summary>
        readonly List<string> favNames = new();

        void Awake()
        {
            Instance = this;
            // Painel is created before the screens canvas, so it is the Hud's first child; the
            // main canvas is made with 10 and the screens canvas with 20.
            var panel = new GameObject("Painel").transform; panel.SetParent(transform, false);
            var main = UIKit.Canvas("HudPrincipal", 10).transform; main.SetParent(panel, false);
            screens = UIKit.Canvas("HudTelas", 20).transform; screens.SetParent(transform, false);

            status = UIKit.Text(main, "Estado", "", UIKit.Garamond, 30, UIKit.Parchment, TL, new Vector2(40, -30), new Vector2(1000, 320), TextAlignmentOptions.TopLeft);
            room = UIKit.Text(main, "Sala", "", UIKit.Mono, 22, UIKit.A(UIKit.Parchment, .7f), T, new Vector2(0, -24), new Vector2(900, 80), TextAlignmentOptions.Top);
            toastText = UIKit.Text(main, "Avisos", "", UIKit.Garamond, 30, UIKit.Parchment, T, new Vector2(0, -120), new Vector2(1100, 260), TextAlignmentOptions.Top);
            kit = UIKit.Text(main, "Kit", "", UIKit.Garamond, 28, UIKit.Parchment, BL, new Vector2(40, 150), new Vector2(800, 90), TextAlignmentOptions.BottomLeft);
            vitals = UIKit.Text(main, "Vitais", "", UIKit.Garamond, 30, UIKit.Parchment, BL, new Vector2(40, 40), new Vector2(900, 90), TextAlignmentOptions.BottomLeft);
            prompt = UIKit.Text(main, "Dica", "", UIKit.Garamond, 34, UIKit.Parchment, B, new Vector2(0, 230), new Vector2(1300, 60));
            sub = UIKit.Text(main, "Legenda", "", UIKit.Garamond, 32, UIKit.Parchment, B, new Vector2(0, 100), new Vector2(1500, 110));
            sub.fontStyle = FontStyles.Italic;
            card = UIKit.Rect(main, "Cartao", C, new Vector2(0, 160), new Vector2(1500, 360));
            cardTitle = UIKit.Text(card, "Titulo", "", UIKit.Fell, 96, UIKit.GoldHi, T, Vector2.zero, new Vector2(1500, 120));
            cardBody = UIKit.Text(card, "Texto", "", UIKit.Garamond, 40, UIKit.Parchment, T, new Vector2(0, -130), new Vector2(1500, 230), TextAlignmentOptions.Top);
            vote = UIKit.Panel(main, "Votacao", new Vector2(1, .5f), new Vector2(-30, 0), new Vector2(540, 460));
            voteText = UIKit.Text(vote, "Texto", "", UIKit.Garamond, 26, UIKit.Parchment, TL, new Vector2(36, -30), new Vector2(470, 400), TextAlignmentOptions.TopLeft);
            // The card then follows cardUntil in LateUpdate; the vote panel is shown and hidden
            // only by ShowVote and HideVote.
            card.gameObject.SetActive(false); vote.gameObject.SetActive(false);

            // Recap, game over and victory share one screen.
            screen = UIKit.Panel(screens, "Resumo", C, new Vector2(0, 30), new Vector2(1400, 880));
            screenTitle = UIKit.Text(screen, "Titulo", "", UIKit.Fell, 72, UIKit.GoldHi, T, new Vector2(0, -40), new Vector2(1240, 90));
            screenBody = UIKit.Text(screen, "Texto", "", UIKit.Garamond, 28, UIKit.Parchment, T, new Vector2(0, -150), new Vector2(1240, 560), TextAlignmentOptions.TopLeft);
            // Long recaps shrink the body text down to 14 points instead of overflowing the panel.
            screenBody.enableAutoSizing = true; screenBody.fontSizeMin = 14; screenBody.fontSizeMax = 28;
            favText = UIKit.Text(screen, "Favorito", "", UIKit.Garamond, 26, UIKit.Parchment, B, new Vector2(0, 40), new Vector2(1240, 110));

            shop = UIKit.Panel(screens, "Loja", C, new Vector2(0, 30), new Vector2(1400, 880), "LOJA");
            money = UIKit.Text(shop, "Espolio", "", UIKit.Garamond, 30, UIKit.Parchment, T, new Vector2(0, -120), new Vector2(1240, 44));
            // row counts only the tools for sale, so the shop has no gaps: the first is placed at
            // y -185, the next at -275.
            for (int i = 0, row = 0; i < ToolInfo.All.Length; i++)
            {
                // The master key is found in the house, never sold.
                var info = ToolInfo.All[i]; if (info.price == 0) continue;
                // t is a fresh local each pass, so every button's lambda buys its own tool.
                var t = (ToolId)i; float y = -185 - row++ * 90;
                UIKit.Text(shop, info.name, $"<color=#e3c06a>{info.name}</color>{(info.permanent ? "" : $" ×{info.amount}")}\n<size=80%>{info.desc}</size>",
                    UIKit.Garamond, 28, UIKit.Parchment, TL, new Vector2(90, y), new Vector2(820, 84), TextAlignmentOptions.TopLeft);
                // With no local player the click does nothing.
                buy[i] = UIKit.Button(shop, "COMPRAR", TL, new Vector2(960, y), new Vector2(350, 70), () => PlayerController.Local?.Inv.BuyRpc(t));
            }

            journal = UIKit.Panel(screens, "Diario", C, new Vector2(0, 30), new Vector2(1400, 880), "DIÁRIO");
            for (int i = 0; i < evid.Length; i++)
            {
                // Button i marks evidence i through the director's RPC; a missing EntityDirector
                // makes the click do nothing.
                byte e = (byte)i;
                evid[i] = UIKit.Button(journal, "", TL, new Vector2(80, -170 - i * 84), new Vector2(440, 66), () => EntityDirector.I?.MarkRpc(e), false);
            }
            for (int i = 0; i < ent.Length; i++)
            {
                // Entity rows are 78 px apart, from y -150 down.
                sbyte k = (sbyte)i; float y = -150 - i * 78;
                // A second click on the same name takes the guess back.
                ent[i] = UIKit.Button(journal, "", TL, new Vector2(580, y), new Vector2(260, 62), () =>
                    { var ed = EntityDirector.I; if (ed) ed.GuessRpc(ed.Guess.Value == k ? (sbyte)-1 : k); }, false);
                entHint[i] = UIKit.Text(journal, "Dica", $"{Entities.Hints[i]}\n<size=80%><color=#8fa8c8>{string.Join(" · ", Entities.Clues[i])}</color></size>",
                    UIKit.Garamond, 22, UIKit.Parchment, TL, new Vector2(860, y), new Vector2(480, 66), TextAlignmentOptions.TopLeft);
            }
            UIKit.Text(journal, "Regra", "Marque as evidências achadas e clique na entidade do seu palpite. Na madrugada: certo +250, errado −100.",
                UIKit.Garamond, 24, UIKit.A(UIKit.Parchment, .8f), B, new Vector2(0, 40), new Vector2(1240, 70));

            hint = UIKit.Text(screens, "Continuar", "", UIKit.Fell, 34, UIKit.GoldHi, B, new Vector2(0, 20), new Vector2(1200, 50));
            // The fade and the flash stay on top and never take a click.
            fade = UIKit.Img(screens, "Fade", Color.black, C, Vector2.zero, new Vector2(4000, 4000));
            flash = UIKit.Img(screens, "Flash", Color.white, C, Vector2.zero, new Vector2(4000, 4000));
            // The three input screens start hidden; LateUpdate decides from then on whether each
            // one shows.
            screen.gameObject.SetActive(false); shop.gameObject.SetActive(false); journal.gameObject.SetActive(false);
        }

        void OnDestroy() { if (Instance == this) Instance = null; }

        void LateUpdate()
        {
            var gd = GameDirector.I; var me = PlayerController.Local;
            var ph = gd ? gd.CurPhase.Value : Phase.Lobby;
            // cont can be true only when a GameDirector exists, since without one the phase falls
            // back to Lobby, so gd is not null wherever cont holds.
            bool cont = ph is Phase.Recap or Phase.Shop or Phase.GameOver or Phase.Victory;

            var kb = Keyboard.current;
            if (kb != null)
            {
                // Only the host's Enter moves on; the RPC itself turns the others away.
                if (cont && !pause && kb.enterKey.wasPressedThisFrame) gd.ContinueRpc();
                // Escape closes an open pause panel or builds a new one under the screens canvas;
                // ClosePause is passed as its close action.
                if (kb.escapeKey.wasPressedThisFrame) { if (pause) ClosePause(); else pause = SettingsPanel.Build(screens, ClosePause, Session.Leave); }
                // J toggles the journal wish; the pause panel blocks it.
                if (kb.jKey.wasPressedThisFrame && !pause) journalOpen = !journalOpen;
            }
            // &= also clears the wish whenever it is not night or no EntityDirector exists, so the
            // journal does not reopen by itself the next night.
            journal.gameObject.SetActive(journalOpen &= GameDirector.IsNight && EntityDirector.I);
            shop.gameObject.SetActive(ph == Phase.Shop);
            // The or-pattern binds as one test, so this is screenOn && (Recap, GameOver or
            // Victory); during Shop the recap stays hidden.
            screen.gameObject.SetActive(screenOn && ph is Phase.Recap or Phase.GameOver or Phase.Victory);
            // The host sees the Enter prompt for the phase; every other player sees a wait line.
            hint.text = !cont ? "" : !gd.IsHost ? "Esperando o host…" : ph == Phase.Recap ? "[Enter] continuar"
                : ph == Phase.Shop ? "[Enter] começar a noite" : "[Enter] jogar de novo";
            // The cursor is freed for the screens that take clicks and locked again after them.
            if (BlocksInput != blocked) { blocked = !blocked; Cursor.lockState = blocked ? CursorLockMode.None : CursorLockMode.Locked; Cursor.visible = blocked; }

            // PromptOverride wins over Prompt for this frame only; Prompt is not cleared here and
            // stays until its writer changes it.
            prompt.text = PromptOverride ?? Prompt ?? "";
            PromptOverride = null;
            toasts.RemoveAll(x => Time.time > x.until);
            toastText.text = string.Join("\n", toasts.Select(x => x.msg));
            card.gameObject.SetActive(Time.time < cardUntil);
            if (Time.time > subUntil) sub.text = "";
            // Alpha falls from 1 at fadeAt to 0 over fadeLen: after Fade(2) at t 10, the screen is
            // half black at t 11 and clear at t 12.
            fade.color = new Color(0, 0, 0, fadeLen > 0 ? 1 - Mathf.Clamp01((Time.time - fadeAt) / fadeLen) : 0);
            // The white flash fades from full to nothing over half a second after Flash.
            flash.color = new Color(1, 1, 1, 1 - Mathf.Clamp01((Time.time - flashAt) / .5f));

            var heard = VoiceCommands.LastHeard.Trim();
            // Streamer mode hides the room code; the last voice command heard, if any, is added on
            // a second line.
            room.text = (Settings.StreamerMode ? "" : "SALA  " + Session.Code) + (heard.Length > 0 ? $"\n<i>a casa ouviu: “{heard}”</i>" : "");
            status.text = gd ? Status(gd) : "";
            // The living see one heart per hit point, with stamina and battery, fractions, shown
            // as percentages (0.42 reads 42%); the dead see the ghost controls and any cooldown
            // left.
            vitals.text = !me ? "" : me.Alive
                ? $"<color=#ff2b3d>{new string('♥', me.Hp.Value)}</color>   Fôlego {me.Stamina * 100:0}%   Bateria {me.Battery * 100:0}%"
                : "FANTASMA  ·  [E] piscar luzes  ·  [Q] bater porta" + (me.GhostCooldown > 0 ? $"  <color=#8fa8c8>{me.GhostCooldown:0}s</color>" : "");
            kit.text = me && InvestigationKit.Current != KitTool.None
                ? $"<color=#e3c06a>{InvestigationKit.Names[(int)InvestigationKit.Current]}</color>\n{InvestigationKit.Reading(me)}" : "";

            if (shop.gameObject.activeSelf)
            {
                money.text = $"Espólio da família: <color=#e3c06a>{gd.Money.Value}</color>   ·   Noite {gd.Night.Value}, cota {gd.Quota.Value}";
                for (int i = 0; i < buy.Length; i++)
                {
                    if (!buy[i]) continue;
                    int price = gd.PriceOf((ToolId)i);
                    // Only permanent tools count as owned; consumables stay buyable whenever the
                    // money covers the price.
                    bool owned = ToolInfo.All[i].permanent && me && me.Inv.Has((ToolId)i) > 0;
                    buy[i].interactable = !owned && gd.Money.Value >= price;
                    buy[i].GetComponentInChildren<TextMeshProUGUI>().text = owned ? "JÁ É SEU" : $"COMPRAR · {price}";
                }
            }
            if (journalOpen)
            {
                // marked is a bit mask: bit i set means evidence i is marked.
                var ed = EntityDirector.I; int marked = ed.Marked.Value;
                for (int i = 0; i < evid.Length; i++)
                    evid[i].GetComponentInChildren<TextMeshProUGUI>().text = ((marked >> i & 1) != 0 ? "<color=#e3c06a>✓</color> " : "· ") + Entities.EvidenceNames[i];
                for (int i = 0; i < ent.Length; i++)
                {
                    ent[i].GetComponentInChildren<TextMeshProUGUI>().text = (ed.Guess.Value == i ? "» " : "") + Entities.Names[i];
                    // Entities that lack a marked evidence are dimmed.
                    bool fits = Enumerable.Range(0, evid.Length).All(e => (marked >> e & 1) == 0 || Entities.Has((EntityType)i, (Evidence)e));
                    entHint[i].alpha = fits ? 1f : .3f;
                }
            }
        }

        static string Status(GameDirector gd)
        {
            // Outside the night only the night number and the quota are shown.
            if (!GameDirector.IsNight) return $"Noite {gd.Night.Value}  ·  cota {gd.Quota.Value}";
            var sb = new StringBuilder($"<color=#e3c06a>{gd.ClockText}</color>  ·  Noite {gd.Night.Value}  ·  a carroça parte em {gd.HoursLeft}h\n");
            if (!gd.IsFinale) sb.Append($"Entregue <color=#e3c06a>{gd.Delivered.Value}</color> de {gd.Quota.Value}\n");
            var req = gd.Request.Value.ToString();
            if (req.Length > 0 && !gd.RequestPaid.Value) sb.Append($"Pedido do tabelião: <i>{req}</i>  <color=#e3c06a>+150</color>\n");
            // A contract value below zero means that slot has no contract.
            foreach (int c in new[] { gd.ContractA.Value, gd.ContractB.Value })
                if (c >= 0) sb.Append("<size=80%>").Append(Contracts.Line(c, gd, Progress.Has(gd.HostLevel.Value, 6))).Append("</size>\n");
            if (BossNight.I) sb.Append(BossNight.I.Objective());
            return sb.ToString();
        }

        /// <summary>
        /// Destroys the panel and nulls pause, which frees BlocksInput and unlocks Escape to build
        /// a new one.
        /// </summary>
        void ClosePause() { Destroy(pause.gameObject); pause = null; }

        // Called by name when the chat's low-gravity prank runs out.
        public void ResetGravity() => ChatMods.GravityMul = 1f;

        public static void Toast(string richText)
        {
            // Each toast lasts 5 seconds, and a sixth pushes out the oldest.
            toasts.Add((richText, Time.time + 5f));
            if (toasts.Count > 5) toasts.RemoveAt(0);
        }

        public static void Card(string title, string body, bool alarm)
        {
            if (!Instance) return;
            // An alarm card shows its title in the Rec colour instead of gold; the card stays for
            // 5 seconds.
            Instance.cardTitle.text = title; Instance.cardTitle.color = alarm ? UIKit.Rec : UIKit.GoldHi;
            Instance.cardBody.text = body; Instance.cardUntil = Time.time + 5f;
        }

        public static void Fade(float seconds) { if (Instance) { Instance.fadeAt = Time.time; Instance.fadeLen = seconds; } }
        public static void Flash() { if (Instance) Instance.flashAt = Time.time; }

        /// <summary>A new narrator line replaces the old one; null just clears it.</summary>
        public static void Subtitle(string line)
        {
            if (!Instance) return;
            // The time shown grows with the text: 2 s plus 0.06 s per character, so a 50-character
            // line stays 5 s. With subtitles off, the text is empty and nothing shows.
            Instance.sub.text = line != null && Settings.Subtitles ? line : "";
            Instance.subUntil = Time.time + 2f + Instance.sub.text.Length * .06f;
        }

        public static void ShowVote(string[] options, int[] counts, float secondsLeft, bool live)
        {
            if (!Instance) return;
            // The count-down is rounded up, so 0.2 s left still reads 1s.
            var sb = new StringBuilder($"<color=#9146ff>O CHAT DECIDE</color>  {Mathf.CeilToInt(secondsLeft)}s{(live ? "" : "  <size=70%>(simulado)</size>")}\n");
            // The loop stops at the shorter of the two arrays; each option must hold three '|'
            // fields, and the options are numbered from 1 to match what the chat types.
            for (int i = 0; i < options.Length && i < counts.Length; i++)
            {
                var f = options[i].Split('|');
                sb.Append($"\n<color=#e3c06a>{i + 1}</color>  {f[0]}  <b>{counts[i]}</b>\n<size=70%>{f[1]} · {f[2]}</size>");
            }
            Instance.voteText.text = sb.Append("\n\n<size=80%>Digite o número no chat.</size>").ToString();
            Instance.vote.gameObject.SetActive(true);
        }

        public static void HideVote() { if (Instance) Instance.vote.gameObject.SetActive(false); }

        public static void FavoriteVote(int[] counts, float secondsLeft, int winner)
        {
            if (!Instance) return;
            var names = Instance.favNames;
            // A winner inside the names list shows the result; otherwise the count-down and
            // tallies show, and a name beyond counts shows 0.
            Instance.favText.text = winner >= 0 && winner < names.Count
                ? $"<color=#9146ff>O chat escolheu:</color> <color=#e3c06a>{names[winner]}</color>"
                : $"<color=#9146ff>FAVORITO DO CHAT</color>  {Mathf.CeilToInt(secondsLeft)}s\n"
                  + string.Join("   ", names.Select((n, i) => $"{i + 1}) {n} <b>{(i < counts.Length ? counts[i] : 0)}</b>"));
        }

        /// <summary>Null data hides the recap.</summary>
        public static void ShowRecap(string data, string earnLine) => Show(data, earnLine, null);
        public static void ShowVictory(string data, string earnLine) => Show(data, earnLine, "VITÓRIA");

        public static void ShowGameOver(int night, bool endless, bool newRecord, int record)
        {
            if (!Instance) return;
            // Reuses the recap screen with a fixed title; favText is emptied so no favourite vote
            // shows.
            Instance.screenOn = true;
            Instance.screenTitle.text = "<color=#ff2b3d>A CASA VENCEU</color>";
            Instance.screenBody.text = $"A família caiu na noite {night}."
                + (endless ? $"\n\n{(newRecord ? "<color=#b47cff>Novo recorde" : "Recorde")} da Casa Infinita: {record} noites{(newRecord ? "</color>" : "")}" : "");
            Instance.favText.text = "";
        }

        // Reads BuildRecap's lines: the header, E (entity), C (contracts) and P (players); N and X
        // were already used for progress by the director's Earn.
        static void Show(string data, string earnLine, string title)
        {
            if (!Instance) return;
            // Every call clears the favourite line and names; null data only turns the screen off.
            var h = Instance; h.screenOn = data != null; h.favText.text = ""; h.favNames.Clear();
            if (data == null) return;
            var sb = new StringBuilder();
            foreach (var line in data.Split('\n'))
            {
                var f = line.Split('|');
                // The header's fields are the night, delivered, quota and earnings; its text
                // becomes the title only when the caller gave none, so a victory keeps its own,
                // gold for COTA BATIDA and red otherwise.
                if (f[0].StartsWith("COTA") && f.Length >= 5)
                {
                    bool win = f[0] == "COTA BATIDA";
                    title ??= $"<color={(win ? "#e3c06a" : "#ff2b3d")}>{f[0]}</color>";
                    sb.Append($"Noite {f[1]}  ·  entregue <color=#e3c06a>{f[2]}</color> de {f[3]}  ·  espólio +{f[4]}\n\n");
                }
                else if ((f[0] == "E" || f[0] == "C") && f.Length >= 2) sb.Append(f[1]).Append('\n');
                else if (f[0] == "P" && f.Length >= 7)
                {
                    h.favNames.Add(f[1]);
                    sb.Append($"\n<color=#e3c06a>{f[1]}</color>  ·  {f[3]}  <size=80%>{f[4]}</size>");
                    // A non-empty sixth field adds a red cross with the cause from the seventh.
                    if (f[5].Length > 0) sb.Append($"  <color=#ff2b3d>† {f[5]}</color> <size=80%>{f[6]}</size>");
                }
            }
            h.screenTitle.text = title;
            // The earnings line always ends the body, after a blank line.
            h.screenBody.text = sb.Append("\n\n").Append(earnLine).ToString();
        }
    }
}
