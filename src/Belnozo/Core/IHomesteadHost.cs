using System.Numerics;
using Belnozo.Entities;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

/// <summary>What the Homestead needs from the session: the signed‑in player’s sim state, the raised
/// pillar, the records it keeps (the claims, the keeper, the record of what is owed), and the player’s
/// work of felling what stands in the way. Implemented by <see cref="Session"/>. Create, abandon, raise
/// on arrival&mdash;the forever promises&mdash;live here; what a claim <i>means</i> day to day
/// (<see cref="HomesteadRules"/>) never does.</summary>
public interface IHomesteadHost
{
    /// <summary>Whether someone is signed in.</summary>
    public bool Online { get; }

    /// <summary>The signed‑in user id (0 when offline)&mdash;the deed is written on it.</summary>
    public long Account { get; }

    /// <summary>The signed‑in player’s name&mdash;what a claim reads as its owner.</summary>
    public string OwnerName { get; }

    /// <summary>The player’s sim state.</summary>
    public Player Player { get; }

    /// <summary>The player’s feet.</summary>
    public Vector3 Feet { get; }

    /// <summary>How far past their true bounds claims may reach, in tile spaces.</summary>
    public float ReachSlack { get; }

    /// <summary>The town keeper&mdash;the unit the cabin grant quotes and spends on, and the keeper
    /// the ledger must know so its copper answers.</summary>
    public HomesteadKeeper Keeper { get; }

    /// <summary>The terrain&mdash;what the ground is, where it is dry, resting on the same floor a
    /// labour quotes.</summary>
    public TerrainGenerator Generator { get; }

    /// <summary>The deployment's rules&mdash;every standing-check constant.</summary>
    public HomesteadRules Rules { get; }

    /// <summary>Which mode the deployment runs&mdash;the gate that makes every shipped number zero
    /// outside of Destiny.</summary>
    public ClaimMode Mode { get; }

    /// <summary>What the clock says now&mdash;what a fresh deed is dated and what a repay may answer
    /// (only after everything is really paid).</summary>
    public long NowUtc { get; }

    /// <summary>The world facts a standing check reads, gathered once for the moment.</summary>
    public ClaimFacts Facts { get; }

    /// <summary>What stands in <paramref name="rect"/>—the goods a raising consumes, and what must be
    /// felled first.</summary>
    public IReadOnlyList<Obstacle> ObstaclesIn(RectI rect);

    /// <summary>The display name of the thing with this atlas id, when it is real&mdash;what a
    /// “move the X by hand” turn names; falling back to the id itself.</summary>
    public string AssetName(string assetId);

    /// <summary>What is owed across every claim at once—the ledger the tabs read. The seam is
    /// this one record, so growing the cabin’s ledger never grows anything above it.</summary>
    public HomesteadOwed Owed { get; }

    /// <summary>What a committed Recover wrote, against the world truth it had to be judged against
    /// at commit&mdash;store and file answer together or nothing was written
    /// (<c>HomesteadOwed.SetOwed</c>). A save failure refuses the whole edit first; false here keeps
    /// memory still tied to that file.</summary>
    public bool SetOwed(HomesteadOwed owed);

    /// <summary>The count of harvested stamps the town kept for this deployment. Every answer—
    /// a full pocket skip (the stamp rides home), a declined reward (so does it)—must name the count it is left
    /// holding, or a hand returning one stamp keeps the earlier count. False when the house could
    /// not be written (reads left untouched).</summary>
    public bool NoteHeld(int held);

    /// <summary>What this session has left on deposit, for every claim at once—the surface the chest
    /// panel and the watcher paint from. Null unless a host supplies a ledger.</summary>
    public Belnozo.Items.ChestStore Chests => null!;

    /// <summary>One or more chests left the ledger without different contents, so a playing watcher
    /// learns it&rsquo;s gone (the dig-at, the Lift verb, the scuttle). Fixed contents are left
    /// the way they were found, never unregistered.</summary>
    public void ChestsLifted(IReadOnlyList<string> ids)
    {
    }
}
