/*
 * Harmony postfixes on the arena UI broadcast the chosen difficulty, the enemy-count setting and a
 * hovered challenge to the other machines as reliable messages. FantasyArena_Settings builds the
 * difficulty and enemy-count messages, and the challenge patch builds its own. Its
 * m_invalidSettings flag, when set before a difficulty method runs, stops that method's postfix
 * from sending, and each difficulty postfix clears the flag afterwards.
 */
using HarmonyLib;
using StressLevelZero.Arena;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Entanglement.Extensions;
using Entanglement.Network;
using Entanglement.Data;

namespace Entanglement.Patching;

// for settings we will not use the arena, will just send the data over

public static class FantasyArena_Settings
{
    // Suppress origin-side broadcasts while we apply authority packets
    public static bool m_invalidSettings = false;

    public static void SendEnemyCount(bool isLow)
    {
        var data = new FantasyEnemyCountMessageData { isLow = isLow };
        byte[] message = NetworkMessage.CreateMessage(BuiltInMessageType.FantasyCount, data).GetBytes();
        // Without a lobby there is no node and nothing is sent.
        Node.activeNode?.BroadcastMessage(NetworkChannel.Reliable, message);
    }

    /// <summary>
    /// Each difficulty postfix passes its own code: easy 0, medium 1, hard 2.
    /// </summary>
    public static void SendDifficulty(byte difficulty)
    {
        var data = new FantasyDifficultyMessageData { difficulty = difficulty };
        byte[] message = NetworkMessage.CreateMessage(BuiltInMessageType.FantasyDiff, data).GetBytes();
        Node.activeNode?.BroadcastMessage(NetworkChannel.Reliable, message);
    }
}

// Challenge
[HarmonyPatch(typeof(UIHapticHoverArena), "OnPointerEnter")]
public static class ChallengePatch
{
    public static void Postfix(UIHapticHoverArena __instance, UnityEngine.EventSystems.PointerEventData eventData)
    {
        try
        {
            if (!__instance.arenaUIControl || !__instance.challenge)
                return;

            // Only the challenge that is already the active one is sent, so hovering over other
            // entries sends nothing.
            if (__instance.arenaUIControl.activeChallenge == __instance.challenge)
            {
                var challenge = __instance.challenge;
                // The challenge goes out as its position in the game manager's master list,
                // matched by reference, so the third entry is sent as 2.
                var challengeIndex = (byte)Arena_GameManager.instance.masterChallengeList.ToArray().ToList()
                    .FindIndex(o => o == challenge);
                var data = new FantasyChallengeMessageData { index = challengeIndex };
                byte[] message = NetworkMessage.CreateMessage(BuiltInMessageType.FantasyChal, data).GetBytes();
                // Unlike the helpers, this does not check for a node; with none, the exception
                // lands in the catch below and is reported.
                Node.activeNode.BroadcastMessage(NetworkChannel.Reliable, message);
            }
        }
        catch (Exception e) { PatchGuard.Report("FantasyArenaPatches.Postfix", e); }
    }
}

[HarmonyPatch(typeof(Control_UI_Arena), "SetEasyDifficulty")]
public static class EasyDifficultyPatch
{
    public static void Postfix()
    {
        if (!FantasyArena_Settings.m_invalidSettings)
            FantasyArena_Settings.SendDifficulty(0);
        // The flag is cleared whether or not a message went out, so it suppresses only one
        // difficulty change.
        FantasyArena_Settings.m_invalidSettings = false;
    }
}

[HarmonyPatch(typeof(Control_UI_Arena), "SetMediumDifficulty")]
public static class MediumDifficultyPatch
{
    public static void Postfix()
    {
        if (!FantasyArena_Settings.m_invalidSettings)
            FantasyArena_Settings.SendDifficulty(1);
        FantasyArena_Settings.m_invalidSettings = false;
    }
}

[HarmonyPatch(typeof(Control_UI_Arena), "SetHardDifficulty")]
public static class HardDifficultyPatch
{
    public static void Postfix()
    {
        if (!FantasyArena_Settings.m_invalidSettings)
            FantasyArena_Settings.SendDifficulty(2);
        FantasyArena_Settings.m_invalidSettings = false;
    }
}

[HarmonyPatch(typeof(Control_UI_Arena), "ToggleEnemyCount")]
public static class ToggleEnemyCountPatch
{
    public static void Postfix(Control_UI_Arena __instance)
    {
        // As a postfix, this reads the setting after the toggle, so the new value is sent; the
        // enemy-count path never looks at m_invalidSettings.
        try { FantasyArena_Settings.SendEnemyCount(__instance.arenaStats.arenaDataPlayer.playerStats.isLowEnemyCount); }
        catch (Exception e) { PatchGuard.Report("FantasyArenaPatches.Postfix", e); }
    }
}

[HarmonyPatch(typeof(Control_UI_Arena), "OnLoadSaveFile")]
public static class LoadSaveFilePatch
{
    public static void Postfix(Control_UI_Arena __instance)
    {
        try
        {
            // Loading a save sends the enemy count only when a Server instance exists.
            if (Server.instance == null) return;
            FantasyArena_Settings.SendEnemyCount(__instance.arenaStats.arenaDataPlayer.playerStats.isLowEnemyCount);
        }
        catch (Exception e) { PatchGuard.Report("FantasyArenaPatches.Postfix", e); }
    }
}
