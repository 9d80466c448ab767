namespace Entanglement.Network
{
    /// <summary>
    /// How a forwarded NPC hit is applied by the NPC's runner.
    /// </summary>
    public enum NpcHitKind : byte
    {
        /// <summary>
        /// The game's own hit, replayed through the NPC's behaviours.
        /// </summary>
        Attack,
        /// <summary>
        /// A local strike judged by its impulse, applied as force, stun and threat.
        /// </summary>
        Impact
    }
}
