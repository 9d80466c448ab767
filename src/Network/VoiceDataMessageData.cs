/*
 * Carries a compressed voice buffer and how many of its bytes are valid.
 */
namespace Entanglement.Network
{
    public class VoiceDataMessageData : NetworkMessageData
    {
        public byte[] compressed;
        public int count;
    }
}
