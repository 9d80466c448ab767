/*
 * Each call to Tick does work at most every 0.1 s. It rebuilds the list of remote player bodies
 * from the representations. Every 1 s in a lobby, or every 3 s alone, it rescans which NPC nav
 * behaviours are tracked. For each tracked NPC it feeds OnTriggerEnter or OnTriggerExit to the nav
 * whenever a body's torso or head crosses the vision sphere, then lets CompleteSight push an
 * investigating NPC into Agroed. Per-NPC state lives in static dictionaries keyed by instance id
 * across ticks, and torsoById keeps the last torso of each body so exits can still be delivered
 * after the body leaves the list. OnSceneCleanup logs the final counter deltas and drops all
 * state, while ForgetProxy removes a single body from every NPC.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using StressLevelZero.AI;
using StressLevelZero.Data;
using PuppetMasta;
using Entanglement.Network;
using Entanglement.Representation;

namespace Entanglement.Objects
{
    // Stands in for the trigger contact between an NPC's vision sphere and the bodies of remote players: enters and exits
    // are delivered to the NPC's nav behaviour from a distance test against the sphere, and an NPC that keeps investigating
    // a remote body it can see is switched into the fight.
    public static class RepTargetEmulator
    {
        /// <summary>
        /// Per-NPC record, keyed in visions by the nav's instance id; seen is set by the current
        /// scan and anything left unseen is dropped.
        /// </summary>
        private class Vision
        {
            public AIBrain brain;
            public BehaviourBaseNav nav;
            public SubBehaviourSensors sensors;
            public SphereCollider sphere;
            /// <summary>
            /// The remote target under investigation and when that began, measured against
            /// StuckInvestigating.
            /// </summary>
            public TriggerRefProxy investigating;
            public float investigatingSince;
            /// <summary>
            /// Whether the NPC was agroed or engaged on a remote body last tick, so npcsFought
            /// counts only the change from false to true.
            /// </summary>
            public bool fightingRep;
            public bool seen;
            public int delivered; // trigger enters delivered to the NPC; checked against triggerCount before use
            /// <summary>
            /// Proxy instance ids of the bodies this NPC has been told are inside its sphere.
            /// </summary>
            public readonly HashSet<int> inside = new HashSet<int>();
        }

        /// <summary>
        /// Snapshot of one representation, rebuilt each tick; id is the proxy's instance id, the
        /// key used by inside and torsoById.
        /// </summary>
        private class RepBody
        {
            public PlayerRepresentation rep;
            public TriggerRefProxy proxy;
            public Collider head;
            public Collider torso;
            public int id;
        }

        private static readonly Dictionary<int, Vision> visions = new Dictionary<int, Vision>();
        private static readonly List<RepBody> bodies = new List<RepBody>();
        /// <summary>
        /// Outlives the per-tick bodies list and is cleared only at scene cleanup or per id by
        /// ForgetProxy, so WalkOut can still send exits for bodies no longer listed.
        /// </summary>
        private static readonly Dictionary<int, Collider> torsoById = new Dictionary<int, Collider>();
        /// <summary>
        /// Scratch list shared by ScanVisions and the per-vision pass, which run one after the
        /// other, never nested.
        /// </summary>
        private static readonly List<int> staleIds = new List<int>();

        private static float nextTick;
        private static float nextVisionScan;
        /// <summary>
        /// Caps debug vision lines at 150 per scene.
        /// </summary>
        private static int visionLogs;

        private const float TickInterval = 0.1f;

        private const float VisionRescan = 1f;
        private const float SoloRescan = 3f;
        private const float StuckInvestigating = 2f; // time an NPC may spend investigating a visible remote body before it is switched into the fight
        private const float SummaryEvery = 60f;  // one summary line in the log at most this often
        private static float nextSummary;
        private static int npcsNoticed;          // remote body entered an NPC's sphere
        private static int npcsFought;           // the NPC went for a remote body
        private static int forcedFights;         // of those, the ones switched into the fight from investigating
        /// <summary>
        /// Counter values at the last summary, so each report shows only the differences.
        /// </summary>
        private static int reportedNoticed;
        private static int reportedFought;
        private static int reportedForced;

        public static void OnSceneCleanup()
        {
            // Visions are cleared here without WalkOut, so no exits are delivered, and the
            // counters keep running across scenes.
            ReportSummary(true);
            visions.Clear();
            bodies.Clear();
            torsoById.Clear();
            nextVisionScan = 0f;
            visionLogs = 0;
        }

        public static void Tick()
        {
            // With Tick called every frame at 60 fps, this body runs about every sixth frame.
            if (Time.time < nextTick) return;
            nextTick = Time.time + TickInterval;

            TickVision();
            ReportSummary(false);
        }

        private static void TickVision()
        {
            bodies.Clear();
            foreach (var rep in PlayerRepresentation.representations.Values)
                AddBody(rep);
            // The debug representation counts as a body too; AddBody ignores it when null.
            AddBody(PlayerRepresentation.debugRepresentation);

            if (bodies.Count == 0)
            {
                // nextVisionScan is not reset here, so NPCs are found again only at the next
                // scheduled scan.
                if (visions.Count > 0) DropAll();
                return;
            }

            if (Time.time >= nextVisionScan)
            {
                var lobby = SteamIntegration.hasLobby;
                nextVisionScan = Time.time + (lobby ? VisionRescan : SoloRescan);
                ScanVisions(lobby);
            }

            foreach (var vision in visions.Values)
            {
                // A failure on one NPC is swallowed so the rest are still processed.
                try { TickVision(vision); }
                catch { }
            }
        }

        private static void AddBody(PlayerRepresentation rep)
        {
            if (rep == null) return;
            try
            {
                var proxy = rep.EnemyProxy;
                var torso = rep.EnemyTorso;
                // The Unity bool test on torso also rejects a destroyed collider.
                if (proxy == null || !torso) return;
                var body = new RepBody
                {
                    rep = rep,
                    proxy = proxy,
                    head = rep.EnemyHead,
                    torso = torso,
                    id = proxy.GetInstanceID(),
                };
                bodies.Add(body);
                torsoById[body.id] = body.torso;
            }
            catch { }
        }

        // In a lobby only the NPCs that run here are considered, alone every brain in the scene. Visions no longer found
        // are walked out of every body they still hold.
        private static void ScanVisions(bool lobby)
        {
            // Consider sets seen again on every NPC it still finds; the ones left false are
            // removed below.
            foreach (var vision in visions.Values) vision.seen = false;
            if (lobby)
            {
                foreach (var poolee in PooleeSyncable._PooleeLookup.Values)
                {
                    try
                    {
                        // Only live NPCs that this machine runs are tracked in a lobby.
                        if (!ObjectSync.Live(poolee) || !poolee.RunsHere) continue;
                        Consider(poolee.Brain);
                    }
                    catch { }
                }
            }
            else
            {
                AIBrain[] all = null;
                try { all = UnityEngine.Object.FindObjectsOfType<AIBrain>(); } catch { }
                for (int i = 0; all != null && i < all.Length; i++)
                {
                    try { Consider(all[i]); } catch { }
                }
            }

            staleIds.Clear();
            foreach (var pair in visions)
            {
                if (!pair.Value.seen) staleIds.Add(pair.Key);
            }
            // Ids are gathered first because removing from visions while enumerating it would
            // throw.
            for (int i = 0; i < staleIds.Count; i++)
            {
                var vision = visions[staleIds[i]];
                visions.Remove(staleIds[i]);
                // The record is removed first, then walked out so its nav gets exits for every
                // body it still held.
                WalkOut(vision);
            }
        }

        private static void Consider(AIBrain brain)
        {
            if (!brain || brain.isDead) return;
            var nav = brain.behaviour;
            if (nav == null) return;
            // Nav behaviours that cast to BehaviourVoidWatcher are never tracked.
            if (nav.TryCast<BehaviourVoidWatcher>() != null) return;

            // A brain whose behaviour object changes gets a new record, and the old one goes stale
            // at the end of the scan.
            var id = nav.GetInstanceID();
            if (!visions.TryGetValue(id, out var vision))
            {
                vision = new Vision { brain = brain, nav = nav };
                visions[id] = vision;
            }
            // Sensors and sphere are refreshed on every scan, not only when the record is created.
            vision.sensors = nav.sensors;
            vision.sphere = vision.sensors != null ? vision.sensors._visionSphere : null;
            vision.seen = true;
        }

        private static void WalkOut(Vision vision)
        {
            if (vision.inside.Count == 0) return;
            try
            {
                // If triggerCount has dropped below delivered, the nav was already reset and no
                // exits are sent; inside is cleared either way.
                if (vision.nav && vision.nav.triggerCount >= vision.delivered)
                {
                    foreach (var id in vision.inside)
                    {
                        if (torsoById.TryGetValue(id, out var torso) && torso)
                            vision.nav.OnTriggerExit(torso);
                    }
                }
            }
            catch { }
            vision.inside.Clear();
            vision.delivered = 0;
        }

        private static void DropAll()
        {
            foreach (var vision in visions.Values) WalkOut(vision);
            visions.Clear();
        }

        // Enter and exit are compared against the sphere's world radius.
        private static void TickVision(Vision vision)
        {
            var sphere = vision.sphere;
            // With no usable sphere, inside is forgotten without exits, while delivered is kept
            // for the reset check.
            if (!vision.nav || !sphere || !sphere.enabled || !sphere.gameObject.activeInHierarchy)
            {
                vision.inside.Clear();
                return;
            }

            // The behaviour's trigger count fell below what was delivered, so it was reset: start over.
            if (vision.nav.triggerCount < vision.delivered)
            {
                vision.delivered = 0;
                vision.inside.Clear();
            }

            // World centre and radius of the sphere.
            var t = sphere.transform;
            var centre = t.TransformPoint(sphere.center);
            var scale = t.lossyScale;
            // Radius is scaled by the largest absolute lossy scale axis, e.g. radius 10 with scale
            // (1, 2, 0.5) gives 20.
            var radius = sphere.radius * Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));

            for (int i = 0; i < bodies.Count; i++)
            {
                var body = bodies[i];
                var wasInside = vision.inside.Contains(body.id);
                // The torso is tested first; the head only when it exists.
                bool touching = Touches(body.torso, centre, radius) || (body.head && Touches(body.head, centre, radius));
                // Only a change of state produces a call, so staying inside sends nothing.
                if (touching == wasInside) continue;

                if (touching)
                {
                    vision.nav.OnTriggerEnter(body.torso);
                    vision.inside.Add(body.id);
                    vision.delivered++;
                    npcsNoticed++;
                }
                else
                {
                    vision.nav.OnTriggerExit(body.torso);
                    vision.inside.Remove(body.id);
                    // delivered never goes below zero.
                    if (vision.delivered > 0) vision.delivered--;
                }
                LogVision(vision, body.proxy, touching ? " noticed " : " lost ");
            }

            // Drop ids of bodies that are gone.
            if (vision.inside.Count > 0)
            {
                // Bodies missing from this tick's list are forgotten here with no exit call and no
                // change to delivered.
                staleIds.Clear();
                foreach (var id in vision.inside)
                {
                    bool found = false;
                    for (int i = 0; i < bodies.Count; i++)
                    {
                        if (bodies[i].id == id) { found = true; break; }
                    }
                    if (!found) staleIds.Add(id);
                }
                for (int i = 0; i < staleIds.Count; i++) vision.inside.Remove(staleIds[i]);
            }

            CompleteSight(vision);
        }

        private static bool Touches(Collider col, Vector3 centre, float radius)
        {
            // ClosestPoint returns the centre itself when it is inside the collider, giving zero;
            // e.g. radius 5 with the closest point 5 away gives 25 <= 25, which counts as
            // touching.
            return (col.ClosestPoint(centre) - centre).sqrMagnitude <= radius * radius;
        }

        // An NPC investigating a remote body inside its field of view is switched into the fight when the eye ray to the body's
        // head hits only that body's own colliders, or hits nothing while the body has been inside the sphere long enough.
        private static void CompleteSight(Vision vision)
        {
            if (!vision.brain || !vision.brain.enabled || vision.brain.isDead)
            {
                vision.investigating = null;
                vision.fightingRep = false;
                return;
            }

            var sensors = vision.sensors;
            var target = sensors != null ? sensors.target : null;
            var state = vision.nav.mentalState;

            RepBody overlapped = null;
            if (target != null)
            {
                for (int i = 0; i < bodies.Count; i++)
                {
                    // The target is matched by reference against each body's proxy, so non-player
                    // targets leave overlapped null.
                    if (bodies[i].proxy == target)
                    {
                        overlapped = bodies[i];
                        break;
                    }
                }
            }

            var acting = overlapped != null &&
                         (state == BehaviourBaseNav.MentalState.Agroed || state == BehaviourBaseNav.MentalState.Engaged);

            // One count per fight the NPC takes, not per tick it holds it.
            if (acting && !vision.fightingRep)
                npcsFought++;

            vision.fightingRep = acting;

            // Anything other than investigating a remote body clears the timer.
            if (state != BehaviourBaseNav.MentalState.Investigate || overlapped == null)
            {
                vision.investigating = null;
                return;
            }

            // The timer restarts whenever the investigated target changes.
            if (vision.investigating != target)
            {
                vision.investigating = target;
                vision.investigatingSince = Time.time;
            }

            var eye = vision.nav.eyeTran;
            var head = target.targetHead;
            if (!eye || !head) return;

            var toHead = head.position - eye.position;
            var dist = toHead.magnitude;
            // Guards the normalisation below against a near-zero distance.
            if (dist < 0.01f) return;
            toHead /= dist;

            // The unit direction must lie inside the cone; e.g. with visionFovCos 0.5, a head 60°
            // off forward gives a dot of 0.5 and is rejected.
            if (Vector3.Dot(eye.forward, toHead) <= sensors.visionFovCos) return;

            // blockVisionRaycast is used as the layer mask, and the ray stops at the head.
            var hits = Physics.RaycastAll(eye.position, toHead, dist, (int)sensors.blockVisionRaycast);
            if (hits == null || hits.Length == 0)
            {
                // An unobstructed ray forces the fight only while the body is inside the sphere
                // and the target has been investigated for StuckInvestigating seconds.
                if (!vision.inside.Contains(overlapped.id) || (Time.time - vision.investigatingSince) < StuckInvestigating) return;
                vision.nav.SwitchMentalState(BehaviourBaseNav.MentalState.Agroed);
                forcedFights++;
                LogVision(vision, target, " had it in plain view and never committed, fighting ");
                return;
            }

            for (int i = 0; i < hits.Length; i++)
            {
                // Any hit on a collider this representation does not own ends the check for this
                // tick.
                if (!overlapped.rep.OwnsCollider(hits[i].collider)) return; // something else sits in the way
            }

            vision.nav.SwitchMentalState(BehaviourBaseNav.MentalState.Agroed);
            forcedFights++;
            LogVision(vision, target, " only lost sight of it through its own body, fighting ");
        }

        // Logs what changed since the last report, at most once per SummaryEvery and always at scene cleanup.
        private static void ReportSummary(bool final)
        {
            // A final report bypasses the timer.
            if (!final && Time.time < nextSummary) return;
            nextSummary = Time.time + SummaryEvery;
            // The timer is pushed forward even when nothing changed and nothing is logged.
            if (npcsNoticed == reportedNoticed && npcsFought == reportedFought && forcedFights == reportedForced) return;
            EntangleLogger.Log($"[RepTarget] Since the last report: NPCs noticed other players {npcsNoticed - reportedNoticed} time(s) and went for them {npcsFought - reportedFought} ({forcedFights - reportedForced} nudged from looking into fighting).", ConsoleColor.White);
            reportedNoticed = npcsNoticed;
            reportedFought = npcsFought;
            reportedForced = forcedFights;
        }

        private static void LogVision(Vision vision, TriggerRefProxy proxy, string what)
        {
            if (visionLogs >= 150) return; // reset at scene cleanup
            visionLogs++;
            string npc, player;
            // Root object names are used, and any failure reading them shows as "?".
            try { npc = vision.nav.transform.root.name; }
            catch { npc = "?"; }
            try { player = proxy.transform.root.name; }
            catch { player = "?"; }
            EntangleLogger.Debug($"[RepTarget] {npc}{what}{player}", ConsoleColor.White);
        }

        // Forgets a proxy: its torso is dropped and every vision still holding it gets the exit.
        public static void ForgetProxy(TriggerRefProxy proxy)
        {
            int id;
            try { id = proxy.GetInstanceID(); }
            catch { return; }

            Collider torso;
            // The torso is read before removal so the exit can use it; without one, visions only
            // forget the id.
            torsoById.TryGetValue(id, out torso);
            torsoById.Remove(id);

            foreach (var pair in visions)
            {
                var vision = pair.Value;
                // Remove returns true only for visions that held this body, so only they get the
                // exit.
                if (vision.inside.Remove(id))
                {
                    try
                    {
                        if (torso && vision.nav && vision.nav.triggerCount >= vision.delivered)
                        {
                            vision.nav.OnTriggerExit(torso);
                            if (vision.delivered > 0) vision.delivered--;
                        }
                    }
                    catch { }
                }
            }
        }
    }
}
