/*
 * Feeds the game's NPC behaviour callbacks with made-up hits, collisions and melee swings, and
 * checks where the damage lands. While the host runs an NPC, damage is applied locally. Once Bob's
 * NpcOwner proposal hands the NPC to him, the same calls leave health alone and send him an NpcHit
 * instead. An NPC's blow on Bob's representation becomes a PlayerAttack to Bob, and a PlayerAttack
 * received from Bob is applied to the local player. Sent messages are read as raw bytes at fixed
 * offsets, using the helpers Bob, PooledNpc, Spawned, From and To from NpcTests.cs.
 */
using System;
using System.Linq;
using Entanglement.Data;
using Entanglement.Network;
using Entanglement.Objects;
using Entanglement.Representation;
using PuppetMasta;
using StressLevelZero.AI;
using StressLevelZero.Combat;
using UnityEngine;
using Xunit;
using static Entanglement.Tests.TestGame;
using Object = UnityEngine.Object;

namespace Entanglement.Tests
{
    /// <summary>
    /// The game's hit, collision and melee calls on NPCs, through the native hooks the mod attached.
    /// </summary>
    public partial class NpcTests
    {
        /// <summary>
        /// Muscle index 2 is the third of the three bones PooledNpc builds. A null proxy means the
        /// hit carries no player attacker.
        /// </summary>
        private static MuscleHit Hit(float damage, TriggerRefProxy proxy = null)
        {
            return new MuscleHit { muscleIndex = 2, attack = new Attack { damage = damage, attackType = AttackType.Stabbing, proxy = proxy } };
        }

        /// <summary>
        /// The impulse lies along y only, so its size equals the given number; the collider is
        /// whatever Collider the body has.
        /// </summary>
        private static MuscleCollision Struck(Rigidbody body, float impulse)
        {
            return new MuscleCollision { collision = new Collision { rigidbody = body, collider = body.GetComponent<Collider>(), impulse = new Vector3(0f, impulse, 0f) } };
        }

        /// <summary>
        /// A proposal from Bob naming himself as owner; the host grants it, and from then on the
        /// NPC runs on Bob's side.
        /// </summary>
        private static void GiveToBob(PooleeSyncable npc)
        {
            From(1002, BuiltInMessageType.NpcOwner, new NpcOwnerMessageData { spawnId = npc.id, owner = 1002, proposal = true });
        }

        [Fact]
        public void BobsForwardedHitIsAppliedHereAndAlicesHitOnAnNpcBobRunsGoesToHimInstead()
        {
            using var bob = Bob();
            var npc = Spawned(PooledNpc("HookFord", out var brain));
            // Health starts at 10 from PooledNpc, so Bob's 3 damage leaves 7, and the NPC turns on
            // Bob's representation as its target.
            From(1002, BuiltInMessageType.NpcHit, new NpcHitMessageData { spawnId = npc.id, attacker = 1002, kind = NpcHitKind.Attack, muscle = 1, damage = 3f, attackType = (byte)AttackType.Blunt });
            Assert.Equal(7f, brain.behaviour.health.cur_hp);
            Assert.Equal(PlayerRepresentation.representations[1002].EnemyProxy, brain.behaviour.sensors.target);

            GiveToBob(npc);
            // Alice's own hit carries her physics rig proxy. Because Bob now runs the NPC, health
            // stays at 7 and exactly one NpcHit goes to him.
            brain.behaviour.OnMuscleHit(Hit(2f, PlayerScripts.playerRig.physicsRig.GetComponent<TriggerRefProxy>()));
            Assert.Equal(7f, brain.behaviour.health.cur_hp);
            var hit = To(1002, BuiltInMessageType.NpcHit).Single();
            // NpcHit layout as read here: ushort spawn id at 1, long attacker at 3 (1001 is
            // Alice), short muscle at 12, float damage at 14, attack type byte at 18.
            Assert.Equal((npc.id, 1001L, (short)2, 2f, (byte)AttackType.Stabbing), (BitConverter.ToUInt16(hit, 1), BitConverter.ToInt64(hit, 3), BitConverter.ToInt16(hit, 12), BitConverter.ToSingle(hit, 14), hit[18]));
            Object.Destroy(npc.gameObject);
        }

        [Fact]
        public void AnNpcReactsToACollisionHereOnlyWhileItRunsHere()
        {
            using var bob = Bob();
            var npc = Spawned(PooledNpc("BumpFord", out var brain));
            var crate = new GameObject("BumpCrate").AddComponent<Rigidbody>();
            // An impulse of 4 takes 4 health while the host runs the NPC: 10 becomes 6. After the
            // handover the same bump changes nothing.
            brain.behaviour.OnMuscleCollision(Struck(crate, 4f));
            Assert.Equal(6f, brain.behaviour.health.cur_hp);
            GiveToBob(npc);
            brain.behaviour.OnMuscleCollision(Struck(crate, 4f));
            Assert.Equal(6f, brain.behaviour.health.cur_hp);
            Object.Destroy(npc.gameObject);
            Object.Destroy(crate.gameObject);
        }

        [Fact]
        public void AnNpcsBlowOnBobsRepIsSentToBobWithThePartItStruck()
        {
            using var bob = Bob();
            var npc = Spawned(PooledNpc("SwingFord", out var brain));
            var rep = PlayerRepresentation.representations[1002];
            // Mask value 1 selects layer 0 only, which this test expects Bob's torso to be on.
            brain.behaviour.meleeAttackMask = new LayerMask { value = 1 };
            brain.behaviour.DealMeleeDamage(Struck(rep.EnemyTorso.attachedRigidbody, 0f), 5f);
            var blow = To(1002, BuiltInMessageType.PlayerAttack).Single();
            // Expected PlayerAttack bytes: type, attack type, float damage (1.5 for a swing of 5),
            // a byte of 1, then the body part. The part therefore sits at offset 7.
            Assert.Equal(new byte[] { BuiltInMessageType.PlayerAttack, (byte)AttackType.Blunt }.Concat(BitConverter.GetBytes(1.5f)).Concat(new byte[] { 1, (byte)PlayerDamageReceiver.BodyPart.Torso }), blow);
            Object.Destroy(npc.gameObject);
        }

        [Fact]
        public void TheRunnerLeavesBobsHitsToHisForwardAndTakesHisBodyOnlyInASwingWhileAnUnsyncedNpcTakesEveryHit()
        {
            using var bob = Bob();
            var npc = Spawned(PooledNpc("RuleFord", out var brain));
            var rep = PlayerRepresentation.representations[1002];
            // A hit carrying Bob's proxy is left to Bob's own forwarded NpcHit, so health stays at
            // 10. The same hit with no proxy takes its 2 and leaves 8.
            brain.behaviour.OnMuscleHit(Hit(2f, rep.EnemyProxy));
            Assert.Equal(10f, brain.behaviour.health.cur_hp);
            brain.behaviour.OnMuscleHit(Hit(2f));
            Assert.Equal(8f, brain.behaviour.health.cur_hp);

            var body = rep.EnemyTorso.attachedRigidbody;
            // Contact with Bob's body outside a swing costs nothing. With meleeAttackActive set,
            // the same impulse of 3 takes health from 8 to 5.
            brain.behaviour.OnMuscleCollision(Struck(body, 3f));
            Assert.Equal(8f, brain.behaviour.health.cur_hp);
            brain.behaviour.meleeAttackActive = true;
            brain.behaviour.OnMuscleCollision(Struck(body, 3f));
            Assert.Equal(5f, brain.behaviour.health.cur_hp);

            // A nav behaviour outside any synced pool takes even Bob's proxied hit: 10 minus 4
            // leaves 6.
            var loose = new GameObject("LooseNav").AddComponent<BehaviourBaseNav>();
            loose.health.cur_hp = 10f;
            loose.OnMuscleHit(Hit(4f, rep.EnemyProxy));
            Assert.Equal(6f, loose.health.cur_hp);
            Object.Destroy(npc.gameObject);
            Object.Destroy(loose.gameObject);
        }

        [Fact]
        public void OnlyAFirmBlowOnAMaskedLayerIsSentAndABlowReceivedLandsOnItsPartOrOnHealth()
        {
            using var bob = Bob();
            var npc = Spawned(PooledNpc("WeakFord", out var brain));
            var rep = PlayerRepresentation.representations[1002];
            // Mask value 2 (layer 1) misses Bob's torso, and the 0.5 swing on the right layer is
            // too weak. Neither may send anything.
            brain.behaviour.meleeAttackMask = new LayerMask { value = 2 };
            brain.behaviour.DealMeleeDamage(Struck(rep.EnemyTorso.attachedRigidbody, 0f), 5f);
            brain.behaviour.meleeAttackMask = new LayerMask { value = 1 };
            brain.behaviour.DealMeleeDamage(Struck(rep.EnemyTorso.attachedRigidbody, 0f), 0.5f);
            Assert.Empty(To(1002, BuiltInMessageType.PlayerAttack));
            brain.behaviour.DealMeleeDamage(Struck(rep.EnemyHead.attachedRigidbody, 0f), 1f);
            // Offset 7 is the body part byte, per the layout above.
            Assert.Equal((byte)PlayerDamageReceiver.BodyPart.Head, To(1002, BuiltInMessageType.PlayerAttack).Single()[7]);
            Object.Destroy(npc.gameObject);

            // Bob's PlayerAttack flagged fromNpc with a body part adds its damage to that
            // receiver's taken total. One with neither flag nor part comes off the player's health
            // instead.
            var head = PlayerScripts.playerRig.GetComponentsInChildren<PlayerDamageReceiver>().Single(r => r.bodyPart == PlayerDamageReceiver.BodyPart.Head);
            float taken = head.taken, health = PlayerScripts.playerHealth.curr_Health;
            From(1002, BuiltInMessageType.PlayerAttack, new PlayerAttackMessageData { attackType = AttackType.Blunt, attackDamage = 1.5f, fromNpc = true, bodyPart = (byte)PlayerDamageReceiver.BodyPart.Head });
            Assert.Equal(taken + 1.5f, head.taken);
            From(1002, BuiltInMessageType.PlayerAttack, new PlayerAttackMessageData { attackType = AttackType.Blunt, attackDamage = 2f });
            Assert.Equal(health - 2f, PlayerScripts.playerHealth.curr_Health);
            // Health is put back so later tests start from the same value.
            PlayerScripts.playerHealth.curr_Health = health;
        }
    }
}
