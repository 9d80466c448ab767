/*
 * Ties one pooled entity, usually an NPC, puppet body or turret, to a network spawn id and decides
 * each physics tick whether its AI runs locally or its bones follow poses from whichever player
 * owns it. Static tables map spawn ids, game objects and native behaviour pointers back to the
 * component, so incoming owner, health and hit messages can find their NPC. FixedUpdate drives
 * SyncHealth and a throttled TickPuppet, which picks the owned, held, followed, omni or turret
 * branch. Ownership changes go through SendOwner and ApplyOwnerMessage: clients propose, and the
 * host settles with sequence numbers. Hits on an NPC run elsewhere are forwarded to its runner,
 * replayed there, and its health is broadcast back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Entanglement.Data;
using Entanglement.Extensions;
using Entanglement.Network;
using Entanglement.Representation;
using Entanglement.Patching;
using MelonLoader;
using PuppetMasta;
using StressLevelZero.Pool;
using StressLevelZero.AI;
using UnhollowerBaseLib;
using UnityEngine;
using Il2CppObject = Il2CppSystem.Object;
using Poolee = StressLevelZero.Pool.Poolee;

namespace Entanglement.Objects
{
    /// <summary>
    /// One component per entity root; Attach keeps a single live instance, and AssignId or
    /// CoOnSpawn give it the id and owner that the rest of the class works from.
    /// </summary>
    [RegisterTypeInIl2Cpp]
    public class PooleeSyncable : MonoBehaviour
    {
        /// <summary>
        /// Maps a game object to its component; Awake and Attach add entries, and OnDestroy removes
        /// one only when it still points at this instance.
        /// </summary>
        public static CustomComponentCache<PooleeSyncable> _Cache = new CustomComponentCache<PooleeSyncable>();
        /// <summary>
        /// Holds one component per spawn id, used by ApplyOwnerMessage, CountNpcs and DetachAll;
        /// AssignId moves an entity's slot when its id changes.
        /// </summary>
        public static Dictionary<ushort, PooleeSyncable> _PooleeLookup = new Dictionary<ushort, PooleeSyncable>(new UnityComparer());
        /// <summary>
        /// Native behaviour pointer to the NPC that owns it, so hit hooks can route a blow; filled
        /// by Track, emptied per instance by UnregisterBehaviours and wholly at scene cleanup.
        /// </summary>
        static readonly Dictionary<IntPtr, PooleeSyncable> byBehaviour = new Dictionary<IntPtr, PooleeSyncable>();
        /// <summary>
        /// Behaviour pointers that did not resolve to a synced NPC, mapped to the unscaled time
        /// before which Resolve will not search for them again.
        /// </summary>
        static readonly Dictionary<IntPtr, float> unsyncedBehaviours = new Dictionary<IntPtr, float>();
        /// <summary>
        /// Pool instance id to whether that poolee carries an AIBrain, filled lazily by IsNpcBody
        /// and cleared at scene cleanup.
        /// </summary>
        static readonly Dictionary<int, bool> npcPoolees = new Dictionary<int, bool>();

        public Poolee Poolee;
        public ushort id;
        /// <summary>
        /// Number of consecutive spawn ids starting at id whose syncables make up this body;
        /// BindTransforms walks that chain.
        /// </summary>
        public byte rbCount;
        public bool pathAddressed;
        public string placeKey;
        /// <summary>
        /// Bound bone syncables; entries can be dead or null, and TickPuppet nulls dead ones it
        /// meets. The first live entry decides CurrentOwner.
        /// </summary>
        public TransformSyncable[] transforms;
        /// <summary>
        /// EnsureTransforms retries binding at most MaxRescans times, half a second apart, so about
        /// ten seconds in all.
        /// </summary>
        int rescans;
        float nextRescan;
        const int MaxRescans = 20;
        /// <summary>
        /// Static, so each of these warnings is logged once per session across every NPC, not once
        /// per entity.
        /// </summary>
        static bool reportedCopies, reportedBlanks;

        PuppetMaster puppetMaster;
        AIBrain brain;
        BehaviourOmniwheel omni;
        EnemyTurret turret;
        bool searchedPuppet, warnedNoSyncables;
        /// <summary>
        /// Time.time at the start of the current life; poses stamped earlier do not count in
        /// PoseArrived or PoseFlowing. Starts at -1 before any life.
        /// </summary>
        float nextMuscleCheck, boundAt = -1f;
        bool cachedDefaults;
        /// <summary>
        /// Puppet muscle settings read by CacheDefaults before following zeroes them;
        /// RestoreWeights writes spring, damper and anchor updating back.
        /// </summary>
        float defaultMuscleSpring, defaultMuscleWeight = 1f, defaultMuscleDamper;
        bool defaultUpdateAnchors = true;
        string lastBranch;
        float nextClaim;
        bool wasHeld;
        /// <summary>
        /// HandoffHold is how long a remote player must stay engaged before a handoff,
        /// HandoffTenure the quiet time after any owner change, EngageRange the base reach and
        /// MaxRangedReach its cap.
        /// </summary>
        const float HandoffHold = 0.75f, HandoffTenure = 3f, EngageRange = 8f, MaxRangedReach = 40f;
        /// <summary>
        /// Player currently engaged with the NPC and since when, the state ConsiderHandoff waits on
        /// before handing off.
        /// </summary>
        long candidateOwner;
        float candidateSince, nextDummyReport;
        /// <summary>
        /// Set when the NPC is handed to us mid-fight; AgroOnTakeover consumes it once on the next
        /// tick that runs locally.
        /// </summary>
        bool agroOnTakeover;
        float nextAttackReport;
        /// <summary>
        /// Static caps on verbose attack logging: 150 target changes, 100 dummy reports and 20
        /// local-player reports per session.
        /// </summary>
        static int dummyReports, youReports, targetChangeReports;
        string lastTargetWho;

        /// <summary>
        /// Minimum seconds between bone sends; TagPuppetBones only raises a bone's interval to
        /// these, never lowers it.
        /// </summary>
        const float NpcBoneSendInterval = 0.05f, DeadBoneSendInterval = 0.1f;
        /// <summary>
        /// Records which parts this component switched off, so SimulateLocally turns back on only
        /// what it disabled itself.
        /// </summary>
        bool warnedOrphan, weightsRemoved, brainDisabledByUs, aiOffByUs;
        /// <summary>
        /// remoteDeath marks a death announced by the owner, staleDeath a death seen here after the
        /// NPC was alive while someone else ran it, and seenAlive whether this life was observed
        /// alive.
        /// </summary>
        bool remoteDeath, staleDeath, seenAlive;
        /// <summary>
        /// Last owner other than us; the host hands a stale death back to this player.
        /// </summary>
        long lastRemoteOwner;

        /// <summary>How recently a remote pose must have arrived for the pose to count as flowing.</summary>
        const float PoseFlowWindow = 1f;
        /// <summary>
        /// Set by Detach; a detached instance is skipped by FixedUpdate, Attach, RegisterBehaviours
        /// and the behaviour lookups until Unity destroys it.
        /// </summary>
        bool detached;
        /// <summary>
        /// HealthInterval throttles health checks, HitGap spaces impact reports and bounds
        /// PoseMoving, BluntGap merges a touching blunt blow's frames, and MaxHitPush caps a
        /// reported impact force.
        /// </summary>
        const float HealthInterval = 0.05f, HitGap = 0.15f, BluntGap = 0.3f, MaxHitPush = 25f;
        float nextHealthCheck, nextBluntForward, nextHitReport;
        /// <summary>
        /// An impact whose judged damage is below this is not reported; NaN also fails the check.
        /// </summary>
        const float MinImpact = 1f;
        /// <summary>
        /// TellDead answers at most once per second per NPC.
        /// </summary>
        float nextDeadReply;
        /// <summary>
        /// PainGap is in real time, so the pain throttle ignores time scale.
        /// </summary>
        const float PainGap = 0.35f;
        /// <summary>
        /// A health drop arriving within this many real seconds of our own hit does not play pain
        /// again, because the hit already played it.
        /// </summary>
        const float OwnHitEcho = 1f;
        float nextReassert;
        /// <summary>
        /// wrongSender, wrongSince and wrongLast track one player sending poses for an NPC they do
        /// not own, so ReassertOwner acts only on a sustained conflict.
        /// </summary>
        long wrongSender;
        float wrongSince;
        /// <summary>
        /// After the host reclaims an NPC from a silent owner, ConsiderHandoff will not hand it
        /// back to that player for NoHandoffSeconds.
        /// </summary>
        long noHandoffTo;
        float noHandoffUntil;
        const float NoHandoffSeconds = 10f;
        /// <summary>
        /// Pins this component placed through OmniProjector; SimulateLocally hands the list back to
        /// Unpin.
        /// </summary>
        readonly List<OmniProjector.Pinned> pinned = new List<OmniProjector.Pinned>();
        /// <summary>
        /// Behaviour pointers this instance registered in byBehaviour; ReplayAttack runs forwarded
        /// hits through each of them.
        /// </summary>
        readonly List<IntPtr> behaviours = new List<IntPtr>();
        /// <summary>
        /// Cached answer of IsNpcRoot: -1 not yet known, 1 AI or turret, 0 neither.
        /// </summary>
        int npcKind = -1;
        /// <summary>
        /// sharedHp is the last health this owner broadcast and knownHp the last health applied
        /// from the network; -1 means none yet.
        /// </summary>
        float sharedHp = -1f, knownHp = -1f;
        /// <summary>
        /// These times start at -10 so their first throttle and window checks pass at once.
        /// </summary>
        float lastPain = -10f, ownHitAt = -10f, lastBoneMove = -10f, snapUntil = -10f, lastOwnerChange = -10f, wrongLast = -10f;

        /// <summary>
        /// The pointer constructor lets the runtime wrap an existing native instance of this
        /// registered type.
        /// </summary>
        public PooleeSyncable(IntPtr intPtr) : base(intPtr) { }

        /// <summary>True only once this NPC has declared itself dead.</summary>
        public bool DeclaredDead { get; private set; }

        /// <summary>
        /// Prefers the body recorded under the spawn id chain over the components passed in. With
        /// id 40 and rbCount 3 it looks up ids 40, 41 and 42 and keeps the live TransformSyncables
        /// in that order; ids with no syncable are skipped, so the chain can be shorter than
        /// rbCount. Then it swaps copies for cached real syncables, and for AI or turret entities
        /// tags every live bone with this root.
        /// </summary>
        public void BindTransforms(TransformSyncable[] found)
        {
            if (id != 0 && rbCount > 0)
            {
                var contiguous = new List<TransformSyncable>(rbCount);
                for (int i = 0; i < rbCount; i++)
                {
                    // The id sum is cast to ushort, so a chain running past 65535 wraps to low
                    // ids.
                    if (!ObjectSync.TryGetSyncable((ushort)(id + i), out var syncable) || syncable == null) continue;
                    if (syncable is TransformSyncable t && Live(t)) contiguous.Add(t);
                }
                if (contiguous.Count > 0)
                {
                    // A blank syncable has no id to send or apply a pose with;
                    // the id chain holds only the real ones, in bone order.
                    int blanks = 0;
                    // Blank syncables are only counted for the one-time warning; the chain
                    // replaces the whole found list either way.
                    if (found != null) for (int i = 0; i < found.Length; i++)
                    {
                        try { if (Live(found[i]) && found[i].objectId == 0) blanks++; }
                        catch { /* the body is going */ }
                    }
                    if (blanks > 0 && !reportedBlanks)
                    {
                        reportedBlanks = true;
                        int got = -1;
                        // The count of syncables on the first bone is only for the log; -1 is
                        // printed when it cannot be read.
                        try { got = contiguous[0].GetComponents<TransformSyncable>().Length; }
                        catch { /* reported below without a count */ }
                        EntangleLogger.Warn("[PooleeSync] " + gameObject.name + " had " + blanks
                            + " syncable(s) with no id next to its " + contiguous.Count
                            + " real ones (" + got + " on its first bone). Using the real ones.");
                    }
                    // Only when the chain yields at least one live syncable does it replace the
                    // list passed in.
                    found = contiguous.ToArray();
                }
            }

            // A body list can hold copies that carry none of our data; the
            // cache names the real syncable, which replaces the copy.
            if (found != null)
                for (int i = 0; i < found.Length; i++)
                {
                    TransformSyncable real = null;
                    // The cache holds the syncable registered for that game object; when it is a
                    // different instance from the list entry, the entry is a copy and is replaced.
                    try { if (found[i]) real = TransformSyncable.cache.Get(found[i].gameObject); }
                    catch { /* body is going */ }
                    if (real == null || Il2CppSystem.Object.ReferenceEquals(real, found[i])) continue;
                    if (!reportedCopies)
                    {
                        reportedCopies = true;
                        EntangleLogger.Debug("[PooleeSync] Body list held copies without our data (copy owner="
                            + found[i].staleOwner + ", real owner=" + real.staleOwner
                            + "); using the real syncables."
                            , System.ConsoleColor.White);
                    }
                    found[i] = real;
                }

            // Stored before the AI check, so non-AI entities still get their bones bound but none
            // of the NPC tagging below.
            transforms = found;

            bool isAi = false;
            try
            {
                // Inactive children are searched too, so an AI still disabled at bind time counts.
                isAi = GetComponentInChildren<AIBrain>(true) != null
                    || TurretSync.IsTurret(gameObject);
            }
            catch { /* body is going */ }
            if (!isAi || found == null) return;

            // Only the first live bone gets traceOwner set; every live bone is marked as an AI
            // part pointing at this root.
            bool first = true;
            for (int i = 0; i < found.Length; i++)
            {
                if (!Live(found[i])) continue;
                found[i].traceOwner = first;
                first = false;
                found[i].aiPart = true;
                found[i].npcRoot = this;
            }
            NpcTrace.Log("bound " + NpcTrace.Name(gameObject) + " #" + id
                + " bodies=" + found.Length + " owner=" + CurrentOwner());
        }

        /// <summary>
        /// Stays true until NewLife clears it for the next pool cycle.
        /// </summary>
        public void NoteDeclaredDeath() { DeclaredDead = true; }

        /// <summary>
        /// Some rigs have no live transform syncables when first bound —
        /// search again, a few times only.
        /// </summary>
        void EnsureTransforms()
        {
            // A rescan is needed only when no bound bone is live.
            bool bound = false;
            if (transforms != null)
                for (int i = 0; i < transforms.Length; i++)
                    if (Live(transforms[i])) { bound = true; break; }
            // Stops once any bone is live, after MaxRescans attempts, or until the half-second
            // spacing has passed.
            if (bound || rescans >= MaxRescans || Time.time < nextRescan) return;
            rescans++;
            nextRescan = Time.time + 0.5f;
            try
            {
                BindTransforms(GetComponentsInChildren<TransformSyncable>(true));
            }
            catch { /* body is going */ }
        }

        public void Awake()
        {
            // Poolee is read once here; RestartLikeHost falls back to a fresh lookup when this
            // reference is no longer live.
            Poolee = GetComponent<Poolee>();
            _Cache.Add(gameObject, this);
        }

        public void Start()
        {
            // Registers only when an id was set before Start; AssignId registers ids that arrive
            // later.
            if (id != 0)
                _PooleeLookup[id] = this;
        }

        /// <summary>The one live behaviour on this entity; any others are detached.</summary>
        public static PooleeSyncable Attach(GameObject go)
        {
            // Keeps the first live, non-detached component and detaches every other one, adding a
            // new component only when none survives. The cache entry is overwritten with the
            // keeper, so later cache lookups reach the same instance that holds the id.
            PooleeSyncable keep = null;
            PooleeSyncable[] found = null;
            try { found = go.GetComponents<PooleeSyncable>(); } catch { }

            for (int i = 0; found != null && i < found.Length; i++)
            {
                var c = found[i];
                if (!Live(c) || c.detached) continue;
                if (keep == null) keep = c;
                else c.Detach();
            }

            if (keep == null) keep = go.AddComponent<PooleeSyncable>();
            _Cache.Add(go, keep);
            return keep;
        }

        /// <summary>
        /// Gives this entity its spawn id and body count, releasing the lookup
        /// slot of an earlier id that still pointed here.
        /// </summary>
        public void AssignId(ushort spawnId, byte bodies)
        {
            // The old id's slot is released only when it still points here, so an id already taken
            // over by another entity is left alone.
            if (id != 0 && id != spawnId
                && _PooleeLookup.TryGetValue(id, out var held)
                && Il2CppSystem.Object.ReferenceEquals(held, this))
                _PooleeLookup.Remove(id);
            id = spawnId;
            rbCount = bodies;
            // NewLife runs before the lookup entry is written, and behaviours are re-registered
            // only once a search has happened; EnsureSearched registers them on its own the first
            // time.
            NewLife();
            if (spawnId != 0) _PooleeLookup[spawnId] = this;
            if (searchedPuppet) RegisterBehaviours();
        }

        public void OnDestroy()
        {
            // Each table is cleared only when its entry still names this instance, because Attach
            // or AssignId may already have moved it to a newer component.
            if (Il2CppObject.ReferenceEquals(_Cache.Get(gameObject), this))
                _Cache.Remove(gameObject);
            UnregisterBehaviours();
            if (_PooleeLookup.TryGetValue(id, out var entry) && entry == this)
                _PooleeLookup.Remove(id);
        }

        public void OnSpawn(long ownerId, SimplifiedTransform simplifiedTransform, ushort endsBuild = 0)
        {
            // State is reset at once; repositioning waits for the coroutine, which spans at least
            // one frame.
            NewLife();
            MelonCoroutines.Start(CoOnSpawn(ownerId, simplifiedTransform, endsBuild));
        }

        /// <summary>
        /// The host restarted this entity's pool cycle. Not a fresh spawn, so
        /// nothing repositions the body.
        /// </summary>
        public void HostRespawned()
        {
            // WakeTick makes the next FixedUpdate run the puppet check and starts a fresh handoff
            // tenure.
            NewLife();
            WakeTick();
        }

        void NewLife()
        {
            // Resets the life marker so poses from the previous cycle no longer count as arrived
            // or flowing.
            boundAt = Time.time;
            ForgetDeath();
            DeclaredDead = false;
            NpcConfigSync.ForgetCopy(this);
            // A fresh life has to be re-checked rather than carried over.
            try
            {
                // The search finds the brain so the corpse bookkeeping for its previous death can
                // be cleared.
                EnsureSearched();
                if (Live(brain)) CorpseCleanup.ForgetDeath(brain);
            }
            catch { /* body is going */ }
        }

        public void SetOwner(long ownerId)
        {
            // Forces the owner on every live bone; ownership is not stored on this component, so
            // CurrentOwner reads it back from the bones.
            if (transforms == null) return;
            foreach (var t in transforms)
                if (Live(t)) t.ForceOwner(ownerId, false);
        }

        void ReportBranch(string branch, bool owned, bool held)
        {
            // The records are only of use with someone else in the lobby.
            if (branch == lastBranch) return;
            // lastBranch is updated even when nobody else is in the lobby, so a branch entered
            // while alone is not logged when a player joins unless it changes.
            lastBranch = branch;
            if (PlayerRepresentation.RemoteCount == 0) return;
            try
            {
                EntangleLogger.Debug("[PooleeSync] " + gameObject.name + " #" + id
                    + " -> " + branch + " (owned=" + owned + " held=" + held
                    + " host=" + Node.isServer + " owner=" + CurrentOwner() + ")"
                    , System.ConsoleColor.White);
            }
            catch { /* body is going */ }
        }

        public long CurrentOwner()
        {
            // Returns 0 when nothing is bound or no bone is live.
            if (transforms == null) return 0;
            for (int i = 0; i < transforms.Length; i++)
                if (Live(transforms[i]))
                    return transforms[i].staleOwner;
            return 0;
        }

        bool OwnerPresent()
        {
            // Owner 0 counts as absent, which lets the host adopt an NPC nobody owns.
            var owner = CurrentOwner();
            if (owner == 0) return false;
            if (owner == SteamIntegration.currentUserId) return true;
            // An owner who has left the lobby does not count.
            return PlayerRepresentation.representations.ContainsKey(owner);
        }

        /// <summary>The host settling who runs an NPC, for other clients to take as settled.</summary>
        void SendOwner(long owner, bool fighting = false)
        {
            // A host message is a settled grant with the next sequence number; a client message is
            // a proposal carrying the sequence it last accepted, so the host can tell whether it
            // was up to date.
            if (Node.activeNode == null || id == 0) return;
            // A client naming an owner is only asking: the host settles it.
            bool settled = Node.isServer;
            var message = NetworkMessage.CreateMessage(BuiltInMessageType.NpcOwner,
                new NpcOwnerMessageData { spawnId = id, owner = owner, fighting = fighting,
                    seq = settled ? NpcOwnership.Next(id) : NpcOwnership.Current(id),
                    proposal = !settled });
            if (message != null) Node.activeNode.BroadcastMessage(NetworkChannel.Reliable, message.GetBytes());
        }

        /// <summary>The host gives one client the truth of an NPC it asked.</summary>
        void RestateTo(long user)
        {
            if (Node.activeNode == null || id == 0) return;
            // A restatement always carries a nonzero sequence, allocating one when this id has
            // none yet.
            var seq = NpcOwnership.Current(id);
            if (seq == 0) seq = NpcOwnership.Next(id);
            var message = NetworkMessage.CreateMessage(BuiltInMessageType.NpcOwner,
                new NpcOwnerMessageData { spawnId = id, owner = CurrentOwner(), seq = seq });
            if (message != null) Node.activeNode.SendMessage(user, NetworkChannel.Reliable, message.GetBytes());
        }

        public static void ApplyOwnerMessage(ushort spawnId, long owner, long sender, bool fighting, ushort seq, bool proposal)
        {
            // NpcPending may take the message first, in which case it is not applied here.
            if (NpcPending.HoldOwner(spawnId, owner, sender, fighting, seq, proposal)) return;
            if (!_PooleeLookup.TryGetValue(spawnId, out var p) || !Live(p)) return;
            if (Node.isServer)
            {
                // The host ignores settled grants from anyone else; only proposals can change its
                // view.
                if (!proposal) return;
                // Only the current holder with an up-to-date grant, or someone
                // asking for themselves, is listened to.
                var known = p.CurrentOwner();
                // A proposal is accepted from the current holder whose sequence matches, or from a
                // player asking for themselves while no one else holds the body. If A owns it at
                // sequence 5 and B asks for B while nobody holds it, B gets it whatever sequence B
                // sent; if B asks to hand it to C with sequence 4, B is told who owns it.
                bool holder = sender == known && seq == NpcOwnership.Current(spawnId);
                bool advancing = owner == sender && !p.HeldByOther(sender);
                if (!holder && !advancing)
                {
                    p.RestateTo(sender);
                    NpcTrace.Log("#" + spawnId + ": " + sender + " asked to hand it to " + owner
                        + " but was out of date (grant " + seq + ", now " + NpcOwnership.Current(spawnId)
                        + "); told them it is " + known + "'s");
                    return;
                }

                // Accepted: the pending candidate is dropped, the bones take the owner and a
                // settled grant with a new sequence goes to everyone.
                p.candidateOwner = 0;
                p.SetOwner(owner);
                if (owner == SteamIntegration.currentUserId && fighting)
                    p.agroOnTakeover = true;
                p.SendOwner(owner, fighting);
                return;
            }

            // Only the host's settled grants count here.
            if (proposal || sender != SteamIntegration.lobbyOwnerId) return;
            // Grants that NpcOwnership.Accept refuses for their sequence are dropped and logged.
            if (!NpcOwnership.Accept(spawnId, seq))
            {
                NpcTrace.Log("#" + spawnId + ": ignored an old owner grant (" + seq
                    + ", have " + NpcOwnership.Current(spawnId) + ")");
                return;
            }
            p.candidateOwner = 0;
            p.SetOwner(owner);
            if (owner == SteamIntegration.currentUserId && fighting) p.agroOnTakeover = true;
        }

        /// <summary>Asks the host to hand this NPC over, when our own client hit it.</summary>
        public void ClaimFight()
        {
            // Claims need a lobby, a network node and an id; the one-second throttle below is set
            // only once every check has passed.
            if (!SteamIntegration.hasLobby || Node.activeNode == null || id == 0) return;
            if (Time.time < nextClaim) return;
            try
            {
                EnsureSearched();
                // Dead NPCs, ones we already run and ones another player holds are not claimed.
                if (!Live(brain) || NpcStateSync.IsDead(brain)) return;
                if (CurrentOwner() == SteamIntegration.currentUserId) return;
                // Another player holding the body wins.
                if (HeldByOther(SteamIntegration.currentUserId)) return;
            }
            catch { return; }

            nextClaim = Time.time + 1f;
            var me = SteamIntegration.currentUserId;
            // The host grants itself directly and arms the takeover aggro; a client only proposes
            // and waits for the host's grant.
            if (Node.isServer)
            {
                candidateOwner = 0;
                SetOwner(me);
                SendOwner(me, fighting: true);
                agroOnTakeover = true;
            }
            else SendOwner(me, fighting: true); // asked; the host settles and tells everyone
            EntangleLogger.Debug("[PooleeSync] " + gameObject.name + " #" + id + " was hit by you, asking to run it", System.ConsoleColor.White);
        }

        /// <summary>
        /// The owner dropped an NPC that is not otherwise handed off: put it
        /// back with the host so it isn't left following a ghost.
        /// </summary>
        void OnReleased()
        {
            // Only a client that owns the NPC hands it back on release; the host already runs
            // whatever it owns.
            if (Node.isServer) return;
            if (CurrentOwner() != SteamIntegration.currentUserId) return;
            try
            {
                if (!Live(brain) || brain.isDead) return;
                var b = brain.behaviour;
                if (b != null && b.sensors != null)
                {
                    var m = b.mentalState;
                    // An NPC fighting us stays with us.
                    if ((m == BehaviourBaseNav.MentalState.Agro
                            || m == BehaviourBaseNav.MentalState.Attacking)
                        && BossClawSync.OwnerOf(b.sensors.target) == SteamIntegration.currentUserId)
                        return;
                }
            }
            catch { }
            // Otherwise the NPC returns to the lobby owner, both locally and by a message.
            var hostId = SteamIntegration.lobbyOwnerId;
            SetOwner(hostId);
            SendOwner(hostId);
        }

        /// <summary>
        /// How close a target has to be before the NPC is handed to that
        /// player: the reach of its own gun or throw, capped.
        /// </summary>
        float EngageReach()
        {
            // Starts at EngageRange and widens to the gun range when an omniwheel carries a gun,
            // and to the throw range when throwing is enabled, then caps at MaxRangedReach. Gun
            // range 15 gives 15; throw range 50 gives 40.
            float reach = EngageRange;
            try
            {
                var b = Live(brain) ? brain.behaviour : null;
                if (b == null) return reach;
                if (Live(omni) && omni.gun != null && b.gunRange > reach) reach = b.gunRange;
                if (b.enableThrowAttack && b.throwMaxRange > reach) reach = b.throwMaxRange;
            }
            catch { /* a torn-down brain has no range left to read */ }
            return Mathf.Min(reach, MaxRangedReach);
        }

        void ConsiderHandoff()
        {
            // Hands the NPC to a remote player only after they stay engaged for HandoffHold, and
            // never within HandoffTenure of an owner change. With an owner change at t=10,
            // engagement at t=12 resets the candidate; engagement with P from t=14 hands it to P
            // at t=14.75 if P is still engaged then. Engagement with the debug dummy is only
            // logged.
            var engaged = EngagedPlayer();
            if (engaged == 0 || Time.time - lastOwnerChange < HandoffTenure)
            { candidateOwner = 0; return; }

            if (engaged != candidateOwner)
            { candidateOwner = engaged; candidateSince = Time.time; return; }
            if (Time.time - candidateSince < HandoffHold) return; // sustained contact, not a glance

            candidateOwner = 0;
            // The candidate is already cleared, so once the block ends the hold time starts again
            // from zero.
            if (engaged == noHandoffTo && Time.time < noHandoffUntil) return;

            if (engaged == -2)
            {
                if (Time.time >= nextDummyReport)
                {
                    nextDummyReport = Time.time + NoHandoffSeconds;
                    var name = gameObject.name;
                    EntangleLogger.Debug("[PooleeSync] " + name + " #" + id
                        + " went for the dummy; a real client would get this NPC now", System.ConsoleColor.White);
                }
                return;
            }
            // The local change is made before the broadcast, so this copy stops running the AI on
            // its next tick.
            SetOwner(engaged);
            SendOwner(engaged, fighting: true);
            try { EntangleLogger.Debug("[PooleeSync] " + gameObject.name + " #" + id + " -> handed to " + engaged + ", it is fighting them", System.ConsoleColor.White); }
            catch { /* body is going */ }
        }

        /// <summary>
        /// Returns 0 for no handoff, -2 for the debug dummy within reach, or the id of a remote
        /// player in the lobby whom the NPC is committed to and within reach of. Our own player
        /// gives 0 since we already run it.
        /// </summary>
        long EngagedPlayer()
        {
            if (!Live(brain) || DeadHere()) return 0;
            TriggerRefProxy target;
            long player;
            try
            {
                var b = brain.behaviour;
                if (b == null) return 0;
                // Only committed aggro hands it off.
                var mental = b.mentalState;
                if (mental != BehaviourBaseNav.MentalState.Agro
                    && mental != BehaviourBaseNav.MentalState.Attacking) return 0;
                var sensors = b.sensors;
                if (sensors == null) return 0;
                target = sensors.target;
            }
            catch { return 0; }
            if (target == null) return 0;

            try
            {
                var dummy = PlayerRepresentation.debugRepresentation;
                if (dummy != null && dummy.EnemyProxy != null
                    && dummy.EnemyProxy == target && WithinEngageRange(target))
                    return -2;
            }
            catch { /* dummy gone */ }

            // The target proxy is mapped to the player it represents.
            player = BossClawSync.OwnerOf(target);
            if (player == 0 || player == SteamIntegration.currentUserId) return 0;
            if (!PlayerRepresentation.representations.ContainsKey(player)) return 0;
            if (!WithinEngageRange(target)) return 0;
            return player;
        }

        /// <summary>
        /// Distance is measured from the first live bone only; the squared distance is compared
        /// with the squared reach, so a reach of 8 allows up to 64.
        /// </summary>
        bool WithinEngageRange(TriggerRefProxy target)
        {
            try
            {
                float reach = EngageReach();
                for (int i = 0; i < transforms.Length; i++)
                {
                    if (!Live(transforms[i])) continue;
                    var me = transforms[i].transform.position;
                    var you = target.transform.position - me;
                    return you.sqrMagnitude <= reach * reach;
                }
            }
            catch { /* body is going */ }
            return false;
        }

        /// <summary>An NPC handed to us mid-fight goes on fighting us.</summary>
        void AgroOnTakeover()
        {
            // The flag is cleared before any check, so a failed takeover aggro is not tried again.
            if (!agroOnTakeover) return;
            agroOnTakeover = false;
            try
            {
                if (!Live(brain) || NpcStateSync.IsDead(brain)) return;
                var b = brain.behaviour;
                var proxy = PlayerScripts.LocalProxy();
                if (b == null || proxy == null) return;
                // A frozen puppet is woken before aggro is set on it.
                if (FrozenHere()) WakePuppet(true);
                b.SetAgro(proxy);
                EntangleLogger.Debug("[PooleeSync] " + gameObject.name + " #" + id + " was handed to us, it is fighting you now", System.ConsoleColor.White);
            }
            catch (Exception e) { EntangleLogger.Debug("[PooleeSync] Takeover agro failed: " + e.Message, System.ConsoleColor.White); }
        }

        void ReportAttackState()
        {
            // Logs each target change up to its cap, and at most once a second a detailed report
            // when the target is the debug dummy or our own player; other targets get no detailed
            // report.
            if (!Live(brain)) return;
            try
            {
                var b = brain.behaviour;
                if (b == null) return;
                var target = b.sensors != null ? b.sensors.target : null;
                if (target == null) return;

                string who;
                var dummy = PlayerRepresentation.debugRepresentation;
                if (dummy != null && dummy.EnemyProxy != null && dummy.EnemyProxy == target) who = "DUMMY";
                else if (BossClawSync.OwnerOf(target) == SteamIntegration.currentUserId) who = "YOU";
                else who = target.name;

                if (who != lastTargetWho)
                {
                    lastTargetWho = who;
                    if (targetChangeReports < 150)
                    {
                        targetChangeReports++;
                        EntangleLogger.Debug("[Attack] " + gameObject.name + " now targeting " + who, System.ConsoleColor.White);
                    }
                }

                if (Time.time < nextAttackReport) return;
                if (who == "DUMMY")
                {
                    if (dummyReports >= 100) return;
                    dummyReports++;
                }
                else if (who == "YOU")
                {
                    if (youReports >= 20) return;
                    youReports++;
                }
                else return;
                nextAttackReport = Time.time + 1f;

                // Distances are taken from the first live bone, falling back to the behaviour's
                // own transform; -1 means the target has no chest or head reference.
                var me = b.transform.position;
                for (int i = 0; i < transforms.Length; i++)
                    if (Live(transforms[i])) { me = transforms[i].transform.position; break; }
                float toChest = target.chestTran ? Vector3.Distance(me, target.chestTran.position) : -1f;
                float toHead = target.targetHead ? Vector3.Distance(me, target.targetHead.position) : -1f;
                string legs = "";
                // The locomotion details are added only for behaviours that cast to
                // BehaviourPowerLegs.
                var powerLegs = b.TryCast<BehaviourPowerLegs>();
                if (powerLegs != null)
                    legs = " engaged=" + powerLegs.engagedMode + " agro=" + powerLegs.agroState
                        + " style=" + powerLegs.combatProficiency
                        + " range=" + powerLegs.meleeRange.ToString("F1") + "/" + powerLegs.desiredMeleeDistance.ToString("F1")
                        + " cooldown=" + (powerLegs._cooldownMelee - Time.time).ToString("F1")
                        + " attackUntil=" + (powerLegs._meleeActiveUntilTime - Time.time).ToString("F1");
                EntangleLogger.Debug("[Attack] " + gameObject.name + " vs " + who + ": mental=" + b.mentalState
                    + " loco=" + b.locoState + " meleeActive=" + b.meleeAttackActive
                    + " toChest=" + toChest.ToString("F2") + " toHead=" + toHead.ToString("F2") + legs
                    + " hands=" + (target.lfHand ? "yes" : "no") + "/" + (target.lfHandRb ? "rb" : "none"), System.ConsoleColor.White);
            }
            catch (Exception e) { EntangleLogger.Debug("[Attack] report failed: " + e.Message, System.ConsoleColor.White); }
        }

        void TagPuppetBones()
        {
            // Only puppet bodies are tagged; a dead NPC's bones stop counting as puppet bones and
            // use the slower send interval.
            if (!Live(puppetMaster) || transforms == null) return;
            bool dead = false;
            try { dead = Live(brain) && brain.isDead; }
            catch { }
            float interval = dead ? DeadBoneSendInterval : NpcBoneSendInterval;
            for (int i = 0; i < transforms.Length; i++)
            {
                var t = transforms[i];
                if (!Live(t)) continue;
                t.isPuppetBone = !dead;
                t.aiDead = dead;
                t.followKinematic = true;
                if (t.minSendInterval < interval) t.minSendInterval = interval;
            }
        }

        public void FixedUpdate()
        {
            if (detached) return;
            try
            {
                // Health is only checked while other players are present, and SyncHealth itself
                // throttles to HealthInterval.
                if (PlayerRepresentation.RemoteCount > 0 && Time.time >= nextHealthCheck)
                {
                    EnsureSearched();
                    SyncHealth(CurrentOwner() == SteamIntegration.currentUserId);
                }
            }
            catch { }
            try { TickPuppet(); }
            catch (ObjectCollectedException)
            {
                // A collected native object invalidates every cached reference, so they are
                // cleared and the next EnsureSearched searches again.
                puppetMaster = null;
                brain = null;
                omni = null;
                turret = null;
                searchedPuppet = false;
                cachedDefaults = false;
            }
            catch (Exception) { }
        }

        void SimulateLocally()
        {
            // Undoes FollowRemote in turn: unpin, restore muscle settings, turn the AI back on,
            // and stand the body up if it had been following.
            if (pinned.Count > 0) OmniProjector.Unpin(pinned);
            bool wasFollowing = weightsRemoved || aiOffByUs;
            if (weightsRemoved)
            {
                RestoreWeights();
                weightsRemoved = false;
            }
            SetAiRunning(true);
            if (wasFollowing) StandIfUpright();
            if (brainDisabledByUs)
            {
                // A brain disabled by us stays off while the NPC is dead here.
                if (Live(brain) && NpcStateSync.IsDead(brain)) return;
                brainDisabledByUs = false;
                if (Live(brain) && !brain.enabled) brain.enabled = true;
            }
        }

        void FollowRemote()
        {
            // The puppet is woken only while remote poses keep arriving.
            if (PoseFlowing()) WakePuppet(true);
            if (!weightsRemoved)
            {
                // Defaults are re-read each time following begins, so changes made while running
                // locally are what RestoreWeights later brings back.
                cachedDefaults = false;
                CacheDefaults();
                RemoveWeights();
                weightsRemoved = true;
            }
            SetAiRunning(false);
            // AI and brain are both switched off, leaving the bones to be held and moved by
            // incoming poses.
            DisableBrain();
            HoldBones();
        }

        void HoldBones()
        {
            if (transforms == null) return;
            for (int i = 0; i < transforms.Length; i++)
            {
                var t = transforms[i];
                if (Live(t)) t.HoldHere();
            }
        }

        BehaviourBaseNav Nav()
        {
            try { return Live(brain) ? brain.behaviour : null; }
            catch { return null; }
        }

        /// <summary>
        /// A missing behaviour or a failed read is reported as swinging.
        /// </summary>
        public bool MeleeSwinging()
        {
            try
            {
                var b = Nav();
                return b == null || b.meleeAttackActive;
            }
            catch { return true; }
        }

        void SetAiRunning(bool run)
        {
            // Turning on re-enables only a behaviour this component disabled; turning off is
            // skipped when the NPC is dead here.
            var b = Nav();
            if (b == null) return;
            try
            {
                if (run)
                {
                    if (aiOffByUs)
                    {
                        aiOffByUs = false;
                        if (!b.enabled) b.enabled = true;
                    }
                }
                else if (b.enabled && !DeadHere())
                {
                    b.enabled = false;
                    aiOffByUs = true;
                }
            }
            catch { }
        }

        void StandIfUpright()
        {
            try
            {
                var b = Nav();
                if (b == null || DeadHere()) return;
                var loco = b.locoState;
                // Acts only on a falling or ragdolling NPC whose HipsUpWorld y is at least 0.6,
                // switching it to walking.
                if (loco != BehaviourBaseNav.LocoState.Falling && loco != BehaviourBaseNav.LocoState.Ragdoll) return;
                var sensors = b.sensors;
                if (sensors == null || sensors.HipsUpWorld().y < 0.6f) return;
                b.SwitchLocoState(BehaviourBaseNav.LocoState.Walking, 0f, true);
            }
            catch { }
        }

        public void BeforeRemoteDeath()
        {
            // Marks the coming death as the owner's, so WatchDeath does not treat it as stale, and
            // lets the AI run for it.
            remoteDeath = true;
            staleDeath = false;
            SetAiRunning(true);
        }

        void ForgetDeath()
        {
            remoteDeath = false;
            staleDeath = false;
            seenAlive = false;
        }

        public bool StaleDeath => staleDeath;

        void WatchDeath(bool owned)
        {
            // While alive here, any stale mark is cleared and the life counts as seen alive.
            if (!DeadHere())
            {
                staleDeath = false;
                seenAlive = true;
                return;
            }
            // A death here counts as stale only when someone else runs the NPC, it was seen alive
            // in this life, and the owner has not announced the death.
            if (!owned && seenAlive && !remoteDeath && !staleDeath)
            {
                staleDeath = true;
                NpcTrace.Log("#" + id + " " + NpcTrace.Name(gameObject) + " died here while " + CurrentOwner() + " runs it; their copy decides");
            }
        }

        bool ReturnStale()
        {
            if (!staleDeath) return false;
            // The host returns a stale death to the last remote owner, a client to the lobby
            // owner.
            long back = Node.isServer ? lastRemoteOwner : SteamIntegration.lobbyOwnerId;
            // With nobody to return it to, the stale mark is dropped and we keep the NPC.
            if (back == 0 || back == SteamIntegration.currentUserId || !PlayerRepresentation.representations.ContainsKey(back))
            {
                staleDeath = false;
                return false;
            }
            SetOwner(back);
            SendOwner(back);
            NpcTrace.Log("#" + id + " was handed to us dead; gave it back to " + back + ", whose copy is alive");
            return true;
        }

        void DisableBrain()
        {
            // The brainDisabledByUs flag lets SimulateLocally turn back on only what was turned
            // off here.
            if (Live(brain) && brain.enabled)
            {
                brain.enabled = false;
                brainDisabledByUs = true;
            }
        }

        void TickPuppet()
        {
            // The branch is chosen at most every 0.25 s unless WakeTick resets the timer.
            if (Time.time < nextMuscleCheck) return;
            nextMuscleCheck = Time.time + 0.25f;
            EnsureTransforms();
            if (transforms == null || transforms.Length == 0) return;
            EnsureSearched();
            TagPuppetBones();
            try { if (Live(brain) && !brain.isDead) CorpseCleanup.MarkAlive(brain); }
            catch { }
            // The attack report runs only in verbose mode on NPCs we own.
            if (EntangleLogger.verbose && CurrentOwner() == SteamIntegration.currentUserId)
                ReportAttackState();

            // Alone in the lobby, everything simulates here; handoff is considered only when a
            // debug dummy stands in for a remote player.
            if (PlayerRepresentation.RemoteCount == 0)
            {
                SimulateLocally();
                if (Live(turret))
                {
                    TurretSync.TickAuthority(this, turret, true, false);
                    return;
                }
                if (PlayerRepresentation.debugRepresentation != null) ConsiderHandoff();
                return;
            }

            bool anyLive = false;
            for (int i = 0; i < transforms.Length; i++)
                if (Live(transforms[i])) { anyLive = true; break; }
            // Without live bones nothing can be followed, so the host runs the AI and a client
            // goes limp.
            if (!anyLive)
            {
                if (!warnedNoSyncables)
                {
                    warnedNoSyncables = true;
                    EntangleLogger.Warn("[PooleeSync] " + gameObject.name + " has no live syncables; falling back to host-simulates so it does not freeze.");
                }
                if (Node.isServer)
                {
                    ReportBranch("no syncables, host runs AI", false, false);
                    SimulateLocally();
                    return;
                }
                ReportBranch("no syncables, limp on client", false, false);
                FollowRemote();
                return;
            }

            bool owned = false, held = false;
            for (int i = 0; i < transforms.Length; i++)
            {
                var t = transforms[i];
                // Dead bones are nulled here, so later passes skip them without the Live check
                // failing.
                if (!Live(t)) { transforms[i] = null; continue; }
                if (t.IsOwner()) owned = true;
                // Any non-empty owner queue counts as held.
                if (t.ownerQueue != null && t.ownerQueue.Count > 0) held = true;
            }

            // On the edge from held to released, OnReleased may hand the NPC to the host, so
            // ownership is read again.
            if (wasHeld && !held)
            {
                OnReleased();
                owned = CurrentOwner() == SteamIntegration.currentUserId;
            }
            wasHeld = held;

            if (!owned)
            {
                // Remembers the last remote runner so ReturnStale on the host knows whom to give a
                // stale death back to.
                var remote = CurrentOwner();
                if (remote != 0 && remote != SteamIntegration.currentUserId) lastRemoteOwner = remote;
            }
            WatchDeath(owned);
            // A stale death handed to us while not held is given back, and this tick follows.
            if (owned && !held && ReturnStale()) owned = false;

            // The host adopts an NPC whose owner is 0 or has left the lobby.
            if (!owned && !held && Node.isServer && !OwnerPresent())
            {
                var gone = CurrentOwner();
                SetOwner(SteamIntegration.currentUserId);
                SendOwner(SteamIntegration.currentUserId);
                owned = true;
                if (!warnedOrphan)
                {
                    warnedOrphan = true;
                    EntangleLogger.Warn("[PooleeSync] " + gameObject.name + " #" + id + " was owned by " + gone + ", who is not in the lobby, so the host took it");
                }
            }

            if (Live(omni))
            {
                // An omniwheel NPC someone else runs is pinned upright with its brain off and
                // bones held; when owned it runs here and can be handed off.
                bool pin = !owned;
                ReportBranch(pin ? "omni pinned" : "omni driving", owned, held);
                if (pin)
                {
                    OmniProjector.Pin(omni, pinned);
                    OmniProjector.KeepUpright(omni);
                    DisableBrain();
                    HoldBones();
                    return;
                }
                SimulateLocally();
                AgroOnTakeover();
                ConsiderHandoff();
                return;
            }

            if (Live(turret))
            {
                // Turrets follow their own authority logic in TurretSync instead of the puppet
                // branches.
                TurretSync.TickAuthority(this, turret, owned, held);
                return;
            }

            // Past this point the NPC needs a puppet or a brain to drive.
            if (!Live(puppetMaster) && !Live(brain)) return;

            // While held, the holder's copy runs and wakes the puppet; no handoff is considered.
            if (held)
            {
                ReportBranch(owned ? "held, running here" : "held by someone else, following", owned, held);
                if (owned)
                {
                    SimulateLocally();
                    if (!DeclaredDead)
                    {
                        WakePuppet(true);
                        AgroOnTakeover();
                    }
                }
                else FollowRemote();
                return;
            }

            // When free, the owner runs the AI and may hand it off; everyone else follows.
            ReportBranch(owned ? "owned, AI on" : "not owned, following its owner", owned, held);
            if (owned)
            {
                SimulateLocally();
                if (!DeclaredDead)
                {
                    AgroOnTakeover();
                    ConsiderHandoff();
                }
            }
            else FollowRemote();
        }

        public bool PoseArrived()
        {
            if (transforms == null) return false;
            for (int i = 0; i < transforms.Length; i++)
            {
                var t = transforms[i];
                // Counts any pose stamped at or after the start of this life; the first check
                // excludes negative stamps before any pose.
                if (Live(t) && t.lastRemotePoseAt >= 0f && t.lastRemotePoseAt >= boundAt) return true;
            }
            return false;
        }

        public bool PoseFlowing()
        {
            if (transforms == null) return false;
            float now = Time.time;
            for (int i = 0; i < transforms.Length; i++)
            {
                var t = transforms[i];
                // A pose counts as flowing when it arrived this life and under PoseFlowWindow ago:
                // bound at 100, pose at 104.5 and now 105.2 gives 0.7, so flowing.
                if (Live(t) && t.lastRemotePoseAt >= boundAt && now - t.lastRemotePoseAt < PoseFlowWindow) return true;
            }
            return false;
        }

        public bool FrozenHere()
        {
            try { return Live(brain) && NpcStateSync.IsFrozen(brain); }
            catch { return false; }
        }

        bool DeadHere()
        {
            try { return Live(brain) && NpcStateSync.IsDead(brain); }
            catch { return false; }
        }

        void WakePuppet(bool active)
        {
            if (!Live(puppetMaster) || !Live(brain)) return;
            try
            {
                // A dead brain is never woken; active mode is set only when asked.
                if (brain.isDead) return;
                if (puppetMaster.state == PuppetMaster.State.Frozen)
                    puppetMaster.state = PuppetMaster.State.Alive;
                if (active && puppetMaster.mode != PuppetMaster.Mode.Active)
                    puppetMaster.mode = PuppetMaster.Mode.Active;
            }
            catch { }
        }

        void EnsureSearched()
        {
            // The search runs once per reset; FixedUpdate resets it when a native object is
            // collected.
            if (searchedPuppet) return;
            searchedPuppet = true;
            try { puppetMaster = GetComponentInChildren<PuppetMaster>(true); }
            catch (ObjectCollectedException) { puppetMaster = null; }
            try { brain = GetComponentInChildren<AIBrain>(true); }
            catch (ObjectCollectedException) { brain = null; }
            try { omni = GetComponentInChildren<BehaviourOmniwheel>(true); }
            catch (ObjectCollectedException) { omni = null; }
            try { turret = GetComponentInChildren<EnemyTurret>(true); }
            catch (ObjectCollectedException) { turret = null; }
            // Registering here makes the first search also route this NPC's behaviours.
            RegisterBehaviours();
        }

        public AIBrain Brain
        {
            get
            {
                EnsureSearched();
                return Live(brain) ? brain : null;
            }
        }

        void RegisterBehaviours()
        {
            // Previous registrations are dropped first, so an id change leaves no stale pointers
            // behind.
            UnregisterBehaviours();
            // With no id or after detaching, nothing is registered, so hits cannot route here.
            if (id == 0 || detached) return;
            try
            {
                if (Live(puppetMaster))
                {
                    var all = puppetMaster.behaviours;
                    for (int i = 0; all != null && i < all.Length; i++)
                        if (all[i] != null) Track(all[i].Pointer);
                }
                var nav = Nav();
                if (nav != null) Track(nav.Pointer);
            }
            catch { }
        }

        void Track(IntPtr behaviour)
        {
            // Null pointers and duplicates are skipped; byBehaviour keeps the last instance to
            // track a pointer.
            if (behaviour == IntPtr.Zero || behaviours.Contains(behaviour)) return;
            behaviours.Add(behaviour);
            byBehaviour[behaviour] = this;
        }

        void UnregisterBehaviours()
        {
            // Only entries still mapped to this instance are removed, since another NPC may have
            // tracked the same pointer since.
            for (int i = 0; i < behaviours.Count; i++)
                if (byBehaviour.TryGetValue(behaviours[i], out var owner) && Il2CppObject.ReferenceEquals(owner, this))
                    byBehaviour.Remove(behaviours[i]);
            behaviours.Clear();
        }

        public static PooleeSyncable OfBehaviour(IntPtr behaviour)
        {
            // The fast path skips detached or id-less owners and falls through to a scene search.
            if (byBehaviour.TryGetValue(behaviour, out var owner) && !Il2CppObject.ReferenceEquals(owner, null)
                && !owner.detached && owner.id != 0)
                return owner;
            return Resolve(behaviour);
        }

        static PooleeSyncable Resolve(IntPtr behaviour)
        {
            if (behaviour == IntPtr.Zero) return null;
            float now = Time.unscaledTime;
            // A pointer that failed to resolve is not searched again for 2 unscaled seconds: a
            // failure at 10.0 blocks retries until 12.0.
            if (unsyncedBehaviours.TryGetValue(behaviour, out var retryAt) && now < retryAt) return null;
            PooleeSyncable found = null;
            try { found = SceneEventSync.FindPooleeSyncable(new BehaviourBase(behaviour).transform); }
            catch { found = null; }
            if (!Live(found) || found.detached || found.id == 0)
            {
                unsyncedBehaviours[behaviour] = now + 2f;
                return null;
            }
            // A success clears the backoff and tracks the pointer, so later calls take the fast
            // path.
            unsyncedBehaviours.Remove(behaviour);
            found.Track(behaviour);
            return found;
        }

        public string HitRoutingProblem()
        {
            try
            {
                // Returns null when hits would reach this NPC, otherwise the first problem found.
                if (id == 0) return "it has no id";
                PooleeSyncable[] all = GetComponents<PooleeSyncable>();
                int count = 0;
                for (int i = 0; all != null && i < all.Length; i++)
                    if (Live(all[i]) && !all[i].detached) count++;
                if (count != 1) return count + " sync components on it";

                EnsureSearched();
                if (Live(puppetMaster))
                {
                    var list = puppetMaster.behaviours;
                    for (int i = 0; list != null && i < list.Length; i++)
                        if (list[i] != null && !Il2CppObject.ReferenceEquals(OfBehaviour(list[i].Pointer), this))
                            return "its behaviour " + list[i].name + " is not routed to it";
                }
                var nav = Nav();
                if (nav != null && !Il2CppObject.ReferenceEquals(OfBehaviour(nav.Pointer), this))
                    return "its brain's behaviour is not routed to it";
                return null;
            }
            catch (Exception e) { return "it could not be checked (" + e.Message + ")"; }
        }

        public bool RunsHere
        {
            get
            {
                // With no remote players everything runs here; otherwise an NPC with owner 0
                // counts as ours too.
                if (PlayerRepresentation.representations.Count == 0) return true;
                var owner = CurrentOwner();
                return owner == 0 || owner == SteamIntegration.currentUserId;
            }
        }

        void CacheDefaults()
        {
            if (cachedDefaults || !Live(puppetMaster)) return;
            cachedDefaults = true;
            try
            {
                // A muscle weight below 0.1 is stored as 1.
                defaultMuscleWeight = puppetMaster.muscleWeight;
                if (defaultMuscleWeight < 0.1f) defaultMuscleWeight = 1f;
                defaultMuscleSpring = puppetMaster.muscleSpring;
                defaultMuscleDamper = puppetMaster.muscleDamper;
                defaultUpdateAnchors = puppetMaster.updateJointAnchors;
            }
            catch { cachedDefaults = false; }
        }

        void RestoreWeights()
        {
            if (!Live(puppetMaster)) return;
            try
            {
                puppetMaster.muscleSpring = defaultMuscleSpring;
                puppetMaster.muscleDamper = defaultMuscleDamper;
                puppetMaster.updateJointAnchors = defaultUpdateAnchors;
            }
            catch { }
        }

        void RemoveWeights()
        {
            if (!Live(puppetMaster)) return;
            try
            {
                puppetMaster.muscleSpring = 0f;
                puppetMaster.muscleDamper = 0f;
                puppetMaster.updateJointAnchors = false;
            }
            catch { }
        }

        public IEnumerator CoOnSpawn(long ownerId, SimplifiedTransform simplifiedTransform, ushort endsBuild = 0)
        {
            try
            {
                // Restart need is decided before deactivating, since NeedsRestart reads
                // activeSelf; a pool cycle and the new transform then apply with the object
                // inactive for one frame.
                bool restart = NeedsRestart() || IsNpcRoot();
                gameObject.SetActive(false);
                yield return null;
                simplifiedTransform.Apply(transform);
                gameObject.SetActive(true);
                if (restart) RestartLikeHost();
                SetOwner(ownerId);
            }
            finally
            {
                // The build counter is ended even if the body throws or the coroutine is stopped
                // early.
                if (endsBuild != 0) NpcPending.EndBuild(endsBuild);
            }
        }

        bool NeedsRestart()
        {
            try
            {
                // Inactive, or a dead brain or puppet, means the body needs a fresh pool start.
                if (!gameObject.activeSelf) return true;
                EnsureSearched();
                if (Live(brain) && brain.isDead) return true;
                if (Live(puppetMaster) && puppetMaster.isDead) return true;
            }
            catch { }
            return false;
        }

        public void RestartLikeHost()
        {
            // An NPC declared dead is not restarted.
            if (DeclaredDead) return;
            var poolee = Live(Poolee) ? Poolee : GetComponent<Poolee>();
            if (!Live(poolee)) return;
            bool wasOverride = SpawnManager.SpawnOverride;
            // SpawnOverride is set for the restart and always put back to its previous value.
            SpawnManager.SpawnOverride = true;
            try
            {
                if (GameCalls.PooleeOnSpawn(poolee, transform.localScale))
                    NpcTrace.Log("restarted #" + id + " " + NpcTrace.Name(gameObject) + " the way the host's pool did");
                else
                    EntangleLogger.Debug("[PooleeSync] Could not restart " + gameObject.name + " #" + id, System.ConsoleColor.White);
            }
            catch (Exception e)
            {
                EntangleLogger.Debug("[PooleeSync] Could not restart " + gameObject.name + " #" + id + ": " + e.Message, System.ConsoleColor.White);
            }
            finally
            {
                SpawnManager.SpawnOverride = wasOverride;
            }
            // When this copy is following, the zeroed muscle settings are applied again after the
            // restart.
            if (weightsRemoved) RemoveWeights();
            WakeTick();
        }

        /// <summary>The body records, or none worth sending.</summary>
        public static Rigidbody[] SyncBodies(GameObject root)
        {
            // A null or destroyed root gives an empty array.
            if (!root) return new Rigidbody[0];
            return OmniProjector.SyncBodies(root);
        }

        /// <summary>Not null, and still us.</summary>
        static bool Live(UnityEngine.Object obj) => ObjectSync.Live(obj);

        /// <summary>The syncable on an NPC's root when the root is that NPC's own, or null.</summary>
        public static PooleeSyncable SyncedNpcOf(Transform t)
        {
            // Only a synced component on an NPC root is returned; other poolees give null.
            var poolee = SceneEventSync.FindPooleeSyncable(t);
            if (!Live(poolee)) return null;
            return poolee.IsNpcRoot() ? poolee : null;
        }

        // Pools are fixed at build, so "does this poolee carry an AI or a turret"
        // cannot change after the first look.
        bool IsNpcRoot()
        {
            // The answer is cached after the first successful look; a failed look returns false
            // without caching, so it is tried again.
            if (npcKind < 0)
            {
                try
                {
                    npcKind = GetComponentInChildren<AIBrain>(true) || TurretSync.IsTurret(gameObject) ? 1 : 0;
                }
                catch { return false; }
            }
            return npcKind == 1;
        }

        public static void OnSceneCleanup()
        {
            // Components are detached while byBehaviour still exists, then every routing table is
            // emptied.
            npcPoolees.Clear();
            DetachAll();
            byBehaviour.Clear();
            unsyncedBehaviours.Clear();
            HitSource.OnSceneCleanup();
            NpcMeleeHook.OnSceneCleanup();
        }

        /// <summary>
        /// The lookup is one-per-id and the cache one-per-entity; together
        /// they reach more entities than either does.
        /// </summary>
        static void DetachAll()
        {
            // Collects the union of the lookup and the cache, deduplicated by reference, then
            // clears the lookup before detaching each one.
            var all = new List<PooleeSyncable>();
            try
            {
                foreach (var entry in _PooleeLookup.Values) all.Add(entry);
                foreach (var entry in _Cache.m_Cache.Values)
                {
                    bool have = false;
                    for (int i = 0; i < all.Count && !have; i++) have = Il2CppObject.ReferenceEquals(all[i], entry);
                    if (!have) all.Add(entry);
                }
            }
            catch { /* unit already gone */ }
            _PooleeLookup.Clear();
            for (int i = 0; i < all.Count; i++)
                try { if (Live(all[i])) all[i].Detach(); }
                catch { /* body is going */ }
        }

        /// <summary>Hands the NPC back to its own AI and removes this component.</summary>
        void Detach()
        {
            // Control goes back to the NPC's own AI before the component leaves; clearing id and
            // setting detached make every lookup ignore it until Unity destroys it.
            try { SimulateLocally(); }
            catch { /* body is going */ }
            UnregisterBehaviours();
            detached = true;
            transforms = null;
            id = 0;
            UnityEngine.Object.Destroy(this);
        }

        /// <summary>Counts living NPCs: (running here, followed).</summary>
        public static void CountNpcs(out int here, out int followed)
        {
            // Only live brains count; owner 0 counts as followed, not as running here.
            here = 0; followed = 0;
            long me = SteamIntegration.currentUserId;
            foreach (var p in _PooleeLookup.Values)
            {
                try
                {
                    if (!Live(p)) continue;
                    p.EnsureSearched();
                    if (!Live(p.brain) || p.brain.isDead) continue;
                    if (p.CurrentOwner() == me) here++; else followed++;
                }
                catch { /* torn mid-frame */ }
            }
        }

        /// <summary>True when this transform belongs to an NPC's puppet body (deep-search + cache).</summary>
        public static bool IsNpcBody(Transform t)
        {
            if (!t) return false;
            try
            {
                // An entity counts as an NPC body when it is a synced NPC, sits under a
                // PuppetMaster or omniwheel, or its nearest poolee carries an AIBrain.
                if (SyncedNpcOf(t) != null) return true;
                // An unsynced puppet body counts too.
                if (t.GetComponentInParent<PuppetMaster>() != null
                    || t.GetComponentInParent<BehaviourOmniwheel>() != null)
                    return true;
                // Only the nearest ancestor with a Poolee decides; its answer is cached by
                // instance id.
                for (var p = t; p; p = p.parent)
                {
                    var poolee = Poolee.Cache.Get(p.gameObject);
                    if (!poolee) continue;
                    int instanceId = poolee.GetInstanceID();
                    if (!npcPoolees.TryGetValue(instanceId, out bool isNpc))
                    {
                        isNpc = poolee.GetComponentInChildren<AIBrain>(true);
                        npcPoolees[instanceId] = isNpc;
                    }
                    return isNpc;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Carry or release: every bone of this NPC is queued for, or
        /// released from, the local hand.
        /// </summary>
        public void Hold(bool grab)
        {
            // Bones without an id are skipped, since no queue message can name them; WakeTick
            // makes the next tick see the new holder at once.
            EnsureTransforms();
            if (transforms == null) return;
            for (int i = 0; i < transforms.Length; i++)
            {
                var t = transforms[i];
                if (Live(t) && t.objectId != 0)
                {
                    if (grab) t.SendEnqueue();
                    else t.SendDequeue();
                }
            }
            WakeTick();
        }

        /// <summary>The body answering for this NPC's health.</summary>
        SubBehaviourHealth Health()
        {
            try
            {
                var b = Live(brain) ? brain.behaviour : null;
                return b != null ? b.health : null;
            }
            catch { return null; } // brain gone mid-dismantle
        }

        void SyncHealth(bool owned)
        {
            // Only the owner broadcasts health. It sends the first reading, any drop, or any
            // change of 0.25 or more: from 10, a reading of 9.99 is sent as a drop, 10.2 is not,
            // and 10.3 is.
            if (Time.time < nextHealthCheck || id == 0) return;
            nextHealthCheck = Time.time + HealthInterval;
            try
            {
                if (!Live(brain) || brain.isDead) return;
                var health = Health();
                if (health == null) return;
                if (!owned)
                {
                    // Non-owners reset the sent value, so taking ownership sends the current
                    // health at once.
                    sharedHp = -1f;
                    return;
                }
                float hp = health.cur_hp;
                bool dropped = sharedHp >= 0f && hp < sharedHp - 0.001f;
                if (sharedHp < 0f || dropped || Math.Abs(hp - sharedHp) >= 0.25f)
                {
                    sharedHp = hp;
                    SendHealth(hp);
                }
            }
            catch { }
        }

        void SendHealth(float value)
        {
            // Sent on the reliable channel to everyone.
            if (Node.activeNode == null) return;
            var message = NetworkMessage.CreateMessage(BuiltInMessageType.NpcHealth,
                new NpcHealthMessageData { spawnId = id, value = value });
            if (message != null) Node.activeNode.BroadcastMessage(NetworkChannel.Reliable, message.GetBytes());
        }

        public void ApplyHealth(float value)
        {
            try
            {
                EnsureSearched();
                // Only non-owners apply remote health; the owner's own value stands.
                if (!Live(brain) || brain.isDead || CurrentOwner() == SteamIntegration.currentUserId) return;
                var health = Health();
                if (health == null) return;
                // The first applied value only sets the baseline. After that, from 50 to 42 the
                // NPC loses 8 and plays pain, unless the value is 0 or we hit it ourselves within
                // OwnHitEcho.
                float lost = knownHp >= 0f ? knownHp - value : 0f;
                health.cur_hp = value;
                knownHp = value;
                // Our own hit already played its pain when we sent it.
                if (lost > 0.001f && value > 0f && Time.realtimeSinceStartup - ownHitAt > OwnHitEcho)
                    Pain(lost);
            }
            catch { }
        }

        /// <summary>
        /// The local hit on a body that someone else runs is handed to
        /// whoever runs this NPC.
        /// </summary>
        public void ForwardAttack(IntPtr hit)
        {
            // Reads the native hit through HitLayout offsets and forwards it to the NPC's runner,
            // playing pain here at once.
            if (id == 0 || Node.activeNode == null) return;
            unsafe
            {
                if (*(int*)((byte*)hit + HitLayout.attack + HitLayout.attackType)
                        == (int)StressLevelZero.Combat.AttackType.Blunt)
                {
                    // A blunt blow keeps reporting while it touches; the frames
                    // in between are still the same blow.
                    if (Time.time < nextBluntForward) return;
                    nextBluntForward = Time.time + BluntGap;
                }
                byte* d = (byte*)hit + HitLayout.attack;
                float damage = *(float*)(d + HitLayout.damage);
                var force = *(Vector3*)(d + HitLayout.force);
                // Hits with no positive damage and almost no force are not forwarded; a NaN damage
                // counts as none.
                if (!(damage > 0f) && FastMath.SqrMag(force) < 0.0001f) return;
                int type = *(int*)(d + HitLayout.attackType);
                // The stamp lets ApplyHealth skip replaying pain when the owner's health update
                // comes back.
                ownHitAt = Time.realtimeSinceStartup;
                Pain(damage);
                SendHit(new NpcHitMessageData
                {
                    spawnId = id,
                    attacker = SteamIntegration.currentUserId,
                    kind = NpcHitKind.Attack,
                    muscle = (short)(*(int*)((byte*)hit + HitLayout.muscleIndex)),
                    damage = damage,
                    attackType = (byte)type,
                    origin = *(Vector3*)(d + HitLayout.origin),
                    normal = *(Vector3*)(d + HitLayout.normal),
                    force = force
                });
                NpcTrace.Log("#" + id + " hit by us (" + (StressLevelZero.Combat.AttackType)type + ", "
                    + damage.ToString("F2") + "), sent to " + CurrentOwner());
            }
        }

        /// <summary>
        /// Only the client running the NPC applies a forwarded hit.
        /// </summary>
        public void ApplyHit(NpcHitMessageData hit)
        {
            // Only the runner applies a forwarded hit; a dead NPC answers the attacker instead.
            if (CurrentOwner() != SteamIntegration.currentUserId) return;
            try
            {
                EnsureSearched();
                if (!Live(brain) || brain.isDead || NpcStateSync.IsDead(brain))
                {
                    TellDead(hit.attacker);
                    return;
                }

                Rigidbody bone = null;
                Collider boneCollider = null;
                try
                {
                    var muscles = Live(puppetMaster) ? puppetMaster.muscles : null;
                    // The muscle index is bounds-checked, so an out-of-range index leaves the bone
                    // and collider null.
                    if (muscles != null && hit.muscle >= 0 && hit.muscle < muscles.Length
                        && muscles[hit.muscle] != null)
                    {
                        bone = muscles[hit.muscle].rigidbody;
                        boneCollider = bone ? bone.GetComponent<Collider>() : null;
                    }
                }
                catch { /* puppet gone */ }

                TriggerRefProxy proxy = null;
                try
                {
                    // No local representation for them: react with no named attacker.
                    if (PlayerRepresentation.representations.TryGetValue(hit.attacker, out var rep) && rep != null)
                        proxy = rep.EnemyProxy;
                }
                catch { /* representation torn down */ }

                var health = Health();
                // Health is read before and after only for the trace; a missing health logs a loss
                // of 0.
                float before = health != null ? health.cur_hp : 0f;
                if (hit.kind == NpcHitKind.Impact) ApplyImpact(hit, bone, proxy);
                else ReplayAttack(hit, boneCollider, proxy);
                float after = health != null ? health.cur_hp : 0f;
                NpcTrace.Log("#" + id + " took " + (before - after).ToString("F3") + " from " + hit.attacker
                    + "'s " + (hit.kind == NpcHitKind.Impact ? "strike" : ((StressLevelZero.Combat.AttackType)hit.attackType).ToString()));
            }
            catch (Exception e) { EntangleLogger.Debug("[NpcHit] #" + id + ": " + e.Message, System.ConsoleColor.White); }
        }

        /// <summary>Says whoever hit this dead body that it is; once a second per NPC is plenty.</summary>
        void TellDead(long attacker)
        {
            // Ignores unknown or local attackers and answers at most once per second.
            if (Time.time < nextDeadReply || attacker == 0 || attacker == SteamIntegration.currentUserId) return;
            nextDeadReply = Time.time + 1f;
            if (NpcStateSync.SendDeath(attacker, id))
                NpcTrace.Log("#" + id + " was hit by " + attacker + " but is dead here; told them");
        }

        /// <summary>
        /// Run the sender's own hit details through every behaviour
        /// registered for this entity.
        /// </summary>
        unsafe void ReplayAttack(NpcHitMessageData hit, Collider collider, TriggerRefProxy proxy)
        {
            // Builds a zeroed native hit buffer of hitSize bytes on the stack, fills the sender's
            // fields, and runs it through each tracked behaviour; with no layout or behaviours
            // nothing happens.
            if (!HitLayout.Ok || behaviours.Count == 0) return;
            int size = HitLayout.hitSize;
            byte* buf = stackalloc byte[size];
            for (int i = 0; i < size; i++) buf[i] = 0;
            // A muscle index below zero is sent as zero.
            *(int*)(buf + HitLayout.muscleIndex) = hit.muscle < 0 ? 0 : hit.muscle;
            byte* attack = buf + HitLayout.attack;
            *(float*)(attack + HitLayout.damage) = hit.damage;
            *(Vector3*)(attack + HitLayout.normal) = hit.normal;
            *(Vector3*)(attack + HitLayout.origin) = hit.origin;
            *(Vector3*)(attack + HitLayout.force) = hit.force;
            *(int*)(attack + HitLayout.attackType) = hit.attackType;
            *(IntPtr*)(attack + HitLayout.collider) = collider ? collider.Pointer : IntPtr.Zero;
            *(IntPtr*)(attack + HitLayout.proxy) = proxy != null ? proxy.Pointer : IntPtr.Zero;
            // The pointer list is copied first, so registrations changed during a run do not
            // affect the loop.
            var all = behaviours.ToArray();
            for (int i = 0; i < all.Length; i++) NpcHitHook.Run(all[i], (IntPtr)buf);
        }

        void ApplyImpact(NpcHitMessageData hit, Rigidbody bone, TriggerRefProxy proxy)
        {
            var b = Nav();
            var health = Health();
            if (b == null || health == null || hit.muscle < 0) return;
            // The push is applied even when damage is then skipped for blocked collisions or zero
            // health.
            if (bone && FastMath.SqrMag(hit.force) > 0.0001f) bone.AddForceAtPosition(hit.force, hit.origin, ForceMode.Impulse);
            if (Time.time < b._blockCollisionsUntil || health.cur_hp <= 0f) return;
            // A frozen puppet is resurrected before it is stunned.
            try { if (Live(puppetMaster) && puppetMaster.isFrozen) puppetMaster.Resurrect(); } catch { }
            // The stun result drives the pain amount, and the attacker's proxy is added as a
            // threat with the hit's damage.
            float stun = health.Stun(hit.muscle, hit.damage);
            if (stun > 0f) Pain(stun);
            try { if (proxy != null && b.sensors != null) b.sensors.AddThreat(proxy, hit.damage); } catch { }
        }

        /// <summary>The local pain sound and face, at most once per gap.</summary>
        void Pain(float amount)
        {
            // Amounts of 0.001 or less play nothing; otherwise pain plays at most once per PainGap
            // of real time.
            if (amount <= 0.001f) return;
            float now = Time.realtimeSinceStartup;
            if (now - lastPain < PainGap) return;
            lastPain = now;
            try
            {
                var b = Live(brain) ? brain.behaviour : null;
                if (b == null) return;
                try
                {
                    var sfx = b.sfx;
                    if (sfx != null) sfx.Pain(amount);
                }
                catch { }
                try
                {
                    var legs = b.TryCast<BehaviourPowerLegs>();
                    var face = legs != null ? legs.faceAnim : null;
                    if (face != null) face.Pain(amount);
                }
                catch { }
            }
            catch { }
        }

        public void NoteBoneMoved() => lastBoneMove = Time.time;

        /// <summary>A bone of this body moved within the last hit gap.</summary>
        public bool PoseMoving => Time.time - lastBoneMove < HitGap;

        /// <summary>
        /// The snap window is two and a half fixed steps: with a 0.02 s step it lasts 0.05 s of
        /// fixed time.
        /// </summary>
        public void RequestSnap() => snapUntil = Time.fixedTime + Time.fixedDeltaTime * 2.5f;

        public bool SnapPending => Time.fixedTime <= snapUntil;

        /// <summary>Runs the next puppet check at once and starts a fresh owner tenure.</summary>
        public void WakeTick()
        {
            // Zeroing the timer runs TickPuppet on the next FixedUpdate; the tenure reset holds
            // off handoffs for HandoffTenure.
            nextMuscleCheck = 0f;
            lastOwnerChange = Time.time;
        }

        /// <summary>When the owner of this NPC last changed here.</summary>
        public float LastOwnerChange => lastOwnerChange;

        /// <summary>Hands the NPC to a player to fight.</summary>
        public void HandTo(long player)
        {
            // Takes effect locally at once; a client's message is only a proposal the host may
            // refuse.
            SetOwner(player);
            SendOwner(player, fighting: true);
        }

        /// <summary>
        /// Whether the remote player running this NPC has sent nothing for
        /// the given seconds, so the host may take it back.
        /// </summary>
        internal bool OwnerSilentFor(float seconds)
        {
            // Only a live, active NPC owned by another player still in the lobby can be silent,
            // and never while held or within the given seconds of an owner change. With 5 seconds,
            // a last receive at 100 and now 106, it is silent.
            if (transforms == null || id == 0) return false;
            try
            {
                if (!gameObject.activeInHierarchy) return false;
                EnsureSearched();
                if (!Live(brain) || brain.isDead) return false;
                var owner = CurrentOwner();
                if (owner == 0 || owner == SteamIntegration.currentUserId) return false;
                if (!PlayerRepresentation.representations.ContainsKey(owner)) return false;
                float now = Time.time;
                if (now - lastOwnerChange < seconds) return false;
                bool any = false;
                float latest = -1f;
                for (int i = 0; i < transforms.Length; i++)
                {
                    var t = transforms[i];
                    if (!Live(t)) continue;
                    if (t.ownerQueue != null && t.ownerQueue.Count > 0) return false;
                    any = true;
                    if (t.netReceiveTime > latest) latest = t.netReceiveTime;
                }
                return any && now - latest > seconds;
            }
            catch { return false; }
        }

        internal void ReclaimForHost()
        {
            var silent = CurrentOwner();
            var me = SteamIntegration.currentUserId;
            // The silent player is blocked from getting it back through ConsiderHandoff for
            // NoHandoffSeconds.
            noHandoffTo = silent;
            noHandoffUntil = Time.time + NoHandoffSeconds;
            candidateOwner = 0;
            SetOwner(me);
            SendOwner(me);
            try
            {
                EntangleLogger.Debug("[PooleeSync] " + gameObject.name + " #" + id + " was owned by " + silent
                    + " but nothing came from them, so the host runs it again", System.ConsoleColor.White);
            }
            catch { }
        }

        internal bool ReassertOwner(long sender, float settleSeconds, float sustainSeconds, float cooldown)
        {
            // A different sender or a gap over half a second starts a new conflict; the owner is
            // restated only after it lasts sustainSeconds, past the settle time and the cooldown,
            // and when the sender is neither the owner nor queued on any bone.
            float now = Time.time;
            if (sender != wrongSender || now - wrongLast > 0.5f)
            {
                wrongSender = sender;
                wrongSince = now;
            }
            wrongLast = now;
            if (now - wrongSince < sustainSeconds) return false;
            if (now - lastOwnerChange < settleSeconds || now < nextReassert) return false;
            var owner = CurrentOwner();
            if (owner == 0 || owner == sender) return false;
            for (int i = 0; transforms != null && i < transforms.Length; i++)
            {
                var t = transforms[i];
                if (Live(t) && t.ownerQueue != null && t.ownerQueue.Contains(sender)) return false;
            }
            nextReassert = now + cooldown;
            // Restates the existing owner with a new settled grant when called on the host;
            // ownership is not changed here.
            SendOwner(owner);
            try
            {
                EntangleLogger.Debug("[PooleeSync] " + gameObject.name + " #" + id + " was being run by " + sender
                    + " as well; told everyone it is " + owner + "'s", System.ConsoleColor.White);
            }
            catch { }
            return true;
        }

        public static void DespawnPoolee(Poolee poolee, bool playVFX = false)
        {
            if (!Live(poolee)) return;
            // The game's despawn is attempted first; the object is then deactivated in case it is
            // still active.
            try { GameCalls.PooleeDespawn(poolee, playVFX, Color.white); }
            catch { }
            try
            {
                if (Live(poolee) && poolee.gameObject.activeSelf) poolee.gameObject.SetActive(false);
            }
            catch { }
        }

        public static bool ReportLocalHit(Collision c, float push, Vector3 from)
        {
            // Reports only with a lobby, and only for bodies on a synced NPC root.
            if (!SteamIntegration.hasLobby || c == null) return false;
            try
            {
                var body = c.rigidbody;
                if (!body) return false;
                var poolee = SyncedNpcOf(body.transform);
                return poolee != null && poolee.ReportHit(c, body, push, from);
            }
            catch { return false; }
        }

        /// <summary>Judge a local strike against our own copy of the brain and send it to the NPC's runner.</summary>
        public bool ReportHit(Collision c, Rigidbody bone, float push, Vector3 from)
        {
            // Only strikes on NPCs run elsewhere are reported, at most once per HitGap.
            if (id == 0 || Node.activeNode == null || RunsHere) return false;
            if (Time.time < nextHitReport) return false;

            EnsureSearched();
            if (!Live(brain)) return false;
            var b = brain.behaviour;
            if (b == null) return false;

            float damage = 0f;
            // The local copy of the brain judges the impulse, so the runner gets damage as we saw
            // it.
            try { damage = b.ProcessImpulse(c, bone); }
            catch { damage = 0f; }
            if (!(damage >= MinImpact)) return false;

            // The first contact gives the hit point and normal; without contacts the bone's centre
            // of mass and straight up are used.
            var at = bone.worldCenterOfMass;
            var towards = Vector3.up;
            try
            {
                if (c.contactCount > 0)
                {
                    var contact = c.GetContact(0);
                    at = contact.point;
                    towards = contact.normal;
                }
            }
            catch { /* runs mid-collision */ }

            // The force points from the attacker to the bone's centre, or against the contact
            // normal when the two coincide, scaled by the push clamped to 0..MaxHitPush.
            var toBody = bone.worldCenterOfMass - from;
            toBody = toBody.sqrMagnitude > 0.0001f ? toBody.normalized : -towards;
            var force = toBody * Mathf.Clamp(push, 0f, MaxHitPush);

            nextHitReport = Time.time + HitGap;
            ownHitAt = Time.realtimeSinceStartup;
            Pain(damage);
            SendHit(new NpcHitMessageData
            {
                spawnId = id,
                attacker = SteamIntegration.currentUserId,
                kind = NpcHitKind.Impact,
                muscle = (short)MuscleOf(bone),
                damage = damage,
                attackType = (byte)StressLevelZero.Combat.AttackType.Blunt,
                origin = at,
                normal = towards,
                force = force
            });
            NpcTrace.Log("#" + id + " struck by us (impulse " + damage.ToString("F2") + "), sent to " + CurrentOwner());
            return true;
        }

        void SendHit(NpcHitMessageData hit)
        {
            // Both callers in this class check the network node before sending.
            var message = NetworkMessage.CreateMessage(BuiltInMessageType.NpcHit, hit);
            if (message != null) Node.activeNode.BroadcastMessage(NetworkChannel.Reliable, message.GetBytes());
        }

        public bool HeldByOther(long except)
        {
            // True when any live bone's queue holds a player other than except; an empty queue
            // never counts.
            if (transforms == null) return false;
            for (int i = 0; i < transforms.Length; i++)
            {
                var t = transforms[i];
                if (Live(t) && t.ownerQueue != null)
                    for (int j = 0; j < t.ownerQueue.Count; j++)
                        if (t.ownerQueue[j] != except) return true;
            }
            return false;
        }

        int MuscleOf(Rigidbody body)
        {
            try
            {
                // Returns the muscle index whose rigidbody is this body, or -1 when there is no
                // puppet or no match.
                if (!Live(puppetMaster) || !body) return -1;
                var muscles = puppetMaster.muscles;
                for (int k = 0; muscles != null && k < muscles.Length; k++)
                    if (muscles[k] != null && muscles[k].rigidbody == body) return k;
            }
            catch { /* puppet going */ }
            return -1;
        }
    }
}
