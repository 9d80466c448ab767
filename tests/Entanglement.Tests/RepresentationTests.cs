/*
 * Checks how remote players appear as PlayerRepresentation objects. A representation is created
 * for a connected player, posed by PlayerPose messages, updated by hand, grip and life events,
 * parked and removed. The local dummy of the representation test is covered as well. Pose and
 * Event serialize messages and dispatch them with a chosen sender id.
 */
using Entanglement.Data;
using Entanglement.Network;
using Entanglement.Representation;
using StressLevelZero;
using UnityEngine;
using Xunit;

namespace Entanglement.Tests
{
    public class RepresentationTests
    {
        /// <summary>
        /// Traced for at = (5, 0, 2): the root goes to (5, 0, 2), and repTransforms[0] goes to the
        /// second position, (5, 1, 2), as asserted below.
        /// </summary>
        private static byte[] Pose(long user, Vector3 at)
        {
            var data = new PlayerPoseMessageData
            {
                userId = user,
                positions = new[] { at, at + Vector3.up, at + Vector3.right, at - Vector3.right },
                rotations = new[] { Quaternion.identity, Quaternion.identity, Quaternion.identity, Quaternion.identity }
            };
            return NetworkMessage.CreateMessage(BuiltInMessageType.PlayerPose, data).GetBytes();
        }

        /// <summary>
        /// The event names no player, so the sender id alone says whose it is.
        /// </summary>
        private static void Event(PlayerEventType type, long sender)
        {
            NetworkMessageRegistry.Dispatch(NetworkMessage.CreateMessage(BuiltInMessageType.PlayerEvent, new PlayerEventMessageData { type = type }).GetBytes(), sender);
        }

        [Fact]
        public void BobsRepFollowsHisPoseOnlyHisOwnAndGoesWhenHeLeaves()
        {
            TestGame.Hosting();
            PlayerRepresentation rep = null;
            using (TestGame.StartPlayer("1002", "Bob", "+connect_lobby", SteamIntegration.lobby.m_SteamID.ToString()))
            {
                // Bob's rig stands at rest at the origin.
                Assert.True(TestGame.RunUntil(() => PlayerRepresentation.representations.TryGetValue(1002, out rep)
                    && !rep.Parked && rep.repTransforms[0].position == PlayerScripts.playerHead.localPosition));
                // The root is named PlayerRep. plus the user id, and the lookup after Bob leaves
                // relies on that name.
                Assert.Equal("PlayerRep.1002", rep.repRoot.name);

                NetworkMessageRegistry.Dispatch(Pose(1002, new Vector3(5f, 0f, 2f)), 1002);
                Assert.Equal(new Vector3(5f, 1f, 2f), rep.repTransforms[0].position);
                // A pose naming 1002 but sent by 1003 is ignored, so the root stays at (5, 0, 2).
                NetworkMessageRegistry.Dispatch(Pose(1002, new Vector3(9f, 0f, 9f)), 1003);
                Assert.Equal(new Vector3(5f, 0f, 2f), rep.repRoot.position);
            }
            // After Bob's process is closed, the dictionary entry and the root object are both
            // removed within the run.
            Assert.True(TestGame.RunUntil(() => !PlayerRepresentation.representations.ContainsKey(1002) && GameObject.Find("PlayerRep.1002") == null));
        }

        [Fact]
        public void HandsDeathsAndLoadsShowOnTheRepARepeatedDeathIsIgnoredAndTeleportGoesToIt()
        {
            TestGame.Hosting();
            // Admitted through a connection request alone, so the representation exists at once
            // and the indexer finds it.
            TestGame.AdmitStandIn(1999);
            PlayerRepresentation rep = PlayerRepresentation.representations[1999];
            // With no pose received yet, teleporting returns an error text.
            Assert.Equal("That player can't be reached right now.", Server.TeleportTo(1999));
            NetworkMessageRegistry.Dispatch(Pose(1999, new Vector3(3f, 0f, 4f)), 1999);
            NetworkMessageRegistry.Dispatch(NetworkMessage.CreateMessage(BuiltInMessageType.HandPose,
                new HandPoseChangeMessageData { userId = 1999, hand = Handedness.LEFT, poseIndex = 7 }).GetBytes(), 1999);
            NetworkMessageRegistry.Dispatch(NetworkMessage.CreateMessage(BuiltInMessageType.GripRadius,
                new GripRadiusMessageData { userId = 1999, hand = Handedness.RIGHT, radius = 0.6f }).GetBytes(), 1999);
            Assert.Equal(7, rep.handPoses[(int)Handedness.LEFT]);
            Assert.Equal(0.6f, rep.gripRadii[(int)Handedness.RIGHT], 2);

            Event(PlayerEventType.Death, 1999);
            Assert.True(rep.Parked);
            Assert.NotNull(GameObject.Find("Ragdoll.1999"));
            // After a Respawn, a second Death soon after is ignored and the rep stays unparked.
            Event(PlayerEventType.Respawn, 1999);
            Event(PlayerEventType.Death, 1999);
            Assert.False(rep.Parked);

            // Success returns null and moves syncedRoot to the root position received earlier.
            Assert.Null(Server.TeleportTo(1999));
            Assert.Equal(new Vector3(3f, 0f, 4f), PlayerRepresentation.syncedRoot.position);

            Event(PlayerEventType.Loading, 1999);
            Assert.True(rep.Parked);
            Server.instance.DropUser(1999);
        }

        [Fact]
        public void TheRepresentationTestMakesADummyThatCopiesUsAndRemovesIt()
        {
            // Reading Host runs TestGame's static setup without hosting a lobby.
            _ = TestGame.Host;
            PlayerRepresentation.StartRepresentationTest();
            Assert.True(TestGame.RunUntil(() => !PlayerRepresentation.debugRepresentation.Parked));
            Assert.Equal(PlayerScripts.playerHead.position + PlayerRepresentation.syncedRoot.forward * 2f,
                PlayerRepresentation.debugRepresentation.repTransforms[0].position);
            Assert.Contains(PlayerRepresentation.Remotes(), r => r.Key == PlayerRepresentation.DummyId);
            Assert.NotNull(GameObject.Find("PlayerRep.-2").transform.Find("NameTag/Tester"));

            // The active flag clears at once, while the dummy's object is gone only after further
            // frames.
            PlayerRepresentation.StopRepresentationTest();
            Assert.False(PlayerRepresentation.RepresentationTestActive);
            Assert.True(TestGame.RunUntil(() => GameObject.Find("PlayerRep.-2") == null));
        }
    }
}
