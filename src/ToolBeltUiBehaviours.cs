/*
 * Unity UI behaviours for a tool-belt panel: an integer dropdown, a labelled choice dropdown, a
 * helper that focuses an input field on click, and a handle that drags a target rect. Both
 * dropdowns work the same way. ToggleOpen closes any other open dropdown of either kind, moves a
 * near-invisible full-screen blocker and the option list to the root canvas, rebuilds one button
 * per option, and places the list under the control. It then records itself in its class's static
 * OpenInstance. Clicking the blocker closes the list. Clicking an option sets the value, closes
 * the list and only then raises OnChanged.
 */
using System;
using BepInEx;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.UI;

namespace PEAK_Tool_Belt
{
    internal sealed class IntDropdown : MonoBehaviour
    {
        /// <summary>
        /// The IntDropdown whose list is currently shown, or null; Close clears it only when it
        /// points at the closing instance.
        /// </summary>
        internal static IntDropdown OpenInstance;

        internal TMPro.TextMeshProUGUI Label;
        /// <summary>
        /// Value, Min and Max start at 1; after SetRange, 1 &lt;= Min &lt;= Max and Min &lt;= Value
        /// &lt;= Max.
        /// </summary>
        internal int Value = 1;
        internal int Min = 1;
        internal int Max = 1;
        /// <summary>
        /// Container for the option buttons; once opened it is reparented under the root canvas, so
        /// it no longer moves or hides with this control.
        /// </summary>
        internal GameObject ListRoot;
        internal Action<int> OnChanged;

        /// <summary>
        /// Created on the first open and reused afterwards; it sits between the page and the list
        /// to catch clicks outside the list.
        /// </summary>
        GameObject _blocker;

        /// <summary>
        /// Forces the range to be at least 1 and non-empty, e.g. SetRange(0, -3, 7) gives Min 1,
        /// Max 1, Value 1, and SetRange(2, 5, 9) gives Value 5.
        /// </summary>
        public void SetRange(int min, int max, int value)
        {
            Min = Mathf.Max(1, min);
            Max = Mathf.Max(Min, max);
            Value = Mathf.Clamp(value, Min, Max);
            if (Label != null)
                Label.text = Value.ToString();
            // Refreshes an already open list so it shows the new range at once.
            if (ListRoot != null && ListRoot.activeSelf)
                RebuildOptions();
        }

        /// <summary>
        /// Clamps to the current range and updates the label but does not raise OnChanged, so code
        /// can set the value without a callback.
        /// </summary>
        public void SetValue(int value)
        {
            Value = Mathf.Clamp(value, Min, Max);
            if (Label != null)
                Label.text = Value.ToString();
        }

        public void SetInteractable(bool interactable)
        {
            Button btn = GetComponent<Button>();
            if (btn != null)
                btn.interactable = interactable;
            if (Label != null)
                Label.color = interactable ? ToolBeltUi.Cream : ToolBeltUi.CreamDim;
            // A disabled control must not leave its list open for picking.
            if (!interactable)
                Close();
        }

        public void ToggleOpen()
        {
            if (ListRoot == null)
                return;
            if (ListRoot.activeSelf)
            {
                Close();
                return;
            }

            // Closing the other open dropdown of each kind keeps at most one list on screen at a
            // time.
            if (OpenInstance != null && OpenInstance != this)
                OpenInstance.Close();
            ChoiceDropdown.CloseOpen();

            // The list is reparented first because SetParent(root, false) keeps local coordinates;
            // PositionList must then set the world position under the new parent.
            AttachToOverlay();
            RebuildOptions();
            PositionList();
            if (_blocker != null)
                _blocker.SetActive(true);
            ListRoot.SetActive(true);
            // Keeps the list drawn above the blocker, which AttachToOverlay also raised to the
            // top.
            ListRoot.transform.SetAsLastSibling();
            OpenInstance = this;
        }

        internal static void CloseOpen()
        {
            // The static is cleared before Close runs, so it is null even if Close throws; any
            // exception from Close is discarded.
            IntDropdown d = OpenInstance;
            OpenInstance = null;
            if (d == null)
                return;
            try
            {
                d.Close();
            }
            catch
            {
            }
        }

        public void Close()
        {
            if (ListRoot != null)
                ListRoot.SetActive(false);
            if (_blocker != null)
                _blocker.SetActive(false);
            if (OpenInstance == this)
                OpenInstance = null;
        }

        /// <summary>
        /// The list and blocker live under the root canvas, so they would stay visible after this
        /// control is hidden unless closed here.
        /// </summary>
        void OnDisable()
        {
            Close();
        }

        void AttachToOverlay()
        {
            // Uses the outermost canvas so the overlay covers the whole screen, falling back to
            // the top of the transform hierarchy when no canvas is found.
            Canvas canvas = GetComponentInParent<Canvas>();
            if (canvas != null)
                canvas = canvas.rootCanvas;
            Transform root = canvas != null ? canvas.transform : transform.root;

            if (_blocker == null)
            {
                _blocker = new GameObject("PTB_DropdownBlocker", typeof(RectTransform), typeof(CanvasRenderer), typeof(UnityEngine.UI.Image), typeof(Button));
                UnityEngine.UI.Image img = _blocker.GetComponent<UnityEngine.UI.Image>();
                img.sprite = ToolBeltUi.WhiteSprite();
                // An alpha of 0.01 is nearly invisible, but with raycastTarget set it still
                // receives clicks, which close the list.
                img.color = new Color(0f, 0f, 0f, 0.01f);
                img.raycastTarget = true;
                Button b = _blocker.GetComponent<Button>();
                b.transition = Selectable.Transition.None;
                b.onClick.AddListener(Close);
            }

            // Both objects are re-parented and raised on every open, in case other UI was added
            // above them since the last open.
            _blocker.transform.SetParent(root, false);
            ToolBeltUi.Stretch(_blocker.GetComponent<RectTransform>(), 0f, 0f);
            _blocker.transform.SetAsLastSibling();
            ListRoot.transform.SetParent(root, false);
            ListRoot.transform.SetAsLastSibling();
        }

        void PositionList()
        {
            RectTransform anchorRt = transform as RectTransform;
            RectTransform listRt = ListRoot.GetComponent<RectTransform>();
            if (anchorRt == null || listRt == null)
                return;

            Vector3[] corners = new Vector3[4];
            anchorRt.GetWorldCorners(corners);
            // World corners are (bottom-left, top-left, top-right, bottom-right); midpoint of bottom edge.
            Vector3 pos = (corners[0] + corners[3]) * 0.5f;
            listRt.anchorMin = listRt.anchorMax = new Vector2(0.5f, 0.5f);
            // A top-centre pivot placed at the bottom-edge midpoint makes the list hang straight
            // down from the control.
            listRt.pivot = new Vector2(0.5f, 1f);
            listRt.position = pos;
            // Width is the control's width but never below 72, e.g. a 50-wide control gets a
            // 72-wide list and a 200-wide one gets 200.
            listRt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Mathf.Max(72f, anchorRt.rect.width));
        }

        void RebuildOptions()
        {
            if (ListRoot == null)
                return;
            for (int i = ListRoot.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(ListRoot.transform.GetChild(i).gameObject);

            // One button per integer, so Min 1 and Max 4 gives four buttons labelled 1 to 4.
            for (int v = Min; v <= Max; v++)
            {
                // A copy is needed because a for-loop variable is shared across iterations;
                // capturing v directly would make every button pick Max + 1.
                int pick = v;
                ToolBeltUi.CreatePlainButton(ListRoot.transform, pick.ToString(), () => Pick(pick), new Vector2(72f, 30f));
            }
        }

        /// <summary>
        /// Listeners of OnChanged see the clamped value with the list already closed.
        /// </summary>
        void Pick(int value)
        {
            SetValue(value);
            Close();
            OnChanged?.Invoke(Value);
        }
    }

    /// <summary>
    /// Labels and Values are parallel arrays: Labels[i] is shown and Values[i] is reported. Unlike
    /// IntDropdown, values are not clamped.
    /// </summary>
    internal sealed class ChoiceDropdown : MonoBehaviour
    {
        internal static ChoiceDropdown OpenInstance;

        internal TMPro.TextMeshProUGUI Label;
        internal string[] Labels = new string[0];
        internal int[] Values = new int[0];
        internal int Value;
        internal GameObject ListRoot;
        internal Action<int> OnChanged;

        GameObject _blocker;

        /// <summary>
        /// Any value is stored, even one not in Values. For example, with Values {0, 5} and Labels
        /// {"Off", "High"}, SetValue(5) shows "High" and SetValue(3) shows "3".
        /// </summary>
        public void SetValue(int value)
        {
            Value = value;
            if (Label == null)
                return;
            // Only indices present in both arrays are searched, and the first matching value wins
            // for duplicates.
            for (int i = 0; i < Values.Length && i < Labels.Length; i++)
            {
                if (Values[i] == value)
                {
                    Label.text = Labels[i];
                    return;
                }
            }
            Label.text = value.ToString();
        }

        public void ToggleOpen()
        {
            if (ListRoot == null)
                return;
            if (ListRoot.activeSelf)
            {
                Close();
                return;
            }

            // Mirrors IntDropdown: closes any other open list of either kind before opening.
            if (OpenInstance != null && OpenInstance != this)
                OpenInstance.Close();
            IntDropdown.CloseOpen();

            AttachToOverlay();
            RebuildOptions();
            PositionList();
            if (_blocker != null)
                _blocker.SetActive(true);
            ListRoot.SetActive(true);
            ListRoot.transform.SetAsLastSibling();
            OpenInstance = this;
        }

        internal static void CloseOpen()
        {
            ChoiceDropdown d = OpenInstance;
            OpenInstance = null;
            if (d == null)
                return;
            try
            {
                d.Close();
            }
            catch
            {
            }
        }

        public void Close()
        {
            if (ListRoot != null)
                ListRoot.SetActive(false);
            if (_blocker != null)
                _blocker.SetActive(false);
            if (OpenInstance == this)
                OpenInstance = null;
        }

        void OnDisable()
        {
            Close();
        }

        void AttachToOverlay()
        {
            Canvas canvas = GetComponentInParent<Canvas>();
            if (canvas != null)
                canvas = canvas.rootCanvas;
            Transform root = canvas != null ? canvas.transform : transform.root;

            if (_blocker == null)
            {
                _blocker = new GameObject("PTB_ChoiceBlocker", typeof(RectTransform), typeof(CanvasRenderer), typeof(UnityEngine.UI.Image), typeof(Button));
                UnityEngine.UI.Image img = _blocker.GetComponent<UnityEngine.UI.Image>();
                img.sprite = ToolBeltUi.WhiteSprite();
                img.color = new Color(0f, 0f, 0f, 0.01f);
                img.raycastTarget = true;
                Button b = _blocker.GetComponent<Button>();
                b.transition = Selectable.Transition.None;
                b.onClick.AddListener(Close);
            }

            _blocker.transform.SetParent(root, false);
            ToolBeltUi.Stretch(_blocker.GetComponent<RectTransform>(), 0f, 0f);
            _blocker.transform.SetAsLastSibling();
            ListRoot.transform.SetParent(root, false);
            ListRoot.transform.SetAsLastSibling();
        }

        void PositionList()
        {
            RectTransform anchorRt = transform as RectTransform;
            RectTransform listRt = ListRoot.GetComponent<RectTransform>();
            if (anchorRt == null || listRt == null)
                return;

            Vector3[] corners = new Vector3[4];
            anchorRt.GetWorldCorners(corners);
            // World corners are (bottom-left, top-left, top-right, bottom-right); midpoint of bottom edge.
            Vector3 pos = (corners[0] + corners[3]) * 0.5f;
            listRt.anchorMin = listRt.anchorMax = new Vector2(0.5f, 0.5f);
            listRt.pivot = new Vector2(0.5f, 1f);
            listRt.position = pos;
            // Choice lists are at least 120 wide, since labels tend to be longer than numbers.
            listRt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, Mathf.Max(120f, anchorRt.rect.width));
        }

        void RebuildOptions()
        {
            if (ListRoot == null)
                return;
            for (int i = ListRoot.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(ListRoot.transform.GetChild(i).gameObject);

            // Extra entries in the longer of the two arrays get no button.
            int n = Mathf.Min(Labels.Length, Values.Length);
            for (int i = 0; i < n; i++)
            {
                // Copied per iteration so each button's closure keeps its own value.
                int pick = Values[i];
                string label = Labels[i];
                ToolBeltUi.CreatePlainButton(ListRoot.transform, label, () => Pick(pick), new Vector2(140f, 30f));
            }
        }

        void Pick(int value)
        {
            SetValue(value);
            Close();
            OnChanged?.Invoke(Value);
        }
    }

    /// <summary>
    /// Clicking this object focuses Field and starts text entry; it does nothing while the field is
    /// inactive or not interactable.
    /// </summary>
    internal sealed class FieldFocusOnClick : MonoBehaviour, UnityEngine.EventSystems.IPointerClickHandler
    {
        internal TMPro.TMP_InputField Field;

        public void OnPointerClick(UnityEngine.EventSystems.PointerEventData eventData)
        {
            if (Field == null || !Field.IsActive() || !Field.interactable)
                return;
            Field.ActivateInputField();
            Field.Select();
        }
    }

    /// <summary>
    /// Dragging this object moves Target by the pointer's movement each drag event.
    /// </summary>
    internal sealed class ToolBeltUiDragHandle : MonoBehaviour,
        UnityEngine.EventSystems.IBeginDragHandler,
        UnityEngine.EventSystems.IDragHandler,
        UnityEngine.EventSystems.IPointerDownHandler
    {
        internal RectTransform Target;

        public void OnPointerDown(UnityEngine.EventSystems.PointerEventData eventData)
        {
        }

        public void OnBeginDrag(UnityEngine.EventSystems.PointerEventData eventData)
        {
        }

        public void OnDrag(UnityEngine.EventSystems.PointerEventData eventData)
        {
            if (Target == null || eventData == null)
                return;
            // delta is in screen pixels and is added unscaled to anchoredPosition, which is in the
            // parent's local units.
            Target.anchoredPosition += eventData.delta;
        }
    }
}
