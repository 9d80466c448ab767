using System;
using Entanglement.Data;
using Entanglement.Network;
using Entanglement.Objects;
using HarmonyLib;
using StressLevelZero.Interaction;
using UnityEngine;

namespace Entanglement.Patching
{
    /// <summary>
    /// Where a magazine is: in a local hand, in a gun; and a magazine's insert or eject done here, told
    /// to the others as one op on the two synced bodies.
    /// </summary>
    public static class Magazine_Settings
    {
        /// <summary>
        /// Whether either local hand holds the magazine, or a body it is part of.
        /// </summary>
        public static bool HeldHere(Transform magazine)
        {
            return Held(PlayerScripts.playerLeftHand, magazine) || Held(PlayerScripts.playerRightHand, magazine);
        }

        private static bool Held(Hand hand, Transform magazine)
        {
            Rigidbody held = hand ? PlayerScripts.GetHeldObject(hand) : null;
            return held && (held.transform == magazine || magazine.IsChildOf(held.transform));
        }

        /// <summary>
        /// Seated in a socket, or still on its way out of one.
        /// </summary>
        public static bool InGun(MagazinePlug plug)
        {
            return plug._socket;
        }

        /// <summary>
        /// Ends the plug's exit at once, wherever the magazine is.
        /// </summary>
        public static void ForceEject(MagazinePlug plug)
        {
            plug.OnPlugExitComplete();
        }

        /// <summary>
        /// Sends a local insert or eject; a replayed one, or one of bodies that aren't synced, is not.
        /// </summary>
        public static void Send(MagazinePlug plug, MagazineSocket socket, bool isInsert)
        {
            if (!SteamIntegration.hasLobby || MagazinePlugMessageHandler.applying || !plug || !socket || Node.activeNode == null)
                return;
            TransformSyncable mag = Body(plug), gun = Body(socket);
            if (!mag || !gun || mag.objectId == 0 || gun.objectId == 0 || MagazinePlugMessageHandler.Replayed(mag.objectId))
                return;
            var data = new MagazinePlugMessageData { magId = mag.objectId, gunId = gun.objectId, isInsert = isInsert };
            Node.activeNode.BroadcastMessage(NetworkChannel.Reliable, NetworkMessage.CreateMessage(BuiltInMessageType.MagazinePlug, data).GetBytes());
        }

        private static TransformSyncable Body(Component part)
        {
            Rigidbody rb = part.GetComponentInParent<Rigidbody>();
            TransformSyncable sync = rb ? TransformSyncable.cache.Get(rb.gameObject) : null;
            return sync && sync.isValid ? sync : null;
        }
    }

    [HarmonyPatch(typeof(MagazinePlug), nameof(MagazinePlug.InsertPlug))]
    public static class MagazineInsertPatch
    {
        public static void Postfix(MagazinePlug __instance, MagazineSocket socket)
        {
            try { Magazine_Settings.Send(__instance, socket, true); }
            catch (Exception e) { PatchGuard.Report("MagazineInsertPatch", e); }
        }
    }

    // Before the eject, while the plug still names the socket it leaves.
    [HarmonyPatch(typeof(MagazinePlug), nameof(MagazinePlug.EjectPlug))]
    public static class MagazineEjectPatch
    {
        public static void Prefix(MagazinePlug __instance)
        {
            try { Magazine_Settings.Send(__instance, __instance._socket, false); }
            catch (Exception e) { PatchGuard.Report("MagazineEjectPatch", e); }
        }
    }
}
