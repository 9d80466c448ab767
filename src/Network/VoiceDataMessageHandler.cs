/*
 * Sends and relays compressed voice audio. SendVoice broadcasts over the unreliable channel, and
 * CreateMessage puts the local user's one-byte id in front of the audio bytes. On receipt, a
 * server stamps the id of the connection it came from, plays the audio, and relays it to every
 * other connection; a client finds the speaker from the id byte. The local user's own voice is
 * never played back.
 */
using System;
using Entanglement.Data;
using Entanglement.Voice;

namespace Entanglement.Network
{
    [Net.SkipHandleOnLoading]
    public class VoiceDataMessageHandler : NetworkMessageHandler<VoiceDataMessageData>
    {
        public override byte? MessageIndex => BuiltInMessageType.VoiceData;

        /// <summary>
        /// One instance is reused for every send; CreateMessage copies out of it before SendVoice
        /// returns.
        /// </summary>
        static readonly VoiceDataMessageData cachedData = new VoiceDataMessageData();

        public static void SendVoice(byte[] compressed, int count)
        {
            if (Node.activeNode == null) return;
            cachedData.compressed = compressed;
            cachedData.count = count;
            NetworkMessage message = NetworkMessage.CreateMessage(BuiltInMessageType.VoiceData, cachedData);
            if (message != null) Node.activeNode.BroadcastMessage(NetworkChannel.Unreliable, message.GetBytes());
        }

        public override NetworkMessage CreateMessage(VoiceDataMessageData data)
        {
            NetworkMessage message = new NetworkMessage();
            // Example: with count 200 the message is 201 bytes long, holding the id at byte 0 and
            // the first 200 bytes of compressed after it.
            message.messageData = new byte[1 + data.count];
            message.messageData[0] = SteamIntegration.GetByteId(SteamIntegration.currentUserId);
            Buffer.BlockCopy(data.compressed, 0, message.messageData, 1, data.count);
            return message;
        }

        public override void HandleMessage(NetworkMessage message, long sender)
        {
            // Too short to carry an id and a payload.
            if (message.messageData.Length <= 1) return;

            long speaker;
            if (Server.instance != null)
            {
                // The server knows the connection it came from; stamp that id before relaying.
                speaker = sender;
                message.messageData[0] = SteamIntegration.GetByteId(sender);
            }
            else
            {
                // Fall back to the connection's sender when the id byte is unknown.
                speaker = SteamIntegration.GetLongId(message.messageData[0]);
                // A zero result means the id byte did not map to a user.
                if (speaker == 0L) speaker = sender;
            }

            // This gets run on servers too
            if (speaker != SteamIntegration.currentUserId)
                VoiceManager.ReceiveVoice(speaker, message.messageData, 1, message.messageData.Length - 1);
            // The relay skips the original sender and carries the id stamped by the server.
            if (Server.instance != null) Server.instance.BroadcastMessageExcept(NetworkChannel.Unreliable, message.GetBytes(), sender);
        }
    }
}
