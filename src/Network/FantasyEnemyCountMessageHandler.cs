/*
 * Mirrors the arena's low/high enemy-count toggle as one byte. The receiver applies it to the
 * arena challenge UI if an arena is running, and a server relays it to every other client.
 */
using Entanglement.Patching;
using StressLevelZero.Arena;
using System;

namespace Entanglement.Network
{
    [Net.HandleOnLoaded]
    public class FantasyEnemyCountMessageHandler : NetworkMessageHandler<FantasyEnemyCountMessageData>
    {
        public override Byte? MessageIndex => BuiltInMessageType.FantasyCount;

        public override NetworkMessage CreateMessage(FantasyEnemyCountMessageData data)
        {
            NetworkMessage message = new NetworkMessage();

            message.messageData = new Byte[]
            {
                Convert.ToByte(data.isLow)
            };

            return message;
        }

        public override void HandleMessage(NetworkMessage message, Int64 sender)
        {
            if (message.messageData.Length == 0)
                throw new IndexOutOfRangeException();

            // Any nonzero byte reads as true, so only 0 means a high count.
            var low = Convert.ToBoolean(message.messageData[0]);

            Arena_GameManager arenaGM = Arena_GameManager.instance;
            if (arenaGM)
                arenaGM.arenaChallengeUI.SetEnemyCount(low);

            if (Server.instance != null)
                Server.instance.BroadcastMessageExcept(NetworkChannel.Reliable, message.GetBytes(), sender);
        }
    }

    public class FantasyEnemyCountMessageData : NetworkMessageData
    {
        /// <summary>
        /// Defaults to low when the sender leaves the field unset.
        /// </summary>
        public bool isLow = true;
    }
}
