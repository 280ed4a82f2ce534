using System.Numerics;
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Core;

public sealed partial class Game
{
    /// <summary>The desk his hands drive now.</summary>
    void MakeTheMayorDeskScreen() {
        _mayorForge = new SettlementForgeScreen(_widgets, new Belnozo.World.Features.SettlementLayoutDatabase(MayorDeskNoFolder));
        _mayorForge.CloseRequested += CloseScreen;
    }

    /// <summary>Where the mayor's desk within the player's reach stands, if
    /// any is in view.</summary>
    private System.Numerics.Vector3? NearMayorDesk()
    {
        var at = _player.Position;
        foreach (var (piece, piecePos, _, _) in VisibleProps())
            if (Items.MayorsDesk.Is(piece) && MayorPieceReach.Reaches(_world, at, piece, piecePos))
                return piecePos;
        return null;
    }

    /// <summary>The prompt by the desk — past the fight too, so the practice
    /// that follows it is asked by a screen that answers why it must not, the
    /// door's practice's way rather than the board's silent seat.</summary>
    private string? MayorDeskPrompt()
    {
        if (NearMayorDesk() is not { } piecePos) return null;
        if (SiteUnder(piecePos) is not { } site) return "THE MAYOR'S DESK";
        bool tier1 = IsStoryTown(site.X, site.Z);
        // Online, whether the seat is held comes from the server's record instead of the local
        // boards. A story town never counts as held.
        if (Online) return MayorDeskWords.Prompt(tier1, !tier1 && OnlineSeatHeld(site.X, site.Z));
        bool held = !tier1 && _boards.MayorOf(site.X, site.Z);
        return MayorDeskWords.Prompt(tier1, held);
    }

    private bool MayorDeskPress()
    {
        if (NearMayorDesk() is not { } piecePos) return false;
        if (SiteUnder(piecePos) is not { } site) return DeskSaysNo(MayorDeskWords.NoVillageHere);
        if (MayorDeskWords.Refusal(IsStoryTown(site.X, site.Z)) is { } refusal) return DeskSaysNo(refusal);
        if (MayorHost is not { } host) return DeskSaysNo(MayorDeskWords.NoOffice);
        // Online the desk opens only once the server answers, so the local view, fight check and
        // forge steps are skipped here.
        if (host is MayorHostOnline online) return AskToOpenTheDesk(online, site);
        var view = host.ViewOf(site.X, site.Z);
        if (view.Refusal is { } why) return DeskSaysNo(why);
        // Inside the fight the press still counts as handled, so nothing else acts on the same
        // press.
        if (FightRefuses()) return true;
        // Opening fails when the forge cannot place the view in a village, and that is said in the
        // same words as a desk outside any village.
        if (!_mayorForge.OpenForMayor(host, view, SeededStation(view, site))) return DeskSaysNo(MayorDeskWords.NoVillageHere);
        OpenScreen(Screen.Mayor);
        return true;
    }

    /// <summary>Closes the Mayor's desk once the scripted fight is on.</summary>
    private void TickMayorDeskFight()
    {
        // This runs each tick, so a desk opened just before the fight started is shut as soon as
        // it begins.
        if (_screen != Screen.Mayor || !ScriptedFightOn) return;
        CloseScreen();
        Told("NOT NOW - THE FIGHT IS ON");
    }

    /// <summary>The one refusal every desk gives — said, with the deny sound.</summary>
    bool DeskSaysNo(string line) { Told(line); Sfx.Play("ui_deny"); return true; }

    /// <summary>The station a settlement shows until a board has named one
    /// (KDR-0077): the anchor's own open lot, the station the surveyor would
    /// name. Only the rule — no file — so no lot and no townsperson change.
    /// None where the settlement already stands.</summary>
    Belnozo.World.Features.SettlementLayoutCell? SeededStation(MayorSiteView view, Belnozo.World.Features.SettlementSite site)
    {
        // A station already named by either the base or the effective layout means no seed, so a
        // named one is never overridden.
        if (view.BaseLayout?.BalloonStation is not null || view.EffectiveLayout?.BalloonStation is not null) return null;
        var at = Belnozo.Entities.TravelKeeper.StationAt(_world.Generator, site);
        return new Belnozo.World.Features.SettlementLayoutCell
        {
            X = (int)System.MathF.Floor(at.X) - site.X,
            Z = (int)System.MathF.Floor(at.Z) - site.Z,
        };
    }

    /// <summary>The online body (KDR-0086): ask the server to open the desk,
    /// refusing at once when it will not wait on an answer, and otherwise
    /// remembering which village was asked about. The fight check runs when
    /// the answer comes back.</summary>
    bool AskToOpenTheDesk(MayorHostOnline online, Belnozo.World.Features.SettlementSite site)
    {
        var first = online.Open(site.X, site.Z);
        // When the host will not wait, its line is the refusal, and nothing is remembered.
        if (!first.Waiting) return DeskSaysNo(first.Line);
        // Only one request is remembered. A new press replaces it, so an earlier village's answer
        // is then ignored.
        _deskAsked = (site.X, site.Z);
        Told(first.Line);
        return true;
    }

    /// <summary>The answer that comes back (KDR-0083): the desk opens on a yes,
    /// or says no. Only when this is the village that was asked about, and
    /// only if the player is still at its desk.</summary>
    void OpenTheDeskOnTheAnswer(int x, int z, MayorResult result)
    {
        // An answer for any village other than the one last asked about is dropped, and so is a
        // second answer once the first has cleared the request.
        if (_deskAsked is not (int ax, int az) || ax != x || az != z) return;
        // The request is cleared before anything can refuse, so a later answer for the same
        // village is ignored.
        _deskAsked = null;
        var host = _mayorHostOnline;
        var site = host?.SiteOf(x, z);
        // The player must still be at a desk standing in the same village, not only near some
        // desk.
        var here = NearMayorDesk() is { } piecePos && SiteUnder(piecePos) is { } s && s.X == x && s.Z == z;
        // The view is fetched lazily and only when the answer decides to open, which also requires
        // that no other screen is up and that the host knows the site.
        var answer = MayorDeskAnswer.Of(result, here, _screen == Screen.None && site is not null, () => host?.ViewOf(x, z));
        if (answer.Act == MayorDeskAnswer.Acts.Refuse) { DeskSaysNo(answer.Line); return; }
        // A non-opening answer that is not a refusal ends here with nothing said.
        if (answer.Act != MayorDeskAnswer.Acts.Open || host is null || site is not { } beFor || answer.View is not { } view) return;
        // Online the fight check waits for the answer, since the fight may have begun while the
        // request was pending.
        if (FightRefuses()) return;
        if (!_mayorForge.OpenForMayor(host, view, SeededStation(view, beFor))) DeskSaysNo("THIS DESK STANDS IN NO VILLAGE");
        else OpenScreen(Screen.Mayor);
    }
}
