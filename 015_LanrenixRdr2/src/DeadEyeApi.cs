/*
 * Restores the Dead Eye meter through a native call, but only for a non-negative player with
 * amount -1 and p2 false; other arguments throw.
 */
using System;

namespace Lanrenix.Rdr2
{
    internal static class DeadEyeApi
    {
        private const ulong DeadEyeMeterHash = 2123364189607579280ul;

        internal static void Restore(int player, int amount, bool p2)
        {
            if (player < 0 || amount != -1 || p2) throw new ArgumentException("Nur der dokumentierte Dead-Eye-Restore ist freigegeben.");
            RDR2.Native.Function.Call(DeadEyeMeterHash, player, amount, p2);
        }
    }
}
