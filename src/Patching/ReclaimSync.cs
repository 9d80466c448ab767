using System.Collections.Generic;
using Entanglement.Network;
using Entanglement.Objects;
using HarmonyLib;
using StressLevelZero.Pool;
using StressLevelZero.Props;
using UnityEngine;

namespace Entanglement.Patching
{
    // The reclamation bin vanishes a crate or weapon the player drops in it.
    //
    // Crates do not despawn on all clients on their own, so the despawn is broadcast
    // to the rest of the lobby.
    //
    // Fizzler is the same mechanism without the bin.
    public static class ReclaimSync
    {
        // Despawn of the same syncable from more than one path in the same instant is one
        // reclaim, broadcast once.
        private static readonly Dictionary<int, float> notedAt = new Dictionary<int, float>();
        /// <summary>
        /// Seconds of real time, so pausing or time scale does not stretch the window.
        /// </summary>
        private const float RepeatWindow = 5f;

        private static bool Note(int key)
        {
            float now = Time.realtimeSinceStartup;
            if (notedAt.TryGetValue(key, out float last) && now - last < RepeatWindow)
                return false;

            // Stale entries are pruned only above 256 entries, so the map stays small without
            // scanning on every call.
            if (notedAt.Count > 256)
            {
                List<int> stale = new List<int>();
                foreach (KeyValuePair<int, float> pair in notedAt)
                {
                    if (now - pair.Value >= RepeatWindow)
                        stale.Add(pair.Key);
                }
                for (int index = 0; index < stale.Count; index++)
                    notedAt.Remove(stale[index]);
            }

            notedAt[key] = now;
            return true;
        }

        public static void BroadcastDespawn(Poolee poolee, Rigidbody rb)
        {
            if (!SteamIntegration.hasLobby || Node.activeNode == null)
                return;

            if (!poolee && !rb)
                return;

            // The rigidbody object is preferred as the key, matching where syncables are usually
            // cached.
            GameObject root = rb ? rb.gameObject : poolee.gameObject;
            if (!root || !Note(root.GetInstanceID()))
                return;

            // The syncable may be cached under the rigidbody, the Poolee or somewhere under the
            // root, so every way of getting at it is tried.
            TransformSyncable syncable = TransformSyncable.cache.Get(root);
            if (!syncable && poolee)
                syncable = TransformSyncable.cache.Get(poolee.gameObject);
            if (!syncable && root.transform.root)
                syncable = TransformSyncable.Real(root.transform.root.GetComponentInChildren<TransformSyncable>(true));

            if (!syncable || !syncable.isValid || syncable.objectId == 0)
                return;

            // Only the owner, or anyone when the last owner is unknown or is us, announces it.
            if (!syncable.IsOwner() && syncable.staleOwner != 0
                && syncable.staleOwner != SteamIntegration.currentUserId)
                return;

            EntangleLogger.Debug("[Reclaim] " + root.name + " #" + syncable.objectId
                + " reclaimed here, despawning it for everyone");

            NetworkMessage msg = NetworkMessage.CreateMessage(
                BuiltInMessageType.ObjectDestroy,
                new ObjectDestroyMessageData { objectId = syncable.objectId });
            if (msg != null)
                Node.activeNode.BroadcastMessage(NetworkChannel.Reliable, msg.GetBytes());
        }
    }

    [HarmonyPatch(typeof(ReclamationBin), "CoDelayDespawn")]
    public static class ReclamationBinDespawnPatch
    {
        public static void Postfix(Poolee poolee, Rigidbody rb, bool hasHost, StressLevelZero.Interaction.InteractableHost host)
        {
            try { ReclaimSync.BroadcastDespawn(poolee, rb); }
            catch (System.Exception ex) { PatchGuard.Report("ReclamationBinDespawnPatch", ex); }
        }
    }

    [HarmonyPatch(typeof(Fizzler), "CoDelayDespawn")]
    public static class FizzlerDespawnPatch
    {
        public static void Postfix(Poolee poolee, Rigidbody rb)
        {
            try { ReclaimSync.BroadcastDespawn(poolee, rb); }
            catch (System.Exception ex) { PatchGuard.Report("FizzlerDespawnPatch", ex); }
        }
    }
}
