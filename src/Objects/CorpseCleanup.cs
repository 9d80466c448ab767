using System;
using System.Collections;
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using StressLevelZero.AI;
using StressLevelZero.Pool;
using StressLevelZero.Zones;
using PuppetMasta;
using Entanglement.Network;

namespace Entanglement.Objects
{
    // Bodies must not pile up. Every game runs this for itself. It looks for dead NPCs every couple of
    // seconds, reports the deaths it finds to the lobby and keeps at most `MaxCorpses` bodies. Past that,
    // the oldest ones fizzle out with the game's own death flicker, reddened, and then go back to their pool.
    //
    // A body whose fizzle the host's game runs is left to the host and does not count toward the cap here.
    // A body another player's game took away is fizzled through `FizzleNow`.
    public static class CorpseCleanup
    {
        public const int MaxCorpses = 15;

        private const float Duration = 1.6f;
        private const float FollowDuration = 1.4f;

        private static readonly List<Corpse> corpses = new List<Corpse>();
        private static readonly HashSet<int> deathSent = new HashSet<int>();
        private static readonly Dictionary<int, float> aliveSince = new Dictionary<int, float>();
        private static readonly HashSet<int> leftAlone = new HashSet<int>();
        private static readonly Dictionary<int, bool> pooledBrain = new Dictionary<int, bool>();
        /// <summary>
        /// Starts far in the past so the first SceneBrains call always searches.
        /// </summary>
        private static float sceneBrainsAt = -999.0f;

        // The game's own death flicker, borrowed from the first Omniwheel that carries one.
        private static AnimationCurve flickerCurve;

        private class Corpse { public int id; public AIBrain brain; public ZoneTracker[] trackers; public Transform root; public float diedAt; public bool fizzling; public bool omni;
        // The body was taken away by another player's game rather than died here.
        public bool followsHost;
        // -1 until first looked up, then 1 if the host's game runs this body's fizzle and 0 if not.
        public int hostRun = -1; }

        private class Saved
        {
            public Renderer[] renderers;
            public bool[] rendererEnabled;
            public Material[][] materials;
            public Collider[] colliders;
            public bool[] colliderEnabled;
        }

        private static int generation;
        private static float nextScan;
        const float MinLifeToFizzle = 2.0f;
        const float PlacedSettleTime = 8.0f;
        const float ScanEvery = 2.0f;
        private static float nextSceneScan;
        const float SceneScanEvery = 30.0f;
        private static AIBrain[] sceneBrains;

        public static void Clear()
        {
            // Bumping the generation makes every running Flicker coroutine see a mismatch on its
            // next frame and undo itself.
            generation++;
            sceneBrains = null;
            corpses.Clear();
            aliveSince.Clear();
            leftAlone.Clear();
            deathSent.Clear();
            pooledBrain.Clear();
        }

        public static void ForgetDeath(AIBrain brain)
        {
            try
            {
                int id = brain.GetInstanceID();
                deathSent.Remove(id); leftAlone.Remove(id); aliveSince.Remove(id);
            }
            catch { }
        }

        public static void NoteDeathSent(AIBrain brain)
        {
            try { deathSent.Add(brain.GetInstanceID()); }
            catch { }
        }

        // Sends the NpcDeath for a body the scan found dead, once per brain, and only for bodies this game owns.
        private static void ReportDeath(AIBrain brain, bool pooledOnly = false)
        {
            if (!SteamIntegration.hasLobby) return;
            try
            {
                int id = brain.GetInstanceID();
                if (deathSent.Contains(id)) return;

                PooleeSyncable subject = SceneEventSync.FindPooleeSyncable(brain.transform);
                if (subject == null)
                {
                    // A pooled body without a syncable is not ours to report.
                    if (pooledOnly || brain.GetComponentInParent<Poolee>()) return;
                }
                else
                {
                    // In the synced-state path, a path-addressed body's death is not reported from
                    // here.
                    if (pooledOnly && subject.pathAddressed) return;
                    // Where the body belongs to another player, its death is theirs to send.
                    if (subject.CurrentOwner() != SteamIntegration.currentUserId) return;
                    if (subject.StaleDeath) return;
                }


                // Added before MarkEvent so the brain counts as sent even when the event was
                // already marked elsewhere.
                deathSent.Add(id);
                if (!SceneEventSync.MarkEvent(SceneEventSync.EventKey(id, SceneEventType.NpcDeath))) return;

                SceneEventSync.SendEvent(SceneEventType.NpcDeath, brain.transform,
                    subject != null ? subject.id : (ushort)0, true, null);
                NpcTrace.Log("death of " + brain.name + (subject != null ? " #" + subject.id : "") + " sent by the corpse scan");
            }
            catch { }
        }

        // Whether a brain sits under a Poolee, looked up once per brain.
        private static bool Pooled(AIBrain brain, int id)
        {
            bool pooled;
            if (pooledBrain.TryGetValue(id, out pooled)) return pooled;

            try { pooled = brain.GetComponentInParent<Poolee>() != null; }
            catch { return false; }

            pooledBrain[id] = pooled;
            return pooled;
        }

        // Records when a brain was first seen alive. A brain that is not pooled only counts once the scene
        // has been ready for a while.
        public static void MarkAlive(AIBrain brain)
        {
            try
            {
                int id = brain.GetInstanceID();
                if (aliveSince.ContainsKey(id)) return;

                // Unpooled brains seen in the first 8 seconds after the scene became ready are not
                // recorded, so bodies placed dead with the level are not taken as having lived
                // here.
                if (!Pooled(brain, id) && SceneEventSync.SinceReady < PlacedSettleTime) return;

                aliveSince[id] = Time.time;
            }
            catch { }
        }

        private static bool LivedHere(AIBrain brain)
        {
            float since;
            // A brain must have been seen alive at least MinLifeToFizzle seconds to be cleaned up
            // here.
            return aliveSince.TryGetValue(brain.GetInstanceID(), out since) && Time.time - since >= MinLifeToFizzle;
        }

        // Takes on a dead body to watch, once.
        public static void Register(AIBrain brain)
        {
            if (brain == null) return;
            // Bodies never seen alive here are noted once in leftAlone and never fizzled by the
            // cap.
            if (!LivedHere(brain))
            {
                if (leftAlone.Add(brain.GetInstanceID()))
                {
                    Transform loneBody = Body(brain);
                    NpcTrace.Log("corpse " + (loneBody ? loneBody.name : "?") + " left alone, it was never alive here");
                }
                return;
            }
            // The entry is dropped so a later respawn of the same brain starts a fresh lifetime.
            aliveSince.Remove(brain.GetInstanceID());

            Transform root = Body(brain);
            if (!root) return;

            // Keyed by the body root, not the brain, so one body is never registered twice.
            int id = root.GetInstanceID();
            for (int i = 0; i < corpses.Count; i++)
                if (corpses[i].id == id) return;

            bool omni = false;
            try
            {
                BehaviourOmniwheel wheel = root.GetComponentInChildren<BehaviourOmniwheel>(true);
                omni = wheel != null;

                // Borrow the game's own death flicker the first time a body carries one.
                if (flickerCurve == null && wheel != null && wheel.deathFlicker != null) flickerCurve = wheel.deathFlicker;
            }
            catch { }

            Corpse corpse = new Corpse();
            corpse.id = id;
            corpse.brain = brain;
            corpse.root = root;
            try
            {
                // Only active trackers are turned off; RestoreTrackers turns exactly these back
                // on.
                corpse.trackers = root.GetComponentsInChildren<ZoneTracker>(false);
                for (int z = 0; z < corpse.trackers.Length; z++)
                    if (corpse.trackers[z]) corpse.trackers[z].enabled = false;
            }
            catch { corpse.trackers = null; }
            corpse.diedAt = Time.time;
            corpse.omni = omni;

            corpses.Add(corpse);
            NpcTrace.Log("corpse " + root.name + " registered, " + corpses.Count + " bodies now");

            Trim();
        }

        // All brains in the scene, searched again only when the last search is older than `maxAge`.
        public static AIBrain[] SceneBrains(float maxAge)
        {
            float now = Time.realtimeSinceStartup;
            if (sceneBrains == null || now - sceneBrainsAt > maxAge)
            {
                try { sceneBrains = UnityEngine.Object.FindObjectsOfType<AIBrain>(); }
                catch { sceneBrains = null; }
                sceneBrainsAt = now;
            }
            return sceneBrains;
        }

        public static void Tick()
        {
            if (Time.unscaledTime >= nextScan)
            {
                nextScan = Time.unscaledTime + ScanEvery;

                // Outside a lobby every scan looks at all brains in the scene. In one, the full scene pass runs
                // less often and the synced poolees are checked in between.
                bool scene = !SteamIntegration.hasLobby || Time.unscaledTime >= nextSceneScan;
                // The next full scene pass is pushed out 30 seconds; outside a lobby that time is
                // ignored.
                if (scene) nextSceneScan = Time.unscaledTime + SceneScanEvery;

                ScanDead(scene);
            }

            if (corpses.Count == 0) return;

            Prune();
            Trim();
        }

        private static void ScanDead(bool scene)
        {
            if (scene)
            {
                try
                {
                    // Reuses a scene search done within the last 3 seconds.
                    AIBrain[] brains = SceneBrains(3.0f);
                    for (int i = 0; brains != null && i < brains.Length; i++) Check(brains[i]);
                }
                catch { }
                return;
            }

            // Between full passes, only live, active synced poolees are checked.
            foreach (PooleeSyncable pooleeSyncable in PooleeSyncable._PooleeLookup.Values)
            {
                try
                {
                    if (ObjectSync.Live(pooleeSyncable) && pooleeSyncable.gameObject.activeInHierarchy) Check(pooleeSyncable.Brain);
                }
                catch { }
            }
        }
        private static void Check(AIBrain brain)
        {
            if (!brain) return;
            try
            {
                if (brain.isDead)
                {
                    ReportDeath(brain);
                    Register(brain);
                    return;
                }

                // A synced NPC may be dead by its synced state before its brain says so.
                if (NpcStateSync.IsDead(brain))
                {
                    ReportDeath(brain, pooledOnly: true);
                    Register(brain);
                    return;
                }

                MarkAlive(brain);
                // A brain seen alive again may report its next death.
                deathSent.Remove(brain.GetInstanceID());
            }
            catch { }
        }

        // The transform that stands for the whole body: its Poolee, else its puppet master, else the brain itself.
        private static Transform Body(AIBrain brain)
        {
            try
            {
                Poolee poolee = brain.GetComponentInParent<Poolee>();
                if (poolee) return poolee.transform;

                if (brain.puppetMaster) return brain.puppetMaster.transform;

                return brain.transform;
            }
            catch { return null; }
        }
        private static void Trim()
        {
            Prune();
            SortOldestFirst();

            int dead = 0;
            // Bodies already fizzling or run by the host do not count toward the cap.
            for (int i = 0; i < corpses.Count; i++) if (!corpses[i].fizzling && !HostRuns(corpses[i])) dead++;

            // Zero or negative means the cap is not reached and nothing is cut; with 18 counted
            // bodies, the three oldest start fizzling.
            int toCut = dead - MaxCorpses;
            for (int i = 0; i < corpses.Count && toCut > 0; i++)
            {
                Corpse corpse = corpses[i];
                if (corpse.fizzling || HostRuns(corpse)) continue;

                toCut--;
                StartFizzle(corpse, "more than " + MaxCorpses + " bodies");
            }
        }

        private static void Prune()
        {
            for (int i = corpses.Count - 1; i >= 0; i--)
            {
                Corpse corpse = corpses[i];
                if (!Alive(corpse))
                {
                    // The game taking a body back before its fizzle is worth a trace.
                    try
                    {
                        // An inactive root on a body not yet fizzling means the game took it back
                        // on its own.
                        if (!corpse.fizzling && corpse.root && !corpse.root.gameObject.activeInHierarchy)
                            NpcTrace.Log("corpse " + corpse.root.name + " was taken by the game before its fizzle, dead " + (Time.time - corpse.diedAt).ToString("F0") + "s");
                    }
                    catch { }
                    RestoreTrackers(corpse);
                    corpses.RemoveAt(i);
                }
            }
        }
        private static void RestoreTrackers(Corpse corpse)
        {
            if (corpse == null || corpse.trackers == null) return;
            for (int i = 0; i < corpse.trackers.Length; i++)
            {
                try { if (corpse.trackers[i]) corpse.trackers[i].enabled = true; }
                catch { }
            }
            corpse.trackers = null;
        }

        private static bool Alive(Corpse corpse)
        {
            if (corpse == null || !corpse.root) return false;

            // A body that has begun fizzling stays tracked; any other one only while it is still dead.
            if (!corpse.fizzling && !StillDead(corpse)) return false;

            // A body whose root went inactive is gone.
            try { return corpse.root.gameObject.activeInHierarchy; }
            catch { return false; }
        }

        private static void SortOldestFirst()
        {
            // A simple exchange sort; the list stays small because of the cap.
            for (int i = 0; i < corpses.Count; i++)
                for (int j = i + 1; j < corpses.Count; j++)
                    if (corpses[j].diedAt < corpses[i].diedAt)
                    {
                        Corpse swap = corpses[i]; corpses[i] = corpses[j]; corpses[j] = swap;
                    }
        }
        private static Saved Capture(Transform root)
        {
            var saved = new Saved();
            try
            {
                saved.renderers = root.GetComponentsInChildren<Renderer>(true);
                saved.rendererEnabled = new bool[saved.renderers.Length];
                saved.materials = new Material[saved.renderers.Length][];

                for (int i = 0; i < saved.renderers.Length; i++)
                {
                    Renderer renderer = saved.renderers[i];
                    if (!renderer) continue;

                    // Kept so a fizzle cut short can put each renderer back as it was.
                    saved.rendererEnabled[i] = renderer.enabled;
                    // Shared materials are saved so Restore puts back the originals instead of the
                    // tinted copies.
                    saved.materials[i] = renderer.sharedMaterials;
                }

                saved.colliders = root.GetComponentsInChildren<Collider>(true);
                saved.colliderEnabled = new bool[saved.colliders.Length];
                for (int i = 0; i < saved.colliders.Length; i++)
                    if (saved.colliders[i]) saved.colliderEnabled[i] = saved.colliders[i].enabled;
            }
            catch { }
            return saved;
        }
        private static void Restore(Saved saved)
        {
            if (saved == null) return;
            try
            {
                if (saved.renderers != null)
                {
                    for (int i = 0; i < saved.renderers.Length; i++)
                    {
                        Renderer renderer = saved.renderers[i];
                        if (!renderer) continue;

                        try
                        {
                            if (saved.materials[i] != null) renderer.sharedMaterials = saved.materials[i];
                            renderer.enabled = saved.rendererEnabled[i];
                        }
                        catch { }
                }
                }

                if (saved.colliders != null)
                {
                    for (int i = 0; i < saved.colliders.Length; i++)
                    {
                        try { if (saved.colliders[i]) saved.colliders[i].enabled = saved.colliderEnabled[i]; }
                        catch { }
                    }
                }
            }
            catch { }
        }

        // On a client, whether the host's game runs this body's fizzle, looked up once per body.
        private static bool HostRuns(Corpse corpse)
        {
            // The host and a game outside a lobby always run their own fizzles.
            if (!SteamIntegration.hasLobby || Node.isServer) return false;

            if (corpse.hostRun < 0)
            {
                // Set to 0 before the lookup so a throwing lookup is not repeated.
                corpse.hostRun = 0;
                try
                {
                    PooleeSyncable syncable = corpse.root ? SceneEventSync.FindPooleeSyncable(corpse.root) : null;
                    // A syncable with a network id or a path address means the host's game runs
                    // the fizzle for this body.
                    if (syncable != null && (syncable.id != 0 || syncable.pathAddressed)) corpse.hostRun = 1;
                }
                catch { }
            }
            return corpse.hostRun == 1;
        }

        // The host tells the other games that a synced body is fizzling.
        private static void Announce(Corpse corpse)
        {
            if (!SteamIntegration.hasLobby || !Node.isServer || !corpse.root) return;
            try
            {
                PooleeSyncable syncable = SceneEventSync.FindPooleeSyncable(corpse.root);
                // Bodies with neither an id nor a path address are local and not announced.
                if (syncable == null || (syncable.id == 0 && !syncable.pathAddressed)) return;

                SceneEventSync.SendEvent(SceneEventType.NpcFizzle, syncable.transform, syncable.id, false, null);
            }
            catch { }
        }

        private static bool StillDead(Corpse corpse)
        {
            // A body taken away by the host's game is treated as dead whatever its local state
            // says.
            if (corpse.followsHost) return true;
            try { return corpse.brain && NpcStateSync.IsDead(corpse.brain); }
            catch { return false; }
        }

        private static void StartFizzle(Corpse corpse, string why)
        {
            if (corpse.fizzling) return;
            corpse.fizzling = true;

            NpcTrace.Log("corpse " + (corpse.root ? corpse.root.name : "?") + " fizzling, dead " + (Time.time - corpse.diedAt).ToString("F0") + "s (" + why + ")");
            Announce(corpse);
            MelonCoroutines.Start(Flicker(corpse, generation));
        }

        // Fizzles the oldest body that belongs to the given pool, so the pool gets room back.
        public static bool FizzleOldestOf(StressLevelZero.Pool.Pool pool)
        {
            if (!pool) return false;

            Prune();
            SortOldestFirst();

            for (int i = 0; i < corpses.Count; i++)
            {
                Corpse corpse = corpses[i];
                if (corpse.fizzling || !corpse.root) continue;

                try
                {
                    Poolee poolee = corpse.root.GetComponent<Poolee>();
                    if (!poolee || poolee.pool != pool) continue;
                }
                catch { continue; }

                StartFizzle(corpse, "its pool needs room");
                return true;
            }
            return false;
        }

        // Fizzles a body that another player's game took away, registering it first if it is not watched yet.
        public static bool FizzleNow(Transform root, bool fromHost = false)
        {
            if (!root) return false;

            AIBrain brain;
            try { brain = root.GetComponentInChildren<AIBrain>(true); }
            catch { return false; }
            if (!brain) return false;

            // A call not from the host only acts on a body already dead by its synced state.
            if (!fromHost && !NpcStateSync.IsDead(brain)) return false;

            Transform body = Body(brain);
            if (!body) return false;

            int id = body.GetInstanceID();
            for (int i = 0; i < corpses.Count; i++)
            {
                if (corpses[i].id == id)
                {
                    // An already watched body takes on the caller's followsHost before its fizzle
                    // starts.
                    corpses[i].followsHost = fromHost;
                    StartFizzle(corpses[i], "taken away by another player's game");
                    return true;
                }
            }

            // Outside the host's instruction, an unwatched body is only fizzled if it lived here
            // long enough.
            if (!fromHost && !LivedHere(brain)) return false;

            Corpse corpse = new Corpse { id = id, brain = brain, root = body, diedAt = Time.time, followsHost = fromHost };
            try
            {
                // The implicit bool conversion of the Unity object decides whether the body has an
                // Omniwheel.
                corpse.omni = body.GetComponentInChildren<BehaviourOmniwheel>(true);
                corpse.trackers = body.GetComponentsInChildren<ZoneTracker>(false);
                for (int z = 0; z < corpse.trackers.Length; z++)
                    if (corpse.trackers[z]) corpse.trackers[z].enabled = false;
            }
            catch { }

            corpses.Add(corpse);
            StartFizzle(corpse, "taken away by another player's game");
            return true;
        }

        public static bool IsFizzling(Transform root)
        {
            if (!root) return false;
            for (int i = 0; i < corpses.Count; i++)
            {
                try { if (corpses[i].fizzling && corpses[i].root == root) return true; }
                catch { }
            }
            return false;
        }

        private static bool StillOut(Transform root)
        {
            try { return root && root.gameObject.activeInHierarchy; }
            catch { return false; }
        }

        // The renderer's own material instances, made once per renderer so they can be tinted.
        private static Material[] Tinted(Renderer renderer, Material[][] tinted, int index)
        {
            Material[] materials = tinted[index];
            if (materials == null)
            {
                // Reading renderer.materials makes per-renderer copies; these are the ones later
                // destroyed by ReleaseTinted.
                materials = renderer.materials;
                tinted[index] = materials;
            }
            return materials;
        }

        // Destroys the tinted instances, leaving any material that was the renderer's original.
        private static void ReleaseTinted(Material[][] tinted, Saved saved)
        {
            if (tinted == null) return;
            for (int i = 0; i < tinted.Length; i++)
            {
                Material[] materials = tinted[i];
                if (materials == null) continue;

                Material[] originals = saved != null && saved.materials != null && i < saved.materials.Length ? saved.materials[i] : null;
                for (int j = 0; j < materials.Length; j++)
                {
                    try
                    {
                        Material material = materials[j];
                        // Originals are skipped so shared materials stay alive for other objects.
                        if (!material || IsOriginal(material, originals)) continue;
                        UnityEngine.Object.Destroy(material);
                    }
                    catch { }
                }
                tinted[i] = null;
            }
        }

        private static bool IsOriginal(Material material, Material[] originals)
        {
            if (originals == null) return false;
            for (int i = 0; i < originals.Length; i++)
                if (originals[i] == material) return true;
            return false;
        }

        // Plays the death flicker over the body, reddened, then hands it back to its pool or turns it off.
        // Anything that brings the body back or takes it away midway puts it back as it was.
        private static IEnumerator Flicker(Corpse corpse, int gen)
        {
            Transform root = corpse.root;
            CacheCurve();

            // A body already destroyed or no longer dead at the start is simply forgotten.
            if (!root || !StillDead(corpse))
            {
                corpses.Remove(corpse);
                yield break;
            }

            Saved saved = Capture(root);
            try
            {
                if (saved.colliders != null)
                    for (int i = 0; i < saved.colliders.Length; i++)
                        if (saved.colliders[i]) saved.colliders[i].enabled = false;
            }
            catch { }

            Renderer[] renderers = saved.renderers;
            // One slot per renderer, filled lazily only for renderers that are visible on some
            // frame.
            Material[][] tinted = new Material[renderers != null ? renderers.Length : 0][];
            // A fizzle following the host's game is 0.2 seconds shorter.
            float duration = corpse.followsHost ? FollowDuration : Duration;
            float time = 0f;

            while (time < duration)
            {
                // Each frame the fizzle is dropped and the body put back as it was if the scene
                // was cleared, the body destroyed, brought back to life or taken away midway.
                if (gen != generation || !root || !StillDead(corpse) || !StillOut(root))
                {
                    Restore(saved);
                    ReleaseTinted(tinted, saved);
                    RestoreTrackers(corpse);
                    corpses.Remove(corpse);
                    yield break;
                }

                time += Time.deltaTime;
                float progress = time / duration;
                if (progress > 1f) progress = 1f;

                float strength = Sample(time, progress);
                // The last 8% of the fizzle is forced dark, so the body is already hidden before
                // it goes back to its pool.
                if (progress > 0.92f) strength = 0f;

                // Below this strength the renderers are switched off, which gives the flicker its
                // on-off look rather than a fade.
                bool visible = strength > 0.45f;
                Color tint = new Color(1f, 0.05f, 0.02f, strength);
                float glow = 3.2f * strength;

                if (renderers != null)
                {
                    for (int i = 0; i < renderers.Length; i++)
                    {
                        Renderer renderer = renderers[i];
                        if (!renderer) continue;

                        try
                        {
                            renderer.enabled = visible;
                            if (!visible) continue;

                            Material[] materials = Tinted(renderer, tinted, i);
                            if (materials == null) continue;

                            for (int j = 0; j < materials.Length; j++)
                            {
                                Material material = materials[j];
                                if (!material) continue;

                                material.color = tint;
                                material.SetColor("_Color", tint);
                                // Emission mostly in the red channel: at full strength glow is
                                // 3.2, giving about (3.2, 0.128, 0.064).
                                material.SetColor("_EmissionColor", new Color(glow, glow * 0.04f, glow * 0.02f));
                                material.EnableKeyword("_EMISSION");
                            }
                        }
                        catch { }
                    }
                }

                yield return null;
            }

            // A destroyed root cannot be restored; only the tinted copies are released.
            if (!root)
            {
                ReleaseTinted(tinted, saved);
                corpses.Remove(corpse);
                yield break;
            }

            // Trackers and materials are put back before the body is returned, so the pool gets it
            // in its original state.
            RestoreTrackers(corpse);
            Restore(saved);
            ReleaseTinted(tinted, saved);

            // If the game already took the body away during the fizzle, it is only forgotten, not
            // despawned again.
            if (!StillOut(root))
            {
                corpses.Remove(corpse);
                // Removing a body may leave room, so the cap is checked again.
                Trim();
                yield break;
            }

            try
            {
                Poolee poolee = root.GetComponent<Poolee>();
                if (!poolee) poolee = root.GetComponentInChildren<Poolee>(true);

                if (poolee) PooleeSyncable.DespawnPoolee(poolee, false);
                else root.gameObject.SetActive(false);
            }
            catch
            {
                // Turning the object off is the fallback whenever the despawn throws.
                try { if (root) root.gameObject.SetActive(false); }
                catch { }
            }

            corpses.Remove(corpse);
            Trim();
        }

        private static void CacheCurve()
        {
            if (flickerCurve != null) return;
            try
            {
                BehaviourOmniwheel wheel = UnityEngine.Object.FindObjectOfType<BehaviourOmniwheel>();
                if (wheel && wheel.deathFlicker != null) flickerCurve = wheel.deathFlicker;
            }
            catch { }
        }

        // Flicker strength at this point of the fizzle, fading toward the end. Without the game's curve it
        // blinks faster and faster instead.
        private static float Sample(float time, float progress)
        {
            if (flickerCurve == null)
                return Mathf.Sin(progress * (8f + progress * 22f) * Mathf.PI) > 0f ? 1f : 0.1f;

            float length = 1f;
            try
            {
                Keyframe[] keys = flickerCurve.keys;
                if (keys != null && keys.Length != 0) length = keys[keys.Length - 1].time;
            }
            catch { }

            float value;
            // A curve whose last key lies past 1.5 is taken as measured in seconds and read by
            // elapsed time; a shorter one is read by progress from 0 to 1.
            try { value = length > 1.5f ? flickerCurve.Evaluate(time) : flickerCurve.Evaluate(progress); }
            catch { return 1f - progress; }

            // Negative curve values flicker as strongly as positive ones; the result is clamped to
            // 1 and then scaled down by remaining progress.
            if (value < 0f) value = -value;
            if (value > 1f) value = 1f;
            return value * (1f - progress);
        }
    }
}
