// Stand-in for the Steam client library (Steamworks.NET): the ids and calls the mod uses.
namespace Steamworks
{
    /// <summary>
    /// A Steam id: a user or a lobby.
    /// </summary>
    public struct CSteamID : System.IEquatable<CSteamID>
    {
        public static readonly CSteamID Nil = new CSteamID();

        public ulong m_SteamID;

        public CSteamID(ulong id) { m_SteamID = id; }

        public bool IsValid() { return m_SteamID != 0; }

        public bool Equals(CSteamID other) { return m_SteamID == other.m_SteamID; }
        public override bool Equals(object obj) { return obj is CSteamID other && Equals(other); }
        public override int GetHashCode() { return m_SteamID.GetHashCode(); }
        public override string ToString() { return m_SteamID.ToString(); }
        public static bool operator ==(CSteamID a, CSteamID b) { return a.m_SteamID == b.m_SteamID; }
        public static bool operator !=(CSteamID a, CSteamID b) { return a.m_SteamID != b.m_SteamID; }
        public static explicit operator ulong(CSteamID id) { return id.m_SteamID; }
        public static explicit operator CSteamID(ulong id) { return new CSteamID(id); }
    }
}
