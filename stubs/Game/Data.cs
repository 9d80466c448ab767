// Stand-in for the game's data assets (StressLevelZero.Data): what the spawn gun and the spawners
// make, by its title.
using UnityEngine;

namespace StressLevelZero.Data
{
    public class SpawnableObject : ScriptableObject
    {
        public string title;
        public GameObject prefab;
    }
}
