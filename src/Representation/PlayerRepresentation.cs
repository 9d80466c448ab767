using System;
using System.Collections.Generic;
using Entanglement.Data;
using Entanglement.Network;
using Entanglement.Objects;
using PuppetMasta;
using Steamworks;
using StressLevelZero;
using StressLevelZero.AI;
using StressLevelZero.Props.Weapons;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Entanglement.Representation
{
    /// <summary>
    /// Another player as this machine shows him: a root named PlayerRep.&lt;id&gt; that follows his
    /// pose, a body of plain colliders in place of the missing art, and his name tag.
    /// </summary>
    public class PlayerRepresentation
    {
        /// <summary>
        /// The Representation Test's dummy goes by this id, which no Steam user has.
        /// </summary>
        public const long DummyId = -2;
        private const float FadeSeconds = 0.5f;
        private const float DummyDistance = 2f;
        private const float NameTagHeight = 0.35f;

        /// <summary>
        /// One per remote player in the lobby, by Steam id; the dummy is not among them.
        /// </summary>
        public static readonly Dictionary<long, PlayerRepresentation> representations = new Dictionary<long, PlayerRepresentation>();
        public static PlayerRepresentation debugRepresentation;
        /// <summary>
        /// While set, the dummy stays where it is instead of copying the local player.
        /// </summary>
        public static bool debugFrozen;
        /// <summary>
        /// The local player's root, which the others' reps of us follow; found at level load.
        /// </summary>
        public static Transform syncedRoot;

        public readonly long playerId;
        public readonly string playerName;
        public readonly Transform repRoot;
        /// <summary>
        /// The body: hidden while the rep is parked.
        /// </summary>
        public GameObject repFord;
        /// <summary>
        /// Head, left hand and right hand, which follow the player's own.
        /// </summary>
        public Transform[] repTransforms;
        /// <summary>
        /// The body's solid colliders; a rebuilt body gets a new array.
        /// </summary>
        public Collider[] colliders;
        public Collider EnemyHead;
        public Collider EnemyTorso;
        public TriggerRefProxy EnemyProxy;
        /// <summary>
        /// The pose and grip radius each hand shows, by Handedness.
        /// </summary>
        public readonly ushort[] handPoses = new ushort[3];
        public readonly float[] gripRadii = new float[3];
        /// <summary>
        /// The body's animators; the placeholder body has none.
        /// </summary>
        public Animator repAnimator;
        public Animator activeAnimator;
        /// <summary>
        /// Plays the player's balloon shots where they come out.
        /// </summary>
        public GunSFX repBalloonSFX;
        /// <summary>
        /// Set by the player model loader while the player wears a model of his own.
        /// </summary>
        public bool isCustomSkinned;
        public string currentSkinPath;

        private readonly GameObject nameTag;
        private GameObject ragdoll;
        private RepFade fade;
        /// <summary>
        /// Hidden until the player's next pose: new, or loading a level.
        /// </summary>
        private bool awaitingPose = true;

        /// <summary>
        /// Hidden: dead, loading, or not heard from yet.
        /// </summary>
        public bool Parked { get; private set; } = true;

        public static int RemoteCount => representations.Count;
        public static bool RepresentationTestActive => debugRepresentation != null;

        private PlayerRepresentation(long id, string name)
        {
            playerId = id;
            playerName = name;
            repRoot = new GameObject("PlayerRep." + id).transform;
            // The player stays in the lobby across level loads, and so does his rep.
            Object.DontDestroyOnLoad(repRoot.gameObject);
            repFord = new GameObject("Body");
            repFord.transform.SetParent(repRoot, false);
            repFord.SetActive(false);
            repTransforms = new[] { Part("Head", 0.12f), Part("Hand (left)", 0.06f), Part("Hand (right)", 0.06f) };
            Transform torso = Part("Torso", 0.25f);
            torso.localPosition = new Vector3(0f, 1.2f, 0f);
            EnemyHead = repTransforms[0].GetComponent<Collider>();
            EnemyTorso = torso.GetComponent<Collider>();
            colliders = repFord.GetComponentsInChildren<Collider>(true);
            repBalloonSFX = new GameObject("BalloonSFX").AddComponent<GunSFX>();
            repBalloonSFX.transform.SetParent(repRoot, false);
            EnsureEnemyTarget();

            nameTag = new GameObject("NameTag");
            nameTag.transform.SetParent(repRoot, false);
            nameTag.AddComponent<Canvas>().renderMode = RenderMode.WorldSpace;
            var label = nameTag.AddComponent<TextMeshProUGUI>();
            label.text = name;
            label.color = PlayerFlair.GetNameColor(id);
            if (PlayerFlair.IsOwner(id))
                PlayerFlair.CreateSkull(nameTag.transform);
            else if (PlayerFlair.IsCube(id))
                PlayerFlair.CreateCube(nameTag.transform);
            else if (PlayerFlair.IsTester(id))
                PlayerFlair.CreateTester(nameTag.transform);
        }

        private Transform Part(string name, float radius)
        {
            var part = new GameObject(name);
            part.transform.SetParent(repFord.transform, false);
            part.AddComponent<SphereCollider>().radius = radius;
            part.AddComponent<Rigidbody>().isKinematic = true;
            part.AddComponent<RepHitProbe>().isTestDummy = playerId == DummyId;
            return part.transform;
        }

        /// <summary>
        /// Makes the rep of a lobby member other than us, once.
        /// </summary>
        public static void CreateRepresentation(long userId)
        {
            if (userId == SteamIntegration.currentUserId || representations.ContainsKey(userId))
                return;
            representations[userId] = new PlayerRepresentation(userId, SteamIntegration.GetUserName(userId));
        }

        /// <summary>
        /// On joining a lobby: a rep for everyone already in it.
        /// </summary>
        public static void CreateLobbyRepresentations()
        {
            int count = SteamMatchmaking.GetNumLobbyMembers(SteamIntegration.lobby);
            for (int i = 0; i < count; i++)
                CreateRepresentation((long)SteamMatchmaking.GetLobbyMemberByIndex(SteamIntegration.lobby, i).m_SteamID);
        }

        /// <summary>
        /// The player left: his rep fades away.
        /// </summary>
        public static void RemoveRepresentation(long userId)
        {
            if (!representations.TryGetValue(userId, out PlayerRepresentation rep))
                return;
            representations.Remove(userId);
            rep.Delete();
        }

        public static void RemoveAllRepresentations()
        {
            foreach (long userId in new List<long>(representations.Keys))
                RemoveRepresentation(userId);
        }

        /// <summary>
        /// The remote players, and the dummy as DummyId while the test runs; a copy, so callers
        /// may change the reps as they go.
        /// </summary>
        public static IEnumerable<KeyValuePair<long, PlayerRepresentation>> Remotes()
        {
            var remotes = new List<KeyValuePair<long, PlayerRepresentation>>(representations);
            if (debugRepresentation != null)
                remotes.Add(new KeyValuePair<long, PlayerRepresentation>(DummyId, debugRepresentation));
            return remotes;
        }

        /// <summary>
        /// Whether Remotes() yields that id.
        /// </summary>
        public static bool IsRemote(long playerId)
        {
            return representations.ContainsKey(playerId) || (playerId == DummyId && debugRepresentation != null);
        }

        /// <summary>
        /// Every frame: sends the local pose, and brings each rep's fade and name tag up to date.
        /// </summary>
        public static void Tick()
        {
            SendPose();
            foreach (KeyValuePair<long, PlayerRepresentation> remote in Remotes())
                remote.Value.UpdateRep();
        }

        /// <summary>
        /// The local root, head and hands to the other players, and to the dummy a little ahead.
        /// </summary>
        private static void SendPose()
        {
            if (!syncedRoot || !PlayerScripts.playerHead || !PlayerScripts.playerLeftHand || !PlayerScripts.playerRightHand)
                return;
            Transform[] parts = { syncedRoot, PlayerScripts.playerHead, PlayerScripts.playerLeftHand.transform, PlayerScripts.playerRightHand.transform };
            var pose = new PlayerPoseMessageData
            {
                userId = SteamIntegration.currentUserId,
                positions = new Vector3[parts.Length],
                rotations = new Quaternion[parts.Length]
            };
            for (int i = 0; i < parts.Length; i++)
            {
                pose.positions[i] = parts[i].position;
                pose.rotations[i] = parts[i].rotation;
            }
            if (SteamIntegration.hasLobby && Node.activeNode != null)
                Node.activeNode.BroadcastMessage(NetworkChannel.Unreliable, NetworkMessage.CreateMessage(BuiltInMessageType.PlayerPose, pose).GetBytes());

            if (debugRepresentation == null || debugFrozen)
                return;
            Vector3 ahead = syncedRoot.forward * DummyDistance;
            for (int i = 0; i < parts.Length; i++)
                pose.positions[i] += ahead;
            debugRepresentation.ApplyPose(pose.positions, pose.rotations);
        }

        /// <summary>
        /// Moves the rep to the player's root, head and hands, in that order; the first pose after a
        /// wait shows it.
        /// </summary>
        public void ApplyPose(Vector3[] positions, Quaternion[] rotations)
        {
            repRoot.position = positions[0];
            repRoot.rotation = rotations[0];
            for (int i = 0; i < repTransforms.Length; i++)
            {
                repTransforms[i].position = positions[i + 1];
                repTransforms[i].rotation = rotations[i + 1];
            }
            if (awaitingPose)
            {
                awaitingPose = false;
                SetShown(true, true);
            }
        }

        private void UpdateRep()
        {
            if (fade != null && !fade.Step())
            {
                fade = null;
                repFord.SetActive(!Parked);
            }
            nameTag.SetActive(Client.nameTagsVisible && !Parked);
            nameTag.transform.position = repTransforms[0].position + Vector3.up * NameTagHeight;
        }

        private void SetShown(bool shown, bool fading)
        {
            Parked = !shown;
            fade?.Stop();
            fade = null;
            if (shown)
            {
                repFord.SetActive(true);
                foreach (Renderer renderer in repFord.GetComponentsInChildren<Renderer>(true))
                    renderer.enabled = true;
            }
            // A fading body stays until the fade ends.
            if (fading)
                fade = RepFade.Start(new List<Renderer>(repFord.GetComponentsInChildren<Renderer>(true)), shown, FadeSeconds, shown ? 0f : 1f);
            else
                repFord.SetActive(shown);
        }

        /// <summary>
        /// The hand shows the player's hand pose of that index.
        /// </summary>
        public void UpdatePose(Handedness hand, ushort poseIndex)
        {
            handPoses[(int)hand] = poseIndex;
        }

        public void UpdatePoseRadius(Handedness hand, float radius)
        {
            gripRadii[(int)hand] = radius;
        }

        /// <summary>
        /// Leaves a limp copy of the body where it stands; false without a body.
        /// </summary>
        public bool CreateRagdoll()
        {
            if (!repFord)
                return false;
            ClearRagdoll();
            ragdoll = Object.Instantiate(repFord, repFord.transform.position, repFord.transform.rotation);
            ragdoll.name = "Ragdoll." + playerId;
            // NPCs go for the player, not for his corpse.
            Object.Destroy(ragdoll.GetComponentInChildren<TriggerRefProxy>(true));
            foreach (Rigidbody body in ragdoll.GetComponentsInChildren<Rigidbody>(true))
                body.isKinematic = false;
            return true;
        }

        /// <summary>
        /// The ragdoll takes the body's place until the player respawns.
        /// </summary>
        public void HideWhileDead()
        {
            SetShown(false, false);
        }

        /// <summary>
        /// The player respawned: his ragdoll goes and his body fades back in.
        /// </summary>
        public void ShowAfterDeath()
        {
            ClearRagdoll();
            SetShown(true, true);
        }

        /// <summary>
        /// The player is loading a level: hidden until his first pose in it.
        /// </summary>
        public void FadeOutForLoad(bool fading)
        {
            awaitingPose = true;
            SetShown(false, fading);
        }

        /// <summary>
        /// A local level load: every rep waits for its player's next pose.
        /// </summary>
        public static void OnLocalLoadStarting()
        {
            foreach (KeyValuePair<long, PlayerRepresentation> remote in Remotes())
                remote.Value.FadeOutForLoad(false);
        }

        private void ClearRagdoll()
        {
            if (ragdoll)
                RepFade.FadeAway(FadeSeconds, ragdoll);
            ragdoll = null;
        }

        private void Delete()
        {
            fade?.Stop();
            BossClawSync.UnregisterProxy(EnemyProxy);
            RepTargetEmulator.ForgetProxy(EnemyProxy);
            RepFade.FadeAway(FadeSeconds, repRoot.gameObject, ragdoll);
        }

        /// <summary>
        /// Gives the torso the proxy NPCs target, unless it has one, and maps it to the player.
        /// </summary>
        public void EnsureEnemyTarget()
        {
            if (!EnemyProxy)
            {
                EnemyProxy = EnemyTorso.gameObject.AddComponent<TriggerRefProxy>();
                EnemyProxy.triggerType = TriggerRefProxy.TriggerType.PlayerTypeTrigger;
                EnemyProxy.targetHead = repTransforms[0];
            }
            // What an NPC targets through it is this player's to run.
            BossClawSync.RegisterProxy(EnemyProxy, playerId);
        }

        public bool OwnsCollider(Collider collider)
        {
            return Array.IndexOf(colliders, collider) >= 0;
        }

        /// <summary>
        /// Makes the dummy, which copies the local player a little ahead of him.
        /// </summary>
        public static void StartRepresentationTest()
        {
            if (debugRepresentation != null)
                return;
            debugRepresentation = new PlayerRepresentation(DummyId, "Dummy");
            DebugLog.Apply();
            EntangleLogger.Log("[Rep] Representation Test on", ConsoleColor.DarkYellow);
        }

        public static void StopRepresentationTest()
        {
            if (debugRepresentation == null)
                return;
            debugRepresentation.Delete();
            debugRepresentation = null;
            debugFrozen = false;
            DebugLog.Apply();
            EntangleLogger.Log("[Rep] Representation Test off", ConsoleColor.DarkYellow);
        }

        /// <summary>
        /// Sets the living NPCs within radius of the dummy on it; how many there were.
        /// </summary>
        public static int SendNpcsAtDummy(float radius)
        {
            PlayerRepresentation dummy = debugRepresentation;
            if (dummy == null)
                return 0;
            dummy.EnsureEnemyTarget();
            int sent = 0;
            foreach (AIBrain brain in Object.FindObjectsOfType<AIBrain>())
            {
                BehaviourBaseNav nav = brain.behaviour;
                if (brain.isDead || !nav || (brain.transform.position - dummy.repRoot.position).sqrMagnitude > radius * radius)
                    continue;
                nav.OnTriggerEnter(dummy.EnemyTorso);
                nav.SwitchMentalState(BehaviourBaseNav.MentalState.Agroed);
                sent++;
            }
            return sent;
        }
    }
}
