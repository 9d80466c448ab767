/*
 * Mirrors destruction of a synced object. The message is only its 2-byte syncable id. The receiver
 * destroys the object if it is a known TransformSyncable, and a server relays the message to every
 * other client.
 */
using Entanglement.Extensions;
using System;
using Entanglement.Objects;

namespace Entanglement.Network
{
    [Net.SkipHandleOnLoading]
    public class ObjectDestroyMessageHandler : NetworkMessageHandler<ObjectDestroyMessageData>
    {
        public override Byte? MessageIndex => BuiltInMessageType.ObjectDestroy;

        public override NetworkMessage CreateMessage(ObjectDestroyMessageData data)
        {
            NetworkMessage message = new NetworkMessage();
            // Exactly the two bytes of the object id.
            message.messageData = new Byte[2];

            int index = 0;
            message.messageData = message.messageData.AddBytes(BitConverter.GetBytes(data.objectId), ref index);

            return message;
        }

        public override void HandleMessage(NetworkMessage message, Int64 sender)
        {
            // Payloads shorter than the id throw.
            if (message.messageData.Length < 2)
                throw new IndexOutOfRangeException();

            // Any other syncable kind, or an id unknown here, is left alone, but the relay still
            // happens.
            if (ObjectSync.TryGetSyncable(BitConverter.ToUInt16(message.messageData, 0), out Syncable syncable)
                && syncable is TransformSyncable transformSyncable)
                transformSyncable.Destruct();

            if (Server.instance != null)
                Server.instance.BroadcastMessageExcept(NetworkChannel.Reliable, message.GetBytes(), sender);
        }
    }

    public class ObjectDestroyMessageData : NetworkMessageData
    {
        public UInt16 objectId;
    }
}
