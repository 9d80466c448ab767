using System;
using System.Diagnostics;
using System.Linq;
using System.Text;
using Entanglement.Network;
using Entanglement.Objects;
using Entanglement.Representation;
using StressLevelZero.AI;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Entanglement.Tests
{
    public class BossClawTests
    {
        /// <summary>
        /// Keeps the SceneEvent messages sent to one user whose UTF-8 path, from byte 7 on, starts
        /// with "BossClaw". It reads the event type from byte 1 and a little-endian ushort argument
        /// from bytes 2 and 3.
        /// </summary>
        private static (SceneEventType type, ushort arg)[] ClawEvents(long user)
        {
            return TestGame.To(user, BuiltInMessageType.SceneEvent).Where(d => Encoding.UTF8.GetString(d, 7, d.Length - 7).StartsWith("BossClaw"))
                .Select(d => ((SceneEventType)d[1], BitConverter.ToUInt16(d, 2))).ToArray();
        }

        // What a level load does for the claw: it is looked for afresh, and the reps' proxies mapped again.
        private static void LevelLoad()
        {
            // Cleanup comes before remapping so that the proxies are registered against the newly
            // found claw and not a destroyed one.
            BossClawSync.OnSceneCleanup();
            foreach (var remote in PlayerRepresentation.Remotes())
                remote.Value.EnsureEnemyTarget();
        }

        private static BossClawAi Claw()
        {
            var claw = new GameObject("BossClaw").AddComponent<BossClawAi>();
            // The base rigidbody is parented under the claw without keeping world position, so the
            // claw owns its part as a scene claw would.
            claw._baseRb = new GameObject("Base").AddComponent<Rigidbody>();
            claw._baseRb.transform.SetParent(claw.transform, false);
            LevelLoad();
            return claw;
        }

        private static void Done(BossClawAi claw)
        {
            // The claw is destroyed before the simulated level load, so the sync forgets it
            // instead of keeping a dead reference for the next test.
            Object.Destroy(claw.gameObject);
            LevelLoad();
        }

        [Fact]
        public void TheClawsTargetAndStateGoFromTheMachineThatRunsItToAFollowerAndALateJoiner()
        {
            using var bob = WeaponTests.Bob();
            var claw = Claw();
            // Binding is announced to Bob within 2 s of the claw being found; the mental-state
            // event is checked only after that.
            Assert.True(TestGame.RunUntil(() => ClawEvents(1002).Any(e => e.type == SceneEventType.ClawBind), 2));
            claw.SwitchMentalState(BossClawAi.MentalState.Hunting);
            Assert.Contains((SceneEventType.ClawMental, (ushort)BossClawAi.MentalState.Hunting), ClawEvents(1002));

            // Bob is grabbed: he runs the claw now, and Alice's follows what he sends.
            claw._activeTarget = PlayerRepresentation.representations[1002].EnemyProxy;
            // Targeting Bob's enemy proxy hands control to 1002, and the local AI is disabled so
            // only his copy drives the claw.
            Assert.True(TestGame.RunUntil(() => BossClawSync.Owner == 1002 && !claw.enabled, 2));
            // The prey id sits as a little-endian long at byte 1 of the ClawTarget message.
            Assert.Equal(1002, BitConverter.ToInt64(Assert.Single(TestGame.To(1002, BuiltInMessageType.ClawTarget)), 1));
            TestGame.From(1002, BuiltInMessageType.SceneEvent, new SceneEventMessageData { eventType = SceneEventType.ClawMental, arg = 2, objectPath = "BossClaw" });
            // The extension rides in the object path after a "|"; the test checks only that 1.5
            // becomes the current extension.
            TestGame.From(1002, BuiltInMessageType.SceneEvent, new SceneEventMessageData { eventType = SceneEventType.ClawExtend, objectPath = "BossClaw|1.5,2" });
            // Argument 2 from the runner is applied as MentalState.Unloading.
            Assert.Equal((BossClawAi.MentalState.Unloading, 1.5f), (claw._mentalState, claw._curExtension));

            // A late joiner's ClientReady makes the host replay the claw's current state to that
            // joiner alone.
            TestGame.From(1003, BuiltInMessageType.ClientReady, new EmptyMessageData());
            // The bytes 0xEA, 3 followed by six zeros are 1002 as a little-endian long, so the
            // joiner learns Bob holds the claw; the last byte is 1.
            Assert.Equal(new byte[] { BuiltInMessageType.ClawTarget, 0xEA, 3, 0, 0, 0, 0, 0, 0, 1 }, Assert.Single(TestGame.To(1003, BuiltInMessageType.ClawTarget)));
            // The replay comes in a fixed order: bind first, then mental state, then pounce.
            Assert.Equal(new[] { SceneEventType.ClawBind, SceneEventType.ClawMental, SceneEventType.ClawPounce }, ClawEvents(1003).Select(e => e.type));
            Assert.Equal(2, ClawEvents(1003)[1].arg);
            Done(claw);
        }

        [Fact]
        public void OnlyTheHostOrTheClawsRunnerSaysWhoItHasAndAHandOverWaitsItsTime()
        {
            // Hosting makes this process the host (1001), which ownership falls back to.
            TestGame.Hosting();
            var claw = Claw();
            var carol = new GameObject("Carol").AddComponent<TriggerRefProxy>();
            carol.triggerType = TriggerRefProxy.TriggerType.PlayerTypeTrigger;
            // Carol has no real player; registering her proxy under 1003 is enough for a grab of
            // her to mean user 1003.
            BossClawSync.RegisterProxy(carol, 1003);
            claw._mentalState = BossClawAi.MentalState.Hunting;
            claw._activeTarget = carol;
            var clock = Stopwatch.StartNew();
            Assert.True(TestGame.RunUntil(() => BossClawSync.Owner == 1003, 2));
            // The hand-over is not immediate: at least 0.35 s passes before 1003 owns the claw.
            Assert.True(clock.Elapsed.TotalSeconds >= 0.35);

            // User 1004 neither hosts nor runs the claw, so its claim is ignored.
            TestGame.From(1004, BuiltInMessageType.ClawTarget, new ClawTargetMessageData { prey = 1004, valid = true });
            Assert.Equal(1003, BossClawSync.Owner);
            TestGame.From(1003, BuiltInMessageType.ClawTarget, new ClawTargetMessageData());
            // An empty target from the runner returns the claw to the host.
            Assert.Equal(1001, BossClawSync.Owner);
            // Still in its grip, Carol gets it back, though not within 3 s of the last hand-over.
            clock.Restart();
            Assert.True(TestGame.RunUntil(() => BossClawSync.Owner == 1003, 5));
            // The claw still targets Carol, so she regains it, but only once 3 s have passed since
            // the last hand-over, hence the 2.9 to 4.5 s window.
            Assert.InRange(clock.Elapsed.TotalSeconds, 2.9, 4.5);
            BossClawSync.OnUserLeft(1003);
            // When the runner leaves, the host takes the claw back and turns its AI on again.
            Assert.True(TestGame.RunUntil(() => BossClawSync.Owner == 1001 && claw.enabled, 1));
            Object.Destroy(carol.gameObject);
            Done(claw);
        }
    }
}
