// Stand-in for the game's combat types (StressLevelZero.Combat): attacks and their kinds, the parts of
// the player's body that take them, projectiles, bullets, explosions, the surfaces struck, and blades that
// stab.
using System;
using System.Runtime.CompilerServices;
using StressLevelZero.AI;
using UnityEngine;

namespace StressLevelZero.Combat
{
    public enum AttackType
    {
        None = 0,
        Piercing = 1,
        Blunt = 2,
        Stabbing = 4
    }

    public struct Attack
    {
        public float damage;
        public Vector3 normal;
        public Vector3 origin;
        public Vector3 force;
        public Collider collider;
        public AttackType attackType;
        public TriggerRefProxy proxy;
    }

    /// <summary>
    /// A part of the player's body that takes attacks.
    /// </summary>
    public class PlayerDamageReceiver : MonoBehaviour
    {
        public enum BodyPart { Head = 1, Torso = 2, ArmLeft = 3, ArmRight = 4, LegLeft = 5, LegRight = 6 }

        public BodyPart bodyPart = BodyPart.Torso;
        public float taken;

        public void ReceiveAttack(Attack attack) { taken += attack.damage; }
    }

    public class Projectile : MonoBehaviour
    {
        public TriggerRefProxy _proxy;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update() { }
    }

    public class BulletObject : ScriptableObject
    {
    }

    public class AttackExplosion : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Explosion() { }
    }

    /// <summary>
    /// What a surface is made of, for what strikes it.
    /// </summary>
    public class ImpactProperties : MonoBehaviour
    {
    }
}

namespace StressLevelZero.Combat.StabSlash
{
    public class StabSlash : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ProcessCollision(Collision c) { }
    }

    public class StabPoint : MonoBehaviour
    {
        public Rigidbody rb;
        public float damage;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnStab(Transform tran, Collision c, float stabForce, ImpactProperties surfaceProperties) { }
    }
}
