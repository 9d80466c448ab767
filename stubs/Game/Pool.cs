// Stand-in for the game's object pools (StressLevelZero.Pool): the marker on a pooled object.
using UnityEngine;

namespace StressLevelZero.Pool
{
    public class Poolee : MonoBehaviour
    {
    }
}
