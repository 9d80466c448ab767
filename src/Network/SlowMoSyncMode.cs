/*
 * Three int-backed slow-motion sync modes, implicitly Off 0, HostOnly 1, Everyone 2.
 */
namespace Entanglement.Network
{
    public enum SlowMoSyncMode : int
    {
        Off,
        HostOnly,
        Everyone
    }
}
