/*
 * Seven byte-backed transfer categories numbered 0 to 6 by position, so inserting a member shifts
 * every later value.
 */
using Entanglement.Network;
using Steamworks;
using System.IO.Compression;

namespace Entanglement.Sync
{
    public enum FileTransferCategory : byte
    {
        CustomItem,
        Playermodel,
        Custom1,
        Custom2,
        Custom3,
        Custom4,
        CustomMap
    }
}
