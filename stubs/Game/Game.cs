// Stand-in for the game (global-namespace game types, StressLevelZero.*) and the helper mod
// ModThatIsNotMod: the members the mod calls. A level load clears the old scene and builds only the
// player rig; level contents are made by whoever needs them (tests, tries).
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// The game's audio and subtitle helpers.
/// </summary>
public class AudioSync : MonoBehaviour
{
    public enum SubtitlePlacement { BOTTOM_LEFT, BOTTOM_CENTER, BOTTOM_RIGHT }
}

/// <summary>
/// The local player's health.
/// </summary>
public class Player_Health : MonoBehaviour
{
    public bool alive = true;
    public bool deathIsImminent;
    public float max_Health = 10f;
    public float curr_Health = 10f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TAKEDAMAGE(float damage, bool crit)
    {
        curr_Health -= damage;
        if (curr_Health <= 0f && alive) Death();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Death()
    {
        alive = false;
    }
}

/// <summary>
/// The player's subtitle panel; subtitles print to standard output.
/// </summary>
public class UI_Subtitle_Control : MonoBehaviour
{
    public UI_Subtitle_Control() { }
    public UI_Subtitle_Control(IntPtr pointer) : base(pointer) { }

    public void AddSubtitles(string text, float duration, AudioSync.SubtitlePlacement placement)
    {
        Console.WriteLine("[Subtitle] " + text);
    }
}

namespace StressLevelZero.Rig
{
    public class RigManager : MonoBehaviour
    {
        public PhysicsRig physicsRig;

        public RigManager() { }
        public RigManager(IntPtr pointer) : base(pointer) { }
    }

    /// <summary>
    /// The player's body: head and hands.
    /// </summary>
    public class PhysicsRig : MonoBehaviour
    {
        public Interaction.Hand leftHand;
        public Interaction.Hand rightHand;
    }
}

namespace StressLevelZero.Utilities
{
    public static class BoneworksSceneManager
    {
        /// <summary>
        /// The levels by build index.
        /// </summary>
        public static readonly string[] sceneNames =
        {
            "scene_introStart", "scene_mainMenu", "scene_sandbox", "scene_arena", "scene_museum"
        };

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadScene(int sceneIndex)
        {
            Console.WriteLine("[Game] Loading level " + sceneIndex + ": " + sceneNames[sceneIndex]);
            SceneManager.Replace(sceneNames[sceneIndex], sceneIndex, BuildRig);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadScene(string sceneName)
        {
            int index = Array.IndexOf(sceneNames, sceneName);
            if (index < 0) throw new ArgumentException("No level named " + sceneName);
            LoadScene(index);
        }

        /// <summary>
        /// The local player's rig: the rig manager with its health and UI, and the physics rig
        /// with the proxy NPCs target, the head, the parts that take blows, and the hands with the colliders
        /// they touch things by.
        /// </summary>
        private static void BuildRig()
        {
            var rig = new GameObject("[RigManager]").AddComponent<Rig.RigManager>();
            rig.gameObject.AddComponent<Player_Health>();
            rig.physicsRig = Part("[PhysicsRig]", rig.transform, Vector3.zero).AddComponent<Rig.PhysicsRig>();
            rig.physicsRig.gameObject.AddComponent<AI.TriggerRefProxy>().triggerType = AI.TriggerRefProxy.TriggerType.PlayerTypeTrigger;
            // The head and the body take blows as their own parts.
            Part("Head", rig.physicsRig.transform, new Vector3(0f, 1.7f, 0f)).AddComponent<Combat.PlayerDamageReceiver>().bodyPart = Combat.PlayerDamageReceiver.BodyPart.Head;
            rig.physicsRig.gameObject.AddComponent<Combat.PlayerDamageReceiver>();
            rig.physicsRig.leftHand = Part("Hand (left)", rig.physicsRig.transform, new Vector3(-0.25f, 1.1f, 0.3f)).AddComponent<Interaction.Hand>();
            rig.physicsRig.rightHand = Part("Hand (right)", rig.physicsRig.transform, new Vector3(0.25f, 1.1f, 0.3f)).AddComponent<Interaction.Hand>();
            // The head and hands are bodies, as on the game's physics rig.
            for (int i = 0; i < rig.physicsRig.transform.childCount; i++)
                rig.physicsRig.transform.GetChild(i).gameObject.AddComponent<Rigidbody>();
            rig.physicsRig.leftHand.gameObject.AddComponent<SphereCollider>().radius = 0.05f;
            rig.physicsRig.rightHand.gameObject.AddComponent<SphereCollider>().radius = 0.05f;
            var ui = new GameObject("[UIRig]");
            ui.transform.SetParent(rig.transform, false);
            var playerUi = new GameObject("PLAYERUI");
            playerUi.transform.SetParent(ui.transform, false);
            playerUi.AddComponent<UI_Subtitle_Control>();
        }

        private static GameObject Part(string name, Transform parent, Vector3 localPosition)
        {
            var part = new GameObject(name);
            part.transform.SetParent(parent, false);
            part.transform.localPosition = localPosition;
            return part;
        }
    }
}

namespace ModThatIsNotMod
{
    public static class Notifications
    {
        public static void SendNotification(string text, float duration)
        {
            Console.WriteLine("[Notification] " + text);
        }
    }
}
