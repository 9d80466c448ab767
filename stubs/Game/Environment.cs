// Stand-in for the game's level fittings (StressLevelZero.Environment): doors that open either way
// and lock.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace StressLevelZero.Environment
{
    public class SimpleDoorControl : MonoBehaviour
    {
        public bool isOpen;
        public bool isLocked;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Open(bool isPositiveDirection) { isOpen = true; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Close() { isOpen = false; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Lock() { isLocked = true; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Unlock() { isLocked = false; }
    }
}
