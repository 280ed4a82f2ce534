using System.Numerics;

namespace Belnozo.Online;

/// <summary>One correction step: what was wanted, what was actually moved, and what was still owed.</summary>
public readonly record struct CorrectionEvent(double At, Vector3 Wanted, Vector3 Got, Vector3 Owed, bool Snap, bool Forced);

/// <summary>How often and how far the server corrected our position.</summary>
public sealed class CorrectionStats
{
    /// <summary>
    /// Upper bound on Recent. Once it is passed, the oldest kept steps are dropped first.
    /// </summary>
    public const int RecentMax = 24;

    /// <summary>How often the server answered at all.</summary>
    public int Answers { get; private set; }
    /// <summary>How many of the <see cref="Answers"/> called for a correction.</summary>
    public int Disagreements { get; private set; }
    /// <summary>
    /// The length of the largest owed vector, taken only from answers that disagreed.
    /// </summary>
    public float Largest { get; private set; }
    /// <summary>Voxels moved by corrections, summed over all steps.</summary>
    public float Moved { get; private set; }
    public int Snaps { get; private set; }
    public int Refused { get; private set; }
    public int Forced { get; private set; }
    public float LargestStep { get; private set; }

    /// <summary>
    /// The latest steps that were snaps, refused, forced or at least half a voxel long.
    /// </summary>
    public IReadOnlyCollection<CorrectionEvent> Recent => _recent;
    private readonly Queue<CorrectionEvent> _recent = new();

    /// <summary>What the server said, and whether it said anything we disagreed with.</summary>
    internal void NoteOwed(Vector3 owed)
    {
        Answers++;
        // A zero owed vector counts as an answer but not as a disagreement.
        if (owed == Vector3.Zero) return;
        Disagreements++;
        Largest = MathF.Max(Largest, owed.Length());
    }

    /// <summary>
    /// Every step adds to the totals, but only notable steps are kept in Recent.
    /// </summary>
    internal void NoteStep(CorrectionEvent step, bool refused)
    {
        float length = step.Got.Length();
        Moved += length;
        LargestStep = MathF.Max(LargestStep, length);
        if (step.Snap) Snaps++;
        if (refused) Refused++;
        if (step.Forced) Forced++;
        // An ordinary step under half a voxel is counted but not kept. For example, a 0.3-voxel
        // move with no snap, refusal or force.
        if (!refused && !step.Snap && !step.Forced && length < 0.5f) return;
        // Enqueue first, then trim, so at most RecentMax steps remain, oldest leaving first.
        _recent.Enqueue(step);
        while (_recent.Count > RecentMax) _recent.Dequeue();
    }

    public override string ToString()
        => $"{Disagreements} of {Answers} answers called for a correction (the most {Largest:F2} voxels), {Moved:F1} moved in all, the largest step {LargestStep:F2}, {Snaps} snaps, {Refused} refused by the blocks, {Forced} stood on clear ground";

    /// <summary>
    /// Clears the kept steps and every counter, back to a fresh state.
    /// </summary>
    public void Reset()
    {
        _recent.Clear();
        Answers = Disagreements = Snaps = Refused = Forced = 0;
        Moved = Largest = LargestStep = 0;
    }
}
