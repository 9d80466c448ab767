// Stand-in for the Steam client library (Steamworks.NET): lobbies, kept by the loopback backend.
using System.Collections.Generic;
using System.IO;

namespace Steamworks
{
    /// <summary>
    /// Lobbies. Getters read this process's cache, which the backend keeps current.
    /// </summary>
    public static class SteamMatchmaking
    {
        private static readonly List<(string Key, string Value, ELobbyComparison Comparison)> listFilters = new List<(string, string, ELobbyComparison)>();
        private static int listMaxResults;

        /// <summary>
        /// Raises LobbyCreated_t (callback and call result), then LobbyEnter_t.
        /// </summary>
        public static SteamAPICall_t CreateLobby(ELobbyType eLobbyType, int cMaxMembers)
        {
            return SteamClient.Call(typeof(LobbyCreated_t), Msg.CreateLobby, w =>
            {
                w.Write((int)eLobbyType);
                w.Write(cMaxMembers);
            });
        }

        /// <summary>
        /// Raises LobbyEnter_t (callback and call result); the others get LobbyChatUpdate_t Entered.
        /// </summary>
        public static SteamAPICall_t JoinLobby(CSteamID steamIDLobby)
        {
            return SteamClient.Call(typeof(LobbyEnter_t), Msg.JoinLobby, w => w.Write(steamIDLobby.m_SteamID));
        }

        public static void LeaveLobby(CSteamID steamIDLobby)
        {
            SteamClient.LeaveLobby(steamIDLobby.m_SteamID);
        }

        public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue)
        {
            if (pchKey == null)
            {
                return false;
            }
            string value = pchValue ?? "";
            return SteamClient.MutateLobby(steamIDLobby.m_SteamID, Msg.SetLobbyData, w =>
            {
                w.Write(pchKey);
                w.Write(value);
            }, l => l.Data[pchKey] = value);
        }

        public static string GetLobbyData(CSteamID steamIDLobby, string pchKey)
        {
            if (pchKey == null)
            {
                return "";
            }
            return SteamClient.ReadLobby(steamIDLobby.m_SteamID, l => l.Data.TryGetValue(pchKey, out string value) ? value : "", "");
        }

        public static bool SetLobbyJoinable(CSteamID steamIDLobby, bool bLobbyJoinable)
        {
            return SteamClient.MutateLobby(steamIDLobby.m_SteamID, Msg.SetLobbyJoinable, w => w.Write(bLobbyJoinable), l => l.Joinable = bLobbyJoinable);
        }

        public static bool SetLobbyType(CSteamID steamIDLobby, ELobbyType eLobbyType)
        {
            if (eLobbyType < ELobbyType.k_ELobbyTypePrivate || eLobbyType > ELobbyType.k_ELobbyTypeInvisible)
            {
                return false;
            }
            return SteamClient.MutateLobby(steamIDLobby.m_SteamID, Msg.SetLobbyType, w => w.Write((int)eLobbyType), l => l.Type = eLobbyType);
        }

        public static bool SetLobbyMemberLimit(CSteamID steamIDLobby, int cMaxMembers)
        {
            if (cMaxMembers < 1 || cMaxMembers > 250)
            {
                return false;
            }
            return SteamClient.MutateLobby(steamIDLobby.m_SteamID, Msg.SetLobbyMemberLimit, w => w.Write(cMaxMembers), l => l.MemberLimit = cMaxMembers);
        }

        public static int GetLobbyMemberLimit(CSteamID steamIDLobby)
        {
            return SteamClient.ReadLobby(steamIDLobby.m_SteamID, l => l.MemberLimit, 0);
        }

        public static int GetNumLobbyMembers(CSteamID steamIDLobby)
        {
            return SteamClient.ReadLobby(steamIDLobby.m_SteamID, l => l.Members.Count, 0);
        }

        public static CSteamID GetLobbyMemberByIndex(CSteamID steamIDLobby, int iMember)
        {
            ulong id = SteamClient.ReadLobby(steamIDLobby.m_SteamID, l => iMember >= 0 && iMember < l.Members.Count ? l.Members[iMember] : 0UL, 0UL);
            return new CSteamID(id);
        }

        public static CSteamID GetLobbyOwner(CSteamID steamIDLobby)
        {
            return new CSteamID(SteamClient.ReadLobby(steamIDLobby.m_SteamID, l => l.Owner, 0UL));
        }

        public static void AddRequestLobbyListStringFilter(string pchKeyToMatch, string pchValueToMatch, ELobbyComparison eComparisonType)
        {
            lock (listFilters)
            {
                listFilters.Add((pchKeyToMatch ?? "", pchValueToMatch ?? "", eComparisonType));
            }
        }

        public static void AddRequestLobbyListResultCountFilter(int cMaxResults)
        {
            lock (listFilters)
            {
                listMaxResults = cMaxResults;
            }
        }

        // Every process is on the same machine, so distance never excludes anything.
        public static void AddRequestLobbyListDistanceFilter(ELobbyDistanceFilter eLobbyDistanceFilter)
        {
        }

        /// <summary>
        /// Public, joinable lobbies matching the filters added since the last request; answered by LobbyMatchList_t.
        /// </summary>
        public static SteamAPICall_t RequestLobbyList()
        {
            List<(string Key, string Value, ELobbyComparison Comparison)> filters;
            int maxResults;
            lock (listFilters)
            {
                filters = new List<(string, string, ELobbyComparison)>(listFilters);
                maxResults = listMaxResults;
                listFilters.Clear();
                listMaxResults = 0;
            }
            return SteamClient.Call(typeof(LobbyMatchList_t), Msg.RequestLobbyList, w =>
            {
                w.Write(maxResults);
                w.Write(filters.Count);
                foreach ((string key, string value, ELobbyComparison comparison) in filters)
                {
                    w.Write(key);
                    w.Write(value);
                    w.Write((int)comparison);
                }
            });
        }

        public static CSteamID GetLobbyByIndex(int iLobby)
        {
            return new CSteamID(SteamClient.LobbyByIndex(iLobby));
        }
    }
}
