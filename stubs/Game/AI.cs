// Stand-in for the game's NPC types (StressLevelZero.AI): an NPC's brain and the configs it is given,
// the proxy that marks a body NPCs may target, turrets with their state machine and sight, and the
// boss claw's fields.
using System;
using System.Runtime.CompilerServices;
using PuppetMasta;
using UnityEngine;
using UnityEngine.AI;

namespace StressLevelZero.AI
{
    public class TriggerRefProxy : MonoBehaviour
    {
        public enum TriggerType { PlayerTypeTrigger, NpcTypeTrigger }

        public TriggerRefProxy() { }
        public TriggerRefProxy(IntPtr pointer) : base(pointer) { }

        public static readonly ComponentCache<TriggerRefProxy> Cache = new ComponentCache<TriggerRefProxy>();

        public TriggerType triggerType;
        public Transform targetHead;
        public Transform chestTran;
        public Transform lfHand;
        public Rigidbody lfHandRb;

        /// <summary>
        /// The object the proxy stands for: its own.
        /// </summary>
        public GameObject root => gameObject;
    }

    /// <summary>
    /// A body an NPC or turret can see.
    /// </summary>
    public class AITarget : MonoBehaviour
    {
    }

    /// <summary>
    /// The sphere a turret sees through.
    /// </summary>
    public class AITrigger : MonoBehaviour
    {
        public float radius = 10f;
        public float fov = 180f;
    }

    public class EnemyTurret : MonoBehaviour
    {
        public enum TurretStates { Idle, Deploying, Detected, Attacking, Retracting, Dead }

        public TurretStates state;
        public ConfigurableJoint bodyJnt;
        public ConfigurableJoint gunJnt;
        public AITrigger trigger;
        public float visionRadius = 10f;
        public float visionAngle = 90f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetState(TurretStates nextState) { state = nextState; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnAITriggerEnter(AITarget target) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnAITriggerExit(AITarget target) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TriggerFire() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Kill() { state = TurretStates.Dead; }
    }

    /// <summary>
    /// The turrets of some levels, which carry their own behaviour.
    /// </summary>
    public class Enemy_Turret : MonoBehaviour
    {
    }

    public class Arena_Turret : MonoBehaviour
    {
    }

    public class BaseEnemyConfig : ScriptableObject
    {
    }

    public class AIBrain : MonoBehaviour
    {
        public bool isDead;
        public BehaviourBaseNav behaviour;
        public PuppetMaster puppetMaster;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetBaseConfig(BaseEnemyConfig config) { }

        /// <summary>
        /// The NPC dies: its brain and its puppet.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnDeath()
        {
            isDead = true;
            if (puppetMaster) puppetMaster.state = PuppetMaster.State.Dead;
        }
    }

    public class BossClawAi : MonoBehaviour
    {
        public enum MentalState { Idle, Hunting, Unloading }
        public enum PounceState { None, Pouncing }

        public Il2CppSystem.Collections.Generic.List<TriggerRefProxy> targetList = new Il2CppSystem.Collections.Generic.List<TriggerRefProxy>();
        public MentalState _mentalState;
        public PounceState _pounceState;
        public TriggerRefProxy _activeTarget;
        public Rigidbody _baseRb;
        public ConfigurableJoint _jointBase, _jointSpineA, _jointSpineB, _jointSpineC, _jointCabin;
        public UnhollowerBaseLib.Il2CppReferenceArray<GameObject> _scoopObjects;
        public NavMeshAgent _navAgent;
        public bool _forceAiTick;
        public float _curExtension;
        public float _targetExtension;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TriggerStateChange(TriggerRefProxy trp, bool enter) { if (enter) targetList.Add(trp); else targetList.Remove(trp); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SwitchPounceState(PounceState pState) { _pounceState = pState; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SwitchMentalState(MentalState mState) { _mentalState = mState; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ToggleScoop(bool toggleOn) { }
    }
}
