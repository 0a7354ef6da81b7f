/*
 * Creates one clickable title-menu entry from a text label and animates its hover look. Make
 * builds the label, fits its rect to the text, adds a Button that runs the given action and plays
 * a click sound, and attaches a hidden gold mark. Pointer enter and exit only set a target; Update
 * eases a progress value toward it and Apply derives position, colour and mark alpha from that
 * value.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace LorlaRia
{
    /// <summary>
    /// One item of the title menu. Idle items are plain letters in the Fell face; the
    /// hovered one slides right, turns bright gold and reveals the small gold mark on its left.
    /// </summary>
    public class TitleItem : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public TextMeshProUGUI Label;
        public RectTransform Rect;
        private Image mark;
        private Color idle;
        /// <summary>
        /// x0 is the resting x, k the hover progress from 0 to 1, and target the value k is moving
        /// toward.
        /// </summary>
        private float x0, k, target;

        public static TitleItem Make(Transform parent, string label, Vector2 pos, float size,
            bool main, UnityAction onClick)
        {
            var TL = new Vector2(0f, 1f);
            var t = UIKit.Text(parent, "Item_" + label, label, UIKit.Fell, size,
                main ? UIKit.GoldHi : UIKit.Parchment, TL, pos, new Vector2(900f, size * 1.2f),
                TextAlignmentOptions.Left, TL);
            t.textWrappingMode = TextWrappingModes.NoWrap;
            t.raycastTarget = true;

            var item = t.gameObject.AddComponent<TitleItem>();
            item.Label = t;
            item.Rect = t.rectTransform;
            item.idle = t.color;
            item.x0 = pos.x;
            // Width fits the text plus 10, so clicks and hover land on the letters rather than the
            // full 900-wide line.
            item.Rect.sizeDelta = new Vector2(t.preferredWidth + 10f, size * 1.2f);

            var btn = t.gameObject.AddComponent<Button>();
            // No built-in tint; Apply provides the whole hover look.
            btn.transition = Selectable.Transition.None;
            btn.onClick.AddListener(onClick);
            btn.onClick.AddListener(() => Sfx.UI("ui_click", 0.6f));

            item.mark = UIKit.Img(t.transform, "Mark", UIKit.GoldHi, new Vector2(0f, 0.5f),
                new Vector2(-26f, 0f), new Vector2(12f, 12f), new Vector2(0.5f, 0.5f));
            // Turning the 12 by 12 square by 45° makes it a diamond.
            item.mark.rectTransform.localEulerAngles = new Vector3(0f, 0f, 45f);
            item.mark.color = UIKit.A(UIKit.GoldHi, 0f);
            return item;
        }

        /// <summary>Moves the item's resting column.</summary>
        public void SetX(float x)
        {
            x0 = x; Apply();
        }

        public void OnPointerEnter(PointerEventData e) => Hover(true);
        public void OnPointerExit(PointerEventData e) => Hover(false);

        public void Hover(bool on, bool instant = false)
        {
            target = on ? 1f : 0f;
            // Instant jumps straight to the end state, skipping the eased slide.
            if (instant) { k = target; Apply(); }
        }

        private void Update()
        {
            if (Mathf.Approximately(k, target)) return;
            // Unscaled time keeps the animation running while the game is paused; at 8 per second
            // a full change takes 0.125 s.
            k = Mathf.MoveTowards(k, target, Time.unscaledDeltaTime * 8f);
            Apply();
        }

        private void Apply()
        {
            // At full hover the item sits 18 units right of its resting column.
            Rect.anchoredPosition = new Vector2(x0 + 18f * k, Rect.anchoredPosition.y);
            Label.color = Color.Lerp(idle, UIKit.GoldHi, k);
            mark.color = UIKit.A(UIKit.GoldHi, k);
        }
    }
}
