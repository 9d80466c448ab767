using System.Collections.Generic;
using Entanglement.Network;
using Entanglement.Representation;
using UnityEngine;

namespace Entanglement.Objects
{
    //two things here, both run on the host.
    //1. someone owns a poolee and stopped sending, the host takes it back once nothing has
    //   come for a while. silence is the test.
    //2. someone who is not the owner is still sending poses for a poolee. the owner is stated
    //   again, so every client agrees on who runs it.
    public static class NpcOwnerWatch
    {
        /// <summary>
        /// Checks run at most once a second of real time, so a paused or slowed game clock does not
        /// stop the reclaim pass.
        /// </summary>
        const float CheckInterval = 1f;
        const float SilenceSeconds = 5f;
        const float SettleSeconds = 1.5f;
        const float SustainSeconds = 1f;
        const float ReassertCooldown = 2f;

        static float nextCheck;
        static int reclaims;
        static int reasserts;

        static readonly List<PooleeSyncable> scratch = new List<PooleeSyncable>();

        public static void OnSceneCleanup()
        {
            nextCheck = 0f;
            scratch.Clear();
        }

        public static void Tick()
        {
            if (!SteamIntegration.hasLobby || Server.instance == null) return;
            if (PlayerRepresentation.RemoteCount == 0) return;

            // Real time, not game time: the silence test must still count when the time scale is
            // changed.
            float now = Time.realtimeSinceStartup;
            if (now < nextCheck) return;
            nextCheck = now + CheckInterval;

            // The lookup is copied first, because ReclaimForHost may change the lookup while it is
            // being walked.
            scratch.Clear();
            foreach (PooleeSyncable poolee in PooleeSyncable._PooleeLookup.Values) scratch.Add(poolee);

            for (int i = 0; i < scratch.Count; i++)
            {
                try
                {
                    PooleeSyncable poolee = scratch[i];
                    if (!ObjectSync.Live(poolee)) continue;
                    // Only an owner silent for five seconds or more is taken back; one packet
                    // inside that span keeps the poolee where it is.
                    if (!poolee.OwnerSilentFor(SilenceSeconds)) continue;

                    poolee.ReclaimForHost();
                    reclaims++;
                    NpcTrace.Log("owner watch: took #" + poolee.id + " back, its owner sent nothing for " + SilenceSeconds + "s");
                }
                catch { }
            }
            scratch.Clear();
        }

        //called from the synced transform's position handler, on the host only. if the owner of
        //a poolee is not the sender, the sender is talking about it wrongly. the owner is
        //stated again, at most once every couple of seconds per poolee.
        public static void NotePose(TransformSyncable sync, long sender)
        {
            if (Server.instance == null || (object)sync == null) return;
            // A pose from the current owner is the normal case and needs nothing.
            if (sync.staleOwner == sender) return;

            PooleeSyncable poolee = sync.npcRoot;
            if ((object)poolee == null) return;

            try
            {
                if (!ObjectSync.Live(poolee)) return;

                // The poolee decides when to restate: the sender must be seen for a while first,
                // and a restate has a cooldown, so one stray packet does not cause a restate.
                if (poolee.ReassertOwner(sender, SettleSeconds, SustainSeconds, ReassertCooldown))
                {
                    reasserts++;
                    NpcTrace.Log("owner watch: #" + poolee.id + " was also being run by " + sender + ", owner restated");
                }
            }
            catch { }
        }

        public static string Summary()
        {
            return "owner watch: " + reclaims + " reclaimed, " + reasserts + " restated";
        }
    }
}
