/*
 * Keeps each level's BossClawAi consistent across a lobby by choosing one machine to simulate it
 * and making every other machine follow. Tick drives everything each frame: it finds the claws,
 * binds the claw's rigidbodies to shared object ids, and enables the AI only where Owner is the
 * local user. On that machine it also streams the extension, limits the claw to one focused player
 * and elects a prey. The prey is the owner of the claw's committed player target; once elected it
 * becomes Owner, so control moves to that player's machine, and a ClawTarget message carries the
 * decision to ApplyRemote elsewhere. State changes leave through SendState and arrive through
 * ApplyEvent, and OnSceneCleanup and OnUserLeft reset the static state they touch.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Entanglement.Data;
using Entanglement.Extensions;
using Entanglement.Network;
using Entanglement.Representation;
using StressLevelZero.AI;
using UnhollowerBaseLib;
using UnhollowerRuntimeLib;
using UnityEngine;
using UnityEngine.AI;
using MelonLoader;
using TriggerType = StressLevelZero.AI.TriggerRefProxy.TriggerType;

namespace Entanglement.Objects
{
    /// <summary>
    /// Mirrors the boss claw across the lobby. One machine runs its AI (the host, or
    /// the player the claw has grabbed) and streams its bodies, state changes and
    /// extension; every other machine switches its own claw off and follows.
    /// </summary>
    public static class BossClawSync
    {
        // ------------------------------------------------------------ prey election

        private static readonly Dictionary<int, long> proxyOwners = new Dictionary<int, long>();
        /// <summary>
        /// Two-way map between player proxies and players. proxyOwners maps a proxy's GameObject
        /// instance id to its player id, and playerProxies holds the last proxy registered for each
        /// player. Both hold game references, so OnSceneCleanup clears them and OnUserLeft trims
        /// out a single player.
        /// </summary>
        private static readonly Dictionary<long, TriggerRefProxy> playerProxies = new Dictionary<long, TriggerRefProxy>();

        /// <summary>
        /// Starts far in the past so the first Claws call scans at once, whatever the time since
        /// startup.
        /// </summary>
        private static float lastScan = -99f;
        /// <summary>
        /// Cached result of FindClaws, null when the last scan found none; found[0] is the claw
        /// every sync step works on.
        /// </summary>
        private static BossClawAi[] claws;
        /// <summary>
        /// Counts consecutive scans that found no claw. From the fourth such scan on, Claws waits
        /// IdleScanEvery (120 s) between scans instead of ScanEvery (5 s).
        /// </summary>
        private static int emptyScans;
        private const float ScanEvery = 5f;
        private const float IdleScanEvery = 120f;

        /// <summary>
        /// The elected prey and whether one is set. When hasPrey is true the claw runs on the
        /// prey's machine, otherwise on the lobby owner's (see Owner).
        /// </summary>
        private static long prey;
        private static bool hasPrey;
        /// <summary>
        /// The last decision broadcast by Send, so an unchanged decision is not sent twice;
        /// ApplyRemote also writes these.
        /// </summary>
        private static long lastSentPrey;
        private static bool lastSentValid;
        /// <summary>
        /// applying is set only while Drive calls TriggerStateChange, so AllowTriggerStateChange
        /// lets those calls through untouched. applyingState is set while ApplyEvent copies in a
        /// remote state change, and it keeps SendState and SendMotion quiet.
        /// </summary>
        private static bool applying;
        private static bool applyingState;

        /// <summary>
        /// traceEnabled switches Trace on; the fields after it hold what Trace last logged, so it
        /// writes only on a change.
        /// </summary>
        public static bool traceEnabled;
        private static BossClawAi.MentalState lastMental;
        private static BossClawAi.PounceState lastPounce;
        private static long lastTracedTarget;
        private static bool tracePrimed;

        /// <summary>
        /// bodiesRegistered marks that the claw bodies are bound to ids. appliedOwner and
        /// authorityPrimed let ApplyAuthority act only when Owner changes or after it is re-armed
        /// for new syncables.
        /// </summary>
        private static bool bodiesRegistered;
        private static long appliedOwner;
        private static bool authorityPrimed;
        public static int pounceDepth;

        /// <summary>
        /// Throttle time and last-sent values for SendMotion. The NaN start skips the change check,
        /// so the first reading is sent as it is.
        /// </summary>
        private static float nextExtendSend;
        private static float lastSentCur = float.NaN;
        private static float lastSentTarget = float.NaN;

        public static bool Applying => applying;
        public static long Prey => prey;
        public static bool HasPrey => hasPrey;
        /// <summary>
        /// Decides who runs the claw: the prey when one is elected, otherwise the lobby owner.
        /// Example: with prey 42 set, the machine whose currentUserId is 42 runs it and the host
        /// follows.
        /// </summary>
        public static long Owner => hasPrey ? prey : SteamIntegration.lobbyOwnerId;
        private static bool RunningHere => Owner == SteamIntegration.currentUserId;

        /// <summary>Level change. Drop everything that held a game reference.</summary>
        public static void OnSceneCleanup()
        {
            // Resets every static field to its start value. Anything kept would point into the
            // unloaded scene or carry an old election or id block into the next level.
            proxyOwners.Clear();
            playerProxies.Clear();
            claws = null;
            lastScan = -99f;
            prey = 0;
            hasPrey = false;
            lastSentPrey = 0;
            lastSentValid = false;
            applying = false;
            tracePrimed = false;
            lastTracedTarget = 0;
            emptyScans = 0;
            pendingPrimed = false;
            pendingPrey = 0;
            pendingValid = false;
            clawBodies.Clear();
            clawSyncs.Clear();
            bodiesRegistered = false;
            boundFirstId = 0;
            boundCount = 0;
            nextBindAnnounce = 0;
            nextExtendSend = 0;
            lastSentCur = float.NaN;
            lastSentTarget = float.NaN;
            appliedOwner = 0;
            authorityPrimed = false;
            lastHandover = -100;
            zone.Clear();
            focus = 0;
            lastFocus = 0;
            focusSince = 0f;
            wasCommitted = false;
            lastMentalWasUnload = false;
            pounceDepth = 0;
        }

        /// <summary>A player left: forget their proxies and anything aimed at them.</summary>
        public static void OnUserLeft(long userId)
        {
            // Drops the leaving player's proxy from both maps. Reading gameObject on a proxy that
            // is already gone can throw, hence the empty catch.
            if (playerProxies.TryGetValue(userId, out var gone))
            {
                playerProxies.Remove(userId);
                if (gone != null) { try { proxyOwners.Remove(gone.gameObject.GetInstanceID()); } catch { } }
            }
            // Any other object still registered for them goes too.
            List<int> stale = null;
            // Keys are collected first and removed afterwards, because removing from a Dictionary
            // while enumerating it throws.
            foreach (var kv in proxyOwners) if (kv.Value == userId) { if (stale == null) stale = new List<int>(); stale.Add(kv.Key); }
            if (stale != null) for (var i = 0; i < stale.Count; i++) proxyOwners.Remove(stale[i]);
            // The player also leaves the zone and the focus, so ChooseFocus picks again on the
            // next host tick.
            zone.Remove(userId);
            if (focus == userId) focus = 0;
            // Clearing the prey makes Owner fall back to the lobby owner on this machine without
            // any message. The lastSent fields are cleared too, so a later election of the same
            // player is broadcast again.
            if (hasPrey && prey == userId)
            {
                prey = 0;
                hasPrey = false;
                lastSentPrey = 0;
                lastSentValid = false;
                EntangleLogger.Debug($"BossClawSync: prey {userId} left, the host runs the claw again.", ConsoleColor.White);
            }
        }

        /// <summary>Map a proxy to the player it belongs to.</summary>
        public static void RegisterProxy(TriggerRefProxy proxy, long playerId)
        {
            // A later registration for the same player replaces its proxy in playerProxies. The
            // earlier proxy's instance id stays in proxyOwners until it is unregistered or the
            // player leaves.
            if (proxy == null) return;
            try
            {
                proxyOwners[proxy.gameObject.GetInstanceID()] = playerId;
                playerProxies[playerId] = proxy;
            }
            catch { }
        }

        /// <summary>
        /// Looks the owner up by instance id first, so the player's playerProxies entry can be
        /// dropped together with the mapping.
        /// </summary>
        public static void UnregisterProxy(TriggerRefProxy proxy)
        {
            if (proxy == null) return;
            try
            {
                var id = proxy.gameObject.GetInstanceID();
                if (proxyOwners.TryGetValue(id, out var owner)) playerProxies.Remove(owner);
                proxyOwners.Remove(id);
            }
            catch { }
        }

        /// <summary>The player a proxy belongs to, 0 when it is not a player's.</summary>
        public static long OwnerOf(TriggerRefProxy proxy)
        {
            // Returns 0 for null, for a proxy whose gameObject cannot be read, and for an
            // unregistered proxy that is not part of the local rig.
            if (proxy == null) return 0;
            int id;
            try { id = proxy.gameObject.GetInstanceID(); } catch { return 0; }
            if (proxyOwners.TryGetValue(id, out var owner)) return owner;
            // The rig's own proxy, when it was never registered.
            if (IsLocalRigProxy(proxy))
            {
                // The local rig's proxy is registered the first time it is seen, so later lookups
                // hit the map directly.
                proxyOwners[id] = SteamIntegration.currentUserId;
                playerProxies[SteamIntegration.currentUserId] = proxy;
                return SteamIntegration.currentUserId;
            }
            return 0;
        }

        /// <summary>
        /// True when the proxy sits under the local player rig's transform. False when there is no
        /// rig or the check throws.
        /// </summary>
        private static bool IsLocalRigProxy(TriggerRefProxy proxy)
        {
            try
            {
                if (!PlayerScripts.playerRig) return false;
                return proxy.transform.IsChildOf(PlayerScripts.playerRig.transform);
            }
            catch { return false; }
        }

        // ---------------------------------------------------------- claw focus
        //
        // The claw commits to one player proxy at a time. With several players in
        // the zone the running machine admits exactly one to the claw's targetList,
        // and holds that choice until that player leaves the zone or the claw has
        // let go of them.

        private static long focus;
        /// <summary>
        /// lastFocus is the player focused before the current one; ChooseFocus penalises it so a
        /// released player does not win straight back. focusSince is when the current focus was
        /// set, wasCommitted records whether the claw has hunted or unloaded since then, and
        /// lastMentalWasUnload records whether the current grab reached Unloading.
        /// </summary>
        private static long lastFocus;
        private static float focusSince;
        private static bool wasCommitted;
        private static bool lastMentalWasUnload;
        /// <summary>
        /// Seconds an uncommitted focus is held while other players wait in the zone, before
        /// ChooseFocus lets it go.
        /// </summary>
        private const float FocusPatience = 12f;

        public static long Focus => focus;

        /// <summary>
        /// Decides whether a trigger enter or exit on the claw may go through. Every machine
        /// records the player in zone, but only the running machine filters. On an enter the first
        /// player becomes focus and only the focus passes. Example: A enters with no focus, becomes
        /// focus and gets true; B enters next and gets false. On an exit the focus is released.
        /// </summary>
        public static bool AllowTriggerStateChange(TriggerRefProxy trp, bool enter)
        {
            // Calls made by Drive, and anything outside a lobby, pass without filtering.
            if (applying || !SteamIntegration.hasLobby) return true;
            if (trp == null || !IsPlayerProxy(trp)) return true;
            var owner = OwnerOf(trp);
            if (owner == 0) return true; // not a player's volume: leave the game alone
            // Zone bookkeeping happens before the RunningHere check, so a machine that only
            // follows still knows who is in the zone when control moves to it.
            if (enter) zone[owner] = trp;
            else zone.Remove(owner);

            if (!RunningHere) return true; // the claw does not run here
            if (enter)
            {
                if (focus == 0) SetFocus(owner);
                return owner == focus;
            }
            if (owner == focus) focus = 0;
            // An exit passes only when the proxy is really on some claw's targetList, or when that
            // cannot be checked.
            return OnClawList(trp);
        }

        private static void SetFocus(long player)
        {
            // Setting the same player again does nothing, so focusSince is not restarted. A
            // follower that runs the claw relies on this, since Tick pins the focus to itself on
            // every frame.
            if (focus == player) return;
            if (focus != 0) lastFocus = focus;
            focus = player;
            focusSince = Time.realtimeSinceStartup;
            // wasCommitted is reset, so the release-after-unloading rule in ChooseFocus counts
            // only commitments made under this focus.
            wasCommitted = false;
            EntangleLogger.Debug($"BossClawSync: claw focus -> {(player == 0 ? "nobody" : player.ToString())}", ConsoleColor.White);
        }

        /// <summary>
        /// Players whose proxies are inside the claw's trigger, keyed by player id, whether or not
        /// the claw admitted them. AllowTriggerStateChange and ChooseFocus fill it; KeepOnlyFocus
        /// and OnUserLeft trim it.
        /// </summary>
        private static readonly Dictionary<long, TriggerRefProxy> zone = new Dictionary<long, TriggerRefProxy>();

        /// <summary>
        /// True when the proxy is on any known claw's targetList. With no claws cached, or when
        /// reading a list throws, it answers true, so the exit is not blocked.
        /// </summary>
        private static bool OnClawList(TriggerRefProxy trp)
        {
            var found = claws;
            if (found == null) return true;
            for (var i = 0; i < found.Length; i++)
            {
                try
                {
                    var list = found[i] ? found[i].targetList : null;
                    if (list == null) continue;
                    for (var j = 0; j < list.Count; j++) if (list[j] == trp) return true;
                }
                catch { return true; }
            }
            return false;
        }

        /// <summary>
        /// Focus choice on the host, run once per tick. It first releases the focus under three
        /// rules, in this order: a grab that reached Unloading has ended; the focused player is no
        /// longer in the zone; or the focus has waited more than FocusPatience without the claw
        /// committing while someone else is in the zone. If no focus is left and players are in the
        /// zone, the one nearest the claw's base becomes focus.
        /// </summary>
        private static void ChooseFocus(BossClawAi claw)
        {
            // Players already on the claw's target list count as in the zone.
            try
            {
                // Merges players already on targetList into zone, so a listed player counts as
                // present even without a recorded enter.
                var tl = claw.targetList;
                if (tl != null)
                    for (var i = 0; i < tl.Count; i++)
                    {
                        var proxy = tl[i];
                        if (proxy == null || !IsPlayerProxy(proxy)) continue;
                        var p = OwnerOf(proxy);
                        if (p != 0 && !zone.ContainsKey(p)) zone[p] = proxy;
                    }
            }
            catch { }

            var committed = Committed(claw);

            // Once a grab that went through unloading is over, the focus is released
            // so the next player may be chosen.
            var unloading = false;
            try { unloading = claw._mentalState == BossClawAi.MentalState.Unloading; } catch { }
            // Example: with focus A the claw goes Hunting (wasCommitted becomes true), then
            // Unloading (lastMentalWasUnload becomes true), then leaves both states. On that tick
            // committed is false and both flags are set, so the focus is released.
            if (wasCommitted && !committed && lastMentalWasUnload) SetFocus(0);
            if (committed) wasCommitted = true;
            // The unload flag is kept for the rest of the commitment, so it is still set on the
            // first uncommitted tick. The release check above reads it before it is recomputed
            // here.
            lastMentalWasUnload = unloading || (lastMentalWasUnload && committed);
            if (focus != 0 && !zone.ContainsKey(focus)) SetFocus(0);
            // Example: A has been focus for 13 s, the claw never committed, and B waits in the
            // zone. 13 > 12, so A is released and the search below runs, where A's penalty lets B
            // win.
            if (focus != 0 && !committed && zone.Count > 1 && Time.realtimeSinceStartup - focusSince > FocusPatience) SetFocus(0);
            if (focus != 0 || zone.Count == 0) return;

            Vector3 origin;
            // Distances are measured from the base rigidbody when there is one, otherwise from the
            // claw's transform. If neither can be read, no choice is made this tick.
            try { origin = claw._baseRb ? claw._baseRb.position : claw.transform.position; } catch { return; }

            long best = 0;
            var bestD = float.MaxValue;
            foreach (var pair in zone)
            {
                float d;
                try
                {
                    if (pair.Value == null) continue;
                    // Squared distances are enough for picking the nearest player, so no square
                    // root is taken.
                    d = (pair.Value.transform.position - origin).sqrMagnitude;
                }
                catch { continue; }
                // The penalty is added to a squared distance. A, just released, at 3 m scores 9 +
                // 10000 = 10009, so B at 50 m (2500) still wins. With A alone in the zone no
                // penalty applies.
                if (pair.Key == lastFocus && zone.Count > 1) d += 10000f; // just lost it: let someone else win
                if (d < bestD) { bestD = d; best = pair.Key; }
            }
            // best stays 0 when every zone entry is destroyed or unreadable, which leaves the
            // focus empty until a later tick.
            if (best != 0) SetFocus(best);
        }

        /// <summary>
        /// Only proxies of the player trigger type take part. Any other proxy, and any that throws,
        /// is left to the game.
        /// </summary>
        private static bool IsPlayerProxy(TriggerRefProxy proxy)
        {
            try { return proxy.triggerType == TriggerType.PlayerTypeTrigger; } catch { return false; }
        }

        /// <summary>
        /// Entry point for each frame. Claw lookup, tracing, body binding and authority run on
        /// every machine in a lobby. Extension streaming, focus handling, target filtering and
        /// election run only where RunningHere holds. ApplyAuthority runs before that branch, so
        /// the AI is already enabled on a machine on the tick it becomes Owner.
        /// </summary>
        public static void Tick()
        {
            if (!SteamIntegration.hasLobby) return;
            var found = Claws();
            if (found == null || found.Length == 0) return;
            if (traceEnabled) Trace(found);
            EnsureBodies(found);
            ApplyAuthority(found);
            // Followers stop here; their claw moves only through its bound bodies and ApplyEvent.
            if (!RunningHere)
            {
                return;
            }
            SendMotion(found[0]);
            // Only the host arbitrates between players.
            if (SteamIntegration.isHost) ChooseFocus(found[0]);
            else
            {
                // A follower running the claw is its prey: the focus stays on itself.
                var me = SteamIntegration.currentUserId;
                SetFocus(me);
                // Within minimumTenure (3 s) of a handover, a follower with no zone entry for
                // itself adds its local proxy. That proxy comes from PlayerScripts.LocalProxy and
                // is registered through OwnerOf, so KeepOnlyFocus has a proxy to admit.
                if (!zone.ContainsKey(me) && Time.realtimeSinceStartup - lastHandover < minimumTenure)
                {
                    var local = PlayerScripts.LocalProxy();
                    if (local != null) { OwnerOf(local); zone[me] = local; }
                }
            }
            // KeepOnlyFocus works with the focus settled just above; the election then reads the
            // claw's active target.
            KeepOnlyFocus(found);
            ElectTick(found);
        }

        // ------------------------------------------------------------- the body

        private static readonly List<Rigidbody> clawBodies = new List<Rigidbody>();
        /// <summary>
        /// clawSyncs holds the syncables attached to the bodies in clawBodies. clawBodies is kept
        /// free of duplicates, and its order decides which id each body gets in BindLocalBodies.
        /// </summary>
        private static readonly List<TransformSyncable> clawSyncs = new List<TransformSyncable>();

        /// <summary>
        /// The rigidbodies that make the claw visibly move: its base, every spine
        /// ConfigurableJoint with what the joint drives, and the scoop. Each one gets
        /// its own <see cref="TransformSyncable"/>.
        /// </summary>
        private static void CollectBodies(BossClawAi claw)
        {
            // The order is fixed: the base, then for each joint its own body followed by its
            // connected body, then each scoop's child bodies. Ids are assigned by this index, so
            // machines agree on ids only when they collect in the same order.
            clawBodies.Clear();
            AddBody(claw._baseRb);
            // Each joint field is read in its own try, so one unreadable field does not lose the
            // rest.
            var joints = new ConfigurableJoint[5];
            try { joints[0] = claw._jointBase; } catch { }
            try { joints[1] = claw._jointSpineA; } catch { }
            try { joints[2] = claw._jointSpineB; } catch { }
            try { joints[3] = claw._jointSpineC; } catch { }
            try { joints[4] = claw._jointCabin; } catch { }
            for (var j = 0; j < joints.Length; j++)
            {
                var joint = joints[j];
                if (!joint) continue;
                try { AddBody(joint.GetComponent<Rigidbody>()); } catch { }
                // A connected body may also be another joint's own body; AddBody's duplicate check
                // keeps each rigidbody once.
                try { AddBody(joint.connectedBody); } catch { }
            }
            try
            {
                var scoops = claw._scoopObjects;
                if (scoops != null)
                    for (var s = 0; s < scoops.Length; s++)
                    {
                        var scoop = scoops[s];
                        if (!scoop) continue;
                        // The true argument includes inactive children.
                        foreach (var rb in scoop.GetComponentsInChildren<Rigidbody>(true)) AddBody(rb);
                    }
            }
            catch { }
        }

        /// <summary>
        /// Skips null or destroyed bodies and any that are already listed.
        /// </summary>
        private static void AddBody(Rigidbody rb)
        {
            if (!rb) return;
            for (var i = 0; i < clawBodies.Count; i++) if (clawBodies[i] == rb) return;
            clawBodies.Add(rb);
        }

        /// <summary>
        /// Runs on every tick. It collects the bodies once, lets the host reserve and announce an
        /// id block once per level, and resends it every 8 s while remote players are present. It
        /// then wraps each body in a TransformSyncable until every body has one.
        /// </summary>
        private static void EnsureBodies(BossClawAi[] found)
        {
            if (clawBodies.Count == 0)
            {
                try { CollectBodies(found[0]); } catch { return; }
            }

            // The host reserves a block of object ids the first time it owns a claw
            // in a lobby, and announces the block (resent while remote players are
            // present). The bodies are then built with those ids: the same numbers on
            // every machine is what lets a packet find its body anywhere.
            if (!bodiesRegistered && SteamIntegration.isHost && Node.activeNode != null && clawBodies.Count > 0)
            {
                bodiesRegistered = true;
                // Capped at 255 because the count travels as a byte, both here and in the '|count'
                // suffix that ApplyBind parses.
                var want = Math.Min(clawBodies.Count, 255);
                var firstId = ObjectSync.GetNextObjectIdBlock(want);
                // Example: with 9 bodies and a block starting at 300, ids 300 to 308 are bound,
                // and the announcement carries arg 300 with path suffix |9.
                BindLocalBodies(firstId, (byte)want);
                boundFirstId = firstId;
                boundCount = (byte)want;
                AnnounceBind(false);
                EntangleLogger.Debug($"BossClawSync: syncing {want} claw bodies from #{firstId}", ConsoleColor.White);
            }

            if (SteamIntegration.isHost && boundCount > 0)
            {
                var now = Time.realtimeSinceStartup;
                // Resends go out only while there is someone to receive them, at most every 8 s.
                if (now >= nextBindAnnounce && PlayerRepresentation.RemoteCount > 0)
                {
                    nextBindAnnounce = now + 8f;
                    AnnounceBind(false);
                }
            }

            // Once there are as many syncables as bodies the wrapping pass is skipped; only the
            // counts are compared.
            if (clawSyncs.Count >= clawBodies.Count) return;

            for (var i = 0; i < clawBodies.Count; i++)
            {
                try
                {
                    var rb = clawBodies[i];
                    if (!rb) continue;
                    var sync = TransformSyncable.cache.GetOrAdd(rb.gameObject);
                    if (!sync || clawSyncs.Contains(sync)) continue;
                    // followKinematic, holdPose and a minimum send interval of 0.05 s (at most 20
                    // sends a second) are set on each claw syncable.
                    sync.followKinematic = true;
                    sync.holdPose = true;
                    if (sync.minSendInterval < 0.05f) sync.minSendInterval = 0.05f;
                    clawSyncs.Add(sync);
                    // Clearing authorityPrimed makes ApplyAuthority, later in the same Tick, force
                    // the current owner onto the new syncable.
                    authorityPrimed = false;
                }
                catch { /* a body can vanish mid-frame: next pass picks it up */ }
            }
        }

        // ------------------------------------------------------- body id binding

        private static ushort boundFirstId;
        /// <summary>
        /// The id block the claw bodies are bound to, as first id and count; a boundFirstId of 0
        /// means none, which AnnounceBind and ReplayTo check. nextBindAnnounce is the earliest time
        /// the host may resend the block.
        /// </summary>
        private static byte boundCount;
        private static float nextBindAnnounce;

        /// <summary>
        /// Gives body i the id id + i, up to the smaller of count and the number of collected
        /// bodies. An existing syncable is moved to that id; otherwise a new one is created, owned
        /// by Owner. Host and followers both bind through here, so equal indices get equal ids.
        /// </summary>
        private static void BindLocalBodies(ushort id, byte count)
        {
            var owner = Owner;
            var n = Math.Min(clawBodies.Count, count);
            for (var i = 0; i < n; i++)
            {
                var rb = clawBodies[i];
                if (!rb) continue;
                var target = (ushort)(id + i);
                var existing = TransformSyncable.cache.GetOrAdd(rb.gameObject);
                if (existing)
                {
                    ObjectSync.MoveSyncable(existing, target);
                    // A moved syncable has its owner cleared and TrySetStale called with the
                    // current Owner; ApplyAuthority forces ownership again afterwards.
                    existing.ClearOwner();
                    existing.TrySetStale(owner);
                }
                else
                {
                    TransformSyncable.CreateSync(owner, rb, target);
                }
                // After the loop this holds the last id bound in this call.
                ObjectSync.lastId = target;
            }
        }

        /// <summary>
        /// Sends the block as a ClawBind event. arg is the first id, and the path is the claw's
        /// full path plus '|' and the count, so a count of 9 ends in '|9'. The record flag is
        /// passed to SceneEventSync unchanged.
        /// </summary>
        private static void AnnounceBind(bool record)
        {
            if (boundCount == 0 || boundFirstId == 0) return;
            var claw = FirstClaw();
            if (claw == null) return;
            string path;
            // If the full path cannot be built only '|count' is sent. ApplyBind reads just the
            // text after the last bar, so the count still arrives.
            try { path = claw.transform.GetFullPath() + "|" + boundCount; } catch { path = "|" + boundCount; }
            SceneEventSync.SendEventPath(SceneEventType.ClawBind, path, boundFirstId, record);
        }

        /// <summary>
        /// Binding on the receiving side. The count is read from the digits after the last '|' in
        /// the path and accepted only from 1 to 255; otherwise the previous boundCount is kept.
        /// Example: 'Claw|9' with arg 300 binds ids 300 to 308. Nothing happens for id 0 or when
        /// Node.isServer is set.
        /// </summary>
        private static void ApplyBind(ushort id, string objectPath)
        {
            if (id == 0 || Node.isServer) return;
            var count = boundCount;
            if (!string.IsNullOrEmpty(objectPath))
            {
                var bar = objectPath.LastIndexOf('|');
                if (bar >= 0 && int.TryParse(objectPath.Substring(bar + 1), out var n) && n > 0 && n <= 255) count = (byte)n;
            }
            if (count <= 0) return;
            // The host resends every 8 s. An identical block that already has syncables is
            // ignored, so the bodies are not re-bound each time.
            if (bodiesRegistered && boundFirstId == id && boundCount == count && clawSyncs.Count > 0) return;
            var claw = FirstClaw();
            if (claw == null) return;
            if (clawBodies.Count == 0) { try { CollectBodies(claw); } catch { return; } }
            // With no bodies found, nothing is recorded, so the next announcement tries again.
            if (clawBodies.Count == 0) return; // not built yet: the host resends, or the bodies appear here and bind later
            BindLocalBodies(id, count);
            boundFirstId = id;
            boundCount = count;
            bodiesRegistered = true;
            // Re-arms ApplyAuthority so the new bindings receive the current owner.
            authorityPrimed = false;
            EntangleLogger.Debug($"BossClawSync: bound {Math.Min(clawBodies.Count, count)} claw bodies from #{id}", ConsoleColor.White);
        }

        // -------------------------------------------------------- state events

        /// <summary>Forward one of the claw's own state changes while it runs here.</summary>
        public static void SendState(BossClawAi claw, SceneEventType type, ushort arg)
        {
            // Only the running machine forwards, and never while ApplyEvent is copying in a remote
            // change.
            if (applyingState || !SteamIntegration.hasLobby || !RunningHere || claw == null) return;
            SceneEventSync.SendEvent(type, claw.transform, arg, false, null);
        }

        /// <summary>Apply a claw event from the running machine. False when the event is not the claw's.</summary>
        public static bool ApplyEvent(SceneEventType type, ushort arg, Transform target, string objectPath = null)
        {
            // ClawBind is handled before the RunningHere check, so a machine that runs the claw
            // still binds its bodies.
            if (type == SceneEventType.ClawBind)
            {
                ApplyBind(arg, objectPath);
                return true;
            }
            if (type != SceneEventType.ClawPounce && type != SceneEventType.ClawScoop
                && type != SceneEventType.ClawMental && type != SceneEventType.ClawExtend) return false;
            // The running machine is the source of these events, so it consumes them without
            // applying them.
            if (RunningHere) return true;

            // Falls back to the first claw found when the event's target carries no BossClawAi.
            var claw = target ? target.GetComponent<BossClawAi>() : null;
            if (claw == null) claw = FirstClaw();
            if (claw == null) return true;

            // The finally clears applyingState even when a state switch throws.
            applyingState = true;
            try
            {
                switch (type)
                {
                    case SceneEventType.ClawPounce:
                        // arg holds the raw enum value as the running machine sent it; ReplayTo
                        // uses the same casts.
                        claw.SwitchPounceState((BossClawAi.PounceState)arg);
                        break;
                    case SceneEventType.ClawScoop:
                        claw.ToggleScoop(arg != 0);
                        break;
                    case SceneEventType.ClawMental:
                        claw.SwitchMentalState((BossClawAi.MentalState)arg);
                        break;
                    case SceneEventType.ClawExtend:
                        ApplyExtension(claw, arg, objectPath);
                        break;
                }
            }
            catch (Exception ex) { EntangleLogger.Debug($"BossClawSync: {type} {arg}: {ex.Message}", ConsoleColor.White); }
            finally { applyingState = false; }
            return true;
        }

        private static void ApplyExtension(BossClawAi claw, ushort arg, string objectPath)
        {
            // The exact text pair in the path is used first. The packed arg, with a 0.05 step, is
            // used only when that text cannot be parsed.
            if (!TryParseExtension(objectPath, out var cur, out var target)) UnpackExtension(arg, out cur, out target);
            try { claw._curExtension = cur; } catch { }
            try { claw._targetExtension = target; } catch { }
        }

        /// <summary>
        /// Reads 'cur,target' from the text after the last '|', or from the whole string when there
        /// is no bar, using invariant culture. Example: 'Root/Claw|1.5,3' gives 1.5 and 3. It fails
        /// with fewer than two parts or a bad number.
        /// </summary>
        private static bool TryParseExtension(string path, out float cur, out float target)
        {
            cur = 0f;
            target = 0f;
            if (string.IsNullOrEmpty(path)) return false;
            var bar = path.LastIndexOf('|');
            var parts = (bar >= 0 ? path.Substring(bar + 1) : path).Split(',');
            return parts.Length >= 2
                && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out cur)
                && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out target);
        }

        private static void UnpackExtension(ushort packed, out float cur, out float target)
        {
            // The low byte is cur and the high byte target, each in twentieths. 15385 is 0x3C19,
            // so cur is 25/20 = 1.25 and target 60/20 = 3.
            cur = (packed & 0xFF) / 20f;
            target = ((packed >> 8) & 0xFF) / 20f;
        }

        /// <summary>
        /// Reverse of UnpackExtension. Each value is rounded to twentieths and clamped to 0..255,
        /// so values outside 0 to 12.75 saturate. Example: cur 1.234 gives 25 and target 3.0 gives
        /// 60, packed as 25 | 60 &lt;&lt; 8 = 15385.
        /// </summary>
        private static ushort PackExtension(float cur, float target)
        {
            var c = Mathf.Clamp(Mathf.RoundToInt(cur * 20f), 0, 255);
            var t = Mathf.Clamp(Mathf.RoundToInt(target * 20f), 0, 255);
            return (ushort)(c | (t << 8));
        }

        /// <summary>
        /// Uses the same cached lookup as Tick, so it may trigger a rescan.
        /// </summary>
        private static BossClawAi FirstClaw()
        {
            var found = Claws();
            if (found == null || found.Length == 0) return null;
            return found[0];
        }

        /// <summary>
        /// Sends the claw's extension while it changes, at most five times a second.
        /// </summary>
        private static void SendMotion(BossClawAi claw)
        {
            // Called from Tick only on the running machine. At most one send every 0.2 s, and only
            // when either value has moved by 0.02 or more since the last send. Example: last sent
            // 1.50/3.00, now 1.51/3.00; both differences are under 0.02, so nothing is sent.
            if (claw == null || applyingState) return;
            var now = Time.realtimeSinceStartup;
            if (now < nextExtendSend) return;
            // The throttle advances even when nothing is sent, so the change check runs at most
            // five times a second.
            nextExtendSend = now + 0.2f;

            float cur = 0, target = 0;
            // If the current extension cannot be read, the send is skipped; an unreadable target
            // falls back to 0.
            try { cur = claw._curExtension; } catch { return; }
            try { target = claw._targetExtension; } catch { }
            if (!float.IsNaN(lastSentCur) && Math.Abs(cur - lastSentCur) < 0.02f
                && Math.Abs(target - lastSentTarget) < 0.02f) return;
            lastSentCur = cur;
            lastSentTarget = target;
            string path;
            try
            {
                // The R format keeps each float exact through the text round trip.
                path = claw.transform.GetFullPath() + "|"
                     + cur.ToString("R", CultureInfo.InvariantCulture) + "," + target.ToString("R", CultureInfo.InvariantCulture);
            }
            catch { path = cur + "," + target; }
            // The packed pair in `arg` is the fallback when the path cannot be parsed.
            SceneEventSync.SendEventPath(SceneEventType.ClawExtend, path, PackExtension(cur, target), false);
        }

        /// <summary>
        /// Applies Owner to the claws only when it differs from the last applied owner, or after
        /// authorityPrimed was cleared. The claw component and its NavMeshAgent are enabled only
        /// where the claw runs, so a follower's AI stays off. Every claw syncable is forced to the
        /// owner.
        /// </summary>
        private static void ApplyAuthority(BossClawAi[] found)
        {
            var owner = Owner;
            if (authorityPrimed && owner == appliedOwner) return;
            authorityPrimed = true;
            appliedOwner = owner;
            var local = owner == SteamIntegration.currentUserId;
            for (var i = 0; i < found.Length; i++)
            {
                var claw = found[i];
                if (claw == null) continue;
                try { claw.enabled = local; } catch { }
                try
                {
                    var agent = claw._navAgent;
                    if (agent)
                    {
                        agent.enabled = local;
                        // Warping moves the agent to where the base body now is before the AI
                        // resumes on this machine.
                        if (local && claw._baseRb && agent.isOnNavMesh) agent.Warp(claw._baseRb.position);
                    }
                }
                catch { }
                if (local)
                {
                    // Owning the claw again wakes its AI tick.
                    try { claw._forceAiTick = true; } catch { }
                }
            }
            for (var i = 0; i < clawSyncs.Count; i++)
            {
                // Every syncable gets the owner, including when ownership moves back to this
                // machine.
                try { if (clawSyncs[i]) clawSyncs[i].ForceOwner(owner, false); } catch { }
            }
            EntangleLogger.Debug($"BossClawSync: claw now runs on {(local ? "this machine" : owner.ToString())}", ConsoleColor.White);
        }

        /// <summary>
        /// Only one player stays on the claw's target list: the current focus. Every
        /// other player is evicted, and the focus is admitted when it is missing.
        /// </summary>
        private static void KeepOnlyFocus(BossClawAi[] found)
        {
            // Settles the focus's proxy. A focus whose zone proxy has become null is dropped from
            // the zone unless it is the local player. For the local player a missing proxy is
            // looked up under the rig and registered through OwnerOf.
            TriggerRefProxy focusProxy = null;
            if (focus != 0 && zone.TryGetValue(focus, out focusProxy) && focusProxy == null && focus != SteamIntegration.currentUserId) zone.Remove(focus);
            if (focus == SteamIntegration.currentUserId && focusProxy == null && zone.ContainsKey(focus))
            {
                try { if (PlayerScripts.playerRig) focusProxy = PlayerScripts.playerRig.GetComponentInChildren<TriggerRefProxy>(true); } catch { focusProxy = null; }
                if (focusProxy != null) OwnerOf(focusProxy);
            }
            for (int i = 0; i < found.Length; i++)
            {
                var claw = found[i];
                if (claw == null) continue;
                Il2CppSystem.Collections.Generic.List<TriggerRefProxy> list;
                try { list = claw.targetList; } catch { continue; }
                if (list == null) continue;
                int count;
                try { count = list.Count; } catch { continue; }
                var hasFocus = false;
                // Walks from the end, so earlier indices stay valid if an eviction removes the
                // current entry.
                for (int j = count - 1; j >= 0; j--)
                {
                    TriggerRefProxy proxy;
                    try { proxy = list[j]; } catch { continue; }
                    // Non-player and unregistered proxies are left on the list.
                    if (proxy == null || !IsPlayerProxy(proxy)) continue;
                    var p = OwnerOf(proxy);
                    if (p == 0) continue;
                    // Every listed player except the focus is evicted through Drive.
                    if (p == focus && focus != 0) hasFocus = true;
                    else Drive(claw, proxy, false);
                }
                // The focus is admitted only when no entry on this claw's list belongs to it and a
                // proxy for it is known.
                if (!hasFocus && focusProxy != null) Drive(claw, focusProxy, true);
            }
        }

        // `applying` must be restored no matter what: if TriggerStateChange throws mid-way the
        // flag would stay set for the rest of the level and every later state change -
        // ours and the game's own - falls through the guard as if it were ours.
        private static void Drive(BossClawAi claw, TriggerRefProxy proxy, bool enter)
        {
            // While this is set, AllowTriggerStateChange returns true at once, so the admission or
            // eviction is not filtered a second time.
            applying = true;
            try { claw.TriggerStateChange(proxy, enter); }
            catch (Exception ex) { EntangleLogger.Warn($"BossClawSync {(enter ? "admit" : "evict")}: {ex.Message}"); }
            finally { applying = false; }
        }

        /// <summary>The claw is committed to its active target while hunting or unloading.</summary>
        private static bool Committed(BossClawAi claw)
        {
            // Unreadable state counts as not committed, which makes ElectTick drop the active
            // target.
            try
            {
                var mental = claw._mentalState;
                return mental == BossClawAi.MentalState.Hunting || mental == BossClawAi.MentalState.Unloading;
            }
            catch { return false; }
        }

        // ------------------------------------------------------ our own state

        /// <summary>
        /// Hand-over timing: a new prey must hold for <see cref="electionHoldTime"/>,
        /// a switch or a release for <see cref="switchHoldTime"/> and
        /// <see cref="releaseHoldTime"/>, and no hand-over follows the previous one
        /// within <see cref="minimumTenure"/>.
        /// </summary>
        private const float electionHoldTime = 0.35f;
        private const float switchHoldTime = 1.50f;
        private const float releaseHoldTime = 1.50f;
        private const float minimumTenure = 3f;

        /// <summary>
        /// The candidate being timed. pendingPrey is the candidate, pendingValid whether it is a
        /// player, and pendingSince when it first appeared; pendingPrimed stays false until the
        /// first sample. lastHandover starts far enough back that the first election is not held up
        /// by minimumTenure.
        /// </summary>
        private static long pendingPrey;
        private static bool pendingValid;
        private static float pendingSince;
        private static bool pendingPrimed;
        private static float lastHandover = -100f;

        /// <summary>
        /// Election on the running machine. Each tick the candidate is the owner of the claw's
        /// committed player target, or none. A changed candidate only restarts the timer. Once it
        /// has held long enough, and minimumTenure has passed since the last handover, it becomes
        /// prey and is broadcast. Example: the host sees the claw hunt B for 0.35 s with no prey,
        /// so B becomes prey and the claw moves to B's machine.
        /// </summary>
        private static void ElectTick(BossClawAi[] found)
        {
            long candidate = 0;
            var candidateVisible = false;
            var claw = found[0];
            if (claw == null) return;

            TriggerRefProxy active;
            try { active = claw._activeTarget; } catch { return; }
            if (active != null && !Committed(claw)) active = null; // a stale field from the previous grab

            if (active != null)
            {
                // A non-player or unregistered target returns before the pending state is touched,
                // so the previous candidate's timer keeps running.
                if (!IsPlayerProxy(active)) return; // not ours to arbitrate
                var owner = OwnerOf(active);
                if (owner == 0) return;
                candidate = owner;
                candidateVisible = true;
            }

            // The pending comparison uses the visibility before the lobby-owner rule below is
            // applied, so a lobby owner who stays the target does not restart the timer on every
            // tick.
            if (!pendingPrimed || candidate != pendingPrey || candidateVisible != pendingValid)
            {
                pendingPrey = candidate;
                pendingValid = candidateVisible;
                pendingSince = Time.realtimeSinceStartup;
                pendingPrimed = true;
                return;
            }

            // The lobby owner as prey is the same as no prey: the host runs the claw anyway.
            if (candidateVisible && candidate == SteamIntegration.lobbyOwnerId) candidateVisible = false;

            // Nothing to do when the candidate already matches the current decision.
            if (candidateVisible == hasPrey && (!candidateVisible || candidate == prey)) return;

            // The hold depends on the case: 0.35 s to elect from no prey, 1.5 s to switch to
            // another player, 1.5 s to release back to the lobby owner.
            var need = !hasPrey ? electionHoldTime : candidateVisible ? switchHoldTime : releaseHoldTime;
            var now = Time.realtimeSinceStartup;
            if (now - pendingSince < need || now - lastHandover < minimumTenure) return;

            prey = candidateVisible ? candidate : 0;
            hasPrey = candidateVisible;
            lastHandover = now;
            // Owner changes locally at once; ApplyAuthority applies it on the next Tick.
            Send(prey, hasPrey);
        }

        private static void Send(long newPrey, bool valid)
        {
            // Without an active node nothing is sent and nothing is recorded.
            if (Node.activeNode == null) return;
            if (lastSentValid == valid && lastSentPrey == newPrey) return;
            lastSentPrey = newPrey;
            lastSentValid = valid;

            // Sent reliably to everyone, so every machine switches Owner on the same decision.
            var data = new ClawTargetMessageData { prey = newPrey, valid = valid };
            var msg = NetworkMessage.CreateMessage(BuiltInMessageType.ClawTarget, data);
            if (msg != null) Node.activeNode.BroadcastMessage(NetworkChannel.Reliable, msg.GetBytes());
            EntangleLogger.Debug($"BossClawSync: prey -> {(valid ? newPrey.ToString() : "none")}", ConsoleColor.White);
        }

        /// <summary>
        /// Adopts a decision broadcast by another machine. Setting lastHandover starts a new
        /// minimumTenure, so this machine cannot hand over again within 3 s. Clearing pendingPrimed
        /// makes its own candidate timing begin afresh.
        /// </summary>
        public static void ApplyRemote(long newPrey, bool valid)
        {
            prey = valid ? newPrey : 0;
            hasPrey = valid;
            // Keep our announced state in step with what we received, so a follower that
            // later becomes host does not re-broadcast an unchanged decision.
            lastSentPrey = prey;
            lastSentValid = valid;
            pendingPrimed = false; // our own target detection starts over
            lastHandover = Time.realtimeSinceStartup;
            // On the host a release also clears the focus, so ChooseFocus picks again from the
            // zone.
            if (!valid && SteamIntegration.isHost) SetFocus(0);
        }

        /// <summary>Late-join replay: the current prey and the claw's state machine.</summary>
        public static void ReplayTo(long userId)
        {
            // Sent only by the host, to one joining user, reliably and marked as replay. The prey
            // goes first, then the id block, then the mental and pounce states as raw enum values.
            // Everything after the prey is skipped while no block is bound.
            if (!SteamIntegration.isHost || Node.activeNode == null) return;
            var data = new ClawTargetMessageData { prey = hasPrey ? prey : 0, valid = hasPrey };
            var msg = NetworkMessage.CreateMessage(BuiltInMessageType.ClawTarget, data);
            if (msg != null) Node.activeNode.SendMessage(userId, NetworkChannel.Reliable, msg.GetBytes());

            if (boundCount > 0 && boundFirstId != 0)
            {
                var claw = FirstClaw();
                // Same 'path|count' form as AnnounceBind, so ApplyBind can parse the count; the
                // mental and pounce messages reuse it as their path.
                string p = "|" + boundCount;
                try { if (claw) p = claw.transform.GetFullPath() + "|" + boundCount; } catch { }
                var bind = new SceneEventMessageData
                {
                    eventType = SceneEventType.ClawBind,
                    arg = boundFirstId,
                    objectPath = p,
                    replay = true,
                };
                var bindMsg = NetworkMessage.CreateMessage(BuiltInMessageType.SceneEvent, bind);
                if (bindMsg != null) Node.activeNode.SendMessage(userId, NetworkChannel.Reliable, bindMsg.GetBytes());

                if (claw)
                {
                    try
                    {
                        var mental = new SceneEventMessageData { eventType = SceneEventType.ClawMental, arg = (ushort)claw._mentalState, objectPath = p, replay = true };
                        var mentalMsg = NetworkMessage.CreateMessage(BuiltInMessageType.SceneEvent, mental);
                        if (mentalMsg != null) Node.activeNode.SendMessage(userId, NetworkChannel.Reliable, mentalMsg.GetBytes());
                    }
                    catch { }
                    try
                    {
                        var pounce = new SceneEventMessageData { eventType = SceneEventType.ClawPounce, arg = (ushort)claw._pounceState, objectPath = p, replay = true };
                        var pounceMsg = NetworkMessage.CreateMessage(BuiltInMessageType.SceneEvent, pounce);
                        if (pounceMsg != null) Node.activeNode.SendMessage(userId, NetworkChannel.Reliable, pounceMsg.GetBytes());
                    }
                    catch { }
                }
            }
        }

        /// <summary>A status line: are the claw's bodies really there and synced.</summary>
        public static string Describe()
        {
            // Collects the bodies if needed, so a count is shown even before Tick has run. The id
            // range is inclusive: first id 300 with count 9 shows 300-308.
            var found = Claws();
            if (found == null || found.Length == 0) return "No boss claw in this level.";
            if (clawBodies.Count == 0) { try { CollectBodies(found[0]); } catch { } }
            var kinematic = 0;
            for (var i = 0; i < clawBodies.Count; i++) { try { if (clawBodies[i] && clawBodies[i].isKinematic) kinematic++; } catch { } }
            var ids = boundCount > 0 ? $"ids #{boundFirstId}-{boundFirstId + boundCount - 1}" : "not bound (needs a lobby)";
            return $"Claw: {clawBodies.Count} bodies ({kinematic} kinematic), {clawSyncs.Count} synced, {ids}, runs on {(RunningHere ? "this machine" : Owner.ToString())}.";
        }

        /// <summary>
        /// Cached claw lookup. With claws known, it checks them only after ScanEvery (5 s) and
        /// rescans only if one has been destroyed; otherwise it just restarts the timer. With none
        /// known it rescans every 5 s, and every 120 s once emptyScans reaches 4. Example: four
        /// empty scans 5 s apart push the next check to 120 s later.
        /// </summary>
        private static BossClawAi[] Claws()
        {
            var now = Time.realtimeSinceStartup;
            // Known claws are kept while all of them are alive; a level with no claw
            // is checked rarely once several scans came up empty.
            if (claws != null && claws.Length > 0)
            {
                if (now - lastScan < ScanEvery) return claws;
                var alive = true;
                for (var i = 0; i < claws.Length; i++)
                {
                    // A destroyed Unity object tests false, and reading it can throw; either case
                    // forces a full rescan.
                    try { if (!claws[i]) alive = false; } catch { alive = false; }
                }
                if (alive)
                {
                    lastScan = now;
                    return claws;
                }
            }
            else if (now - lastScan < (emptyScans >= 4 ? IdleScanEvery : ScanEvery)) return claws;
            // The scan time is set before scanning, so an empty scan also waits out the interval.
            lastScan = now;
            claws = FindClaws();
            if (claws == null || claws.Length == 0) emptyScans++;
            else
            {
                // Say it once, the frame the boss level's claws turn up.
                if (emptyScans > 0 || clawBodies.Count == 0)
                    EntangleLogger.Debug($"BossClawSync: found {claws.Length} claw(s)", ConsoleColor.White);
                // Any successful find resets the idle backoff.
                emptyScans = 0;
            }
            return claws;
        }

        /// <summary>
        /// Resources.FindObjectsOfTypeAll also returns objects outside loaded scenes, such as
        /// prefabs, so only claws whose GameObject belongs to a valid, loaded scene are kept.
        /// Returns null rather than an empty array when none remain.
        /// </summary>
        private static BossClawAi[] FindClaws()
        {
            Il2CppReferenceArray<UnityEngine.Object> found;
            try { found = Resources.FindObjectsOfTypeAll(Il2CppType.Of<BossClawAi>()); }
            catch { return null; }
            if (found == null || found.Length == 0) return null;
            var list = new List<BossClawAi>();
            for (var i = 0; i < found.Length; i++)
            {
                try
                {
                    // TryCast turns the returned Il2Cpp object into the BossClawAi wrapper.
                    var claw = found[i] ? found[i].TryCast<BossClawAi>() : null;
                    if (!claw) continue;
                    var go = claw.gameObject;
                    if (!go.scene.IsValid() || !go.scene.isLoaded) continue;
                    list.Add(claw);
                }
                catch { }
            }
            return list.Count > 0 ? list.ToArray() : null;
        }

        /// <summary>Logs the claw's state, target and sync progress whenever they change.</summary>
        private static void Trace(BossClawAi[] found)
        {
            // Debug logging that runs on any machine, running or following. A line is written on
            // the first call and whenever the mental state, pounce state or target owner changes.
            // A targetList count of -1 means the list was unreadable. On followers, posed counts
            // the claw syncables that received a remote pose in the last 2 s.
            var claw = found[0];
            if (claw == null) return;
            try
            {
                var mental = claw._mentalState;
                var pounce = claw._pounceState;
                var active = claw._activeTarget;
                var who = active != null ? OwnerOf(active) : 0L;
                if (tracePrimed && mental == lastMental && pounce == lastPounce && who == lastTracedTarget) return;
                tracePrimed = true;
                lastMental = mental;
                lastPounce = pounce;
                lastTracedTarget = who;
                int listed = -1;
                try { listed = claw.targetList != null ? claw.targetList.Count : -1; } catch { }
                var target = who != 0 ? (who == SteamIntegration.currentUserId ? "me(" + who + ")" : who.ToString())
                                      : (active != null ? "non-player" : "none");
                var posed = 0;
                for (var i = 0; i < clawSyncs.Count; i++)
                {
                    try { if (clawSyncs[i] && clawSyncs[i].lastRemotePoseAt >= 0f && Time.time - clawSyncs[i].lastRemotePoseAt < 2f) posed++; } catch { }
                }
                EntangleLogger.Log($"[ClawTrace] {(RunningHere ? "RUNNING" : "FOLLOWING")} mental={mental} pounce={pounce} target={target} targetList={listed} owner={Owner} ext={claw._curExtension:F2}/{claw._targetExtension:F2} bodies={clawSyncs.Count}/{clawBodies.Count}{(RunningHere ? "" : $" posed={posed}")}", ConsoleColor.White);
            }
            catch { }
        }
    }
}
