/*
 * Sends and applies the pose and velocities of one synced object. The receiver looks up the id,
 * decodes the transform, reads velocities only when enough bytes follow, and hands them to the
 * TransformSyncable. A server also reports the pose to NpcOwnerWatch when it came from someone
 * other than the stale owner. It then relays the bytes unreliably to every peer but the sender,
 * whether or not it knew the id.
 */
using Entanglement.Data;
using Entanglement.Extensions;
using System;
using Entanglement.Objects;
using System.Linq;
using UnityEngine;
using Console = System.Console;

namespace Entanglement.Network
{
    [Net.SkipHandleOnLoading]
    public class TransformSyncMessageHandler : NetworkMessageHandler<TransformSyncMessageData>
    {
        public override byte? MessageIndex => BuiltInMessageType.TransformSync;

        public override NetworkMessage CreateMessage(TransformSyncMessageData data)
        {
            // The size is fixed at 2 + transform + 24 bytes, which is 45 with a 19-byte transform.
            // Unlike the batch format, there is no resting byte.
            NetworkMessage networkMessage = new NetworkMessage
            {
                // id, quantized transform (19 B), then velocity and angular velocity
                messageData = new byte[2 + SimplifiedTransform.Size + 24]
            };

            int offset = 0;
            networkMessage.messageData = networkMessage.messageData.AddBytes(BitConverter.GetBytes(data.objectId), ref offset);
            // The receiver reads velocities right after SimplifiedTransform.Size bytes, so
            // GetBytes has to yield exactly that many bytes.
            networkMessage.messageData = networkMessage.messageData.AddBytes(data.simplifiedTransform.GetBytes(), ref offset);
            networkMessage.messageData = networkMessage.messageData.AddBytes(BitConverter.GetBytes(data.velocity.x), ref offset);
            networkMessage.messageData = networkMessage.messageData.AddBytes(BitConverter.GetBytes(data.velocity.y), ref offset);
            networkMessage.messageData = networkMessage.messageData.AddBytes(BitConverter.GetBytes(data.velocity.z), ref offset);
            networkMessage.messageData = networkMessage.messageData.AddBytes(BitConverter.GetBytes(data.angularVelocity.x), ref offset);
            networkMessage.messageData = networkMessage.messageData.AddBytes(BitConverter.GetBytes(data.angularVelocity.y), ref offset);
            networkMessage.messageData = networkMessage.messageData.AddBytes(BitConverter.GetBytes(data.angularVelocity.z), ref offset);

            return networkMessage;
        }

        public override void HandleMessage(NetworkMessage message, long sender)
        {
            if (message.messageData.Length == 0) throw new IndexOutOfRangeException();

            int offset = 0;
            ushort objectId = BitConverter.ToUInt16(message.messageData, offset);
            offset += 2;

            // An unknown id or a non-transform syncable skips decoding entirely, but the relay
            // below still runs.
            if (ObjectSync.TryGetSyncable(objectId, out Syncable syncable) && syncable is TransformSyncable transformSync)
            {
                // The pose, then the velocities when the sender included them
                SimplifiedTransform _transform = SimplifiedTransform.FromBytes(message.messageData.ToList().GetRange(offset, SimplifiedTransform.Size).ToArray());
                offset += SimplifiedTransform.Size;

                Vector3 vel = Vector3.zero;
                Vector3 angVel = Vector3.zero;
                // A message that stops after the pose leaves both velocities at zero, so
                // ApplyTransform still gets the pose. For a 21-byte message with a 19-byte
                // transform, offset is 21, and 21 < 45.
                if (message.messageData.Length >= offset + 24)
                {
                    vel.x = BitConverter.ToSingle(message.messageData, offset);
                    vel.y = BitConverter.ToSingle(message.messageData, offset + 4);
                    vel.z = BitConverter.ToSingle(message.messageData, offset + 8);
                    angVel.x = BitConverter.ToSingle(message.messageData, offset + 12);
                    angVel.y = BitConverter.ToSingle(message.messageData, offset + 16);
                    angVel.z = BitConverter.ToSingle(message.messageData, offset + 20);
                }

                transformSync.ApplyTransform(_transform, vel, angVel);
                if (Server.instance != null && transformSync.staleOwner != sender)
                    NpcOwnerWatch.NotePose(transformSync, sender);
            }

            if (Server.instance != null)
            {
                byte[] messageData = message.GetBytes();
                Server.instance.BroadcastMessageExcept(NetworkChannel.Unreliable, messageData, sender);
            }
        }
    }

    /// <summary>
    /// This is also the entry type of TransformSyncBatchMessageHandler, whose format carries
    /// resting; the single-object format here does not.
    /// </summary>
    public class TransformSyncMessageData : NetworkMessageData
    {
        public ushort objectId;
        public SimplifiedTransform simplifiedTransform;
        public Vector3 velocity;
        public Vector3 angularVelocity;
        public bool resting; // final pose before the sender lets go: remotes adopt it (no imminent next packet to lerp to)
    }
}
