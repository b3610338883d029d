// Stand-in for Unity's UI (UnityEngine.UI), events (UnityEngine.Events) and TextMesh Pro (TMPro):
// plain components holding text, colour and layout values; a Button's onClick runs its listeners
// when the host calls Press. Nothing is drawn.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    /// <summary>
    /// Only listeners added at run time are kept. Unity's UnityEvent also runs persistent listeners
    /// set in the Inspector, and this stub has none of those.
    /// </summary>
    public class UnityEvent
    {
        private readonly List<UnityAction> m_listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => m_listeners.Add(call);
        public void RemoveListener(UnityAction call) => m_listeners.Remove(call);
        public void Invoke()
        {
            foreach (UnityAction listener in m_listeners.ToArray()) listener();
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }

    public class Text : Graphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public bool supportRichText { get; set; } = true;
    }

    public class Outline : Behaviour
    {
        public Color effectColor { get; set; } = Color.black;
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
        public bool useGraphicAlpha { get; set; } = true;
    }

    public class Button : Behaviour
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        /// <summary>A pointer click, as the host's input delivers it.</summary>
        public void Press()
        {
            if (isActiveAndEnabled) onClick.Invoke();
        }
    }

    public class RectMask2D : Behaviour
    {
    }

    public class ScrollRect : Behaviour
    {
        public RectTransform viewport { get; set; }
        public RectTransform content { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { Left = 257, Center = 258, CaplineLeft = 4097, Capline = 4098 }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public bool enableAutoSizing { get; set; }
        public bool enableVertexGradient { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.Left;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_InputField : UnityEngine.Behaviour
    {
        private string m_text = "";
        public string text { get => m_text; set { m_text = value ?? ""; caretPosition = m_text.Length; } }
        public int caretPosition { get; set; }
    }
}
