using System;
using Steamworks;
using Entanglement.Representation;
using Entanglement.UI;
using UnityEngine;

namespace Entanglement.Network
{
    /// <summary>
    /// A player's end: joins a host's lobby, connects to the host and hears from it.
    /// </summary>
    public class Client : Node
    {
        public static Client instance;
        public static bool nameTagsVisible = true;

        public long hostId;
        /// <summary>
        /// Seconds since the host's last heartbeat.
        /// </summary>
        public float hostHeartbeat;
        public int currentScene;
        public int pendingScene = -1;

        public static void StartClient()
        {
            instance = new Client();
            activeNode = instance;
        }

        public void JoinLobby(CSteamID lobbyId)
        {
            // Held while the lobby's packages or map download; the gate joins when they are in.
            if (DownloadGate.TryDeferJoin(lobbyId))
                return;
            BeginSteamJoin(lobbyId);
        }

        /// <summary>
        /// Leaves the current server and asks Steam to join the lobby.
        /// </summary>
        public void BeginSteamJoin(CSteamID lobbyId)
        {
            if (SteamIntegration.hasLobby)
                DisconnectFromServer(false);
            EntangleLogger.Log("[Client] Joining lobby " + lobbyId.m_SteamID, ConsoleColor.Cyan);
            SteamMatchmaking.JoinLobby(lobbyId);
        }

        /// <summary>
        /// In the host's lobby: connect to the host with our version.
        /// </summary>
        public void OnJoined(long host)
        {
            hostId = host;
            hostHeartbeat = 0f;
            connectedUsers.Clear();
            connectedUsers.Add(host);
            var version = new ConnectionMessageData
            {
                packedVersion = (ushort)(EntanglementVersion.versionMajor << 8 | EntanglementVersion.versionMinor),
                revision = EntanglementVersion.protocolRevision,
                build = EntanglementVersion.BuildId
            };
            SendMessage(host, NetworkChannel.Reliable, NetworkMessage.CreateMessage(BuiltInMessageType.Connection, version).GetBytes());
            Compat.Playermodels.PlayermodelsPatch.Announce(true);
            PlayerRepresentation.CreateLobbyRepresentations();
            DownloadGate.OnJoinedServer();
            string name = SteamIntegration.GetUserName(host);
            EntangleLogger.Log("[Client] Joined " + name + "'s server", ConsoleColor.Cyan);
            GameNotify.Show("Joined " + name + "'s server.", 3f);
        }

        /// <summary>
        /// Leaves the lobby; notify shows that we did.
        /// </summary>
        public void DisconnectFromServer(bool notify)
        {
            if (!SteamIntegration.hasLobby)
                return;
            SteamIntegration.OnLeftLobby();
            connectedUsers.Clear();
            TransformCollisionMessageHandler.ReleaseHolder(hostId);
            hostId = 0;
            PlayerRepresentation.RemoveAllRepresentations();
            DownloadGate.Reset();
            EntangleLogger.Log("[Client] Left the server", ConsoleColor.Cyan);
            if (notify)
                GameNotify.Show("Disconnected.", 3f);
        }

        /// <summary>
        /// Leaves when the host has been silent past the timeout.
        /// </summary>
        public override void Tick()
        {
            if (hostId != 0)
            {
                hostHeartbeat += Time.unscaledDeltaTime;
                if (hostHeartbeat > HeartbeatTimeout)
                {
                    GameNotify.Show("Lost the connection to the host.", 4f);
                    DisconnectFromServer(false);
                }
            }
            DownloadGate.Tick();
            base.Tick();
        }
    }
}
