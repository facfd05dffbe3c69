/*
 * Uses chat messages that start with a fixed marker as a hidden command channel, and offers the
 * same pin operations as .pin chat commands. The chat prefix removes each marked message before
 * the chat system handles it. Handle then splits the rest into space-separated words and
 * dispatches to ServerPinStore, keyed by the sender's platform id. Replies go back as
 * marker-prefixed system messages, followed by the player's state messages. The chat commands
 * change the same stored data but answer in readable text and send no state messages.
 */
using BepInEx;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using ProjectM;
using ProjectM.Network;
using Stunlock.Core;
using Stunlock.Network;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json.Serialization;
using System.Linq;
using TMPro;
using Unity.Collections;
using Unity.Entities;
using Unity.Entities.Exposed;
using UnityEngine;
using VampireCommandFramework;

namespace PinVentory
{
    // Hidden server/client messages. A message whose text begins with "[[PinVentory]]" is
    // stripped from chat and handled here:
    //   client -> server: ready <version> | toggle | auto | remove <slot> | add <slot> <amount>
    //                     | set <slot> <item guid> | hotkey <slot> now|...
    //   server -> client: toggled 0|1 | autotoggled 0|1 | result <...> | error inventory
    [HarmonyPatch]
    internal static class ServerLink
    {
        /// <summary>
        /// Matched ordinally at the very start of incoming text, and prepended by Send to every
        /// hidden reply.
        /// </summary>
        internal const string Marker = "[[PinVentory]]";

        /// <summary>
        /// First priority runs this before lower-priority prefixes and before the chat system's own
        /// update, so marked messages are gone before either sees them.
        /// </summary>
        [HarmonyPatch(typeof(ChatMessageSystem), nameof(ChatMessageSystem.OnUpdate))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void Prefix(ChatMessageSystem __instance)
        {
            var em = __instance.EntityManager;
            var entities = __instance._ChatMessageQuery.ToEntityArray(Allocator.Temp);
            try
            {
                foreach (var entity in entities)
                {
                    var evt = em.GetComponentData<ChatMessageEvent>(entity);
                    var text = evt.MessageText.ToString();
                    if (!text.StartsWith(Marker, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    // The sender is read before the entity is destroyed, because its components
                    // are gone afterwards; destroying it keeps the message out of normal chat.
                    var from = em.GetComponentData<FromCharacter>(entity);
                    em.DestroyEntity(entity);

                    // Each message has its own try, so a failing one is logged and the rest are
                    // still handled.
                    try
                    {
                        Handle(em, from, text.Substring(Marker.Length));
                    }
                    catch (Exception ex)
                    {
                        PinVentoryPlugin.Logger.LogError("Hidden message '" + text + "' failed: " + ex);
                    }
                }
            }
            catch (Exception ex)
            {
                PinVentoryPlugin.Logger.LogError("Hidden message check failed: " + ex.Message);
            }
            finally
            {
                entities.Dispose();
            }
        }

        private static void Handle(EntityManager em, FromCharacter from, string body)
        {
            var user = em.GetComponentData<User>(from.User);
            var platformId = user.PlatformId;
            // RemoveEmptyEntries drops empty words, so "add  12 50" yields add, 12 and 50; an
            // empty body gives an empty command that falls to the unknown case.
            var parts = body.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            var command = parts.Length > 0 ? parts[0] : "";
            PinVentoryPlugin.Logger.LogInfo("Client message from " + user.CharacterName.ToString() + ": " + body);

            switch (command)
            {
                case "ready":
                    // A protocol other than "1" only logs a warning; the client still receives the
                    // state messages below.
                    if (parts.Length < 2 || parts[1] != "1")
                    {
                        PinVentoryPlugin.Logger.LogWarning(user.CharacterName.ToString() + " uses protocol " +
                            (parts.Length > 1 ? parts[1] : "?") +
                            ", the server uses 1. Client and server should use the same PinVentory version.");
                    }
                    break;

                // The flag is saved right away, and the reply carries 1 or 0 for its new value.
                case "toggle":
                {
                    var data = ServerPinStore.Get(platformId);
                    data.Enabled = !data.Enabled;
                    ServerPinStore.Save(platformId);
                    Send(em, user, "toggled " + (data.Enabled ? 1 : 0));
                    break;
                }

                case "auto":
                {
                    var data = ServerPinStore.Get(platformId);
                    data.AutoArrange = !data.AutoArrange;
                    ServerPinStore.Save(platformId);
                    Send(em, user, "autotoggled " + (data.AutoArrange ? 1 : 0));
                    break;
                }

                case "remove":
                {
                    // A missing or non-numeric slot sends no result but still falls through to the
                    // state messages.
                    if (parts.Length >= 2 && int.TryParse(parts[1], out var slot))
                    {
                        var result = ServerPinStore.Unpin(platformId, slot);
                        Send(em, user, "result " + result.ToWire());
                    }
                    break;
                }

                case "add":
                case "set":
                case "hotkey":
                {
                    // These commands need the inventory buffer; without it the client gets "error
                    // inventory" and no state is sent.
                    if (!TryGetBuffer(em, from.Character, out var buffer))
                    {
                        Send(em, user, "error inventory");
                        return;
                    }
                    var result = Change(platformId, buffer, command, parts);
                    // Malformed input is only logged, and neither a result nor state goes back.
                    if (result == null)
                    {
                        PinVentoryPlugin.Logger.LogWarning("Malformed client message: " + body);
                        return;
                    }
                    Send(em, user, "result " + result.ToWire());
                    break;
                }

                // Unknown commands return early, so no state is sent.
                default:
                    PinVentoryPlugin.Logger.LogWarning("Unknown client message: " + body);
                    return;
            }

            // Bring the client up to date.
            foreach (var state in ServerPinStore.StateMessages(platformId))
            {
                Send(em, user, state);
            }
        }

        /// <summary>
        /// Returns null when there are fewer than three words, the slot is not numeric, the add
        /// amount is not numeric, or the set value is zero or not numeric. For example, "add 12 50"
        /// becomes Pin(id, buffer, 12, 50, 0), while set passes 0 as the amount and its value last.
        /// </summary>
        private static PinResult Change(ulong platformId, DynamicBuffer<InventoryBuffer> buffer, string command, string[] parts)
        {
            if (parts.Length < 3 || !int.TryParse(parts[1], out var slot))
            {
                return null;
            }
            switch (command)
            {
                case "add":
                    return int.TryParse(parts[2], out var amount)
                        ? ServerPinStore.Pin(platformId, buffer, slot, amount, 0) : null;
                case "set":
                    return int.TryParse(parts[2], out var keep) && keep != 0
                        ? ServerPinStore.Pin(platformId, buffer, slot, 0, keep) : null;
                default:
                    // Any third word other than "now" passes false.
                    return ServerPinStore.Hotkey(platformId, buffer, slot, parts[2] == "now");
            }
        }

        private static bool TryGetBuffer(EntityManager em, Entity character, out DynamicBuffer<InventoryBuffer> buffer)
        {
            buffer = default;
            if (character == Entity.Null || !InventoryUtilities.TryGetInventoryEntity(em, character, out var inv))
            {
                return false;
            }
            buffer = em.GetBuffer<InventoryBuffer>(inv);
            return true;
        }

        private static void Send(EntityManager em, User user, string text)
        {
            // Every hidden reply gets the marker; SendText sends its text as a system message to
            // this user only.
            SendText(em, user, Marker + text);
        }

        internal static void SendText(EntityManager em, User user, string text)
        {
            var fixedText = new FixedString512Bytes(text);
            ServerChatUtils.SendSystemMessageToClient(em, user, ref fixedText);
        }
    }

    /// <summary>
    /// Registers the .pin command group; each command works on the calling user's stored pins,
    /// found by platform id.
    /// </summary>
    [CommandGroup("pin")]
    internal static class ServerPinCommands
    {
        [Command("add", usage: "<slot> [now|amount]", description:
            "Pin the item in this slot. It keeps the whole stack; 'now' keeps the current amount, a number keeps that amount when storing. Slots 1-8 are the hotbar, 9+ the bag.")]
        public static void Add(ChatCommandContext ctx, int slot, string amount = "")
        {
            // Input that PinAmount rejects gets this usage hint and leaves the pins unchanged.
            if (!PinAmount.TryParse(amount, out var keep))
            {
                ctx.Reply("'" + amount.Trim() + "' is not valid. Use .pin add <slot>, .pin add <slot> now or .pin add <slot> <amount>.");
                return;
            }
            if (!TryGetBuffer(ctx, out var platformId, out var buffer))
            {
                return;
            }
            // Passes the parsed keep as the amount argument and 0 last, the same order as the
            // hidden add message.
            ctx.Reply(ServerPinStore.Pin(platformId, buffer, slot, keep, 0).Format(ServerSide.PrefabName));
        }

        [Command("remove", description: "Remove the pin from a slot.")]
        public static void Remove(ChatCommandContext ctx, int slot)
        {
            // Needs no inventory buffer, so removal works even when the inventory cannot be read.
            ctx.Reply(ServerPinStore.Unpin(ctx.Event.User.PlatformId, slot).Format(ServerSide.PrefabName));
        }

        [Command("list", description: "Show your pinned slots.")]
        public static void List(ChatCommandContext ctx)
        {
            var data = ServerPinStore.Get(ctx.Event.User.PlatformId);
            if (data.Pins.Count == 0)
            {
                ctx.Reply("No pinned slots yet. Use .pin add <slot>.");
                return;
            }
            var sb = new StringBuilder("Pinned slots (" + (data.Enabled ? "on" : "off") + ", auto-arrange " +
                                       (data.AutoArrange ? "on" : "off") + "):");
            foreach (var pin in data.Pins)
            {
                // One line per pin in stored order, with slot number, item name and keep text.
                sb.Append('\n').Append(pin.Slot).Append(": ").Append(ServerSide.PrefabName(pin.ItemGuid))
                  .Append(" (keep ").Append(PinResult.KeepText(pin.Target)).Append(')');
            }
            ctx.Reply(sb.ToString());
        }

        [Command("toggle", description: "Switch pinned slots on or off for you.")]
        public static void Toggle(ChatCommandContext ctx)
        {
            var platformId = ctx.Event.User.PlatformId;
            var data = ServerPinStore.Get(platformId);
            // The same flip as the hidden "toggle" message, but with a text reply and no state
            // messages.
            data.Enabled = !data.Enabled;
            ServerPinStore.Save(platformId);
            ctx.Reply("Pinned slots " + (data.Enabled ? "on." : "off."));
        }

        [Command("auto", description: "Switch on or off that picked-up items go to their pinned slots right away.")]
        public static void Auto(ChatCommandContext ctx)
        {
            var platformId = ctx.Event.User.PlatformId;
            var data = ServerPinStore.Get(platformId);
            data.AutoArrange = !data.AutoArrange;
            ServerPinStore.Save(platformId);
            ctx.Reply("Auto-arrange " + (data.AutoArrange ? "on." : "off."));
        }

        private static bool TryGetBuffer(ChatCommandContext ctx, out ulong platformId, out DynamicBuffer<InventoryBuffer> buffer)
        {
            platformId = ctx.Event.User.PlatformId;
            buffer = default;
            // Uses the server world's EntityManager and the sender's character; on failure it
            // replies to the user and returns false.
            var em = ServerSide.ServerWorld().EntityManager;
            if (!InventoryUtilities.TryGetInventoryEntity(em, ctx.Event.SenderCharacterEntity, out var inv))
            {
                ctx.Reply("Your inventory could not be read.");
                return false;
            }
            buffer = em.GetBuffer<InventoryBuffer>(inv);
            return true;
        }
    }
}
