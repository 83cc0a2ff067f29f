// Stand-in for UnityEngine.UI and UnityEngine.EventSystems: the widgets' state and events, without
// drawing. Not Unity's code.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        [SerializeField] Color m_Color = Color.white;
        public Color color { get => m_Color; set => m_Color = value; }
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Text : Graphic
    {
        [SerializeField] string m_Text = "";
        public virtual string text { get => m_Text; set => m_Text = value ?? ""; }
    }

    public class Image : Graphic
    {
        [SerializeField] Sprite m_Sprite;
        [SerializeField] float m_FillAmount = 1f;
        public Sprite sprite { get => m_Sprite; set => m_Sprite = value; }
        public float fillAmount { get => m_FillAmount; set => m_FillAmount = value < 0 ? 0 : value > 1 ? 1 : value; }
    }

    public class Selectable : MonoBehaviour
    {
        [SerializeField] bool m_Interactable = true;
        public bool interactable { get => m_Interactable; set => m_Interactable = value; }
        /// <summary>
        /// Looks only at this object's own flag; Unity's IsInteractable also returns false when an
        /// enclosing CanvasGroup disallows interaction.
        /// </summary>
        public bool IsInteractable() => m_Interactable;

        public virtual void Select()
        {
            if (EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(gameObject);
        }

        /// <summary>Called by the EventSystem when the selection leaves this object.</summary>
        internal virtual void Deselected() { }
    }

    public class Button : Selectable
    {
        public UnityEvent onClick = new UnityEvent();
    }

    public class Toggle : Selectable
    {
        [SerializeField] bool m_IsOn;
        public UnityEvent<bool> onValueChanged = new UnityEvent<bool>();

        public bool isOn
        {
            get => m_IsOn;
            set
            {
                if (m_IsOn == value)
                    return;
                m_IsOn = value;
                onValueChanged.Invoke(value);
            }
        }

        public void SetIsOnWithoutNotify(bool value) => m_IsOn = value;
    }

    public class InputField : Selectable
    {
        [SerializeField] string m_Text = "";
        public UnityEvent<string> onValueChanged = new UnityEvent<string>();
        public UnityEvent<string> onEndEdit = new UnityEvent<string>();

        public string text
        {
            get => m_Text;
            set
            {
                value ??= "";
                if (m_Text == value)
                    return;
                m_Text = value;
                onValueChanged.Invoke(value);
            }
        }
    }

    public class ScrollRect : MonoBehaviour
    {
        [SerializeField] float m_VerticalNormalizedPosition = 1f;
        public float verticalNormalizedPosition { get => m_VerticalNormalizedPosition; set => m_VerticalNormalizedPosition = value; }
    }

    public class Scrollbar : Selectable { }
}

namespace UnityEngine.EventSystems
{
    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
    }

    /// <summary>Holds the selection; the object left gets its Selectables' deselect.</summary>
    public class EventSystem : MonoBehaviour
    {
        GameObject selected;

        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject => selected;

        public void SetSelectedGameObject(GameObject selected)
        {
            if (this.selected == selected)
                return;
            var left = this.selected;
            this.selected = selected;
            // Only the object being left is told; Unity's EventSystem also sends a select event to
            // the handlers on the newly selected object.
            if (left)
                foreach (var s in left.components)
                    (s as UI.Selectable)?.Deselected();
        }

        void OnEnable()
        {
            if (current == null)
                current = this;
        }

        void OnDisable()
        {
            if (current == this)
                current = null;
        }
    }
}
