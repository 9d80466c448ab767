/*
 * Connects the mod to Steam. It starts the API, drains P2P packets into the active node each
 * frame, tracks the lobby this machine is in and reacts to Steam's lobby callbacks. The host gives
 * every player a one-byte short id and publishes the table in lobby data. Clients rebuild their
 * copy when they enter the lobby or when its data changes, and OnLeftLobby wipes it. Tick must run
 * regularly, since it delivers both the packets and the callbacks.
 */
using System;
using System.Collections.Generic;
using Steamworks;
using UnityEngine.SceneManagement;
using Entanglement.Representation;
using Entanglement.UI;

namespace Entanglement.Network
{
    /// <summary>
    /// The Steam side of the lobby: who we are, the lobby we are in, its callbacks and its packets.
    /// </summary>
    public static class SteamIntegration
    {
        /// <summary>
        /// hasLobby, isHost, lobby and lobbyOwnerId are set on entering a lobby and reset by
        /// OnLeftLobby. currentUserId stays 0 if Steam did not start.
        /// </summary>
        public static bool hasLobby;
        public static bool isHost;
        public static CSteamID lobby = CSteamID.Nil;
        public static long lobbyOwnerId;
        public static long currentUserId;

        /// <summary>
        /// The lobby data key under which the host publishes the short ids, as "byte:steamId,...".
        /// </summary>
        public const string ByteIdsKey = "ids";

        /// <summary>
        /// These are two mirrored maps of the same short-id table, and every change here updates
        /// both.
        /// </summary>
        private static readonly Dictionary<long, byte> byteIds = new Dictionary<long, byte>();
        private static readonly Dictionary<byte, long> longIds = new Dictionary<byte, long>();
        /// <summary>
        /// A 1 MiB (1 &lt;&lt; 20 bytes) receive buffer, reused for every packet read.
        /// </summary>
        private static readonly byte[] packet = new byte[1 << 20];

        /// <summary>
        /// Kept in static fields so the callback objects stay referenced, and therefore registered,
        /// for the whole session.
        /// </summary>
        private static Callback<LobbyCreated_t> lobbyCreated;
        private static Callback<LobbyEnter_t> lobbyEntered;
        private static Callback<LobbyChatUpdate_t> lobbyChanged;
        private static Callback<LobbyDataUpdate_t> lobbyData;
        private static Callback<GameLobbyJoinRequested_t> joinRequested;

        public static void Init()
        {
            // Without Steam nothing below runs: no callbacks are registered and the user id stays
            // 0.
            if (!SteamAPI.Init())
            {
                EntangleLogger.Error("Steam is not running; multiplayer is off.");
                return;
            }
            currentUserId = (long)SteamUser.GetSteamID().m_SteamID;
            lobbyCreated = Callback<LobbyCreated_t>.Create(OnLobbyCreated);
            lobbyEntered = Callback<LobbyEnter_t>.Create(OnLobbyEntered);
            lobbyChanged = Callback<LobbyChatUpdate_t>.Create(OnLobbyChanged);
            lobbyData = Callback<LobbyDataUpdate_t>.Create(OnLobbyData);
            joinRequested = Callback<GameLobbyJoinRequested_t>.Create(OnJoinRequested);
            EntangleLogger.Log("Steam user " + GetUserName(currentUserId) + " (" + currentUserId + ")", ConsoleColor.DarkCyan);
        }

        /// <summary>
        /// Hands every waiting packet to the active node, then runs the Steam callbacks, so what a
        /// peer sent before leaving is read before its leaving.
        /// </summary>
        public static void Tick()
        {
            foreach (NetworkChannel channel in Enum.GetValues(typeof(NetworkChannel)))
            {
                // Drains each channel in turn until it is empty or a read fails; a failed read
                // moves on to the next channel.
                while (SteamNetworking.IsP2PPacketAvailable(out uint size, (int)channel))
                {
                    if (!SteamNetworking.ReadP2PPacket(packet, (uint)packet.Length, out size, out CSteamID sender, (int)channel))
                        break;
                    // Copies just the packet's bytes out of the shared buffer. The node then gets
                    // an array of the true length that the next read won't overwrite.
                    byte[] data = new byte[size];
                    Buffer.BlockCopy(packet, 0, data, 0, (int)size);
                    // With no active node, the packet is still read and so is discarded.
                    Node.activeNode?.OnPacket(data, (long)sender.m_SteamID);
                }
            }
            SteamAPI.RunCallbacks();
        }

        public static void Shutdown()
        {
            SteamAPI.Shutdown();
        }

        /// <summary>
        /// The local player's name comes from his own persona; other players' names come through
        /// the friends API.
        /// </summary>
        public static string GetUserName(long userId)
        {
            if (userId == currentUserId)
                return SteamFriends.GetPersonaName();
            return SteamFriends.GetFriendPersonaName(new CSteamID((ulong)userId));
        }

        /// <summary>
        /// The short id every peer knows a player by, or 0 when the host has given none yet.
        /// </summary>
        public static byte GetByteId(long userId)
        {
            return byteIds.TryGetValue(userId, out byte id) ? id : (byte)0;
        }

        /// <summary>
        /// The Steam id behind a short id, or 0 when unknown.
        /// </summary>
        public static long GetLongId(byte id)
        {
            return longIds.TryGetValue(id, out long userId) ? userId : 0;
        }

        /// <summary>
        /// On the host: gives the user the lowest free short id and publishes the table.
        /// </summary>
        public static void AssignByteId(long userId)
        {
            if (byteIds.ContainsKey(userId))
                return;
            // Starts at 1, leaving 0 to mean none: with 1 and 3 taken, a new user gets 2. A user
            // who already has an id keeps it.
            byte id = 1;
            while (longIds.ContainsKey(id))
                id++;
            byteIds[userId] = id;
            longIds[id] = userId;
            PublishByteIds();
        }

        public static void RemoveByteId(long userId)
        {
            if (!byteIds.TryGetValue(userId, out byte id))
                return;
            byteIds.Remove(userId);
            longIds.Remove(id);
            PublishByteIds();
        }

        /// <summary>
        /// Only the host, and only while in a lobby, writes the table; anywhere else the local maps
        /// change on their own.
        /// </summary>
        private static void PublishByteIds()
        {
            if (!hasLobby || !isHost)
                return;
            var pairs = new List<string>();
            foreach (var pair in longIds)
                pairs.Add(pair.Key + ":" + pair.Value);
            SteamMatchmaking.SetLobbyData(lobby, ByteIdsKey, string.Join(",", pairs));
        }

        private static void ReadByteIds()
        {
            // The host's table replaces the local one outright. Pairs that don't parse are
            // skipped, and empty lobby data leaves the table empty.
            byteIds.Clear();
            longIds.Clear();
            foreach (string pair in SteamMatchmaking.GetLobbyData(lobby, ByteIdsKey).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] parts = pair.Split(':');
                if (parts.Length == 2 && byte.TryParse(parts[0], out byte id) && long.TryParse(parts[1], out long userId))
                {
                    byteIds[userId] = id;
                    longIds[id] = userId;
                }
            }
        }

        /// <summary>
        /// How full a lobby is, from its Steam data; open is 0 when full.
        /// </summary>
        public static void LobbyOccupancy(CSteamID lobbyId, out int players, out int maxPlayers, out int open)
        {
            players = SteamMatchmaking.GetNumLobbyMembers(lobbyId);
            maxPlayers = SteamMatchmaking.GetLobbyMemberLimit(lobbyId);
            // For example, 3 members with a limit of 8 gives 5 open; more members than the limit
            // still gives 0.
            open = Math.Max(0, maxPlayers - players);
        }

        /// <summary>
        /// What Steam and Discord show friends, and the connect string that a Steam invite passes on.
        /// </summary>
        public static void UpdateActivity()
        {
            SteamFriends.SetRichPresence("status", hasLobby ? (isHost ? "Hosting" : "In a server") : "Playing solo");
            // The connect string holds the lobby's Steam id and is cleared when playing solo.
            SteamFriends.SetRichPresence("connect", hasLobby ? "+connect_lobby " + lobby.m_SteamID : "");
            string level = SceneManager.GetActiveScene().name;
            if (!hasLobby)
            {
                DiscordInvite.SetSolo(level);
                return;
            }
            LobbyOccupancy(lobby, out int players, out int maxPlayers, out _);
            // The lobby's visibility is not in its data, so a client shows its own setting.
            DiscordInvite.SetLobby(lobby.m_SteamID, players, maxPlayers, SteamMatchmaking.GetLobbyData(lobby, "locked") == "1", level, Server.visibility);
        }

        /// <summary>
        /// Forgets the lobby after leaving it.
        /// </summary>
        public static void OnLeftLobby()
        {
            // LeaveLobby is called only while a lobby is held, but the state below is reset either
            // way.
            if (hasLobby)
                SteamMatchmaking.LeaveLobby(lobby);
            hasLobby = false;
            isHost = false;
            lobby = CSteamID.Nil;
            lobbyOwnerId = 0;
            // Clearing the short ids means a later lobby starts from that host's fresh table.
            byteIds.Clear();
            longIds.Clear();
            UpdateActivity();
        }

        private static void OnLobbyCreated(LobbyCreated_t result)
        {
            // Only a pending server cares about this result. On success, the rest happens in
            // OnLobbyEntered.
            if (Server.instance == null)
                return;
            if (result.m_eResult != EResult.k_EResultOK)
            {
                GameNotify.Show("Couldn't create the server (" + result.m_eResult + ").", 4f);
                // A failed creation undoes StartServer and leaves this machine a client again.
                Server.instance.Shutdown();
            }
        }

        private static void OnLobbyEntered(LobbyEnter_t result)
        {
            var response = (EChatRoomEnterResponse)result.m_EChatRoomEnterResponse;
            if (response != EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess)
            {
                EntangleLogger.Warn("Couldn't join the server: " + response);
                // The response name loses its Steam prefix, so k_EChatRoomEnterResponseFull shows
                // as Full.
                GameNotify.Show("Couldn't join the server (" + response.ToString().Replace("k_EChatRoomEnterResponse", "") + ").", 4f);
                return;
            }

            lobby = new CSteamID(result.m_ulSteamIDLobby);
            hasLobby = true;
            lobbyOwnerId = (long)SteamMatchmaking.GetLobbyOwner(lobby).m_SteamID;
            isHost = lobbyOwnerId == currentUserId;
            // The lobby's owner with a Server running takes the host path. Anyone else, including
            // an owner with no Server, reads the published ids and joins as a client of the owner.
            if (isHost && Server.instance != null)
            {
                Server.instance.OnLobbyReady();
            }
            else
            {
                ReadByteIds();
                Client.instance.OnJoined(lobbyOwnerId);
            }
            UpdateActivity();
        }

        private static void OnLobbyChanged(LobbyChatUpdate_t update)
        {
            if (!hasLobby || update.m_ulSteamIDLobby != lobby.m_SteamID)
                return;
            long user = (long)update.m_ulSteamIDUserChanged;
            // Any change without the Entered bit counts as gone, such as leaving, disconnecting, a
            // kick or a ban.
            bool gone = (update.m_rgfChatMemberStateChange & (uint)EChatMemberStateChange.k_EChatMemberStateChangeEntered) == 0;
            if (gone)
            {
                // The host forgets the user entirely. A client disconnects if the host left;
                // otherwise it just clears what that player held.
                if (Server.instance != null)
                    Server.instance.DropUser(user);
                else if (user == lobbyOwnerId)
                {
                    GameNotify.Show("The host left the server.", 4f);
                    Client.instance.DisconnectFromServer(false);
                }
                else
                {
                    PlayerRepresentation.RemoveRepresentation(user);
                    TransformCollisionMessageHandler.ReleaseHolder(user);
                    Objects.BossClawSync.OnUserLeft(user);
                }
            }
            // The host makes its reps as it admits each client.
            else if (Server.instance == null)
                PlayerRepresentation.CreateRepresentation(user);
            UpdateActivity();
        }

        private static void OnLobbyData(LobbyDataUpdate_t update)
        {
            // Only a client re-reads the ids, and only when the lobby's own data changed, which
            // Steam marks by giving the lobby id as the member.
            if (hasLobby && !isHost && update.m_ulSteamIDLobby == lobby.m_SteamID && update.m_ulSteamIDMember == lobby.m_SteamID)
                ReadByteIds();
        }

        private static void OnJoinRequested(GameLobbyJoinRequested_t request)
        {
            EntangleLogger.Log("Joining lobby " + request.m_steamIDLobby.m_SteamID + " from a Steam invite", ConsoleColor.White);
            // Does nothing when there is no Client instance.
            Client.instance?.JoinLobby(request.m_steamIDLobby);
        }
    }
}
