using UnityEngine;

namespace Entanglement.Network
{
    /// <summary>
    /// A player's root, head, left hand and right hand, in that order, in world space.
    /// </summary>
    public class PlayerPoseMessageData : NetworkMessageData
    {
        public long userId;
        public Vector3[] positions;
        public Quaternion[] rotations;
    }
}
