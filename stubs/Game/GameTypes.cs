// Stand-in for the game's data types (ProjectM, ProjectM.Network, Stunlock.*): the components,
// events and names that the plugin reads and writes, kept as plain structs.
using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Entities;

namespace Stunlock.Core
{
    public struct PrefabGUID : IEquatable<PrefabGUID>
    {
        public PrefabGUID(int guidHash) => GuidHash = guidHash;
        public int GuidHash;
        public bool Equals(PrefabGUID other) => GuidHash == other.GuidHash;
        public override bool Equals(object obj) => obj is PrefabGUID p && Equals(p);
        public override int GetHashCode() => GuidHash;
        public static bool operator ==(PrefabGUID a, PrefabGUID b) => a.Equals(b);
        public static bool operator !=(PrefabGUID a, PrefabGUID b) => !a.Equals(b);
    }
}

namespace Stunlock.Network
{
    public struct NetConnectionId
    {
        public int Value;
    }
}

namespace Stunlock.Localization
{
    public struct LocalizationKey
    {
        public string Key;
    }

    public static class Localization
    {
        internal static readonly Dictionary<string, string> Texts = new Dictionary<string, string>();

        /// <summary>The text for the key; an unknown key gives an empty text.</summary>
        public static string Get(LocalizationKey key, bool logMissing = true) =>
            key.Key != null && Texts.TryGetValue(key.Key, out var text) ? text : "";
    }
}

namespace ProjectM.Network
{
    public struct NetworkId : IEquatable<NetworkId>
    {
        public int Value;
        public bool Equals(NetworkId other) => Value == other.Value;
        public override bool Equals(object obj) => obj is NetworkId n && Equals(n);
        public override int GetHashCode() => Value;
        public static bool operator ==(NetworkId a, NetworkId b) => a.Equals(b);
        public static bool operator !=(NetworkId a, NetworkId b) => !a.Equals(b);
    }

    public struct SendNetworkEventTag { }
    public struct ReceiveNetworkEventTag { }

    public struct NetworkEventType
    {
        public int EventId;
        public bool IsAdminEvent;
        public bool IsDebugEvent;
    }

    public static class NetworkEvents
    {
        public const int EventId_ChatMessageEvent = 1;
        public const int EventId_MoveItemBetweenInventoriesEvent = 2;
        public const int EventId_SortSingleInventoryEvent = 3;
    }

    public enum ItemTransferMethod { Normal }

    public struct MoveItemBetweenInventoriesEvent
    {
        public NetworkId FromInventory;
        public int FromSlot;
        public NetworkId ToInventory;
        public int ToSlot;
        public ItemTransferMethod TransferMethod;
    }

    public struct SortSingleInventoryEvent
    {
        public NetworkId Inventory;
    }

    public enum ChatMessageType { Global, Local, Whisper, System }

    public struct ChatMessageEvent
    {
        public ChatMessageType MessageType;
        public FixedString512Bytes MessageText;
    }

    public enum ServerChatMessageType { Global, Local, System }

    public struct ChatMessageServerEvent
    {
        public ServerChatMessageType MessageType;
        public FixedString512Bytes MessageText;
        public long TimeUTC;
    }

    /// <summary>Added by the server to every event a client sends: who sent it.</summary>
    public struct FromCharacter
    {
        public Entity User;
        public Entity Character;
    }

    public struct User
    {
        public ulong PlatformId;
        public FixedString64Bytes CharacterName;
        public bool IsConnected;
    }
}

namespace ProjectM
{
    public struct InventoryBuffer
    {
        public Stunlock.Core.PrefabGUID ItemType;
        public int Amount;
        /// <summary>Only items with state of their own (weapons) have one; plain stacks have Entity.Null.</summary>
        public Entity ItemEntity;
    }

    public struct PlayerCharacter
    {
        public Entity UserEntity;
    }

    /// <summary>On an inventory: who owns it.</summary>
    public struct InventoryConnection
    {
        public Entity InventoryOwner;
    }

    /// <summary>On an inventory owner: its inventory.</summary>
    public struct InventoryReference
    {
        public Entity Inventory;
    }

    /// <summary>On a character: the item entity of the weapon in hand.</summary>
    public struct Equipment
    {
        public Entity WeaponItemEntity;
    }

    /// <summary>Marks the client's own character.</summary>
    public struct LocalCharacter { }

    public enum InventoryChangedEventType { Obtained, Removed, Moved, Destroyed }

    public struct InventoryChangedEvent
    {
        public InventoryChangedEventType ChangeType;
        public Entity InventoryEntity;
        public Stunlock.Core.PrefabGUID Item;
        public int Amount;
    }
}

namespace ProjectM.Shared
{
    // The namespace exists in the game; the plugin imports it and uses nothing of it here.
    internal static class NamespaceAnchor { }
}

namespace ProjectM.HUD
{
    // The namespace exists in the game; the plugin imports it and uses nothing of it here.
    internal static class NamespaceAnchor { }
}

namespace ProjectM.CodeGeneration
{
    // The namespace exists in the game; the plugin imports it and uses nothing of it here.
    internal static class NamespaceAnchor { }
}
