// Stand-in for the game's object pools (StressLevelZero.Pool): the pools by title, a pool that hands
// out its objects (an idle one comes back, else a new copy of its prefab), the component a pooled
// object carries, and the effects spawned from pools.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace StressLevelZero.Pool
{
    public enum PoolMode { Eternal, NoRespawn, CapacityDeath }

    public class Poolee : MonoBehaviour
    {
        public Poolee() { }
        public Poolee(IntPtr pointer) : base(pointer) { }

        public static readonly ComponentCache<Poolee> Cache = new ComponentCache<Poolee>();

        public Pool pool;
        public float timeSpawned;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnCleanup() { }
    }

    public class Pool : MonoBehaviour
    {
        public GameObject Prefab;
        public PoolMode mode;
        public Il2CppSystem.Collections.Generic.List<Poolee> _pooledObjects = new Il2CppSystem.Collections.Generic.List<Poolee>();
        public Il2CppSystem.Collections.Generic.List<Poolee> _spawnedObjects = new Il2CppSystem.Collections.Generic.List<Poolee>();
        public Poolee _lastSpawn;

        /// <summary>
        /// An idle object of the pool comes back out, else a new one is made.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Poolee Spawn(Vector3 position, Quaternion rotation)
        {
            for (int i = 0; i < _pooledObjects.Count; i++)
            {
                Poolee idle = _pooledObjects[i];
                if (idle && !idle.gameObject.activeSelf)
                    return Place(idle, position, rotation);
            }
            return InstantiatePoolee(position, rotation);
        }

        public Poolee InstantiatePoolee(Vector3 position, Quaternion rotation)
        {
            GameObject copy = Instantiate(Prefab, position, rotation);
            Poolee poolee = copy.GetComponent<Poolee>() ?? copy.AddComponent<Poolee>();
            poolee.pool = this;
            _pooledObjects.Add(poolee);
            return Place(poolee, position, rotation);
        }

        private Poolee Place(Poolee poolee, Vector3 position, Quaternion rotation)
        {
            _lastSpawn = poolee;
            poolee.transform.SetPositionAndRotation(position, rotation);
            poolee.timeSpawned = Time.time;
            if (!_spawnedObjects.Contains(poolee))
                _spawnedObjects.Add(poolee);
            poolee.gameObject.SetActive(true);
            return poolee;
        }
    }

    public static class PoolManager
    {
        public static readonly Dictionary<string, Pool> DynamicPools = new Dictionary<string, Pool>();

        public static Pool GetPool(string title)
        {
            return DynamicPools.TryGetValue(title, out Pool pool) ? pool : null;
        }
    }

    public static class PoolSpawner
    {
        public enum MuzzleFlareType { PISTOL }

        public static GameObject SpawnBalloonProjectile(Vector3 position, Quaternion rotation, Props.Balloon.BalloonColor color)
        {
            var balloon = new GameObject("Balloon " + color);
            balloon.transform.SetPositionAndRotation(position, rotation);
            return balloon;
        }

        /// <summary>
        /// A bullet of that cartridge, fired by whom the proxy stands for.
        /// </summary>
        public static void SpawnProjectile(Vector3 position, Quaternion rotation, Combat.BulletObject bulletObject, AI.TriggerRefProxy proxy)
        {
            var projectile = new GameObject("Projectile " + bulletObject.name).AddComponent<Combat.Projectile>();
            projectile.transform.SetPositionAndRotation(position, rotation);
            projectile._proxy = proxy;
        }

        public static void SpawnMuzzleFlare(Vector3 position, Quaternion rotation, MuzzleFlareType type) { }
    }
}
