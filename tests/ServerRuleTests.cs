/*
 * Tests the server side's pure rules without the host: ServerPinStore's pin, unpin and hotkey
 * logic against a 32-slot buffer, its saving, the multi-part state messages it sends, and the
 * PinResult wire format and PinAmount words. ServerPinStore is static and shared across tests, so
 * each test uses its own player id (1 to 6). The static constructor points BepInEx's config path
 * at a fresh temporary folder before any save happens.
 */
using System.IO;
using System.Linq;
using System.Text;
using ProjectM;
using Stunlock.Core;
using Unity.Entities;
using Xunit;

namespace PinVentory.Tests;

/// <summary>The rules the server part rests on: pins, the pin keys, the wire format, state messages and amounts.</summary>
public class ServerRuleTests
{
    /// <summary>
    /// The two item GUIDs the Inventory helper places; Name maps them back to words for Format.
    /// </summary>
    private const int Stone = -1001;
    private const int Ore = -1002;

    /// <summary>
    /// Every test run gets a fresh temporary folder, so server-pins.json starts empty and no real
    /// config is touched.
    /// </summary>
    static ServerRuleTests() => BepInEx.Paths.ConfigPath = Directory.CreateTempSubdirectory("pinventory").FullName;

    /// <summary>32 slots: 70 stone in slot 9, 30 ore in slot 10, the rest empty.</summary>
    private static DynamicBuffer<InventoryBuffer> Inventory()
    {
        // Slots in the store are counted from 1, so buffer[8] is slot 9 and buffer[9] is slot 10.
        var em = new EntityManager();
        DynamicBuffer<InventoryBuffer> buffer = em.AddBuffer<InventoryBuffer>(em.CreateEntity());
        for (int i = 0; i < 32; i++) buffer.Add(default);
        buffer[8] = new InventoryBuffer { ItemType = new PrefabGUID(Stone), Amount = 70 };
        buffer[9] = new InventoryBuffer { ItemType = new PrefabGUID(Ore), Amount = 30 };
        return buffer;
    }

    /// <summary>
    /// Any GUID other than Stone is named "Ore".
    /// </summary>
    private static string Name(int guid) => guid == Stone ? "Stone" : "Ore";

    [Fact]
    public void PinKeepsOnePinPerSlotAndOneSlotPerItem()
    {
        var buffer = Inventory();
        // An item of 0 takes the slot's own item. A target of 0 keeps the whole stack, and
        // PinAmount.Now stores the slot's current amount, here 30.
        ServerPinStore.Pin(1, buffer, 9, 0, 0);
        ServerPinStore.Pin(1, buffer, 10, PinAmount.Now, 0);
        Assert.Equal(30, ServerPinStore.Get(1).Pins.Single(p => p.Slot == 10).Target);

        // Pinning Stone to slot 10 moves Stone's pin off slot 9 and drops Ore's pin on slot 10,
        // leaving one entry.
        PinResult result = ServerPinStore.Pin(1, buffer, 10, 0, Stone);
        Assert.Equal("Pinned 'Stone' to slot 10 (keep whole stack), moved from slot 9, replacing 'Ore'.", result.Format(Name));
        Assert.Equal("10:-1001:0", string.Join(";", ServerPinStore.Get(1).Pins.Select(p => $"{p.Slot}:{p.ItemGuid}:{p.Target}")));
    }

    [Fact]
    public void PinRefusesMissingSlotsAndEmptySlotsWithoutAnItem()
    {
        var buffer = Inventory();
        // Valid slots run from 1 to 32, so 33 and 0 are both NoSuchSlot. An empty slot can be
        // pinned only with an explicit item.
        Assert.Equal("Slot 33 does not exist. Your inventory has 32 slots.", ServerPinStore.Pin(2, buffer, 33, 0, 0).Format(Name));
        Assert.Equal(PinOutcome.NoSuchSlot, ServerPinStore.Pin(2, buffer, 0, 0, Stone).Outcome);
        Assert.Equal(PinOutcome.EmptySlot, ServerPinStore.Pin(2, buffer, 12, 0, 0).Outcome);
        Assert.Equal(PinOutcome.Pinned, ServerPinStore.Pin(2, buffer, 12, 0, Ore).Outcome);
        Assert.Equal(PinOutcome.NoPin, ServerPinStore.Unpin(2, 13).Outcome);
        Assert.Equal(PinOutcome.Unpinned, ServerPinStore.Unpin(2, 12).Outcome);
        Assert.False(ServerPinStore.HasActivePins(2));
    }

    [Fact]
    public void HotkeyPinsUnpinsReplacesAndSetsTheAmountAnew()
    {
        var buffer = Inventory();
        // The last argument chooses the amount key: false pins the whole stack, true takes the
        // current amount.
        Assert.Equal(PinOutcome.Pinned, ServerPinStore.Hotkey(3, buffer, 9, false).Outcome);
        // Now on a pinned slot sets its amount to what the slot holds.
        PinResult now = ServerPinStore.Hotkey(3, buffer, 9, true);
        Assert.Equal((PinOutcome.Pinned, 70), (now.Outcome, now.Target));
        Assert.Equal(PinOutcome.Unpinned, ServerPinStore.Hotkey(3, buffer, 9, false).Outcome);

        // A pinned slot holding another item gets that item instead.
        ServerPinStore.Pin(3, buffer, 10, 0, Stone);
        // Slot 10 is pinned to Stone but holds Ore, so the key re-pins it to Ore and reports Stone
        // as replaced.
        PinResult replaced = ServerPinStore.Hotkey(3, buffer, 10, false);
        Assert.Equal((PinOutcome.Pinned, Ore, Stone), (replaced.Outcome, replaced.ItemGuid, replaced.Replaced));
        // An empty pinned slot loses its pin.
        ServerPinStore.Pin(3, buffer, 12, 0, Stone);
        // Slot 12 is pinned but empty, so the key removes its pin.
        Assert.Equal(PinOutcome.Unpinned, ServerPinStore.Hotkey(3, buffer, 12, false).Outcome);
    }

    [Fact]
    public void PinsAreSavedForTheNextStart()
    {
        // Pin saves immediately: right after the call the file holds this player under the key "4"
        // with target 20.
        ServerPinStore.Pin(4, Inventory(), 9, 20, 0);
        string file = File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, "PinVentory", "server-pins.json"));
        Assert.Contains("\"4\": {", file);
        Assert.Contains("\"Target\": 20", file);
    }

    [Fact]
    public void ResultsSurviveTheWireAndMalformedOnesAreRefused()
    {
        var sent = new PinResult { Outcome = PinOutcome.Pinned, Slot = 9, ItemGuid = Ore, Target = 5, Other = 12, Replaced = Stone };
        // A full round trip must format the same text, including the moved-from slot and the
        // replaced item.
        PinResult back = PinResult.FromWire(sent.ToWire());
        Assert.Equal(sent.Format(Name), back.Format(Name));
        // Five fields are one short of the six the format needs.
        Assert.Null(PinResult.FromWire("Pinned 9 1 2 3"));
        // An outcome name that is not a PinOutcome is refused.
        Assert.Null(PinResult.FromWire("Exploded 9 1 2 3 4"));
        Assert.Null(PinResult.FromWire("Pinned 9 x 2 3 4"));
        // A numeric outcome is refused too; only outcome names are read.
        Assert.Null(PinResult.FromWire("7 9 1 2 3 4"));
        Assert.Equal("whole stack", PinResult.KeepText(0));
    }

    [Fact]
    public void StateIsSplitIntoPartsThatFitTheChatText()
    {
        // Get returns the stored record, so the changes below are what StateMessages reads.
        PlayerPins data = ServerPinStore.Get(5);
        data.AutoArrange = false;
        for (int slot = 1; slot <= 60; slot++)
            data.Pins.Add(new ServerPin { Slot = slot, ItemGuid = -1000000000 - slot, Target = 1000 + slot });

        // Sixty pins with long GUIDs and targets cannot fit one chat message, so they must be
        // split into several.
        var messages = ServerPinStore.StateMessages(5);
        Assert.True(messages.Count > 1);
        // Each part, with the hidden prefix added, must fit in 509 UTF-8 bytes.
        Assert.All(messages, m => Assert.True(Encoding.UTF8.GetByteCount("[[PinVentory]]" + m) <= 509, m));
        // The head reads flags 10 (pins on, auto-arrange off), then part 1 of the total count.
        // Entries follow as slot:guid:target separated by ';'.
        Assert.StartsWith($"state 10 1 {messages.Count} 1:-1000000001:1001;2:", messages[0]);
        // Field 4 of every part carries its entries, and together the parts hold all 60.
        Assert.Equal(60, messages.Sum(m => m.Split(' ')[4].Split(';').Length));
        // A player with no pins gets one part with flags 11 and an empty entry list after the
        // trailing space.
        Assert.Equal(new[] { "state 11 1 1 " }, ServerPinStore.StateMessages(6));
    }

    [Fact]
    public void AmountWordsAreWholeStackNowOrAPositiveNumber()
    {
        // An empty word means the whole stack (0). 'now' is trimmed and matched regardless of
        // case.
        Assert.True(PinAmount.TryParse("", out int whole) && whole == 0);
        Assert.True(PinAmount.TryParse(" NOW ", out int now) && now == PinAmount.Now);
        Assert.True(PinAmount.TryParse("20", out int twenty) && twenty == 20);
        // Zero, signed numbers, words and fractions are all refused.
        foreach (string bad in new[] { "0", "-5", "+5", "lots", "2.5" })
            Assert.False(PinAmount.TryParse(bad, out _), bad);
    }
}
