/*
 * Harmony postfixes on a lift trigger's enter and exit handlers both pass to one logger, which, in
 * a lobby, writes a debug line with the trigger's full path, the collider's name, the CarUp of the
 * nearest elevator_controller at or above it, and the trigger's newParent.
 */
using HarmonyLib;
using UnityEngine;
using Entanglement.Data;
using UnhollowerRuntimeLib;
using Entanglement.Network;
using Entanglement.Extensions;
using Entanglement.Representation;
using Entanglement.Objects;

namespace Entanglement.Patching;

// Bodies entering and leaving a lift's trigger, logged for troubleshooting.
[HarmonyPatch(typeof(elevator_trigger), "OnTriggerEnter")]
public static class ElevatorTriggerEnterPatch
{
    public static void Postfix(elevator_trigger __instance, Collider other)
        => Entanglement.Patching.ElevatorTriggerLog.Note(__instance, other, true);
}

[HarmonyPatch(typeof(elevator_trigger), "OnTriggerExit")]
public static class ElevatorTriggerExitPatch
{
    public static void Postfix(elevator_trigger __instance, Collider other)
        => Entanglement.Patching.ElevatorTriggerLog.Note(__instance, other, false);
}

public static class ElevatorTriggerLog
{
    // Verbose logging only, and at most one line every half second.
    private static float nextLog;

    public static void Note(elevator_trigger trigger, Collider other, bool enter)
    {
        // Any exception is swallowed, so the log never disturbs the game's trigger handling.
        try
        {
            if (!EntangleLogger.verbose || !SteamIntegration.hasLobby || !trigger) return;
            // One timestamp serves enters, exits and every trigger: a line logged at 10.0 s holds
            // off all others until 10.5 s, and those in between are dropped, not queued.
            if (Time.realtimeSinceStartup < nextLog) return;
            nextLog = Time.realtimeSinceStartup + 0.5f;
            var ctrl = trigger.GetComponentInParent<elevator_controller>();
            EntangleLogger.Debug($"[Lift] {(enter ? "enter" : "exit")} {trigger.transform.GetFullPath()} " +
                $"by {(other ? other.name : "?")}" +
                (ctrl ? $", controller CarUp={ctrl.CarUp}" : ", no controller above it") +
                $", newParent={(trigger.newParent ? trigger.newParent.name : "none")}", System.ConsoleColor.White);
        }
        catch { }
    }
}
