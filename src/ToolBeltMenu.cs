/*
 * Shows an in-game overlay where the player edits the belt: which catalog items are on it, which
 * are protected, and their counts. It also covers the menu and belt hotkeys, slots per row, and
 * named presets. A single hidden, scene-persistent instance is driven by the static entry points;
 * Open builds the UI on demand, unlocks the cursor, blocks game input and freezes the camera look,
 * while CloseInternal saves the default preset and restores the cursor. Every row edit writes
 * straight to BeltStore, and then all rows re-read their state from it, so BeltStore stays the
 * single source of truth. Harmony postfixes keep the game's window flags, cursor and character
 * input locked while this menu or Plugin.Instance is open, poll the menu hotkey once per frame,
 * and add a Tool Belt button to the pause menu.
 */
using BepInEx;
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PEAK_Tool_Belt
{
    /// <summary>In-game belt editor. Opened with the menu hotkey or from the pause menu.</summary>
    internal sealed class ToolBeltMenu : MonoBehaviour
    {
        /// <summary>
        /// Passed to CreateOverlayCanvas in Build as the overlay canvas sort order.
        /// </summary>
        private const int SortOrder = 32000;

        /// <summary>
        /// HelpText returns this only when the catalog is ready and the host does not control the
        /// belt.
        /// </summary>
        private const string HomeHelp =
            "Check items onto the belt. Hold the belt key, hover a slot, then release to take it. " +
            "Save named presets for custom games. Closing the menu updates the default preset.";

        /// <summary>
        /// HelpText returns this first, whenever ItemCatalog.IsReady is false, even if the host
        /// also controls the belt.
        /// </summary>
        private const string LoadingHelp = "Item list is still loading — open the menu again in a moment.";

        /// <summary>
        /// Shown by HelpText and by every preset, reset and clear handler that refuses to act while
        /// BeltStore.HostControls is set.
        /// </summary>
        private const string HostLockedHelp =
            "The host controls which items are on the belt. Your keys and layout still apply on this machine.";

        /// <summary>
        /// The one menu instance, set by EnsureCreated and nulled by DestroyInstance; every static
        /// entry point works through it and does nothing, or creates it, when it is null.
        /// </summary>
        private static ToolBeltMenu _instance;
        /// <summary>
        /// Frame of the last Toggle. A second Toggle in the same frame, from the pause button and
        /// the hotkey poll for example, would undo the first, so it returns early; FinishListen
        /// also writes this field.
        /// </summary>
        private static int _toggleFrame = -1;

        private Canvas _canvas;
        private RectTransform _panel;
        private TextMeshProUGUI _help;
        private TextMeshProUGUI _countLabel;
        private Toggle _pauseButtonToggle;
        private Toggle _requireModToggle;
        private ChoiceDropdown _hotkeyModDropdown;
        private Button _hotkeyKeyButton;
        private TextMeshProUGUI _hotkeyKeyLabel;
        private IntDropdown _columnsDropdown;
        private TMP_InputField _search;
        private TMP_InputField _presetNameField;
        private TextMeshProUGUI _presetDropLabel;
        private GameObject _presetListGo;
        private RectTransform _presetListContent;
        private RectTransform _listContent;

        /// <summary>
        /// Maps a bind id ("menu" or "open") to the text of its key button. The build methods fill
        /// it, BeginListen and SetKeyLabel write through it, and TearDownUi empties it.
        /// </summary>
        private readonly Dictionary<string, TextMeshProUGUI> _keyLabels = new Dictionary<string, TextMeshProUGUI>();
        /// <summary>
        /// Sanitized name of the last preset saved or loaded; empty means none. The drop button
        /// shows it, and DeleteSelectedPreset uses it ahead of the typed name.
        /// </summary>
        private string _selectedPreset = string.Empty;
        /// <summary>
        /// Rows in their sorted sibling order, header excluded; refilled by RebuildRows and walked
        /// by FilterItems and RefreshRowColors.
        /// </summary>
        private readonly List<BeltItemRow> _rows = new List<BeltItemRow>(256);
        /// <summary>
        /// Last search text, kept so RebuildRows can filter the new rows again the same way.
        /// </summary>
        private string _filter = string.Empty;

        /// <summary>
        /// True from Open until CloseInternal; Update and LateUpdate do nothing while it is false.
        /// </summary>
        private bool _visible;
        /// <summary>
        /// Set at the very start of Build so it runs only once, until TearDownUi clears it.
        /// </summary>
        private bool _built;
        /// <summary>
        /// When this and _built are both set, Open tears the UI down so that Build makes it again.
        /// </summary>
        private bool _uiSceneDirty;
        /// <summary>
        /// Id of the bind waiting for a key press; while it is non-empty, Update captures keys
        /// instead of closing on Escape.
        /// </summary>
        private string _listenId;
        /// <summary>
        /// Cursor state from before Open, put back by CloseInternal.
        /// </summary>
        private CursorLockMode _prevLock;
        private bool _prevCursorVisible;

        /// <summary>
        /// Local character look values captured at Open and written back every LateUpdate while
        /// visible; _hasFrozenLook gates that write.
        /// </summary>
        private Vector2 _frozenLookValues;
        private bool _hasFrozenLook;

        /// <summary>
        /// All three must hold: an instance exists, Open has run, and its object is active in the
        /// hierarchy.
        /// </summary>
        public static bool IsOpen => _instance != null && _instance._visible && _instance.gameObject.activeInHierarchy;
        public static bool IsListeningForHotkey => _instance != null && !string.IsNullOrEmpty(_instance._listenId);

        /// <summary>
        /// Creates the persistent root and deactivates it at once, so Update and LateUpdate do not
        /// run until Open activates it; it does nothing when an instance already exists.
        /// </summary>
        public static void EnsureCreated()
        {
            if (_instance != null) return;
            GameObject go = new GameObject("PTB_ToolBeltMenu");
            // Survives scene loads; OnAfterSceneLoad only destroys its child UI, never the root.
            UnityEngine.Object.DontDestroyOnLoad(go);
            _instance = go.AddComponent<ToolBeltMenu>();
            go.SetActive(false);
        }

        public static void Toggle()
        {
            // Same-frame guard: this call is dropped when Toggle already ran in this frame.
            if (Time.frameCount == _toggleFrame)
                return;
            _toggleFrame = Time.frameCount;

            EnsureCreated();
            if (_instance == null) return;

            // Closes only when the menu is both flagged visible and active; any other state, such
            // as visible but inactive, goes through Open again.
            if (_instance._visible && _instance.gameObject != null && _instance.gameObject.activeInHierarchy)
            {
                _instance.CloseInternal();
                return;
            }

            _instance.Open();
        }

        public static void Close()
        {
            if (_instance != null)
                _instance.CloseInternal();
        }

        public static void DestroyInstance()
        {
            // The static field is cleared before the destroy, so IsOpen and every entry point see
            // no instance at once, even though Unity defers Destroy to the end of the frame.
            ToolBeltMenu inst = _instance;
            _instance = null;
            if (inst == null) return;
            try
            {
                // Errors from destroying are swallowed, so teardown never throws.
                if (inst.gameObject != null) UnityEngine.Object.Destroy(inst.gameObject);
            }
            catch
            {
            }
        }

        /// <summary>Scene loaded — destroy cached canvas UI (labels can lose TMP font).</summary>
        public static void OnAfterSceneLoad()
        {
            // Closes any open dropdown popups and drops the cached button donor before the new
            // scene is used.
            IntDropdown.CloseOpen();
            ChoiceDropdown.CloseOpen();
            ToolBeltUi.InvalidateButtonDonor();

            // With no instance there is no UI to tear down, so one is simply created, hidden.
            if (_instance == null)
            {
                EnsureCreated();
                return;
            }

            // The close is wrapped in try/catch, so a failure there cannot stop the UI teardown
            // below.
            bool wasOpen = false;
            try
            {
                wasOpen = _instance._visible;
                if (wasOpen) _instance.CloseInternal();
            }
            catch
            {
            }

            if (wasOpen)
            {
                // After a forced close, clears the blocking and cursor flags on the current
                // GUIManager directly, ignoring failures.
                try { MenuAccess.SetMenuWindowFlags(GUIManager.instance, false, false); }
                catch { }
            }

            // Destroys only the child UI (the note above gives the font reason); the next Open
            // sees _built false and calls Build again.
            try { _instance.TearDownUi(); }
            catch { }

            // Forced to false even if CloseInternal threw above, and the frozen look is dropped so
            // LateUpdate stops writing it.
            _instance._visible = false;
            _instance._hasFrozenLook = false;
        }

        /// <summary>Refresh the belt picker when new items register.</summary>
        public static void OnCatalogReady()
        {
            // Rebuilds only a visible, built menu; a closed menu gets fresh rows from RebuildRows
            // on its next Open anyway.
            if (_instance != null && _instance._visible && _instance._built)
                _instance.RebuildRows();
        }

        /// <summary>
        /// Clones the pause menu's settings button, or its resume button when there is none, into a
        /// "PTB_PauseToolBelt" button once per parent. Later calls find the clone by name, rewire
        /// its click and set whether it is visible. Failures are logged as warnings.
        /// </summary>
        internal static void InjectPauseButton(PauseMenuMainPage page)
        {
            if (page == null) return;
            try
            {
                Button template = MenuAccess.GetPauseMenuButton(page, "m_settingsButton")
                                  ?? MenuAccess.GetPauseMenuButton(page, "m_resumeButton");
                if (template == null) return;

                Transform parent = template.transform.parent;
                if (parent == null) return;

                Transform existingT = parent.Find("PTB_PauseToolBelt");
                GameObject existing = existingT != null ? existingT.gameObject : null;
                if (existing == null)
                {
                    // The clone is made under the template's own parent, so it shares that
                    // parent's layout and styling.
                    existing = UnityEngine.Object.Instantiate(template.gameObject, parent, false);
                    existing.name = "PTB_PauseToolBelt";
                    // LocalizedText components are removed from the clone before its label is set
                    // to the fixed text "Tool Belt".
                    foreach (LocalizedText lt in existing.GetComponentsInChildren<LocalizedText>(true))
                        UnityEngine.Object.Destroy(lt);
                    TextMeshProUGUI label = existing.GetComponentInChildren<TextMeshProUGUI>(true);
                    if (label != null) label.text = "Tool Belt";

                    RectTransform rt = existing.GetComponent<RectTransform>();
                    RectTransform templateRt = template.GetComponent<RectTransform>();
                    if (rt != null && templateRt != null)
                        rt.anchoredPosition = templateRt.anchoredPosition + new Vector2(0f, -168f);
                }

                Button btn = existing.GetComponent<Button>();
                if (btn != null)
                {
                    // Clears the runtime listeners first, so the repeated injection from Start and
                    // OnEnable does not stack Toggle calls.
                    btn.onClick.RemoveAllListeners();
                    btn.onClick.AddListener(Toggle);
                }

                // Visibility is set on every call, so RefreshPauseButton can show or hide the
                // button when the setting changes.
                existing.SetActive(Plugin.GetShowPauseMenuButton());
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Pause button inject failed: " + e.Message);
            }
        }

        // ---------------- Open / close ----------------

        private void Open()
        {
            // Marked visible and activated before the work below; the catch undoes both if
            // anything fails.
            _visible = true;
            gameObject.SetActive(true);

            // Asks Plugin.Instance to close first; the patches below treat its IsOpen like this
            // menu's, and opening one closes the other.
            if (Plugin.Instance != null)
                Plugin.Instance.Close(false);

            try
            {
                // Clears the dirty flag whether or not a teardown happened.
                if (_uiSceneDirty && _built)
                    TearDownUi();
                _uiSceneDirty = false;

                // Count before the refresh, used only for the log line. For example, 120 before
                // and 123 after logs "Found 3 more item(s) in the belt picker (123 total).".
                int before = ItemCatalog.Count;
                try
                {
                    ItemCatalog.TryRefresh(includeLoadedAssets: true);
                }
                catch (Exception refreshEx)
                {
                    // A failed catalog refresh is logged and the menu still opens with the items
                    // already known.
                    Plugin.Log.LogWarning("Catalog refresh: " + refreshEx.Message);
                }

                if (ItemCatalog.Count > before)
                {
                    Plugin.Log.LogInfo("Found " + (ItemCatalog.Count - before) + " more item(s) in the belt picker (" +
                                       ItemCatalog.Count + " total).");
                }

                // Runs only on the first open or after TearDownUi; later opens reuse the built UI
                // and only refresh its contents.
                if (!_built) Build();

                // Saved before the unlock, so CloseInternal can restore exactly the earlier lock
                // state and visibility.
                _prevLock = Cursor.lockState;
                _prevCursorVisible = Cursor.visible;
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;

                // Blocks game input and freezes the look before the controls are refreshed, so
                // nothing moves while the rows are being rebuilt.
                ApplyMenuInputBlock(block: true);
                CaptureFrozenLook();
                RefreshSettings();
                RebuildRows();
                RebuildPresetList();
                // Fonts are applied after the rows and preset buttons exist, so the new labels are
                // covered too.
                ToolBeltUi.ApplyAllFonts(transform);
                if (_help != null) _help.text = HelpText();
            }
            catch (Exception e)
            {
                // On any failure the menu hides again and the input block is lifted, so the game
                // is not left frozen behind an invisible menu.
                Plugin.Log.LogError("Failed to open Tool Belt menu: " + e);
                _visible = false;
                gameObject.SetActive(false);
                try { ApplyMenuInputBlock(block: false); } catch { }
            }
        }

        private void CloseInternal()
        {
            // Does nothing when the menu is already closed, so the Close button, Escape and Toggle
            // can overlap without harm.
            if (!_visible) return;
            // Cancels any pending rebind, so the next open does not start in capture mode.
            _listenId = null;
            _visible = false;
            _hasFrozenLook = false;
            // Drops typing focus from both text fields before the object is hidden.
            if (_search != null) _search.DeactivateInputField(false);
            if (_presetNameField != null) _presetNameField.DeactivateInputField(false);
            // Saves the default preset on every close, as the home help text says; save errors are
            // ignored so closing always completes.
            try { BeltPresetStore.SaveDefaultQuiet(); }
            catch { }

            // Releases UI focus before the game's input flags are cleared.
            ToolBeltUi.ReleaseUiFocus();
            ApplyMenuInputBlock(block: false);

            // Restores the cursor captured in Open, then hides the root so Update and LateUpdate
            // stop.
            Cursor.lockState = _prevLock;
            Cursor.visible = _prevCursorVisible;
            gameObject.SetActive(false);
        }

        private void TearDownUi()
        {
            // Destroys every child of the root; the destroy is deferred, and all cached references
            // are dropped below so nothing touches the dying objects.
            for (int i = transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.Destroy(transform.GetChild(i).gameObject);

            // The lists and fields are cleared so that handlers and refreshes skip work through
            // their null checks until Build makes everything again.
            _rows.Clear();
            _keyLabels.Clear();
            _panel = null;
            _help = null;
            _countLabel = null;
            _pauseButtonToggle = null;
            _requireModToggle = null;
            _hotkeyModDropdown = null;
            _hotkeyKeyButton = null;
            _hotkeyKeyLabel = null;
            _columnsDropdown = null;
            _search = null;
            // The rebuilt search box starts empty, so the filter it mirrors does too.
            _filter = string.Empty;
            _presetNameField = null;
            _presetDropLabel = null;
            _presetListGo = null;
            _presetListContent = null;
            _listContent = null;
            _canvas = null;
            _listenId = null;
            // Makes the next Open call Build.
            _built = false;
            _uiSceneDirty = false;
            // Drops the cached button donor, so Build fetches a current one.
            ToolBeltUi.InvalidateButtonDonor();
        }

        // ---------------- Build ----------------

        private void Build()
        {
            // Guard so a built menu is never built twice; the flag is set before building starts.
            if (_built) return;
            _built = true;

            // Children are added in display order under the panel's vertical layout: title, help,
            // options, key rows, count, search, actions, presets, item list, footer.
            _canvas = ToolBeltUi.CreateOverlayCanvas(gameObject, SortOrder);
            // A 980 by 1040 panel with 6 units of spacing and padding of 20 at the sides, 16 at
            // top and bottom.
            _panel = ToolBeltUi.CreatePanel(transform, "Panel", new Vector2(980f, 1040f), ToolBeltUi.PanelColor);
            ToolBeltUi.AddVerticalLayout(_panel.gameObject, 6f, new RectOffset(20, 20, 16, 16));

            // Title bar — doubles as the dragging handle.
            GameObject bar = new GameObject("TitleBar", typeof(RectTransform));
            bar.transform.SetParent(_panel, false);
            // MakeNonCollapsing gives a fixed-height row, 36 units here, so the flexible item list
            // cannot squeeze it.
            ToolBeltUi.MakeNonCollapsing(bar, 36f);
            TextMeshProUGUI title = ToolBeltUi.CreateLabel(bar.transform, "Title", "PEAK Tool Belt", 26f,
                FontStyles.Normal, TextAlignmentOptions.Center);
            ToolBeltUi.Stretch(title.rectTransform, 0f, 0f);
            // Dragging the title bar moves the whole panel.
            ToolBeltUi.MakeDraggable(bar, _panel);

            _help = ToolBeltUi.CreateLabel(_panel, "Help", HomeHelp, 15f, FontStyles.Normal,
                TextAlignmentOptions.Center);
            _help.color = ToolBeltUi.CreamDim;
            ToolBeltUi.MakeNonCollapsing(_help.gameObject, 48f);
            _help.enableWordWrapping = true;

            // Options
            _pauseButtonToggle = ToolBeltUi.CreateToggle(_panel, "Show Tool Belt on the pause menu",
                Plugin.GetShowPauseMenuButton(), OnPauseButtonToggled, 30f);
            ToolBeltUi.MakeNonCollapsing(_pauseButtonToggle.gameObject, 32f);

            _requireModToggle = ToolBeltUi.CreateToggle(_panel, "Require menu modifier (Ctrl+J)",
                Plugin.GetRequireMenuModifier(), OnRequireModToggled, 30f);
            ToolBeltUi.MakeNonCollapsing(_requireModToggle.gameObject, 32f);

            // The "menu" bind gets a modifier dropdown; the "open" bind below gets only a key
            // button.
            BuildHotkeyRow(_panel, "Open menu", "menu", includeModifier: true);
            BuildKeyRow(_panel, "Hold to open belt", "open");
            BuildColumnsRow(_panel);

            _countLabel = ToolBeltUi.CreateLabel(_panel, "Count", string.Empty, 15f, FontStyles.Normal,
                TextAlignmentOptions.Left);
            _countLabel.color = ToolBeltUi.CreamDim;
            ToolBeltUi.MakeNonCollapsing(_countLabel.gameObject, 22f);

            // Search filter.
            _search = ToolBeltUi.CreateSearchField(_panel, "Search items...", FilterItems);

            // Action row.
            GameObject actions = new GameObject("Actions", typeof(RectTransform));
            actions.transform.SetParent(_panel, false);
            ToolBeltUi.MakeNonCollapsing(actions, 40f);
            ToolBeltUi.AddHorizontalLayout(actions, 8f).childAlignment =
                TextAnchor.MiddleCenter;
            // Reset and Clear both refuse while the host controls the belt.
            ToolBeltUi.CreateButton(actions.transform, "Reset defaults", ResetDefaults, new Vector2(170f, 36f));
            ToolBeltUi.CreateButton(actions.transform, "Clear belt", ClearBelt, new Vector2(140f, 36f));

            BuildPresetSection(_panel);

            // Item list.
            ScrollRect scroll = ToolBeltUi.CreateScrollView(_panel, out _listContent);
            // Flexible height 1 lets the item list take all the height left over by the fixed
            // rows.
            scroll.gameObject.AddComponent<LayoutElement>().flexibleHeight = 1f;
            ToolBeltUi.AddVerticalLayout(_listContent.gameObject, 3f, new RectOffset(4, 4, 4, 4));
            // The content grows to its rows' preferred height, so the scroll view has something to
            // scroll.
            _listContent.gameObject.AddComponent<ContentSizeFitter>().verticalFit =
                ContentSizeFitter.FitMode.PreferredSize;

            // Footer.
            GameObject footer = new GameObject("Footer", typeof(RectTransform));
            footer.transform.SetParent(_panel, false);
            ToolBeltUi.MakeNonCollapsing(footer, 44f);
            ToolBeltUi.AddHorizontalLayout(footer, 10f).childAlignment =
                TextAnchor.MiddleCenter;
            // Calls CloseInternal directly, which the Toggle frame guard does not affect.
            ToolBeltUi.CreateButton(footer.transform, "Close", CloseInternal, new Vector2(160f, 40f));
        }

        /// <summary>
        /// Builds a row with a 130-wide label, an optional modifier dropdown and a key button. The
        /// button text and the _hotkeyKey fields always come from the menu key, which matches the
        /// single call with id "menu".
        /// </summary>
        private void BuildHotkeyRow(Transform parent, string label, string id, bool includeModifier)
        {
            GameObject row = new GameObject("Hotkey_" + id, typeof(RectTransform));
            row.transform.SetParent(parent, false);
            ToolBeltUi.MakeNonCollapsing(row, 36f);
            ToolBeltUi.AddHorizontalLayout(row, 8f).childAlignment =
                TextAnchor.MiddleLeft;

            TextMeshProUGUI lbl = ToolBeltUi.CreateLabel(row.transform, "Lbl", label, 16f, FontStyles.Normal,
                TextAlignmentOptions.Left);
            LayoutElement le = lbl.gameObject.AddComponent<LayoutElement>();
            le.minWidth = 130f;
            le.preferredWidth = 130f;

            if (includeModifier)
            {
                // Labels and KeyCode values pair by index, so picking "Left Alt" passes
                // (int)KeyCode.LeftAlt to OnMenuModifierPicked; the starting value is the current
                // menu modifier.
                _hotkeyModDropdown = ToolBeltUi.CreateChoiceDropdown(row.transform,
                    new[] { "None", "Left Ctrl", "Right Ctrl", "Left Alt", "Right Alt", "Left Shift", "Right Shift" },
                    new[] { (int)KeyCode.None, (int)KeyCode.LeftControl, (int)KeyCode.RightControl, (int)KeyCode.LeftAlt,
                            (int)KeyCode.RightAlt, (int)KeyCode.LeftShift, (int)KeyCode.RightShift },
                    (int)Plugin.GetMenuModifier(), OnMenuModifierPicked, 140f, 32f);
            }

            Button keyBtn = ToolBeltUi.CreateButton(row.transform, Plugin.PrettyKey(Plugin.GetMenuKey()),
                () => BeginListen(id), new Vector2(150f, 32f));
            _hotkeyKeyButton = keyBtn;
            _hotkeyKeyLabel = keyBtn.GetComponentInChildren<TextMeshProUGUI>(true);
            // The label is also registered under id, so BeginListen and SetKeyLabel reach it like
            // any other bind.
            _keyLabels[id] = _hotkeyKeyLabel;
        }

        /// <summary>
        /// Same layout as BuildHotkeyRow without a modifier; the button text starts from
        /// GetKey(id).
        /// </summary>
        private void BuildKeyRow(Transform parent, string label, string id)
        {
            GameObject row = new GameObject("Key_" + id, typeof(RectTransform));
            row.transform.SetParent(parent, false);
            ToolBeltUi.MakeNonCollapsing(row, 36f);
            ToolBeltUi.AddHorizontalLayout(row, 8f).childAlignment =
                TextAnchor.MiddleLeft;

            TextMeshProUGUI lbl = ToolBeltUi.CreateLabel(row.transform, "Lbl", label, 16f, FontStyles.Normal,
                TextAlignmentOptions.Left);
            LayoutElement le = lbl.gameObject.AddComponent<LayoutElement>();
            le.minWidth = 130f;
            le.preferredWidth = 130f;

            Button keyBtn = ToolBeltUi.CreateButton(row.transform, Plugin.PrettyKey(GetKey(id)),
                () => BeginListen(id), new Vector2(150f, 32f));
            _keyLabels[id] = keyBtn.GetComponentInChildren<TextMeshProUGUI>(true);
        }

        private void BuildColumnsRow(Transform parent)
        {
            GameObject row = new GameObject("Columns", typeof(RectTransform));
            row.transform.SetParent(parent, false);
            ToolBeltUi.MakeNonCollapsing(row, 36f);
            ToolBeltUi.AddHorizontalLayout(row, 8f).childAlignment =
                TextAnchor.MiddleLeft;

            TextMeshProUGUI lbl = ToolBeltUi.CreateLabel(row.transform, "Lbl", "Slots per row", 16f,
                FontStyles.Normal, TextAlignmentOptions.Left);
            LayoutElement le = lbl.gameObject.AddComponent<LayoutElement>();
            le.minWidth = 130f;
            le.preferredWidth = 130f;

            // Offers 1 to 10 slots per row, starting at the current ColumnCount.
            _columnsDropdown = ToolBeltUi.CreateIntDropdown(row.transform, 1, 10, Plugin.ColumnCount(),
                OnColumnsChanged, 72f, 32f);
        }

        /// <summary>
        /// Adds the save row (name field and Save), the load row (drop button and Delete) and a
        /// collapsible scroll list of saved presets.
        /// </summary>
        private void BuildPresetSection(Transform parent)
        {
            TextMeshProUGUI presetHeader = ToolBeltUi.CreateLabel(parent, "PresetHdr", "Presets", 16f,
                FontStyles.Normal, TextAlignmentOptions.Left);
            presetHeader.color = ToolBeltUi.CreamDim;
            ToolBeltUi.MakeNonCollapsing(presetHeader.gameObject, 20f);

            GameObject saveRow = new GameObject("PresetSave", typeof(RectTransform));
            saveRow.transform.SetParent(parent, false);
            ToolBeltUi.MakeNonCollapsing(saveRow, 38f);
            ToolBeltUi.AddHorizontalLayout(saveRow, 8f).childAlignment =
                TextAnchor.MiddleLeft;
            _presetNameField = ToolBeltUi.CreateTextField(saveRow.transform, "Preset name", 280f, 36f);
            ToolBeltUi.CreateButton(saveRow.transform, "Save preset", SaveCurrentPreset, new Vector2(150f, 36f));

            GameObject loadRow = new GameObject("PresetLoad", typeof(RectTransform));
            loadRow.transform.SetParent(parent, false);
            ToolBeltUi.MakeNonCollapsing(loadRow, 38f);
            HorizontalLayoutGroup loadGroup = ToolBeltUi.AddHorizontalLayout(loadRow, 8f);
            loadGroup.childAlignment = TextAnchor.MiddleLeft;
            // Width expansion, together with the drop button's flexible width, lets that button
            // fill what the 110-wide Delete button leaves.
            loadGroup.childForceExpandWidth = true;

            Button dropBtn = ToolBeltUi.CreateButton(loadRow.transform, "Load a preset...", TogglePresetList,
                new Vector2(360f, 36f));
            LayoutElement dropLe = dropBtn.GetComponent<LayoutElement>();
            if (dropLe != null) dropLe.flexibleWidth = 1f;
            // Kept so UpdatePresetDropLabel can show the selected preset name on the drop button.
            _presetDropLabel = dropBtn.GetComponentInChildren<TextMeshProUGUI>(true);
            ToolBeltUi.CreateButton(loadRow.transform, "Delete", DeleteSelectedPreset, new Vector2(110f, 36f));

            // Collapsible list below the action rows — no fixed height, so it
            // never squashes the rows above it.
            GameObject listGo = new GameObject("PresetList", typeof(RectTransform));
            listGo.transform.SetParent(parent, false);
            LayoutElement listLe = listGo.AddComponent<LayoutElement>();
            listLe.minHeight = 0f;
            listLe.preferredHeight = 0f;
            listLe.flexibleHeight = 0f;
            _presetListGo = listGo;

            ScrollRect presetScroll = ToolBeltUi.CreateScrollView(listGo.transform, out _presetListContent);
            RectTransform scrollRt = presetScroll.GetComponent<RectTransform>();
            ToolBeltUi.Stretch(scrollRt, 0f, 0f);
            ToolBeltUi.AddVerticalLayout(_presetListContent.gameObject, 3f, new RectOffset(4, 4, 4, 4));
            _presetListContent.gameObject.AddComponent<ContentSizeFitter>().verticalFit =
                ContentSizeFitter.FitMode.PreferredSize;

            // Hidden at first, but filled now, so its content exists before the first open.
            _presetListGo.SetActive(false);
            RebuildPresetList();
        }

        // ---------------- Item rows ----------------

        private void RebuildRows()
        {
            // DestroyImmediate removes the old rows at once, so the sibling indices set below are
            // not shifted by objects waiting for a deferred destroy.
            for (int i = 0; i < _rows.Count; i++)
            {
                if (_rows[i] != null)
                    UnityEngine.Object.DestroyImmediate(_rows[i].gameObject);
            }
            _rows.Clear();

            // After TearDownUi there is no list to fill; _rows is already empty.
            if (_listContent == null)
                return;

            // Also removes the old header and any other leftovers, so the content holds only the
            // new header and rows.
            for (int i = _listContent.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(_listContent.GetChild(i).gameObject);

            // The header goes first, at sibling index 0.
            CreateHeader(_listContent);

            IReadOnlyList<CatalogItem> source = ItemCatalog.Items;
            List<BeltItemRow> rows = new List<BeltItemRow>(source.Count);
            for (int i = 0; i < source.Count; i++)
            {
                CatalogItem item = source[i];
                if (item == null) continue;
                // Null catalog entries are skipped, so rows can be fewer than catalog items.
                rows.Add(CreateRow(item));
            }

            // Items on the belt come first, then names in case-insensitive order. For example,
            // rope (off), Bugle (on) and compass (on) sort as Bugle, compass, rope.
            rows.Sort((a, b) =>
            {
                if (a.OnBelt != b.OnBelt) return a.OnBelt ? -1 : 1;
                string aName = a.NameLabel != null ? a.NameLabel.text : string.Empty;
                string bName = b.NameLabel != null ? b.NameLabel.text : string.Empty;
                return string.Compare(aName, bName, StringComparison.OrdinalIgnoreCase);
            });

            // Offset by one, so the header stays at index 0 above every row.
            for (int i = 0; i < rows.Count; i++)
                rows[i].transform.SetSiblingIndex(i + 1);

            _rows.AddRange(rows);

            RefreshCount();
            // Applies the stored search again, so rows hidden before the rebuild stay hidden.
            FilterItems(_filter);
            // Forces a layout pass on the new rows before fonts are applied.
            Canvas.ForceUpdateCanvases();
            ToolBeltUi.ApplyAllFonts(_listContent);
        }

        /// <summary>
        /// Header widths 52, 84 and 64 match the CheckHolder widths in CreateRow, so the headings
        /// line up with the row controls.
        /// </summary>
        private static void CreateHeader(Transform parent)
        {
            GameObject header = new GameObject("Header", typeof(RectTransform));
            header.transform.SetParent(parent, false);
            ToolBeltUi.MakeNonCollapsing(header, 24f);
            ToolBeltUi.AddHorizontalLayout(header, 8f).childAlignment =
                TextAnchor.MiddleLeft;
            AddHeaderLabel(header.transform, "Belt", 52f);
            AddHeaderLabel(header.transform, "Protected", 84f);
            AddHeaderLabel(header.transform, "Amount", 64f);
            TextMeshProUGUI nameHeader = ToolBeltUi.CreateLabel(header.transform, "ItemHdr", "Item", 14f,
                FontStyles.Normal, TextAlignmentOptions.Left);
            nameHeader.color = ToolBeltUi.CreamDim;
            nameHeader.gameObject.AddComponent<LayoutElement>().flexibleWidth = 1f;
        }

        private static void AddHeaderLabel(Transform parent, string text, float width)
        {
            TextMeshProUGUI label = ToolBeltUi.CreateLabel(parent, text + "Hdr", text, 14f, FontStyles.Normal,
                TextAlignmentOptions.Left);
            label.color = ToolBeltUi.CreamDim;
            LayoutElement e = label.gameObject.AddComponent<LayoutElement>();
            e.minWidth = width;
            e.preferredWidth = width;
            e.flexibleWidth = 0f;
        }

        /// <summary>
        /// Reads the item's belt, protected and count state from BeltStore by Id and PrefabName.
        /// When the host controls the belt, all three inputs are disabled; otherwise the count
        /// field opens only for an item that is on the belt and not protected.
        /// </summary>
        private BeltItemRow CreateRow(CatalogItem item)
        {
            bool on = BeltStore.IsOnBelt(item.Id, item.PrefabName);
            bool isProtected = BeltStore.IsProtected(item.Id, item.PrefabName);
            int count = BeltStore.GetCount(item.Id, item.PrefabName);
            bool hostLocked = BeltStore.HostControls;

            GameObject go = new GameObject("Item_" + item.PrefabName, typeof(RectTransform));
            go.transform.SetParent(_listContent, false);
            ToolBeltUi.MakeNonCollapsing(go, 38f);
            ToolBeltUi.AddHorizontalLayout(go, 8f).childAlignment =
                TextAnchor.MiddleLeft;

            Toggle beltToggle = ToolBeltUi.CreateCheckBox(CheckHolder(go.transform, 52f), on,
                value => OnBeltToggled(item, value), 22f);
            beltToggle.interactable = !hostLocked;

            Toggle protectedToggle = ToolBeltUi.CreateCheckBox(CheckHolder(go.transform, 84f), isProtected,
                value => OnProtectedToggled(item, value), 22f);
            protectedToggle.interactable = !hostLocked;

            TMP_InputField countField = ToolBeltUi.CreateCompactNumberField(CheckHolder(go.transform, 64f),
                count.ToString(), value => OnCountEdited(item, value), 56f, 30f);
            countField.interactable = !hostLocked && on && !isProtected;

            TextMeshProUGUI name = ToolBeltUi.CreateLabel(go.transform, "Name", item.DisplayName, 17f,
                FontStyles.Normal, TextAlignmentOptions.Left);
            // Items on the belt use full Cream and the others CreamDim; RefreshRowColors applies
            // the same rule later.
            name.color = on ? ToolBeltUi.Cream : ToolBeltUi.CreamDim;
            LayoutElement nameLe = name.gameObject.AddComponent<LayoutElement>();
            nameLe.flexibleWidth = 1f;
            nameLe.minWidth = 180f;

            // The row component keeps the item and its controls for filtering and refreshing;
            // OnBelt also drives the sort in RebuildRows.
            BeltItemRow row = go.AddComponent<BeltItemRow>();
            row.Item = item;
            row.OnBelt = on;
            row.BeltToggle = beltToggle;
            row.ProtectedToggle = protectedToggle;
            row.CountField = countField;
            row.NameLabel = name;

            return row;
        }

        /// <summary>
        /// Makes a fixed-width, 28-high cell that centers its child without resizing it, so
        /// checkboxes keep their 22-unit size inside the 52- or 84-wide column.
        /// </summary>
        private static Transform CheckHolder(Transform parent, float width)
        {
            GameObject holder = new GameObject("CheckHold", typeof(RectTransform));
            holder.transform.SetParent(parent, false);
            LayoutElement le = holder.AddComponent<LayoutElement>();
            le.minWidth = width;
            le.preferredWidth = width;
            le.flexibleWidth = 0f;
            le.minHeight = 28f;
            le.preferredHeight = 28f;

            HorizontalLayoutGroup group = holder.AddComponent<HorizontalLayoutGroup>();
            group.childAlignment = TextAnchor.MiddleCenter;
            group.childControlWidth = false;
            group.childControlHeight = false;
            group.childForceExpandWidth = false;
            group.childForceExpandHeight = false;
            return holder.transform;
        }

        // ---------------- Row callbacks ----------------

        private void OnBeltToggled(CatalogItem item, bool on)
        {
            // Writes to BeltStore, then refreshes the help, count and row visuals in place. Rows
            // are not re-sorted until the next RebuildRows.
            BeltStore.SetOnBelt(item, on);
            if (_help != null) _help.text = HelpText();
            RefreshCount();
            RefreshRowColors();
        }

        private void OnProtectedToggled(CatalogItem item, bool isProtected)
        {
            BeltStore.SetProtected(item, isProtected);
            if (_help != null) _help.text = HelpText();
            RefreshCount();
            RefreshRowColors();
        }

        private void OnCountEdited(CatalogItem item, string value)
        {
            // Text that is not a whole number becomes 1, so "" or "abc" stores a count of 1; no
            // range check is done here.
            int count;
            if (!int.TryParse(value, out count))
                count = 1;
            BeltStore.SetCount(item, count);
            if (_help != null) _help.text = HelpText();
            RefreshCount();
            RefreshRowColors();
        }

        private void ResetDefaults()
        {
            // While the host controls the belt, only the locked help is shown and nothing changes.
            if (BeltStore.HostControls)
            {
                if (_help != null) _help.text = HostLockedHelp;
                return;
            }

            BeltStore.ResetDefaults();
            // Rows are rebuilt, not just recolored, because the on-belt state sets the sort order.
            RebuildRows();
            RebuildPresetList();
            if (_help != null) _help.text = "Restored binoculars, bugle, compass, and guidebook.";
        }

        /// <summary>
        /// Same host-lock rule as ResetDefaults, then every row is rebuilt from the cleared store.
        /// </summary>
        private void ClearBelt()
        {
            if (BeltStore.HostControls)
            {
                if (_help != null) _help.text = HostLockedHelp;
                return;
            }

            BeltStore.ClearAll();
            RebuildRows();
            RebuildPresetList();
            if (_help != null) _help.text = "Belt cleared. Check items to add them back.";
        }

        /// <summary>
        /// Trims the text and shows rows whose display name or prefab name contains it, ignoring
        /// case; an empty needle shows all. For example, " bug " matches a row named "Bugle".
        /// </summary>
        private void FilterItems(string filter)
        {
            _filter = filter ?? string.Empty;
            string needle = _filter.Trim();
            for (int i = 0; i < _rows.Count; i++)
            {
                BeltItemRow row = _rows[i];
                if (row == null) continue;
                string name = row.NameLabel != null ? row.NameLabel.text : string.Empty;
                string prefab = row.Item != null ? row.Item.PrefabName : string.Empty;
                bool match = needle.Length == 0
                    || name.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0
                    || prefab.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;

                // SetActive is called only when visibility changes, so rows already in the right
                // state are left alone.
                if (row.gameObject.activeSelf != match)
                    row.gameObject.SetActive(match);
            }
        }

        // ---------------- Settings rows ----------------

        private void RefreshSettings()
        {
            // Cancels any rebind and syncs every option control and key label with the current
            // Plugin settings, without rebuilding anything.
            _listenId = null;
            ToolBeltUi.SetToggleVisual(_pauseButtonToggle, Plugin.GetShowPauseMenuButton());
            ToolBeltUi.SetToggleVisual(_requireModToggle, Plugin.GetRequireMenuModifier());
            if (_hotkeyModDropdown != null)
                _hotkeyModDropdown.SetValue((int)Plugin.GetMenuModifier());
            SetKeyLabel("menu", Plugin.GetMenuKey());
            SetKeyLabel("open", Plugin.GetOpenKey());
            if (_columnsDropdown != null)
                _columnsDropdown.SetValue(Plugin.ColumnCount());
            UpdatePresetDropLabel();
        }

        private void RefreshCount()
        {
            if (_countLabel == null) return;
            // Counts BeltStore.Active while the host controls the belt, else the local belt.
            // Values of 1 and 87 read "1 item on the belt  ·  87 in the game"; 3 gives "3 items".
            int n = BeltStore.HostControls ? BeltStore.Active.Count : BeltStore.LocalCount;
            _countLabel.text = n + " item" + (n == 1 ? "" : "s") + " on the belt" +
                               (ItemCatalog.IsReady ? "  ·  " + ItemCatalog.Count + " in the game" : "  ·  loading game items...");
        }

        private void RefreshRowColors()
        {
            for (int i = 0; i < _rows.Count; i++)
            {
                BeltItemRow row = _rows[i];
                if (row == null || row.Item == null) continue;
                // Re-reads state from BeltStore for every row, so host-driven or store-side
                // changes show without a rebuild.
                row.OnBelt = BeltStore.IsOnBelt(row.Item.Id, row.Item.PrefabName);
                bool isProtected = BeltStore.IsProtected(row.Item.Id, row.Item.PrefabName);
                bool hostLocked = BeltStore.HostControls;

                ToolBeltUi.SetToggleVisual(row.BeltToggle, row.OnBelt);
                ToolBeltUi.SetToggleVisual(row.ProtectedToggle, isProtected);

                if (row.NameLabel != null)
                    row.NameLabel.color = row.OnBelt ? ToolBeltUi.Cream : ToolBeltUi.CreamDim;

                if (row.CountField != null)
                {
                    row.CountField.interactable = !hostLocked && row.OnBelt && !isProtected;
                    string countStr = BeltStore.GetCount(row.Item.Id, row.Item.PrefabName).ToString();
                    // The text is assigned only when it differs, so fields already showing the
                    // stored count are not written.
                    if (row.CountField.text != countStr)
                        row.CountField.text = countStr;
                }
            }
        }

        /// <summary>
        /// Saves the current belt under the typed name. On success the sanitized name becomes the
        /// selected preset and is written back into the field without change events; on failure the
        /// store's error is shown.
        /// </summary>
        private void SaveCurrentPreset()
        {
            if (BeltStore.HostControls)
            {
                if (_help != null) _help.text = HostLockedHelp;
                return;
            }

            string name = _presetNameField != null ? _presetNameField.text : string.Empty;
            string error;
            if (!BeltPresetStore.Save(name, out error))
            {
                if (_help != null) _help.text = error;
                return;
            }

            _selectedPreset = BeltPresetStore.Sanitize(name);
            if (_presetNameField != null)
                _presetNameField.SetTextWithoutNotify(_selectedPreset);
            UpdatePresetDropLabel();
            RebuildPresetList();
            if (_help != null) _help.text = "Saved preset \"" + _selectedPreset + "\" in the Presets folder next to the plugin.";
        }

        /// <summary>
        /// Opens or closes the preset list. Its height is 38 + 36 per preset, clamped to 80–180: 0
        /// presets give 80, 2 give 110, and 5 give 218, clamped to 180.
        /// </summary>
        private void TogglePresetList()
        {
            if (_presetListGo == null)
                return;

            if (_presetListGo.activeSelf)
            {
                ClosePresetList();
                return;
            }

            // Rebuilt before showing, so presets saved elsewhere since the last rebuild appear.
            RebuildPresetList();
            _presetListGo.SetActive(true);
            LayoutElement le = _presetListGo.GetComponent<LayoutElement>();
            if (le != null)
            {
                int names = BeltPresetStore.ListNames().Count;
                le.minHeight = Mathf.Clamp(38f + names * 36f, 80f, 180f);
                le.preferredHeight = le.minHeight;
            }
        }

        /// <summary>
        /// Hides the list and sets its heights back to zero, so it takes no space in the panel.
        /// </summary>
        private void ClosePresetList()
        {
            if (_presetListGo == null)
                return;

            _presetListGo.SetActive(false);
            LayoutElement le = _presetListGo.GetComponent<LayoutElement>();
            if (le != null)
            {
                le.minHeight = 0f;
                le.preferredHeight = 0f;
            }
        }

        /// <summary>
        /// Replaces the list buttons with one per saved name, or an "empty" label. The default
        /// preset shows as "default (last used)", and old children go through a deferred Destroy.
        /// </summary>
        private void RebuildPresetList()
        {
            if (_presetListContent == null)
                return;

            for (int i = _presetListContent.childCount - 1; i >= 0; i--)
                Destroy(_presetListContent.GetChild(i).gameObject);

            List<string> names = BeltPresetStore.ListNames();
            if (names.Count == 0)
            {
                TextMeshProUGUI empty = ToolBeltUi.CreateLabel(_presetListContent, "Empty",
                    "No presets saved yet.", 15f, FontStyles.Italic, TextAlignmentOptions.Center);
                empty.color = ToolBeltUi.CreamDim;
            }
            else
            {
                for (int i = 0; i < names.Count; i++)
                {
                    // A fresh local per pass, so each button's lambda loads its own preset and not
                    // the last one.
                    string preset = names[i];
                    string display = BeltPresetStore.IsDefaultName(preset) ? "default (last used)" : preset;
                    ToolBeltUi.CreateButton(_presetListContent, display, () => LoadPreset(preset), new Vector2(520f, 34f));
                }
            }

            UpdatePresetDropLabel();
            ToolBeltUi.ApplyAllFonts(_presetListContent);
        }

        /// <summary>
        /// Loads a named preset unless the host controls the belt. On success it selects the
        /// preset, collapses the list and rebuilds the rows, because the belt contents and sort
        /// order may all change.
        /// </summary>
        private void LoadPreset(string name)
        {
            if (BeltStore.HostControls)
            {
                if (_help != null) _help.text = HostLockedHelp;
                return;
            }

            string error;
            if (!BeltPresetStore.Load(name, out error))
            {
                if (_help != null) _help.text = error;
                return;
            }

            _selectedPreset = BeltPresetStore.Sanitize(name);
            if (_presetNameField != null)
                _presetNameField.SetTextWithoutNotify(_selectedPreset);
            UpdatePresetDropLabel();
            ClosePresetList();
            RebuildRows();
            RefreshCount();
            RefreshRowColors();
            if (_help != null) _help.text = "Loaded preset \"" + _selectedPreset + "\".";
        }

        private void DeleteSelectedPreset()
        {
            // Deletes the selected preset when there is one, otherwise whatever name is typed in
            // the field.
            string name = !string.IsNullOrEmpty(_selectedPreset)
                ? _selectedPreset
                : (_presetNameField != null ? _presetNameField.text : string.Empty);
            string error;
            if (!BeltPresetStore.Delete(name, out error))
            {
                if (_help != null) _help.text = error;
                return;
            }

            if (_help != null) _help.text = "Deleted preset \"" + BeltPresetStore.Sanitize(name) + "\".";
            // Clears the selection only when it names the deleted preset, ignoring case, so
            // deleting a typed name leaves a different selection alone.
            if (string.Equals(_selectedPreset, BeltPresetStore.Sanitize(name), StringComparison.OrdinalIgnoreCase))
                _selectedPreset = string.Empty;
            UpdatePresetDropLabel();
            RebuildPresetList();
        }

        private void UpdatePresetDropLabel()
        {
            if (_presetDropLabel == null)
                return;
            _presetDropLabel.text = string.IsNullOrEmpty(_selectedPreset)
                ? "Load a preset..."
                : _selectedPreset;
        }

        /// <summary>
        /// Stores the setting, then finds the pause page and re-injects, which shows or hides the
        /// button to match.
        /// </summary>
        private void OnPauseButtonToggled(bool value)
        {
            Plugin.SetShowPauseMenuButton(value);
            RefreshPauseButton();
        }

        private void OnRequireModToggled(bool value)
        {
            Plugin.SetRequireMenuModifier(value);
            // Echoes the full hotkey text, such as the modifier plus key, back in the help line.
            if (_help != null) _help.text = "Menu hotkey is now " + Plugin.FormatMenuHotkey() + ".";
        }

        private void OnMenuModifierPicked(int value)
        {
            Plugin.SetMenuModifier((KeyCode)value);
            if (_help != null) _help.text = "Menu hotkey is now " + Plugin.FormatMenuHotkey() + ".";
        }

        private void OnColumnsChanged(int value)
        {
            Plugin.SetColumns(value);
            if (_help != null) _help.text = "Belt grid is now " + value + " slot" + (value == 1 ? "" : "s") + " per row.";
        }

        // ---------------- Key rebinding ----------------

        private void BeginListen(string id)
        {
            // Closes dropdowns and the preset list first, so no popup stays open while keys are
            // captured.
            IntDropdown.CloseOpen();
            ChoiceDropdown.CloseOpen();
            ClosePresetList();
            _listenId = id;
            TextMeshProUGUI lbl;
            if (_keyLabels.TryGetValue(id, out lbl) && lbl != null)
                lbl.text = "Press a key...";
            if (_help != null) _help.text = "Press the key for this bind. Esc cancels.";
        }

        /// <summary>
        /// Ends capture mode. KeyCode.None means Escape cancelled and leaves the bind unchanged;
        /// RefreshSettings then sets every key label, replacing "Press a key...".
        /// </summary>
        private void FinishListen(KeyCode key)
        {
            string id = _listenId;
            _listenId = null;
            // The menu hotkey is polled later this frame, in GUIManager.LateUpdate, so the press
            // that picked the key must not also toggle the menu there.
            _toggleFrame = Time.frameCount;

            if (key != KeyCode.None)
                SetKey(id, key);

            RefreshSettings();
            if (_help != null) _help.text = "Saved. " + HelpText();
        }

        /// <summary>
        /// Maps a bind id to its current key; any other id gives KeyCode.None.
        /// </summary>
        private static KeyCode GetKey(string id)
        {
            switch (id)
            {
                case "menu": return Plugin.GetMenuKey();
                case "open": return Plugin.GetOpenKey();
                default: return KeyCode.None;
            }
        }

        /// <summary>
        /// Ids other than "menu" and "open" are ignored.
        /// </summary>
        private static void SetKey(string id, KeyCode key)
        {
            switch (id)
            {
                case "menu": Plugin.SetMenuKey(key); break;
                case "open": Plugin.SetOpenKey(key); break;
            }
        }

        private void SetKeyLabel(string id, KeyCode key)
        {
            TextMeshProUGUI lbl;
            if (_keyLabels.TryGetValue(id, out lbl) && lbl != null)
                lbl.text = Plugin.PrettyKey(key);
        }

        private static string HelpText()
        {
            // Order matters: loading text wins over the host lock, and home help shows only when
            // neither applies.
            if (!ItemCatalog.IsReady) return LoadingHelp;
            if (BeltStore.HostControls) return HostLockedHelp;
            return HomeHelp;
        }

        // ---------------- Pause menu integration ----------------

        private static void RefreshPauseButton()
        {
            try
            {
                PauseMenuMainPage page = UnityEngine.Object.FindFirstObjectByType<PauseMenuMainPage>(FindObjectsInactive.Include);
                if (page != null) InjectPauseButton(page);
            }
            catch
            {
            }
        }

        // ---------------- Listening for a keypress ----------------

        private static KeyCode[] _listenKeys;

        /// <summary>
        /// Returns the first KeyCode, in enum order, pressed down this frame. It skips None, Escape
        /// (used to cancel) and Mouse0–Mouse6, so a click on the UI never becomes a bind; it
        /// returns None when nothing qualifies.
        /// </summary>
        private static KeyCode ReadPressedKey()
        {
            if (_listenKeys == null)
                _listenKeys = (KeyCode[])Enum.GetValues(typeof(KeyCode));

            for (int i = 0; i < _listenKeys.Length; i++)
            {
                KeyCode key = _listenKeys[i];
                if (key == KeyCode.None) continue;
                if (key == KeyCode.Escape) continue;
                if (key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6) continue;
                if (Input.GetKeyDown(key)) return key;
            }
            return KeyCode.None;
        }

        // ---------------- MonoBehaviour ----------------

        private void Update()
        {
            if (!_visible)
                return;

            // In capture mode Escape cancels the rebind and returns, so the same press does not
            // also close the menu.
            if (!string.IsNullOrEmpty(_listenId))
            {
                if (Input.GetKeyDown(KeyCode.Escape))
                {
                    FinishListen(KeyCode.None);
                    return;
                }
                KeyCode pressed = ReadPressedKey();
                if (pressed != KeyCode.None)
                    FinishListen(pressed);
                return;
            }

            // Outside capture mode Escape closes the menu.
            if (Input.GetKeyDown(KeyCode.Escape))
                CloseInternal();
        }

        /// <summary>
        /// LateUpdate runs after every Update, so the frozen look is written back after anything
        /// that moved it this frame.
        /// </summary>
        private void LateUpdate()
        {
            if (!_visible)
                return;
            HoldFrozenLook();
        }

        /// <summary>
        /// Captures nothing when there is no local character or data; HoldFrozenLook then does
        /// nothing until the next Open.
        /// </summary>
        private void CaptureFrozenLook()
        {
            Character c = Character.localCharacter;
            if (c == null || c.data == null) return;
            _frozenLookValues = c.data.lookValues;
            _hasFrozenLook = true;
        }

        /// <summary>
        /// Overwrites the character's look values with the values captured at Open, keeping the
        /// camera still while the menu is up.
        /// </summary>
        private void HoldFrozenLook()
        {
            if (!_hasFrozenLook) return;
            Character c = Character.localCharacter;
            if (c == null || c.data == null) return;
            c.data.lookValues = _frozenLookValues;
        }

        // ---------------- Pause menu + cursor patches ----------------

        [HarmonyPatch(typeof(GUIManager), "UpdateWindowStatus")]
        private static class Patch_UpdateWindowStatus
        {
            /// <summary>
            /// After the game sets its window flags, forces blocking and cursor flags whenever this
            /// menu or Plugin.Instance is open.
            /// </summary>
            private static void Postfix(GUIManager __instance)
            {
                if (__instance == null) return;
                if (!IsOpen && (Plugin.Instance == null || !Plugin.Instance.IsOpen)) return;
                MenuAccess.SetMenuWindowFlags(__instance, blocking: true, showingCursor: true);
            }
        }

        [HarmonyPatch(typeof(GUIManager), "LateUpdate")]
        private static class Patch_GuiLateUpdate
        {
            /// <summary>
            /// Polls the menu hotkey once per frame after the GUI update; Toggle's frame guard
            /// stops a double toggle when a rebind finished this frame.
            /// </summary>
            private static void Postfix()
            {
                if (Plugin.Instance != null && Plugin.Instance.IsMenuHotkeyDown())
                    Toggle();
            }
        }

        [HarmonyPatch(typeof(Character), "CanDoInput")]
        private static class Patch_CanDoInput
        {
            /// <summary>
            /// Denies character input while either menu is open.
            /// </summary>
            private static void Postfix(ref bool __result)
            {
                if (IsOpen || (Plugin.Instance != null && Plugin.Instance.IsOpen))
                    __result = false;
            }
        }

        [HarmonyPatch(typeof(CursorHandler), "Update")]
        private static class Patch_CursorHandler
        {
            /// <summary>
            /// Runs after the game's cursor handling, undoing any relock or hide while either menu
            /// is open.
            /// </summary>
            private static void Postfix()
            {
                if (!IsOpen && (Plugin.Instance == null || !Plugin.Instance.IsOpen)) return;
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
        }

        [HarmonyPatch(typeof(PauseMenuMainPage), "Start")]
        private static class Patch_PauseMenuStart
        {
            /// <summary>
            /// Start and OnEnable both inject; the named-child lookup in InjectPauseButton stops a
            /// second clone.
            /// </summary>
            private static void Postfix(PauseMenuMainPage __instance)
            {
                InjectPauseButton(__instance);
            }
        }

        [HarmonyPatch(typeof(PauseMenuMainPage), "OnEnable")]
        private static class Patch_PauseMenuEnable
        {
            private static void Postfix(PauseMenuMainPage __instance)
            {
                InjectPauseButton(__instance);
            }
        }

        /// <summary>
        /// Freeze the game's input while the menu is open.
        /// </summary>
        private static void ApplyMenuInputBlock(bool block)
        {
            // Does nothing without a GUIManager; otherwise sets the blocking and cursor flags
            // together, both on or both off.
            GUIManager gui = GUIManager.instance;
            if (gui == null) return;
            MenuAccess.SetMenuWindowFlags(gui, blocking: block, showingCursor: block);
        }

    }
}
