using HarmonyLib;
using ProjectM.UI;
using System;

namespace PinVentory;

/// <summary>
/// Lets PinVentory handle the .pin chat commands instead of the game.
/// Every other command is left to the game.
/// </summary>
[HarmonyPatch]
internal static class ChatCommandPatch
{
    /// <summary>
    /// Returning false skips the game's ParseCommand for .pin text. Errors are logged, and the
    /// command is still kept from the game.
    /// </summary>
    [HarmonyPatch(typeof(ClientChatSystem), nameof(ClientChatSystem.ParseCommand))]
    [HarmonyPrefix]
    private static bool ParseCommandPrefix(string text)
    {
        if (!ChatCommands.IsPinCommand(text))
        {
            return true;
        }

        try
        {
            ChatCommands.Execute(text);
        }
        catch (Exception ex)
        {
            PinVentoryPlugin.Logger.LogError($"Command failed: {ex}");
        }

        return false;
    }
}
