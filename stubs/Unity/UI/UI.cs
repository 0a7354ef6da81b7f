// Stand-in for Unity UI (uGUI: UnityEngine.UI, UnityEngine.Events, UnityEngine.EventSystems, Canvas, CanvasGroup): components hold data; events, Button, Slider work.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    // Listeners are invoked from a snapshot, so a listener may add or remove listeners safely.
    public class UnityEvent
    {
        readonly List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => calls.Add(call);
        public void Invoke() { foreach (var c in calls.ToArray()) c(); }
    }

    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        public void Invoke(T0 arg0) { foreach (var c in calls.ToArray()) c(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    /// <summary>
    /// This EventSystem is empty, so nothing here raises pointer events: IPointerEnterHandler and
    /// IPointerExitHandler run only when called directly, and a Button fires only through
    /// onClick.Invoke. Unity's EventSystem, with a raycaster, sends these from real pointer input.
    /// </summary>
    public class EventSystem : MonoBehaviour { }
    public class PointerEventData { }
    public interface IPointerEnterHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler { void OnPointerExit(PointerEventData eventData); }
}

namespace UnityEngine
{
    /// <summary>
    /// Only ScreenSpaceOverlay is defined here, while Unity's RenderMode also has ScreenSpaceCamera
    /// and WorldSpace.
    /// </summary>
    public enum RenderMode { ScreenSpaceOverlay }

    [RequireComponent(typeof(RectTransform))]
    public class Canvas : Behaviour
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    public class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution = new Vector2(800, 600);
        public float matchWidthOrHeight;
    }

    public class GraphicRaycaster : MonoBehaviour { }

    public class AspectRatioFitter : MonoBehaviour
    {
        public enum AspectMode { None, EnvelopeParent }
        public AspectMode aspectMode;
        public float aspectRatio = 1f;
    }

    [RequireComponent(typeof(RectTransform))]
    public class Graphic : MonoBehaviour
    {
        [SerializeField] Color m_Color = Color.white;
        public virtual Color color { get => m_Color; set => m_Color = value; }
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced }
        public Sprite sprite;
        public Type type;
        public float pixelsPerUnitMultiplier = 1f;
        public bool preserveAspect;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture;
        public Rect uvRect = new Rect(0, 0, 1, 1);
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, disabledColor;
        public float fadeDuration;
    }

    public class Selectable : MonoBehaviour
    {
        public enum Transition { None, ColorTint }
        public Transition transition = Transition.ColorTint;
        public bool interactable = true;
        public ColorBlock colors = new ColorBlock
        {
            normalColor = Color.white, highlightedColor = new Color(.96f, .96f, .96f),
            pressedColor = new Color(.78f, .78f, .78f), disabledColor = new Color(.78f, .78f, .78f, .5f), fadeDuration = .1f,
        };
    }

    public class Button : Selectable
    {
        // Not serialized: a copy made by Instantiate starts with no runtime listeners, as in Unity.
        readonly UnityEvent m_OnClick = new UnityEvent();
        public UnityEvent onClick => m_OnClick;
    }

    public class Slider : Selectable
    {
        public RectTransform fillRect, handleRect;
        [SerializeField] float m_MinValue, m_MaxValue = 1f, m_Value;
        readonly UnityEvent<float> m_OnValueChanged = new UnityEvent<float>();
        public UnityEvent<float> onValueChanged => m_OnValueChanged;
        public float minValue { get => m_MinValue; set { m_MinValue = value; Set(m_Value); } }
        public float maxValue { get => m_MaxValue; set { m_MaxValue = value; Set(m_Value); } }
        public float value { get => m_Value; set => Set(value); }

        // Clamps into [min, max]; raises onValueChanged only on a real change; moves Fill and Handle anchors.
        void Set(float v)
        {
            v = Mathf.Clamp(v, m_MinValue, m_MaxValue);
            bool changed = v != m_Value;
            m_Value = v;
            float n = m_MaxValue > m_MinValue ? (v - m_MinValue) / (m_MaxValue - m_MinValue) : 0f;
            if (fillRect) { fillRect.anchorMin = Vector2.zero; fillRect.anchorMax = new Vector2(n, 1f); }
            if (handleRect) { handleRect.anchorMin = new Vector2(n, 0f); handleRect.anchorMax = new Vector2(n, 1f); }
            if (changed) m_OnValueChanged.Invoke(v);
        }
    }

    public static class DefaultControls
    {
        public struct Resources { }

        internal static RectTransform Part(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 sizeDelta)
        {
            var r = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            if (parent) r.SetParent(parent, false);
            r.anchorMin = anchorMin; r.anchorMax = anchorMax; r.sizeDelta = sizeDelta;
            return r;
        }

        // Slider > Background, Fill Area > Fill, Handle Slide Area > Handle (the names callers look for).
        public static GameObject CreateSlider(Resources resources)
        {
            // The resources argument is ignored, and Background, Fill and Handle get an Image with
            // no sprite. Unity assigns the given sprites to them and also makes the handle's Image
            // the slider's target graphic.
            var root = Part("Slider", null, new Vector2(.5f, .5f), new Vector2(.5f, .5f), new Vector2(160, 20));
            var mid0 = new Vector2(0, .25f); var mid1 = new Vector2(1, .75f);
            Part("Background", root, mid0, mid1, Vector2.zero).gameObject.AddComponent<Image>().type = Image.Type.Sliced;
            var area = Part("Fill Area", root, mid0, mid1, new Vector2(-20, 0));
            area.anchoredPosition = new Vector2(-5, 0);
            var fill = Part("Fill", area, Vector2.zero, Vector2.up, new Vector2(10, 0));
            fill.gameObject.AddComponent<Image>().type = Image.Type.Sliced;
            var slide = Part("Handle Slide Area", root, Vector2.zero, Vector2.one, new Vector2(-20, 0));
            var handle = Part("Handle", slide, Vector2.zero, Vector2.up, new Vector2(20, 0));
            handle.gameObject.AddComponent<Image>();
            var s = root.gameObject.AddComponent<Slider>();
            s.fillRect = fill; s.handleRect = handle;
            return root.gameObject;
        }
    }
}
