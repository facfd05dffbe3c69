using System.Collections.Generic;
using System.Linq;
using Stunlock.Core;
using Stunlock.Localization;
using Unity.Entities;
using Unity.Collections;
using ProjectM;
using ProjectM.CodeGeneration;

namespace PinVentory;

/// <summary>One candidate for ".pin set", with the two ways to name it.</summary>
internal sealed class ItemMatch
{
    public int Guid;
    public string DisplayName;
    public string InternalName;
}

/// <summary>
/// Finds item prefabs by the localized name the player reads and by
/// the internal name a developer reads.
/// </summary>
internal static class ItemSearch
{
    /// <summary>
    /// Steps in order: a GUID number, then an exact internal name, then for carried items and then
    /// all items, an exact display name followed by a substring. The first step that finds anything
    /// wins. If none does, the list is empty.
    /// </summary>
    internal static List<ItemMatch> Find(World world, Entity inventory, string query)
    {
        List<ItemMatch> all = GetAllItems(world);

        // ".pin set <slot> 123" passes a GUID.
        if (int.TryParse(query, out int guid))
        {
            return all.Where(i => i.Guid == guid).ToList();
        }

        // An exact internal name settles it.
        List<ItemMatch> exact = all
            .Where(i => i.InternalName.Equals(query, System.StringComparison.OrdinalIgnoreCase))
            .ToList();
        if (exact.Count > 0)
        {
            return exact;
        }

        // Prefer the items the player actually carries, so a name that
        // also matches something far away does not hide what they meant.
        var carriedGuids = new HashSet<int>();
        DynamicBuffer<InventoryBuffer> inventoryItems = world.EntityManager.GetBuffer<InventoryBuffer>(inventory, true);
        for (int i = 0; i < inventoryItems.Length; i++)
        {
            if (inventoryItems[i].Amount > 0)
            {
                carriedGuids.Add(inventoryItems[i].ItemType.GuidHash);
            }
        }

        List<ItemMatch> carried = all.Where(i => carriedGuids.Contains(i.Guid)).ToList();
        // Carried items are searched first, and all items only when nothing carried matches.
        foreach (List<ItemMatch> pool in new[] { carried, all })
        {
            // An exact match beats a partial one within the same pool, so
            // typing "Silver" does not drag in "Silver Ore" with it.
            List<ItemMatch> exactName = pool
                .Where(i => i.DisplayName.Equals(query, System.StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (exactName.Count > 0)
            {
                return exactName;
            }

            List<ItemMatch> partial = pool
                .Where(i => i.DisplayName.IndexOf(query, System.StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();
            if (partial.Count > 0)
            {
                return partial;
            }
        }

        return new List<ItemMatch>();
    }

    /// <summary>
    /// Entries without ManagedItemData, or with an empty localized name, are left out, so no query
    /// can find them.
    /// </summary>
    private static List<ItemMatch> GetAllItems(World world)
    {
        GameDataSystem gameData = world.GetExistingSystemManaged<GameDataSystem>();
        ManagedDataRegistry registry = gameData.ManagedDataRegistry;
        var results = new List<ItemMatch>();

        foreach (var kvp in gameData.ItemHashLookupMap)
        {
            PrefabGUID guid = kvp.Key;
            ManagedItemData managedData = registry.GetOrDefault<ManagedItemData>(guid, null);
            if (managedData == null)
            {
                continue; // Not actually an item.
            }

            // The lookup's result is ignored, so the internal name stays at its default when the
            // lookup fails.
            registry._PrefabLookupMap.TryGetFixedName(guid, out FixedString128Bytes fixedName);

            string displayName = Localization.Get(managedData.Name, false);

            if (!string.IsNullOrEmpty(displayName))
            {
                results.Add(new ItemMatch
                {
                    Guid = guid.GuidHash,
                    DisplayName = displayName,
                    InternalName = fixedName.ToString()
                });
            }
        }

        return results;
    }
}
