/*
 * Answers a queued sync with either its assigned id or an order to destroy it. The message carries
 * the queued slot index and a destroy flag, plus a 2-byte new id when not destroying. The receiver
 * either calls RemoveFromQueue with the new id or calls Cleanup on the queued syncable, and any
 * exception from either path is swallowed. Nothing is relayed by the server.
 */
using System;
using Entanglement.Extensions;
using Entanglement.Objects;

namespace Entanglement.Network
{
    [Net.SkipHandleOnLoading]
    public class IDCallbackMessageHandler : NetworkMessageHandler<IDCallbackMessageData>
    {
        public override Byte? MessageIndex => BuiltInMessageType.IDCallback;

        public override NetworkMessage CreateMessage(IDCallbackMessageData data)
        {
            NetworkMessage message = new NetworkMessage();

            // With destroySync the size is 2*1+1 = 3 bytes; without it, 2*2+1 = 5 bytes.
            message.messageData = new Byte[2 * (data.destroySync ? 1 : 2) + 1]; // added ids as well as destroyBool send (1) and old sync index (2)
            int index = 0;

            // Message index 0 to 2
            message.messageData = message.messageData.AddBytes(BitConverter.GetBytes(data.objectIndex), ref index);

            // Message index 2 to 3
            message.messageData[index++] = Convert.ToByte(data.destroySync);

            // The new id is appended only when the sync is kept, so the destroy form stops after
            // the flag byte.
            if(!data.destroySync)
                message.messageData = message.messageData.AddBytes(BitConverter.GetBytes(data.newId), ref index);

            return message;
        }

        public override void HandleMessage(NetworkMessage message, Int64 sender)
        {
            // Three bytes are enough for the destroy form; the keep form is checked for two more
            // below.
            if (message.messageData.Length < 3)
                throw new IndexOutOfRangeException();

            int index = 0;

            ushort queuedSyncIndex = BitConverter.ToUInt16(message.messageData, index);
            index += 2;

            var destroySync = Convert.ToBoolean(message.messageData[index++]);
            if (!destroySync)
            {
                // The keep form needs 5 bytes in total, or it throws.
                if (message.messageData.Length < index + 2)
                    throw new IndexOutOfRangeException();

                ushort newId = BitConverter.ToUInt16(message.messageData, index);
                index += 2;

                // A missing queue slot or a failing RemoveFromQueue is ignored.
                try
                {
                    ObjectSync.queuedSyncs[queuedSyncIndex].RemoveFromQueue(newId);
                }
                catch
                {
                }
            }
            else
            {
                try
                {
                    // A null slot is skipped, and a lookup failure is swallowed by the catch.
                    var syncable = ObjectSync.queuedSyncs[queuedSyncIndex];
                    if (syncable != null)
                        syncable.Cleanup();
                }
                catch
                {
                }
            }
        }
    }

    public class IDCallbackMessageData : NetworkMessageData
    {
        public UInt16 objectIndex;
        public bool destroySync = false;
        public UInt16 newId;
    }
}
