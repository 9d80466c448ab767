/*
 * Title and placement a client asks the host to spawn, sent with no id or body count.
 */
using Entanglement.Data;
using MelonLoader;
using StressLevelZero.Pool;

namespace Entanglement.Network
{
    public class SpawnRequestMessageData : NetworkMessageData
    {
        public string title;

        public SimplifiedTransform transform;
    }
}
