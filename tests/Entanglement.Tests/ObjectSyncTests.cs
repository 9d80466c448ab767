/*
 * Exercises object sync inside the running game: Prop registers bodies as TransformSyncable, and
 * FromBob dispatches serialized messages as if user 1002 sent them. The tests cover pose sending
 * and remote driving, the owner queue, contact and punch takeover, destroys, the pose byte forms,
 * id allocation and the Live check. Pose sends are counted by a Harmony prefix on Node.SendMessage
 * into the static poseSends, which a test resets before the window it measures.
 */
using Entanglement.Data;
using Entanglement.Extensions;
using Entanglement.Network;
using Entanglement.Objects;
using StressLevelZero.Interaction;
using UnityEngine;
using Xunit;

namespace Entanglement.Tests
{
    public class ObjectSyncTests
    {
        /// <summary>
        /// Each call takes the next id from ObjectSync, so every prop is a separate syncable owned
        /// by the given user.
        /// </summary>
        private static TransformSyncable Prop(long owner)
        {
            var rb = new GameObject("Crate").AddComponent<Rigidbody>();
            return TransformSyncable.CreateSync(owner, rb, ObjectSync.GetNextObjectId());
        }

        private static int poseSends;

        /// <summary>
        /// Harmony runs this before each Node.SendMessage and passes it the argument named data;
        /// byte 0 of a serialized message is its type. Returning void lets the send go ahead.
        /// </summary>
        private static void CountPoseSends(byte[] data)
        {
            if (data[0] == BuiltInMessageType.TransformSync) poseSends++;
        }

        private static void FromBob(byte type, NetworkMessageData data)
        {
            NetworkMessageRegistry.Dispatch(NetworkMessage.CreateMessage(type, data).GetBytes(), 1002);
        }

        [Fact]
        public void AlicesPropSendsItsPoseUntilItRestsAndHerCopyOfBobsIsDrivenToHisPose()
        {
            TestGame.Hosting();
            using var bob = TestGame.StartPlayer("1002", "Bob", "+connect_lobby", SteamIntegration.lobby.m_SteamID.ToString());
            Assert.True(TestGame.RunUntil(() => Server.instance.connectedUsers.Contains(1002)));

            new HarmonyLib.Harmony("tests").Patch(typeof(Node).GetMethod(nameof(Node.SendMessage)),
                new HarmonyLib.HarmonyMethod(typeof(ObjectSyncTests).GetMethod(nameof(CountPoseSends), System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)));
            var mine = Prop(1001);
            // The condition never holds, so this just runs one second of frames, letting the new
            // prop's first sends pass before the counter is reset.
            TestGame.RunUntil(() => false, 1);
            poseSends = 0;
            mine.rb.position = new Vector3(1f, 2f, 3f);
            TestGame.RunUntil(() => false, 1);
            // The move, then the pose at rest.
            Assert.InRange(poseSends, 2, 3);

            // Owned by 1002, so on this side it is a copy that takes poses from the network
            // instead of sending them.
            var copy = Prop(1002);
            var pose = new SimplifiedTransform(new Vector3(0f, 1f, 0f), Quaternion.Euler(0f, 90f, 0f));
            FromBob(BuiltInMessageType.TransformSync, new TransformSyncMessageData { objectId = copy.objectId, simplifiedTransform = pose });
            Assert.True(copy.hasNetTarget && copy.netPosition == pose.position);
            // The copy is moved through its velocity rather than placed, so it must start moving
            // within two seconds, and the dot product checks that it heads toward the received
            // position.
            Assert.True(TestGame.RunUntil(() => copy.rb.velocity.sqrMagnitude > 0f, 2));
            Assert.True(Vector3.Dot(copy.rb.velocity, pose.position - copy.rb.position) > 0f);
        }

        [Fact]
        public void TheFirstHolderOwnsTheNextTakesOverTheLastKeepsItAPushTakesItOnlyWhenFreeAndADestroyEndsIt()
        {
            TestGame.Hosting();
            var prop = Prop(1001);
            // One message is reused for Bob's add and later his removal. Traced: Bob's add on a
            // free prop makes 1002 owner, Alice's grip appends 1001, and Bob's second add is not
            // queued again, leaving {1002, 1001}.
            var queue = new TransformQueueMessageData { objectId = prop.objectId, isAdd = true };
            FromBob(BuiltInMessageType.TransformQueue, queue);
            ObjectSync.OnGripAttached(prop.gameObject);
            FromBob(BuiltInMessageType.TransformQueue, queue);
            Assert.Equal(new long[] { 1002, 1001 }, prop.ownerQueue);
            Assert.Equal(1002, prop.staleOwner);

            ObjectSync.OnBodyContact(prop.rb);
            Assert.Equal(1002, prop.staleOwner);
            queue.isAdd = false;
            FromBob(BuiltInMessageType.TransformQueue, queue);
            Assert.True(prop.IsOwner());

            // OnGripDetached finds the prop through the hand's attached object; Alice was the last
            // in the queue, so the queue empties and she keeps the prop.
            var hand = new GameObject("Hand").AddComponent<Hand>();
            hand.m_CurrentAttachedObject = prop.gameObject;
            ObjectSync.OnGripDetached(hand);
            Assert.Empty(prop.ownerQueue);
            Assert.True(prop.IsOwner());

            FromBob(BuiltInMessageType.SyncOwner, new SyncOwnerMessageData { objectId = prop.objectId, owner = 1002 });
            Assert.Equal(1002, prop.staleOwner);
            ObjectSync.OnBodyPunched(prop.gameObject);
            Assert.True(prop.IsOwner());

            FromBob(BuiltInMessageType.ObjectDestroy, new ObjectDestroyMessageData { objectId = prop.objectId });
            Assert.False(ObjectSync.Live(prop.rb));
            Assert.False(ObjectSync.TryGetSyncable(prop.objectId, out _));
        }

        [Fact]
        public void AliceRunningIntoBobsLooseCrateTakesItButNotAKinematicOne()
        {
            TestGame.Hosting();
            // OnCollisionEnter is called directly with a built Collision; both crates belong to
            // 1002, and only the one that is not kinematic passes to Alice.
            var body = PlayerScripts.playerLeftHand.GetComponent<LocalBodyContact>();
            var crate = Prop(1002);
            var still = Prop(1002);
            still.rb.isKinematic = true;
            body.OnCollisionEnter(new Collision { rigidbody = still.rb });
            body.OnCollisionEnter(new Collision { rigidbody = crate.rb });
            Assert.Equal(1002, still.staleOwner);
            Assert.True(crate.IsOwner());
            // A resting body of ours would count in the other tests' quiet skips.
            Object.Destroy(crate.gameObject);
        }

        [Fact]
        public void APoseComesBackFromItsNineteenAndThirteenByteForms()
        {
            var rotation = Quaternion.Euler(30f, -120f, 75f);
            var pose = new SimplifiedTransform(new Vector3(12.5f, -3.25f, 700.125f), rotation);
            // Three spare bytes sit on each side of the 19-byte pose, so WriteTo must write at the
            // given offset and advance it by exactly 19.
            var bytes = new byte[25];
            int offset = 3;
            pose.WriteTo(bytes, ref offset);
            Assert.Equal(3 + 19, offset);
            Assert.Equal(bytes[3..22], pose.GetBytes());

            var back = SimplifiedTransform.FromBytes(bytes, 3);
            Assert.Equal(pose.position, back.position);
            Assert.InRange(Quaternion.Angle(rotation, back.rotation.ExpandQuat()), 0f, 0.1f);
            // A quaternion and its negation are the same rotation and compress to equal values;
            // the default value expands to identity.
            var flipped = new SimplifiedQuaternion(new Quaternion(-rotation.x, -rotation.y, -rotation.z, -rotation.w));
            Assert.Equal(back.rotation, flipped);
            Assert.Equal(Quaternion.identity, default(SimplifiedQuaternion).ExpandQuat());

            var origin = new Vector3(12f, -3f, 699f);
            byte[] small = pose.GetSmallBytes(origin);
            Assert.Equal(13, small.Length);
            Assert.InRange((small.FromSmallBytes(origin).position - pose.position).magnitude, 0f, 0.001f);
        }

        [Fact]
        public void IdBlocksAreConsecutiveNeverShareAFirstIdAndSkipIdZero()
        {
            // Traced from lastId = L: a block of three returns L + 1 and leaves lastId at first +
            // 2. A zero-size block still uses its first id, first + 3, so the next single id is
            // first + 4. From 65534, two ids would run into 0, so the block starts over at 1.
            ushort kept = ObjectSync.lastId;
            ushort first = ObjectSync.GetNextObjectIdBlock(3);
            Assert.Equal(first + 2, ObjectSync.lastId);
            Assert.Equal(first + 3, ObjectSync.GetNextObjectIdBlock(0));
            Assert.Equal(first + 4, ObjectSync.GetNextObjectId());
            ObjectSync.lastId = ushort.MaxValue - 1;
            Assert.Equal(1, ObjectSync.GetNextObjectIdBlock(2));
            ObjectSync.lastId = kept;
        }

        [Fact]
        public void OnlyObjectsStillInTheGameAreLive()
        {
            var go = new GameObject("Live");
            var rb = go.AddComponent<Rigidbody>();
            Assert.True(ObjectSync.Live(go) && ObjectSync.Live(rb));
            Assert.False(ObjectSync.Live(null));
            Object.Destroy(rb);
            Assert.False(ObjectSync.Live(rb));
            Object.Destroy(go);
            Assert.False(ObjectSync.Live(go));
        }
    }
}
