using StressLevelZero.Data;
using StressLevelZero.Pool;
using UnhollowerRuntimeLib;
using UnityEngine;

namespace Entanglement.Data
{
    /// <summary>
    /// The game's spawnables by title.
    /// </summary>
    public static class SpawnableData
    {
        /// <summary>
        /// The loaded spawnable of that title whose pool is up, else null.
        /// </summary>
        public static SpawnableObject TryGetSpawnable(string title)
        {
            if (string.IsNullOrEmpty(title) || !PoolManager.DynamicPools.ContainsKey(title))
                return null;
            var found = Resources.FindObjectsOfTypeAll(Il2CppType.Of<SpawnableObject>());
            for (int i = 0; found != null && i < found.Length; i++)
            {
                SpawnableObject spawnable = found[i] ? found[i].TryCast<SpawnableObject>() : null;
                if (spawnable && spawnable.title == title)
                    return spawnable;
            }
            return null;
        }
    }
}
