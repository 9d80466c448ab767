using System;
using Entanglement.Patching;

namespace Entanglement.Network
{
    /// <summary>
    /// Another player started the zombie mode, so it starts here too.
    /// </summary>
    [Net.HandleOnLoaded]
    public class ZombieStartMessageHandler : NetworkMessageHandler<EmptyMessageData>
    {
        public override Byte? MessageIndex => BuiltInMessageType.ZombieStart;

        public override NetworkMessage CreateMessage(EmptyMessageData data) => new NetworkMessage();

        public override void HandleMessage(NetworkMessage message, Int64 sender)
        {
            var game = Zombie_GameControl.instance;
            if (game)
            {
                // The flag keeps ZombieStartPatch from sending the start back; that patch leaves it
                // set, so it is cleared here.
                ZombieMode_Settings.m_invalidSettings = true;
                game.StartSelectedMode();
                ZombieMode_Settings.m_invalidSettings = false;
            }

            // The host relays to everyone but the sender.
            if (Server.instance != null)
                Server.instance.BroadcastMessageExcept(NetworkChannel.Reliable, message.GetBytes(), sender);
        }
    }
}
