using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace PinVentory;

// One pinned slot: the 1-based slot number shown in the UI and the
// InventoryBuffer.ItemType.GuidHash of the item.
// Name is only used in messages.
public sealed class PinRule
{
    public int Slot { get; set; }
    public int ItemGuid { get; set; }
    public string Name { get; set; }
}

internal static class RuleStore
{
    /// <summary>
    /// Same folder as the off flag, so both files go together.
    /// </summary>
    static readonly string FilePath = Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "PinVentory"), "rules.json");
    static readonly JsonSerializerOptions IndentedJson = new JsonSerializerOptions { WriteIndented = true };

    // Off switch: a marker file next to the rules, so the file format stays
    // the plain rule list.
    static readonly string OffFlagPath = Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "PinVentory"), "toggled-off");

    internal static bool Toggle()
    {
        if (Enabled)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(OffFlagPath));
            File.WriteAllText(OffFlagPath, "Pinned slots are switched off in the client-only fallback (.pin toggle). Delete this file or use .pin toggle to switch them on.");
        }
        else
        {
            File.Delete(OffFlagPath);
        }
        // Read back from the disk instead of just negated, so Enabled always matches what Load
        // will see on the next start.
        Enabled = !File.Exists(OffFlagPath);
        return Enabled;
    }

    internal static List<PinRule> Rules { get; private set; } = new List<PinRule>();

    internal static bool Enabled { get; private set; } = true;

    internal static void Load()
    {
        // Set before the rules file check, so the off flag also applies when rules.json does not
        // exist.
        Enabled = !File.Exists(OffFlagPath);
        // With no file, Rules keeps its current value, which is an empty list at start.
        if (!File.Exists(FilePath)) return;
        try
        {
            // A JSON null gives null, handled below. Entries that are null, have Slot 0 or less,
            // or have ItemGuid 0 are dropped. Example: slot 3 with item 5, then slot 3 with item
            // 7, leaves one rule, slot 3 with item 7.
            var loaded = JsonSerializer.Deserialize<List<PinRule>>(File.ReadAllText(FilePath));
            // One rule per slot: duplicates keep only their last entry.
            Rules = (loaded ?? new List<PinRule>())
                .Where(r => r != null && r.Slot > 0 && r.ItemGuid != 0)
                .GroupBy(r => r.Slot).Select(g => g.Last()).OrderBy(r => r.Slot)
                .ToList();
        }
        catch (Exception ex)
        {
            // Keep a copy of the unreadable file beside it and start empty.
            var backup = FilePath + ".bad";
            // Overwrites an earlier .bad copy. Rules keeps the value it had before this call.
            File.Copy(FilePath, backup, overwrite: true);
            PinVentoryPlugin.Logger.LogError($"Could not read rules.json, saved a copy as {backup}: {ex.Message}");
        }
    }

    internal static PinRule Find(int slot)
    {
        // Null when the slot has no rule.
        return Rules.FirstOrDefault(r => r.Slot == slot);
    }

    // One rule per slot: an existing rule for the slot is replaced, and an
    // existing rule for the item is replaced too (one item on two pinned
    // slots would move back and forth forever).
    internal static void Set(int slot, int itemGuid, string name)
    {
        // Example: slot 5 pins A and slot 12 pins B. Set(12, A) removes both, leaving only slot 12
        // with A.
        Rules.RemoveAll(r => r.Slot == slot || r.ItemGuid == itemGuid);
        Rules.Add(new PinRule { Slot = slot, ItemGuid = itemGuid, Name = name });
        // Kept sorted by slot, so NextMove handles pins in ascending slot order.
        Rules = Rules.OrderBy(r => r.Slot).ToList();
        Save();
    }

    internal static bool Remove(int slot)
    {
        var count = Rules.RemoveAll(r => r.Slot == slot);
        // Nothing is written when no rule matched.
        if (count > 0) Save();
        return count > 0;
    }

    // Write to a temporary file and move it over the old one.
    internal static void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
        var json = JsonSerializer.Serialize(Rules, IndentedJson);
        var tmp = FilePath + ".tmp";
        File.WriteAllText(tmp, json);
        // If the write fails, the old rules.json stays intact. A leftover .tmp is overwritten by
        // the next Save.
        File.Move(tmp, FilePath, overwrite: true);
    }
}
