// Stand-in for the game's item data: a small item table with internal names, display names,
// max stacks and icons, served through the lookups the plugin reads.
using System.Collections.Generic;
using System.Linq;
using Stunlock.Core;
using Stunlock.Localization;
using Unity.Collections;
using Unity.Entities;

namespace ProjectM
{
    public struct ItemData
    {
        public int MaxAmount;
        /// <summary>Weapons are single items with an item entity of their own, not plain stacks.</summary>
        public bool IsWeapon;
    }

    public class ManagedItemData
    {
        public LocalizationKey Name;
        public UnityEngine.Sprite Icon;
    }

    public class PrefabLookupMap
    {
        internal readonly Dictionary<PrefabGUID, string> Names = new Dictionary<PrefabGUID, string>();

        public bool TryGetFixedName(PrefabGUID guid, out FixedString128Bytes name)
        {
            bool found = Names.TryGetValue(guid, out var text);
            name = found ? new FixedString128Bytes(text) : default;
            return found;
        }
    }

    public class ManagedDataRegistry
    {
        internal readonly Dictionary<PrefabGUID, object> Data = new Dictionary<PrefabGUID, object>();
        public PrefabLookupMap _PrefabLookupMap = new PrefabLookupMap();

        public T GetOrDefault<T>(PrefabGUID guid, T defaultValue = null) where T : class =>
            Data.TryGetValue(guid, out var data) && data is T typed ? typed : defaultValue;
    }

    public class GameDataSystem : SystemBase
    {
        // GUID, internal name, display name, max stack, weapon.
        private static readonly (int Guid, string Internal, string Display, int Max, bool Weapon)[] Table =
        {
            (-1001, "Item_Ingredient_Stone", "Stone", 250, false),
            (-1002, "Item_Ingredient_Mineral_SilverOre", "Silver Ore", 100, false),
            (-1003, "Item_Ingredient_Mineral_SilverIngot", "Silver Ingot", 100, false),
            (-1004, "Item_Ingredient_Coin_Silver", "Silver Coin", 500, false),
            (-1005, "Item_Ingredient_Wood_Standard", "Lumber", 100, false),
            (-1006, "Item_Consumable_HealingPotion_T01", "Healing Potion", 10, false),
            (-2001, "Item_Weapon_Sword_T01_Bone", "Bone Sword", 1, true),
            (-2002, "Item_Weapon_Axe_T01_Bone", "Bone Axe", 1, true),
        };

        public readonly Dictionary<PrefabGUID, ItemData> ItemHashLookupMap = new Dictionary<PrefabGUID, ItemData>();
        public readonly ManagedDataRegistry ManagedDataRegistry = new ManagedDataRegistry();

        /// <summary>
        /// The table has eight items, so TryFindItem and the lookups know of nothing else, while
        /// the game's data holds far more items.
        /// </summary>
        public GameDataSystem()
        {
            foreach (var item in Table)
            {
                var guid = new PrefabGUID(item.Guid);
                ItemHashLookupMap[guid] = new ItemData { MaxAmount = item.Max, IsWeapon = item.Weapon };
                ManagedDataRegistry._PrefabLookupMap.Names[guid] = item.Internal;
                string key = item.Internal + "_Name";
                Localization.Texts[key] = item.Display;
                ManagedDataRegistry.Data[guid] = new ManagedItemData
                {
                    Name = new LocalizationKey { Key = key },
                    Icon = new UnityEngine.Sprite { name = "Icon_" + item.Display.Replace(" ", "") }
                };
            }
        }

        /// <summary>The item by internal name (any case) or GUID number, as the host's actions name it.</summary>
        public bool TryFindItem(string name, out PrefabGUID guid)
        {
            guid = ManagedDataRegistry._PrefabLookupMap.Names
                .FirstOrDefault(n => n.Value.Equals(name, System.StringComparison.OrdinalIgnoreCase)
                    || n.Key.GuidHash.ToString() == name).Key;
            return guid.GuidHash != 0;
        }

        public string NameOf(PrefabGUID guid) =>
            ManagedDataRegistry._PrefabLookupMap.Names.TryGetValue(guid, out var name) ? name : guid.GuidHash.ToString();
    }
}
