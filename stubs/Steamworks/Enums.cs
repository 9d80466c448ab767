// Stand-in for the Steam client library (Steamworks.NET): the enums the mod uses, with the library's names and values.
namespace Steamworks
{
    /// <summary>
    /// Who may find and join a lobby.
    /// </summary>
    public enum ELobbyType
    {
        k_ELobbyTypePrivate = 0,
        k_ELobbyTypeFriendsOnly = 1,
        k_ELobbyTypePublic = 2,
        k_ELobbyTypeInvisible = 3,
    }

    /// <summary>
    /// How a lobby list filter compares the lobby's value with the wanted one.
    /// </summary>
    public enum ELobbyComparison
    {
        k_ELobbyComparisonEqualToOrLessThan = -2,
        k_ELobbyComparisonLessThan = -1,
        k_ELobbyComparisonEqual = 0,
        k_ELobbyComparisonGreaterThan = 1,
        k_ELobbyComparisonEqualToOrGreaterThan = 2,
        k_ELobbyComparisonNotEqual = 3,
    }

    /// <summary>
    /// How far away lobbies may be; everything is local here.
    /// </summary>
    public enum ELobbyDistanceFilter
    {
        k_ELobbyDistanceFilterClose,
        k_ELobbyDistanceFilterDefault,
        k_ELobbyDistanceFilterFar,
        k_ELobbyDistanceFilterWorldwide,
    }

    /// <summary>
    /// Delivery mode of a P2P packet; all are delivered reliably and in order here.
    /// </summary>
    public enum EP2PSend
    {
        k_EP2PSendUnreliable = 0,
        k_EP2PSendUnreliableNoDelay = 1,
        k_EP2PSendReliable = 2,
        k_EP2PSendReliableWithBuffering = 3,
    }

    /// <summary>
    /// Result code of an operation.
    /// </summary>
    public enum EResult
    {
        k_EResultOK = 1,
        k_EResultFail = 2,
        k_EResultNoConnection = 3,
        k_EResultTimeout = 16,
    }

    /// <summary>
    /// What happened to a lobby member (flags of LobbyChatUpdate_t.m_rgfChatMemberStateChange).
    /// </summary>
    public enum EChatMemberStateChange
    {
        k_EChatMemberStateChangeEntered = 0x0001,
        k_EChatMemberStateChangeLeft = 0x0002,
        k_EChatMemberStateChangeDisconnected = 0x0004,
        k_EChatMemberStateChangeKicked = 0x0008,
        k_EChatMemberStateChangeBanned = 0x0010,
    }

    /// <summary>
    /// Outcome of joining a lobby (LobbyEnter_t.m_EChatRoomEnterResponse).
    /// </summary>
    public enum EChatRoomEnterResponse
    {
        k_EChatRoomEnterResponseSuccess = 1,
        k_EChatRoomEnterResponseDoesntExist = 2,
        k_EChatRoomEnterResponseNotAllowed = 3,
        k_EChatRoomEnterResponseFull = 4,
        k_EChatRoomEnterResponseError = 5,
        k_EChatRoomEnterResponseBanned = 6,
        k_EChatRoomEnterResponseLimited = 7,
    }

    /// <summary>
    /// Outcome of the voice calls.
    /// </summary>
    public enum EVoiceResult
    {
        k_EVoiceResultOK = 0,
        k_EVoiceResultNotRecording = 2,
        k_EVoiceResultNoData = 3,
        k_EVoiceResultBufferTooSmall = 4,
        k_EVoiceResultDataCorrupted = 5,
    }
}
