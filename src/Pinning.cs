/*
 * Handles the pin key: finds the hovered inventory cell, maps it to an index into the inventory
 * buffer and checks that the UI item agrees with the buffer before changing anything. When
 * ClientLink is Active the request goes to the server as a "hotkey" message; otherwise a local
 * RuleStore rule is removed, added or replaced. Players see slots numbered from 1, while the
 * buffer index starts at 0. TryGetHoveredIndex looks at the bag grid before the hotbar, so the bag
 * wins if both report a hovered cell.
 */
using System.Collections.Generic;
using System.Linq;
using Il2CppUnityEngine = UnityEngine;
using ProjectM;
using ProjectM.UI;
using Stunlock.Network;
using Unity.Collections;
using Unity.Entities;

namespace PinVentory;

/// <summary>
/// Pins the item under the mouse pointer to the slot it is in.
/// </summary>
internal static class Pinning
{
    internal static void ToggleHoveredSlot(bool currentAmount)
    {
        InventorySubMenu menu = PinVentoryBehaviour.RefreshPlayerMenu(PinVentoryBehaviour.KnownMenus.Count == 0);
        if (menu == null)
        {
            PinVentoryPlugin.Logger.LogInfo("Pin key: inventory is not open.");
            return;
        }

        if (!TryGetHoveredIndex(menu, out int index, out ItemGridSelectionEntry entry))
        {
            PinVentoryPlugin.Logger.LogInfo(
                $"Pin key: no slot hovered (bag {menu.InventorySelectionGroup?.HoveredEntryIndex}, " +
                $"hotbar {menu.ActionSlotSelectionGroup?.HoveredEntryIndex}).");
            return;
        }

        if (!GameAccess.TryGetInventory(out World world, out _, out Entity inventory))
        {
            PinVentoryPlugin.Logger.LogWarning("Pin key: inventory not available.");
            return;
        }

        DynamicBuffer<InventoryBuffer> buffer = world.EntityManager.GetBuffer<InventoryBuffer>(inventory, true);
        // The hovered index is not bounded by the UI, so it is checked against the buffer before
        // it is read.
        if (index >= buffer.Length)
        {
            PinVentoryPlugin.Logger.LogWarning(
                $"Pin key: index {index} is outside the inventory ({buffer.Length}).");
            return;
        }

        // Which rule this cell already has, so pressing the key on an
        // occupied slot can say what will happen rather than stay silent.
        List<(int Slot, int ItemGuid)> pinned = ClientLink.Active
            ? ClientLink.Pins.Select(p => (p.Slot, p.ItemGuid)).ToList()
            : RuleStore.Rules.Select(r => (r.Slot, r.ItemGuid)).ToList();
        // Slot 4 is index 3; FirstOrDefault yields 0 when the slot has no pin, which the log shows
        // as none.
        int existingGuid = pinned.Where(p => p.Slot == index + 1)
            .Select(p => p.ItemGuid).FirstOrDefault();
        PinVentoryPlugin.Logger.LogInfo(
            $"Pin key: slot {index + 1}, inventory item {buffer[index].ItemType.GuidHash} x{buffer[index].Amount}, " +
            $"UI item {entry.EntryId.GuidHash}, pin here {(existingGuid != 0 ? existingGuid.ToString() : "none")}, " +
            $"{(ClientLink.Active ? "server" : "fallback")} pins [{string.Join(", ", pinned.Select(p => $"{p.Slot}={p.ItemGuid}"))}].");

        InventoryBuffer slot = buffer[index];
        bool occupied = slot.Amount > 0;
        // Refuses when the UI and the buffer disagree on whether the cell is empty, or on which
        // item it holds.
        if (occupied != (entry.EntryId.GuidHash != 0)
            || (occupied && slot.ItemType.GuidHash != entry.EntryId.GuidHash))
        {
            PinVentoryPlugin.Logger.LogWarning(
                $"Hovered entry {entry.EntryId.GuidHash} does not match inventory index {index} ({slot.ItemType.GuidHash}).");
            GameAccess.ShowMessage("[PinVentory] Could not read this slot, nothing changed.");
            return;
        }

        int itemSlot = index + 1;
        if (ClientLink.Active)
        {
            // Sends for example "hotkey 5 now" or "hotkey 5 whole"; the server decides what to do
            // and no local rule changes.
            ClientLink.Send($"hotkey {itemSlot}{(currentAmount ? " now" : " whole")}");
            return;
        }

        // The local rules hold only a slot and an item, so keeping an amount is refused here.
        if (currentAmount)
        {
            GameAccess.ShowMessage(
                $"[PinVentory] Amounts need PinVentory on the server. Use {PinVentoryPlugin.PinHotkey.Value} to pin the slot.");
            return;
        }

        PinRule existing = RuleStore.Find(itemSlot);

        // Pressing the key on a slot that already has a rule removes it.
        if (existing != null && (!occupied || existing.ItemGuid == slot.ItemType.GuidHash))
        {
            RuleStore.Remove(itemSlot);
            PinVentoryPlugin.Logger.LogInfo(
                $"Pin key: unpinned slot {itemSlot}.");
            GameAccess.ShowMessage($"[PinVentory] Unpinned '{existing.Name}' from slot {itemSlot}.");
            return;
        }

        if (!occupied)
        {
            GameAccess.ShowMessage($"[PinVentory] Slot {itemSlot} is empty. Put the item there first.");
            return;
        }

        string name = GameAccess.GetItemName(world, slot.ItemType);
        // Looked up before Set so the message can still report the slot this item was pinned to.
        PinRule moved = RuleStore.Rules.FirstOrDefault(r => r.ItemGuid == slot.ItemType.GuidHash);
        RuleStore.Set(itemSlot, slot.ItemType.GuidHash, name);
        string move = "";
        if (moved != null)
        {
            move += $" (moved from slot {moved.Slot})";
        }

        if (existing != null)
        {
            move += $", replacing '{existing.Name}'";
        }

        PinVentoryPlugin.Logger.LogInfo(
            $"Pin key: pinned {slot.ItemType.GuidHash} to slot {itemSlot}{move}.");
        GameAccess.ShowMessage($"[PinVentory] Pinned '{name}' to slot {itemSlot}{move}.");
    }

    private static bool TryGetHoveredIndex(InventorySubMenu menu, out int index, out ItemGridSelectionEntry entry)
    {
        index = -1;
        entry = null;

        GridSelectionGroup<ItemGridSelectionEntry, ItemGridSelectionEntry.Data> bag = menu.InventorySelectionGroup;
        // Bag cells are checked first and offset by FirstBagIndex to reach their inventory index.
        if (bag != null && bag.HoveredEntryIndex >= 0
            && bag.TryGetHoveredEntry(ref entry) && entry != null)
        {
            // The hotbar takes the first 8 slots of the inventory.
            index = bag.HoveredEntryIndex + GameAccess.FirstBagIndex;
            return true;
        }

        GridSelectionGroup<ItemGridSelectionEntry, ItemGridSelectionEntry.Data> hotbar =
            menu.ActionSlotSelectionGroup;
        if (hotbar != null && hotbar.HoveredEntryIndex >= 0
            && hotbar.TryGetHoveredEntry(ref entry) && entry != null)
        {
            // Hotbar cells are the first inventory entries, so their index is used as is.
            index = hotbar.HoveredEntryIndex;
            return true;
        }

        return false;
    }
}
