/*
 * Keeps the client's half of the link to a server that runs PinVentory. A greeting only raises a
 * flag, and Tick turns it into server mode for the world current at that moment, sends "ready 1"
 * and then drains the queued server messages. Handle sorts messages by their first word, and a
 * "state" message may arrive in several parts that are collected in _incoming and swapped into
 * _pins only when the last part lands. ExecuteCommand checks .pin commands locally and sends short
 * text commands to the server. The link is tied to the world pointer seen at the greeting, and
 * Tick resets everything when that pointer changes.
 */
using System;
using System.Collections.Generic;
using BepInEx.Unity.IL2CPP.Utils;
using ProjectM.Network;
using ProjectM.UI;
using Unity.Entities;
using UnityEngine;

namespace PinVentory;

/// <summary>
/// The client's side of the link to the server mod.
///
/// A greeting from the server switches the mod to server mode: the pins live
/// there. Until that greeting the client keeps its own pins.
/// </summary>
internal static class ClientLink
{
    /// <summary>
    /// Two placeholders: {0} is the whole-stack hotkey and {1} the current-amount hotkey, both
    /// filled in by the default case of ExecuteCommand.
    /// </summary>
    private const string Help =
        "[PinVentory] The server keeps your pins. Hover an item in your inventory and press {0} to pin the whole stack, or {1} to pin the current amount.\n" +
        ".pin list - show your pinned slots\n" +
        ".pin add <slot> - pin the item in this slot (whole stack)\n" +
        ".pin add <slot> now - pin it and keep the current amount\n" +
        ".pin add <slot> <amount> - pin it and keep this amount\n" +
        ".pin remove <slot> - remove a pin\n" +
        ".pin set <slot> <item name> - pin an item by name, even if you do not carry it\n" +
        ".pin toggle - switch pinned slots on or off\n" +
        ".pin auto - switch on or off that picked-up items go to their pinned slots right away";

    /// <summary>
    /// Server messages wait here until the next tick handles them.
    /// </summary>
    private static readonly Queue<string> Inbox = new();

    /// <summary>
    /// True only between a handled greeting and the next Reset; ChatCommands and Pinning read it to
    /// choose between the server path and the local rules.
    /// </summary>
    internal static bool Active { get; private set; }

    /// <summary>
    /// In server mode this is the server's copy in force.
    /// </summary>
    private static List<ServerPin> _pins = [];
    /// <summary>
    /// These two flags keep their defaults until a complete state message overwrites them in
    /// ReadState.
    /// </summary>
    private static bool _enabled = true;
    private static bool _auto = true;
    /// <summary>
    /// The pin list being assembled from a multi-part state; null means no part 1 has been seen, so
    /// later parts are dropped.
    /// </summary>
    private static List<ServerPin> _incoming;
    /// <summary>
    /// True only once a complete state has arrived since the last greeting; List refuses to show
    /// pins until then.
    /// </summary>
    private static bool _stateKnown;

    /// <summary>
    /// Set by a greeting and handled on the next tick once the world exists.
    /// </summary>
    private static bool _helloPending;
    /// <summary>
    /// Pointer of the world the link was made for, compared in Tick to notice that the world has
    /// changed.
    /// </summary>
    private static nint _world;

    internal static List<ServerPin> Pins => _pins;
    internal static bool PinsEnabled => _enabled;

    internal static void OnHello()
    {
        _helloPending = true;
    }

    internal static void OnHidden(string body)
    {
        // The body is not handled here; it waits for Tick, and stays queued while there is no
        // world.
        Inbox.Enqueue(body);
    }

    internal static void Tick()
    {
        World world = GameAccess.GetClientWorld();
        // No world gives nint.Zero, so losing the world while linked also counts as a change.
        nint pointer = world != null ? world.Pointer : nint.Zero;

        // Worlds come and go with the menus, and a link made for one is
        // not good for the next.
        if (Active && pointer != _world)
        {
            // Reset also empties the inbox, so no message meant for the old world is handled in
            // the new one.
            Reset();
            PinVentoryPlugin.Logger.LogInfo("Left the server, using the client-only fallback until the next greeting.");
        }

        // Returning here makes both the greeting and the queued messages wait until a world
        // exists.
        if (world == null)
        {
            return;
        }

        // A greeting while already linked changes nothing.
        if (_helloPending && Active)
        {
            _helloPending = false;
        }

        if (_helloPending)
        {
            _helloPending = false;
            // _stateKnown goes false so .pin list waits until a complete state has been read for
            // this link.
            Active = true;
            _world = pointer;
            _stateKnown = false;
            Send("ready 1");
            PinVentoryPlugin.Logger.LogInfo("Server runs PinVentory, the server keeps the pins now.");
        }

        // Parked messages are handled once the world exists.
        while (Inbox.Count > 0)
        {
            string body = Inbox.Dequeue();
            // Each message gets its own try, so one that throws does not stop the rest of the
            // queue.
            try
            {
                Handle(world, body);
            }
            catch (Exception ex)
            {
                PinVentoryPlugin.Logger.LogError($"Server message '{body}' failed: {ex}");
            }
        }
    }

    private static void Reset()
    {
        // Reset leaves _enabled, _auto and _world untouched; they only matter again once a new
        // greeting and state replace them.
        Active = false;
        _stateKnown = false;
        _pins = [];
        _incoming = null;
        Inbox.Clear();
    }

    internal static void Send(string text)
    {
        World world = GameAccess.GetClientWorld();
        // Without a world the text is dropped without a message to the player.
        if (world != null)
        {
            GameAccess.SendHidden(world, text);
            PinVentoryPlugin.Logger.LogInfo($"Sent to server: {text}");
        }
    }

    private static void Handle(World world, string body)
    {
        // A message can land after the link was dropped.
        if (!Active)
        {
            return;
        }

        // Splits at the first space only, so "toggled 1" gives the keyword "toggled" and the rest
        // "1".
        string[] head = body.Split(' ', 2);
        string rest = head.Length > 1 ? head[1] : "";

        // Answers to toggles and errors.
        switch (head[0])
        {
            case "toggled":
                // Anything other than exactly "1" after trimming reads as off.
                GameAccess.ShowMessage("[PinVentory] Pinned slots " + (rest.Trim() == "1" ? "on." : "off."));
                return;
            case "autotoggled":
                GameAccess.ShowMessage("[PinVentory] Auto-arrange " + (rest.Trim() == "1" ? "on." : "off."));
                return;
            case "error":
                GameAccess.ShowMessage("[PinVentory] The server could not read your inventory, nothing changed.");
                return;
        }

        switch (head[0])
        {
            case "state":
                ReadState(rest);
                break;

            case "result":
                // FromWire may return null, and then nothing is shown; Format receives a lookup so
                // GUIDs become names from this client's world.
                PinResult result = PinResult.FromWire(rest);
                if (result != null)
                {
                    GameAccess.ShowMessage("[PinVentory] " + result.Format(
                        guid => GameAccess.GetItemName(world, new Stunlock.Core.PrefabGUID(guid))));
                }

                break;

            default:
                PinVentoryPlugin.Logger.LogWarning($"Unknown server message: {body}");
                break;
        }
    }

    private static void ReadState(string text)
    {
        // Expects "<flags> <part> <parts> <records>". For "10 2 2 5:42:7" a pin for slot 5, item
        // 42, target 7 is added, and since part 2 reaches the count of 2 the list is committed
        // with pins on (first flag '1') and auto-arrange off (second flag '0').
        string[] head = text.Split(' ', 4);
        if (head.Length < 3 || !int.TryParse(head[1], out int part) || !int.TryParse(head[2], out int parts))
        {
            PinVentoryPlugin.Logger.LogWarning($"Malformed pin state: {text}");
            return;
        }

        // Part 1 always starts a fresh list, dropping any earlier state that never finished.
        if (part == 1)
        {
            _incoming = [];
        }

        // Later parts without a preceding part 1 are ignored.
        if (_incoming == null)
        {
            return;
        }

        string records = head.Length > 3 ? head[3] : "";
        foreach (string record in records.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] f = record.Split(':');
            // Records that are not exactly three whole numbers are skipped silently.
            if (f.Length == 3
                && int.TryParse(f[0], out int slot)
                && int.TryParse(f[1], out int guid)
                && int.TryParse(f[2], out int target))
            {
                _incoming.Add(new ServerPin { Slot = slot, ItemGuid = guid, Target = target });
            }
        }

        // The flags come from the final part's header only; using >= also commits when the part
        // number overshoots the count.
        if (part >= parts)
        {
            _pins = _incoming;
            _incoming = null;
            _enabled = head[0].StartsWith("1", StringComparison.Ordinal);
            // A one-character flag field leaves auto-arrange on.
            _auto = head[0].Length < 2 || head[0][1] == '1';
            _stateKnown = true;
            PinVentoryPlugin.Logger.LogInfo(
                $"Pin list from the server: {_pins.Count} pin(s), "
                + $"{(_enabled ? "on" : "off")}, auto-arrange {(_auto ? "on" : "off")}.");
        }
    }

    /// <summary>
    /// Hands a .pin command over to the server, after checking what the
    /// client can check itself.
    /// </summary>
    internal static void ExecuteCommand(string command, string[] parts)
    {
        // Execute splits into at most three pieces, so this is everything after the subcommand.
        string rest = parts.Length > 2 ? parts[2].Trim() : "";

        switch (command)
        {
            case "list":
                List();
                break;

            case "add":
                // For ".pin add 4" this is ["4"], and PinAmount.TryParse then receives an empty
                // string for the missing amount.
                string[] add = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (!(add.Length is >= 1 and <= 2
                    && int.TryParse(add[0], out int addSlot)
                    && PinAmount.TryParse(add.Length > 1 ? add[1] : "", out int amount)))
                {
                    GameAccess.ShowMessage("[PinVentory] Usage: .pin add <slot>, .pin add <slot> now or .pin add <slot> <amount>");
                    break;
                }

                Send($"add {addSlot} {amount}");
                break;

            case "remove":
                if (!int.TryParse(rest, out int removeSlot))
                {
                    GameAccess.ShowMessage("[PinVentory] Usage: .pin remove <slot>");
                    break;
                }

                Send($"remove {removeSlot}");
                break;

            case "set":
                // Reuses the local parser, so the slot is checked against this client's inventory
                // size and the name resolved in its world; only the slot and GUID go to the
                // server.
                if (ChatCommands.TryParseSet(parts, out _, out int setSlot, out ItemMatch match))
                {
                    Send($"set {setSlot} {match.Guid}");
                }

                break;

            case "toggle":
                Send("toggle");
                break;

            case "auto":
                Send("auto");
                break;

            case "apply":
                GameAccess.ShowMessage("[PinVentory] Not needed here: the server keeps pinned items in place.");
                break;

            default:
                GameAccess.ShowMessage(string.Format(
                    Help, PinVentoryPlugin.PinHotkey.Value, PinVentoryPlugin.PinCurrentAmountHotkey.Value));
                break;
        }
    }

    private static void List()
    {
        World world = GameAccess.GetClientWorld();

        // Until the first state has arrived there is nothing to show, and
        // showing the stale local copy would be the opposite of the point
        // of ".pin list" being correct about the server that applies.
        if (!_stateKnown || world == null)
        {
            // Sends the same "ready 1" as a greeting does, and the player is asked to repeat the
            // command.
            Send("ready 1");
            GameAccess.ShowMessage("[PinVentory] Waiting for the pin list from the server, please try again in a moment.");
            return;
        }

        if (_pins.Count == 0)
        {
            GameAccess.ShowMessage("[PinVentory] No pinned slots yet.");
            return;
        }

        var lines = new System.Text.StringBuilder(
            "[PinVentory] Pinned slots (" + (_enabled ? "on" : "off")
            + ", auto-arrange " + (_auto ? "on" : "off") + "):");
        foreach (ServerPin pin in _pins)
        {
            // Each line shows the name from this client's world and the target through
            // PinResult.KeepText.
            lines.Append('\n').Append(pin.Slot).Append(": ")
                .Append(GameAccess.GetItemName(world, new Stunlock.Core.PrefabGUID(pin.ItemGuid)))
                .Append(" (keep ").Append(PinResult.KeepText(pin.Target)).Append(')');
        }

        GameAccess.ShowMessage(lines.ToString());
    }
}
