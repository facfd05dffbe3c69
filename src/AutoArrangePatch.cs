/*
 * Watches inventory change events each time the inventory reaction system updates, and reorders a
 * player's inventory so pinned items sit in their pinned slots. The prefix runs before the system.
 * It groups the frame's events by owning player, cancels arrivals that pair with a matching change
 * for the same player, and records players with an unmatched arrival in a shared static set. The
 * postfix runs after the system. It arranges each recorded player's inventory buffer by swapping
 * entries in place, then empties the set.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using ProjectM;
using Unity.Collections;
using Unity.Entities;
using ProjectM.Network;
using ProjectM.Shared;
using Stunlock.Core;
using UnityEngine;
using TMPro;
using BepInEx.Logging;
using Unity.Mathematics;
using VampireCommandFramework;

namespace PinVentory
{
    // Auto-arrange: when a pinned item enters a player's inventory, it is moved into its pinned
    // slot right away, swapping with whatever sat there.
    [HarmonyPatch]
    internal static class AutoArrangePatch
    {
        // Inventory change events are read in the prefix; the players that received items are
        // arranged in the postfix.
        private static EntityQuery _query;
        /// <summary>
        /// Set once the query exists, so the prefix builds it only on its first call and reuses it
        /// afterwards.
        /// </summary>
        private static bool _hasQuery;
        private static readonly HashSet<Entity> Pending = new HashSet<Entity>();

        [HarmonyPatch(typeof(ReactToInventoryChangedSystem), nameof(ReactToInventoryChangedSystem.OnUpdate))]
        [HarmonyPrefix]
        private static void Prefix(ReactToInventoryChangedSystem __instance)
        {
            // Declared outside the try so the finally can dispose the temporary array even when a
            // later step throws; IsCreated covers the case where it was never allocated.
            NativeArray<Entity> entities = default;
            try
            {
                var em = __instance.EntityManager;
                if (!_hasQuery)
                {
                    _query = em.CreateEntityQuery(ComponentType.ReadOnly<InventoryChangedEvent>());
                    _hasQuery = true;
                }
                entities = _query.ToEntityArray(Allocator.Temp);
                if (entities.Length == 0)
                {
                    return;
                }

                // Arrivals and other changes, keyed by the player owning the inventory.
                var arrivals = new Dictionary<Entity, List<(int item, int amount)>>();
                var departures = new Dictionary<Entity, List<(int item, int amount)>>();
                foreach (var eventEntity in entities)
                {
                    var evt = em.GetComponentData<InventoryChangedEvent>(eventEntity);
                    // Destroyed events are dropped, so they are neither arrivals nor partners that
                    // could cancel one.
                    if (evt.ChangeType == InventoryChangedEventType.Destroyed)
                    {
                        continue;
                    }
                    // Events on inventories not linked to an existing player character resolve to
                    // Entity.Null, so other containers never trigger arranging.
                    var player = PlayerOf(em, evt.InventoryEntity);
                    if (player == Entity.Null)
                    {
                        continue;
                    }
                    // Only Obtained counts as an arrival; every other remaining change type goes
                    // into departures, whatever its sign.
                    var book = evt.ChangeType == InventoryChangedEventType.Obtained ? arrivals : departures;
                    if (!book.TryGetValue(player, out var list))
                    {
                        list = new List<(int item, int amount)>();
                        book[player] = list;
                    }
                    // The absolute amount lets a removal match an arrival of the same size: -5 and
                    // +5 of one item both record 5.
                    list.Add((evt.Item.GuidHash, Math.Abs(evt.Amount)));
                }

                foreach (var kv in arrivals)
                {
                    departures.TryGetValue(kv.Key, out var removed);
                    foreach (var incoming in kv.Value)
                    {
                        // An arrival paired with a change of the same item and amount in the
                        // same player's inventories is a move among them and is ignored.
                        var sourceChange = removed == null ? -1 :
                            removed.FindIndex(o => o.item == incoming.item && o.amount == incoming.amount);
                        if (sourceChange >= 0)
                        {
                            // Each departure cancels at most one arrival: with +5, +5 and a single
                            // -5 of one item, the first +5 consumes the -5 and the second +5 marks
                            // the player.
                            removed.RemoveAt(sourceChange);
                            continue;
                        }
                        // One unmatched arrival is enough to arrange the whole inventory, so the
                        // rest of this player's list is not checked.
                        Pending.Add(kv.Key);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                PinVentoryPlugin.Logger.LogError("Auto-arrange check failed: " + ex.Message);
            }
            finally
            {
                if (entities.IsCreated)
                {
                    entities.Dispose();
                }
            }
        }

        [HarmonyPatch(typeof(ReactToInventoryChangedSystem), nameof(ReactToInventoryChangedSystem.OnUpdate))]
        [HarmonyPostfix]
        private static void Postfix(ReactToInventoryChangedSystem __instance)
        {
            if (Pending.Count == 0)
            {
                return;
            }
            var em = __instance.EntityManager;
            // Each player gets its own try, so an exception for one is logged and the others are
            // still arranged.
            foreach (var character in Pending)
            {
                try
                {
                    Arrange(em, character);
                }
                catch (Exception ex)
                {
                    PinVentoryPlugin.Logger.LogError("Auto-arrange failed: " + ex.Message);
                }
            }
            // Cleared after the loop, because changing a HashSet while enumerating it throws.
            Pending.Clear();
        }

        private static Entity PlayerOf(EntityManager em, Entity inventory)
        {
            if (inventory == Entity.Null || !em.Exists(inventory) || !em.HasComponent<InventoryConnection>(inventory))
            {
                return Entity.Null;
            }
            var owner = em.GetComponentData<InventoryConnection>(inventory).InventoryOwner;
            return owner != Entity.Null && em.Exists(owner) && em.HasComponent<PlayerCharacter>(owner)
                ? owner
                : Entity.Null;
        }

        // Puts each pinned item into its pinned slot, swapping with what was there. Never moves
        // an equipped item.
        private static void Arrange(EntityManager em, Entity character)
        {
            // Nothing happens without a resolved platform id, or when pinning is off, auto-arrange
            // is off or there are no pins.
            if (!ServerSide.TryGetPlayer(em, character, out var pid))
            {
                return;
            }
            var data = ServerPinStore.Get(pid);
            if (!data.Enabled || !data.AutoArrange || data.Pins.Count == 0)
            {
                return;
            }
            if (!InventoryUtilities.TryGetInventoryEntity(em, character, out var inv))
            {
                return;
            }
            var buffer = em.GetBuffer<InventoryBuffer>(inv);

            // Slots that already hold their pinned item stay out of any shuffling.
            var settled = new HashSet<int>();
            foreach (var pin in data.Pins)
            {
                if (ServerPinStore.Holds(buffer, pin.Slot, pin.ItemGuid))
                {
                    // Pin slots are 1-based while buffer indexes are 0-based, so pin slot 1 is
                    // index 0.
                    settled.Add(pin.Slot - 1);
                }
            }

            foreach (var pin in data.Pins)
            {
                var target = pin.Slot - 1;
                if (target < 0 || target >= buffer.Length || settled.Contains(target))
                {
                    continue;
                }
                var pinned = buffer[target];
                // An equipped item in the target slot keeps it in place; an empty target (Amount
                // 0) skips the equipped check.
                if (pinned.Amount > 0 && ServerSide.IsEquipped(em, character, pinned))
                {
                    continue;
                }
                // Settled indexes are excluded, so an item already in its own pinned slot is not
                // pulled out to fill another pin of the same item.
                var source = FindSource(em, character, buffer, pin.ItemGuid, target, settled);
                if (source < 0)
                {
                    continue;
                }
                // For pin slot 3 with the item found at index 12, that stack moves to index 2 and
                // the old index-2 entry, possibly empty, moves to index 12; the target then counts
                // as settled for later pins.
                buffer[target] = buffer[source];
                buffer[source] = pinned;
                settled.Add(target);
                PinVentoryPlugin.Logger.LogInfo("Auto-arrange: " + ServerSide.PrefabName(pin.ItemGuid) +
                    " moved from slot " + (source + 1) + " to its pinned slot " + pin.Slot +
                    (pinned.Amount > 0 ? ", swapped with " + ServerSide.PrefabName(pinned.ItemType.GuidHash) : "") + ".");
            }
        }

        // Looks in the bag first, then in the hotbar.
        private static int FindSource(EntityManager em, Entity character, DynamicBuffer<InventoryBuffer> buffer,
            int item, int target, HashSet<int> settled)
        {
            for (var pass = 0; pass < 2; pass++)
            {
                // Pass 0 covers HotbarSlots up to the buffer end (the bag). Pass 1 covers 0 up to
                // HotbarSlots, capped at the buffer length. When HotbarSlots is at least the
                // length, pass 0 finds nothing.
                var from = pass == 0 ? HiddenStacks.HotbarSlots : 0;
                var to = pass == 0 ? buffer.Length : Math.Min(HiddenStacks.HotbarSlots, buffer.Length);
                for (var i = from; i < to; i++)
                {
                    var inSlot = buffer[i];
                    // The first non-empty, unequipped stack of the pinned item outside the target
                    // and all settled slots wins; -1 means none exists and the caller leaves that
                    // pin alone.
                    if (i != target && !settled.Contains(i) && inSlot.Amount > 0 &&
                        inSlot.ItemType.GuidHash == item && !ServerSide.IsEquipped(em, character, inSlot))
                    {
                        return i;
                    }
                }
            }
            return -1;
        }
    }
}
