/*
 * Keeps the tool belt item list, where each entry has a protected flag and a count held between 1
 * and 99, and decides whether lookups read the local list or one pushed by a lobby host.
 * Initialize must run before anything else: it sets the file path, loads and parses the JSON,
 * migrates version-1 files, and seeds and writes the four defaults when nothing usable loads.
 * Every local edit ends in PersistAndRefresh, which saves the file and then notifies
 * ToolBeltItems, ToolBeltNet and the plugin. ApplyHost and ClearHost switch Active between the two
 * lists, and every local edit returns early while the host list is active. Preset import and
 * export use the same parser and writer as the belt file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;

namespace PEAK_Tool_Belt
{
    /// <summary>
    /// One belt entry in memory. Find matches on PrefabName first and on ItemId only when the name
    /// finds nothing.
    /// </summary>
    internal sealed class BeltPick
    {
        /// <summary>
        /// Zero means no id: Find never matches on it, and TryParse stores 0 for any id outside
        /// 1–65535.
        /// </summary>
        public ushort ItemId;
        public string PrefabName;
        public bool Protected;
        /// <summary>
        /// Clamped to MinCount..MaxCount whenever the store builds, copies or writes a pick.
        /// </summary>
        public int Count = 1;
    }

    // On-disk format of the belt list. When written, each item takes one line.
    [Serializable]
    internal sealed class SavedBeltFile
    {
        /// <summary>
        /// TryParse treats any value below FileVersion as legacy and takes protection from oneTime
        /// instead of isProtected.
        /// </summary>
        public int version = 2;
        public SavedBeltItem[] items = new SavedBeltItem[0];
    }

    [Serializable]
    internal sealed class SavedBeltItem
    {
        /// <summary>
        /// Read back only when it lies in 1–65535. Any other value, such as -3 or 70000, becomes id
        /// 0.
        /// </summary>
        public int id;
        public string prefab;
        // legacy (version 1): inverted "one-time item"; ignored from version 2 on
        public bool oneTime;
        /// <summary>
        /// Read only from version-2 files. Legacy files use the inverted oneTime instead.
        /// </summary>
        public bool isProtected;
        /// <summary>
        /// Clamped on read and on write, so a 0 or 500 in the file becomes 1 or 99.
        /// </summary>
        public int count = 1;
    }

    // The belt item list.
    //
    // Single-player: the LOCAL list, loaded from disk and saved back on every
    // edit. If it is missing (or an empty array) the default list is written.
    //
    // Lobbies: the HOST's list decides.
    //
    // File format (JSON):
    //   { "version": 2, "items": [
    //       {"id": 14, "prefab": "Binoculars", "isProtected": true, "count": 1}
    //   ] }
    // Entries are matched by prefab name first, then by id.
    internal static class BeltStore
    {
        /// <summary>
        /// Written into every saved file. Load rewrites any file carrying a lower version once it
        /// has parsed it.
        /// </summary>
        internal const int FileVersion = 2;
        internal const int MinCount = 1;
        internal const int MaxCount = 99;

        // The default list: four protected items.
        internal static readonly BeltPick[] Defaults = new BeltPick[]
        {
            Pick("Binoculars", 14, true, MinCount),
            Pick("Bugle", 15, true, MinCount),
            Pick("Compass", 23, true, MinCount),
            Pick("Guidebook", 34, true, MinCount)
        };

        /// <summary>
        /// The player's own list and the only one written to disk. Edits that add items re-sort it
        /// by prefab name.
        /// </summary>
        private static readonly List<BeltPick> _local = new List<BeltPick>();
        /// <summary>
        /// Filled only by ApplyHost and emptied by ClearHost. It is never saved.
        /// </summary>
        private static readonly List<BeltPick> _host = new List<BeltPick>();
        /// <summary>
        /// True between ApplyHost and ClearHost. It selects Active and makes every local edit
        /// return without changing anything.
        /// </summary>
        private static bool _useHost;
        /// <summary>
        /// Stops Initialize from running twice.
        /// </summary>
        private static bool _loaded;
        private static string _path;
        // A file that is there but could not be read is left for the player to mend.
        private static bool _unreadable;

        // The list an earlier version seeded. A version-1 file carrying exactly
        // that set is reseeded with the defaults; any other list is the player's.
        private static readonly string[] LegacyDefaultNames = new[]
        {
            "Binoculars", "Bugle", "Compass", "Conch", "Flare", "Frisbee", "Guidebook",
            "Lantern", "Megaphone", "Piton",
            "Passport", "RopeSpool", "SeagullFlag", "SportsDrink", "TrailMix", "TurtleFlag"
        };

        // The host's list on a lobby client, the local one otherwise.
        public static bool HostControls { get { return _useHost; } }
        public static int LocalCount { get { return _local.Count; } }

        /// <summary>
        /// Returns the live list, not a copy, so callers see later edits and host changes.
        /// </summary>
        public static IReadOnlyList<BeltPick> Active
        {
            get { return _useHost ? _host : _local; }
        }

        public static void Initialize()
        {
            // A second call keeps the current lists and does not reread the file.
            if (_loaded)
                return;
            // The list file lives in the BepInEx config folder.
            _path = Path.Combine(BepInEx.Paths.ConfigPath, "telvedex.PEAK_Tool_Belt.items.json");
            // A file whose items array is empty parses, but Load still returns false for it, so it
            // is replaced by the defaults the same way as a missing file.
            if (!Load() || _local.Count == 0)
            {
                SeedDefaults();
                if (!_unreadable)
                    Save(); // first run: the file on disk becomes the editable starting point
            }
            _loaded = true;
            Plugin.Log.LogInfo("Belt list has " + _local.Count + " saved item(s).");
        }

        /// <summary>
        /// Copies the given picks, dropping null entries and clamping counts, so later changes to
        /// the caller's list do not reach the host list. A null list leaves the host list empty but
        /// still active. Unlike PersistAndRefresh, it neither saves nor calls
        /// ToolBeltNet.OnLocalSettingChanged.
        /// </summary>
        public static void ApplyHost(IList<BeltPick> picks)
        {
            _host.Clear();
            CopyInto(_host, picks);
            _useHost = true;
            // Resolved items are refreshed before the plugin hears of the change, so its handler
            // sees the new list.
            ToolBeltItems.RefreshResolved();
            if (Plugin.Instance != null)
                Plugin.Instance.OnBeltListChanged();
        }

        public static void ClearHost()
        {
            // The local list is left untouched while the host is in control, so it becomes Active
            // again exactly as it was.
            _useHost = false;
            _host.Clear();
            ToolBeltItems.RefreshResolved();
            if (Plugin.Instance != null)
                Plugin.Instance.OnBeltListChanged();
        }

        public static bool IsOnBelt(ushort id, string prefabName)
        {
            return Find(Active, id, prefabName) != null;
        }

        public static bool IsProtected(ushort id, string prefabName)
        {
            // Reads Active, so on a lobby client the host's flag decides.
            BeltPick pick = Find(Active, id, prefabName);
            return pick != null && pick.Protected;
        }

        // One for any item not on the belt.
        public static int GetCount(ushort id, string prefabName)
        {
            BeltPick pick = Find(Active, id, prefabName);
            // A pick stored with count 0 reports 1 here.
            return pick == null ? MinCount : ClampCount(pick.Count);
        }

        /// <summary>
        /// Checks the fixed Defaults array, not the current list, matching by name and then by id
        /// like the other lookups.
        /// </summary>
        public static bool IsDefault(ushort id, string prefabName)
        {
            return Find(Defaults, id, prefabName) != null;
        }

        // --- edits (no-ops on a lobby client) ----------------

        public static void SetOnBelt(CatalogItem item, bool on)
        {
            // Edits look up _local rather than Active, and this guard keeps them from running
            // while the host list is shown.
            if (item == null || _useHost)
                return;
            BeltPick existing = Find(_local, item.Id, item.PrefabName);
            if (on)
            {
                // Adding an item that is already on the belt changes nothing, but the file is
                // still saved and listeners are still notified below.
                if (existing == null)
                {
                    _local.Add(new BeltPick
                    {
                        ItemId = item.Id,
                        PrefabName = item.PrefabName,
                        Protected = false,
                        Count = MinCount
                    });
                    // Keeps the list ordered by prefab name after each addition.
                    SortLocal();
                }
            }
            else if (existing != null)
            {
                _local.Remove(existing);
            }
            // Runs even when nothing changed, such as switching off an item that was not on the
            // belt.
            PersistAndRefresh();
        }

        public static void SetProtected(CatalogItem item, bool isProtected)
        {
            if (item == null || _useHost)
                return;
            BeltPick existing = Find(_local, item.Id, item.PrefabName);
            if (existing == null)
            {
                // unprotecting an item not on the list does nothing;
                // protecting one adds it
                if (!isProtected)
                    return;
                _local.Add(new BeltPick
                {
                    ItemId = item.Id,
                    PrefabName = item.PrefabName,
                    Protected = true,
                    Count = MinCount
                });
                SortLocal();
            }
            else
            {
                // Unprotecting leaves the item on the belt. Only SetOnBelt removes it.
                existing.Protected = isProtected;
            }
            PersistAndRefresh();
        }

        public static void SetCount(CatalogItem item, int count)
        {
            if (item == null || _useHost)
                return;
            // Clamped before the lookup, so a request for 150 stores 99.
            count = ClampCount(count);
            BeltPick existing = Find(_local, item.Id, item.PrefabName);
            if (existing == null)
                return; // the count only exists for items already on the belt
            existing.Count = count;
            PersistAndRefresh();
        }

        // Restores the default list and saves it.
        public static void ResetDefaults()
        {
            if (_useHost)
                return;
            // SeedDefaults builds new pick objects, so later edits to the list never change the
            // Defaults array.
            SeedDefaults();
            PersistAndRefresh();
        }

        // An empty belt is a legal, if silly, state.
        public static void ClearAll()
        {
            if (_useHost)
                return;
            _local.Clear();
            PersistAndRefresh();
        }

        /// <summary>
        /// Deep copy: changing the returned picks does not affect the stored list.
        /// </summary>
        public static List<BeltPick> SnapshotLocal()
        {
            return Clone(_local);
        }

        // --- save/load whole item lists (named presets, see BeltPresetStore) --

        // Replaces the local list and saves it. No-op on a lobby client
        // (HostControls true).
        public static void ReplaceLocal(IList<BeltPick> picks)
        {
            if (_useHost)
                return;
            // Null entries in picks are dropped and counts are clamped during the copy.
            _local.Clear();
            CopyInto(_local, picks);
            SortLocal();
            PersistAndRefresh();
        }

        // Writes the local list to a preset file, in the same format as the
        // belt list file.
        public static bool TryExport(string path, out string error)
        {
            // Exports _local even while a host is in control. BeltPresetStore makes that check
            // before calling.
            error = null;
            try
            {
                if (string.IsNullOrEmpty(path))
                {
                    error = "No preset path.";
                    return false;
                }
                // Overwrites any file already at path.
                System.IO.File.WriteAllText(path, BuildJson(ToFile(_local)));
                return true;
            }
            catch (Exception ex)
            {
                error = "Could not save preset: " + ex.Message;
                return false;
            }
        }

        // Reads a preset file with the same parser as the belt list file, so a
        // preset saved by this mod loads back identical.
        public static bool TryImport(string path, out List<BeltPick> picks, out string error)
        {
            picks = null;
            error = null;
            try
            {
                if (string.IsNullOrEmpty(path) || !System.IO.File.Exists(path))
                {
                    error = "Preset file is missing.";
                    return false;
                }
                // A file with an empty items array succeeds and yields an empty list, so loading
                // it empties the belt, whereas Load treats the same content as missing.
                if (!TryParse(System.IO.File.ReadAllText(path), out picks) || picks == null)
                {
                    error = "Preset file is empty or invalid.";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                error = "Could not load preset: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// For example, -5 gives 1, 42 stays 42 and 250 gives 99.
        /// </summary>
        public static int ClampCount(int count)
        {
            if (count < MinCount)
                return MinCount;
            return count > MaxCount ? MaxCount : count;
        }

        /// <summary>
        /// Saves first, then re-resolves items, then tells the network code and the plugin, so each
        /// later step sees the state already on disk.
        /// </summary>
        private static void PersistAndRefresh()
        {
            Save();
            ToolBeltItems.RefreshResolved();
            ToolBeltNet.OnLocalSettingChanged();
            if (Plugin.Instance != null)
                Plugin.Instance.OnBeltListChanged();
        }

        /// <summary>
        /// Clears the local list and refills it with copies of the four defaults.
        /// </summary>
        private static void SeedDefaults()
        {
            _local.Clear();
            for (int i = 0; i < Defaults.Length; i++)
            {
                BeltPick d = Defaults[i];
                _local.Add(new BeltPick
                {
                    ItemId = d.ItemId,
                    PrefabName = d.PrefabName,
                    Protected = d.Protected,
                    Count = ClampCount(d.Count)
                });
            }
        }

        /// <summary>
        /// Returns true only when the file parsed into at least one pick. A missing file, or text
        /// that parses to nothing, leaves _local unchanged.
        /// </summary>
        private static bool Load()
        {
            try
            {
                if (string.IsNullOrEmpty(_path) || !File.Exists(_path))
                    return false;
                List<BeltPick> picks;
                if (!TryParse(File.ReadAllText(_path), out picks) || picks == null || picks.Count == 0)
                    return false;
                _local.Clear();
                CopyInto(_local, picks);
                // unmodified lists from the first build get the new default
                // set; personal lists (shorter or different) are never touched
                SavedBeltFile file = JsonUtility.FromJson<SavedBeltFile>(File.ReadAllText(_path));
                bool migrated = file != null && file.version < FileVersion;
                // For example, a version-1 file holding exactly the 16 legacy names becomes the
                // four defaults. A version-1 file with 15 of them is kept, with protection taken
                // as the opposite of oneTime.
                if (migrated && LooksLikeOriginalDefaultSet())
                    SeedDefaults();
                // Rewriting as version 2 makes the migration happen only once. The rewritten file
                // stores isProtected.
                if (migrated)
                    Save();
                return _local.Count > 0;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not load belt item list: " + ex.Message);
                _unreadable = true;
                return false;
            }
        }

        /// <summary>
        /// Returns true when at least one item survives or the items array is empty. Empty text,
        /// JSON without items, or an array holding only nulls gives false. Any exception from
        /// FromJson passes to the callers, and both of them catch it.
        /// </summary>
        private static bool TryParse(string json, out List<BeltPick> picks)
        {
            picks = new List<BeltPick>();
            if (string.IsNullOrEmpty(json))
                return false;
            SavedBeltFile file = JsonUtility.FromJson<SavedBeltFile>(json);
            if (file == null || file.items == null)
                return false;
            // Any version below FileVersion switches every item to the legacy protection rule.
            bool legacy = file.version < FileVersion;
            for (int i = 0; i < file.items.Length; i++)
            {
                SavedBeltItem raw = file.items[i];
                if (raw == null)
                    continue;
                picks.Add(new BeltPick
                {
                    ItemId = raw.id > 0 && raw.id <= ushort.MaxValue ? (ushort)raw.id : (ushort)0,
                    PrefabName = raw.prefab ?? string.Empty,
                    // v1 stored the inverted "oneTime" flag; protected is its opposite
                    Protected = legacy ? !raw.oneTime : raw.isProtected,
                    Count = ClampCount(raw.count)
                });
            }
            // An array of nulls gives no picks and counts as a failure, while an empty array
            // counts as a valid empty list.
            return picks.Count > 0 || file.items.Length == 0;
        }

        /// <summary>
        /// A null list gives zero items. A null pick becomes id 0, an empty prefab, unprotected and
        /// count 1 instead of being dropped, so the item count always equals the pick count.
        /// </summary>
        private static SavedBeltFile ToFile(IList<BeltPick> picks)
        {
            int count = picks != null ? picks.Count : 0;
            SavedBeltFile file = new SavedBeltFile { version = FileVersion, items = new SavedBeltItem[count] };
            for (int i = 0; i < count; i++)
            {
                BeltPick p = picks[i];
                file.items[i] = new SavedBeltItem
                {
                    id = p != null ? p.ItemId : 0,
                    prefab = p != null && p.PrefabName != null ? p.PrefabName : string.Empty,
                    isProtected = p != null && p.Protected,
                    count = p != null ? ClampCount(p.Count) : MinCount
                };
            }
            return file;
        }

        private static void Save()
        {
            try
            {
                if (string.IsNullOrEmpty(_path))
                    return;
                // Each save replaces the whole file, and a failure is only logged.
                File.WriteAllText(_path, BuildJson(ToFile(_local)));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not save belt item list: " + ex.Message);
            }
        }

        /// <summary>
        /// Writes one item per line. The version written is always FileVersion, whatever
        /// file.version holds.
        /// </summary>
        private static string BuildJson(SavedBeltFile file)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.AppendLine("{");
            sb.AppendLine("    \"version\": " + FileVersion + ",");
            sb.AppendLine("    \"items\": [");
            SavedBeltItem[] items = file != null && file.items != null ? file.items : new SavedBeltItem[0];
            for (int i = 0; i < items.Length; i++)
            {
                SavedBeltItem raw = items[i] ?? new SavedBeltItem();
                // Backslashes are escaped before quotes, so the backslash added for a quote is not
                // doubled. For example, the name a"b is written as a\"b.
                string prefab = (raw.prefab ?? string.Empty).Replace("\\", "\\\\").Replace("\"", "\\\"");
                sb.Append("        {\"id\": ");
                sb.Append(raw.id);
                sb.Append(", \"prefab\": \"");
                sb.Append(prefab);
                sb.Append("\", \"isProtected\": ");
                sb.Append(raw.isProtected ? "true" : "false");
                sb.Append(", \"count\": ");
                sb.Append(ClampCount(raw.count));
                sb.Append("}");
                // Every item except the last gets a trailing comma.
                sb.AppendLine(i < items.Length - 1 ? "," : string.Empty);
            }
            sb.AppendLine("    ]");
            sb.AppendLine("}");
            return sb.ToString();
        }

        /// <summary>
        /// The name match ignores case and wins over the id. A pick named "bugle" with id 99 is
        /// therefore found by Bugle/15 through its name. The first match in list order is returned.
        /// </summary>
        private static BeltPick Find(IReadOnlyList<BeltPick> list, ushort id, string prefabName)
        {
            if (list == null)
                return null;
            // the prefab name is matched first, the id is the fallback
            if (!string.IsNullOrEmpty(prefabName))
                for (int i = 0; i < list.Count; i++)
                    if (list[i] != null && string.Equals(list[i].PrefabName, prefabName, StringComparison.OrdinalIgnoreCase))
                        return list[i];
            // Id 0 never matches, so a lookup by name alone stops here.
            if (id == 0)
                return null;
            for (int i = 0; i < list.Count; i++)
                if (list[i] != null && list[i].ItemId == id)
                    return list[i];
            return null;
        }

        /// <summary>
        /// True only when the list has exactly 16 picks and each legacy name is found. Passing id 0
        /// makes each lookup name-only.
        /// </summary>
        private static bool LooksLikeOriginalDefaultSet()
        {
            if (_local.Count != LegacyDefaultNames.Length)
                return false;
            for (int i = 0; i < LegacyDefaultNames.Length; i++)
                if (Find(_local, 0, LegacyDefaultNames[i]) == null)
                    return false;
            return true;
        }

        /// <summary>
        /// Orders by prefab name alone, ignoring case. List.Sort is not stable, so picks with equal
        /// names may change order.
        /// </summary>
        private static void SortLocal()
        {
            _local.Sort(delegate (BeltPick a, BeltPick b)
            {
                string an = a != null ? a.PrefabName : string.Empty;
                string bn = b != null ? b.PrefabName : string.Empty;
                return string.Compare(an, bn, StringComparison.OrdinalIgnoreCase);
            });
        }

        /// <summary>
        /// Appends to dest without clearing it, so callers clear it first when they mean to replace
        /// it.
        /// </summary>
        private static void CopyInto(List<BeltPick> dest, IList<BeltPick> src)
        {
            if (src == null)
                return;
            for (int i = 0; i < src.Count; i++)
                if (src[i] != null)
                    dest.Add(new BeltPick
                    {
                        ItemId = src[i].ItemId,
                        PrefabName = src[i].PrefabName ?? string.Empty,
                        Protected = src[i].Protected,
                        Count = ClampCount(src[i].Count)
                    });
        }

        private static List<BeltPick> Clone(List<BeltPick> src)
        {
            List<BeltPick> dest = new List<BeltPick>(src.Count);
            CopyInto(dest, src);
            return dest;
        }

        private static BeltPick Pick(string prefab, ushort id, bool isProtected, int count)
        {
            return new BeltPick { PrefabName = prefab, ItemId = id, Protected = isProtected, Count = ClampCount(count) };
        }
    }
}
