// Stand-in for UnityEngine.UI and UnityEngine.Events: the widgets' state and events, without
// drawing or pointer handling; the host sets slider values and invokes clicks as a pointer would.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase { }

    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => calls.Add(call);
        public void Invoke() { foreach (var call in calls.ToArray()) call(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        public void Invoke(T0 arg0) { foreach (var call in calls.ToArray()) call(arg0); }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public Material material;
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Text : Graphic
    {
        public string text = "";
        public TextAnchor alignment;
        public int fontSize = 14;
        /// <summary>
        /// A new Text starts with Overflow here, unlike Unity, where a new Text wraps horizontally
        /// by default.
        /// </summary>
        public HorizontalWrapMode horizontalOverflow = HorizontalWrapMode.Overflow;
    }

    public class Image : Graphic
    {
        public enum Type { Simple }
        public Sprite sprite;
        public Type type;
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor;
        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white, highlightedColor = new Color(.96f, .96f, .96f), pressedColor = new Color(.78f, .78f, .78f)
        };
    }

    public struct Navigation
    {
        public enum Mode { None, Automatic }
        public Mode mode;
    }

    public class Selectable : MonoBehaviour
    {
        public enum Transition { None, ColorTint }
        public Transition transition = Transition.ColorTint;
        public ColorBlock colors = ColorBlock.defaultColorBlock;
        public Navigation navigation = new Navigation { mode = Navigation.Mode.Automatic };
        public bool interactable = true;
        public Graphic targetGraphic;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    /// <summary>
    /// The value stays within minValue..maxValue, rounded with wholeNumbers; a change invokes
    /// onValueChanged and moves the fill's right edge and the handle to the value.
    /// </summary>
    public class Slider : Selectable
    {
        public class SliderEvent : Events.UnityEvent<float> { }
        public SliderEvent onValueChanged = new SliderEvent();
        public RectTransform fillRect, handleRect;
        float min, max = 1, current;
        bool whole;

        public float minValue { get => min; set { min = value; Set(current); } }
        public float maxValue { get => max; set { max = value; Set(current); } }
        public bool wholeNumbers { get => whole; set { whole = value; Set(current); } }
        public float value { get => current; set => Set(value); }

        void Set(float v)
        {
            v = Math.Max(min, Math.Min(max, v));
            if (whole) v = (float)Math.Round(v);
            bool changed = v != current;
            current = v;
            float t = max == min ? 0 : (v - min) / (max - min);
            if (fillRect != null) fillRect.anchorMax = new Vector2(t, fillRect.anchorMax.y);
            if (handleRect != null) handleRect.anchorMin = handleRect.anchorMax = new Vector2(t, handleRect.anchorMin.y);
            if (changed) onValueChanged.Invoke(v);
        }
    }
}
