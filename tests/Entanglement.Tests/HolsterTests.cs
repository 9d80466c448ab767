/*
 * Tests for syncing holsters. One test feeds Bob's slot signal to weapons he owns and checks that
 * only a body with a WeaponSlot stops colliding, is pinned to his rep, and is let go when he
 * leaves. The other checks that Alice's own weapon is hidden while the inventory UI holds it,
 * until she grabs it or it is put back.
 */
using Entanglement.Network;
using Entanglement.Objects;
using Entanglement.Representation;
using StressLevelZero.Interaction;
using StressLevelZero.Props.Weapons;
using UnityEngine;
using Xunit;

namespace Entanglement.Tests
{
    public class HolsterTests
    {
        /// <summary>
        /// Bob must be gone from an earlier test, or a pin could start on his old rep.
        /// </summary>
        private static void Host()
        {
            _ = TestGame.Host;
            if (Server.instance == null) Server.StartServer();
            Assert.True(TestGame.RunUntil(() => SteamIntegration.hasLobby && SteamIntegration.isHost && !Server.instance.connectedUsers.Contains(1002)));
        }

        /// <summary>
        /// A WeaponSlot is what makes a body holsterable; the crate gets none and serves as the
        /// control. Both start at (0.2, 1, 0).
        /// </summary>
        private static TransformSyncable Body(long owner, bool slots)
        {
            var rb = new GameObject(slots ? "Pistol" : "Crate").AddComponent<Rigidbody>();
            if (slots) rb.gameObject.AddComponent<WeaponSlot>();
            rb.position = new Vector3(0.2f, 1f, 0f);
            return TransformSyncable.CreateSync(owner, rb, ObjectSync.GetNextObjectId());
        }

        /// <summary>
        /// This sends a TransformCollision message from Bob for the object, which the host takes as
        /// the object being slotted.
        /// </summary>
        private static void Slotted(TransformSyncable sync)
        {
            NetworkMessageRegistry.Dispatch(NetworkMessage.CreateMessage(BuiltInMessageType.TransformCollision,
                new TransformCollisionMessageData { objectId = sync.objectId }).GetBytes(), 1002);
        }

        [Fact]
        public void BobsHolsteredWeaponStopsCollidingIsPinnedToHisRepAndIsLetGoWhenHeLeaves()
        {
            Host();
            Rigidbody rb;
            using (TestGame.StartPlayer("1002", "Bob", "+connect_lobby", SteamIntegration.lobby.m_SteamID.ToString()))
            {
                // The rep must be active, not parked, before anything can be pinned to it.
                Assert.True(TestGame.RunUntil(() => PlayerRepresentation.representations.TryGetValue(1002, out var rep) && !rep.Parked));
                var pistol = Body(1002, true);
                var crate = Body(1002, false);
                rb = pistol.rb;
                Slotted(pistol);
                Slotted(crate);
                Assert.False(rb.detectCollisions);
                // The same message leaves a body without a WeaponSlot colliding.
                Assert.True(crate.rb.detectCollisions);

                // Once it has settled it is held where Bob put it, on his body.
                Assert.True(TestGame.RunUntil(() => rb.isKinematic, 5));
                rb.position = new Vector3(5f, 5f, 5f);
                // A body moved 5 m away is pulled back to within 0.01 of where it was slotted.
                Assert.True(TestGame.RunUntil(() => (rb.position - new Vector3(0.2f, 1f, 0f)).magnitude < 0.01f, 2));
            }
            // Once Bob leaves, the pin is released and the body collides and falls again.
            Assert.True(TestGame.RunUntil(() => rb.detectCollisions && !rb.isKinematic && HolsterSync.PinnedCount == 0));
        }

        [Fact]
        public void AlicesWeaponIsHiddenWhileTheInventoryHasItUntilItGoesBackOrSheTakesIt()
        {
            Host();
            var pistol = Body(1001, true);
            var slot = new GameObject("Slot").AddComponent<HandWeaponSlotReciever>();
            slot.m_WeaponHost = pistol.gameObject.AddComponent<InteractableHost>();
            // The slot's weapon host points at the pistol's rigidbody, which is how the sync finds
            // the sync object being stored.
            slot.m_WeaponHost.rb = pistol.rb;

            HolsterSync.OnSendToUI(slot);
            Assert.True(HolsterSync.HiddenInUi(pistol));
            // Grabbing the weapon ends its hidden state at once.
            ObjectSync.OnGripAttached(pistol.gameObject);
            Assert.False(pistol.inSlotUi);

            // Put back, it is slotted again after a second, when its next pose would go out.
            HolsterSync.OnReturnFromUI(slot);
            Assert.True(TestGame.RunUntil(() => !pistol.inSlotUi, 3));
            Object.Destroy(pistol.gameObject);
        }
    }
}
