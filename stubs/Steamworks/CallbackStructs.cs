// Stand-in for the Steam client library (Steamworks.NET): the callback payloads, with the library's field names.
namespace Steamworks
{
    /// <summary>
    /// Result of CreateLobby.
    /// </summary>
    public struct LobbyCreated_t
    {
        public EResult m_eResult;
        public ulong m_ulSteamIDLobby;
    }

    /// <summary>
    /// Result of entering a lobby (by creating or joining it).
    /// </summary>
    public struct LobbyEnter_t
    {
        public ulong m_ulSteamIDLobby;
        public uint m_rgfChatPermissions;
        public bool m_bLocked;
        public uint m_EChatRoomEnterResponse;
    }

    /// <summary>
    /// A member entered or left a lobby the local user is in.
    /// </summary>
    public struct LobbyChatUpdate_t
    {
        public ulong m_ulSteamIDLobby;
        public ulong m_ulSteamIDUserChanged;
        public ulong m_ulSteamIDMakingChange;
        public uint m_rgfChatMemberStateChange;
    }

    /// <summary>
    /// Lobby data changed.
    /// </summary>
    public struct LobbyDataUpdate_t
    {
        public ulong m_ulSteamIDLobby;
        public ulong m_ulSteamIDMember;
        public byte m_bSuccess;
    }

    /// <summary>
    /// Result of RequestLobbyList.
    /// </summary>
    public struct LobbyMatchList_t
    {
        public uint m_nLobbiesMatching;
    }

    /// <summary>
    /// The user accepted an invite (here: the game was started with +connect_lobby).
    /// </summary>
    public struct GameLobbyJoinRequested_t
    {
        public CSteamID m_steamIDLobby;
        public CSteamID m_steamIDFriend;
    }
}
