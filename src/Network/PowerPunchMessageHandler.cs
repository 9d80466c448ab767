/*
 * Sends a power punch as a force plus a point given in the puncher's local frame. On receipt it
 * turns that point into world space through the puncher's rep here, then pushes the local player's
 * nearest rigidbody with the force.
 */
using System;
using Entanglement.Extensions;
using Entanglement.Representation;
using UnityEngine;

namespace Entanglement.Network
{
    /// <summary>
    /// Another player's power punch on our rep there: our body nearest the blow takes it here.
    /// </summary>
    [Net.SkipHandleOnLoading]
    public class PowerPunchMessageHandler : NetworkMessageHandler<PowerPunchMessageData>
    {
        public override byte? MessageIndex => BuiltInMessageType.PowerPunch;

        public override NetworkMessage CreateMessage(PowerPunchMessageData data)
        {
            // [force:12][localPosition:12], three floats each.
            var message = new NetworkMessage { messageData = new byte[24] };
            // The six float writes fill the 24 bytes in order, with the offset carried between
            // them by ref.
            int offset = 0;
            foreach (Vector3 v in new[] { data.force, data.localPosition })
            {
                message.messageData.WriteFloat(ref offset, v.x);
                message.messageData.WriteFloat(ref offset, v.y);
                message.messageData.WriteFloat(ref offset, v.z);
            }
            return message;
        }

        public override void HandleMessage(NetworkMessage message, long sender)
        {
            if (message.messageData.Length < 24)
                throw new IndexOutOfRangeException();
            byte[] d = message.messageData;
            var force = new Vector3(BitConverter.ToSingle(d, 0), BitConverter.ToSingle(d, 4), BitConverter.ToSingle(d, 8));
            var local = new Vector3(BitConverter.ToSingle(d, 12), BitConverter.ToSingle(d, 16), BitConverter.ToSingle(d, 20));
            // A punch from a sender who has no rep here, or one arriving while there is no synced
            // root, is ignored.
            if (!PlayerRepresentation.representations.TryGetValue(sender, out PlayerRepresentation rep) || !PlayerRepresentation.syncedRoot)
                return;

            // The puncher's place, from his root as his rep stands here.
            Vector3 at = rep.repRoot.TransformPoint(local);
            Rigidbody nearest = null;
            // Picks the body by squared distance to the blow. The first body is always taken
            // because nearest starts empty; with no rigidbodies, nothing is pushed.
            foreach (Rigidbody body in PlayerRepresentation.syncedRoot.GetComponentsInChildren<Rigidbody>())
                if (!nearest || (body.position - at).sqrMagnitude < (nearest.position - at).sqrMagnitude)
                    nearest = body;
            // Impulse mode applies the whole force at once, at the blow's point, so it can also
            // spin the body.
            if (nearest)
                nearest.AddForceAtPosition(force, at, ForceMode.Impulse);
        }
    }

    public class PowerPunchMessageData : NetworkMessageData
    {
        public Vector3 force;
        public Vector3 localPosition;
    }
}
