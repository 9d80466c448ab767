/*
 * Packs a joining client's version into an 11-byte payload. Only on the host is it unpacked and
 * passed to Server.OnConnectionRequest; anywhere else it is ignored.
 */
using System;

namespace Entanglement.Network
{
    /// <summary>
    /// A joining client's version, sent to the host, which admits or refuses it.
    /// </summary>
    public class ConnectionMessageHandler : NetworkMessageHandler<ConnectionMessageData>
    {
        public override byte? MessageIndex => BuiltInMessageType.Connection;

        public override NetworkMessage CreateMessage(ConnectionMessageData data)
        {
            var message = new NetworkMessage { messageData = new byte[11] };
            // Bytes 0-1 hold major<<8|minor (1.2 gives 258), byte 2 the revision and bytes 3-10
            // the 64-bit build, all in BitConverter's machine byte order.
            BitConverter.GetBytes(data.packedVersion).CopyTo(message.messageData, 0);
            message.messageData[2] = data.revision;
            BitConverter.GetBytes(data.build).CopyTo(message.messageData, 3);
            return message;
        }

        public override void HandleMessage(NetworkMessage message, long sender)
        {
            if (Server.instance == null)
                return;
            // A short payload throws, and the registry catches and logs it, so the request is
            // dropped.
            if (message.messageData.Length < 11)
                throw new IndexOutOfRangeException();
            Server.instance.OnConnectionRequest(sender, new ConnectionMessageData
            {
                packedVersion = BitConverter.ToUInt16(message.messageData, 0),
                revision = message.messageData[2],
                build = BitConverter.ToUInt64(message.messageData, 3)
            });
        }
    }
}
