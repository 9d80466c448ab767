/*
 * Packs a fixed 113-byte pose record and applies it to the matching rep. CreateMessage writes the
 * player's short id and then the four parts' floats. HandleMessage reads them back at the same
 * offsets and checks that the sender may speak for that player. It then moves the rep and, on the
 * host, relays the raw record to everyone except the pose's owner.
 */
using System;
using Entanglement.Representation;
using UnityEngine;

namespace Entanglement.Network
{
    /// <summary>
    /// Every frame's pose of a player, which his rep follows; the host passes each client's on to
    /// the others. Wire: the player's short id, then for each part its position (3 floats) and
    /// rotation (4 floats).
    /// </summary>
    [Net.SkipHandleOnLoading]
    public class PlayerPoseMessageHandler : NetworkMessageHandler<PlayerPoseMessageData>
    {
        private const int Parts = 4;
        /// <summary>
        /// One id byte plus 4 parts × 7 floats × 4 bytes gives 113 bytes.
        /// </summary>
        private const int Size = 1 + Parts * 7 * sizeof(float);

        public override byte? MessageIndex => BuiltInMessageType.PlayerPose;

        public override NetworkMessage CreateMessage(PlayerPoseMessageData data)
        {
            var message = new NetworkMessage { messageData = new byte[Size] };
            // A user the host has not yet given a short id is written as 0.
            message.messageData[0] = SteamIntegration.GetByteId(data.userId);
            int index = 1;
            // Positions and rotations must each hold at least four entries, taken in root, head,
            // left hand, right hand order.
            for (int i = 0; i < Parts; i++)
            {
                Vector3 p = data.positions[i];
                Quaternion r = data.rotations[i];
                foreach (float value in new[] { p.x, p.y, p.z, r.x, r.y, r.z, r.w })
                {
                    BitConverter.GetBytes(value).CopyTo(message.messageData, index);
                    index += sizeof(float);
                }
            }
            return message;
        }

        public override void HandleMessage(NetworkMessage message, long sender)
        {
            byte[] bytes = message.messageData;
            if (bytes.Length < Size)
                throw new IndexOutOfRangeException();
            long userId = SteamIntegration.GetLongId(bytes[0]);
            // A player moves only his own rep, unless the host passes his pose on.
            if (userId != sender && sender != SteamIntegration.lobbyOwnerId)
                return;

            if (PlayerRepresentation.representations.TryGetValue(userId, out PlayerRepresentation rep) && rep != null)
            {
                var positions = new Vector3[Parts];
                var rotations = new Quaternion[Parts];
                for (int i = 0; i < Parts; i++)
                {
                    // Each part takes 28 bytes after the id byte. The left hand (i = 2) starts at
                    // 57: its position sits at 57, 61 and 65, and its rotation x, y, z, w at 69 to
                    // 81.
                    int at = 1 + i * 7 * sizeof(float);
                    positions[i] = new Vector3(BitConverter.ToSingle(bytes, at), BitConverter.ToSingle(bytes, at + 4), BitConverter.ToSingle(bytes, at + 8));
                    rotations[i] = new Quaternion(BitConverter.ToSingle(bytes, at + 12), BitConverter.ToSingle(bytes, at + 16),
                        BitConverter.ToSingle(bytes, at + 20), BitConverter.ToSingle(bytes, at + 24));
                }
                rep.ApplyPose(positions, rotations);
            }
            // Only the host has a Server instance, so only it relays. The relay runs even when no
            // rep was found here.
            if (Server.instance != null)
                Server.instance.BroadcastMessageExcept(NetworkChannel.Unreliable, message.GetBytes(), userId);
        }
    }
}
