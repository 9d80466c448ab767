/*
 * Sends and receives one chunk of a streamed payload, tagged with the transfer id that its begin
 * message announced. The receiver splits off the two id bytes and passes the rest, with the sender
 * id, to FileTransferManager. There is no server relay here.
 */
using Entanglement.Sync;
using System;

namespace Entanglement.Network
{
    // One chunk of a streamed payload. Wire layout is [transferId:2][rawBytes...];
    // no length field, the chunk runs to the end of the message.
    [Net.SkipHandleOnLoading]
    public class FileTransferChunkMessageHandler : NetworkMessageHandler<FileTransferChunkData>
    {
        public override Byte? MessageIndex => BuiltInMessageType.FileTransferChunk;

        public override NetworkMessage CreateMessage(FileTransferChunkData data)
        {
            NetworkMessage message = new NetworkMessage();

            // The id is written low byte first, matching the begin message and the decoder below.
            message.messageData = new Byte[2 + data.chunk.Length];
            message.messageData[0] = (byte)(data.transferId & 0xFF);
            message.messageData[1] = (byte)(data.transferId >> 8);

            Array.Copy(data.chunk, 0, message.messageData, 2, data.chunk.Length);

            return message;
        }

        public override void HandleMessage(NetworkMessage message, Int64 sender)
        {
            // Anything shorter than the id is dropped without an exception.
            if (message.messageData.Length < 2)
                return;

            ushort transferId = (ushort)(message.messageData[0] | (message.messageData[1] << 8));

            // The chunk is copied into its own array so the manager does not keep the message
            // buffer; a 2-byte message gives an empty chunk.
            byte[] chunk = new byte[message.messageData.Length - 2];
            Array.Copy(message.messageData, 2, chunk, 0, chunk.Length);

            FileTransferManager.OnChunkReceived(sender, new FileTransferChunkData
            {
                transferId = transferId,
                chunk = chunk,
            });
        }
    }

    public class FileTransferChunkData : NetworkMessageData
    {
        public ushort transferId;
        public byte[] chunk;
    }
}
