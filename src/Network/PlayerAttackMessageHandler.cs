using System;
using Entanglement.Data;
using Entanglement.Managers;
using Entanglement.Patching;
using StressLevelZero.Combat;

namespace Entanglement.Network
{
    /// <summary>
    /// A blow sent to this player alone: an NPC's, dealt to the body part it struck, or another
    /// player's, taken as damage.
    /// </summary>
    [Net.SkipHandleOnLoading]
    public class PlayerAttackMessageHandler : NetworkMessageHandler<PlayerAttackMessageData>
    {
        public override byte? MessageIndex => BuiltInMessageType.PlayerAttack;

        // [attackType:1][attackDamage:4][fromNpc:1][bodyPart:1]
        public override NetworkMessage CreateMessage(PlayerAttackMessageData data)
        {
            var message = new NetworkMessage { messageData = new byte[7] };
            message.messageData[0] = (byte)data.attackType;
            BitConverter.GetBytes(data.attackDamage).CopyTo(message.messageData, 1);
            message.messageData[5] = (byte)(data.fromNpc ? 1 : 0);
            message.messageData[6] = data.bodyPart;
            return message;
        }

        public override void HandleMessage(NetworkMessage message, long sender)
        {
            if (message.messageData.Length < 7)
                throw new IndexOutOfRangeException();

            var type = (AttackType)message.messageData[0];
            float damage = BitConverter.ToSingle(message.messageData, 1);
            if (message.messageData[5] != 0)
            {
                NpcMeleeHook.Receive(type, damage, message.messageData[6]);
                return;
            }
            // Another player's blow; a death soon after is his doing.
            PlayerDeathManager.NoteHitByPlayer();
            PlayerScripts.playerHealth.TAKEDAMAGE(damage, false);
        }
    }
}
