// Stand-in for the game's props (StressLevelZero.Props): breakable props and the pieces they break into
// (a prop breaks once its health runs out), triggers that fire once claimed, spawners taken over by a
// claim, the bins that take back what is dropped in them, and the garage door
// controls (StressLevelZero.Props.Interactables).
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using StressLevelZero.Combat;
using StressLevelZero.Interaction;
using StressLevelZero.Pool;
using UnhollowerBaseLib;
using UnityEngine;

namespace StressLevelZero.Props
{
    public class Prop_Health : MonoBehaviour
    {
        public Prop_Health() { }
        public Prop_Health(IntPtr pointer) : base(pointer) { }

        /// <summary>
        /// The pieces that take the prop's place when it breaks.
        /// </summary>
        public Il2CppReferenceArray<GameObject> prop_Bits;
        public Il2CppReferenceArray<GameObject> prop_Hero;
        public GameObject prop_Whole;
        public Component impactSFX;
        public float cur_Health = 1f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TAKEDAMAGE(float damage)
        {
            cur_Health -= damage;
            if (cur_Health <= 0f) DESTROYED();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnReceivedCollision(Collision impact) { TAKEDAMAGE(impact.impulse.magnitude); }

        public void TIMEDKILL() { DESTROYED(); }

        /// <summary>
        /// The whole prop goes and its pieces take its place.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DESTROYED()
        {
            if (prop_Whole) prop_Whole.SetActive(false);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SETPROP()
        {
            cur_Health = 1f;
            if (prop_Whole) prop_Whole.SetActive(true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEnable() { }
    }

    public class ObjectDestructable : MonoBehaviour
    {
        public ObjectDestructable() { }
        public ObjectDestructable(IntPtr pointer) : base(pointer) { }

        public float _health = 1f;
        public bool _isDead;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TakeDamage(Vector3 normal, float damage, bool crit, AttackType attackType)
        {
            _health -= damage;
            if (_health <= 0f) _isDead = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnSignificantCollision(Collision c) { TakeDamage(Vector3.up, c.impulse.magnitude, false, AttackType.Blunt); }

        public void DestroyNoDebris()
        {
            _isDead = true;
            gameObject.SetActive(false);
        }
    }

    public class ClaimedSpawner : MonoBehaviour
    {
        public bool spawnOverride;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Start() { }
    }

    public class ClaimedTrigger : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Trigger() { }
    }

    public class ReclamationBin : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerator CoDelayDespawn(Poolee poolee, Rigidbody rb, bool hasHost, InteractableHost host) { yield break; }
    }

    public class Fizzler : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerator CoDelayDespawn(Poolee poolee, Rigidbody rb) { yield break; }
    }
}

namespace StressLevelZero.Props.Interactables
{
    public class GarageDoorPowerable : MonoBehaviour
    {
        /// <summary>Where the buttons last sent the door.</summary>
        public GarageDoorControl.Direction moving = GarageDoorControl.Direction.None;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpGargeDoorBttn() { moving = GarageDoorControl.Direction.Up; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DownGarageDoorBttn() { moving = GarageDoorControl.Direction.Down; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StopGarageDoorBttn() { moving = GarageDoorControl.Direction.None; }
    }

    public class GarageDoorControl : MonoBehaviour
    {
        public enum Direction { None = -1, Up, Down }

        /// <summary>Where the door was last sent.</summary>
        public Direction moving = Direction.None;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UseGarageDoor(Direction activateDir) { moving = activateDir; }
    }
}
