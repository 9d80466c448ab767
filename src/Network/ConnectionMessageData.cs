/*
 * Carries a packed version number, a revision and a build number.
 */
namespace Entanglement.Network
{
    public class ConnectionMessageData : NetworkMessageData
    {
        public ushort packedVersion;
        public byte revision;
        public ulong build;
    }
}
