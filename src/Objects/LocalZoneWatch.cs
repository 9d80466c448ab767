using Entanglement.Patching;
using StressLevelZero.Zones;
using UnityEngine;

namespace Entanglement.Objects
{
    /// <summary>
    /// Keeps the zones' player object the local player's. A zone's own enter takes whatever player
    /// collider entered as that object, so a remote player's probe forced into a zone takes it over.
    /// </summary>
    public static class LocalZoneWatch
    {
        /// <summary>
        /// A probe holding the player object gives it back to the local collider last seen in a zone.
        /// </summary>
        public static void GiveBackPrimary()
        {
            GameObject primary = SceneZone.PlayerObject;
            if (!primary || !ZoneTrackingUtilities.IsProbe(primary.GetComponent<Collider>())) return;
            var local = ZoneTrackingUtilities.LocalZones();
            // With the local player in no zone there is nothing of his to give back.
            if (local.Count > 0 && local[local.Count - 1].Value)
                SceneZone.PlayerObject = local[local.Count - 1].Value.gameObject;
        }
    }
}
