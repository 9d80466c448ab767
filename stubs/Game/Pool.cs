// Stand-in for the game's object pools (StressLevelZero.Pool): the component a pooled object carries.
using System;
using UnityEngine;

namespace StressLevelZero.Pool
{
    public class Poolee : MonoBehaviour
    {
        public Poolee() { }
        public Poolee(IntPtr pointer) : base(pointer) { }

        public static readonly ComponentCache<Poolee> Cache = new ComponentCache<Poolee>();
    }
}
