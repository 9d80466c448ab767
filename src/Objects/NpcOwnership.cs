/*
 * Keeps the newest ownership sequence number per poolee id. Next issues the following number for a
 * local change, and Accept takes an incoming number only if it equals or is ahead of the stored
 * one in 16-bit wraparound order.
 */
using System.Collections.Generic;

namespace Entanglement.Objects
{
    //a sequence number per poolee for its ownership. a newer number wins, also across the wrap.
    public static class NpcOwnership
    {
        static readonly Dictionary<ushort, ushort> seqs = new Dictionary<ushort, ushort>();

        public static void Clear()
        {
            seqs.Clear();
        }

        public static ushort Current(ushort id)
        {
            ushort seq;
            if (!seqs.TryGetValue(id, out seq)) return 0;
            return seq;
        }

        //0 means "none yet", so it is skipped
        public static ushort Next(ushort id)
        {
            ushort seq = (ushort)(Current(id) + 1);
            // e.g. after 65535 the next is 1
            if (seq == 0) seq = 1;
            seqs[id] = seq;
            return seq;
        }

        public static bool Accept(ushort id, ushort seq)
        {
            ushort current;
            // no stored number, or 0, accepts anything
            if (!seqs.TryGetValue(id, out current) || current == 0)
            {
                seqs[id] = seq;
                return true;
            }
            if (seq == current) return true;

            // e.g. current 65535, seq 2 gives (short)3, accepted; seq 65000 gives -535, rejected
            if ((short)(seq - current) > 0)
            {
                seqs[id] = seq;
                return true;
            }
            return false;
        }
    }
}
