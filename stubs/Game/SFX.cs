// Stand-in for the game's sound effects (StressLevelZero.SFX): a hand's punch, which deals its attack
// and plays its sound, and the impact and head sounds whose calls deal blunt blows.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace StressLevelZero.SFX
{
    public class HandSFX : MonoBehaviour
    {
        /// <summary>
        /// True when the punch struck with some force.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool PunchAttack(Collision c, float impulse, float relVelSqr) { return impulse > 0f; }
    }

    public class ImpactSFX : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BluntAttack() { }
    }

    public class HeadSFX : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnCollisionEnter(Collision c) { }
    }
}
