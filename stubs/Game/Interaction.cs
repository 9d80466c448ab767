// Stand-in for the game's interaction types (StressLevelZero.Interaction): the hands, the grips
// they take hold of and the host body of an interactable object.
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

        public static readonly ComponentCache<Grip> Cache = new ComponentCache<Grip>();

        public bool isInteractionDisabled { get; private set; }

        public void DisableInteraction() { isInteractionDisabled = true; }
        public void EnableInteraction() { isInteractionDisabled = false; }
    }

    /// <summary>
    /// The body an interactable object moves by.
    /// </summary>
    public class InteractableHost : MonoBehaviour
    {
        public Rigidbody rb;
    }
}
