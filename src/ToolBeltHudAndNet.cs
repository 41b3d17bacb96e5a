/*
 * Builds a tool hotbar on the game's HUD canvas by cloning an existing inventory slot widget, and
 * keeps the belt's picks in step between the room's master client and the other players over
 * Photon. ToolBeltHud creates one root under the HUD canvas when first needed. On each Rebuild it
 * destroys the old slots, clones the donor slot once for each visible entry, lays the clones out
 * in a grid and lifts the grid above the donor's top edge. ToolBeltSlotPointer passes hover and
 * click on each clone to Plugin.Instance by slot index. ToolBeltNet has the master broadcast its
 * local picks as a tagged object array, while other clients request them, retry, and accept only
 * payloads sent by the current master.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PEAK_Tool_Belt;

/// <summary>
/// Vanilla-style hotbar for tools. Width follows the configured tool count and slots
/// wrap into rows at the configured column count.
/// </summary>
internal static class ToolBeltHud
{
    /// <summary>
    /// Created once by EnsureRoot and kept until DestroyHud; every slot clone is its child, so its
    /// position and active state move and hide the whole belt.
    /// </summary>
    private static RectTransform _root;
    /// <summary>
    /// Views in entry order, rebuilt from scratch by each Rebuild; RefreshSelection matches the
    /// selected value against positions in this list.
    /// </summary>
    private static readonly List<SlotView> _slots = new List<SlotView>();
    /// <summary>
    /// -1 means nothing is selected; Hide and ClearSlots both reset it.
    /// </summary>
    private static int _selected = -1;
    /// <summary>
    /// Limits the not-ready warnings to one log line per wait; EnsureRoot clears it once a root has
    /// been made.
    /// </summary>
    private static bool _loggedMissingHud;
    private static bool _loggedLayout;
    /// <summary>
    /// Last size used for slots; DonorSize falls back to it when the donor's rect is out of range.
    /// </summary>
    private static Vector2 _cachedSlotSize = new Vector2(72, 72);

    /// <summary>
    /// Per-clone references copied from its InventoryItemUI so selection changes need no lookups;
    /// BaseSize is the unselected size that selection scales, and FakeSlot belongs only to this
    /// view and feeds the clone's SetItem.
    /// </summary>
    private sealed class SlotView
    {
        public int Index;
        public InventoryItemUI Ui;
        public RectTransform Rect;
        public Vector2 BaseSize;
        public ItemSlot FakeSlot;
        public string DisplayName;
        public Image Fill;
        public Image Outline;
        public Image SelectedIcon;
        public TextMeshProUGUI NameText;
    }

    /// <summary>
    /// Returns true only when a root exists and at least one slot was built; with no donor or no
    /// visible entries, the root is still activated but the result is false.
    /// </summary>
    public static bool Show(int selected)
    {
        if (!EnsureRoot()) return false;
        _root.gameObject.SetActive(true);
        Rebuild(selected);
        return _root != null && _slots.Count > 0;
    }

    /// <summary>
    /// Keeps the clones alive; the next Show rebuilds them anyway.
    /// </summary>
    public static void Hide()
    {
        if (_root != null) _root.gameObject.SetActive(false);
        _selected = -1;
    }

    /// <summary>
    /// Grid maths, for example 6 entries, 4 columns and 72px slots: gap = max(6, 5.76) = 6, rows =
    /// 2, width = 4*72+3*6 = 306, height = 2*72+6 = 150. Width uses the column count rather than
    /// the entry count, so a short last row leaves empty space on the right.
    /// </summary>
    public static void Rebuild(int selected)
    {
        if (!EnsureRoot()) return;
        ClearSlots();

        var donor = GetDonor();
        if (donor == null) return;

        var entries = ToolBeltItems.Visible;
        int columns = Plugin.ColumnCount();
        int count = entries.Count;
        int rows = count <= 0 ? 0 : Mathf.CeilToInt(count / (float)columns);
        var slotSize = DonorSize(donor);
        _cachedSlotSize = slotSize;
        float gap = Mathf.Max(6f, slotSize.x * 0.08f);
        float width = columns * slotSize.x + Mathf.Max(0, columns - 1) * gap;
        float height = rows * slotSize.y + Mathf.Max(0, rows - 1) * gap;

        _root.sizeDelta = new Vector2(width, height);

        for (int i = 0; i < count; i++)
        {
            int row = i / columns;
            int col = i % columns;
            float x = -width * 0.5f + slotSize.x * 0.5f + col * (slotSize.x + gap);
            // Slot centres are measured up from the root's bottom edge; (rows - 1 - row) puts
            // entry 0 in the top row. In the example, row 0 sits at y = 36+78 = 114 and row 1 at y
            // = 36, and entry 5 (row 1, col 1) lands at x = -153+36+78 = -39.
            float y = slotSize.y * 0.5f + (rows - 1 - row) * (slotSize.y + gap);

            var view = CreateSlot(donor, i, entries[i], new Vector2(x, y), slotSize);
            // A donor without an InventoryItemUI makes CreateSlot return null, and that entry gets
            // no view.
            if (view != null) _slots.Add(view);
        }

        // Placement runs after all clones exist. Selection is applied last, so it overrides the
        // idle state each new slot starts in.
        PlaceAboveHotbar(donor, slotSize);
        RefreshSelection(selected);
        LogLayout(donor, slotSize, count);
    }

    /// <summary>
    /// Any value outside 0..Count-1, such as -1, leaves every slot unselected.
    /// </summary>
    public static void RefreshSelection(int selected)
    {
        _selected = selected;
        for (int v = 0; v < _slots.Count; v++)
            ApplySelected(_slots[v], v == selected);
    }

    /// <summary>
    /// After this, the next EnsureRoot builds a fresh root.
    /// </summary>
    public static void DestroyHud()
    {
        ClearSlots();
        if (_root != null)
        {
            UnityEngine.Object.Destroy(_root.gameObject);
            _root = null;
        }
    }

    /// <summary>
    /// Needs both the HUD canvas and a donor slot before it creates anything. The root uses a
    /// bottom-centre anchor and pivot, so anchoredPosition.y is the gap from the canvas bottom to
    /// the belt's bottom edge. It starts inactive until Show enables it.
    /// </summary>
    private static bool EnsureRoot()
    {
        if (_root != null) return true;

        var gui = GUIManager.instance;
        if (gui == null || gui.hudCanvas == null)
        {
            if (!_loggedMissingHud) { Plugin.Log.LogWarning("Vanilla HUD is not ready yet."); _loggedMissingHud = true; }
            return false;
        }

        if (GetDonor() == null)
        {
            if (!_loggedMissingHud) { Plugin.Log.LogWarning("Vanilla inventory slots are not ready yet."); _loggedMissingHud = true; }
            return false;
        }

        var go = new GameObject("ToolBeltHud", typeof(RectTransform));
        _root = go.GetComponent<RectTransform>();
        _root.SetParent(gui.hudCanvas.transform, false);
        _root.anchorMin = new Vector2(0.5f, 0f);
        _root.anchorMax = new Vector2(0.5f, 0f);
        _root.pivot = new Vector2(0.5f, 0f);
        // Starting height only; PlaceAboveHotbar replaces it on every Rebuild.
        _root.anchoredPosition = new Vector2(0f, 180f);
        _root.localScale = Vector3.one;
        // Last sibling draws over the other HUD children.
        _root.SetAsLastSibling();
        go.SetActive(false);

        _loggedMissingHud = false;
        return true;
    }

    // ----- spawn ------------------------------------------------------------

    private static SlotView CreateSlot(InventoryItemUI donor, int index, BeltEntry entry, Vector2 anchored, Vector2 size)
    {
        // Cloning the vanilla slot keeps its visuals; passing false places the clone in the root's
        // local space instead of keeping the donor's world position.
        var clone = UnityEngine.Object.Instantiate(donor.gameObject, _root, false);
        clone.name = $"ToolBeltSlot_{index}";
        clone.SetActive(true);

        var rt = clone.GetComponent<RectTransform>();
        // Anchored to the root's bottom middle with a centred pivot, so anchoredPosition is the
        // slot centre computed in Rebuild.
        rt.anchorMin = new Vector2(0.5f, 0f);
        rt.anchorMax = new Vector2(0.5f, 0f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.anchoredPosition = anchored;
        rt.sizeDelta = size;
        rt.localScale = Vector3.one;

        var ui = clone.GetComponent<InventoryItemUI>();
        if (ui == null)
        {
            UnityEngine.Object.Destroy(clone);
            return null;
        }

        // Cleared so the clone acts as a plain item slot, and its starting size matches the grid
        // size instead of the donor's.
        ui.isBackpack = false;
        ui.isTemporarySlot = false;
        ui.rectTransform = rt;
        ui.startingSizeDelta = size;

        if (ui.backpackFilledSlotsObject != null) ui.backpackFilledSlotsObject.SetActive(false);
        if (ui.fuelBar != null) ui.fuelBar.SetActive(false);

        // ignoreLayout stops any layout group from overriding the manual position. The hit target
        // is added after the stripping, so it is not hidden by it.
        StripVanillaLayout(clone);
        StripHotbarChrome(clone, ui);
        EnsureHitTarget(clone);

        // A pointer component that came along with the clone is reused instead of duplicated; its
        // Index is what hover and click report.
        var pointer = clone.GetComponent<ToolBeltSlotPointer>();
        if (pointer == null) pointer = clone.AddComponent<ToolBeltSlotPointer>();
        pointer.Index = index;

        var view = new SlotView
        {
            Index = index,
            Ui = ui,
            Rect = rt,
            BaseSize = size,
            FakeSlot = new ItemSlot(0)
        };
        view.DisplayName = entry != null ? entry.DisplayName : string.Empty;
        view.Fill = ui.fill;
        view.Outline = ui.outline;
        view.SelectedIcon = ui.selectedSlotIcon;
        view.NameText = ui.nameText;
        // Every new slot starts idle; Rebuild later highlights the selected one through
        // RefreshSelection.
        BindItem(view, entry);
        ApplySelected(view, false);
        return view;
    }

    /// <summary>Uses the same isBackpack=false SetItem path as the vanilla backpack bar.</summary>
    private static void BindItem(SlotView view, BeltEntry entry)
    {
        // With no entry or prefab, the slot is cleared to empty. Otherwise the prefab goes both
        // onto the UI fields and into FakeSlot, then through the UI's SetItem. ForceIcon and the
        // idle chrome run after SetItem, so their settings are the last ones written.
        if (view == null || view.Ui == null) return;
        if (entry == null || entry.Prefab == null)
        {
            view.Ui.Clear();
            RestoreIdleChrome(view);
            return;
        }

        view.DisplayName = entry.DisplayName;
        if (view.NameText != null) view.NameText.text = entry.DisplayName;
        view.Ui._itemPrefab = entry.Prefab;
        view.Ui._itemData = null;
        // If SetItem throws, the slot's prefab and data fields are assigned directly, so the UI's
        // SetItem still receives the prefab.
        try { view.FakeSlot.SetItem(entry.Prefab, null); }
        catch { view.FakeSlot.prefab = entry.Prefab; view.FakeSlot.data = null; }
        view.Ui.SetItem(view.FakeSlot);
        ForceIcon(view, entry);
        RestoreIdleChrome(view);
    }

    /// <summary>
    /// Forces the cloned slot icon from prefab.UIData and keeps its hotbar-style label.
    /// </summary>
    private static void ForceIcon(SlotView view, BeltEntry entry)
    {
        var ui = view.Ui;
        if (ui == null || entry == null || entry.Prefab == null) return;

        // Errors from the icon lookup are swallowed, so texture stays null and the icon keeps
        // whatever texture it already had.
        Texture texture = null;
        try
        {
            if (entry.Prefab.UIData != null)
                texture = entry.Prefab.UIData.GetIcon();
        }
        catch { }

        if (ui.icon != null)
        {
            if (texture != null) ui.icon.texture = texture;
            // The icon is shown only when some texture ends up on it, either new or existing.
            ui.icon.enabled = ui.icon.texture != null;
            ui.icon.color = Color.white;
            ui.icon.transform.localScale = Vector3.one;
            // Not a raycast target, so pointer events fall through to the ToolBeltHit image.
            ui.icon.raycastTarget = false;
        }

        if (view.NameText != null)
        {
            view.NameText.text = entry.DisplayName;
            view.NameText.gameObject.SetActive(true);
            view.NameText.enabled = false; // hidden until hover, like other hotbar slots
            view.NameText.overflowMode = TextOverflowModes.Overflow;
            view.NameText.raycastTarget = false;
        }
    }

    /// <summary>Idle slot chrome: ring visible, dark fill and held highlight off.</summary>
    private static void RestoreIdleChrome(SlotView view)
    {
        // Outline on; fill and selected highlight off, whatever the slot showed after SetItem.
        if (view == null) return;
        if (view.Outline != null) view.Outline.enabled = true;
        if (view.Fill != null) view.Fill.enabled = false;
        if (view.SelectedIcon != null) view.SelectedIcon.enabled = false;
    }

    /// <summary>
    /// A selected slot gets its fill, highlight, visible label and 1.2x size (72 becomes 86.4). An
    /// unselected slot returns to BaseSize. startingSizeDelta always stays at the unscaled size.
    /// </summary>
    private static void ApplySelected(SlotView view, bool selected)
    {
        if (view == null) return;
        if (view.Outline != null) view.Outline.enabled = true;
        if (view.Fill != null) view.Fill.enabled = selected;
        if (view.SelectedIcon != null) view.SelectedIcon.enabled = selected;
        if (view.NameText != null)
        {
            if (!string.IsNullOrEmpty(view.DisplayName)) view.NameText.text = view.DisplayName;
            view.NameText.gameObject.SetActive(true);
            // The label is enabled only when selected and non-empty, so hover shows a name and
            // idle slots show none.
            view.NameText.enabled = selected && !string.IsNullOrEmpty(view.NameText.text);
            view.NameText.raycastTarget = false;
        }
        if (view.Rect != null)
        {
            view.Rect.sizeDelta = selected ? view.BaseSize * 1.2f : view.BaseSize;
            if (view.Ui != null) view.Ui.startingSizeDelta = view.BaseSize;
        }
    }

    /// <summary>
    /// Takes the midpoint of the donor's top edge (GetWorldCorners gives top-left at 1 and
    /// top-right at 2) and converts it world to screen to canvas-local. Subtracting rect.yMin turns
    /// that into a height above the canvas bottom, which matches the root's bottom anchor. pad is
    /// added on top, e.g. max(24, 72*0.35=25.2) = 25.2. If the conversion fails, y stays 180.
    /// </summary>
    private static void PlaceAboveHotbar(InventoryItemUI donor, Vector2 slotSize)
    {
        if (_root == null) return;
        float pad = Mathf.Max(24f, slotSize.y * 0.35f);
        float y = 180f;

        var canvasRt = GUIManager.instance != null && GUIManager.instance.hudCanvas != null
            ? GUIManager.instance.hudCanvas.transform as RectTransform
            : null;

        if (donor != null && donor.rectTransform != null && canvasRt != null)
        {
            var corners = new Vector3[4];
            donor.rectTransform.GetWorldCorners(corners);
            var cam = CanvasCamera(canvasRt);
            var topScreen = RectTransformUtility.WorldToScreenPoint(cam, (corners[1] + corners[2]) * 0.5f);
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRt, topScreen, cam, out var local))
                y = local.y - canvasRt.rect.yMin + pad;
        }

        // The result is clamped to [120, max(120, canvas height - 80)], e.g. 120..1000 on a
        // 1080-high canvas, or 120..400 with no canvas.
        const float minY = 120f;
        float maxY = canvasRt != null ? Mathf.Max(minY, canvasRt.rect.height - 80f) : 400f;
        y = Mathf.Clamp(y, minY, maxY);
        _root.localScale = Vector3.one;
        _root.anchoredPosition = new Vector2(0f, y);
    }

    /// <summary>
    /// Screen-space overlay canvases need a null camera for RectTransformUtility; other modes use
    /// the canvas camera, falling back to Camera.main.
    /// </summary>
    private static Camera CanvasCamera(RectTransform canvasRt)
    {
        var canvas = canvasRt != null ? canvasRt.GetComponent<Canvas>() : null;
        if (canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay) return null;
        return canvas.worldCamera != null ? canvas.worldCamera : Camera.main;
    }

    /// <summary>
    /// ClearSlots resets the flag at the start of every Rebuild, so each Rebuild that reaches the
    /// end logs one line; the flag only stops repeats in between.
    /// </summary>
    private static void LogLayout(InventoryItemUI donor, Vector2 size, int count)
    {
        if (_loggedLayout || _root == null) return;
        _loggedLayout = true;
        Plugin.Log.LogInfo(
            $"Tool belt HUD: {count} slots, size={size.x:0}x{size.y:0}, pos={_root.anchoredPosition}, donor={(donor != null ? donor.name : "none")}");
    }

    /// <summary>
    /// Returns the first non-null entry of gui.items; if there is none, it returns temporaryItem,
    /// which may itself be null.
    /// </summary>
    private static InventoryItemUI GetDonor()
    {
        var gui = GUIManager.instance;
        if (gui == null || gui.items == null) return null;
        for (int i = 0; i < gui.items.Length; i++)
            if (gui.items[i] != null) return gui.items[i];
        return gui.temporaryItem;
    }

    /// <summary>
    /// The donor's rect is used only when both sides are within 24..160, e.g. a 0x0 rect before
    /// layout is rejected. The cached size is the fallback when its width is at least 24; otherwise
    /// 72x72 is used.
    /// </summary>
    private static Vector2 DonorSize(InventoryItemUI donor)
    {
        var size = _cachedSlotSize.x >= 24f ? _cachedSlotSize : new Vector2(72f, 72f);
        if (donor != null && donor.rectTransform != null)
        {
            var rect = donor.rectTransform.rect.size;
            if (rect.x >= 24f && rect.x <= 160f && rect.y >= 24f && rect.y <= 160f)
                size = rect;
        }
        return size;
    }

    // ----- clone layout / chrome -------------------------------------------

    private static void StripVanillaLayout(GameObject clone)
    {
        var layout = clone.GetComponent<LayoutElement>();
        if (layout != null) layout.ignoreLayout = true;
    }

    /// <summary>
    /// Hides every TextMeshPro text under the clone except the name label, inactive ones included.
    /// It then hides direct children (not deeper ones) whose names contain any of the listed words,
    /// compared case-insensitively.
    /// </summary>
    private static void StripHotbarChrome(GameObject clone, InventoryItemUI ui)
    {
        if (clone == null) return;

        foreach (var text in clone.GetComponentsInChildren<TextMeshProUGUI>(true))
        {
            if (text == null || text == ui.nameText) continue;
            text.enabled = false;
            text.gameObject.SetActive(false);
        }

        for (int c = 0; c < clone.transform.childCount; c++)
        {
            var child = clone.transform.GetChild(c);
            if (child == null) continue;
            string name = child.name ?? string.Empty;
            if (name.IndexOf("key", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("bind", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("prompt", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("hotkey", StringComparison.OrdinalIgnoreCase) >= 0 ||
                name.IndexOf("shortcut", StringComparison.OrdinalIgnoreCase) >= 0)
                child.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Stretches a nearly transparent image over the whole slot as the first sibling, so it draws
    /// behind the slot visuals and gives the full slot area a raycast target. An existing
    /// ToolBeltHit child is reused and reset instead of duplicated.
    /// </summary>
    private static void EnsureHitTarget(GameObject clone)
    {
        var existing = clone.transform.Find("ToolBeltHit");
        var go = existing != null ? existing.gameObject : new GameObject("ToolBeltHit", typeof(RectTransform), typeof(Image));
        var rt = go.GetComponent<RectTransform>();
        rt.SetParent(clone.transform, false);
        rt.SetAsFirstSibling();
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
        var img = go.GetComponent<Image>();
        img.color = new Color(1f, 1f, 1f, 0.001f);
        img.raycastTarget = true;
    }

    /// <summary>
    /// Unity's Destroy is deferred to the end of the frame, so old clones still exist beside the
    /// new ones for the rest of the frame in which Rebuild runs.
    /// </summary>
    private static void ClearSlots()
    {
        for (int i = 0; i < _slots.Count; i++)
            if (_slots[i] != null && _slots[i].Ui != null)
                UnityEngine.Object.Destroy(_slots[i].Ui.gameObject);
        _slots.Clear();
        _selected = -1;
        _loggedLayout = false;
    }
}

/// <summary>
/// Index is set by CreateSlot. Hover selects the slot, leaving sends -1 to clear the selection, and
/// click selects and then grants the same index.
/// </summary>
internal sealed class ToolBeltSlotPointer : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
{
    public int Index;

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (Plugin.Instance != null) Plugin.Instance.SelectSlot(Index);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (Plugin.Instance != null) Plugin.Instance.SelectSlot(-1);
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        if (Plugin.Instance == null) return;
        Plugin.Instance.SelectSlot(Index);
        Plugin.Instance.GrantIndex(Index);
    }
}

// ---------------------------------------------------------------------------
// Networking
// ---------------------------------------------------------------------------

internal sealed class ToolBeltNet : MonoBehaviourPunCallbacks, Photon.Realtime.IOnEventCallback
{
    /// <summary>
    /// Single instance, created by Ensure.
    /// </summary>
    internal static ToolBeltNet Instance { get; private set; }

    /// <summary>
    /// Set when this client is master or has received a config from the current master. Cleared on
    /// leaving the room and when another player becomes master.
    /// </summary>
    internal static bool HostModConfirmed;

    /// <summary>
    /// True only in a room, as a non-master, with a confirmed host; any exception while querying
    /// Photon yields false.
    /// </summary>
    internal static bool HostControlsConfig
    {
        get
        {
            try { return PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient && HostModConfirmed; }
            catch { return false; }
        }
    }

    /// <summary>
    /// Every payload starts with [ModId, NetVersion, sub]; OnEvent drops events whose tag or
    /// version differ.
    /// </summary>
    private const byte EventCode = Plugin.EventCode;
    private const string ModId = Plugin.EventMagic;
    private const int NetVersion = Plugin.ProtocolVersion;
    private const byte SubConfig = 1;
    private const byte SubConfigRequest = 2;
    /// <summary>
    /// Restarted by ScheduleBroadcast so that rapid changes send a single broadcast.
    /// </summary>
    private Coroutine _debounce;
    private Coroutine _hostSyncWatch;
    /// <summary>
    /// True while a host payload is being applied, so the OnLocalSettingChanged calls it causes do
    /// not trigger a broadcast.
    /// </summary>
    private bool _syncingFromNet;
    /// <summary>
    /// A client retries every 2 seconds and gives up after 12.
    /// </summary>
    private const float HostSyncTimeoutSeconds = 12f;
    private const float HostSyncRetrySeconds = 2f;

    /// <summary>
    /// The object survives scene loads. If the game is already in a room, the join handling runs
    /// now, since OnJoinedRoom has already passed.
    /// </summary>
    internal static void Ensure()
    {
        if (Instance != null) return;
        var go = new GameObject("PEAKToolBelt_Net");
        DontDestroyOnLoad(go);
        Instance = go.AddComponent<ToolBeltNet>();
        try { if (PhotonNetwork.InRoom) Instance.HandleJoinedRoom(); } catch { }
    }

    /// <summary>
    /// Registration is what routes raised events to OnEvent.
    /// </summary>
    public override void OnEnable() { base.OnEnable(); PhotonNetwork.AddCallbackTarget(this); }
    public override void OnDisable() { PhotonNetwork.RemoveCallbackTarget(this); base.OnDisable(); }

    public override void OnJoinedRoom() { HandleJoinedRoom(); }

    public override void OnLeftRoom()
    {
        StopHostSyncWatch();
        HostModConfirmed = false;
        BeltStore.ClearHost();
    }

    /// <summary>
    /// A client that becomes master drops any host data, reloads its own picks and broadcasts them.
    /// Any other client waits for the new master's config and restarts the retry watch.
    /// </summary>
    public override void OnMasterClientSwitched(Photon.Realtime.Player newMasterClient)
    {
        if (PhotonNetwork.IsMasterClient)
        {
            HostModConfirmed = true;
            BeltStore.ClearHost();
            ToolBeltItems.LoadLocal();
            BroadcastNow();
            StopHostSyncWatch();
        }
        else
        {
            HostModConfirmed = false;
            RequestHostSync();
            RestartHostSyncWatch();
        }
    }

    /// <summary>
    /// The 0.5s delay comes before the send. The broadcast goes to all other players, so existing
    /// clients receive the config again too.
    /// </summary>
    public override void OnPlayerEnteredRoom(Photon.Realtime.Player newPlayer)
    {
        if (PhotonNetwork.IsMasterClient) StartCoroutine(BroadcastAfterDelay(0.5f));
    }

    /// <summary>
    /// Requests are answered only by the master. Config payloads are applied only on non-master
    /// clients and only when the sender's actor number equals the current master's.
    /// </summary>
    public void OnEvent(ExitGames.Client.Photon.EventData photonEvent)
    {
        if (photonEvent == null || photonEvent.Code != EventCode) return;
        var arr = photonEvent.CustomData as object[];
        if (arr == null || arr.Length < 3) return;
        if (!(arr[0] is string mod) || mod != ModId) return;
        if (ToInt(arr[1]) != NetVersion) return;
        byte sub = ToByte(arr[2]);

        if (sub == SubConfigRequest)
        {
            if (PhotonNetwork.IsMasterClient)
                BroadcastNow();
            return;
        }

        if (sub != SubConfig) return;
        if (PhotonNetwork.IsMasterClient) return;
        var master = PhotonNetwork.MasterClient;
        if (master == null || photonEvent.Sender != master.ActorNumber) return;

        try
        {
            _syncingFromNet = true;
            StopHostSyncWatch();
            HostModConfirmed = true;
            BeltStore.ApplyHost(ReadPicks(arr));
            Plugin.Log.LogInfo("Host tool belt config applied.");
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Host config sync failed: {e.Message}");
        }
        finally
        {
            _syncingFromNet = false;
        }
    }

    internal static void OnLocalSettingChanged()
    {
        if (Instance != null && Instance._syncingFromNet) return;
        ScheduleBroadcast();
    }

    /// <summary>
    /// Parallel arrays at positions 3..6 (ids, protected flags, prefab names, counts), where index
    /// i describes the same pick; null names become empty strings and counts are clamped.
    /// </summary>
    internal static object[] BuildConfigPayload()
    {
        var local = BeltStore.SnapshotLocal();
        int n = local.Count;
        var ids = new int[n];
        var prot = new bool[n];
        var names = new string[n];
        var counts = new int[n];
        for (int i = 0; i < n; i++)
        {
            ids[i] = local[i].ItemId;
            prot[i] = local[i].Protected;
            names[i] = local[i].PrefabName ?? string.Empty;
            counts[i] = BeltStore.ClampCount(local[i].Count);
        }
        return new object[] { ModId, NetVersion, SubConfig, ids, prot, names, counts };
    }

    /// <summary>
    /// Needs at least six elements; the counts array is read only when a seventh exists, otherwise
    /// every count is 1. Ids outside 1..65535 leave ItemId at its default, and short flag or name
    /// arrays leave those fields unset.
    /// </summary>
    private static List<BeltPick> ReadPicks(object[] arr)
    {
        var list = new List<BeltPick>();
        if (arr == null || arr.Length < 6) return list;
        var ids = arr[3] as int[];
        var prot = arr[4] as bool[];
        var names = arr[5] as string[];
        var counts = arr.Length >= 7 ? arr[6] as int[] : null;
        if (ids == null) return list;
        for (int i = 0; i < ids.Length; i++)
        {
            var pick = new BeltPick();
            if (ids[i] > 0 && ids[i] <= ushort.MaxValue) pick.ItemId = (ushort)ids[i];
            if (prot != null && i < prot.Length) pick.Protected = prot[i];
            if (names != null && i < names.Length) pick.PrefabName = names[i];
            pick.Count = counts != null && i < counts.Length ? BeltStore.ClampCount(counts[i]) : 1;
            list.Add(pick);
        }
        return list;
    }

    /// <summary>
    /// Only the master in a room schedules a broadcast. Each call restarts the 0.25s timer, so a
    /// burst of changes sends one payload 0.25s after the last change.
    /// </summary>
    private static void ScheduleBroadcast()
    {
        if (Instance == null || !PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
        if (Instance._debounce != null) Instance.StopCoroutine(Instance._debounce);
        Instance._debounce = Instance.StartCoroutine(Instance.DebounceBroadcast());
    }

    /// <summary>
    /// The master treats its own picks as the config and sends them. Other clients mark the host
    /// unconfirmed, ask for its config and start the retry watch.
    /// </summary>
    private void HandleJoinedRoom()
    {
        if (PhotonNetwork.IsMasterClient)
        {
            HostModConfirmed = true;
            BeltStore.ClearHost();
            ToolBeltItems.LoadLocal();
            BroadcastNow();
            StopHostSyncWatch();
            return;
        }

        HostModConfirmed = false;
        RequestHostSync();
        RestartHostSyncWatch();
    }

    /// <summary>
    /// Sent reliably to the master only.
    /// </summary>
    private static void RequestHostSync()
    {
        if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient) return;
        PhotonNetwork.RaiseEvent(EventCode,
            new object[] { ModId, NetVersion, SubConfigRequest },
            new Photon.Realtime.RaiseEventOptions { Receivers = Photon.Realtime.ReceiverGroup.MasterClient },
            ExitGames.Client.Photon.SendOptions.SendReliable);
    }

    private void RestartHostSyncWatch()
    {
        StopHostSyncWatch();
        if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient) return;
        _hostSyncWatch = StartCoroutine(WatchForHostSync());
    }

    private void StopHostSyncWatch()
    {
        if (_hostSyncWatch == null) return;
        StopCoroutine(_hostSyncWatch);
        _hostSyncWatch = null;
    }

    /// <summary>
    /// Uses unscaled time, so time-scale changes do not stretch it. After the initial request,
    /// retries fire near 2, 4, 6, 8 and 10 seconds. The watch stops early when leaving the room,
    /// becoming master or receiving a config.
    /// </summary>
    private IEnumerator WatchForHostSync()
    {
        float elapsed = 0f;
        float nextRetry = HostSyncRetrySeconds;
        while (elapsed < HostSyncTimeoutSeconds)
        {
            if (!PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient || HostModConfirmed) yield break;
            elapsed += Time.unscaledDeltaTime;
            if (elapsed >= nextRetry)
            {
                RequestHostSync();
                nextRetry += HostSyncRetrySeconds;
            }
            yield return null;
        }

        if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient && !HostModConfirmed)
            Plugin.Log.LogWarning("Host does not appear to have PEAK Tool Belt — belt disabled.");
        _hostSyncWatch = null;
    }

    private IEnumerator DebounceBroadcast()
    {
        yield return new WaitForSeconds(0.25f);
        BroadcastNow();
        _debounce = null;
    }

    private IEnumerator BroadcastAfterDelay(float seconds)
    {
        yield return new WaitForSeconds(seconds);
        BroadcastNow();
    }

    /// <summary>
    /// Sent to the other players only, so the master never receives its own payload.
    /// </summary>
    private static void BroadcastNow()
    {
        if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
        PhotonNetwork.RaiseEvent(EventCode, BuildConfigPayload(),
            new Photon.Realtime.RaiseEventOptions { Receivers = Photon.Realtime.ReceiverGroup.Others },
            ExitGames.Client.Photon.SendOptions.SendReliable);
    }

    /// <summary>
    /// Convert accepts any boxed numeric type, whatever width Photon deserialised it as.
    /// </summary>
    private static int ToInt(object value) => Convert.ToInt32(value);
    private static byte ToByte(object value) => Convert.ToByte(value);
}
