// Stand-in for the game's zones (StressLevelZero.Zones): the zones that wake a part of the level, and
// the triggers and laser tripwires that fire when the player walks into them, the trackers that send an
// NPC back to its pool when its zone goes off, the spawners of zones and the volumes that despawn what
// falls in.
using System;
using System.Runtime.CompilerServices;
using StressLevelZero.Pool;
using UnityEngine;

namespace StressLevelZero.Zones
{
    /// <summary>
    /// A zone goes on when the player walks in and off when he leaves. The list of zones the player is in
    /// is the game's zone manager's, which is not stood in.
    /// </summary>
    public class SceneZone : MonoBehaviour
    {
        /// <summary>
        /// The player's own zone probe, once the level has one: the last player collider to enter a zone.
        /// </summary>
        public static GameObject PlayerObject;

        public static Il2CppSystem.Collections.Generic.List<SceneZone> _triggeredZones = new Il2CppSystem.Collections.Generic.List<SceneZone>();
        public static bool _hasZonesChanged;

        public BoxCollider boxCollider;
        public bool _isZoneEnabled;

        public bool IsEnabled => _isZoneEnabled;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTriggerEnter(Collider other)
        {
            if (!other.CompareTag("Player")) return;
            PlayerObject = other.gameObject;
            _isZoneEnabled = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTriggerExit(Collider other)
        {
            if (other.CompareTag("Player")) _isZoneEnabled = false;
        }
    }

    /// <summary>
    /// Counts the colliders of its layers inside it.
    /// </summary>
    public class PlayerTrigger : MonoBehaviour
    {
        public LayerMask TriggerLayerMask;
        public int inside;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTriggerEnter(Collider other) { if ((TriggerLayerMask.value & (1 << other.gameObject.layer)) != 0) inside++; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTriggerExit(Collider other) { if ((TriggerLayerMask.value & (1 << other.gameObject.layer)) != 0) inside--; }
    }

    public class TriggerLasers : MonoBehaviour
    {
        public LayerMask LayerFilter;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTriggerEnter(Collider other) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTriggerExit(Collider other) { }
    }

    public class ZoneTracker : MonoBehaviour
    {
        public static readonly ComponentCache<ZoneTracker> Cache = new ComponentCache<ZoneTracker>();

        public Action onDisabledDelegate;

        /// <summary>
        /// The zone went off: its NPC goes back to the pool.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnZoneDisabled()
        {
            onDisabledDelegate?.Invoke();
            Poolee poolee = GetComponentInParent<Poolee>();
            if (poolee) poolee.gameObject.SetActive(false);
        }
    }

    public class ZoneSpawner : MonoBehaviour
    {
        public Data.SpawnableObject spawnObject;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Spawn() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StartSpawn() { }
    }

    public class DespawnVolume : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTriggerEnter(Collider other)
        {
            Poolee poolee = other.GetComponentInParent<Poolee>();
            if (poolee) poolee.gameObject.SetActive(false);
        }
    }
}
