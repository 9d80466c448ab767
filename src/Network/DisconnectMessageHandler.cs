/*
 * Carries a reason byte and optional UTF-8 text from the host to a client. The client turns the
 * reason into a sentence, shows it and leaves the lobby.
 */
using System;
using System.Text;
using Entanglement.UI;

namespace Entanglement.Network
{
    /// <summary>
    /// The host sending a player away, with the reason; the player leaves and is told why.
    /// </summary>
    public class DisconnectMessageHandler : NetworkMessageHandler<DisconnectMessageData>
    {
        public override byte? MessageIndex => BuiltInMessageType.Disconnect;

        public override NetworkMessage CreateMessage(DisconnectMessageData data)
        {
            // A null text sends no text bytes, so the payload is just the reason byte.
            byte[] text = Encoding.UTF8.GetBytes(data.additionalReason ?? "");
            var message = new NetworkMessage { messageData = new byte[text.Length + 1] };
            message.messageData[0] = data.disconnectReason;
            text.CopyTo(message.messageData, 1);
            return message;
        }

        public override void HandleMessage(NetworkMessage message, long sender)
        {
            // Only a message from the lobby owner counts, and only on a client, never on the host.
            if (sender != SteamIntegration.lobbyOwnerId || Client.instance == null || Server.instance != null)
                return;
            if (message.messageData.Length < 1)
                throw new IndexOutOfRangeException();

            var reason = (DisconnectReason)message.messageData[0];
            string text = Encoding.UTF8.GetString(message.messageData, 1, message.messageData.Length - 1);
            string said;
            switch (reason)
            {
                case DisconnectReason.Kicked: said = "You were kicked from the server."; break;
                case DisconnectReason.Banned: said = "You are banned from this server."; break;
                case DisconnectReason.ServerClosed: said = "The host closed the server."; break;
                // Outdated and any unknown reason byte land here, with the host's text appended.
                default: said = "Version mismatch. " + text; break;
            }
            EntangleLogger.Log("[Client] Disconnected: " + said, ConsoleColor.Yellow);
            GameNotify.Show(said, 5f);
            // Passes false because the reason has already been shown; true would add a second
            // notice.
            Client.instance.DisconnectFromServer(false);
        }
    }
}
