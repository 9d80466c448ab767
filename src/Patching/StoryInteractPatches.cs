/*
 * Mirrors story interactions such as power switches, levers, doors, hinges, trains, fuses and
 * tower boss stages between lobby members. Harmony postfixes on the game's methods report each
 * local call to StoryInteractSync.Send, which filters out echoes and repeats and hands the event
 * to SceneEventSync. Apply takes an event type, argument and target, finds the matching component
 * on the target, and calls the same game method with isRemote raised so those postfixes stay
 * quiet. Two toggle methods also get prefixes that ask RemoteToggleGuard whether a toggle reached
 * during remote handling has already run once. lastState and the guard's table are both emptied by
 * OnSceneCleanup.
 */
using HarmonyLib;

namespace Entanglement.Patching
{
    public static class StoryInteractSync
    {
        /// <summary>
        /// Raised by Apply around its game calls so the postfixes those calls trigger return early
        /// in Send instead of re-broadcasting the received event. RemoteToggleGuard also reads it
        /// to tell which path a toggle came from.
        /// </summary>
        public static bool isRemote = false;

        /// <summary>
        /// Only LeverOnOff and PowerOnOff count as state events. Their value is compared against
        /// lastState in Send, while every other type is a one-shot that goes through
        /// SceneEventSync.MarkEvent instead.
        /// </summary>
        private static bool IsState(Entanglement.Network.SceneEventType type)
        {
            return type == Entanglement.Network.SceneEventType.LeverOnOff
                || type == Entanglement.Network.SceneEventType.PowerOnOff;
        }

        /// <summary>
        /// Empties lastState and the toggle guard table together, so no remembered value or pending
        /// timestamp carries over into the next scene.
        /// </summary>
        public static void OnSceneCleanup()
        {
            lastState.Clear();
            RemoteToggleGuard.OnSceneCleanup();
        }

        /// <summary>
        /// Every postfix in this file calls this. arg is 1 or 0 for on/off style events and 0 where
        /// the call has no value. Any of the early checks can end it without sending, and callers
        /// are not told whether anything went out.
        /// </summary>
        public static void Send(Entanglement.Network.SceneEventType type, UnityEngine.Transform transform, ushort arg = 0)
        {
            // Drops the echo of a received event. While Apply or SceneEventSync is replaying
            // something, the game calls made by that replay land here and must not be sent back
            // out.
            if (isRemote || Entanglement.Objects.SceneEventSync.applyingRemote)
                return;
            // Outside a lobby nothing is sent, and nothing is recorded in lastState either.
            if (!Entanglement.Network.SteamIntegration.hasLobby)
                return;
            // Unity's overloaded bool check, so a destroyed transform is skipped as well as a null
            // one.
            if (!transform)
                return;
            // The key pairs the object's instance ID with the event type, so one object's lever
            // and power events are tracked apart.
            long key = Entanglement.Objects.SceneEventSync.EventKey(transform.GetInstanceID(), type);
            // Example: a lever's CIRCUIT fires twice, giving arg 1 and then 1. The first call
            // stores 1 and sends. The second matches the stored 1 and returns. A following
            // NONCIRCUIT stores and sends 0.
            if (IsState(type))
            {
                ushort last;
                if (lastState.TryGetValue(key, out last) && last == arg)
                    return;
                // The value is stored before the Settling check. A change made while settling
                // therefore still updates lastState, and a later call with that same value will
                // not be sent.
                lastState[key] = arg;
            }
            else if (!Entanglement.Objects.SceneEventSync.MarkEvent(key))
            {
                // One-shot types rely on MarkEvent's answer for this key rather than on a value
                // comparison; when it answers false, nothing is sent.
                return;
            }
            // This check comes after the bookkeeping above. While SceneEventSync reports Settling,
            // the event is recorded locally but not sent.
            if (Entanglement.Objects.SceneEventSync.Settling)
                return;
            Entanglement.Objects.SceneEventSync.SendEvent(type, transform, arg, true, null);
        }

        /// <summary>
        /// Records an applied state value under the same key that Send uses. If the game later
        /// repeats that value locally, Send treats it as already known and does not send it again.
        /// </summary>
        private static void RememberState(Entanglement.Network.SceneEventType type, UnityEngine.Transform target, ushort arg)
        {
            if (IsState(type) && target)
                lastState[Entanglement.Objects.SceneEventSync.EventKey(target.GetInstanceID(), type)] = arg;
        }

        /// <summary>
        /// Replays one received event on target by fetching the component the event type maps to
        /// and calling the matching game method. Returns true when a component was found and its
        /// call completed. Returns false for a missing or destroyed target, a missing component, an
        /// unhandled type or a thrown exception.
        /// </summary>
        public static bool Apply(Entanglement.Network.SceneEventType type, ushort arg, UnityEngine.Transform target)
        {
            // Unity's bool check; a destroyed target is rejected before anything is remembered.
            if (!target)
                return false;
            // Runs before isRemote is raised and before the component lookup, so the value is
            // remembered even when no matching component exists.
            RememberState(type, target, arg);
            // Set just before the game calls so the postfixes they trigger return early in Send.
            // The finally block lowers it on every exit, including the early returns inside the
            // switch.
            isRemote = true;
            try
            {
                switch (type)
                {
                    case Entanglement.Network.SceneEventType.PowerOnOff:
                    {
                        // Any nonzero arg means on. The component types are tried in the order
                        // elevator, motor, joint, and only the first one present is switched. This
                        // matches the three SwitchPowerOnOff postfixes, which all send PowerOnOff.
                        bool on = arg != 0;
                        var elevatorPower = target.GetComponent<ElevatorPowerable>();
                        if (elevatorPower)
                        {
                            elevatorPower.SwitchPowerOnOff(on);
                            return true;
                        }
                        var motorPower = target.GetComponent<Powerable_Motor>();
                        if (motorPower)
                        {
                            motorPower.SwitchPowerOnOff(on);
                            return true;
                        }
                        var jointPower = target.GetComponent<Powerable_Joint>();
                        if (jointPower)
                        {
                            jointPower.SwitchPowerOnOff(on);
                            return true;
                        }
                        // Reached when the target has none of the three powerable component types.
                        return false;
                    }
                    case Entanglement.Network.SceneEventType.PowerToggle:
                    {
                        // PowerToggle carries no value; ToggleVoltage flips whatever state the
                        // joint is in. Its prefix consults RemoteToggleGuard while isRemote is
                        // raised, so the call can be skipped if a replay of the same toggle
                        // already ran, and Apply still returns true.
                        var joint = target.GetComponent<Powerable_Joint>();
                        if (!joint)
                            return false;
                        joint.ToggleVoltage();
                        return true;
                    }
                    case Entanglement.Network.SceneEventType.LeverOnOff:
                    {
                        // The lever is tried first. If its CIRCUIT or NONCIRCUIT throws, the
                        // warning is logged and the code falls through to an OnOffSwitch on the
                        // same target rather than giving up.
                        bool on = arg != 0;
                        var lever = target.GetComponent<Control_PowerLever>();
                        if (lever)
                        {
                            try
                            {
                                if (on) lever.CIRCUIT(); else lever.NONCIRCUIT();
                                return true;
                            }
                            catch (System.Exception ex)
                            {
                                EntangleLogger.Warn("Lever CIRCUIT failed: " + ex.Message);
                            }
                        }
                        var onOff = target.GetComponent<OnOffSwitch>();
                        if (onOff)
                        {
                            try
                            {
                                onOff.OnOffEvent(on);
                                return true;
                            }
                            catch (System.Exception ex)
                            {
                                EntangleLogger.Warn("OnOffSwitch.OnOffEvent failed: " + ex.Message);
                            }
                        }
                        // Reached when neither component is present or when every call that was
                        // tried threw.
                        return false;
                    }
                    case Entanglement.Network.SceneEventType.SimpleDoorOpen:
                    {
                        // arg carries the direction flag the Open postfix sent, 1 for positive.
                        // The Close, Lock and Unlock cases below ignore arg.
                        var simpleDoor = target.GetComponent<StressLevelZero.Environment.SimpleDoorControl>();
                        if (!simpleDoor)
                            return false;
                        simpleDoor.Open(arg != 0);
                        return true;
                    }
                    case Entanglement.Network.SceneEventType.SimpleDoorClose:
                    {
                        var simpleDoor = target.GetComponent<StressLevelZero.Environment.SimpleDoorControl>();
                        if (!simpleDoor)
                            return false;
                        simpleDoor.Close();
                        return true;
                    }
                    case Entanglement.Network.SceneEventType.SimpleDoorLock:
                    {
                        var simpleDoor = target.GetComponent<StressLevelZero.Environment.SimpleDoorControl>();
                        if (!simpleDoor)
                            return false;
                        simpleDoor.Lock();
                        return true;
                    }
                    case Entanglement.Network.SceneEventType.SimpleDoorUnlock:
                    {
                        var simpleDoor = target.GetComponent<StressLevelZero.Environment.SimpleDoorControl>();
                        if (!simpleDoor)
                            return false;
                        simpleDoor.Unlock();
                        return true;
                    }
                    case Entanglement.Network.SceneEventType.DoorShatter:
                    {
                        // DoorShatter and DoorBreakLock ignore arg. DoorKeyLock passes arg != 0
                        // back as the locking flag its postfix encoded.
                        var doorControl = target.GetComponent<DoorControl>();
                        if (!doorControl)
                            return false;
                        doorControl.SHATTERDOOR();
                        return true;
                    }
                    case Entanglement.Network.SceneEventType.DoorBreakLock:
                    {
                        var doorControl = target.GetComponent<DoorControl>();
                        if (!doorControl)
                            return false;
                        doorControl.BREAKLOCK();
                        return true;
                    }
                    case Entanglement.Network.SceneEventType.DoorKeyLock:
                    {
                        var doorControl = target.GetComponent<DoorControl>();
                        if (!doorControl)
                            return false;
                        doorControl.KEYLOCKUNLOCK(arg != 0);
                        return true;
                    }
                    case Entanglement.Network.SceneEventType.QuarantineOpen:
                    {
                        // Quarantine open and close are plain one-shot calls that ignore arg.
                        var quarantine = target.GetComponent<QuarantineDoor>();
                        if (!quarantine)
                            return false;
                        quarantine.OpenDoor();
                        return true;
                    }
                    case Entanglement.Network.SceneEventType.QuarantineClose:
                    {
                        var quarantine = target.GetComponent<QuarantineDoor>();
                        if (!quarantine)
                            return false;
                        quarantine.CloseDoor();
                        return true;
                    }
                    case Entanglement.Network.SceneEventType.HingeOpen:
                    {
                        // The three hinge cases each call one TriggeredHinge method and ignore
                        // arg.
                        var hinge = target.GetComponent<TriggeredHinge>();
                        if (!hinge)
                            return false;
                        hinge.Open();
                        return true;
                    }
                    case Entanglement.Network.SceneEventType.HingeClose:
                    {
                        var hinge = target.GetComponent<TriggeredHinge>();
                        if (!hinge)
                            return false;
                        hinge.Close();
                        return true;
                    }
                    case Entanglement.Network.SceneEventType.HingeRelease:
                    {
                        var hinge = target.GetComponent<TriggeredHinge>();
                        if (!hinge)
                            return false;
                        hinge.Release();
                        return true;
                    }
                    case Entanglement.Network.SceneEventType.GrabbyElevator:
                    {
                        // ToggleMove flips the elevator's movement. Like ToggleVoltage, it passes
                        // through a prefix and so through RemoteToggleGuard, which may skip it.
                        var grabby = target.GetComponent<GrabbyElevator>();
                        if (!grabby)
                            return false;
                        grabby.ToggleMove();
                        return true;
                    }
                    case Entanglement.Network.SceneEventType.TrainDepart:
                    {
                        // The train cases call departure or door methods directly and ignore arg.
                        var train = target.GetComponent<Train1>();
                        if (!train)
                            return false;
                        train.TrainDepart();
                        return true;
                    }
                    case Entanglement.Network.SceneEventType.TrainDoorsOpen:
                    {
                        var trainDoors = target.GetComponent<TrainDoors>();
                        if (!trainDoors)
                            return false;
                        trainDoors.OpenDoors();
                        return true;
                    }
                    case Entanglement.Network.SceneEventType.TrainDoorsClose:
                    {
                        var trainDoors = target.GetComponent<TrainDoors>();
                        if (!trainDoors)
                            return false;
                        trainDoors.CloseDoors();
                        return true;
                    }
                    case Entanglement.Network.SceneEventType.FuseIn:
                    {
                        // FuseIn and FuseOut call PutFuseIn and RemovedFuse directly on the surge
                        // box; both ignore arg.
                        var surgeBox = target.GetComponent<Control_SurgeBox>();
                        if (surgeBox)
                        {
                            surgeBox.PutFuseIn();
                            return true;
                        }
                        return false;
                    }
                    case Entanglement.Network.SceneEventType.FuseOut:
                    {
                        var surgeBox = target.GetComponent<Control_SurgeBox>();
                        if (surgeBox)
                        {
                            surgeBox.RemovedFuse();
                            return true;
                        }
                        return false;
                    }
                    case Entanglement.Network.SceneEventType.SocketCharge:
                    {
                        // One event type covers both directions. arg 1 from the M_Charge postfix
                        // starts charging, and 0 from the M_StopCharge postfix stops it.
                        var socket = target.GetComponent<PowerSocket>();
                        if (!socket)
                            return false;
                        if (arg != 0) socket.M_Charge(); else socket.M_StopCharge();
                        return true;
                    }
                    case Entanglement.Network.SceneEventType.ClaimedSuccess:
                    {
                        var claimed = target.GetComponent<StressLevelZero.Props.ClaimedTrigger>();
                        if (!claimed)
                            return false;
                        claimed.Trigger();
                        return true;
                    }
                    case Entanglement.Network.SceneEventType.GateOpen:
                    {
                        var gate = target.GetComponent<Gate>();
                        if (!gate)
                            return false;
                        // The open routine runs as a coroutine on the gate itself, so true means
                        // it was started, not that the gate finished opening. The sending side
                        // hooks OnTriggerEnter, not this routine.
                        gate.StartCoroutine(gate.openGate());
                        return true;
                    }
                    case Entanglement.Network.SceneEventType.TriggerSwitch:
                    {
                        var triggerSwitch = target.GetComponent<TriggerSwitch>();
                        if (!triggerSwitch)
                            return false;
                        // Mirrors the two TriggerSwitch postfixes: arg 1 for CIRCUIT, 0 for
                        // NONCIRCUIT.
                        if (arg != 0) triggerSwitch.CIRCUIT(); else triggerSwitch.NONCIRCUIT();
                        return true;
                    }
                    case Entanglement.Network.SceneEventType.MuseumArchive:
                    {
                        var museum = target.GetComponent<GameControl_Museum>();
                        if (!museum)
                            return false;
                        // arg != 0 is passed back as the isUnlocked flag that MuseumArchivePatch
                        // encoded.
                        museum.ARCHIVEDOOR(arg != 0);
                        return true;
                    }
                    case Entanglement.Network.SceneEventType.NavMeshDoor:
                    {
                        var navDoor = target.GetComponent<NavMesh_Door>();
                        if (!navDoor)
                            return false;
                        // arg != 0 is the open flag that NavMeshDoorPatch encoded.
                        navDoor.ToggleArea(arg != 0);
                        return true;
                    }
                    case Entanglement.Network.SceneEventType.JimmySwallow:
                    {
                        var jimmy = target.GetComponent<jimmySwallow>();
                        if (!jimmy)
                            return false;
                        // Started as a coroutine on the component, so true means the routine was
                        // started.
                        jimmy.StartCoroutine(jimmy.goSwallow());
                        return true;
                    }
                    case Entanglement.Network.SceneEventType.TowerBossNext:
                    {
                        // NextStage, ElevatorSteamTurnOff and teleport are single calls that
                        // ignore arg.
                        var tower = target.GetComponent<GameControl_TowerBoss>();
                        if (!tower)
                            return false;
                        tower.NextStage();
                        return true;
                    }
                    case Entanglement.Network.SceneEventType.TowerBossSteam:
                    {
                        var tower = target.GetComponent<GameControl_TowerBoss>();
                        if (!tower)
                            return false;
                        tower.ElevatorSteamTurnOff();
                        return true;
                    }
                    case Entanglement.Network.SceneEventType.TowerBossTeleport:
                    {
                        var tower = target.GetComponent<GameControl_TowerBoss>();
                        if (!tower)
                            return false;
                        tower.teleport();
                        return true;
                    }
                    case Entanglement.Network.SceneEventType.TowerBossStage:
                    {
                        var tower = target.GetComponent<GameControl_TowerBoss>();
                        if (!tower)
                            return false;
                        int want = arg;
                        // Calls NextStage one at a time until the boss's stage field reaches arg,
                        // with at most 12 calls. Example: stage 1 and arg 3 makes two calls if
                        // each call raises stage by one. If stage already equals or exceeds arg,
                        // no call is made. The method returns true whether or not the wanted stage
                        // was reached.
                        for (int s = 0; tower.stage < want && s < 12; s++)
                            tower.NextStage();
                        return true;
                    }
                    case Entanglement.Network.SceneEventType.TowerDance:
                    {
                        var tower = target.GetComponent<GameControl_Tower>();
                        if (!tower)
                            return false;
                        // arg != 0 is passed as ToggleDance's flag.
                        tower.ToggleDance(arg != 0);
                        return true;
                    }
                    // Types without a case here are reported as not applied.
                    default:
                        return false;
                }
            }
            catch (System.Exception ex)
            {
                // Any exception from a game call outside the two guarded lever branches ends up
                // here. It is logged with the event type and the method reports failure, while
                // finally still lowers isRemote.
                EntangleLogger.Warn("Story interact apply " + type + " failed: " + ex.Message);
                return false;
            }
            finally
            {
                isRemote = false;
            }
        }

        /// <summary>
        /// Last on/off value per state key. Send writes it when a value goes out and RememberState
        /// writes it when one is applied, so both directions share one memory.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<long, ushort> lastState
            = new System.Collections.Generic.Dictionary<long, ushort>();
    }

    /// <summary>
    /// Each SwitchPowerOnOff postfix reports PowerOnOff with isOn encoded as 1 or 0. Because Apply
    /// tries all three component types for that one event type, the receiving side needs no
    /// separate type per component.
    /// </summary>
    [HarmonyPatch(typeof(ElevatorPowerable), "SwitchPowerOnOff")]
    public static class ElevatorPowerPatch
    {
        public static void Postfix(ElevatorPowerable __instance, bool isOn)
        {
            // The try/catch keeps a failure in the sync path from escaping into the game's call.
            // It hands the exception to PatchGuard under the label shared by every postfix in this
            // file.
            try
            {
                Entanglement.Patching.StoryInteractSync.Send(
                    Entanglement.Network.SceneEventType.PowerOnOff, __instance.transform, (ushort)(isOn ? 1 : 0));
            }
            catch (System.Exception ex)
            {
                Entanglement.Patching.PatchGuard.Report("StoryInteractPatches.Postfix", ex);
            }
        }
    }

    [HarmonyPatch(typeof(Powerable_Motor), "SwitchPowerOnOff")]
    public static class PowerMotorPatch
    {
        public static void Postfix(Powerable_Motor __instance, bool isOn)
        {
            try
            {
                Entanglement.Patching.StoryInteractSync.Send(
                    Entanglement.Network.SceneEventType.PowerOnOff, __instance.transform, (ushort)(isOn ? 1 : 0));
            }
            catch (System.Exception ex)
            {
                Entanglement.Patching.PatchGuard.Report("StoryInteractPatches.Postfix", ex);
            }
        }
    }

    [HarmonyPatch(typeof(Powerable_Joint), "SwitchPowerOnOff")]
    public static class PowerJointOnOffPatch
    {
        public static void Postfix(Powerable_Joint __instance, bool isOn)
        {
            try
            {
                Entanglement.Patching.StoryInteractSync.Send(
                    Entanglement.Network.SceneEventType.PowerOnOff, __instance.transform, (ushort)(isOn ? 1 : 0));
            }
            catch (System.Exception ex)
            {
                Entanglement.Patching.PatchGuard.Report("StoryInteractPatches.Postfix", ex);
            }
        }
    }

    /// <summary>
    /// Stops a toggle from running twice when it reaches one object by two remote paths close
    /// together: once while StoryInteractSync or GarageDoorSync has isRemote raised, and once while
    /// SceneEventSync.applyingRemote is set. Toggles carry no value to compare, so the guard pairs
    /// the two paths by time per object.
    /// </summary>
    public static class RemoteToggleGuard
    {
        /// <summary>
        /// Pairing window in seconds of unscaled time. A toggle on one path that follows an
        /// unmatched toggle on the other path by less than this is treated as the same toggle.
        /// </summary>
        private const float Window = 1.50f;
        /// <summary>
        /// Keyed by the toggled component's instance ID. Entries are added on the first remote
        /// toggle and only removed by OnSceneCleanup.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<int, Pending> pending
            = new System.Collections.Generic.Dictionary<int, Pending>();

        public static void OnSceneCleanup()
        {
            pending.Clear();
        }

        /// <summary>
        /// Returns true to let the toggle run. Toggles outside any remote handling, toggles with no
        /// lobby, and toggles on a null or destroyed component pass straight through.
        /// </summary>
        public static bool Allow(UnityEngine.Component toggled)
        {
            try
            {
                if (!Entanglement.Network.SteamIntegration.hasLobby || !toggled)
                    return true;
                bool remoteRunning = StoryInteractSync.isRemote || GarageDoorSync.isRemote;
                // When both flags are set, the isRemote path wins, since applyingEvent can only be
                // true when remoteRunning is false.
                bool applyingEvent = !remoteRunning && Entanglement.Objects.SceneEventSync.applyingRemote;
                if (!remoteRunning && !applyingEvent)
                    return true;

                int key = toggled.GetInstanceID();
                Pending state;
                if (!pending.TryGetValue(key, out state))
                {
                    state = new Pending();
                    pending[key] = state;
                }
                // Example: Apply toggles a joint at 10.0, so eventAt becomes 10.0 and the toggle
                // runs. A replay of the same toggle at 10.8 is 0.8 inside the window, so it is
                // blocked and resets eventAt. A further replay at 11.0 then runs and sets replayAt
                // to 11.0.
                float now = UnityEngine.Time.unscaledTime;
                if (remoteRunning)
                {
                    if (now - state.replayAt < Window)
                    {
                        // Resetting the matched timestamp to -100 consumes it, so one toggle on
                        // one path cancels at most one toggle on the other. Unscaled time never
                        // goes below zero, so -100 always lies outside the window.
                        state.replayAt = -100f;
                        return false;
                    }
                    // No unmatched replay was pending, so this toggle runs and is recorded for the
                    // replay path to match.
                    state.eventAt = now;
                }
                else
                {
                    if (now - state.eventAt < Window)
                    {
                        state.eventAt = -100f;
                        return false;
                    }
                    // No unmatched isRemote toggle was pending, so this replay runs and is
                    // recorded for the isRemote path to match.
                    state.replayAt = now;
                }
            }
            catch { }
            // An error in the bookkeeping above also ends here, so the toggle is allowed to run.
            return true;
        }

        /// <summary>
        /// Per-object timestamps of the last unmatched toggle on each path. Both start at -100, so
        /// a fresh entry never blocks.
        /// </summary>
        private class Pending
        {
            public float eventAt = -100f;
            public float replayAt = -100f;
        }
    }

    /// <summary>
    /// ToggleVoltage gets a prefix as well as a postfix. A toggle flips state, so running it twice
    /// would undo it, and the prefix lets the guard veto the duplicate.
    /// </summary>
    [HarmonyPatch(typeof(Powerable_Joint), "ToggleVoltage")]
    public static class PowerJointTogglePatch
    {
        /// <summary>
        /// Returning false skips the original, and the postfix then sends nothing.
        /// </summary>
        public static bool Prefix(Powerable_Joint __instance)
        {
            return Entanglement.Patching.RemoteToggleGuard.Allow(__instance);
        }

        /// <summary>
        /// __runOriginal is Harmony's flag for whether the patched method actually ran. PowerToggle
        /// is sent with arg 0 because it has no value, and since it is not a state type it goes
        /// through MarkEvent in Send.
        /// </summary>
        public static void Postfix(Powerable_Joint __instance, bool __runOriginal)
        {
            if (!__runOriginal) return;
            try
            {
                Entanglement.Patching.StoryInteractSync.Send(
                    Entanglement.Network.SceneEventType.PowerToggle, __instance.transform, 0);
            }
            catch (System.Exception ex)
            {
                Entanglement.Patching.PatchGuard.Report("StoryInteractPatches.Postfix", ex);
            }
        }
    }

    /// <summary>
    /// The CIRCUIT and NONCIRCUIT postfixes share the LeverOnOff type with arg 1 and 0. That makes
    /// it a state event, so a repeated call with the same value is dropped by lastState in Send.
    /// </summary>
    [HarmonyPatch(typeof(Control_PowerLever), "CIRCUIT")]
    public static class PowerLeverOnPatch
    {
        public static void Postfix(Control_PowerLever __instance)
        {
            try
            {
                Entanglement.Patching.StoryInteractSync.Send(
                    Entanglement.Network.SceneEventType.LeverOnOff, __instance.transform, 1);
            }
            catch (System.Exception ex)
            {
                Entanglement.Patching.PatchGuard.Report("StoryInteractPatches.Postfix", ex);
            }
        }
    }

    [HarmonyPatch(typeof(Control_PowerLever), "NONCIRCUIT")]
    public static class PowerLeverOffPatch
    {
        public static void Postfix(Control_PowerLever __instance)
        {
            try
            {
                Entanglement.Patching.StoryInteractSync.Send(
                    Entanglement.Network.SceneEventType.LeverOnOff, __instance.transform, 0);
            }
            catch (System.Exception ex)
            {
                Entanglement.Patching.PatchGuard.Report("StoryInteractPatches.Postfix", ex);
            }
        }
    }

    /// <summary>
    /// The direction flag is sent as arg so Apply can pass it back to Open. The Close, Lock and
    /// Unlock postfixes below send 0.
    /// </summary>
    [HarmonyPatch(typeof(StressLevelZero.Environment.SimpleDoorControl), "Open")]
    public static class SimpleDoorOpenPatch
    {
        public static void Postfix(StressLevelZero.Environment.SimpleDoorControl __instance, bool isPositiveDirection)
        {
            try
            {
                Entanglement.Patching.StoryInteractSync.Send(
                    Entanglement.Network.SceneEventType.SimpleDoorOpen, __instance.transform, (ushort)(isPositiveDirection ? 1 : 0));
            }
            catch (System.Exception ex)
            {
                Entanglement.Patching.PatchGuard.Report("StoryInteractPatches.Postfix", ex);
            }
        }
    }

    [HarmonyPatch(typeof(StressLevelZero.Environment.SimpleDoorControl), "Close")]
    public static class SimpleDoorClosePatch
    {
        public static void Postfix(StressLevelZero.Environment.SimpleDoorControl __instance)
        {
            try
            {
                Entanglement.Patching.StoryInteractSync.Send(
                    Entanglement.Network.SceneEventType.SimpleDoorClose, __instance.transform, 0);
            }
            catch (System.Exception ex)
            {
                Entanglement.Patching.PatchGuard.Report("StoryInteractPatches.Postfix", ex);
            }
        }
    }

    [HarmonyPatch(typeof(StressLevelZero.Environment.SimpleDoorControl), "Lock")]
    public static class SimpleDoorLockPatch
    {
        public static void Postfix(StressLevelZero.Environment.SimpleDoorControl __instance)
        {
            try
            {
                Entanglement.Patching.StoryInteractSync.Send(
                    Entanglement.Network.SceneEventType.SimpleDoorLock, __instance.transform, 0);
            }
            catch (System.Exception ex)
            {
                Entanglement.Patching.PatchGuard.Report("StoryInteractPatches.Postfix", ex);
            }
        }
    }

    [HarmonyPatch(typeof(StressLevelZero.Environment.SimpleDoorControl), "Unlock")]
    public static class SimpleDoorUnlockPatch
    {
        public static void Postfix(StressLevelZero.Environment.SimpleDoorControl __instance)
        {
            try
            {
                Entanglement.Patching.StoryInteractSync.Send(
                    Entanglement.Network.SceneEventType.SimpleDoorUnlock, __instance.transform, 0);
            }
            catch (System.Exception ex)
            {
                Entanglement.Patching.PatchGuard.Report("StoryInteractPatches.Postfix", ex);
            }
        }
    }

    /// <summary>
    /// The three DoorControl postfixes each send their own event type; only KEYLOCKUNLOCK carries a
    /// value, its locking flag.
    /// </summary>
    [HarmonyPatch(typeof(DoorControl), "SHATTERDOOR")]
    public static class DoorShatterPatch
    {
        public static void Postfix(DoorControl __instance)
        {
            try
            {
                Entanglement.Patching.StoryInteractSync.Send(
                    Entanglement.Network.SceneEventType.DoorShatter, __instance.transform, 0);
            }
            catch (System.Exception ex)
            {
                Entanglement.Patching.PatchGuard.Report("StoryInteractPatches.Postfix", ex);
            }
        }
    }

    [HarmonyPatch(typeof(DoorControl), "BREAKLOCK")]
    public static class DoorBreakLockPatch
    {
        public static void Postfix(DoorControl __instance)
        {
            try
            {
                Entanglement.Patching.StoryInteractSync.Send(
                    Entanglement.Network.SceneEventType.DoorBreakLock, __instance.transform, 0);
            }
            catch (System.Exception ex)
            {
                Entanglement.Patching.PatchGuard.Report("StoryInteractPatches.Postfix", ex);
            }
        }
    }

    [HarmonyPatch(typeof(DoorControl), "KEYLOCKUNLOCK")]
    public static class DoorKeyLockPatch
    {
        public static void Postfix(DoorControl __instance, bool isLocking)
        {
            try
            {
                Entanglement.Patching.StoryInteractSync.Send(
                    Entanglement.Network.SceneEventType.DoorKeyLock, __instance.transform, (ushort)(isLocking ? 1 : 0));
            }
            catch (System.Exception ex)
            {
                Entanglement.Patching.PatchGuard.Report("StoryInteractPatches.Postfix", ex);
            }
        }
    }

    /// <summary>
    /// Open and close are separate one-shot types. Each call is filtered only by MarkEvent in Send,
    /// not by value.
    /// </summary>
    [HarmonyPatch(typeof(QuarantineDoor), "OpenDoor")]
    public static class QuarantineOpenPatch
    {
        public static void Postfix(QuarantineDoor __instance)
        {
            try
            {
                Entanglement.Patching.StoryInteractSync.Send(
                    Entanglement.Network.SceneEventType.QuarantineOpen, __instance.transform, 0);
            }
            catch (System.Exception ex)
            {
                Entanglement.Patching.PatchGuard.Report("StoryInteractPatches.Postfix", ex);
            }
        }
    }

    [HarmonyPatch(typeof(QuarantineDoor), "CloseDoor")]
    public static class QuarantineClosePatch
    {
        public static void Postfix(QuarantineDoor __instance)
        {
            try
            {
                Entanglement.Patching.StoryInteractSync.Send(
                    Entanglement.Network.SceneEventType.QuarantineClose, __instance.transform, 0);
            }
            catch (System.Exception ex)
            {
                Entanglement.Patching.PatchGuard.Report("StoryInteractPatches.Postfix", ex);
            }
        }
    }

    /// <summary>
    /// Open, Close and Release of a TriggeredHinge each map to their own event type with arg 0.
    /// </summary>
    [HarmonyPatch(typeof(TriggeredHinge), "Open")]
    public static class HingeOpenPatch
    {
        public static void Postfix(TriggeredHinge __instance)
        {
            try
            {
                Entanglement.Patching.StoryInteractSync.Send(
                    Entanglement.Network.SceneEventType.HingeOpen, __instance.transform, 0);
            }
            catch (System.Exception ex)
            {
                Entanglement.Patching.PatchGuard.Report("StoryInteractPatches.Postfix", ex);
            }
        }
    }

    [HarmonyPatch(typeof(TriggeredHinge), "Close")]
    public static class HingeClosePatch
    {
        public static void Postfix(TriggeredHinge __instance)
        {
            try
            {
                Entanglement.Patching.StoryInteractSync.Send(
                    Entanglement.Network.SceneEventType.HingeClose, __instance.transform, 0);
            }
            catch (System.Exception ex)
            {
                Entanglement.Patching.PatchGuard.Report("StoryInteractPatches.Postfix", ex);
            }
        }
    }

    [HarmonyPatch(typeof(TriggeredHinge), "Release")]
    public static class HingeReleasePatch
    {
        public static void Postfix(TriggeredHinge __instance)
        {
            try
            {
                Entanglement.Patching.StoryInteractSync.Send(
                    Entanglement.Network.SceneEventType.HingeRelease, __instance.transform, 0);
            }
            catch (System.Exception ex)
            {
                Entanglement.Patching.PatchGuard.Report("StoryInteractPatches.Postfix", ex);
            }
        }
    }

    /// <summary>
    /// The open flag becomes arg 1 or 0. NavMeshDoor is not a state type, so a repeated flag is
    /// still subject only to MarkEvent.
    /// </summary>
    [HarmonyPatch(typeof(NavMesh_Door), "ToggleArea")]
    public static class NavMeshDoorPatch
    {
        public static void Postfix(NavMesh_Door __instance, bool open)
        {
            try
            {
                Entanglement.Patching.StoryInteractSync.Send(
                    Entanglement.Network.SceneEventType.NavMeshDoor, __instance.transform, (ushort)(open ? 1 : 0));
            }
            catch (System.Exception ex)
            {
                Entanglement.Patching.PatchGuard.Report("StoryInteractPatches.Postfix", ex);
            }
        }
    }

    /// <summary>
    /// Uses the same prefix and postfix pairing as PowerJointTogglePatch: the guard may veto the
    /// toggle, and the postfix then sends nothing.
    /// </summary>
    [HarmonyPatch(typeof(GrabbyElevator), "ToggleMove")]
    public static class GrabbyElevatorPatch
    {
        public static bool Prefix(GrabbyElevator __instance)
        {
            return Entanglement.Patching.RemoteToggleGuard.Allow(__instance);
        }

        public static void Postfix(GrabbyElevator __instance, bool __runOriginal)
        {
            if (!__runOriginal) return;
            try
            {
                Entanglement.Patching.StoryInteractSync.Send(
                    Entanglement.Network.SceneEventType.GrabbyElevator, __instance.transform, 0);
            }
            catch (System.Exception ex)
            {
                Entanglement.Patching.PatchGuard.Report("StoryInteractPatches.Postfix", ex);
            }
        }
    }

    /// <summary>
    /// Departure and the two train door calls are one-shot events with no value.
    /// </summary>
    [HarmonyPatch(typeof(Train1), "TrainDepart")]
    public static class TrainDepartPatch
    {
        public static void Postfix(Train1 __instance)
        {
            try
            {
                Entanglement.Patching.StoryInteractSync.Send(
                    Entanglement.Network.SceneEventType.TrainDepart, __instance.transform, 0);
            }
            catch (System.Exception ex)
            {
                Entanglement.Patching.PatchGuard.Report("StoryInteractPatches.Postfix", ex);
            }
        }
    }

    [HarmonyPatch(typeof(TrainDoors), "OpenDoors")]
    public static class TrainDoorsOpenPatch
    {
        public static void Postfix(TrainDoors __instance)
        {
            try
            {
                Entanglement.Patching.StoryInteractSync.Send(
                    Entanglement.Network.SceneEventType.TrainDoorsOpen, __instance.transform, 0);
            }
            catch (System.Exception ex)
            {
                Entanglement.Patching.PatchGuard.Report("StoryInteractPatches.Postfix", ex);
            }
        }
    }

    [HarmonyPatch(typeof(TrainDoors), "CloseDoors")]
    public static class TrainDoorsClosePatch
    {
        public static void Postfix(TrainDoors __instance)
        {
            try
            {
                Entanglement.Patching.StoryInteractSync.Send(
                    Entanglement.Network.SceneEventType.TrainDoorsClose, __instance.transform, 0);
            }
            catch (System.Exception ex)
            {
                Entanglement.Patching.PatchGuard.Report("StoryInteractPatches.Postfix", ex);
            }
        }
    }

    /// <summary>
    /// Fuse insertion and removal are sent as two separate types from PutFuseIn and RemovedFuse.
    /// </summary>
    [HarmonyPatch(typeof(Control_SurgeBox), "PutFuseIn")]
    public static class FuseInPatch
    {
        public static void Postfix(Control_SurgeBox __instance)
        {
            try
            {
                Entanglement.Patching.StoryInteractSync.Send(
                    Entanglement.Network.SceneEventType.FuseIn, __instance.transform, 0);
            }
            catch (System.Exception ex)
            {
                Entanglement.Patching.PatchGuard.Report("StoryInteractPatches.Postfix", ex);
            }
        }
    }

    [HarmonyPatch(typeof(Control_SurgeBox), "RemovedFuse")]
    public static class FuseOutPatch
    {
        public static void Postfix(Control_SurgeBox __instance)
        {
            try
            {
                Entanglement.Patching.StoryInteractSync.Send(
                    Entanglement.Network.SceneEventType.FuseOut, __instance.transform, 0);
            }
            catch (System.Exception ex)
            {
                Entanglement.Patching.PatchGuard.Report("StoryInteractPatches.Postfix", ex);
            }
        }
    }

    /// <summary>
    /// M_Charge and M_StopCharge share SocketCharge with arg 1 and 0. It is not a state type, so
    /// each call goes through MarkEvent rather than the lastState comparison.
    /// </summary>
    [HarmonyPatch(typeof(PowerSocket), "M_Charge")]
    public static class SocketChargePatch
    {
        public static void Postfix(PowerSocket __instance)
        {
            try
            {
                Entanglement.Patching.StoryInteractSync.Send(
                    Entanglement.Network.SceneEventType.SocketCharge, __instance.transform, 1);
            }
            catch (System.Exception ex)
            {
                Entanglement.Patching.PatchGuard.Report("StoryInteractPatches.Postfix", ex);
            }
        }
    }

    [HarmonyPatch(typeof(PowerSocket), "M_StopCharge")]
    public static class SocketStopChargePatch
    {
        public static void Postfix(PowerSocket __instance)
        {
            try
            {
                Entanglement.Patching.StoryInteractSync.Send(
                    Entanglement.Network.SceneEventType.SocketCharge, __instance.transform, 0);
            }
            catch (System.Exception ex)
            {
                Entanglement.Patching.PatchGuard.Report("StoryInteractPatches.Postfix", ex);
            }
        }
    }

    /// <summary>
    /// ClaimedTrigger.Trigger is forwarded as ClaimedSuccess with arg 0.
    /// </summary>
    [HarmonyPatch(typeof(StressLevelZero.Props.ClaimedTrigger), "Trigger")]
    public static class ClaimedTriggerPatch
    {
        public static void Postfix(StressLevelZero.Props.ClaimedTrigger __instance)
        {
            try
            {
                Entanglement.Patching.StoryInteractSync.Send(
                    Entanglement.Network.SceneEventType.ClaimedSuccess, __instance.transform, 0);
            }
            catch (System.Exception ex)
            {
                Entanglement.Patching.PatchGuard.Report("StoryInteractPatches.Postfix", ex);
            }
        }
    }

    /// <summary>
    /// Hooks the gate's trigger entry rather than its opening routine, and each entry is offered to
    /// Send as GateOpen. Apply answers by starting openGate directly.
    /// </summary>
    [HarmonyPatch(typeof(Gate), "OnTriggerEnter")]
    public static class GateOpenPatch
    {
        public static void Postfix(Gate __instance)
        {
            try
            {
                Entanglement.Patching.StoryInteractSync.Send(
                    Entanglement.Network.SceneEventType.GateOpen, __instance.transform, 0);
            }
            catch (System.Exception ex)
            {
                Entanglement.Patching.PatchGuard.Report("StoryInteractPatches.Postfix", ex);
            }
        }
    }

    /// <summary>
    /// The two TriggerSwitch postfixes mirror the lever pair with arg 1 and 0, but under a one-shot
    /// type, so values are not compared against lastState.
    /// </summary>
    [HarmonyPatch(typeof(TriggerSwitch), "CIRCUIT")]
    public static class TriggerSwitchOnPatch
    {
        public static void Postfix(TriggerSwitch __instance)
        {
            try
            {
                Entanglement.Patching.StoryInteractSync.Send(
                    Entanglement.Network.SceneEventType.TriggerSwitch, __instance.transform, 1);
            }
            catch (System.Exception ex)
            {
                Entanglement.Patching.PatchGuard.Report("StoryInteractPatches.Postfix", ex);
            }
        }
    }

    [HarmonyPatch(typeof(TriggerSwitch), "NONCIRCUIT")]
    public static class TriggerSwitchOffPatch
    {
        public static void Postfix(TriggerSwitch __instance)
        {
            try
            {
                Entanglement.Patching.StoryInteractSync.Send(
                    Entanglement.Network.SceneEventType.TriggerSwitch, __instance.transform, 0);
            }
            catch (System.Exception ex)
            {
                Entanglement.Patching.PatchGuard.Report("StoryInteractPatches.Postfix", ex);
            }
        }
    }

    /// <summary>
    /// The isUnlocked flag travels as arg and is turned back into a bool by Apply's MuseumArchive
    /// case.
    /// </summary>
    [HarmonyPatch(typeof(GameControl_Museum), "ARCHIVEDOOR")]
    public static class MuseumArchivePatch
    {
        public static void Postfix(GameControl_Museum __instance, bool isUnlocked)
        {
            try
            {
                Entanglement.Patching.StoryInteractSync.Send(
                    Entanglement.Network.SceneEventType.MuseumArchive, __instance.transform, (ushort)(isUnlocked ? 1 : 0));
            }
            catch (System.Exception ex)
            {
                Entanglement.Patching.PatchGuard.Report("StoryInteractPatches.Postfix", ex);
            }
        }
    }
}
