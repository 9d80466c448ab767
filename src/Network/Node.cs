using System.Collections.Generic;
using Steamworks;
using UnityEngine;

namespace Entanglement.Network
{
    /// <summary>
    /// This machine's end of the lobby: the host's Server or a player's Client.
    /// </summary>
    public abstract class Node
    {
        /// <summary>
        /// The Server while hosting, else the Client.
        /// </summary>
        public static Node activeNode;
        public static bool isServer;

        /// <summary>
        /// Heartbeats go out once a second; a peer silent for this long is gone.
        /// </summary>
        public const float HeartbeatInterval = 1f;
        public const float HeartbeatTimeout = 15f;

        /// <summary>
        /// On the host the connected clients, on a client the host.
        /// </summary>
        public readonly List<long> connectedUsers = new List<long>();

        /// <summary>
        /// Bytes since NetStats last read them.
        /// </summary>
        public long recievedByteCount;
        public long sentByteCount;

        protected float sinceHeartbeat;

        /// <summary>
        /// On the host to every client, on a client to the host.
        /// </summary>
        public void BroadcastMessage(NetworkChannel channel, byte[] data)
        {
            foreach (long user in connectedUsers.ToArray())
                SendMessage(user, channel, data);
        }

        /// <summary>
        /// Straight to every other lobby member, the host's relay left out.
        /// </summary>
        public void BroadcastMessageP2P(NetworkChannel channel, byte[] data)
        {
            if (!SteamIntegration.hasLobby)
                return;
            int count = SteamMatchmaking.GetNumLobbyMembers(SteamIntegration.lobby);
            for (int i = 0; i < count; i++)
            {
                long member = (long)SteamMatchmaking.GetLobbyMemberByIndex(SteamIntegration.lobby, i).m_SteamID;
                if (member != SteamIntegration.currentUserId)
                    SendMessage(member, channel, data);
            }
        }

        public void SendMessage(long userId, NetworkChannel channel, byte[] data)
        {
            sentByteCount += data.Length;
            SteamNetworking.SendP2PPacket(new CSteamID((ulong)userId), data, (uint)data.Length,
                channel == NetworkChannel.Unreliable ? EP2PSend.k_EP2PSendUnreliable : EP2PSend.k_EP2PSendReliable,
                (int)channel);
        }

        public void OnPacket(byte[] data, long sender)
        {
            recievedByteCount += data.Length;
            NetworkMessageRegistry.Dispatch(data, sender);
        }

        /// <summary>
        /// Sends the heartbeat to the other end once a second.
        /// </summary>
        public virtual void Tick()
        {
            sinceHeartbeat += Time.unscaledDeltaTime;
            if (sinceHeartbeat < HeartbeatInterval || connectedUsers.Count == 0)
                return;
            sinceHeartbeat = 0f;
            BroadcastMessage(NetworkChannel.Reliable, NetworkMessage.CreateMessage(BuiltInMessageType.Heartbeat, new EmptyMessageData()).GetBytes());
        }
    }
}
