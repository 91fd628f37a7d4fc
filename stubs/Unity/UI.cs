// Stand-in for Unity's user interface (RectTransform, UnityEngine.UI, UnityEngine.Events, TMPro): panels, texts,
// images, buttons and input fields as plain components holding what the plug-in sets; clicks and edits are
// events the plug-in's listeners receive.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum KeyCode { None = 0, Return = 13, Escape = 27, Space = 32, E = 101, H = 104, M = 109, Z = 122, KeypadEnter = 271 }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum VerticalWrapMode { Truncate, Overflow }
    public enum HorizontalWrapMode { Wrap, Overflow }

    public class Font : Object
    {
    }

    public class RectOffset
    {
        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        public int left, right, top, bottom;
    }

    public class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        /// <summary>
        /// Kept apart from sizeDelta and anchoredPosition here. In Unity, setting any of these
        /// changes the others, since they all describe one rectangle.
        /// </summary>
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        /// <summary>
        /// Sized from sizeDelta alone; for example, pivot 0.5 and size 100 give (-50, -50, 100,
        /// 100). This matches Unity only when anchorMin equals anchorMax, because with stretched
        /// anchors Unity adds the parent's span between them.
        /// </summary>
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);

        public void SetSizeWithCurrentAnchors(Axis axis, float size) =>
            sizeDelta = axis == Axis.Horizontal ? new Vector2(size, sizeDelta.y) : new Vector2(sizeDelta.x, size);
    }
}

namespace UnityEngine.Events
{
    public class UnityEvent
    {
        private readonly List<Action> listeners = new List<Action>();
        public void AddListener(Action call) => listeners.Add(call);

        public void Invoke()
        {
            foreach (var l in listeners.ToArray())
            {
                l();
            }
        }
    }

    public class UnityEvent<T0>
    {
        private readonly List<Action<T0>> listeners = new List<Action<T0>>();
        public void AddListener(Action<T0> call) => listeners.Add(call);

        public void Invoke(T0 arg)
        {
            foreach (var l in listeners.ToArray())
            {
                l(arg);
            }
        }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Text : Graphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }

        /// <summary>The height the text needs, its lines wrapped at the box's width (a glyph is half the font size wide).</summary>
        public float preferredHeight
        {
            get
            {
                int perLine = Math.Max(1, (int)((rectTransform?.sizeDelta.x ?? 100f) / (fontSize * 0.5f)));
                int lines = text.Split('\n').Sum(l => Math.Max(1, (l.Length + perLine - 1) / perLine));
                return lines * fontSize * 1.15f;
            }
        }
    }

    public static class LayoutUtility
    {
        public static float GetPreferredHeight(RectTransform rect) => rect.GetComponent<Text>()?.preferredHeight ?? rect.sizeDelta.y;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }

    public class RawImage : Graphic
    {
        public Texture texture { get; set; }
    }

    public class Selectable : Behaviour
    {
        /// <summary>
        /// Does nothing here. In Unity it makes this the event system's selected object.
        /// </summary>
        public void Select() { }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
    }

    public class InputField : Selectable
    {
        public enum ContentType { Standard }

        public class SubmitEvent : UnityEvent<string>
        {
        }

        public ContentType contentType { get; set; }
        public Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public string text { get; set; } = "";
        public int characterLimit { get; set; }
        public bool isFocused { get; private set; }
        public SubmitEvent onEndEdit { get; } = new SubmitEvent();
        public void ActivateInputField() => isFocused = true;
    }

    public class Shadow : Behaviour
    {
        public Color effectColor { get; set; } = Color.black;
    }

    public class Outline : Shadow
    {
    }

    public class AspectRatioFitter : Behaviour
    {
        public enum AspectMode { None, WidthControlsHeight, HeightControlsWidth, FitInParent, EnvelopeParent }

        public AspectMode aspectMode { get; set; }
        public float aspectRatio { get; set; } = 1f;
    }

    public class Mask : Behaviour
    {
    }

    public class RectMask2D : Behaviour
    {
    }

    public class LayoutElement : Behaviour
    {
        public float preferredHeight { get; set; } = -1f;
    }

    public class VerticalLayoutGroup : Behaviour
    {
        public float spacing { get; set; }
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
        public TextAnchor childAlignment { get; set; }
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
    }

    public class ContentSizeFitter : Behaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }

        public FitMode verticalFit { get; set; }
    }

    public class ScrollRect : Behaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }

        public MovementType movementType { get; set; }
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool inertia { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;
    }
}

namespace UnityEngine.EventSystems
{
    /// <summary>Routes pointer and key events to the interface (nothing here sends any).</summary>
    public class EventSystem : MonoBehaviour
    {
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { Baseline }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
        public TextAlignmentOptions alignment { get; set; }
        public bool enableWordWrapping { get; set; } = true;
    }
}
