/*
 * Checks startup in three setups: with the server mod, which loads both sides and greets; without
 * it, where only the client loads; and in ServerOnly mode, where the client side stays inactive.
 */
using Xunit;

namespace PinVentory.Tests;

public class StartTests
{
    [Fact]
    public void BothSidesLoadAndTheServerGreets()
    {
        string output = Host.Run(Host.Folder(), "show\n");
        Assert.Contains("[Info   :PinVentory] PinVentory v1.0.0 server side loaded.", output);
        Assert.Contains("client side loaded with 0 rule(s).", output);
        Assert.Contains("[chat] PinVentory is active on this server. Type .pin for help.", output);
        // Slot 32 exists, so the inventory has 32 slots, and it starts empty.
        Assert.Equal("empty", Host.Slot(output, 32));
    }

    [Fact]
    public void WithoutTheServerModNoServerSideAndNoGreeting()
    {
        // With the server mod off, no server side loads and no greeting is sent.
        string output = Host.Run(Host.Folder(), "show\n", "--server-mod off");
        Assert.DoesNotContain("server side loaded", output);
        Assert.DoesNotContain("is active on this server", output);
        Assert.Contains("client side loaded with 0 rule(s).", output);
    }

    [Fact]
    public void ServerOnlyModeLeavesTheClientSideInactive()
    {
        // In ServerOnly mode the client reports itself inactive and names the mode.
        string output = Host.Run(Host.Folder("[General]\nMode = ServerOnly\n"), "show\n");
        Assert.Contains("client side is inactive (Mode = ServerOnly).", output);
    }
}
