using System;
using HarmonyLib;
using ProjectM.Network;
using ProjectM.UI;
using Unity.Collections;
using Unity.Entities;

namespace PinVentory;

/// <summary>
/// Takes the server part's hidden messages out of the chat before it shows them, and notices its greeting.
/// </summary>
[HarmonyPatch]
internal static class ChatReceivePatch
{
    /// <summary>The start of the greeting that ServerConnectPatch sends.</summary>
    private const string Greeting = "PinVentory is active on this server.";

    [HarmonyPatch(typeof(ClientChatSystem), nameof(ClientChatSystem.OnUpdate))]
    [HarmonyPrefix]
    private static void Prefix(ClientChatSystem __instance)
    {
        EntityManager em = __instance.EntityManager;
        NativeArray<Entity> entities = __instance._ReceiveChatMessagesQuery.ToEntityArray(Allocator.Temp);
        try
        {
            foreach (Entity entity in entities)
            {
                string text = em.GetComponentData<ChatMessageServerEvent>(entity).MessageText.ToString();
                if (text.StartsWith(ServerLink.Marker, StringComparison.Ordinal))
                {
                    em.DestroyEntity(entity);
                    ClientLink.OnHidden(text.Substring(ServerLink.Marker.Length));
                }
                else if (text.StartsWith(Greeting, StringComparison.Ordinal))
                {
                    // ClientOnly keeps the fallback even on a PinVentory server.
                    if (!PinVentoryPlugin.ClientOnly)
                    {
                        ClientLink.OnHello();
                    }

                    if (!PinVentoryPlugin.ShowGreeting.Value)
                    {
                        em.DestroyEntity(entity);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            PinVentoryPlugin.Logger.LogError($"Reading server messages failed: {ex}");
        }
        finally
        {
            entities.Dispose();
        }
    }
}
