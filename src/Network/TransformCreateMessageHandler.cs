using Entanglement.Extensions;
using Entanglement.Objects;
using System;
using System.Text;
using UnityEngine;
using Console = System.Console;

namespace Entanglement.Network
{
    [Net.SkipHandleOnLoading]
    public class TransformCreateMessageHandler : NetworkMessageHandler<TransformCreateMessageData>
    {
        public override byte? MessageIndex => BuiltInMessageType.TransformCreate;

        public override NetworkMessage CreateMessage(TransformCreateMessageData data)
        {
            NetworkMessage networkMessage = new NetworkMessage();

            byte[] PathData = Encoding.UTF8.GetBytes(data.objectPath);
            // The header is owner (1), objectId (2), callbackIndex (2), spawnIndex (2), spawnTime
            // (4) and enqueueOwner (1), which is 12 bytes. The path follows with no length prefix,
            // so a 10-byte path gives 22.
            networkMessage.messageData = new byte[(1 + 2 + 2 + 2 + 4 + 1) + PathData.Length];

            int offset = 0;

            // The owner travels as a one-byte id and is mapped back to a long on receipt.
            networkMessage.messageData[offset++] = SteamIntegration.GetByteId(data.ownerId);
            networkMessage.messageData = networkMessage.messageData.AddBytes(BitConverter.GetBytes(data.objectId), ref offset);
            networkMessage.messageData = networkMessage.messageData.AddBytes(BitConverter.GetBytes(data.callbackIndex), ref offset);
            networkMessage.messageData = networkMessage.messageData.AddBytes(BitConverter.GetBytes(data.spawnIndex), ref offset);
            networkMessage.messageData = networkMessage.messageData.AddBytes(BitConverter.GetBytes(data.spawnTime), ref offset);
            networkMessage.messageData[offset++] = Convert.ToByte(data.enqueueOwner);
            networkMessage.messageData = networkMessage.messageData.AddBytes(PathData, ref offset);

            return networkMessage;
        }

        public override void HandleMessage(NetworkMessage message, long sender)
        {
            if (message.messageData.Length == 0) throw new IndexOutOfRangeException();

            int offset = 0;
            long ownerId = SteamIntegration.GetLongId(message.messageData[offset++]);
            ushort objectId = 0;
            ushort requestedId = 0;

            if (Server.instance != null)
            {
                // The owner of a created object is whoever sent it
                ownerId = sender;
                // Rewritten in place so the relayed bytes name the real sender, not the claimed
                // owner.
                message.messageData[0] = SteamIntegration.GetByteId(sender);

                // Packet arrived to the server, wants us to create it
                objectId = ObjectSync.GetNextObjectId();
                // Non-ref AddBytes writes the new id over the client's objectId slot at offset 1.
                // Relayed copies carry the server's id, and offset is advanced by hand.
                message.messageData = message.messageData.AddBytes(BitConverter.GetBytes(objectId), offset);
                offset += 2;

                // Client lets us know the ID it wants us to give this object as a callback, so we can link the two together.
                requestedId = BitConverter.ToUInt16(message.messageData, offset);
                // After this, offset points at spawnIndex (5) on both paths.
                offset += 2;
            }
            else
            {
                // Client just got called by the server, server dictates every object ID
                objectId = BitConverter.ToUInt16(message.messageData, offset);
                ObjectSync.lastId = objectId; // we keep track of the last added object ID
                offset += 4;
            }

            short spawnIndex = BitConverter.ToInt16(message.messageData, offset);
            offset += 2;
            float spawnTime = BitConverter.ToSingle(message.messageData, offset);
            offset += 4;
            bool enqueueOwner = Convert.ToBoolean(message.messageData[offset++]);
            byte[] KeyData = new byte[message.messageData.Length - offset];
            for (int i = 0; i < KeyData.Length; i++)
                KeyData[i] = message.messageData[offset++];

            // spawnIndex and spawnTime default to -1 when the sender did not set them.
            Transform target = Encoding.UTF8.GetString(KeyData).GetFromFullPath(spawnIndex, spawnTime);

            // NPC bodies and break pieces get no sync here; the sender is told to drop its own
            bool destroyOriginal = target != null && (PooleeSyncable.IsNpcBody(target) || BreakPieces.IsPiece(target));
            if (destroyOriginal) target = null;

            if (target != null)
            {
                TransformSyncable transformSync = TransformSyncable.cache.GetOrAdd(target.gameObject);
                if (transformSync)
                {
                    // Already known: move it to the id the server dictates
                    ObjectSync.MoveSyncable(transformSync, objectId);
                    // The order matters: the old owner is cleared before the stale owner is set
                    // and the new owner queued.
                    transformSync.ClearOwner();
                    transformSync.TrySetStale(ownerId);
                    if (enqueueOwner) transformSync.EnqueueOwner(ownerId); // new owner
                }
                else
                {
                    // We don't know this one at all! We just create it using this data...
                    Syncable newSync = TransformSyncable.CreateSync(ownerId, ComponentCacheExtensions.m_RigidbodyCache.GetOrAdd(target.gameObject), objectId);
                    if (enqueueOwner) newSync.EnqueueOwner(ownerId);
                }
            }

            // Updated even when no local target was found, so ids stay in step with the server.
            ObjectSync.lastId = objectId; // we keep track of the last added object ID

            if (Server.instance != null)
            {
                // Sending callback to sender
                IDCallbackMessageData callbackData = new IDCallbackMessageData
                {
                    objectIndex = requestedId,
                    newId = objectId,
                    destroySync = destroyOriginal
                };
                // The callback goes out even when the path resolved to nothing, so the sender can
                // still link its requestedId to the new id.
                NetworkMessage callback = NetworkMessage.CreateMessage(BuiltInMessageType.IDCallback, callbackData);
                Server.instance.SendMessage(ownerId, NetworkChannel.Object, callback.GetBytes());

                // Sending create message to all EXCEPT the sender
                if (!destroyOriginal)
                {
                    byte[] messageData = message.GetBytes();
                    Server.instance.BroadcastMessageExcept(NetworkChannel.Object, messageData, ownerId);
                }
            }
        }
    }

    public class TransformCreateMessageData : NetworkMessageData
    {
        public long ownerId;
        public ushort objectId;
        public ushort callbackIndex;
        public string objectPath;
        /// <summary>
        /// -1 marks spawnIndex and spawnTime as unset.
        /// </summary>
        public short spawnIndex = -1;
        public float spawnTime = -1;
        public bool enqueueOwner = true;
    }
}
