using System;
using System.Linq;
using System.Text;
using Unity.Entities;
using ProjectM;
using ProjectM.CodeGeneration;
using ProjectM.UI;

namespace PinVentory;

/// <summary>
/// Pins a player's carried items as rules, and shows and removes them.
/// </summary>
internal static class ChatCommands
{
    /// <summary>
    /// {0} is filled with the pin hotkey through string.Format.
    /// </summary>
    private const string Help =
        "[PinVentory] Hover an item in your inventory and press {0} to pin it to that slot.\n" +
        ".pin list - show your pinned slots\n" +
        ".pin remove <slot> - remove a pin\n" +
        ".pin set <slot> <item name> - pin by name\n" +
        ".pin apply - move pinned items now\n" +
        ".pin toggle - switch the mod on or off";

    /// <summary>
    /// How many candidates are listed when a search matches several items.
    /// It also keeps the chat message a readable size.
    /// </summary>
    private const int MaxListedMatches = 8;

    /// <summary>
    /// Matches ".pin" alone or ".pin " followed by anything, in any case. ".pinx" is not a pin
    /// command and is left to the game.
    /// </summary>
    internal static bool IsPinCommand(string text)
    {
        return text != null
            && (text.Equals(".pin", StringComparison.OrdinalIgnoreCase)
                || text.StartsWith(".pin ", StringComparison.OrdinalIgnoreCase));
    }

    internal static void Execute(string text)
    {
        // The text is cut into at most three parts, so the tail keeps its spaces. ".pin set 12
        // Silver Ore" gives [".pin", "set", "12 Silver Ore"]. A bare ".pin" leaves the command
        // empty, which shows the help.
        string[] parts = text.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        string command = parts.Length > 1 ? parts[1].ToLowerInvariant() : "";

        // The server holds the pins, so hand everything over to it.
        if (ClientLink.Active)
        {
            ClientLink.ExecuteCommand(command, parts);
            return;
        }

        // Without the mod on the server, the pins are kept on this client.
        switch (command)
        {
            case "list":
                List();
                break;
            case "remove":
                Remove(parts);
                break;
            case "set":
                Set(parts);
                break;
            case "apply":
                RuleApplier.ApplyNow();
                GameAccess.ShowMessage("[PinVentory] Moving pinned items.");
                break;
            case "toggle":
                GameAccess.ShowMessage("[PinVentory] Pinned slots " + (RuleStore.Toggle() ? "on." : "off."));
                break;
            // These commands exist only with the server mod and have no local equivalent.
            case "auto":
            case "add":
                GameAccess.ShowMessage(
                    $"[PinVentory] '.pin {command}' needs PinVentory on the server. "
                    + "Here, use the pin key or .pin set and click Sort.");
                break;
            default:
                GameAccess.ShowMessage(string.Format(Help, PinVentoryPlugin.PinHotkey.Value));
                break;
        }
    }

    private static void List()
    {
        if (RuleStore.Rules.Count == 0)
        {
            GameAccess.ShowMessage("[PinVentory] No pinned slots yet.");
            return;
        }

        // The client may not have a world while it is not on a server
        // (the main menu), so the name may not be resolvable.
        World world = GameAccess.GetClientWorld();
        var lines = new StringBuilder("[PinVentory] Pinned slots (" + (RuleStore.Enabled ? "on" : "off") + "):");
        foreach (PinRule rule in RuleStore.Rules)
        {
            string name = world != null
                ? GameAccess.GetItemName(world, new Stunlock.Core.PrefabGUID(rule.ItemGuid))
                : rule.Name;
            lines.Append('\n').Append(rule.Slot).Append(": ").Append(name);
        }

        GameAccess.ShowMessage(lines.ToString());
    }

    private static void Remove(string[] parts)
    {
        // parts[2] is everything after "remove", so "remove 3 4" fails to parse. The slot is not
        // range-checked, and Remove reports whether a pin existed.
        if (parts.Length < 3 || !int.TryParse(parts[2].Trim(), out int slot))
        {
            GameAccess.ShowMessage("[PinVentory] Usage: .pin remove <slot>");
            return;
        }

        GameAccess.ShowMessage(RuleStore.Remove(slot)
            ? $"[PinVentory] Removed the pin from slot {slot}."
            : $"[PinVentory] Slot {slot} has no pin.");
    }

    private static void Set(string[] parts)
    {
        // TryParseSet shows its own message on bad usage or an unknown slot.
        if (TryParseSet(parts, out World world, out int slot, out ItemMatch match))
        {
            RuleStore.Set(slot, match.Guid, match.DisplayName);
            GameAccess.ShowMessage($"[PinVentory] Pinned '{match.DisplayName}' to slot {slot}.");
        }
    }

    /// <summary>
    /// Reads ".pin set &lt;slot&gt; &lt;item&gt;" the same way on both sides, so the
    /// client validates against its own inventory and world rather than
    /// taking the server's word for it.
    /// </summary>
    internal static bool TryParseSet(string[] parts, out World world, out int slot, out ItemMatch match)
    {
        world = null;
        slot = 0;
        match = null;

        // The tail is split once more into the slot and the name, so the name keeps its spaces:
        // "12 Silver Ore" gives ["12", "Silver Ore"].
        string[] args = parts.Length > 2 ? parts[2].Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries) : new string[0];
        // Slots are 1-based, so 0 and negative values are refused.
        if (args.Length < 2 || !int.TryParse(args[0], out slot) || slot < 1)
        {
            GameAccess.ShowMessage("[PinVentory] Usage: .pin set <slot> <item name>");
            return false;
        }

        if (!GameAccess.TryGetInventory(out world, out _, out Entity inventory))
        {
            return false;
        }

        int size = world.EntityManager.GetBuffer<InventoryBuffer>(inventory, true).Length;
        // With 1-based slots, slot == size is the last cell and is allowed.
        if (slot > size)
        {
            GameAccess.ShowMessage($"[PinVentory] Slot {slot} does not exist. Your inventory has {size} slots.");
            return false;
        }

        return TryResolveItem(world, inventory, args[1].Trim(), out match);
    }

    /// <summary>
    /// Looks the query up as an item. A single hit is used; none or
    /// several are refused, the latter with a short list to choose from.
    /// </summary>
    private static bool TryResolveItem(World world, Entity inventory, string query, out ItemMatch match)
    {
        match = null;
        System.Collections.Generic.List<ItemMatch> matches = ItemSearch.Find(world, inventory, query);

        if (matches.Count == 1)
        {
            match = matches[0];
            return true;
        }

        if (matches.Count == 0)
        {
            // A number that matches no item GUID was probably meant as an amount, so point to .pin
            // add.
            GameAccess.ShowMessage($"[PinVentory] No item found for '{query}'."
                + (int.TryParse(query, out _) ? " To keep an amount, use .pin add <slot> <amount>." : ""));
            return false;
        }

        // ItemSearch.Find checks exact internal names before display names, so typing a name from
        // this list narrows the search.
        var lines = new StringBuilder("[PinVentory] Several items match. Use the internal name:");
        foreach (ItemMatch m in matches.Take(MaxListedMatches))
        {
            lines.Append('\n').Append(m.DisplayName).Append(": ").Append(m.InternalName);
        }

        if (matches.Count > MaxListedMatches)
        {
            // For example, 11 matches list 8 names and then "...and 3 more."
            lines.Append("\n...and ").Append(matches.Count - MaxListedMatches).Append(" more.");
        }

        GameAccess.ShowMessage(lines.ToString());
        return false;
    }
}
