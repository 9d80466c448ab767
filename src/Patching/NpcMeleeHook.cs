using System;
using System.Runtime.InteropServices;
using HarmonyLib;
using UnhollowerBaseLib;
using UnityEngine;
using PuppetMasta;
using StressLevelZero.Combat;
using StressLevelZero.Rig;
using Entanglement.Network;
using Entanglement.Representation;
using Entanglement.Objects;
using Entanglement.UI;
using Entanglement.Data;

namespace Entanglement.Patching;

/// <summary>
/// An NPC's melee blow, relayed to the remote player it struck.
///
/// BehaviourBaseNav.DealMeleeDamage runs as it always does; afterwards, on the machine that simulates the
/// NPC, a blow that landed on a remote player's head or torso is sent to that player's client, where
/// <see cref="Receive"/> deals it to their own body part.
/// </summary>
public static class NpcMeleeHook
{
    /// <summary>
    /// Resolved by name, so the field offset shared with the collision hook is cached separately
    /// here.
    /// </summary>
    private static readonly NativeHook _hook = new NativeHook("BehaviourBaseNav.DealMeleeDamage");

    // Il2Cpp field offset of MuscleCollision.collision, or -1 unresolved / int.MaxValue unavailable.
    private static int collisionField = -1;

    // Weaker contacts are not relayed as a blow.
    private const float MinImpulse = 1f;
    /// <summary>
    /// Fixed damage sent for every relayed blow, whatever the local impulse was.
    /// </summary>
    public const float SwingDamage = 1.5f;

    // Relayed swings since the last scene cleanup.
    public static int relayed;

    // The local player's receivers, carrying their body part; found once per rig and reused.
    private static PlayerDamageReceiver[] receivers;
    /// <summary>
    /// Cache key: a new rig after respawn or scene load makes the cached receivers stale.
    /// </summary>
    private static RigManager receiversOf;
    private static bool warnedNoReceiver;

    public static void Attach()
    {
        _hook.Attach(typeof(BehaviourBaseNav), "DealMeleeDamage", new MeleeFn(DealMeleeDamage));
    }

    /// <summary>
    /// Drops references to objects of the unloaded scene; the warning flag stays set for the
    /// session.
    /// </summary>
    public static void OnSceneCleanup() { relayed = 0; receivers = null; receiversOf = null; }

    private static unsafe void DealMeleeDamage(System.IntPtr nav, System.IntPtr m, float impulse, System.IntPtr method)
    {
        // The original reaction always runs.
        var args = stackalloc System.IntPtr[2];
        args[0] = m;
        // The float is passed by address, as Il2Cpp runtime invoke expects for value-type
        // arguments.
        args[1] = (System.IntPtr)(&impulse);
        // Run before relaying so the local game reacts exactly as without sync.
        _hook.Invoke(nav, args);

        try
        {
            if (m != System.IntPtr.Zero && nav != System.IntPtr.Zero && impulse >= MinImpulse)
                Relay(nav, m);
        }
        catch (Exception e) { PatchGuard.Report("NpcMeleeHook", e); }
    }

    // On the machine that simulates the NPC, a swing that reached a remote player's head or torso is sent
    // to that player.
    private static unsafe void Relay(System.IntPtr navPtr, System.IntPtr m)
    {
        PooleeSyncable sp = PooleeSyncable.OfBehaviour(navPtr);
        // Only the machine simulating the NPC relays, so one blow is sent once rather than by
        // every peer.
        if (sp == null || !sp.RunsHere) return;

        // The collider the swing reaches: MuscleCollision.collision, the body it connected with.
        if (collisionField == -1)
        {
            collisionField = GameCalls.FieldOffset(Il2CppClassPointerStore<MuscleCollision>.NativeClassPtr, "collision");
            if (collisionField < 0) collisionField = System.Int32.MaxValue;
        }
        // Offset unavailable: the struck collider cannot be read, so nothing is relayed.
        if (collisionField == System.Int32.MaxValue) return;

        System.IntPtr colPtr = *(System.IntPtr*)((byte*)m + collisionField);
        if (colPtr == System.IntPtr.Zero) return;
        Collider col = new Collision(colPtr).collider;
        if (!col) return;

        // The remote player it struck, head or torso; a swing bouncing off a wall or a prop is nobody's blow.
        long id; PlayerDamageReceiver.BodyPart part;
        var rep = RepOf(col, out id, out part);
        if (rep == null) return;

        // Only a layer the NPC's melee may hit.
        if ((new BehaviourBaseNav(navPtr).meleeAttackMask.value & (1 << col.gameObject.layer)) == 0) return;

        relayed++;
        string npcName = NpcTrace.Name(sp.gameObject);
        EntangleLogger.Debug($"[Attack] {npcName} hit {rep.playerName} ({part})", ConsoleColor.White);

        // The dummy has no client to send the hit to.
        if (id == PlayerRepresentation.DummyId) { GameNotify.Show(npcName + " hit the dummy (" + part + "); a player would take that hit.", 2f); return; }

        // Nobody to send it to outside a lobby.
        if (!SteamIntegration.hasLobby || Node.activeNode == null) return;

        // Dealt on their client as a blunt blow to the part it struck.
        var data = new PlayerAttackMessageData
        {
            attackType = AttackType.Blunt,
            attackDamage = SwingDamage,
            fromNpc = true,
            bodyPart = (byte)part
        };
        NetworkMessage msg = NetworkMessage.CreateMessage(BuiltInMessageType.PlayerAttack, data);
        // Sent to the struck player alone, not broadcast.
        Node.activeNode.SendMessage(id, NetworkChannel.Attack, msg.GetBytes());
    }

    // The remote player whose torso or head this collider is, and which part it is.
    private static PlayerRepresentation RepOf(Collider col, out long id, out PlayerDamageReceiver.BodyPart part)
    {
        id = 0;
        part = PlayerDamageReceiver.BodyPart.Torso;

        System.IntPtr ptr = col.Pointer;
        // Compares native pointers, since two managed wrappers of one collider are distinct
        // objects.
        foreach (var kv in PlayerRepresentation.Remotes())
        {
            var rep = kv.Value;
            if (rep == null) continue;

            // The rep's head or torso collider, told apart by part.
            Collider head = rep.EnemyHead, torso = rep.EnemyTorso;
            // The head is checked first; a collider matching neither part skips this rep.
            if (head != null && head.Pointer == ptr) part = PlayerDamageReceiver.BodyPart.Head;
            else if (torso == null || torso.Pointer != ptr) continue;

            id = kv.Key;
            return rep;
        }
        return null;
    }

    /// <summary>
    /// The local player's side of an NPC's relayed swing: the hit lands on their real body part instead of
    /// always on the torso.
    /// </summary>
    public static void Receive(AttackType type, float damage, byte bodyPart)
    {
        // Zero means no part was sent and is taken as the torso; other bytes are cast unchecked to
        // a body part.
        int part = bodyPart == 0 ? (int)PlayerDamageReceiver.BodyPart.Torso : bodyPart;

        PlayerDamageReceiver target = ReceiverFor((PlayerDamageReceiver.BodyPart)part);
        if (target == null)
        {
            // Nothing to deal it to (character not yet linked to its receivers); fall back to the plain hit.
            if (!warnedNoReceiver) { warnedNoReceiver = true; EntangleLogger.Warn("[Attack] Your body has no damage receiver to take an NPC's hit; taking it as plain damage."); }
            // Only the first miss is logged, so a rig without receivers does not spam the log each
            // hit.
            PlayerScripts.playerHealth.TAKEDAMAGE(damage, false);
            return;
        }

        Attack atk = new Attack();
        atk.damage = damage;
        atk.attackType = type;

        Transform t = target.transform;
        atk.origin = t.position;
        // Facing the hit into the receiver, as if struck from in front.
        atk.normal = -t.forward;
        // A missing collider leaves the attack without one rather than failing the hit.
        try { atk.collider = target.GetComponent<Collider>(); } catch { }

        target.ReceiveAttack(atk);
    }

    // The local player's receiver for this body part; the torso if that part has none.
    private static PlayerDamageReceiver ReceiverFor(PlayerDamageReceiver.BodyPart part)
    {
        RigManager rig = PlayerScripts.playerRig;
        if (!rig) return null;

        if (receivers == null || receiversOf != rig)
        {
            // Includes inactive children so parts disabled at the moment are still found.
            try { receivers = rig.GetComponentsInChildren<PlayerDamageReceiver>(true); }
            catch { receivers = null; }
            receiversOf = rig;
        }

        PlayerDamageReceiver fallback = null;
        for (int i = 0; receivers != null && i < receivers.Length; i++)
        {
            PlayerDamageReceiver r = receivers[i];
            if (!r) continue;
            // An exact part wins; otherwise the first torso seen is returned, or null if there is
            // none.
            if (r.bodyPart == part) return r;
            if (fallback == null && r.bodyPart == PlayerDamageReceiver.BodyPart.Torso) fallback = r;
        }
        return fallback;
    }

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private unsafe delegate void MeleeFn(System.IntPtr navPtr, System.IntPtr m, float impulse, System.IntPtr method);
}
