/*
 * Harmony patches broadcast changes in the Zombie arena menu (game mode, loadout, difficulty and
 * start) on the reliable channel. A helper applies a difficulty to the menu's fields and labels.
 * The static flag m_invalidSettings holds back broadcasts. The mode and loadout patches skip their
 * send while it is true and then clear it. The start patch skips without clearing it, and the
 * difficulty patch ignores it.
 */
using HarmonyLib;
using Entanglement.Network;
using UnityEngine;
using UnityEngine.UI;

namespace Entanglement.Patching
{
    public static class ZombieMode_Settings
    {
        /// <summary>
        /// Setting this covers only one mode or loadout change, because either of those postfixes
        /// resets it on both of its branches.
        /// </summary>
        public static bool m_invalidSettings = false;

        /// <summary>
        /// Applies a difficulty without calling ToggleDifficulty, so no difficulty message is sent.
        /// It sets the field, both difficulty labels and the matching description text.
        /// </summary>
        public static void SetDifficulty(this Zombie_GameControl __instance, Zombie_GameControl.Difficulty dif)
        {
            __instance.difficulty = dif;
            __instance.gamePageDiffText.text = dif.ToString();
            __instance.diffText.text = $"DIFFICULTY: {dif}";
            switch (dif)
            {
                case Zombie_GameControl.Difficulty.EASY:
                // The default case shares the EASY branch, so any value not listed gets the easy
                // description.
                default:
                    __instance.diffDescriptionText.text = __instance.easyDesc;
                    break;
                case Zombie_GameControl.Difficulty.MED:
                    __instance.diffDescriptionText.text = __instance.medDesc;
                    break;
                case Zombie_GameControl.Difficulty.HARD:
                    __instance.diffDescriptionText.text = __instance.hardDesc;
                    break;
                case Zombie_GameControl.Difficulty.HARDER:
                    __instance.diffDescriptionText.text = __instance.harderDesc;
                    break;
                case Zombie_GameControl.Difficulty.HARDEST:
                    __instance.diffDescriptionText.text = __instance.hardestDesc;
                    break;
            }
        }
    }

    [HarmonyPatch(typeof(Zombie_GameControl), nameof(Zombie_GameControl.SetGameMode))]
    public class GameModePatch
    {
        public static void Postfix(Zombie_GameControl __instance, int mode)
        {


            try
            {
                if (!ZombieMode_Settings.m_invalidSettings)
                {
                    var modeData = new ZombieModeMessageData
                    {
                        mode = (byte)mode
                    };

                    var modeMsg = NetworkMessage.CreateMessage(BuiltInMessageType.ZombieMode, modeData);
                    var modeBytes = modeMsg.GetBytes();

                    Node.activeNode.BroadcastMessage(NetworkChannel.Reliable, modeBytes);
                }


                // The flag is cleared on both paths, so a suppressed call blocks only this one
                // send.
                ZombieMode_Settings.m_invalidSettings = false;
            }
            catch (System.Exception ex)
            {
                PatchGuard.Report("ZombieArenaPatches.Postfix", ex);
            }
        }
    }

    [HarmonyPatch(typeof(Zombie_GameControl), nameof(Zombie_GameControl.ToggleLoadout))]
    public class ToggleLoadoutPatch
    {
        public static void Postfix(Zombie_GameControl __instance, int loadIndex)
        {


            try
            {
                if (!ZombieMode_Settings.m_invalidSettings)
                {
                    var loadoutData = new ZombieLoadoutMessageData
                    {
                        loadIndex = (byte)loadIndex
                    };

                    var loadoutMsg = NetworkMessage.CreateMessage(BuiltInMessageType.ZombieLoadout, loadoutData);
                    var loadoutMsgBytes = loadoutMsg.GetBytes();

                    Node.activeNode.BroadcastMessage(NetworkChannel.Reliable, loadoutMsgBytes);
                }


                ZombieMode_Settings.m_invalidSettings = false;
            }
            catch (System.Exception ex)
            {
                PatchGuard.Report("ZombieArenaPatches.Postfix", ex);
            }

        }
    }

    [HarmonyPatch(typeof(Zombie_GameControl), nameof(Zombie_GameControl.ToggleDifficulty))]
    public class ToggleDifficultyPatch
    {
        public static void Postfix(Zombie_GameControl __instance)
        {


            try
            {
                var diffData = new ZombieDifficultyMessageData
                {
                    difficulty = __instance.difficulty
                };

                var diffMsg = NetworkMessage.CreateMessage(BuiltInMessageType.ZombieDiff, diffData);
                var diffMsgBytes = diffMsg.GetBytes();

                Node.activeNode.BroadcastMessage(NetworkChannel.Reliable, diffMsgBytes);
            }
            catch (System.Exception ex)
            {
                PatchGuard.Report("ZombieArenaPatches.Postfix", ex);
            }
        }
    }

    [HarmonyPatch(typeof(Zombie_GameControl), nameof(Zombie_GameControl.StartSelectedMode))]
    public class ZombieStartPatch
    {
        public static void Postfix(Zombie_GameControl __instance)
        {


            try
            {
                if (!ZombieMode_Settings.m_invalidSettings)
                {
                    // The start message has no payload; its message type alone tells receivers
                    // what happened. This patch does not clear m_invalidSettings.
                    var startMsg = NetworkMessage.CreateMessage(BuiltInMessageType.ZombieStart, new EmptyMessageData());
                    var startMsgBytes = startMsg.GetBytes();

                    Node.activeNode.BroadcastMessage(NetworkChannel.Reliable, startMsgBytes);
                }
            }
            catch (System.Exception ex)
            {
                PatchGuard.Report("ZombieArenaPatches.Postfix", ex);
            }
        }
    }
}
