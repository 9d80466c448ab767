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
        public static void LoadScene(int sceneBuildIndex)
        {
            Console.WriteLine("[Game] Loading level " + sceneBuildIndex + ": " + sceneNames[sceneBuildIndex]);
            SceneManager.Replace(sceneNames[sceneBuildIndex], sceneBuildIndex, BuildRig);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadScene(string sceneName)
        {
            int index = Array.IndexOf(sceneNames, sceneName);
            if (index < 0) throw new ArgumentException("No level named " + sceneName);
            LoadScene(index);
        }

        /// <summary>
        /// The level after the current one.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadNext()
        {
            LoadScene((SceneManager.GetActiveScene().buildIndex + 1) % sceneNames.Length);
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
            rig.physicsRig.leftHand.palmPositionTransform = Part("Palm", rig.physicsRig.leftHand.transform, Vector3.zero).transform;
            rig.physicsRig.rightHand.palmPositionTransform = Part("Palm", rig.physicsRig.rightHand.transform, Vector3.zero).transform;
            var ui = new GameObject("[UIRig]");
            ui.transform.SetParent(rig.transform, false);
            var playerUi = new GameObject("PLAYERUI");
            playerUi.transform.SetParent(ui.transform, false);
            playerUi.AddComponent<UI_Subtitle_Control>();
            BuildMenu(playerUi.transform);
        }

        /// <summary>
        /// The radial menu: a home page with the game's own items, and a slot view per direction.
        /// </summary>
        private static void BuildMenu(Transform playerUi)
        {
            var panel = new GameObject("panel_Default");
            panel.transform.SetParent(playerUi, false);
            var view = panel.AddComponent<UI.PageView>();
            view.m_HomePage = new UI.Radial.Page { items = new Il2CppSystem.Collections.Generic.List<UI.Radial.PageItem>() };
            view.m_HomePage.items.Add(new UI.Radial.PageItem("Preferences", UI.Radial.PageItem.Directions.NORTH, null));
            // The game's level select, as one item that loads the next level.
            view.m_HomePage.items.Add(new UI.Radial.PageItem("Next Level", UI.Radial.PageItem.Directions.NORTHWEST, (System.Action)LoadNext));
            foreach (string region in new[] { "N", "NE", "E", "SE", "S", "SW", "W", "NW" })
                Part("button_Region_" + region, panel.transform, Vector3.zero).AddComponent<UI.Radial.PageItemView>();
            playerUi.gameObject.AddComponent<UI.Radial.PopUpMenuView>().pageView = view;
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
    public static class Player
    {
        /// <summary>
        /// The local player's rig manager object, or null before a level has one.
        /// </summary>
        public static GameObject GetRigManager()
        {
            var rig = UnityEngine.Object.FindObjectOfType<StressLevelZero.Rig.RigManager>();
            return rig ? rig.gameObject : null;
        }
    }

    public static class Notifications
    {
        public static void SendNotification(string text, float duration)
        {
            Console.WriteLine("[Notification] " + text);
        }
    }
}
