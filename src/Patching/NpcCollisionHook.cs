using System;
using System.Runtime.InteropServices;
using UnhollowerBaseLib;
using UnityEngine;
using PuppetMasta;
using Entanglement.Network;
using Entanglement.Objects;
using Entanglement.Data;

namespace Entanglement.Patching;

/// <summary>
/// Puppet Master's muscle collision reaction, gated in a lobby: a synced NPC whose simulation runs on
/// another machine does not react here, and one that runs here reacts to a remote player's body only
/// while it is swinging.
/// </summary>
public static class NpcCollisionHook
{
    /// <summary>
    /// Detour on the native method; Invoke calls through to the game's own reaction with the
    /// arguments packed as an Il2Cpp argument array.
    /// </summary>
    private static readonly NativeHook _hook = new NativeHook("BehaviourBase.OnMuscleCollision");

    // Il2Cpp field offset of MuscleCollision.collision, or -1 unresolved / int.MaxValue unavailable.
    private static int collisionField = -1;

    public static unsafe void Attach()
    {
        _hook.Attach(typeof(BehaviourBase), "OnMuscleCollision", new CollisionFn(OnMuscleCollision));
    }

    private static unsafe void OnMuscleCollision(System.IntPtr behaviour, System.IntPtr collision, System.IntPtr method)
    {
        // Defaults to running the game's reaction, so an exception while deciding never swallows a
        // hit.
        bool proceed = true;
        try
        {
            if (SteamIntegration.hasLobby && collision != System.IntPtr.Zero && !RunsHere(behaviour, collision))
                proceed = false;
        }
        catch (Exception e) { PatchGuard.Report("NpcCollisionHook", e); }

        if (proceed)
        {
            // One slot for the single MuscleCollision argument; the instance pointer goes
            // separately to Invoke.
            var args = stackalloc System.IntPtr[1];
            args[0] = collision;
            _hook.Invoke(behaviour, args);
        }
    }

    // True when this hit may run through Puppet Master here: the NPC is not synced, or its simulation runs
    // here and what it struck is not a remote player's body (a rep body only while the NPC is swinging).
    private static unsafe bool RunsHere(System.IntPtr behaviour, System.IntPtr muscleCollision)
    {
        // Not a synced NPC: nothing to decide.
        PooleeSyncable sp = PooleeSyncable.OfBehaviour(behaviour);
        if (sp == null) return true;

        // Its simulation runs on another machine.
        if (!sp.RunsHere) return false;

        // The collision itself: what this reaction struck.
        if (collisionField < 0)
        {
            // Resolved lazily on the first hit; a failed lookup is stored as int.MaxValue so it is
            // not retried on every collision.
            collisionField = GameCalls.FieldOffset(Il2CppClassPointerStore<MuscleCollision>.NativeClassPtr, "collision");
            if (collisionField < 0) collisionField = System.Int32.MaxValue;
        }
        // Without the field offset nothing can be said about what was struck, so the hit goes
        // through.
        if (collisionField == System.Int32.MaxValue) return true;

        // Reads the Collision pointer straight out of the native MuscleCollision struct at the
        // resolved offset.
        System.IntPtr other = *(System.IntPtr*)((byte*)muscleCollision + collisionField);
        if (other == System.IntPtr.Zero) return true;

        // The body that was struck decides it: a player representation, a remote body, or anything else.
        Rigidbody struck = new Collision(other).rigidbody;
        if (!struck) return true;

        // A player representation's body is struck only by a swing; any other contact from this
        // NPC against a rep is dropped.
        if (HitSource.IsRepBody(struck)) return sp.MeleeSwinging();
        // Remote bodies are reacted to on their own machine; local and unknown bodies react here.
        return HitSource.SideOf(struck) != HitSource.Side.Remote;
    }

    /// <summary>
    /// Must match the native signature, including the trailing method-info pointer, or the stack is
    /// corrupted.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private unsafe delegate void CollisionFn(System.IntPtr behaviour, System.IntPtr collision, System.IntPtr method);
}

[HarmonyLib.HarmonyPatch(typeof(StressLevelZero.SFX.ImpactSFX), "BluntAttack")]
public static class BluntAttackSourcePatch
{
    /// <summary>
    /// Begin and End bracket the game method so HitSource knows which attacker caused any hit
    /// raised inside it.
    /// </summary>
    public static void Prefix(StressLevelZero.SFX.ImpactSFX __instance) { HitSource.Begin(__instance); }
    public static void Postfix()                                        { HitSource.End(); }
}

[HarmonyLib.HarmonyPatch(typeof(StressLevelZero.Combat.StabSlash.StabSlash), "ProcessCollision")]
public static class StabSlashSourcePatch
{
    public static void Prefix(StressLevelZero.Combat.StabSlash.StabSlash __instance) { HitSource.Begin(__instance); }
    public static void Postfix()                                           { HitSource.End(); }
}

[HarmonyLib.HarmonyPatch(typeof(StressLevelZero.Interaction.PowerPuncher), "OnCollisionEnter")]
public static class PowerPuncherSourcePatch
{
    public static void Prefix(StressLevelZero.Interaction.PowerPuncher __instance) { HitSource.Begin(__instance); }
    public static void Postfix()                                                   { HitSource.End(); }
}

[HarmonyLib.HarmonyPatch(typeof(StressLevelZero.Combat.AttackExplosion), "Explosion")]
public static class ExplosionSourcePatch
{
    public static void Prefix(StressLevelZero.Combat.AttackExplosion __instance) { HitSource.Begin(__instance); }
    public static void Postfix()                                                 { HitSource.End(); }
}

[HarmonyLib.HarmonyPatch(typeof(StressLevelZero.SFX.HeadSFX), "OnCollisionEnter")]
public static class HeadbuttSourcePatch
{
    public static void Prefix(StressLevelZero.SFX.HeadSFX __instance) { HitSource.Begin(__instance); }
    public static void Postfix()                                      { HitSource.End(); }
}
