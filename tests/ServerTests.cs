/*
 * Drives the server side through the host. Chat commands, sorting, quick-send, stash, pickups and
 * hidden client messages are each checked against the final slot contents that 'show' prints.
 * Host.Slot(output, slot, n) reads the n-th 'show', counted from 0, and the last one when n is
 * left out. Host.Total sums an item over all slots, which checks that nothing is lost or
 * duplicated.
 */
using Xunit;

namespace PinVentory.Tests;

/// <summary>The server part, as a player drives it through the host.</summary>
public class ServerTests
{
    // Slots 9, 10 and 11.
    private const string ThreeStacks =
        "give Item_Ingredient_Stone 70\ngive Item_Ingredient_Mineral_SilverOre 30\ngive Item_Ingredient_Wood_Standard 40\n";

    [Fact]
    public void ChatCommandsReachTheServerAndItsPinsSurviveARestart()
    {
        // In ServerOnly mode the client side stays inactive, so chat commands reach the server
        // unchanged. The folder is reused for a second run.
        string dir = Host.Folder("[General]\nMode = ServerOnly\n");
        string output = Host.Run(dir, ThreeStacks + """
            chat .pin add 9
            chat .pin add 10 now
            chat .pin add 11 20
            chat .pin add 9 lots
            chat .pin remove 10
            chat .pin remove 30
            chat .pin toggle
            chat .pin auto
            """);
        // Replies come straight from the server here: no [PinVentory] prefix, and items by
        // internal name.
        Assert.Contains("[chat] Pinned 'Item_Ingredient_Stone' to slot 9 (keep whole stack).", output);
        Assert.Contains("[chat] Pinned 'Item_Ingredient_Mineral_SilverOre' to slot 10 (keep 30).", output);
        Assert.Contains("[chat] Pinned 'Item_Ingredient_Wood_Standard' to slot 11 (keep 20).", output);
        // 'lots' is refused with the usage text, and the earlier pin on slot 9 stays unchanged, as
        // the later list shows.
        Assert.Contains("[chat] 'lots' is not valid. Use .pin add <slot>, .pin add <slot> now or .pin add <slot> <amount>.", output);
        Assert.Contains("[chat] Unpinned 'Item_Ingredient_Mineral_SilverOre' from slot 10.", output);
        Assert.Contains("[chat] Slot 30 has no pin.", output);
        Assert.Contains("[chat] Pinned slots off.", output);
        Assert.Contains("[chat] Auto-arrange off.", output);

        // A second run on the same folder lists the saved pins, with both switches still off.
        Assert.Contains("[chat] Pinned slots (off, auto-arrange off):\n9: Item_Ingredient_Stone (keep whole stack)\n"
            + "11: Item_Ingredient_Wood_Standard (keep 20)", Host.Run(dir, "chat .pin list\n"));
    }

    [Fact]
    public void SortKeepsPinsTopsThemUpFetchesThemAndLeavesTheWeaponInHand()
    {
        // The gives fill slots 9 to 13. The sword moves to hotbar slot 2 and is equipped, and the
        // coins move to slot 3. Slot 9 is pinned to keep 30 Silver Ore, Stone is pinned to 20, and
        // the coins are pinned to slot 2, where the equipped sword sits.
        string output = Host.Run(Host.Folder(), """
            give Item_Ingredient_Mineral_SilverOre 100
            give Item_Ingredient_Stone 40
            give Item_Ingredient_Mineral_SilverOre 50
            give Item_Weapon_Sword_T01_Bone 1
            give Item_Ingredient_Coin_Silver 5
            move 12 2
            equip 2
            move 13 3
            chat .pin add 9 30
            chat .pin set 20 Stone
            chat .pin set 2 Silver Coin
            wait 0.3
            open
            sort
            show
            """);
        // 30 kept in slot 9 and topped up to the max stack from the sorted rest; the rest sorted behind it.
        Assert.Equal("Item_Ingredient_Mineral_SilverOre x100", Host.Slot(output, 9).Split(" | ")[0]);
        // The total shows that topping up slot 9 took ore from the other stack instead of creating
        // any.
        Assert.Equal(150, Host.Total(output, "Item_Ingredient_Mineral_SilverOre"));
        Assert.StartsWith("Item_Ingredient_Stone x40", Host.Slot(output, 20));
        Assert.StartsWith("Item_Weapon_Sword_T01_Bone x1 equipped", Host.Slot(output, 2));
        // The coins stay in slot 3 because the pin on slot 2 was skipped.
        Assert.StartsWith("Item_Ingredient_Coin_Silver x5", Host.Slot(output, 3));
        Assert.Contains("Sort: hotbar slot 2 holds the equipped weapon, its pin is skipped this time.", output);
    }

    [Fact]
    public void SortThatCannotFitKeepsTheGameSortAndLosesNothing()
    {
        // 200 ore and 30 swords leave too few free slots for the pinned 20 to get a slot of their
        // own.
        string output = Host.Run(Host.Folder(), """
            give Item_Ingredient_Mineral_SilverOre 200
            give Item_Weapon_Sword_T01_Bone 30
            chat .pin add 9 20
            wait 0.3
            open
            sort
            show
            """);
        Assert.Contains("[chat] [PinVentory] Not enough free slots to arrange your pinned items, so the game's normal sort was kept. Nothing was lost.", output);
        Assert.Equal(200, Host.Total(output, "Item_Ingredient_Mineral_SilverOre"));
        // The 20 kept back join the full stack the sort put into slot 9 only up to the max stack.
        Assert.Equal("Item_Ingredient_Mineral_SilverOre x100", Host.Slot(output, 9).Split(" | ")[0]);
        // The second full stack is in slot 10, so the 200 is intact.
        Assert.Equal("Item_Ingredient_Mineral_SilverOre x100", Host.Slot(output, 10).Split(" | ")[0]);
        Assert.Equal(30, Host.Total(output, "Item_Weapon_Sword_T01_Bone"));

        // Stone lands in slot 9 of a full bag: the 20 kept back top up the other stack of their item.
        output = Host.Run(Host.Folder(), """
            give Item_Ingredient_Wood_Standard 200
            give Item_Ingredient_Stone 70
            give Item_Weapon_Sword_T01_Bone 29
            chat .pin add 9 20
            wait 0.3
            open
            sort
            show
            """);
        Assert.Equal(200, Host.Total(output, "Item_Ingredient_Wood_Standard"));
        Assert.Equal(70, Host.Total(output, "Item_Ingredient_Stone"));
    }

    /// <summary>
    /// Pins keep 20 Stone in slot 9 and all the Wood in slot 11. The chest gets a stack of each
    /// item so that quick-send has somewhere to put them.
    /// </summary>
    private const string ChestBeside = ThreeStacks + """
        chat .pin add 9 20
        chat .pin add 11
        chest Item_Ingredient_Stone 10
        chest Item_Ingredient_Wood_Standard 10
        chest Item_Ingredient_Mineral_SilverOre 10
        wait 0.3

        """;

    [Fact]
    public void QuickSendLeavesThePinnedAmountUnlessPinsAreOff()
    {
        // With pins on, Stone goes down to the 20 pinned, unpinned Ore is all sent, and Wood stays
        // whole. After the toggle, everything is sent.
        string output = Host.Run(Host.Folder(), ChestBeside + "quicksend\nshow\nchat .pin toggle\nwait 0.3\nquicksend\nshow\n");
        Assert.Equal("Item_Ingredient_Stone x20", Host.Slot(output, 9, 0));
        Assert.Equal("empty", Host.Slot(output, 10, 0));
        Assert.Equal("Item_Ingredient_Wood_Standard x40", Host.Slot(output, 11, 0));
        Assert.Equal("empty", Host.Slot(output, 9));
        Assert.Equal("empty", Host.Slot(output, 11));
    }

    [Fact]
    public void StashLeavesPinnedStacksInPlace()
    {
        // Stash follows the same pin rules as quick-send.
        string output = Host.Run(Host.Folder(), ChestBeside + "chat .stash\nshow\n");
        Assert.Equal("Item_Ingredient_Stone x20", Host.Slot(output, 9));
        Assert.Equal("empty", Host.Slot(output, 10));
        Assert.Equal("Item_Ingredient_Wood_Standard x40", Host.Slot(output, 11));
    }

    [Fact]
    public void PickedUpPinnedItemsGoToTheirSlotButMovesAndAutoOffStay()
    {
        // The 20 ingots land in slot 11 and auto-arrange swaps them into their pinned slot 10. The
        // player then moves them to 15 and turns auto-arrange off before 5 more arrive.
        string output = Host.Run(Host.Folder(), """
            give Item_Ingredient_Stone 70
            give Item_Ingredient_Mineral_SilverOre 30
            chat .pin set 10 Silver Ingot
            wait 0.3
            give Item_Ingredient_Mineral_SilverIngot 20
            move 10 15
            chat .pin auto
            wait 0.3
            give Item_Ingredient_Mineral_SilverIngot 5
            show
            """);
        Assert.Contains("Auto-arrange: Item_Ingredient_Mineral_SilverIngot moved from slot 11 to its pinned slot 10, swapped with Item_Ingredient_Mineral_SilverOre.", output);
        Assert.Equal("Item_Ingredient_Mineral_SilverOre x30", Host.Slot(output, 11));
        // The player's move to slot 15 is left alone, and with auto-arrange off the new 5 join
        // that stack, leaving slot 10 empty.
        Assert.Equal("Item_Ingredient_Mineral_SilverIngot x25", Host.Slot(output, 15));
        Assert.Equal("empty", Host.Slot(output, 10));
    }

    [Fact]
    public void MalformedHiddenMessagesAreLoggedAndNeverShown()
    {
        // Typed hidden messages: one with a non-number slot, one missing a field, and one with an
        // unknown verb.
        string output = Host.Run(Host.Folder("[General]\nMode = ServerOnly\n"), ThreeStacks + """
            chat [[PinVentory]]add nine 0
            chat [[PinVentory]]hotkey 9
            chat [[PinVentory]]frobnicate
            show
            """);
        Assert.Contains("[Warning:PinVentory] Malformed client message: add nine 0", output);
        Assert.Contains("[Warning:PinVentory] Malformed client message: hotkey 9", output);
        Assert.Contains("[Warning:PinVentory] Unknown client message: frobnicate", output);
        Assert.DoesNotContain("[chat] Vlad: [[PinVentory]]", output);
        // None of them changed the inventory.
        Assert.Equal("Item_Ingredient_Stone x70", Host.Slot(output, 9));
    }
}
