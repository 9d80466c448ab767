// Stand-in for the helper mod's custom-item loader (ModThatIsNotMod): custom item files (.melon) in
// UserData/CustomItems. Here a file adds one item, titled by the file's name.
using System;
using System.IO;
using MelonLoader;
using StressLevelZero.Data;
using StressLevelZero.Pool;
using UnityEngine;

namespace ModThatIsNotMod
{
    public static class CustomItems
    {
        /// <summary>
        /// The custom item file in UserData/CustomItems that adds the item of that title, or null.
        /// </summary>
        public static string GetItemFile(string title)
        {
            string path = Path.Combine(MelonUtils.UserDataDirectory, "CustomItems", title + ".melon");
            return File.Exists(path) ? path : null;
        }

        /// <summary>
        /// Adds the item of a custom item file to the game: a spawnable of that title with a pool of
        /// plain bodies.
        /// </summary>
        public static void LoadItemsFromFile(string path)
        {
            string title = Path.GetFileNameWithoutExtension(path);
            var prefab = new GameObject(title);
            prefab.AddComponent<Rigidbody>();
            prefab.SetActive(false);
            var pool = new GameObject("Pool - " + title).AddComponent<Pool>();
            pool.Prefab = prefab;
            prefab.transform.SetParent(pool.transform, false);
            UnityEngine.Object.DontDestroyOnLoad(pool.gameObject);
            PoolManager.DynamicPools[title] = pool;
            new SpawnableObject { title = title, prefab = prefab };
            Console.WriteLine("[CustomItems] Loaded " + title + " from " + Path.GetFileName(path));
        }
    }
}
