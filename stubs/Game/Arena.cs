// Stand-in for the game's arena (StressLevelZero.Arena): the spawners of its enemy waves.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace StressLevelZero.Arena
{
    public class Arena_EnemySpawner : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnEnemy() { }
    }

    public class Arena_SpawnEnemies : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnEnemies() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnEnemyProfile() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnZombieThrower() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnOrEvolveClone() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnProtectKing() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnFriendlyFords() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnThreeFriendlyFords() { }
    }
}
