// Stand-in for the game's powered physics props (StressLevelZero.VRMK): the garage door that runs while
// it has power, and the physical body of the player.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace StressLevelZero.VRMK
{
    public class GarageDoor_Phys_Powerable : MonoBehaviour
    {
        public bool hasVoltage;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ToggleVoltage() { hasVoltage = !hasVoltage; }
    }

    public class PhysBody : MonoBehaviour
    {
    }
}
