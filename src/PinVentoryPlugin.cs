using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using BepInEx.Unity.IL2CPP.Hook;
using BepInEx.Unity.IL2CPP.Utils;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using ProjectM;
using ProjectM.Network;
using ProjectM.Shared;
using Stunlock.Core;
using Stunlock.Localization;
using ProjectM.HUD;
using TMPro;
using Unity.Collections;
using Unity.Entities;
using UnityEngine;
using UnityEngine.UI;

namespace PinVentory;

// Keeps chosen items in chosen inventory slots.
//
// On a dedicated server only the server part is loaded. On the game client
// the pinned slots are kept in BepInEx\config\PinVentory\rules.json.
// After the game's Sort the pinned items are moved back one at a time:
// the game has no movement feedback event, so each move waits until the
// inventory shows a change before the next one is sent.
//   pin here with a hotkey  default F7: pin the whole stack in the hovered
//                           inventory slot, or remove its pin. F8 (default) pins
//                           the current amount. F8 needs the server plugin.
[BepInPlugin(PluginGUID, PluginName, PluginVersion)]
[BepInDependency("gg.deca.VampireCommandFramework", BepInDependency.DependencyFlags.HardDependency)]
public class PinVentoryPlugin : BasePlugin
{
    // Client setting, see the description of the Mode key.
    internal enum ClientModeOption
    {
        Auto,        // server part if the server runs it, else fallback
        ClientOnly,  // always the fallback, even on a PinVentory server
        ServerOnly   // nothing automatic on the client
    }

    /// <summary>
    /// The GUID also serves as the Harmony id below, so changing it changes the owner id of every
    /// patch.
    /// </summary>
    public const string PluginGUID = "com.zenroVel.PinVentory";
    public const string PluginName = "PinVentory";
    public const string PluginVersion = "1.0.0";

    /// <summary>
    /// Set first in Load. RuleStore and GameAccess log through it, so it must be set before
    /// ServerSide.Load or RuleStore.Load runs.
    /// </summary>
    internal static ManualLogSource Logger;
    internal static ConfigEntry<string> PinHotkey;
    internal static ConfigEntry<string> PinCurrentAmountHotkey;

    // Shown next to both hotkeys: the game reacts to its own keys too.
    const string KeyAdvice = "Avoid keys and modifiers the game already uses: the game " +
        "still reacts to its own key while you hold Ctrl, Shift or Alt, so both the game " +
        "and PinVentory would act. Example: with the default controls, Shift opens the " +
        "split stack window when you hover a stack in the inventory, so any combination " +
        "with Shift opens it as well.";
    internal static ConfigEntry<float> SortWaitSeconds;
    internal static ConfigEntry<float> MoveTimeoutSeconds;

    // Client setting, read once when the game starts.
    internal static ConfigEntry<ClientModeOption> ClientMode;

    // Display settings, on the player's side only (BepInEx\config).
    internal static ConfigEntry<bool> ShowGreeting;
    internal static ConfigEntry<bool> ShowGhostIcons;
    internal static ConfigEntry<bool> ShowSlotNumbers;
    internal static ConfigEntry<bool> ShowPinFrame;
    // True when Mode forces the client-only fallback.
    internal static bool ClientOnly;

    public override void Load()
    {
        Logger = Log;
        // Created before the branch because both the server part and the client patches use this
        // one instance.
        var harmony = new Harmony(PluginGUID);

        // One DLL for both sides. On a dedicated server
        // Application.productName is "VRisingServer"; the server part
        // takes over there.
        if (Application.productName == "VRisingServer")
        {
            ServerSide.Load(harmony);
            Logger.LogInfo($"{PluginName} v{PluginVersion} server side loaded.");
            return;
        }

        // All keys are bound before the ServerOnly return, so the config file lists every key in
        // every mode.
        ClientMode = Config.Bind("General", "Mode", ClientModeOption.Auto,
            "Auto (recommended): use PinVentory on the server when the server " +
            "runs it, otherwise the client-only fallback.\n" +
            "ClientOnly: always use the client-only fallback, even if the " +
            "server runs PinVentory. Quick Send and KindredLogistics are then " +
            "not protected.\n" +
            "ServerOnly: the client part stays inactive (no hotkeys, no " +
            "fallback). .pin commands go to the server as chat commands and " +
            "show internal item names.\n" +
            "Changes need a game restart to take effect.");
        PinHotkey = Config.Bind("General", "PinHotkey", "F7",
            "Key that pins the whole stack in the hovered inventory slot, or " +
            "removes its pin. A letter, digit or F1-F12, optionally with " +
            "Ctrl, Shift or Alt, e.g. F7 or Ctrl+F7.\n" + KeyAdvice);
        PinCurrentAmountHotkey = Config.Bind("General", "PinCurrentAmountHotkey", "F8",
            "Key that pins the current amount in the hovered slot, or sets the amount " +
            "of its pin anew. Needs PinVentory on the server. Same format as PinHotkey.\n"
            + KeyAdvice);
        ShowGreeting = Config.Bind("General", "ShowGreeting", true,
            "Show the server's greeting \"PinVentory is active on this server\" " +
            "in the chat. When off, it is still recognised but removed from the " +
            "chat. Players without the client part always see it.");
        ShowGhostIcons = Config.Bind("Display", "ShowGhostIcons", true,
            "Show a dark grey picture of the pinned item in its slot while the " +
            "slot is empty.");
        ShowSlotNumbers = Config.Bind("Display", "ShowSlotNumbers", true,
            "Show slot numbers from 9 up in the bag, for the .pin commands. " +
            "The hotbar already shows 1 to 8.");
        ShowPinFrame = Config.Bind("Display", "ShowPinFrame", true,
            "Show a warm frame around pinned slots. It is stronger while the " +
            "pinned item is missing.");
        SortWaitSeconds = Config.Bind("Timing", "SortWaitSeconds", 1.5f,
            "How long to wait for the server's sort result before applying the " +
            "rules anyway. Raise this on servers with high latency.");
        MoveTimeoutSeconds = Config.Bind("Timing", "MoveTimeoutSeconds", 2.0f,
            "How long to wait for the server to confirm one item move before " +
            "stopping.");

        // ServerOnly stops here. No rules are loaded, so RuleStore.Rules stays empty and
        // RuleStore.Enabled stays true.
        if (ClientMode.Value == ClientModeOption.ServerOnly)
        {
            Logger.LogInfo($"{PluginName} v{PluginVersion} client side is inactive (Mode = ServerOnly).");
            return;
        }
        // Read once per start, so a changed Mode only takes effect after a restart.
        ClientOnly = ClientMode.Value == ClientModeOption.ClientOnly;

        // Rules are loaded before the component and patches are added. The count logged below is
        // the count after Load's filtering.
        RuleStore.Load();
        // Il2CppInterop needs an injected type registered in IL2CPP before it can be added as a
        // component.
        ClassInjector.RegisterTypeInIl2Cpp<PinVentoryBehaviour>();
        AddComponent<PinVentoryBehaviour>();
        harmony.PatchAll(typeof(ChatCommandPatch));
        harmony.PatchAll(typeof(MenuPatch));
        harmony.PatchAll(typeof(PinVisuals));
        harmony.PatchAll(typeof(ChatReceivePatch));
        Logger.LogInfo($"{PluginName} v{PluginVersion} client side loaded with {RuleStore.Rules.Count} rule(s).");
    }
}
