using System;
using System.Globalization;

namespace PinVentory
{
    internal enum PinOutcome
    {
        Pinned,
        Unpinned,
        NoPin,
        NoSuchSlot,
        EmptySlot
    }

    /// <summary>
    /// What Pin, Unpin or Hotkey did. It travels to the companion client as "result &lt;wire&gt;" and is shown
    /// there with display names; chat commands show it with internal names.
    /// </summary>
    internal sealed class PinResult
    {
        public PinOutcome Outcome;
        public int Slot;
        public int ItemGuid;
        public int Target;
        /// <summary>Pinned: the slot the item was pinned to before, 0 if none. NoSuchSlot: the inventory size.</summary>
        public int Other;
        /// <summary>Pinned: the item that was pinned to this slot before, 0 if none.</summary>
        public int Replaced;

        internal string ToWire() => string.Join(" ", Outcome, Slot, ItemGuid, Target, Other, Replaced);

        /// <summary>Null when the text is not six fields with a known outcome.</summary>
        internal static PinResult FromWire(string text)
        {
            string[] f = (text ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var n = new int[5];
            if (f.Length != 6 || !Enum.TryParse(f[0], out PinOutcome outcome) || !Enum.IsDefined(outcome))
                return null;
            for (int i = 0; i < n.Length; i++)
                if (!int.TryParse(f[i + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out n[i])) return null;
            return new PinResult { Outcome = outcome, Slot = n[0], ItemGuid = n[1], Target = n[2], Other = n[3], Replaced = n[4] };
        }

        /// <summary>The sentence the player reads, with item names from nameOf.</summary>
        internal string Format(Func<int, string> nameOf)
        {
            switch (Outcome)
            {
                case PinOutcome.Pinned:
                    return $"Pinned '{nameOf(ItemGuid)}' to slot {Slot} (keep {KeepText(Target)})"
                        + (Other > 0 ? $", moved from slot {Other}" : "")
                        + (Replaced != 0 ? $", replacing '{nameOf(Replaced)}'" : "") + ".";
                case PinOutcome.Unpinned:
                    return $"Unpinned '{nameOf(ItemGuid)}' from slot {Slot}.";
                case PinOutcome.NoPin:
                    return $"Slot {Slot} has no pin.";
                case PinOutcome.NoSuchSlot:
                    return $"Slot {Slot} does not exist. Your inventory has {Other} slots.";
                default:
                    return $"Slot {Slot} is empty. Put the item there first.";
            }
        }

        /// <summary>"whole stack" for a target of 0 or less, else the amount.</summary>
        internal static string KeepText(int target) => target > 0 ? target.ToString(CultureInfo.InvariantCulture) : "whole stack";
    }

    /// <summary>The amount word of ".pin add".</summary>
    internal static class PinAmount
    {
        /// <summary>Stands for the amount in the slot when the pin is made. 0 is the whole stack.</summary>
        internal const int Now = -1;

        /// <summary>Empty: the whole stack (0). "now": Now. A positive whole number: that amount. Else false.</summary>
        internal static bool TryParse(string text, out int amount)
        {
            amount = 0;
            text = (text ?? "").Trim();
            if (text.Length == 0) return true;
            if (text.Equals("now", StringComparison.OrdinalIgnoreCase))
            {
                amount = Now;
                return true;
            }
            return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out amount) && amount > 0;
        }
    }
}
