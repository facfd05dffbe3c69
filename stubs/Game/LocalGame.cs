// Stand-in for the game process itself: one server world and one client world in this process,
// the in-process network between them, the frame loop, and the player's hands on the items.
using System;
using System.Collections.Generic;
using System.Linq;
using ProjectM.Network;
using ProjectM.UI;
using Stunlock.Core;
using Stunlock.Network;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;

namespace ProjectM
{
    public static class LocalGame
    {
        public const int InventorySize = 32;
        public const float FrameSeconds = 0.1f;
        private static readonly NetConnectionId Connection = new NetConnectionId { Value = 1 };
        private static readonly Queue<ChatMessageServerEvent> ToClients = new Queue<ChatMessageServerEvent>();
        private static int _clients;

        public static World Server { get; private set; }
        public static World Client { get; private set; }
        public static Entity User { get; private set; }
        public static Entity Character { get; private set; }
        /// <summary>The chest next to the player.</summary>
        public static Entity Chest { get; private set; }
        public static InventorySubMenu Menu { get; private set; }

        public static void StartServer(string characterName, ulong platformId)
        {
            Server = new World("Server");
            Server.CreateSystem<GameDataSystem>();
            var bootstrap = Server.CreateSystem<ServerBootstrapSystem>();
            Server.CreateSystem<ChatMessageSystem>();
            Server.CreateSystem<MoveItemBetweenInventoriesSystem>();
            Server.CreateSystem<SortSingleInventorySystem>();
            Server.CreateSystem<ReactToInventoryChangedSystem>();

            var em = Server.EntityManager;
            User = em.CreateEntity(ComponentType.ReadWrite<User>());
            Character = em.CreateEntity(ComponentType.ReadWrite<PlayerCharacter>(), ComponentType.ReadWrite<NetworkId>(),
                ComponentType.ReadWrite<Equipment>());
            em.SetComponentData(User, new User { PlatformId = platformId, CharacterName = new FixedString64Bytes(characterName) });
            em.SetComponentData(Character, new PlayerCharacter { UserEntity = User });
            em.SetComponentData(Character, new NetworkId { Value = 1 });
            AddInventory(em, Character);
            Chest = em.CreateEntity(ComponentType.ReadWrite<NetworkId>());
            em.SetComponentData(Chest, new NetworkId { Value = 2 });
            AddInventory(em, Chest);

            bootstrap._ApprovedUsersLookup.Add(new ServerBootstrapSystem.ServerClient { UserEntity = User });
            bootstrap._NetEndPointToApprovedUserIndex[Connection] = 0;
            Menu = new GameObject("InventorySubMenu").AddComponent<InventorySubMenu>();
            Menu.gameObject.SetActive(false);
        }

        /// <summary>The player joins: a new client world with the local character, then the server's connect handling.</summary>
        public static void Join()
        {
            Client = new World("Client_" + ++_clients);
            Client.CreateSystem<GameDataSystem>();
            Client.CreateSystem<ClientChatSystem>();
            var em = Client.EntityManager;
            var character = em.CreateEntity(ComponentType.ReadOnly<LocalCharacter>(), ComponentType.ReadWrite<NetworkId>());
            em.SetComponentData(character, Server.EntityManager.GetComponentData<NetworkId>(Character));
            AddInventory(em, character);
            Server.GetExistingSystemManaged<ServerBootstrapSystem>().OnUserConnected(Connection);
        }

        public static void Leave()
        {
            Client?.Dispose();
            Client = null;
            Menu.gameObject.SetActive(false);
            var user = Server.EntityManager.GetComponentData<User>(User);
            user.IsConnected = false;
            Server.EntityManager.SetComponentData(User, user);
        }

        /// <summary>One frame: behaviours, client to server, the server's systems, server to client, the client's systems, the screen.</summary>
        public static void Frame()
        {
            // Behaviours are updated by this call here, while in Unity the engine's player loop
            // calls each active behaviour's Update itself.
            MonoBehaviour.UpdateAll();
            if (Client != null) SendToServer();
            Server.Update();
            if (Client != null)
            {
                DeliverToClient();
                Client.Update();
                if (Menu.gameObject.activeSelf) Menu.Refresh();
            }
            Input.EndFrame();
            // Time advances here by a fixed 0.1 s per frame, while in Unity the engine advances
            // Time.unscaledTime itself by the real time elapsed and scripts can only read it.
            Time.unscaledTime += FrameSeconds;
        }

        internal static void ToClient(User user, ServerChatMessageType type, FixedString512Bytes text)
        {
            if (user.IsConnected)
                ToClients.Enqueue(new ChatMessageServerEvent { MessageType = type, MessageText = text, TimeUTC = DateTimeOffset.UtcNow.ToUnixTimeSeconds() });
        }

        public static GameDataSystem GameData => Server.GetExistingSystemManaged<GameDataSystem>();

        /// <summary>Items picked up (or put into the chest): returns the amount that did not fit.</summary>
        public static int Give(Entity owner, PrefabGUID item, int amount)
        {
            var em = Server.EntityManager;
            if (!GameData.ItemHashLookupMap[item].IsWeapon)
                return InventoryUtilitiesServer.AddItem(em, owner, new InventoryBuffer { ItemType = item, Amount = amount });
            int left = 0;
            for (int i = 0; i < amount; i++)
                left += InventoryUtilitiesServer.AddItem(em, owner, new InventoryBuffer { ItemType = item, Amount = 1, ItemEntity = em.CreateEntity() });
            return left;
        }

        /// <summary>Takes up to the amount of the item from the chest into the player's inventory; returns how many came.</summary>
        public static int Take(PrefabGUID item, int amount)
        {
            var em = Server.EntityManager;
            InventoryUtilities.TryGetInventoryEntity(em, Chest, out var chest);
            var buffer = em.GetBuffer<InventoryBuffer>(chest);
            int taken = 0;
            for (int i = 0; i < buffer.Length && taken < amount; i++)
            {
                var stack = buffer[i];
                if (stack.Amount <= 0 || stack.ItemType != item) continue;
                var part = stack;
                part.Amount = Math.Min(amount - taken, stack.Amount);
                int moved = part.Amount - InventoryUtilitiesServer.AddItem(em, Character, part);
                if (moved == 0) break;
                stack.Amount -= moved;
                buffer[i] = stack.Amount > 0 ? stack : default;
                InventoryUtilitiesServer.Changed(em, chest, InventoryChangedEventType.Removed, item, -moved);
                taken += moved;
            }
            return taken;
        }

        /// <summary>Takes the weapon in the slot (1-based) in hand; false when the slot holds no weapon.</summary>
        public static bool Equip(int slot)
        {
            var stack = ServerSlots()[slot - 1];
            if (stack.ItemEntity == Entity.Null) return false;
            Server.EntityManager.SetComponentData(Character, new Equipment { WeaponItemEntity = stack.ItemEntity });
            return true;
        }

        public static void QuickSend() => InventoryUtilitiesServer.TrySmartMergeInventories(Server.EntityManager, Character, Chest);

        public static bool IsEquipped(InventoryBuffer stack) =>
            stack.ItemEntity != Entity.Null && Server.EntityManager.GetComponentData<Equipment>(Character).WeaponItemEntity == stack.ItemEntity;

        public static List<InventoryBuffer> ServerSlots()
        {
            InventoryUtilities.TryGetInventoryEntity(Server.EntityManager, Character, out var inventory);
            var buffer = Server.EntityManager.GetBuffer<InventoryBuffer>(inventory);
            return Enumerable.Range(0, buffer.Length).Select(i => buffer[i]).ToList();
        }

        private static void AddInventory(EntityManager em, Entity owner)
        {
            var inventory = em.CreateEntity(ComponentType.ReadWrite<InventoryConnection>());
            em.SetComponentData(inventory, new InventoryConnection { InventoryOwner = owner });
            var buffer = em.AddBuffer<InventoryBuffer>(inventory);
            for (int i = 0; i < InventorySize; i++) buffer.Add(default);
            em.AddComponentData(owner, new InventoryReference { Inventory = inventory });
        }

        // Every event the client marked for sending arrives on the server with who sent it.
        private static void SendToServer()
        {
            var client = Client.EntityManager;
            var server = Server.EntityManager;
            foreach (var sent in client.CreateEntityQuery(ComponentType.ReadOnly<SendNetworkEventTag>()).ToEntityArray(Allocator.Temp))
            {
                var arrived = server.CreateEntity(ComponentType.ReadWrite<FromCharacter>());
                server.SetComponentData(arrived, new FromCharacter { User = User, Character = Character });
                foreach (var component in client.GetAllComponents(sent))
                    if (component is not SendNetworkEventTag and not NetworkEventType) server.AddComponentObject(arrived, component);
                client.DestroyEntity(sent);
            }
        }

        // The server's copy of the inventory replaces the client's, and the messages for the player arrive.
        private static void DeliverToClient()
        {
            var em = Client.EntityManager;
            ConsoleShared.TryGetLocalCharacterInCurrentWorld(out var character, Client);
            InventoryUtilities.TryGetInventoryEntity(em, character, out var inventory);
            var buffer = em.GetBuffer<InventoryBuffer>(inventory);
            var slots = ServerSlots();
            for (int i = 0; i < slots.Count; i++) buffer[i] = slots[i];
            while (ToClients.Count > 0)
            {
                var message = em.CreateEntity(ComponentType.ReadOnly<ReceiveNetworkEventTag>(), ComponentType.ReadOnly<ChatMessageServerEvent>());
                em.SetComponentData(message, ToClients.Dequeue());
            }
        }
    }
}
