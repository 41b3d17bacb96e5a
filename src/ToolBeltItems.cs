/*
 * Keeps the belt list resolved from BeltStore.Active through ItemCatalog. _all holds every pick
 * that resolved to a prefab, and _visible holds those that are protected or have copies left.
 * Rebuild carries the used-copy counts across changes to the order or limits, Restock resets them,
 * and Consume uses up one copy. Each of these ends by refreshing _visible, so Visible and
 * VisibleCount always match _all afterwards.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PEAK_Tool_Belt {
    internal static class ToolBeltItems {
        /// <summary>
        /// Snapshot of an old entry's limit and remaining count, taken so Rebuild can work out how
        /// many copies were already used.
        /// </summary>
        private struct RemainingSnap {
            public int Limit;
            public int Left;
        }

        private static readonly List<BeltEntry> _all = new List<BeltEntry>();
        private static readonly List<BeltEntry> _visible = new List<BeltEntry>();

        /// <summary>
        /// True only when the database exists and holds at least one object.
        /// </summary>
        public static bool DatabaseReady() {
            ItemDatabase db;
            return ItemCatalog.TryGetDatabase(out db)
                && db != null
                && db.Objects != null
                && db.Objects.Count > 0;
        }

        public static int VisibleCount { get { return _visible.Count; } }
        public static IReadOnlyList<BeltEntry> Visible { get { return _visible; } }

        /// <summary>
        /// Returns false for an index out of range or a null entry.
        /// </summary>
        public static bool TryGetVisible(int index, out BeltEntry entry) {
            if (index >= 0 && index < _visible.Count) {
                entry = _visible[index];
                return entry != null;
            }
            entry = null;
            return false;
        }

        public static void LoadLocal() {
            // Only rebuilds when BeltStore.HostControls is false.
            if (!BeltStore.HostControls) RefreshResolved();
        }

        public static void RefreshResolved() { Rebuild(); }

        /// <summary>
        /// Rebuilds, then discards used counts: protected entries get 1 and the rest get their full
        /// SpawnLimit.
        /// </summary>
        public static void Restock() {
            Rebuild();
            for (int i = 0; i < _all.Count; i++) {
                BeltEntry entry = _all[i];
                if (entry != null) entry.Remaining = entry.Protected ? 1 : entry.SpawnLimit;
            }
            RefreshVisible();
        }

        public static void Consume(BeltEntry entry) {
            // Protected entries never decrease. Remaining does not go below 0, and an entry that
            // reaches 0 leaves Visible.
            if (entry == null || entry.Protected) return;
            entry.Remaining = Mathf.Max(0, entry.Remaining - 1);
            RefreshVisible();
        }

        internal static string PrefabName(Item item) { return ItemCatalog.SafePrefabName(item); }

        internal static string DisplayName(Item item, string fallback) {
            string safe = ItemCatalog.SafeDisplayName(item);
            return !string.IsNullOrEmpty(safe) ? safe : fallback;
        }

        // Rebuild from the active order; keep used copy counts by entry key.
        private static void Rebuild() {
            // Keys compare case-insensitively. When two entries share a key, the later one
            // overwrites the earlier.
            var keepRemaining = new Dictionary<string, RemainingSnap>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < _all.Count; i++) {
                BeltEntry e = _all[i];
                if (e != null) {
                    keepRemaining[Key(e.ItemId, e.PrefabName)] = new RemainingSnap {
                        Limit = e.SpawnLimit,
                        Left = e.Remaining
                    };
                }
            }
            _all.Clear();
            IReadOnlyList<BeltPick> order = BeltStore.Active;
            for (int i = 0; i < order.Count; i++) {
                BeltPick pick = order[i];
                if (pick == null) continue;
                CatalogItem resolved;
                // Picks that fail to resolve, or resolve without a prefab, are dropped without a
                // message.
                if (!ItemCatalog.TryResolve(pick.ItemId, pick.PrefabName, out resolved)
                    || resolved == null || resolved.Prefab == null) continue;
                // Protected picks get a limit of 0 and a fixed 1 remaining.
                int limit = pick.Protected ? 0 : BeltStore.ClampCount(pick.Count);
                int left = pick.Protected ? 1 : limit;
                RemainingSnap prior;
                // Looks up by the resolved id and prefab name, so a match does not depend on how
                // the pick itself spelled them.
                if (keepRemaining.TryGetValue(Key(resolved.Id, resolved.PrefabName), out prior)) {
                    // Example: the old entry had limit 5 with 2 left, so 3 were used. A new limit
                    // of 4 leaves 1; a new limit of 2 gives 0 after clamping.
                    int used = Mathf.Max(0, prior.Limit - prior.Left);
                    left = pick.Protected ? 1 : Mathf.Max(0, limit - used);
                }
                _all.Add(new BeltEntry {
                    ItemId = resolved.Id,
                    PrefabName = resolved.PrefabName,
                    DisplayName = resolved.DisplayName,
                    Protected = pick.Protected,
                    SpawnLimit = limit,
                    Remaining = left,
                    Prefab = resolved.Prefab
                });
            }
            RefreshVisible();
        }

        private static void RefreshVisible() {
            _visible.Clear();
            for (int i = 0; i < _all.Count; i++) {
                BeltEntry e = _all[i];
                if (e == null || e.Prefab == null) continue;
                // Protected entries stay visible whatever their Remaining value.
                if (e.Protected || e.Remaining > 0) _visible.Add(e);
            }
        }

        private static string Key(ushort id, string prefab) {
            // Example: prefab "Rope" with id 12 gives "rope|12"; a null prefab gives "|12".
            return (prefab ?? string.Empty).ToLowerInvariant() + "|" + id;
        }
    }
}
