/*
 * Mirrors a zombie-mode loadout toggle as one loadout index byte. The receiver marks the zombie
 * settings invalid and toggles that loadout when a zombie game is running. A server relays the
 * message to every other client.
 */
using StressLevelZero.UI;
using StressLevelZero.Arena;
using System;
using Entanglement.Patching;

namespace Entanglement.Network
{
    [Net.HandleOnLoaded]
    public class ZombieLoadoutMessageHandler : NetworkMessageHandler<ZombieLoadoutMessageData>
    {
        public override Byte? MessageIndex => BuiltInMessageType.ZombieLoadout;

        public override NetworkMessage CreateMessage(ZombieLoadoutMessageData data)
        {
            NetworkMessage message = new NetworkMessage();

            message.messageData = new Byte[]
            {
                data.loadIndex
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
                byte loadIndex = message.messageData[0];
                // The settings flag is raised before the toggle.
                ZombieMode_Settings.m_invalidSettings = true;
                // The index is passed on without a range check.
                game.ToggleLoadout(loadIndex);
            }

            if (Server.instance != null)
                Server.instance.BroadcastMessageExcept(NetworkChannel.Reliable, message.GetBytes(), sender);
        }
    }

    public class ZombieLoadoutMessageData : NetworkMessageData
    {
        public byte loadIndex;
    }
}
