// Stand-in for the game's NPC puppet types (PuppetMasta): the puppet rig with its muscles, the
// behaviours that move it, their health, sensors and sounds, and the hit and collision structs the
// native hooks read. Health and state are kept; nothing is simulated.
using System;
using StressLevelZero.AI;
using StressLevelZero.Combat;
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

    public class BehaviourBase : MonoBehaviour
    {
        public BehaviourBase() { }
        public BehaviourBase(IntPtr pointer) : base(pointer) { }
    }

    public class BehaviourBaseNav : BehaviourBase
    {
        public enum MentalState { Agroed, Engaged, Investigate, Agro, Attacking, Rest }
        public enum LocoState { Walking, Falling, Ragdoll, ANIMATED_UNCONTROLLED, DISCONNECTED }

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
        /// The NPC notices a body in its sight; the stand-in has no sensing to feed.
        /// </summary>
        public void OnTriggerEnter(Collider other) { }

        public void OnTriggerExit(Collider other) { }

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
        public bool blockVisionRaycast;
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
        public IntPtr collision;
    }
}
