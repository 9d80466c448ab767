using UnityEngine;

namespace Entanglement.Network
{
    // While in a lobby, limits how much physics catch-up a single long frame may run.
    public static class PhysicsCatchUp
    {
        private const float LobbyCap = 0.04f;

        /// <summary>
        /// -1 means the game's value has not been captured yet. It is captured only on the first
        /// lobby entry.
        /// </summary>
        private static float original = -1f;
        private static bool applied;

        public static void Tick()
        {
            try
            {
                bool active = SteamIntegration.hasLobby;
                // Only acts when lobby state changes.
                if (active == applied)
                    return;
                if (active)
                {
                    if (original < 0f) original = Time.maximumDeltaTime;
                    // Never below three fixed steps of catch-up, and never raised above the game's own setting.
                    float capped = Mathf.Max(LobbyCap, Time.fixedDeltaTime * 3f);
                    // Example: with 20 ms fixed steps the cap is max(40, 60) = 60 ms, applied only
                    // if the game allows more.
                    if (capped < Time.maximumDeltaTime) Time.maximumDeltaTime = capped;
                    EntangleLogger.Debug("[Perf] Physics catch-up capped at " + (Time.maximumDeltaTime * 1000f).ToString("F0")
                        + "ms a frame (was " + (original * 1000f).ToString("F0") + "ms)");
                }
                else if (original > 0f)
                    Time.maximumDeltaTime = original;
                // Set only after success, so a throw makes the next tick try again.
                applied = active;
            }
            catch { }
        }
    }
}
