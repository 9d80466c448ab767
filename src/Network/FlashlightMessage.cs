/*
 * Carries a flashlight's on/off state between players as a three-byte message: CreateMessage packs
 * the object id low byte first plus a flag, and HandleMessage unpacks it, finds the synced object
 * through ObjectSync and has Apply bring its PropFlashlight to that state. When this machine runs
 * the server, the received bytes are then relayed to every other connection on the reliable
 * channel.
 */
using System;
using Entanglement.Objects;
using Entanglement.Patching;

namespace Entanglement.Network
{
    public class FlashlightMessageHandler : NetworkMessageHandler<FlashlightMessageData>
    {
        public override byte? MessageIndex => BuiltInMessageType.FlashlightState;

        public override NetworkMessage CreateMessage(FlashlightMessageData data)
        {
            var message = new NetworkMessage { messageData = new byte[3] };
            var offset = 0;
            // Low byte first: objectId 0x1234 gives bytes 0x34, 0x12, which HandleMessage rebuilds
            // as 0x34 | 0x12 << 8.
            message.messageData[offset++] = (byte)(data.objectId & 0xFF);
            message.messageData[offset++] = (byte)(data.objectId >> 8);
            message.messageData[offset++] = (byte)(data.on ? 1 : 0);
            return message;
        }

        public override void HandleMessage(NetworkMessage message, long sender)
        {
            if (message.messageData == null || message.messageData.Length < 3)
                return;

            var offset = 0;
            var objectId = (ushort)(message.messageData[offset] | (message.messageData[offset + 1] << 8));
            offset += 2;
            var on = message.messageData[offset] != 0;

            Syncable syncable;
            if (ObjectSync.TryGetSyncable(objectId, out syncable) && syncable != null)
                Apply(syncable, on);

            // The relay happens even when no local syncable was found, so other players still get
            // the state.
            if (Server.instance != null)
            {
                var bytes = message.GetBytes();
                Server.instance.BroadcastMessageExcept(NetworkChannel.Reliable, bytes, sender);
            }
        }

        private static void Apply(Syncable syncable, bool on)
        {
            // Raised for the whole switch and lowered in finally, so it is cleared after an early
            // return or a caught exception too.
            FlashlightSync.isApplying = true;
            try
            {
                var flashlight = syncable.GetComponent<PropFlashlight>();
                if (flashlight == null)
                    flashlight = syncable.GetComponentInChildren<PropFlashlight>(true);
                if (flashlight == null)
                    return;
                // SwitchLight is only called on a mismatch, so a repeated message leaves the light
                // as it is.
                if (flashlight.lightOn == on)
                    return;

                flashlight.SwitchLight();
            }
            catch (Exception e)
            {
                EntangleLogger.Warn($"[Flashlight] Apply failed: {e.Message}");
            }
            finally
            {
                FlashlightSync.isApplying = false;
            }
        }
    }

    public class FlashlightMessageData : NetworkMessageData
    {
        public ushort objectId;
        public bool on;
    }
}
