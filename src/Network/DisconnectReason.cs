namespace Entanglement.Network
{
    /// <summary>
    /// Why the host sent a player away; one byte on the wire.
    /// </summary>
    public enum DisconnectReason : byte
    {
        Kicked,
        Banned,
        ServerClosed,
        Outdated
    }
}
