/*
 * Packs the motion of many synced objects into one message and applies it on receipt. Each entry
 * holds an object id, the pose, linear and angular velocity, and a resting flag. A resting entry
 * is applied as a rest pose and any other entry as a moving target. The server also applies
 * entries, reports poses from peers other than an object's stale owner to NpcOwnerWatch, and
 * relays the unchanged bytes to every other peer.
 */
using Entanglement.Data;
using Entanglement.Extensions;
using Entanglement.Objects;
using System;
using System.Collections.Generic;
using UnityEngine;
using Console = System.Console;

namespace Entanglement.Network
{
    // One datagram for all of our owned objects' motion.
    //
    // Wire format: [count:1], then count x [id:2][transform:19][vel:12][angVel:12][resting:1]
    [Net.SkipHandleOnLoading]
    public class TransformSyncBatchMessageHandler : NetworkMessageHandler<TransformSyncBatchData>
    {
        /// <summary>
        /// With the 19-byte transform named in the header, this is 2 + 19 + 24 + 1 = 46 bytes, so a
        /// message of maxEntriesPerMessage entries is 1 + 46 × 24 = 1105 bytes.
        /// </summary>
        public const int entrySize = 2 + SimplifiedTransform.Size + 24 + 1;
        public const int maxEntriesPerMessage = 24;

        public override byte? MessageIndex => BuiltInMessageType.TransformSyncBatch;

        public override NetworkMessage CreateMessage(TransformSyncBatchData data)
        {
            NetworkMessage networkMessage = new NetworkMessage();

            int count = data.entries.Count;
            networkMessage.messageData = new byte[1 + entrySize * count];

            int offset = 0;
            // The count is a single byte, so a batch must hold at most 255 entries.
            networkMessage.messageData[offset++] = (byte)count;

            for (int i = 0; i < count; i++)
            {
                TransformSyncMessageData entry = data.entries[i];
                networkMessage.messageData.WriteUShort(ref offset, entry.objectId);
                entry.simplifiedTransform.WriteTo(networkMessage.messageData, ref offset);
                networkMessage.messageData.WriteFloat(ref offset, entry.velocity.x);
                networkMessage.messageData.WriteFloat(ref offset, entry.velocity.y);
                networkMessage.messageData.WriteFloat(ref offset, entry.velocity.z);
                networkMessage.messageData.WriteFloat(ref offset, entry.angularVelocity.x);
                networkMessage.messageData.WriteFloat(ref offset, entry.angularVelocity.y);
                networkMessage.messageData.WriteFloat(ref offset, entry.angularVelocity.z);
                networkMessage.messageData[offset++] = entry.resting ? (byte)1 : (byte)0;
            }

            return networkMessage;
        }

        public override void HandleMessage(NetworkMessage message, long sender)
        {
            if (message.messageData.Length == 0) throw new IndexOutOfRangeException();

            int offset = 0;
            byte count = message.messageData[offset++];

            bool server = Server.instance != null;

            for (int i = 0; i < count; i++)
            {
                // Each entry is parsed in full before the lookup, so offsets stay aligned past
                // unknown ids. This check stops at a tail shorter than one entry.
                if (message.messageData.Length < offset + entrySize) break; // malformed tail

                ushort objectId = BitConverter.ToUInt16(message.messageData, offset);
                offset += 2;
                SimplifiedTransform _transform = SimplifiedTransform.FromBytes(message.messageData, offset);
                offset += SimplifiedTransform.Size;
                Vector3 vel;
                vel.x = BitConverter.ToSingle(message.messageData, offset); offset += 4;
                vel.y = BitConverter.ToSingle(message.messageData, offset); offset += 4;
                vel.z = BitConverter.ToSingle(message.messageData, offset); offset += 4;
                Vector3 angVel;
                angVel.x = BitConverter.ToSingle(message.messageData, offset); offset += 4;
                angVel.y = BitConverter.ToSingle(message.messageData, offset); offset += 4;
                angVel.z = BitConverter.ToSingle(message.messageData, offset); offset += 4;
                bool resting = message.messageData[offset++] != 0;

                // A throw while applying one entry is swallowed, so the later entries are still
                // applied.
                try
                {
                    if (ObjectSync.TryGetSyncable(objectId, out Syncable syncable) && syncable is TransformSyncable transformSync)
                    {
                        if (resting) transformSync.ApplyRestState(_transform);
                        else transformSync.ApplyTransform(_transform, vel, angVel);
                        if (server && transformSync.staleOwner != sender)
                            NpcOwnerWatch.NotePose(transformSync, sender);
                    }
                }
                catch { }
            }

            // Byte entrySize is the last byte of the first entry, its resting flag. Byte 0 is the
            // count and the first entry spans 1 through entrySize, which is index 46 for a 19-byte
            // transform.
            if (Server.instance != null)
            {
                // a resting first entry goes on the reliable channel: it is the last pose before release
                NetworkChannel channel = count > 0 && message.messageData[entrySize] != 0
                    ? NetworkChannel.Reliable
                    : NetworkChannel.Unreliable;
                Server.instance.BroadcastMessageExcept(channel, message.GetBytes(), sender);
            }
        }
    }

    public class TransformSyncBatchData : NetworkMessageData
    {
        /// <summary>
        /// Entries reuse the single-object message type, including its resting flag.
        /// </summary>
        public List<TransformSyncMessageData> entries = new List<TransformSyncMessageData>();
    }
}
