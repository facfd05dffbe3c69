// Stand-in for the game's inventory screen: the bag and hotbar grids of cells that show the
// client's inventory, the hovered cell, and the Sort button that asks the server to sort the bag.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using ProjectM.Network;
using Stunlock.Core;
using Unity.Entities;
using UnityEngine;

namespace ProjectM.UI
{
    public class ItemGridSelectionEntry : MonoBehaviour
    {
        public class Data
        {
        }

        public PrefabGUID EntryId;
        public int Amount;
    }

    public class GridSelectionGroup<TEntry, TData> where TEntry : class
    {
        public readonly List<TEntry> Entries = new List<TEntry>();
        public int HoveredEntryIndex = -1;

        public bool TryGetHoveredEntry(ref TEntry entry)
        {
            if (HoveredEntryIndex < 0 || HoveredEntryIndex >= Entries.Count) return false;
            entry = Entries[HoveredEntryIndex];
            return true;
        }
    }

    public class InventorySubMenu : MonoBehaviour
    {
        public GridSelectionGroup<ItemGridSelectionEntry, ItemGridSelectionEntry.Data> InventorySelectionGroup = new();
        public GridSelectionGroup<ItemGridSelectionEntry, ItemGridSelectionEntry.Data> ActionSlotSelectionGroup = new();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnOpen()
        {
            gameObject.SetActive(true);
            Refresh();
        }

        /// <summary>The Sort button: asks the server to sort the player's bag.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SortInventory()
        {
            var world = LocalGame.Client;
            if (world == null || !ConsoleShared.TryGetLocalCharacterInCurrentWorld(out var character, world)) return;
            var em = world.EntityManager;
            var evt = em.CreateEntity(ComponentType.ReadOnly<SendNetworkEventTag>(), ComponentType.ReadOnly<NetworkEventType>(),
                ComponentType.ReadOnly<SortSingleInventoryEvent>());
            em.SetComponentData(evt, new SortSingleInventoryEvent { Inventory = em.GetComponentData<NetworkId>(character) });
            em.SetComponentData(evt, new NetworkEventType { EventId = NetworkEvents.EventId_SortSingleInventoryEvent });
        }

        /// <summary>Shows the client's inventory in the cells: slots 1-8 on the hotbar, the rest in the bag.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Refresh()
        {
            var world = LocalGame.Client;
            if (world == null || !ConsoleShared.TryGetLocalCharacterInCurrentWorld(out var character, world)
                || !InventoryUtilities.TryGetInventoryEntity(world.EntityManager, character, out var inventory))
                return;
            var buffer = world.EntityManager.GetBuffer<InventoryBuffer>(inventory, true);
            for (int i = 0; i < buffer.Length; i++)
            {
                var group = i < InventoryUtilitiesServer.FirstBagSlot ? ActionSlotSelectionGroup : InventorySelectionGroup;
                int cell = i < InventoryUtilitiesServer.FirstBagSlot ? i : i - InventoryUtilitiesServer.FirstBagSlot;
                while (group.Entries.Count <= cell)
                {
                    var cellObject = new GameObject("Cell" + group.Entries.Count);
                    cellObject.transform.SetParent(transform, false);
                    group.Entries.Add(cellObject.AddComponent<ItemGridSelectionEntry>());
                }
                var entry = group.Entries[cell];
                entry.EntryId = buffer[i].Amount > 0 ? buffer[i].ItemType : default;
                entry.Amount = buffer[i].Amount;
            }
        }
    }
}
