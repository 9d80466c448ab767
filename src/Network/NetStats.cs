/*
 * Gathers network and frame-timing figures and writes them to the log. Message counts are indexed
 * by the message type byte. They feed a current and a previous one-second window, used in hitch
 * lines, and a ten-second window, used in verbose traffic lines. Tick samples KB/s from the active
 * node's byte counters once a second, rolls the one-second window over, and drives the hitch and
 * periodic reports. BeginFrame closes out the previous frame: it splits its time into phases using
 * the MarkFixed and MarkLateEnd timestamps, and keeps the AddCost totals and body timings for
 * FrameCosts. StateLine summarises what this client holds in the world and also ends each hitch
 * line.
 */
using Entanglement.Objects;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using UnhollowerBaseLib;
using UnityEngine;

namespace Entanglement.Network
{
    public static class NetStats
    {
        /// <summary>
        /// Kilobytes per second over the last sample window, set by Tick.
        /// </summary>
        public static float downKBps;
        public static float upKBps;
        /// <summary>
        /// Each 256-slot array is indexed by the message type byte, so every possible type has a
        /// slot. The second* pair counts the current second and is copied to lastSecond* when Tick
        /// rolls over. The report* arrays cover the ten-second verbose window, with reportBytes
        /// summing the sizes of built messages.
        /// </summary>
        private static readonly int[] secondBuilt = new int[256];
        private static readonly int[] secondRead = new int[256];
        private static readonly int[] lastSecondBuilt = new int[256];
        private static readonly int[] lastSecondRead = new int[256];
        private static readonly int[] reportBuilt = new int[256];
        private static readonly long[] reportBytes = new long[256];
        private static readonly int[] reportRead = new int[256];
        /// <summary>
        /// Scratch buffer returned by Sum and overwritten by the next call, so each result must be
        /// consumed before Sum runs again.
        /// </summary>
        private static readonly int[] summed = new int[256];
        private static float nextSample;
        private static string[] typeNames;

        // Time spent in our own synced bodies and in named pieces of our code, per frame.
        public static long bodyTicks;
        public static int bodySteps;
        private static long lastBodyTicks;
        private static int lastBodySteps;
        private static int lastQuietSkips;
        private static Dictionary<string, long> frameCost = new Dictionary<string, long>();
        private static Dictionary<string, long> lastFrameCost = new Dictionary<string, long>();
        private static long heapUsed;
        private static long lastHeapFreed;

        // Timestamps used to split a frame into physics, scripts and render/wait.
        private static long fixedStart;
        private static long updateStart;
        private static long lateEnd;
        private static int fixedSteps;
        private static long lastPhysics;
        private static long lastScripts;
        private static long lastRender;
        private static int lastFixedSteps;

        // A frame longer than this in a lobby is logged, at most one line every two seconds; after 200 such lines, at most one
        // every thirty seconds unless the frame took half a second or more.
        private const float HitchSeconds = 0.1f;
        private static float nextHitchLog;
        private static int hitchLogs;
        private static float nextTraffic;
        private static float nextState;

        public static void Tick()
        {
            var node = Node.activeNode;
            // Without an active node nothing is sampled, and hitch and traffic reports stop too.
            if (node == null)
                return;
            float now = Time.unscaledTime;
            WatchHitches(now);
            Report(now);
            if (now < nextSample)
                return;
            // Divides by the real time since the last sample: with nextSample 10 and now 10.3,
            // elapsed is 1.3 s. The very first sample, while nextSample is still 0, assumes one
            // second.
            float elapsed = nextSample > 0f ? 1f + (now - nextSample) : 1f;
            nextSample = now + 1f;
            downKBps = node.recievedByteCount / 1024f / elapsed;
            upKBps = node.sentByteCount / 1024f / elapsed;
            // Resetting the node's byte counters here means the next sample counts only bytes from
            // this point on.
            node.recievedByteCount = 0;
            node.sentByteCount = 0;
            // The counts are copied before clearing so hitch lines can still see the full previous
            // second.
            Array.Copy(secondBuilt, lastSecondBuilt, 256);
            Array.Copy(secondRead, lastSecondRead, 256);
            Array.Clear(secondBuilt, 0, 256);
            Array.Clear(secondRead, 0, 256);
        }

        public static void CountBuilt(byte type, int bytes)
        {
            secondBuilt[type]++;
            reportBuilt[type]++;
            reportBytes[type] += bytes;
        }

        public static void CountRead(byte type)
        {
            secondRead[type]++;
            reportRead[type]++;
        }

        private static string TypeName(int type)
        {
            if (typeNames == null)
            {
                typeNames = new string[256];
                try
                {
                    // Reflects the public static byte fields; if two constants share a value, the
                    // first one returned keeps the slot. A reflection failure leaves the table
                    // partly or wholly empty and it is not retried. Unnamed types then print as
                    // '#' plus their number, for example #42.
                    foreach (var field in typeof(BuiltInMessageType).GetFields(BindingFlags.Static | BindingFlags.Public))
                        if (field.FieldType == typeof(byte))
                        {
                            byte value = (byte)field.GetValue(null);
                            if (typeNames[value] == null) typeNames[value] = field.Name;
                        }
                }
                catch { }
            }
            return typeNames[type] ?? '#' + type.ToString();
        }

        private static string Top(int[] counts, long[] bytes, int max)
        {
            // Lists types with nonzero counts, busiest first; with ten types and max 5 the string
            // ends in ", +5 more". Passing null for bytes leaves out the KB figure.
            var used = new List<int>();
            for (int i = 0; i < 256; i++)
                if (counts[i] > 0) used.Add(i);
            if (used.Count == 0) return "nothing";
            used.Sort((a, b) => counts[b].CompareTo(counts[a]));
            var result = new System.Text.StringBuilder();
            for (int i = 0; i < used.Count && i < max; i++)
            {
                if (i > 0) result.Append(", ");
                int type = used[i];
                result.Append(TypeName(type)).Append(" x").Append(counts[type]);
                if (bytes != null) result.Append(" (").Append((bytes[type] / 1024f).ToString("F1")).Append("KB)");
            }
            if (used.Count > max) result.Append(", +").Append(used.Count - max).Append(" more");
            return result.ToString();
        }

        public static void AddCost(string name, long ticks)
        {
            long current;
            // TryGetValue leaves current at 0 for a name not yet seen this frame, so the first
            // cost simply starts the total.
            frameCost.TryGetValue(name, out current);
            frameCost[name] = current + ticks;
        }

        public static int FixedStepsThisFrame => lastFixedSteps;

        public static void MarkFixed()
        {
            // Only the first fixed step of a frame records a timestamp; the count is reset in
            // SplitPhases.
            if (fixedSteps++ == 0) fixedStart = Stopwatch.GetTimestamp();
        }

        public static void MarkLateEnd() { lateEnd = Stopwatch.GetTimestamp(); }

        // Splits the previous frame at the first fixed step and the late-update mark into scripts, render/wait and physics.
        private static void SplitPhases(long now)
        {
            // The split reads the frame as BeginFrame, then scripts up to MarkLateEnd, then
            // render/wait, then fixed steps until the next BeginFrame. Example: updateStart 0,
            // lateEnd 5 ms, first fixed step 12 ms and now 20 ms give scripts 5, render/wait 7 and
            // physics 8. With no fixed steps the render span runs to now; a missing or
            // out-of-order mark gives 0 rather than a negative span.
            long fixedAt = fixedSteps > 0 ? fixedStart : now;
            lastScripts = updateStart > 0 && lateEnd > updateStart ? lateEnd - updateStart : 0;
            lastRender = lateEnd > 0 && fixedAt > lateEnd ? fixedAt - lateEnd : 0;
            lastPhysics = fixedSteps > 0 ? now - fixedStart : 0;
            lastFixedSteps = fixedSteps;
            fixedSteps = 0;
            updateStart = now;
        }

        public static void BeginFrame()
        {
            SplitPhases(Stopwatch.GetTimestamp());
            // Swapping the two dictionaries keeps the finished frame's costs for FrameCosts
            // without allocating a new dictionary each frame.
            var counted = lastFrameCost;
            lastFrameCost = frameCost;
            frameCost = counted;
            frameCost.Clear();
            lastBodyTicks = bodyTicks;
            lastBodySteps = bodySteps;
            // TransformSyncable's skip counter is read and reset here, so it counts per frame.
            lastQuietSkips = TransformSyncable.quietSkips;
            TransformSyncable.quietSkips = 0;
            bodyTicks = 0;
            bodySteps = 0;
            try
            {
                // If the IL2CPP call throws, no GC is reported for this frame and the previous
                // heap figure is kept.
                long used = IL2CPP.il2cpp_gc_get_used_size();
                // Not the amount freed this frame - a GC during the frame only lowers what's left at the end - but a collection that
                // ran at all leaves the heap visibly lower.
                lastHeapFreed = heapUsed > used ? heapUsed - used : 0;
                heapUsed = used;
            }
            catch { lastHeapFreed = 0; }
        }

        /// <summary>
        /// Converts Stopwatch ticks to milliseconds; at a frequency of 10,000,000, 25,000 ticks is
        /// 2.5 ms.
        /// </summary>
        private static double Ms(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;

        private static string FrameCosts()
        {
            var result = new System.Text.StringBuilder();
            // Only the three costliest names of the finished frame are shown; List.Sort is
            // unstable, so equal costs have no fixed order.
            var ours = new List<KeyValuePair<string, long>>(lastFrameCost);
            ours.Sort((a, b) => b.Value.CompareTo(a.Value));
            result.Append("Slowest of ours:");
            for (int i = 0; i < ours.Count && i < 3; i++)
                result.Append(i == 0 ? " " : ", ").Append(ours[i].Key).Append(' ').Append(Ms(ours[i].Value).ToString("F1")).Append("ms");
            result.Append(". Synced bodies ").Append(Ms(lastBodyTicks).ToString("F1")).Append("ms over ")
                .Append(lastBodySteps).Append(" steps (").Append(lastQuietSkips).Append(" of them skipped at rest)");
            result.Append(". Phases: physics ").Append(Ms(lastPhysics).ToString("F0")).Append("ms (").Append(lastFixedSteps)
                .Append(" steps of ").Append((Time.fixedDeltaTime * 1000f).ToString("F1")).Append("ms, cap ")
                .Append((Time.maximumDeltaTime * 1000f).ToString("F0")).Append("ms), scripts ").Append(Ms(lastScripts).ToString("F0"))
                .Append("ms, render/wait ").Append(Ms(lastRender).ToString("F0")).Append("ms");
            // Heap drops of 1 MB or less count as noise; the MB figure is truncated, so 3.9 MB
            // prints as 3.
            if (lastHeapFreed > 1048576)
                result.Append(". The game's GC ran (freed ").Append(lastHeapFreed / 1048576).Append("MB)"); 
            return result.ToString();
        }

        // Long frames during a lobby are logged with what was sent and received just before them.
        private static void WatchHitches(float now)
        {
            if (!SteamIntegration.hasLobby || SceneLoader.loading)
                return;
            // unscaledDeltaTime is the length of the frame that just ended, unaffected by time
            // scale.
            float hitch = Time.unscaledDeltaTime;
            if (hitch < HitchSeconds || now < nextHitchLog)
                return;
            hitchLogs++;
            // Every two seconds at most; after 200 lines every thirty seconds, unless the frame was over half a second long.
            nextHitchLog = now + (hitchLogs > 200 && hitch < 0.5f ? 30f : 2f);
            // Adding the finished second to the partial current one covers one to two seconds of
            // traffic before the long frame. Each Top call consumes the shared Sum buffer before
            // the next Sum runs, because concatenation evaluates left to right.
            EntangleLogger.Log("[Perf] A frame took " + (hitch * 1000f).ToString("F0") + "ms. " + FrameCosts()
                + ". Sent in the second before: " + Top(Sum(lastSecondBuilt, secondBuilt), null, 5)
                + ". Received: " + Top(Sum(lastSecondRead, secondRead), null, 5) + ". " + StateLine());
        }

        private static int[] Sum(int[] a, int[] b)
        {
            for (int i = 0; i < 256; i++) 
                summed[i] = a[i] + b[i];
            return summed;
        }

        private static void Report(float now)
        {
            // Traffic and state lines are only written in verbose mode; otherwise the counters are cleared so nothing carries over.
            if (!EntangleLogger.verbose)
            {
                // Pushing the deadlines forward means that turning verbose on gives a full, fresh
                // window before the first traffic or state line.
                nextTraffic = now + 10f;
                nextState = now + 30f;
                Array.Clear(reportBuilt, 0, 256);
                Array.Clear(reportBytes, 0, 256);
                Array.Clear(reportRead, 0, 256);
                return;
            }
            if (now >= nextTraffic)
            {
                nextTraffic = now + 10f;
                EntangleLogger.Debug("[Net] Last 10s sent: " + Top(reportBuilt, reportBytes, 8) + ". Received: " + Top(reportRead, null, 8));
                Array.Clear(reportBuilt, 0, 256);
                Array.Clear(reportBytes, 0, 256);
                Array.Clear(reportRead, 0, 256);
            }
            // A mismatch between these counts and what the other clients see is how a missed broadcast shows up.
            if (now >= nextState)
            {
                nextState = now + 30f;
                EntangleLogger.Debug("[State] " + StateLine());
            }
        }

        // What this client believes is in the world; caught so it can never throw.
        public static string StateLine()
        {
            try
            {
                int awaiting = 0;
                // Counts the non-null queue entries as ids still waiting.
                for (int i = 0; i < ObjectSync.queuedSyncs.Count; i++)
                    if (ObjectSync.queuedSyncs[i] != null) awaiting++;
                PooleeSyncable.CountNpcs(out int hosted, out int followed);
                int awake = 0, awakeFollowed = 0;
                foreach (var synced in ObjectSync.syncedObjects.Values)
                {
                    var transformSync = synced as TransformSyncable;
                    // Only bodies with a live, non-kinematic, awake Rigidbody count as awake; the
                    // bool test on rb also catches a destroyed Unity object.
                    if (transformSync == null || !transformSync.rb || transformSync.rb.isKinematic || transformSync.rb.IsSleeping()) continue;
                    awake++;
                    if (!transformSync.IsOwner()) awakeFollowed++;
                }
                // Clamping smoothDeltaTime to at least 1 ms avoids division by zero and caps the
                // shown fps at 1000.
                return "Synced bodies " + ObjectSync.syncedObjects.Count + " (awake " + awake + ", " + awakeFollowed + " of them followed), spawned objects "
                    + PooleeSyncable._PooleeLookup.Count + ", NPCs run here " + hosted + " / followed " + followed
                    + ", ids waiting " + awaiting + ", scene events retrying " + SceneEventSync.RetriesPending
                    + ", " + (1f / Mathf.Max(0.001f, Time.smoothDeltaTime)).ToString("F0") + " fps";
            }
            catch (Exception e) { return "state unavailable: " + e.Message; }
        }
    }
}
