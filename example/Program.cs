// The host: the stand-in game and the BepInEx loader in one process. It loads PinVentory on the server
// side (unless --server-mod off) with the KindredLogistics stand-in, then on the client side, connects the
// player, and runs one frame after each of the player's actions read from standard input.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using ProjectM;
using ProjectM.Network;
using ProjectM.UI;
using Unity.Entities;
using UnityEngine;

// Parses the flag pairs, sets the BepInEx config folder under the chosen directory, hooks chat
// output and starts the server. It then loads the server-side plugins while
// Application.productName reads "VRisingServer", switches the name back to "VRising" and loads a
// second PinVentory instance for the client before the player joins. After one settling frame,
// each non-blank input line is split into an action word and its arguments and handed to Act.
// Act's return value decides whether one LocalGame.Frame follows. Errors of the three caught kinds
// print a message and the loop goes on; any other exception ends the program.
string dir = ".";
bool serverMod = true;
// Flags are read as pairs, so a trailing flag with no value is ignored, and an unknown flag is
// skipped together with its value; "--server-mod off" makes serverMod false, and any other value
// keeps it true.
for (int i = 0; i + 1 < args.Length; i += 2)
{
    if (args[i] == "--dir") dir = args[i + 1];
    else if (args[i] == "--server-mod") serverMod = args[i + 1] != "off";
}

// BepInEx builds each plugin's config file path from Paths.ConfigPath, so it is set before any
// plugin is constructed.
Paths.ConfigPath = Path.Combine(dir, "BepInEx", "config");
// Shown is a static event, so subscribing once here, before any world exists, catches every line a
// client chat system shows.
ClientChatSystem.Shown += text => Console.WriteLine("[chat] " + text);
LocalGame.StartServer("Vlad", 76561198000000001UL);

Application.productName = "VRisingServer";
// Only this load depends on --server-mod; the Logistics plugin and the client copy below always
// load.
if (serverMod) new PinVentory.PinVentoryPlugin().Load();
new Logistics.Plugin().Load();
Application.productName = "VRising";
// This is a separate instance from the server one, loaded before Join and the first Frame.
new PinVentory.PinVentoryPlugin().Load();
LocalGame.Join();
LocalGame.Frame();

string line;
while ((line = Console.ReadLine()) != null)
{
    // Empty pieces are dropped, so repeated spaces are harmless, and a blank line is skipped
    // without a frame.
    string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    try
    {
        // The action word is matched in any case and the arguments keep theirs; the whole trimmed
        // line goes along because chat needs the text with its spaces.
        if (Act(words[0].ToLowerInvariant(), words.Skip(1).ToArray(), line.Trim())) LocalGame.Frame();
    }
    catch (Exception ex) when (ex is FormatException or IndexOutOfRangeException or ArgumentException)
    {
        // A missing argument surfaces as IndexOutOfRangeException, a bad number as
        // FormatException, and an unknown item, key name or missing component as
        // ArgumentException; the line is reported and skipped.
        Console.WriteLine($"Cannot do '{line.Trim()}': {ex.Message}");
    }
}

// Returns false when no frame should follow (the action ran its own frames or did nothing).
static bool Act(string action, string[] a, string line)
{
    InventorySubMenu menu = LocalGame.Menu;
    switch (action)
    {
        case "chat":
            // After leave, Client is null, so chat is refused and no frame runs.
            if (LocalGame.Client == null) { Console.WriteLine("Not on the server."); return false; }
            // The trimmed line starts with "chat" in some case, so Substring(4) cuts exactly that
            // word; "Chat .pin 3" becomes " .pin 3", which is then trimmed to ".pin 3" and runs a
            // server command.
            LocalGame.Client.GetExistingSystemManaged<ClientChatSystem>().ParseCommand(line.Substring(4).Trim());
            return true;
        case "open":
            // While disconnected, OnOpen is skipped but a frame still runs.
            if (LocalGame.Client != null) menu.OnOpen();
            return true;
        case "close":
            menu.gameObject.SetActive(false);
            return true;
        case "hover":
            // Numbers are 1-based in input, and the group not named gets -1, so at most one cell
            // is hovered; "hover bag 3" sets bag index 2 and hotbar -1, and any other first word
            // clears both.
            menu.InventorySelectionGroup.HoveredEntryIndex = a[0] == "bag" ? int.Parse(a[1]) - 1 : -1;
            menu.ActionSlotSelectionGroup.HoveredEntryIndex = a[0] == "hotbar" ? int.Parse(a[1]) - 1 : -1;
            return true;
        case "key":
            // "ctrl+shift+5" gives the key "5" (last piece) and the modifiers ctrl and shift,
            // which are mapped to the left-hand keys; a lone digit maps to the Alpha key of that
            // digit.
            string[] keys = a[0].Split('+');
            Input.Press(ParseKey(keys[^1]), keys[..^1].Select(m => m.ToLowerInvariant() switch
            {
                "ctrl" => KeyCode.LeftControl,
                "shift" => KeyCode.LeftShift,
                "alt" => KeyCode.LeftAlt,
                _ => throw new FormatException($"unknown modifier {m}")
            }));
            return true;
        case "sort":
            // Sorting needs the menu open; otherwise nothing is sent and no frame runs.
            if (!menu.gameObject.activeSelf) { Console.WriteLine("The inventory is not open."); return false; }
            menu.SortInventory();
            return true;
        case "give":
        case "chest":
            // Give returns the amount that found no room, which is reported.
            int left = LocalGame.Give(action == "give" ? LocalGame.Character : LocalGame.Chest, Item(a[0]), int.Parse(a[1]));
            if (left > 0) Console.WriteLine($"{left} did not fit.");
            return true;
        case "take":
            Console.WriteLine($"Took {LocalGame.Take(Item(a[0]), int.Parse(a[1]))}.");
            return true;
        case "move":
            // Input slots are 1-based; with FirstBagSlot 8, "move 9 1" moves slot index 8, the
            // first bag slot, to index 0, the first hotbar slot.
            Move(int.Parse(a[0]) - 1, int.Parse(a[1]) - 1);
            return true;
        case "equip":
            if (!LocalGame.Equip(int.Parse(a[0]))) Console.WriteLine($"Slot {a[0]} holds no weapon.");
            return true;
        case "quicksend":
            LocalGame.QuickSend();
            return true;
        case "wait":
            // Frames run until their summed FrameSeconds reach the given seconds, parsed with the
            // invariant culture so "0.5" works in any locale; with 0.25-second frames, "wait 1"
            // runs four frames, and "wait 0" runs none. It returns false because its frames
            // already ran.
            for (float t = 0; t < float.Parse(a[0], System.Globalization.CultureInfo.InvariantCulture); t += LocalGame.FrameSeconds)
                LocalGame.Frame();
            return false;
        case "show":
            Show(menu);
            return false;
        case "leave":
            LocalGame.Leave();
            return true;
        case "join":
            // Join only runs when disconnected, so a repeated join does not connect the player
            // twice; a frame follows either way.
            if (LocalGame.Client == null) LocalGame.Join();
            return true;
        default:
            Console.WriteLine($"Unknown action '{action}'.");
            return false;
    }
}

static Stunlock.Core.PrefabGUID Item(string name) =>
    LocalGame.GameData.TryFindItem(name, out var guid) ? guid : throw new ArgumentException($"no item {name}");

static KeyCode ParseKey(string name) =>
    name.Length == 1 && char.IsDigit(name[0]) ? KeyCode.Alpha0 + (name[0] - '0') : Enum.Parse<KeyCode>(name, true);

// The player drags a stack to another slot: the client asks the server to move it.
static void Move(int from, int to)
{
    var em = LocalGame.Client.EntityManager;
    // The return value is ignored: with no local character, Entity.Null reaches GetComponentData,
    // which throws ArgumentException, and the input loop reports it.
    ConsoleShared.TryGetLocalCharacterInCurrentWorld(out Entity character, LocalGame.Client);
    var id = em.GetComponentData<NetworkId>(character);
    // SendNetworkEventTag marks the entity to be carried to the server, where
    // MoveItemBetweenInventoriesSystem reads it during the frame that Act's true return triggers.
    var evt = em.CreateEntity(ComponentType.ReadOnly<SendNetworkEventTag>(), ComponentType.ReadOnly<MoveItemBetweenInventoriesEvent>());
    // Both ends use the player's own NetworkId, so the move stays within one inventory; slots out
    // of range are dropped by the server system without an answer.
    em.SetComponentData(evt, new MoveItemBetweenInventoriesEvent { FromInventory = id, FromSlot = from, ToInventory = id, ToSlot = to });
}

// Every slot with its item, amount and the weapon in hand, and what the open screen draws over it.
static void Show(InventorySubMenu menu)
{
    var slots = LocalGame.ServerSlots();
    for (int i = 0; i < slots.Count; i++)
    {
        var stack = slots[i];
        // With FirstBagSlot 8, index 10 prints as "slot 11 (bag 3)" and index 2 as "slot 3 (hotbar
        // 3)".
        bool bag = i >= InventoryUtilitiesServer.FirstBagSlot;
        int cellIndex = bag ? i - InventoryUtilitiesServer.FirstBagSlot : i;
        string text = $"slot {i + 1} ({(bag ? "bag" : "hotbar")} {cellIndex + 1}): "
            + (stack.Amount > 0 ? $"{LocalGame.GameData.NameOf(stack.ItemType)} x{stack.Amount}" : "empty")
            + (LocalGame.IsEquipped(stack) ? " equipped" : "");
        var cells = (bag ? menu.InventorySelectionGroup : menu.ActionSlotSelectionGroup).Entries;
        // Cell drawings are read only while the menu object is active and only for cells that
        // exist; other slots print just their item.
        if (menu.gameObject.activeSelf && cellIndex < cells.Count)
        {
            Transform cell = cells[cellIndex].transform;
            for (int c = 0; c < cell.childCount; c++)
            {
                GameObject drawing = cell.GetChild(c).gameObject;
                // Inactive children are skipped; each active child adds its label text and/or its
                // image colour and sprite name, in child order.
                if (!drawing.activeSelf) continue;
                if (drawing.GetComponent<TMPro.TextMeshProUGUI>() is { } label) text += $" | {drawing.name} '{label.text}'";
                if (drawing.GetComponent<UnityEngine.UI.Image>() is { } image)
                    text += $" | {drawing.name} {image.color}{(image.sprite != null ? " " + image.sprite.name : "")}";
            }
        }
        Console.WriteLine(text);
    }
}
