// Stand-in for the game's NPC types (StressLevelZero.AI): an NPC's brain, the proxy that marks a
// body NPCs may target, and turrets.
using PuppetMasta;
using UnityEngine;

namespace StressLevelZero.AI
{
    public class TriggerRefProxy : MonoBehaviour
    {
        public enum TriggerType { PlayerTypeTrigger }

        public TriggerType triggerType;
        public Transform targetHead;
    }

    public class EnemyTurret : MonoBehaviour
    {
    }

    public class AIBrain : MonoBehaviour
    {
        public bool isDead;
        public BehaviourBaseNav behaviour;
    }
}
