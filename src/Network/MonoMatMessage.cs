/*
 * Shares one MonoMat's state, two ammo counts plus opened and unlocked flags, keyed by a UTF-8
 * object path; the server relays a client's copy first, then every receiver passes the decoded
 * values to MonoMatSync.ApplyState.
 */
using System;
using System.Text;
using Entanglement.Patching;

namespace Entanglement.Network
{
    [Net.HandleOnLoaded]
    public class MonoMatStateMessageHandler : NetworkMessageHandler<MonoMatStateMessageData>
    {
        public override byte? MessageIndex => BuiltInMessageType.MonoMatState;

        public override NetworkMessage CreateMessage(MonoMatStateMessageData data)
        {
            var message = new NetworkMessage();
            var pathBytes = Encoding.UTF8.GetBytes(data.objectPath ?? String.Empty);
            // Layout [small:4][medium:4][opened:1][unlocked:1][path:rest]; the path has no length
            // prefix and runs to the end, so a one-byte path gives 11 bytes and a null path 10.
            message.messageData = new byte[4 + 4 + 1 + 1 + pathBytes.Length];
            var offset = 0;
            Array.Copy(BitConverter.GetBytes(data.smallBullets), 0, message.messageData, offset, 4);
            offset += 4;
            Array.Copy(BitConverter.GetBytes(data.mediumBullets), 0, message.messageData, offset, 4);
            offset += 4;
            message.messageData[offset++] = (byte)(data.opened ? 1 : 0);
            message.messageData[offset++] = (byte)(data.unlocked ? 1 : 0);
            Array.Copy(pathBytes, 0, message.messageData, offset, pathBytes.Length);
            return message;
        }

        public override void HandleMessage(NetworkMessage message, long sender)
        {
            // Ten bytes is the fixed part with an empty path; anything shorter is dropped.
            if (message.messageData == null || message.messageData.Length < 10)
                return;

            // The server relays a client's state before decoding it; a message from the lobby
            // owner is not relayed again.
            if (Server.instance != null && sender != SteamIntegration.lobbyOwnerId)
                Server.instance.BroadcastMessageExcept(NetworkChannel.Reliable, message.GetBytes(), sender);

            var offset = 0;
            var smallBullets = BitConverter.ToInt32(message.messageData, offset);
            offset += 4;
            var mediumBullets = BitConverter.ToInt32(message.messageData, offset);
            offset += 4;
            var opened = message.messageData[offset++] != 0;
            var unlocked = message.messageData[offset++] != 0;
            // The path takes every byte left after the two flags.
            var objectPath = Encoding.UTF8.GetString(message.messageData, offset, message.messageData.Length - offset);
            MonoMatSync.ApplyState(objectPath, smallBullets, mediumBullets, opened, unlocked);
        }
    }

    public class MonoMatStateMessageData : NetworkMessageData
    {
        public string objectPath;
        public int smallBullets;
        public int mediumBullets;
        public bool opened;
        public bool unlocked;
    }
}
