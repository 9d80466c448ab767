// Stand-in for the game's NPC types (StressLevelZero.AI): an NPC's brain and the proxy that marks a
// body NPCs may target.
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

    public class AIBrain : MonoBehaviour
    {
        public bool isDead;
        public BehaviourBaseNav behaviour;
    }
}
