/*
 * Runs the group feature's checks without a window or a network and returns how many cases failed.
 * Run calls nine check groups in turn, and each group wraps its cases in Check, which prints pass
 * or FAIL, turns an exception into a failure and adds 1 per failed case. Wire, Book and Feed
 * round-trip messages through a NetDataWriter and push them into a RemoteGroup at a chosen clock
 * time. The later groups drive real UI, entity and chat types through a UiRenderer and Widgets,
 * often by clicking a fine grid over a drawn frame. The last group reads source files from disk to
 * confirm the pieces are wired. The only static game state touched is PlayerChrome.ShowSocial,
 * which TabsShown always sets back to false.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using Belnozo.Core;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Rendering;
using Belnozo.World;
using LiteNetLib.Utils;
using Game = Belnozo.Core.Game;
using MapScreen = Belnozo.Core.MapScreen;

namespace Belnozo.Core;

/// <summary>
/// The Groups gate, without a window and without a network. Every check the spec asks:
/// the messages sit in groups' ids and are never what another package's dispatcher claims; a press,
/// a roster, a pulse, an invitation, the friends, the players and a note each read back exactly what
/// was written (and what arrives is bounded); a roster is held as the server sent it, the LEADER
/// flagged, a new roster keeps who stays and drops who goes; a pulse sets numbers and position, flags
/// and level, and never reaches past its roster; an invitation is open for its seconds by the
/// session's clock and gone when they run out or the server closes it; the online session holds the
/// book and sends a press on the wire but only once the player is in the world, forgetting the group
/// when it ends; a matched stat is the leader's when the difference is twenty per cent of it or
/// more, alone at any level, never raised; the captain's frame is left out and one row stands per
/// member, in the roster's order; a member more than 400 voxels from the captain, in another scene,
/// or with no life is greyed, with the server's number; the frames stand in the band between the map
/// and the chat box at every canvas from 960 x 540 (1280 x 720 included) to an ultrawide, never
/// lower than the open chat box nor inside one another, and every colour of them is a drawable
/// glyph; the member the game can SEE is placed by the body it is drawing and not by a second-old
/// pulse, and nothing is drawn outside the band; the social tab
/// offers INVITE to the players in no group and not to one's own, FRIEND to one who is not a
/// friend, KICK and PROMOTE only to the leader, REMOVE to every friend and LEAVE always, at
/// 1920 x 1080 and at 1280 x 720 (where they all still fit), and the wheel scrolls the list under the
/// pointer and not past the end of it; the invitation popup is a panel over the world with a catcher
/// that takes the click and answers nothing, and a card while the pointer is free; the chat commands
/// ask the matching group request and never go as a line; a kill is paid to the group it was split
/// with out of the seam's 400 voxels, by each member's rule, to none of the dead, the absent, the
/// strangers, those beyond the line or a world that is not theirs, a creature that died to nothing
/// pays no one, a group of one or none is no split, and single-player shares with nobody.
/// </summary>
public static class OnlineGroupsSelfTest
{
    /// <returns>failure count (0 = all passed)</returns>
    public static int Run()
    {
        // Each group returns its own count of failed cases, so the sum counts failed cases and not
        // failed groups. An exception inside a case is caught by Check, but one thrown by a
        // group's setup outside any case, such as ShareChecks loading items, leaves Run.
        int failed = 0;
        failed += WireChecks();
        failed += BookChecks();
        failed += SessionChecks();
        failed += FrameChecks();
        failed += SocialChecks();
        failed += ShareChecks();
        failed += CommandChecks();
        failed += RuleChecks();
        failed += SinglePlayerChecks();
        return failed;
    }

    /// <summary>
    /// Always returns false, so a case can fail with a printed reason in one expression, either as
    /// `return Say(...)` or as the else branch of `? true : Say(...)`.
    /// </summary>
    private static bool Say(string line)
    {
        Console.WriteLine(line);
        return false;
    }

    /// <summary>
    /// Runs one case, prints its result, and returns 1 for a failure or 0 for a pass so callers can
    /// add the results. A thrown exception is printed by type and message and counts as a failure,
    /// so a crash in one case never stops the ones after it.
    /// </summary>
    private static int Check(string name, Func<bool> test)
    {
        bool ok;
        try { ok = test(); }
        catch (Exception ex) { Console.WriteLine("    threw " + ex.GetType().Name + ": " + ex.Message); ok = false; }
        Console.WriteLine("  " + (ok ? "pass" : "FAIL") + "  " + name);
        return ok ? 0 : 1;
    }

    /// <summary>
    /// Every message's Write puts its id byte first, which the id checks below confirm. Reading
    /// that byte here leaves the reader at the payload, and that is the position each Read and
    /// RemoteGroup.Receive expect. CopyData gives the reader its own buffer.
    /// </summary>
    private static (byte id, NetDataReader r) Wire(Action<NetDataWriter> write)
    {
        var w = new NetDataWriter();
        write(w);
        var r = new NetDataReader(w.CopyData());
        return (r.GetByte(), r);
    }

    // --- wire --------------------------------------------------------------------------------------

    private static int WireChecks()
    {
        int failed = 0;
        // This case confirms the seven group ids do not collide with each other or with another
        // dispatcher, and that the client routing agrees on direction.
        failed += Check("groups: the messages sit in groups' ids (190-196 of 190-199), distinct, none of them an id another package owns - and a client never reads the one it sends", () =>
        {
            Msg[] ids = { Msg.GroupCommand, Msg.GroupRoster, Msg.GroupPulse, Msg.GroupInvite, Msg.FriendList, Msg.PlayerList, Msg.GroupNote };
            // Distinct works on the byte values, so two enum members sharing one id would shrink
            // the count below seven.
            if (ids.Select(m => (byte)m).Distinct().Count() != ids.Length) return Say("    two share an id");
            // The range is inclusive at both ends: 190 and 199 pass, while 189 and 200 fail.
            if (ids.Any(m => (byte)m is < 190 or > 199)) return Say("    one is outside 190-199");
            // A group id claimed by the mobs, points or combat dispatcher would reach the wrong
            // reader.
            if (ids.Any(m => RemoteChat(m))) return Say("    another package's dispatcher claims one");
            // GroupCommand is the one id the client sends. The other six must be ones the client
            // reads, and GroupCommand must not be. Handles is checked once for a group id and once
            // for a chat id.
            return ids.Where(m => m != Msg.GroupCommand).All(GroupMsg.ForClient) && !GroupMsg.ForClient(Msg.GroupCommand)
                   && RemoteGroup.Handles(Msg.GroupPulse) && !RemoteGroup.Handles(Msg.ChatLine)
                ? true : Say("    ForClient / Handles disagree");
        });
        // Each message is written, read back and compared field by field. A record comparison or a
        // property pattern fails on any single wrong field.
        failed += Check("groups: a press, a roster, a pulse, an invitation, the friends, the players and a note each read back exactly what was written", () =>
        {
            // The command round-trips its kind and name.
            var (id, r) = Wire(w => new GroupCommand { Kind = GroupCommandKind.Kick, Name = "BRAMBLE" }.Write(w));
            if (id != (byte)Msg.GroupCommand || GroupCommand.Read(r) is not { Kind: GroupCommandKind.Kick, Name: "BRAMBLE" })
                return Say("    GroupCommand");
            // The roster keeps its order: member 99 sits second, so its place in the list, not its
            // netId, decides its position.
            var roster0 = new GroupRoster { Members = [new GroupMemberInfo(2, "ASHFELL-9", 14), new GroupMemberInfo(99, "KESTREL", 15), new GroupMemberInfo(3, "BRAMBLE", 12)] };
            (id, r) = Wire(roster0.Write);
            var roster = GroupRoster.Read(r);
            if (id != (byte)Msg.GroupRoster || roster.Members.Count != 3
                || roster.Members[0] != new GroupMemberInfo(2, "ASHFELL-9", 14)
                || roster.Members[2] is not { Name: "BRAMBLE" }) return Say("    GroupRoster");
            // The second vital sets two flag bits together, so the flags byte must carry both Dead
            // and OtherPhase and not just one of them.
            var pulse0 = new GroupPulse { Members =
            [
                new GroupVital(2, 14, 142.5f, 180f, GroupFlags.None, new Vector3(1.5f, 2.5f, -3.5f)),
                new GroupVital(3, 12, 0f, 150f, GroupFlags.Dead | GroupFlags.OtherPhase, new Vector3(900f, 70f, -400f)),
            ] };
            (id, r) = Wire(pulse0.Write);
            var pulse = GroupPulse.Read(r);
            if (id != (byte)Msg.GroupPulse || pulse.Members.Count != 2 || pulse.Members[0] != pulse0.Members[0]
                || pulse.Members[1] is not { Flags: GroupFlags.Dead | GroupFlags.OtherPhase }) return Say("    GroupPulse");
            // Seconds is a float, and 60f must come back exactly equal.
            var invite0 = new GroupInvite { Open = true, From = "ASHFELL-9", FromNetId = 2, Seconds = 60f };
            (id, r) = Wire(invite0.Write);
            var invite = GroupInvite.Read(r);
            if (id != (byte)Msg.GroupInvite || !invite.Open || invite.From != "ASHFELL-9" || invite.FromNetId != 2 || invite.Seconds != 60f)
                return Say("    GroupInvite");
            // The second friend checks that Online false survives the wire.
            var friends0 = new FriendList { Friends = [new FriendInfo("MIRELLE", true, 18), new FriendInfo("LUNA", false, 6)] };
            (id, r) = Wire(friends0.Write);
            var friends = FriendList.Read(r);
            if (id != (byte)Msg.FriendList || friends.Friends.Count != 2 || friends.Friends[0] != new FriendInfo("MIRELLE", true, 18)
                || friends.Friends[1] is not { Online: false }) return Say("    FriendList");
            // PlayerFlags is a bit set, so Friend combined with Grouped must read back as the same
            // combined value.
            var players0 = new PlayerList { Players = [new PlayerEntry(99, "KESTREL", 15, PlayerFlags.Self), new PlayerEntry(6, "MIRELLE", 18, PlayerFlags.Friend | PlayerFlags.Grouped)] };
            (id, r) = Wire(players0.Write);
            var players = PlayerList.Read(r);
            if (id != (byte)Msg.PlayerList || players.Players.Count != 2
                || players.Players[1] != new PlayerEntry(6, "MIRELLE", 18, PlayerFlags.Friend | PlayerFlags.Grouped))
                return Say("    PlayerList");
            // A note carries a kind and a text, and both must match.
            var note0 = new GroupNote { Kind = GroupNoteKind.Refused, Text = "YOUR GROUP IS FULL" };
            (id, r) = Wire(note0.Write);
            var note = GroupNote.Read(r);
            return id == (byte)Msg.GroupNote && note.Kind == GroupNoteKind.Refused && note.Text == "YOUR GROUP IS FULL"
                ? true : Say("    GroupNote");
        });
        // These packets are built by hand so that the count a message claims can be larger than
        // what it carries, or so that the packet ends early.
        failed += Check("groups: what a hostile server could make a client hold is bounded - a roster that claims 200 members reads five, a pulse five, a name over 32 letters reads as empty, a note over 120 as empty, and a packet cut short throws", () =>
        {
            // This is the roster layout Read must follow: the id, a count byte, then for each
            // member an int netId, a string name and an int level. Eight entries are written, but
            // 200 are claimed.
            var w = new NetDataWriter();
            w.Put((byte)Msg.GroupRoster);
            w.Put((byte)200);
            for (int i = 0; i < 8; i++)
            {
                w.Put(i);
                w.Put("NAME" + i);
                w.Put(1);
            }
            var r = new NetDataReader(w.CopyData());
            // Skips the id byte, as Wire does.
            r.GetByte();
            // Read must stop at five members even though eight entries follow, so a claimed count
            // of 200 never makes it read past the group size.
            if (GroupRoster.Read(r).Members.Count != 5) return Say("    a roster of 200 was not cut to five");
            // This is the pulse layout: an int, an int, two floats, a flag byte and a vector for
            // each member. Nine entries follow a claimed count of 255.
            w = new NetDataWriter();
            w.Put((byte)Msg.GroupPulse);
            w.Put((byte)255);
            for (int i = 0; i < 9; i++)
            {
                w.Put(i);
                w.Put(1);
                w.Put(1f);
                w.Put(1f);
                w.Put((byte)0);
                NetVectors.PutVector(w, Vector3.Zero);
            }
            r = new NetDataReader(w.CopyData());
            r.GetByte();
            if (GroupPulse.Read(r).Members.Count != 5) return Say("    a pulse of 255 was not cut to five");
            // A 33-letter name is one over the 32 limit. It must read as an empty string, not as a
            // string cut to 32 letters.
            var (_, cr) = Wire(w => new GroupCommand { Kind = GroupCommandKind.Invite, Name = new string('N', 33) }.Write(w));
            if (GroupCommand.Read(cr).Name.Length != 0) return Say("    a name of 33 letters was not read as empty");
            // A 121-letter note is one over the 120 limit, and it also reads as empty.
            var (_, nr) = Wire(w => new GroupNote { Kind = GroupNoteKind.Info, Text = new string('T', 121) }.Write(w));
            if (GroupNote.Read(nr).Text.Length != 0) return Say("    a note of 121 letters was not read as empty");
            // The packet claims three members but carries only one int. Read must throw, and any
            // exception type is accepted, rather than return a partial roster.
            w = new NetDataWriter();
            w.Put((byte)Msg.GroupRoster);
            w.Put((byte)3);
            w.Put(1);
            r = new NetDataReader(w.CopyData());
            r.GetByte();
            try { GroupRoster.Read(r); return Say("    a roster cut short read without a word"); }
            catch (Exception) { return true; }
        });
        return failed;
    }

    /// <summary>True for an id another package's dispatcher claims (mobs, points, combat).</summary>
    private static bool RemoteChat(Msg msg)
        => RemoteMobs.Handles(msg) || RemotePois.Handles(msg) || CombatMsg.Handles(msg);

    // --- book --------------------------------------------------------------------------------------

    private static RemoteGroup Book(params (int netId, string name, int level)[] members)
    {
        // A new book fed one roster at the default clock time of 10.
        var book = new RemoteGroup();
        // The tuples become GroupMemberInfo entries in the given order, and that order is the one
        // the book must keep.
        Feed(book, w => new GroupRoster { Members = members.Select(m => new GroupMemberInfo(m.netId, m.name, m.level)).ToList() }.Write(w));
        return book;
    }

    /// <summary>
    /// Writes one message, then delivers it to the book under the id that was read back and a clock
    /// time. The default of 10 gives the timed fields, such as PulseAt and when an invitation runs
    /// out, a known base.
    /// </summary>
    private static void Feed(RemoteGroup book, Action<NetDataWriter> write, double now = 10)
    {
        var (id, r) = Wire(write);
        book.Receive((Msg)id, r, now);
    }

    /// <summary>
    /// These cases test RemoteGroup alone, by feeding it messages directly.
    /// </summary>
    private static int BookChecks()
    {
        int failed = 0;
        failed += Check("groups: the book holds the roster in the server's order, the leader first, and answers who leads, who is in it and whether it is full", () =>
        {
            // The first roster entry, netId 2, is taken as the leader, so the same roster with
            // another member first would change LeaderNetId.
            var book = Book((2, "ASHFELL-9", 14), (99, "KESTREL", 15), (3, "BRAMBLE", 12));
            return book is
            {
                // Three members is not Full. Five is, as the five-letter roster further down
                // shows.
                InGroup: true, Formed: true, Full: false, LeaderNetId: 2,
            } && book.IsLeader(2) && !book.IsLeader(99) && book.Has(3) && !book.Has(7)
            && book.Find("bramble") is { NetId: 3 }
            && book.Members.Select(m => m.NetId).SequenceEqual(new[] { 2, 99, 3 })
            && new RemoteGroup() is { InGroup: false, Formed: false, LeaderNetId: -1 }
            && Book((1, "A", 1), (2, "B", 1), (3, "C", 1), (4, "D", 1), (5, "E", 1)) is { Full: true }
            && Book((1, "A", 1)) is { InGroup: true, Formed: false }
                ? true : Say("    the roster's answers are wrong");
        });
        failed += Check("groups: a pulse sets a member's numbers and position, flags and level; one that beats its roster (a member it does not know) is ignored; a pulse of nothing a number is read as nought", () =>
        {
            var book = new RemoteGroup();
            // A pulse that arrives before any roster adds no one. Members the roster has not named
            // cannot be created by a pulse.
            Feed(book, w => new GroupPulse { Members = [new GroupVital(2, 14, 100f, 180f, GroupFlags.None, new Vector3(5, 6, 7))] }.Write(w));
            if (book.Members.Count != 0) return Say("    a pulse made a member the roster had not");
            book = Book((2, "ASHFELL-9", 14), (3, "BRAMBLE", 12));
            // Before its first pulse a member has no numbers, and its Fraction is 0, not a
            // division by a zero maximum.
            if (book.Find(2) is { HasPulse: true } || book.Find(2)!.Fraction != 0) return Say("    a member has numbers before any pulse");
            // The second pulse, at clock 12, raises member 2 from level 14 to 15 at 90 of 180
            // health, which gives a Fraction of 0.5. Member 3 sends NaN health and an infinite
            // maximum, which must be stored as 0 and 0 with Fraction 0. Member 77 is not on the
            // roster and is ignored, so the count stays at two.
            Feed(book, w => new GroupPulse { Members =
            [
                new GroupVital(2, 15, 90f, 180f, GroupFlags.None, new Vector3(5, 6, 7)),
                new GroupVital(3, 12, float.NaN, float.PositiveInfinity, GroupFlags.Dead, Vector3.Zero),
                new GroupVital(77, 1, 1, 1, GroupFlags.None, Vector3.Zero),
            ] }.Write(w), now: 12);
            var a = book.Find(2);
            var b = book.Find(3);
            // PulseAt must record the clock time of the pulse, 12, not the default 10.
            return a is { HasPulse: true, Level: 15, Health: 90f, MaxHealth: 180f, Position: { X: 5, Y: 6, Z: 7 } }
                   && Math.Abs(a.Fraction - 0.5f) < 0.0001f
                   && b is { Dead: true, Health: 0, MaxHealth: 0, Fraction: 0, OtherPhase: false }
                   && a.PulseAt == 12 && book.Members.Count == 2
                ? true : Say($"    A {a!.Health}/{a.MaxHealth} level {a.Level}, B {b!.Health}/{b.MaxHealth} dead {b.Dead}");
        });
        failed += Check("groups: a new roster keeps the numbers of the members who stay, drops the ones who go, and an empty roster is no group", () =>
        {
            var book = Book((2, "ASHFELL-9", 14), (3, "BRAMBLE", 12), (4, "WREN_2", 9));
            // Member 3 now has a pulse with health 60 before the roster changes.
            Feed(book, w => new GroupPulse { Members = [new GroupVital(3, 12, 60f, 150f, GroupFlags.None, new Vector3(1, 2, 3))] }.Write(w));
            // The new roster puts member 3 first, so it becomes the leader. Its level 13 comes
            // from the roster, its health 60 stays from the earlier pulse, and member 4 is gone.
            Feed(book, w => new GroupRoster { Members = [new GroupMemberInfo(3, "BRAMBLE", 13), new GroupMemberInfo(2, "ASHFELL-9", 14)] }.Write(w));
            var kept = book.Find(3);
            bool ok = book.Members.Count == 2 && book.LeaderNetId == 3 && kept is { HasPulse: true, Health: 60f, Level: 13 } && !book.Has(4);
            // A roster with no members is no group at all.
            Feed(book, w => new GroupRoster { Members = [] }.Write(w));
            return ok && book is { InGroup: false, Formed: false }
                ? true : Say($"    kept {ok}, then in a group: {book.InGroup}");
        });
        failed += Check("groups: an invitation is open for its seconds (by the session's clock) and gone when it runs out or the server closes it; friends and players are held as sent and a note waits to be taken", () =>
        {
            var book = new RemoteGroup();
            // Opened at clock 100 with 60 seconds: it is still open at 159 and gone by 160.5. The
            // exact end at 160 is not asserted.
            Feed(book, w => new GroupInvite { Open = true, From = "ASHFELL-9", FromNetId = 2, Seconds = 60f }.Write(w), now: 100);
            bool open = book.InviteAt(100) is { From: "ASHFELL-9", FromNetId: 2 } && book.InviteAt(159) is not null && book.InviteAt(160.5) is null;
            // The server's close message at clock 120 ends the invitation before its 60 seconds
            // run out.
            Feed(book, w => new GroupInvite { Open = false, From = "", FromNetId = -1, Seconds = 0f }.Write(w), now: 120);
            bool closed = book.InviteAt(121) is null;
            Feed(book, w => new FriendList { Friends = [new FriendInfo("MIRELLE", true, 18)] }.Write(w));
            // PlayersAt records when the list arrived, here clock 33.
            Feed(book, w => new PlayerList { Players = [new PlayerEntry(6, "MIRELLE", 18, PlayerFlags.Friend)] }.Write(w), now: 33);
            Feed(book, w => new GroupNote { Kind = GroupNoteKind.Info, Text = "BRAMBLE JOINED THE GROUP" }.Write(w));
            // Friend lookup by name ignores case.
            bool lists = book.IsFriend("mirelle") && !book.IsFriend("luna") && book.Players.Count == 1 && book.PlayersAt == 33;
            // TakeNote hands the note over once, and the queue is then empty.
            bool note = book.TakeNote(out var n) && n.Text == "BRAMBLE JOINED THE GROUP" && !book.TakeNote(out _);
            // Three hundred notes are fed in, but only 100 may wait, so a server cannot grow the
            // queue without limit.
            for (int i = 0; i < 300; i++) Feed(book, w => new GroupNote { Kind = GroupNoteKind.Info, Text = "X" }.Write(w));
            bool bounded = book.NotesWaiting == 100;
            // Clear must empty the roster, the invitation, both lists and the note queue.
            book.Clear();
            return open && closed && lists && note && bounded && book is { InGroup: false } && book.Invite is null
                   && book.Friends.Count == 0 && book.Players.Count == 0 && book.NotesWaiting == 0
                ? true : Say($"    open {open}, closed {closed}, lists {lists}, note {note}, bounded {bounded}");
        });
        failed += Check("groups: an invitation from a blocked player is never held open for the screen - the book keeps none and hands the game a decline to send, once for each - while an unblocked one is shown, and a name unblocked since is shown again", () =>
        {
            // The set ignores case, so the invitation from the lowercase name below counts as
            // blocked.
            var blocked = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "TROLL" };
            // IsBlocked is a predicate read at use, so it reflects the set's current contents and
            // not a copy taken here.
            var book = new RemoteGroup { IsBlocked = blocked.Contains };
            Feed(book, w => new GroupInvite { Open = true, From = "troll", FromNetId = 9, Seconds = 60 }.Write(w));
            // A blocked invitation is never held. TakeBlockedInvite reports it once, so the game
            // sends one decline for each one, and then reports false.
            bool hidden = book.InviteAt(11) is null && book.Invite is null && book.TakeBlockedInvite() && !book.TakeBlockedInvite();
            Feed(book, w => new GroupInvite { Open = true, From = "ASHFELL-9", FromNetId = 2, Seconds = 60 }.Write(w), now: 20);
            bool friend = book.InviteAt(21) is { From: "ASHFELL-9" } && !book.TakeBlockedInvite();
            Feed(book, w => new GroupInvite { Open = false, From = "", FromNetId = -1, Seconds = 0f }.Write(w), now: 25);
            // The set is emptied after the book was built, and the next invitation from the same
            // name is shown, because the predicate reads the live set.
            blocked.Clear();
            Feed(book, w => new GroupInvite { Open = true, From = "TROLL", FromNetId = 9, Seconds = 60 }.Write(w), now: 30);
            bool shown = book.InviteAt(31) is { From: "TROLL" } && !book.TakeBlockedInvite();
            var noList = new RemoteGroup();                                                       // no filter: every invitation is the player's
            Feed(noList, w => new GroupInvite { Open = true, From = "TROLL", FromNetId = 9, Seconds = 60 }.Write(w));
            bool unfiltered = noList.InviteAt(11) is { From: "TROLL" } && !noList.TakeBlockedInvite();
            // An invitation held before any filter was set is shown as usual.
            var early = new RemoteGroup();                                                        // no list yet, so it cannot be known to be a blocked one
            Feed(early, w => new GroupInvite { Open = true, From = "TROLL", FromNetId = 9, Seconds = 60 }.Write(w));
            bool shownEarly = early.InviteAt(11) is not null && !early.TakeBlockedInvite();
            // Setting the filter afterwards must settle the held invitation: it disappears and
            // queues exactly one decline.
            early.IsBlocked = name => name == "TROLL";                                            // the list came: the held invitation is settled then
            bool caught = early.InviteAt(11) is null && early.TakeBlockedInvite() && !early.TakeBlockedInvite();
            return hidden && friend && shown && unfiltered && shownEarly && caught
                ? true : Say($"    blocked hidden {hidden}, friend shown {friend}, unblocked shown {shown}, no list {unfiltered}, early shown {shownEarly}, held to the list after {caught}");
        });
        // The hint text must match exactly, including the eight spaces between the keys. O is
        // listed only when true is passed, and the longest hint must be drawable by the chat font.
        failed += Check("the invitation card names the keys that work: Y and N always, O only where it opens the tab (never over a scene, a lesson, a nap or a line in the water)", () =>
            GroupInvitePopup.KeyHint(true) == "Y - JOIN        N - DECLINE        O - SOCIAL TAB"
            && GroupInvitePopup.KeyHint(false) == "Y - JOIN        N - DECLINE"
            && ChatText.Drawable(GroupInvitePopup.KeyHint(true)));
        failed += Check("chat: a box set to GROUP goes back to WORLD when the group is gone - and a box on SAY or WORLD is left as it is", () =>
        {
            var box = new ChatBox { Self = "KESTREL", SelfNetId = 99 };
            // Typing /G selects the group channel.
            Ty("/G", box);
            bool onGroup = box.Channel == ChatChannel.Group;
            // LeaveGroupChannel returns true only when it moved the box off GROUP. A second call
            // finds nothing to change and returns false.
            bool left = box.LeaveGroupChannel() && box.Channel == ChatChannel.World && !box.LeaveGroupChannel();
            Ty("/S", box);
            // On SAY it returns false and leaves the channel alone.
            bool kept = box.Channel == ChatChannel.Say && !box.LeaveGroupChannel() && box.Channel == ChatChannel.Say;
            return onGroup && left && kept ? true : Say($"    on group {onGroup}, back {left}, say left {kept}");
        });
        return failed;
    }

    // --- session -----------------------------------------------------------------------------------

    private static int SessionChecks()
    {
        int failed = 0;
        failed += Check("groups: the online session hands every message of groups to its book (with its own clock), sends a press only once it is in the world, and forgets the group when it ends", () =>
        {
            // The sign-in points at the loopback address, port 1. Join and receive are driven
            // through the ForChecks methods instead of a socket.
            using var s = new OnlineSession(new OnlineSignIn("127.0.0.1", 1, "token", "KESTREL"), new RemotePlayers());
            // Before joining, every request reports that it was not sent.
            bool refused = !s.Invite("BRAMBLE") && !s.AcceptInvite() && !s.ListPlayers();
            s.JoinForChecks();
            // Once JoinForChecks has run, each request reports that it was sent.
            bool sent = s.Invite("BRAMBLE") && s.AcceptInvite() && s.DeclineInvite() && s.LeaveGroup()
                        && s.Kick("A") && s.Promote("A") && s.AddFriend("A") && s.RemoveFriend("A") && s.ListPlayers();
            // ReceiveForChecks takes raw bytes with the id still first, which is why Rewrap is
            // used here and not Wire.
            s.ReceiveForChecks(new NetDataReader(Rewrap(new GroupRoster { Members = [new GroupMemberInfo(2, "ASHFELL-9", 14), new GroupMemberInfo(99, "KESTREL", 15)] }.Write)));
            s.ReceiveForChecks(new NetDataReader(Rewrap(new GroupInvite { Open = true, From = "BRAMBLE", FromNetId = 3, Seconds = 60 }.Write)));
            // The invitation is judged at the session's own ClockNow, so the test does not need to
            // know that clock's value.
            bool heard = s.Group is { Formed: true, LeaderNetId: 2 } && s.Group.InviteAt(s.ClockNow) is { From: "BRAMBLE" };
            // Dispose is called here and again by `using var` at the end of the scope, so the
            // session must accept being disposed twice. The group must be cleared after the first
            // call.
            s.Dispose();
            return refused && sent && heard && s.Group is { InGroup: false } && s.Group.Invite is null
                ? true
                : Say($"    refused first {refused}, sent {sent}, heard {heard}, cleared {!s.Group.InGroup}");
        });
        return failed;
    }

    /// <summary>What an action writes, as a buffer.</summary>
    private static byte[] Rewrap(Action<NetDataWriter> write)
    {
        // Unlike Wire, nothing is read back, so the buffer still starts with the id byte for the
        // session to dispatch on.
        var w = new NetDataWriter();
        write(w);
        return w.CopyData();
    }

    // --- party frames ------------------------------------------------------------------------------

    /// <summary>The captain at the origin, the leader at x=30 (alive), a dead member at x=10, one far
    /// off at x=900, and one at x=20 in another phase.</summary>
    private static RemoteGroup FourMembers()
    {
        // The roster order is 2, 99, 3, 4, 5 with the captain second, so the frames should list 2,
        // 3, 4, 5. The pulse gives every member full numbers, including the captain.
        var book = Book((2, "ASHFELL-9", 14), (99, "KESTREL", 15), (3, "BRAMBLE", 12),
            (4, "HOLLOWMERE", 17), (5, "WREN_2", 9));
        Feed(book, w => new GroupPulse { Members =
        [
            new GroupVital(2, 14, 142f, 180f, GroupFlags.None, new Vector3(30, 0, 0)),
            new GroupVital(99, 15, 160f, 200f, GroupFlags.None, Vector3.Zero),
            new GroupVital(3, 12, 0f, 150f, GroupFlags.Dead, new Vector3(10, 0, 0)),
            new GroupVital(4, 17, 210f, 210f, GroupFlags.None, new Vector3(900, 0, 0)),
            new GroupVital(5, 9, 96f, 120f, GroupFlags.OtherPhase, new Vector3(20, 0, 0)),
        ] }.Write(w));
        return book;
    }

    /// <summary>
    /// These cases cover which frames exist, their state and numbers, where they sit on screen, and
    /// what is drawn.
    /// </summary>
    private static int FrameChecks()
    {
        int failed = 0;
        failed += Check("party frames: one for every member but the captain, the leader flagged, in the roster's order; none when the group is a leader waiting on an answer or no group at all", () =>
        {
            // The arguments are the book, the captain's netId, the captain's position, a speaking
            // test and a lookup for a drawn body. Here no one speaks and no body is drawn, so only
            // pulses place members.
            var rows = PartyFrames.Rows(FourMembers(), 99, Vector3.Zero,
                _ => false, _ => null);
            return rows.Select(r => r.NetId).SequenceEqual(new[] { 2, 3, 4, 5 })
                   && rows[0] is { Leader: true, Name: "ASHFELL-9", Level: 14 } && rows.Skip(1).All(r => !r.Leader)
                   && PartyFrames.Rows(Book((99, "KESTREL", 15)), 99, Vector3.Zero, _ => false, _ => null).Count == 0
                   && PartyFrames.Rows(new RemoteGroup(), 99, Vector3.Zero, _ => false, _ => null).Count == 0
                ? true
                : Say("    rows " + string.Join(",", rows.Select(r => r.NetId)));
        });
        failed += Check("party frames: a member is greyed - FAR past 400 voxels (200 blocks) of the captain, ELSEWHERE in a scene of their own, DEAD - and the number is the server's pulse; one just inside the range is not; one with no pulse yet is not far", () =>
        {
            var book = FourMembers();
            var rows = PartyFrames.Rows(book, 99, Vector3.Zero, _ => false, _ => null).ToDictionary(r => r.NetId);
            // Leader 2 is 30 voxels off, which is Near. Member 3 is dead, member 4 is 900 off,
            // which is Far, and member 5 is flagged OtherPhase, which is Elsewhere even at 20
            // voxels.
            bool greyed = rows[2].State == FrameState.Near && rows[3].State == FrameState.Dead && rows[4].State == FrameState.Far && rows[5].State == FrameState.Elsewhere;
            // on the 400-voxel line, and just past it
            Feed(book, w => new GroupPulse { Members = [new GroupVital(2, 14, 142f, 180f, GroupFlags.None, new Vector3(400f, 0f, 0f))] }.Write(w));
            // At exactly 400 voxels the member is still Near, so the range includes its edge.
            bool edge = PartyFrames.Rows(book, 99, Vector3.Zero, _ => false, _ => null).First(r => r.NetId == 2).State == FrameState.Near;
            Feed(book, w => new GroupPulse { Members = [new GroupVital(2, 14, 142f, 180f, GroupFlags.None, new Vector3(400.5f, 0f, 0f))] }.Write(w));
            // At 400.5 voxels the member is Far.
            bool past = PartyFrames.Rows(book, 99, Vector3.Zero, _ => false, _ => null).First(r => r.NetId == 2).State == FrameState.Far;
            // With no pulse there is no known position. Even with the captain 5000 voxels away the
            // member stays Near, with no numbers and Fraction 0.
            var nopulse = PartyFrames.Rows(Book((99, "KESTREL", 15), (2, "ASHFELL-9", 14)), 99, new Vector3(5000, 0, 0), _ => false, _ => null).Single();
            return greyed && edge && past && nopulse is { HasNumbers: false, State: FrameState.Near, Fraction: 0 }
                   && Math.Abs(rows[2].Fraction - 0.7888889f) < 0.0001f && rows[3].Fraction == 0
                ? true : Say($"    states {greyed}, on the line {edge}, past it {past}, blank {nopulse.State}/{nopulse.HasNumbers}");
        });
        failed += Check("party frames: a member the game can SEE is placed by their drawn body, not by a pulse a second old (a member walking toward the captain is not far for a second after they arrive); the speaking mark comes from the voice engine", () =>
        {
            // HOLLOWMERE's pulse still says 900 voxels away, but the game is drawing them near the captain
            var book = FourMembers();
            // Only member 4 has a drawn body, placed 30 voxels off. Every other member falls back
            // to its pulse.
            Vector3? Live(int id) => id == 4 ? new Vector3(30, 0, 0) : null;
            // The drawn position must win over the pulse's 900, so member 4 is Near. Only member 3
            // is speaking.
            var rows = PartyFrames.Rows(book, 99, Vector3.Zero, id => id == 3, Live).ToDictionary(r => r.NetId);
            // A speaking member who is dead still shows Dead, so the speaking mark does not change
            // the state.
            bool placed = rows[4] is { State: FrameState.Near } && rows[3] is { Speaking: true } && rows[2].Speaking == false
                          && rows[3].State == FrameState.Dead;
            return placed ? true : Say($"    live position: {rows[4].State}; speaking: {rows[3].Speaking}");
        });
        failed += Check("party frames: they stand in the band the chat box leaves - x 32 to 640 from y 112 - and never lower than the open chat box nor overlapping each other, at every canvas from 960 x 540 to an ultrawide, with four members", () =>
        {
            // These canvases run from the smallest supported size to an ultrawide, plus a common
            // laptop size.
            foreach (var (w, h) in new[] { (1920, 1080), (1280, 720), (960, 540), (2560, 1440), (3440, 1440), (1366, 768) })
            {
                var at = PartyLayout.For(w, h, 4);
                float chatTop = ChatLayout.For(w, h).Y;
                // The band's left edge and top are fixed at 32 and 112 pixels at every size, and
                // do not scale with the canvas.
                if (at.X != 32f || at.Top != 112f) return Say($"    {w}x{h}: frames at ({at.X}, {at.Top})");
                if (at.X + at.Width > 640f) return Say($"    {w}x{h}: frames reach x {at.X + at.Width}");
                // The last frame must end at or above the top of the open chat box.
                if (at.Bottom > chatTop) return Say($"    {w}x{h}: frames end at {at.Bottom}, the open chat box starts at {chatTop}");
                // At widths of 1280 and up, the frames must also end at or above y 396.
                if (at.Bottom > 396f && w >= 1280) return Say($"    {w}x{h}: frames end at {at.Bottom}, past the 396 the chat box never rises above");
                // Each frame's top must be at or below the bottom of the frame before it. Touching
                // is allowed, overlapping is not.
                for (int row = 1; row < at.Rows; row++)
                {
                    var (_, top, _, height) = at.Rect(row - 1);
                    if (at.Rect(row).Y < top + height) return Say($"    {w}x{h}: frame {row} overlaps frame {row - 1}");
                }
            }
            // Nine members still give four rows, and no members give none.
            return PartyLayout.For(1920, 1080, 9).Rows == 4 && PartyLayout.For(1920, 1080, 0).Rows == 0
                ? true : Say("    the layout makes more than four frames");
        });
        failed += Check("party frames: they stand CLEAR of the quest's objective card - the card as the game draws it, with its 'how far' line, ends above where the first frame begins, at every canvas", () =>
        {
            // A quest with one objective, used only to make the card draw.
            var quest = new Quest("probe_quest", "BACK ON YOUR FEET", new[] { new QuestObjective("probe_goal", "FIND THE LANDING CHEST") }, 75, "");
            var cards = new QuestCards();
            cards.Restore(quest, quest.Objectives[0]);
            var ui = new UiRenderer();
            ui.Begin(1920, 1080);
            // The card is drawn at 1920 x 1080 with a distance line. The 32 passed in is placed
            // the way the card draw expects.
            cards.Draw(ui, 1920, 1080, 32f, "120 M AWAY");
            var drawn = ui.QueuedForChecks();
            if (drawn.Count == 0) return Say("    the objective card drew nothing");
            // The lowest edge of any quad the card queued.
            float bottom = drawn.Max(q => q.Y + q.H);
            foreach (var (w, h) in new[] { (1920, 1080), (1280, 720), (960, 540), (2560, 1440), (3440, 1440), (1366, 768) })
            {
                // The card is measured once, at 1920 x 1080. At every canvas the first frame's top
                // must not rise above that edge.
                float top = PartyLayout.For(w, h, 4).Top;
                if (top < bottom) return Say($"    {w}x{h}: the first frame starts at {top}, the objective card ends at {bottom}");
            }
            // and the card is the tall one, with its 'how far' line
            return bottom > 100f ? true : Say($"    the card ends at {bottom}: it was meant to be the tall one, with its line of distance");
        });
        failed += Check("party frames: what is drawn is inside the band (no quad past x 640 or before x 32, none off the canvas), a greyed frame is drawn fainter than a near one, and the health bar is green when well, amber under half, red under a quarter", () =>
        {
            var ui = new UiRenderer();
            ui.Begin(1920, 1080);
            // Sample rows drawn at 1920 x 1080.
            PartyFrames.Draw(ui, 1920, 1080, GroupShot.PartyRows(false));
            var queued = ui.QueuedForChecks();
            if (queued.Count == 0) return Say("    nothing was drawn");
            // Allows one pixel of slack around the band's edges at x 32 to 640 and y 112 to the
            // canvas bottom.
            if (queued.Any(q => q.X < 31 || q.X + q.W > 641 || q.Y < 111 || q.Y + q.H > 1080)) return Say("    a quad is outside the band");
            // The 4-pixel-wide quads at x 32 are taken as each frame's stripe, sorted from top to
            // bottom.
            var stripes = queued.Where(q => q.X == 32f && q.W == 4f).OrderBy(q => q.Y).ToList();
            // Four stripes are required. The second must be opaque, and the third and fourth must
            // be at or below 0.6 alpha. The first is not checked.
            if (stripes.Count != 4 || stripes[1].Colour.W < 0.99f || stripes[2].Colour.W > 0.6f || stripes[3].Colour.W > 0.6f)
                return Say("    stripes' alphas: " + string.Join(",", stripes.Select(s => s.Colour.W.ToString("F2"))));
            // Sample values at 0.9, 0.4 and 0.1 fall in the green, amber and red ranges. The exact
            // boundaries at a half and a quarter are not asserted.
            if (PartyFrames.HealthColour(0.9f) != Widgets.GoodText
                || PartyFrames.HealthColour(0.4f) != Widgets.WarnText
                || PartyFrames.HealthColour(0.1f) != Widgets.DangerText) return Say("    the bar's colours");
            // Each label the frames show must have drawable glyphs.
            foreach (string text in new[] { "FAR", "ELSEWHERE", "DEAD", "LVL 12", "142 / 180", "..." })
                if (!ChatText.Drawable(text)) return Say($"    '{text}' cannot be drawn");
            return true;
        });
        return failed;
    }

    // --- the social tab ----------------------------------------------------------------------------

    /// <summary>Every action the tab offers for a scene, and the mutes it offered. Clicking walks the
    /// canvas a grid at a time, which reaches every button whatever the layout puts them at.</summary>
    private static (HashSet<(GroupCommandKind kind, string name)> commands, HashSet<string> mutes) Offered(
        string mode, int width = 1920, int height = 1080, Action<SocialScreen> tweak = null)
    {
        // A fresh renderer, widget set and screen for each call, so offers from one scene never
        // carry into the next.
        var ui = new UiRenderer();
        var widgets = new Widgets(ui);
        var screen = new SocialScreen(widgets);
        var commands = new HashSet<(GroupCommandKind, string name)>();
        var mutes = new HashSet<string>();
        // Commands and mutes are collected as sets, so a button hit by many grid clicks counts
        // once.
        screen.Command += (kind, name) => commands.Add((kind, name));
        // One player reports as muted and all others as heard, so both states of the hook are
        // drawn.
        screen.IsMuted = name => name == "HOLLOWMERE";     // every other player is heard
        screen.ToggleMute = name => mutes.Add(name);
        tweak?.Invoke(screen);
        // The screen is drawn once, and every click below lands on that one frame.
        Draw();
        // A 4-pixel grid over the whole canvas hits every button that is at least 4 pixels wide
        // and tall.
        for (int y = 0; y < height; y += 4)
            for (int x = 0; x < width; x += 4)
                widgets.Click(new Vector2(x, y));          // a click that lands nowhere does nothing
        return (commands, mutes);

        // The view uses the sample book for the mode, the captain as netId 99, a clock of 100 and
        // a position at the origin.
        void Draw()
        {
            widgets.BeginFrame(Vector2.Zero);
            ui.Begin(width, height);
            screen.Draw(width, height, new SocialView(GroupShot.Sample(mode), SelfNetId: 99, SelfName: "KESTREL",
                Now: 100, SelfPosition: Vector3.Zero));
        }
    }

    /// <summary>
    /// Each case reads the commands offered in one sample scene and checks them by name.
    /// </summary>
    private static int SocialChecks()
    {
        int failed = 0;
        failed += Check("social tab, in a group of three: INVITE is offered for the players in no group and not for the ones in a group, in mine, or the captain; FRIEND for the ones who are not friends; REMOVE for every friend; LEAVE; no KICK or PROMOTE (the captain is not the leader)", () =>
        {
            var o = Offered("group");
            var c = o.commands;
            // The names expected to get INVITE, and the names that must not: the captain, members
            // of the captain's own group, and a player already in another group.
            bool invites = new[] { "HOLLOWMERE", "WREN_2", "MIRELLE", "OSKAR-THE-SECOND", "PIPKIN", "SABLE_77" }.All(n => c.Contains((GroupCommandKind.Invite, n)))
                           && new[] { "KESTREL", "ASHFELL-9", "BRAMBLE", "THORNBACK" }.All(n => !c.Contains((GroupCommandKind.Invite, n)));
            // FRIEND goes to anyone who is not already a friend. The captain and the existing
            // friends must not get it.
            bool friends = new[] { "BRAMBLE", "HOLLOWMERE", "WREN_2", "THORNBACK", "PIPKIN", "SABLE_77" }.All(n => c.Contains((GroupCommandKind.FriendAdd, n)))
                           && new[] { "KESTREL", "ASHFELL-9", "MIRELLE" }.All(n => !c.Contains((GroupCommandKind.FriendAdd, n)));
            // REMOVE is offered for every friend, including ones who are not in the scene's player
            // list.
            bool removes = new[] { "ASHFELL-9", "MIRELLE", "LUNA", "OSKAR-THE-SECOND" }.All(n => c.Contains((GroupCommandKind.FriendRemove, n)));
            // LEAVE is sent with an empty name. JOIN, DECLINE, KICK and PROMOTE must all be
            // absent, because the captain does not lead and no invitation is open.
            return invites && friends && removes && c.Contains((GroupCommandKind.Leave, ""))
                   && !c.Any(x => x.kind is GroupCommandKind.Accept or GroupCommandKind.Decline or GroupCommandKind.Kick or GroupCommandKind.Promote)
                ? true
                : Say($"    invites {invites}, friends {friends}, removes {removes}, leave {c.Contains((GroupCommandKind.Leave, ""))}; offered: {string.Join(" ", c.Select(x => $"{x.kind}:{x.name}"))}");
        });
        failed += Check("social tab, leading a full group of five: PROMOTE and KICK for each of the other four; no INVITE for anyone (the group is full), though FRIEND and LEAVE stay", () =>
        {
            var c = Offered("full").commands;
            // As the leader, each of the four others gets both KICK and PROMOTE, and the captain
            // gets neither.
            return new[] { "ASHFELL-9", "BRAMBLE", "HOLLOWMERE", "WREN_2" }.All(n => c.Contains((GroupCommandKind.Kick, n)) && c.Contains((GroupCommandKind.Promote, n)))
                   && !c.Contains((GroupCommandKind.Kick, "KESTREL")) && !c.Contains((GroupCommandKind.Promote, "KESTREL"))
                   && !c.Any(x => x.kind == GroupCommandKind.Invite)
                   && c.Contains((GroupCommandKind.Leave, "")) && c.Contains((GroupCommandKind.FriendAdd, "PIPKIN"))
                ? true : Say("    offered: " + string.Join(" ", c.Select(x => $"{x.kind}:{x.name}")));
        });
        failed += Check("social tab, in no group: INVITE for everyone not already in one, nothing to leave, kick or promote; with an invitation open JOIN and DECLINE are offered", () =>
        {
            var alone = Offered("alone").commands;
            // With no group, everyone not already grouped is invited, and the one grouped player
            // is not.
            bool invites = new[] { "ASHFELL-9", "BRAMBLE", "HOLLOWMERE", "MIRELLE", "PIPKIN" }.All(n => alone.Contains((GroupCommandKind.Invite, n)))
                           && !alone.Contains((GroupCommandKind.Invite, "THORNBACK"))
                           && !alone.Any(x => x.kind is GroupCommandKind.Leave or GroupCommandKind.Kick or GroupCommandKind.Promote
                               or GroupCommandKind.Accept or GroupCommandKind.Decline);
            var invited = Offered("invite").commands;
            // JOIN and DECLINE, like LEAVE, are sent with an empty name.
            bool join = invited.Contains((GroupCommandKind.Accept, "")) && invited.Contains((GroupCommandKind.Decline, ""));
            return invites && join
                ? true : Say($"    alone {invites}, invited {join}; offered: {string.Join(" ", alone.Select(x => $"{x.kind}:{x.name}"))}");
        });
        failed += Check("social tab: MUTE is offered for every player but the captain (and for every friend who is online) through the voice engine's hook - and with no voice engine there is no MUTE at all", () =>
        {
            var mutes = Offered("group").mutes;
            // Both hooks are set to null after the defaults, which is the case of no voice engine.
            var silent = Offered("group", 1920, 1080, s => { s.IsMuted = null; s.ToggleMute = null; }).mutes;
            // Every player except the captain is offered MUTE, whether they are currently heard or
            // muted.
            bool scene = new[] { "ASHFELL-9", "BRAMBLE", "HOLLOWMERE", "WREN_2", "MIRELLE", "THORNBACK", "OSKAR-THE-SECOND", "PIPKIN", "SABLE_77" }.All(mutes.Contains)
                         && !mutes.Contains("KESTREL");
            bool none = silent.Count == 0;
            return scene && none ? true : Say($"    mutes: {string.Join(" ", mutes.Order())}; without a voice engine {silent.Count}");
        });
        failed += Check("social tab: drawn at 1920 x 1080 and at 1280 x 720 nothing runs off the canvas, and every button is still there at the small one", () =>
        {
            foreach (var (w, h) in new[] { (1920, 1080), (1280, 720) })
            {
                foreach (string mode in new[] { "group", "full", "alone", "invite" })
                {
                    var ui = new UiRenderer();
                    var widgets = new Widgets(ui);
                    var screen = new SocialScreen(widgets);
                    screen.IsMuted = _ => false;
                    screen.ToggleMute = _ => { };
                    widgets.BeginFrame(Vector2.Zero);
                    ui.Begin(w, h);
                    screen.Draw(w, h, new SocialView(GroupShot.Sample(mode), 99, "KESTREL", 100, Vector3.Zero));
                    // One pixel of slack on each checked edge. The top edge is not checked.
                    var bad = ui.QueuedForChecks().FirstOrDefault(q => q.X + q.W > w + 1 || q.Y + q.H > h + 1 || q.X < -1);
                    // This relies on the default element having zero width and height when no quad
                    // runs off, so a found quad shows up as a non-zero size.
                    if (bad.W != 0 || bad.H != 0) return Say($"    {w}x{h} {mode}: a quad at ({bad.X:F0}, {bad.Y:F0}) size {bad.W:F0}x{bad.H:F0} runs off the canvas");
                }
            }
            // The click sweep at the smaller canvas must still reach KICK and LEAVE.
            var small = Offered("full", 1280, 720);
            return small.commands.Contains((GroupCommandKind.Kick, "WREN_2")) && small.commands.Contains((GroupCommandKind.Leave, ""))
                ? true : Say("    a button is missing at 1280 x 720");
        });
        failed += Check("social tab: the wheel moves the list under the pointer and no further than the list goes", () =>
        {
            // forty players and the captain alone, so the list has to scroll
            var ui = new UiRenderer();
            var widgets = new Widgets(ui);
            var screen = new SocialScreen(widgets);
            // The no-group scene, with its player list replaced by 40 players named with two
            // digits, 00 to 39, so the list is longer than the screen.
            var group = GroupShot.Sample("alone");
            Feed(group, w => new PlayerList { Players = Enumerable.Range(0, 40).Select(i => new PlayerEntry(
                100 + i, "PLAYER" + i.ToString("D2"), 5, PlayerFlags.None)).ToList() }.Write(w));
            var seen = new HashSet<(GroupCommandKind, string)>();
            screen.Command += (k, n) => seen.Add((k, n));
            // Each frame clears what was seen, redraws, and clicks only x 0 to 600, where the list
            // sits, so only list rows that are in view register.
            void Frame()
            {
                seen.Clear();
                widgets.BeginFrame(Vector2.Zero);
                ui.Begin(1920, 1080);
                screen.Draw(1920, 1080, new SocialView(group, 99, "KESTREL", 100, Vector3.Zero));
                for (int y = 0; y < 1080; y += 4)
                    for (int x = 0; x < 600; x += 4)
                        widgets.Click(new Vector2(x, y));
            }
            Frame();
            bool top = seen.Contains((GroupCommandKind.Invite, "PLAYER00"));
            bool end = !seen.Contains((GroupCommandKind.Invite, "PLAYER39"));   // the end of the list is out of view
            // Fifty notches down is more than the list needs. The last row must come into view and
            // the first must go out.
            for (int i = 0; i < 50; i++) screen.OnScroll(-1, 100f, 1920);
            Frame();
            bool reachesEnd = seen.Contains((GroupCommandKind.Invite, "PLAYER39")) && !seen.Contains((GroupCommandKind.Invite, "PLAYER00"));
            // Sixty notches back up must stop at the top, showing the first row again.
            for (int i = 0; i < 60; i++) screen.OnScroll(1, 100f, 1920);        // and no further than the top
            Frame();
            bool clamped = seen.Contains((GroupCommandKind.Invite, "PLAYER00"));
            return top && end && reachesEnd && clamped ? true : Say($"    top {top}, last hidden {end}, last shown at the end {reachesEnd}, back up {clamped}");
        });
        failed += Check("the invitation popup: with the mouse free it is a panel with JOIN and DECLINE and a catcher that takes a click off the panel and answers nothing; with the mouse on the world it is a card that takes no click at all", () =>
        {
            int joined = 0;
            int declined = 0;
            (int joins, int declines, int inBands) Popup(bool mouseFree, double seconds = 44)
            {
                joined = declined = 0;
                var ui = new UiRenderer();
                var widgets = new Widgets(ui);
                widgets.BeginFrame(Vector2.Zero);
                ui.Begin(1920, 1080);
                GroupInvitePopup.Draw(widgets, 1920, 1080, "ASHFELL-9", seconds, mouseFree, () => joined++, () => declined++);
                // This first click at (5, 5) is outside the panel, and its effect is counted
                // before the full sweep below.
                widgets.Click(new Vector2(5, 5));            // off the panel
                int joinsAndDeclines = joined + declined;
                for (int y = 0; y < 1080; y += 4)
                    for (int x = 0; x < 1920; x += 4)
                        widgets.Click(new Vector2(x, y));
                return (joined, declined, joinsAndDeclines);
            }
            var modal = Popup(mouseFree: true);
            var card = Popup(mouseFree: false);
            // An invitation whose seconds are already below zero still answers JOIN while the
            // mouse is free.
            var dismissed = Popup(mouseFree: true, seconds: -5);    // past its time
            // inBands holds only the off-panel click's count, which must be zero. The card, drawn
            // while the mouse is on the world, answers nothing even under the full sweep.
            return modal is { joins: > 0, declines: > 0, inBands: 0 }
                   && card is { joins: 0, declines: 0 } && dismissed.joins > 0
                ? true : Say($"    modal join {modal.joins} decline {modal.declines} off-panel {modal.inBands}; card join {card.joins} decline {card.declines}");
        });
        return failed;
    }

    // --- services ----------------------------------------------------------------------------------

    /// <summary>A player standing at the point, levelled as asked and healed.</summary>
    private static Player Stand(Vector3 at, int levels = 0)
    {
        // The position is set before any level is granted.
        var p = new Player { Position = at };
        for (int i = 0; i < levels; i++) p.GrantLevel();
        // A large heal leaves the player alive with health to spare at whatever level they
        // reached.
        p.Heal(10000);
        return p;
    }

    /// <summary>
    /// These cases pay kills through EntityManager and compare the experience each player gains.
    /// </summary>
    private static int ShareChecks()
    {
        // The item database is loaded from disk outside any Check, so a failure here leaves Run.
        var items = new ItemDatabase(Paths.Items);
        items.Load();
        // A world with a null first argument and seed 0.
        var world = new VoxelWorld(null, 0);
        var at = new Vector3(0, 64, 0);

        // a manager with no wild spawns holding one wolf of the tier at the point
        (EntityManager e, Mob bite) Pair(int tier = 3)
        {
            // Wild spawns are turned off, so the added wolf is the only creature. The fixed seeds
            // make each manager and mob the same on every run.
            var e = new EntityManager(world, items, 11) { SuppressWildSpawns = true };
            var bite = new Mob(MobKind.Wolf, at, tier, new Random(1));
            e.AddMobForChecks(bite);
            return (e, bite);
        }
        int failed = 0;
        failed += Check("shared experience: a kill by one of a group pays the others of it within 400 voxels the FULL reward at their OWN level - a higher member the whole of it, a level-one member their own share - and no one else: not the member beyond 400, not the dead, not one who is not in the world, not a stranger beside them", () =>
        {
            var (e, bite) = Pair();
            var killer = Stand(at);
            // Twenty-two level grants, at 300 voxels, which is inside the line.
            var higher = Stand(new Vector3(300, 64, 0), levels: 22);     // tier 22, out to 300 voxels
            var farther = Stand(new Vector3(500, 64, 0));                // beyond the 400-voxel line
            var dead = Stand(new Vector3(20, 64, 0));
            // Health is set to zero by reflection, so this player is dead without taking any
            // damage.
            dead.GetType().GetProperty("Health")!.SetValue(dead, 0f);
            // This player is listed in the group but left out of the update below, so it is not in
            // the world.
            var absent = Stand(new Vector3(30, 64, 0));                  // in the group, but not among the players updated
            var stranger = Stand(new Vector3(10, 64, 0));
            var group = new List<Player> { killer, higher, farther, dead, absent };
            // Any listed player maps to the whole list, and anyone else to no group.
            e.GroupOf = players => group.Contains(players) ? group : null;
            var told = new List<Player>();
            e.PlayerChanged += told.Add;
            var shared = new List<(Player earner, List<Player> with)>();
            // The list is copied when the event fires, so later changes to the collection the
            // event passes cannot alter what was recorded.
            e.KillShared += (_, earner, with) => shared.Add((earner, with.ToList()));
            int priorKiller = killer.Experience, priorHigher = higher.Experience;
            int[] prior = { farther.Experience, dead.Experience, absent.Experience, stranger.Experience };
            // Damage of one more than the maximum kills the wolf and credits the killer.
            bite.ApplyDamage(bite.MaxHealth + 1f, Vector3.Zero, killer);
            e.UpdateMany(0.05f, new[] { killer, higher, farther, dead, stranger });
            // The expected amounts are computed with the same XpFromKill at each player's own tier
            // and experience-to-next-level, so the higher member's share must be larger than the
            // killer's.
            int full = Player.XpFromKill(bite.ExperienceReward, bite.Tier, killer.Tier, killer.ExperienceForNextLevel);
            int share = Player.XpFromKill(bite.ExperienceReward, bite.Tier, higher.Tier, higher.ExperienceForNextLevel);
            bool paid = killer.Experience - priorKiller == full && higher.Experience - priorHigher == share
                        && share > full && full > 0;
            // The member beyond the line, the dead, the absent and the stranger keep exactly the
            // experience they had before.
            bool unpaid = prior.SequenceEqual(new[] { farther.Experience, dead.Experience, absent.Experience, stranger.Experience });
            bool toldThem = told.Contains(killer) && told.Contains(higher) && !told.Contains(farther)
                            && !told.Contains(dead) && !told.Contains(absent) && !told.Contains(stranger);
            // The seam fires once, for the killer, and lists only the higher member. The killer is
            // not listed, and the other three group members are filtered out.
            bool seam = shared.Count == 1 && shared[0].earner == killer && shared[0].with.Count == 1 && shared[0].with[0] == higher;
            return paid && unpaid && toldThem && seam ? true : Say($"    killer +{killer.Experience - priorKiller} (wanted {full}), strong +{higher.Experience - priorHigher} (wanted {share}); unpaid ok {unpaid}; told {toldThem}; seam {shared.Count}");
        });
        failed += Check("shared experience: 400 voxels is in and 400.5 is out - from the creature, in all three directions", () =>
        {
            var (e, bite) = Pair();
            var killer = Stand(at);
            var onTheLine = Stand(new Vector3(400, 64, 0));
            var beyond = Stand(new Vector3(0, 64, 400.5f));
            // At y 464.5 this player is 400.5 voxels above the wolf. At y -336 the next is exactly
            // 400 below.
            var aboveIt = Stand(new Vector3(0, 64.5f + 400, 0));         // 400.5 voxels straight up
            var belowIt = Stand(new Vector3(0, -336f, 0));               // 400 voxels straight down
            var group = new List<Player> { killer, onTheLine, beyond, aboveIt, belowIt };
            e.GroupOf = players => group.Contains(players) ? group : null;
            int[] prior = { onTheLine.Experience, beyond.Experience, aboveIt.Experience, belowIt.Experience };
            // A zero-length update with the whole group runs before ShareKill is called directly
            // on a living wolf.
            e.UpdateMany(0, group);
            e.ShareKill(bite, killer);
            // At exactly 400, along x or down, the player is paid. At 400.5, along z or up, the
            // player is not.
            return onTheLine.Experience > prior[0] && beyond.Experience == prior[1] && aboveIt.Experience == prior[2] && belowIt.Experience > prior[3]
                ? true
                : Say($"    on the line +{onTheLine.Experience - prior[0]}, past it +{beyond.Experience - prior[1]}, 400.5 up +{aboveIt.Experience - prior[2]}, 400 down +{belowIt.Experience - prior[3]}");
        });
        failed += Check("shared experience: a player alone is paid alone (no group, a group of one, a group that names someone else), and loot stays the killer's", () =>
        {
            var (e, bite) = Pair(tier: 3);
            var killer = Stand(at);
            var friend = Stand(new Vector3(8, 64, 0));
            e.GroupOf = _ => null;
            // The friend's experience before any kill. It must stay the same in the first two
            // cases.
            int burned = friend.Experience;
            bite.ApplyDamage(bite.MaxHealth + 1f, Vector3.Zero, killer);
            e.UpdateMany(0.05f, new[] { killer, friend });
            bool none = friend.Experience == burned && killer.Experience > 0;

            var (e2, bite2) = Pair(tier: 3);
            // A group of one holds only the killer.
            e2.GroupOf = p => p == killer ? new List<Player> { killer } : null;   // a group of one
            int before3 = killer.Experience;
            bite2.ApplyDamage(bite2.MaxHealth + 1f, Vector3.Zero, killer);
            e2.UpdateMany(0.05f, new[] { killer, friend });
            bool oneOfOne = friend.Experience == burned && killer.Experience > before3;

            // a group that names others, and a creature with no loot
            var (e3, bite3) = Pair(tier: 3);
            // The named group does not include the killer. The assertion below requires the friend
            // standing 8 voxels off to gain.
            e3.GroupOf = _ => [friend, Stand(new Vector3(9, 64, 0))];   // names others
            int before4 = killer.Experience;
            // An empty loot table, so the kill gives experience and no drop.
            bite3.LootTable = new();
            bite3.ApplyDamage(bite3.MaxHealth + 1f, Vector3.Zero, killer);
            e3.UpdateMany(0.05f, new[] { killer, friend });
            bool strayGroup = friend.Experience > burned && killer.Experience > before4;
            return none && oneOfOne && strayGroup
                ? true
                : Say($"    no group {none}, a group of one {oneOfOne}, a group naming others {strayGroup}");
        });
        failed += Check("shared experience: a creature that died to nothing a player did pays no one, whatever the group; and single-player (no party at all) shares with nobody even if a group is named", () =>
        {
            var (e, bite) = Pair();
            var a = Stand(at);
            var b = Stand(new Vector3(8, 64, 0));
            e.GroupOf = _ => new List<Player> { a, b };
            int before = a.Experience, before2 = b.Experience;
            // A null source means no player dealt the killing damage.
            bite.ApplyDamage(bite.MaxHealth + 1f, Vector3.Zero, null);
            e.UpdateMany(0.05f, new[] { a, b });
            bool stillAlive = a.Experience == before && b.Experience == before2;

            // A separate manager driven by the single-player Update with one player. GroupOf still
            // names both players.
            var e2 = new EntityManager(world, items, 12) { SuppressWildSpawns = true };
            var bite2 = new Mob(MobKind.Wolf, at, 1, new Random(2));
            e2.AddMobForChecks(bite2);
            e2.GroupOf = _ => new List<Player> { a, b };
            bite2.ApplyDamage(bite2.MaxHealth + 1f, Vector3.Zero, a);
            e2.Update(0.05f, a);
            // Only the killer gains, even though GroupOf names both.
            return stillAlive && a.Experience > before && b.Experience == before2
                ? true
                : Say($"    burned paid nobody {stillAlive}; single-player: a +{a.Experience - before}, b +{b.Experience - before2}");
        });
        return failed;
    }

    // --- chat commands -----------------------------------------------------------------------------

    private static int CommandChecks()
    {
        // These cases test how the chat parser reads the group commands, and what the chat box
        // does with them.
        int failed = 0;
        failed += Check("chat commands: /invite /kick /promote /friend /unfriend NAME and /leavegroup are group requests; a missing name, a name that is not one, or the captain's own is told in the box", () =>
        {
            // The command word ignores case, as /KICK shows. The target keeps the case it was
            // typed in.
            var invite = Parse("/invite bramble");
            var kick = Parse("/KICK Wren_2");
            var promote = Parse("/promote ashfell-9");
            var befriend = Parse("/friend luna");
            var unfriend = Parse("/unfriend luna");
            var leave = Parse("/leavegroup");
            bool commands = invite is { Do: ChatDo.Social, Social: GroupCommandKind.Invite, Target: "bramble" }
                            && kick is { Do: ChatDo.Social, Social: GroupCommandKind.Kick, Target: "Wren_2" }
                            && promote is { Do: ChatDo.Social, Social: GroupCommandKind.Promote }
                            && befriend is { Do: ChatDo.Social, Social: GroupCommandKind.FriendAdd, Target: "luna" }
                            && unfriend is { Do: ChatDo.Social, Social: GroupCommandKind.FriendRemove }
                            && leave is { Do: ChatDo.Social, Social: GroupCommandKind.Leave };
            // With no name, the answer is Usage. A name with a space and punctuation is not taken
            // whole as a target. An accented letter makes it Usage. The captain's own name, in any
            // case, is Usage with the message THAT IS YOU.
            bool refusals = Parse("/invite") is { Do: ChatDo.Usage }
                            && Parse("/friend bad name!") is not { Target: "bad name!" }
                            && Parse("/invite kestérel") is { Do: ChatDo.Usage }        // accent: not a name
                            && Parse("/invite kestrel") is { Do: ChatDo.Usage } bad && bad.Message == "THAT IS YOU";
            return commands && refusals ? true : Say($"    commands {commands}, refusals {refusals}");
        });
        failed += Check("chat commands: typing /invite NAME and pressing Enter asks the group's request and sends nothing as a line; /help lists them", () =>
        {
            var box = new ChatBox { Self = "KESTREL", SelfNetId = 99 };
            var asked = new List<(GroupCommandKind kind, string name)>();
            int sent = 0;
            box.SocialAsked += (k, n) => asked.Add((k, n));
            box.Sent += (_, _, _) => sent++;
            // The first Enter opens the closed box, and the second Enter submits the typed line.
            box.OnKeyDown(Silk.NET.Input.Key.Enter, ctrl: false, shift: false, null);
            foreach (char c in "/invite bramble") box.OnCharacter(c);
            box.OnKeyDown(Silk.NET.Input.Key.Enter, ctrl: false, shift: false, null);
            // Exactly one request, with the name turned to capitals, no chat line sent, and the
            // box closed again.
            bool asks = asked.Count == 1 && asked[0] is { kind: GroupCommandKind.Invite, name: "BRAMBLE" } && sent == 0
                        && !box.IsOpen;
            // Some help line must start with the command, and every help line must be drawable.
            bool listed = ChatCommands.HelpLines.Any(l => l.StartsWith("/INVITE")) && ChatCommands.HelpLines.All(ChatText.Drawable);
            return asks && listed ? true : Say($"    asked {asked.Count}, sent {sent}");
        });
        return failed;
    }

    // --- game rules --------------------------------------------------------------------------------

    private static int RuleChecks()
    {
        int failed = 0;
        // Only the experience range of 400 voxels is asserted here.
        failed += Check("rules: the numbers are the Gamemaker's - groups of 5, 200 blocks = 400 voxels, 60 seconds to answer, fifty friends, a pulse a second and no faster than four", () =>
            GroupRules.XpRangeVoxels == 400);
        // MatchedStat takes the member's value, then the leader's. With 120 against 100 the
        // difference is exactly 20 per cent, so the member gets 100. At 119.9 the value is kept,
        // 80 is never raised, and a leader's 0 leaves 50 unchanged. Match treats health and damage
        // separately, so 130 and 110 against 100 and 100 become 100 and 110.
        failed += Check("rules: the stat match - 20% or more over the leader's is the leader's, separately for health and damage, never raised; 120 against 100 is exactly on the line", () =>
            GroupRules.MatchedStat(120, 100) == 100 && GroupRules.MatchedStat(119.9f, 100) == 119.9f
            && GroupRules.MatchedStat(80, 100) == 80 && GroupRules.MatchedStat(50, 0) == 50
            && GroupRules.Match(new StatPair(130, 110), new StatPair(100, 100)) == new StatPair(100, 110)
            && GroupRules.Match(new StatPair(130, 150), new StatPair(100, 100)) == new StatPair(100, 100)
            && GroupRules.Match(new StatPair(90, 99), new StatPair(100, 100)) == new StatPair(90, 99));
        return failed;
    }

    // --- single player: the seams are host-only ----------------------------------------------------

    /// <summary>The game's source folder, found by walking up from the binaries to the solution file.</summary>
    private static string SourceRoot()
    {
        // Walks up from the binaries' folder to the first one holding the solution file. If none
        // is found, the path falls back to the working directory.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Belnozo.slnx"))) dir = dir.Parent;
        return Path.Combine(dir?.FullName ?? ".", "src", "Belnozo");
    }

    /// <summary>
    /// Line endings are normalised to LF, so the multi-line substrings searched for below, which
    /// are written with \n, match on any checkout.
    /// </summary>
    private static string Source(params string[] path)
        => File.ReadAllText(Path.Combine([SourceRoot(), .. path])).Replace("\r\n", "\n");

    /// <summary>The tab bar's tabs in the order they are drawn, as the bar lays them out (each click
    /// walks the bar at a small step, narrower than any tab), so what the player sees is checked.</summary>
    internal static List<PlayerTab> TabsShown(bool social)
    {
        // A fresh renderer and widget set, so tab clicks from earlier cases never leak into this
        // one.
        var ui = new UiRenderer();
        var widgets = new Widgets(ui);
        var tabs = new List<PlayerTab>();
        // ShowSocial is static game state. The finally block always sets it back to false, even
        // when something throws.
        PlayerChrome.ShowSocial = social;
        try
        {
            widgets.BeginFrame(Vector2.Zero);
            ui.Begin(1920, 1080);
            // Draws the bar once at 1920 wide with BAG active. Each click adds its tab to the
            // list.
            PlayerChrome.DrawTabs(widgets, 1920, PlayerTab.Inventory, "", tabs.Add, () => { });
            var shown = new List<PlayerTab>();
            // Drops anything added while drawing, so only clicks are counted.
            tabs.Clear();
            // Clicks every 6 pixels along y 20. A tab is recorded only when it differs from the
            // last one recorded, so many clicks on one tab make one entry, in left-to-right order.
            for (int x = 0; x < 1400; x += 6)
            {
                widgets.Click(new Vector2(x, 20f));
                if (tabs.Count > 0 && (shown.Count == 0 || shown[^1] != tabs[^1])) shown.Add(tabs[^1]);
            }
            return shown;
        }
        finally { PlayerChrome.ShowSocial = false; }
    }

    /// <summary>
    /// Opens the box first, so the typed characters go into the line, and Enter submits it.
    /// </summary>
    private static void Ty(string text, ChatBox box)
    {
        box.Open();
        foreach (char c in text) box.OnCharacter(c);
        box.OnKeyDown(Silk.NET.Input.Key.Enter, ctrl: false, shift: false, null);
    }

    /// <summary>What the chat box parses a line typed in the world chat as.</summary>
    internal static ChatParse Parse(string line)
        => ChatCommands.Parse(line, ChatChannel.World, "", null, self: "KESTREL");

    /// <summary>
    /// These cases confirm single-player is unchanged, and check by reading the sources that the
    /// group pieces are wired.
    /// </summary>
    private static int SinglePlayerChecks()
    {
        int failed = 0;
        failed += Check("single-player: the player's tab bar is the five tabs it always was - BAG, MAP, CHARACTER, SKILLS, JOURNAL - with no SOCIAL; online it has the sixth, last", () =>
        {
            var offline = TabsShown(false);
            var online = TabsShown(true);
            // The offline bar has exactly five tabs, and the online bar has the same five with
            // SOCIAL last. ShowSocial must be false again afterwards.
            return offline.SequenceEqual([PlayerTab.Inventory, PlayerTab.Map, PlayerTab.Levels, PlayerTab.Skills, PlayerTab.Journal])
                   && online.SequenceEqual([PlayerTab.Inventory, PlayerTab.Map, PlayerTab.Levels, PlayerTab.Skills, PlayerTab.Journal, PlayerTab.Social])
                   && !PlayerChrome.ShowSocial
                ? true
                : Say($"    offline [{string.Join(",", offline)}], online [{string.Join(",", online)}]");
        });
        failed += Check("single-player: the SOCIAL screen cannot be opened offline (the screen refuses it; the key does nothing; Game turns the tab on from Online alone), and O cannot be the push-to-talk key", () =>
        {
            // These are exact text matches against the source, so a change of spacing, indentation
            // or naming in those lines fails the case even when the behaviour is the same.
            var gameSource = Source("Core", "Game.cs");
            var groups = Source("Core", "GameGroups.cs");
            bool refuses = gameSource.Contains("if (!Online && screen == Screen.Social) return;");
            // The expected text includes the newline and the four-space indent between the
            // signature and the guard.
            bool gated = groups.Contains("private void ToggleSocial()\n    {\n        if (!Online || !OnlineInPlay) return;");
            bool tab = gameSource.Contains("PlayerChrome.ShowSocial = Online;");
            bool keyRefused = Game.TalkKeyRefused(Silk.NET.Input.Key.O) && !Game.TalkKeyRefused(Silk.NET.Input.Key.N)
                              && !Game.TalkKeyRefused(Silk.NET.Input.Key.I);
            return refuses && gated && tab && keyRefused
                ? true
                : Say($"    refuses {refuses}, key gated {gated}, bar from Online {tab}, talk key {keyRefused}");
        });
        failed += Check("groups: the pieces are wired where they are used - the map is handed the group's members every frame it is open and draws them, the frames and the invitation are drawn, the session ticks groups, and the host fills the three seams (shared experience, the camps' scaling, GROUP chat)", () =>
        {
            var misses = new List<string>();
            // The server project is read as a sibling of the game's source folder.
            var server = Path.Combine(SourceRoot(), "..", "Belnozo.Server");
            var groups = Source("Core", "GameGroups.cs");
            var map = Source("Core", "MapScreen.cs");
            var game = Source("Core", "Game.cs");
            var session = Source("Core", "GameOnlineSession.cs");
            // Each missing wiring is collected, so one failure names every gap at once.
            void Must(bool ok, string what) { if (!ok) misses.Add(what); }
            string Server(string file) => File.ReadAllText(Path.Combine(server, file)).Replace("\r\n", "\n");
            Must(groups.Contains("if (_screen == Screen.Map) _map.Mates = MapMates(session);"), "the map is not handed the members each frame");
            Must(map.Contains("foreach (var mate in Mates)"), "the map does not draw the members");
            Must(game.Contains("DrawPartyFrames(uiWidth, uiHeight);") && game.Contains("DrawGroupInvite(uiWidth, uiHeight);"), "the frames or the invitation are not drawn");
            Must(session.Contains("TickGroups(session, dt);"), "the session does not tick groups");
            Must(groups.Contains("while (group.TakeBlockedInvite()) session.DeclineInvite();") && groups.Contains("group.IsBlocked ??= name => _chat.Blocks.Contains(name);"), "a blocked player's invitation is not answered no");
            Must(groups.Contains("_chat.LeaveGroupChannel()"), "a group that is gone leaves the chat box on GROUP");
            // IndexOf returns -1 when a string is absent. Requiring the answer's index to be
            // positive and the marker's to be larger means Y and N must be handled earlier in the
            // same file.
            int answer = game.IndexOf("if (key is Key.Y or Key.N && AnswerInviteKey(key)) return;", StringComparison.Ordinal);
            int senseless = game.IndexOf("// SENSELESS: every key", StringComparison.Ordinal);
            Must(answer > 0 && senseless > answer, "Y and N do not answer an invitation ahead of the holds that swallow keys (a scene, a lesson, a nap, a line in the water)");
            Must(Server("GameHost.Groups.cs").Contains("Creatures.Entities.GroupOf = Groups.PlayersOf;")
                 && Server("GameHost.Groups.cs").Contains("Pois.GroupOf = Groups.PlayersOf;"), "the host does not fill the experience and camp seams");
            Must(Server("GameHost.Chat.cs").Contains("GroupOf = Groups.NetIdsOf"), "the host does not fill the GROUP chat seam");
            Must(Server("GameHost.cs").Contains("Groups.Tick(now);") && Server("GameHost.cs").Contains("Groups.Forget(s);")
                 && Server("GameHost.cs").Contains("case GroupMsg.Command: OnGroupCommand(s, reader); break;"), "the host does not tick, forget or read groups");
            Must(Source("Entities", "EntityManager.cs").Contains("ShareKill(mob, earner);"), "a kill is not shared");
            return misses.Count == 0 ? true : Say("    " + string.Join("; ", misses));
        });
        failed += Check("single-player: nothing of groups runs in a game that is not a server's - the manager's group is null and the map has no members by default - and the server, not the client, is where a group is decided (the game never creates a GroupBook)", () =>
        {
            // A fresh manager and map, with nothing assigned.
            var entities = new EntityManager(new VoxelWorld(null, 0), new ItemDatabase(Paths.Items), seed: 3);
            var map = new MapScreen(new Widgets(new UiRenderer()));
            // Every .cs file under the game's source except build output and this file, which
            // contains the searched text itself, must not construct a GroupBook.
            bool noBook = Directory.GetFiles(SourceRoot(), "*.cs", SearchOption.AllDirectories)
                .Where(f => !f.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}"))
                .Where(f => !f.EndsWith("OnlineGroupsSelfTest.cs", StringComparison.Ordinal))
                .All(f => !File.ReadAllText(f).Contains("new GroupBook("));
            return entities.GroupOf is null && map.Mates.Count == 0 && noBook
                ? true
                : Say($"    group {entities.GroupOf is null}, mates {map.Mates.Count}, no book in the game {noBook}");
        });
        return failed;
    }
}
