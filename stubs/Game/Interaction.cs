// Stand-in for the game's interaction types (StressLevelZero.Interaction): the player's hands and
// what they hold.
using UnityEngine;

namespace StressLevelZero.Interaction
{
    public class Hand : MonoBehaviour
    {
        /// <summary>
        /// The grip's object while the hand holds one, else null.
        /// </summary>
        public GameObject m_CurrentAttachedObject;
    }
}
