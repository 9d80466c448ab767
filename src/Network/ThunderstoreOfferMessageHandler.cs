/*
 * Serializes a package offer into a message payload and reads it back on arrival. CreateMessage
 * writes the category byte, then author, name, version, file name and note. HandleMessage reads
 * those fields in the same order and passes them, with the sender's id, to
 * Thunderstore.AcceptOffer, so both sides must change together.
 */
using System.IO;
using System.Text;
using Entanglement.Sync;

namespace Entanglement.Network
{
    /// <summary>
    /// A package offered in place of a file: the category byte, then author, name, version, file
    /// name and note as length-prefixed UTF-8 strings.
    /// </summary>
    public class ThunderstoreOfferMessageHandler : NetworkMessageHandler<ThunderstoreOfferData>
    {
        public override byte? MessageIndex => BuiltInMessageType.ThunderstoreOffer;

        public override NetworkMessage CreateMessage(ThunderstoreOfferData data)
        {
            var stream = new MemoryStream();
            // Every string field must be non-null, because BinaryWriter.Write(string) throws on
            // null.
            using (var writer = new BinaryWriter(stream, Encoding.UTF8))
            {
                writer.Write((byte)data.category);
                writer.Write(data.author);
                writer.Write(data.name);
                writer.Write(data.version);
                writer.Write(data.fileName);
                writer.Write(data.note);
            }
            // Disposing the writer closes the stream, but MemoryStream.ToArray still returns its
            // bytes after closing.
            return new NetworkMessage { messageData = stream.ToArray() };
        }

        public override void HandleMessage(NetworkMessage message, long sender)
        {
            var data = new ThunderstoreOfferData();
            // Each ReadString reads a length prefix and then that many UTF-8 bytes, and a payload
            // that is cut short throws EndOfStreamException.
            using (var reader = new BinaryReader(new MemoryStream(message.messageData), Encoding.UTF8))
            {
                // Any byte value casts to the enum, including one with no named member.
                data.category = (FileTransferCategory)reader.ReadByte();
                data.author = reader.ReadString();
                data.name = reader.ReadString();
                data.version = reader.ReadString();
                data.fileName = reader.ReadString();
                data.note = reader.ReadString();
            }
            Thunderstore.AcceptOffer(sender, data);
        }
    }

    public class ThunderstoreOfferData : NetworkMessageData
    {
        public string author;
        public string name;
        public string version;
        public string fileName;
        public string note;
        public FileTransferCategory category;
    }
}
