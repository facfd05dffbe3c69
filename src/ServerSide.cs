using HarmonyLib;
using ProjectM;
using ProjectM.Network;
using Stunlock.Core;
using Unity.Entities;
using VampireCommandFramework;

namespace PinVentory
{
    /// <summary>
    /// The server part: applies its patches, registers the .pin chat commands, and answers what the patches ask
    /// of the game (the player, the weapon in hand, stack rules and item names).
    /// </summary>
    internal static class ServerSide
    {
        internal static void Load(Harmony harmony)
        {
            harmony.PatchAll(typeof(ServerLink));
            harmony.PatchAll(typeof(ServerSortPatch));
            harmony.PatchAll(typeof(ServerQuickSendPatch));
            harmony.PatchAll(typeof(AutoArrangePatch));
            // KindredLogistics is patched from here on the first join, once every plugin has loaded.
            harmony.PatchAll(typeof(ServerConnectPatch));
            CommandRegistry.RegisterAll();
        }

        /// <summary>Null until the server world exists.</summary>
        internal static World ServerWorld()
        {
            foreach (World world in World.s_AllWorlds)
                if (world != null && world.Name == "Server") return world;
            return null;
        }

        /// <summary>False for anything that is not a player's character.</summary>
        internal static bool TryGetPlayer(EntityManager em, Entity character, out ulong platformId)
        {
            platformId = 0;
            if (character == Entity.Null || !em.Exists(character) || !em.HasComponent<PlayerCharacter>(character))
                return false;
            Entity userEntity = em.GetComponentData<PlayerCharacter>(character).UserEntity;
            if (!em.HasComponent<User>(userEntity))
                return false;
            platformId = em.GetComponentData<User>(userEntity).PlatformId;
            return true;
        }

        /// <summary>True for the weapon in the character's hand. Plain stacks are never equipped.</summary>
        internal static bool IsEquipped(EntityManager em, Entity character, InventoryBuffer item)
        {
            return item.ItemEntity != Entity.Null && em.HasComponent<Equipment>(character)
                && em.GetComponentData<Equipment>(character).WeaponItemEntity == item.ItemEntity;
        }

        /// <summary>An ordinary stack: no item entity of its own, so it can be split and joined.</summary>
        internal static bool IsPlainStack(InventoryBuffer item) => item.ItemEntity == Entity.Null;

        /// <summary>The item's max stack, 0 when the item is unknown.</summary>
        internal static int MaxStack(PrefabGUID item)
        {
            GameDataSystem gameData = ServerWorld()?.GetExistingSystemManaged<GameDataSystem>();
            return gameData != null && gameData.ItemHashLookupMap.TryGetValue(item, out ItemData data) ? data.MaxAmount : 0;
        }

        /// <summary>The server's internal name of the item, e.g. "Item_Ingredient_Mineral_SilverOre".</summary>
        internal static string PrefabName(int guid)
        {
            GameDataSystem gameData = ServerWorld()?.GetExistingSystemManaged<GameDataSystem>();
            return gameData != null && gameData.ManagedDataRegistry._PrefabLookupMap.TryGetFixedName(new PrefabGUID(guid), out var name)
                ? name.ToString()
                : "Item " + guid;
        }
    }
}
