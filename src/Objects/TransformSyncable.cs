using System;
using Entanglement.Data;
using Entanglement.Extensions;
using Entanglement.Network;
using MelonLoader;
using StressLevelZero.Interaction;
using StressLevelZero.Pool;
using StressLevelZero.Props.Weapons;
using UnityEngine;

namespace Entanglement.Objects
{
    /// <summary>
    /// A rigidbody kept in step: its owner sends the pose, and every other machine drives its copy
    /// after it.
    /// </summary>
    [RegisterTypeInIl2Cpp]
    public class TransformSyncable : Syncable
    {
        /// <summary>
        /// How often a body sends while it moves, unless something asks for less.
        /// </summary>
        public const float DefaultSendInterval = 1f / 30f;

        // A body that has not moved this far, or turned this many degrees, since its last pose is
        // resting.
        private const float RestDistance = 0.001f;
        private const float RestAngle = 0.1f;

        // A follower is driven ahead of the last pose by its velocity, for at most this long.
        private const float MaxLead = 0.25f;

        /// <summary>
        /// The syncs by the body they sit on.
        /// </summary>
        public static readonly CustomComponentCache<TransformSyncable> cache = new CustomComponentCache<TransformSyncable>();

        /// <summary>
        /// Sends left out because the body rested, until NetStats reads and clears them.
        /// </summary>
        public static int quietSkips;

        public Rigidbody rb;

        /// <summary>
        /// The gun on the body, or null.
        /// </summary>
        public Gun _CachedGun;

        /// <summary>
        /// The magazine's plug on the body, or null.
        /// </summary>
        public MagazinePlug _CachedPlug;

        /// <summary>
        /// Made by CreateSync and not yet cleaned up.
        /// </summary>
        public bool isValid;

        /// <summary>
        /// The least time between two poses; raised for bodies that need fewer.
        /// </summary>
        public float minSendInterval = DefaultSendInterval;

        /// <summary>
        /// Kinematic bodies are left to whatever made them so, unless this is set: then they are
        /// placed on the pose.
        /// </summary>
        public bool followKinematic;

        /// <summary>
        /// Held on the last pose received, not led ahead of it on its velocity.
        /// </summary>
        public bool holdPose;

        /// <summary>
        /// A bone of an NPC or turret, and the entity it belongs to.
        /// </summary>
        public bool aiPart;
        public PooleeSyncable npcRoot;

        /// <summary>
        /// Set by the NPC's sync on its living puppet's bones, and on a dead one's.
        /// </summary>
        public bool isPuppetBone;
        public bool aiDead;

        /// <summary>
        /// The last pose received, while another machine runs it.
        /// </summary>
        public bool hasNetTarget;
        public Vector3 netPosition;
        public Quaternion netRotation = Quaternion.identity;

        /// <summary>
        /// Time.time of the last pose received; below 0 for never.
        /// </summary>
        public float lastRemotePoseAt = -1f;
        public float netReceiveTime => lastRemotePoseAt;

        /// <summary>
        /// While the inventory holds it out of its slot (HolsterSync).
        /// </summary>
        public bool inSlotUi;
        public float slotUiUntil = -1f;
        public bool slotUiResend;

        private Vector3 netVelocity;
        private Vector3 netAngularVelocity;
        private float nextSend;
        private Vector3 sentPosition;
        private Quaternion sentRotation;
        private bool resting;

        /// <summary>
        /// What a player did with one of its grips.
        /// </summary>
        public enum GripEventType : byte
        {
            Attach,
            Detach
        }

        public TransformSyncable(IntPtr intPtr) : base(intPtr) { }

        /// <summary>
        /// Syncs the body under the id, or keeps it waiting for one with id 0.
        /// </summary>
        public static TransformSyncable CreateSync(long ownerId, Rigidbody rb, ushort objectId)
        {
            TransformSyncable sync = rb.gameObject.AddComponent<TransformSyncable>();
            sync.rb = rb;
            sync.isValid = true;
            sync._CachedGun = rb.GetComponentInChildren<Gun>(true);
            sync._CachedPlug = rb.GetComponentInChildren<MagazinePlug>(true);
            cache.Add(rb.gameObject, sync);
            sync.TrySetStale(ownerId);
            ObjectSync.MoveSyncable(sync, objectId);
            return sync;
        }

        /// <summary>
        /// The instance that holds our data, for one the game handed back: its wrappers carry none.
        /// </summary>
        public static TransformSyncable Real(TransformSyncable sync)
        {
            TransformSyncable real = sync ? cache.Get(sync.gameObject) : null;
            return real ? real : sync;
        }

        public static TransformSyncable[] Real(TransformSyncable[] syncs)
        {
            if (syncs == null)
                return null;
            TransformSyncable[] real = new TransformSyncable[syncs.Length];
            for (int i = 0; i < syncs.Length; i++)
                real[i] = Real(syncs[i]);
            return real;
        }

        /// <summary>
        /// A pose from the owner: the body is driven after it from the next physics step.
        /// </summary>
        public void ApplyTransform(SimplifiedTransform pose, Vector3 velocity, Vector3 angularVelocity)
        {
            // A pose still on its way from the last owner is not ours to follow.
            if (IsOwner())
                return;
            netPosition = pose.position;
            netRotation = pose.rotation.ExpandQuat();
            netVelocity = velocity;
            netAngularVelocity = angularVelocity;
            hasNetTarget = true;
            lastRemotePoseAt = Time.time;
        }

        /// <summary>
        /// The owner's last pose before its body rested: taken at once, and left at rest.
        /// </summary>
        public void ApplyRestState(SimplifiedTransform pose)
        {
            ApplyTransform(pose, Vector3.zero, Vector3.zero);
            if (IsOwner() || !rb)
                return;
            rb.position = netPosition;
            rb.rotation = netRotation;
            rb.velocity = Vector3.zero;
            rb.angularVelocity = Vector3.zero;
            rb.Sleep();
        }

        /// <summary>
        /// Keeps a followed bone where it is until a pose comes.
        /// </summary>
        public void HoldHere()
        {
            if (hasNetTarget || IsOwner() || !rb)
                return;
            netPosition = rb.position;
            netRotation = rb.rotation;
            netVelocity = Vector3.zero;
            netAngularVelocity = Vector3.zero;
            hasNetTarget = true;
        }

        /// <summary>
        /// A grip another player took hold of can't be taken here until they let go.
        /// </summary>
        public void CallEvent(GripEventType type, byte gripIndex)
        {
            Grip[] grips = GetComponentsInChildren<Grip>(true);
            if (gripIndex >= grips.Length || !grips[gripIndex])
                return;
            if (type == GripEventType.Attach)
                grips[gripIndex].DisableInteraction();
            else
                grips[gripIndex].EnableInteraction();
        }

        /// <summary>
        /// The object went on another machine: a pooled one goes back to its pool here, anything
        /// else is destroyed.
        /// </summary>
        public void Destruct()
        {
            Poolee poolee = GetComponentInParent<Poolee>();
            GameObject body = gameObject;
            Cleanup();
            if (poolee)
                poolee.gameObject.SetActive(false);
            else
                Destroy(body);
        }

        protected override void OnOwnerChanged()
        {
            // The new owner sends at once; a follower waits for a pose from it.
            hasNetTarget = false;
            resting = false;
            nextSend = 0f;
            // An NPC's new owner starts its tenure, and its puppet is checked at once.
            if (npcRoot)
                npcRoot.WakeTick();
        }

        protected override void Unregister()
        {
            isValid = false;
            if (cache.m_Cache.TryGetValue(gameObject, out TransformSyncable cached) && ReferenceEquals(cached, this))
                cache.Remove(gameObject);
            base.Unregister();
        }

        private void FixedUpdate()
        {
            if (!isValid || objectId == 0 || !rb || !SteamIntegration.hasLobby)
                return;
            if (IsOwner())
                SendPose();
            else if (hasNetTarget)
                Follow();
        }

        private void SendPose()
        {
            if (HolsterSync.HiddenInUi(this))
                return;
            if (Time.time < nextSend || Node.activeNode == null)
                return;
            Vector3 position = rb.position;
            Quaternion rotation = rb.rotation;
            bool still = (position - sentPosition).sqrMagnitude < RestDistance * RestDistance
                && Quaternion.Angle(rotation, sentRotation) < RestAngle;
            // A resting body has sent its last pose; the others hold it there until it moves.
            if (still && resting)
            {
                quietSkips++;
                return;
            }
            resting = still;
            sentPosition = position;
            sentRotation = rotation;
            nextSend = Time.time + minSendInterval;

            NetworkMessage message = NetworkMessage.CreateMessage(BuiltInMessageType.TransformSync, new TransformSyncMessageData
            {
                objectId = objectId,
                simplifiedTransform = new SimplifiedTransform(position, rotation),
                velocity = still ? Vector3.zero : rb.velocity,
                angularVelocity = still ? Vector3.zero : rb.angularVelocity
            });
            // The last pose before rest must arrive, as no later one makes up for it.
            if (message != null)
                Node.activeNode.BroadcastMessage(still ? NetworkChannel.Object : NetworkChannel.Unreliable, message.GetBytes());
        }

        private void Follow()
        {
            if (rb.isKinematic)
            {
                if (followKinematic)
                {
                    rb.position = netPosition;
                    rb.rotation = netRotation;
                }
                return;
            }
            float lead = holdPose ? 0f : Mathf.Min(Time.time - lastRemotePoseAt, MaxLead);
            Vector3 target = netPosition + netVelocity * lead;
            if (!FollowDrive.Sane(target))
                return;
            FollowDrive.Steer(rb, rb.position, rb.rotation, rb.velocity, rb.angularVelocity, target, netRotation,
                holdPose ? Vector3.zero : netVelocity, holdPose ? Vector3.zero : netAngularVelocity, Time.fixedDeltaTime);
        }
    }
}
