/*
 * Runs in-game self-checks from the menu, each returning a short message for the caller to show.
 * Three of them run over time: a follower-drive test on a loose prop, an NPC record-and-replay
 * follow test, and an NPC freeze-and-wake test. Each keeps its state in one static run object,
 * which FixedTick advances and which is cleared when the test reports, so a null field means that
 * test is idle. OnSceneCleanup must be called when the level changes, so that an NPC mid-replay
 * gets its puppet settings back. The remaining methods are one-shot checks that log details with
 * the "[SoloTest]" prefix and return a summary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using PuppetMasta;
using StressLevelZero.AI;
using StressLevelZero.Pool;
using Entanglement.Data;
using Entanglement.Extensions;
using Entanglement.Network;
using Entanglement.Patching;
using Entanglement.Representation;
using Entanglement.Sync;
using Entanglement.UI;

namespace Entanglement.Objects
{
    // Checks that exercise behaviour rather than listing state. Driven by the
    // menu's Test lines, so they need no lobby.
    public static class SoloDebug
    {
        // --- follower drive -----------------------------------------------

        const float FollowSeconds = 4f;
        /// <summary>
        /// Circle radius in metres, with the lap time below: the prop moves at 2π × 0.5 / 2 ≈ 1.57
        /// m/s, the speed printed in the result.
        /// </summary>
        const float FollowRadius = 0.5f;
        const float FollowLap = 2f;

        /// <summary>
        /// Null while no follow test runs. StartFollowTest sets it; finishing, an exception, a
        /// vanished prop or a scene cleanup clears it.
        /// </summary>
        static FollowRun followRun;

        // --- NPC follow -----------------------------------------------------

        const int NpcRecordSteps = 225; // 2.5s at 90 Hz

        /// <summary>
        /// Null while no NPC test runs. Every path that ends a started test goes through FinishNpc,
        /// so the puppet restore there is never skipped.
        /// </summary>
        static NpcRun npcRun;

        // --- NPC freeze -------------------------------------------------------

        static FreezeRun freezeRun;

        /// <summary>
        /// Writes the same text to the log, prefixed "[SoloTest] ", and to an on-screen notice. The
        /// notice lasts 5 s by default; the NPC follow result uses 7 s.
        /// </summary>
        static void Report(string text, float seconds = 5f)
        {
            EntangleLogger.Log("[SoloTest] " + text, ConsoleColor.White);
            GameNotify.Show(text, seconds);
        }

        /// <summary>
        /// Meant to be called once per physics step. The steppers use Time.fixedDeltaTime, and the
        /// NPC recording length counts these calls. The three tests are independent, so more than
        /// one can advance in the same tick.
        /// </summary>
        public static void FixedTick()
        {
            if (followRun != null) StepFollow();
            if (npcRun != null) StepNpc();
            if (freezeRun != null) StepFreeze();
        }

        /// <summary>
        /// An NPC run is finished rather than dropped, so a replay in progress gets its muscle
        /// spring, damper, anchors and navigation back, and the stop is reported. Follow and freeze
        /// runs are discarded without a report.
        /// </summary>
        public static void OnSceneCleanup()
        {
            if (npcRun != null) FinishNpc(npcRun, "the level changed");
            followRun = null;
            freezeRun = null;
        }

        /// <summary>
        /// Uses the local proxy first, then the player rig. If neither exists or either lookup
        /// throws, it returns the world origin, and the nearest-thing searches then centre there.
        /// </summary>
        static Vector3 PlayerPosition()
        {
            try
            {
                var proxy = PlayerScripts.LocalProxy();
                if (proxy != null) return proxy.transform.position;
                if (PlayerScripts.playerRig) return PlayerScripts.playerRig.transform.position;
            }
            catch { }
            return Vector3.zero;
        }

        // Steers a loose prop round a circle the way a follower does. Position,
        // rotation and both velocities come from the circle itself, so the error
        // is purely the drive's, not the target's drift.
        public static string StartFollowTest()
        {
            if (followRun != null) return "The follow test is already running.";
            // Only props within 4 m of the player qualify; see NearestProp for which bodies count
            // as loose.
            Rigidbody body = NearestProp(4f);
            if (body == null) return "Stand next to a loose prop (not held) for the follow test.";

            // The circle's centre is 1 m above the prop. At t = 0 the target is centre + (0.5, 0,
            // 0), so the prop starts about √(0.5² + 1²) ≈ 1.12 m from it. Using fixedTime keeps t
            // in step with the physics clock.
            followRun = new FollowRun { body = body, centre = body.position + Vector3.up, start = Time.fixedTime };
            return "Steering " + body.name + " round a circle for " + FollowSeconds + "s with the follower drive.";
        }

        static void StepFollow()
        {
            FollowRun run = followRun;
            try
            {
                // A destroyed Unity object compares as false here, so a prop removed mid-test ends
                // the run instead of throwing every tick.
                if (!run.body) { followRun = null; Report("Follow test stopped: the prop went away."); return; }

                float t = Time.fixedTime - run.start;
                if (t >= FollowSeconds)
                {
                    followRun = null;
                    // To pass, the average must be under 5 cm and the worst sample under 15 cm.
                    // For example, 3 cm average with a 20 cm spike fails. With no samples, the
                    // average is reported as 0.
                    float average = run.samples > 0 ? (float)(run.errorSum / run.samples) : 0f;
                    bool pass = average < 0.05f && run.errorMax < 0.15f;
                    Report("Follow test " + (pass ? "PASSED" : "FAILED") +
                        ": off by " + (average * 100f).ToString("F1") + "cm on average, " +
                        (run.errorMax * 100f).ToString("F1") + "cm at most, moving at " +
                        (2f * Mathf.PI * FollowRadius / FollowLap).ToString("F1") + "m/s.");
                    return;
                }

                // Position and both velocities are exact for the parametrised circle.
                float w = 2f * Mathf.PI / FollowLap;
                // With w = π rad/s (one 2 s lap), at t = 0.5 the cosine is 0 and the sine is 1.
                // The target is then centre + (0, 0, 0.5) and its velocity is (−1.57, 0, 0), the
                // exact derivative of the position.
                float c = Mathf.Cos(w * t), s = Mathf.Sin(w * t);
                Vector3 target = run.centre + new Vector3(c * FollowRadius, 0f, s * FollowRadius);
                Vector3 targetVelocity = new Vector3(-s * FollowRadius * w, 0f, c * FollowRadius * w);
                // The yaw turns 90° per second, and the angular velocity on the next line is the
                // same rate in rad/s (≈ 1.571 about y), so the two targets agree.
                Quaternion targetRotation = Quaternion.Euler(0f, t * 90f, 0f);
                Vector3 targetAngularVelocity = new Vector3(0f, 90f * Mathf.Deg2Rad, 0f);

                Rigidbody rb = run.body;
                Vector3 position = rb.position;

                // The first 0.5 s is a quarter lap, which gives the drive time to close the
                // roughly 1.12 m starting gap.
                if (t > 0.5f) // let it get there before the error counts
                {
                    // The gap is read before this step's steering, so each sample measures how
                    // well the previous step landed.
                    float error = (position - target).magnitude;
                    run.errorSum += error;
                    run.samples++;
                    if (error > run.errorMax) run.errorMax = error;
                }

                // The body's own rigidbody state serves as the current state, and one fixed step
                // is the horizon the drive aims to close within.
                FollowDrive.Steer(rb, position, rb.rotation, rb.velocity, rb.angularVelocity,
                    target, targetRotation, targetVelocity, targetAngularVelocity, Time.fixedDeltaTime);
            }
            catch (Exception e)
            {
                // Any exception ends the run, so a broken step reports once instead of failing
                // again every tick.
                followRun = null;
                Report("Follow test stopped: " + e.Message);
            }
        }

        /// <summary>
        /// Returns the closest eligible rigidbody to the player within range, or null. Starting the
        /// best distance at range² means only bodies inside the sphere can win.
        /// </summary>
        static Rigidbody NearestProp(float range)
        {
            Vector3 pos = PlayerPosition();
            Collider[] cols;
            try { cols = Physics.OverlapSphere(pos, range); } catch { return null; }

            Rigidbody best = null;
            float bd = range * range;
            // Any rigidbody under the player's rig is part of the player's own body and is skipped
            // below.
            Transform ownBody = PlayerScripts.playerRig ? PlayerScripts.playerRig.transform : null;

            // What we are holding is not a loose prop.
            Rigidbody left = null, right = null;
            // Each hand is looked up separately; if the lookup fails, that hand counts as empty.
            try { left = PlayerScripts.playerLeftHand ? PlayerScripts.GetHeldObject(PlayerScripts.playerLeftHand) : null; } catch { }
            try { right = PlayerScripts.playerRightHand ? PlayerScripts.GetHeldObject(PlayerScripts.playerRightHand) : null; } catch { }

            for (int i = 0; cols != null && i < cols.Length; i++)
            {
                try
                {
                    Rigidbody rb = cols[i] ? cols[i].attachedRigidbody : null;
                    // Kinematic bodies and masses outside 0.05–30 kg are skipped. For example, a
                    // 40 kg crate or a 0.01 kg shard is ignored.
                    if (!rb || rb.isKinematic || rb.mass < 0.05f || rb.mass > 30f) continue;
                    if (rb == left || rb == right || (ownBody && rb.transform.IsChildOf(ownBody))) continue;
                    // NPC bones and other players' representation bodies are driven by other
                    // systems and are not loose props.
                    if (PooleeSyncable.IsNpcBody(rb.transform)) continue;
                    if (HitSourceIsRep(rb)) continue;
                    // Squared distances avoid a square root. A strict less-than keeps the first
                    // body found when two are equally close.
                    float d = (rb.position - pos).sqrMagnitude;
                    if (d < bd) { bd = d; best = rb; }
                }
                catch { }
            }
            return best;
        }

        /// <summary>
        /// If the lookup throws, the body is treated as not a representation and stays eligible.
        /// </summary>
        static bool HitSourceIsRep(Rigidbody rb)
        {
            try { return HitSource.IsRepBody(rb); } catch { return false; }
        }

        // --- NPC follow -----------------------------------------------------

        // Follows a live NPC's bones the way a client's copy does, and compares
        // the two. The NPC is frozen while the bones are driven, because the game
        // is also driving them and each wins a frame, so the check would measure
        // the two systems fighting rather than the drive.
        public static string StartNpcFollowTest()
        {
            if (npcRun != null) return "The NPC follow test is already running.";

            // Refused whenever any remote player is present, so only local code is driving this
            // NPC's bones.
            if (PlayerRepresentation.RemoteCount > 0) return "Run the NPC follow test with nobody else in the lobby.";

            // The NPC must be alive, not frozen, and within 20 m; see NearestBrain.
            AIBrain brain = NearestBrain(20f, true);
            if (brain == null) return "No living, awake NPC within 20m (NPCs At Dummy wakes some).";

            PuppetMaster puppet = brain.puppetMaster;
            BehaviourBaseNav nav = brain.behaviour;
            if (!puppet || nav == null) return "That NPC has no puppet to follow.";

            // Bones keep the puppet's muscle order. Recorded poses are indexed the same way, and
            // index 0 is read as the hips during replay.
            List<Rigidbody> bones = new List<Rigidbody>();
            var muscles = puppet.muscles;
            for (int i = 0; muscles != null && i < muscles.Length; i++)
            {
                Rigidbody rb = muscles[i] != null ? muscles[i].rigidbody : null;
                if (rb) bones.Add(rb);
            }
            if (bones.Count == 0) return "That NPC has no bones to follow.";

            // The run starts in the recording phase with no frames.
            npcRun = new NpcRun { brain = brain, puppet = puppet, nav = nav, bones = bones.ToArray() };
            // 225 steps at 90 Hz is reported as "2.5s".
            return "Recording " + NpcTrace.Name(brain.transform.root.gameObject) + " for " +
                (NpcRecordSteps / 90f).ToString("F1") + "s, then it follows the recording as a client's copy would.";
        }

        static void StepNpc()
        {
            NpcRun run = npcRun;
            try
            {
                // Death or removal ends the run through FinishNpc, which restores the puppet if
                // replay had begun.
                if (!run.brain || run.brain.isDead) { FinishNpc(run, "the NPC died or went away"); return; }

                // Recording stores one pose per fixed step. At the 225th frame, replay begins, and
                // this tick returns without steering.
                if (!run.replaying)
                {
                    run.frames.Add(Capture(run.bones));
                    if (run.frames.Count >= NpcRecordSteps) BeginReplay(run);
                    return;
                }

                // Replay steers toward frames 1 through 224, so it lasts one step less than the
                // recording.
                if (run.step >= run.frames.Count) { FinishNpc(run, null); return; }
                BonePose[] target = run.frames[run.step];
                float dt = Time.fixedDeltaTime;

                for (int i = 0; i < run.bones.Length; i++)
                {
                    Rigidbody rb = run.bones[i];
                    // A missing bone is skipped and adds no sample.
                    if (!rb) continue;
                    Vector3 position = rb.position;

                    // As in the follow test, the gap is taken before steering, so it scores the
                    // previous step.
                    float gap = (position - target[i].position).magnitude;
                    run.errorSum += gap;
                    run.samples++;
                    if (gap > run.errorMax) run.errorMax = gap;

                    // Centimetres of wandering are nothing; what this check hunts
                    // sinks the body until it is on its face.
                    if (i == 0)
                    {
                        // The value is positive when the hips are below where they were recorded.
                        // Only the largest sink is kept; rising is ignored.
                        float drop = target[0].position.y - position.y;
                        if (drop > run.hipsDrop) run.hipsDrop = drop;
                    }

                    FollowDrive.Steer(rb, position, rb.rotation, rb.velocity, rb.angularVelocity,
                        target[i].position, target[i].rotation, target[i].velocity, target[i].angularVelocity, dt);
                }
                run.step++;
            }
            catch (Exception e)
            {
                FinishNpc(run, e.Message);
            }
        }

        /// <summary>
        /// A bone missing at capture leaves its slot as the default BonePose: zero vectors and an
        /// all-zero quaternion.
        /// </summary>
        static BonePose[] Capture(Rigidbody[] bones)
        {
            BonePose[] pose = new BonePose[bones.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                Rigidbody rb = bones[i];
                if (!rb) continue;
                pose[i] = new BonePose { position = rb.position, rotation = rb.rotation, velocity = rb.velocity, angularVelocity = rb.angularVelocity };
            }
            return pose;
        }

        static void BeginReplay(NpcRun run)
        {
            // The current values are saved before being zeroed, so FinishNpc can put them back.
            run.spring = run.puppet.muscleSpring;
            run.damper = run.puppet.muscleDamper;
            run.anchors = run.puppet.updateJointAnchors;
            run.navWasOn = run.nav.enabled;

            // With no spring or damper, the muscles stop pulling toward the animation, and
            // navigation is switched off, so only the follower drive moves the bones.
            run.puppet.muscleSpring = 0f;
            run.puppet.muscleDamper = 0f;
            run.puppet.updateJointAnchors = false;
            run.nav.enabled = false;

            // Start where the recording begins, or the first step is a chase the
            // body could never pass as following.
            BonePose[] start = run.frames[0];
            // The bones are placed exactly on frame 0, velocities included, so replay starts with
            // zero error.
            for (int i = 0; i < run.bones.Length; i++)
            {
                Rigidbody rb = run.bones[i];
                if (!rb) continue;
                rb.position = start[i].position;
                rb.rotation = start[i].rotation;
                rb.velocity = start[i].velocity;
                rb.angularVelocity = start[i].angularVelocity;
            }

            run.replaying = true;
            run.step = 1; // start 1: frame 0 is where we put it
        }

        static void FinishNpc(NpcRun run, string stopped)
        {
            // Cleared first, so the run is never stepped again even if the restore below throws.
            npcRun = null;

            // Restore the puppet: leaving it zeroed leaves the NPC limp for good.
            if (run.replaying)
            {
                try
                {
                    // The puppet may already be destroyed. Navigation is turned back on only if it
                    // was on before replay.
                    if (run.puppet)
                    {
                        run.puppet.muscleSpring = run.spring;
                        run.puppet.muscleDamper = run.damper;
                        run.puppet.updateJointAnchors = run.anchors;
                    }
                    if (run.nav != null && run.navWasOn) run.nav.enabled = true;
                }
                catch { }
            }

            // A stopped run reports its reason only, with no pass or fail.
            if (stopped != null)
            {
                Report("NPC follow test stopped: " + stopped + ".");
                return;
            }

            // To pass, the average gap must be under 5 cm and the hips must sink less than 15 cm.
            // The worst gap is reported but not judged. For example, 3 cm average with a 20 cm hip
            // sink fails.
            float average = run.samples > 0 ? (float)(run.errorSum / run.samples) : 0f;
            bool pass = average < 0.05f && run.hipsDrop < 0.15f;
            Report("NPC follow test " + (pass ? "PASSED" : "FAILED") +
                ": its bones were off by " + (average * 100f).ToString("F1") + "cm on average, " +
                (run.errorMax * 100f).ToString("F1") + "cm at most; its hips sank " +
                (run.hipsDrop * 100f).ToString("F1") + "cm at most.", 7f);
        }

        // --- NPC freeze -------------------------------------------------------

        // Freezes an NPC the way the game does when one rests out of sight, then
        // wakes it. A dead check that took a real freeze for death would only
        // show up live, on a woken enemy nobody can see, so this runs ahead.
        public static string StartFreezeTest()
        {
            if (freezeRun != null) return "The freeze test is already running.";

            AIBrain brain = NearestBrain(20f, true);
            // Uses the same search as the follow test: nearest alive, unfrozen NPC within 20 m.
            if (brain == null || !brain.puppetMaster) return "No living, awake NPC within 20m.";

            // The state is set to Frozen directly; StepFreeze reads the result after the delay.
            freezeRun = new FreezeRun { brain = brain, puppet = brain.puppetMaster, at = Time.time };
            brain.puppetMaster.state = PuppetMaster.State.Frozen;
            return "Freezing " + NpcTrace.Name(brain.transform.root.gameObject) + " as the game does when one rests out of sight.";
        }

        static void StepFreeze()
        {
            FreezeRun run = freezeRun;
            try
            {
                // If the NPC or its puppet is destroyed, the run ends with a report.
                if (!run.brain || !run.puppet) { freezeRun = null; Report("Freeze test stopped: the NPC went away."); return; }
                // Each phase waits 0.5 s of game time after the last phase change, so a full run
                // takes about one second.
                if (Time.time - run.at < 0.5f) return; // give the puppet a moment to settle

                // Phase 0 records whether the puppet really froze and whether the death check
                // reads a frozen NPC as dead. It then unfreezes the NPC and restarts the timer for
                // phase 1.
                if (run.phase == 0)
                {
                    run.frozen = run.puppet.isFrozen;
                    run.deadWhileFrozen = NpcStateSync.IsDead(run.brain);

                    run.puppet.state = PuppetMaster.State.Alive; // unfreeze
                    run.phase = 1;
                    run.at = Time.time;
                    return;
                }

                freezeRun = null;
                // Phase 1 counts the NPC as awake when the puppet reports alive and the sync death
                // check also says not dead.
                bool awake = run.puppet.isAlive && !NpcStateSync.IsDead(run.brain);
                // To pass, all three must hold: it froze, it was not taken for dead while frozen,
                // and it woke.
                bool pass = run.frozen && !run.deadWhileFrozen && awake;
                Report("Freeze test " + (pass ? "PASSED" : "FAILED") +
                    ": frozen " + (run.frozen ? "yes" : "no") +
                    ", taken for dead while frozen " + (run.deadWhileFrozen ? "YES" : "no") +
                    ", awake again " + (awake ? "yes" : "no") + ".");
            }
            catch (Exception e)
            {
                freezeRun = null;
                Report("Freeze test stopped: " + e.Message);
            }
        }

        /// <summary>
        /// Returns the closest NPC within range that the brain and the sync check both see as
        /// alive. When awake is true, frozen ones are skipped too. Distance is measured from the
        /// navigation behaviour's transform if there is one, otherwise from the brain's.
        /// </summary>
        static AIBrain NearestBrain(float range, bool awake)
        {
            AIBrain[] brains;
            // If the search throws, the result is null, the same as finding no NPC.
            try { brains = UnityEngine.Object.FindObjectsOfType<AIBrain>(); } catch { return null; }
            Vector3 pos = PlayerPosition();

            AIBrain best = null;
            float bd = range * range;
            for (int i = 0; brains != null && i < brains.Length; i++)
            {
                AIBrain brain = brains[i];
                try
                {
                    if (!brain || brain.isDead || NpcStateSync.IsDead(brain)) continue;
                    if (awake && NpcStateSync.IsFrozen(brain)) continue;
                    BehaviourBaseNav nav = brain.behaviour;
                    float d = ((nav != null ? nav.transform.position : brain.transform.position) - pos).sqrMagnitude;
                    if (d < bd) { bd = d; best = brain; }
                }
                catch { }
            }
            return best;
        }

        /// <summary>
        /// Counts live synced NPCs that have a brain, and logs each one whose HitRoutingProblem
        /// returns a reason, with its id and name. A failure on one NPC is skipped without stopping
        /// the count.
        /// </summary>
        public static string HitCheck()
        {
            int tested = 0, lost = 0;
            foreach (PooleeSyncable s in PooleeSyncable._PooleeLookup.Values)
            {
                try
                {
                    if (!ObjectSync.Live(s) || s.Brain == null) continue;
                    tested++;
                    string problem = s.HitRoutingProblem();
                    if (problem == null) continue;
                    lost++;
                    EntangleLogger.Log("[SoloTest] #" + s.id + " " + NpcTrace.Name(s.gameObject) + ": " + problem, ConsoleColor.White);
                }
                catch { }
            }

            // When none were tested, the message depends on whether a lobby exists, since only
            // synced NPCs are checked.
            if (tested == 0)
                return SteamIntegration.hasLobby ? "No synced NPCs here yet." : "Start a lobby first: only synced NPCs are checked.";
            return tested + " synced NPC(s): " + (lost == 0 ? "a hit on any of them reaches it." : lost + " would lose hits (details in the log).");
        }

        public static string TurretAndClaw()
        {
            // Both descriptions are joined with a space, logged, and returned together.
            string text = TurretSync.Describe() + " " + BossClawSync.Describe();
            EntangleLogger.Log("[SoloTest] " + text, ConsoleColor.White);
            return text;
        }

        public static string ThunderstoreCheck()
        {
            // Distinguishes a list still loading from one that failed, so the caller knows whether
            // retrying makes sense.
            if (!ThunderstoreIndex.OnlineReady)
                return ThunderstoreIndex.OnlineLoading ? "The Thunderstore list is still loading; try again in a moment." : "The Thunderstore list could not be loaded.";

            int bodies = 0, bodyMatched = 0, items = 0, itemMatched = 0, mods = 0, modMatched = 0;
            ThunderstorePackage package;

            // Player model files are searched recursively under UserData/PlayerModels; each match
            // is logged as author/name/version.
            foreach (string f in Files(Path.Combine(MelonLoader.MelonUtils.UserDataDirectory, "PlayerModels"), "*.body"))
            {
                bodies++;
                if (Thunderstore.TryMatchFile(f, out package)) { bodyMatched++; EntangleLogger.Log("[SoloTest] " + Path.GetFileName(f) + " -> " + package.author + "/" + package.name + "/" + package.version, ConsoleColor.White); }
            }
            foreach (string f in Files(Path.Combine(MelonLoader.MelonUtils.UserDataDirectory, "CustomItems"), "*.melon"))
            {
                items++;
                if (Thunderstore.TryMatchFile(f, out package)) { itemMatched++; EntangleLogger.Log("[SoloTest] " + Path.GetFileName(f) + " -> " + package.author + "/" + package.name + "/" + package.version, ConsoleColor.White); }
            }
            // Mods without a readable name are skipped. The author stays null if reading it
            // throws, and the mod is still matched by name.
            foreach (MelonLoader.MelonMod m in MelonLoader.MelonHandler.Mods)
            {
                string name = null, author = null;
                try { name = m.Info.Name; author = m.Info.Author; } catch { }
                if (string.IsNullOrEmpty(name)) continue;
                mods++;
                if (Thunderstore.TryMatchModName(name, author, out package)) { modMatched++; EntangleLogger.Log("[SoloTest] mod " + name + " -> " + package.author + "/" + package.name + "/" + package.version, ConsoleColor.White); }
                else EntangleLogger.Log("[SoloTest] mod " + name + " by " + author + " is not on Thunderstore under a name we can be sure of", ConsoleColor.White);
            }

            // Each pair reads matched/found, so "items 0/0" means no files were found.
            string text = "Thunderstore: models " + bodyMatched + "/" + bodies + ", items " + itemMatched + "/" + items + ", mods " + modMatched + "/" + mods + " matched. Details in the log.";
            EntangleLogger.Log("[SoloTest] " + text, ConsoleColor.White);
            return text;
        }

        /// <summary>
        /// A missing folder or any listing error gives an empty array, so the caller's counts
        /// simply stay at zero.
        /// </summary>
        static string[] Files(string folder, string pattern)
        {
            try { if (Directory.Exists(folder)) return Directory.GetFiles(folder, pattern, SearchOption.AllDirectories); } catch { }
            return new string[0];
        }

        // The dummy NPCs are sent at. PlayerRepresentation makes it and gives it
        // an enemy target.
        static string EnsureDummy()
        {
            // The dummy is created only when it is missing, then checked again, since creation may
            // fail.
            if (PlayerRepresentation.debugRepresentation == null) PlayerRepresentation.StartRepresentationTest();
            if (PlayerRepresentation.debugRepresentation == null) return "Could not make the dummy.";
            PlayerRepresentation.debugRepresentation.EnsureEnemyTarget();
            return null;
        }

        public static string SendNpcs()
        {
            string error = EnsureDummy();
            if (error != null) return error;
            // Only NPCs within 25 m of the dummy are sent; a count of 0 gets its own message.
            int sent = PlayerRepresentation.SendNpcsAtDummy(25f);
            return sent != 0 ? "Sent " + sent + " NPC(s) at the dummy." : "No living NPCs near the dummy.";
        }

        // Fizzles the nearest dead NPC the way a client's copy does.
        public static string FizzleNearest()
        {
            AIBrain[] brains;
            try { brains = UnityEngine.Object.FindObjectsOfType<AIBrain>(); } catch { return "Could not look for NPCs."; }
            Vector3 pos = PlayerPosition();
            AIBrain best = null;
            // Starting from float.MaxValue puts no range limit on the search: the nearest dead NPC
            // anywhere in the scene is picked.
            float bd = float.MaxValue;
            for (int i = 0; brains != null && i < brains.Length; i++)
            {
                var b = brains[i];
                try
                {
                    if (!b || !NpcStateSync.IsDead(b)) continue;
                    float d = (b.transform.position - pos).sqrMagnitude;
                    if (d < bd) { bd = d; best = b; }
                }
                catch { }
            }
            if (best == null) return "No dead NPCs nearby. Kill one first.";

            Transform t = best.transform;
            // Prefers the pooled object's root transform; the brain's own transform is used if
            // there is none or the lookup throws.
            try { var p = best.GetComponentInParent<Poolee>(); if (p) t = p.transform; } catch { }
            // A false return from FizzleNow is reported as a failure to fizzle.
            if (!CorpseCleanup.FizzleNow(t, true)) return "Could not fizzle " + t.name + ".";
            return "Fizzling " + t.name + " the way a client's copy does.";
        }

        // Restarts the nearest synced NPC the way a client's copy of the host's
        // one is restarted.
        public static string RestartNearestNpc()
        {
            AIBrain[] brains;
            try { brains = UnityEngine.Object.FindObjectsOfType<AIBrain>(); } catch { return "Could not look for NPCs."; }
            Vector3 pos = PlayerPosition();
            PooleeSyncable best = null;
            // Only NPCs within 25 m that resolve to a synced object are considered.
            float bd = 25f * 25f;
            for (int i = 0; brains != null && i < brains.Length; i++)
            {
                try
                {
                    AIBrain b = brains[i];
                    if (!b) continue;
                    PooleeSyncable p = PooleeSyncable.SyncedNpcOf(b.transform);
                    if (p == null) continue;
                    float d = (b.transform.position - pos).sqrMagnitude;
                    if (d < bd) { bd = d; best = p; }
                }
                catch { }
            }
            if (best == null)
                return SteamIntegration.hasLobby ? "No synced NPC within 25m." : "Start a lobby first: only synced NPCs restart this way.";

            // RestartLikeHost is called on the chosen synced object.
            best.RestartLikeHost();
            return "Restarted " + best.gameObject.name + " #" + best.id + " the way a client's copy is.";
        }

        /// <summary>
        /// State of one follow test. The error sum is a double so that hundreds of per-step errors
        /// can be summed without losing small values.
        /// </summary>
        class FollowRun
        {
            public Rigidbody body;
            public Vector3 centre;
            public float start;
            public double errorSum;
            public float errorMax;
            public int samples;
        }

        /// <summary>
        /// State of one NPC test. frames[step] is the pose replay currently aims at; spring,
        /// damper, anchors and navWasOn hold the puppet settings to restore.
        /// </summary>
        class NpcRun
        {
            public AIBrain brain;
            public PuppetMaster puppet;
            public BehaviourBaseNav nav;
            public Rigidbody[] bones;
            public readonly List<BonePose[]> frames = new List<BonePose[]>();
            public bool replaying;
            public int step;
            public float spring, damper;
            public bool anchors, navWasOn;
            public double errorSum;
            public float errorMax;
            public int samples;
            public float hipsDrop;
        }

        /// <summary>
        /// Phase 0 waits to inspect the frozen NPC, phase 1 waits to inspect it awake. at holds the
        /// time of the last phase change.
        /// </summary>
        class FreezeRun
        {
            public AIBrain brain;
            public PuppetMaster puppet;
            public int phase;
            public float at;
            public bool frozen, deadWhileFrozen;
        }

        /// <summary>
        /// One bone's position, rotation and both velocities at one recorded step.
        /// </summary>
        struct BonePose
        {
            public Vector3 position, velocity, angularVelocity;
            public Quaternion rotation;
        }
    }
}
