/*
 * Checks weapon and prop events between the host, 1001, and Bob, 1002. What the host sends is read
 * back with To, and Bob's messages are injected with From. Bob() starts a connected second player
 * and clears the send log, so only messages caused afterwards are seen. Body<T> makes a synced
 * rigidbody carrying the part under test. The tests cover gun and balloon shots, power punches,
 * gravity-gun grips, flashlights, magazines and the MonoMat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Entanglement.Data;
using Entanglement.Network;
using Entanglement.Objects;
using Entanglement.Representation;
using StressLevelZero.Combat;
using StressLevelZero.Interaction;
using StressLevelZero.Props.Balloon;
using StressLevelZero.Props.Weapons;
using UnityEngine;
using Xunit;
using static Entanglement.Tests.TestGame;
using Object = UnityEngine.Object;

namespace Entanglement.Tests
{
    public class WeaponTests
    {
        private static List<(long to, byte[] data)> sent => TestGame.sent;

        /// <summary>
        /// Waits until Bob has a rep and a nonzero byte id and has been replayed, so messages to
        /// him have somewhere to go.
        /// </summary>
        internal static Player Bob()
        {
            Hosting();
            var bob = TestGame.StartPlayer("1002", "Bob", "+connect_lobby", SteamIntegration.lobby.m_SteamID.ToString());
            Assert.True(TestGame.RunUntil(() => PlayerRepresentation.representations.ContainsKey(1002) && SteamIntegration.GetByteId(1002) != 0
                && Server.instance.replayedUsers.Contains(1002)));
            sent.Clear();
            return bob;
        }

        // A synced body with the part on it.
        private static T Body<T>(long owner, out ushort id) where T : Component
        {
            // Registers the body with the next free object id for the given owner and hands that
            // id back through id.
            var rb = new GameObject(typeof(T).Name).AddComponent<Rigidbody>();
            var part = rb.gameObject.AddComponent<T>();
            id = TransformSyncable.CreateSync(owner, rb, ObjectSync.GetNextObjectId()).objectId;
            return part;
        }

        [Fact]
        public void AShotOrPunchOnOneSideIsDealtFromTheShootersPlaceOnTheOther()
        {
            using var bob = Bob();
            var rep = PlayerRepresentation.representations[1002];
            var bullet = new BulletObject { name = "Cartridge 9mm" };
            var gun = Body<Gun>(1001, out _);
            gun.firePointTransform = new GameObject("FirePoint").transform;
            gun.chamberedCartridge = bullet;
            gun.OnFire();
            // Firing sends Bob exactly one GunShot, whose bytes end with the cartridge name in
            // UTF-8.
            Assert.EndsWith("Cartridge 9mm", Encoding.UTF8.GetString(Assert.Single(To(1002, BuiltInMessageType.GunShot))));

            Vector3 muzzle = PlayerRepresentation.syncedRoot.position + new Vector3(0.5f, 1.2f, 0.3f);
            // The muzzle is given relative to the local synced root.
            From(1002, BuiltInMessageType.GunShot, new GunShotMessageData { userId = 1002, bulletObject = bullet, bulletTransform = new SimplifiedTransform(muzzle, Quaternion.identity) });
            // Bob's projectile is the one carrying his rep's EnemyProxy.
            var shot = Object.FindObjectsOfType<Projectile>().Single(p => p._proxy == rep.EnemyProxy);
            // The shot must appear at the same offset from Bob's rep root, within 0.01, so a shot
            // is placed relative to its shooter.
            Assert.True((shot.transform.position - (rep.repRoot.position + new Vector3(0.5f, 1.2f, 0.3f))).magnitude < 0.01f);
            From(1002, BuiltInMessageType.BalloonShot, new BalloonShotMessageData { userId = 1002, balloonColor = BalloonColor.BLUE, balloonTransform = new SimplifiedTransform(muzzle, Quaternion.identity) });
            var balloon = Object.FindObjectsOfType<Transform>().Single(t => t.name == "Balloon BLUE");
            // The balloon from the same muzzle must land where the shot did.
            Assert.True((balloon.position - shot.transform.position).magnitude < 0.01f);

            // Alice's glove straight into Bob's torso goes to Bob alone; Bob's at her head moves it.
            var glove = new GameObject("Glove").AddComponent<PowerPuncher>();
            glove._triggerStartTime = 1f;
            var knuckles = new GameObject("col_mainBody (1)").AddComponent<SphereCollider>();
            // A contact whose own collider is the knuckle sphere, hitting Bob's torso head-on at
            // 10 m/s.
            glove.OnCollisionEnter(new Collision { rigidbody = rep.EnemyTorso.attachedRigidbody, collider = rep.EnemyTorso, relativeVelocity = new Vector3(0f, 0f, -10f),
                contacts = new[] { new ContactPoint { thisCollider = knuckles } } });
            // Exactly one PowerPunch goes out, with the float at byte 9 equal to 70.
            Assert.Equal(70f, BitConverter.ToSingle(Assert.Single(sent, m => m.data[0] == BuiltInMessageType.PowerPunch).data, 9));
            var head = PlayerScripts.playerHead.GetComponent<Rigidbody>();
            Vector3 before = head.velocity;
            // The hit point is given in Bob's rep space at the local head.
            From(1002, BuiltInMessageType.PowerPunch, new PowerPunchMessageData { force = new Vector3(0f, 0f, 5f), localPosition = rep.repRoot.InverseTransformPoint(head.transform.position) });
            // The head's z velocity must rise by the 5 sent, to three decimal places.
            Assert.Equal(5f, head.velocity.z - before.z, 3);
            // Restores the head's velocity so the push does not carry into later steps.
            head.velocity = before;
            foreach (var made in new Component[] { gun, gun.firePointTransform, shot, balloon, glove, knuckles }) Object.Destroy(made.gameObject);
        }

        [Fact]
        public void WhatAGravityGunHoldsIsHeldAsAGripUntilTheGunIsDropped()
        {
            Hosting();
            var gun = new GameObject("Gravity Gun").AddComponent<StressLevelZero.Props.Weapons.GravityGun>();
            gun.m_GrabbedRigidbody = new GameObject("Pulled").AddComponent<Rigidbody>();
            gun.OnTriggerGripAttached();
            // Within 2 s, the pulled body's sync must list the host in its owner queue.
            Assert.True(TestGame.RunUntil(() => TransformSyncable.cache.Get(gun.m_GrabbedRigidbody.gameObject) is { } held && held.ownerQueue.Contains(1001), 2));
            // The game hands the drop another wrapper of the same gun.
            new StressLevelZero.Props.Weapons.GravityGun(gun.Pointer).OnTriggerGripDetached();
            // The drop must empty the owner queue even though it came through a different wrapper.
            Assert.Empty(TransformSyncable.cache.Get(gun.m_GrabbedRigidbody.gameObject).ownerQueue);
            Object.Destroy(gun.m_GrabbedRigidbody.gameObject);
            Object.Destroy(gun.gameObject);
        }

        [Fact]
        public void BobsFlashlightMagazineAndMonoMatAreAppliedHereAndAlicesGoToBob()
        {
            using var bob = Bob();
            var light = Body<PropFlashlight>(1002, out ushort lightId);
            From(1002, BuiltInMessageType.FlashlightState, new FlashlightMessageData { objectId = lightId, on = true });
            // Bob's on state is applied to the local light.
            Assert.True(light.lightOn);
            light.SwitchLight();
            // The local switch sends the type, the id's low and high bytes, and 0 for off.
            Assert.Equal(new byte[] { BuiltInMessageType.FlashlightState, (byte)lightId, (byte)(lightId >> 8), 0 }, Assert.Single(To(1002, BuiltInMessageType.FlashlightState)));

            var gun = Body<Gun>(1002, out ushort gunId);
            gun.magazineSocket = gun.gameObject.AddComponent<MagazineSocket>();
            var mag = Body<MagazinePlug>(1002, out ushort magId);
            From(1002, BuiltInMessageType.MagazinePlug, new MagazinePlugMessageData { magId = magId, gunId = gunId });
            // Bob's insert seats the magazine in the gun's socket.
            Assert.Equal(gun.magazineSocket, mag._socket);
            // The plug doesn't leave by itself here: it is forced out.
            From(1002, BuiltInMessageType.MagazinePlug, new MagazinePlugMessageData { magId = magId, gunId = gunId, isInsert = false });
            Assert.True(mag._isExitTransition);
            // The magazine must leave the socket within 3 s.
            Assert.True(TestGame.RunUntil(() => !mag._socket, 3));
            // Applying Bob's messages sends nothing back to him.
            Assert.Empty(To(1002, BuiltInMessageType.MagazinePlug));
            var mine = Body<MagazinePlug>(1001, out ushort mineId);
            mine.InsertPlug(gun.magazineSocket);
            // The local insert sends the type, the magazine id low then high, the gun id low then
            // high, and 1 for insert.
            Assert.Equal(new byte[] { BuiltInMessageType.MagazinePlug, (byte)mineId, (byte)(mineId >> 8), (byte)gunId, (byte)(gunId >> 8), 1 }, Assert.Single(To(1002, BuiltInMessageType.MagazinePlug)));

            // Bob's magazine goes into the machine here as a copy; his deposit is counted and the count goes out.
            var machine = new GameObject("MonoMat").AddComponent<Control_MonoMat>();
            var copy = Body<Magazine>(1002, out ushort copyId);
            copy.rounds = 10;
            // The machine is found by the path MonoMat, and arg is the copy's object id.
            From(1002, BuiltInMessageType.SceneEvent, new SceneEventMessageData { eventType = SceneEventType.MonoMatInsert, arg = copyId, objectPath = "MonoMat" });
            // The copy is put away and not yet counted.
            Assert.False(copy.gameObject.activeSelf);
            Assert.Equal(0, machine._smallBullets);
            // arg 10 << 1 | 1 is 21: the count 10 in the upper bits, with the low bit set.
            From(1002, BuiltInMessageType.SceneEvent, new SceneEventMessageData { eventType = SceneEventType.MonoMatBullets, arg = 10 << 1 | 1, objectPath = "MonoMat" });
            // Bob gets one MonoMatState with the count 10 as an int at byte 1.
            Assert.Equal(10, BitConverter.ToInt32(Assert.Single(To(1002, BuiltInMessageType.MonoMatState)), 1));
            foreach (var made in new Component[] { light, gun, mag, mine, machine, copy }) Object.Destroy(made.gameObject);
        }
    }
}
