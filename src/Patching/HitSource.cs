/*
 * Works out which client a hit came from. current holds the side of the strike in progress; Begin
 * sets it from the striker's Rigidbody, and End and BeginFrame clear it. The Rigidbody overload of
 * SideOf checks rep ownership, then a synced owner, then the local player rig. The proxy overload
 * checks remote shots and boss-claw ownership. Rep-ownership answers are cached by instance ID and
 * dropped every 20 seconds of unscaled time and on scene cleanup.
 */
using System;
using System.Collections.Generic;
using Entanglement.Data;
using Entanglement.Network;
using Entanglement.Objects;
using StressLevelZero.AI;
using StressLevelZero.Rig;
using UnityEngine;

namespace Entanglement.Patching
{
    /// <summary>
    /// Who swung the thing that hit.
    /// </summary>
    public static class HitSource
    {
        public enum Side : byte
        {
            Unknown = 0,
            Local = 1,
            Remote = 2
        }

        public static Side current;

        static float nextFlush;
        static readonly Dictionary<int, bool> repBodies = new Dictionary<int, bool>();

        public static void BeginFrame()
        {
            current = Side.Unknown;
            float now = Time.unscaledTime;
            // The periodic clear means a cached rep-ownership answer lasts at most about 20
            // seconds.
            if (now >= nextFlush)
            {
                nextFlush = now + 20f;
                repBodies.Clear();
            }
        }

        public static void Begin(Component striker)
        {
            current = Side.Unknown;
            if (!SteamIntegration.hasLobby || !striker) return;
            try
            {
                Rigidbody body = striker.GetComponentInParent<Rigidbody>();
                current = body ? SideOf(body) : Side.Unknown;
            }
            catch { current = Side.Unknown; }
        }

        public static void End()
        {
            current = Side.Unknown;
        }

        public static void OnSceneCleanup()
        {
            repBodies.Clear();
        }

        public static bool IsRepBody(Rigidbody body)
        {
            int id = body.GetInstanceID();
            if (!repBodies.TryGetValue(id, out bool rep))
            {
                rep = RepCollisionGuard.IsRepOwned(body);
                repBodies[id] = rep;
            }
            return rep;
        }

        public static Side SideOf(Rigidbody body)
        {
            if (!body) return Side.Unknown;
            if (IsRepBody(body)) return Side.Remote;

            TransformSyncable syncable = TransformSyncable.cache.Get(body.gameObject);
            // AI parts and syncables with no owner fall through to the rig check. An owner equal
            // to the local user means Local.
            if (syncable && !syncable.aiPart && syncable.staleOwner != 0L)
                return syncable.staleOwner != SteamIntegration.currentUserId ? Side.Remote : Side.Local;

            RigManager rig = PlayerScripts.playerRig;
            if (rig && body.transform.IsChildOf(rig.transform)) return Side.Local;
            return Side.Unknown;
        }

        public static Side SideOf(IntPtr proxy)
        {
            if (proxy == IntPtr.Zero) return Side.Unknown;
            // A failure while reading the proxy gives Unknown, as does a claw owned by another
            // user.
            try
            {
                var triggerProxy = new TriggerRefProxy(proxy);
                if (RemoteShot.FromRep(triggerProxy)) return Side.Remote;
                if (BossClawSync.OwnerOf(triggerProxy) == SteamIntegration.currentUserId) return Side.Local;
            }
            catch { }
            return Side.Unknown;
        }
    }
}
