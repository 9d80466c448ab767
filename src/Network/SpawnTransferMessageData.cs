/*
 * Spawn id of an existing pooled object and the placement to respawn it at.
 */
using Entanglement.Data;
using MelonLoader;
using UnityEngine;

namespace Entanglement.Network
{
    public class SpawnTransferMessageData : NetworkMessageData
    {
        public ushort spawnId;

        public SimplifiedTransform transform;
    }
}
