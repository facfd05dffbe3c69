// Stand-in for the game's chat and connection handling: server chat with the chat command
// framework's dispatch, system messages to one client, user connect, and the client's chat window.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ProjectM.Network;
using Stunlock.Network;
using Unity.Collections;
using Unity.Entities;

namespace ProjectM
{
    public static class ServerChatUtils
    {
        public static void SendSystemMessageToClient(EntityManager entityManager, User user, ref FixedString512Bytes messageText) =>
            LocalGame.ToClient(user, ServerChatMessageType.System, messageText);
    }

    /// <summary>Server chat: lines starting with "." are chat commands, the rest goes to every connected player.</summary>
    public class ChatMessageSystem : SystemBase
    {
        public EntityQuery _ChatMessageQuery;

        protected internal override void OnCreate() =>
            _ChatMessageQuery = EntityManager.CreateEntityQuery(ComponentType.ReadOnly<ChatMessageEvent>(), ComponentType.ReadOnly<FromCharacter>());

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate()
        {
            var em = EntityManager;
            foreach (var entity in _ChatMessageQuery.ToEntityArray(Allocator.Temp))
            {
                string text = em.GetComponentData<ChatMessageEvent>(entity).MessageText.ToString();
                var from = em.GetComponentData<FromCharacter>(entity);
                em.DestroyEntity(entity);
                var user = em.GetComponentData<User>(from.User);
                if (text.StartsWith("."))
                {
                    // Here the system passes commands straight to VampireCommandFramework; in the
                    // game, the framework reaches them through its own Harmony patch on
                    // ChatMessageSystem's update.
                    VampireCommandFramework.CommandRegistry.Handle(
                        new VampireCommandFramework.ChatCommandContext(em, user, from.Character), text);
                    continue;
                }
                var line = new FixedString512Bytes(user.CharacterName + ": " + text);
                foreach (var other in em.CreateEntityQuery(ComponentType.ReadOnly<User>()).ToEntityArray(Allocator.Temp))
                    LocalGame.ToClient(em.GetComponentData<User>(other), ServerChatMessageType.Local, line);
            }
        }
    }

    public class ServerBootstrapSystem : SystemBase
    {
        public class ServerClient
        {
            public Entity UserEntity;
        }

        public readonly Dictionary<NetConnectionId, int> _NetEndPointToApprovedUserIndex = new Dictionary<NetConnectionId, int>();
        public readonly List<ServerClient> _ApprovedUsersLookup = new List<ServerClient>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnUserConnected(NetConnectionId netConnectionId)
        {
            var userEntity = _ApprovedUsersLookup[_NetEndPointToApprovedUserIndex[netConnectionId]].UserEntity;
            var user = EntityManager.GetComponentData<User>(userEntity);
            user.IsConnected = true;
            EntityManager.SetComponentData(userEntity, user);
        }
    }

    public static class ConsoleShared
    {
        public static bool TryGetLocalCharacterInCurrentWorld(out Entity entity, World world)
        {
            var found = world.EntityManager.CreateEntityQuery(ComponentType.ReadOnly<LocalCharacter>()).ToEntityArray(Allocator.Temp);
            entity = found.Length > 0 ? found[0] : Entity.Null;
            return found.Length > 0;
        }
    }
}

namespace ProjectM.UI
{
    /// <summary>The client's chat: typed text goes to the server, and received messages are shown.</summary>
    public class ClientChatSystem : SystemBase
    {
        public EntityQuery _ReceiveChatMessagesQuery;

        /// <summary>Each shown line; the host prints them.</summary>
        public static event Action<string> Shown;

        protected internal override void OnCreate() =>
            _ReceiveChatMessagesQuery = EntityManager.CreateEntityQuery(
                ComponentType.ReadOnly<ChatMessageServerEvent>(), ComponentType.ReadOnly<ReceiveNetworkEventTag>());

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ParseCommand(string text)
        {
            var em = EntityManager;
            var evt = em.CreateEntity(ComponentType.ReadOnly<SendNetworkEventTag>(), ComponentType.ReadOnly<NetworkEventType>(),
                ComponentType.ReadOnly<ChatMessageEvent>());
            em.SetComponentData(evt, new ChatMessageEvent { MessageType = ChatMessageType.Local, MessageText = new FixedString512Bytes(text) });
            em.SetComponentData(evt, new NetworkEventType { EventId = NetworkEvents.EventId_ChatMessageEvent });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnUpdate()
        {
            var em = EntityManager;
            foreach (var entity in _ReceiveChatMessagesQuery.ToEntityArray(Allocator.Temp))
            {
                string text = em.GetComponentData<ChatMessageServerEvent>(entity).MessageText.ToString();
                em.DestroyEntity(entity);
                Shown?.Invoke(text);
            }
        }
    }
}
