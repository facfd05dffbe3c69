using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using ProjectM;
using ProjectM.Network;
using Unity.Collections;
using Unity.Entities;

namespace PinVentory
{
    /// <summary>
    /// Sorting on the server. SortSingleInventorySystem.OnUpdate handles the sort requests, so the pinned stacks
    /// are hidden before it runs and arranged back into their slots after it.
    /// Anything that goes wrong here restores the buffer exactly as it was, so a failure gives back the game's
    /// own sort and never loses an item.
    /// </summary>
    [HarmonyPatch]
    internal static class ServerSortPatch
    {
        /// <summary>
        /// Every inventory hidden by the prefix waits here until the postfix or a failure path puts
        /// its stacks back.
        /// </summary>
        private static readonly List<HiddenStacks> Pending = new List<HiddenStacks>();

        [HarmonyPatch(typeof(SortSingleInventorySystem), nameof(SortSingleInventorySystem.OnUpdate))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)] // must hide before any other prefix reads the request
        private static void Prefix(SortSingleInventorySystem __instance)
        {
            try
            {
                EntityManager em = __instance.EntityManager;
                NativeArray<Entity> requests = __instance._EventQuery.ToEntityArray(Allocator.Temp);
                try
                {
                    foreach (Entity request in requests)
                    {
                        FromCharacter from = em.GetComponentData<FromCharacter>(request);
                        SortSingleInventoryEvent sort = em.GetComponentData<SortSingleInventoryEvent>(request);
                        // Only a sort of the requesting character's own inventory is handled. Any
                        // other inventory is sorted as usual.
                        if (!em.HasComponent<NetworkId>(from.Character) || sort.Inventory != em.GetComponentData<NetworkId>(from.Character))
                            continue;

                        // keepIfEmpty lets Rearrange run for pins whose slot did not hold the
                        // item, so the item can be fetched into the slot.
                        HiddenStacks hidden = HiddenStacks.Hide(em, from.Character, "Sort", keepIfEmpty: true);
                        if (hidden != null) Pending.Add(hidden);
                    }
                }
                finally { requests.Dispose(); }
            }
            catch (Exception ex)
            {
                PinVentoryPlugin.Logger.LogError("Sort prefix failed: " + ex);
                // Puts back what was hidden for earlier requests before the exception.
                RestoreAll("Sort prefix");
            }
        }

        [HarmonyPatch(typeof(SortSingleInventorySystem), nameof(SortSingleInventorySystem.OnUpdate))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)] // after every other postfix has run
        private static void Postfix(SortSingleInventorySystem __instance)
        {
            if (Pending.Count == 0) return;
            EntityManager em = __instance.EntityManager;

            // Iterates over a copy because Pending is changed inside the loop.
            foreach (HiddenStacks hidden in Pending.ToList())
            {
                // The game's sorted buffer is written back first and the hidden stacks restored on
                // top of it. In the other order the copy would erase the restored stacks.
                InventoryBuffer[] copy = CopyBuffer(em, hidden.Inventory);
                try
                {
                    if (!Rearrange(em, hidden))
                    {
                        WriteBuffer(em, hidden.Inventory, copy);
                        hidden.RestoreExact(em);
                        Tell(em, hidden, "Not enough free slots to arrange your pinned items, so the game's normal sort was kept. Nothing was lost.");
                    }
                }
                catch (Exception ex)
                {
                    PinVentoryPlugin.Logger.LogError("Sort rearrange failed, keeping the game's sort and restoring pinned stacks: " + ex);
                    WriteBuffer(em, hidden.Inventory, copy);
                    hidden.RestoreExact(em);
                    Tell(em, hidden, "An error stopped arranging your pinned items, so the game's normal sort was kept. Nothing was lost. Details are in the server log.");
                }
                Pending.Remove(hidden);
            }
        }

        [HarmonyPatch(typeof(SortSingleInventorySystem), nameof(SortSingleInventorySystem.OnUpdate))]
        [HarmonyFinalizer]
        private static Exception Finalizer(Exception __exception)
        {
            // A Harmony finalizer runs even when the original or a patch throws. Returning the
            // exception lets it propagate as before.
            if (__exception != null)
            {
                PinVentoryPlugin.Logger.LogError("Sort failed: " + __exception.Message);
                RestoreAll("Sort finalizer");
            }
            return __exception;
        }

        /// <summary>After a failure, puts the stacks of every pending sort back where they were hidden from.</summary>
        private static void RestoreAll(string context)
        {
            World world = ServerSide.ServerWorld();
            // Without a server world, Pending is left as it is.
            if (world == null) return;
            foreach (HiddenStacks hidden in Pending.ToList())
            {
                hidden.RestoreExact(world.EntityManager);
                Pending.Remove(hidden);
            }
        }

        private static void Tell(EntityManager em, HiddenStacks hidden, string text)
        {
            try
            {
                // The character may be gone by now. Telling the player is best effort, and
                // failures are only logged.
                if (!em.Exists(hidden.Character) || !em.HasComponent<PlayerCharacter>(hidden.Character)) return;
                Entity userEntity = em.GetComponentData<PlayerCharacter>(hidden.Character).UserEntity;
                if (em.HasComponent<User>(userEntity))
                    ServerLink.SendText(em, em.GetComponentData<User>(userEntity), "[PinVentory] " + text);
            }
            catch (Exception ex) { PinVentoryPlugin.Logger.LogWarning("Could not tell the player about the sort: " + ex.Message); }
        }

        /// <summary>A copy of the buffer, written back wholesale if anything below goes wrong.</summary>
        private static InventoryBuffer[] CopyBuffer(EntityManager em, Entity inventory)
        {
            DynamicBuffer<InventoryBuffer> buffer = em.GetBuffer<InventoryBuffer>(inventory);
            var copy = new InventoryBuffer[buffer.Length];
            for (int i = 0; i < buffer.Length; i++) copy[i] = buffer[i];
            return copy;
        }

        private static void WriteBuffer(EntityManager em, Entity inventory, InventoryBuffer[] copy)
        {
            DynamicBuffer<InventoryBuffer> buffer = em.GetBuffer<InventoryBuffer>(inventory);
            // Both lengths bound the loop, so a buffer whose length changed is not overrun.
            for (int i = 0; i < buffer.Length && i < copy.Length; i++) buffer[i] = copy[i];
        }

        /// <summary>
        /// The player's layout wins: gathers the stacks that remain, tops up the pinned stacks from them, then puts
        /// each pin in the slot it belongs to. False if the remaining stacks do not fit, and the caller restores.
        /// </summary>
        private static bool Rearrange(EntityManager em, HiddenStacks hidden)
        {
            DynamicBuffer<InventoryBuffer> buffer = em.GetBuffer<InventoryBuffer>(hidden.Inventory);
            var empty = HiddenStacks.EmptyEntry(buffer);
            List<ServerPin> pins = ServerPinStore.Get(hidden.PlatformId).Pins;
            // A copy, so hidden.BySlotIndex stays intact if this returns false and the caller
            // calls RestoreExact.
            var pinnedSlots = new Dictionary<int, InventoryBuffer>(hidden.BySlotIndex); // slot index -> the stack that belongs there
            var rest = new List<InventoryBuffer>();                                     // everything else, placed last

            // Collects what the sort left in the bag. Unpinned hotbar slots stay where they are.
            for (int i = HiddenStacks.HotbarSlots; i < buffer.Length; i++)
                if (buffer[i].Amount > 0) rest.Add(buffer[i]);

            // What the sort left in a pinned hotbar slot joins the pinned stack if it is the same item,
            // anything else goes with the rest.
            foreach (int slot in pinnedSlots.Keys.Where(k => k < HiddenStacks.HotbarSlots).ToList())
            {
                InventoryBuffer nest = buffer[slot];
                if (nest.Amount <= 0) continue; // nothing left in that slot
                InventoryBuffer pinned = pinnedSlots[slot];
                if (nest.ItemType.GuidHash == pinned.ItemType.GuidHash && ServerSide.IsPlainStack(nest) && ServerSide.IsPlainStack(pinned))
                {
                    pinned.Amount += nest.Amount;
                    pinnedSlots[slot] = pinned;
                }
                else
                {
                    rest.Add(nest);
                }
            }

            // Tops up in slot order, so lower slots fill first. For example, with max 100, a
            // pinned 30 and loose 50 and 40, the pin gets 100 and the loose stacks are left with 0
            // and 20.
            foreach (int slot in pinnedSlots.Keys.OrderBy(k => k).ToList())
            {
                InventoryBuffer pinned = pinnedSlots[slot];
                int max = ServerSide.MaxStack(pinned.ItemType);
                // A pin that cannot stack, or is not a plain stack, is not topped up.
                if (max <= 0 || !ServerSide.IsPlainStack(pinned)) continue;

                for (int i = 0; i < rest.Count && pinned.Amount < max; i++)
                {
                    InventoryBuffer loose = rest[i];
                    if (loose.ItemType.GuidHash != pinned.ItemType.GuidHash || !ServerSide.IsPlainStack(loose)) continue;
                    int moved = Math.Min(loose.Amount, max - pinned.Amount);
                    pinned.Amount += moved;
                    loose.Amount -= moved;
                    rest[i] = loose;
                }
                pinnedSlots[slot] = pinned;
            }
            // Loose stacks emptied by the top-up are dropped so they take no slot.
            rest.RemoveAll(e => e.Amount <= 0);

            // Handles pins whose slot did not hold the item when hidden. The item is fetched from
            // the loose stacks or the hotbar.
            foreach (ServerPin pin in pins)
            {
                int target = pin.Slot - 1;
                if (target < 0 || target >= buffer.Length || pinnedSlots.ContainsKey(target)) continue; // two pins, same slot: one moves, the other stays wherever it is
                // Takes the first loose stack of the item whole, whatever its amount.
                int restIndex = rest.FindIndex(e => e.ItemType.GuidHash == pin.ItemGuid);
                int from = -1;
                if (restIndex < 0)
                {
                    // Not among the loose stacks: it may still sit on the hotbar.
                    from = FindOnHotbar(em, hidden.Character, buffer, pin.ItemGuid, target, pinnedSlots);
                    if (from < 0) continue;
                }

                if (target < HiddenStacks.HotbarSlots && from != target && buffer[target].Amount > 0)
                {
                    // The weapon in hand stays where it is; this pin waits for the next sort.
                    var leaving = buffer[target];
                    if (ServerSide.IsEquipped(em, hidden.Character, leaving))
                    {
                        PinVentoryPlugin.Logger.LogInfo("Sort: hotbar slot " + pin.Slot + " holds the equipped weapon, its pin is skipped this time.");
                        continue;
                    }
                    // When the item comes from the hotbar, the occupant is handled by the swap
                    // below instead.
                    if (from < 0) rest.Add(leaving); // the stack in the target slot makes room and goes with the rest
                }

                if (from >= 0)
                {
                    InventoryBuffer found = buffer[from];
                    if (target >= HiddenStacks.HotbarSlots)
                    {
                        // A hotbar item moving to a bag slot leaves its hotbar slot empty.
                        buffer[from] = empty;
                        PinVentoryPlugin.Logger.LogInfo("Sort: pinned item moved from hotbar slot " + (from + 1) + " to bag slot " + pin.Slot + ".");
                    }
                    else if (from != target)
                    {
                        buffer[from] = buffer[target].Amount > 0 ? buffer[target] : empty;
                        PinVentoryPlugin.Logger.LogInfo("Sort: pinned item moved from hotbar slot " + (from + 1) + " to hotbar slot " + pin.Slot + ", the two slots swapped.");
                    }
                    pinnedSlots[target] = found;
                }
                else
                {
                    pinnedSlots[target] = rest[restIndex];
                    rest.RemoveAt(restIndex);
                }
            }

            // Counts the slots WriteLayout can fill: not pinned and not an occupied hotbar slot.
            // The hotbar writes above are undone by the caller's copy if this fails.
            int freeSoon = 0;
            for (int i = 0; i < buffer.Length; i++)
                if (!pinnedSlots.ContainsKey(i) && !(i < HiddenStacks.HotbarSlots && buffer[i].Amount > 0)) freeSoon++;
            if (rest.Count > freeSoon)
            {
                PinVentoryPlugin.Logger.LogError("Sort: " + rest.Count + " stack(s) but only " + freeSoon + " free slot(s) after placing the pins. This should not happen; keeping the game's sort.");
                return false;
            }

            WriteLayout(buffer, empty, pinnedSlots, rest);
            // The pinned stacks are now in the buffer, so a later RestoreExact does nothing.
            hidden.BySlotIndex.Clear();
            return true;
        }

        /// <summary>Where the pinned item sits on the hotbar, away from the weapon in hand, else -1.</summary>
        private static int FindOnHotbar(EntityManager em, Entity character, DynamicBuffer<InventoryBuffer> buffer,
            int item, int target, Dictionary<int, InventoryBuffer> pinnedSlots)
        {
            // The target slot is checked first, so an item already in place is not moved.
            if (target < HiddenStacks.HotbarSlots && buffer[target].Amount > 0 && buffer[target].ItemType.GuidHash == item && !ServerSide.IsEquipped(em, character, buffer[target])) return target;
            for (int i = 0; i < HiddenStacks.HotbarSlots && i < buffer.Length; i++)
            {
                // Slots already claimed by a pin are not taken from.
                if (i == target || pinnedSlots.ContainsKey(i)) continue;
                InventoryBuffer e = buffer[i];
                if (e.Amount > 0 && e.ItemType.GuidHash == item && !ServerSide.IsEquipped(em, character, e)) return i;
            }
            return -1;
        }

        /// <summary>
        /// Writes the new layout: every bag slot cleared, each pinned stack put in its slot and the remaining
        /// stacks filled into the free bag slots in order. Only if the bag is full do they go to any free slot.
        /// </summary>
        private static void WriteLayout(DynamicBuffer<InventoryBuffer> buffer, InventoryBuffer empty,
            Dictionary<int, InventoryBuffer> pinnedSlots, List<InventoryBuffer> rest)
        {
            // Pinned hotbar slots are overwritten by the next line. Unpinned hotbar slots keep
            // their contents.
            for (int i = HiddenStacks.HotbarSlots; i < buffer.Length; i++) buffer[i] = empty;
            foreach (KeyValuePair<int, InventoryBuffer> placed in pinnedSlots) buffer[placed.Key] = placed.Value;

            int next = 0;
            for (int i = HiddenStacks.HotbarSlots; i < buffer.Length && next < rest.Count; i++)
            {
                if (pinnedSlots.ContainsKey(i)) continue;
                buffer[i] = rest[next++];
            }

            if (next < rest.Count)
            {
                PinVentoryPlugin.Logger.LogError("Sort: " + (rest.Count - next) + " stack(s) did not fit. This should not happen; restoring them to any free slot.");
                // Any empty slot, hotbar included, is used only here.
                for (int i = 0; i < buffer.Length && next < rest.Count; i++)
                    if (buffer[i].Amount <= 0) buffer[i] = rest[next++];
            }
            PinVentoryPlugin.Logger.LogInfo("Sort: arranged " + pinnedSlots.Count + " pinned stack(s) and " + next + " other stack(s).");
        }
    }

    /// <summary>
    /// Quick Send merges the inventory into nearby containers. The call can nest, so the pinned stacks are
    /// hidden on the outermost entry and put back when that one is done.
    /// </summary>
    [HarmonyPatch]
    internal static class ServerQuickSendPatch
    {
        /// <summary>
        /// Static, so only one outermost merge is tracked at a time.
        /// </summary>
        private static HiddenStacks _hidden;
        private static int _depth;

        [HarmonyPatch(typeof(InventoryUtilitiesServer), nameof(InventoryUtilitiesServer.TrySmartMergeInventories))]
        [HarmonyPrefix]
        private static void Prefix(EntityManager entityManager, Entity fromInventoryOwnerEntity)
        {
            _depth++;
            // Only the outermost call hides. Nested calls only count depth.
            if (_depth != 1) return;
            // Hide may return null, and Leave then has nothing to restore.
            try { _hidden = HiddenStacks.Hide(entityManager, fromInventoryOwnerEntity, "Quick Send"); }
            catch (Exception ex) { PinVentoryPlugin.Logger.LogError("Quick Send prefix failed: " + ex); }
        }

        [HarmonyPatch(typeof(InventoryUtilitiesServer), nameof(InventoryUtilitiesServer.TrySmartMergeInventories))]
        [HarmonyPostfix]
        private static void Postfix(EntityManager entityManager) => Leave(entityManager);

        [HarmonyPatch(typeof(InventoryUtilitiesServer), nameof(InventoryUtilitiesServer.TrySmartMergeInventories))]
        [HarmonyFinalizer]
        private static Exception Finalizer(Exception __exception)
        {
            if (__exception != null)
            {
                PinVentoryPlugin.Logger.LogError("Quick Send failed: " + __exception.Message);
                World world = ServerSide.ServerWorld();
                // Forces the count to zero so the hidden stacks come back at once, whichever level
                // threw. Outer levels then find nothing to restore.
                if (world != null) { _depth = 1; Leave(world.EntityManager); }
            }
            return __exception;
        }

        private static void Leave(EntityManager em)
        {
            if (_depth > 0) _depth--;
            if (_depth == 0 && _hidden != null)
            {
                _hidden.RestoreExact(em);
                _hidden = null;
            }
        }
    }

    /// <summary>
    /// KindredLogistics' .stash command merges the whole inventory and deposits it, pinned stacks included.
    /// It is patched by name from here and not bundled, since it is a soft dependency.
    /// </summary>
    internal static class KindredLogisticsSupport
    {
        private static bool _tried;
        private static HiddenStacks _hidden;

        internal static void EnsurePatched(Harmony harmony)
        {
            // Set before the attempt, so a failure is not retried on every join.
            if (_tried) return;
            _tried = true;
            try
            {
                // Found by assembly name, so there is no compile-time reference to
                // KindredLogistics.
                Assembly kl = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "KindredLogistics");
                if (kl == null)
                {
                    PinVentoryPlugin.Logger.LogInfo("KindredLogistics not loaded, .stash protection not needed.");
                    return;
                }
                MethodInfo target = kl.GetType("Logistics.Commands.AdditionalCommands")?.GetMethod("StashInventory", BindingFlags.Public | BindingFlags.Static);
                if (target == null)
                {
                    PinVentoryPlugin.Logger.LogWarning("KindredLogistics .stash command not found. Pinned stacks are not protected from .stash (double-click sort is still covered).");
                    return;
                }
                harmony.Patch(target,
                    prefix: new HarmonyMethod(typeof(KindredLogisticsSupport), nameof(Prefix)),
                    postfix: new HarmonyMethod(typeof(KindredLogisticsSupport), nameof(Postfix)),
                    finalizer: new HarmonyMethod(typeof(KindredLogisticsSupport), nameof(Finalizer)));
                PinVentoryPlugin.Logger.LogInfo("KindredLogistics .stash protection active.");
            }
            catch (Exception ex)
            {
                PinVentoryPlugin.Logger.LogError("KindredLogistics support failed: " + ex.Message);
            }
        }

        private static void Prefix(VampireCommandFramework.ChatCommandContext ctx)
        {
            World world = ServerSide.ServerWorld();
            if (world != null) _hidden = HiddenStacks.Hide(world.EntityManager, ctx.Event.SenderCharacterEntity, "KL .stash");
        }

        private static void Postfix() => Restore();

        private static Exception Finalizer(Exception __exception)
        {
            if (__exception != null)
            {
                PinVentoryPlugin.Logger.LogError("KL .stash failed: " + __exception.Message);
                // Harmony skips the postfix when the original throws, so the stacks are restored
                // here.
                Restore();
            }
            return __exception;
        }

        private static void Restore()
        {
            World world = ServerSide.ServerWorld();
            if (world != null && _hidden != null) _hidden.RestoreExact(world.EntityManager);
            _hidden = null;
        }
    }
}
