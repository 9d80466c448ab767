/*
 * Asks a peer for a custom map by file name, sent as bare UTF-8 with no length prefix. The
 * receiver passes the sender id and the decoded name to CustomMapSync.OnMapRequested.
 */
using Entanglement.Sync;
using System;
using System.Text;

namespace Entanglement.Network
{
    [Net.HandleOnLoaded]
    public class MapSyncRequestMessageHandler : NetworkMessageHandler<MapSyncRequestData>
    {
        public override Byte? MessageIndex => BuiltInMessageType.MapSyncRequest;

        /// <summary>
        /// A null name is sent as an empty payload, which the receiver ignores.
        /// </summary>
        public override NetworkMessage CreateMessage(MapSyncRequestData data) => new NetworkMessage()
        {
            messageData = Encoding.UTF8.GetBytes(data.mapFileName ?? "")
        };

        public override void HandleMessage(NetworkMessage message, Int64 sender)
        {
            if (message.messageData.Length == 0)
            {
                return;
            }

            // The whole payload is the name, so no length field is needed.
            string mapFileName = Encoding.UTF8.GetString(message.messageData);
            CustomMapSync.OnMapRequested(sender, mapFileName);
        }
    }

    public class MapSyncRequestData : NetworkMessageData
    {
        public string mapFileName;
    }
}
