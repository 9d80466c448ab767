// Stand-in for the Steam client library (Steamworks.NET): P2P packets, relayed by the loopback backend.
using System;

namespace Steamworks
{
    /// <summary>
    /// P2P packets between users. Every send type is delivered reliably and in order.
    /// </summary>
    public static class SteamNetworking
    {
        // Steam's limit for a reliable packet.
        private const uint MaxPacket = 1024 * 1024;

        /// <summary>
        /// False when the target is not online on the backend (or this process is not connected).
        /// </summary>
        public static bool SendP2PPacket(CSteamID steamIDRemote, byte[] pubData, uint cubData, EP2PSend eP2PSendType, int nChannel = 0)
        {
            if (pubData == null || cubData > pubData.Length || cubData > MaxPacket || !SteamClient.IsReachable(steamIDRemote.m_SteamID))
            {
                return false;
            }
            return SteamClient.SendToBackend(Wire.Frame(Msg.SendP2P, w =>
            {
                w.Write(steamIDRemote.m_SteamID);
                w.Write(nChannel);
                w.Write((int)cubData);
                w.Write(pubData, 0, (int)cubData);
            }));
        }

        public static bool IsP2PPacketAvailable(out uint pcubMsgSize, int nChannel = 0)
        {
            if (SteamClient.Channel(nChannel).TryPeek(out SteamClient.Packet packet))
            {
                pcubMsgSize = (uint)packet.Data.Length;
                return true;
            }
            pcubMsgSize = 0;
            return false;
        }

        /// <summary>
        /// Takes the next packet of the channel; a buffer too small gets the first cubDest bytes.
        /// </summary>
        public static bool ReadP2PPacket(byte[] pubDest, uint cubDest, out uint pcubMsgSize, out CSteamID psteamIDRemote, int nChannel = 0)
        {
            if (pubDest == null || !SteamClient.Channel(nChannel).TryDequeue(out SteamClient.Packet packet))
            {
                pcubMsgSize = 0;
                psteamIDRemote = CSteamID.Nil;
                return false;
            }
            int copy = (int)Math.Min(Math.Min(cubDest, (uint)pubDest.Length), (uint)packet.Data.Length);
            Buffer.BlockCopy(packet.Data, 0, pubDest, 0, copy);
            pcubMsgSize = (uint)packet.Data.Length;
            psteamIDRemote = new CSteamID(packet.From);
            return true;
        }
    }
}
