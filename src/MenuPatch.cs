using System;
using HarmonyLib;
using ProjectM.UI;

namespace PinVentory;

/// <summary>
/// Makes the inventory screens known to the pin keys, and starts the fallback's moves when Sort is clicked.
/// </summary>
[HarmonyPatch]
internal static class MenuPatch
{
    [HarmonyPatch(typeof(InventorySubMenu), nameof(InventorySubMenu.OnOpen))]
    [HarmonyPostfix]
    private static void OnOpenPostfix(InventorySubMenu __instance)
    {
        if (!PinVentoryBehaviour.KnownMenus.Contains(__instance))
        {
            PinVentoryBehaviour.KnownMenus.Add(__instance);
        }
    }

    /// <summary>
    /// A prefix, so the inventory is read before the sort result arrives. Errors are logged and the game's
    /// sort goes on.
    /// </summary>
    [HarmonyPatch(typeof(InventorySubMenu), nameof(InventorySubMenu.SortInventory))]
    [HarmonyPrefix]
    private static void SortInventoryPrefix()
    {
        try
        {
            RuleApplier.OnSortClicked();
        }
        catch (Exception ex)
        {
            PinVentoryPlugin.Logger.LogError($"Sort handling failed: {ex}");
        }
    }
}
