#nullable enable
using System;
using System.Collections;
using System.Collections.Generic;

using UnityEngine;

using MelonLoader;

using StressLevelZero.AI;
using StressLevelZero.Pool;

using Entanglement.Network;
using Entanglement.Extensions;
using Entanglement.Patching;
using Entanglement.Representation;

namespace Entanglement.Objects {
    /// Turrets, made to behave like any other NPC.
    ///
    /// - The host gives each turret a block of object ids for its bodies and announces it by the place it stands
    ///   at, so a remote player can find their own copy of it and bind it to the same ids.
    /// - The announcement is sent again now and then, so a player who arrives later still gets it.
    /// - On a client that is not running a turret, its AI is switched off and the drives of its aim joints are
    ///   cleared, so the synced transforms decide where it points. Both are put back when the turret is handed
    ///   to that client.
    /// - The host hands a turret to the nearest remote player in its range once they have stayed there a moment.
    public static class TurretSync {
        /// <summary>
        /// Instance ids of turret roots already handled this scene, so CoRegister and KeepLocal
        /// never process the same root twice.
        /// </summary>
        static readonly HashSet<int> registered = new HashSet<int>();

        // The ones that came out of a place the host announces, kept so the announcement can be sent again for
        // someone who arrives afterwards. Dropped when the object is gone.
        static readonly List<PooleeSyncable> placed = new List<PooleeSyncable>();

        // Places being resolved right now, so a repeated bind for one does not start two waits for it.
        static readonly HashSet<string> resolving = new HashSet<string>();
        const float ReannounceEvery = 10f;
        static float nextReannounce;

        /// Per turret handoff state, keyed by instance so a turret never shares its timers with another.
        class Authority {
            /// Whether this client switched the AI off itself, which is the only thing it will ever switch back on.
            public bool aiOffByUs;

            /// The joints of the barrel and the body, kept so the drive they held can be put back when this client
            /// runs the turret again.
            public ConfigurableJoint[]? aimJoints;
            public JointDrive[]?        savedAim;

            /// The player the turret is waiting to hand itself to, and when it first started looking at them.
            public long candidate;
            public float candidateSince;

            /// When the turret last reported that it has the dummy in range.
            public float nextDummyReport;
        }

        /// <summary>
        /// Keyed by the EnemyTurret's instance id rather than its root, so two turrets under one
        /// root each keep their own drives and timers.
        /// </summary>
        static readonly Dictionary<int, Authority> authority = new Dictionary<int, Authority>();
        /// <summary>
        /// HandoffHold is how long, in game seconds, the same nearest player must stay the
        /// candidate before the turret is handed over. HandoffTenure is the least time since the
        /// last owner change before any new handoff is considered.
        /// </summary>
        const float HandoffHold   = 0.75f;
        const float HandoffTenure = 3f;
        /// <summary>
        /// Added to the vision or trigger radius. With a 20 m vision radius the reach is 21 m,
        /// compared as a squared distance of 441.
        /// </summary>
        const float RangeSlack = 1f;

        /// <summary>
        /// Everything here refers to objects of the scene being left. Resetting nextReannounce
        /// makes the first Tick of the next scene announce at once.
        /// </summary>
        public static void OnSceneCleanup() {
            registered.Clear();
            placed.Clear();
            resolving.Clear();
            authority.Clear();
            nextReannounce = 0f;
        }

        /// Whether the turret sits under a pool's Poolee.
        public static bool IsPooled(GameObject root) {
            // The bool cast runs Unity's destroyed-object check, so a destroyed root counts as not
            // pooled instead of throwing.
            try { return (bool)root && root.GetComponent<Poolee>(); } catch { return false; }
        }

        /// Where a place lives, as a key the client can look up. The name has the pool's own text stripped off,
        /// and a position is kept because the same name can stand in more than one place at once.
        static string PlaceKey(GameObject root) {
            Vector3 p = root.transform.position;
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            return "~" + root.name.PoolBaseName() + "@" + p.x.ToString("F2", inv) + "," + p.y.ToString("F2", inv) + "," + p.z.ToString("F2", inv);
        }

        /// Gives a turret a block of ids on the host and announces it by the place it stands at.
        public static void BindByPlace(GameObject root) {
            // Only the host hands out ids. Without a lobby there is nobody to announce to.
            if (!root || !Node.isServer || !SteamIntegration.hasLobby) return;
            // A turret still at the origin has not been placed yet; sending that place out would have every client
            // look for it there.
            if (AtOrigin(root)) return;
            try {
                // A poolee with id 0 has no block yet. One that already has an id keeps it, so a
                // repeated bind of the same turret does not use up a second block.
                var poolee = PooleeSyncable._Cache.Get(root);
                if (poolee == null || poolee.id == 0) {
                    var bodies = PooleeSyncable.SyncBodies(root);
                    // The count is sent and stored as a byte, so more than 255 bodies cannot be
                    // described. A turret with no bodies has nothing to sync.
                    if (bodies.Length == 0 || bodies.Length > 255) return;
                    ushort first = ObjectSync.GetNextObjectIdBlock(bodies.Length);
                    poolee = BindBodies(root, bodies, first, (byte)bodies.Length, poolee);
                }
                poolee.placeKey = PlaceKey(root);

                // Recorded before announcing so that CoRegister, running later, skips this root
                // instead of binding it a second time.
                registered.Add(root.GetInstanceID());
                if (!placed.Contains(poolee)) placed.Add(poolee);
                // Not recorded here. The bind reaches latecomers through Tick and ReplayTo
                // instead.
                Announce(poolee, false);
                // The pose and the current turret state follow the bind, so clients that have just
                // bound the turret also match how it stands and what it is doing.
                SpawnCatchUp.QueuePoseForEveryone(poolee);
                TurretEventSync.SendCurrentState(root);
                NpcTrace.Log("turret " + root.name + " #" + poolee.id + " bodies=" + poolee.rbCount + " is synced by place " + poolee.placeKey);
            } catch(Exception ex) { EntangleLogger.Warn("[Turret] Could not sync " + root.name + ": " + ex.Message); }
        }

        static bool AtOrigin(GameObject root) {
            // A squared length under 0.0001 means within 1 cm of the origin.
            try { return root.transform.position.SqrMag() < 0.0001f; }
            catch { return false; }
        }

        /// What a client is told about the turret: its place, the number of its bodies and, when it can be read,
        /// its current state.
        static string BindPath(PooleeSyncable poolee) {
            // Format "placeKey|bodyCount|state". The state part is left out when no EnemyTurret
            // can be read, so a client must accept both two and three fields.
            string key = poolee.placeKey + "|" + poolee.rbCount;
            try {
                var turret = poolee.GetComponentInChildren<EnemyTurret>(true);
                if (turret) key += "|" + (int)turret.state;
            } catch {}
            return key;
        }

        /// Tells the remote players what this turret is.
        static void Announce(PooleeSyncable poolee, bool record) {
            // Without an id or a place the client could neither look it up nor bind it.
            if (poolee == null || poolee.id == 0 || string.IsNullOrEmpty(poolee.placeKey)) return;
            SceneEventSync.SendEventPath(SceneEventType.NpcBind, BindPath(poolee), poolee.id, record);
        }

        /// Re-sends the announcements for as long as the turret is in the game, so a player who arrives late has
        /// it as well.
        public static void Tick() {
            if (!SteamIntegration.hasLobby || !Node.isServer || placed.Count == 0) return;
            // Nobody to tell at all means nothing can be lost by skipping it.
            if (PlayerRepresentation.RemoteCount == 0) return;
            // realtimeSinceStartup keeps counting while the game is paused or time-scaled, so the
            // announcements keep their 10 s spacing in real time.
            if (Time.realtimeSinceStartup < nextReannounce) return;
            nextReannounce = Time.realtimeSinceStartup + ReannounceEvery;
            // Iterates backwards so RemoveAt does not skip the next entry.
            for (int i = placed.Count - 1; i >= 0; i--) {
                var poolee = placed[i];
                try {
                    // A turret that is gone, or that throws when read, is dropped from the list
                    // and is not announced again.
                    if (!ObjectSync.Live(poolee)) { placed.RemoveAt(i); continue; }
                    // An inactive turret is not announced until it is active again.
                    if (poolee.gameObject.activeInHierarchy) Announce(poolee, false);
                } catch { placed.RemoveAt(i); }
            }
        }

        /// Everything the turret needs to be driven at all: the transforms of its bodies being synced, and a sync
        /// object on its poolee.
        static PooleeSyncable BindBodies(GameObject go, Rigidbody[] bodies, ushort id, byte count, PooleeSyncable? existing) {
            // The bodies are first registered to the lobby owner. Control moves to other players
            // only later, through HandTo.
            long owner = SteamIntegration.lobbyOwnerId;
            for (ushort i = 0; i < count; i++) {
                var rb = bodies[i];
                if (!rb) continue;
                // Ids are consecutive from the block start: with a block at 40 and 3 bodies the
                // ids are 40, 41 and 42. The poolee's id is the first of them.
                ushort oid = (ushort)(id + i);
                // A transform that already belongs to a synced object is moved to the new id, since a transform
                // registered under one id is never looked up under any other.
                TransformSyncable? mine = TransformSyncable.cache.GetOrAdd(rb.gameObject);
                if (mine) {
                    ObjectSync.MoveSyncable(mine, oid);
                    // Clearing the owner and marking the transform stale with the lobby owner
                    // drops the control it held under its old id.
                    mine.ClearOwner();
                    mine.TrySetStale(owner);
                } else {
                    TransformSyncable.CreateSync(owner, ComponentCacheExtensions.m_RigidbodyCache.GetOrAdd(rb.gameObject), oid);
                }
                // lastId ends on the highest id used, so later id blocks start after it.
                ObjectSync.lastId = oid;
            }
            PooleeSyncable poolee;
            if (existing == null) {
                poolee = PooleeSyncable.Attach(go);
            } else {
                poolee = existing;
                // Take the object out of whatever id it had before rather than leaving a second registration behind.
                if (poolee.id != 0 && poolee.id != id && PooleeSyncable._PooleeLookup.TryGetValue(poolee.id, out var taken) && ReferenceEquals(taken, poolee))
                    PooleeSyncable._PooleeLookup.Remove(poolee.id);
            }
            // Marks the poolee as reachable by its place rather than only by its id. ReplayTo
            // checks this flag.
            poolee.pathAddressed = true;
            // The count tells the poolee how many consecutive ids, starting at id, belong to it.
            poolee.AssignId(id, count);
            poolee.BindTransforms(go.GetComponentsInChildren<TransformSyncable>(true));
            return poolee;
        }

        // ----- Client side -----

        /// Binds this client's turret at the announced place to the host's ids.
        public static void ApplyPlaceBind(ushort id, string key, int count, int state) {
            // resolving.Add fails when a wait for this key is already running. Repeated
            // announcements are therefore dropped until that wait ends.
            if (count <= 0 || count > 255 || !resolving.Add(key)) return;
            MelonCoroutines.Start(CoApplyPlaceBind(id, key, count, state));
        }

        /// <summary>
        /// Wraps CoResolvePlace so the key leaves resolving however the resolve ends: found, timed
        /// out, or the scene changed.
        /// </summary>
        static IEnumerator CoApplyPlaceBind(ushort id, string key, int count, int state) {
            try {
                var inner = CoResolvePlace(id, key, count, state);
                while (inner.MoveNext()) yield return inner.Current;
            }
            finally { resolving.Remove(key); }
        }

        static IEnumerator CoResolvePlace(ushort id, string key, int count, int state) {
            // Captured at the start so a bind meant for one scene is never applied in the next.
            ushort scene = SceneEventSync.CurrentSceneTag();
            float waited = 0f;
            var target = TransformExtensions.GetFromFullPath(key);
            // Looks again every half second of unpaused time, for at most 15 s in total.
            while (!target && waited < 15f) {
                // Time spent loading does not count towards giving up.
                float step = 0f;
                while (step < 0.5f) {
                    yield return null;
                    // unscaledDeltaTime is used so a time scale of zero still lets the wait
                    // advance.
                    if (!SceneLoader.loading) step += Time.unscaledDeltaTime;
                }
                waited += step;
                if (SceneEventSync.CurrentSceneTag() != scene) yield break;   // The scene changed in the meantime.
                target = TransformExtensions.GetFromFullPath(key);
            }
            // The place never showed up. The turret is left unbound and its AI untouched.
            if (!target) yield break;

            try {
                var go = target.gameObject;
                var poolee = PooleeSyncable._Cache.Get(go);
                // Already bound to the host's id: only the key needs recording.
                if (poolee != null && poolee.id == id) {
                    poolee.placeKey = key;
                } else {
                    var bodies = PooleeSyncable.SyncBodies(go);
                    // No more bodies than the host has, and no more than there are here.
                    int n = Math.Min(bodies.Length, count);
                    if (n <= 0) {
                        EntangleLogger.Warn("[Turret] " + go.name + " has no bodies here, so it stays local");
                    } else {
                        if (bodies.Length != count) EntangleLogger.Warn("[Turret] " + go.name + " has " + bodies.Length + " bodies here but " + count + " on the host; binding the first " + n);
                        var bound = BindBodies(go, bodies, id, (byte)n, poolee);
                        bound.placeKey = key;
                        NpcTrace.Log("turret " + go.name + " #" + id + " follows the host's turret at " + key);
                    }
                }
                // The AI is switched off even when no bodies could be bound, so this client never
                // runs its own copy.
                DisableRemoteAi(go);
                // A state below zero means the announcement carried none.
                ApplyHostState(go, state);
            } catch(Exception ex) { EntangleLogger.Debug("[Turret] Could not bind " + key + ": " + ex.Message, ConsoleColor.White); }
        }

        static void ApplyHostState(GameObject go, int state) {
            if (state < 0) return;
            try {
                var turret = go.GetComponentInChildren<EnemyTurret>(true);
                if (!turret || (int)turret.state == state) return;
                // Dead is applied as a kill event and any other state as a state change, the same
                // split ReplayTo uses when it sends.
                TurretEventSync.Apply(state == (int)EnemyTurret.TurretStates.Dead ? SceneEventType.TurretKill : SceneEventType.TurretState, (ushort)state, go.transform);
            } catch {}
        }

        /// Registers a turret without syncing it and switches its AI off on this client.
        public static void KeepLocal(GameObject root) {
            if (!root) return;
            // Recorded so CoRegister skips this root and leaves it unsynced.
            registered.Add(root.GetInstanceID());
            DisableRemoteAi(root);
        }

        /// Gives up everything the turret was synced as: its transforms and its poolee registration.
        public static void Unbind(GameObject root) {
            if (!root) return;
            try {
                foreach (var ts in root.GetComponentsInChildren<TransformSyncable>(true)) {
                    if (!ts) continue;
                    // The entry is removed only when it still points to this very transform. A
                    // newer object that took over the id keeps its entry.
                    if (ts.objectId != 0 && ObjectSync.syncedObjects.TryGetValue(ts.objectId, out var so) && ReferenceEquals(so, ts))
                        ObjectSync.syncedObjects.Remove(ts.objectId);
                    ts.Cleanup();
                }
                {
                    var poolee = PooleeSyncable._Cache.Get(root);
                    // Only the local registration is removed; no delete is sent.
                    if (poolee != null) {
                        // Same rule for the poolee lookup: the id is removed only when it still
                        // maps to this poolee.
                        if (poolee.id != 0 && PooleeSyncable._PooleeLookup.TryGetValue(poolee.id, out var taken) && ReferenceEquals(taken, poolee))
                            PooleeSyncable._PooleeLookup.Remove(poolee.id);
                        NpcTrace.Log("turret " + root.name + " came out of the pool here still bound to #" + poolee.id + ", unbound it");
                        poolee.id = 0; poolee.placeKey = null;
                        PooleeSyncable._Cache.Remove(root);
                        // Removed from the cache before Destroy, which only takes effect at the
                        // end of the frame, so no lookup in between finds it.
                        UnityEngine.Object.Destroy(poolee);
                    }
                }
            } catch {}
        }

        /// Binds the turret once the loading has actually finished.
        public static void BindLater(GameObject root) {
            MelonCoroutines.Start(CoBindLater(root));
        }

        static IEnumerator CoBindLater(GameObject root) {
            // Wait for the loader, then a few frames more.
            while (SceneLoader.loading) yield return null;
            // Stops early if the root is destroyed during these frames.
            for (int i = 0; i < 3; i++) { yield return null; if (!root) yield break; }
            // An inactive root is skipped. It would be bound again by whatever brings it back.
            if (root && root.activeInHierarchy) BindByPlace(root);
        }

        /// Called once a scene is up.
        public static void OnSceneReady() {
            if (!SteamIntegration.hasLobby) return;
            MelonCoroutines.Start(CoRegister());
        }

        static IEnumerator CoRegister() {
            // Gives the scene a few frames to finish creating its turrets before they are searched
            // for.
            for (int i = 0; i < 5; i++) yield return null;
            if (!SteamIntegration.hasLobby) yield break;
            EnemyTurret[] turrets;
            // FindObjectsOfType returns only active objects, so inactive turrets are not
            // registered here.
            try { turrets = UnityEngine.Object.FindObjectsOfType<EnemyTurret>(); }
            catch { yield break; }
            if (turrets == null) yield break;
            for (int i = 0; i < turrets.Length; i++) {
                var turret = turrets[i];
                if (!turret) continue;
                // Keyed off the Poolee above the turret, or else the root of its hierarchy.
                GameObject? go = turret.gameObject;
                try {
                    var poolee = turret.GetComponentInParent<Poolee>();
                    if (poolee) go = poolee.gameObject;
                    else if (turret.transform.root) go = turret.transform.root.gameObject;
                } catch {}
                // This must be the same root KeepLocal and BindByPlace record, or a turret would
                // be handled twice.
                int key = go.GetInstanceID();
                if (!registered.Add(key)) continue;
                if (Node.isServer) EnsureHostSync(go);
                else DisableRemoteAi(go);
            }
        }

        /// Makes sure the turret has a sync: the host its own, a client one on the ids the host gave its bodies.
        public static void EnsureRegistered(EnemyTurret turret) {
            if (!SteamIntegration.hasLobby || !turret) return;
            try {
                var go = ResolveTurretRoot(turret);
                // The cast to bool means only a poolee that still exists counts as already synced.
                if (go == null || PooleeSyncable._Cache.Get(go)) return;   // Already synced
                // A client leaves it to CoRegister, which switches the AI off.
                if (Node.isServer) registered.Add(go.GetInstanceID());
                EnsureHostSync(go);
            } catch {}
        }

        /// The root a turret is bound to: the Poolee above it, or with no Poolee in the chain the hierarchy root.
        public static GameObject? ResolveTurretRoot(EnemyTurret turret) {
            if (!turret) return null;
            GameObject? go = turret.gameObject;
            try {
                var poolee = turret.GetComponentInParent<Poolee>();
                if (poolee) go = poolee.gameObject;
                else if (turret.transform.root) go = turret.transform.root.gameObject;
            } catch {}
            return go;
        }

        /// Gives a turret a sync on the host. A pooled one is bound by its place; one whose bodies are already
        /// synced is bound to those; otherwise its bodies get a fresh block of ids and are broadcast.
        static void EnsureHostSync(GameObject root) {
            if (!root) return;
            if (PooleeSyncable._Cache.Get(root)) return;
            if (IsPooled(root)) { BindByPlace(root); return; }
            // A turret whose bodies already carry sync ids reuses them instead of taking a new
            // block.
            var existing = TransformSyncable.Real(root.GetComponentsInChildren<TransformSyncable>(true));
            if (existing != null && existing.Length > 0) {
                // Lowest id first.
                ushort low = 0; bool any = false;
                for (int i = 0; i < existing.Length; i++) {
                    if (!existing[i] || existing[i].objectId == 0) continue;
                    if (!any || existing[i].objectId < low) { low = existing[i].objectId; any = true; }
                }
                if (any) {
                    var above = PooleeSyncable.Attach(root);
                    above.pathAddressed = true;
                    // The count is 0 here, unlike in BindBodies, because the existing ids need not
                    // be consecutive.
                    above.AssignId(low, 0);
                    above.BindTransforms(existing);
                    return;
                }
            }
            // Only the host hands out ids.
            var bodies = root.GetComponentsInChildren<Rigidbody>(true);
            if (bodies == null || bodies.Length == 0 || !Node.isServer) return;
            ushort first = ObjectSync.GetNextObjectIdBlock(bodies.Length);
            // When some bodies were skipped, ids in the block go unused but the numbering stays
            // the same.
            for (ushort i = 0; i < bodies.Length; i++) {
                var rb = bodies[i];
                if (!rb || TransformSyncable.cache.Get(rb.gameObject)) continue;   // Already synced
                ushort oid = (ushort)(first + i);
                TransformSyncable.CreateSync(SteamIntegration.lobbyOwnerId, ComponentCacheExtensions.m_RigidbodyCache.GetOrAdd(rb.gameObject), oid);
                ObjectSync.lastId = oid;

                var msg = BodyCreate(rb.transform, oid);
                if (msg != null && Node.activeNode != null) Node.activeNode.BroadcastMessage(NetworkChannel.Reliable, msg.GetBytes());
            }
            var bound = TransformSyncable.Real(root.GetComponentsInChildren<TransformSyncable>(true));
            if (bound == null || bound.Length == 0) return;
            ushort fallback = first;
            // Starts from first and takes the lowest live id under the root, which includes
            // transforms that were synced before this call.
            for (int i = 0; i < bound.Length; i++) if (bound[i] && bound[i].objectId != 0 && bound[i].objectId < fallback) fallback = bound[i].objectId;
            var poolee = PooleeSyncable.Attach(root);
            poolee.pathAddressed = true;
            poolee.AssignId(fallback, 0);
            poolee.BindTransforms(bound);
        }

        // Each new body is announced by its full hierarchy path, so clients can find it
        // without a place key.
        static NetworkMessage BodyCreate(Transform body, ushort oid) {
            TransformCreateMessageData data = new TransformCreateMessageData {
                ownerId = SteamIntegration.lobbyOwnerId, objectId = oid,
                callbackIndex = 0, spawnIndex = -1, spawnTime = -1f,
                enqueueOwner = false,
                objectPath = body.GetFullPath(),
            };
            return NetworkMessage.CreateMessage(BuiltInMessageType.TransformCreate, data);
        }

        public static string Describe() {
            EnemyTurret[] turrets;
            try { turrets = UnityEngine.Object.FindObjectsOfType<EnemyTurret>(); }
            catch { return "Could not look for turrets."; }
            if (turrets == null || turrets.Length == 0) return "No turrets in this level.";
            int synced = 0, active = 0, visible = 0;
            var localProxy = Data.PlayerScripts.LocalProxy();
            for (int i = 0; i < turrets.Length; i++) {
                var turret = turrets[i];
                try {
                    if (!turret) continue;
                    var poolee = SceneEventSync.FindPooleeSyncable(turret.transform);
                    bool isSynced = poolee != null && poolee.id != 0;
                    if (isSynced) synced++;
                    if (turret.enabled) active++;
                    float range = Reach(turret);
                    var at = turret.transform.position;
                    bool inRangeOfYou = localProxy != null && (localProxy.transform.position - at).sqrMagnitude <= range * range;
                    // debugRepresentation is the dummy. It is counted separately because it is not
                    // a real player.
                    bool inRangeOfADummy = InRange(PlayerRepresentation.debugRepresentation, at, out float sq) && sq <= range * range;
                    if (inRangeOfADummy) visible++;
                    EntangleLogger.Log("[Turret] " + turret.name + (isSynced ? " #" + poolee.id + " owner " + poolee.CurrentOwner() : " not synced") + ", AI " + (turret.enabled ? "on" : "off") + " here, state " + turret.state + ", range " + range.ToString("F0") + "m" + (inRangeOfYou ? ", you are in range" : "") + (inRangeOfADummy ? ", the dummy is in range" : ""), ConsoleColor.White);
                } catch {}
            }
            return turrets.Length + " turret(s): " + synced + " synced, AI on here for " + active + (visible > 0 ? ", " + visible + " with the dummy in range" : "") + ". Details in the log.";
        }

        /// Switches the AI and the aim drives off for every turret under the root.
        public static void DisableRemoteAi(GameObject root) {
            if (!root) return;
            try {
                var turrets = root.GetComponentsInChildren<EnemyTurret>(true);
                for (int i = 0; turrets != null && i < turrets.Length; i++) {
                    // StopHere saves the joint drives only once, so a second call does not
                    // overwrite the values it saved.
                    if (turrets[i]) StopHere(turrets[i], AuthorityOf(turrets[i]));
                }
            } catch {}
        }

        static Authority AuthorityOf(EnemyTurret turret) {
            int key = turret.GetInstanceID();
            if (!authority.TryGetValue(key, out var a)) {
                a = new Authority();
                authority[key] = a;
            }
            return a;
        }

        // ----- Which client is running a turret's AI -----

        /// Called for every turret that is synced here, while it is alive.
        public static void TickAuthority(PooleeSyncable poolee, EnemyTurret turret, bool owned, bool held) {
            var a = AuthorityOf(turret);

            // Whoever does not own the turret must not aim it. A pending handoff candidate is also
            // dropped.
            if (!owned) {
                StopHere(turret, a);
                a.candidate = 0;
                return;
            }

            RunHere(turret, a);

            // A held turret, or a session with no other player and no dummy, has nobody to hand
            // over to.
            if (held || (PlayerRepresentation.RemoteCount == 0 && PlayerRepresentation.debugRepresentation == null)) {
                a.candidate = 0;
                return;
            }

            ConsiderHandoff(poolee, turret, a);
        }

        static void StopHere(EnemyTurret turret, Authority a) {
            try {
                // aiOffByUs is set only when this call turned the AI off. RunHere therefore never
                // turns on an AI that something else had switched off.
                if (turret.enabled) { turret.enabled = false; a.aiOffByUs = true; }
            } catch {}

            // The drives are already saved. Saving again would store the cleared drives and lose
            // the real ones.
            if (a.savedAim != null) return;
            // The drives of the body and gun joints are saved and cleared, so the aim stays where the synced
            // transforms put it.
            var joints = new ConfigurableJoint[2];
            try { joints[0] = turret.bodyJnt; } catch {}
            try { joints[1] = turret.gunJnt;  } catch {}
            // Three drives per joint: slerp, angular X and angular YZ, at index joint*3 + 0, 1 and
            // 2.
            var saved = new JointDrive[joints.Length * 3];
            // A default JointDrive has zero spring and zero damper, so the joint no longer pulls
            // the aim anywhere.
            var off  = new JointDrive();
            for (int i = 0; i < joints.Length; i++) {
                var j = joints[i];
                if (!j) continue;
                try {
                    saved[i * 3 + 0] = j.slerpDrive;
                    saved[i * 3 + 1] = j.angularXDrive;
                    saved[i * 3 + 2] = j.angularYZDrive;
                    j.slerpDrive     = off;
                    j.angularXDrive  = off;
                    j.angularYZDrive = off;
                } catch {}
            }
            a.aimJoints = joints;
            a.savedAim  = saved;
        }

        static void RunHere(EnemyTurret turret, Authority a) {
            // Each drive is put back before the AI is enabled again, so the turret aims with its
            // own drives as soon as it runs.
            if (a.savedAim != null) {
                for (int i = 0; i < a.aimJoints.Length; i++) {
                    var j = a.aimJoints[i];
                    if (!j) continue;
                    try {
                        j.slerpDrive     = a.savedAim[i * 3 + 0];
                        j.angularXDrive  = a.savedAim[i * 3 + 1];
                        j.angularYZDrive = a.savedAim[i * 3 + 2];
                    } catch {}
                }
                a.savedAim  = null;
                a.aimJoints = null;
            }
            if (!a.aiOffByUs) return;
            a.aiOffByUs = false;
            try { if (!turret.enabled) turret.enabled = true; } catch {}
        }

        static void ConsiderHandoff(PooleeSyncable poolee, EnemyTurret turret, Authority a) {
            long best = 0;
            try {
                // A turret that has spotted a player, is firing, or is dead stays with its current
                // owner. Moving it in the middle of a fight would reset the AI that is running it.
                switch (turret.state) {
                    case EnemyTurret.TurretStates.Detected:
                    case EnemyTurret.TurretStates.Attacking:
                    case EnemyTurret.TurretStates.Dead:
                        a.candidate = 0;
                        return;
                }

                float reach = Reach(turret);
                var at = turret.transform.position;

                // The host keeps the turret while its own player is in range.
                var host = Data.PlayerScripts.LocalProxy();
                if (host != null && ((host.transform.position - at).sqrMagnitude <= reach * reach)) {
                    a.candidate = 0;
                    return;
                }

                best = NearestInRange(at, reach);
            } catch { best = 0; }

            // Nobody in range, or the owner changed only a moment ago.
            if (best == 0 || (Time.time - poolee.LastOwnerChange) < HandoffTenure) {
                a.candidate = 0;
                return;
            }

            // A new nearest player restarts the hold timer. Only the same player for 0.75 s in a
            // row wins the handoff.
            if (best != a.candidate) {
                a.candidate      = best;
                a.candidateSince = Time.time;
                return;
            }
            if ((Time.time - a.candidateSince) < HandoffHold) return;
            // Cleared before handing over, so the next owner starts with no stale candidate.
            a.candidate = 0;

            if (best == -2) {
                // The dummy is not a player anyone is connected as, so it is only reported, at most once per
                // reannounce interval.
                if (Time.time >= a.nextDummyReport) {
                    a.nextDummyReport = Time.time + ReannounceEvery;
                    EntangleLogger.Debug("[Turret] " + turret.name + " #" + poolee.id + " has the dummy in range and not you; a real player would run it now", ConsoleColor.White);
                }
                return;
            }

            poolee.HandTo(best);
            NpcTrace.Log("turret " + turret.name + " #" + poolee.id + " handed to " + best + ", who is in its range");
        }

        static float Reach(EnemyTurret turret) {
            float r = turret.visionRadius;
            // Whichever is larger, the vision radius or the trigger radius, sets the reach.
            try { if (turret.trigger) r = Mathf.Max(r, turret.trigger.radius); } catch {}
            return r + RangeSlack;
        }

        /// The nearest remote player within reach, as their id, or zero for nobody.
        static long NearestInRange(Vector3 at, float reach) {
            // -2 stands for the host's dummy, which is only used when no real player is in range.
            long best = 0; float bestSqr = reach * reach;
            foreach (var kvp in PlayerRepresentation.representations) {
                long id = kvp.Key;
                // Only players closer than the best so far, and within reach, replace it.
                if (!InRange(kvp.Value, at, out float sq) || sq > bestSqr) continue;
                best = id; bestSqr = sq;
            }
            // The dummy is used only when no real player qualified.
            if (best == 0 && InRange(PlayerRepresentation.debugRepresentation, at, out float dsq) && dsq <= reach * reach)
                best = -2;
            return best;
        }

        static bool InRange(PlayerRepresentation? rep, Vector3 at, out float sqr) {
            sqr = float.MaxValue;
            if (rep == null) return false;
            try {
                var proxy = rep.EnemyProxy;
                if (proxy == null) return false;
                // Distance is measured from the player's EnemyProxy rather than their root. A
                // player with no proxy is never in range.
                sqr = (proxy.transform.position - at).sqrMagnitude;
                return true;
            } catch { return false; }
        }

        /// Sends what every turret in the scene is doing to somebody who just arrived, targeted at them alone.
        public static int ReplayTo(long userId) {
            // Returns the number of messages sent, which is zero when not hosting or when there is
            // no active node.
            if (!SteamIntegration.isHost || Node.activeNode == null) return 0;
            EnemyTurret[] turrets;
            try { turrets = UnityEngine.Object.FindObjectsOfType<EnemyTurret>(); }
            catch { return 0; }
            if (turrets == null) return 0;
            int sent = 0;
            for (int i = 0; i < turrets.Length; i++) {
                var turret = turrets[i];
                if (!turret) continue;
                try {
                    var poolee = SceneEventSync.FindPooleeSyncable(turret.transform);
                    if (poolee == null || (poolee.id == 0 && !poolee.pathAddressed)) {
                        EnsureRegistered(turret);                         // A turret may never have had a sync at all
                        poolee = SceneEventSync.FindPooleeSyncable(turret.transform);
                    }
                    // A turret that still has neither an id nor a place address cannot be referred
                    // to by any message, so nothing is sent for it.
                    if (poolee == null || (poolee.id == 0 && !poolee.pathAddressed)) continue;
                    var tr = poolee.transform;
                    // The bind goes first, so the state that follows finds the turret bound.
                    bool placed = !string.IsNullOrEmpty(poolee.placeKey);
                    // A level turret's bodies are known by the ids the host's creates gave them.
                    if (!placed && poolee.pathAddressed && poolee.transforms != null)
                        foreach (var body in poolee.transforms)
                            if (body && body.objectId != 0) { Node.activeNode.SendMessage(userId, NetworkChannel.Reliable, BodyCreate(body.transform, body.objectId).GetBytes()); sent++; }
                    if (placed && SendTo(userId, SceneEventType.NpcBind, poolee.id, BindPath(poolee))) sent++;
                    // Dead is sent as a kill only for turrets bound by place. A turret synced any
                    // other way gets its raw state.
                    bool dead = placed && turret.state == EnemyTurret.TurretStates.Dead;
                    if (SendTo(userId, dead ? SceneEventType.TurretKill : SceneEventType.TurretState, dead ? (ushort)0 : (ushort)turret.state, SceneEventSync.BuildEventPath(tr))) sent++;
                } catch {}
            }
            return sent;
        }

        /// Sends one scene event to a single player, reliably.
        static bool SendTo(long userId, SceneEventType type, ushort arg, string objectPath) {
            SceneEventMessageData data = new SceneEventMessageData { eventType = type, arg = arg, objectPath = objectPath };
            var msg = NetworkMessage.CreateMessage(BuiltInMessageType.SceneEvent, data);
            if (msg == null) return false;
            // Sent only to the new player, over the reliable channel, so the bind and the state
            // that follows it arrive in order.
            Node.activeNode.SendMessage(userId, NetworkChannel.Reliable, msg.GetBytes());
            return true;
        }

        /// A turret is anything with an EnemyTurret or one of the built-in turrets' own behaviours under it.
        public static bool IsTurret(GameObject go) {
            if (!go) return false;
            try { if (go.GetComponentInChildren<EnemyTurret>(true)) return true; } catch {}
            try { if (go.GetComponentInChildren<Enemy_Turret>(true)) return true; } catch {}
            try { if (go.GetComponentInChildren<Arena_Turret>(true)) return true; } catch {}
            return false;
        }
    }
}
