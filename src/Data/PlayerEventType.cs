namespace Entanglement.Data
{
    /// <summary>
    /// What happened to a player, as PlayerEventMessageHandler sends it in one byte.
    /// </summary>
    public enum PlayerEventType : byte
    {
        Death,
        Respawn,
        Loading
    }
}
