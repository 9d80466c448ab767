/*
 * Harmony patches on the boss claw AI that gate its trigger reactions and broadcast its state
 * changes. Trigger state changes go through BossClawSync.AllowTriggerStateChange before the game
 * runs them. Pounce, scoop and mental state switches are each sent after the game method returns,
 * tagged with a scene event type and a ushort argument. The pounce and scoop patches share
 * BossClawSync.pounceDepth, because a pounce switch calls ToggleScoop itself and only the pounce
 * should be announced.
 */
using HarmonyLib;
using StressLevelZero.AI;
using UnityEngine;
using Entanglement.Data;
using Entanglement.Network;
using Entanglement.Objects;

namespace Entanglement.Patching
{
    [HarmonyPatch(typeof(BossClawAi), nameof(BossClawAi.TriggerStateChange))]
    public static class BossClawTriggerStateChangePatch
    {
        /// <summary>
        /// Returning false from a Harmony prefix skips the game's method, so the gate's answer
        /// decides whether the claw reacts to the trigger at all.
        /// </summary>
        public static bool Prefix(TriggerRefProxy trp, bool enter)
        {
            try
            {
                return BossClawSync.AllowTriggerStateChange(trp, enter);
            }
            catch (System.Exception ex)
            {
                EntangleLogger.Warn("BossClaw trigger gate: " + ex.Message);
                // When the gate throws, the original runs, leaving the claw's native behaviour
                // intact.
                return true;
            }
        }
    }

    // SwitchPounceState calls ToggleScoop itself. Count the pounce so that scoop postfix
    // defers to this one, which carries the pounce state.
    [HarmonyPatch(typeof(BossClawAi), nameof(BossClawAi.SwitchPounceState))]
    public static class BossClawPouncePatch
    {
        public static void Prefix() { BossClawSync.pounceDepth++; }

        public static void Postfix(BossClawAi __instance, BossClawAi.PounceState pState)
        {
            // The count drops before the send, so a throwing send cannot leave it raised and mute
            // later scoop toggles.
            BossClawSync.pounceDepth--;
            try
            {
                BossClawSync.SendState(__instance, SceneEventType.ClawPounce, (ushort)pState);
            }
            catch (System.Exception ex)
            {
                PatchGuard.Report("BossClawPouncePatch", ex);
            }
        }
    }

    [HarmonyPatch(typeof(BossClawAi), nameof(BossClawAi.ToggleScoop))]
    public static class BossClawScoopPatch
    {
        public static void Postfix(BossClawAi __instance, bool toggleOn)
        {
            // Inside a pounce this scoop toggle is part of the pounce, which its own postfix
            // reports.
            if (BossClawSync.pounceDepth > 0)
                return;

            try
            {
                BossClawSync.SendState(__instance, SceneEventType.ClawScoop, (ushort)(toggleOn ? 1 : 0));
            }
            catch (System.Exception ex)
            {
                PatchGuard.Report("BossClawScoopPatch", ex);
            }
        }
    }

    [HarmonyPatch(typeof(BossClawAi), nameof(BossClawAi.SwitchMentalState))]
    public static class BossClawMentalPatch
    {
        public static void Postfix(BossClawAi __instance, BossClawAi.MentalState mState)
        {
            try
            {
                BossClawSync.SendState(__instance, SceneEventType.ClawMental, (ushort)mState);
            }
            catch (System.Exception ex)
            {
                PatchGuard.Report("BossClawMentalPatch", ex);
            }
        }
    }
}
