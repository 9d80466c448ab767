/*
 * Mirrors hovering over an arena challenge. The sender sends one byte, the challenge's position in
 * the game manager's master list. The receiver hovers that challenge in the arena UI, and a server
 * then relays the message to every other client.
 */
using Entanglement;
using System;
using System.Text;
using StressLevelZero.Arena;

namespace Entanglement.Network
{
    public class FantasyChallengeMessageHandler : NetworkMessageHandler<FantasyChallengeMessageData>
    {
        public override Byte? MessageIndex => BuiltInMessageType.FantasyChal;

        public override NetworkMessage CreateMessage(FantasyChallengeMessageData data)
        {
            NetworkMessage message = new NetworkMessage();

            message.messageData = new Byte[] { Convert.ToByte(data.index) };
            return message;
        }

        public override void HandleMessage(NetworkMessage message, Int64 sender)
        {    
            if (message.messageData.Length == 0)
                throw new IndexOutOfRangeException();

            Arena_GameManager game = Arena_GameManager.instance;
            if (game)
            {
                var challenges = game.masterChallengeList.ToArray();
                // The value comes from one byte, so it is 0 to 255; only the upper bound needs
                // checking, and an index past the list end is ignored.
                int challengeIndex = message.messageData[0];
                if (challengeIndex < challenges.Length)
                {
                    Arena_Challenge challenge = challenges[challengeIndex];
                    // isLocked is cleared only for the HoverButton call and then put back, so the
                    // local lock state is the same afterwards.
                    bool restoreLocked = challenge.profile.isLocked;
                    challenge.profile.isLocked = false;
                    game.arenaChallengeUI.HoverButton(challenge);
                    challenge.profile.isLocked = restoreLocked;
                }
            }

            // The relay happens even when no arena is running here, so other clients still get the
            // message.
            if (Server.instance != null)
                Server.instance.BroadcastMessageExcept(NetworkChannel.Reliable, message.GetBytes(), sender);
        }
    }

    public class FantasyChallengeMessageData : NetworkMessageData
    {
        public Byte index;
    }
}
