// Stand-in for the game's interaction types (StressLevelZero.Interaction): the hands and the grips
// they take hold of.
using System;
using UnityEngine;

namespace StressLevelZero.Interaction
{
    public class Hand : MonoBehaviour
    {
        public Hand() { }
        public Hand(IntPtr pointer) : base(pointer) { }

        /// <summary>
        /// The grip's object the hand holds, or null.
        /// </summary>
        public GameObject m_CurrentAttachedObject;
    }

    public class Grip : MonoBehaviour
    {
        public Grip() { }
        public Grip(IntPtr pointer) : base(pointer) { }

        public bool isInteractionDisabled { get; private set; }

        public void DisableInteraction() { isInteractionDisabled = true; }
        public void EnableInteraction() { isInteractionDisabled = false; }
    }
}
