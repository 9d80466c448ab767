using Entanglement.Patching;
using StressLevelZero.AI;
using PuppetMasta;
using HarmonyLib;

namespace Entanglement.Objects
{
	//every config a brain is given is noted, so the host can send it to the clients
	[HarmonyPatch(typeof(AIBrain), nameof(AIBrain.SetBaseConfig))]
    public static class AIBrainSetBaseConfigPatch
    {
        public static void Postfix(AIBrain __instance, BaseEnemyConfig config)
        {
            // Errors are reported and not thrown, so the game's own SetBaseConfig call is never
            // broken by this patch.
            try { NpcConfigSync.OnConfigSet(__instance, config); }
            catch (System.Exception e) { PatchGuard.Report("AIBrainSetBaseConfigPatch", e); }
        }
    }
}
