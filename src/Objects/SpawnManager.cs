using StressLevelZero.Pool;
using UnityEngine;

namespace Entanglement.Objects
{
    /// <summary>
    /// What the mod spawns itself, and what it knows of the game's pools.
    /// </summary>
    public static class SpawnManager
    {
        /// <summary>
        /// Set while the mod spawns or restarts something itself, so the guards that keep spawning
        /// to the host let it through.
        /// </summary>
        public static bool SpawnOverride { get; set; }

        /// <summary>
        /// The title a pool is registered under, the one a SpawnClient message names; null for a
        /// pool that has none.
        /// </summary>
        public static string GetPoolTitle(Pool pool)
        {
            foreach (var entry in PoolManager.DynamicPools)
                if (entry.Value == pool)
                    return entry.Key;
            return null;
        }

        /// <summary>
        /// A piece a broken prop left behind.
        /// </summary>
        public static bool IsDebris(Transform t)
        {
            return BreakPieces.IsPiece(t);
        }

        /// <summary>
        /// The host's state is about to be applied: a death it brings is the host's, which this
        /// machine does not report again.
        /// </summary>
        public static void NoteHostDeath(PooleeSyncable poolee)
        {
            var brain = poolee.Brain;
            if (brain)
                CorpseCleanup.NoteDeathSent(brain);
        }
    }
}
