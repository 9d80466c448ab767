// Stand-in for the game's props (StressLevelZero.Props): breakable props and the pieces they break into,
// triggers that fire once claimed, the bins that take back what is dropped in them, and the garage door
// controls (StressLevelZero.Props.Interactables).
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using StressLevelZero.Interaction;
using StressLevelZero.Pool;
using UnhollowerBaseLib;
using UnityEngine;

namespace StressLevelZero.Props
{
    public class Prop_Health : MonoBehaviour
    {
        public Prop_Health() { }
        public Prop_Health(IntPtr pointer) : base(pointer) { }

        /// <summary>
        /// The pieces that take the prop's place when it breaks.
        /// </summary>
        public Il2CppReferenceArray<GameObject> prop_Bits;
        public Il2CppReferenceArray<GameObject> prop_Hero;
    }

    public class ObjectDestructable : MonoBehaviour
    {
        public ObjectDestructable() { }
        public ObjectDestructable(IntPtr pointer) : base(pointer) { }
    }

    public class ClaimedTrigger : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Trigger() { }
    }

    public class ReclamationBin : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerator CoDelayDespawn(Poolee poolee, Rigidbody rb, bool hasHost, InteractableHost host) { yield break; }
    }

    public class Fizzler : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerator CoDelayDespawn(Poolee poolee, Rigidbody rb) { yield break; }
    }
}

namespace StressLevelZero.Props.Interactables
{
    public class GarageDoorPowerable : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpGargeDoorBttn() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DownGarageDoorBttn() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void StopGarageDoorBttn() { }
    }

    public class GarageDoorControl : MonoBehaviour
    {
        public enum Direction { None = -1, Up, Down }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UseGarageDoor(Direction activateDir) { }
    }
}
