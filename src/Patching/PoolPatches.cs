using System;
using Entanglement.Data;
using Entanglement.Network;
using Entanglement.Objects;
using HarmonyLib;
using StressLevelZero.AI;
using StressLevelZero.Combat;
using StressLevelZero.Combat.StabSlash;
using StressLevelZero.Interaction;
using StressLevelZero.Pool;
using StressLevelZero.Props.Weapons;
using UnityEngine;

namespace Entanglement.Patching;

[HarmonyPatch(typeof (ForcePullGrip), nameof (ForcePullGrip.OnFarHandHoverUpdate))]
public class ForcePullPatch
{
    /// <summary>
    /// __state records whether a pull was already running before the hover update.
    /// </summary>
    public static void Prefix(ForcePullGrip __instance, ref bool __state, Hand hand)
    {
        __state = __instance.pullCoroutine != null;
    }

    public static void Postfix(ForcePullGrip __instance, ref bool __state, Hand hand)
    {
        // Reports only a pull that started during this call, so each pull is reported once.
        if (__instance.pullCoroutine == null || __state)
            return;

        ObjectSync.OnGripAttached(__instance.gameObject);
    }
}

/// <summary>
/// The game's own CancelPull. The sync is told about the cancelled pull even when the
/// method throws.
/// </summary>
[HarmonyPatch(typeof (ForcePullGrip), nameof (ForcePullGrip.CancelPull))]
public class ForceCancelPatch
{
    public static void Postfix(ForcePullGrip __instance, Hand hand)
    {
        ObjectSync.OnForcePullCancelled(__instance.gameObject);
    }

    /// <summary>
    /// Postfix does not run when the method throws, so the cancel is reported here instead
    /// and the exception is swallowed.
    /// </summary>
    public static Exception Finalizer(Exception __exception, ForcePullGrip __instance)
    {
        // A null return leaves a normal call unchanged.
        if (__exception == null)
            return null;

        PatchGuard.Report("ForcePullGrip.CancelPull (the game's own)", __exception);

        // This is guarded separately so that a failure while reporting cannot escape the
        // finalizer.
        try
        {
            if (__instance)
                ObjectSync.OnForcePullCancelled(__instance.gameObject);
        }
        catch (Exception ex)
        {
            PatchGuard.Report("ForceCancelPatch.Finalizer", ex);
        }

        // Returning null swallows the game's exception.
        return null;
    }
}

/// <summary>
/// Gun-shot patch - broadcasts the local user's shot on the attack channel while in a lobby.
/// </summary>
[HarmonyPatch(typeof (Gun), nameof (Gun.OnFire))]
public class GunShotPatch
{
    /// <summary>
    /// As a prefix, this builds the message from the gun's state before OnFire runs.
    /// </summary>
    public static void Prefix(Gun __instance)
    {
        if (!SteamIntegration.hasLobby)
            return;

        // Failures are reported and never stop the shot from firing locally.
        try
        {
            Send(__instance);
        }
        catch (Exception ex)
        {
            PatchGuard.Report("GunShotPatch", ex);
        }
    }

    private static void Send(Gun __instance)
    {
        // Turret guns are not sent as shots
        try
        {
            // If the lookup throws, the gun is treated as not belonging to a turret.
            if (__instance.GetComponentInParent<EnemyTurret>())
                return;
        }
        catch
        {
        }

        var bulletObject = __instance.chamberedCartridge;
        var bulletTransform = __instance.firePointTransform;

        if (!bulletTransform || !bulletObject)
            return;

        var messageData = new GunShotMessageData
        {
            userId = SteamIntegration.currentUserId,
            bulletObject = bulletObject,
            bulletTransform = new SimplifiedTransform(bulletTransform),
        };

        var message = NetworkMessage.CreateMessage(BuiltInMessageType.GunShot, messageData);

        var node = Node.activeNode;

        // Without an active node, nothing is sent.
        if (node == null)
            return;

        node.BroadcastMessage(NetworkChannel.Attack, message.GetBytes());
    }
}

/// <summary>
/// Balloon shots - broadcasts the balloon's colour and the muzzle transform.
/// </summary>
[HarmonyPatch(typeof (BalloonGun), nameof (BalloonGun.OnFire))]
public class BalloonShotPatch
{
    public static void Prefix(BalloonGun __instance)
    {
        if (!SteamIntegration.hasLobby)
            return;

        try
        {
            Send(__instance);
        }
        catch (Exception ex)
        {
            PatchGuard.Report("BalloonShotPatch", ex);
        }
    }

    private static void Send(BalloonGun __instance)
    {
        var muzzle = __instance.firePointTransform;

        if (!muzzle)
            return;

        var messageData = new BalloonShotMessageData
        {
            userId = SteamIntegration.currentUserId,
            balloonColor = __instance.currentColor,
            balloonTransform = new SimplifiedTransform(muzzle),
        };

        var message = NetworkMessage.CreateMessage(BuiltInMessageType.BalloonShot, messageData);

        // The null-conditional drops the shot when there is no active node.
        Node.activeNode?.BroadcastMessage(NetworkChannel.Attack, message.GetBytes());
    }
}

/// <summary>
/// Stab patch - a stab on a synced NPC claims the fight, a stab on a player representation
/// is sent to that player as an attack.
/// </summary>
[HarmonyPatch(typeof (StabPoint), nameof (StabPoint.SpawnStab))]
public class StabPatch
{
    public static void Postfix(StabPoint __instance, Transform tran, Collision c, float stabForce, ImpactProperties surfaceProperties)
    {
        if (!SteamIntegration.hasLobby)
            return;

        try
        {
            // Only the owner of the stabbing object reports the stab
            if (__instance.rb)
            {
                // Objects that are not synced, or are owned locally, go on to report the stab.
                var stabberSync = TransformSyncable.cache.Get(__instance.rb.gameObject);

                if (stabberSync && !stabberSync.IsOwner())
                    return;
            }

            // The NPC check comes before the player check, so a stab on a synced NPC only claims
            // the fight and sends nothing.
            var npc = PooleeSyncable.SyncedNpcOf(surfaceProperties.transform);

            if (npc)
            {
                npc.ClaimFight();
                return;
            }

            var rootName = surfaceProperties.transform.root.name;

            if (!rootName.Contains("PlayerRep"))
                return;

            var parse = rootName.Split('.');

            if (parse.Length < 2)
                throw new IndexOutOfRangeException();

            var userId = long.Parse(parse[1]);

            var message = NetworkMessage.CreateMessage(BuiltInMessageType.PlayerAttack,
                new PlayerAttackMessageData
                {
                    attackType = AttackType.Stabbing,
                    attackDamage = __instance.damage,
                });

            var messageBytes = message.GetBytes();

            Node.activeNode.SendMessage(userId, NetworkChannel.Attack, messageBytes);
        }
        catch (Exception e) { PatchGuard.Report("PoolPatches.StabPatch", e); }
    }
}

/// <summary>
/// The game's own Poolee cleanup - the transform is captured before it runs and restored
/// afterwards.
/// </summary>
[HarmonyPatch(typeof (Poolee), nameof (Poolee.OnCleanup))]
public static class CleanupPatch
{
    public static void Prefix(Poolee __instance, ref SimplifiedTransform __state)
    {
        // This gives __state a defined value if the capture below throws.
        __state = default;

        try
        {
            __state = new SimplifiedTransform(__instance.transform);
        }
        catch (Exception ex)
        {
            PatchGuard.Report("PoolPatches.CleanupPrefix", ex);
        }
    }

    public static void Postfix(Poolee __instance, ref SimplifiedTransform __state)
    {
        try
        {
            // Puts back the transform captured before the cleanup ran.
            __state.Apply(__instance.transform);
        }
        catch (Exception ex)
        {
            PatchGuard.Report("PoolPatches.CleanupPostfix", ex);
        }
    }
}
