// Stand-in for the game's HUD and menus (global namespace): GUIManager with the hotbar and the
// pause menu, InventoryItemUI, PauseMenuMainPage, LoadingScreenHandler, LocalizedText and
// CursorHandler. Written from the plugin's calls; patched methods carry NoInlining.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class LocalizedText : MonoBehaviour { }

public static class LoadingScreenHandler
{
    public static bool loading;
}

public class InventoryItemUI : MonoBehaviour
{
    public RawImage icon;
    public Image fill;
    public Image outline;
    public Image selectedSlotIcon;
    public TextMeshProUGUI nameText;
    public GameObject backpackFilledSlotsObject;
    public GameObject fuelBar;
    public bool isBackpack;
    public bool isTemporarySlot;
    public RectTransform rectTransform;
    public Vector2 startingSizeDelta;
    public Item _itemPrefab;
    public ItemInstanceData _itemData;

    private void Awake()
    {
        if (rectTransform == null) rectTransform = GetComponent<RectTransform>();
    }

    public void SetItem(ItemSlot slot)
    {
        if (slot == null || slot.IsEmpty())
        {
            Clear();
            return;
        }
        _itemPrefab = slot.prefab;
        _itemData = slot.data;
        icon.texture = slot.prefab.UIData.GetIcon();
        icon.enabled = true;
        nameText.text = slot.prefab.GetItemName(slot.data);
    }

    public void Clear()
    {
        _itemPrefab = null;
        _itemData = null;
        icon.texture = null;
        icon.enabled = false;
        nameText.text = string.Empty;
    }
}

public class PauseMenuMainPage : MonoBehaviour
{
    public Button m_resumeButton;
    public Button m_settingsButton;
    public Button m_quitButton;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        m_resumeButton.onClick.AddListener(() => gameObject.SetActive(false));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnEnable()
    {
    }
}

public class CursorHandler : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        bool free = GUIManager.instance != null && GUIManager.instance.windowShowingCursor;
        Cursor.lockState = free ? CursorLockMode.None : CursorLockMode.Locked;
        Cursor.visible = free;
    }
}

public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;

    public Canvas hudCanvas;
    public InventoryItemUI[] items;
    public InventoryItemUI temporaryItem;
    public PauseMenuMainPage pauseMenuMainPage;
    public bool windowBlockingInput;
    public bool windowShowingCursor;
    private bool _blockedLastFrame;

    public static bool InPauseMenu =>
        instance != null && instance.pauseMenuMainPage != null && instance.pauseMenuMainPage.gameObject.activeInHierarchy;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        // Esc opens and closes the pause menu when no window blocked input on the last frame.
        if (Input.GetKeyDown(KeyCode.Escape) && pauseMenuMainPage != null)
        {
            if (InPauseMenu) pauseMenuMainPage.gameObject.SetActive(false);
            else if (!_blockedLastFrame) pauseMenuMainPage.gameObject.SetActive(true);
        }
        Player player = Player.localPlayer;
        if (player != null)
        {
            for (int i = 0; i < items.Length && i < player.itemSlots.Length; i++) items[i].SetItem(player.itemSlots[i]);
            temporaryItem.SetItem(player.tempFullSlot);
        }
        UpdateWindowStatus();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateWindowStatus()
    {
        windowBlockingInput = InPauseMenu;
        windowShowingCursor = InPauseMenu;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        _blockedLastFrame = windowBlockingInput;
    }
}
