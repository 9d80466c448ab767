// Stand-in for the game's helpers in the Boneworks namespace: a transform that copies another's pose.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Boneworks
{
    public class TransformMirror : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update() { }
    }
}
