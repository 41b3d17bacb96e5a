// Stand-in for Unity's uGUI (UnityEngine.UI) controls: Selectable (interactable, colours,
// transition, target graphic, Select), Button (a pointer click invokes onClick when interactable)
// and Toggle (isOn raises onValueChanged when it changes; a pointer click flips it when
// interactable). No colour transitions are drawn.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }

        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = new Color(1f, 1f, 1f, 1f),
            highlightedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
            pressedColor = new Color(0.7843137f, 0.7843137f, 0.7843137f, 1f),
            selectedColor = new Color(0.9607843f, 0.9607843f, 0.9607843f, 1f),
            disabledColor = new Color(0.7843137f, 0.7843137f, 0.7843137f, 0.5019608f)
        };
    }

    public class Selectable : UIBehaviour, ISelectHandler, IDeselectHandler
    {
        public enum Transition
        {
            None,
            ColorTint
        }

        private bool _interactable = true;

        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public Graphic targetGraphic { get; set; }

        /// <summary>Turning it off while selected clears the event system's selection, as Unity does.</summary>
        public bool interactable
        {
            get { return _interactable; }
            set
            {
                if (_interactable == value) return;
                _interactable = value;
                EventSystem es = EventSystem.current;
                if (!_interactable && es != null && es.currentSelectedGameObject == gameObject)
                    es.SetSelectedGameObject(null);
            }
        }

        /// <summary>
        /// Only the flag is read here, so a CanvasGroup cannot block interaction. Unity's
        /// IsInteractable is also false when a parent CanvasGroup has interactable off.
        /// </summary>
        public virtual bool IsInteractable() => _interactable;

        /// <summary>Makes this the event system's selected object (nothing without an event system).</summary>
        public virtual void Select()
        {
            EventSystem es = EventSystem.current;
            if (es == null || es.alreadySelecting) return;
            es.SetSelectedGameObject(gameObject);
        }

        /// <summary>
        /// Empty here, as is OnDeselect. Unity's versions update the selection state that drives
        /// the colour transition.
        /// </summary>
        public virtual void OnSelect(BaseEventData eventData) { }

        public virtual void OnDeselect(BaseEventData eventData) { }
    }

    /// <summary>
    /// Button implements no ISubmitHandler here, so the event system's Submit (Enter on a selected
    /// button) does not press it. Unity's Button also presses on Submit.
    /// </summary>
    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent
        {
            public ButtonClickedEvent() { }
        }

        private ButtonClickedEvent _onClick = new ButtonClickedEvent();

        public ButtonClickedEvent onClick
        {
            get { return _onClick; }
            set { _onClick = value; }
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            Press();
        }

        private void Press()
        {
            if (!IsActive() || !IsInteractable()) return;
            _onClick.Invoke();
        }
    }

    public class Toggle : Selectable, IPointerClickHandler
    {
        public class ToggleEvent : UnityEvent<bool>
        {
            public ToggleEvent() { }
        }

        private bool _isOn;

        public Graphic graphic;
        public ToggleEvent onValueChanged = new ToggleEvent();

        public bool isOn
        {
            get { return _isOn; }
            set { Set(value, true); }
        }

        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        private void Set(bool value, bool sendCallback)
        {
            if (_isOn == value) return;
            _isOn = value;
            PlayEffect();
            if (sendCallback) onValueChanged.Invoke(_isOn);
        }

        /// <summary>Fades the check graphic in or out through its CanvasRenderer (at once here).</summary>
        private void PlayEffect()
        {
            if (graphic == null) return;
            // The duration is always 0 here. Unity's Toggle fades over a short time unless its
            // toggleTransition is None; this stub has neither toggleTransition nor a ToggleGroup.
            graphic.CrossFadeAlpha(_isOn ? 1f : 0f, 0f, true);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            PlayEffect();
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            if (!IsActive() || !IsInteractable()) return;
            isOn = !isOn;
        }
    }
}
