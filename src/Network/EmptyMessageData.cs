/*
 * Message data type with no fields, for messages that carry no payload.
 */
namespace Entanglement.Network
{
    public class EmptyMessageData : NetworkMessageData
    {
        
    }
}
