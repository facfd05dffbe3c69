using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using ProjectM;
using Unity.Entities;

namespace PinVentory
{
    /// <summary>One pin on the server: the 1-based slot, the item's GuidHash and the amount it keeps.</summary>
    internal sealed class ServerPin
    {
        public int Slot { get; set; }
        public int ItemGuid { get; set; }
        /// <summary>A target of 0 or less keeps the whole stack.</summary>
        public int Target { get; set; }
    }

    /// <summary>One player's switches and pins. Both switches are on for a new player.</summary>
    internal sealed class PlayerPins
    {
        public bool Enabled { get; set; } = true;
        public bool AutoArrange { get; set; } = true;
        /// <summary>Kept in slot order.</summary>
        public List<ServerPin> Pins { get; set; } = new List<ServerPin>();
    }

    /// <summary>
    /// The pins of every player, by platform id, in a file of the server's own next to the client's rules.
    /// </summary>
    internal static class ServerPinStore
    {
        /// <summary>
        /// Records per state message. 440 leaves room for the marker and the head below the 512-byte chat text.
        /// </summary>
        private const int MaxRecordBytes = 440;

        private static string FilePath => Path.Combine(BepInEx.Paths.ConfigPath, "PinVentory", "server-pins.json");
        private static readonly JsonSerializerOptions IndentedJson = new JsonSerializerOptions { WriteIndented = true };

        /// <summary>Read from the file on first use.</summary>
        private static Dictionary<ulong, PlayerPins> _players;

        internal static PlayerPins Get(ulong platformId)
        {
            Dictionary<ulong, PlayerPins> players = Players();
            if (!players.TryGetValue(platformId, out PlayerPins data))
            {
                data = new PlayerPins();
                players[platformId] = data;
            }
            return data;
        }

        internal static bool HasActivePins(ulong platformId)
        {
            PlayerPins data = Get(platformId);
            return data.Enabled && data.Pins.Count > 0;
        }

        /// <summary>True when the 1-based slot holds the item.</summary>
        internal static bool Holds(DynamicBuffer<InventoryBuffer> buffer, int slot, int itemGuid)
        {
            int index = slot - 1;
            return index >= 0 && index < buffer.Length && buffer[index].Amount > 0
                && buffer[index].ItemType.GuidHash == itemGuid;
        }

        /// <summary>
        /// Pins an item to the slot: itemGuid 0 takes the item in the slot. One pin per slot and one slot per item,
        /// so an earlier pin of the slot or of the item is replaced. An amount of PinAmount.Now keeps what the
        /// slot holds now.
        /// </summary>
        internal static PinResult Pin(ulong platformId, DynamicBuffer<InventoryBuffer> buffer, int slot, int amount, int itemGuid)
        {
            if (slot < 1 || slot > buffer.Length)
                return new PinResult { Outcome = PinOutcome.NoSuchSlot, Slot = slot, Other = buffer.Length };

            InventoryBuffer inSlot = buffer[slot - 1];
            if (itemGuid == 0)
            {
                if (inSlot.Amount <= 0)
                    return new PinResult { Outcome = PinOutcome.EmptySlot, Slot = slot };
                itemGuid = inSlot.ItemType.GuidHash;
            }
            int target = amount == PinAmount.Now ? inSlot.Amount : amount;

            PlayerPins data = Get(platformId);
            ServerPin replaced = data.Pins.FirstOrDefault(p => p.Slot == slot && p.ItemGuid != itemGuid);
            ServerPin moved = data.Pins.FirstOrDefault(p => p.ItemGuid == itemGuid && p.Slot != slot);
            data.Pins.RemoveAll(p => p.Slot == slot || p.ItemGuid == itemGuid);
            data.Pins.Add(new ServerPin { Slot = slot, ItemGuid = itemGuid, Target = target });
            data.Pins = data.Pins.OrderBy(p => p.Slot).ToList();
            Save(platformId);
            return new PinResult
            {
                Outcome = PinOutcome.Pinned, Slot = slot, ItemGuid = itemGuid, Target = target,
                Other = moved?.Slot ?? 0, Replaced = replaced?.ItemGuid ?? 0
            };
        }

        internal static PinResult Unpin(ulong platformId, int slot)
        {
            PlayerPins data = Get(platformId);
            ServerPin pin = data.Pins.FirstOrDefault(p => p.Slot == slot);
            if (pin == null)
                return new PinResult { Outcome = PinOutcome.NoPin, Slot = slot };
            data.Pins.Remove(pin);
            Save(platformId);
            return new PinResult { Outcome = PinOutcome.Unpinned, Slot = slot, ItemGuid = pin.ItemGuid, Target = pin.Target };
        }

        /// <summary>
        /// The pin keys. Whole: pins the stack in the slot, or removes the pin of a slot that is empty or still
        /// holds its item. Now: pins the current amount, or sets the amount of the slot's pin anew.
        /// </summary>
        internal static PinResult Hotkey(ulong platformId, DynamicBuffer<InventoryBuffer> buffer, int slot, bool now)
        {
            ServerPin pin = Get(platformId).Pins.FirstOrDefault(p => p.Slot == slot);
            bool empty = slot < 1 || slot > buffer.Length || buffer[slot - 1].Amount <= 0;
            if (pin != null && !now && (empty || Holds(buffer, slot, pin.ItemGuid)))
                return Unpin(platformId, slot);
            return Pin(platformId, buffer, slot, now ? PinAmount.Now : 0, 0);
        }

        /// <summary>
        /// The player's state as "state &lt;flags&gt; &lt;part&gt; &lt;parts&gt; &lt;records&gt;" lines for ClientLink.ReadState:
        /// flags "1"/"0" for on and then for auto-arrange, records "slot:guid:target" joined by ';'.
        /// </summary>
        internal static List<string> StateMessages(ulong platformId)
        {
            PlayerPins data = Get(platformId);
            string flags = (data.Enabled ? "1" : "0") + (data.AutoArrange ? "1" : "0");
            var parts = new List<string>();
            var records = new StringBuilder();
            foreach (ServerPin pin in data.Pins)
            {
                string record = pin.Slot + ":" + pin.ItemGuid + ":" + pin.Target;
                if (records.Length > 0 && records.Length + 1 + record.Length > MaxRecordBytes)
                {
                    parts.Add(records.ToString());
                    records.Clear();
                }
                if (records.Length > 0) records.Append(';');
                records.Append(record);
            }
            // With no pins, one part with no records still carries the flags.
            parts.Add(records.ToString());
            return parts.Select((text, i) => "state " + flags + " " + (i + 1) + " " + parts.Count + " " + text).ToList();
        }

        /// <summary>Writes every player's pins, through a temporary file so the old file stays intact on failure.</summary>
        internal static void Save(ulong platformId)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            string tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(Players(), IndentedJson));
            File.Move(tmp, FilePath, overwrite: true);
        }

        private static Dictionary<ulong, PlayerPins> Players()
        {
            if (_players != null) return _players;
            _players = new Dictionary<ulong, PlayerPins>();
            if (!File.Exists(FilePath)) return _players;
            try
            {
                _players = JsonSerializer.Deserialize<Dictionary<ulong, PlayerPins>>(File.ReadAllText(FilePath))
                    ?? new Dictionary<ulong, PlayerPins>();
            }
            catch (Exception ex)
            {
                // As with the client's rules: keep a copy of the unreadable file and start empty.
                string backup = FilePath + ".bad";
                File.Copy(FilePath, backup, overwrite: true);
                PinVentoryPlugin.Logger.LogError($"Could not read the server's pins, saved a copy as {backup}: {ex.Message}");
            }
            return _players;
        }
    }
}
