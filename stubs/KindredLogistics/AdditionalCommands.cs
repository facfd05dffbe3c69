// Stand-in for the KindredLogistics mod: the plugin that registers its commands, and .stash, which
// puts the bag's stacks into the nearby containers that already hold that item.
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Unity.IL2CPP;
using ProjectM;
using ProjectM.Network;
using Unity.Collections;
using Unity.Entities;
using VampireCommandFramework;

namespace Logistics
{
    [BepInPlugin("kindredlogistics", "KindredLogistics", "1.0.0")]
    public class Plugin : BasePlugin
    {
        public override void Load() => CommandRegistry.RegisterAll();
    }
}

namespace Logistics.Commands
{
    public static class AdditionalCommands
    {
        [Command("stash", description: "Stashes your bag into nearby containers that hold the same items.")]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void StashInventory(ChatCommandContext ctx)
        {
            var em = LocalGame.Server.EntityManager;
            var character = ctx.Event.SenderCharacterEntity;
            if (!InventoryUtilities.TryGetInventoryEntity(em, character, out var inventory)) return;
            int stashed = 0;
            // Containers are the inventory owners that are not players.
            foreach (var container in em.CreateEntityQuery(ComponentType.ReadOnly<InventoryReference>()).ToEntityArray(Allocator.Temp))
            {
                if (em.HasComponent<PlayerCharacter>(container)
                    || !InventoryUtilities.TryGetInventoryEntity(em, container, out var containerInventory)) continue;
                var bag = em.GetBuffer<InventoryBuffer>(inventory);
                for (int i = InventoryUtilitiesServer.FirstBagSlot; i < bag.Length; i++)
                {
                    if (bag[i].Amount <= 0 || !InventoryUtilitiesServer.Holds(em, containerInventory, bag[i].ItemType)) continue;
                    InventoryUtilitiesServer.MoveStack(em, inventory, i, container);
                    stashed++;
                }
            }
            ctx.Reply($"Stashed {stashed} stack(s).");
        }
    }
}
