/*
 * When a client reports it is ready, a running server replays its current world state to that
 * sender; other nodes ignore the message.
 */
namespace Entanglement.Network
{
    public class ClientReadyMessageHandler : NetworkMessageHandler<EmptyMessageData>
    {
        public override byte? MessageIndex => BuiltInMessageType.ClientReady;
        public override NetworkMessage CreateMessage(EmptyMessageData data) => new NetworkMessage();
        public override void HandleMessage(NetworkMessage message, long sender)
        {
            if (Server.instance != null)
                Server.instance.ReplayWorldStateTo(sender);
        }
    }
}
