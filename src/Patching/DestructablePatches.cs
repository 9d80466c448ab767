using System.Collections.Generic;
using HarmonyLib;
using StressLevelZero.AI;
using StressLevelZero.Combat;
using StressLevelZero.Interaction;
using StressLevelZero.Props;
using UnityEngine;
using Entanglement.Data;
using Entanglement.Network;
using Entanglement.Objects;
using Entanglement.Representation;

namespace Entanglement.Patching;

/// <summary>Sends a broken prop to the other machines once, and breaks it here when one of them reports
/// that it broke.</summary>
public static class BreakSync
{
    // Set while a received break is applied, so it is not sent back.
    public static bool applying;

    /// <summary>
    /// Instance ids of objects already sent as broken; stops repeated sends for one break.
    /// </summary>
    private static readonly HashSet<int> sent = new HashSet<int>();

    public static void OnSceneCleanup()
    {
        sent.Clear();
        BreakPieces.OnSceneCleanup();
    }

    // A prop that is whole again may be sent once more when it breaks.
    public static void Forget(Component whole)
    {
        try
        {
            if (whole) sent.Remove(whole.gameObject.GetInstanceID());
        }
        catch { }
    }

    public static void Send(Component broken)
    {
        if (applying || !SteamIntegration.hasLobby || broken == null) return;
        // Add returns false on a duplicate, so each object is sent at most once until forgotten.
        if (!sent.Add(broken.gameObject.GetInstanceID())) return;

        SceneEventSync.SendEvent(SceneEventType.ObjectBreak, broken.transform, 0, true, SceneEventSync.SpotSuffix(broken.transform));
    }

    /// <summary>Breaks the target of a received break event; false when the event is of another type.</summary>
    public static bool Apply(SceneEventType type, ushort arg, Transform target, bool replay = false)
    {
        if (type != SceneEventType.ObjectBreak) return false;

        // Set before breaking so the patched break paths see it and Send does nothing.
        applying = true;
        try
        {
            // Recorded as sent before breaking, so nothing raised during the break echoes back.
            sent.Add(target.gameObject.GetInstanceID());

            ObjectDestructable destructable = target.GetComponent<ObjectDestructable>();
            if (destructable)
            {
                if (!destructable._isDead)
                {
                    // A replayed or inactive target is removed silently; disabling it is the
                    // fallback if that throws.
                    if (replay || !target.gameObject.activeInHierarchy)
                    {
                        // Nobody is there to watch it fall apart: no debris.
                        try { destructable.DestroyNoDebris(); }
                        catch { target.gameObject.SetActive(false); }
                    }
                    else
                    {
                        // Health at zero so the following damage call kills it through the game's
                        // normal break path.
                        destructable._health = 0f;
                        destructable.TakeDamage(Vector3.up, 10f, true, (AttackType)64);
                    }
                    BreakPieces.NoteBroken(target);
                }
                return true;
            }

            Prop_Health prop = target.GetComponent<Prop_Health>();
            if (prop)
            {
                // Already broken here: the event is consumed without breaking again.
                if (BreakPieces.IsBroken(prop)) return true;

                if (replay || !target.gameObject.activeInHierarchy)
                {
                    // A pooled prop is left to its pool.
                    if (!target.GetComponentInParent<StressLevelZero.Pool.Poolee>())
                    {
                        BreakPieces.MarkBroken(prop);
                        try { if (prop.prop_Whole) prop.prop_Whole.SetActive(false); }
                        catch { }
                        target.gameObject.SetActive(false);
                    }
                    return true;
                }

                prop.TIMEDKILL();
                return true;
            }
            // The target has neither component; the event is still consumed as handled.
            return true;
        }
        catch (System.Exception e)
        {
            EntangleLogger.Warn("[Break] Could not break " + target.name + ": " + e.Message);
            // Still reported handled so the event is not passed on to another handler.
            return true;
        }
        finally { applying = false; }
    }
}

[HarmonyPatch(typeof(Prop_Health), "DESTROYED")]
public static class PropHealthPatch
{
    // A prop without impact effects, or one already broken, is not destroyed again.
    public static bool Prefix(Prop_Health __instance) => __instance.impactSFX && !BreakPieces.IsBroken(__instance);

    public static void Postfix(Prop_Health __instance, bool __runOriginal)
    {
        // A prop the prefix kept from breaking didn't break here.
        if (!__runOriginal) return;
        try
        {
            BreakPieces.MarkBroken(__instance);
            // After MarkBroken, so the prop is already marked when the break goes out.
            BreakSync.Send(__instance);
        }
        catch (System.Exception e) { PatchGuard.Report("DestructablePatches.Postfix", e); }
    }
}

[HarmonyPatch(typeof(Prop_Health), "SETPROP")]
public static class PropHealthResetPatch
{
    /// <summary>A prop set up again is whole, so a later break is sent again.</summary>
    public static void Postfix(Prop_Health __instance)
    {
        try
        {
            BreakPieces.MarkWhole(__instance);
            BreakSync.Forget(__instance);
        }
        catch (System.Exception e) { PatchGuard.Report("DestructablePatches.ResetPostfix", e); }
    }
}

[HarmonyPatch(typeof(Prop_Health), "OnEnable")]
public static class PropHealthEnablePatch
{
    /// <summary>A broken pooled prop that is enabled again has been respawned whole.</summary>
    public static void Postfix(Prop_Health __instance)
    {
        try
        {
            // Only pooled props come back whole through OnEnable; others keep their broken mark.
            if (!BreakPieces.IsBroken(__instance) || !__instance.GetComponentInParent<StressLevelZero.Pool.Poolee>()) return;

            BreakPieces.MarkWhole(__instance);
            BreakSync.Forget(__instance);
        }
        catch (System.Exception e) { PatchGuard.Report("DestructablePatches.EnablePostfix", e); }
    }
}

/// <summary>Whether the projectile being updated was fired by a remote player's representation.</summary>
public static class RemoteShot
{
    public static bool active;

    public static bool FromRep(TriggerRefProxy proxy)
    {
        if (proxy == null) return false;

        foreach (PlayerRepresentation rep in PlayerRepresentation.representations.Values)
        {
            if (rep != null && rep.EnemyProxy == proxy) return true;
        }
        return false;
    }
}

[HarmonyPatch(typeof(Projectile), "Update")]
public static class ProjectileUpdatePatch
{
    public static void Prefix(Projectile __instance)
    {
        // Cleared first so a throw or no lobby never leaves a previous projectile's value set.
        RemoteShot.active = false;
        try
        {
            if (SteamIntegration.hasLobby) RemoteShot.active = RemoteShot.FromRep(__instance._proxy);
        }
        catch { RemoteShot.active = false; }
    }

    /// <summary>
    /// Cleared after each update so the flag applies only to damage raised inside it.
    /// </summary>
    public static void Postfix() { RemoteShot.active = false; }
}

/// <summary>Impacts on a synced object that another machine owns are that machine's to deal, unless the
/// local player caused them.</summary>
public static class FollowerImpacts
{
    public static bool Ignore(Component target, Collision impact)
    {
        if (!SteamIntegration.hasLobby || !target) return false;

        try
        {
            Rigidbody rb = target.GetComponentInParent<Rigidbody>();
            if (!rb) return false;

            TransformSyncable syncable = TransformSyncable.cache.Get(rb.gameObject);
            // Owned here, unowned (staleOwner 0), or not synced: the impact is dealt locally as
            // usual.
            if (!syncable || !syncable.isValid || syncable.IsOwner() || syncable.staleOwner == 0L) return false;

            return !ByLocalPlayer(impact);
        }
        catch { return false; }
    }

    // The local player's body, or something either hand holds.
    private static bool ByLocalPlayer(Collision impact)
    {
        try
        {
            Rigidbody rb = impact != null ? impact.rigidbody : null;
            if (!rb) return false;

            Transform t = rb.transform;
            if (PlayerScripts.playerRig && t.IsChildOf(PlayerScripts.playerRig.transform)) return true;

            return Held(PlayerScripts.playerLeftHand, t) || Held(PlayerScripts.playerRightHand, t);
        }
        catch { return false; }
    }

    private static bool Held(Hand hand, Transform t)
    {
        if (!hand) return false;

        Rigidbody held = PlayerScripts.GetHeldObject(hand);
        if (!held) return false;

        Transform h = held.transform;
        // Either direction of parenting counts, so a hit by a part of the held object or its
        // parent is the player's.
        return h == t || t.IsChildOf(h) || h.IsChildOf(t);
    }
}

[HarmonyPatch(typeof(ObjectDestructable), "OnSignificantCollision")]
public static class DestructableImpactPatch
{
    public static bool Prefix(ObjectDestructable __instance, Collision c) => !FollowerImpacts.Ignore(__instance, c);
}

[HarmonyPatch(typeof(Prop_Health), "OnReceivedCollision")]
public static class PropHealthImpactPatch
{
    public static bool Prefix(Prop_Health __instance, Collision impact) => !FollowerImpacts.Ignore(__instance, impact);
}

[HarmonyPatch(typeof(Prop_Health), "TAKEDAMAGE")]
public static class PropHealthRemoteShotPatch
{
    // A remote player's shot is dealt on their machine.
    public static bool Prefix() => !SteamIntegration.hasLobby || !RemoteShot.active;
}

[HarmonyPatch(typeof(ObjectDestructable), "TakeDamage")]
public static class DestructablePatch
{
    public static bool Prefix(ObjectDestructable __instance)
    {
        try
        {
            if (!SteamIntegration.hasLobby) return true;

            // A remote player's shot is dealt on their machine.
            if (RemoteShot.active) return false;

            // Already broken, or out of the scene.
            if (__instance._isDead || !__instance.gameObject.activeInHierarchy) return false;
        }
        catch { }
        return true;
    }

    public static void Postfix(ObjectDestructable __instance, Vector3 normal, float damage, bool crit = false, AttackType attackType = default)
    {
        try
        {
            if (!SteamIntegration.hasLobby) return;
            // Only a hit that actually killed it is sent.
            if (!__instance._isDead) return;

            BreakPieces.NoteBroken(__instance.transform);
            BreakSync.Send(__instance);
        }
        catch (System.Exception e) { PatchGuard.Report("DestructablePatches.Postfix", e); }
    }
}
