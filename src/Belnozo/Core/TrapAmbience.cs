using System.Numerics;
using Belnozo.Audio;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// The dungeon's traps over the speakers. Every trap is a pure function
/// of one clock, so this keeps the last phase it heard and speaks only
/// on crossings; a trap's phase is told by <see cref="TrapLaw"/>, for
/// the draw and the ear alike.
///
/// <para>An edge is heard once per hit, not once per frame: after a long
/// pause the clock can jump past an edge and a naive range test would
/// fire it again, so each edge is stamped with the cycle it spoke in and
/// refused on the second pass.</para>
public sealed class TrapAmbience
{
    /// How far from a trap's sweep a listener still hears it.
    public const float HearingRadius = 40f;

    /// <summary>
    /// Keys for Passed, so each sound is stamped per trap separately; the two axe swings need
    /// distinct keys to both fire in one cycle.
    /// </summary>
    const int Hiss = 0, Ignite = 1, Whoosh0 = 2, Whoosh1 = 3, Rumble = 4, Boom = 5;

    /// <summary>
    /// Keyed by reference, so two traps that compare equal still keep separate phases.
    /// </summary>
    readonly Dictionary<PlacedTrap, double> _was = new(ReferenceEqualityComparer.Instance);
    readonly Dictionary<(PlacedTrap, int), long> _fired = [];
    readonly HashSet<string> _loops = [];
    readonly HashSet<string> _heard = [];

    /// When the game clock stops: ends every loop and forgets what was
    /// heard.
    public void Silence()
    {
        foreach (string id in _loops)
        {
            Sfx.StopLoop(id);
        }
        _loops.Clear();
        _was.Clear();
        _fired.Clear();
    }

    /// Call each frame with the same clock the traps draw at.
    public void Tick(DungeonTraps traps, double clock, float dayLength, Vector3 listener)
    {
        // Cleared each tick so only loops still burning this frame escape the stop at the end.
        _heard.Clear();
        foreach (PlacedTrap trap in traps.All)
        {
            // Distance is to the nearest point of the sweep box, so a long trap is heard along its
            // whole reach.
            if (Vector3.Distance(Vector3.Clamp(listener, trap.SweepMin, trap.SweepMax), listener) > HearingRadius)
            {
                // Left so far that the first breath back starts fresh,
                // not as one long crossing.
                _was.Remove(trap);
                continue;
            }

            double phase = TrapLaw.Cycle(trap, clock, dayLength);
            long phaseNumber = TrapLaw.CycleNumber(trap, clock, dayLength);
            // A first sighting uses the current phase as the last one, giving a zero step and no
            // sound on arrival.
            double was = _was.TryGetValue(trap, out double w) ? w : phase;
            _was[trap] = phase;

            double delta = phase - was;
            // Example: was 0.95, phase 0.05 gives -0.9, lifted to 0.1.
            if (delta < -0.5)
            {
                delta++;            // wrapped the small way round
            }
            // Steps over half a cycle can't tell forwards from backwards, so they are dropped.
            if (delta is <= 0 or > 0.5)
            {
                delta = 0;          // backwards, or leapt over: fire nothing
            }

            switch (trap.Kind)
            {
                case TrapKind.Geyser:
                {
                    // The plume height stops growing past a length of 10.
                    Vector3 plume = trap.Anchor + new Vector3(0f, MathF.Min(trap.Length, 10f) * 0.3f, 0f);
                    if (Passed(trap, Hiss, was, delta, 0.55, phaseNumber))
                    {
                        Sfx.PlayVariedAt("acid_hiss", plume, 0.7f, 0.08f);
                    }
                    if (Passed(trap, Ignite, was, delta, 0.7, phaseNumber))
                    {
                        Sfx.PlayVariedAt("balloon_ignite", plume, 0.85f, 0.08f);
                    }
                    if (!TrapLaw.GeyserBurns(phase))
                    {
                        continue;
                    }
                    // The burn loops while the geyser burns; loops not
                    // heard this tick are stopped below.
                    string loop = $"trap-geyser-{trap.Room}-{trap.Index}";
                    // Volume rises with length up to 12, reaching 0.91.
                    Sfx.Loop(loop, "balloon_burn", plume, 0.55f + 0.03f * MathF.Min(trap.Length, 12f), 0.9f);
                    _loops.Add(loop);
                    _heard.Add(loop);
                    continue;
                }

                case TrapKind.Axe:
                {
                    // At the blade's low point, below the pivot.
                    Vector3 velvet = trap.Anchor + new Vector3(0f, -(trap.Length + 2f), 0f);
                    // Example: length 5 gives depth 0.6 and pitch 0.9; longer axes sound deeper
                    // and louder within the clamps.
                    float depth = Math.Clamp(0.45f + 0.03f * trap.Length, 0.45f, 1.0f);
                    float pitch = Math.Clamp(1.05f - 0.03f * trap.Length, 0.55f, 1.0f);
                    // Two swings to hear per cycle: one at its start, one
                    // halfway through.
                    if (Passed(trap, Whoosh0, was, delta, 0.0, phaseNumber) || Passed(trap, Whoosh1, was, delta, 0.5, phaseNumber))
                    {
                        Sfx.PlayAt("swing", velvet, depth, pitch);
                    }
                    continue;
                }
            }

            // Crusher (or one the vocabulary has not met yet -- still
            // give it its rumble): a rumble as warning, a boom on the slam.
            (int right, int back) heel = trap.Slam;
            Vector3 grille = trap.Anchor
                + new Vector3(heel.right, 0f, heel.back) * (trap.Length * 0.4f)
                + new Vector3(0f, trap.Height * 0.5f, 0f);
            if (Passed(trap, Rumble, was, delta, 0.45, phaseNumber))
            {
                Sfx.PlayVariedAt("ground_rumble", grille, 0.35f, 0.05f);
            }
            if (Passed(trap, Boom, was, delta, 0.55, phaseNumber))
            {
                Sfx.PlayVariedAt("slam_boom", grille, 0.9f, 0.05f);
            }
        }

        foreach (string id in _loops.Where(h => !_heard.Contains(h)).ToList())
        {
            Sfx.StopLoop(id);
            _loops.Remove(id);
        }
    }

    /// True on the one tick per cycle that carries `phase` across `at`,
    /// whether or not frames were skipped on the way.
    bool Passed(PlacedTrap trap, int which, double was, double delta, double at, long cycle)
    {
        // A zero step, from a first sighting, a reversal or a leap, never fires.
        if (delta <= 0)
        {
            return false;
        }
        double now = was + delta;
        // An edge at zero is crossed only by wrapping past 1; otherwise it is crossed directly, or
        // by a step that wraps and comes round to it again.
        bool crossed = at == 0
            ? now >= 1.0
            : was < at ? at <= now
            : now >= 1.0 && at <= now - 1.0;     // our second lap over `at`
        if (!crossed)
        {
            return false;
        }
        // Only a cycle that has not spoken yet in this way may.
        if (_fired.TryGetValue((trap, which), out long done) && done == cycle)
        {
            return false;
        }
        _fired[(trap, which)] = cycle;
        return true;
    }
}
