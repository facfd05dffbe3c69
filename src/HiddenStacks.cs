using System;
using System.Collections.Generic;
using System.Linq;
using ProjectM;
using Unity.Entities;

namespace PinVentory
{
    /// <summary>
    /// Takes a player's pinned stacks out of the inventory buffer while a sort, merge or stash runs, and keeps
    /// the moving and the putting back in one place. A pinned stack larger than its target only has the target
    /// amount hidden; the rest stays in the slot.
    /// </summary>
    internal sealed class HiddenStacks
    {
        /// <summary>Slots below this index are the hotbar, the rest is the bag.</summary>
        internal const int HotbarSlots = 8;

        internal readonly Entity Character;
        internal readonly Entity Inventory;
        internal readonly ulong PlatformId;
        private readonly string _context;
        internal readonly Dictionary<int, InventoryBuffer> BySlotIndex = new Dictionary<int, InventoryBuffer>();

        private HiddenStacks(Entity character, Entity inventory, ulong platformId, string context)
        {
            Character = character;
            Inventory = inventory;
            PlatformId = platformId;
            _context = context;
        }

        /// <summary>
        /// Returns null when the character is not a player, has no active pins or has no inventory.
        /// With keepIfEmpty an instance is returned even when nothing was hidden, so the caller can
        /// still arrange pins into their slots.
        /// </summary>
        internal static HiddenStacks Hide(EntityManager em, Entity character, string context, bool keepIfEmpty = false)
        {
            if (!ServerSide.TryGetPlayer(em, character, out ulong platformId) || !ServerPinStore.HasActivePins(platformId))
                return null;
            if (!InventoryUtilities.TryGetInventoryEntity(em, character, out Entity inventory, 0))
                return null;

            var hidden = new HiddenStacks(character, inventory, platformId, context);
            DynamicBuffer<InventoryBuffer> buffer = em.GetBuffer<InventoryBuffer>(inventory);

            // Copies an entry that already counts as empty in this buffer, and falls back to
            // default only when no slot is empty.
            var blank = EmptyEntry(buffer);

            foreach (ServerPin pin in ServerPinStore.Get(platformId).Pins)
            {
                // Pin slots count from 1 and buffer indices from 0, so slot 3 is index 2.
                int index = pin.Slot - 1;
                // Only a slot that still holds the pinned item is hidden.
                if (!ServerPinStore.Holds(buffer, pin.Slot, pin.ItemGuid))
                    continue;

                InventoryBuffer entry = buffer[index];
                // A target of zero or less pins the whole stack. For example, 100 in the slot
                // with a target of 20 gives keep 20: 20 are hidden and 80 stay in the slot.
                int keep = pin.Target > 0 ? Math.Min(entry.Amount, pin.Target) : entry.Amount;

                // A stack that is not plain is never split. It is hidden whole even when it is
                // above the target.
                if (keep < entry.Amount && ServerSide.IsPlainStack(entry))
                {
                    // The rest of the stack stays where it is, the sort moves that as it did before.
                    var pinned = entry;
                    pinned.Amount = keep;
                    var rest = entry;
                    rest.Amount = entry.Amount - keep;
                    hidden.BySlotIndex[index] = pinned;
                    buffer[index] = rest;
                }
                else
                {
                    hidden.BySlotIndex[index] = entry;
                    buffer[index] = blank;
                }
            }

            // A null result tells the caller there is nothing to restore.
            if (hidden.BySlotIndex.Count == 0)
                return keepIfEmpty ? hidden : null;

            PinVentoryPlugin.Logger.LogInfo(context + ": hid " +
                string.Join(", ", hidden.BySlotIndex.Select(e => "slot " + (e.Key + 1) + " " + e.Value.ItemType.GuidHash + " x" + e.Value.Amount)) + ".");

            return hidden;
        }

        /// <summary>
        /// Everything goes back to the slot it was hidden from. If that slot now holds the same item, the two stacks
        /// are joined up to the max stack; anything else there is moved to a free bag slot first, so nothing is lost
        /// and nothing is added.
        /// </summary>
        internal void RestoreExact(EntityManager em)
        {
            if (BySlotIndex.Count == 0) return;
            DynamicBuffer<InventoryBuffer> buffer = em.GetBuffer<InventoryBuffer>(Inventory);

            // Iterates over a copy because entries are removed from BySlotIndex inside the loop.
            foreach (KeyValuePair<int, InventoryBuffer> entry in BySlotIndex.ToList())
            {
                int index = entry.Key;
                InventoryBuffer moved = buffer[index];

                // Joins only two plain stacks of the same item. For example, 20 hidden and 15
                // sorted into the slot gives 35.
                if (moved.Amount > 0 && moved.ItemType.GuidHash == entry.Value.ItemType.GuidHash &&
                    ServerSide.IsPlainStack(moved) && ServerSide.IsPlainStack(entry.Value))
                {
                    InventoryBuffer restored = entry.Value;
                    restored.Amount += moved.Amount;
                    // The slot keeps at most the max stack. For example, with max 100, 20 hidden and 100
                    // sorted into the slot leave 100 there and move 20 on.
                    MoveOver(buffer, index, ref restored, ServerSide.MaxStack(restored.ItemType));
                    buffer[index] = restored;
                    BySlotIndex.Remove(index);
                    continue;
                }

                if (moved.Amount > 0)
                {
                    // The sort put something else there, and it has to go somewhere before the pinned stack can come back.
                    int free = FirstFreeBagSlot(buffer, index);
                    if (free < 0)
                    {
                        // The pinned stack then tops up other bag stacks of its item as far as they take it.
                        InventoryBuffer pinned = entry.Value;
                        MoveOver(buffer, index, ref pinned, 0);
                        if (pinned.Amount <= 0)
                        {
                            BySlotIndex.Remove(index);
                            continue;
                        }
                        BySlotIndex[index] = pinned;
                        PinVentoryPlugin.Logger.LogError(_context + ": NO FREE SLOT for " + buffer[index].ItemType.GuidHash +
                            " x" + buffer[index].Amount + "; pinned " + pinned.ItemType.GuidHash + " x" + pinned.Amount +
                            " stays hidden in memory.");
                        // The entry stays in BySlotIndex, so the pinned stack is not written over
                        // the item in the slot.
                        continue;
                    }
                    // The occupant is copied out before the pinned stack overwrites its slot.
                    buffer[free] = buffer[index];
                }

                buffer[index] = entry.Value;
                BySlotIndex.Remove(index);
            }

            PinVentoryPlugin.Logger.LogInfo(_context + ": restored pinned stacks.");
        }

        internal static InventoryBuffer EmptyEntry(DynamicBuffer<InventoryBuffer> buffer)
        {
            // A slot counts as empty only with no amount and a zero item hash.
            for (int i = 0; i < buffer.Length; i++)
                if (buffer[i].Amount <= 0 && buffer[i].ItemType.GuidHash == 0) return buffer[i];
            return default;
        }

        /// <summary>
        /// Moves what the stack holds above keep onto other bag stacks of the same item, up to the max stack, then
        /// what is still over into a free bag slot. Only a plain stack of a known item is moved.
        /// </summary>
        private static void MoveOver(DynamicBuffer<InventoryBuffer> buffer, int except, ref InventoryBuffer stack, int keep)
        {
            int max = ServerSide.MaxStack(stack.ItemType);
            if (max <= 0 || !ServerSide.IsPlainStack(stack)) return;
            for (int i = HotbarSlots; stack.Amount > keep && i < buffer.Length; i++)
            {
                InventoryBuffer other = buffer[i];
                if (i == except || other.Amount >= max || other.ItemType.GuidHash != stack.ItemType.GuidHash || !ServerSide.IsPlainStack(other)) continue;
                int moved = Math.Min(stack.Amount - keep, max - other.Amount);
                other.Amount += moved;
                stack.Amount -= moved;
                buffer[i] = other;
            }
            int free = stack.Amount > keep ? FirstFreeBagSlot(buffer, except) : -1;
            if (free < 0) return;
            InventoryBuffer rest = stack;
            rest.Amount -= keep;
            stack.Amount = keep;
            buffer[free] = rest;
        }

        private static int FirstFreeBagSlot(DynamicBuffer<InventoryBuffer> buffer, int except)
        {
            // Only bag slots are searched, so a displaced stack never lands on the hotbar. The
            // slot being restored is skipped.
            for (int i = HotbarSlots; i < buffer.Length; i++)
                if (i != except && buffer[i].Amount <= 0) return i;
            return -1;
        }
    }
}
