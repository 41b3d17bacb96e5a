// Stand-in for the game's characters (global namespace): Character with its data and refs,
// Player with three pockets, a backpack slot and a temporary slot, CharacterItems (equip, spawn in
// hand, drop) and CharacterAfflictions (UpdateWeight keeps no weight). Keys 1-3 equip a pocket and Q
// drops the held item while CanDoInput() allows.
// Written from the plugin's calls; patched methods carry NoInlining.
using System;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

public class CharacterData
{
    public bool dead;
    public bool fullyPassedOut;
    public Vector2 lookValues;
    public Item currentItem;
}

public class CharacterAfflictions : MonoBehaviour
{
    public void UpdateWeight()
    {
    }
}

public class Character : MonoBehaviourPun
{
    public class CharacterRefs
    {
        public CharacterItems items;
        public CharacterAfflictions afflictions;
    }

    public static Character localCharacter;

    public CharacterData data = new CharacterData();
    public CharacterRefs refs = new CharacterRefs();
    public Player player;

    public Vector3 Center => transform.position + new Vector3(0f, 1f, 0f);

    private void Awake()
    {
        localCharacter = this;
        refs.items = GetComponent<CharacterItems>();
        refs.afflictions = GetComponent<CharacterAfflictions>();
    }

    private void OnDestroy()
    {
        if (localCharacter == this) localCharacter = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanDoInput() => !data.dead && !data.fullyPassedOut && !GUIManager.InPauseMenu;

    private void Update()
    {
        if (!CanDoInput()) return;
        for (int i = 0; i < 3; i++)
            if (Input.GetKeyDown(KeyCode.Alpha1 + i)) refs.items.EquipSlot(Optionable<byte>.Some((byte)i));
        if (Input.GetKeyDown(KeyCode.Q) && data.currentItem != null && refs.items.currentSelectedSlot.IsSome)
            refs.items.DropItemRpc(refs.items.currentSelectedSlot.Value, Center + new Vector3(1f, -1f, 0f), data.currentItem.data);
    }
}

public class Player : MonoBehaviourPun
{
    public const byte BackpackSlotID = 3;
    public const byte TempSlotID = 250;

    public static Player localPlayer;

    public ItemSlot[] itemSlots = { new ItemSlot(0), new ItemSlot(1), new ItemSlot(2) };
    public BackpackSlot backpackSlot = new BackpackSlot(BackpackSlotID);
    public ItemSlot tempFullSlot = new TemporaryItemSlot(TempSlotID);
    public Character character;
    public PhotonView view;

    private void Awake()
    {
        localPlayer = this;
        view = GetComponent<PhotonView>();
    }

    private void OnDestroy()
    {
        if (localPlayer == this) localPlayer = null;
    }

    public ItemSlot GetItemSlot(byte slotID)
    {
        if (slotID < itemSlots.Length) return itemSlots[slotID];
        if (slotID == BackpackSlotID) return backpackSlot;
        if (slotID == TempSlotID) return tempFullSlot;
        return null;
    }

    public bool HasEmptySlot(ushort itemID) => Array.Exists(itemSlots, s => s.IsEmpty());

    public void EmptySlot(Optionable<byte> slot, bool updateWeight)
    {
        if (slot.IsNone) return;
        GetItemSlot(slot.Value)?.EmptyOut();
    }
}

public class CharacterItems : MonoBehaviourPun
{
    public Character character;
    public Optionable<byte> currentSelectedSlot;
    public bool pressedDrop;
    public float throwChargeLevel;

    private void Awake() => character = GetComponent<Character>();

    /// <summary>A copy of the slot's item goes into the hand (same instance data); the one held before is stashed.</summary>
    public void EquipSlot(Optionable<byte> slotID)
    {
        Item held = character.data.currentItem;
        if (held != null)
        {
            held.OnStash();
            UnAttachEquippedItem();
            Destroy(held.gameObject);
        }
        currentSelectedSlot = slotID;
        ItemSlot slot = slotID.IsSome ? character.player.GetItemSlot(slotID.Value) : null;
        if (slot == null || slot.IsEmpty()) return;
        Item item = Item.Spawn(slot.prefab, slot.data, ItemState.Held, character.Center);
        item.holderCharacter = character;
        item.lastHolderCharacter = character;
        character.data.currentItem = item;
    }

    /// <summary>Spawns an item by prefab name into the temporary slot and equips it.</summary>
    public void SpawnItemInHand(string prefabName)
    {
        Item prefab = ItemDatabase.Instance != null ? ItemDatabase.Instance.Find(prefabName) : null;
        if (prefab == null) throw new ArgumentException("No item prefab named " + prefabName);
        var data = new ItemInstanceData(Guid.NewGuid());
        ItemInstanceDataHandler.AddInstanceData(data);
        character.player.tempFullSlot.SetItem(prefab, data);
        EquipSlot(Optionable<byte>.Some(Player.TempSlotID));
    }

    public void UnAttachEquippedItem()
    {
        Item held = character.data.currentItem;
        character.data.currentItem = null;
        if (held != null) held.holderCharacter = null;
    }

    /// <summary>The held item leaves the hand and its slot and lies on the ground.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropItemRpc(byte slotID, Vector3 spawnPosition, ItemInstanceData itemInstanceData)
    {
        ItemSlot slot = character.player.GetItemSlot(slotID);
        Item held = character.data.currentItem;
        Item prefab = held != null ? held.Prefab : slot?.prefab;
        if (prefab == null) return;
        UnAttachEquippedItem();
        if (held != null) Destroy(held.gameObject);
        slot?.EmptyOut();
        Drop(prefab, itemInstanceData, spawnPosition);
    }

    /// <summary>A pocket's item is dropped to the ground without being held first.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropItemFromSlotRPC(byte slotID, Vector3 spawnPosition)
    {
        ItemSlot slot = character.player.GetItemSlot(slotID);
        if (slot == null || slot.IsEmpty()) return;
        if (currentSelectedSlot.IsSome && currentSelectedSlot.Value == slotID && character.data.currentItem != null)
        {
            Item held = character.data.currentItem;
            UnAttachEquippedItem();
            Destroy(held.gameObject);
        }
        Item prefab = slot.prefab;
        ItemInstanceData data = slot.data;
        slot.EmptyOut();
        Drop(prefab, data, spawnPosition);
    }

    private void Drop(Item prefab, ItemInstanceData data, Vector3 position)
    {
        Item ground = Item.Spawn(prefab, data, ItemState.Ground, position);
        ground.lastHolderCharacter = character;
    }
}
