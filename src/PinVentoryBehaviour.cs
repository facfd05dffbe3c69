using System.Collections.Generic;
using System.Linq;
using ProjectM.UI;
using UnityEngine;

namespace PinVentory;

/// <summary>
/// Runs the client part every frame: the link to the server, the fallback's moves, and the two pin keys.
/// </summary>
internal class PinVentoryBehaviour : MonoBehaviour
{
    /// <summary>
    /// The inventory screens seen so far. MenuPatch adds each one that opens; a rescan finds the ones opened
    /// before the patch was in place.
    /// </summary>
    internal static readonly List<InventorySubMenu> KnownMenus = new();

    /// <summary>Read from the settings on the first frame. Null when a setting is not a valid key.</summary>
    private static KeyChord _pinKey;
    private static KeyChord _amountKey;
    private static bool _keysRead;

    private void Update()
    {
        ClientLink.Tick();
        RuleApplier.Tick();

        if (!_keysRead)
        {
            _keysRead = true;
            _pinKey = ReadKey(PinVentoryPlugin.PinHotkey);
            _amountKey = ReadKey(PinVentoryPlugin.PinCurrentAmountHotkey);
        }

        if (_pinKey != null && _pinKey.IsPressed())
        {
            Pinning.ToggleHoveredSlot(false);
        }
        else if (_amountKey != null && _amountKey.IsPressed())
        {
            Pinning.ToggleHoveredSlot(true);
        }
    }

    /// <summary>The player's inventory screen while it is open, else null.</summary>
    internal static InventorySubMenu RefreshPlayerMenu(bool rescan)
    {
        if (rescan)
        {
            foreach (InventorySubMenu menu in FindObjectsOfType<InventorySubMenu>())
            {
                if (!KnownMenus.Contains(menu)) KnownMenus.Add(menu);
            }
        }

        return KnownMenus.FirstOrDefault(m => m != null && m.gameObject.activeInHierarchy);
    }

    private static KeyChord ReadKey(BepInEx.Configuration.ConfigEntry<string> setting)
    {
        KeyChord chord = KeyChord.Parse(setting.Value);
        if (chord == null)
        {
            PinVentoryPlugin.Logger.LogWarning(
                $"'{setting.Value}' is not a key. Use a letter, digit or F1-F12, optionally with Ctrl, Shift or Alt, e.g. F7 or Ctrl+F7. This key is off.");
        }

        return chord;
    }

    /// <summary>A key with the modifiers that must be held with it, and no others.</summary>
    internal sealed class KeyChord
    {
        internal KeyCode Key;
        internal bool Ctrl;
        internal bool Shift;
        internal bool Alt;

        /// <summary>"F7", "Ctrl+F7", "Shift+Alt+K" or "5"; null for anything else.</summary>
        internal static KeyChord Parse(string text)
        {
            var chord = new KeyChord();
            foreach (string raw in (text ?? "").Split('+'))
            {
                string part = raw.Trim().ToUpperInvariant();
                if (part == "CTRL") chord.Ctrl = true;
                else if (part == "SHIFT") chord.Shift = true;
                else if (part == "ALT") chord.Alt = true;
                // Only one key besides the modifiers.
                else if (chord.Key != KeyCode.None) return null;
                else if (part.Length == 1 && part[0] is >= 'A' and <= 'Z') chord.Key = KeyCode.A + (part[0] - 'A');
                else if (part.Length == 1 && part[0] is >= '0' and <= '9') chord.Key = KeyCode.Alpha0 + (part[0] - '0');
                else if (part.Length > 1 && part[0] == 'F' && int.TryParse(part.Substring(1), out int f) && f is >= 1 and <= 12)
                    chord.Key = KeyCode.F1 + (f - 1);
                else return null;
            }

            return chord.Key == KeyCode.None ? null : chord;
        }

        /// <summary>The key went down this frame with exactly these modifiers held.</summary>
        internal bool IsPressed()
        {
            return Input.GetKeyDown(Key)
                && Ctrl == (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
                && Shift == (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                && Alt == (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt));
        }
    }
}
