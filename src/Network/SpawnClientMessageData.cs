/*
 * Host-assigned first object id, rigidbody count, spawnable title and placement for a spawn
 * clients must reproduce.
 */
using Entanglement.Data;
using MelonLoader;
using UnityEngine;

namespace Entanglement.Network
{
    public class SpawnClientMessageData : NetworkMessageData
    {
        public ushort spawnId;
        public byte rbCount;

        public string title;

        public SimplifiedTransform transform;
    }
}
