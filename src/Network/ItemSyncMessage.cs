/*
 * Three item-sync messages with UTF-8 payloads: a request asking a peer for an item by title, a
 * reply that it is unavailable, and notice that a file for an item is about to arrive. Each
 * CreateMessage encodes the payload, and each HandleMessage decodes it and hands the sender and
 * text to CustomItemSync, dropping empty payloads.
 */
using System;
using System.Text;
using Entanglement.Network;
using Entanglement.Sync;
using MelonLoader;

namespace Entanglement.Network
{
    // Request: "do you have this title?"
    [Net.HandleOnLoaded]
    public class ItemSyncRequestMessageHandler : NetworkMessageHandler<ItemSyncRequestData>
    {
        public override byte? MessageIndex => BuiltInMessageType.ItemSyncRequest;

        public override NetworkMessage CreateMessage(ItemSyncRequestData data)
        {
            // The payload is the bare title with no length prefix, so the receiver decodes the
            // whole array as the title.
            return new NetworkMessage()
            {
                messageData = Encoding.UTF8.GetBytes(data.title)
            };
        }

        public override void HandleMessage(NetworkMessage message, long sender)
        {
            if (message.messageData.Length == 0)
                return;

            var title = Encoding.UTF8.GetString(message.messageData);
            CustomItemSync.OnItemRequested(sender, title);
        }
    }

    public class ItemSyncRequestData : NetworkMessageData
    {
        public string title;
    }

    // "I do not have it."
    [Net.HandleOnLoaded]
    public class ItemSyncUnavailableMessageHandler : NetworkMessageHandler<ItemSyncUnavailableData>
    {
        public override byte? MessageIndex => BuiltInMessageType.ItemSyncUnavailable;

        public override NetworkMessage CreateMessage(ItemSyncUnavailableData data)
        {
            return new NetworkMessage()
            {
                messageData = Encoding.UTF8.GetBytes(data.title)
            };
        }

        public override void HandleMessage(NetworkMessage message, long sender)
        {
            if (message.messageData.Length == 0)
                return;

            var title = Encoding.UTF8.GetString(message.messageData);
            CustomItemSync.OnItemUnavailable(sender, title);
        }
    }

    public class ItemSyncUnavailableData : NetworkMessageData
    {
        public string title;
    }

    // A file transfer is incoming: title length, title, then file name.
    [Net.HandleOnLoaded]
    public class ItemSyncFileIncomingMessageHandler : NetworkMessageHandler<ItemSyncFileIncomingData>
    {
        public override byte? MessageIndex => BuiltInMessageType.ItemSyncFileIncoming;

        public override NetworkMessage CreateMessage(ItemSyncFileIncomingData data)
        {
            var msg = new NetworkMessage();
            var titleBytes = Encoding.UTF8.GetBytes(data.title);
            var nameBytes = Encoding.UTF8.GetBytes(data.fileName);
            // Layout is one length byte, the title bytes, then the file name filling the rest.
            // Title "Gun" and file "a.zip" give 9 bytes: 3, G, u, n, a, ., z, i, p.
            msg.messageData = new byte[1 + titleBytes.Length + nameBytes.Length];
            int off = 0;
            msg.messageData[off++] = (byte)titleBytes.Length;
            Array.Copy(titleBytes, 0, msg.messageData, off, titleBytes.Length);
            off += titleBytes.Length;
            Array.Copy(nameBytes, 0, msg.messageData, off, nameBytes.Length);
            return msg;
        }

        public override void HandleMessage(NetworkMessage message, long sender)
        {
            if (message.messageData.Length == 0)
                return;

            int titleLen = message.messageData[0];
            // A length byte pointing past the end of the payload marks it malformed, and it is
            // dropped.
            if (1 + titleLen > message.messageData.Length)
                return;

            var title = Encoding.UTF8.GetString(message.messageData, 1, titleLen);
            int nameOff = 1 + titleLen;
            // Everything after the title is the file name; a payload ending right after the title
            // has no name and is ignored.
            int nameLen = message.messageData.Length - nameOff;
            var fileName = nameLen > 0 ? Encoding.UTF8.GetString(message.messageData, nameOff, nameLen) : "";
            if (string.IsNullOrEmpty(fileName))
                return;

            CustomItemSync.OnFileIncoming(sender, title, fileName);
        }
    }

    public class ItemSyncFileIncomingData : NetworkMessageData
    {
        public string title;
        public string fileName;
    }
}
