/*
 * Lets the mayor probe read the site view at t's X and Z while counting each read, and build a
 * view-kind result for that same site carrying a chosen outcome.
 */
using System.Collections.Generic;

namespace Belnozo.Core;

public static partial class OnlineMayorSelfTest
{
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct ReplyLog
    {
        public HashSet<uint> replied;
    }

    private sealed partial class MayorAskProbe
    {
        internal MayorSiteView ViewSite()
        {
            // Incremented before ViewOf runs, so a read that throws is still counted.
            asked++;
            return t.Host.ViewOf(t.X, t.Z);
        }

        internal MayorResult ReplyWith(Belnozo.Online.MayorWireOutcome outcome)
        {
            var reply = new Belnozo.Online.MayorReply();
            reply.Kind = Belnozo.Online.MayorAskKind.View;
            reply.SiteX = t.X;
            reply.SiteZ = t.Z;
            reply.Outcome = outcome;
            return reply.ToResult();
        }
    }
}
