/*
 * Scene index and reload flag, sent by its handler as two bytes.
 */
using UnityEngine;

namespace Entanglement.Network
{
    public class LevelChangeMessageData : NetworkMessageData
    {
        public byte sceneIndex;
        public bool sceneReload;
    }
}
