/*
 * Mirrors the zombie game-mode choice as one byte. The receiver marks the zombie settings invalid
 * and sets the mode when a zombie game is running. A server relays the message to every other
 * client.
 */
using StressLevelZero.Arena;
using System;
using Entanglement;
using Entanglement.Patching;

namespace Entanglement.Network
{
    [Net.HandleOnLoaded]
    public class ZombieModeMessageHandler : NetworkMessageHandler<ZombieModeMessageData>
    {
        public override Byte? MessageIndex => BuiltInMessageType.ZombieMode;

        public override NetworkMessage CreateMessage(ZombieModeMessageData data)
        {
            NetworkMessage message = new NetworkMessage();

            message.messageData = new Byte[]
            {
                data.mode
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
                byte mode = message.messageData[0];
                // The settings flag is raised before the mode changes.
                ZombieMode_Settings.m_invalidSettings = true;
                // The raw byte is passed on as the mode without a range check.
                game.SetGameMode(mode);
            }

            if (Server.instance != null)
                Server.instance.BroadcastMessageExcept(NetworkChannel.Reliable, message.GetBytes(), sender);
        }
    }

    public class ZombieModeMessageData : NetworkMessageData
    {
        public byte mode;
    }
}
