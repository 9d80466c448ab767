/*
 * Checks how props, pooled NPCs, spawn-gun items, turrets and breakables are shared between a
 * host, Alice (1001), and Bob (1002) or a late player (1003). Bob starts a real client process.
 * From injects a message as if a user had sent it, and To picks the recorded outgoing messages for
 * one recipient out of TestGame.sent, which tests clear so that only their own traffic is
 * asserted. Messages are decoded at fixed byte offsets. To act as a client, a test nulls
 * Server.instance and clears Node.isServer, then restores both in finally. NpcOwnership grant
 * numbers and NpcPending held updates are also tested directly.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Entanglement.Data;
using Entanglement.Network;
using Entanglement.Objects;
using Entanglement.Representation;
using PuppetMasta;
using StressLevelZero.AI;
using StressLevelZero.Combat;
using StressLevelZero.Data;
using StressLevelZero.Pool;
using StressLevelZero.Props;
using StressLevelZero.Props.Weapons;
using StressLevelZero.Zones;
using UnityEngine;
using Xunit;
using static Entanglement.Tests.TestGame;
using Object = UnityEngine.Object;

namespace Entanglement.Tests
{
    public partial class NpcTests
    {
        /// <summary>
        /// Every outgoing message as (recipient, bytes); clearing it bounds what each assertion
        /// sees.
        /// </summary>
        private static List<(long to, byte[] data)> sent => TestGame.sent;

        private static List<(SceneEventType type, ushort arg, string path)> Events(long user)
        {
            // SceneEvent layout as read here: event type at byte 1, ushort argument at 2 to 3,
            // UTF-8 object path from byte 7 to the end.
            return To(user, BuiltInMessageType.SceneEvent).Select(d => ((SceneEventType)d[1], BitConverter.ToUInt16(d, 2), Encoding.UTF8.GetString(d, 7, d.Length - 7))).ToList();
        }

        private static Player Bob()
        {
            Hosting();
            var bob = TestGame.StartPlayer("1002", "Bob", "+connect_lobby", SteamIntegration.lobby.m_SteamID.ToString());
            // Waiting for Bob's representation means the host has fully taken him in. The clear
            // after it hides the join traffic from the test's asserts.
            Assert.True(TestGame.RunUntil(() => PlayerRepresentation.representations.ContainsKey(1002)));
            sent.Clear();
            return bob;
        }

        // An NPC with its brain, puppet and three bones, waiting in a pool of that title.
        private static Pool PooledNpc(string title, out AIBrain brain)
        {
            // Health 10 is the baseline the damage asserts subtract from. The three bone
            // Rigidbodies are children of the root, and spawn ids cover them. The root is left
            // inactive and added to _pooledObjects, so Spawn hands out this object, since the pool
            // has no prefab. Registering in DynamicPools under the title lets messages naming the
            // title find the pool.
            var root = new GameObject(title);
            var poolee = root.AddComponent<Poolee>();
            brain = new GameObject("Brain").AddComponent<AIBrain>();
            brain.transform.SetParent(root.transform, false);
            brain.behaviour = brain.gameObject.AddComponent<BehaviourBaseNav>();
            brain.behaviour.health.cur_hp = 10f;
            brain.puppetMaster = brain.gameObject.AddComponent<PuppetMaster>();
            brain.puppetMaster.behaviours = new BehaviourBase[] { brain.behaviour };
            brain.puppetMaster.muscles = new Muscle[3];
            for (int i = 0; i < 3; i++)
            {
                var bone = new GameObject("Bone" + i).AddComponent<Rigidbody>();
                bone.transform.SetParent(root.transform, false);
                brain.puppetMaster.muscles[i] = new Muscle { rigidbody = bone };
            }
            root.SetActive(false);
            var pool = new GameObject("Pool " + title).AddComponent<Pool>();
            PoolManager.DynamicPools[title] = pool;
            poolee.pool = pool;
            pool._pooledObjects.Add(poolee);
            return pool;
        }

        private static PooleeSyncable Spawned(Pool pool)
        {
            // Spawns at (3, 0, 3) and returns the PooleeSyncable registered for the spawned
            // object, which must exist by the time Spawn returns.
            return PooleeSyncable._Cache.Get(pool.Spawn(new Vector3(3f, 0f, 3f), Quaternion.identity).gameObject);
        }

        [Fact]
        public void APropAliceGrabsIsCreatedForBobAndOneBobGrabsGetsItsIdBackForHisSlot()
        {
            using var bob = Bob();
            var crate = new GameObject("GrabCrate").AddComponent<Rigidbody>();
            PlayerScripts.playerLeftHand.AttachObject(crate.gameObject);
            var sync = TransformSyncable.cache.Get(crate.gameObject);
            // Grabbing gives the crate a nonzero object id owned by Alice, with her in its owner
            // queue.
            Assert.True(sync.objectId != 0 && sync.IsOwner() && sync.ownerQueue.Contains(1001));
            // TransformCreate carries the ushort object id at offset 2 and the object path from
            // offset 13.
            var create = To(1002, BuiltInMessageType.TransformCreate).Single();
            Assert.Equal(sync.objectId, BitConverter.ToUInt16(create, 2));
            Assert.Equal("GrabCrate", Encoding.UTF8.GetString(create, 13, create.Length - 13));
            Assert.True(TestGame.RunUntil(() => To(1002, BuiltInMessageType.TransformSync).Any(), 2));

            var barrel = new GameObject("GrabBarrel").AddComponent<Rigidbody>();
            // Bob names an object by path and asks for an id; the host replies with an IDCallback
            // holding his callback index at 1 and the new id at 4.
            From(1002, BuiltInMessageType.TransformCreate, new TransformCreateMessageData { ownerId = 1002, callbackIndex = 4, objectPath = "GrabBarrel" });
            var theirs = TransformSyncable.cache.Get(barrel.gameObject);
            var callback = To(1002, BuiltInMessageType.IDCallback).Single();
            Assert.Equal(4, BitConverter.ToUInt16(callback, 1));
            Assert.Equal(theirs.objectId, BitConverter.ToUInt16(callback, 4));
            Assert.Equal(new long[] { 1002 }, theirs.ownerQueue);
            PlayerScripts.playerLeftHand.DetachObject(crate.gameObject);
            // Letting go empties the crate's owner queue.
            Assert.Empty(sync.ownerQueue);
            Object.Destroy(crate.gameObject);
            Object.Destroy(barrel.gameObject);
        }

        [Fact]
        public void AnNpcAlicesPoolSpawnsReachesBobWithConsecutiveBoneIdsSharesItsHealthAndIsHisOnceHeAsks()
        {
            using var bob = Bob();
            var npc = Spawned(PooledNpc("SpawnFord", out var brain));
            var spawn = To(1002, BuiltInMessageType.SpawnClient).Single();
            // SpawnClient is read as: byte 1 is 3, ushort spawn id at 2, pool title from offset
            // 23. The three bones take ids npc.id, npc.id + 1 and npc.id + 2.
            Assert.Equal(((byte)3, npc.id, "SpawnFord"), (spawn[1], BitConverter.ToUInt16(spawn, 2), Encoding.UTF8.GetString(spawn, 23, spawn.Length - 23)));
            Assert.Equal(new[] { npc.id, npc.id + 1, npc.id + 2 }, npc.transforms.Select(t => (int)t.objectId));
            // NpcHealth carries the health float at offset 3; the host keeps sending it while it
            // runs the NPC.
            Assert.True(TestGame.RunUntil(() => To(1002, BuiltInMessageType.NpcHealth).Any(h => BitConverter.ToSingle(h, 3) == 10f), 2));
            Assert.True(npc.RunsHere && brain.enabled);

            From(1002, BuiltInMessageType.NpcOwner, new NpcOwnerMessageData { spawnId = npc.id, owner = 1002, proposal = true });
            var grant = To(1002, BuiltInMessageType.NpcOwner).Single();
            // The grant carries the new owner at 3, the current grant number at 12 and a 0 byte at
            // 14. After it, the host's brain and behaviour are switched off and Bob's health
            // reports are applied.
            Assert.Equal((1002L, NpcOwnership.Current(npc.id), (byte)0), (BitConverter.ToInt64(grant, 3), BitConverter.ToUInt16(grant, 12), grant[14]));
            Assert.True(TestGame.RunUntil(() => !brain.enabled && !brain.behaviour.enabled, 2));
            From(1002, BuiltInMessageType.NpcHealth, new NpcHealthMessageData { spawnId = npc.id, value = 4f });
            Assert.Equal(4f, brain.behaviour.health.cur_hp);
            Object.Destroy(npc.gameObject);
        }

        [Fact]
        public void BobsStrikeIsAppliedByWhoeverRunsTheNpcAndItsHealthGoesBack()
        {
            using var bob = Bob();
            var npc = Spawned(PooledNpc("HitFord", out var brain));
            // An Impact strike of 3 on muscle 1 with a force of 5 along y.
            var strike = new NpcHitMessageData { spawnId = npc.id, attacker = 1002, kind = NpcHitKind.Impact, muscle = 1, damage = 3f, force = new Vector3(0f, 5f, 0f) };
            From(1002, BuiltInMessageType.NpcHit, strike);
            Assert.Equal(7f, brain.behaviour.health.cur_hp);
            // The force shows up as a y velocity of 5 on the struck bone's body.
            Assert.Equal(5f, npc.transforms[1].rb.velocity.y);
            Assert.Equal(PlayerRepresentation.representations[1002].EnemyProxy, brain.behaviour.sensors.target);
            Assert.True(TestGame.RunUntil(() => To(1002, BuiltInMessageType.NpcHealth).Any(h => BitConverter.ToSingle(h, 3) == 7f), 2));

            From(1002, BuiltInMessageType.NpcOwner, new NpcOwnerMessageData { spawnId = npc.id, owner = 1002, proposal = true });
            // Once Bob runs the NPC, the same strike sent to the host is not applied again, so
            // health stays at 7.
            From(1002, BuiltInMessageType.NpcHit, strike);
            Assert.Equal(7f, brain.behaviour.health.cur_hp);
            Object.Destroy(npc.gameObject);
        }

        // A pool of that title that makes crates, and the spawnable that names it.
        private static Pool CratePool(string title, out SpawnableObject spawnable)
        {
            // With no pooled objects but a Prefab set, Spawn here creates crates from the inactive
            // prefab.
            var prefab = new GameObject(title);
            prefab.AddComponent<Rigidbody>();
            prefab.SetActive(false);
            var pool = new GameObject("Pool " + title).AddComponent<Pool>();
            pool.Prefab = prefab;
            PoolManager.DynamicPools[title] = pool;
            spawnable = new SpawnableObject { title = title, prefab = prefab };
            return pool;
        }

        [Fact]
        public void AlicesBodyStrikingAnNpcBobRunsIsSentToHimAndTakesNoBone()
        {
            using var bob = Bob();
            var npc = Spawned(PooledNpc("StrikeFord", out var brain));
            From(1002, BuiltInMessageType.NpcOwner, new NpcOwnerMessageData { spawnId = npc.id, owner = 1002, proposal = true });
            // Cleared after the handover so that only the contact's messages are checked.
            sent.Clear();
            var body = PlayerScripts.playerLeftHand.GetComponent<LocalBodyContact>();
            // Alice's hand touching bone 1 with an impulse of 6 becomes an NpcHit of 6 for muscle
            // 1. Every bone keeps Bob as staleOwner and no SyncOwner is sent, so Alice takes no
            // bone.
            body.OnCollisionEnter(new Collision { rigidbody = npc.transforms[1].rb, impulse = new Vector3(0f, 0f, 6f) });
            var hit = To(1002, BuiltInMessageType.NpcHit).Single();
            Assert.Equal((npc.id, 1001L, (short)1, 6f), (BitConverter.ToUInt16(hit, 1), BitConverter.ToInt64(hit, 3), BitConverter.ToInt16(hit, 12), BitConverter.ToSingle(hit, 14)));
            Assert.All(npc.transforms, t => Assert.Equal(1002, t.staleOwner));
            Assert.Empty(To(1002, BuiltInMessageType.SyncOwner));
            // Bob's copy has no NPC of its own, so his health echo of the strike is played as he sends it.
            From(1002, BuiltInMessageType.NpcHealth, new NpcHealthMessageData { spawnId = npc.id, value = 10f - BitConverter.ToSingle(hit, 14) });
            // Bob's echo of 10 - 6 = 4 is applied as received.
            Assert.Equal(4f, brain.behaviour.health.cur_hp);
            Object.Destroy(npc.gameObject);
        }

        [Fact]
        public void BobsSpawnGunRequestIsSpawnedByAliceAndSentToHim()
        {
            using var bob = Bob();
            var pool = CratePool("GunCrate", out _);
            // Bob only requests the spawn; the host spawns the crate at Vector3.one, tells him its
            // id and keeps ownership of its body.
            From(1002, BuiltInMessageType.SpawnRequest, new SpawnRequestMessageData { title = "GunCrate", transform = new SimplifiedTransform(Vector3.one, Quaternion.identity) });
            Assert.True(TestGame.RunUntil(() => To(1002, BuiltInMessageType.SpawnClient).Any(), 2));
            var crate = PooleeSyncable._Cache.Get(pool._spawnedObjects[0].gameObject);
            Assert.Equal((Vector3.one, crate.id), (crate.transform.position, BitConverter.ToUInt16(To(1002, BuiltInMessageType.SpawnClient).Single(), 2)));
            Assert.True(crate.transforms[0].IsOwner());
            Object.Destroy(crate.gameObject);
        }

        [Fact]
        public void AlicesSpawnGunSpawnReachesBobWithHerIdsAndStaysWithHer()
        {
            using var bob = Bob();
            var pool = CratePool("HostCrate", out var spawnable);
            var gun = new GameObject("SpawnGun").AddComponent<SpawnGun>();
            gun._selectedSpawnable = spawnable;
            gun._selectedMode = UtilityModes.SPAWN;
            // The game spawns from the pool as the gun fires.
            var crate = pool.Spawn(Vector3.one, Quaternion.identity);
            gun.OnFire();
            Assert.True(TestGame.RunUntil(() => To(1002, BuiltInMessageType.SpawnClient).Any(), 2));
            var spawn = To(1002, BuiltInMessageType.SpawnClient).Single();
            var sync = PooleeSyncable._Cache.Get(crate.gameObject);
            Assert.Equal((sync.id, "HostCrate"), (BitConverter.ToUInt16(spawn, 2), Encoding.UTF8.GetString(spawn, 23, spawn.Length - 23)));
            Assert.True(crate.gameObject.activeSelf && sync.transforms[0].IsOwner());
            // The fizzler takes it back into the pool; the next shot brings the same crate out at its new place.
            crate.gameObject.SetActive(false);
            Assert.Same(crate, pool.Spawn(new Vector3(2, 1, 1), Quaternion.identity));
            gun.OnFire();
            // SimplifiedTransform is read from offset 4 of SpawnClient, so only the message for
            // the crate's second placement matches; it must reuse the crate's first id.
            Func<byte[], bool> atNewPlace = m => SimplifiedTransform.FromBytes(m, 4).position == new Vector3(2, 1, 1);
            Assert.True(TestGame.RunUntil(() => To(1002, BuiltInMessageType.SpawnClient).Any(atNewPlace)));
            Assert.Equal(sync.id, BitConverter.ToUInt16(To(1002, BuiltInMessageType.SpawnClient).First(atNewPlace), 2));
            Object.Destroy(crate.gameObject);
            Object.Destroy(gun.gameObject);

            // A host's spawn sent with no bodies, of an item with two here: both keep their ids from what comes later.
            new GameObject("Lid").AddComponent<Rigidbody>().transform.SetParent(CratePool("LidCrate", out _).Prefab.transform, false);
            // Chosen 5 ahead of the id counter so that it cannot match an id already handed out.
            // For example, lastId 10 gives id 15, and the assert expects lastId to end at 16, one
            // past id, for the prefab's two bodies.
            ushort id = (ushort)(ObjectSync.lastId + 5);
            var server = Server.instance;
            (Server.instance, Node.isServer) = (null, false);
            try { From(1001, BuiltInMessageType.SpawnClient, new SpawnClientMessageData { spawnId = id, title = "LidCrate", transform = new SimplifiedTransform(Vector3.one, Quaternion.identity) }); }
            finally { (Server.instance, Node.isServer) = (server, true); }
            // The spawn is built over several frames, so the test waits for the lookup entry
            // instead of checking at once.
            Assert.True(TestGame.RunUntil(() => PooleeSyncable._PooleeLookup.ContainsKey(id), 3));
            Assert.Equal(id + 1, ObjectSync.lastId);
            Object.Destroy(PooleeSyncable._PooleeLookup[id].gameObject);
        }

        [Fact]
        public void ADeadNpcIsToldToBobAndItsCorpseFizzlesOutOnBothSides()
        {
            using var bob = Bob();
            var pool = PooledNpc("DeadFord", out var brain);
            var npc = Spawned(pool);
            // A body is a corpse to clean once it has lived a while here.
            TestGame.RunUntil(() => false, 2.2);
            brain.OnDeath();
            // The death event carries the spawn id as argument and the path of the brain object
            // under the NPC root.
            Assert.True(TestGame.RunUntil(() => Events(1002).Contains((SceneEventType.NpcDeath, npc.id, "DeadFord/Brain")), 3));
            // Fizzling tells Bob with an NpcFizzle for the root path and deactivates the NPC here.
            Assert.True(CorpseCleanup.FizzleOldestOf(pool));
            Assert.Contains((SceneEventType.NpcFizzle, npc.id, "DeadFord"), Events(1002));
            Assert.True(TestGame.RunUntil(() => !npc.gameObject.activeSelf, 3));
            Object.Destroy(npc.gameObject);
        }

        [Fact]
        public void TurretAndBreakableChangesGoToBobAndHisComeBack()
        {
            using var bob = Bob();
            var turret = new GameObject("Turret9").AddComponent<EnemyTurret>();
            new GameObject("Head").AddComponent<Rigidbody>().transform.SetParent(turret.transform, false);
            // The state change first sends Bob a TransformCreate for the turret's Head body, then
            // a TurretState event with the state as argument.
            turret.SetState(EnemyTurret.TurretStates.Detected);
            Assert.Single(To(1002, BuiltInMessageType.TransformCreate));
            Assert.Contains((SceneEventType.TurretState, (ushort)EnemyTurret.TurretStates.Detected, "Turret9"), Events(1002));
            // Bob's TurretKill is applied to the turret, which moves to Dead.
            From(1002, BuiltInMessageType.SceneEvent, new SceneEventMessageData { eventType = SceneEventType.TurretKill, objectPath = "Turret9" });
            Assert.Equal(EnemyTurret.TurretStates.Dead, turret.state);
            // Bob's copy of a level turret, its body given an id by the host's create: his kill of it is sent.
            var copy = new GameObject("TurretB").AddComponent<EnemyTurret>();
            new GameObject("Head").AddComponent<Rigidbody>().transform.SetParent(copy.transform, false);
            var server = Server.instance;
            (Server.instance, Node.isServer) = (null, false);
            try
            {
                // enqueueOwner false gives the Head body the host's id without queuing an owner.
                From(1001, BuiltInMessageType.TransformCreate, new TransformCreateMessageData { ownerId = 1001, objectId = (ushort)(ObjectSync.lastId + 1), objectPath = "TurretB/Head", enqueueOwner = false });
                copy.Kill();
            }
            finally
            {
                (Server.instance, Node.isServer) = (server, true);
            }
            // The copy's kill is recorded in Events(1002) with argument 0 and the turret's path.
            Assert.Contains((SceneEventType.TurretKill, (ushort)0, "TurretB"), Events(1002));

            var mine = new GameObject("Box9").AddComponent<ObjectDestructable>();
            mine.transform.position = new Vector3(2f, 0f, 0f);
            mine.TakeDamage(Vector3.up, 5f, false, AttackType.Blunt);
            Assert.Contains((SceneEventType.ObjectBreak, (ushort)0, "Box9@2.00,0.00,0.00"), Events(1002));
            var theirs = new GameObject("Box10").AddComponent<ObjectDestructable>();
            // Cleared so that the check below shows that Bob's own break is applied here but not
            // sent back to him.
            sent.Clear();
            From(1002, BuiltInMessageType.SceneEvent, new SceneEventMessageData { eventType = SceneEventType.ObjectBreak, objectPath = "Box10" });
            Assert.True(theirs._isDead);
            Assert.Empty(Events(1002));

            // A prop the game doesn't break, for want of its effects, isn't sent; one that breaks makes its pieces pieces.
            var bit = new GameObject("Bit11");
            var vase = new GameObject("Vase11").AddComponent<Prop_Health>();
            vase.prop_Bits = new UnhollowerBaseLib.Il2CppReferenceArray<GameObject>(new[] { bit });
            Assert.False(BreakPieces.IsPiece(bit.transform));
            vase.TAKEDAMAGE(5f);
            Assert.Empty(Events(1002));
            // Any non-null impactSFX is enough for the break to go through; then the event is sent
            // and the bit counts as a piece.
            vase.impactSFX = vase;
            vase.TAKEDAMAGE(5f);
            Assert.Contains(Events(1002), e => e.type == SceneEventType.ObjectBreak && e.path.StartsWith("Vase11"));
            Assert.True(BreakPieces.IsPiece(bit.transform));
            Object.Destroy(turret.gameObject);
            Object.Destroy(copy.gameObject);
        }

        [Fact]
        public void APlayerWhoComesLaterIsSentTheNpcsThatAreUpWithTheirState()
        {
            Hosting();
            var npc = Spawned(PooledNpc("LateFord", out var brain));
            brain.behaviour.health.cur_hp = 6f;
            var turret = new GameObject("LateTurret").AddComponent<EnemyTurret>();
            new GameObject("Head").AddComponent<Rigidbody>().transform.SetParent(turret.transform, false);
            turret.SetState(EnemyTurret.TurretStates.Detected);
            sent.Clear();
            // 1003 does not need to have joined; the ClientReady message alone makes the host send
            // it what is up.
            From(1003, BuiltInMessageType.ClientReady, new EmptyMessageData());
            var toLate = sent.Where(m => m.to == 1003).Select(m => m.data).ToList();
            int state = toLate.FindIndex(s => s[0] == BuiltInMessageType.NpcState && BitConverter.ToUInt16(s, 1) == npc.id);
            // NpcState carries the spawn id at 1 and the health float at 3, here the 6 set above.
            Assert.Equal(6f, BitConverter.ToSingle(toLate[state], 3));
            // The spawn goes first, or the client drops the state of an NPC it doesn't have.
            Assert.InRange(toLate.FindIndex(s => s[0] == BuiltInMessageType.SpawnClient && BitConverter.ToUInt16(s, 2) == npc.id), 0, state - 1);
            // A level turret's body id goes before its state, or the late player's kill of it is not sent.
            int turretState = toLate.FindIndex(s => s[0] == BuiltInMessageType.SceneEvent && Encoding.UTF8.GetString(s, 7, s.Length - 7) == "LateTurret");
            Assert.InRange(toLate.FindIndex(s => s[0] == BuiltInMessageType.TransformCreate && Encoding.UTF8.GetString(s, 13, s.Length - 13) == "LateTurret/Head"), 0, turretState - 1);
            Object.Destroy(turret.gameObject);
            Object.Destroy(npc.gameObject);
        }

        [Fact]
        public void GrantNumbersOnlyGoForwardAndTheHostGrantsToTheHolderWithTheLatestOrToWhoAsksForAnUnheldNpc()
        {
            // Grant numbers wrap: after 65535, a repeat of 65535 is taken, 65534 counts as older
            // and is refused, and 2 counts as newer. Next for an id with no grant yet gives 1.
            Assert.True(NpcOwnership.Accept(60001, 65535));
            Assert.True(NpcOwnership.Accept(60001, 65535));
            Assert.False(NpcOwnership.Accept(60001, 65534));
            Assert.True(NpcOwnership.Accept(60001, 2));
            Assert.Equal(1, NpcOwnership.Next(60002));

            Hosting();
            var npc = Spawned(PooledNpc("GrantFord", out _));
            void Ask(long owner, ushort seq) => From(1002, BuiltInMessageType.NpcOwner, new NpcOwnerMessageData { spawnId = npc.id, owner = owner, seq = seq, proposal = true });
            sent.Clear();
            // Bob asking for 1003 to own an NPC that Alice holds is refused. The host keeps it and
            // replies with owner 1001 at offset 3.
            Ask(1003, 0);
            Assert.Equal(1001, npc.CurrentOwner());
            Assert.Equal(1001, BitConverter.ToInt64(To(1002, BuiltInMessageType.NpcOwner).Single(), 3));
            var bone = npc.transforms[0].gameObject;
            // While Alice holds a bone, Bob's request is refused as well; once she lets go, it is
            // granted.
            PlayerScripts.playerLeftHand.AttachObject(bone);
            Ask(1002, 0);
            Assert.Equal(1001, npc.CurrentOwner());
            PlayerScripts.playerLeftHand.DetachObject(bone);
            Ask(1002, 0);
            Assert.Equal(1002, npc.CurrentOwner());
            ushort grant = NpcOwnership.Current(npc.id);
            // Once Bob holds it, a request with the previous grant number fails and one with the
            // current number moves it to 1003.
            Ask(1003, (ushort)(grant - 1));
            Assert.Equal(1002, npc.CurrentOwner());
            Ask(1003, grant);
            Assert.Equal(1003, npc.CurrentOwner());
            Object.Destroy(npc.gameObject);
        }

        [Fact]
        public void WhatComesForAnNpcStillBeingBuiltIsHeldNewestGrantFirstAndAppliedWhenItIsBuilt()
        {
            Hosting();
            var npc = Spawned(PooledNpc("HeldFord", out var brain));
            // Clearing isServer makes NpcPending behave as on a client.
            npc.SetOwner(1003);
            Node.isServer = false;
            try
            {
                NpcPending.BeginBuild(npc.id);
                Assert.True(NpcPending.HoldHealth(npc.id, 6f));
                // Of the two held owners, the one sent with 9 wins over the later one sent with 8
                // when EndBuild applies them: health 6, owner 1002.
                Assert.True(NpcPending.HoldOwner(npc.id, 1002, 1001, false, 9, false));
                Assert.True(NpcPending.HoldOwner(npc.id, 1003, 1001, false, 8, false));
                Assert.Equal(10f, brain.behaviour.health.cur_hp);
                NpcPending.EndBuild(npc.id);
                Assert.Equal((6f, 1002L), (brain.behaviour.health.cur_hp, npc.CurrentOwner()));

                NpcPending.BeginBuild(npc.id);
                Assert.True(NpcPending.HoldDeath(npc.id));
                Assert.False(brain.isDead);
                NpcPending.EndBuild(npc.id);
                Assert.True(brain.isDead);
                // With no build in progress, nothing is held and HoldHealth returns false.
                Assert.False(NpcPending.HoldHealth(npc.id, 1f));
            }
            finally
            {
                Node.isServer = true;
            }
            Object.Destroy(npc.gameObject);
        }

        [Fact]
        public void APoolThatKeepsRespawningGrowsInsteadAndKeepsItsYoungNpcsFromItsZones()
        {
            using var bob = Bob();
            var pool = PooledNpc("StormFord", out var brain);
            var tracker = brain.gameObject.AddComponent<ZoneTracker>();
            // Enough that eight fall in one of the guard's two-second windows.
            for (int i = 0; i < 15; i++)
                pool.Spawn(Vector3.zero, Quaternion.identity).gameObject.SetActive(i == 14);
            // The pool is switched to NoRespawn and counts as storming.
            Assert.Equal(PoolMode.NoRespawn, pool.mode);
            Assert.True(NpcPoolGuard.Storming(pool));
            bool disabled = false;
            tracker.onDisabledDelegate = () => disabled = true;
            // The zone's disable delegate still runs, but the NPC stays active.
            tracker.OnZoneDisabled();
            Assert.True(disabled && brain.gameObject.activeInHierarchy);
            // A despawn volume it falls into keeps it too, and tells nobody it went.
            brain.gameObject.AddComponent<Rigidbody>();
            brain.gameObject.AddComponent<TriggerRefProxy>();
            new GameObject("Despawner").AddComponent<DespawnVolume>().OnTriggerEnter(brain.gameObject.AddComponent<SphereCollider>());
            Assert.True(brain.gameObject.activeInHierarchy);
            // No ObjectDestroy goes to Bob, since the NPC stays active.
            Assert.Empty(To(1002, BuiltInMessageType.ObjectDestroy));
            Object.Destroy(pool._pooledObjects[0].gameObject);
        }
    }
}
