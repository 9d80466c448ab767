/*
 * Sends an NPC's health, mental and locomotion state in eight bytes; receivers keep only copies
 * sent by the lobby owner and hand the decoded values to NpcStateSync.ApplyRemote, with no relay.
 */
using System;
using Entanglement.Objects;

namespace Entanglement.Network
{
    // Periodic NPC state (health / mental / loco).
    [Net.HandleOnLoaded]
    public class NpcStateMessageHandler : NetworkMessageHandler<NpcStateMessageData>
    {
        public override byte? MessageIndex => BuiltInMessageType.NpcState;

        // [spawnId:2][health:4][mentalState:1][locoState:1]
        public override NetworkMessage CreateMessage(NpcStateMessageData data)
        {
            var m = new NetworkMessage();
            m.messageData = new byte[8];
            var o = 0;
            // The spawn id is written low byte first and rebuilt the same way on receipt: 0x0102
            // becomes 0x02, 0x01.
            m.messageData[o++] = (byte)(data.spawnId & 0xFF);
            m.messageData[o++] = (byte)(data.spawnId >> 8);
            // Health uses BitConverter's four-byte float, read back with ToSingle at offset 2.
            Array.Copy(BitConverter.GetBytes(data.health), 0, m.messageData, o, 4);
            o += 4;
            m.messageData[o++] = data.mentalState;
            m.messageData[o++] = data.locoState;
            return m;
        }

        public override void HandleMessage(NetworkMessage message, long sender)
        {
            // Eight bytes is the full layout; shorter payloads are ignored before the sender is
            // checked.
            if (message.messageData == null || message.messageData.Length < 8)
                return;

            // Accept it from the host only.
            if (sender != SteamIntegration.lobbyOwnerId)
                return;

            var o = 0;
            var spawnId = (ushort)(message.messageData[o] | (message.messageData[o + 1] << 8));
            o += 2;
            var health = BitConverter.ToSingle(message.messageData, o);
            o += 4;
            var mental = message.messageData[o++];
            var loco = message.messageData[o++];

            NpcStateSync.ApplyRemote(spawnId, health, mental, loco);
        }
    }

    public class NpcStateMessageData : NetworkMessageData
    {
        public ushort spawnId;
        public float health;
        public byte mentalState;
        public byte locoState;
    }
}
