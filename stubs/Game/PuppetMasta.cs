// Stand-in for the game's NPC puppet types (PuppetMasta): the puppet rig and the behaviour that
// moves it, with the state the mod reads and sets.
using UnityEngine;

namespace PuppetMasta
{
    public class PuppetMaster : MonoBehaviour
    {
    }

    public class BehaviourBaseNav : MonoBehaviour
    {
        public enum MentalState { Agroed }

        public MentalState mentalState;
        public bool meleeAttackActive;

        /// <summary>
        /// The NPC notices a body in its sight; the stand-in has no sensing to feed.
        /// </summary>
        public void OnTriggerEnter(Collider other) { }

        public void SwitchMentalState(MentalState state) { mentalState = state; }
    }
}
