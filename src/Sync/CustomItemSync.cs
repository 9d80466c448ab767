using Entanglement.Data;
using Entanglement.Network;
using UnityEngine;

namespace Entanglement.Sync
{
    /// <summary>
    /// Spawns of custom items this machine lacks. Until items are sent between players, such a spawn
    /// is only reported.
    /// </summary>
    public static class CustomItemSync
    {
        public static void RequestItemForPoolSpawn(string title, Vector3 position, Quaternion rotation, ushort id, byte rbCount)
        {
            EntangleLogger.Warn("[Spawn] " + title + " is not a spawnable here, so the host's spawn #" + id + " is not shown");
        }

        public static void RequestItemForHostSpawn(long requester, string title, SimplifiedTransform transform)
        {
            EntangleLogger.Warn("[Spawn] " + title + " is not a spawnable here, so " + SteamIntegration.GetUserName(requester) + "'s spawn is not made");
        }
    }
}
