/*
 * Harmony patches on the local player rig turn game events into network messages and into calls on
 * the sync managers. Damage that arrives while a remote shot is active is recorded as a hit by
 * another player. Grip attach and detach are passed to ObjectSync. A punch on a PlayerRep root
 * sends an attack message to that one player, and other punches go to ObjectSync. Weapon slot
 * receivers report slotting and unslotting, and moves to and from the slot UI, to HolsterSync.
 */
using HarmonyLib;
using StressLevelZero.Combat;
using StressLevelZero.Extensions;
using StressLevelZero.Interaction;
using StressLevelZero.Player;
using StressLevelZero.Rig;
using StressLevelZero.SFX;
using Entanglement.Managers;
using Entanglement.Network;
using Entanglement.Extensions;
using Entanglement.Objects;
using UnityEngine;
using Hand = StressLevelZero.Interaction.Hand;
using Entanglement.Player;

namespace Entanglement.Patching
{
    [HarmonyPatch(typeof(Player_Health), nameof(Player_Health.TAKEDAMAGE))]
    public static class PlayerDamagePatch
    {
        /// <summary>
        /// In Harmony, returning false skips the game's TAKEDAMAGE, so a dead player takes no more
        /// damage. Returning true lets TAKEDAMAGE run with the damage value unchanged.
        /// </summary>
        public static bool Prefix(Player_Health __instance, float damage, bool crit)
        {
            if (!__instance.alive)
                return false;

            // Damage is credited to a player through NoteHitByPlayer only when there is a lobby
            // and RemoteShot.active is set. All other damage passes through without being noted.
            if (SteamIntegration.hasLobby && RemoteShot.active)
            {
                PlayerDeathManager.NoteHitByPlayer();
                if (EntangleLogger.verbose)
                    EntangleLogger.Debug($"[PvP] another player's bullet reached you for {damage:F2}: health {__instance.curr_Health:F2} of {__instance.max_Health:F2}");
            }

            return true;
        }
    }

    [HarmonyPatch(typeof(StressLevelZero.Interaction.Hand), nameof(StressLevelZero.Interaction.Hand.AttachObject))]
    public static class GripAttachPatch
    {
        public static void Prefix(StressLevelZero.Interaction.Hand __instance, GameObject objectToAttach)
        {
            ObjectSync.OnGripAttached(objectToAttach);
        }
    }

    [HarmonyPatch(typeof(StressLevelZero.Interaction.Hand), nameof(StressLevelZero.Interaction.Hand.DetachObject))]
    public static class GripDetachPatch
    {
        public static void Prefix(StressLevelZero.Interaction.Hand __instance, GameObject objectToDetach, bool restoreOriginalParent = true)
        {
            try
            {
                // ObjectSync gets the hand, not objectToDetach. Any exception is thrown away, so
                // the game's DetachObject still runs.
                ObjectSync.OnGripDetached(__instance);
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(StressLevelZero.SFX.HandSFX), nameof(StressLevelZero.SFX.HandSFX.PunchAttack))]
    public static class PunchPatch
    {
        /// <summary>
        /// HitSource is set to this HandSFX while PunchAttack runs. The postfix clears it as its
        /// very first step, before any of its early returns.
        /// </summary>
        public static void Prefix(HandSFX __instance) => HitSource.Begin(__instance);

        public static void Postfix(HandSFX __instance, Collision c, float impulse, float relVelSqr, bool __result)
        {
            HitSource.End();
            try
            {
                if (!SteamIntegration.hasLobby)
                    return;

                // A remote player is found by the name of its root transform. The text after the
                // first dot is parsed as the target's id, so a root named "PlayerRep.123" sends to
                // 123. A name with no dot, or a part that is not a number, throws, and the
                // exception is reported through PatchGuard.
                var otherName = c.gameObject.transform.root.name;

                if (otherName.Contains("PlayerRep"))
                {
                    var repNames = otherName.Split('.');
                    if (repNames.Length < 2)
                        throw new System.IndexOutOfRangeException();

                    var id = long.Parse(repNames[1]);

                    var bytes = NetworkMessage
                        .CreateMessage(BuiltInMessageType.PlayerAttack,
                            new PlayerAttackMessageData
                            {
                                attackType = AttackType.Blunt,
                                attackDamage = System.Math.Max(1.0f,
                                    (ushort)(impulse / 5f)),
                            }).GetBytes();

                    // The attack goes only to the player who was hit. The return keeps this punch
                    // from also reaching ObjectSync.
                    Node.activeNode.SendMessage(id, NetworkChannel.Attack, bytes);

                    return;
                }

                // A punch on an NPC body is dropped when PunchAttack returned false. Every other
                // hit object goes to ObjectSync.
                if (!__result && PooleeSyncable.IsNpcBody(c.transform))
                    return;

                ObjectSync.OnBodyPunched(c.gameObject);
            }
            catch (System.Exception ex)
            {
                PatchGuard.Report("PlayerPatches.Postfix", ex);
            }
        }
    }

    [HarmonyPatch(typeof(StressLevelZero.Props.Weapons.HandWeaponSlotReciever), nameof(StressLevelZero.Props.Weapons.HandWeaponSlotReciever.MakeStatic))]
    public static class WeaponInsertPatch
    {
        public static void Prefix(this StressLevelZero.Props.Weapons.HandWeaponSlotReciever __instance)
        {
            if (!SteamIntegration.hasLobby)
                return;

            try
            {
                // Unity's implicit bool checks let a missing host, rigidbody or syncable end the
                // chain without throwing.
                var weaponRb = __instance.m_WeaponHost ? __instance.m_WeaponHost.rb : null;

                var transSync = weaponRb ? TransformSyncable.cache.Get(weaponRb.gameObject) : null;

                // Only syncables with an objectId other than 0 are sent, and syncables flagged
                // inSlotUi are skipped. MakeStatic reports the weapon as slotted (true).
                if (transSync && transSync.objectId != 0 && !transSync.inSlotUi)
                    HolsterSync.SendSlotted(transSync, true);
            }
            catch (System.Exception ex)
            {
                PatchGuard.Report("WeaponInsertPatch", ex);
            }
        }
    }

    [HarmonyPatch(typeof(StressLevelZero.Props.Weapons.HandWeaponSlotReciever), nameof(StressLevelZero.Props.Weapons.HandWeaponSlotReciever.MakeDynamic))]
    public static class WeaponExitPatch
    {
        public static void Prefix(this StressLevelZero.Props.Weapons.HandWeaponSlotReciever __instance)
        {
            if (!SteamIntegration.hasLobby)
                return;

            try
            {
                var weaponRb = __instance.m_WeaponHost ? __instance.m_WeaponHost.rb : null;

                var transSync = weaponRb ? TransformSyncable.cache.Get(weaponRb.gameObject) : null;

                // This mirrors WeaponInsertPatch, but MakeDynamic reports the weapon as no longer
                // slotted (false).
                if (transSync && transSync.objectId != 0 && !transSync.inSlotUi)
                    HolsterSync.SendSlotted(transSync, false);
            }
            catch (System.Exception ex)
            {
                PatchGuard.Report("WeaponExitPatch", ex);
            }
        }
    }

    [HarmonyPatch(typeof(StressLevelZero.Props.Weapons.HandWeaponSlotReciever), nameof(StressLevelZero.Props.Weapons.HandWeaponSlotReciever.SendToUI))]
    public static class WeaponSlotToUiPatch
    {
        public static void Prefix(StressLevelZero.Props.Weapons.HandWeaponSlotReciever __instance)
        {
            // Unlike the MakeStatic and MakeDynamic patches, the UI moves are passed on without
            // checking for a lobby.
            try { HolsterSync.OnSendToUI(__instance); }
            catch (System.Exception ex) { PatchGuard.Report("WeaponSlotToUiPatch", ex); }
        }
    }

    [HarmonyPatch(typeof(StressLevelZero.Props.Weapons.HandWeaponSlotReciever), nameof(StressLevelZero.Props.Weapons.HandWeaponSlotReciever.ReturnFromUI))]
    public static class WeaponSlotFromUiPatch
    {
        public static void Prefix(StressLevelZero.Props.Weapons.HandWeaponSlotReciever __instance)
        {
            try { HolsterSync.OnReturnFromUI(__instance); }
            catch (System.Exception ex) { PatchGuard.Report("WeaponSlotFromUiPatch", ex); }
        }
    }
}
