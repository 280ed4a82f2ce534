namespace Belnozo.World.Lod;

/// <summary>
/// A LOD tile's entry in the manager dictionary: key and band are stable
/// for the entry's lifetime. Fields prefixed Pending/Current are view-thread
/// state; the rest are view-thread or dictionary state as noted.
/// </summary>
public sealed class LodTileEntry
{
    /// <summary>
    /// Key and Band never change after construction, so any thread may read them without
    /// synchronization.
    /// </summary>
    public required LodTileKey Key;
    public required LodBand Band;
    /// <summary>True while this tile is in the current selection. Set by the view
    /// thread; read by the build thread via Valid() for voluntary-work gating,
    /// which therefore lags the view thread by up to one iteration. Acceptable
    /// because pending values always re-check Valid() at apply time.</summary>
    public volatile bool Selected;
    /// <summary>Concurrent access: view thread (selection, apply, invalidate),
    /// build thread (claim, completion), hence the Volatile property below.</summary>
    private int _status;
    public LodTileStatus Status
    {
        // The status is kept as an int behind Volatile so the view thread and the build thread
        // each see the other's latest transition without a lock. Volatile gives ordering only, so
        // a read followed by a write is not atomic.
        get => (LodTileStatus)System.Threading.Volatile.Read(ref _status);
        set => System.Threading.Volatile.Write(ref _status, (int)value);
    }
    /// <summary>Claimed build job awaiting its apply. View thread only.</summary>
    public LodTileMesh? PendingMesh;
    /// <summary>Uploaded mesh. View thread only.</summary>
    public object? Gpu;
    /// <summary>
    /// These two are view-thread draw state. The selection pass reads them, so a stale value
    /// affects only the current frame's coverage decisions.
    /// </summary>
    public bool DrawsAnything;
    public bool HandoverCovered;
    /// <summary>Set at a mesh apply (view thread). Cleared by the selection pass when the tile
    /// eventually draws. While set (and the cover is still undrawn) the tile is skipped by the
    /// voluntary pickers so a redundant pending quick doesn't claim a BUILD_CAP slot ahead of a
    /// real rebuild.</summary>
    public bool NeedsRebuild;
    /// <summary>Consecutive cooked-build failures (build thread).</summary>
    internal int BuildFailures;
    /// <summary>Consecutive failures of the most recent QUICK cook (build thread); reset on a
    /// full attempt. Distinguishes "quick needs a retry-with-fresh-flag" from "quick looks broken,
    /// stop using it" (QUICK_RETRY_MAX).</summary>
    internal int QuickBuildFailures;
    /// <summary>Set by the eviction sweep (view thread, dict newly owned). A worker claim
    /// re-checks it under the dict lock, so an entry removed while it was mid-build isn't
    /// left marked Building forever.</summary>
    public volatile bool Evicted;
    /// <summary>MANAGER lock only. Hard-close trigger: true once a FULL (non-quick) attempt has
    /// arrived for this entry (healthy or failed — a miss also counts). Once true, no fresh QUICK
    /// is built (quick is only worth running while we're still waiting on the full).</summary>
    internal bool FullArrived;
    /// <summary>View thread only. True while Pending came from a voluntary QUICK (replaceable by a
    /// later completion at apply time). View-thread apply only; no lock needed.</summary>
    public bool PendingIsQuick;
    /// <summary>View thread only. True while the already-equipped mesh was applied from a
    /// voluntary QUICK; a later full completion can still replace it even though the tile
    /// is already Displayed, completing the cheap-first → finisher upgrade.</summary>
    public bool CurrentIsQuick;
    /// <summary>Priority weight at the last pending publication, read and written with
    /// volatile semantics so the build and view threads can share it.</summary>
    private double _buildPriority;
    public double BuildPriority
    {
        // A double may tear on 32-bit targets. Volatile.Read and Volatile.Write keep the build and
        // view threads from seeing half of a stale priority.
        get => System.Threading.Volatile.Read(ref _buildPriority);
        set => System.Threading.Volatile.Write(ref _buildPriority, value);
    }
    /// <summary>Grouped faces for the draw pass: bit i = base-0 direction i's same-worth
    /// run covers this tile. Rebuilt on the view thread after selection. Empty when none.</summary>
    public byte[] GroupDraw = [];

    /// <summary>
    /// Sized in step with GroupDraw, and rebuilt with it on the view thread after selection. It
    /// stays an empty array rather than null when no group applies.
    /// </summary>
    public LodTileEntry[] GroupOwner = [];
    /// <summary>Build-finish timestamp for the ready-latency fade (view thread, NaN = unset).</summary>
    public double ReadySinceTime = double.NaN;
    /// <summary>Activation time of the current QUICK-only phase (view thread, NaN = unset). The
    /// quick draws while young to cover the wait for the real mesh, but a quick that has been the
    /// whole story for QUICK_FULL_FADE_SECONDS (a real build keeps failing) is faded out so it
    /// doesn't sit there forever. Reset to NaN once a full mesh applies, so a later quick phase
    /// (a replacement QUICK build apply) gets its own clock.</summary>
    public double QuickFullFadeSince = double.NaN;

    /// <summary>
    /// This lock is per entry and sits beside the manager's dictionary lock. Fields marked MANAGER
    /// lock only, such as FullArrived, are not guarded by it.
    /// </summary>
    internal readonly System.Threading.Lock BuildLock = new();
}
