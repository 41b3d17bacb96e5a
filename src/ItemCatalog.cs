/*
 * Builds a sorted, de-duplicated catalog of item prefabs from the ItemDatabase singleton and, when
 * asked, from other loaded Item objects. It also resolves belt entries to catalog entries, by
 * prefab name first and then by id. TryRefresh only adds entries and never removes them: instance
 * ids and name|id keys seen before are skipped, so repeated calls keep earlier entries. Display
 * names come from the item's own name methods, falling back to a spaced-out form of the prefab or
 * UI name. BeltEntry is a plain data holder whose fields are set outside this file.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace PEAK_Tool_Belt
{
    internal static class ItemCatalog
    {
        /// <summary>
        /// Kept sorted by display name, then by prefab name, after each refresh that adds
        /// something.
        /// </summary>
        private static readonly List<CatalogItem> _items = new List<CatalogItem>();
        /// <summary>
        /// Filled on every add, keyed by Unity instance id.
        /// </summary>
        private static readonly Dictionary<int, CatalogItem> _byInstance = new Dictionary<int, CatalogItem>();
        /// <summary>
        /// Kept across refreshes, so an object already handled is never looked at again.
        /// </summary>
        private static readonly HashSet<int> _seenInstances = new HashSet<int>();
        /// <summary>
        /// Holds keys such as "bugle|15". A second object with the same prefab name and id, such as
        /// a spawned "Bugle(Clone)", is skipped.
        /// </summary>
        private static readonly HashSet<string> _seenKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public static bool IsReady { get; private set; }
        public static int Count => _items.Count;
        public static IReadOnlyList<CatalogItem> Items => _items;

        public static bool TryRefresh()
        {
            return TryRefresh(false);
        }

        /// <summary>
        /// Reads the database lookup, then its object list, then loaded assets if asked. It returns
        /// false when the database is unavailable, and keeps the previous IsReady when nothing is
        /// found.
        /// </summary>
        public static bool TryRefresh(bool includeLoadedAssets)
        {
            if (!TryGetDatabase(out ItemDatabase db) || db == null)
                return false;

            List<Item> found = new List<Item>();
            // De-duplicates within this call only. The catalog-wide sets are checked afterwards.
            HashSet<int> seen = new HashSet<int>();

            if (db.itemLookup != null)
                foreach (KeyValuePair<ushort, Item> kv in db.itemLookup)
                    Consider(found, seen, kv.Value);

            if (db.Objects != null)
                for (int i = 0; i < db.Objects.Count; i++)
                    Consider(found, seen, db.Objects[i]);

            if (includeLoadedAssets)
                CollectLoadedItems(found, seen);
            if (found.Count == 0)
                return IsReady;

            int added = 0;
            for (int i = 0; i < found.Count; i++)
            {
                Item item = found[i];
                if (item == null)
                    continue;

                int instanceId = item.GetInstanceID();
                string key = Key(item);
                // The instance id is recorded even when the key check below rejects the item, so
                // that object is not checked again.
                if (!_seenInstances.Add(instanceId))
                    continue;
                if (!_seenKeys.Add(key))
                    continue;

                CatalogItem entry = new CatalogItem
                {
                    Id = item.itemID,
                    Prefab = item,
                    PrefabName = SafePrefabName(item),
                    DisplayName = SafeDisplayName(item)
                };
                _items.Add(entry);
                _byInstance[instanceId] = entry;
                added++;
            }

            // Sorts only when something new arrived.
            if (added > 0)
                _items.Sort(Compare);
            IsReady = _items.Count > 0;
            return IsReady;
        }

        /// <summary>
        /// Returns true only when the matching entry has a prefab. A name match ends the search
        /// even if its prefab is null, so the id is not tried. Ids missing from the catalog fall
        /// back to ItemDatabase.TryGetItem, whose result is returned but never added to _items.
        /// </summary>
        public static bool TryResolve(ushort itemId, string prefabName, out CatalogItem item)
        {
            item = null;
            if (!string.IsNullOrEmpty(prefabName))
            {
                for (int i = 0; i < _items.Count; i++)
                {
                    CatalogItem c = _items[i];
                    if (c != null && string.Equals(c.PrefabName, prefabName, StringComparison.OrdinalIgnoreCase))
                    {
                        item = c;
                        return c.Prefab != null;
                    }
                }
            }
            if (itemId != 0)
            {
                for (int i = 0; i < _items.Count; i++)
                {
                    CatalogItem c = _items[i];
                    if (c != null && c.Id == itemId)
                    {
                        item = c;
                        return c.Prefab != null;
                    }
                }
                Item prefab;
                if (ItemDatabase.TryGetItem(itemId, out prefab) && prefab != null)
                {
                    item = new CatalogItem
                    {
                        Id = prefab.itemID,
                        Prefab = prefab,
                        PrefabName = SafePrefabName(prefab),
                        DisplayName = SafeDisplayName(prefab)
                    };
                    return true;
                }
            }
            return false;
        }

        public static string GetName(ushort id, string prefabName)
        {
            CatalogItem item;
            if (TryResolve(id, prefabName, out item) && item != null)
                return item.DisplayName;
            // Without a resolved item it shows the prefab name, or "Item 14" for id 14 with no
            // name.
            return string.IsNullOrEmpty(prefabName) ? "Item " + id : prefabName;
        }

        /// <summary>
        /// Any exception from the singleton is turned into a false result.
        /// </summary>
        public static bool TryGetDatabase(out ItemDatabase db)
        {
            db = null;
            try { db = Zorro.Core.SingletonAsset<ItemDatabase>.Instance; }
            catch
            {
                try { db = Zorro.Core.SingletonAsset<ItemDatabase>.Instance; }
                catch { return false; }
            }
            return db != null;
        }

        /// <summary>
        /// Cuts the name at "(Clone)", so "Bugle(Clone)" gives "Bugle". It falls back to the item's
        /// own name and then to "unknown".
        /// </summary>
        public static string SafePrefabName(Item item)
        {
            try
            {
                if (item != null && item.gameObject != null && !string.IsNullOrEmpty(item.gameObject.name))
                {
                    string n = item.gameObject.name;
                    int clone = n.IndexOf("(Clone)", StringComparison.Ordinal);
                    if (clone >= 0) n = n.Substring(0, clone).Trim();
                    return n;
                }
                if (item != null && !string.IsNullOrEmpty(item.name)) return item.name;
            }
            catch { }
            return "unknown";
        }

        /// <summary>
        /// Tries GetItemName(null) first, and GetName only when UIData has a name, rejecting any
        /// result that contains "NAME_". After that it falls back to the prettified UI name, then
        /// to the prettified prefab name.
        /// </summary>
        public static string SafeDisplayName(Item item)
        {
            try
            {
                if (item != null)
                {
                    try
                    {
                        string n = item.GetItemName(null);
                        if (!string.IsNullOrEmpty(n) && n.IndexOf("NAME_", StringComparison.OrdinalIgnoreCase) < 0)
                            return n;
                    }
                    catch { }
                    if (item.UIData != null && !string.IsNullOrEmpty(item.UIData.itemName))
                    {
                        try
                        {
                            string n = item.GetName();
                            if (!string.IsNullOrEmpty(n) && n.IndexOf("NAME_", StringComparison.OrdinalIgnoreCase) < 0)
                                return n;
                        }
                        catch { }
                        return Prettify(item.UIData.itemName);
                    }
                }
            }
            catch { }
            return Prettify(SafePrefabName(item));
        }

        /// <summary>
        /// Each source has its own try block, so a failure in one does not skip the others.
        /// </summary>
        private static void CollectLoadedItems(List<Item> found, HashSet<int> seen)
        {
            try
            {
                Item[] assets = Resources.FindObjectsOfTypeAll<Item>();
                if (assets != null)
                    for (int i = 0; i < assets.Length; i++)
                        Consider(found, seen, assets[i]);
            }
            catch { }
            try
            {
                List<Item> active = Item.ALL_ACTIVE_ITEMS;
                if (active != null)
                    for (int i = 0; i < active.Count; i++)
                        Consider(found, seen, active[i]);
            }
            catch { }
            try
            {
                List<Item> all = Item.ALL_ITEMS;
                if (all != null)
                    for (int i = 0; i < all.Count; i++)
                        Consider(found, seen, all[i]);
            }
            catch { }
        }

        /// <summary>
        /// Null and destroyed objects are skipped, and so are objects already seen in this refresh.
        /// </summary>
        private static void Consider(List<Item> found, HashSet<int> seen, Item item)
        {
            if (item == null || item.gameObject == null)
                return;
            int instanceId = item.GetInstanceID();
            if (!seen.Add(instanceId))
                return;
            found.Add(item);
        }

        /// <summary>
        /// The prefab name is lowercased and joined with the id, such as "rope spool"-free
        /// "ropespool|0" for an item with no id.
        /// </summary>
        private static string Key(Item item)
        {
            return SafePrefabName(item).ToLowerInvariant() + "|" + (item != null ? item.itemID : 0);
        }

        /// <summary>
        /// Ties on display name are broken by prefab name, so the order does not depend on the
        /// order items were found.
        /// </summary>
        private static int Compare(CatalogItem a, CatalogItem b)
        {
            int c = string.Compare(a.DisplayName, b.DisplayName, StringComparison.OrdinalIgnoreCase);
            return c != 0 ? c : string.Compare(a.PrefabName, b.PrefabName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Turns underscores and hyphens into spaces and puts a space before an uppercase letter
        /// that follows a non-uppercase one. For example, "SportsDrink" gives "Sports Drink",
        /// "UIData" stays "UIData", and an empty name gives "Unknown".
        /// </summary>
        private static string Prettify(string name)
        {
            if (string.IsNullOrEmpty(name)) return "Unknown";
            System.Text.StringBuilder sb = new System.Text.StringBuilder(name.Length + 8);
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (c == '_' || c == '-')
                {
                    sb.Append(' ');
                    continue;
                }
                if (i > 0 && char.IsUpper(c) && !char.IsUpper(name[i - 1]) && sb[sb.Length - 1] != ' ')
                    sb.Append(' ');
                sb.Append(c);
            }
            return sb.ToString().Trim();
        }
    }

    /// <summary>
    /// A plain data holder: nothing in this file reads or writes its fields.
    /// </summary>
    internal sealed class BeltEntry
    {
        public ushort ItemId;
        public string PrefabName;
        public string DisplayName;
        public bool Protected;
        public int SpawnLimit;
        public int Remaining;
        public Item Prefab;
    }
}
