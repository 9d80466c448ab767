/*
 * One event type per message, sent by its handler as a single byte.
 */
using UnityEngine;
using Entanglement.Data;

namespace Entanglement.Network
{
    public class PlayerEventMessageData : NetworkMessageData
    {
        public PlayerEventType type;
    }
}
