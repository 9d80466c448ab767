/*
 * Mirrors a grip event on a synced object. The 4-byte message holds the object's 2-byte syncable
 * id, a grip index and an event type. The receiver looks up the syncable and, if it is a
 * TransformSyncable, calls the event on it. A server relays the message to every other client
 * whether or not the object is known here.
 */
using Entanglement.Extensions;
using System;
using Entanglement.Objects;

namespace Entanglement.Network
{
    [Net.SkipHandleOnLoading]
    public class GripEventMessageHandler : NetworkMessageHandler<GripEventMessageData>
    {
        public override Byte? MessageIndex => BuiltInMessageType.GripEvent;

        public override NetworkMessage CreateMessage(GripEventMessageData data)
        {
            NetworkMessage message = new NetworkMessage();
            // Fixed size: 2 id bytes, 1 grip-index byte and 1 type byte.
            message.messageData = new Byte[4];

            int index = 0;

            // Message index 0 to 2
            message.messageData = message.messageData.AddBytes(BitConverter.GetBytes(data.objectId), ref index);

            // Message index 2 to 3
            message.messageData[index++] = data.index;

            // Message index 3 to 4
            message.messageData[index++] = (byte)data.type;

            return message;
        }

        public override void HandleMessage(NetworkMessage message, Int64 sender)
        {
            // Short messages throw rather than being read partially.
            if (message.messageData.Length < 4)
                throw new IndexOutOfRangeException();

            int index = 0;

            // ToUInt16 reads in machine byte order, as BitConverter.GetBytes wrote it on the
            // sending side.
            ushort syncableId = BitConverter.ToUInt16(message.messageData, index);
            index += 2;

            // For unknown ids or syncables of another kind the grip bytes are never read, and no
            // event fires.
            if (ObjectSync.TryGetSyncable(syncableId, out Syncable syncable)
                && syncable is TransformSyncable transformSyncable)
            {
                byte gripIndex = message.messageData[index++];
                TransformSyncable.GripEventType type = (TransformSyncable.GripEventType)message.messageData[index++];

                transformSyncable.CallEvent(type, gripIndex);
            }

            if (Server.instance != null)
                Server.instance.BroadcastMessageExcept(NetworkChannel.Reliable, message.GetBytes(), sender);
        }
    }

    public class GripEventMessageData : NetworkMessageData
    {
        public UInt16 objectId;
        public Byte index;
        public TransformSyncable.GripEventType type;
    }
}
