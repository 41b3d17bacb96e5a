/*
 * Builds the mod's uGUI controls in code: overlay canvases, panels, labels, buttons, checkboxes,
 * labelled toggles, number, text and search fields, two kinds of dropdown and scroll views, plus
 * helpers for layout, anchoring, dragging and releasing focus. Each builder creates a GameObject
 * with a RectTransform, parents it with worldPositionStays false, paints it with one shared white
 * sprite tinted by Image.color, and usually fixes its size with a LayoutElement. Text takes its
 * font from the running game's UI through GetGameFont, which caches the font per active scene. A
 * second cache holds a game button object found by ResolveButtonDonor, and InvalidateButtonDonor
 * clears both caches together. Dropdown builders create a header button and a hidden options list,
 * then hand both to a dropdown component that owns the selection.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace PEAK_Tool_Belt
{
    /// <summary>
    /// Builds ToolBelt UI primitives (panels, buttons, labels, fields, toggles, dropdowns, scroll views)
    /// from a real white sprite, <c>TextMeshProUGUI</c> with the game's font, and a
    /// <c>LayoutElement</c> so <c>VerticalLayoutGroup</c> never collapses rows to zero height.
    /// </summary>
    internal static class ToolBeltUi
    {
        /// <summary>
        /// Shared palette. CreateLabel gives every label Cream; CreamDim marks secondary labels,
        /// placeholders and disabled toggle labels; ButtonColor, ButtonHover and AccentOn fill the
        /// button colour block; FieldWellColor backs input fields and dropdown option lists.
        /// </summary>
        internal static readonly Color PanelColor = new Color(0.08f, 0.06f, 0.05f, 0.94f);
        internal static readonly Color ButtonColor = new Color(0.1792453f, 0.1253449f, 0.09046815f, 0.7294118f);
        internal static readonly Color ButtonHover = new Color(0.26f, 0.18f, 0.13f, 0.92f);
        internal static readonly Color Cream = new Color(0.95f, 0.93f, 0.88f, 1f);
        internal static readonly Color CreamDim = new Color(0.82f, 0.78f, 0.72f, 0.92f);
        internal static readonly Color AccentOn = new Color(0.55f, 0.42f, 0.22f, 0.95f);
        internal static readonly Color EditedColor = new Color(0.85f, 0.72f, 0.38f, 1f);
        internal static readonly Color FieldWellColor = new Color(0.22f, 0.16f, 0.11f, 1f);
        /// <summary>
        /// Checkbox colours are kept private because only CreateCheckVisual and ApplyCheckMark use
        /// them; the mark keeps its gold RGB and only its alpha changes between on and off.
        /// </summary>
        private static readonly Color CheckboxWellColor = new Color(0.12f, 0.09f, 0.07f, 1f);
        private static readonly Color CheckboxOnColor = new Color(0.92f, 0.78f, 0.38f, 1f);

        /// <summary>
        /// Created on first use by WhiteSprite and reused by every image this class builds.
        /// </summary>
        private static Sprite _whiteSprite;
        /// <summary>
        /// Cached by ResolveButtonDonor, and cleared by InvalidateButtonDonor or by a failed clone
        /// in TryClonePauseButton.
        /// </summary>
        private static GameObject _buttonDonor;
        /// <summary>
        /// Font found by GetGameFont. It is valid only while the active scene handle equals
        /// _cachedSceneHandle, and -1 means nothing is cached yet.
        /// </summary>
        private static TMP_FontAsset _cachedFont;
        private static int _cachedSceneHandle = -1;

        /// <summary>
        /// Reuses a Canvas, CanvasScaler or GraphicRaycaster already on root instead of adding a
        /// second one, so calling this again on the same root just reapplies the settings.
        /// </summary>
        internal static Canvas CreateOverlayCanvas(GameObject root, int sortingOrder)
        {
            var canvas = root.GetComponent<Canvas>();
            if (canvas == null)
            {
                canvas = root.AddComponent<Canvas>();
            }

            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // With overrideSorting on, sortingOrder alone decides where this canvas sits among
            // other canvases; a higher order draws on top and is hit-tested first.
            canvas.overrideSorting = true;
            canvas.sortingOrder = sortingOrder;
            // Enables the extra vertex channels that TextMeshPro shaders read, so text drawn under
            // this canvas receives the UV and normal data those shaders expect.
            canvas.additionalShaderChannels =
                AdditionalCanvasShaderChannels.TexCoord1 |
                AdditionalCanvasShaderChannels.Normal |
                AdditionalCanvasShaderChannels.Tangent;

            var scaler = root.GetComponent<CanvasScaler>();
            if (scaler == null)
            {
                scaler = root.AddComponent<CanvasScaler>();
            }

            // Matching fully on height (1) scales by screen height alone. A 3840x2160 screen gives
            // a scale factor of 2, while a 2560x1080 ultrawide keeps 1, so extra width becomes
            // extra room and controls do not grow.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 1f;

            // Without a GraphicRaycaster the canvas receives no pointer events, so buttons and
            // fields under it could not be clicked.
            if (root.GetComponent<GraphicRaycaster>() == null)
            {
                root.AddComponent<GraphicRaycaster>();
            }

            return canvas;
        }

        /// <summary>
        /// Centre-anchored panel of a fixed size. Because raycastTarget is on, pointer events over
        /// the panel hit it rather than anything drawn behind it.
        /// </summary>
        internal static RectTransform CreatePanel(Transform parent, string name, Vector2 size, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            go.transform.SetParent(parent, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = size;

            var img = go.GetComponent<Image>();
            img.sprite = WhiteSprite();
            img.type = Image.Type.Sliced;
            img.color = color;
            img.raycastTarget = true;
            return rt;
        }

        /// <summary>
        /// Labels never wrap, and Overflow lets long text spill past the rect instead of being cut
        /// off. raycastTarget is off so a label never takes clicks meant for the button or toggle
        /// it sits on. Null text becomes an empty string.
        /// </summary>
        internal static TextMeshProUGUI CreateLabel(Transform parent, string name, string text, float fontSize, FontStyles style = FontStyles.Normal, TextAlignmentOptions align = TextAlignmentOptions.Left)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer));
            go.transform.SetParent(parent, false);
            var tmp = go.AddComponent<TextMeshProUGUI>();
            tmp.text = text ?? string.Empty;
            tmp.fontSize = fontSize;
            tmp.fontStyle = style;
            tmp.alignment = align;
            tmp.color = Cream;
            tmp.raycastTarget = false;
            tmp.enableWordWrapping = false;
            tmp.overflowMode = TextOverflowModes.Overflow;
            tmp.maskable = true;
            ApplyFont(tmp);
            return tmp;
        }

        /// <summary>
        /// Setting min and preferred height to the same value with zero flexible height makes a
        /// layout group give this object exactly that height. Width is set only when minWidth is
        /// positive, and preferredWidth is only raised: with preferredWidth 300 and minWidth 200 it
        /// stays 300, while the unset default of -1 becomes 200.
        /// </summary>
        internal static LayoutElement MakeNonCollapsing(GameObject go, float height, float minWidth = 0f)
        {
            var le = go.GetComponent<LayoutElement>();
            if (le == null)
            {
                le = go.AddComponent<LayoutElement>();
            }

            le.minHeight = height;
            le.preferredHeight = height;
            le.flexibleHeight = 0f;
            if (minWidth > 0f)
            {
                le.minWidth = minWidth;
                if (le.preferredWidth < minWidth)
                {
                    le.preferredWidth = minWidth;
                }
            }

            return le;
        }

        /// <summary>
        /// Simply forwards to CreatePlainButton, so both produce the same button.
        /// </summary>
        internal static Button CreateButton(Transform parent, string label, UnityEngine.Events.UnityAction onClick, Vector2 preferredSize)
        {
            return CreatePlainButton(parent, label, onClick, preferredSize);
        }

        /// <summary>
        /// Builds the button object, enforces its minimum size, then re-applies the label text and
        /// font through the child found by GetComponentInChildren (inactive children included).
        /// Listeners are cleared before onClick is added, so the button has exactly one handler, or
        /// none when onClick is null.
        /// </summary>
        internal static Button CreatePlainButton(Transform parent, string label, UnityEngine.Events.UnityAction onClick, Vector2 preferredSize)
        {
            var go = CreatePlainButtonObject(parent, label);
            ApplyButtonSize(go, preferredSize);

            var tmp = go.GetComponentInChildren<TextMeshProUGUI>(true);
            if (tmp != null)
            {
                tmp.text = label ?? string.Empty;
                tmp.overflowMode = TextOverflowModes.Overflow;
                tmp.maskable = true;
                ApplyFont(tmp);
            }

            var button = go.GetComponent<Button>();
            button.onClick.RemoveAllListeners();
            if (onClick != null)
            {
                button.onClick.AddListener(onClick);
            }

            return button;
        }

        /// <summary>
        /// Builds a whole-row toggle. The outer object is the Toggle, its target graphic and its
        /// click area, so a click on the label also flips the checkbox. Its background has alpha
        /// 0.001: practically invisible, yet raycastTarget stays on for the whole row.
        /// </summary>
        internal static Toggle CreateToggle(Transform parent, string label, bool isOn, UnityEngine.Events.UnityAction<bool> onChanged, float height = 28f)
        {
            var outer = new GameObject("Toggle_" + Sanitize(label), typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            outer.transform.SetParent(parent, false);
            // PinTopStretch gives the row a real height even when the parent has no layout group.
            PinTopStretch(outer.GetComponent<RectTransform>(), height);

            var bgImg = outer.GetComponent<Image>();
            bgImg.sprite = WhiteSprite();
            bgImg.color = new Color(1f, 1f, 1f, 0.001f);
            bgImg.raycastTarget = true;

            // Fixed height with flexible width lets a vertical layout stretch the row across its
            // parent without collapsing it; 160 is the narrowest it may get.
            var outerLe = outer.AddComponent<LayoutElement>();
            outerLe.minHeight = height;
            outerLe.preferredHeight = height;
            outerLe.flexibleHeight = 0f;
            outerLe.flexibleWidth = 1f;
            outerLe.minWidth = 160f;

            // Layout: [checkbox] [label …]
            var row = outer.AddComponent<HorizontalLayoutGroup>();
            row.spacing = 8f;
            row.childAlignment = TextAnchor.MiddleLeft;
            // With child control off, the row only positions its children and does not resize
            // them, so the checkbox keeps the 22x22 rect set by PinBox.
            row.childControlHeight = false;
            row.childControlWidth = false;
            row.childForceExpandHeight = false;
            row.childForceExpandWidth = false;
            row.padding = new RectOffset(2, 4, 2, 2);

            Image wellImg, borderImg;
            // The checkbox is always 22 pixels square, whatever row height is passed in.
            var checkImg = CreateCheckVisual(outer.transform, 22f, out wellImg, out borderImg);

            var labelTmp = CreateLabel(outer.transform, "Label", label, 16f);
            var labelLe = labelTmp.gameObject.AddComponent<LayoutElement>();
            labelLe.minWidth = 120f;
            labelLe.preferredWidth = 220f;
            labelLe.flexibleWidth = 1f;
            // Four less than the row height, matching the padding of 2 at the top and 2 at the
            // bottom.
            labelLe.minHeight = height - 4f;
            labelLe.preferredHeight = height - 4f;

            // The transparent background takes the colour tint, and the gold check image is the
            // graphic the Toggle shows or hides.
            var toggle = outer.AddComponent<Toggle>();
            toggle.targetGraphic = bgImg;
            toggle.graphic = checkImg;
            ApplyToggleColors(toggle);
            // SetIsOnWithoutNotify sets the starting state without firing any callback, so the
            // visuals must be synced by hand on the next line.
            toggle.SetIsOnWithoutNotify(isOn);
            ApplyCheckMark(wellImg, checkImg, isOn);

            // Redraws the mark before invoking onChanged, so the callback always sees visuals that
            // match the new value; a null onChanged is skipped.
            toggle.onValueChanged.AddListener(v =>
            {
                ApplyCheckMark(wellImg, checkImg, v);
                onChanged?.Invoke(v);
            });

            return toggle;
        }

        /// <summary>
        /// Bare checkbox with no label. The root holds only a RectTransform, so its visible parts
        /// and raycast targets are the Border, Well and Check images from CreateCheckVisual; hover
        /// tint applies to the cream border.
        /// </summary>
        internal static Toggle CreateCheckBox(Transform parent, bool isOn, UnityEngine.Events.UnityAction<bool> onChanged, float size = 22f)
        {
            var go = new GameObject("CheckBox", typeof(RectTransform));
            go.transform.SetParent(parent, false);

            var rt = go.GetComponent<RectTransform>();
            PinBox(rt, size, size);
            var boxLe = go.AddComponent<LayoutElement>();
            boxLe.preferredWidth = size;
            boxLe.preferredHeight = size;
            boxLe.minWidth = size;
            boxLe.minHeight = size;
            boxLe.flexibleWidth = 0f;
            boxLe.flexibleHeight = 0f;

            Image wellImg, borderImg;
            var checkImg = CreateCheckVisual(go.transform, size, out wellImg, out borderImg);

            var toggle = go.AddComponent<Toggle>();
            toggle.targetGraphic = borderImg;
            toggle.graphic = checkImg;
            ApplyToggleColors(toggle);
            toggle.SetIsOnWithoutNotify(isOn);
            ApplyCheckMark(wellImg, checkImg, isOn);

            toggle.onValueChanged.AddListener(v =>
            {
                ApplyCheckMark(wellImg, checkImg, v);
                onChanged?.Invoke(v);
            });

            return toggle;
        }

        /// <summary>
        /// Sets a toggle's state without firing its listeners and then redraws the mark. For boxes
        /// built here the well sits at Border/Well under the toggle, which covers both CreateToggle
        /// and CreateCheckBox. A plain Well child or a target graphic named Well are also accepted.
        /// When no well is found, only the mark is updated.
        /// </summary>
        internal static void SetToggleVisual(Toggle toggle, bool isOn)
        {
            if (toggle == null)
            {
                return;
            }

            toggle.SetIsOnWithoutNotify(isOn);

            Image wellImg = null;
            var borderImg = toggle.targetGraphic as Image;
            if (borderImg != null && borderImg.gameObject.name == "Well")
            {
                wellImg = borderImg;
            }
            else
            {
                var wellT = toggle.transform.Find("Border/Well") ?? toggle.transform.Find("Well");
                if (wellT != null)
                {
                    wellImg = wellT.GetComponent<Image>();
                }
            }

            ApplyCheckMark(wellImg, toggle.graphic as Image, isOn);
        }

        /// <summary>
        /// Besides toggling interactable, dims or restores a direct child named Label. CreateToggle
        /// makes one; CreateCheckBox does not, so for a bare checkbox only interactable changes.
        /// </summary>
        internal static void SetToggleInteractable(Toggle toggle, bool interactable)
        {
            if (toggle == null)
            {
                return;
            }

            toggle.interactable = interactable;
            var labelT = toggle.transform.Find("Label");
            if (labelT == null)
            {
                return;
            }

            var tmp = labelT.GetComponent<TextMeshProUGUI>();
            if (tmp != null)
            {
                tmp.color = interactable ? Cream : CreamDim;
            }
        }

        // Compact dropdown: a PEAK-style button showing the current value, with a list overlay
        // of options that stays hidden until the button is clicked.
        internal static IntDropdown CreateIntDropdown(Transform parent, int min, int max, int value, Action<int> onChanged,
            float width = 72f, float height = 34f)
        {
            // The header is a plain button whose text starts as the current value; from then on
            // the IntDropdown component updates that text through Label.
            var headerGo = CreatePlainButtonObject(parent, value.ToString());
            ApplyButtonSize(headerGo, new Vector2(width, height));
            var tmp = headerGo.GetComponentInChildren<TextMeshProUGUI>(true);
            var button = headerGo.GetComponent<Button>();

            // List overlay: a child of the header pinned to its top edge, extending downward.
            var listRoot = new GameObject("Options", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image),
                typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            listRoot.transform.SetParent(headerGo.transform, false);
            var lrt = listRoot.GetComponent<RectTransform>();
            // Top-centre anchor and pivot at zero offset make the list's top edge sit on the
            // header's top edge. The ContentSizeFitter then sets its height from the layout group:
            // five options preferring 30 each give 5×30 + 4 gaps×2 + 4+4 padding = 166.
            lrt.anchorMin = lrt.anchorMax = new Vector2(0.5f, 1f);
            lrt.pivot = new Vector2(0.5f, 1f);
            lrt.anchoredPosition = Vector2.zero;
            lrt.sizeDelta = new Vector2(width, 0f);
            var listImg = listRoot.GetComponent<Image>();
            listImg.sprite = WhiteSprite();
            listImg.color = FieldWellColor;
            listImg.raycastTarget = true;
            var vlg = listRoot.GetComponent<VerticalLayoutGroup>();
            vlg.spacing = 2f;
            vlg.padding = new RectOffset(4, 4, 4, 4);
            vlg.childAlignment = TextAnchor.UpperCenter;
            vlg.childControlHeight = true;
            vlg.childControlWidth = true;
            vlg.childForceExpandHeight = false;
            vlg.childForceExpandWidth = true;
            listRoot.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            // The list starts inactive; it becomes visible only through the click handler wired
            // below.
            listRoot.SetActive(false);

            // Label, ListRoot and OnChanged are assigned before SetRange runs, so they are already
            // in place when it does its work.
            var dd = headerGo.AddComponent<IntDropdown>();
            dd.Label = tmp;
            dd.ListRoot = listRoot;
            dd.OnChanged = onChanged;
            dd.SetRange(min, max, value);

            // Clicking the header runs ToggleOpen on the dropdown, and that is the only handler
            // left on the button.
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(dd.ToggleOpen);

            return dd;
        }

        // Same PEAK button + overlay list pattern as CreateIntDropdown,
        // but entries are labelled choices rather than a contiguous integer range.
        internal static ChoiceDropdown CreateChoiceDropdown(Transform parent, string[] labels, int[] values,
            int selectedValue, Action<int> onChanged, float width = 140f, float height = 34f)
        {
            // Finds the index of the first entry in values equal to selectedValue. When values is
            // null or has no match, the index stays 0. With values {10, 20, 30} and selectedValue
            // 20, the index is 1.
            var selectedIndex = 0;
            if (values != null)
            {
                for (var i = 0; i < values.Length; i++)
                {
                    if (values[i] == selectedValue)
                    {
                        selectedIndex = i;
                        break;
                    }
                }
            }

            // The header shows labels[index] when that exists, otherwise the number itself. With
            // labels {"A"}, values {1, 2} and selected 2, index 1 is past the labels, so the
            // header reads "2".
            var initialLabel = labels != null && selectedIndex < labels.Length
                ? labels[selectedIndex]
                : selectedValue.ToString();
            var headerGo = CreatePlainButtonObject(parent, initialLabel);
            ApplyButtonSize(headerGo, new Vector2(width, height));
            var tmp = headerGo.GetComponentInChildren<TextMeshProUGUI>(true);
            var button = headerGo.GetComponent<Button>();

            // Options list built exactly as in CreateIntDropdown: hanging from the header's top
            // edge, sized by the ContentSizeFitter and hidden until clicked.
            var listRoot = new GameObject("Options", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image),
                typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            listRoot.transform.SetParent(headerGo.transform, false);
            var lrt = listRoot.GetComponent<RectTransform>();
            lrt.anchorMin = lrt.anchorMax = new Vector2(0.5f, 1f);
            lrt.pivot = new Vector2(0.5f, 1f);
            lrt.anchoredPosition = Vector2.zero;
            lrt.sizeDelta = new Vector2(width, 0f);
            var listImg = listRoot.GetComponent<Image>();
            listImg.sprite = WhiteSprite();
            listImg.color = FieldWellColor;
            listImg.raycastTarget = true;
            var vlg = listRoot.GetComponent<VerticalLayoutGroup>();
            vlg.spacing = 2f;
            vlg.padding = new RectOffset(4, 4, 4, 4);
            vlg.childAlignment = TextAnchor.UpperCenter;
            vlg.childControlHeight = true;
            vlg.childControlWidth = true;
            vlg.childForceExpandHeight = false;
            vlg.childForceExpandWidth = true;
            listRoot.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            listRoot.SetActive(false);

            var dd = headerGo.AddComponent<ChoiceDropdown>();
            dd.Label = tmp;
            dd.ListRoot = listRoot;
            dd.OnChanged = onChanged;
            // Null arrays become empty ones so the dropdown component never receives null label or
            // value arrays.
            dd.Labels = labels ?? new string[0];
            dd.Values = values ?? new int[0];
            dd.SetValue(selectedValue);

            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(dd.ToggleOpen);

            return dd;
        }

        /// <summary>
        /// Nests three images: a cream Border of size×size pinned to the left middle, a dark Well
        /// inset 2 pixels per side, and a gold Check inset 3 more. For size 22 that gives an 18×18
        /// well and a 12×12 mark. Returns the mark, with the well and border passed out for
        /// colouring and tinting.
        /// </summary>
        private static Image CreateCheckVisual(Transform parent, float size, out Image wellImg, out Image borderImg)
        {
            var border = new GameObject("Border", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            border.transform.SetParent(parent, false);
            var borderRt = border.GetComponent<RectTransform>();
            PinBox(borderRt, size, size);
            borderImg = border.GetComponent<Image>();
            borderImg.sprite = WhiteSprite();
            borderImg.color = Cream;
            borderImg.raycastTarget = true;

            var borderLe = border.AddComponent<LayoutElement>();
            borderLe.preferredWidth = size;
            borderLe.preferredHeight = size;
            borderLe.minWidth = size;
            borderLe.minHeight = size;
            borderLe.flexibleWidth = 0f;
            borderLe.flexibleHeight = 0f;
            // Keeps the border counted by the parent layout, so a row that lays out its children
            // still reserves the checkbox's space.
            borderLe.ignoreLayout = false;

            var well = new GameObject("Well", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            well.transform.SetParent(border.transform, false);
            Stretch(well.GetComponent<RectTransform>(), 2f, 2f);
            wellImg = well.GetComponent<Image>();
            wellImg.sprite = WhiteSprite();
            wellImg.color = CheckboxWellColor;
            wellImg.raycastTarget = true;

            var check = new GameObject("Check", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            check.transform.SetParent(well.transform, false);
            Stretch(check.GetComponent<RectTransform>(), 3f, 3f);
            var checkImg = check.GetComponent<Image>();
            checkImg.sprite = WhiteSprite();
            checkImg.color = CheckboxOnColor;
            // The mark ignores raycasts, so clicks on it fall through to the well and border.
            checkImg.raycastTarget = false;

            return checkImg;
        }

        /// <summary>
        /// The mark is never disabled; on and off differ only in alpha. The Image colour alpha and
        /// the CanvasRenderer alpha are both set because the drawn alpha is their product, and
        /// setting both gives the intended result whatever fade the Toggle applied to the renderer
        /// earlier.
        /// </summary>
        private static void ApplyCheckMark(Image well, Image check, bool isOn)
        {
            if (well != null)
            {
                // Always show the well so OFF stays clickable; only the gold mark toggles.
                well.color = CheckboxWellColor;
            }

            if (check == null)
            {
                return;
            }

            check.enabled = true;
            check.color = isOn
                ? CheckboxOnColor
                : new Color(CheckboxOnColor.r, CheckboxOnColor.g, CheckboxOnColor.b, 0f);
            check.canvasRenderer.SetAlpha(isOn ? 1f : 0f);
        }

        /// <summary>
        /// The colour block multiplies the target graphic's own colour, so white leaves each colour
        /// as built. Hover brightens slightly with 1.06, and disabled drops alpha to 0.45.
        /// </summary>
        private static void ApplyToggleColors(Toggle toggle)
        {
            var colors = toggle.colors;
            colors.normalColor = Color.white;
            colors.highlightedColor = new Color(1.06f, 1.06f, 1.06f, 1f);
            colors.pressedColor = Color.white;
            colors.selectedColor = Color.white;
            colors.disabledColor = new Color(1f, 1f, 1f, 0.45f);
            toggle.colors = colors;
        }

        /// <summary>
        /// A 36-high row holds a dimmed label that takes all spare width, pushing the number field
        /// to the right. Only the field is returned; the row stays as a child of parent.
        /// </summary>
        internal static TMP_InputField CreateLabeledNumber(Transform parent, string label, string value, UnityEngine.Events.UnityAction<string> onEndEdit, float fieldWidth = 72f)
        {
            var rowGo = new GameObject("Num_" + Sanitize(label), typeof(RectTransform));
            rowGo.transform.SetParent(parent, false);
            MakeNonCollapsing(rowGo, 36f);
            var row = AddHorizontalLayout(rowGo, 8f);
            row.childAlignment = TextAnchor.MiddleLeft;
            // Overrides the false set by AddHorizontalLayout, so children can expand across the
            // row.
            row.childForceExpandWidth = true;

            var labelTmp = CreateLabel(rowGo.transform, "Label", label, 16f);
            labelTmp.color = CreamDim;
            var labelLe = labelTmp.gameObject.AddComponent<LayoutElement>();
            labelLe.flexibleWidth = 1f;
            labelLe.minWidth = 80f;

            return CreateNumberField(rowGo.transform, value, onEndEdit, fieldWidth);
        }

        /// <summary>
        /// The limit of 5 characters allows values from "-9999" to "99999", and select-all on focus
        /// lets typing replace the old value. The callback is registered for both end-edit and
        /// submit, so it should tolerate repeated calls with the same text.
        /// </summary>
        internal static TMP_InputField CreateNumberField(Transform parent, string value, UnityEngine.Events.UnityAction<string> onEndEdit, float width, float height = 34f)
        {
            var field = CreateField(parent, "Number", value, string.Empty, width, height, false, TextAlignmentOptions.Center);
            field.contentType = TMP_InputField.ContentType.IntegerNumber;
            field.characterLimit = 5;
            field.onFocusSelectAll = true;
            if (onEndEdit != null)
            {
                field.onEndEdit.AddListener(onEndEdit);
                field.onSubmit.AddListener(onEndEdit);
            }

            return field;
        }

        /// <summary>
        /// A smaller, centre-anchored variant built by hand rather than through CreateField. It has
        /// tighter 4/2 text padding, 16-point text, no placeholder and a 2-character limit, so it
        /// holds 0 to 99 or a single-digit negative.
        /// </summary>
        internal static TMP_InputField CreateCompactNumberField(Transform parent, string value, UnityEngine.Events.UnityAction<string> onEndEdit, float width, float height)
        {
            // Mask on the text area clips typing overflow.
            var go = new GameObject("Amount", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            go.transform.SetParent(parent, false);
            var root = go.GetComponent<RectTransform>();
            root.anchorMin = root.anchorMax = new Vector2(0.5f, 0.5f);
            root.pivot = new Vector2(0.5f, 0.5f);
            root.sizeDelta = new Vector2(width, height);

            var fieldImg = go.GetComponent<Image>();
            fieldImg.sprite = WhiteSprite();
            fieldImg.color = FieldWellColor;
            fieldImg.raycastTarget = true;

            var rootLe = go.AddComponent<LayoutElement>();
            rootLe.minWidth = width;
            rootLe.preferredWidth = width;
            rootLe.minHeight = height;
            rootLe.preferredHeight = height;
            rootLe.flexibleWidth = 0f;
            rootLe.flexibleHeight = 0f;

            var textArea = new GameObject("Text Area", typeof(RectTransform), typeof(RectMask2D));
            textArea.transform.SetParent(go.transform, false);
            Stretch(textArea.GetComponent<RectTransform>(), 4f, 2f);

            var textTmp = CreateLabel(textArea.transform, "Text", value ?? string.Empty, 16f,
                FontStyles.Normal, TextAlignmentOptions.Center);
            Stretch(textTmp.rectTransform, 0f, 0f);
            textTmp.raycastTarget = true;
            textTmp.color = Cream;

            var input = go.AddComponent<TMP_InputField>();
            input.targetGraphic = fieldImg;
            input.textViewport = textArea.GetComponent<RectTransform>();
            input.textComponent = textTmp;
            input.text = value ?? string.Empty;
            input.contentType = TMP_InputField.ContentType.IntegerNumber;
            input.characterLimit = 2;
            input.onFocusSelectAll = true;
            input.caretColor = Cream;
            input.customCaretColor = true;
            input.selectionColor = new Color(0.45f, 0.35f, 0.2f, 0.45f);
            input.restoreOriginalTextOnEscape = false;
            input.interactable = true;

            // Copies the game font already set on the text by CreateLabel onto the input field, so
            // both use the same font.
            if (textTmp.font != null)
            {
                input.fontAsset = textTmp.font;
            }

            if (onEndEdit != null)
            {
                input.onEndEdit.AddListener(onEndEdit);
                input.onSubmit.AddListener(onEndEdit);
            }

            // FieldFocusOnClick is attached to the field's root and pointed at this input through
            // Field.
            var clicker = go.AddComponent<FieldFocusOnClick>();
            clicker.Field = input;
            return input;
        }

        /// <summary>
        /// Left-aligned text field that stretches with its row (flexible width 1), starts empty,
        /// shows the placeholder and accepts up to 40 characters of any text.
        /// </summary>
        internal static TMP_InputField CreateTextField(Transform parent, string placeholder, float minWidth, float height = 36f)
        {
            var field = CreateField(parent, "TextField", string.Empty, placeholder, minWidth, height, true, TextAlignmentOptions.Left);
            field.contentType = TMP_InputField.ContentType.Standard;
            field.characterLimit = 40;
            field.onFocusSelectAll = false;
            return field;
        }

        /// <summary>
        /// Shared builder for number and text fields. It lays down the background, fixes the layout
        /// footprint, adds a masked text area with the text and an optional placeholder, and only
        /// then adds the TMP_InputField and wires it to those existing children.
        /// </summary>
        private static TMP_InputField CreateField(
            Transform parent,
            string name,
            string value,
            string placeholder,
            float width,
            float height,
            bool flexWidth,
            TextAlignmentOptions align)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            go.transform.SetParent(parent, false);
            // Pinned to the top with full parent width, so the field has a height even outside a
            // layout group.
            PinTopStretch(go.GetComponent<RectTransform>(), height);

            var bgImg = go.GetComponent<Image>();
            bgImg.sprite = WhiteSprite();
            bgImg.color = FieldWellColor;
            bgImg.raycastTarget = true;

            // Reserve a fixed footprint so a VerticalLayoutGroup can't collapse the input to zero height.
            var le = go.AddComponent<LayoutElement>();
            le.minHeight = height;
            le.preferredHeight = height;
            le.minWidth = width;
            le.preferredWidth = width;
            // Text fields pass flexWidth true and grow with their row; number fields stay at their
            // fixed width.
            le.flexibleWidth = flexWidth ? 1f : 0f;
            le.flexibleHeight = 0f;

            var textArea = new GameObject("Text Area", typeof(RectTransform), typeof(RectMask2D));
            textArea.transform.SetParent(go.transform, false);
            // The RectMask2D on this area clips typed text that runs past the field, 8 pixels in
            // from the sides and 4 from the top and bottom.
            Stretch(textArea.GetComponent<RectTransform>(), 8f, 4f);

            var textTmp = CreateLabel(textArea.transform, "Text", value ?? string.Empty, 18f, FontStyles.Normal, align);
            Stretch(textTmp.rectTransform, 0f, 0f);
            textTmp.raycastTarget = true;

            TextMeshProUGUI placeholderTmp = null;
            // A null or empty placeholder creates no object, and the input's placeholder is then
            // left null.
            if (!string.IsNullOrEmpty(placeholder))
            {
                placeholderTmp = CreateLabel(textArea.transform, "Placeholder", placeholder, 18f, FontStyles.Italic, align);
                Stretch(placeholderTmp.rectTransform, 0f, 0f);
                placeholderTmp.color = CreamDim;
            }

            var input = go.AddComponent<TMP_InputField>();
            input.targetGraphic = bgImg;
            input.textViewport = textArea.GetComponent<RectTransform>();
            input.textComponent = textTmp;
            input.placeholder = placeholderTmp;
            input.text = value ?? string.Empty;
            input.caretColor = Cream;
            input.customCaretColor = true;
            input.selectionColor = new Color(0.45f, 0.35f, 0.2f, 0.45f);
            input.restoreOriginalTextOnEscape = false;
            input.interactable = true;

            if (textTmp.font != null)
            {
                input.fontAsset = textTmp.font;
            }

            var clicker = go.AddComponent<FieldFocusOnClick>();
            clicker.Field = input;

            return input;
        }

        /// <summary>
        /// Vertical, clamped scroll view. The viewport Image sets the Mask's clipping shape but is
        /// not drawn because showMaskGraphic is false, and its raycast target lets wheel and drag
        /// input anywhere in the view reach the ScrollRect.
        /// </summary>
        internal static ScrollRect CreateScrollView(Transform parent, out RectTransform content)
        {
            var go = new GameObject("Scroll", typeof(RectTransform), typeof(Image), typeof(ScrollRect));
            go.transform.SetParent(parent, false);
            var bg = go.GetComponent<Image>();
            bg.sprite = WhiteSprite();
            bg.color = new Color(0.05f, 0.04f, 0.03f, 0.55f);

            var scroll = go.GetComponent<ScrollRect>();
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 40f;

            var viewport = new GameObject("Viewport", typeof(RectTransform), typeof(Image), typeof(Mask));
            viewport.transform.SetParent(go.transform, false);
            Stretch(viewport.GetComponent<RectTransform>(), 0f, 0f);
            var vpImg = viewport.GetComponent<Image>();
            vpImg.sprite = WhiteSprite();
            vpImg.color = Color.white;
            vpImg.raycastTarget = true;
            viewport.GetComponent<Mask>().showMaskGraphic = false;

            var contentGo = new GameObject("Content", typeof(RectTransform));
            contentGo.transform.SetParent(viewport.transform, false);
            content = contentGo.GetComponent<RectTransform>();
            // Content spans the viewport width and hangs from its top edge. It starts with zero
            // height, so nothing scrolls until the caller sizes it or lets a layout fitter grow
            // it.
            content.anchorMin = new Vector2(0f, 1f);
            content.anchorMax = new Vector2(1f, 1f);
            content.pivot = new Vector2(0.5f, 1f);
            content.anchoredPosition = Vector2.zero;
            content.sizeDelta = Vector2.zero;

            scroll.viewport = viewport.GetComponent<RectTransform>();
            scroll.content = content;
            return scroll;
        }

        /// <summary>
        /// Search box that reports every change of text as it is typed, via onValueChanged, rather
        /// than only when editing ends. A null onChanged is tolerated by the null-conditional call.
        /// </summary>
        internal static TMP_InputField CreateSearchField(Transform parent, string placeholder, UnityEngine.Events.UnityAction<string> onChanged)
        {
            var go = new GameObject("Search", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            go.transform.SetParent(parent, false);
            var bg = go.GetComponent<Image>();
            bg.sprite = WhiteSprite();
            bg.color = new Color(0.06f, 0.05f, 0.04f, 0.95f);

            // Height is fixed at 36 and width flexes with the row; no minimum width is set.
            var le = go.AddComponent<LayoutElement>();
            le.minHeight = 36f;
            le.preferredHeight = 36f;
            le.flexibleWidth = 1f;

            var textArea = new GameObject("Text Area", typeof(RectTransform), typeof(RectMask2D));
            textArea.transform.SetParent(go.transform, false);
            Stretch(textArea.GetComponent<RectTransform>(), 10f, 6f);

            var textTmp = CreateLabel(textArea.transform, "Text", string.Empty, 18f);
            Stretch(textTmp.rectTransform, 0f, 0f);
            textTmp.raycastTarget = true;

            var placeholderTmp = CreateLabel(textArea.transform, "Placeholder", placeholder, 18f, FontStyles.Italic);
            Stretch(placeholderTmp.rectTransform, 0f, 0f);
            placeholderTmp.color = CreamDim;

            var input = go.AddComponent<TMP_InputField>();
            input.targetGraphic = bg;
            bg.raycastTarget = true;
            input.textViewport = textArea.GetComponent<RectTransform>();
            input.textComponent = textTmp;
            input.placeholder = placeholderTmp;
            input.caretColor = Cream;
            input.customCaretColor = true;
            input.selectionColor = new Color(0.45f, 0.35f, 0.2f, 0.45f);
            input.onFocusSelectAll = false;
            input.restoreOriginalTextOnEscape = false;
            // Wrapped in a lambda, so the listener exists even when onChanged is null.
            input.onValueChanged.AddListener(s => onChanged?.Invoke(s));

            if (textTmp.font != null)
            {
                input.fontAsset = textTmp.font;
            }

            return input;
        }

        /// <summary>
        /// Returns the existing vertical layout when there is one. Children are sized by the group
        /// and stretched to full width, but heights come from their own layout elements. A null
        /// padding becomes 12 on every side.
        /// </summary>
        internal static VerticalLayoutGroup AddVerticalLayout(GameObject go, float spacing, RectOffset padding)
        {
            var layout = go.GetComponent<VerticalLayoutGroup>() ?? go.AddComponent<VerticalLayoutGroup>();
            layout.spacing = spacing;
            layout.padding = padding ?? new RectOffset(12, 12, 12, 12);
            layout.childAlignment = TextAnchor.UpperCenter;
            layout.childControlHeight = true;
            layout.childControlWidth = true;
            layout.childForceExpandHeight = false;
            layout.childForceExpandWidth = true;
            return layout;
        }

        /// <summary>
        /// Horizontal counterpart: children are sized from their layout elements, centred
        /// vertically on the left, and not force-expanded unless the caller changes that.
        /// </summary>
        internal static HorizontalLayoutGroup AddHorizontalLayout(GameObject go, float spacing)
        {
            var layout = go.GetComponent<HorizontalLayoutGroup>() ?? go.AddComponent<HorizontalLayoutGroup>();
            layout.spacing = spacing;
            layout.childAlignment = TextAnchor.MiddleLeft;
            layout.childControlHeight = true;
            layout.childControlWidth = true;
            layout.childForceExpandHeight = false;
            layout.childForceExpandWidth = false;
            return layout;
        }

        /// <summary>
        /// Fills the parent minus a margin on each side. A 100×40 parent with padX 8 and padY 4
        /// leaves an 84×32 rect.
        /// </summary>
        internal static void Stretch(RectTransform rt, float padX, float padY)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(padX, padY);
            rt.offsetMax = new Vector2(-padX, -padY);
        }

        /// <summary>
        /// Anchors and pivots to the parent's left-middle point, so the box sits flush left and is
        /// centred vertically, at a fixed size.
        /// </summary>
        internal static void PinBox(RectTransform rt, float width, float height)
        {
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
            rt.pivot = new Vector2(0f, 0.5f);
            rt.sizeDelta = new Vector2(width, height);
            rt.anchoredPosition = Vector2.zero;
        }

        /// <summary>
        /// Full parent width at a fixed height, hanging from the parent's top edge.
        /// </summary>
        internal static void PinTopStretch(RectTransform rt, float height)
        {
            rt.anchorMin = new Vector2(0f, 1f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.pivot = new Vector2(0.5f, 1f);
            rt.anchoredPosition = Vector2.zero;
            rt.sizeDelta = new Vector2(0f, height);
        }

        /// <summary>
        /// Clears the event-system selection only when the selected object sits under a
        /// ToolBeltMenu, so focus held by the game's own UI is left alone. Any exception is
        /// swallowed, leaving focus unchanged.
        /// </summary>
        internal static void ReleaseUiFocus()
        {
            try
            {
                var es = EventSystem.current;
                if (es == null)
                {
                    return;
                }

                var selected = es.currentSelectedGameObject;
                if (selected == null)
                {
                    return;
                }

                var menu = selected.GetComponentInParent<ToolBeltMenu>();
                if (menu == null)
                {
                    return;
                }

                es.SetSelectedGameObject(null);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Gives the handle a nearly transparent image so it can receive pointer events, then
        /// attaches a drag component pointed at target. An existing image or drag handle is reused,
        /// so calling this again only retargets it.
        /// </summary>
        internal static void MakeDraggable(GameObject handle, RectTransform target)
        {
            var handleImg = handle.GetComponent<Image>() ?? handle.AddComponent<Image>();
            handleImg.sprite = WhiteSprite();
            handleImg.color = new Color(1f, 1f, 1f, 0.02f);
            handleImg.raycastTarget = true;

            var drag = handle.GetComponent<ToolBeltUiDragHandle>() ?? handle.AddComponent<ToolBeltUiDragHandle>();
            drag.Target = target;
        }

        // Apply the game's UI font to every TMP label and input field under root, e.g. after a
        // deferred build has added fresh TextMeshProUGUI components.
        internal static void ApplyAllFonts(Transform root)
        {
            if (root == null)
            {
                return;
            }

            // Includes inactive children, so hidden pages and closed dropdown lists get the font
            // too.
            var texts = root.GetComponentsInChildren<TextMeshProUGUI>(true);
            foreach (var tmp in texts)
            {
                if (tmp == null)
                {
                    continue;
                }

                // Skip TMP components owned by an input field; the field's own ApplyInputFieldFont pass reapplies the game font to text + placeholder together.
                if (tmp.GetComponentInParent<TMP_InputField>(true) != null)
                {
                    continue;
                }

                ApplyFont(tmp);
            }

            // Input fields are handled in a second pass, after the plain labels.
            var inputs = root.GetComponentsInChildren<TMP_InputField>(true);
            foreach (var input in inputs)
            {
                ApplyInputFieldFont(input);
            }
        }

        // Force the game's UI font onto a TMP_InputField's text/placeholder components.
        internal static void ApplyInputFieldFont(TMP_InputField input)
        {
            if (input == null)
            {
                return;
            }

            // When no game font can be found, the field is left exactly as it was.
            var font = GetGameFont();
            if (font == null)
            {
                return;
            }

            if (input.textComponent != null)
            {
                input.textComponent.font = font;
            }

            var placeholderTmp = input.placeholder as TextMeshProUGUI;
            if (placeholderTmp != null)
            {
                placeholderTmp.font = font;
            }

            input.fontAsset = font;
        }

        // Reports whether a PEAK pause-menu or main-menu button donor is available.
        internal static bool HasPeakButtonDonor()
        {
            return ResolveButtonDonor() != null;
        }

        // Clear the button-donor and game-font caches.
        internal static void InvalidateButtonDonor()
        {
            // The font cache is reset as well, so the next GetGameFont call searches again.
            _buttonDonor = null;
            _cachedFont = null;
            _cachedSceneHandle = -1;
        }

        /// <summary>
        /// Sets the game font when one is found and otherwise keeps the label's current font; the
        /// style is reset to Normal in both cases.
        /// </summary>
        internal static void ApplyFont(TextMeshProUGUI text)
        {
            if (text == null)
            {
                return;
            }

            var font = GetGameFont();
            if (font != null)
            {
                text.font = font;
            }

            text.fontStyle = FontStyles.Normal;
        }

        /// <summary>
        /// Built once from Unity's built-in white texture with a centre pivot and 100 pixels per
        /// unit. Tinting an image that uses it through Image.color gives a solid fill of that
        /// colour.
        /// </summary>
        internal static Sprite WhiteSprite()
        {
            if (_whiteSprite != null)
            {
                return _whiteSprite;
            }

            var texture = Texture2D.whiteTexture;
            _whiteSprite = Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f), 100f);
            _whiteSprite.name = "PTB_WhiteSprite";
            return _whiteSprite;
        }

        /// <summary>
        /// The object is named "Btn_" plus the sanitised label. The label is stretched inside an
        /// 8/4 margin and ignores raycasts, so every click lands on the background Image, which is
        /// the button's target graphic.
        /// </summary>
        private static GameObject CreatePlainButtonObject(Transform parent, string label)
        {
            var go = new GameObject("Btn_" + Sanitize(label), typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);
            var bg = go.GetComponent<Image>();
            bg.sprite = WhiteSprite();
            bg.color = ButtonColor;
            var button = go.GetComponent<Button>();
            button.targetGraphic = bg;
            var colors = button.colors;
            colors.normalColor = ButtonColor;
            colors.highlightedColor = ButtonHover;
            colors.pressedColor = AccentOn;
            colors.selectedColor = ButtonHover;
            colors.disabledColor = new Color(0.2f, 0.16f, 0.12f, 0.5f);
            button.colors = colors;

            var tmp = CreateLabel(go.transform, "Text", label, 18f, FontStyles.Normal, TextAlignmentOptions.Center);
            Stretch(tmp.rectTransform, 8f, 4f);
            tmp.raycastTarget = false;
            return go;
        }

        /// <summary>
        /// Enforces a minimum of 80×32: (72, 34) becomes (80, 34) and (240, 20) becomes (240, 32).
        /// The flexible-width test uses the requested width, so only requests of at least 200
        /// stretch with their row.
        /// </summary>
        private static void ApplyButtonSize(GameObject go, Vector2 preferredSize)
        {
            var rt = go.GetComponent<RectTransform>();
            var height = Mathf.Max(32f, preferredSize.y);
            var width = Mathf.Max(80f, preferredSize.x);
            rt.sizeDelta = new Vector2(width, height);

            var le = go.GetComponent<LayoutElement>() ?? go.AddComponent<LayoutElement>();
            le.preferredWidth = width;
            le.preferredHeight = height;
            le.minHeight = height;
            le.flexibleWidth = preferredSize.x >= 200f ? 1f : 0f;
        }

        /// <summary>
        /// Instantiates the game's button under parent, renames and activates it, and removes every
        /// LocalizedText component from the copy. On any exception the donor cache is cleared, so
        /// the next call resolves a new donor, and null is returned.
        /// </summary>
        private static GameObject TryClonePauseButton(Transform parent, string label)
        {
            try
            {
                var donor = ResolveButtonDonor();
                if (donor == null)
                {
                    return null;
                }

                var go = UnityEngine.Object.Instantiate(donor, parent, false);
                go.name = "PTB_Btn_" + Sanitize(label);
                go.SetActive(true);
                foreach (var lt in go.GetComponentsInChildren<LocalizedText>(true))
                {
                    UnityEngine.Object.Destroy(lt);
                }

                // Allow parent VerticalLayoutGroup to reserve height for the clone.
                foreach (var le in go.GetComponentsInChildren<LayoutElement>(true))
                {
                    // The clone's root keeps its own LayoutElement settings; only its children are
                    // brought back into layout.
                    if (le.gameObject == go)
                    {
                        continue;
                    }

                    le.ignoreLayout = false;
                }

                return go;
            }
            catch
            {
                _buttonDonor = null;
                return null;
            }
        }

        /// <summary>
        /// Returns the cached donor when there is one. Otherwise it looks for the pause-menu page,
        /// first through GUIManager and then by a scene search that includes inactive objects, and
        /// tries its resume, settings and quit buttons in that order. Errors in each search are
        /// swallowed and the next source is tried; null means no donor was found.
        /// </summary>
        private static GameObject ResolveButtonDonor()
        {
            if (_buttonDonor != null)
            {
                return _buttonDonor;
            }

            try
            {
                PauseMenuMainPage page = null;
                if (GUIManager.instance != null)
                {
                    page = GUIManager.instance.pauseMenuMainPage;
                }

                if (page == null)
                {
                    // Includes inactive objects, so a pause menu that is currently closed is still
                    // found.
                    page = UnityEngine.Object.FindFirstObjectByType<PauseMenuMainPage>(FindObjectsInactive.Include);
                }

                var pauseButton =
                    MenuAccess.GetPauseMenuButton(page, "m_resumeButton") ??
                    MenuAccess.GetPauseMenuButton(page, "m_settingsButton") ??
                    MenuAccess.GetPauseMenuButton(page, "m_quitButton");
                if (pauseButton != null)
                {
                    _buttonDonor = pauseButton.gameObject;
                    return _buttonDonor;
                }
            }
            catch
            {
            }

            // Main Menu fallback: take the first main-menu button object that carries a Button.
            try
            {
                // Resources.FindObjectsOfTypeAll also returns inactive and not-in-scene objects.
                // The first one whose name contains the marker by ordinal match and carries a
                // Button is cached.
                foreach (var go in Resources.FindObjectsOfTypeAll<GameObject>())
                {
                    if (go == null)
                    {
                        continue;
                    }

                    var n = go.name;
                    if (n != null && n.IndexOf("UI_MainMenuButton", StringComparison.Ordinal) >= 0)
                    {
                        if (go.GetComponent<Button>() != null)
                        {
                            _buttonDonor = go;
                            return _buttonDonor;
                        }
                    }
                }
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// The cache is keyed on the active scene handle. On a miss it takes the font of the first
        /// TextMeshProUGUI under GUIManager, and failing that the first one found anywhere. If both
        /// searches fail after a scene change, it returns the older font without updating the
        /// handle, so the next call searches again.
        /// </summary>
        private static TMP_FontAsset GetGameFont()
        {
            var sceneHandle = SceneManager.GetActiveScene().handle;
            if (_cachedFont != null && _cachedSceneHandle == sceneHandle)
            {
                return _cachedFont;
            }

            try
            {
                if (GUIManager.instance != null)
                {
                    var tmp = GUIManager.instance.GetComponentInChildren<TextMeshProUGUI>(true);
                    if (tmp != null && tmp.font != null)
                    {
                        _cachedFont = tmp.font;
                        _cachedSceneHandle = sceneHandle;
                        return _cachedFont;
                    }
                }
            }
            catch
            {
            }

            try
            {
                var any = UnityEngine.Object.FindFirstObjectByType<TextMeshProUGUI>(FindObjectsInactive.Include);
                if (any != null && any.font != null)
                {
                    _cachedFont = any.font;
                    _cachedSceneHandle = sceneHandle;
                    return _cachedFont;
                }
            }
            catch
            {
            }

            return _cachedFont;
        }

        /// <summary>
        /// Replaces every character that is not a letter or digit with an underscore and keeps the
        /// length, so "Max Speed!" becomes "Max_Speed_". Null or empty input gives "Btn", which is
        /// also what an unlabelled toggle row is named after.
        /// </summary>
        private static string Sanitize(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return "Btn";
            }

            var chars = s.ToCharArray();
            for (var i = 0; i < chars.Length; i++)
            {
                if (!char.IsLetterOrDigit(chars[i]))
                {
                    chars[i] = '_';
                }
            }

            return new string(chars);
        }
    }
}
