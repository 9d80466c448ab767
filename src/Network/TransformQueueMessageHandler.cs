/*
 * Carries ownership-queue requests, in which a peer asks to join or leave the owner queue of one
 * synced object. Each receiver applies the request to its local syncable. The server first
 * replaces the requester with the actual sender and then relays the message to every peer.
 */
using Entanglement.Extensions;
using Entanglement.Objects;
using System;
using UnityEngine;
using Console = System.Console;

namespace Entanglement.Network
{
    [Net.SkipHandleOnLoading]
    public class TransformQueueMessageHandler : NetworkMessageHandler<TransformQueueMessageData>
    {
        public override byte? MessageIndex => BuiltInMessageType.TransformQueue;

        public override NetworkMessage CreateMessage(TransformQueueMessageData data)
        {
            // The message is four bytes: a one-byte user id from SteamIntegration's mapping, the
            // object id (2) and the add flag (1).
            NetworkMessage networkMessage = new NetworkMessage
            {
                messageData = new byte[1 + 2 + 1]
            };

            int offset = 0;

            networkMessage.messageData[offset++] = SteamIntegration.GetByteId(data.userId);
            networkMessage.messageData = networkMessage.messageData.AddBytes(BitConverter.GetBytes(data.objectId), ref offset);
            networkMessage.messageData[offset++] = Convert.ToByte(data.isAdd);

            return networkMessage;
        }

        public override void HandleMessage(NetworkMessage message, long sender)
        {
            if (message.messageData.Length == 0) throw new IndexOutOfRangeException();

            int offset = 0;
            long requester = SteamIntegration.GetLongId(message.messageData[offset++]);
            if (Server.instance != null)
            {
                // The server acts for the sender and relays the sender's own id
                requester = sender;
                // Rewriting byte 0 in place makes the relayed bytes carry the real sender, not
                // whatever id the sender wrote.
                message.messageData[0] = SteamIntegration.GetByteId(sender);
            }
            ushort objectId = BitConverter.ToUInt16(message.messageData, offset);
            offset += 2;

            if (ObjectSync.TryGetSyncable(objectId, out Syncable sync))
            {
                // The flag is read only for a known id. For an unknown id nothing is applied
                // locally, but the server still relays the message.
                bool isAdd = Convert.ToBoolean(message.messageData[offset++]);
                if (isAdd)
                {
                    // Request ownership
                    sync.EnqueueOwner(requester);
                }
                else
                {
                    // Release ownership
                    sync.DequeueOwner(requester);
                }
            }

            if (Server.instance != null)
            {
                byte[] messageData = message.GetBytes();
                // This uses BroadcastMessage rather than BroadcastMessageExcept, so the requester
                // receives its own request back as well.
                Server.instance.BroadcastMessage(NetworkChannel.Object, messageData);
            }
        }
    }

    public class TransformQueueMessageData : NetworkMessageData
    {
        public long userId;
        public ushort objectId;
        public bool isAdd;
    }
}
