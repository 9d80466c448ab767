// Stand-in for the game's props (StressLevelZero.Props): breakable props and the pieces they break into.
using System;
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
}
