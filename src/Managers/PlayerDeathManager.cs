using Entanglement.Data;
using Entanglement.Network;
using UnityEngine;

namespace Entanglement.Managers
{
    /// <summary>
    /// Tells the other players when the local player dies, respawns or starts loading a level, so
    /// their reps of him follow.
    /// </summary>
    public static class PlayerDeathManager
    {
        /// <summary>
        /// A death this soon after another player's hit was his doing.
        /// </summary>
        private const float KillWindow = 5f;

        /// <summary>
        /// From the local death until the respawn.
        /// </summary>
        public static bool hasDied;
        private static float hitByPlayerAt = float.NegativeInfinity;

        /// <summary>
        /// The local player dies; Tick tells the others.
        /// </summary>
        public static void Suicide()
        {
            if (PlayerScripts.playerHealth)
                PlayerScripts.playerHealth.Death();
        }

        /// <summary>
        /// Another player's shot is about to hurt the local player.
        /// </summary>
        public static void NoteHitByPlayer()
        {
            hitByPlayerAt = Time.realtimeSinceStartup;
        }

        /// <summary>
        /// Every frame: the death or respawn of the local rig, once each.
        /// </summary>
        public static void Tick()
        {
            Player_Health health = PlayerScripts.playerHealth;
            if (!health)
                return;
            if (!hasDied && !health.alive)
            {
                hasDied = true;
                if (Time.realtimeSinceStartup - hitByPlayerAt < KillWindow)
                    EntangleLogger.Debug("[PvP] Another player killed you.");
                PlayerEventMessageHandler.Send(PlayerEventType.Death);
            }
            else if (hasDied && health.alive)
            {
                hasDied = false;
                PlayerEventMessageHandler.Send(PlayerEventType.Respawn);
                SlowMoSync.AfterDeath();
            }
        }

        /// <summary>
        /// The local player's reps on the other machines wait for him to load.
        /// </summary>
        public static void OnLevelLoadStarting()
        {
            PlayerEventMessageHandler.Send(PlayerEventType.Loading);
        }
    }
}
