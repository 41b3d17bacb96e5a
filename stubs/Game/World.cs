// Stand-in for the game itself (global namespace): starts in the Title scene with the item
// database loaded, and builds the play world (HUD with the hotbar, pause menu, local character and
// player, cursor handler) on each Airport or Level_n load. Not the game.
using System;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class GameWorld
{
    public static readonly TMP_FontAsset GameFont = new TMP_FontAsset { name = "DarumaDropOne-Regular SDF" };

    /// <summary>Starts the game: the database is loaded and the Title scene is shown.</summary>
    public static void Boot()
    {
        if (ItemDatabase.Instance != null) return;
        ItemDatabase.Create();
        SceneManager.BuildScene += Build;
        // The splash screens take a second before the title shows.
        Engine.Wait(1f);
        SceneManager.LoadScene("Title");
    }

    private static bool IsPlayScene(string name) =>
        name == "Airport" || name.StartsWith("Level_", StringComparison.Ordinal);

    private static void Build(Scene scene)
    {
        new GameObject("EventSystem").AddComponent<EventSystem>();
        if (!IsPlayScene(scene.name)) return;
        new GameObject("CursorHandler").AddComponent<CursorHandler>();
        BuildGui();
        BuildCharacter();
    }

    private static void BuildCharacter()
    {
        var go = new GameObject("Character", typeof(PhotonView));
        go.SetActive(false);
        Character character = go.AddComponent<Character>();
        go.AddComponent<CharacterItems>();
        go.AddComponent<CharacterAfflictions>();
        Player player = new GameObject("Player", typeof(PhotonView)).AddComponent<Player>();
        character.player = player;
        player.character = character;
        go.SetActive(true);
    }

    private static void BuildGui()
    {
        var guiGo = new GameObject("GAME");
        guiGo.SetActive(false);
        GUIManager gui = guiGo.AddComponent<GUIManager>();

        var hud = new GameObject("HUD", typeof(RectTransform), typeof(Canvas));
        hud.transform.SetParent(guiGo.transform, false);
        gui.hudCanvas = hud.GetComponent<Canvas>();

        var bar = new GameObject("Inventory", typeof(RectTransform));
        bar.transform.SetParent(hud.transform, false);
        Place(bar.GetComponent<RectTransform>(), new Vector2(0.5f, 0f), new Vector2(0f, 70f), new Vector2(400f, 100f));
        gui.items = new InventoryItemUI[3];
        for (int i = 0; i < 3; i++) gui.items[i] = Slot(bar.transform, "ItemSlot (" + i + ")", new Vector2(-130f + i * 86f, 0f), (i + 1).ToString());
        gui.temporaryItem = Slot(bar.transform, "TemporarySlot", new Vector2(140f, 0f), string.Empty);
        gui.temporaryItem.isTemporarySlot = true;

        var pauseCanvas = new GameObject("PauseMenu", typeof(RectTransform), typeof(Canvas));
        pauseCanvas.transform.SetParent(guiGo.transform, false);
        var page = new GameObject("MainPage", typeof(RectTransform));
        page.transform.SetParent(pauseCanvas.transform, false);
        page.SetActive(false);
        PauseMenuMainPage main = page.AddComponent<PauseMenuMainPage>();
        main.m_resumeButton = MenuButton(page.transform, "ResumeButton", "Resume", 0f);
        main.m_settingsButton = MenuButton(page.transform, "SettingsButton", "Settings", -84f);
        main.m_quitButton = MenuButton(page.transform, "QuitButton", "Quit", -168f);
        gui.pauseMenuMainPage = main;

        guiGo.SetActive(true);
    }

    private static InventoryItemUI Slot(Transform parent, string name, Vector2 position, string key)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        Place(go.GetComponent<RectTransform>(), new Vector2(0.5f, 0.5f), position, new Vector2(80f, 80f));
        go.AddComponent<LayoutElement>();
        InventoryItemUI ui = go.AddComponent<InventoryItemUI>();
        ui.rectTransform = go.GetComponent<RectTransform>();
        ui.startingSizeDelta = new Vector2(80f, 80f);
        ui.outline = Child<Image>(go.transform, "Outline");
        ui.fill = Child<Image>(go.transform, "Fill");
        ui.fill.enabled = false;
        ui.selectedSlotIcon = Child<Image>(go.transform, "SelectedSlotIcon");
        ui.selectedSlotIcon.enabled = false;
        ui.icon = Child<RawImage>(go.transform, "Icon");
        ui.icon.enabled = false;
        ui.nameText = Text(go.transform, "Name", string.Empty);
        ui.nameText.enabled = false;
        Text(go.transform, "KeyPrompt", key);
        ui.fuelBar = new GameObject("FuelBar", typeof(RectTransform));
        ui.fuelBar.transform.SetParent(go.transform, false);
        ui.fuelBar.SetActive(false);
        return ui;
    }

    private static Button MenuButton(Transform parent, string name, string label, float y)
    {
        var go = new GameObject(name, typeof(RectTransform), typeof(Image));
        go.transform.SetParent(parent, false);
        Place(go.GetComponent<RectTransform>(), new Vector2(0.5f, 0.5f), new Vector2(0f, y), new Vector2(320f, 72f));
        Button button = go.AddComponent<Button>();
        button.targetGraphic = go.GetComponent<Image>();
        TextMeshProUGUI text = Text(go.transform, "Text", label);
        text.gameObject.AddComponent<LocalizedText>();
        return button;
    }

    private static T Child<T>(Transform parent, string name) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        RectTransform rt = go.GetComponent<RectTransform>();
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.sizeDelta = Vector2.zero;
        return go.AddComponent<T>();
    }

    private static TextMeshProUGUI Text(Transform parent, string name, string text)
    {
        TextMeshProUGUI label = Child<TextMeshProUGUI>(parent, name);
        label.font = GameFont;
        label.text = text;
        return label;
    }

    private static void Place(RectTransform rt, Vector2 anchor, Vector2 position, Vector2 size)
    {
        rt.anchorMin = anchor;
        rt.anchorMax = anchor;
        rt.anchoredPosition = position;
        rt.sizeDelta = size;
    }

    /// <summary>An item lies on the ground beside the local character.</summary>
    public static Item SpawnOnGround(string prefabName)
    {
        Item prefab = ItemDatabase.Instance.Find(prefabName);
        if (prefab == null || Character.localCharacter == null) return null;
        var data = new ItemInstanceData(Guid.NewGuid());
        ItemInstanceDataHandler.AddInstanceData(data);
        return Item.Spawn(prefab, data, ItemState.Ground, Character.localCharacter.Center + new Vector3(2f, -1f, 0f));
    }
}
