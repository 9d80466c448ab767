/*
 * Broadcasts a flashlight's on/off state to the lobby each time the game switches it. The light is
 * matched to the synced object either on its own GameObject or on its parent rigidbody. Nothing is
 * sent while FlashlightSync is applying a received state, outside a lobby, or when the object has
 * no synced id. The message carries the id and lightOn, sent reliably to every peer through the
 * active node.
 */
using HarmonyLib;
using StressLevelZero.Props.Weapons;
using UnityEngine;
using Entanglement.Data;
using Entanglement.Network;
using Entanglement.Objects;

namespace Entanglement.Patching
{
    [HarmonyPatch(typeof(PropFlashlight), nameof(PropFlashlight.SwitchLight))]
    public static class FlashlightSwitchPatch
    {
        public static void Postfix(PropFlashlight __instance)
        {
            // isApplying is set while a received toggle is applied, so checking it keeps that
            // toggle from being echoed back to the lobby.
            if (FlashlightSync.isApplying || !SteamIntegration.hasLobby || __instance == null)
                return;

            try
            {
                Send(__instance);
            }
            catch (System.Exception e)
            {
                EntangleLogger.Warn("[Flashlight] Send failed: " + e.Message);
            }
        }

        private static void Send(PropFlashlight light)
        {
            TransformSyncable syncable = TransformSyncable.cache.Get(light.gameObject);
            if (!syncable)
            {
                // The light sits in a child, the syncable lives on the rigidbody.
                Rigidbody rb = light.GetComponentInParent<Rigidbody>();
                if (rb)
                    syncable = TransformSyncable.cache.Get(rb.gameObject);
            }

            // An id of 0 counts as not synced, so the toggle stays local and is only traced.
            if (!syncable || !syncable.isValid || syncable.objectId == 0)
            {
                if (SceneEventSync.traceEnabled)
                    EntangleLogger.Warn("[SyncTrace] FLASHLIGHT toggle NOT sent - no synced id on "
                        + light.gameObject.name + " (has anyone grabbed it?)");
                return;
            }

            // SwitchLight has already run in this postfix, so lightOn holds the state it switched
            // to.
            FlashlightMessageData data = new FlashlightMessageData
            {
                objectId = syncable.objectId,
                on = light.lightOn
            };

            NetworkMessage msg = NetworkMessage.CreateMessage(BuiltInMessageType.FlashlightState, data);
            if (msg != null)
                Node.activeNode?.BroadcastMessage(NetworkChannel.Reliable, msg.GetBytes());

            if (SceneEventSync.traceEnabled)
                EntangleLogger.Log("[SyncTrace] FLASHLIGHT sent id=" + syncable.objectId + " on=" + light.lightOn + " as=" + (SteamIntegration.isHost ? "HOST" : "CLIENT"));
        }
    }
}
