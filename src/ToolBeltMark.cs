/*
 * Marks item instances as protected or unprotected belt items and records the local Photon actor
 * number, storing both as integer entries in the game's per-item instance data. It keeps those
 * marks through spawning, network sync, stashing and destruction. ExpectSpawn arms a short-lived
 * expectation by prefab name. Harmony postfixes on Item start and interaction use that expectation
 * to tag the new item, either at once or through a coroutine that checks again 0.2 seconds later.
 * Apply writes the flags, records them per PhotonView ID, copies them onto the holder's inventory
 * slot and sends the data to other clients. Drop RPC prefixes read the flag and, for protected
 * items, empty the slot instead of running the game's drop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;
using ExitGames.Client.Photon;

namespace PEAK_Tool_Belt
{
    internal static class ToolBeltMark
    {
        /// <summary>
        /// Integers cast to the game's DataEntryKey, so the flags are stored inside
        /// ItemInstanceData next to the game's own entries and are read or written with the same
        /// TryGetDataEntry and RegisterEntry calls.
        /// </summary>
        internal static readonly DataEntryKey FlagKey = (DataEntryKey)165;
        internal static readonly DataEntryKey ActorKey = (DataEntryKey)166;
        /// <summary>
        /// Flag values. ReadFlag returns 0 when no entry exists, so 0 means unmarked, and
        /// IsBeltMarked accepts only these two values.
        /// </summary>
        internal const int FlagUnprotected = 1;
        internal const int FlagProtected = 2;

        /// <summary>
        /// The flag last applied to each PhotonView ID. RestoreRemembered uses it to reapply the
        /// mark after Start or after incoming instance data, and the OnDestroy prefix removes the
        /// entry.
        /// </summary>
        private static readonly Dictionary<int, int> _flagByView = new Dictionary<int, int>();
        /// <summary>
        /// Unity instance IDs of items that have a DeferredTag coroutine running, so
        /// ScheduleDeferredTag starts at most one per item.
        /// </summary>
        private static readonly HashSet<int> _tagInFlight = new HashSet<int>();
        /// <summary>
        /// A single pending expectation. A later ExpectSpawn overwrites it, and PendingMatches
        /// ignores it once unscaled time passes _pendingUntil.
        /// </summary>
        private static string _pendingPrefab;
        private static bool _pendingProtected;
        private static float _pendingUntil;

        /// <summary>
        /// Arms the expectation for 8 unscaled seconds: if called at time 100, PendingMatches
        /// accepts a matching item until time 108. A null name becomes empty, which PendingMatches
        /// treats as nothing pending.
        /// </summary>
        public static void ExpectSpawn(string prefabName, bool isProtected)
        {
            _pendingPrefab = prefabName ?? string.Empty;
            _pendingProtected = isProtected;
            _pendingUntil = Time.unscaledTime + 8f;
        }

        /// <summary>
        /// Marks a live item. If the item has no data, it creates and registers fresh data. It then
        /// writes the flags, remembers them by view ID, copies them to the holder's slot and sends
        /// the data to other clients. A null item is ignored.
        /// </summary>
        public static void Apply(Item item, bool isProtected)
        {
            if (item == null)
            {
                return;
            }
            if (item.data == null)
            {
                // The new data gets a random GUID and is registered with ItemInstanceDataHandler,
                // so FindSlotForItem can later match slots by that GUID.
                item.data = new ItemInstanceData(Guid.NewGuid());
                ItemInstanceDataHandler.AddInstanceData(item.data);
            }
            Apply(item.data, isProtected);
            RememberView(item, isProtected);
            CopyToHolderSlot(item);
            PushItemInstanceData(item);
        }

        /// <summary>
        /// Writes the flag and the local actor number into the data, overwriting existing entries
        /// or creating them. Outside a room the actor is stored as 0.
        /// </summary>
        public static void Apply(ItemInstanceData data, bool isProtected)
        {
            if (data == null)
            {
                return;
            }
            SetInt(data, FlagKey, isProtected ? FlagProtected : FlagUnprotected);
            SetInt(data, ActorKey, LocalActor());
        }

        /// <summary>
        /// True only when the item's data carries FlagProtected. Unmarked items and FlagUnprotected
        /// items return false.
        /// </summary>
        public static bool IsProtectedBeltItem(Item item)
        {
            return item != null && ReadFlag(item.data) == FlagProtected;
        }

        /// <summary>
        /// Decides from the instance data alone. The prefab argument is not read, so a null prefab
        /// with protected data still returns true.
        /// </summary>
        public static bool IsProtectedBeltItem(Item prefab, ItemInstanceData data)
        {
            return ReadFlag(data) == FlagProtected;
        }

        public static bool IsBeltMarked(ItemInstanceData data)
        {
            int flag = ReadFlag(data);
            return flag == FlagProtected || flag == FlagUnprotected;
        }

        /// <summary>
        /// Returns the index of the pocket that holds the entry. If no pocket does and the
        /// temporary full slot matches, it returns that slot's own itemSlotID. Otherwise, or on
        /// null input, it returns -1.
        /// </summary>
        public static int FindOwnedSlot(Player player, BeltEntry entry)
        {
            if (player == null || entry == null)
            {
                return -1;
            }
            int idx = FindSlot(player.itemSlots, entry);
            if (idx >= 0)
            {
                return idx;
            }
            if (SlotMatches(player.tempFullSlot, entry))
            {
                return player.tempFullSlot == null ? -1 : player.tempFullSlot.itemSlotID;
            }
            return -1;
        }

        /// <summary>
        /// Checks in this order: held by the local character, then pockets and the temporary slot,
        /// then the backpack's contents. Copies lying on the ground are not counted.
        /// </summary>
        public static bool HasOwnedCopy(Player player, BeltEntry entry)
        {
            if (FindHeld(entry) != null)
            {
                return true;
            }
            if (FindOwnedSlot(player, entry) >= 0)
            {
                return true;
            }
            return HasInBackpack(player, entry);
        }

        /// <summary>
        /// Prefers the local character's current item. Otherwise it scans active items for one
        /// whose holder is the local character.
        /// </summary>
        public static Item FindHeld(BeltEntry entry)
        {
            Character ch = Character.localCharacter;
            if (ch != null && ch.data != null && SameItem(ch.data.currentItem, entry))
            {
                return ch.data.currentItem;
            }
            return FindLive(entry, true, false);
        }

        /// <summary>
        /// Returns a ground copy chosen by FindLive's ground rules, or null.
        /// </summary>
        public static Item FindWorldCopy(BeltEntry entry)
        {
            return FindLive(entry, false, true);
        }

        /// <summary>
        /// Asks the game's HasEmptySlot about the entry's item ID. If that call throws, it falls
        /// back to checking for any empty pocket and ignores item-specific rules.
        /// </summary>
        public static bool CanPickup(Player player, BeltEntry entry)
        {
            if (player == null || entry == null)
            {
                return false;
            }
            try
            {
                return player.HasEmptySlot(entry.ItemId);
            }
            catch
            {
                return FindEmptyPocketIndex(player) >= 0;
            }
        }

        /// <summary>
        /// Index of the first non-null empty pocket, or -1. Backpack contents are not considered.
        /// </summary>
        public static int FindEmptyPocketIndex(Player player)
        {
            if (player == null || player.itemSlots == null)
            {
                return -1;
            }
            for (int i = 0; i < player.itemSlots.Length; i++)
            {
                if (player.itemSlots[i] != null && player.itemSlots[i].IsEmpty())
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Calls PhotonNetwork.Destroy only when this client owns the view or is the master client;
        /// otherwise it returns false. Exceptions are logged and also give false.
        /// </summary>
        public static bool TryDestroyWorld(Item item)
        {
            if (item == null || item.gameObject == null)
            {
                return false;
            }
            try
            {
                PhotonView view = ItemView(item);
                if (view != null && (view.IsMine || PhotonNetwork.IsMasterClient))
                {
                    PhotonNetwork.Destroy(item.gameObject);
                    return true;
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not destroy leftover belt item: " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Matches in three steps: the entry's ItemId when it is nonzero, then the itemID of the
        /// entry's prefab, then a case-insensitive compare of prefab names. For example, ItemId 0
        /// with a null Prefab leaves only the name compare.
        /// </summary>
        internal static bool SameItem(Item prefabOrInstance, BeltEntry entry)
        {
            if (prefabOrInstance == null || entry == null)
            {
                return false;
            }
            if (entry.ItemId != 0 && prefabOrInstance.itemID == entry.ItemId)
            {
                return true;
            }
            if (entry.Prefab != null && prefabOrInstance.itemID == entry.Prefab.itemID)
            {
                return true;
            }
            return string.Equals(ToolBeltItems.PrefabName(prefabOrInstance), entry.PrefabName, StringComparison.OrdinalIgnoreCase);
        }

        // Scans the game's own item registry for a matching live world/held copy.
        private static Item FindLive(BeltEntry entry, bool held, bool ground)
        {
            // With held set, the scan returns the first copy held by the local character; with
            // ground set, it applies the ground rules below.
            if (entry == null)
            {
                return null;
            }
            Character local = Character.localCharacter;
            List<Item> all = Item.ALL_ACTIVE_ITEMS;
            if (all == null)
            {
                return null;
            }
            // Ground fallback: among items with no last holder, the nearest one to the local
            // character's center wins. The starting distance of 25 is also the cutoff, so an item
            // at 30 units is never returned and one at 24 can be.
            Item best = null;
            float bestDist = 25f;
            Vector3 pos = local != null ? local.Center : Vector3.zero;
            for (int i = 0; i < all.Count; i++)
            {
                Item it = all[i];
                if (it == null || it.gameObject == null || !SameItem(it, entry))
                {
                    continue;
                }
                if (held)
                {
                    if (it.holderCharacter == local)
                    {
                        return it;
                    }
                    continue;
                }
                if (!ground)
                {
                    continue;
                }
                // Skips items that are not on the ground, as well as items that another character
                // holds.
                if (it.itemState != ItemState.Ground || (it.holderCharacter != null && it.holderCharacter != local))
                {
                    continue;
                }
                // An item last held by the local character, or one that already carries a belt
                // mark, is returned at once, ahead of any nearer unowned item.
                if (it.lastHolderCharacter == local || IsBeltMarked(it.data))
                {
                    return it;
                }
                // Distances are compared only when a local character exists, so without one only
                // the immediate matches above can be returned.
                if (it.lastHolderCharacter == null && local != null)
                {
                    float d = Vector3.Distance(it.transform.position, pos);
                    if (d < bestDist)
                    {
                        best = it;
                        bestDist = d;
                    }
                }
            }
            return best;
        }

        /// <summary>
        /// Index of the first non-empty slot whose prefab matches the entry, or -1. A null array
        /// also gives -1.
        /// </summary>
        private static int FindSlot(ItemSlot[] slots, BeltEntry entry)
        {
            if (slots == null)
            {
                return -1;
            }
            for (int i = 0; i < slots.Length; i++)
            {
                if (SlotMatches(slots[i], entry))
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Reads the backpack's BackpackData entry and searches its slots. Any missing piece, such
        /// as no backpack, an empty slot, no data or no entry, gives false.
        /// </summary>
        private static bool HasInBackpack(Player player, BeltEntry entry)
        {
            if (player == null || player.backpackSlot == null || player.backpackSlot.IsEmpty() || player.backpackSlot.data == null)
            {
                return false;
            }
            BackpackData bag;
            if (!player.backpackSlot.data.TryGetDataEntry<BackpackData>(DataEntryKey.Backpack, out bag) || bag == null || bag.itemSlots == null)
            {
                return false;
            }
            return FindSlot(bag.itemSlots, entry) >= 0;
        }

        private static bool SlotMatches(ItemSlot slot, BeltEntry entry)
        {
            return slot != null && !slot.IsEmpty() && slot.prefab != null && SameItem(slot.prefab, entry);
        }

        /// <summary>
        /// Brings the slot that holds this item into line with it. If the slot has no data, it
        /// takes the item's data object itself. Otherwise the item's current protection is
        /// rewritten into the slot's own data. When nobody holds the item, the holder defaults to
        /// the local character.
        /// </summary>
        private static void CopyToHolderSlot(Item item)
        {
            if (item == null || item.data == null)
            {
                return;
            }
            Character holder = item.holderCharacter != null ? item.holderCharacter : Character.localCharacter;
            ItemSlot slot = FindSlotForItem(item, holder);
            if (slot == null)
            {
                return;
            }
            if (slot.data == null)
            {
                // This assigns the same object, so later flag changes on the item's data also show
                // on the slot.
                slot.data = item.data;
                return;
            }
            Apply(slot.data, ReadFlag(item.data) == FlagProtected);
        }

        /// <summary>
        /// First looks up the slot by the data's GUID across pockets, the temporary slot and the
        /// backpack. Failing that, if the holder is currently holding this item, it uses the
        /// selected slot. Otherwise it returns null.
        /// </summary>
        private static ItemSlot FindSlotForItem(Item item, Character holder)
        {
            if (item == null || holder == null || holder.player == null)
            {
                return null;
            }
            if (item.data != null && item.data.guid != Guid.Empty)
            {
                ItemSlot byGuid = FindSlotByGuid(holder, item.data.guid);
                if (byGuid != null)
                {
                    return byGuid;
                }
            }
            if (holder.data != null && holder.data.currentItem == item && holder.refs != null && holder.refs.items != null)
            {
                Optionable<byte> selected = holder.refs.items.currentSelectedSlot;
                // When no slot is selected, the Optionable is empty and the method falls through
                // to return null.
                if (selected.IsSome)
                {
                    return holder.player.GetItemSlot(selected.Value);
                }
            }
            return null;
        }

        /// <summary>
        /// Searches pockets first, then the temporary full slot, then the backpack contents. An
        /// empty GUID matches nothing.
        /// </summary>
        private static ItemSlot FindSlotByGuid(Character holder, Guid guid)
        {
            if (holder == null || holder.player == null || guid == Guid.Empty)
            {
                return null;
            }
            ItemSlot found = FindSlotByGuid(holder.player.itemSlots, guid);
            if (found != null)
            {
                return found;
            }
            if (SlotHasGuid(holder.player.tempFullSlot, guid))
            {
                return holder.player.tempFullSlot;
            }
            if (holder.player.backpackSlot == null || holder.player.backpackSlot.IsEmpty() || holder.player.backpackSlot.data == null)
            {
                return null;
            }
            BackpackData bag;
            if (!holder.player.backpackSlot.data.TryGetDataEntry<BackpackData>(DataEntryKey.Backpack, out bag) || bag == null)
            {
                return null;
            }
            return FindSlotByGuid(bag.itemSlots, guid);
        }

        private static ItemSlot FindSlotByGuid(ItemSlot[] slots, Guid guid)
        {
            if (slots == null)
            {
                return null;
            }
            for (int i = 0; i < slots.Length; i++)
            {
                if (SlotHasGuid(slots[i], guid))
                {
                    return slots[i];
                }
            }
            return null;
        }

        private static bool SlotHasGuid(ItemSlot slot, Guid guid)
        {
            return slot != null && slot.data != null && slot.data.guid == guid;
        }

        /// <summary>
        /// Sends the item's data to other clients through the game's SetItemInstanceDataRPC. It
        /// does so only when in a room and when this client owns the view or is master; offline,
        /// nothing is sent. Exceptions are swallowed, so local tagging still stands.
        /// </summary>
        private static void PushItemInstanceData(Item item)
        {
            if (item == null || item.data == null)
            {
                return;
            }
            PhotonView view = ItemView(item);
            if (view == null)
            {
                return;
            }
            try
            {
                if (PhotonNetwork.InRoom && !view.IsMine && !PhotonNetwork.IsMasterClient)
                {
                    return;
                }
                if (PhotonNetwork.InRoom)
                {
                    view.RPC("SetItemInstanceDataRPC", RpcTarget.Others, item.data);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// An item without a view gets no record, so RestoreRemembered cannot restore its mark
        /// later.
        /// </summary>
        private static void RememberView(Item item, bool isProtected)
        {
            PhotonView view = ItemView(item);
            if (view == null)
            {
                return;
            }
            _flagByView[view.ViewID] = isProtected ? FlagProtected : FlagUnprotected;
        }

        /// <summary>
        /// Reapplies a recorded flag through Apply, which also copies it to the slot again and
        /// resends the data.
        /// </summary>
        private static void RestoreRemembered(Item item)
        {
            PhotonView view = ItemView(item);
            int flag;
            if (view == null || !_flagByView.TryGetValue(view.ViewID, out flag))
            {
                return;
            }
            Apply(item, flag == FlagProtected);
        }

        /// <summary>
        /// Prefers photonView and falls back to the item's view field.
        /// </summary>
        private static PhotonView ItemView(Item item)
        {
            if (item == null)
            {
                return null;
            }
            if (item.photonView != null)
            {
                return item.photonView;
            }
            return item.view;
        }

        /// <summary>
        /// Returns the actor number when in a room, otherwise 0. Exceptions from Photon are also
        /// treated as 0.
        /// </summary>
        private static int LocalActor()
        {
            try
            {
                if (PhotonNetwork.InRoom && PhotonNetwork.LocalPlayer != null)
                {
                    return PhotonNetwork.LocalPlayer.ActorNumber;
                }
            }
            catch
            {
            }
            return 0;
        }

        /// <summary>
        /// Returns the stored flag, or 0 when the data is null or has no flag entry.
        /// </summary>
        private static int ReadFlag(ItemInstanceData data)
        {
            if (data == null)
            {
                return 0;
            }
            IntItemData flag;
            if (data.TryGetDataEntry<IntItemData>(FlagKey, out flag) && flag != null)
            {
                return flag.Value;
            }
            return 0;
        }

        /// <summary>
        /// Updates an existing IntItemData entry in place. Otherwise it creates a new entry,
        /// initialises it, sets the value and registers it under the key.
        /// </summary>
        private static void SetInt(ItemInstanceData data, DataEntryKey key, int value)
        {
            if (data == null)
            {
                return;
            }
            IntItemData existing;
            if (data.TryGetDataEntry<IntItemData>(key, out existing) && existing != null)
            {
                existing.Value = value;
                return;
            }
            IntItemData entry = new IntItemData();
            entry.Init();
            entry.Value = value;
            data.RegisterEntry<IntItemData>(key, entry);
        }

        /// <summary>
        /// Accepts an item while the expectation is live and its name matches in one of three ways,
        /// all case-insensitive: by prefab name, by exact object name, or by object name prefix.
        /// For example, pending "Rope" also matches an object named "Rope(Clone)".
        /// </summary>
        private static bool PendingMatches(Item item)
        {
            if (item == null || string.IsNullOrEmpty(_pendingPrefab) || Time.unscaledTime > _pendingUntil)
            {
                return false;
            }
            return string.Equals(ToolBeltItems.PrefabName(item), _pendingPrefab, StringComparison.OrdinalIgnoreCase)
                || string.Equals(item.name, _pendingPrefab, StringComparison.OrdinalIgnoreCase)
                || (!string.IsNullOrEmpty(item.name) && item.name.StartsWith(_pendingPrefab, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Leaves _pendingProtected unchanged. It is read only while PendingMatches is true, and a
        /// null name keeps that false.
        /// </summary>
        private static void ClearPending()
        {
            _pendingPrefab = null;
            _pendingUntil = 0f;
        }

        /// <summary>
        /// Keyed by the Unity instance ID. If a coroutine for this item is already running, the
        /// call does nothing. The plugin instance must exist to host the coroutine.
        /// </summary>
        private static void ScheduleDeferredTag(Item item)
        {
            if (item == null || Plugin.Instance == null)
            {
                return;
            }
            int key = item.GetInstanceID();
            if (!_tagInFlight.Add(key))
            {
                return;
            }
            Plugin.Instance.StartCoroutine(DeferredTag(item, key));
        }

        /// <summary>
        /// Waits 0.2 seconds, then tags the item if it matches the pending spawn, already has a
        /// flag, or has a remembered view entry.
        /// </summary>
        private static IEnumerator DeferredTag(Item item, int key)
        {
            yield return new WaitForSeconds(0.2f);
            try
            {
                if (item == null)
                {
                    yield break;
                }
                // When the item has no view, ViewID 0 is used as the lookup key.
                bool tagged = PendingMatches(item)
                    || ReadFlag(item.data) != 0
                    || _flagByView.ContainsKey(ItemView(item) == null ? 0 : ItemView(item).ViewID);
                if (!tagged)
                {
                    yield break;
                }
                // A pending spawn gets the requested protection. Otherwise the flag already on the
                // data decides.
                bool protect = PendingMatches(item)
                    ? _pendingProtected
                    : (ReadFlag(item.data) == FlagProtected || IsProtectedBeltItem(item));
                Apply(item, protect);
                // Apply leaves the pending state as it is, so this clears the expectation and one
                // ExpectSpawn tags a single item on this path.
                if (PendingMatches(item))
                {
                    ClearPending();
                }
            }
            finally
            {
                // Frees the in-flight entry on normal completion, on an early yield break or on an
                // exception, so the item can be scheduled again.
                _tagInFlight.Remove(key);
            }
        }

        /// <summary>
        /// Cancels a drop of a protected item. It unequips the item and destroys the held object
        /// when this client owns its view, or when both the view's controller and this client are
        /// master. It then empties the slot, clears drop and throw-charge state, and updates
        /// weight.
        /// </summary>
        private static void CancelHeldProtected(CharacterItems items, byte slotID)
        {
            Character character = items.character;
            Item held = character.data != null ? character.data.currentItem : null;
            items.UnAttachEquippedItem();
            if (held != null)
            {
                PhotonView view = ItemView(held);
                if (view != null && (view.IsMine || (view.Controller != null && view.Controller.IsMasterClient && PhotonNetwork.IsMasterClient)))
                {
                    PhotonNetwork.Destroy(held.gameObject);
                }
            }
            if (character.player != null)
            {
                character.player.EmptySlot(Optionable<byte>.Some(slotID), true);
            }
            items.pressedDrop = false;
            items.throwChargeLevel = 0f;
            if (character.refs != null && character.refs.afflictions != null)
            {
                character.refs.afflictions.UpdateWeight();
            }
        }

        /// <summary>
        /// After an item starts, this reapplies any remembered flag. It then schedules a delayed
        /// tag for items that are pending or already protected, so they are checked again after 0.2
        /// seconds.
        /// </summary>
        [HarmonyPatch(typeof(Item), "Start")]
        private static class Patch_ItemStart
        {
            private static void Postfix(Item __instance)
            {
                if (__instance == null)
                {
                    return;
                }
                RestoreRemembered(__instance);
                if (PendingMatches(__instance) || IsProtectedBeltItem(__instance))
                {
                    ScheduleDeferredTag(__instance);
                }
            }
        }

        /// <summary>
        /// Runs after incoming instance data is set on the item, and reapplies the remembered flag
        /// onto whatever data is now present.
        /// </summary>
        [HarmonyPatch(typeof(Item), "SetItemInstanceDataRPC")]
        private static class Patch_SetItemInstanceData
        {
            private static void Postfix(Item __instance)
            {
                if (__instance == null)
                {
                    return;
                }
                RestoreRemembered(__instance);
            }
        }

        /// <summary>
        /// Before stashing, re-marks a protected item. This also writes the flag onto its slot and
        /// resends the data.
        /// </summary>
        [HarmonyPatch(typeof(Item), "OnStash")]
        private static class Patch_OnStash
        {
            private static void Prefix(Item __instance)
            {
                if (__instance == null || !IsProtectedBeltItem(__instance))
                {
                    return;
                }
                Apply(__instance, true);
            }
        }

        /// <summary>
        /// Removes the per-view record, so a later item that reuses the view ID does not inherit
        /// the flag.
        /// </summary>
        [HarmonyPatch(typeof(Item), "OnDestroy")]
        private static class Patch_OnDestroy
        {
            private static void Prefix(Item __instance)
            {
                PhotonView view = ToolBeltMark.ItemView(__instance);
                if (view != null)
                {
                    ToolBeltMark._flagByView.Remove(view.ViewID);
                }
            }
        }

        /// <summary>
        /// When the local character interacts with the pending item, this tags it at once and
        /// clears the expectation.
        /// </summary>
        [HarmonyPatch(typeof(Item), "Interact")]
        private static class Patch_ItemInteract
        {
            private static void Postfix(Item __instance, Character interactor)
            {
                if (__instance == null || interactor == null || interactor != Character.localCharacter)
                {
                    return;
                }
                if (!PendingMatches(__instance))
                {
                    return;
                }
                Apply(__instance, _pendingProtected);
                ClearPending();
            }
        }

        /// <summary>
        /// Runs before the drop RPC. Returning false skips the game's drop and removes the
        /// protected item through CancelHeldProtected; returning true lets the drop go ahead.
        /// Protection is checked on the held item, on the RPC's instance data and on the slot's own
        /// data. Any exception lets the game's drop run.
        /// </summary>
        [HarmonyPatch(typeof(CharacterItems), "DropItemRpc")]
        private static class Patch_DropItemRpc
        {
            private static bool Prefix(CharacterItems __instance, byte slotID, ItemInstanceData itemInstanceData)
            {
                try
                {
                    if (__instance == null || __instance.character == null)
                    {
                        return true;
                    }
                    Item held = __instance.character.data != null ? __instance.character.data.currentItem : null;
                    ItemSlot slot = __instance.character.player != null ? __instance.character.player.GetItemSlot(slotID) : null;
                    Item stagedPrefab = held != null ? held : (slot != null ? slot.prefab : null);
                    if (!IsProtectedBeltItem(held) && !IsProtectedBeltItem(stagedPrefab, itemInstanceData))
                    {
                        if (slot == null || !IsProtectedBeltItem(slot.prefab, slot.data))
                        {
                            return true;
                        }
                    }
                    CancelHeldProtected(__instance, slotID);
                    return false;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Protected belt drop swallow failed: " + e.Message);
                    return true;
                }
            }
        }

        /// <summary>
        /// Slot-drop variant. A protected item in the slot is emptied out and weight is updated
        /// instead of running the game's drop. Null or empty slots, unprotected items and
        /// exceptions all fall through to the game's method.
        /// </summary>
        [HarmonyPatch(typeof(CharacterItems), "DropItemFromSlotRPC")]
        private static class Patch_DropItemFromSlotRpc
        {
            private static bool Prefix(CharacterItems __instance, byte slotID)
            {
                try
                {
                    if (__instance == null || __instance.character == null || __instance.character.player == null)
                    {
                        return true;
                    }
                    ItemSlot slot = __instance.character.player.GetItemSlot(slotID);
                    if (slot == null || slot.IsEmpty() || !IsProtectedBeltItem(slot.prefab, slot.data))
                    {
                        return true;
                    }
                    __instance.character.player.EmptySlot(Optionable<byte>.Some(slotID), true);
                    if (__instance.character.refs != null && __instance.character.refs.afflictions != null)
                    {
                        __instance.character.refs.afflictions.UpdateWeight();
                    }
                    return false;
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Protected belt slot-drop swallow failed: " + e.Message);
                    return true;
                }
            }
        }
    }
}
