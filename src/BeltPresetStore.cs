/*
 * Manages named preset files, each holding a whole belt list, in a Presets folder beside the
 * plugin assembly. Names pass through Sanitize before they become file names. Save and Load then
 * give the path to BeltStore.TryExport and TryImport, and Load installs the result with
 * ReplaceLocal. Save, Load and SaveDefaultQuiet refuse while a lobby host controls the belt, but
 * Delete does not check this. The preset called default can be written but not deleted here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace PEAK_Tool_Belt
{
    // Saves/loads the whole belt setup (which items, protection flag and
    // per-item count) as named preset files.
    internal static class BeltPresetStore
    {
        public const string DefaultName = "default";
        /// <summary>
        /// Set by EnsureFolder and stays null if it fails before assigning it.
        /// </summary>
        private static string _folder;

        /// <summary>
        /// Can return null when the folder could not be set up.
        /// </summary>
        public static string FolderPath
        {
            get
            {
                EnsureFolder();
                return _folder;
            }
        }

        public static void Initialize()
        {
            EnsureFolder();
        }

        // Sorted alphabetically, but "default" always leads the list.
        public static List<string> ListNames()
        {
            // Returns file names without the .json extension. It returns an empty list when the
            // folder is missing, and whatever it had gathered if listing throws.
            List<string> names = new List<string>();
            EnsureFolder();
            if (string.IsNullOrEmpty(_folder) || !Directory.Exists(_folder))
                return names;
            try
            {
                string[] files = Directory.GetFiles(_folder, "*.json");
                for (int i = 0; i < files.Length; i++)
                    names.Add(Path.GetFileNameWithoutExtension(files[i]));
                names.Sort(StringComparer.OrdinalIgnoreCase);
                int d = names.FindIndex(IsDefaultName);
                // The check is d > 0 because 0 is already first and -1 means there is no default.
                // For example, alpha, Default, zeta becomes Default, alpha, zeta.
                if (d > 0)
                {
                    string def = names[d];
                    names.RemoveAt(d);
                    names.Insert(0, def);
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Failed to list presets: " + ex.Message);
            }
            return names;
        }

        public static bool Save(string name, out string error)
        {
            error = null;
            if (BeltStore.HostControls)
            {
                error = "The host controls the belt list in this lobby.";
                return false;
            }
            // A name that is blank or whitespace becomes empty here and is rejected below.
            string safe = Sanitize(name);
            if (string.IsNullOrEmpty(safe))
            {
                error = "Type a name for this preset first.";
                return false;
            }
            EnsureFolder();
            if (string.IsNullOrEmpty(_folder))
            {
                error = "Could not create the Presets folder next to the plugin.";
                return false;
            }
            // TryExport fills error itself, so its message reaches the caller unchanged.
            if (!BeltStore.TryExport(Path.Combine(_folder, safe + ".json"), out error))
                return false;
            Plugin.Log.LogInfo("Saved belt preset " + safe + " (" + BeltStore.LocalCount + " item(s)).");
            return true;
        }

        public static bool Load(string name, out string error)
        {
            error = null;
            if (BeltStore.HostControls)
            {
                error = "The host controls the belt list in this lobby.";
                return false;
            }
            string safe = Sanitize(name);
            if (string.IsNullOrEmpty(safe))
            {
                error = "Pick a preset to load.";
                return false;
            }
            EnsureFolder();
            List<BeltPick> picks;
            // With no folder the combined path is just the file name.
            if (!BeltStore.TryImport(Path.Combine(_folder ?? string.Empty, safe + ".json"), out picks, out error))
                return false;
            // ReplaceLocal sorts the picks, saves them to the belt list file and notifies
            // listeners.
            BeltStore.ReplaceLocal(picks);
            Plugin.Log.LogInfo("Loaded belt preset " + safe + " (" + BeltStore.LocalCount + " item(s)).");
            return true;
        }

        // Writes the local list to the default preset without reporting
        // errors to the caller; does nothing on a lobby client.
        public static void SaveDefaultQuiet()
        {
            if (BeltStore.HostControls)
                return;
            try
            {
                EnsureFolder();
                if (string.IsNullOrEmpty(_folder))
                    return;
                string ignored;
                // Overwrites default.json each time. TryExport catches its own write errors, so
                // the catch below sees only failures from building the path.
                BeltStore.TryExport(Path.Combine(_folder, DefaultName + ".json"), out ignored);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Failed to save default preset: " + ex.Message);
            }
        }

        public static bool IsDefaultName(string name)
        {
            return string.Equals(Sanitize(name), DefaultName, StringComparison.OrdinalIgnoreCase);
        }

        public static bool Delete(string name, out string error)
        {
            error = null;
            string safe = Sanitize(name);
            if (string.IsNullOrEmpty(safe))
            {
                error = "Pick a preset to delete.";
                return false;
            }
            // Compared after sanitizing and ignoring case, so "Default " is protected as well.
            if (IsDefaultName(safe))
            {
                error = "The default preset is updated automatically when you close the menu.";
                return false;
            }
            EnsureFolder();
            string path = Path.Combine(_folder ?? string.Empty, safe + ".json");
            // A missing file is reported as an error, not treated as already deleted.
            if (!File.Exists(path))
            {
                error = "No preset named \"" + safe + "\".";
                return false;
            }
            try
            {
                File.Delete(path);
                return true;
            }
            catch (Exception ex)
            {
                error = "Failed to delete preset: " + ex.Message;
                Plugin.Log.LogWarning(error);
                return false;
            }
        }

        /// <summary>
        /// Trims the name, replaces control characters and the platform's invalid file-name
        /// characters with underscores, and cuts the result to 40 characters before trimming again.
        /// For example, " my/set " becomes "my_set", and a name of only spaces becomes empty.
        /// </summary>
        public static string Sanitize(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return string.Empty;
            char[] bad = Path.GetInvalidFileNameChars();
            char[] chars = name.Trim().ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                // Characters below a space are control characters and are replaced even where the
                // platform list omits them.
                bool invalid = chars[i] < ' ';
                if (!invalid)
                    for (int j = 0; j < bad.Length; j++)
                        if (chars[i] == bad[j])
                        {
                            invalid = true;
                            break;
                        }
                if (invalid)
                    chars[i] = '_';
            }
            string s = new string(chars).Trim();
            return s.Length > 40 ? s.Substring(0, 40).Trim() : s;
        }

        /// <summary>
        /// Checks again on every call, so a deleted folder is recreated. If the assembly reports no
        /// location, as when it is loaded from bytes, it falls back to the BepInEx plugins path.
        /// </summary>
        private static void EnsureFolder()
        {
            if (!string.IsNullOrEmpty(_folder) && Directory.Exists(_folder))
                return;
            try
            {
                string dllPath = typeof(Plugin).Assembly.Location;
                string dir = string.IsNullOrEmpty(dllPath) ? null : Path.GetDirectoryName(dllPath);
                if (string.IsNullOrEmpty(dir))
                    dir = BepInEx.Paths.PluginPath;
                _folder = Path.Combine(dir, "Presets");
                Directory.CreateDirectory(_folder);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Failed to create Presets folder: " + ex.Message);
            }
        }
    }
}
