// The example host: plays the part of the game and its mod loader. It starts the stand-in game in
// the Title scene, loads the plugin from the game's plugins folder as the loader does, then reads
// one command a line from stdin and runs a frame after each (commands: README).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using BepInEx;
using BepInEx.Bootstrap;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

internal static class Program
{
    /// <summary>
    /// Returns 0 once stdin ends or a quit line is read. An exception thrown before the loop, such
    /// as the plugin DLL missing beside the host, ends the program instead. The one optional
    /// argument is the game folder, and a relative path is resolved against the working directory.
    /// </summary>
    private static int Main(string[] args)
    {
        string game = Path.GetFullPath(args.Length > 0 ? args[0] : "game");
        // Both folders are set before the plugin loads, because the plugin base class builds its
        // config file path from Paths.ConfigPath in its constructor.
        Paths.ConfigPath = Path.Combine(game, "BepInEx", "config");
        Paths.PluginPath = Path.Combine(game, "BepInEx", "plugins");
        Directory.CreateDirectory(Paths.ConfigPath);
        string pluginDir = Path.Combine(Paths.PluginPath, "PEAK_Tool_Belt");
        Directory.CreateDirectory(pluginDir);
        string dll = Path.Combine(pluginDir, "PEAK_Tool_Belt.dll");
        // Overwrites any copy left by an earlier run, so the plugins folder holds the DLL that
        // sits beside the host.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "PEAK_Tool_Belt.dll"), dll, true);

        GameWorld.Boot();
        Chainloader.LoadPlugins(dll);
        Engine.RunFrame();

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            // Blank and '#' lines are skipped without running a frame, so comments in a script do
            // not advance time.
            if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal)) continue;
            if (line == "quit") break;
            // A failing command prints "! " and its message and the loop carries on, so one bad
            // line does not stop the rest of a script. A frame still runs after it.
            try
            {
                Run(line);
            }
            catch (Exception e)
            {
                Console.WriteLine("! " + e.Message);
            }
            Engine.RunFrame();
        }
        return 0;
    }

    private static void Run(string line)
    {
        // The line is trimmed and not empty, so parts has at least one word. rest keeps the inner
        // spacing of everything after the command word: "click Menu/Play Button" gives rest
        // "Menu/Play Button", which parts would split in two.
        string[] parts = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string rest = line.Substring(parts[0].Length).Trim();
        switch (parts[0])
        {
            case "scene":
                SceneManager.LoadScene(rest);
                break;
            case "down":
                // Several keys may follow one command, as in "down LeftShift Q".
                foreach (string key in parts.Skip(1)) Engine.SetKey(Key(key), true);
                break;
            case "up":
                foreach (string key in parts.Skip(1)) Engine.SetKey(Key(key), false);
                break;
            // The keys are down for exactly one frame inside this command and are released after
            // it. The frame that Main runs next is the one that sees the release.
            case "press":
                foreach (string key in parts.Skip(1)) Engine.SetKey(Key(key), true);
                Engine.RunFrame();
                foreach (string key in parts.Skip(1)) Engine.SetKey(Key(key), false);
                break;
            case "wait":
                // Invariant culture, so "0.5" parses as 0.5 whatever the machine's locale.
                Engine.Wait(float.Parse(rest, CultureInfo.InvariantCulture));
                break;
            case "frames":
                Engine.RunFrames(int.Parse(rest, CultureInfo.InvariantCulture));
                break;
            case "enter":
                Send(rest, ExecuteEvents.pointerEnterHandler);
                break;
            case "exit":
                Send(rest, ExecuteEvents.pointerExitHandler);
                break;
            case "click":
                Send(rest, ExecuteEvents.pointerClickHandler);
                break;
            case "drag":
                // The command takes a one-word path and two numbers, the x and y of the single
                // drag event's delta. "drag Window 10 -5" sends pointer down, then begin drag,
                // then a drag by (10, -5), and prints where the object ends up. The Vector2 cast
                // drops z.
                Send(parts[1], ExecuteEvents.pointerDownHandler);
                Send(parts[1], ExecuteEvents.beginDragHandler);
                Send(parts[1], ExecuteEvents.dragHandler, new Vector2(float.Parse(parts[2], CultureInfo.InvariantCulture), float.Parse(parts[3], CultureInfo.InvariantCulture)));
                Console.WriteLine(parts[1] + " at " + (Vector2)Find(parts[1]).transform.position);
                break;
            case "type":
                // The typed text is the rest of the line after the path and one space, with inner
                // spaces kept: "type Chat hello  you" types "hello  you". With only a path, an
                // empty string is typed.
                Field(parts[1]).SimulateTyping(parts.Length > 2 ? line.Substring(line.IndexOf(parts[1], StringComparison.Ordinal) + parts[1].Length + 1) : string.Empty);
                break;
            case "submit":
                Field(rest).SimulateSubmit();
                break;
            case "screen":
                Screen();
                break;
            case "inventory":
                Inventory();
                break;
            case "spawn":
                if (GameWorld.SpawnOnGround(rest) == null) Console.WriteLine("! cannot spawn " + rest);
                break;
            case "dropslot":
                // The slot number must fit a byte, or the parse throws before anything drops. The
                // item lands at the character's Center. Without a local character this throws, and
                // Main prints the message.
                Character.localCharacter.refs.items.DropItemFromSlotRPC(byte.Parse(rest, CultureInfo.InvariantCulture), Character.localCharacter.Center);
                break;
            case "dead":
            case "passedout":
                // The game's own events: the local character dies or passes out ("off" brings it back).
                if (parts[0] == "dead") Character.localCharacter.data.dead = rest != "off";
                else Character.localCharacter.data.fullyPassedOut = rest != "off";
                break;
            case "additem":
                // parts[1] is the name and parts[2] the ushort id. The remaining words are
                // rejoined with single spaces, so runs of spaces in the last argument collapse.
                ItemDatabase.Instance.Add(parts[1], ushort.Parse(parts[2], CultureInfo.InvariantCulture), string.Join(" ", parts.Skip(3)));
                break;
            case "join":
                // Any argument other than "master", including none, passes false.
                PhotonNetwork.JoinRoom(rest == "master");
                break;
            case "leave":
                PhotonNetwork.LeaveRoom();
                break;
            case "newplayer":
                PhotonNetwork.PlayerJoins();
                break;
            case "master":
                PhotonNetwork.SwitchMaster(int.Parse(rest, CultureInfo.InvariantCulture));
                break;
            case "recv":
                // The JSON is rebuilt from the split words, so a run of spaces inside a JSON
                // string shrinks to one. parts[1] parses as an int and parts[2] as a byte.
                string json = string.Join(" ", parts.Skip(3));
                PhotonNetwork.Receive(int.Parse(parts[1], CultureInfo.InvariantCulture), byte.Parse(parts[2], CultureInfo.InvariantCulture), Payload(json));
                break;
            default:
                Console.WriteLine("! unknown command: " + parts[0]);
                break;
        }
    }

    /// <summary>
    /// The parse ignores case, so "space" and "Space" both give KeyCode.Space. A numeric string
    /// parses as that value, and an unknown name throws ArgumentException, which Main prints.
    /// </summary>
    private static KeyCode Key(string name) => (KeyCode)Enum.Parse(typeof(KeyCode), name, true);

    /// <summary>
    /// The event carries only the given delta. ExecuteHierarchy starts at the target and climbs its
    /// parents to the first one with a handler of T, returning that object. A null result means no
    /// such object exists; it is reported rather than thrown, so the command still counts as run.
    /// </summary>
    private static void Send<T>(string path, ExecuteEvents.EventFunction<T> handler, Vector2 delta = default) where T : IEventSystemHandler
    {
        GameObject target = Find(path);
        if (ExecuteEvents.ExecuteHierarchy(target, new PointerEventData(EventSystem.current) { delta = delta }, handler) == null)
            Console.WriteLine("! nothing at " + path + " takes that");
    }

    private static TMP_InputField Field(string path)
    {
        GameObject go = Find(path);
        // An input field on the object or one of its ancestors wins over one among its
        // descendants. With neither, the command throws.
        return go.GetComponentInParent<TMP_InputField>() ?? go.GetComponentInChildren<TMP_InputField>() ?? throw new InvalidOperationException("no field at " + path);
    }

    /// <summary>The active object at a path: names separated by '/', the first found anywhere, Name#2 for the second.</summary>
    private static GameObject Find(string path)
    {
        // The search starts from every active root of a loaded scene.
        IEnumerable<Transform> scope = Roots();
        GameObject found = null;
        foreach (string part in path.Split('/'))
        {
            string name = part;
            int nth = 1;
            int hash = part.LastIndexOf('#');
            // A '#' at the start, or a suffix that is not a number, keeps the whole part as the
            // name. A failed TryParse leaves nth at 0, and Skip(-1) skips nothing, so the first
            // match is taken.
            if (hash > 0 && int.TryParse(part.Substring(hash + 1), out nth)) name = part.Substring(0, hash);
            // A part matches anywhere below the current scope, not only among direct children:
            // "Canvas/Label" finds a Label nested several levels under Canvas. Matches are counted
            // in depth-first order, with roots in the order Roots yields them, and a count past
            // the last match throws.
            found = scope.SelectMany(Walk).Where(t => t.gameObject.name == name).Skip(nth - 1).Select(t => t.gameObject).FirstOrDefault();
            if (found == null) throw new InvalidOperationException("nothing active at " + path);
            // Later parts search only the found object's children and their subtrees, never the
            // object itself.
            scope = found.transform.Cast<Transform>();
        }
        return found;
    }

    /// <summary>
    /// FindObjectsOfTypeAll also returns inactive objects and assets. The filters keep active
    /// top-level transforms that belong to a valid scene, which leaves out prefab assets. Root
    /// order is whatever that call returns.
    /// </summary>
    private static IEnumerable<Transform> Roots() =>
        Resources.FindObjectsOfTypeAll<Transform>().Where(t => t.parent == null && t.gameObject.activeInHierarchy && t.gameObject.scene.IsValid());

    /// <summary>
    /// Pre-order: a transform comes before its children, and an inactive one is skipped together
    /// with its whole subtree.
    /// </summary>
    private static IEnumerable<Transform> Walk(Transform t)
    {
        if (!t.gameObject.activeInHierarchy) yield break;
        yield return t;
        foreach (Transform child in t)
            foreach (Transform d in Walk(child)) yield return d;
    }

    private static void Screen()
    {
        foreach (Transform root in Roots()) Print(root, 0);
        // Prints, for example, "cursor: locked, hidden" or "cursor: free, visible". Any lock state
        // other than None is shown by its enum name in lower case.
        Console.WriteLine("cursor: " + (Cursor.lockState == CursorLockMode.None ? "free" : Cursor.lockState.ToString().ToLowerInvariant()) + (Cursor.visible ? ", visible" : ", hidden"));
    }

    /// <summary>
    /// An active object gets a line only when it has something to show. Its children are still
    /// indented one step deeper, so indentation follows tree depth even across silent levels. The
    /// parent/name label tells same-named objects apart.
    /// </summary>
    private static void Print(Transform t, int depth)
    {
        GameObject go = t.gameObject;
        if (!go.activeInHierarchy) return;
        var shown = new List<string>();
        TMP_InputField field = go.GetComponent<TMP_InputField>();
        Toggle toggle = go.GetComponent<Toggle>();
        TextMeshProUGUI text = go.GetComponent<TextMeshProUGUI>();
        RawImage icon = go.GetComponent<RawImage>();
        // An input field shows its text in brackets. A toggle shows [x] or [ ], but only when
        // there is no field. Either one adds "(locked)" when it is not interactable.
        if (field != null) shown.Add("[" + field.text + "]" + (field.interactable ? string.Empty : " (locked)"));
        else if (toggle != null) shown.Add((toggle.isOn ? "[x]" : "[ ]") + (toggle.interactable ? string.Empty : " (locked)"));
        // The field check keeps a field's own text from printing twice.
        if (text != null && text.enabled && !string.IsNullOrEmpty(text.text) && field == null) shown.Add("\"" + text.text + "\"");
        if (icon != null && icon.enabled && icon.texture != null) shown.Add("icon " + icon.texture.name + IconSize(icon));
        string label = t.parent != null ? t.parent.gameObject.name + "/" + go.name : go.name;
        if (shown.Count > 0) Console.WriteLine(new string(' ', depth * 2) + label + ": " + string.Join(" ", shown));
        // The walk stops below an input field, so its inner text objects are not listed again.
        if (field != null) return;
        foreach (Transform child in t) Print(child, depth + 1);
    }

    /// <summary>
    /// The icon's grandparent is taken as the group of sibling slots. The size is printed only when
    /// it differs from the most common size among the group's enabled, textured icons: with three
    /// 64x64 icons and one 80x80, only the 80x80 prints " (80x80)". On a tie, the size met first in
    /// child order wins, since OrderByDescending keeps that order.
    /// </summary>
    private static string IconSize(RawImage icon)
    {
        Transform group = icon.transform.parent != null ? icon.transform.parent.parent : null;
        if (group == null) return string.Empty;
        Vector2 size = icon.rectTransform.rect.size;
        // The icon being printed is itself in this list, because Print only reaches active objects
        // and checks enabled and texture first. So the list is never empty here and First cannot
        // throw.
        var sizes = group.GetComponentsInChildren<RawImage>().Where(r => r.enabled && r.texture != null && r.transform.parent.parent == group)
            .Select(r => r.rectTransform.rect.size).ToList();
        Vector2 common = sizes.GroupBy(s => s).OrderByDescending(g => g.Count()).First().Key;
        // "0.#" drops a zero fraction and keeps one digit: 80 gives "80" and 62.5 gives "62.5".
        return size == common ? string.Empty : " (" + size.x.ToString("0.#", CultureInfo.InvariantCulture) + "x" + size.y.ToString("0.#", CultureInfo.InvariantCulture) + ")";
    }

    /// <summary>
    /// Pockets are numbered from 1, although the slots are indexed from 0. Ground items are all
    /// active items in the Ground state, each with its distance from the character's Center to one
    /// decimal.
    /// </summary>
    private static void Inventory()
    {
        Character ch = Character.localCharacter;
        if (ch == null)
        {
            Console.WriteLine("no character in this scene");
            return;
        }
        Item held = ch.data.currentItem;
        Console.WriteLine("held: " + (held != null ? Describe(held.Prefab, held.data) : "nothing"));
        for (int i = 0; i < ch.player.itemSlots.Length; i++) Console.WriteLine("pocket " + (i + 1) + ": " + Describe(ch.player.itemSlots[i]));
        Console.WriteLine("backpack: " + Describe(ch.player.backpackSlot));
        Console.WriteLine("temporary: " + Describe(ch.player.tempFullSlot));
        foreach (Item item in Item.ALL_ACTIVE_ITEMS.Where(i => i != null && i.itemState == ItemState.Ground))
            Console.WriteLine("ground: " + Describe(item.Prefab, item.data) + " at " + Vector3.Distance(item.transform.position, ch.Center).ToString("0.0", CultureInfo.InvariantCulture) + " m");
    }

    private static string Describe(ItemSlot slot) => slot.IsEmpty() ? "empty" : Describe(slot.prefab, slot.data);

    /// <summary>
    /// When data is null, only the name is printed. Otherwise the braces hold the first 8
    /// characters of the guid, which is its first hex group in the default format. An integer entry
    /// under key 165 adds " [belt]" for 1 and " [belt, protected]" for 2; any other value, or no
    /// entry, adds nothing.
    /// </summary>
    private static string Describe(Item prefab, ItemInstanceData data)
    {
        string text = prefab.GetItemName(data);
        if (data != null) text += " {" + data.guid.ToString().Substring(0, 8) + "}";
        if (data != null && data.TryGetDataEntry((DataEntryKey)165, out IntItemData mark))
            text += mark.Value == 2 ? " [belt, protected]" : mark.Value == 1 ? " [belt]" : string.Empty;
        return text;
    }

    /// <summary>A JSON array from stdin as Photon would hand it over: numbers, bools and strings, and arrays of them.</summary>
    private static object Payload(string json)
    {
        using JsonDocument doc = JsonDocument.Parse(json);
        // The values are copied out of the document before it is disposed at the end of the
        // method.
        return Convert(doc.RootElement);
    }

    /// <summary>
    /// Every number must be a whole number within Int32, because GetInt32 throws otherwise: 1.5 or
    /// 3000000000 fails the command. An array whose items are all ints, all bools or all strings
    /// becomes int[], bool[] or string[]. A mixed, nested or empty array stays object[]: [1,2]
    /// gives int[], but [1,"a"] gives object[]. JSON null and objects become null.
    /// </summary>
    private static object Convert(JsonElement e)
    {
        switch (e.ValueKind)
        {
            case JsonValueKind.Number: return e.GetInt32();
            case JsonValueKind.True: return true;
            case JsonValueKind.False: return false;
            case JsonValueKind.String: return e.GetString();
            case JsonValueKind.Array:
                object[] items = e.EnumerateArray().Select(Convert).ToArray();
                if (items.Length > 0 && items.All(i => i is int)) return items.Cast<int>().ToArray();
                if (items.Length > 0 && items.All(i => i is bool)) return items.Cast<bool>().ToArray();
                if (items.Length > 0 && items.All(i => i is string)) return items.Cast<string>().ToArray();
                return items;
            default: return null;
        }
    }
}
