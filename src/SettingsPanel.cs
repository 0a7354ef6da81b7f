/*
 * Builds a modal settings screen: a dimmed full-screen backdrop, a panel with a column of tab
 * buttons on the left, and one shared content area on the right. Each tab is a builder method that
 * fills the content area with sliders, toggles and text bound to Settings properties through
 * getter and setter lambdas. Show clears and refills that area on every tab switch and drops the
 * mic meter references first. A ticker attached to the root drives those references each frame, so
 * the meter is live only while the Microphone tab is shown. Because content is static, tab buttons
 * always refill the most recently built panel.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace LorlaRia
{
    /// <summary>Settings in the game's own language: Audio, Video, Controls, Microphone, Game.</summary>
    public static class SettingsPanel
    {
        /// <summary>
        /// Top-left anchor and pivot shared by almost every rect here, so positions are offsets
        /// from the parent's top-left corner and negative y moves down.
        /// </summary>
        private static readonly Vector2 TL = new Vector2(0f, 1f);
        /// <summary>
        /// Reassigned by every Build and read by Show, so all tab switches target the latest panel.
        /// </summary>
        private static RectTransform content;
        private static TextMeshProUGUI micLabel;
        /// <summary>
        /// Set only by the Mic tab and nulled by Show; the ticker treats a null micFill as the
        /// meter not being on screen.
        /// </summary>
        private static Image micFill, micGate;

        /// <summary>
        /// When onLeave is given, a second bottom button appears and the back button moves left to
        /// make room.
        /// </summary>
        public static RectTransform Build(Transform canvas, Action onClose, Action onLeave = null)
        {
            var root = UIKit.Stretch(canvas, "Settings");
            // Covers the whole canvas in translucent ink so the scene behind reads as dimmed.
            var dim = root.gameObject.AddComponent<Image>();
            dim.sprite = UIKit.White;
            dim.color = UIKit.A(UIKit.Ink, 0.75f);

            var panel = UIKit.Panel(root, "Panel", new Vector2(0.5f, 0.5f), new Vector2(0f, -10f),
                new Vector2(1380f, 860f), "CONFIGURAÇÕES", 3f);

            var sk = UIKit.Skin;
            // Without a skin every icon is null, and the loop then adds no icon image.
            var tabs = new (string label, Sprite icon, Action<RectTransform> build)[]
            {
                ("Áudio", sk ? sk.headphones : null, Audio),
                ("Vídeo", sk ? sk.picture : null, Video),
                ("Controles", sk ? sk.controls : null, Controls),
                ("Microfone", sk ? sk.soundOn : null, Mic),
                ("Jogo", sk ? sk.gear : null, Game),
            };

            // Sits right of the tab column, which starts at x 80 and is 330 wide.
            content = UIKit.Rect(panel, "Content", TL, new Vector2(470f, -150f), new Vector2(820f, 600f), TL);
            for (int i = 0; i < tabs.Length; i++)
            {
                // Copied into a loop-local so each button's lambda captures its own tab; a lambda
                // capturing i would read its value after the loop ends.
                var t = tabs[i];
                // Tabs stack 92 apart from -170, so the fifth tab sits at -538.
                var b = UIKit.Button(panel, t.label, TL, new Vector2(80f, -170f - i * 92f),
                    new Vector2(330f, 76f), () => Show(t.build), false);
                ((RectTransform)b.transform).pivot = TL;
                var txt = b.GetComponentInChildren<TextMeshProUGUI>();
                txt.alignment = TextAlignmentOptions.MidlineLeft;
                // Shifted 48 right to clear the 44-wide icon centred at x 34.
                txt.rectTransform.anchoredPosition = new Vector2(48f, 0f);
                if (t.icon) UIKit.Icon(b.transform, t.icon, new Vector2(0f, 0.5f), new Vector2(34f, 0f), 44f, UIKit.Frame,
                    new Vector2(0f, 0.5f));
            }
            var c = new Vector2(0.5f, 0f);
            // With two 340-wide buttons centred at -190 and +190, a 40-unit gap is left between
            // them; alone, the back button is centred.
            UIKit.Button(panel, "VOLTAR", c, new Vector2(onLeave != null ? -190f : 0f, 55f),
                new Vector2(340f, 76f), () => onClose(), primary: true);
            if (onLeave != null)
                UIKit.Button(panel, "SAIR DA CASA", c, new Vector2(190f, 55f),
                    new Vector2(340f, 76f), () => onLeave(), false);

            // The Audio tab is what the panel shows when it opens.
            Show(Audio);
            root.gameObject.AddComponent<SettingsTicker>();
            return root;
        }

        private static void Show(Action<RectTransform> build)
        {
            // Walks backwards so indices stay valid while DestroyImmediate removes children at
            // once in edit mode; in play mode Destroy only takes effect at the end of the frame.
            for (int i = content.childCount - 1; i >= 0; i--)
            {
                var go = content.GetChild(i).gameObject;
                if (Application.isPlaying) UnityEngine.Object.Destroy(go);
                else UnityEngine.Object.DestroyImmediate(go);
            }
            // Cleared before building so any tab but Mic leaves them null and the ticker idles;
            // Mic sets them again during build.
            micLabel = null; micFill = null; micGate = null;
            build(content);
            // Flushes PlayerPrefs to disk on every tab switch, the first build included.
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Slider rows are 96 apart from -60, so row 2 lands at -252.
        /// </summary>
        private static void Slider(RectTransform c, int row, string label, float min, float max,
            float value, Action<float> set)
        {
            UIKit.Slider(c, label, min, max, value, TL, new Vector2(20f, -60f - row * 96f),
                760f, v => set(v));
        }

        /// <summary>
        /// Toggle rows are 80 apart from -30, a different spacing from sliders, so tabs pick row
        /// numbers that keep the two from overlapping: Video puts sliders at -60 and -156 and
        /// toggles at rows 4 and 5, that is -350 and -430.
        /// </summary>
        private static void Toggle(RectTransform c, int row, string label, Func<bool> get, Action<bool> set)
        {
            var g = UIKit.Toggle(c, label, get, set, TL, new Vector2(20f, -30f - row * 80f), 760f);
            ((RectTransform)g.transform).pivot = TL;
        }

        // ---- tabs ----

        private static void Audio(RectTransform c)
        {
            Slider(c, 0, "Volume geral", 0, 1, Settings.Volume, v => Settings.Volume = v);
            Slider(c, 1, "Música", 0, 1, Settings.MusicVol, v => Settings.MusicVol = v);
            Slider(c, 2, "Efeitos e sustos", 0, 1, Settings.SfxVol, v => Settings.SfxVol = v);
            // Voice is the one volume allowed above 1, up to 1.5.
            Slider(c, 3, "Voz dos primos", 0, 1.5f, Settings.VoiceVol, v => Settings.VoiceVol = v);
            Slider(c, 4, "Sr. Graves (narrador)", 0, 1, Settings.NarratorVol, v => Settings.NarratorVol = v);
        }

        private static void Video(RectTransform c)
        {
            Slider(c, 0, "Brilho", 0f, 1f, Settings.Brightness, v => Settings.Brightness = v);
            Slider(c, 1, "Campo de visão (FOV)", 60f, 100f, Settings.Fov, v => Settings.Fov = v);

            var names = new[] { "Baixa", "Média", "Alta" };
            // Declared before refresh so the lambda can reference the button; refresh first runs
            // after qb is assigned.
            Button qb = null;
            Action refresh = () => qb.GetComponentInChildren<TextMeshProUGUI>().text =
                "Qualidade gráfica:  <color=#e3c06a>" + names[Settings.Quality] + "</color>";
            // Each click steps quality 0 to 1 to 2 and back to 0, then relabels the button.
            qb = UIKit.Button(c, "", TL, new Vector2(20f, -230f), new Vector2(760f, 54f),
                () => { Settings.Quality = (Settings.Quality + 1) % 3; refresh(); }, false);
            ((RectTransform)qb.transform).pivot = TL;
            refresh();
            qb.GetComponentInChildren<TextMeshProUGUI>().font = UIKit.Garamond;
            Toggle(c, 4, "Tela cheia", () => Settings.Fullscreen, v => Settings.Fullscreen = v);
            Toggle(c, 5, "Sincronia vertical (VSync)", () => Settings.VSync, v => Settings.VSync = v);
        }

        private static void Controls(RectTransform c)
        {
            Slider(c, 0, "Sensibilidade do mouse", 0.02f, 0.30f, Settings.Sensitivity,
                v => Settings.Sensitivity = v);
            Toggle(c, 2, "Inverter mouse vertical", () => Settings.InvertY, v => Settings.InvertY = v);
            Toggle(c, 3, "Apertar V para falar", () => Settings.PushToTalk, v => Settings.PushToTalk = v);

            UIKit.Text(c, "Keys",
                "<color=#e3c06a>WASD</color> andar · <color=#e3c06a>Shift</color> correr · <color=#e3c06a>Ctrl</color> agachar · <color=#e3c06a>F</color> lanterna · <color=#e3c06a>E</color> interagir\n" +
                "<color=#e3c06a>Segurar clique</color> carregar · <color=#e3c06a>Botão direito</color> jogar · <color=#e3c06a>Rodinha</color> aproximar\n" +
                "<color=#e3c06a>G</color> sal · <color=#e3c06a>Q</color> câmera de flash · <color=#e3c06a>T</color> sino · <color=#e3c06a>1–6</color> kit de investigação · <color=#e3c06a>J</color> diário",
                UIKit.Garamond, 26f, UIKit.Parchment, TL, new Vector2(20f, -340f), new Vector2(780f, 200f),
                TextAlignmentOptions.TopLeft, TL);
        }

        private static void Mic(RectTransform c)
        {
            UIKit.Text(c, "Info",
                "Fale normalmente e veja a barra. Os monstros ouvem quando a voz passa da <color=#ff2b3d>linha vermelha</color>.",
                UIKit.Garamond, 26f, UIKit.Parchment, TL, new Vector2(20f, -10f), new Vector2(780f, 70f),
                TextAlignmentOptions.TopLeft, TL);
            UIKit.Img(c, "MicBg", UIKit.A(UIKit.Parchment, 0.12f), TL, new Vector2(20f, -110f),
                new Vector2(760f, 22f), TL);
            // Starts at zero width on the same origin as the background bar; the ticker widens it
            // to 760 times the level.
            micFill = UIKit.Img(c, "MicFill", UIKit.Gold, TL, new Vector2(20f, -110f), new Vector2(0f, 22f), TL);
            // A thin 3 by 34 marker, taller than the 22-high bar so it shows over it; the ticker
            // slides it along x to the gate value.
            micGate = UIKit.Img(c, "MicGate", UIKit.Rec, TL, new Vector2(20f, -104f), new Vector2(3f, 34f), TL);
            micLabel = UIKit.Text(c, "MicLbl", "", UIKit.Mono, 20f, UIKit.A(UIKit.Parchment, 0.6f),
                TL, new Vector2(20f, -140f), new Vector2(760f, 30f), TextAlignmentOptions.Left, TL);
            // The gate shares the level's 0 to 1 scale, so the red line sits at 20 + 760 × gate.
            Slider(c, 2, "Sensibilidade (onde fica a linha vermelha)", 0.03f, 0.6f, Settings.MicGate,
                v => Settings.MicGate = v);
            // Switching on also calls VoiceCommands.Ensure; switching off only stores the flag.
            Toggle(c, 4, "A casa ouve (reconhecimento de voz)", () => Settings.HouseListens,
                v => { Settings.HouseListens = v; if (v) VoiceCommands.Ensure(); });
        }

        private static void Game(RectTransform c)
        {
            Toggle(c, 0, "Modo streamer (esconde o código da sala)", () => Settings.StreamerMode,
                v => Settings.StreamerMode = v);
            Toggle(c, 1, "Mostrar nomes sobre os primos", () => Settings.ShowNames,
                v => Settings.ShowNames = v);
            Toggle(c, 2, "Legendas do Sr. Graves", () => Settings.Subtitles, v => Settings.Subtitles = v);
        }

        /// <summary>Keeps the live mic meter fresh while the panel is open.</summary>
        private class SettingsTicker : MonoBehaviour
        {
            private void Update()
            {
                // Nothing to draw unless the Mic tab is currently built.
                if (!micFill) return;
                // Uses the voice chat's local energy while voice chat is active, else the local
                // microphone level.
                var level = VoiceChat.Active ? VoiceChat.LocalEnergy : LorlaRia.Mic.Level;
                // A level of 0.25 gives a 190-wide fill; values above 1 are clamped to the full
                // 760.
                micFill.rectTransform.sizeDelta = new Vector2(760f * Mathf.Clamp01(level), 22f);
                // Turns red once the level passes the gate; the label below prints the unclamped
                // level.
                micFill.color = level > Settings.MicGate ? UIKit.Rec : UIKit.Gold;
                // A gate of 0.3 puts the marker at x 248.
                micGate.rectTransform.anchoredPosition = new Vector2(20f + 760f * Settings.MicGate, -104f);
                micLabel.text = string.Format("nível {0:0.00} · {1}", level,
                    VoiceChat.Active ? "voz online (Vivox)" : "microfone local");
            }
        }
    }
}
