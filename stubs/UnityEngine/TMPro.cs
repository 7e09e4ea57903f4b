// Stand-in for TextMesh Pro (TMPro): text components, font assets and the input field, as state with no rendering.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        Left,
        Center,
        Right
    }

    public enum FontStyles
    {
        Normal = 0,
        Bold = 1,
        Italic = 2
    }

    public enum TextWrappingModes
    {
        NoWrap,
        Normal
    }

    public enum TextOverflowModes
    {
        Overflow,
        Ellipsis
    }

    /// <summary>
    /// Derives straight from Object in this stub, while TextMesh Pro's font asset is a
    /// ScriptableObject.
    /// </summary>
    public class TMP_FontAsset : Object
    {
    }

    public abstract class TMP_Text : Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public float fontSize = 36f;
        public FontStyles fontStyle;
        public bool enableAutoSizing;
        public Vector4 margin;
        public TextAlignmentOptions alignment;
        public TextWrappingModes textWrappingMode = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode;
        public float outlineWidth;
        public Color32 outlineColor;
    }

    public class TextMeshProUGUI : TMP_Text
    {
    }

    public class TMP_InputField : Selectable
    {
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        public RectTransform textViewport;
        public TMP_Text textComponent;
        public Graphic placeholder;
        public bool customCaretColor;
        public Color caretColor;
        public int caretWidth = 1;
        public Color selectionColor;
        public OnChangeEvent onValueChanged = new OnChangeEvent();
        private string m_text = "";

        // A change shows in the text component and raises onValueChanged.
        public string text
        {
            get { return m_text; }
            set
            {
                value = value ?? "";
                if (m_text == value) return;
                m_text = value;
                if (textComponent != null) textComponent.text = value;
                onValueChanged.Invoke(value);
            }
        }
    }
}
