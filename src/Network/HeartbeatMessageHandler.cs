/*
 * Resets a heartbeat timer to zero whenever an empty heartbeat message arrives: a server resets
 * the entry for that sender only if it already tracks them, and a client resets its host timer
 * only when the host sent it.
 */
using Entanglement.Data;

namespace Entanglement.Network
{
    public class HeartbeatMessageHandler : NetworkMessageHandler<EmptyMessageData>
    {
        public override byte? MessageIndex => BuiltInMessageType.Heartbeat;

        public override NetworkMessage CreateMessage(EmptyMessageData data)
        {
            return new NetworkMessage();
        }

        public override void HandleMessage(NetworkMessage message, long sender)
        {
            if (Node.activeNode is Server server)
            {
                if (server.userBeats.ContainsKey(sender))
                    server.userBeats[sender] = 0f;
            }
            else if (Node.activeNode is Client client)
            {
                if (client.hostId == sender)
                    client.hostHeartbeat = 0f;
            }
        }
    }
}
