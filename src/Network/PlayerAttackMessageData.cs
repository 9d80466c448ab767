using StressLevelZero.Combat;

namespace Entanglement.Network
{
    /// <summary>
    /// A blow dealt to the player it is sent to: by another player, or by an NPC that player's rep
    /// was struck by elsewhere (then with the body part it landed on).
    /// </summary>
    public class PlayerAttackMessageData : NetworkMessageData
    {
        public AttackType attackType;
        public float attackDamage;
        public bool fromNpc;
        public byte bodyPart;
    }
}
