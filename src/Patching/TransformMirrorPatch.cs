using HarmonyLib;
using UnityEngine;
using System.Collections.Generic;
using Entanglement.Network;
using Entanglement.Objects;

namespace Entanglement.Patching;

[HarmonyPatch(typeof(Boneworks.TransformMirror), "Update")]
public static class TransformMirrorPatch
{
    // Memoized per mirror, once it is found to follow the host.
    private static readonly Dictionary<int, bool> followed = new Dictionary<int, bool>();

    public static void OnSceneCleanup() => followed.Clear();

    // On a client, a mirror on a synced NPC is moved by the host's sync, so its own Update is skipped
    // there. Outside a lobby, on the server, and for any other mirror it runs unchanged.
    public static bool Prefix(Boneworks.TransformMirror __instance)
    {
        try
        {
            // The server simulates NPCs, so its mirrors keep running.
            if (!SteamIntegration.hasLobby || Node.isServer || Node.activeNode == null) return true;
            int id = __instance.GetInstanceID();
            if (!followed.TryGetValue(id, out bool follows) || !follows)
            {
                follows = PooleeSyncable.SyncedNpcOf(__instance.transform) != null;
                if (follows)
                {
                    followed[id] = true;
                    EntangleLogger.Debug($"[Mirror] {__instance.gameObject.name} follows the host now; its own mirroring is off here", System.ConsoleColor.White);
                }
            }
            // Returning false skips the game's Update so the host's synced pose is not
            // overwritten.
            return !follows;
        }
        catch { return true; }
    }
}
