using System.Collections;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace LorlaRia
{
    /// <summary>
    /// The studio card: the studio name appears over a white field (the drawn logo when its
    /// texture is in Resources, otherwise the Fell heading stands in for it) with the
    /// "APRESENTA" line below; it fades in, holds, the field turns black as the content fades,
    /// and then the whole card fades out. Shown once per session.
    /// </summary>
    public class Splash : MonoBehaviour
    {
        /// <summary>
        /// Static, so it survives scene reloads and the card plays once per session.
        /// </summary>
        private static bool shown;
        private CanvasGroup group;
        private Image bg;

        public static void ShowOnce(Transform canvas)
        {
            if (shown) return;
            shown = true;
            var go = new GameObject("Splash", typeof(RectTransform));
            go.transform.SetParent(canvas, false);
            go.AddComponent<Splash>().Build();
        }

        private void Build()
        {
            var r = (RectTransform)transform;
            r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one;
            r.offsetMin = r.offsetMax = Vector2.zero;
            // Drawn last so it covers the rest of the canvas; its raycast-target background also
            // blocks clicks underneath.
            transform.SetAsLastSibling();
            group = gameObject.AddComponent<CanvasGroup>();
            bg = gameObject.AddComponent<Image>();
            bg.sprite = UIKit.White;
            bg.color = UIKit.Hex("FBFBFA");
            bg.raycastTarget = true;

            var c = new Vector2(0.5f, 0.5f);
            var logoTex = Resources.Load<Texture2D>("UI/selroren");
            if (logoTex)
            {
                var logo = UIKit.Rect(transform, "Logo", c, new Vector2(0f, 30f),
                    new Vector2(1000f, 1000f * logoTex.height / logoTex.width));
                logo.gameObject.AddComponent<RawImage>().texture = logoTex;
            }
            else
            {
                UIKit.Text(transform, "Name", "SelroRen", UIKit.Fell, 120f, UIKit.Hex("121212"),
                    c, new Vector2(0f, 30f), new Vector2(1400f, 160f));
            }
            var pres = UIKit.Text(transform, "Presents", "APRESENTA", UIKit.Mono, 26f,
                UIKit.Hex("121212"), c, new Vector2(0f, -190f), new Vector2(800f, 40f));
            pres.characterSpacing = 30f;

            StartCoroutine(Run());
        }

        private IEnumerator Run()
        {
            // Collected once after Build, so it covers the logo or name and the APRESENTA line;
            // the background is skipped in SetContent.
            var logoParts = GetComponentsInChildren<Graphic>();
            // draw in
            float t = 0f;
            while (t < 0.9f && !Skip())
            {
                t += Time.deltaTime;
                SetContent(logoParts, t / 0.9f);
                yield return null;
            }
            // Forces full opacity whether the draw-in finished or was skipped partway.
            SetContent(logoParts, 1f);
            // hold
            t = 0f;
            // A key or click during draw-in or hold jumps ahead, but the invert and fade-out
            // always play to the end.
            while (t < 2.2f && !Skip()) { t += Time.deltaTime; yield return null; }
            // invert: the white field turns black as the content fades
            t = 0f;
            var white = bg.color;
            while (t < 0.7f)
            {
                t += Time.deltaTime;
                float k = t / 0.7f;
                bg.color = Color.Lerp(white, Color.black, k);
                SetContent(logoParts, 1f - k);
                yield return null;
            }
            // fade out
            t = 0f;
            // Fades the whole card, background included, through the CanvasGroup before destroying
            // it.
            while (t < 0.8f) { t += Time.deltaTime; group.alpha = 1f - t / 0.8f; yield return null; }
            Destroy(gameObject);
        }

        private void SetContent(Graphic[] parts, float a)
        {
            foreach (var g in parts)
            {
                // The background colour is driven separately by the invert step, so its alpha is
                // left alone here.
                if (g == bg) continue;
                var c = g.color; c.a = a; g.color = c;
            }
        }

        private static bool Skip()
        {
            // Either device may be absent, hence the null checks; only presses this frame count,
            // not held keys.
            return Keyboard.current != null && Keyboard.current.anyKey.wasPressedThisFrame ||
                   (Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame);
        }
    }
}
