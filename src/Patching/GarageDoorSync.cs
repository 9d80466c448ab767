/*
 * Keeps garage doors in step across the lobby. Postfixes on the up, down and stop buttons, the
 * door control's UseGarageDoor and the physics door's ToggleVoltage all go through Send, which
 * filters out remote-driven calls, duplicate reports and settling before raising a scene event. On
 * a receiving peer, Apply presses the same button or calls the same method on the target
 * transform. It sets isRemote around that call so the postfixes it triggers return without
 * sending. UseGarageDoor's direction travels in the event's ushort argument, packed and unpacked
 * by the two direction helpers.
 */
using HarmonyLib;
using StressLevelZero.Props;
using StressLevelZero.Props.Interactables;
using StressLevelZero.VRMK;
using Entanglement.Network;
using Entanglement.Objects;

namespace Entanglement.Patching
{
    public static class GarageDoorSync
    {
        // True while applying a received command, so the local click does not echo back.
        public static bool isRemote;

        public static void Send(SceneEventType type, UnityEngine.Transform transform, ushort arg = 0)
        {
            // A remote-driven press, a scene event being applied, no lobby or a destroyed
            // transform all stop the send before anything is recorded.
            if (isRemote || SceneEventSync.applyingRemote || !SteamIntegration.hasLobby || !transform)
                return;

            // Two sensors watch the same switch and report it twice.
            if (!SceneEventSync.MarkEvent(SceneEventSync.EventKey(transform.GetInstanceID(), type)))
                return;

            // Settling is only checked after the duplicate check.
            if (SceneEventSync.Settling)
                return;

            SceneEventSync.SendEvent(type, transform, arg, true);
        }

        // The direction is sent biased by one: 0 None, 1 Up, 2 Down.
        public static ushort PackDirection(GarageDoorControl.Direction dir)
        {
            // Examples from the mapping: None (-1) packs to 0 and Down (1) packs to 2. Clamping
            // maps any value below -1 to 0 and any above 1 to 2.
            int packed = (int)dir + 1;
            if (packed < 0)
                packed = 0;
            if (packed > 2)
                packed = 2;
            return (ushort)packed;
        }

        public static GarageDoorControl.Direction UnpackDirection(ushort arg)
        {
            int raw = arg;
            // An out-of-range argument, such as 7, becomes 1 and so decodes to Up. Values 0 and 2
            // give None and Down.
            if (raw > 2)
                raw = 1;
            return (GarageDoorControl.Direction)(raw - 1);
        }

        public static bool Apply(SceneEventType type, UnityEngine.Transform target = null, ushort arg = 0)
        {
            // The return value says whether the event was a garage door event, not whether a door
            // moved. Every garage door type returns true, even when the target lacks the
            // component.
            switch (type)
            {
                case SceneEventType.GarageDoorUp:
                case SceneEventType.GarageDoorDown:
                case SceneEventType.GarageDoorStop:
                case SceneEventType.GarageDoorUse:
                    // Both components are looked up on the target itself, not on its children or
                    // parents. Use needs the control and the three buttons need the powerable, and
                    // a missing one makes that event a no-op.
                    var buttons = target != null ? target.GetComponent<GarageDoorPowerable>() : null;
                    var control = target != null ? target.GetComponent<GarageDoorControl>() : null;
                    // Set around the press so the postfixes do not rebroadcast it.
                    isRemote = true;
                    try
                    {
                        if (type == SceneEventType.GarageDoorUse && control != null) control.UseGarageDoor(UnpackDirection(arg));
                        else if (type == SceneEventType.GarageDoorUp && buttons != null) buttons.UpGargeDoorBttn();
                        else if (type == SceneEventType.GarageDoorDown && buttons != null) buttons.DownGarageDoorBttn();
                        else if (type == SceneEventType.GarageDoorStop && buttons != null) buttons.StopGarageDoorBttn();
                    }
                    catch (System.Exception e) { EntangleLogger.Debug("[GarageDoor] " + type + " failed: " + e.Message); }
                    finally { isRemote = false; }
                    // The finally block clears isRemote even when the press throws, so later local
                    // presses are still sent.
                    return true;

                case SceneEventType.GarageDoorToggle:
                    var powerable = target != null ? target.GetComponent<GarageDoor_Phys_Powerable>() : null;
                    if (powerable != null)
                    {
                        // isRemote makes the toggle postfix's Send return early. The prefix still
                        // consults RemoteToggleGuard for this call.
                        isRemote = true;
                        try { powerable.ToggleVoltage(); }
                        catch (System.Exception e) { EntangleLogger.Debug("[GarageDoor] Toggle failed: " + e.Message); }
                        finally { isRemote = false; }
                    }
                    return true;
            }

            // Other event types are left for other handlers.
            return false;
        }
    }

    [HarmonyPatch(typeof(GarageDoorPowerable), nameof(GarageDoorPowerable.UpGargeDoorBttn))]
    public static class GarageDoorUpPatch
    {
        public static void Postfix(GarageDoorPowerable __instance)
        {
            try { GarageDoorSync.Send(SceneEventType.GarageDoorUp, __instance.transform); }
            catch (System.Exception e) { PatchGuard.Report("GarageDoorPatches.Postfix", e); }
        }
    }

    [HarmonyPatch(typeof(GarageDoorPowerable), nameof(GarageDoorPowerable.DownGarageDoorBttn))]
    public static class GarageDoorDownPatch
    {
        public static void Postfix(GarageDoorPowerable __instance)
        {
            try { GarageDoorSync.Send(SceneEventType.GarageDoorDown, __instance.transform); }
            catch (System.Exception e) { PatchGuard.Report("GarageDoorPatches.Postfix", e); }
        }
    }

    [HarmonyPatch(typeof(GarageDoorPowerable), nameof(GarageDoorPowerable.StopGarageDoorBttn))]
    public static class GarageDoorStopPatch
    {
        public static void Postfix(GarageDoorPowerable __instance)
        {
            try { GarageDoorSync.Send(SceneEventType.GarageDoorStop, __instance.transform); }
            catch (System.Exception e) { PatchGuard.Report("GarageDoorPatches.Postfix", e); }
        }
    }

    [HarmonyPatch(typeof(GarageDoorControl), nameof(GarageDoorControl.UseGarageDoor))]
    public static class GarageDoorUsePatch
    {
        public static void Postfix(GarageDoorControl __instance, GarageDoorControl.Direction activateDir)
        {
            try { GarageDoorSync.Send(SceneEventType.GarageDoorUse, __instance.transform, GarageDoorSync.PackDirection(activateDir)); }
            catch (System.Exception e) { PatchGuard.Report("GarageDoorPatches.Postfix", e); }
        }
    }

    [HarmonyPatch(typeof(GarageDoor_Phys_Powerable), nameof(GarageDoor_Phys_Powerable.ToggleVoltage))]
    public static class GarageDoorTogglePatch
    {
        /// <summary>
        /// Returning false skips ToggleVoltage.
        /// </summary>
        public static bool Prefix(GarageDoor_Phys_Powerable __instance)
        {
            // The prefix can veto a toggle; the postfix then sends nothing.
            return RemoteToggleGuard.Allow(__instance);
        }

        public static void Postfix(GarageDoor_Phys_Powerable __instance, bool __runOriginal)
        {
            // Harmony sets __runOriginal false when a prefix skipped the original, so a vetoed
            // toggle is never announced.
            if (!__runOriginal) return;
            try { GarageDoorSync.Send(SceneEventType.GarageDoorToggle, __instance.transform); }
            catch (System.Exception e) { PatchGuard.Report("GarageDoorPatches.Postfix", e); }
        }
    }
}
