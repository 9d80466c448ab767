/*
 * Syncs toggle buttons and key receivers across the lobby. ButtonTogglePatch wraps
 * ButtonToggle.Update. Its prefix forces a button down while a remote press holds it, set by
 * HoldForRemote and ended by ReleaseRemote or a timeout. For an echo window after a remote
 * release, the prefix lets Update run only if the button is pressed or something local touches it.
 * Its postfix compares _isPressed with the last recorded state and sends a press or depress only
 * for a change that began on this PC. It also withholds the release of any press it did not send
 * and never sends turret buttons. The key patches send a lock or unlock when
 * SceneEventSync.MarkEvent accepts its key.
 */
using System;
using System.Collections.Generic;

using HarmonyLib;

using StressLevelZero.Interaction;
using StressLevelZero.Rig;

using Entanglement.Data;
using Entanglement.Objects;
using Entanglement.Network;

namespace Entanglement.Patching
{
    [HarmonyPatch(typeof(ButtonToggle), "Update")]
    public static class ButtonTogglePatch
    {
        /// <summary>
        /// Last _isPressed state per button instance id. HoldForRemote and ReleaseRemote write it
        /// too, so remotely caused changes don't look new to Postfix and aren't sent back.
        /// </summary>
        public static Dictionary<int, bool> pressedStates = new Dictionary<int, bool>();
        /// <summary>
        /// Buttons found under an EnemyTurret; they are skipped for good until ClearTurretButtons.
        /// </summary>
        private static readonly HashSet<int> turretButtons = new HashSet<int>();

        public static void ClearTurretButtons()
        {
            turretButtons.Clear();
        }

        /// <summary>
        /// Resets remote holds, releases and unsent presses, but leaves pressedStates and
        /// turretButtons as they are.
        /// </summary>
        public static void ClearRemoteHolds()
        {
            remoteHeld.Clear();
            unsentPress.Clear();
            unsentPressAt.Clear();
            remoteReleasedAt.Clear();
        }

        // A press not made on this PC, seen within the echo window.
        public static bool PressedByOtherJustNow(ButtonToggle button)
        {
            float at;
            // Entries are only cleared by ClearRemoteHolds; age is what decides. Example: seen at
            // 100.0 s, asked at 101.0 s gives true; asked at 101.5 s gives false.
            return unsentPressAt.TryGetValue(button.GetInstanceID(), out at)
                && UnityEngine.Time.realtimeSinceStartup - at < EchoWindow;
        }

        // Whether the press began on this PC: part of the local rig, something
        // a local hand holds, or an object this PC owns touches the shaft.
        private static bool PressedHere(ButtonToggle button)
        {
            try
            {
                // With no local rig, any press counts as local and is sent.
                RigManager rigManager = PlayerScripts.playerRig;
                if (!rigManager)
                {
                    return true;
                }

                UnityEngine.Vector3 center = button.transform.position;
                // Fallback sphere of 0.3 around the button's position when there is no shaft
                // collider.
                float radius = 0.3f;
                UnityEngine.Collider shaft = button.buttonShaftCollider;
                if (shaft)
                {
                    UnityEngine.Bounds b = shaft.bounds;
                    center = b.center;
                    // Example: shaft extents (0.03, 0.04, 0) have magnitude 0.05, giving a radius
                    // of 0.15.
                    radius = b.extents.magnitude + 0.1f;
                }

                // The shared buffer holds 48 colliders; overlaps beyond that are not seen.
                int hits = UnityEngine.Physics.OverlapSphereNonAlloc(center, radius, touchBuffer);
                UnityEngine.Transform rig = rigManager.transform;
                int leftId = HeldId(PlayerScripts.playerLeftHand);
                int rightId = HeldId(PlayerScripts.playerRightHand);

                for (int i = 0; i < hits; i++)
                {
                    UnityEngine.Collider col = touchBuffer[i];
                    if (!col)
                    {
                        continue;
                    }
                    // Any part of the local player rig touching the shaft is a local press.
                    if (col.transform.IsChildOf(rig))
                    {
                        return true;
                    }

                    UnityEngine.Rigidbody rb = col.attachedRigidbody;
                    if (rb == null)
                    {
                        continue;
                    }

                    int rbid = rb.GetInstanceID();
                    // Matches rigidbodies held in either local hand; HeldId gives 0 for an empty
                    // hand.
                    if (rbid == leftId || rbid == rightId)
                    {
                        return true;
                    }

                    // An object this PC owns pressing the button also counts as local.
                    TransformSyncable sync = TransformSyncable.cache.Get(rb.gameObject);
                    if (sync && sync.IsOwner())
                    {
                        return true;
                    }
                }

                return false;
            }
            catch
            {
                // On failure the press counts as local, so it is sent.
                return true;
            }
        }

        private static int HeldId(Hand hand)
        {
            try
            {
                if (!hand || !hand.m_CurrentAttachedObject)
                {
                    return 0;
                }

                Grip grip = StressLevelZero.Interaction.Grip.Cache.Get(hand.m_CurrentAttachedObject);
                // Follows hand, attached object, grip, host, rigidbody; 0 if any link is missing.
                return grip && grip.host && grip.host.rb ? grip.host.rb.GetInstanceID() : 0;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Seconds of realtimeSinceStartup a remote hold lasts without a release.
        /// </summary>
        private const float MaxRemoteHold = 10f;
        private const float EchoWindow = 1.5f;

        /// <summary>
        /// One buffer reused by every PressedHere call, avoiding a new array per check.
        /// </summary>
        private static readonly UnhollowerBaseLib.Il2CppReferenceArray<UnityEngine.Collider> touchBuffer = new UnhollowerBaseLib.Il2CppReferenceArray<UnityEngine.Collider>(48);
        public static int RemoteHeldCount { get { return remoteHeld.Count; } }

        public static bool IsRemoteHeld(ButtonToggle button)
        {
            return remoteHeld.ContainsKey(button.GetInstanceID());
        }

        // Holds a button down for a remote press until its release comes in
        // or MaxRemoteHold runs out.
        public static void HoldForRemote(ButtonToggle button)
        {
            int id = button.GetInstanceID();
            // Stores a deadline. Example: held at 50 s, it expires at 60 s.
            remoteHeld[id] = UnityEngine.Time.realtimeSinceStartup + MaxRemoteHold;
            pressedStates[id] = true;
        }

        // Lets a remotely held button go and remembers when.
        public static void ReleaseRemote(ButtonToggle button)
        {
            int id = button.GetInstanceID();
            remoteHeld.Remove(id);
            pressedStates[id] = false;
            // Starts the echo window that AfterRemoteRelease checks.
            remoteReleasedAt[id] = UnityEngine.Time.realtimeSinceStartup;
        }

        public static bool Prefix(ButtonToggle __instance)
        {
            // Fast path: with no remote holds or releases tracked, every button updates normally.
            if (remoteHeld.Count == 0 && remoteReleasedAt.Count == 0)
            {
                return true;
            }

            try
            {
                int id = __instance.GetInstanceID();

                // Not held for a remote press: only a recent remote release
                // matters.
                float until;
                if (!remoteHeld.TryGetValue(id, out until))
                {
                    return AfterRemoteRelease(__instance, id);
                }

                // Until the deadline, Update is skipped and the button is forced pressed.
                if (UnityEngine.Time.realtimeSinceStartup < until)
                {
                    if (!__instance._isPressed)
                    {
                        __instance._isPressed = true;
                    }
                    return false;
                }

                // Timed out with no release: drops the hold, records not pressed so Postfix sends
                // nothing, fires onDepress locally, then lets Update run.
                EntangleLogger.Debug("[Button] " + __instance.name + ": no release after " + MaxRemoteHold + " s, letting it go here");
                remoteHeld.Remove(id);
                pressedStates[id] = false;
                __instance._isPressed = false;
                SceneEventSync.InvokeButtonEvent(__instance.onDepress, __instance, "onDepress");
                return true;
            }
            catch
            {
                // Any failure lets the original Update run.
                return true;
            }
        }

        // Within the echo window after a remote release, the button only
        // updates while it is pressed or pressed here.
        private static bool AfterRemoteRelease(ButtonToggle button, int id)
        {
            float at;
            if (!remoteReleasedAt.TryGetValue(id, out at))
            {
                return true;
            }
            // Example: released at 30.0 s; from 31.5 s on the entry is dropped and Update runs
            // normally.
            if (UnityEngine.Time.realtimeSinceStartup - at >= EchoWindow)
            {
                remoteReleasedAt.Remove(id);
                return true;
            }
            // Inside the window, returning false skips Update for a released button that nothing
            // local touches.
            return button._isPressed || PressedHere(button);
        }

        /// <summary>
        /// Button instance id to realtimeSinceStartup deadline of its remote hold.
        /// </summary>
        private static readonly Dictionary<int, float> remoteHeld = new Dictionary<int, float>();

        // When a press not made here was seen.
        private static readonly Dictionary<int, float> unsentPressAt = new Dictionary<int, float>();

        // When a remote release last ran, per button.
        private static readonly Dictionary<int, float> remoteReleasedAt = new Dictionary<int, float>();

        // Presses not made here, which were not sent; their release isn't
        // sent either.
        private static readonly HashSet<int> unsentPress = new HashSet<int>();

        // Once a button's state changes, send its press or release to the
        // lobby, unless it is a turret's button or the press was not made here.
        public static void Postfix(ButtonToggle __instance)
        {
            try
            {
                // Outside a lobby nothing is recorded or sent.
                if (!SteamIntegration.hasLobby)
                {
                    return;
                }

                bool pressed = __instance._isPressed;
                int id = __instance.GetInstanceID();

                // Turret buttons are never sent.
                if (turretButtons.Contains(id))
                {
                    return;
                }

                bool known;
                // A button's first Update only stores its state and, for turret buttons, marks
                // them, so a button starting pressed sends no event.
                if (!pressedStates.TryGetValue(id, out known))
                {
                    // First time seen: only record it.
                    if (IsTurretButton(__instance))
                    {
                        turretButtons.Add(id);
                        return;
                    }
                    pressedStates[id] = pressed;
                    return;
                }

                // No change isn't an event.
                if (pressed == known)
                {
                    return;
                }
                pressedStates[id] = pressed;

                if (pressed)
                {
                    // A press that nothing local explains is remembered with its time and not
                    // sent.
                    if (!PressedHere(__instance))
                    {
                        unsentPress.Add(id);
                        unsentPressAt[id] = UnityEngine.Time.realtimeSinceStartup;
                        EntangleLogger.Debug("[Button] " + __instance.name + ": pressed by something other than us (level script or another player), not sent");
                        return;
                    }
                    // A local press clears any leftover unsent flag so its release will be sent.
                    unsentPress.Remove(id);
                }
                else if (unsentPress.Remove(id))
                {
                    // The release of an unsent press isn't sent either.
                    return;
                }

                SceneEventSync.SendEvent(
                    pressed ? SceneEventType.ButtonPress : SceneEventType.ButtonDepress,
                    __instance.transform,
                    0,
                    true
                );
            }
            catch (Exception e)
            {
                PatchGuard.Report("PuzzlePatches.Postfix", e);
            }
        }

        // A button that belongs to an enemy turret.
        public static bool IsTurretButton(ButtonToggle button)
        {
            try
            {
                // Looks at the button's own object and all its parents.
                return button.GetComponentInParent<StressLevelZero.AI.EnemyTurret>() != null;
            }
            catch
            {
                return false;
            }
        }
    }

    [HarmonyPatch(typeof(KeyReciever), "OnMagazineLocked")]
    public static class KeyLockPatch
    {
        public static void Postfix(KeyReciever __instance)
        {
            try
            {
                if (!SteamIntegration.hasLobby)
                {
                    return;
                }

                // Sent only when MarkEvent returns true for the key built from the receiver's
                // instance id and KeyLock.
                if (SceneEventSync.MarkEvent(SceneEventSync.EventKey(__instance.GetInstanceID(), SceneEventType.KeyLock)))
                {
                    SceneEventSync.SendEvent(SceneEventType.KeyLock, __instance.transform, 0, true);
                }
            }
            catch (Exception e)
            {
                // Errors are reported under the same label the button postfix uses.
                PatchGuard.Report("PuzzlePatches.Postfix", e);
            }
        }
    }

    [HarmonyPatch(typeof(KeyReciever), "OnMagazineUnlocked")]
    public static class KeyUnlockPatch
    {
        public static void Postfix(KeyReciever __instance)
        {
            try
            {
                if (!SteamIntegration.hasLobby)
                {
                    return;
                }

                // Same rule as the lock patch, keyed on KeyUnlock.
                if (SceneEventSync.MarkEvent(SceneEventSync.EventKey(__instance.GetInstanceID(), SceneEventType.KeyUnlock)))
                {
                    SceneEventSync.SendEvent(SceneEventType.KeyUnlock, __instance.transform, 0, true);
                }
            }
            catch (Exception e)
            {
                PatchGuard.Report("PuzzlePatches.Postfix", e);
            }
        }
    }
}
