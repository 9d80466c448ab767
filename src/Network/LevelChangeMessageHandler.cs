/*
 * Tells clients which scene index to load and whether to force a reload, as two bytes. A client
 * already on that scene with no reload requested answers with a ClientReady message; otherwise
 * only the lobby owner's order is obeyed, the download gate may hold it, and the scene is loaded
 * after recording it as pending and opening the client scene gate.
 */
using System;
using Entanglement.Data;
using Entanglement.Patching;
using StressLevelZero.Utilities;

namespace Entanglement.Network
{
    public class LevelChangeMessageHandler : NetworkMessageHandler<LevelChangeMessageData>
    {
        public override byte? MessageIndex => BuiltInMessageType.LevelChange;

        public override NetworkMessage CreateMessage(LevelChangeMessageData data)
        {
            NetworkMessage message = new NetworkMessage();
            message.messageData = new byte[] { data.sceneIndex, Convert.ToByte(data.sceneReload) };
            return message;
        }

        public override void HandleMessage(NetworkMessage message, long sender)
        {
            if (message.messageData.Length == 0)
                throw new IndexOutOfRangeException();

            var sceneIndex = message.messageData[0];
            var sceneReload = Convert.ToBoolean(message.messageData[1]);

            // This ready reply runs before the sender check, so it answers a matching message from
            // any peer.
            if (sceneIndex == Client.instance.currentScene && !sceneReload)
            {
                // Scene is current. Tell the host that we're ready.
                if (SteamIntegration.hasLobby && !Node.isServer && Node.activeNode != null)
                {
                    var ready = NetworkMessage.CreateMessage(BuiltInMessageType.ClientReady, new EmptyMessageData());
                    if (ready != null)
                        Node.activeNode.BroadcastMessage(NetworkChannel.Reliable, ready.GetBytes());
                }
                return;
            }

            if (sender != SteamIntegration.lobbyOwnerId)
                return;

            // When the download gate takes the scene, loading is left to it.
            if (DownloadGate.TryHoldScene(sceneIndex, sceneReload))
                return;

            // Load the scene like the host does
            if (Client.instance != null)
                Client.instance.pendingScene = sceneIndex;

            // Open the gate so the level manager's own load calls through
            ClientSceneGate.AllowNetworkLoad();
            BoneworksSceneManager.LoadScene(sceneIndex);
        }
    }
}
