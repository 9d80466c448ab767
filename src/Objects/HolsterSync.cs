/*
 * Keeps weapons in players' holster slots consistent across a lobby. For our own weapons,
 * OnSendToUI and OnReturnFromUI open a window in which the syncable counts as hidden. HiddenInUi
 * ends that window once its deadline passes and broadcasts that the weapon is slotted, while
 * OnLocalGrab ends it early and broadcasts that it came out. For another player's weapons,
 * Holstered records a Pin keyed by object id, and each Tick calls Place on every pin; Place first
 * measures an offset from the nearest spine bone, then keeps the kinematic rigidbody at that
 * offset. Pins end through Unholstered, ReleaseHolder, leaving the lobby or a reason returned by
 * Place, and Unpin puts the rigidbody's saved settings back.
 */
using System;
using System.Collections.Generic;
using Entanglement.Network;
using Entanglement.Representation;
using StressLevelZero.Props.Weapons;
using UnityEngine;

namespace Entanglement.Objects
{
    //a weapon a player has put in a slot. the position packets stop for a slotted object, and
    //a slotted object is pinned to its holder's body until it is out, so nobody needs to be
    //sent where it is.
    public static class HolsterSync
    {
        /// <summary>
        /// seconds after the inventory puts the weapon back before the window ends and "slotted" is
        /// sent again
        /// </summary>
        const float ReturnHold = 1f;
        /// <summary>
        /// the longest the inventory may keep it hidden: HiddenInUi ends the window after 30 s even
        /// if no return call comes
        /// </summary>
        const float MaxUiTime = 30f;
        /// <summary>
        /// seconds after Holstered during which Place only re-measures the anchor and offset and
        /// does not move the body
        /// </summary>
        const float Settle = 0.6f;
        /// <summary>
        /// metres; NearestSpineBone compares squared distances against 1.44, which is 1.2 squared
        /// </summary>
        const float MaxReach = 1.2f;

        /// <summary>
        /// our syncables that are in a hidden window; entries are added only if not already
        /// present, and are removed by HiddenInUi and OnLocalGrab
        /// </summary>
        static readonly List<TransformSyncable> inUi = new List<TransformSyncable>();

        /// <summary>
        /// the syncable of the rigidbody of the weapon host in the slot; null for an empty slot, a
        /// host without a rigidbody, or any exception during the lookup
        /// </summary>
        static TransformSyncable SyncOf(HandWeaponSlotReciever slot)
        {
            try
            {
                if (!slot || !slot.m_WeaponHost) return null;
                Rigidbody rb = slot.m_WeaponHost.rb;
                return rb ? TransformSyncable.cache.Get(rb.gameObject) : null;
            }
            catch
            {
                return null;
            }
        }

        static string Label(TransformSyncable sync)
        {
            try
            {
                // catches a throw while reading the id or name, so logging never breaks the caller
                return "#" + sync.objectId + " " + sync.gameObject.name;
            }
            catch
            {
                return "#?";
            }
        }

        //the inventory took it out of its slot: its position is kept to ourselves for a while
        public static void OnSendToUI(HandWeaponSlotReciever slot)
        {
            if (!SteamIntegration.hasLobby) return;

            TransformSyncable sync = SyncOf(slot);
            if (!sync) return;

            // logs only on entering the window, but every call still pushes the deadline to 30 s
            // from now
            if (!sync.inSlotUi) EntangleLogger.Debug("[Holster] Inventory took out our " + Label(sync) + ": keeping its position to ourselves", ConsoleColor.White);

            sync.inSlotUi = true;
            sync.slotUiUntil = Time.time + MaxUiTime;
            // so "slotted" is broadcast when the window ends; a grab clears it instead
            sync.slotUiResend = true;
            if (!inUi.Contains(sync)) inUi.Add(sync);
        }

        public static void OnReturnFromUI(HandWeaponSlotReciever slot)
        {
            if (!SteamIntegration.hasLobby) return;

            TransformSyncable sync = SyncOf(slot);
            if (!sync) return;

            EntangleLogger.Debug("[Holster] Inventory putting back our " + Label(sync) + ", slotted again in " + ReturnHold + " s", ConsoleColor.White);
            // a return shortens any window to 1 s from now, e.g. at Time.time 100 it ends at 101
            // rather than as late as 130
            sync.inSlotUi = true;
            sync.slotUiUntil = Time.time + ReturnHold;
            //"it is slotted" is sent again once the hold is over
            sync.slotUiResend = true;
            if (!inUi.Contains(sync)) inUi.Add(sync);
        }

        //true while the inventory is using it and its position must not be sent for anyone
        public static bool HiddenInUi(TransformSyncable sync)
        {
            if (!sync.inSlotUi) return false;

            // the window ends only here, when this is polled after the deadline
            if (Time.time < sync.slotUiUntil) return true;

            // read before the reset below, which clears it
            bool resend = sync.slotUiResend;
            sync.inSlotUi = false;
            sync.slotUiUntil = -1f;
            sync.slotUiResend = false;
            inUi.Remove(sync);

            if (resend)
            {
                EntangleLogger.Debug("[Holster] Our " + Label(sync) + " is back in its slot: sending its position again, and that it is slotted", ConsoleColor.White);
                SendSlotted(sync, true);
            }
            return false;
        }

        //the local player took something in his hand. a grab of a syncable the inventory was
        //holding ends the window and takes it out of its slot for everyone.
        public static void OnLocalGrab(GameObject grabbed)
        {
            if (inUi.Count == 0 || !grabbed) return;

            Transform picked = grabbed.transform;
            // walks backwards so RemoveAt does not skip the entry after a removed one
            for (int i = inUi.Count - 1; i >= 0; i--)
            {
                TransformSyncable sync = inUi[i];
                // destroyed syncables are pruned as they are met
                if (!sync) { inUi.RemoveAt(i); continue; }

                // IsChildOf is also true for the transform itself, so grabbing the weapon or any
                // part under it matches
                if (!picked.IsChildOf(sync.transform)) continue;

                sync.inSlotUi = false;
                sync.slotUiUntil = -1f;
                // no "slotted" is sent for this window; the "out of its slot" message below
                // replaces it
                sync.slotUiResend = false;
                inUi.RemoveAt(i);

                EntangleLogger.Debug("[Holster] Took our " + Label(sync) + " from the inventory: out of its slot for everyone", ConsoleColor.White);
                SendSlotted(sync, false);
            }
        }

        public static void SendSlotted(TransformSyncable sync, bool slotted)
        {
            // nothing is sent with id 0, a destroyed syncable, no lobby or no active node
            if (!SteamIntegration.hasLobby || !sync || sync.objectId == 0 || Node.activeNode == null) return;

            EntangleLogger.Debug("[Holster] Our " + Label(sync) + (slotted ? " went into a slot" : " came out of its slot"), ConsoleColor.White);

            TransformCollisionMessageData data = new TransformCollisionMessageData()
            {
                objectId = sync.objectId,
                enabled = !slotted,
                holder = SteamIntegration.currentUserId,
            };

            NetworkMessage message = NetworkMessage.CreateMessage(BuiltInMessageType.TransformCollision, data);
            if (message != null) Node.activeNode.BroadcastMessage(NetworkChannel.Object, message.GetBytes());
        }

        //from then until its holder lets go, the object is pinned to their body every tick, so
        //nobody needs to be sent its position
        public static void Holstered(TransformSyncable sync, long holder)
        {
            // a zero holder or the local player is ignored, so our own slotted weapons are never
            // pinned here
            if (!sync || holder == 0L || holder == SteamIntegration.currentUserId) return;

            // without a representation there is no body to pin to
            if (!PlayerRepresentation.representations.ContainsKey(holder))
            {
                EntangleLogger.Debug("[Holster] " + Label(sync) + " went into a slot of " + holder + ", who has no rep here: not pinned", ConsoleColor.White);
                return;
            }

            // an older pin for the same id is dropped quietly first, and its body restored if it
            // was placed, so a re-slot starts a fresh settle
            Unpin(sync.objectId, null);
            pins[sync.objectId] = new Pin { sync = sync, holder = holder, since = Time.time };

            EntangleLogger.Debug("[Holster] " + Label(sync) + " went into a slot of " + holder + ": taking its place on their body for " + Settle + " s", ConsoleColor.White);
        }

        public static void Unholstered(ushort objectId)
        {
            Unpin(objectId, "out of the slot");
        }

        //their player left: what was pinned to them is let go
        public static void ReleaseHolder(long holder)
        {
            dropped.Clear();
            // keys are collected first because Unpin removes from pins, which cannot change during
            // the foreach
            foreach (var pair in pins) if (pair.Value.holder == holder) dropped.Add(pair.Key);
            for (int i = 0; i < dropped.Count; i++) Unpin(dropped[i], "their player left");
        }

        public static void Clear()
        {
            pins.Clear();
            inUi.Clear();
        }

        static void Unpin(ushort objectId, string reason)
        {
            Pin pin;
            if (!pins.TryGetValue(objectId, out pin)) return;
            pins.Remove(objectId);
            if (reason != null) EntangleLogger.Debug("[Holster] " + Label(pin.sync) + " unpinned: " + reason, ConsoleColor.White);

            // the saved settings are only written back if Place had saved them; a pin dropped
            // while settling never touched the body
            try
            {
                Rigidbody unpinned = pin.sync ? pin.sync.rb : null;
                if (unpinned && pin.placed)
                {
                    //put the body back as it was before it was pinned
                    unpinned.isKinematic = pin.wasKinematic;
                    unpinned.interpolation = pin.interpolation;
                }
            }
            catch { }
        }

        public static void Tick()
        {
            if (pins.Count == 0) return;

            if (!SteamIntegration.hasLobby)
            {
                dropped.Clear();
                dropped.AddRange(pins.Keys);
                // leaving the lobby drops every pin with that reason
                for (int j = 0; j < dropped.Count; j++) Unpin(dropped[j], "left the lobby");
                return;
            }

            // results are gathered and unpinned after the loop, since Unpin edits pins; dropped
            // and dropReasons stay paired by index
            dropped.Clear();
            dropReasons.Clear();
            foreach (KeyValuePair<ushort, Pin> pair in pins)
            {
                string why = null;
                try { why = Place(pair.Value); }
                catch (Exception e) { why = "error: " + e.Message; }
                if (why != null) { dropped.Add(pair.Key); dropReasons.Add(why); }
            }
            for (int i = 0; i < dropped.Count; i++) Unpin(dropped[i], dropReasons[i]);
        }

        //null to keep it pinned, a reason to let it go
        static string Place(Pin pin)
        {
            TransformSyncable sync = pin.sync;
            if (!sync || !sync.isValid || !sync.rb) return "gone";
            // once we own it, our own physics moves it and the pin is let go
            if (sync.IsOwner()) return "it is ours now";
            // an inactive object stays pinned but is not moved
            if (!sync.gameObject.activeInHierarchy) return null;

            PlayerRepresentation rep;
            if (!PlayerRepresentation.representations.TryGetValue(pin.holder, out rep) || rep == null || !rep.repRoot) return "their rep is gone";

            // the last received network pose if there is one, otherwise where the transform is now
            Vector3 wanted = sync.hasNetTarget ? sync.netPosition : sync.transform.position;
            Quaternion wantedRot = sync.hasNetTarget ? sync.netRotation : sync.transform.rotation;

            // e.g. with since at 10, Time.time 10.4 is settling and 10.6 is not
            bool settling = Time.time - pin.since < Settle;

            // while settling, the anchor and offset are measured again each tick; afterwards only
            // if no anchor was found, then they stay fixed
            if (!pin.anchor || settling)
            {
                Transform bone = NearestSpineBone(rep, wanted);
                if (!bone)
                {
                    // after the settle, no bone within reach drops the pin; during it, the next
                    // tick tries again
                    if (!settling) return "not within " + MaxReach + " m of their body";
                    return null;
                }

                pin.anchor = bone;
                // the offset is stored in the bone's local space so the object follows the bone as
                // it moves and turns
                pin.localPos = bone.InverseTransformPoint(wanted);
                pin.localRot = Quaternion.Inverse(bone.rotation) * wantedRot;
                // during the settle nothing is moved, so the object keeps following network
                // updates
                if (settling) return null;
            }

            Rigidbody rb = sync.rb;
            // the first placement saves the body's settings for Unpin to restore
            if (!pin.placed)
            {
                pin.wasKinematic = rb.isKinematic;
                pin.interpolation = rb.interpolation;
                pin.placed = true;
                EntangleLogger.Debug("[Holster] " + Label(sync) + " pinned to " + pin.anchor.name + " of " + pin.holder + ", " + (pin.anchor.position - pin.anchor.TransformPoint(pin.localPos)).magnitude.ToString("F2") + " m from it", ConsoleColor.White);
            }

            // kinematic so physics does not pull it off the bone, and interpolation off so the
            // transform shows exactly the pose set below
            if (!rb.isKinematic) rb.isKinematic = true;
            if (rb.interpolation != RigidbodyInterpolation.None) rb.interpolation = RigidbodyInterpolation.None;

            Vector3 world = pin.anchor.TransformPoint(pin.localPos);
            Quaternion worldRot = pin.anchor.rotation * pin.localRot;

            // both the transform and the rigidbody get the pose, so rendering and physics agree
            sync.transform.SetPositionAndRotation(world, worldRot);

            rb.position = world;
            rb.rotation = worldRot;
            return null;
        }

        //the bones it may be attached to: hips up to the upper chest
        static readonly HumanBodyBones[] spine = { HumanBodyBones.Hips, HumanBodyBones.Spine, HumanBodyBones.Chest, HumanBodyBones.UpperChest };

        //the spine bone nearest the gun's last place, within MaxReach of it
        static Transform NearestSpineBone(PlayerRepresentation rep, Vector3 position)
        {
            // the active animator if there is one, otherwise the representation's animator
            Animator animator = rep.activeAnimator ? rep.activeAnimator : rep.repAnimator;

            Transform best = null;
            // MaxReach squared; a bone must be strictly closer than 1.2 m
            float bestSq = 1.44f;

            if (animator && animator.isHuman)
            {
                for (int i = 0; i < spine.Length; i++)
                {
                    Transform bone = animator.GetBoneTransform(spine[i]);
                    if (!bone) continue;
                    float d = (bone.position - position).sqrMagnitude;
                    // the nearest wins, e.g. hips 0.5 m away (0.25) against chest 0.3 m (0.09)
                    // picks the chest
                    if (d < bestSq) { bestSq = d; best = bone; }
                }
            }

            //no humanoid (or none of its bones near the gun): the root stands in for all of them
            if (!best && rep.repRoot)
            {
                // the root must be within the same 1.2 m
                if ((rep.repRoot.position - position).sqrMagnitude < bestSq) best = rep.repRoot;
            }
            return best;
        }

        /// <summary>
        /// one object slotted by a remote player: the anchor and offset it follows, and the
        /// rigidbody settings to restore
        /// </summary>
        class Pin
        {
            public TransformSyncable sync;
            public long holder;
            /// <summary>
            /// Time.time at Holstered, measured against Settle
            /// </summary>
            public float since;
            public Transform anchor;
            public Vector3 localPos;
            public Quaternion localRot;
            /// <summary>
            /// set at the first move; tells Unpin that wasKinematic and interpolation hold saved
            /// values
            /// </summary>
            public bool placed;
            public bool wasKinematic;
            public RigidbodyInterpolation interpolation;
        }

        public static int PinnedCount { get { return pins.Count; } }

        /// <summary>
        /// keyed by object id, so an object has at most one pin
        /// </summary>
        static readonly Dictionary<ushort, Pin> pins = new Dictionary<ushort, Pin>();
        /// <summary>
        /// scratch lists reused by ReleaseHolder and Tick
        /// </summary>
        static readonly List<ushort> dropped = new List<ushort>();
        static readonly List<string> dropReasons = new List<string>();
    }
}
