/*
 * Runs after each user connects: it first makes sure the KindredLogistics stash hook is attached,
 * then looks up the connecting user and sends them a chat greeting. Any error in the greeting is
 * logged and not rethrown.
 */
using HarmonyLib;
using ProjectM;
using ProjectM.Network;

namespace PinVentory
{
    /// <summary>Greets the player on join; the first join also hooks KindredLogistics, once every plugin has loaded.</summary>
    [HarmonyPatch]
    internal static class ServerConnectPatch
    {
        [HarmonyPatch(typeof(ServerBootstrapSystem), nameof(ServerBootstrapSystem.OnUserConnected))]
        [HarmonyPostfix]
        private static void Postfix(ServerBootstrapSystem __instance, Stunlock.Network.NetConnectionId netConnectionId)
        {
            // A new Harmony instance is made on every connect, but EnsurePatched returns at once
            // after its first call, so the hook is attempted only once.
            KindredLogisticsSupport.EnsurePatched(new Harmony(PinVentoryPlugin.PluginGUID)); // after every plugin has loaded
            try
            {
                // The connection id gives an index into the approved users, which holds the user
                // entity to greet.
                int index = __instance._NetEndPointToApprovedUserIndex[netConnectionId];
                Unity.Entities.Entity userEntity = __instance._ApprovedUsersLookup[index].UserEntity;
                User user = __instance.EntityManager.GetComponentData<User>(userEntity);
                ServerLink.SendText(__instance.EntityManager, user,
                    "PinVentory is active on this server. Type .pin for help.");
            }
            catch (System.Exception ex)
            {
                PinVentoryPlugin.Logger.LogError("Greeting failed: " + ex.Message);
            }
        }
    }
}
