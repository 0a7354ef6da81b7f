/*
 * Builds the whole title screen in code when the scene starts, after clearing static player, relic
 * and monster lists left by an earlier session. The main list of title items leads to one shared
 * step screen for both hosting and joining, and OpenStep toggles its code row, host options and
 * layout according to the joining flag. Go sends the step screen to Host or Join, which save the
 * name and channel and await Session. The busy flag makes Back, TwitchClick, Host and Join ignore
 * input while an async request is in flight. RefreshTwitch keeps the name field, labels and Twitch
 * button in step with TwitchAuth, and Update handles Escape, music volume and the slow background
 * zoom.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace LorlaRia
{
    /// <summary>Title screen, built in code: host or join, bestiary and settings.</summary>
    public class MainMenu : MonoBehaviour
    {
        TMPro.TMP_InputField nameField, codeField, twitchField;
        TMPro.TextMeshProUGUI status, nameLabel;
        Button twitchBtn;
        RectTransform bg;
        /// <summary>
        /// Set while a Twitch sign-in, host or join is awaited; Back, TwitchClick, Host and Join
        /// return at once while it is true, so repeated clicks cannot start overlapping requests.
        /// </summary>
        bool busy;
        AudioSource menuMusic;
        /// <summary>
        /// mainList holds the title items, step is the shared host/join screen containing codeRow,
        /// hostOpts and ident, and bestiary is destroyed and rebuilt on each visit.
        /// </summary>
        RectTransform codeRow, mainList, step, ident, hostOpts, bestiary;
        TMPro.TextMeshProUGUI[] modeChips, diffChips;
        TMPro.TextMeshProUGUI optsDesc, stepTitle, twitchHint, mainStatus;
        TitleItem goItem, backItem;
        /// <summary>
        /// Mode the step screen was last opened in; Go and the Twitch hint text both read it.
        /// </summary>
        bool joining;
        Transform canvas;
        RectTransform settings;
        /// <summary>
        /// Static cache of the drawn Twitch glyph; Glitch returns it when already set instead of
        /// rasterising again.
        /// </summary>
        static Sprite glitch;
        /// <summary>
        /// Main-list title items, kept so Back can clear their hover state.
        /// </summary>
        readonly List<TitleItem> items = new List<TitleItem>();

        void Start()
        {
            Cursor.lockState = CursorLockMode.None; Cursor.visible = true;
            // A voltar ao início: limpa sessão anterior (nada carrega por baixo do menu).
            PlayerController.All.Clear(); Relic.All.Clear(); Monster.All.Clear();
            // Clearing Local alongside the lists leaves no player reference from the previous
            // session.
            PlayerController.Local = null;

            canvas = UIKit.Canvas("Menu", 0).transform;

            // Tela cheia, scale-crop: a arte NÃO é esticada. Sujeito à direita, céu à esquerda,
            // e um gradiente escuro sob o texto pra dar contraste.
            var TL = new Vector2(0f, 1f);
            // Without key art, Bg stays an empty stretched rect and only the shade gradient covers
            // the screen.
            var keyTex = Resources.Load<Texture2D>("UI/keyart");
            bg = UIKit.Stretch(canvas, "Bg");
            if (keyTex)
            {
                var raw = bg.gameObject.AddComponent<RawImage>();
                raw.texture = keyTex;
                // espelhada na horizontal: o sujeito fica à DIREITA.
                raw.uvRect = new Rect(1f, 0f, -1f, 1f);
                // EnvelopeParent keeps the texture's aspect and grows the rect until it covers the
                // parent, cropping instead of stretching; a 2048x1024 texture gives ratio 2.0.
                var fit = bg.gameObject.AddComponent<AspectRatioFitter>();
                fit.aspectMode = AspectRatioFitter.AspectMode.EnvelopeParent;
                fit.aspectRatio = (float)keyTex.width / keyTex.height;
                // Left-middle pivot makes the overflow fall off the right side, and the scale in
                // Update grows away from the left edge.
                bg.pivot = new Vector2(0f, 0.5f);
            }
            // Created after Bg, so the 256x1 gradient is drawn over the art and stretched across
            // the whole screen.
            UIKit.Stretch(canvas, "Shade").gameObject.AddComponent<RawImage>().texture = SideGradient();

            // Logo: arte pronta; sem ela, o nome em texto.
            var logoTex = Resources.Load<Texture2D>("UI/logo");
            if (logoTex)
            {
                UIKit.Rect(canvas, "Logo", TL, new Vector2(96f, -40f), new Vector2(560f, 411f), TL)
                    .gameObject.AddComponent<RawImage>().texture = logoTex;
            }
            else
            {
                UIKit.Text(canvas, "Logo", "LORLARIA", UIKit.Fell, 96f, UIKit.GoldHi, TL,
                    new Vector2(110f, -80f), new Vector2(900f, 120f), TMPro.TextAlignmentOptions.Left, TL);
            }

            // Lista de títulos: MARGEM ESQUERDA, tipografia medieval.
            mainList = UIKit.Stretch(canvas, "Main");
            UIKit.Text(mainList, "Tag", "<i>Herdaram uma mansão. A mansão herdou vocês.</i>", UIKit.Garamond,
                30f, UIKit.A(UIKit.Parchment, 0.85f), TL, new Vector2(130f, -462f), new Vector2(800f, 40f),
                TMPro.TextAlignmentOptions.Left, TL);
            // No wrap, so a long line with the record suffix runs on rather than breaking into a
            // second row.
            UIKit.Text(mainList, "Family", FamilyLine(), UIKit.Garamond, 22f, UIKit.A(UIKit.Gold, 0.95f),
                TL, new Vector2(132f, -506f), new Vector2(900f, 30f), TMPro.TextAlignmentOptions.Left, TL).textWrappingMode =
                TMPro.TextWrappingModes.NoWrap;

            const float listX = 130f;
            // Running vertical position read by Item at each call; the decrements after each call
            // space the list, 76 after the larger main item and 62 after the others.
            float y = -560f;
            // Local helper that places a title item at the current y, registers it in items and
            // returns it.
            TitleItem Item(Transform parent, string label, UnityEngine.Events.UnityAction a, bool main = false, float x = 130f)
            {
                var it = TitleItem.Make(parent, label, new Vector2(x, y), main ? 54 : 42, main, a);
                items.Add(it);
                return it;
            }
            Item(mainList, "HOSPEDAR A LIVE", () => OpenStep(false), main: true, x: listX); y -= 76;
            Item(mainList, "ENTRAR COM CÓDIGO", () => OpenStep(true), x: listX); y -= 62;
            Item(mainList, "BESTIÁRIO", OpenBestiary, x: listX); y -= 62;
            Item(mainList, "CONFIGURAÇÕES", OpenSettings, x: listX); y -= 62;
            Item(mainList, "SAIR", Application.Quit, x: listX);

            // Etapa de hospedar/entrar: título e campos.
            step = UIKit.Stretch(canvas, "Step");
            stepTitle = UIKit.Text(step, "Title", "", UIKit.Fell, 42f, UIKit.GoldHi,
                TL, new Vector2(130f, -470f), new Vector2(900f, 64f), TMPro.TextAlignmentOptions.Left, TL);
            // Opções do host: modo e dificuldade.
            hostOpts = UIKit.Rect(step, "HostOpts", TL, new Vector2(132f, -540f), new Vector2(900f, 130f), TL);
            UIKit.Text(hostOpts, "ModeL", "MODO", UIKit.Garamond, 19f, UIKit.A(UIKit.Gold, 0.95f),
                TL, new Vector2(2f, -8f), new Vector2(150f, 24f), TMPro.TextAlignmentOptions.Left, TL);
            UIKit.Text(hostOpts, "DiffL", "DIFICULDADE", UIKit.Garamond, 19f, UIKit.A(UIKit.Gold, 0.95f),
                TL, new Vector2(2f, -54f), new Vector2(150f, 24f), TMPro.TextAlignmentOptions.Left, TL);
            modeChips = new TMPro.TextMeshProUGUI[2];
            // Chips are laid out left to right: each one advances cx by its measured width plus a
            // 30 gap, so a 150-wide chip at 170 puts the next at 350.
            float cx = 170f;
            for (int i = 0; i < 2; i++)
            {
                // Declared inside the loop so each click handler captures its own value; index 1
                // is the endless mode.
                bool endless = i == 1;
                modeChips[i] = Chip(hostOpts, endless ? "CASA INFINITA" : "CAMPANHA", new Vector2(cx, 0f),
                    () => { Settings.Endless = endless; RefreshOpts(); });
                cx += modeChips[i].rectTransform.sizeDelta.x + 30f;
            }
            diffChips = new TMPro.TextMeshProUGUI[3];
            cx = 170f;
            for (int i = 0; i < 3; i++)
            {
                // Copies i so each handler keeps its own index; a lambda capturing the for
                // variable itself would see its final value 3.
                int d = i;
                // Difficulty names are indexed 0 to 2 and the same index is cast to Difficulty on
                // click.
                diffChips[i] = Chip(hostOpts, Progress.DiffNames[i], new Vector2(cx, -46f),
                    () => { Settings.Difficulty = (Difficulty)d; RefreshOpts(); });
                cx += diffChips[i].rectTransform.sizeDelta.x + 30f;
            }
            optsDesc = UIKit.Text(hostOpts, "Desc", "", UIKit.Garamond, 21f, UIKit.A(UIKit.Parchment, 0.7f),
                TL, new Vector2(2f, -94f), new Vector2(900f, 30f), TMPro.TextAlignmentOptions.Left, TL);
            optsDesc.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            // Código só aparece no "entrar": no host ele é gerado depois, o jogador não escolhe.
            codeRow = UIKit.Rect(step, "CodeRow", TL, new Vector2(132f, -540f), new Vector2(420f, 96f), TL);
            SmallLabel(codeRow, "CÓDIGO DO CONVITE", 0f);
            codeField = UIKit.Input(codeRow, "ABC123", "", TL, new Vector2(0f, -30f), new Vector2(300f, 56f));
            codeField.characterValidation = TMPro.TMP_InputField.CharacterValidation.Alphanumeric;
            // Upper-cases each typed letter or digit and drops anything else, since this callback
            // replaces the alphanumeric filter, so codes reach Session.Join in capitals whatever
            // the player types.
            codeField.onValidateInput = (_, _, ch) => ch < 128 && char.IsLetterOrDigit(ch) ? char.ToUpperInvariant(ch) : '\0';
            // Pressing Enter in the code field runs Go, as the go item does.
            codeField.onSubmit.AddListener(_ => Go());

            // Holds the Twitch control, name field, go/back items and status; OpenStep moves it
            // lower in host mode to clear hostOpts.
            ident = UIKit.Rect(step, "Ident", TL, new Vector2(132f, -630f), new Vector2(900f, 330f), TL);
            twitchField = UIKit.Input(ident, "canal da Twitch (opcional)", Settings.TwitchChannel,
                TL, Vector2.zero, new Vector2(420f, 56f));
            // Com login da Twitch configurado, o campo do canal vira botão de conectar.
            if (TwitchAuth.Configured)
            {
                // The hidden field is kept because Save and TwitchClick still read and write its
                // text.
                twitchField.gameObject.SetActive(false);
                twitchBtn = TwitchButton(ident, Vector2.zero, new Vector2(420f, 56f));
            }
            twitchHint = UIKit.Text(ident, "Hint", "", UIKit.Garamond, 21f, UIKit.A(UIKit.Parchment, 0.65f),
                TL, new Vector2(72f, -60f), new Vector2(460f, 28f), TMPro.TextAlignmentOptions.Left, TL);
            nameLabel = SmallLabel(ident, "", -100f);
            nameField = UIKit.Input(ident, "Primo", Settings.PlayerName, TL, new Vector2(0f, -128f), new Vector2(420f, 54f));
            nameField.onSubmit.AddListener(_ => Go());
            // Go and back items share a row; OpenStep sets the back item's x from the go label's
            // width.
            goItem = TitleItem.Make(ident, "COMEÇAR", new Vector2(0f, -208f), 46, main: true, Go);
            backItem = TitleItem.Make(ident, "VOLTAR", new Vector2(0f, -214f), 34, main: false, Back);
            status = UIKit.Text(ident, "Status", "", UIKit.Garamond, 24f, UIKit.Ember, TL, new Vector2(0f, -272f),
                new Vector2(900f, 56f), TMPro.TextAlignmentOptions.TopLeft, TL);
            // Step screen stays hidden until OpenStep.
            step.gameObject.SetActive(false);

            // An error left by a previous session is shown once on the main list and then cleared,
            // so the next Start does not repeat it.
            mainStatus = UIKit.Text(mainList, "Status", Session.LastError ?? "", UIKit.Garamond,
                26f, UIKit.Ember, TL, new Vector2(132f, -885f), new Vector2(900f, 70f),
                TMPro.TextAlignmentOptions.TopLeft, TL);
            Session.LastError = null;

            // Must run after nameField, nameLabel and twitchHint exist, since RefreshTwitch writes
            // to all three.
            RefreshTwitch();
            Splash.ShowOnce(canvas);

            // Música do título, em loop.
            var title = Sfx.Get("musica_titulo");
            if (title)
            {
                menuMusic = gameObject.AddComponent<AudioSource>();
                menuMusic.clip = title; menuMusic.loop = true;
                // Half of the music setting; Update reapplies this each frame so volume changes
                // take effect while the menu is open.
                menuMusic.volume = 0.5f * Settings.MusicVol;
                menuMusic.Play();
            }
        }

        // Resumo permanente do "save": nível, xp e progresso pra próxima run da casa.
        static string FamilyLine()
        {
            int lv = Progress.Level;
            // For level 3 with LevelFrac 0.456 this reads "46% para o nível 4"; the record suffix
            // is added only when a record exists.
            string s = $"Família nível {lv} · <i>{Progress.Title(lv)}</i>  ·  {Mathf.RoundToInt(Progress.LevelFrac * 100f)}% para o nível {lv + 1}";
            if (Progress.Record > 0) s += $"   ·   Recorde da Casa Infinita: <color=#b47cff>{Progress.Record} noites</color>";
            return s;
        }

        // Chip de seleção: sem moldura, dourado quando escolhido.
        static TMPro.TextMeshProUGUI Chip(Transform parent, string label, Vector2 pos, UnityEngine.Events.UnityAction a)
        {
            var TL = new Vector2(0, 1);
            var t = UIKit.Text(parent, "Chip_" + label, label, UIKit.Fell, 28f, UIKit.Parchment,
                TL, pos, new Vector2(180, 40), TMPro.TextAlignmentOptions.Left, TL);
            t.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            t.raycastTarget = true;
            // Shrinks the chip to its measured text width plus 8, so the click area matches the
            // text and the layout loops can place chips side by side.
            t.rectTransform.sizeDelta = new Vector2(t.preferredWidth + 8, 40);
            var b = t.gameObject.AddComponent<Button>();
            // No button transition; RefreshOpts shows selection by colour and underline instead.
            b.transition = Selectable.Transition.None;
            b.onClick.AddListener(a);
            b.onClick.AddListener(() => Sfx.UI("ui_click", 0.6f));
            return t;
        }

        /// <summary>
        /// Lights the chip of the current mode and difficulty, dims the rest, and rewrites the
        /// two-line description from Settings.
        /// </summary>
        void RefreshOpts()
        {
            void Mark(TMPro.TextMeshProUGUI t, bool on)
            {
                t.color = on ? UIKit.GoldHi : UIKit.A(UIKit.Parchment, 0.45f);
                t.fontStyle = on ? TMPro.FontStyles.Underline : TMPro.FontStyles.Normal;
            }
            bool endless = Settings.Endless; int d = (int)Settings.Difficulty;
            // Chip 0 is lit when Endless is false and chip 1 when it is true.
            for (int i = 0; i < 2; i++) Mark(modeChips[i], (i == 1) == endless);
            for (int i = 0; i < 3; i++) Mark(diffChips[i], i == d);
            optsDesc.text = (endless ? "Sem fim: a cota só cresce, a casa enche de monstros. Quantas noites vocês aguentam?"
                                     : "Sete noites até a Noite da Herança.") + "\n<size=90%>" + Progress.DiffDesc[d] + "</size>";
            // Fixed 900x56 box so the mode line and the smaller difficulty line both fit under the
            // chips.
            optsDesc.rectTransform.sizeDelta = new Vector2(900, 56);
        }

        static TMPro.TextMeshProUGUI SmallLabel(Transform parent, string text, float y) =>
            UIKit.Text(parent, "Label", text, UIKit.Garamond, 19f, UIKit.A(UIKit.Gold, 0.95f),
                new Vector2(0, 1), new Vector2(2, y), new Vector2(600, 24),
                TMPro.TextAlignmentOptions.Left, new Vector2(0, 1));

        /// <summary>
        /// Switches from the main list to the step screen in host or join mode and reconfigures the
        /// shared controls for that mode.
        /// </summary>
        void OpenStep(bool join)
        {
            joining = join;
            mainList.gameObject.SetActive(false);
            step.gameObject.SetActive(true);
            stepTitle.text = join ? "ENTRAR COM CÓDIGO" : "HOSPEDAR A LIVE";
            codeRow.gameObject.SetActive(join);
            // Join puts the block at -650, just below codeRow (-540, 96 tall); host uses -722 to
            // clear hostOpts, which ends at -670.
            ident.anchoredPosition = new Vector2(132f, join ? -650f : -722f);
            hostOpts.gameObject.SetActive(!join);
            RefreshOpts();
            // The channel field appears only when hosting without the login button; joiners are
            // not asked for a channel.
            twitchField.gameObject.SetActive(!join && !twitchBtn);
            goItem.Label.text = join ? "ENTRAR" : "COMEÇAR";
            goItem.Rect.sizeDelta = new Vector2(goItem.Label.preferredWidth + 10, goItem.Rect.sizeDelta.y);
            // The go item is resized to its label plus 10, so placing back at label width plus 70
            // leaves a 60 gap after it.
            backItem.SetX(goItem.Label.preferredWidth + 70);
            status.text = "";
            RefreshTwitch();
            if (join) codeField.ActivateInputField();
        }

        /// <summary>
        /// Ignored while busy; closes the bestiary if it is open, otherwise leaves the step screen,
        /// then clears the title items' hover.
        /// </summary>
        void Back()
        {
            if (busy) return;
            // The bestiary is only hidden here; OpenBestiary destroys and rebuilds it on the next
            // visit.
            if (bestiary && bestiary.gameObject.activeSelf) { bestiary.gameObject.SetActive(false); mainList.gameObject.SetActive(true); return; }
            step.gameObject.SetActive(false);
            mainList.gameObject.SetActive(true);
            foreach (var i in items) i.Hover(false, true);
        }

        /// <summary>Hospeda ou entra, conforme a etapa aberta.</summary>
        void Go()
        {
            if (joining) Join(); else Host();
        }

        /// <summary>
        /// Staged states with sample values: highlighted first item, host step, and join step with
        /// a code and a logged-in name.
        /// </summary>
        void PreviewState() => items[0].Hover(true, true);
        void PreviewHost() { OpenStep(false); goItem.Hover(true, true); }
        void PreviewJoinTwitch()
        {
            OpenStep(true);
            codeField.text = "K7Q2XM";
            // With Application.isPlaying false, RefreshTwitch writes the sample login only to the
            // field and not to Settings or PlayerPrefs.
            RefreshTwitch(true, "demo_streamer");
            goItem.Hover(true, true);
        }

        /// <summary>
        /// Builds a transparent image as the hit area, a coloured square holding the glyph, and a
        /// label that RefreshTwitch later fills.
        /// </summary>
        Button TwitchButton(Transform parent, Vector2 pos, Vector2 size)
        {
            var left = new Vector2(0f, 0.5f);
            var TL = new Vector2(0f, 1f);
            var img = UIKit.Img(parent, "Twitch", new Color(0f, 0f, 0f, 0f), TL, pos, size, TL);
            img.raycastTarget = true;
            var btn = img.gameObject.AddComponent<Button>();
            var colors = btn.colors;
            colors.highlightedColor = new Color(1f, 1f, 1f, 1f);
            btn.colors = colors;
            btn.onClick.AddListener(TwitchClick);
            btn.onClick.AddListener(() => Sfx.UI("ui_click", 0.6f));
            var sq = UIKit.Img(img.transform, "Sq", UIKit.Twitch, left, Vector2.zero, new Vector2(size.y, size.y), left);
            UIKit.Icon(sq.transform, Glitch(), new Vector2(0.5f, 0.5f), Vector2.zero, size.y * 0.62f, Color.white);
            // For a 420x56 button the label starts at 72 and is 348 wide, auto-sizing between 16
            // and 28 to fit that width.
            var label = UIKit.Text(img.transform, "Label", "", UIKit.Fell, 28f, UIKit.Parchment, left,
                new Vector2(size.y + 16f, 0f), new Vector2(size.x - size.y - 16f, size.y), TMPro.TextAlignmentOptions.Left, left);
            label.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            label.enableAutoSizing = true;
            label.fontSizeMax = 28f;
            label.fontSizeMin = 16f;
            return btn;
        }

        // Ícone da Twitch desenhado em código (polígono com supersampling 4x4), gerado uma vez.
        static Sprite Glitch()
        {
            // Even-odd test: casts a ray to the right from q and flips inside at each edge
            // crossed; the y comparison excludes horizontal edges, so the division never has a
            // zero denominator.
            bool Inside(Vector2[] poly, Vector2 q)
            {
                bool inside = false;
                for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
                {
                    if ((poly[i].y > q.y) != (poly[j].y > q.y)
                        && q.x < (poly[j].x - poly[i].x) * (q.y - poly[i].y) / (poly[j].y - poly[i].y) + poly[i].x)
                        inside = !inside;
                }
                return inside;
            }
            // Two vertical slots cut out of the glyph.
            bool Eye(Vector2 q) =>
                q.y > 0.5f && q.y < 0.78f && ((q.x > 0.44f && q.x < 0.53f) || (q.x > 0.66f && q.x < 0.75f));

            if (glitch) return glitch;
            // Nine-vertex outline in unit coordinates with y upward, matching the texture's
            // bottom-up pixel rows.
            var outline = new[]
            {
                new Vector2(0.2f, 1f), new Vector2(0.92f, 1f), new Vector2(0.92f, 0.45f), new Vector2(0.68f, 0.21f),
                new Vector2(0.5f, 0.21f), new Vector2(0.34f, 0.05f), new Vector2(0.34f, 0.21f), new Vector2(0.08f, 0.21f),
                new Vector2(0.08f, 0.88f)
            };
            var tex = new Texture2D(96, 96, TextureFormat.RGBA32, false);
            for (int py = 0; py < 96; py++)
            {
                for (int px = 0; px < 96; px++)
                {
                    int hits = 0;
                    for (int sy = 0; sy < 4; sy++)
                    {
                        for (int sx = 0; sx < 4; sx++)
                        {
                            // Samples the centres of a 4x4 grid inside the pixel; pixel 10 with sx
                            // 0 samples x = 10.125/96.
                            var q = new Vector2((px + (sx + 0.5f) / 4f) / 96f, (py + (sy + 0.5f) / 4f) / 96f);
                            if (Inside(outline, q) && !Eye(q)) hits++;
                        }
                    }
                    // Alpha is the covered fraction, so 12 of 16 samples inside gives 0.75 and
                    // gives the edges anti-aliasing.
                    tex.SetPixel(px, py, new Color(1f, 1f, 1f, hits / 16f));
                }
            }
            tex.Apply();
            return glitch = Sprite.Create(tex, new Rect(0f, 0f, 96f, 96f), new Vector2(0.5f, 0.5f));
        }

        /// <summary>
        /// Smoothstep; InverseLerp clamps t to 0..1, so x below a gives 0 and above b gives 1.
        /// </summary>
        static float Smooth(float a, float b, float x)
        {
            float t = Mathf.InverseLerp(a, b, x);
            return t * t * (3f - 2f * t);
        }

        // Gradiente escuro à esquerda, some até a metade da tela.
        static Texture2D SideGradient()
        {
            // Clamp stops the opaque left end bleeding into the transparent right end when
            // sampled.
            var tex = new Texture2D(256, 1, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            for (int i = 0; i < 256; i++)
            {
                float u = i / 255f;
                // Alpha is 0.93 up to u = 0.24, 0.465 at u = 0.37 (t = 0.5), and 0 from u = 0.5
                // on.
                tex.SetPixel(i, 0, new Color(0.03f, 0.01f, 0.02f, Mathf.Lerp(0.93f, 0f, Smooth(0.24f, 0.5f, u))));
            }
            tex.Apply();
            return tex;
        }

        void OpenBestiary()
        {
            // Destroy is deferred to the end of the frame; the new panel is built straight away
            // and the field now points at it.
            if (bestiary) Destroy(bestiary.gameObject);
            bestiary = BestiaryPanel.Build(canvas, Back);
            mainList.gameObject.SetActive(false);
        }

        void PreviewBestiary()
        {
            // DestroyImmediate removes the old panel at once, and unlike Destroy also works
            // outside play mode; the step screen is hidden too.
            if (bestiary) DestroyImmediate(bestiary.gameObject);
            bestiary = BestiaryPanel.Build(canvas, Back);
            mainList.gameObject.SetActive(false); step.gameObject.SetActive(false);
        }

        /// <summary>
        /// The settings panel is built on first use and reused afterwards; its close callback hides
        /// it and shows the main list again.
        /// </summary>
        void OpenSettings()
        {
            mainList.gameObject.SetActive(false);
            if (settings) { settings.gameObject.SetActive(true); return; }
            settings = SettingsPanel.Build(canvas, () => { settings.gameObject.SetActive(false); mainList.gameObject.SetActive(true); });
        }

        void Update()
        {
            if (menuMusic) menuMusic.volume = 0.5f * Settings.MusicVol;
            var kb = Keyboard.current;
            // Escape calls Back only while the step screen or bestiary is open, and never while
            // the settings panel is showing.
            if (kb != null && kb.escapeKey.wasPressedThisFrame && !(settings && settings.gameObject.activeSelf)
                && ((step && step.gameObject.activeSelf) || (bestiary && bestiary.gameObject.activeSelf)))
                Back();
            // Respira: o fundo cresce e volta bem devagar.
            if (bg)
            {
                // Scale swings between 1.01 and 1.07 with a period of about 126 seconds (2π /
                // 0.05).
                float s = 1.04f + Mathf.Sin(Time.time * 0.05f) * 0.03f;
                bg.localScale = new Vector3(s, s, 1f);
            }
        }

        /// <summary>
        /// Refreshes from the live TwitchAuth state.
        /// </summary>
        void RefreshTwitch() => RefreshTwitch(TwitchAuth.LoggedIn, TwitchAuth.Login);
        void RefreshTwitch(bool on, string login)
        {
            // When logged in the name becomes the login and is locked; it is written to Settings
            // only in play mode.
            if (on) { nameField.text = login; if (Application.isPlaying) Settings.PlayerName = login; }
            else if (!nameField.interactable && nameField.text == PlayerPrefs.GetString("tw_last", ""))
                nameField.text = "Primo";  // saiu da conta: volta o nome manual
            // Remembers the login so the reset check above can recognise it later.
            if (on && Application.isPlaying) PlayerPrefs.SetString("tw_last", login);
            nameField.interactable = !on;
            nameField.textComponent.color = on ? UIKit.GoldHi : UIKit.Parchment;
            nameLabel.text = on ? "NOME NA LÁPIDE · DA TWITCH" : "OU SEM TWITCH · SEU NOME NA LÁPIDE";
            twitchHint.text = on ? ""
                : (joining ? "opcional · usa o seu nome da Twitch" : "o chat da live joga junto");
            if (twitchBtn) twitchBtn.GetComponentInChildren<TMPro.TextMeshProUGUI>().text =
                on ? "@" + login + "  <size=85%><color=#b8913a>· sair</color></size>" : "CONECTAR COM TWITCH";
        }

        /// <summary>Entra ou sai da conta da Twitch (o código é confirmado no navegador).</summary>
        async void TwitchClick()
        {
            if (busy) return;
            if (TwitchAuth.LoggedIn)
            {
                // Signing out also clears the saved channel.
                TwitchAuth.SignOut(); Settings.TwitchChannel = "";
                RefreshTwitch(); status.text = "Saiu da Twitch."; return;
            }
            busy = true; status.color = UIKit.Parchment; status.text = "Abrindo a Twitch…";
            bool ok = await TwitchAuth.SignIn((code, _) =>
                status.text = $"No navegador, confirme o código <color=#9146ff><b>{code}</b></color>\n<size=75%>(se não abriu: twitch.tv/activate)</size>");
            status.color = ok ? UIKit.Parchment : UIKit.Ember;
            status.text = ok ? $"Conectado como <color=#9146ff>@{TwitchAuth.Login}</color>. O chat da live joga junto."
                : "Não deu pra entrar na Twitch. Tente de novo.";
            // Copies Settings.TwitchChannel back into the hidden field so a later Save writes the
            // same value.
            twitchField.text = Settings.TwitchChannel;
            RefreshTwitch(); busy = false;
        }

        /// <summary>
        /// A blank name is stored as "Primo"; the channel field is saved only when no Twitch
        /// account is logged in; PlayerPrefs.Save writes both out.
        /// </summary>
        void Save()
        {
            Settings.PlayerName = string.IsNullOrWhiteSpace(nameField.text) ? "Primo" : nameField.text.Trim();
            if (!TwitchAuth.LoggedIn) Settings.TwitchChannel = twitchField.text.Trim();  // conta não disputa canal
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Saves the name and channel before awaiting Session.Host, and shows Session.LastError if
        /// it fails.
        /// </summary>
        async void Host()
        {
            if (busy) return;
            busy = true; Save();
            status.color = UIKit.Parchment;
            status.text = "Abrindo os portões…";
            // Conta com o token vencido na mão: cria a sala da mesma forma, mas avisa.
            bool stale = TwitchAuth.LoggedIn && !await TwitchAuth.EnsureValid();
            // A stale login only adds a warning; hosting still goes ahead.
            if (stale) { status.text = "Login da Twitch expirou, entre de novo. " + status.text; RefreshTwitch(); }
            if (!await Session.Host())
            {
                status.color = UIKit.Ember;
                status.text = Session.LastError;
            }
            // busy is cleared whether hosting succeeded or failed.
            busy = false;
        }

        async void Join()
        {
            if (busy) return;
            // A code under 4 characters after trimming, such as "AB1", is rejected before busy is
            // set or anything is saved.
            if (codeField.text.Trim().Length < 4)
            {
                status.color = UIKit.Ember; status.text = "Digite o código que o host passou."; return;
            }
            busy = true; Save();
            status.color = UIKit.Parchment; status.text = "Batendo na porta…";
            if (!await Session.Join(codeField.text))
            {
                status.color = UIKit.Ember;
                status.text = Session.LastError;
            }
            // busy is cleared whether joining succeeded or failed.
            busy = false;
        }
    }
}
