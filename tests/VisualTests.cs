/*
 * Checks the overlays the inventory screen draws over pinned slots, as the host's 'show' lists
 * them after each slot: the slot number, a frame whose color differs when the pinned item is
 * missing, and a grey ghost icon of the missing item. The shared script leaves Stone in its pinned
 * slot 9 while the ore pinned to slot 12 still sits in slot 10, so both frame kinds appear at
 * once. One test runs in the fallback and another in server mode.
 */
using Xunit;

namespace PinVentory.Tests;

/// <summary>What the inventory screen draws over pinned slots, read from the host's "show".</summary>
public class VisualTests
{
    /// <summary>
    /// The two frames differ only in alpha: 0.45 when the pinned item is in place, 0.95 when it is
    /// missing.
    /// </summary>
    private const string Frame = "PinVentoryFrame RGBA(1.00, 0.60, 0.20, 0.45)";
    private const string MissingFrame = "PinVentoryFrame RGBA(1.00, 0.60, 0.20, 0.95)";
    /// <summary>
    /// The ghost shows the missing item's icon, here Silver Ore.
    /// </summary>
    private const string OreGhost = "PinVentoryGhost RGBA(0.30, 0.30, 0.30, 0.60) Icon_SilverOre";

    // Stone stays in pinned slot 9; slot 12's Silver Ore sits in slot 10.
    private const string TwoPins = """
        give Item_Ingredient_Stone 70
        give Item_Ingredient_Mineral_SilverOre 30
        open
        chat .pin set 9 Stone
        chat .pin set 12 Silver Ore
        wait 0.3
        show

        """;

    [Fact]
    public void PinnedSlotsAreFramedAndEmptyOnesShowTheirItem()
    {
        // The shows are numbered 0 to 3: after the setup, after moving the ore into slot 12, with
        // pins off, and after turning pins back on and removing the pin on slot 9.
        string output = Host.Run(Host.Folder(), TwoPins + """
            move 10 12
            show
            chat .pin toggle
            show
            chat .pin toggle
            chat .pin remove 9
            show
            """, "--server-mod off");
        Assert.Equal("Item_Ingredient_Stone x70 | PinVentoryNumber '9' | " + Frame, Host.Slot(output, 9, 0));
        Assert.Equal($"empty | PinVentoryNumber '12' | {MissingFrame} | {OreGhost}", Host.Slot(output, 12, 0));
        // An empty, unpinned slot gets no overlays.
        Assert.Equal("empty", Host.Slot(output, 1, 0));
        Assert.Equal("Item_Ingredient_Mineral_SilverOre x30 | PinVentoryNumber '12' | " + Frame, Host.Slot(output, 12, 1));
        // With pins off the number stays but the frame is gone.
        Assert.Equal("Item_Ingredient_Mineral_SilverOre x30 | PinVentoryNumber '12'", Host.Slot(output, 12, 2));
        // Once its pin is removed, slot 9 keeps its number but loses its frame.
        Assert.Equal("Item_Ingredient_Stone x70 | PinVentoryNumber '9'", Host.Slot(output, 9, 3));
        Assert.Equal("Item_Ingredient_Mineral_SilverOre x30 | PinVentoryNumber '12' | " + Frame, Host.Slot(output, 12, 3));
    }

    [Fact]
    public void EachDisplaySettingTurnsOffOnlyItsPart()
    {
        // Each setting is turned off in a run of its own, and only its part must drop from slot
        // 12's line.
        foreach (string setting in new[] { "ShowGhostIcons", "ShowSlotNumbers", "ShowPinFrame" })
        {
            string output = Host.Run(Host.Folder($"[Display]\n{setting} = false\n"), TwoPins, "--server-mod off");
            string expected = "empty"
                + (setting == "ShowSlotNumbers" ? "" : " | PinVentoryNumber '12'")
                + (setting == "ShowPinFrame" ? "" : " | " + MissingFrame)
                + (setting == "ShowGhostIcons" ? "" : " | " + OreGhost);
            Assert.Equal(expected, Host.Slot(output, 12));
        }
    }

    [Fact]
    public void ServerModeDrawsTheServersPins()
    {
        // In server mode the overlays come from the server's pin list, which the client logs as
        // received.
        string output = Host.Run(Host.Folder(), TwoPins);
        Assert.Contains("Pin list from the server: 2 pin(s)", output);
        Assert.Equal("Item_Ingredient_Stone x70 | PinVentoryNumber '9' | " + Frame, Host.Slot(output, 9));
        Assert.Equal($"empty | PinVentoryNumber '12' | {MissingFrame} | {OreGhost}", Host.Slot(output, 12));
    }
}
