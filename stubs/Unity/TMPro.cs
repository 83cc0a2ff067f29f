// Stand-in for TextMesh Pro's text and input field (TMPro namespace), without drawing. Not the
// package's code.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_Text : Graphic
    {
        [SerializeField] string m_text = "";
        public virtual string text { get => m_text; set => m_text = value ?? ""; }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_SelectionCaret : Graphic { }

    public class TMP_InputField : Selectable
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }

        [SerializeField] string m_Text = "";
        [SerializeField] TMP_Text m_TextComponent;
        [SerializeField] LineType m_LineType;
        [SerializeField] int m_LineLimit;
        public UnityEvent<string> onValueChanged = new UnityEvent<string>();
        public UnityEvent<string> onEndEdit = new UnityEvent<string>();
        public UnityEvent<string> onDeselect = new UnityEvent<string>();

        public string text
        {
            get => m_Text;
            set
            {
                value ??= "";
                if (m_Text == value)
                    return;
                m_Text = value;
                if (m_TextComponent)
                    m_TextComponent.text = value;
                onValueChanged.Invoke(value);
            }
        }

        public TMP_Text textComponent { get => m_TextComponent; set => m_TextComponent = value; }
        public LineType lineType { get => m_LineType; set => m_LineType = value; }
        public int lineLimit { get => m_LineLimit; set => m_LineLimit = value; }
        public int caretPosition { get; set; }
        public int selectionAnchorPosition { get; set; }
        public int selectionFocusPosition { get; set; }

        /// <summary>
        /// Only moves the caret to the end of the text; in TextMesh Pro it also focuses the field
        /// so it starts taking keyboard input.
        /// </summary>
        public void ActivateInputField() => caretPosition = text.Length;

        public void OnPointerClick(PointerEventData eventData)
        {
            Select();
            ActivateInputField();
        }

        internal override void Deselected() => onDeselect.Invoke(text);

        /// <summary>The field makes its caret child when first enabled.</summary>
        void OnEnable()
        {
            if (GetComponentInChildren<TMP_SelectionCaret>() == null)
                new GameObject("Caret").AddComponent<TMP_SelectionCaret>().transform.SetParent(transform);
        }
    }
}
