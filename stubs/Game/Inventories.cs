// Stand-in for the game's inventory rules on the server: finding inventories, adding stacks,
// Quick Send, item moves and the bag sort, each raising the inventory change events the game raises.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ProjectM.Network;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;

namespace ProjectM
{
    public static class InventoryUtilities
    {
        public static bool TryGetInventoryEntity(EntityManager entityManager, Entity inventoryOwner, out Entity inventoryEntity, int inventoryIndex = 0)
        {
            inventoryEntity = Entity.Null;
            if (inventoryIndex != 0 || !entityManager.HasComponent<InventoryReference>(inventoryOwner)) return false;
            inventoryEntity = entityManager.GetComponentData<InventoryReference>(inventoryOwner).Inventory;
            return entityManager.Exists(inventoryEntity);
        }
    }

    public static class InventoryUtilitiesServer
    {
        /// <summary>The first slot of the bag; the hotbar comes before it.</summary>
        public const int FirstBagSlot = 8;

        /// <summary>
        /// Quick Send: every bag stack whose item the target inventory already holds goes into it, as far as it fits.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TrySmartMergeInventories(EntityManager entityManager, Entity fromInventoryOwnerEntity, Entity toInventoryOwnerEntity)
        {
            if (!InventoryUtilities.TryGetInventoryEntity(entityManager, fromInventoryOwnerEntity, out var from)
                || !InventoryUtilities.TryGetInventoryEntity(entityManager, toInventoryOwnerEntity, out var to))
                return false;
            var source = entityManager.GetBuffer<InventoryBuffer>(from);
            for (int i = FirstBagSlot; i < source.Length; i++)
                if (source[i].Amount > 0 && Holds(entityManager, to, source[i].ItemType))
                    MoveStack(entityManager, from, i, toInventoryOwnerEntity);
            return true;
        }

        public static bool Holds(EntityManager em, Entity inventory, PrefabGUID item)
        {
            var buffer = em.GetBuffer<InventoryBuffer>(inventory);
            for (int i = 0; i < buffer.Length; i++)
                if (buffer[i].Amount > 0 && buffer[i].ItemType == item) return true;
            return false;
        }

        /// <summary>Moves as much of the stack in the slot as fits into the owner's inventory; the rest stays.</summary>
        public static void MoveStack(EntityManager em, Entity inventory, int slot, Entity toOwner)
        {
            var buffer = em.GetBuffer<InventoryBuffer>(inventory);
            var stack = buffer[slot];
            int left = AddItem(em, toOwner, stack);
            if (left == stack.Amount) return;
            Changed(em, inventory, InventoryChangedEventType.Removed, stack.ItemType, stack.Amount - left);
            stack.Amount = left;
            buffer[slot] = left > 0 ? stack : default;
        }

        /// <summary>
        /// Puts the stack into the owner's inventory: onto stacks of the same item first, then into empty slots,
        /// the bag before the hotbar. Returns the amount that did not fit.
        /// </summary>
        public static int AddItem(EntityManager em, Entity inventoryOwner, InventoryBuffer stack)
        {
            if (!InventoryUtilities.TryGetInventoryEntity(em, inventoryOwner, out var inventory)) return stack.Amount;
            var buffer = em.GetBuffer<InventoryBuffer>(inventory);
            int max = MaxStack(em, stack.ItemType);
            int left = stack.Amount;
            bool plain = stack.ItemEntity == Entity.Null;
            for (int i = 0; i < buffer.Length && left > 0 && plain; i++)
            {
                var slot = buffer[i];
                if (slot.Amount <= 0 || slot.ItemType != stack.ItemType || slot.ItemEntity != Entity.Null) continue;
                int moved = Math.Min(left, max - slot.Amount);
                if (moved <= 0) continue;
                slot.Amount += moved;
                buffer[i] = slot;
                left -= moved;
            }
            foreach (int i in Enumerable.Range(FirstBagSlot, Math.Max(0, buffer.Length - FirstBagSlot))
                .Concat(Enumerable.Range(0, Math.Min(FirstBagSlot, buffer.Length))))
            {
                if (left <= 0) break;
                if (buffer[i].Amount > 0) continue;
                var placed = stack;
                placed.Amount = plain ? Math.Min(left, max) : left;
                buffer[i] = placed;
                left -= placed.Amount;
            }
            if (left < stack.Amount) Changed(em, inventory, InventoryChangedEventType.Obtained, stack.ItemType, stack.Amount - left);
            return left;
        }

        public static int MaxStack(EntityManager em, PrefabGUID item)
        {
            var gameData = FindGameData();
            return gameData != null && gameData.ItemHashLookupMap.TryGetValue(item, out var data) ? data.MaxAmount : 1;
        }

        internal static void Changed(EntityManager em, Entity inventory, InventoryChangedEventType type, PrefabGUID item, int amount)
        {
            var evt = em.CreateEntity(ComponentType.ReadWrite<InventoryChangedEvent>());
            em.SetComponentData(evt, new InventoryChangedEvent { ChangeType = type, InventoryEntity = inventory, Item = item, Amount = amount });
        }

        internal static bool TryGetInventoryOf(EntityManager em, NetworkId id, out Entity inventory)
        {
            inventory = Entity.Null;
            var owner = em.CreateEntityQuery(ComponentType.ReadOnly<NetworkId>()).ToEntityArray(Allocator.Temp)
                .FirstOrDefault(e => em.GetComponentData<NetworkId>(e) == id);
            return owner != Entity.Null && InventoryUtilities.TryGetInventoryEntity(em, owner, out inventory);
        }

        private static GameDataSystem FindGameData() =>
            World.s_AllWorlds.Select(w => w.GetExistingSystemManaged<GameDataSystem>()).FirstOrDefault(g => g != null);
    }

    /// <summary>Moves a stack to another slot: onto the same item as far as it stacks, else the two slots swap.</summary>
    public class MoveItemBetweenInventoriesSystem : SystemBase
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate()
        {
            var em = EntityManager;
            foreach (var request in em.CreateEntityQuery(ComponentType.ReadOnly<MoveItemBetweenInventoriesEvent>()).ToEntityArray(Allocator.Temp))
            {
                var move = em.GetComponentData<MoveItemBetweenInventoriesEvent>(request);
                em.DestroyEntity(request);
                if (!InventoryUtilitiesServer.TryGetInventoryOf(em, move.FromInventory, out var fromInventory)
                    || !InventoryUtilitiesServer.TryGetInventoryOf(em, move.ToInventory, out var toInventory))
                    continue;
                var from = em.GetBuffer<InventoryBuffer>(fromInventory);
                var to = em.GetBuffer<InventoryBuffer>(toInventory);
                if (move.FromSlot < 0 || move.FromSlot >= from.Length || move.ToSlot < 0 || move.ToSlot >= to.Length
                    || from[move.FromSlot].Amount <= 0 || (fromInventory == toInventory && move.FromSlot == move.ToSlot))
                    continue;

                var moving = from[move.FromSlot];
                var there = to[move.ToSlot];
                if (there.Amount > 0 && there.ItemType == moving.ItemType && there.ItemEntity == Entity.Null && moving.ItemEntity == Entity.Null)
                {
                    int amount = Math.Min(moving.Amount, InventoryUtilitiesServer.MaxStack(em, there.ItemType) - there.Amount);
                    if (amount <= 0) continue;
                    there.Amount += amount;
                    moving.Amount -= amount;
                    to[move.ToSlot] = there;
                    from[move.FromSlot] = moving.Amount > 0 ? moving : default;
                    Moved(em, fromInventory, toInventory, moving.ItemType, amount);
                    continue;
                }
                from[move.FromSlot] = there;
                to[move.ToSlot] = moving;
                Moved(em, fromInventory, toInventory, moving.ItemType, moving.Amount);
                if (there.Amount > 0) Moved(em, toInventory, fromInventory, there.ItemType, there.Amount);
            }
        }

        // The arrival is Obtained; the other side of the move is Moved.
        private static void Moved(EntityManager em, Entity from, Entity to, PrefabGUID item, int amount)
        {
            InventoryUtilitiesServer.Changed(em, from, InventoryChangedEventType.Moved, item, -amount);
            InventoryUtilitiesServer.Changed(em, to, InventoryChangedEventType.Obtained, item, amount);
        }
    }

    /// <summary>Sorts the bag of the requested inventory: plain stacks of one item merge up to the max stack, then order by internal name.</summary>
    public class SortSingleInventorySystem : SystemBase
    {
        public EntityQuery _EventQuery;

        protected internal override void OnCreate() =>
            _EventQuery = EntityManager.CreateEntityQuery(ComponentType.ReadOnly<SortSingleInventoryEvent>(), ComponentType.ReadOnly<FromCharacter>());

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate()
        {
            var em = EntityManager;
            foreach (var request in _EventQuery.ToEntityArray(Allocator.Temp))
            {
                var sort = em.GetComponentData<SortSingleInventoryEvent>(request);
                em.DestroyEntity(request);
                if (!InventoryUtilitiesServer.TryGetInventoryOf(em, sort.Inventory, out var inventory)) continue;
                var buffer = em.GetBuffer<InventoryBuffer>(inventory);
                var stacks = new List<InventoryBuffer>();
                for (int i = InventoryUtilitiesServer.FirstBagSlot; i < buffer.Length; i++)
                {
                    var stack = buffer[i];
                    buffer[i] = default;
                    for (int s = 0; s < stacks.Count && stack.Amount > 0 && stack.ItemEntity == Entity.Null; s++)
                    {
                        var into = stacks[s];
                        if (into.ItemType != stack.ItemType || into.ItemEntity != Entity.Null) continue;
                        int moved = Math.Min(stack.Amount, InventoryUtilitiesServer.MaxStack(em, into.ItemType) - into.Amount);
                        if (moved <= 0) continue;
                        into.Amount += moved;
                        stack.Amount -= moved;
                        stacks[s] = into;
                    }
                    if (stack.Amount > 0) stacks.Add(stack);
                }
                int slot = InventoryUtilitiesServer.FirstBagSlot;
                var gameData = World.GetExistingSystemManaged<GameDataSystem>();
                foreach (var stack in stacks.OrderBy(s => gameData.NameOf(s.ItemType), StringComparer.Ordinal).ThenByDescending(s => s.Amount))
                    buffer[slot++] = stack;
            }
        }
    }

    /// <summary>Consumes the inventory change events of the frame.</summary>
    public class ReactToInventoryChangedSystem : SystemBase
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate()
        {
            var em = EntityManager;
            foreach (var evt in em.CreateEntityQuery(ComponentType.ReadOnly<InventoryChangedEvent>()).ToEntityArray(Allocator.Temp))
                em.DestroyEntity(evt);
        }
    }
}
