using StressLevelZero.Rig;
using UnityEngine;

namespace Entanglement.Objects
{
    /// <summary>
    /// Bodies that are a player's and never synced as objects: the local rig, and what the mod makes
    /// for the other players (their reps, ragdolls and zone probes).
    /// </summary>
    public static class ObjectBlacklist
    {
        private static readonly string[] playerRoots = { "PlayerRep.", "Ragdoll.", "ZoneProbe." };

        public static bool IsBlacklisted(GameObject go)
        {
            if (!go || go.GetComponentInParent<RigManager>())
                return true;
            string root = go.transform.root.name;
            foreach (string prefix in playerRoots)
                if (root.StartsWith(prefix))
                    return true;
            return false;
        }
    }
}
