/*
 * Lists three server visibility levels stored as a byte, implicitly Private 0, FriendsOnly 1,
 * Public 2.
 */
using Entanglement.Data;
using Entanglement.Discord;
using System.Net.Sockets;

namespace Entanglement.Network
{
    public enum ServerVisibility : byte
    {
        Private,
        FriendsOnly,
        Public
    }
}
