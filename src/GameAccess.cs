/*
 * Gives the client side its access to the game's entity world: it finds the client world and the
 * local character's inventory, reads slot contents, looks up item names and queues network events.
 * Moves and marked chat messages are created as entities that carry SendNetworkEventTag, an event
 * component and its NetworkEventType. Local system messages carry ReceiveNetworkEventTag instead.
 * Each method that needs a world gets it from GetClientWorld or from TryGetInventory.
 */
using System;
using System.Linq;
using System.Text;
using Il2CppInterop.Runtime;
using ProjectM;
using ProjectM.Network;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;

namespace PinVentory;

internal static class GameAccess
{
    // Inventory slots run 0-7 on the hotbar and 8 upwards in the bag.
    internal const int FirstBagIndex = 8;

    /// <summary>
    /// Returns the first world whose name starts with "Client". Returns null when the world list is
    /// missing or no name matches.
    /// </summary>
    internal static World GetClientWorld()
    {
        var worlds = World.s_AllWorlds;
        if (worlds == null) return null;
        for (int i = 0; i < worlds.Count; i++)
        {
            var world = worlds[i];
            if (world != null && world.Name.StartsWith("Client"))
                return world;
        }
        return null;
    }

    internal static bool TryGetInventory(out World world, out Entity character, out Entity inventory)
    {
        // Both entities are set before any early return, so a false result still leaves defined
        // values. The world can be null in that case.
        character = Entity.Null;
        inventory = Entity.Null;
        world = GetClientWorld();
        if (world == null) return false;
        if (!ConsoleShared.TryGetLocalCharacterInCurrentWorld(out character, world))
            return false;
        return InventoryUtilities.TryGetInventoryEntity(world.EntityManager, character, out inventory);
    }

    // Content of every occupied slot as one string; used to detect that a
    // move (here or by the game's own sorting) has been confirmed.
    internal static string Snapshot(EntityManager em, Entity inventory)
    {
        var buffer = em.GetBuffer<InventoryBuffer>(inventory, true);
        var sb = new StringBuilder();
        for (int i = 0; i < buffer.Length; i++)
        {
            var slot = buffer[i];
            // Empty slots are skipped. For example, buffer index 3 holding item hash 42 with
            // amount 5 adds "3=42x5 ", so any change of item or amount in any slot changes the
            // string.
            if (slot.Amount > 0)
                sb.Append(i).Append('=').Append(slot.ItemType.GuidHash).Append('x').Append(slot.Amount).Append(' ');
        }
        return sb.ToString();
    }

    // The item's localized name from its prefab's managed data.
    internal static string GetItemName(World world, PrefabGUID item)
    {
        // Any exception during the lookup is logged and falls through to "Item <hash>". The same
        // text is returned when there is no managed data or the localized name is empty.
        try
        {
            var gameData = world.GetExistingSystemManaged<GameDataSystem>();
            var managed = gameData.ManagedDataRegistry.GetOrDefault<ManagedItemData>(item);
            if (managed != null)
            {
                var name = Stunlock.Localization.Localization.Get(managed.Name);
                if (!string.IsNullOrEmpty(name)) return name;
            }
        }
        catch (Exception ex)
        {
            PinVentoryPlugin.Logger.LogWarning($"Name lookup failed for {item.GuidHash}: {ex.Message}");
        }
        return $"Item {item.GuidHash}";
    }

    internal static unsafe bool TryGetNetworkId(EntityManager em, Entity entity, out NetworkId id)
    {
        id = default;
        var type = new ComponentType(Il2CppType.Of<NetworkId>(), ComponentType.AccessMode.ReadOnly);
        if (!em.HasComponent(entity, type))
            return false;
        // Copies the component's bytes out through a raw read-only pointer, reached only after
        // HasComponent has confirmed the component is present.
        id = *(NetworkId*)em.GetComponentDataRawRO(entity, type.TypeIndex);
        return true;
    }

    internal static bool SendMove(World world, Entity character, int fromIndex, int toIndex)
    {
        var em = world.EntityManager;
        // Without the character's NetworkId, no event entity is created and false is returned.
        if (!TryGetNetworkId(em, character, out var id))
            return false;

        var info = em.CreateEntity(
            ComponentType.ReadOnly<SendNetworkEventTag>(),
            ComponentType.ReadOnly<NetworkEventType>(),
            ComponentType.ReadOnly<MoveItemBetweenInventoriesEvent>());

        try
        {
            // Source and target inventory are both the character's, so the move stays inside its
            // own inventory. Both slots are 0-based buffer indices.
            em.SetComponentData(info, new MoveItemBetweenInventoriesEvent
            {
                FromInventory = id,
                FromSlot = fromIndex,
                ToInventory = id,
                ToSlot = toIndex,
                TransferMethod = ItemTransferMethod.Normal
            });
            em.SetComponentData(info, new NetworkEventType
            {
                EventId = NetworkEvents.EventId_MoveItemBetweenInventoriesEvent,
                IsAdminEvent = false,
                IsDebugEvent = false
            });
        }
        catch
        {
            // If setting either component throws, the half-built entity is destroyed before the
            // exception is rethrown. True only means the event was queued, not that the server
            // accepted it.
            em.DestroyEntity(info);
            throw;
        }
        return true;
    }

    // Sends a chat message to the server, marked with "[[PinVentory]]" so
    // the server part recognises it.
    internal static void SendHidden(World world, string text)
    {
        var em = world.EntityManager;
        var info = em.CreateEntity(
            ComponentType.ReadOnly<SendNetworkEventTag>(),
            ComponentType.ReadOnly<NetworkEventType>(),
            ComponentType.ReadOnly<ChatMessageEvent>());
        try
        {
            em.SetComponentData(info, new ChatMessageEvent
            {
                MessageType = ChatMessageType.Whisper,
                MessageText = new FixedString512Bytes(ServerLink.Marker + text)
            });
            em.SetComponentData(info, new NetworkEventType
            {
                EventId = NetworkEvents.EventId_ChatMessageEvent,
                IsAdminEvent = false,
                IsDebugEvent = false
            });
        }
        catch
        {
            em.DestroyEntity(info);
            throw;
        }
    }

    // Local only: the server is not told about it.
    internal static void ShowMessage(string text)
    {
        var world = GetClientWorld();
        if (world == null) return;

        // The chat is line based: split on line breaks, and when the UTF-8
        // size gets close to the 512 byte limit, send what was gathered so
        // far first.
        var gathered = new StringBuilder();
        // Worked case: three lines of 200 bytes each. The second line joins the first, giving 401
        // bytes. The third would give 602 bytes, which is over 440, so the first two lines are
        // posted and the third is posted after the loop. A single line over 440 bytes is still
        // posted on its own.
        foreach (var line in text.Split('\n'))
        {
            var candidate = gathered.Length == 0 ? line : gathered + "\n" + line;
            if (gathered.Length > 0 && Encoding.UTF8.GetByteCount(candidate) > 440)
            {
                PostMessage(world, gathered.ToString());
                gathered.Clear();
                gathered.Append(line);
            }
            else
            {
                gathered.Clear();
                gathered.Append(candidate);
            }
        }
        if (gathered.Length > 0) PostMessage(world, gathered.ToString());
    }

    // Shown as a system message in the local chat.
    private static void PostMessage(World world, string text)
    {
        // The entity carries ReceiveNetworkEventTag rather than SendNetworkEventTag, so it is
        // handled as an incoming event and not sent. TimeUTC is stored in Unix seconds.
        var em = world.EntityManager;
        var info = em.CreateEntity(
            ComponentType.ReadOnly<ReceiveNetworkEventTag>(),
            ComponentType.ReadOnly<ChatMessageServerEvent>());
        em.SetComponentData(info, new ChatMessageServerEvent
        {
            MessageType = ServerChatMessageType.System,
            MessageText = new FixedString512Bytes(text), TimeUTC = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
        });
    }
}
