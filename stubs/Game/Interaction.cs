// Stand-in for the game's interaction types (StressLevelZero.Interaction): the hands and the grips
// they take hold of, the bodies grips belong to, buttons and key receivers, grips pulled from afar, the
// gravity gun's pull points, handles pulled, the power puncher, and a magazine's plug and a gun's socket.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;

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

        /// <summary>
        /// The palm, where held things and the wrist's displays sit.
        /// </summary>
        public Transform palmPositionTransform;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AttachObject(GameObject objectToAttach) { m_CurrentAttachedObject = objectToAttach; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DetachObject(GameObject objectToDetach, bool restoreOriginalParent = true) { m_CurrentAttachedObject = null; }
    }

    public class Grip : MonoBehaviour
    {
        public Grip() { }
        public Grip(IntPtr pointer) : base(pointer) { }

        public static readonly ComponentCache<Grip> Cache = new ComponentCache<Grip>();

        public InteractableHost host;

        public bool isInteractionDisabled { get; private set; }

        public void DisableInteraction() { isInteractionDisabled = true; }
        public void EnableInteraction() { isInteractionDisabled = false; }

    }

    /// <summary>
    /// The body a set of grips moves.
    /// </summary>
    public class InteractableHost : MonoBehaviour
    {
        public Rigidbody rb;
    }

    /// <summary>
    /// Pressed while its shaft is pushed in below where it rests.
    /// </summary>
    public class ButtonToggle : MonoBehaviour
    {
        public Collider buttonShaftCollider;
        public bool _isPressed;
        public UnityEvent onPress = new UnityEvent();
        public UnityEvent onDepress = new UnityEvent();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update()
        {
            bool pressed = buttonShaftCollider && buttonShaftCollider.transform.localPosition.y < 0f;
            if (pressed == _isPressed) return;
            _isPressed = pressed;
            (pressed ? onPress : onDepress).Invoke();
        }
    }

    /// <summary>
    /// A socket that a key locks into.
    /// </summary>
    public class KeyReciever : MonoBehaviour
    {
        public bool locked;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnMagazineLocked() { locked = true; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnMagazineUnlocked() { locked = false; }
    }

    /// <summary>
    /// A grip a hand pulls to itself from afar; the pull runs while pullCoroutine is set.
    /// </summary>
    public class ForcePullGrip : MonoBehaviour
    {
        public object pullCoroutine;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnFarHandHoverUpdate(Hand hand) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CancelPull(Hand hand) { pullCoroutine = null; }
    }

    public class GravityGun : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddPullPoint(Rigidbody rigidbody) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ClearPullPoints() { }
    }

    public class PullDevice : MonoBehaviour
    {
        public bool _isPulled;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnGripAttachedUpdate(Hand hand) { }
    }

    /// <summary>
    /// A glove that throws what it punches along its forward.
    /// </summary>
    public class PowerPuncher : MonoBehaviour
    {
        public Vector3 forward = Vector3.forward;
        public float _triggerStartTime;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnCollisionEnter(Collision collision) { }
    }

    public class MagazineSocket : MonoBehaviour
    {
    }

    /// <summary>
    /// Sits in a socket from its insert until its exit completes; nothing moves it out, so an exit
    /// begun stays under way until completed.
    /// </summary>
    public class MagazinePlug : MonoBehaviour
    {
        public MagazineSocket _socket;
        public bool _isExitTransition;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void InsertPlug(MagazineSocket socket)
        {
            _socket = socket;
            _isExitTransition = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EjectPlug() { _isExitTransition = _socket; }

        public void OnPlugExitComplete()
        {
            _socket = null;
            _isExitTransition = false;
        }
    }
}
