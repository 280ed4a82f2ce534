using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.Items;
using Belnozo.Online;
using LiteNetLib.Utils;

namespace Belnozo.Core;

public static partial class OnlineBenchesSelfTest
{
    /// <summary>The client's side of the benches: its requests numbered and framed, a remote order that leaves the screen's session
    /// as it was, and the workshops asked of the server rather than worked at home.</summary>
    private static int SessionChecks() =>
        Check("the client numbers its bench requests, frames them under the bench ids and queues the answers it hears", Leaves)
        + Check("another player's orders, good and faulting, leave a player's open bench session with its ledger, player, bench and bill",
            RemoteOrderLeavesScreenSession)
        + Check("online, a client asks at the bench it stands at, the server does the work, and the client's own source never applies the answer itself",
            RoutesTheWorkshopsToTheServer);

    /// <summary>Every material a smith holds, counted together.</summary>
    private static int Held(Player smith) => Enum.GetValues<ForgeMaterial>().Sum(m => smith.MaterialCount(m));

    /// <summary>A session joined with no connection, whose sends are caught in <paramref name="sent"/>.</summary>
    private static OnlineSession Joined(List<byte[]> sent)
    {
        var session = new OnlineSession(new OnlineSignIn("127.0.0.1", 1, "token", "tester"), new RemotePlayers(), null);
        session.JoinForChecks();
        session.SentForChecks = sent.Add;
        return session;
    }

    /// <summary>An answer as the wire hands it: the same bytes, read by the session's own dispatcher.</summary>
    private static void Hear(OnlineSession session, Action<NetDataWriter> write)
    {
        NetDataWriter buffer = new();
        write(buffer);
        session.ReceiveForChecks(new NetDataReader(buffer));
    }

    /// <summary>Notes in <paramref name="missing"/> when <paramref name="first"/> is not found in <paramref name="text"/> before
    /// <paramref name="second"/>.</summary>
    private static void MustPrecede(string where, string text, string first, string second, List<string> missing)
    {
        int a = text.IndexOf(first, StringComparison.Ordinal);
        int b = text.IndexOf(second, StringComparison.Ordinal);
        if (a < 0 || b < 0 || a > b) missing.Add($"{where}: \"{first}\" does not come before \"{second}\"");
    }
}
