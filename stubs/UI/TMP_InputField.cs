// Stand-in for TextMesh Pro's input field (TMPro.TMP_InputField): text with onValueChanged,
// focus (ActivateInputField / DeactivateInputField, onEndEdit), and two
// stand-in members the host uses for the keyboard: SimulateTyping (typed text obeys
// characterLimit and the IntegerNumber content type) and SimulateSubmit (Enter). No caret, no
// drawing: the text component shows the field's text, the placeholder shows while it is empty.
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable, IPointerClickHandler
    {
        public enum ContentType
        {
            Standard = 0,
            IntegerNumber = 2
        }

        public class OnChangeEvent : UnityEvent<string>
        {
            public OnChangeEvent() { }
        }

        public class SubmitEvent : UnityEvent<string>
        {
            public SubmitEvent() { }
        }

        private string _text = string.Empty;
        private bool _allowInput;
        private TMP_FontAsset _fontAsset;

        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();

        /// <summary>Setting it raises onValueChanged when the text changes.</summary>
        public string text
        {
            get { return _text; }
            set { SetText(value, true); }
        }

        public void SetTextWithoutNotify(string input) => SetText(input, false);

        /// <summary>0 means no limit; applies to typed text.</summary>
        public int characterLimit { get; set; }
        public ContentType contentType { get; set; } = ContentType.Standard;
        public bool onFocusSelectAll { get; set; } = true;
        public bool restoreOriginalTextOnEscape { get; set; } = true;
        public Color caretColor { get; set; } = new Color(0.1960784f, 0.1960784f, 0.1960784f, 1f);
        public bool customCaretColor { get; set; }
        public Color selectionColor { get; set; } = new Color(0.6588235f, 0.8078431f, 1f, 0.7529412f);
        public RectTransform textViewport { get; set; }

        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }

        /// <summary>Setting it puts the font on the text component and a TMP placeholder.</summary>
        public TMP_FontAsset fontAsset
        {
            get { return _fontAsset; }
            set
            {
                _fontAsset = value;
                if (textComponent != null) textComponent.font = value;
                if (placeholder is TMP_Text placeholderText) placeholderText.font = value;
            }
        }

        /// <summary>
        /// Focuses the field when it is active and interactable (TMP does this on the next
        /// LateUpdate; the stand-in at once, with or without an event system) and makes it the
        /// selected object. No caret or selection is kept (onFocusSelectAll is only held):
        /// SimulateTyping always replaces the text.
        /// </summary>
        public void ActivateInputField()
        {
            if (textComponent == null || !IsActive() || !IsInteractable()) return;
            if (_allowInput) return;
            _allowInput = true;
            EventSystem es = EventSystem.current;
            if (es != null && es.currentSelectedGameObject != gameObject && !es.alreadySelecting)
                es.SetSelectedGameObject(gameObject);
        }

        /// <summary>Ends editing: a focused field loses focus and raises onEndEdit with its text.</summary>
        public void DeactivateInputField(bool clearSelection = false)
        {
            if (!_allowInput) return;
            _allowInput = false;
            if (textComponent != null && IsInteractable()) onEndEdit.Invoke(_text);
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

        /// <summary>A left click selects and focuses the field.</summary>
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (!IsActive() || !IsInteractable()) return;
            Select();
            ActivateInputField();
        }

        /// <summary>
        /// Stand-in for the keyboard: the user focuses the field (all its text selected) and types
        /// each character of text, so the first accepted character replaces the old text and the
        /// rest are appended. A character is accepted only if it fits contentType (IntegerNumber:
        /// digits, and '-' as the first character) and characterLimit (0 = none); each accepted
        /// character raises onValueChanged when the text changes. An empty string clears the field.
        /// Does nothing when the field is not active and enabled or not interactable. The field
        /// stays focused.
        /// </summary>
        public void SimulateTyping(string text)
        {
            if (!IsActive() || !IsInteractable()) return;
            Select();
            ActivateInputField();
            if (!_allowInput) return;

            if (string.IsNullOrEmpty(text))
            {
                SetText(string.Empty, true);
                return;
            }

            bool selectedAll = true;
            foreach (char c in text)
            {
                string before = selectedAll ? string.Empty : _text;
                if (!IsValidChar(before, c)) continue;
                if (characterLimit > 0 && before.Length >= characterLimit) continue;
                selectedAll = false;
                SetText(before + c, true);
            }
        }

        /// <summary>
        /// Stand-in for Enter in the field: raises onSubmit, then onEndEdit, with the text, and the
        /// field loses focus. Does nothing when the field is not active and enabled or not
        /// interactable.
        /// </summary>
        public void SimulateSubmit()
        {
            if (!IsActive() || !IsInteractable()) return;
            Select();
            ActivateInputField();
            if (!_allowInput) return;
            onSubmit.Invoke(_text);
            DeactivateInputField();
        }

        private bool IsValidChar(string before, char c)
        {
            if (c == '\n' || c == '\r') return false;
            if (contentType != ContentType.IntegerNumber) return true;
            if (c >= '0' && c <= '9') return true;
            return c == '-' && before.Length == 0;
        }

        private void SetText(string value, bool sendCallback)
        {
            if (value == null) value = string.Empty;
            if (_text == value) return;
            _text = value;
            UpdateLabel();
            if (sendCallback) onValueChanged.Invoke(_text);
        }

        private void UpdateLabel()
        {
            if (textComponent != null) textComponent.text = _text;
            if (placeholder != null) placeholder.enabled = string.IsNullOrEmpty(_text);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            UpdateLabel();
        }

        protected override void OnDisable()
        {
            DeactivateInputField();
            base.OnDisable();
        }
    }
}
