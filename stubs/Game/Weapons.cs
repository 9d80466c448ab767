// Stand-in for the game's weapons (StressLevelZero.Props.Weapons): guns with their slides as a hand works
// them, magazines and the ammo slots they go into, the slots on a body that weapons go into, the receiver
// that holds a slotted weapon, the balloon gun, the spawn gun, and the gravity tools with what they hold.
using System.Runtime.CompilerServices;
using StressLevelZero.Interaction;
using UnityEngine;

namespace StressLevelZero.Props.Weapons
{
    public class Gun : MonoBehaviour
    {
        public enum SlideStates { RETURNED, PULLING, PULLED, RETURNING, LOCKED }
        public enum AnimationStates { IDLE, Slide }

        public SlideStates slideState;
        public AnimationStates animationState;

        /// <summary>
        /// How far the animation shows the slide pulled, 0 to 1.
        /// </summary>
        public float animationPercent;
        public GunSFX gunSFX;
        public InteractableHost host;
        public Grip triggerGrip;
        public Combat.BulletObject chamberedCartridge;
        public Transform firePointTransform;
        public MagazineSocket magazineSocket;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnFire() { chamberedCartridge = null; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SlideGrabbed() { slideState = SlideStates.PULLING; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateSlidePercentage(float perc) { SetAnimationState(AnimationStates.Slide, perc); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CompleteSlidePull() { slideState = SlideStates.PULLED; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SlideGrabbedReleased() { if (slideState != SlideStates.LOCKED) slideState = SlideStates.RETURNING; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CompleteSlideReturn() { slideState = SlideStates.RETURNED; }

        public void SetAnimationState(AnimationStates state, float perc)
        {
            animationState = state;
            animationPercent = perc;
        }
    }

    public class GunSFX : MonoBehaviour
    {
        public void SlidePull() { }
        public void GunShot() { }
        public void SlideRelease() { }
    }

    public class Magazine : MonoBehaviour
    {
        public int rounds;
    }

    /// <summary>
    /// An ammo slot: what enters it is handed on to its machine.
    /// </summary>
    public class AmmoReciever : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnInteractableHostEnter(InteractableHost host)
        {
            var magazine = host.GetComponentInParent<Magazine>();
            var machine = GetComponentInParent<Control_MonoMat>();
            if (magazine && machine) machine.InsertMagazine(magazine);
        }
    }

    /// <summary>
    /// Marks a weapon that fits a body slot.
    /// </summary>
    public class WeaponSlot : MonoBehaviour
    {
    }

    public class HandWeaponSlotReciever : MonoBehaviour
    {
        /// <summary>
        /// The weapon in the slot, or null.
        /// </summary>
        public InteractableHost m_WeaponHost;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MakeStatic() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MakeDynamic() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendToUI() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ReturnFromUI() { }
    }

    public class BalloonGun : MonoBehaviour
    {
        public Transform firePointTransform;
        public Balloon.BalloonColor currentColor;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnFire() { }
    }

    /// <summary>
    /// What a gravity tool pulls: the body it locked on, and the bodies in its field.
    /// </summary>
    public class GravityManipulatorJob
    {
        public Rigidbody m_LockedRigidbody;
        public Il2CppSystem.Collections.Generic.HashSet<Rigidbody> m_RigidbodyHashSet = new Il2CppSystem.Collections.Generic.HashSet<Rigidbody>();
    }

    public class GravityGun : MonoBehaviour
    {
        public GravityGun() { }
        public GravityGun(System.IntPtr pointer) : base(pointer) { }

        public Rigidbody m_GrabbedRigidbody;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTriggerGripAttached() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTriggerGripDetached() { }
    }

    public class DevManipulatorGun : MonoBehaviour
    {
        public Rigidbody m_GrabbedRigidbody;
        public GravityManipulatorJob gravityManipulator = new GravityManipulatorJob();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTriggerGripAttached() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTriggerGripDetached() { }
    }

    public class GravityStaff : MonoBehaviour
    {
        public GravityManipulatorJob gravityManipulator = new GravityManipulatorJob();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnHandAttached() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnHandDetached() { }
    }

    public enum UtilityModes { SPAWN }

    public class SpawnGun : MonoBehaviour
    {
        public Data.SpawnableObject _selectedSpawnable;
        public UtilityModes _selectedMode;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnFire() { }
    }
}
