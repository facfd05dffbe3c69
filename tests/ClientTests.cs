/*
 * Drives the client side through the host as a player would. Host.Run plays a script in a config
 * folder made by Host.Folder and returns the combined log and chat output. With '--server-mod off'
 * the client works in its local fallback: pins live in rules.json, search and sorting run locally,
 * and anything needing amounts is refused. The remaining tests cover the switch to server mode
 * when a greeting arrives, the ClientOnly mode, and persistence across runs in the same folder.
 */
using System.IO;
using Xunit;

namespace PinVentory.Tests;

/// <summary>The client part, as a player drives it through the host.</summary>
public class ClientTests
{
    // Slots 9 and 10.
    private const string TwoStacks = "give Item_Ingredient_Stone 70\ngive Item_Ingredient_Mineral_SilverOre 30\n";

    [Fact]
    public void FallbackPinKeyPinsAndUnpinsTheHoveredSlot()
    {
        // The folder is kept so the saved rules.json can be read afterwards.
        string dir = Host.Folder();
        // 'hover bag n' points at inventory slot n + 8, as the replies show: bag 1 is slot 9 and
        // bag 5 is slot 13. The first F7 comes before 'open' and is refused. The next two pin and
        // then unpin Stone, and the last F7 pins Silver Ore in slot 10.
        string output = Host.Run(dir, TwoStacks + """
            hover bag 1
            key F7
            open
            key F7
            key F7
            hover bag 5
            key F7
            key F8
            hover bag 2
            key F7
            """, "--server-mod off");
        Assert.Contains("Pin key: inventory is not open.", output);
        Assert.Contains("[chat] [PinVentory] Pinned 'Stone' to slot 9.\n", output);
        Assert.Contains("[chat] [PinVentory] Unpinned 'Stone' from slot 9.", output);
        Assert.Contains("[chat] [PinVentory] Slot 13 is empty. Put the item there first.", output);
        // F8 pins with an amount, which the fallback refuses without the server part.
        Assert.Contains("[chat] [PinVentory] Amounts need PinVentory on the server. Use F7 to pin the slot.", output);
        // Only the last pin remains, Silver Ore (-1002) in slot 10, and the fallback has saved it
        // to rules.json.
        Assert.Contains("\"ItemGuid\": -1002", File.ReadAllText(Path.Combine(Host.ConfigPath(dir), "PinVentory", "rules.json")));
    }

    [Fact]
    public void TheConfiguredKeyIsTheOneThatWorks()
    {
        // Ctrl+F7 replaces the default pin key, so plain F7 must do nothing. The amount key F13 is
        // refused and only logged.
        string output = Host.Run(Host.Folder("[General]\nPinHotkey = Ctrl+F7\nPinCurrentAmountHotkey = F13\n"),
            TwoStacks + "open\nhover bag 1\nkey F7\nkey Ctrl+F8\nkey Ctrl+F7\n", "--server-mod off");
        Assert.Contains("'F13' is not a key.", output);
        // Only Ctrl+F7 acted: plain F7 and Ctrl+F8 did nothing.
        Assert.Equal(1, output.Split("Pin key: slot").Length - 1);
        Assert.Contains("[chat] [PinVentory] Pinned 'Stone' to slot 9.", output);
    }

    [Fact]
    public void FallbackChatCommands()
    {
        // The configured F6 shows up in the help text of a bare '.pin'.
        string dir = Host.Folder("[General]\nPinHotkey = F6\n");
        string output = Host.Run(dir, TwoStacks + """
            give Item_Ingredient_Mineral_SilverIngot 5
            chat .pin
            chat .pin set 12 Silver Ore
            chat .pin set 13 silver
            chat .pin set 13 Gold
            chat .pin set 40 Stone
            chat .pin set 14 Stone
            chat .pin list
            chat .pin remove 14
            chat .pin remove 14
            chat .pin toggle
            chat .pin add 9
            chat .pin apply
            show
            """, "--server-mod off");
        Assert.Contains("[chat] [PinVentory] Hover an item in your inventory and press F6 to pin it to that slot.", output);
        // Both carried Silver items partly match 'silver', so the reply asks for the internal
        // name. Silver Coin is absent because carried items are searched first.
        Assert.Contains("[chat] [PinVentory] Several items match. Use the internal name:\nSilver Ore: Item_Ingredient_Mineral_SilverOre\n"
            + "Silver Ingot: Item_Ingredient_Mineral_SilverIngot", output);
        Assert.Contains("[chat] [PinVentory] No item found for 'Gold'.", output);
        Assert.Contains("[chat] [PinVentory] Slot 40 does not exist. Your inventory has 32 slots.", output);
        // The fallback list carries no amounts, only the on/off state.
        Assert.Contains("[chat] [PinVentory] Pinned slots (on):\n12: Silver Ore\n14: Stone", output);
        Assert.Contains("[chat] [PinVentory] Removed the pin from slot 14.", output);
        Assert.Contains("[chat] [PinVentory] Slot 14 has no pin.", output);
        Assert.Contains("[chat] [PinVentory] Pinned slots off.", output);
        // The off switch is kept as a marker file so it lasts into the next run.
        Assert.True(File.Exists(Path.Combine(Host.ConfigPath(dir), "PinVentory", "toggled-off")));
        Assert.Contains("[chat] [PinVentory] '.pin add' needs PinVentory on the server.", output);
        Assert.Contains("[chat] [PinVentory] Moving pinned items.", output);
        // 'apply' moved the 30 Silver Ore from slot 10 into its pinned slot 12.
        Assert.Equal("Item_Ingredient_Mineral_SilverOre x30", Host.Slot(output, 12));
    }

    [Fact]
    public void FallbackSortMovesPinnedItemsBackAndClosesTheGaps()
    {
        // 'Lumber' is found by display name for Item_Ingredient_Wood_Standard. After the game's
        // sort, the wait gives the fallback time to make its moves.
        string output = Host.Run(Host.Folder(), """
            give Item_Ingredient_Stone 70
            give Item_Ingredient_Mineral_SilverOre 30
            give Item_Ingredient_Wood_Standard 50
            give Item_Ingredient_Mineral_SilverIngot 20
            chat .pin set 9 Lumber
            chat .pin set 14 Stone
            open
            sort
            wait 2
            show
            """, "--server-mod off");
        // Slot returns the item followed by ' | ' and any overlays, so only the part before the
        // first separator is compared.
        Assert.Equal("Item_Ingredient_Wood_Standard x50", Host.Slot(output, 9).Split(" | ")[0]);
        Assert.Equal("Item_Ingredient_Mineral_SilverOre x30", Host.Slot(output, 10).Split(" | ")[0]);
        Assert.Equal("Item_Ingredient_Mineral_SilverIngot x20", Host.Slot(output, 11).Split(" | ")[0]);
        // Unpinned items close up behind slot 9 into 10 and 11, leaving 12 empty while Stone sits
        // in its pinned slot 14.
        Assert.StartsWith("empty", Host.Slot(output, 12));
        Assert.Equal("Item_Ingredient_Stone x70", Host.Slot(output, 14).Split(" | ")[0]);
        Assert.Contains("Done with 3 move(s).", output);
    }

    [Fact]
    public void ServerModeHandsEverythingToTheServer()
    {
        // Without '--server-mod off' the server greets, and every command below goes to the server
        // instead of the fallback.
        string output = Host.Run(Host.Folder(), TwoStacks + """
            open
            hover bag 1
            key F7
            key F8
            chat .pin add 10 now
            chat .pin set 12 Silver Ingot
            chat .pin remove 12
            chat .pin toggle
            chat .pin auto
            chat .pin apply
            wait 0.3
            chat .pin list
            wait 0.3
            leave
            join
            wait 0.3
            """);
        Assert.Contains("Server runs PinVentory, the server keeps the pins now.", output);
        // F7 pins Stone for the whole stack, then F8 sets the amount to the 70 the slot holds, so
        // the last reply reads keep 70.
        Assert.Contains("[chat] [PinVentory] Pinned 'Stone' to slot 9 (keep 70).", output);
        Assert.Contains("[chat] [PinVentory] Unpinned 'Silver Ingot' from slot 12.", output);
        Assert.Contains("[chat] [PinVentory] Not needed here: the server keeps pinned items in place.", output);
        // The list comes from the server and shows both switches turned off by the earlier toggle
        // and auto commands.
        Assert.Contains("[chat] [PinVentory] Pinned slots (off, auto-arrange off):\n9: Stone (keep 70)\n10: Silver Ore (keep 30)", output);
        // Once the logged 'Client message' lines are stripped, the hidden '[[PinVentory]]' prefix
        // must not appear anywhere in the output.
        Assert.DoesNotContain("[[PinVentory]]", output.Replace("[PinVentory] Client message", ""));
        Assert.Contains("Left the server, using the client-only fallback until the next greeting.", output);
        // After leave and join the server greets again and the client links again, making two
        // greetings in all.
        Assert.Equal(2, output.Split("Server runs PinVentory").Length - 1);
    }

    [Fact]
    public void ClientOnlyKeepsTheFallbackAndAHiddenGreetingStillLinks()
    {
        // In ClientOnly mode the server's greeting is ignored, so '.pin add' is still refused as
        // in the fallback.
        string output = Host.Run(Host.Folder("[General]\nMode = ClientOnly\n"), "chat .pin add 9\n");
        Assert.DoesNotContain("Server runs PinVentory", output);
        Assert.Contains("[chat] [PinVentory] '.pin add' needs PinVentory on the server.", output);

        // With the visible greeting turned off, the hidden greeting alone still links the client
        // to the server.
        output = Host.Run(Host.Folder("[General]\nShowGreeting = false\n"), "wait 0.2\n");
        Assert.DoesNotContain("[chat] PinVentory is active", output);
        Assert.Contains("Server runs PinVentory, the server keeps the pins now.", output);
    }

    [Fact]
    public void FallbackRulesAndTheOffSwitchSurviveARestart()
    {
        string dir = Host.Folder();
        // The config folder is created by hand so a rules file can be placed before the first run.
        Directory.CreateDirectory(Path.Combine(Host.ConfigPath(dir), "PinVentory"));
        // Only the last rule of slot 9 counts; slot 0, item 0 and null are dropped.
        File.WriteAllText(Path.Combine(Host.ConfigPath(dir), "PinVentory", "rules.json"),
            """[{"Slot":9,"ItemGuid":-1001},{"Slot":0,"ItemGuid":-1003},{"Slot":10,"ItemGuid":0},null,{"Slot":9,"ItemGuid":-1002}]""");
        // The toggle in the first run writes the off switch, which the second run must still see.
        string output = Host.Run(dir, "chat .pin toggle\n", "--server-mod off");
        Assert.Contains("client side loaded with 1 rule(s).", output);

        output = Host.Run(dir, "chat .pin list\n", "--server-mod off");
        // Only slot 9 with the last item given for it, Silver Ore, survives the load.
        Assert.Contains("[chat] [PinVentory] Pinned slots (off):\n9: Silver Ore", output);

        // A file that is not valid JSON loads as zero rules instead of stopping the client.
        File.WriteAllText(Path.Combine(Host.ConfigPath(dir), "PinVentory", "rules.json"), "{broken");
        output = Host.Run(dir, "", "--server-mod off");
        Assert.Contains("client side loaded with 0 rule(s).", output);
        // The broken content is kept aside as rules.json.bad.
        Assert.True(File.Exists(Path.Combine(Host.ConfigPath(dir), "PinVentory", "rules.json.bad")));
    }
}
