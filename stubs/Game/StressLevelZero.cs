// Stand-in for the game's common types (StressLevelZero): which hand is meant, and the look-up of a
// component by its object.
using UnityEngine;

namespace StressLevelZero
{
    public enum Handedness : byte
    {
        UNDEFINED = 0,
        LEFT = 1,
        RIGHT = 2
    }

    /// <summary>
    /// The game fills it as components wake; the stand-in asks the object.
    /// </summary>
    public class ComponentCache<T> where T : Component
    {
        public T Get(GameObject go) { return go ? go.GetComponent<T>() : null; }
    }
}
