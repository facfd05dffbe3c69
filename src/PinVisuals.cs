using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using ProjectM;
using ProjectM.UI;
using Stunlock.Core;
using TMPro;
using Unity.Entities;
using UnityEngine;
using UnityEngine.UI;

namespace PinVentory;

/// <summary>
/// Draws on the inventory screen after each refresh: slot numbers in the bag, a warm frame around pinned slots
/// (stronger while the pinned item is missing), and a dark grey picture of the pinned item in an empty pinned slot.
/// </summary>
[HarmonyPatch]
internal static class PinVisuals
{
    private const string NumberName = "PinVentoryNumber";
    private const string FrameName = "PinVentoryFrame";
    private const string GhostName = "PinVentoryGhost";

    private static readonly Color FrameColor = new Color(1f, 0.6f, 0.2f, 0.45f);
    private static readonly Color MissingFrameColor = new Color(1f, 0.6f, 0.2f, 0.95f);
    private static readonly Color GhostColor = new Color(0.3f, 0.3f, 0.3f, 0.6f);

    [HarmonyPatch(typeof(InventorySubMenu), nameof(InventorySubMenu.Refresh))]
    [HarmonyPostfix]
    private static void Postfix(InventorySubMenu __instance)
    {
        try
        {
            // The pins in force: the server's while linked, else the fallback's. Pins that are off draw nothing.
            bool enabled = ClientLink.Active ? ClientLink.PinsEnabled : RuleStore.Enabled;
            Dictionary<int, int> pins = !enabled
                ? new Dictionary<int, int>()
                : ClientLink.Active
                    ? ClientLink.Pins.ToDictionary(p => p.Slot, p => p.ItemGuid)
                    : RuleStore.Rules.ToDictionary(r => r.Slot, r => r.ItemGuid);
            World world = GameAccess.GetClientWorld();
            Draw(__instance.ActionSlotSelectionGroup, 0, pins, world);
            Draw(__instance.InventorySelectionGroup, GameAccess.FirstBagIndex, pins, world);
        }
        catch (Exception ex)
        {
            PinVentoryPlugin.Logger.LogError($"Drawing pinned slots failed: {ex}");
        }
    }

    private static void Draw(GridSelectionGroup<ItemGridSelectionEntry, ItemGridSelectionEntry.Data> group,
        int firstIndex, Dictionary<int, int> pins, World world)
    {
        if (group == null) return;
        for (int cell = 0; cell < group.Entries.Count; cell++)
        {
            ItemGridSelectionEntry entry = group.Entries[cell];
            int slot = firstIndex + cell + 1;
            bool pinned = pins.TryGetValue(slot, out int item);
            bool empty = entry.EntryId.GuidHash == 0;

            // The hotbar already shows 1 to 8.
            TextMeshProUGUI number = Part<TextMeshProUGUI>(entry, NumberName,
                PinVentoryPlugin.ShowSlotNumbers.Value && firstIndex >= GameAccess.FirstBagIndex);
            if (number != null) number.text = slot.ToString();

            Image frame = Part<Image>(entry, FrameName, PinVentoryPlugin.ShowPinFrame.Value && pinned);
            if (frame != null) frame.color = entry.EntryId.GuidHash != item ? MissingFrameColor : FrameColor;

            Image ghost = Part<Image>(entry, GhostName, PinVentoryPlugin.ShowGhostIcons.Value && pinned && empty);
            if (ghost != null)
            {
                ghost.sprite = world?.GetExistingSystemManaged<GameDataSystem>().ManagedDataRegistry
                    .GetOrDefault<ManagedItemData>(new PrefabGUID(item))?.Icon;
                ghost.color = GhostColor;
            }
        }
    }

    /// <summary>The cell's drawing of that name, made on first use. Hidden, and null, while it is not shown.</summary>
    private static T Part<T>(ItemGridSelectionEntry entry, string name, bool shown) where T : Component, new()
    {
        Transform child = entry.transform.Find(name);
        if (child == null)
        {
            if (!shown) return null;
            var drawing = new GameObject(name);
            drawing.transform.SetParent(entry.transform, false);
            drawing.AddComponent<T>();
            child = drawing.transform;
        }

        child.gameObject.SetActive(shown);
        return shown ? child.gameObject.GetComponent<T>() : null;
    }
}
