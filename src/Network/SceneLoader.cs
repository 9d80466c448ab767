using HarmonyLib;
using StressLevelZero.Utilities;

namespace Entanglement.Network
{
    /// <summary>
    /// Whether a level is loading: from the load call until the level has initialized.
    /// </summary>
    public static class SceneLoader
    {
        public static bool loading;

        public static void OnSceneWasInitialized()
        {
            loading = false;
            NetworkMessageRegistry.HandleHeld();
        }
    }

    [HarmonyPatch(typeof(BoneworksSceneManager), "LoadScene", new[] { typeof(int) })]
    public static class SceneLoaderStartPatch
    {
        /// <summary>
        /// Runs after the other prefixes, so a load that one of them holds back does not count.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        public static void Prefix(bool __runOriginal)
        {
            if (__runOriginal)
                SceneLoader.loading = true;
        }
    }
}
