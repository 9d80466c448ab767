// Stand-in for the game's zones (StressLevelZero.Zones): the zones that wake a part of the level, and
// the triggers and laser tripwires that fire when the player walks into them.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace StressLevelZero.Zones
{
    public class SceneZone : MonoBehaviour
    {
        /// <summary>
        /// The player's own zone probe, once the level has one.
        /// </summary>
        public static GameObject PlayerObject;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTriggerEnter(Collider other) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnTriggerExit(Collider other) { }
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
}
