/*
 * Sends homestead asks numbered by Asked() and counts both asks and results. Results queue up to
 * HomesteadQueueMax, dropping the oldest, while ledger and content words go straight to Ledger.
 */
using LiteNetLib.Utils;

namespace Belnozo.Online;

public sealed partial class OnlineSession
{
    // Homesteads

    public const int HomesteadQueueMax = 64;

    public int HomesteadAsksSent { get; private set; }
    public int HomesteadWordsHeard { get; private set; }

    public uint SendHomestead(HsAsk ask)
    {
        // Returns 0, with no number taken, when not joined.
        if (Now != Phase.Joined) return 0;
        ask.Seq = Asked();
        HomesteadAsksSent++;
        SendControl(w => ask.Write(w));
        return ask.Seq;
    }

    private void HearHomesteads(Msg msg, NetDataReader r)
    {
        if (msg == HsMsg.Result)
        {
            HomesteadWordsHeard++;
            HomesteadResults.Enqueue(HsResult.Read(r));
            while (HomesteadResults.Count > HomesteadQueueMax) HomesteadResults.Dequeue();
        }
        else if (msg == HsMsg.Ledger)
        {
            Ledger.Take(HsLedger.Read(r));
        }
        else if (msg == HsMsg.Content)
        {
            Ledger.TakeContent(HsContent.Read(r));
        }
    }
}
