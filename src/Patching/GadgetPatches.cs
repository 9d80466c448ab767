/*
 * Turns a power-punch gadget hitting another player's representation into a network message sent
 * only to that player. Before each collision it reads the target's id from the root name, derives
 * a clamped force and sends it with the punch position relative to the synced root.
 */
using System;
using Entanglement.Data;
using Entanglement.Extensions;
using Entanglement.Network;
using Entanglement.Objects;
using Entanglement.Representation;
using Entanglement.UI;
using HarmonyLib;
using StressLevelZero.Combat;
using StressLevelZero.Combat.StabSlash;
using StressLevelZero.Interaction;
using StressLevelZero.Pool;
using StressLevelZero.Props.Weapons;
using StressLevelZero.Utilities;
using UnityEngine;

namespace Entanglement.Patching;

[HarmonyPatch(typeof (PowerPuncher), nameof (PowerPuncher.OnCollisionEnter))]
public class GadgetPatches
{
    /// <summary>
    /// Power punch patch
    /// </summary>
    /// <param name="__instance"></param>
    /// <param name="collision"></param>
    /// <exception cref="IndexOutOfRangeException"></exception>
    public static void Prefix(PowerPuncher __instance, Collision collision)
    {
        if (!SteamIntegration.hasLobby || !collision.rigidbody)
            return;

        var rootName = collision.gameObject.transform.root.name;

        if (!rootName.Contains("PlayerRep"))
            return;

        var parse = rootName.Split('.');

        if (parse.Length < 2)
            throw new IndexOutOfRangeException();

        // A root named "PlayerRep.123" gives id 123; a non-numeric second part makes long.Parse
        // throw.
        var userId = long.Parse(parse[1]);

        var contact = collision.GetContact(0);

        // Only the first contact counts, and only when it is on the main body collider.
        if (contact.thisCollider.name != "col_mainBody (1)")
            return;

        var velocity = Vector3.Dot(collision.relativeVelocity.normalized, __instance.transform.TransformDirection(__instance.forward));
        // Impacts along the forward axis give a negative dot; any positive value becomes zero, so
        // the force is zero.
        velocity = Mathf.Min(0, velocity);
        var force = collision.relativeVelocity * velocity * __instance._triggerStartTime;
        // Example: a 50-long force is clamped to 30, then scaled to 210.
        force = Vector3.ClampMagnitude(force, 30) * 7;

        if (force == Vector3.zero)
            return; // Don't bother

        var message = NetworkMessage.CreateMessage(BuiltInMessageType.PowerPunch,
            new PowerPunchMessageData
            {
                force = force,
                localPosition = PlayerRepresentation.syncedRoot.InverseTransformPosition(__instance.transform.position)
            });

        var messageBytes = message.GetBytes();

        Node.activeNode.SendMessage(userId, NetworkChannel.Attack, messageBytes);
    }
}
