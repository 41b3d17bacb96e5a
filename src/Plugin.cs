/*
 * Runs a hold-to-open tool belt: while the open key is held in the Airport or a Level_ scene, a
 * HUD of belt slots appears with a free cursor. Releasing the key gives the hovered slot's item
 * and removes it from the belt unless it is protected. Awake binds config, applies Harmony patches
 * and sets up the stores, menu and network helper, then polls for the item database before
 * resolving catalog and belt. Scene events rerun the scene check, which restocks on entering a new
 * valid scene and rescans for late items. Static accessors let the setup menu read and save
 * settings, with defaults before Awake sets Instance.
 */
using System;
using System.Collections;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PEAK_Tool_Belt;

[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInProcess("PEAK.exe")]
public class Plugin : BaseUnityPlugin
{
    public const string PluginGuid = "telvedex.PEAK_Tool_Belt";
    public const string PluginName = "PEAK Tool Belt";
    public const string PluginVersion = "2.0.0";
    public const byte EventCode = 165;
    public const string EventMagic = "telvedex.PEAK_Tool_Belt";
    public const int ProtocolVersion = 2;

    public ConfigEntry<KeyCode> OpenToolBelt;
    public ConfigEntry<KeyCode> MenuKey;
    public ConfigEntry<KeyCode> MenuModifier;
    public ConfigEntry<bool> RequireMenuModifier;
    public ConfigEntry<bool> ShowPauseMenuButton;
    public ConfigEntry<int> Columns;

    private Harmony _harmony;
    private bool _open;
    /// <summary>
    /// Index of the hovered visible slot, or -1 when no slot is hovered; releasing the key grants
    /// only when it is 0 or more.
    /// </summary>
    private int _selected = -1;
    /// <summary>
    /// Unscaled time of the last successful grant, used for the 0.35 second cooldown in TryGrant.
    /// </summary>
    private float _lastGrantTime;
    /// <summary>
    /// True only in the Airport scene or a scene whose name starts with Level_, as set by
    /// CheckScene.
    /// </summary>
    private bool _validScene;
    private string _sceneName = string.Empty;
    /// <summary>
    /// Cursor state saved by Open and put back by Close.
    /// </summary>
    private CursorLockMode _prevLock;
    private bool _prevCursorVisible;
    /// <summary>
    /// Look values captured on open and written back every LateUpdate while open, so the
    /// character's look values stay fixed while the mouse moves the cursor over slots.
    /// </summary>
    private Vector2 _frozenLookValues;
    private bool _hasFrozenLook;
    /// <summary>
    /// Limits the empty-belt warning to one log per stretch of empty frames; cleared once the belt
    /// has items again.
    /// </summary>
    private bool _loggedEmptyBelt;
    /// <summary>
    /// Last CanUseBelt result and when it was computed; starting the time at -1 makes the first
    /// CanUseBeltCached call recompute.
    /// </summary>
    private bool _canUseCached;
    private float _canUseCachedAt = -1f;

    public static Plugin Instance { get; private set; }
    public static ManualLogSource Log { get; private set; }

    internal bool IsOpen { get { return _open; } }
    internal int SelectedIndex { get { return _selected; } }

    private void Awake()
    {
        Instance = this;
        Log = Logger;

        OpenToolBelt = Config.Bind("General", "OpenToolBelt", KeyCode.T, "Hold to open the tool belt. Hover a slot, then release to take that item.");
        MenuKey = Config.Bind("General", "MenuKey", KeyCode.J, "Open the Tool Belt setup menu.");
        MenuModifier = Config.Bind("General", "MenuModifier", KeyCode.LeftControl, "Modifier used with MenuKey when RequireMenuModifier is on. Default LeftControl (Ctrl+J).");
        RequireMenuModifier = Config.Bind("General", "RequireMenuModifier", true, "If on, the setup menu needs MenuModifier + MenuKey (Ctrl+J). If off, MenuKey alone opens it.");
        ShowPauseMenuButton = Config.Bind("General", "ShowPauseMenuButton", false, "Show a Tool Belt button on the pause menu.");
        Columns = Config.Bind("General", "Columns", 5, "Belt slots per row.");
        // Changing the column count while the belt is open rebuilds the HUD at once.
        Columns.SettingChanged += OnColumnsChanged;

        _harmony = new Harmony(PluginGuid);
        // Applies every Harmony patch class found in this assembly.
        _harmony.PatchAll(typeof(Plugin).Assembly);

        // Both events call CheckScene, which compares against the last scene name, so a second
        // call for the same scene does not restock twice.
        SceneManager.sceneLoaded += OnSceneLoaded;
        SceneManager.activeSceneChanged += OnActiveSceneChanged;

        // These run before the first CheckScene, which can call Restock and the menu's scene hooks
        // on them.
        BeltStore.Initialize();
        BeltPresetStore.Initialize();
        ToolBeltItems.LoadLocal();
        ToolBeltMenu.EnsureCreated();
        ToolBeltNet.Ensure();

        // Handles the scene already active when the plugin loads, since sceneLoaded only fires for
        // loads after subscribing.
        CheckScene(SceneManager.GetActiveScene().name);
        StartCoroutine(WaitForItemDatabase());

        Log.LogInfo(PluginName + " v" + PluginVersion + " loaded. Open the menu with " + FormatMenuHotkey() + ".");
    }

    /// <summary>
    /// Polls every 0.25 seconds until the item database is ready, giving up after 120 counted
    /// seconds (480 polls). Then it fills the catalog, resolves belt slots, tells the menu,
    /// rebuilds an open HUD and starts a 60 second watch for items added later.
    /// </summary>
    private IEnumerator WaitForItemDatabase()
    {
        float elapsed = 0f;
        while (!ToolBeltItems.DatabaseReady())
        {
            elapsed += 0.25f;
            if (elapsed > 120f)
            {
                Log.LogError("Item database never loaded. Tool belt cannot list items.");
                yield break;
            }

            yield return new WaitForSeconds(0.25f);
        }

        ItemCatalog.TryRefresh(true);
        ToolBeltItems.RefreshResolved();
        ToolBeltMenu.OnCatalogReady();

        if (_open)
        {
            ToolBeltHud.Rebuild(_selected);
        }

        Log.LogInfo("Loaded " + ItemCatalog.Count + " live items for the Tool Belt menu. Belt resolved " + ToolBeltItems.VisibleCount + " slot(s).");
        StartCoroutine(WatchForLateItems(60f));
    }

    /// <summary>
    /// Rescans the catalog every 2 seconds for the given span (60 seconds gives 30 scans). Only
    /// when the count grew does it re-resolve the belt, refresh the menu and rebuild an open HUD. A
    /// throwing scan is ignored so the watch keeps going.
    /// </summary>
    private IEnumerator WatchForLateItems(float seconds)
    {
        float elapsed = 0f;
        while (elapsed < seconds)
        {
            yield return new WaitForSeconds(2f);
            elapsed += 2f;

            int before = ItemCatalog.Count;
            try
            {
                ItemCatalog.TryRefresh(true);
            }
            catch
            {
            }

            if (ItemCatalog.Count > before)
            {
                Log.LogInfo("Found " + (ItemCatalog.Count - before) + " more item(s) after PEAKLib/mod load (" + ItemCatalog.Count + " total).");
                ToolBeltItems.RefreshResolved();
                ToolBeltMenu.OnCatalogReady();

                if (_open)
                {
                    ToolBeltHud.Rebuild(_selected);
                }
            }
        }
    }

    /// <summary>
    /// Undoes Awake's subscriptions and patches; failures in unpatching or menu teardown are
    /// swallowed so the remaining cleanup still runs. Instance is cleared only if it still points
    /// at this plugin.
    /// </summary>
    private void OnDestroy()
    {
        if (Columns != null)
        {
            Columns.SettingChanged -= OnColumnsChanged;
        }

        SceneManager.sceneLoaded -= OnSceneLoaded;
        SceneManager.activeSceneChanged -= OnActiveSceneChanged;

        try
        {
            _harmony?.UnpatchSelf();
        }
        catch
        {
        }

        try
        {
            ToolBeltMenu.DestroyInstance();
        }
        catch
        {
        }

        ToolBeltHud.DestroyHud();

        if (Instance == this)
        {
            Instance = null;
        }
    }

    /// <summary>
    /// Decides each frame whether the belt should be open. Checks run in order: setup menu open or
    /// capturing a hotkey, invalid scene, key released, belt unusable or gameplay blocked, empty
    /// belt; each closes the belt and returns. Only the key-release case passes grantHovered, and
    /// only when a slot is hovered, so letting go of the key is what takes an item.
    /// </summary>
    private void Update()
    {
        if (ToolBeltMenu.IsOpen || ToolBeltMenu.IsListeningForHotkey)
        {
            if (_open)
            {
                Close(false);
            }
            return;
        }

        if (!_validScene)
        {
            if (_open)
            {
                Close(false);
            }
            return;
        }

        if (!IsHeld(OpenToolBelt))
        {
            if (_open)
            {
                Close(_selected >= 0);
            }
            return;
        }

        // Uses the 0.25 second cached check, since this runs every frame while the key is held.
        if (!CanUseBeltCached() || ShouldForceClose())
        {
            if (_open)
            {
                Close(false);
            }
            return;
        }

        if (ToolBeltItems.VisibleCount <= 0)
        {
            if (!_loggedEmptyBelt)
            {
                Log.LogWarning("Tool belt has no resolved items. Open the setup menu and check some, or Reset defaults.");
                _loggedEmptyBelt = true;
            }

            if (_open)
            {
                Close(false);
            }
            return;
        }

        // Clearing the flag lets the warning log again the next time the belt turns up empty.
        _loggedEmptyBelt = false;

        if (!_open)
        {
            Open();
        }
    }

    /// <summary>
    /// Reapplies the captured look values on each frame the belt is open.
    /// </summary>
    private void LateUpdate()
    {
        if (_open)
        {
            HoldFrozenLook();
        }
    }

    /// <summary>
    /// Rechecks the conditions without the cache, saves and frees the cursor, freezes look values
    /// and sets the GUIManager menu-window flags, then shows the HUD. If the HUD does not appear or
    /// throws, Close(false) undoes all of that.
    /// </summary>
    internal void Open()
    {
        if (!_validScene || !CanUseBelt() || ToolBeltItems.VisibleCount <= 0)
        {
            return;
        }

        _open = true;
        // Each opening starts with nothing hovered, so a tap and release without hovering grants
        // nothing.
        _selected = -1;
        _prevLock = Cursor.lockState;
        _prevCursorVisible = Cursor.visible;
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
        CaptureFrozenLook();

        try
        {
            MenuAccess.SetMenuWindowFlags(GUIManager.instance, true, true);
        }
        catch
        {
        }

        try
        {
            if (!ToolBeltHud.Show(_selected))
            {
                Log.LogWarning("Tool belt HUD did not appear. Vanilla inventory slots may not be ready.");
                Close(false);
                return;
            }
        }
        catch (Exception ex)
        {
            Log.LogError("Tool belt HUD failed: " + ex);
            Close(false);
            return;
        }

        Log.LogInfo("Opened tool belt (" + ToolBeltItems.VisibleCount + " item(s)). Hold " + PrettyKey(GetOpenKey()) + ", hover a slot, then release.");
    }

    /// <summary>
    /// Does nothing when already closed. The item is granted only after the HUD, cursor and menu
    /// flags have been restored.
    /// </summary>
    internal void Close(bool grantHovered)
    {
        int hovered = _selected;
        if (!_open)
        {
            return;
        }

        _open = false;
        _hasFrozenLook = false;
        ToolBeltHud.Hide();
        Cursor.lockState = _prevLock;
        Cursor.visible = _prevCursorVisible;

        try
        {
            MenuAccess.SetMenuWindowFlags(GUIManager.instance, false, false);
        }
        catch
        {
        }

        // TryGrant runs after _open is false, so none of GrantIndex's HUD rebuild happens here.
        if (grantHovered && hovered >= 0)
        {
            TryGrant(hovered);
        }
    }

    /// <summary>
    /// Any negative index clears the hover. Other indexes wrap into range: with 5 visible slots,
    /// index 7 gives (2 + 5) % 5 = 2.
    /// </summary>
    internal void SelectSlot(int index)
    {
        if (!_open)
        {
            return;
        }

        if (index < 0)
        {
            _selected = -1;
            ToolBeltHud.RefreshSelection(-1);
            return;
        }

        int count = ToolBeltItems.VisibleCount;
        if (count <= 0)
        {
            return;
        }

        _selected = (index % count + count) % count;
        ToolBeltHud.RefreshSelection(_selected);
    }

    /// <summary>
    /// Grants while keeping the belt open. On success it closes if the belt is now empty, otherwise
    /// resets an out-of-range selection to 0 and rebuilds the HUD for the shorter list.
    /// </summary>
    internal void GrantIndex(int index)
    {
        if (!_open)
        {
            return;
        }

        if (!TryGrant(index))
        {
            return;
        }

        if (ToolBeltItems.VisibleCount <= 0)
        {
            Close(false);
            return;
        }

        ClampSelection();
        ToolBeltHud.Rebuild(_selected);
    }

    /// <summary>
    /// Refuses when the belt is unusable, gameplay is blocked, the cooldown has not passed, the
    /// index has no visible entry, or ToolBeltGrant reports Failed. Any other result counts as
    /// success and starts the cooldown, but the entry is consumed only for Pocket or Hand results
    /// and only when it is not protected.
    /// </summary>
    private bool TryGrant(int index)
    {
        if (!CanUseBelt() || ShouldForceClose())
        {
            return false;
        }

        // Example: a grant at 10.00 blocks another attempt at 10.20 (0.20 < 0.35) and allows one
        // at 10.40.
        if (Time.unscaledTime - _lastGrantTime < 0.35f)
        {
            return false;
        }

        if (!ToolBeltItems.TryGetVisible(index, out BeltEntry entry))
        {
            return false;
        }

        GrantResult result = ToolBeltGrant.TryGive(entry);
        if (result == GrantResult.Failed)
        {
            return false;
        }

        _lastGrantTime = Time.unscaledTime;
        // Selection moves to the granted slot, so GrantIndex's clamp keeps it when it is still in
        // range.
        _selected = index;

        if (!entry.Protected)
        {
            if (result == GrantResult.Pocket || result == GrantResult.Hand)
            {
                ToolBeltItems.Consume(entry);
            }
        }

        return true;
    }

    /// <summary>
    /// Refills the belt and selects slot 0; an open HUD is rebuilt, a closed one is destroyed.
    /// </summary>
    internal void Restock(string reason)
    {
        ToolBeltItems.Restock();
        _selected = 0;

        if (_open)
        {
            ToolBeltHud.Rebuild(_selected);
        }
        else
        {
            ToolBeltHud.DestroyHud();
        }

        Log.LogInfo("Tool belt restocked (" + reason + ") with " + ToolBeltItems.VisibleCount + " item(s).");
    }

    /// <summary>
    /// Allowed offline and for the room's master client; other clients only when
    /// ToolBeltNet.HostModConfirmed is true. Always false outside a valid scene or before Awake.
    /// </summary>
    internal static bool CanUseBelt()
    {
        if (Instance == null || !Instance._validScene)
        {
            return false;
        }

        if (!PhotonNetwork.InRoom)
        {
            return true;
        }

        if (PhotonNetwork.IsMasterClient)
        {
            return true;
        }

        return ToolBeltNet.HostModConfirmed;
    }

    /// <summary>
    /// Reuses the last CanUseBelt result for up to 0.25 unscaled seconds; e.g. computed at 3.00,
    /// calls before 3.25 return the stored value.
    /// </summary>
    private static bool CanUseBeltCached()
    {
        if (Instance == null)
        {
            return false;
        }

        if (Time.unscaledTime - Instance._canUseCachedAt < 0.25f)
        {
            return Instance._canUseCached;
        }

        Instance._canUseCached = CanUseBelt();
        Instance._canUseCachedAt = Time.unscaledTime;
        return Instance._canUseCached;
    }

    /// <summary>
    /// Blocked while paused, during a loading screen, or when the local character is dead or fully
    /// passed out. If reading the pause or loading state throws, those checks are skipped and only
    /// the character check decides.
    /// </summary>
    internal static bool IsGameplayBlocked()
    {
        try
        {
            if (GUIManager.InPauseMenu)
            {
                return true;
            }

            if (LoadingScreenHandler.loading)
            {
                return true;
            }
        }
        catch
        {
        }

        Character character = Character.localCharacter;
        if (character != null && character.data != null)
        {
            if (character.data.dead || character.data.fullyPassedOut)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Configured columns clamped to 1..10, with 5 when the config is not bound; e.g. 0 gives 1 and
    /// 12 gives 10.
    /// </summary>
    internal static int ColumnCount()
    {
        int columns = Instance != null && Instance.Columns != null ? Instance.Columns.Value : 5;
        if (columns < 1)
        {
            return 1;
        }

        if (columns > 10)
        {
            return 10;
        }

        return columns;
    }

    /// <summary>
    /// Resets the selection to 0 when it is out of range, and also when the belt is empty.
    /// </summary>
    private void ClampSelection()
    {
        int count = ToolBeltItems.VisibleCount;
        if (count <= 0)
        {
            _selected = 0;
            return;
        }

        if (_selected < 0 || _selected >= count)
        {
            _selected = 0;
        }
    }

    private bool ShouldForceClose()
    {
        return IsGameplayBlocked();
    }

    /// <summary>
    /// False for an unbound entry or KeyCode.None, so the belt cannot open with no key set.
    /// </summary>
    private static bool IsHeld(ConfigEntry<KeyCode> entry)
    {
        return entry != null && entry.Value != KeyCode.None && Input.GetKey(entry.Value);
    }

    /// <summary>
    /// Without a local character nothing is frozen, and HoldFrozenLook does nothing until the next
    /// Open.
    /// </summary>
    private void CaptureFrozenLook()
    {
        Character character = Character.localCharacter;
        if (character == null || character.data == null)
        {
            _hasFrozenLook = false;
            return;
        }

        _frozenLookValues = character.data.lookValues;
        _hasFrozenLook = true;
    }

    private void HoldFrozenLook()
    {
        if (!_hasFrozenLook)
        {
            return;
        }

        Character character = Character.localCharacter;
        if (character == null || character.data == null)
        {
            return;
        }

        character.data.lookValues = _frozenLookValues;
    }

    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        CheckScene(scene.name);
    }

    private void OnActiveSceneChanged(Scene previous, Scene next)
    {
        CheckScene(next.name);
    }

    /// <summary>
    /// Empty scene names are ignored. Entering a valid scene restocks when coming from an invalid
    /// scene or a different scene name; leaving for an invalid scene closes an open belt without
    /// granting. The menu is told of every non-empty scene change, and in valid scenes the catalog
    /// is rescanned, the belt re-resolved and a 45 second watch for late items started.
    /// </summary>
    private void CheckScene(string sceneName)
    {
        if (string.IsNullOrEmpty(sceneName))
        {
            return;
        }

        string previousScene = _sceneName;
        bool wasValid = _validScene;
        _sceneName = sceneName;
        _validScene = sceneName == "Airport" || sceneName.StartsWith("Level_", StringComparison.Ordinal);

        if (_validScene && (!wasValid || !string.Equals(previousScene, sceneName, StringComparison.Ordinal)))
        {
            Restock(sceneName);
        }
        else if (!_validScene && _open)
        {
            Close(false);
        }

        ToolBeltMenu.OnAfterSceneLoad();

        if (!_validScene)
        {
            return;
        }

        int before = ItemCatalog.Count;
        try
        {
            ItemCatalog.TryRefresh(true);
        }
        catch
        {
        }

        if (ItemCatalog.Count > before)
        {
            Log.LogInfo("Found " + (ItemCatalog.Count - before) + " more item(s) after scene load (" + ItemCatalog.Count + " total).");
        }

        ToolBeltItems.RefreshResolved();
        ToolBeltMenu.OnCatalogReady();
        StartCoroutine(WatchForLateItems(45f));
    }

    /// <summary>
    /// Runs when the belt list changes: an open HUD is rebuilt around the current selection, a
    /// closed one is destroyed.
    /// </summary>
    internal void OnBeltListChanged()
    {
        if (_open)
        {
            ToolBeltHud.Rebuild(_selected);
            return;
        }

        ToolBeltHud.DestroyHud();
    }

    /// <summary>
    /// True on the frame the menu key goes down, with the modifier held when one is required and
    /// set. Never true while the menu is capturing a hotkey or the key is None.
    /// </summary>
    internal bool IsMenuHotkeyDown()
    {
        if (ToolBeltMenu.IsListeningForHotkey)
        {
            return false;
        }

        KeyCode key = GetMenuKey();
        if (key == KeyCode.None)
        {
            return false;
        }

        if (!GetRequireMenuModifier())
        {
            return Input.GetKeyDown(key);
        }

        KeyCode modifier = GetMenuModifier();
        if (modifier == KeyCode.None)
        {
            return Input.GetKeyDown(key);
        }

        // For Ctrl, Alt and Shift either side counts, so a LeftControl setting also accepts Right
        // Ctrl; any other modifier must match exactly.
        bool modifierHeld = Input.GetKey(modifier);
        if (modifier == KeyCode.LeftControl || modifier == KeyCode.RightControl)
        {
            modifierHeld = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        }
        else if (modifier == KeyCode.LeftAlt || modifier == KeyCode.RightAlt)
        {
            modifierHeld = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
        }
        else if (modifier == KeyCode.LeftShift || modifier == KeyCode.RightShift)
        {
            modifierHeld = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        }

        return modifierHeld && Input.GetKeyDown(key);
    }

    private void OnColumnsChanged(object sender, EventArgs args)
    {
        if (_open)
        {
            ToolBeltHud.Rebuild(_selected);
        }
    }

    /// <summary>
    /// Reads false until Awake has bound the setting.
    /// </summary>
    public static bool GetShowPauseMenuButton()
    {
        return Instance != null && Instance.ShowPauseMenuButton != null && Instance.ShowPauseMenuButton.Value;
    }

    /// <summary>
    /// Setters change nothing before Awake and save the config file right away.
    /// </summary>
    public static void SetShowPauseMenuButton(bool enabled)
    {
        if (Instance == null || Instance.ShowPauseMenuButton == null)
        {
            return;
        }

        Instance.ShowPauseMenuButton.Value = enabled;
        Instance.Config.Save();
    }

    public static KeyCode GetMenuKey()
    {
        if (Instance == null || Instance.MenuKey == null)
        {
            return KeyCode.J;
        }

        return Instance.MenuKey.Value;
    }

    public static KeyCode GetMenuModifier()
    {
        if (Instance == null || Instance.MenuModifier == null)
        {
            return KeyCode.LeftControl;
        }

        return Instance.MenuModifier.Value;
    }

    /// <summary>
    /// KeyCode.None is refused, so the menu key can never be cleared.
    /// </summary>
    public static void SetMenuKey(KeyCode key)
    {
        if (Instance == null || Instance.MenuKey == null || key == KeyCode.None)
        {
            return;
        }

        Instance.MenuKey.Value = key;
        Instance.Config.Save();
    }

    /// <summary>
    /// Unlike the menu key, None is accepted here; IsMenuHotkeyDown then treats the menu key alone
    /// as enough.
    /// </summary>
    public static void SetMenuModifier(KeyCode key)
    {
        if (Instance == null || Instance.MenuModifier == null)
        {
            return;
        }

        Instance.MenuModifier.Value = key;
        Instance.Config.Save();
    }

    /// <summary>
    /// Defaults to true before Awake, matching the bound default.
    /// </summary>
    public static bool GetRequireMenuModifier()
    {
        return Instance == null || Instance.RequireMenuModifier == null || Instance.RequireMenuModifier.Value;
    }

    public static void SetRequireMenuModifier(bool enabled)
    {
        if (Instance == null || Instance.RequireMenuModifier == null)
        {
            return;
        }

        Instance.RequireMenuModifier.Value = enabled;
        Instance.Config.Save();
    }

    public static KeyCode GetOpenKey()
    {
        return Get(Instance != null ? Instance.OpenToolBelt : null, KeyCode.T);
    }

    public static void SetOpenKey(KeyCode key)
    {
        Set(Instance != null ? Instance.OpenToolBelt : null, key);
    }

    public static void SetColumns(int columns)
    {
        if (Instance == null || Instance.Columns == null)
        {
            return;
        }

        // Clamped to the same 1..10 range ColumnCount applies when reading.
        Instance.Columns.Value = Mathf.Clamp(columns, 1, 10);
        Instance.Config.Save();
    }

    /// <summary>
    /// With the defaults this gives Left Ctrl + J; without a required and set modifier, only the
    /// key name.
    /// </summary>
    public static string FormatMenuHotkey()
    {
        KeyCode key = GetMenuKey();
        if (!GetRequireMenuModifier())
        {
            return PrettyKey(key);
        }

        KeyCode modifier = GetMenuModifier();
        if (modifier == KeyCode.None)
        {
            return PrettyKey(key);
        }

        return PrettyKey(modifier) + " + " + PrettyKey(key);
    }

    /// <summary>
    /// Common keys get fixed names. Otherwise top-row digits drop the Alpha prefix (Alpha5 becomes
    /// 5), keypad keys become Num plus the rest (Keypad5 becomes Num 5), and any other key uses its
    /// enum name.
    /// </summary>
    public static string PrettyKey(KeyCode key)
    {
        switch (key)
        {
            case KeyCode.None:
                return "None";
            case KeyCode.LeftControl:
                return "Left Ctrl";
            case KeyCode.RightControl:
                return "Right Ctrl";
            case KeyCode.LeftAlt:
                return "Left Alt";
            case KeyCode.RightAlt:
                return "Right Alt";
            case KeyCode.LeftShift:
                return "Left Shift";
            case KeyCode.RightShift:
                return "Right Shift";
            case KeyCode.LeftCommand:
                return "Left Cmd";
            case KeyCode.RightCommand:
                return "Right Cmd";
            case KeyCode.Return:
                return "Enter";
            case KeyCode.Escape:
                return "Esc";
            case KeyCode.Backspace:
                return "Backspace";
            case KeyCode.Delete:
                return "Delete";
            case KeyCode.Space:
                return "Space";
            case KeyCode.RightBracket:
                return "]";
            case KeyCode.LeftBracket:
                return "[";
            case KeyCode.Equals:
                return "=";
            case KeyCode.Minus:
                return "-";
            default:
                string name = key.ToString();
                // The length check limits this to Alpha0 through Alpha9.
                if (name.StartsWith("Alpha", StringComparison.Ordinal) && name.Length == 6)
                {
                    return name.Substring(5);
                }

                if (name.StartsWith("Keypad", StringComparison.Ordinal))
                {
                    return "Num " + name.Substring("Keypad".Length);
                }

                return name;
        }
    }

    private static KeyCode Get(ConfigEntry<KeyCode> entry, KeyCode fallback)
    {
        if (entry == null)
        {
            return fallback;
        }

        return entry.Value;
    }

    /// <summary>
    /// Ignores None and a missing entry or plugin; otherwise stores the key and saves the config.
    /// </summary>
    private static void Set(ConfigEntry<KeyCode> entry, KeyCode key)
    {
        if (entry == null || key == KeyCode.None || Instance == null)
        {
            return;
        }

        entry.Value = key;
        Instance.Config.Save();
    }
}
