/*
 * Sends a boss claw's grabbed target to the other players as a 9-byte message: an 8-byte prey id
 * followed by a one-byte valid flag. CreateMessage packs that layout. HandleMessage checks the
 * length and the sender, reads the two values back, applies them through BossClawSync.ApplyRemote
 * and, on the machine running the server, rebroadcasts the same bytes to every other player.
 */
using System;
using Entanglement.Extensions;
using Entanglement.Objects;
using Steamworks;
using UnityEngine;

namespace Entanglement.Network
{
    /// <summary>A boss claw's grabbed target, sent to the other players; the host relays it.</summary>
    [Net.HandleOnLoaded]
    public class ClawTargetMessageHandler : NetworkMessageHandler<ClawTargetMessageData>
    {
        public override byte? MessageIndex { get { return BuiltInMessageType.ClawTarget; } }

        public override NetworkMessage CreateMessage(ClawTargetMessageData data)
        {
            // Eight bytes for the long prey plus one for the flag; HandleMessage drops any payload
            // shorter than these 9 bytes.
            var message = new NetworkMessage { messageData = new byte[8 + 1] };
            int o = 0;
            message.messageData = message.messageData.AddBytes(BitConverter.GetBytes(data.prey), ref o);
            // The flag is written as 1 or 0 at index 8; the receiver treats any non-zero byte
            // there as true.
            message.messageData[o++] = (byte)(data.valid ? 1 : 0);
            return message;
        }

        public override void HandleMessage(NetworkMessage message, long sender)
        {
            if (message.messageData == null || message.messageData.Length < 9)
            {
                return;
            }
            // Only the lobby owner or the claw's current owner may report its target
            if (sender != SteamIntegration.lobbyOwnerId && sender != BossClawSync.Owner)
            {
                return;
            }
            int o = 0;
            long prey = BitConverter.ToInt64(message.messageData, o);
            o += 8;
            bool valid = message.messageData[o] != 0;
            BossClawSync.ApplyRemote(prey, valid);
            // Only the hosting machine relays, so clients that receive the relayed copy apply it
            // without sending it on.
            if (Server.instance != null)
            {
                // The sender is excluded so the claw's owner does not get its own report back.
                Server.instance.BroadcastMessageExcept(NetworkChannel.Reliable,
                    message.GetBytes(), sender);
            }
        }
    }

    public class ClawTargetMessageData : NetworkMessageData
    {
        public long prey;
        public bool valid;
    }
}
