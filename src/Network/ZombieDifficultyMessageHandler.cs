/*
 * Mirrors the zombie-mode difficulty as one byte. The receiver casts it to the game's difficulty
 * enum and applies it through ZombieMode_Settings when a zombie game is running. A server relays
 * the message to every other client.
 */
using StressLevelZero.Arena;
using System;
using Entanglement;
using Entanglement.Patching;

namespace Entanglement.Network
{
    [Net.HandleOnLoaded]
    public class ZombieDifficultyMessageHandler : NetworkMessageHandler<ZombieDifficultyMessageData>
    {
        public override Byte? MessageIndex => BuiltInMessageType.ZombieDiff;

        public override NetworkMessage CreateMessage(ZombieDifficultyMessageData data)
        {
            NetworkMessage message = new NetworkMessage();

            // The enum value is narrowed to one byte, so only values 0 to 255 survive the trip.
            message.messageData = new Byte[]
            {
                (Byte)data.difficulty
            };

            return message;
        }

        public override void HandleMessage(NetworkMessage message, Int64 sender)
        {
            if (message.messageData.Length == 0)
                throw new IndexOutOfRangeException();

            var game = Zombie_GameControl.instance;
            if (game)
            {
                // The byte is cast to the enum without a range check, so values with no named
                // member are passed on as they are.
                var difficulty = (Zombie_GameControl.Difficulty)message.messageData[0];
                ZombieMode_Settings.SetDifficulty(game, difficulty);
            }

            // The relay happens even when no zombie game is running here.
            if (Server.instance != null)
                Server.instance.BroadcastMessageExcept(NetworkChannel.Reliable, message.GetBytes(), sender);
        }
    }

    public class ZombieDifficultyMessageData : NetworkMessageData
    {
        public Zombie_GameControl.Difficulty difficulty;
    }
}
