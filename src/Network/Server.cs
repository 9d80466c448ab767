using System;
using System.Collections.Generic;
using Steamworks;
using Entanglement.Data;
using Entanglement.Objects;
using Entanglement.Representation;
using Entanglement.UI;
using UnityEngine;

namespace Entanglement.Network
{
    /// <summary>
    /// The host: owns the Steam lobby, admits the clients that connect, and relays their messages.
    /// </summary>
    public class Server : Node
    {
        public static Server instance;

        /// <summary>
        /// The lobby options, kept across servers and published by UpdateLobbyConfig.
        /// </summary>
        public static byte maxPlayers = 8;
        public static bool isLocked;
        public static ServerVisibility visibility = ServerVisibility.Public;
        public static bool clientTeleport;

        public const string TeleportKey = "client_teleport";

        /// <summary>
        /// Seconds since each connected user's last heartbeat.
        /// </summary>
        public readonly Dictionary<long, float> userBeats = new Dictionary<long, float>();

        /// <summary>
        /// The users that have been sent the world state.
        /// </summary>
        public readonly HashSet<long> replayedUsers = new HashSet<long>();

        /// <summary>
        /// On the host its own option; on a client what the host published.
        /// </summary>
        public static bool ClientTeleportAllowed
        {
            get
            {
                if (instance != null)
                    return clientTeleport;
                return SteamIntegration.hasLobby && SteamMatchmaking.GetLobbyData(SteamIntegration.lobby, TeleportKey) == "1";
            }
        }

        public static void StartServer()
        {
            if (instance != null || SteamIntegration.hasLobby)
            {
                GameNotify.Show("Leave your server before starting one.", 3f);
                return;
            }
            instance = new Server();
            activeNode = instance;
            isServer = true;
            SteamMatchmaking.CreateLobby(LobbyType(), maxPlayers);
            EntangleLogger.Log("[Server] Starting a server for " + maxPlayers + " players", ConsoleColor.Green);
        }

        /// <summary>
        /// False when there was no server to stop.
        /// </summary>
        public static bool StopHosting()
        {
            if (instance == null)
                return false;
            instance.Shutdown();
            return true;
        }

        /// <summary>
        /// Tells every client the server closed, leaves the lobby and goes back to the Client.
        /// </summary>
        public void Shutdown()
        {
            foreach (long user in connectedUsers.ToArray())
                SendDisconnect(user, DisconnectReason.ServerClosed, "");
            connectedUsers.Clear();
            userBeats.Clear();
            replayedUsers.Clear();
            PlayerRepresentation.RemoveAllRepresentations();
            SteamIntegration.OnLeftLobby();
            instance = null;
            isServer = false;
            activeNode = Client.instance;
            EntangleLogger.Log("[Server] Stopped", ConsoleColor.Green);
        }

        /// <summary>
        /// Called once the Steam lobby exists and we are in it.
        /// </summary>
        public void OnLobbyReady()
        {
            SteamIntegration.AssignByteId(SteamIntegration.currentUserId);
            UpdateLobbyConfig();
            EntangleLogger.Log("[Server] Hosting lobby " + SteamIntegration.lobby.m_SteamID, ConsoleColor.Green);
            GameNotify.Show("Server started.", 3f);
        }

        /// <summary>
        /// Writes the lobby options to the Steam lobby, where the server browser reads them.
        /// </summary>
        public void UpdateLobbyConfig()
        {
            if (!SteamIntegration.hasLobby)
                return;
            CSteamID lobby = SteamIntegration.lobby;
            SteamMatchmaking.SetLobbyType(lobby, LobbyType());
            SteamMatchmaking.SetLobbyMemberLimit(lobby, maxPlayers);
            SteamMatchmaking.SetLobbyJoinable(lobby, !isLocked);
            SteamMatchmaking.SetLobbyData(lobby, "entanglement", "true");
            SteamMatchmaking.SetLobbyData(lobby, "version", EntanglementMod.VersionString);
            SteamMatchmaking.SetLobbyData(lobby, "host_name", SteamIntegration.GetUserName(SteamIntegration.currentUserId));
            SteamMatchmaking.SetLobbyData(lobby, "locked", isLocked ? "1" : "0");
            SteamMatchmaking.SetLobbyData(lobby, TeleportKey, clientTeleport ? "1" : "0");
            SteamMatchmaking.SetLobbyData(lobby, SlowMoSync.LobbyKey, SlowMoSync.Mode.ToString());
            SteamMatchmaking.SetLobbyData(lobby, Sync.CustomMapSync.MapKey, Compat.CustomMaps.CustomMapsPatch.currentMap ?? "");
            // The map's package, so a joiner without the map can fetch it before joining.
            string map = Compat.CustomMaps.CustomMapsPatch.currentMap;
            Sync.ThunderstorePackage package = default;
            bool published = !string.IsNullOrEmpty(map) && Sync.Thunderstore.TryMatchFile(System.IO.Path.Combine(Compat.CustomMaps.CustomMapsPatch.customMapsPath, map), out package);
            SteamMatchmaking.SetLobbyData(lobby, "map_ts", published ? package.author + "/" + package.name + "/" + package.version : "");
            SteamMatchmaking.SetLobbyData(lobby, Sync.ModDependency.LobbyKey, Sync.ModDependency.LobbyValue());
            SteamIntegration.UpdateActivity();
        }

        private static ELobbyType LobbyType()
        {
            switch (visibility)
            {
                case ServerVisibility.Public: return ELobbyType.k_ELobbyTypePublic;
                case ServerVisibility.FriendsOnly: return ELobbyType.k_ELobbyTypeFriendsOnly;
                default: return ELobbyType.k_ELobbyTypePrivate;
            }
        }

        /// <summary>
        /// A client asked to connect: banned users and unsupported versions are refused with the
        /// reason.
        /// </summary>
        public void OnConnectionRequest(long userId, ConnectionMessageData data)
        {
            string name = SteamIntegration.GetUserName(userId);
            if (BanList.IsBanned(userId))
            {
                EntangleLogger.Log("[Server] Refused " + name + ": banned", ConsoleColor.Yellow);
                SendDisconnect(userId, DisconnectReason.Banned, "");
                return;
            }

            int major = data.packedVersion >> 8, minor = data.packedVersion & 0xff;
            bool tooOld = major < EntanglementVersion.minVersionMajorSupported
                || (major == EntanglementVersion.minVersionMajorSupported && minor < EntanglementVersion.minVersionMinorSupported);
            bool tooNew = major > EntanglementVersion.versionMajor
                || (major == EntanglementVersion.versionMajor && minor > EntanglementVersion.versionMinor);
            if (tooOld || tooNew || data.revision != EntanglementVersion.protocolRevision)
            {
                string reason = "The host runs " + EntanglementMod.VersionString + " (protocol " + EntanglementVersion.protocolRevision
                    + "); you run " + major + "." + minor + " (protocol " + data.revision + ").";
                EntangleLogger.Log("[Server] Refused " + name + ": " + reason, ConsoleColor.Yellow);
                SendDisconnect(userId, DisconnectReason.Outdated, reason);
                return;
            }

            if (!connectedUsers.Contains(userId))
                connectedUsers.Add(userId);
            userBeats[userId] = 0f;
            SteamIntegration.AssignByteId(userId);
            PlayerRepresentation.CreateRepresentation(userId);
            LevelChangeAnnouncer.SendCurrent(userId);
            EntangleLogger.Log("[Server] " + name + " joined", ConsoleColor.Green);
            GameNotify.Show(name + " joined.", 3f);
        }

        /// <summary>
        /// Forgets a user that left, timed out or was kicked.
        /// </summary>
        public void DropUser(long userId)
        {
            if (!connectedUsers.Remove(userId))
                return;
            userBeats.Remove(userId);
            replayedUsers.Remove(userId);
            SpawnCatchUp.OnUserLeft(userId);
            BossClawSync.OnUserLeft(userId);
            SteamIntegration.RemoveByteId(userId);
            PlayerRepresentation.RemoveRepresentation(userId);
            TransformCollisionMessageHandler.ReleaseHolder(userId);
            string name = SteamIntegration.GetUserName(userId);
            EntangleLogger.Log("[Server] " + name + " left", ConsoleColor.Green);
            GameNotify.Show(name + " left.", 3f);
        }

        public void KickUser(long userId, string name, DisconnectReason reason)
        {
            SendDisconnect(userId, reason, "");
            DropUser(userId);
            EntangleLogger.Log("[Server] " + reason + " " + name, ConsoleColor.Yellow);
        }

        private void SendDisconnect(long userId, DisconnectReason reason, string text)
        {
            var message = NetworkMessage.CreateMessage(BuiltInMessageType.Disconnect,
                new DisconnectMessageData { disconnectReason = (byte)reason, additionalReason = text });
            SendMessage(userId, NetworkChannel.Reliable, message.GetBytes());
        }

        /// <summary>
        /// Moves the local player to another player's rep: null when done, else the reason not.
        /// </summary>
        public static string TeleportTo(long userId)
        {
            if (!SteamIntegration.hasLobby)
                return "You need to be in a server to do that.";
            if (instance == null && !ClientTeleportAllowed)
                return "The host doesn't allow teleporting.";
            if (!PlayerRepresentation.representations.TryGetValue(userId, out PlayerRepresentation rep) || rep == null || rep.Parked)
                return "That player can't be reached right now.";
            if (!PlayerScripts.playerRig || !PlayerRepresentation.syncedRoot)
                return "You have no body to move.";
            Transform rig = PlayerScripts.playerRig.transform;
            rig.position += rep.repRoot.position - PlayerRepresentation.syncedRoot.position;
            return null;
        }

        public void BroadcastMessageExcept(NetworkChannel channel, byte[] data, long exceptUserId)
        {
            foreach (long user in connectedUsers.ToArray())
                if (user != exceptUserId)
                    SendMessage(user, channel, data);
        }

        /// <summary>
        /// Sends a client that has loaded the level everything that happened before it came.
        /// </summary>
        public void ReplayWorldStateTo(long userId)
        {
            replayedUsers.Add(userId);
            SceneEventSync.ReplayTo(userId);
            // The spawns go now, with their configs and deaths, so the NPC states below find them.
            SpawnCatchUp.Tick(true);
            TurretSync.ReplayTo(userId);
            NpcStateSync.ReplayTo(userId);
            NpcConfigSync.ReplayTo(userId);
            BossClawSync.ReplayTo(userId);
            Patching.MonoMatSync.ReplayTo(userId);
        }

        /// <summary>
        /// Counts each user's silence and drops those past the timeout.
        /// </summary>
        public override void Tick()
        {
            foreach (long user in new List<long>(userBeats.Keys))
            {
                userBeats[user] += Time.unscaledDeltaTime;
                if (userBeats[user] > HeartbeatTimeout)
                {
                    EntangleLogger.Log("[Server] " + SteamIntegration.GetUserName(user) + " timed out", ConsoleColor.Yellow);
                    DropUser(user);
                }
            }
            base.Tick();
        }
    }
}
