/*
 * Checks the client side's parsing rules directly, without the host. It covers three things: how
 * ClientLink assembles the server's multi-part state messages and reports them through '.pin
 * list', how ItemSearch resolves a typed query to items, and which strings KeyChord.Parse accepts.
 * The ClientLink test drives the link in a fixed order: hello, then hidden messages, then Tick. It
 * ends by disposing its world, which must leave the link inactive.
 */
using System.Linq;
using BepInEx.Logging;
using ProjectM;
using ProjectM.Network;
using Stunlock.Core;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using Xunit;

namespace PinVentory.Tests;

/// <summary>The rules the client part rests on: the server's state messages, the item search and the key settings.</summary>
public class ClientRuleTests
{
    [Fact]
    public void StateIsTakenOnlyWhenItsLastPartArrives()
    {
        // ClientLink logs through the plugin's logger, so the logger is set before any call. The
        // listings later appear as entities in this world's EntityManager, so this is the world
        // the link works against.
        PinVentoryPlugin.Logger = new ManualLogSource("test");
        var world = new World("Client_Test");
        world.CreateSystem<GameDataSystem>();
        try
        {
            // In this test, a greeting followed by a Tick is what makes Active true. Every later
            // state message is likewise checked only after a Tick.
            ClientLink.OnHello();
            ClientLink.Tick();
            Assert.True(ClientLink.Active);

            // A later part without its start is dropped, and so is a malformed head.
            ClientLink.OnHidden("state 11 2 2 9:-1001:0");
            // 'x' is not a part number, so this head is refused as a whole.
            ClientLink.OnHidden("state 11 x 2");
            ClientLink.Tick();
            Assert.Empty(ClientLink.Pins);

            // Part 1 of 2 holds a malformed 'bad' entry between two good ones. Nothing is taken
            // yet because part 2 has not arrived.
            ClientLink.OnHidden("state 10 1 2 9:-1001:0;bad;10:-1002:5");
            ClientLink.Tick();
            Assert.Empty(ClientLink.Pins);
            // The last part completes round 10. Entries of both parts join in order and the
            // malformed one is skipped, giving slots 9, 10 and 11.
            ClientLink.OnHidden("state 10 2 2 11:-1003:0");
            ClientLink.Tick();
            Assert.Equal(new[] { 9, 10, 11 }, ClientLink.Pins.Select(p => p.Slot));

            // Flags: on with auto off, then "0" alone: off with auto on.
            ClientLink.ExecuteCommand("list", new[] { ".pin", "list" });
            // Flags '0' with no entries mean pins off and an empty list, so the next listing reads
            // 'No pinned slots yet.'
            ClientLink.OnHidden("state 0 1 1 ");
            ClientLink.Tick();
            Assert.False(ClientLink.PinsEnabled);
            ClientLink.ExecuteCommand("list", new[] { ".pin", "list" });
            // The single digit '1' turns pins on, and the missing second digit reads as
            // auto-arrange on, as the third listing shows.
            ClientLink.OnHidden("state 1 1 1 9:-1001:0");
            ClientLink.Tick();
            ClientLink.ExecuteCommand("list", new[] { ".pin", "list" });

            var shown = world.EntityManager.CreateEntityQuery(ComponentType.ReadOnly<ChatMessageServerEvent>())
                .ToEntityArray(Allocator.Temp).Select(e => world.EntityManager.GetComponentData<ChatMessageServerEvent>(e).MessageText.ToString()).ToList();
            Assert.Equal(new[]
            {
                "[PinVentory] Pinned slots (on, auto-arrange off):\n9: Stone (keep whole stack)\n10: Silver Ore (keep 5)\n11: Silver Ingot (keep whole stack)",
                "[PinVentory] No pinned slots yet.",
                "[PinVentory] Pinned slots (on, auto-arrange on):\n9: Stone (keep whole stack)"
            }, shown);
        }
        finally
        {
            // Disposing the world and ticking once more must drop the link; this is checked after
            // the finally block.
            world.Dispose();
            ClientLink.Tick();
        }
        Assert.False(ClientLink.Active);
    }

    [Fact]
    public void ItemSearchTriesGuidInternalNameThenCarriedThenAllItems()
    {
        // One inventory carries 3 Silver Ore. The other has only an empty default entry, which the
        // search must pass over.
        var world = new World("Items");
        world.CreateSystem<GameDataSystem>();
        EntityManager em = world.EntityManager;
        Entity carrying = em.CreateEntity();
        DynamicBuffer<InventoryBuffer> bag = em.AddBuffer<InventoryBuffer>(carrying);
        bag.Add(new InventoryBuffer { ItemType = new PrefabGUID(-1002), Amount = 3 });
        Entity empty = em.CreateEntity();
        em.AddBuffer<InventoryBuffer>(empty).Add(default);
        try
        {
            string Find(Entity inventory, string query) =>
                string.Join(", ", ItemSearch.Find(world, inventory, query).Select(m => m.DisplayName));

            // A number is taken as a GUID: -1003 yields Silver Ingot even though nothing carries
            // it.
            Assert.Equal("Silver Ingot", Find(carrying, "-1003"));
            // Internal names match regardless of case.
            Assert.Equal("Stone", Find(carrying, "item_ingredient_stone"));
            // Carried items first, exact before partial; then every item.
            Assert.Equal("Silver Ore", Find(carrying, "Silver"));
            // 'silver ingot' matches no carried item, so the search falls through to all items and
            // matches there exactly.
            Assert.Equal("Silver Ingot", Find(carrying, "silver ingot"));
            // With nothing carried, every item containing 'Silver' is returned, in this order.
            Assert.Equal("Silver Ore, Silver Ingot, Silver Coin", Find(empty, "Silver"));
            // No match joins to an empty string rather than failing.
            Assert.Equal("", Find(carrying, "Gold"));
        }
        finally
        {
            world.Dispose();
        }
    }

    [Fact]
    public void KeySettingsAreALetterDigitOrFunctionKeyWithModifiers()
    {
        // Spaces around '+' and the letter case of modifiers do not matter.
        var chord = PinVentoryBehaviour.KeyChord.Parse("ctrl + shift+f7");
        Assert.Equal((KeyCode.F7, true, true, false), (chord.Key, chord.Ctrl, chord.Shift, chord.Alt));
        Assert.Equal(KeyCode.K, PinVentoryBehaviour.KeyChord.Parse("Alt+k").Key);
        // A bare digit maps to the Alpha key of that digit.
        Assert.Equal(KeyCode.Alpha5, PinVentoryBehaviour.KeyChord.Parse("5").Key);
        // Refused inputs: empty, a modifier alone, F0 and F13, two keys, a key outside letters,
        // digits and F-keys, and a non-ASCII letter.
        foreach (string bad in new[] { "", "Ctrl", "F13", "F0", "F7+F8", "Tab", "Ctrl+Ä" })
            Assert.Null(PinVentoryBehaviour.KeyChord.Parse(bad));
    }
}
