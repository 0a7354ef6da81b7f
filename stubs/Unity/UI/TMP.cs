// Stand-in for TextMesh Pro (TMPro): text components hold data, a plain width estimate, and a working input field.
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    [System.Flags] public enum FontStyles { Normal = 0, Italic = 2, Underline = 4 }
    public enum TextAlignmentOptions { TopLeft, Top, Left, Center, MidlineLeft, BottomLeft }
    public enum TextWrappingModes { NoWrap, Normal }

    public class TMP_FontAsset : ScriptableObject { }

    public class TMP_Text : MaskableGraphic
    {
        [SerializeField] string m_Text = "";
        public virtual string text { get => m_Text; set => m_Text = value ?? ""; }
        public TMP_FontAsset font;
        public float fontSize = 36f, fontSizeMin = 18f, fontSizeMax = 72f, characterSpacing, outlineWidth;
        public bool enableAutoSizing, richText = true;
        public TextAlignmentOptions alignment;
        public FontStyles fontStyle;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public Color32 outlineColor = new Color32(0, 0, 0, 255);
        public float alpha { get => color.a; set { var c = color; c.a = value; color = c; } }

        // Estimate with no font metrics: longest line's visible characters (rich-text tags removed) * fontSize * 0.55.
        public float preferredWidth
        {
            get
            {
                var plain = richText ? Regex.Replace(m_Text, "<[^>]*>", "") : m_Text;
                int longest = 0;
                foreach (var line in plain.Split('\n')) longest = Mathf.Max(longest, line.Length);
                return longest * fontSize * 0.55f;
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public enum CharacterValidation { None, Alphanumeric }
        public delegate char OnValidateInput(string text, int charIndex, char addedChar);

        public Graphic placeholder;
        public TMP_Text textComponent;
        public CharacterValidation characterValidation;
        public OnValidateInput onValidateInput;
        readonly UnityEvent<string> m_OnSubmit = new UnityEvent<string>();
        public UnityEvent<string> onSubmit => m_OnSubmit;
        [SerializeField] string m_Text = "";

        // As in Unity, assigned text passes char by char through onValidateInput (or else the built-in
        // characterValidation); a returned '\0' drops the char. The shown text and placeholder follow.
        public string text
        {
            get => m_Text;
            set
            {
                var v = value ?? "";
                if (onValidateInput != null || characterValidation != CharacterValidation.None)
                {
                    var sb = new System.Text.StringBuilder();
                    foreach (var ch in v)
                    {
                        char c = onValidateInput != null ? onValidateInput(sb.ToString(), sb.Length, ch)
                            : char.IsLetterOrDigit(ch) && ch < 128 ? ch : '\0';
                        if (c != '\0') sb.Append(c);
                    }
                    v = sb.ToString();
                }
                m_Text = v;
                if (textComponent) textComponent.text = v;
                if (placeholder) placeholder.enabled = v.Length == 0;
            }
        }

        // Focus only matters for on-screen typing, which the stand-in has not got.
        public void ActivateInputField() { }
    }

    public static class TMP_DefaultControls
    {
        public struct Resources { }

        // InputField (TMP) [Image, TMP_InputField] > Text Area > Placeholder, Text.
        public static GameObject CreateInputField(Resources resources)
        {
            var root = DefaultControls.Part("InputField (TMP)", null, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(160, 30));
            // The Resources argument is ignored here, so the Image gets no sprite. TMP's real
            // helper assigns the supplied background sprite.
            root.gameObject.AddComponent<Image>().type = Image.Type.Sliced;
            var area = DefaultControls.Part("Text Area", root, Vector2.zero, Vector2.one, Vector2.zero);
            area.offsetMin = new Vector2(10, 6); area.offsetMax = new Vector2(-10, -7);
            // The placeholder is styled as in TMP's default control: italic, size 14 and half
            // alpha. Its text shows only while the field is empty.
            var ph = DefaultControls.Part("Placeholder", area, Vector2.zero, Vector2.one, Vector2.zero).gameObject.AddComponent<TextMeshProUGUI>();
            ph.text = "Enter text..."; ph.fontSize = 14; ph.fontStyle = FontStyles.Italic; ph.alpha = .5f;
            var txt = DefaultControls.Part("Text", area, Vector2.zero, Vector2.one, Vector2.zero).gameObject.AddComponent<TextMeshProUGUI>();
            txt.fontSize = 14; txt.color = new Color(50 / 255f, 50 / 255f, 50 / 255f);
            var f = root.gameObject.AddComponent<TMP_InputField>();
            f.textComponent = txt; f.placeholder = ph;
            return root.gameObject;
        }
    }
}
