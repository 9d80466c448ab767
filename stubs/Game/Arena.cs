// Stand-in for the game's arena (StressLevelZero.Arena): its manager with the challenge list, the arena
// menu with its pages, difficulty and enemy count, the hover on a challenge's entry, and the spawners of its
// enemy waves.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;

namespace StressLevelZero.Arena
{
    public class Arena_GameManager : MonoBehaviour
    {
        public static Arena_GameManager instance;

        public List<Arena_Challenge> masterChallengeList = new List<Arena_Challenge>();
        public Control_UI_Arena arenaChallengeUI;

        private void Awake() { instance = this; }
    }

    public class Arena_Challenge : MonoBehaviour
    {
        public Arena_ChallengeProfile profile = new Arena_ChallengeProfile();
    }

    public class Arena_ChallengeProfile
    {
        public bool isLocked;
    }

    public class Arena_Stats
    {
        public Arena_DataPlayer arenaDataPlayer = new Arena_DataPlayer();
    }

    public class Arena_DataPlayer
    {
        public Arena_PlayerStats playerStats = new Arena_PlayerStats();
    }

    public class Arena_PlayerStats
    {
        public bool isLowEnemyCount;
    }

    /// <summary>
    /// The arena's menu. A locked challenge can't be picked.
    /// </summary>
    public class Control_UI_Arena : MonoBehaviour
    {
        public Arena_Challenge activeChallenge;
        public Arena_Stats arenaStats = new Arena_Stats();
        public GameObject difficultyPageObj;
        public GameObject homePageObj;
        public GameObject trialsPageObj;
        public GameObject resumeSurvivalButtonObj;
        public UnityEngine.UI.Text challengeDescriptionText;

        /// <summary>
        /// The stand-in's own: 0 easy, 1 medium, 2 hard.
        /// </summary>
        public int difficulty;

        public void HoverButton(Arena_Challenge challenge)
        {
            if (!challenge.profile.isLocked)
                activeChallenge = challenge;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetEasyDifficulty() { difficulty = 0; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetMediumDifficulty() { difficulty = 1; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetHardDifficulty() { difficulty = 2; }

        public void SetEnemyCount(bool isLow) { arenaStats.arenaDataPlayer.playerStats.isLowEnemyCount = isLow; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ToggleEnemyCount() { SetEnemyCount(!arenaStats.arenaDataPlayer.playerStats.isLowEnemyCount); }

        /// <summary>
        /// The player's arena save has been read.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnLoadSaveFile() { }

        public void ActiveChallengePage(GameObject page) { page.SetActive(true); }
    }

    /// <summary>
    /// A challenge's entry in the arena menu; a hover buzzes the hand.
    /// </summary>
    public class UIHapticHoverArena : MonoBehaviour
    {
        public Control_UI_Arena arenaUIControl;
        public Arena_Challenge challenge;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnPointerEnter(PointerEventData eventData) { }
    }

    public class Arena_EnemySpawner : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnEnemy() { }
    }

    public class Arena_SpawnEnemies : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnEnemies() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnEnemyProfile() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnZombieThrower() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnOrEvolveClone() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnProtectKing() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnFriendlyFords() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnThreeFriendlyFords() { }
    }
}
