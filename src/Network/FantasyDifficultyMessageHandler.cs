/*
 * Mirrors the arena difficulty choice. One byte selects easy, medium or hard. The receiver marks
 * the arena settings invalid, sets the difficulty on the challenge UI, then shows the difficulty
 * page and hides the other pages and panels. A server relays the message to every other client.
 */
using Entanglement.Patching;
using StressLevelZero.Arena;
using System;

namespace Entanglement.Network
{
    public class FantasyDifficultyMessageHandler : NetworkMessageHandler<FantasyDifficultyMessageData>
    {
        public override Byte? MessageIndex => BuiltInMessageType.FantasyDiff;

        public override NetworkMessage CreateMessage(FantasyDifficultyMessageData data)
        {
            NetworkMessage message = new NetworkMessage();

            message.messageData = new Byte[]
            {
                Convert.ToByte(data.difficulty)
            };

            return message;
        }

        public override void HandleMessage(NetworkMessage message, Int64 sender)
        {
            if (message.messageData.Length == 0)
                throw new IndexOutOfRangeException();

            Arena_GameManager arenaGM = Arena_GameManager.instance;
            if (arenaGM)
            {
                // The settings flag is set before the UI calls below change the difficulty.
                FantasyArena_Settings.m_invalidSettings = true;

                // Only 1 and 2 pick medium and hard; 0 and any other value, for example 7, fall to
                // easy.
                switch (message.messageData[0])
                {
                    case 0:
                    default:
                        arenaGM.arenaChallengeUI.SetEasyDifficulty();
                        break;
                    case 1:
                        arenaGM.arenaChallengeUI.SetMediumDifficulty();
                        break;
                    case 2:
                        arenaGM.arenaChallengeUI.SetHardDifficulty();
                        break;
                }

                // After the difficulty change, the UI is forced onto the difficulty page, and the
                // home, trials, resume-survival and description panels are hidden through their
                // parent objects.
                Control_UI_Arena ui = arenaGM.arenaChallengeUI;
                ui.ActiveChallengePage(ui.difficultyPageObj);
                ui.homePageObj.SetActive(false);
                ui.trialsPageObj.SetActive(false);
                ui.resumeSurvivalButtonObj.transform.parent.gameObject.SetActive(false);
                ui.challengeDescriptionText.transform.parent.gameObject.SetActive(false);
                // Find returns null when the UI has no Page_Brawl child, and the null-conditionals
                // then skip the hide.
                ui.transform.Find("Page_Brawl")?.gameObject?.SetActive(false);
            }

            if (Server.instance != null)
                Server.instance.BroadcastMessageExcept(NetworkChannel.Reliable, message.GetBytes(), sender);
        }
    }

    public class FantasyDifficultyMessageData : NetworkMessageData
    {
        public Byte difficulty;
    }
}
