// Stand-in for the game's weapons (StressLevelZero.Props.Weapons): guns and magazines, the slots on a
// body that weapons go into, and the receiver that holds a slotted weapon.
using StressLevelZero.Interaction;
using UnityEngine;

namespace StressLevelZero.Props.Weapons
{
    public class Gun : MonoBehaviour
    {
        public Grip triggerGrip;
    }

    public class Magazine : MonoBehaviour
    {
    }

    /// <summary>
    /// Marks a weapon that fits a body slot.
    /// </summary>
    public class WeaponSlot : MonoBehaviour
    {
    }

    public class HandWeaponSlotReciever : MonoBehaviour
    {
        /// <summary>
        /// The weapon in the slot, or null.
        /// </summary>
        public InteractableHost m_WeaponHost;
    }
}
