/*
 * The payload is the model path as UTF-8 bytes with no framing; the handler decodes all of it and
 * passes it with the sender id to PlayermodelSync.OnModelRequested.
 */
using System.Text;
using Entanglement.Sync;

namespace Entanglement.Network
{
    // The network half of PlayermodelSync: routes playermodel requests to the playermodel code.

    [Net.HandleOnLoaded]
    public class PlayermodelSyncRequestMessageHandler : NetworkMessageHandler<PlayermodelSyncRequestData>
    {
        public override byte? MessageIndex => BuiltInMessageType.PlayermodelSyncRequest;

        public override NetworkMessage CreateMessage(PlayermodelSyncRequestData data)
        {
            return new NetworkMessage()
            {
                messageData = Encoding.UTF8.GetBytes(data.modelPath)
            };
        }

        public override void HandleMessage(NetworkMessage message, long sender)
        {
            // An empty payload carries no path and is dropped before decoding.
            if (message.messageData.Length == 0)
                return;

            var modelPath = Encoding.UTF8.GetString(message.messageData);
            PlayermodelSync.OnModelRequested(sender, modelPath);
        }
    }

    public class PlayermodelSyncRequestData : NetworkMessageData
    {
        public string modelPath;
    }
}
