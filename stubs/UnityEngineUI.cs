// Stand-in for Unity's UnityEngine.Events, UnityEngine.UI and TextMeshPro's TMP_InputField:
// the components PortalListUi builds and the input field of the game's TextInput. They hold
// their settings; events call their listeners. Nothing is laid out or drawn.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => _listeners.Add(call);
        public void RemoveListener(UnityAction call) => _listeners.Remove(call);
        public void Invoke() { foreach (UnityAction call in _listeners.ToArray()) call(); }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => _listeners.Add(call);
        public void RemoveListener(UnityAction<T0> call) => _listeners.Remove(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> call in _listeners.ToArray()) call(arg0); }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        public bool preserveAspect;
    }

    public class Text : Graphic
    {
        public string text = "";
        public Font font;
        public int fontSize;
        public TextAnchor alignment;
        public HorizontalWrapMode horizontalOverflow;
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float fadeDuration;
    }

    public class Selectable : MonoBehaviour
    {
        public Graphic targetGraphic;
        public ColorBlock colors;
        public bool interactable = true;
    }

    public class Button : Selectable
    {
        /// <summary>
        /// onClick has only a getter here, while Unity's Button also lets onClick be replaced with
        /// a new ButtonClickedEvent.
        /// </summary>
        public UnityEvent onClick { get; } = new UnityEvent();
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public RectTransform handleRect;
        public Direction direction;
    }

    public class ScrollRect : MonoBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        public RectTransform viewport, content;
        public bool horizontal, vertical;
        public MovementType movementType;
        public float scrollSensitivity;
        public Scrollbar verticalScrollbar;
        public ScrollbarVisibility verticalScrollbarVisibility;
    }

    public class VerticalLayoutGroup : MonoBehaviour
    {
        public RectOffset padding = new RectOffset(0, 0, 0, 0);
        public float spacing;
        public bool childControlHeight, childControlWidth, childForceExpandHeight, childForceExpandWidth;
    }

    public class ContentSizeFitter : MonoBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode verticalFit;
    }

    public class LayoutElement : MonoBehaviour
    {
        public float preferredHeight;
    }

    public class RectMask2D : MonoBehaviour
    {
    }
}

namespace TMPro
{
    using UnityEngine.Events;
    using UnityEngine.UI;

    public class TMP_InputField : Selectable
    {
        private string _text = "";
        public int characterLimit;
        public int caretPosition;
        public bool isFocused { get; private set; }
        public UnityEvent<string> onValueChanged { get; } = new UnityEvent<string>();

        /// <summary>Like TextMeshPro, a changed text raises onValueChanged.</summary>
        public string text
        {
            get => _text;
            set
            {
                value ??= "";
                if (value == _text) return;
                _text = value;
                onValueChanged.Invoke(value);
            }
        }

        /// <summary>
        /// The field counts as focused at once here, whereas TextMeshPro only marks the field for
        /// activation on this call and focuses it during its next update, so there isFocused stays
        /// false until then.
        /// </summary>
        public void ActivateInputField() => isFocused = true;
    }
}
