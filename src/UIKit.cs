/*
 * Builds the runtime interface in code on uGUI and TextMeshPro. Canvas makes a scaled overlay
 * canvas and ensures an EventSystem exists; Rect sets up each element's RectTransform, Img and
 * Text add graphics on it, and Panel, Button, Toggle, Input and Slider compose these into styled
 * widgets. Fonts, the UISkin asset and a white sprite load lazily into static fields, and where
 * the skin or one of its sprites is absent a widget falls back to plain tinted images.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace LorlaRia
{
    /// <summary>
    /// Runtime UI builder. The whole interface is generated in code so every scene and prefab
    /// can share one spooky/Victorian look (fonts, bg/frame/header sprites and button parts).
    /// </summary>
    public static class UIKit
    {
        /// <summary>
        /// Palette colours are parsed once, when the class is first used; Hex expects the digits
        /// without the leading '#'.
        /// </summary>
        public static readonly Color Ink = Hex("0d0a0b");
        public static readonly Color Wine = Hex("5a1420");
        public static readonly Color WineHi = Hex("8a2433");
        public static readonly Color Gold = Hex("b8913a");
        public static readonly Color GoldHi = Hex("e3c06a");
        public static readonly Color Parchment = Hex("e8dcc0");
        public static readonly Color Moon = Hex("8fa8c8");
        public static readonly Color Ember = Hex("e0603a");
        public static readonly Color Rec = Hex("ff2b3d");
        public static readonly Color Twitch = Hex("9146ff");
        public static readonly Color Frame = new(0.86f, 0.72f, 0.45f);
        public static readonly Color PanelBg = new(0.090f, 0.035f, 0.045f, 0.94f);
        public static readonly Color ButtonBg = new(0.240f, 0.070f, 0.090f, 1f);

        public static Color Hex(string h) { ColorUtility.TryParseHtmlString("#" + h, out Color c); return c; }
        public static Color A(Color c, float a) { c.a = a; return c; }

        static TMP_FontAsset fell, garamond, mono;
        /// <summary>
        /// A failed load leaves the field null, so the next access tries Resources.Load again.
        /// </summary>
        public static TMP_FontAsset Fell => fell ?? (fell = Resources.Load<TMP_FontAsset>("Fonts & Materials/Fell"));
        public static TMP_FontAsset Garamond => garamond ?? (garamond = Resources.Load<TMP_FontAsset>("Fonts & Materials/Garamond"));
        public static TMP_FontAsset Mono => mono ?? (mono = Resources.Load<TMP_FontAsset>("Fonts & Materials/Mono"));

        static UISkin skin;
        /// <summary>
        /// Callers test the skin and each sprite before use, so a missing UI/Skin asset only drops
        /// the ornaments.
        /// </summary>
        public static UISkin Skin => skin ?? (skin = Resources.Load<UISkin>("UI/Skin"));

        /// <summary>Decorated panel: dark parchment chapa with a carved frame above it and a gold chapter header on top.</summary>
        public static RectTransform Panel(Transform parent, string name, Vector2 anchor, Vector2 pos, Vector2 size, string title = null, float frameScale = 3f)
        {
            var r = Rect(parent, name, anchor, pos, size);
            var s = Skin;
            var img = r.gameObject.AddComponent<Image>();
            // The background takes raycasts so clicks don't fall through the panel to UI behind
            // it.
            img.raycastTarget = true;
            if (s && s.panelBg)
            {
                // frameScale drives the sliced sprite's pixels-per-unit multiplier, which sets how
                // thick its borders draw; the frame below uses the same value so the two line up.
                img.sprite = s.panelBg; img.type = Image.Type.Sliced; img.pixelsPerUnitMultiplier = frameScale;
                img.color = PanelBg;
            }
            else { img.sprite = White; img.color = PanelBg; }

            if (s && s.panelFrame) // sliced render of the hand-made frame
            {
                var f = Img(r, "Frame", Frame, new Vector2(.5f, .5f), Vector2.zero, size);
                f.sprite = s.panelFrame; f.type = Image.Type.Sliced; f.pixelsPerUnitMultiplier = frameScale;
            }

            if (title != null)
            {
                if (s && s.header)
                {
                    // Anchored to the top edge with a centred pivot and raised 40 units, so the
                    // 520x130 header straddles the panel's top border.
                    var h = Img(r, "Header", Frame, new Vector2(.5f, 1f), new Vector2(0, 40), new Vector2(520, 130), new Vector2(.5f, .5f));
                    h.sprite = s.header; h.preserveAspect = true;
                }
                // The title box is inset 80 units per side, so a 900-wide panel gives a 740-wide
                // title centred 60 units below the top edge.
                Text(r, "Title", title, Fell, 64, GoldHi, new Vector2(.5f, 1f), new Vector2(0, -60), new Vector2(size.x - 160, 80), TextAlignmentOptions.Center, new Vector2(.5f, .5f));
            }
            return r;
        }

        /// <summary>A decorative noir drawing used as a heading icon.</summary>
        public static Image Icon(Transform parent, Sprite sprite, Vector2 anchor, Vector2 pos, float size, Color color, Vector2? pivot = null)
        {
            var img = Img(parent, "Icon", color, anchor, pos, new Vector2(size, size), pivot);
            if (sprite) { img.sprite = sprite; img.preserveAspect = true; }
            return img;
        }

        /// <summary>
        /// The rect covers Unity's 4x4 white texture with a centred pivot, giving a neutral sprite
        /// that Image tints to any colour.
        /// </summary>
        public static Sprite White
            => white ?? (white = Sprite.Create(Texture2D.whiteTexture, new Rect(0, 0, 4, 4), Vector2.one * .5f));
        static Sprite white;

        public static Canvas Canvas(string name, int order)
        {
            var go = new GameObject(name, typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            var c = go.GetComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            c.sortingOrder = order;
            var sc = go.GetComponent<CanvasScaler>();
            // Scales against 1920x1080 and weighs width and height equally, so sizes across this
            // code are in 1920x1080 reference units.
            sc.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            sc.referenceResolution = new Vector2(1920, 1080);
            sc.matchWidthOrHeight = .5f;
            if (UnityEngine.Object.FindFirstObjectByType<UnityEngine.EventSystems.EventSystem>() == null)
                new GameObject("EventSystem", typeof(UnityEngine.EventSystems.EventSystem),
                    typeof(UnityEngine.InputSystem.UI.InputSystemUIInputModule));
            return c;
        }

        /// <summary>
        /// Pivot defaults to the anchor, so pos is an offset from the same point: anchor (1,1) with
        /// pos (-20,-20) puts the element's top-right corner 20 units in from the parent's.
        /// </summary>
        public static RectTransform Rect(Transform parent, string name, Vector2 anchor, Vector2 pos, Vector2 size, Vector2? pivot = null)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var r = (RectTransform)go.transform;
            r.SetParent(parent, false);
            r.anchorMin = r.anchorMax = anchor;
            r.pivot = pivot ?? anchor;
            r.anchoredPosition = pos;
            r.sizeDelta = size;
            return r;
        }

        public static RectTransform Stretch(Transform parent, string name)
        {
            // The zero anchor, position and size handed to Rect are replaced below so the rect
            // fills its parent.
            var r = Rect(parent, name, Vector2.zero, Vector2.zero, Vector2.zero);
            r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one;
            r.offsetMin = r.offsetMax = Vector2.zero;
            return r;
        }

        public static Image Img(Transform parent, string name, Color color, Vector2 anchor, Vector2 pos, Vector2 size, Vector2? pivot = null)
        {
            var i = Rect(parent, name, anchor, pos, size, pivot).gameObject.AddComponent<Image>();
            // Plain images ignore raycasts so decoration never blocks clicks; Panel and Button
            // turn it back on for their backgrounds.
            i.sprite = White; i.color = color; i.raycastTarget = false;
            return i;
        }

        public static TextMeshProUGUI Text(Transform parent, string name, string text, TMP_FontAsset font, float size,
            Color color, Vector2 anchor, Vector2 pos, Vector2 box, TextAlignmentOptions align = TextAlignmentOptions.Center,
            Vector2? pivot = null)
        {
            var t = Rect(parent, name, anchor, pos, box, pivot).gameObject.AddComponent<TextMeshProUGUI>();
            if (font) t.font = font;
            t.text = text; t.fontSize = size; t.color = color; t.alignment = align; t.raycastTarget = false;
            t.textWrappingMode = TMPro.TextWrappingModes.Normal; t.richText = true;
            return t;
        }

        /// <summary>Dark wine button with a carved frame; hover brightens it.</summary>
        public static Button Button(Transform parent, string label, Vector2 anchor, Vector2 pos, Vector2 size,
            UnityEngine.Events.UnityAction onClick, bool primary = true)
        {
            var skin = Skin;
            // The background image is the button's root object, named after the label; non-primary
            // buttons use the alternate art or a dark ink fill.
            var bg = Img(parent, "Btn_" + label, primary ? ButtonBg : A(Ink, .9f), anchor, pos, size);
            bg.raycastTarget = true;
            // pixel heights in the source art are relative to 1024px texture (source pxPerUnit = 2.2 * baked screen height)
            float px = 1024f / Mathf.Max(80f, size.y * 2.2f);
            if (skin && skin.buttonBg) { bg.sprite = primary ? skin.buttonBg : skin.buttonAltBg; bg.type = Image.Type.Sliced; bg.pixelsPerUnitMultiplier = px; }
            var b = bg.gameObject.AddComponent<Button>();
            var cb = b.colors;
            cb.normalColor = Color.white;               // no tint over the flat art
            cb.highlightedColor = new Color(1.6f, 1.25f, 1.1f); // hover brightens the button art
            cb.pressedColor = new Color(.75f, .70f, .70f);
            cb.disabledColor = new Color(.45f, .45f, .45f, .6f);
            cb.fadeDuration = .08f;
            b.colors = cb;
            // The caller's handler is added first, so it runs before the click sound.
            b.onClick.AddListener(onClick);
            b.onClick.AddListener(() => Sfx.UI("ui_click", .6f));
            if (skin && skin.button) // sliced render with hand-drawn ornaments
            {
                // Same size, centre and multiplier as the background, so frame and fill borders
                // coincide.
                var f = Img(b.transform, "Frame", Frame, new Vector2(.5f, .5f), Vector2.zero, size);
                f.sprite = primary ? skin.button : skin.buttonAlt; f.type = Image.Type.Sliced; f.pixelsPerUnitMultiplier = px;
            }
            else // carved underline
                Img(b.transform, "Line", Gold, new Vector2(.5f, 0), Vector2.zero, new Vector2(size.x, 2), new Vector2(.5f, 0));
            // Labels use the pale parchment colour.
            var t = Text(b.transform, "Label", label, Fell, size.y * .42f, Parchment, new Vector2(.5f, .5f), Vector2.zero, new Vector2(size.x - size.y * .8f, size.y));
            t.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
            // Without wrapping, auto-size shrinks long labels to fit, never below 12 or above the
            // starting size.
            t.enableAutoSizing = true; t.fontSizeMax = size.y * .42f; t.fontSizeMin = 12;
            return b;
        }

        /// <summary>Generic ON/OFF button: shows label + the current state, click toggles it.</summary>
        public static Button Toggle(Transform parent, string label, Func<bool> get, Action<bool> set,
            Vector2 anchor, Vector2 pos, float width)
        {
            // Declared before Refresh because the local function reads b, and Refresh is only
            // called once Button has assigned it.
            Button b = null;
            // The label is the only TextMeshPro child Button creates, so the first one found is
            // the one rewritten.
            void Refresh() =>
                b.GetComponentInChildren<TextMeshProUGUI>().text =
                    label + ":  <color=#e3c06a>" + (get() ? "SIM" : "NÃO") + "</color>"; // gold, dark wine bg
            // The empty label names the object plain Btn_ and leaves the text to Refresh; each
            // click writes the negated value through set, then rereads it through get for display.
            b = Button(parent, "", anchor, pos, new Vector2(width, 54), () => { set(!get()); Refresh(); }, false);
            Refresh();
            b.GetComponentInChildren<TextMeshProUGUI>().font = Garamond;
            return b;
        }

        public static TMP_InputField Input(Transform parent, string placeholder, string value, Vector2 anchor, Vector2 pos, Vector2 size)
        {
            var go = TMP_DefaultControls.CreateInputField(new TMP_DefaultControls.Resources());
            go.transform.SetParent(parent, false);
            var r = (RectTransform)go.transform;
            r.anchorMin = r.anchorMax = r.pivot = anchor;
            r.anchoredPosition = pos; r.sizeDelta = size;
            go.GetComponent<Image>().color = A(Ink, .85f);
            var f = go.GetComponent<TMP_InputField>();
            // Inactive children are included so the placeholder is styled along with the entered
            // text; font size is half the field height.
            foreach (var t in go.GetComponentsInChildren<TextMeshProUGUI>(true))
            {
                t.font = Garamond; t.fontSize = size.y * .5f; t.color = Parchment;
                t.alignment = TextAlignmentOptions.MidlineLeft;
            }
            f.placeholder.GetComponent<TextMeshProUGUI>().text = placeholder;
            f.placeholder.color = A(Parchment, .35f); f.text = value;
            Img(go.transform, "Line", Gold, new Vector2(.5f, 0), Vector2.zero, new Vector2(size.x, 2), new Vector2(.5f, 0));
            return f;
        }

        public static Slider Slider(Transform parent, string label, float min, float max, float value,
            Vector2 anchor, Vector2 pos, float width, UnityEngine.Events.UnityAction<float> onChange)
        {
            // The label sits 22 units above pos and the bar 14 below, so one pos places both.
            Text(parent, label, label, Garamond, 26, Parchment, anchor, pos + new Vector2(0, 22), new Vector2(width, 34), TextAlignmentOptions.Left);
            var go = DefaultControls.CreateSlider(new DefaultControls.Resources());
            go.transform.SetParent(parent, false);
            var r = (RectTransform)go.transform;
            r.anchorMin = r.anchorMax = r.pivot = anchor;
            r.anchoredPosition = pos - new Vector2(0, 14);
            r.sizeDelta = new Vector2(width, 18);
            var s = go.GetComponent<Slider>();
            s.minValue = min; s.maxValue = max; s.value = value;
            var skin = Skin;
            // Colours are picked by the child names DefaultControls gives the slider: Fill and
            // Handle in gold, the rest dark ink.
            foreach (var im in go.GetComponentsInChildren<Image>())
            {
                im.sprite = White;
                im.color = im.name == "Fill" ? Gold : im.name == "Handle" ? GoldHi : A(Ink, .9f);
                if (im.name == "Handle")
                {
                    im.rectTransform.sizeDelta = new Vector2(34, 34);
                    if (skin && skin.sliderHandle) { im.sprite = skin.sliderHandle; im.color = Frame; im.preserveAspect = true; }
                }
            }
            r.sizeDelta = new Vector2(width, 14);
            // The listener is added after value is set, so building the slider does not fire
            // onChange with its initial value.
            s.onValueChanged.AddListener(onChange);
            return s;
        }
    }
}
