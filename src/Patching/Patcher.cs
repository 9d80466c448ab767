/*
 * Initialize applies the optional-assembly Harmony patches and attaches the native Puppet Master
 * hooks; Patch applies a prefix and/or a postfix through the mod's own Harmony instance.
 */
using System.Reflection;
using HarmonyLib;
using Entanglement.Compat;
using Entanglement.Objects;
using MelonLoader;
using StressLevelZero.Props;

namespace Entanglement.Patching;

public static class Patcher
{
    public static void Initialize()
    {
        OptionalAssemblyPatch.AttemptPatches();

        // Native hooks on Puppet Master's damage and collision reactions.
        NpcHitHook.Attach();
        NpcCollisionHook.Attach();
        NpcMeleeHook.Attach();
    }

    /// <summary>
    /// Either hook may be left null to leave that side of the method unpatched.
    /// </summary>
    public static void Patch(MethodBase method, HarmonyMethod prefix = null, HarmonyMethod postfix = null)
    {
        EntanglementMod.Instance.HarmonyInstance.Patch(method, prefix, postfix);
    }
}
