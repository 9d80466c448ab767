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

        /// <summary>
        /// Any nonzero id counts as valid in this stub, unlike Steamworks.NET, whose IsValid also
        /// checks the account type, universe and instance packed into the id.
        /// </summary>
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

    /// <summary>
    /// Handle of an asynchronous call; its result arrives through a CallResult.
    /// </summary>
    public struct SteamAPICall_t : System.IEquatable<SteamAPICall_t>
    {
        public static readonly SteamAPICall_t Invalid = new SteamAPICall_t(0);

        public ulong m_SteamAPICall;

        public SteamAPICall_t(ulong value) { m_SteamAPICall = value; }

        public bool Equals(SteamAPICall_t other) { return m_SteamAPICall == other.m_SteamAPICall; }
        public override bool Equals(object obj) { return obj is SteamAPICall_t other && Equals(other); }
        public override int GetHashCode() { return m_SteamAPICall.GetHashCode(); }
        public override string ToString() { return m_SteamAPICall.ToString(); }
        public static bool operator ==(SteamAPICall_t a, SteamAPICall_t b) { return a.m_SteamAPICall == b.m_SteamAPICall; }
        public static bool operator !=(SteamAPICall_t a, SteamAPICall_t b) { return a.m_SteamAPICall != b.m_SteamAPICall; }
        public static explicit operator ulong(SteamAPICall_t call) { return call.m_SteamAPICall; }
        public static explicit operator SteamAPICall_t(ulong value) { return new SteamAPICall_t(value); }
    }
}
