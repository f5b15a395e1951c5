// Stand-in for the TextMesh Pro plug-in's input field: holds the text, reports changes, and keeps whether it has focus; there is no typing or caret drawing.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable]
        public class OnChangeEvent : UnityEvent<string> { }

        [SerializeField] protected TMP_Text m_TextComponent;
        [SerializeField] string m_Text = string.Empty;
        [SerializeField] Color m_CaretColor = new Color(50f / 255f, 50f / 255f, 50f / 255f, 1f);
        [SerializeField] bool m_CustomCaretColor;
        [SerializeField] OnChangeEvent m_OnValueChanged = new OnChangeEvent();

        bool m_AllowInput;

        public OnChangeEvent onValueChanged
        {
            get => m_OnValueChanged;
            set => m_OnValueChanged = value;
        }

        /// <summary>The text; a change is shown on the text component and reported through onValueChanged.</summary>
        public string text
        {
            get => m_Text;
            set
            {
                string newText = value ?? string.Empty;
                if (m_Text == newText)
                    return;
                m_Text = newText;
                if (m_TextComponent != null)
                    m_TextComponent.text = m_Text;
                m_OnValueChanged.Invoke(m_Text);
            }
        }

        public Color caretColor
        {
            get => m_CustomCaretColor ? m_CaretColor : (m_TextComponent != null ? m_TextComponent.color : m_CaretColor);
            set => m_CaretColor = value;
        }

        public bool customCaretColor
        {
            get => m_CustomCaretColor;
            set => m_CustomCaretColor = value;
        }

        public bool isFocused => m_AllowInput;

        public void ActivateInputField()
        {
            if (!isActiveAndEnabled || !IsInteractable())
                return;
            // isFocused turns true at once here, while TextMesh Pro only schedules focus for its
            // next LateUpdate.
            m_AllowInput = true;
        }

        public void DeactivateInputField(bool clearSelection = false)
        {
            // TextMesh Pro also raises onEndEdit when focus ends; this class has no such event, so
            // only the flag and the selection change.
            m_AllowInput = false;
            if (clearSelection && EventSystem.current != null && EventSystem.current.currentSelectedGameObject == gameObject)
                EventSystem.current.SetSelectedGameObject(null);
        }

        public override void OnSelect(BaseEventData eventData)
        {
            base.OnSelect(eventData);
            ActivateInputField();
        }

        public override void OnDeselect(BaseEventData eventData)
        {
            DeactivateInputField();
            base.OnDeselect(eventData);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left)
                return;
            ActivateInputField();
        }

        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (IsActive() && IsInteractable() && !isFocused)
                ActivateInputField();
        }

        protected override void OnDisable()
        {
            m_AllowInput = false;
            base.OnDisable();
        }
    }
}
