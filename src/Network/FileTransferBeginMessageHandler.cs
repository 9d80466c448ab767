/*
 * Announces and decodes the start of a streamed payload. CreateMessage packs the id, category,
 * total size and a UTF-8 name into the layout described below. HandleMessage validates the length,
 * rebuilds the same data object and hands it with the sender id to FileTransferManager, which then
 * takes the chunks arriving under the same transfer id. Unlike the game-event handlers, this one
 * does not relay through the server.
 */
using Entanglement.Sync;
using System;
using System.Text;

namespace Entanglement.Network
{
    // A named payload is about to start streaming.
    // Wire layout: [transferId:2][category:1][totalBytes:8][nameLen:1][name:nameLen]
    public class FileTransferBeginMessageHandler : NetworkMessageHandler<FileTransferBeginData>
    {
        public override Byte? MessageIndex => BuiltInMessageType.FileTransferBegin;

        public override NetworkMessage CreateMessage(FileTransferBeginData data)
        {
            NetworkMessage message = new NetworkMessage();

            byte[] nameBytes = Encoding.UTF8.GetBytes(data.fileName);

            // 12 fixed header bytes plus the name; a 5-byte UTF-8 name gives a 17-byte message.
            message.messageData = new Byte[2 + 1 + 8 + 1 + nameBytes.Length];

            int index = 0;
            // Low byte first: id 0x1234 is written as 0x34, 0x12, and the handler reverses this.
            message.messageData[index++] = (byte)(data.transferId & 0xFF);
            message.messageData[index++] = (byte)(data.transferId >> 8);
            message.messageData[index++] = (byte)data.category;

            // BitConverter uses the machine's byte order, and the reader uses BitConverter.ToInt64
            // on the same offset.
            Array.Copy(BitConverter.GetBytes(data.totalBytes), 0, message.messageData, index, 8);
            index += 8;

            // The length prefix counts UTF-8 bytes, not characters: "é" counts as 2.
            message.messageData[index++] = (byte)nameBytes.Length;
            Array.Copy(nameBytes, 0, message.messageData, index, nameBytes.Length);

            return message;
        }

        public override void HandleMessage(NetworkMessage message, Int64 sender)
        {
            // Short or missing payloads are dropped silently instead of throwing.
            if (message.messageData == null || message.messageData.Length < 2 + 1 + 8 + 1)
                return;

            int index = 0;

            ushort transferId = (ushort)(message.messageData[index] | (message.messageData[index + 1] << 8));
            index += 2;

            FileTransferCategory category = (FileTransferCategory)message.messageData[index++];

            long totalBytes = BitConverter.ToInt64(message.messageData, index);
            index += 8;

            byte nameLen = message.messageData[index++];
            // A name that claims more bytes than remain makes the whole announcement be ignored;
            // bytes past the name are never read.
            if (index + nameLen > message.messageData.Length)
                return;

            string fileName = Encoding.UTF8.GetString(message.messageData, index, nameLen);

            FileTransferManager.OnBeginReceived(sender, new FileTransferBeginData
            {
                transferId = transferId,
                category = category,
                totalBytes = totalBytes,
                fileName = fileName,
            });
        }
    }

    public class FileTransferBeginData : NetworkMessageData
    {
        public ushort transferId;
        public FileTransferCategory category;
        public long totalBytes;
        public string fileName;
    }
}
