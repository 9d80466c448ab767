/*
 * Tests scene event sync. Level objects such as doors, levers, garage doors, key slots,
 * powerables, buttons and player zones are driven by SceneEvent messages dispatched as if from
 * other players. Alice's own changes are checked in what TestGame records as sent. Make builds
 * each object under a given parent, so its name and hierarchy form the path an event refers to.
 * Further tests cover gun slides, late-joiner replay, the dedup window and path, spot, tag and
 * retry handling.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Entanglement.Data;
using Entanglement.Network;
using Entanglement.Objects;
using Entanglement.Patching;
using StressLevelZero.Environment;
using StressLevelZero.Interaction;
using StressLevelZero.Props.Interactables;
using StressLevelZero.Props.Weapons;
using StressLevelZero.VRMK;
using StressLevelZero.Zones;
using UnityEngine;
using Xunit;
using static Entanglement.Tests.TestGame;

namespace Entanglement.Tests
{
    public class SceneEventTests
    {
        /// <summary>
        /// TestGame fills this list from a Harmony prefix on Node.SendMessage, and tests clear it
        /// before the sends they check.
        /// </summary>
        private static List<(long to, byte[] data)> sent => TestGame.sent;

        /// <summary>
        /// Reads byte 1 as the event type, bytes 2 and 3 as the arg, byte 6 as the replay flag (1
        /// meaning replay), and the rest from byte 7 as the UTF-8 path.
        /// </summary>
        private static List<(SceneEventType type, ushort arg, bool replay, string path)> Events(long to)
        {
            return sent.Where(m => m.to == to && m.data[0] == BuiltInMessageType.SceneEvent)
                .Select(m => ((SceneEventType)m.data[1], System.BitConverter.ToUInt16(m.data, 2), m.data[6] == 1, Encoding.UTF8.GetString(m.data, 7, m.data.Length - 7)))
                .ToList();
        }

        /// <summary>
        /// Sent with sender 1002; the scene tag is 0 unless a test passes one.
        /// </summary>
        private static void FromBob(SceneEventType type, ushort arg, string path, ushort tag = 0)
        {
            From(1002, BuiltInMessageType.SceneEvent, new SceneEventMessageData { eventType = type, arg = arg, objectPath = path, sceneTag = tag });
        }

        /// <summary>
        /// SetParent with worldPositionStays false keeps the new object's local values; a null
        /// parent leaves it at the scene root, giving a one-part path.
        /// </summary>
        private static T Make<T>(string name, Transform parent = null) where T : Component
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            return go.AddComponent<T>();
        }

        [Fact]
        public void BobsDoorButtonLeverGarageAndKeyRunOnceOnAlicesSideAndAlicesGoToBob()
        {
            Hosting();
            using var bob = TestGame.StartPlayer("1002", "Bob", "+connect_lobby", SteamIntegration.lobby.m_SteamID.ToString());
            // Bob's world replay, once he reports ready, comes before the events below.
            Assert.True(TestGame.RunUntil(() => Server.instance.replayedUsers.Contains(1002)));
            var door = Make<SimpleDoorControl>("Door");
            var lever = Make<Control_PowerLever>("Lever");
            var garage = Make<GarageDoor_Phys_Powerable>("Garage");
            var garageButtons = Make<GarageDoorPowerable>("GarageButtons");
            var garageControl = Make<GarageDoorControl>("GarageControl");
            var key = Make<KeyReciever>("KeySlot");
            var power = Make<Powerable_Joint>("Power");
            var button = Make<ButtonToggle>("Button");
            // The button sits at the right hand's position with a small shaft collider, and
            // lowering the shaft later is what presses it on Alice's side.
            button.transform.position = PlayerScripts.playerRightHand.transform.position;
            var shaft = Make<SphereCollider>("Shaft", button.transform);
            shaft.radius = 0.02f;
            button.buttonShaftCollider = shaft;
            int presses = 0, releases = 0;
            // The press listener counts presses and toggles the power, so a local press toggles
            // the power as well as sending the press.
            button.onPress.AddListener(() => { presses++; power.ToggleVoltage(); });
            button.onDepress.AddListener(() => releases++);
            TestGame.RunUntil(() => false, 0.1);
            sent.Clear();

            FromBob(SceneEventType.SimpleDoorOpen, 1, "Door");
            FromBob(SceneEventType.LeverOnOff, 1, "Lever");
            FromBob(SceneEventType.GarageDoorToggle, 0, "Garage");
            FromBob(SceneEventType.GarageDoorUp, 0, "GarageButtons");
            FromBob(SceneEventType.GarageDoorUse, GarageDoorSync.PackDirection(GarageDoorControl.Direction.Down), "GarageControl");
            FromBob(SceneEventType.KeyLock, 0, "KeySlot");
            // Bob's press toggled his power as well, and both reach Alice: hers toggles once.
            FromBob(SceneEventType.ButtonPress, 0, "Button");
            FromBob(SceneEventType.PowerToggle, 0, "Power");
            TestGame.RunUntil(() => false, 0.1);
            Assert.True(button._isPressed);
            FromBob(SceneEventType.ButtonDepress, 0, "Button");
            Assert.True(door.isOpen && lever.isOn && garage.hasVoltage && key.locked && power.isOn);
            Assert.Equal((GarageDoorControl.Direction.Up, GarageDoorControl.Direction.Down), (garageButtons.moving, garageControl.moving));
            Assert.Equal((1, 1), (presses, releases));
            // None of the events handled from Bob are sent back to him.
            Assert.Empty(Events(1002));

            door.Close();
            lever.NONCIRCUIT();
            garage.ToggleVoltage();
            // Lowering the shaft a centimetre presses the button, and its listener toggles the
            // power; the asserted order has that PowerToggle before the ButtonPress. All five are
            // live events with arg 0.
            shaft.transform.localPosition = new Vector3(0f, -0.01f, 0f);
            Assert.True(TestGame.RunUntil(() => Events(1002).Count == 5, 2));
            Assert.Equal(new[]
            {
                (SceneEventType.SimpleDoorClose, (ushort)0, false, "Door"),
                (SceneEventType.LeverOnOff, (ushort)0, false, "Lever"),
                (SceneEventType.GarageDoorToggle, (ushort)0, false, "Garage"),
                (SceneEventType.PowerToggle, (ushort)0, false, "Power"),
                (SceneEventType.ButtonPress, (ushort)0, false, "Button")
            }, Events(1002));
        }

        [Fact]
        public void AZoneBobEntersIsEnteredOnTheHostByItsOwnPlayerOnceUntilTheLastInItLeaves()
        {
            Hosting();
            var zone = Make<PlayerTrigger>("Zone");
            zone.TriggerLayerMask = new LayerMask { value = 1 };
            // Bob's repeated enter leaves inside at 1, and his exit takes it back to 0.
            FromBob(SceneEventType.PlayerTriggerEnter, 0, "Zone");
            FromBob(SceneEventType.PlayerTriggerEnter, 0, "Zone");
            Assert.Equal(1, zone.inside);
            FromBob(SceneEventType.PlayerTriggerExit, 0, "Zone");
            Assert.Equal(0, zone.inside);
            // With Carol in it too, Bob leaving doesn't leave it.
            FromBob(SceneEventType.PlayerTriggerEnter, 0, "Zone");
            From(1003, BuiltInMessageType.SceneEvent, new SceneEventMessageData { eventType = SceneEventType.PlayerTriggerEnter, objectPath = "Zone" });
            FromBob(SceneEventType.PlayerTriggerExit, 0, "Zone");
            Assert.Equal(1, zone.inside);
            From(1003, BuiltInMessageType.SceneEvent, new SceneEventMessageData { eventType = SceneEventType.PlayerTriggerExit, objectPath = "Zone" });
            Assert.Equal(0, zone.inside);
        }

        /// <summary>
        /// Builds a Gun on a synced body and returns its object id, which GunSlide messages name as
        /// gunId.
        /// </summary>
        private static Gun MakeGun(long owner, out ushort id)
        {
            var rb = new GameObject("Gun").AddComponent<Rigidbody>();
            var gun = rb.gameObject.AddComponent<Gun>();
            id = TransformSyncable.CreateSync(owner, rb, ObjectSync.GetNextObjectId()).objectId;
            return gun;
        }

        [Fact]
        public void AGunSlideWorkedByItsOwnerIsSentAndTheCopyFollowsItAndGoesHome()
        {
            Hosting();
            using var bob = TestGame.StartPlayer("1002", "Bob", "+connect_lobby", SteamIntegration.lobby.m_SteamID.ToString());
            Assert.True(TestGame.RunUntil(() => Server.instance.connectedUsers.Contains(1002)));
            var mine = MakeGun(1001, out _);
            sent.Clear();
            mine.SlideGrabbed();
            mine.UpdateSlidePercentage(1f);
            mine.CompleteSlidePull();
            mine.SlideGrabbedReleased();
            mine.CompleteSlideReturn();
            // Byte 3 of each GunSlide message is the step and byte 4 its value. A full slide
            // percentage of 1 travels as 255, and LetGo carries the slide state.
            var steps = sent.Where(m => m.to == 1002 && m.data[0] == BuiltInMessageType.GunSlide).Select(m => ((GunSlideSync.Step)m.data[3], m.data[4]));
            Assert.Equal(new[] { (GunSlideSync.Step.Grab, (byte)0), (GunSlideSync.Step.Percent, (byte)255), (GunSlideSync.Step.Pulled, (byte)0),
                (GunSlideSync.Step.LetGo, (byte)Gun.SlideStates.RETURNING), (GunSlideSync.Step.Returned, (byte)0) }, steps);

            var copy = MakeGun(1002, out ushort id);
            // On the copy, 128 becomes 128 / 255, about 0.502, and puts the gun in its Slide
            // animation.
            From(1002, BuiltInMessageType.GunSlide, new GunSlideMessageData { gunId = id, step = GunSlideSync.Step.Percent, value = 128 });
            Assert.Equal(Gun.AnimationStates.Slide, copy.animationState);
            Assert.InRange(copy.animationPercent, 0.5f, 0.51f);
            From(1002, BuiltInMessageType.GunSlide, new GunSlideMessageData { gunId = id, step = GunSlideSync.Step.LetGo });
            Assert.True(TestGame.RunUntil(() => copy.animationPercent == 0f && copy.animationState == Gun.AnimationStates.IDLE, 2));
            // A resting body of ours would count in the other tests' quiet skips.
            Object.Destroy(mine.gameObject);
        }

        [Fact]
        public void APlayerWhoComesLaterIsSentTheLevelsEventsAsReplaysInOrder()
        {
            Hosting();
            var hatch = Make<SimpleDoorControl>("Hatch");
            Make<Control_PowerLever>("Switch");
            Make<PlayerTrigger>("Porch");
            hatch.Open(true);
            FromBob(SceneEventType.LeverOnOff, 1, "Switch");
            // Handed in to the host as it happens, not kept.
            FromBob(SceneEventType.PlayerTriggerEnter, 0, "Porch");
            sent.Clear();
            // Player 1003 reporting ready is sent the stored events as flagged replays, in order.
            // Only this test's three paths are compared, so other events in the replay don't
            // affect the result.
            From(1003, BuiltInMessageType.ClientReady, new EmptyMessageData());
            Assert.Equal(new[] { (SceneEventType.SimpleDoorOpen, (ushort)1, true, "Hatch"), (SceneEventType.LeverOnOff, (ushort)1, true, "Switch") },
                Events(1003).Where(e => e.path == "Hatch" || e.path == "Switch" || e.path == "Porch"));
        }

        [Fact]
        public void AnEventIsMarkedOncePerObjectAndKindWithinAShortWindow()
        {
            // Keys differ by object and by event type. MarkEvent is true on a key's first mark and
            // false on a repeat, and each key is tracked on its own. The same key is accepted
            // again after 0.8 to 2 seconds.
            long key = SceneEventSync.EventKey(7, SceneEventType.HingeOpen);
            long other = SceneEventSync.EventKey(7, SceneEventType.HingeClose);
            Assert.Equal(3, new[] { key, other, SceneEventSync.EventKey(8, SceneEventType.HingeOpen) }.Distinct().Count());
            Assert.True(SceneEventSync.MarkEvent(key));
            Assert.False(SceneEventSync.MarkEvent(key));
            Assert.True(SceneEventSync.MarkEvent(other));
            var clock = System.Diagnostics.Stopwatch.StartNew();
            Assert.True(TestGame.RunUntil(() => SceneEventSync.MarkEvent(key), 3));
            Assert.InRange(clock.Elapsed.TotalSeconds, 0.8, 2);
        }

        [Fact]
        public void AnEventFindsItsObjectByPathAndSpotWaitsForItAndIsDroppedFromAnotherLevel()
        {
            Hosting();
            var hall = new GameObject("Hall").transform;
            var near = Make<SimpleDoorControl>("Vault", hall);
            var far = Make<SimpleDoorControl>("Vault", hall);
            far.transform.position = new Vector3(5f, 0f, 0f);
            // Both doors share the path Hall/Vault, so SpotSuffix is appended, and here it picks
            // the far door while the near one stays closed.
            Assert.Equal("Hall/Vault", SceneEventSync.BuildEventPath(far.transform));
            FromBob(SceneEventType.SimpleDoorOpen, 1, "Hall/Vault" + SceneEventSync.SpotSuffix(far.transform));
            Assert.True(far.isOpen && !near.isOpen);

            // XOR with 0x100 gives a tag that differs from the current level's, so the event is
            // dropped.
            FromBob(SceneEventType.SimpleDoorOpen, 1, "Hall/Vault", (ushort)(SceneEventSync.CurrentSceneTag() ^ 0x100));
            Assert.False(near.isOpen);

            // An event whose path finds no object is kept for retry. Once Cellar exists, later
            // frames apply the lock within two seconds.
            int waiting = SceneEventSync.RetriesPending;
            FromBob(SceneEventType.SimpleDoorLock, 0, "Hall/Cellar");
            Assert.Equal(waiting + 1, SceneEventSync.RetriesPending);
            var cellar = Make<SimpleDoorControl>("Cellar", hall);
            Assert.True(TestGame.RunUntil(() => cellar.isLocked, 2));
        }
    }
}
