// Stand-in for the game's items (global namespace): the item database with its prefabs, Item,
// ItemSlot, instance data and its entries. Written from the plugin's calls; patched methods carry
// NoInlining so the plugin's Harmony patches take effect.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;
using Zorro.Core.Serizalization;

public enum DataEntryKey : byte
{
    Backpack = 7
}

public abstract class DataEntryValue
{
    public virtual void Init() { }
}

public class IntItemData : DataEntryValue
{
    public int Value;
    public override void Init() { Value = 0; }
    public override string ToString() => Value.ToString();
}

public class BackpackData : DataEntryValue
{
    public ItemSlot[] itemSlots;
    public override void Init() { itemSlots = Enumerable.Range(0, 4).Select(i => new ItemSlot((byte)i)).ToArray(); }
}

public class ItemInstanceData
{
    public Guid guid;
    public readonly Dictionary<DataEntryKey, DataEntryValue> data = new Dictionary<DataEntryKey, DataEntryValue>();

    public ItemInstanceData(Guid guid) { this.guid = guid; }

    public bool TryGetDataEntry<T>(DataEntryKey key, out T value) where T : DataEntryValue
    {
        if (data.TryGetValue(key, out DataEntryValue v) && v is T t)
        {
            value = t;
            return true;
        }
        value = null;
        return false;
    }

    public T RegisterEntry<T>(DataEntryKey key, T value) where T : DataEntryValue
    {
        data[key] = value;
        return value;
    }
}

public static class ItemInstanceDataHandler
{
    private static readonly Dictionary<Guid, ItemInstanceData> All = new Dictionary<Guid, ItemInstanceData>();

    public static void AddInstanceData(ItemInstanceData instanceData) => All[instanceData.guid] = instanceData;
}

public enum ItemState : byte
{
    Ground,
    Held
}

[Serializable]
public class ItemUIData
{
    public string itemName;
    public Texture2D icon;

    public Texture GetIcon() => icon;
}

public class Item : MonoBehaviourPun
{
    public static List<Item> ALL_ACTIVE_ITEMS = new List<Item>();
    public static List<Item> ALL_ITEMS = new List<Item>();

    public ushort itemID;
    public ItemUIData UIData = new ItemUIData();
    public ItemInstanceData data;
    public ItemState itemState;
    public Character holderCharacter;
    public Character lastHolderCharacter;
    public PhotonView view;

    private void Awake()
    {
        view = GetComponent<PhotonView>();
        ALL_ITEMS.Add(this);
    }

    private void OnEnable()
    {
        if (!ALL_ACTIVE_ITEMS.Contains(this)) ALL_ACTIVE_ITEMS.Add(this);
    }

    private void OnDisable() => ALL_ACTIVE_ITEMS.Remove(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDestroy()
    {
        ALL_ACTIVE_ITEMS.Remove(this);
        ALL_ITEMS.Remove(this);
    }

    /// <summary>The prefab this instance was made from.</summary>
    public Item Prefab => ItemDatabase.TryGetItem(itemID, out Item prefab) ? prefab : this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetItemName(ItemInstanceData instanceData = null) => UIData != null ? UIData.itemName : name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetName() => GetItemName(data);

    /// <summary>A character picks the item up: into an empty pocket, gone from the world.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(Character interactor)
    {
        if (interactor == null || interactor.player == null) return;
        int empty = Array.FindIndex(interactor.player.itemSlots, s => s.IsEmpty());
        if (empty < 0) return;
        if (data == null)
        {
            data = new ItemInstanceData(Guid.NewGuid());
            ItemInstanceDataHandler.AddInstanceData(data);
        }
        interactor.player.itemSlots[empty].SetItem(Prefab, data);
        lastHolderCharacter = interactor;
        Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetItemInstanceDataRPC(ItemInstanceData instanceData)
    {
        data = instanceData;
    }

    /// <summary>The item goes back into its slot as another is equipped.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnStash()
    {
    }

    /// <summary>Makes a live copy of a prefab in the world.</summary>
    public static Item Spawn(Item prefab, ItemInstanceData instanceData, ItemState state, Vector3 position)
    {
        Item item = UnityEngine.Object.Instantiate(prefab.gameObject, null, false).GetComponent<Item>();
        item.data = instanceData;
        item.itemState = state;
        item.transform.position = position;
        return item;
    }
}

public class ItemSlot
{
    public byte itemSlotID;
    public Item prefab;
    public ItemInstanceData data;

    public ItemSlot(byte slotID) { itemSlotID = slotID; }

    public bool IsEmpty() => prefab == null;

    public void SetItem(Item itemPrefab, ItemInstanceData instanceData)
    {
        prefab = itemPrefab;
        data = instanceData;
    }

    public void EmptyOut()
    {
        prefab = null;
        data = null;
    }

    public override string ToString() => IsEmpty() ? "empty" : prefab.GetItemName(data);
}

public class BackpackSlot : ItemSlot
{
    public BackpackSlot(byte slotID) : base(slotID) { }
}

public class TemporaryItemSlot : ItemSlot
{
    public TemporaryItemSlot(byte slotID) : base(slotID) { }
}

public class InventorySyncData : IBinarySerializable
{
    private readonly ItemSlot[] _slots;

    public InventorySyncData(ItemSlot[] slots, BackpackSlot backpack, ItemSlot tempSlot)
    {
        var all = new List<ItemSlot>(slots ?? Array.Empty<ItemSlot>()) { backpack, tempSlot };
        _slots = all.ToArray();
    }

    public void Serialize(BinaryWriter writer)
    {
        writer.Write((byte)_slots.Length);
        foreach (ItemSlot slot in _slots)
        {
            bool empty = slot == null || slot.IsEmpty();
            writer.Write(empty ? (ushort)0 : slot.prefab.itemID);
            writer.Write((empty || slot.data == null ? Guid.Empty : slot.data.guid).ToByteArray());
        }
    }
}

public class ItemDatabase : SingletonAsset<ItemDatabase>
{
    public Dictionary<ushort, Item> itemLookup = new Dictionary<ushort, Item>();
    public List<Item> Objects = new List<Item>();

    public static bool TryGetItem(ushort itemID, out Item item)
    {
        item = null;
        return Instance != null && Instance.itemLookup.TryGetValue(itemID, out item) && item != null;
    }

    /// <summary>Registers an item prefab, as the game does at load and another mod may do later.</summary>
    public Item Add(string prefabName, ushort itemID, string displayName)
    {
        GameObject go = GameObject.CreateAsset(prefabName, typeof(PhotonView));
        Item item = go.AddComponent<Item>();
        item.itemID = itemID;
        item.UIData = new ItemUIData { itemName = displayName, icon = new Texture2D(64, 64) { name = prefabName } };
        itemLookup[itemID] = item;
        Objects.Add(item);
        return item;
    }

    public Item Find(string prefabName) =>
        Objects.FirstOrDefault(i => string.Equals(i.gameObject.name, prefabName, StringComparison.OrdinalIgnoreCase));

    internal static void Create()
    {
        var db = new ItemDatabase { name = "ItemDatabase" };
        db.Add("Binoculars", 14, "Binoculars");
        db.Add("Bugle", 15, "Bugle");
        db.Add("Compass", 23, "Compass");
        db.Add("Flare", 32, "Flare");
        db.Add("Guidebook", 34, "Guidebook");
        db.Add("Lantern", 42, "Lantern");
        db.Add("RopeSpool", 46, "Rope Spool");
        db.Add("TrailMix", 60, "Trail Mix");
        Instance = db;
    }
}
