// Stand-in for the game's NPC puppet types (PuppetMasta): the puppet rig with its muscles, the
// behaviours that move it, their health, sensors and sounds, and the hit and collision structs the
// native hooks read. Health and state are kept; nothing is simulated.
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using StressLevelZero.AI;
using StressLevelZero.Combat;
using UnhollowerBaseLib;
using UnityEngine;

namespace PuppetMasta
{
    public class PuppetMaster : MonoBehaviour
    {
        public enum State { Alive, Dead, Frozen }
        public enum Mode { Active, Kinematic, Disabled }

        public State state;
        public Mode mode;
        public BehaviourBase[] behaviours = new BehaviourBase[0];
        public Muscle[] muscles = new Muscle[0];
        public float muscleWeight = 1f;
        public float muscleSpring = 100f;
        public float muscleDamper;
        public bool updateJointAnchors = true;

        public bool isDead => state == State.Dead;
        public bool isFrozen => state == State.Frozen;
        public bool isAlive => state == State.Alive;

        public void Resurrect() { state = State.Alive; }
    }

    /// <summary>
    /// One bone of the puppet and the body that moves it.
    /// </summary>
    public class Muscle
    {
        public Rigidbody rigidbody;
    }

    /// <summary>
    /// The hit and collision reactions are native methods: the game calls them through their method
    /// infos (see stubs/Il2Cpp/Interop.cs), so a native hook on them runs first.
    /// </summary>
    public unsafe class BehaviourBase : MonoBehaviour
    {
        private static readonly IntPtr NativeMethodInfoPtr_OnMuscleHit_Public_Virtual_New_Void_MuscleHit_0 =
            Il2CppRuntime.Method((IntPtr)(delegate* unmanaged[Cdecl]<IntPtr, IntPtr, IntPtr, void>)&MuscleHitCode, &Il2CppRuntime.InvokeValue);
        private static readonly IntPtr NativeMethodInfoPtr_OnMuscleCollision_Public_Virtual_New_Void_MuscleCollision_0 =
            Il2CppRuntime.Method((IntPtr)(delegate* unmanaged[Cdecl]<IntPtr, IntPtr, IntPtr, void>)&MuscleCollisionCode, &Il2CppRuntime.InvokeValue);

        public BehaviourBase() { }
        public BehaviourBase(IntPtr pointer) : base(pointer) { }

        public void OnMuscleHit(MuscleHit hit) { Il2CppRuntime.Call(NativeMethodInfoPtr_OnMuscleHit_Public_Virtual_New_Void_MuscleHit_0, this, hit); }

        public void OnMuscleCollision(MuscleCollision m) { Il2CppRuntime.Call(NativeMethodInfoPtr_OnMuscleCollision_Public_Virtual_New_Void_MuscleCollision_0, this, m); }

        /// <summary>
        /// A hit on a muscle: an NPC takes its damage and targets whoever dealt it.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static void MuscleHitCode(IntPtr self, IntPtr hit, IntPtr method)
        {
            Il2CppRuntime.Run(() =>
            {
                var h = (MuscleHit)Il2CppRuntime.Read(typeof(MuscleHit), (byte*)hit);
                if (!(FromPointer(self) is BehaviourBaseNav nav)) return;
                nav.health.Stun(h.muscleIndex, h.attack.damage);
                if (h.attack.proxy) nav.sensors.AddThreat(h.attack.proxy, h.attack.damage);
            });
        }

        /// <summary>
        /// A muscle struck something: an NPC takes the impact's damage.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static void MuscleCollisionCode(IntPtr self, IntPtr m, IntPtr method)
        {
            Il2CppRuntime.Run(() =>
            {
                var collision = (MuscleCollision)Il2CppRuntime.Read(typeof(MuscleCollision), (byte*)m);
                if (FromPointer(self) is BehaviourBaseNav nav && collision.collision != null)
                    nav.health.Stun(collision.muscleIndex, nav.ProcessImpulse(collision.collision, collision.collision.rigidbody));
            });
        }
    }

    public unsafe class BehaviourBaseNav : BehaviourBase
    {
        public enum MentalState { Agroed, Engaged, Investigate, Agro, Attacking, Rest }
        public enum LocoState { Walking, Falling, Ragdoll, ANIMATED_UNCONTROLLED, DISCONNECTED }

        private static readonly IntPtr NativeMethodInfoPtr_DealMeleeDamage_Public_Void_MuscleCollision_Single_0 =
            Il2CppRuntime.Method((IntPtr)(delegate* unmanaged[Cdecl]<IntPtr, IntPtr, float, IntPtr, void>)&MeleeCode, &Il2CppRuntime.InvokeValueFloat);

        public BehaviourBaseNav() { }
        public BehaviourBaseNav(IntPtr pointer) : base(pointer) { }

        public MentalState mentalState;
        public LocoState locoState;
        public bool meleeAttackActive;
        public LayerMask meleeAttackMask;
        public float gunRange;
        public bool enableThrowAttack;
        public float throwMaxRange;
        public float _blockCollisionsUntil;
        public int triggerCount;
        public Transform eyeTran;
        public SubBehaviourHealth health = new SubBehaviourHealth();
        public SubBehaviourSensors sensors = new SubBehaviourSensors();
        public NavSFX sfx = new NavSFX();

        /// <summary>
        /// A body came into the NPC's sight: one that carries a proxy is looked into.
        /// </summary>
        public void OnTriggerEnter(Collider other)
        {
            triggerCount++;
            var proxy = other.GetComponentInParent<TriggerRefProxy>();
            if (!proxy) return;
            sensors.target = proxy;
            mentalState = MentalState.Investigate;
        }

        public void OnTriggerExit(Collider other) { triggerCount--; }

        /// <summary>
        /// A swing landed: the game calls it through its method info, as OnMuscleHit.
        /// </summary>
        public void DealMeleeDamage(MuscleCollision m, float impulse)
        {
            Il2CppRuntime.Call(NativeMethodInfoPtr_DealMeleeDamage_Public_Void_MuscleCollision_Single_0, this, m, impulse);
        }

        /// <summary>
        /// The player's part it struck takes the blow.
        /// </summary>
        [UnmanagedCallersOnly(CallConvs = new[] { typeof(CallConvCdecl) })]
        private static void MeleeCode(IntPtr self, IntPtr m, float impulse, IntPtr method)
        {
            Il2CppRuntime.Run(() =>
            {
                var collider = ((MuscleCollision)Il2CppRuntime.Read(typeof(MuscleCollision), (byte*)m)).collision?.collider;
                var part = collider ? collider.GetComponentInParent<PlayerDamageReceiver>() : null;
                if (part) part.ReceiveAttack(new Attack { damage = impulse, attackType = AttackType.Blunt, collider = collider });
            });
        }

        public void SwitchMentalState(MentalState state) { mentalState = state; }

        public void SwitchLocoState(LocoState state, float time, bool force) { locoState = state; }

        public void SetCurHealth(float hp) { health.cur_hp = hp; }

        /// <summary>
        /// Aims the NPC at the proxy.
        /// </summary>
        public void SetAgro(TriggerRefProxy proxy)
        {
            sensors.target = proxy;
            mentalState = MentalState.Agro;
        }

        /// <summary>
        /// The damage an impact deals: the strength of its impulse.
        /// </summary>
        public float ProcessImpulse(Collision c, Rigidbody rb) { return c.impulse.magnitude; }
    }

    public class BehaviourPowerLegs : BehaviourBaseNav
    {
        public bool engagedMode;
        public int agroState;
        public int combatProficiency;
        public float meleeRange;
        public float desiredMeleeDistance;
        public float _cooldownMelee;
        public float _meleeActiveUntilTime;
        public FaceAnimator faceAnim = new FaceAnimator();
    }

    public class BehaviourVoidWatcher : BehaviourBaseNav
    {
    }

    public class BehaviourOmniwheel : BehaviourBase
    {
        public GameObject gun;
        public AnimationCurve deathFlicker;
        public Transform hipsProjTransform, chestProjTransform, headProjTransform, gunPropTransform;
        public Animator projectionAnimator;
        public float _unbalancedTimer;
        public bool _chargeJump;
    }

    public class SubBehaviourHealth
    {
        public float cur_hp = 1f;

        /// <summary>
        /// Takes the damage on the muscle and gives back what it took.
        /// </summary>
        public float Stun(int muscle, float damage)
        {
            float taken = Mathf.Min(damage, Mathf.Max(cur_hp, 0f));
            cur_hp -= taken;
            return taken;
        }
    }

    public class SubBehaviourSensors
    {
        public TriggerRefProxy target;
        public SphereCollider _visionSphere;
        public float visionFovCos;
        public LayerMask blockVisionRaycast;
        public Vector3 hipsUp = Vector3.up;

        public Vector3 HipsUpWorld() { return hipsUp; }

        /// <summary>
        /// The proxy hurt the NPC: it becomes its target.
        /// </summary>
        public void AddThreat(TriggerRefProxy proxy, float amount) { target = proxy; }
    }

    public class NavSFX
    {
        public void Pain(float amount) { }
    }

    public class FaceAnimator
    {
        public void Pain(float amount) { }
    }

    public struct MuscleHit
    {
        public int muscleIndex;
        public Attack attack;
    }

    public struct MuscleCollision
    {
        public int muscleIndex;
        public Collision collision;
    }
}
