/*
 * A byte disconnect reason code plus optional extra text, empty by default.
 */
using Entanglement.Representation;
using Entanglement.Data;

namespace Entanglement.Network
{
    public class DisconnectMessageData : NetworkMessageData
    {
        public byte disconnectReason;
        public string additionalReason = "";
    }
}
