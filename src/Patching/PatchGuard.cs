using System;
using System.Collections.Generic;
using HarmonyLib;
using Entanglement.Network;

namespace Entanglement.Patching
{
    // Patches run inside the game's own call stack, so their failures are caught and
    // reported here instead of escaping into the game.
    public static class PatchGuard
    {
        private static readonly Dictionary<string, int> failures = new Dictionary<string, int>();

        /// <summary>
        /// Counts are per patch name and are never reset, so throttling continues across scenes.
        /// </summary>
        public static void Report(string patch, Exception e)
        {
            failures.TryGetValue(patch, out int count);
            count++;
            failures[patch] = count;

            // Log the first few, then throttle - a patch that fails every frame must not flood
            // the log.
            if (count <= 3 || count % 500 == 0)
                EntangleLogger.Warn("[Patch] " + patch + " failed (" + count + "x): " + e.Message);
        }

        public static int FailureCount(string patch)
        {
            return failures.TryGetValue(patch, out int count) ? count : 0;
        }
    }
}
