using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Rivers;

namespace Belnozo.Core;

/// <summary>
/// One scene of the planned round: a seed and what it is shown as - the
/// bridge scene's natural bridge over a small side river, a village scene,
/// or a catalogued spot. Nothing is generated, ringed or simulated until
/// <see cref="Prepare"/> runs.
/// </summary>
public sealed class TitleScene
{
    /// <summary>
    /// Both bounds are shared across every seed the village scene tries, not reset per seed: eight
    /// candidate stagings and fifteen seconds in total.
    /// </summary>
    private const int MaxVillageTries = 8;
    private const double MaxVillageMilliseconds = 15000;

    private readonly int _seedsToTry = 1;
    private readonly Lock _gate = new(); // stabilizer: allow - Prepare is safe to call again and from another thread while another's call is still running; this keeps those from preparing the same scene twice at once.    
    private readonly CancellationTokenSource _abandon = new(); // stabilizer: allow - Abandon must be able to reach preparation already running on another thread; there is no per-scene cancellation context to pass in instead.    
    private volatile bool _prepared;

    /// <summary>
    /// A hook invoked at the start of <see cref="Prepare"/>.
    /// </summary>
    internal static Action<TitleScene>? Preparing;

    public TitleScene(TitleSceneKind kind, int seed, int seedsToTry = 1)
    {
        Kind = kind;
        Seed = ChosenSeed = seed;
        _seedsToTry = Math.Max(1, seedsToTry);
    }

    /// <summary>
    /// A spot scene: its own seed and model, prepared by building the spot's
    /// landform and filling the shared fence.
    /// </summary>
    public TitleScene(TitleSpot spot)
    {
        Kind = TitleSceneKind.Spot;
        Seed = ChosenSeed = spot.Seed;
        Spot = spot;
    }

    public TitleSceneKind Kind { get; }
    public int Seed { get; private set; }
    public int ChosenSeed { get; }

    /// <summary>
    /// The catalogued spot a spot-kind scene shows, null for the other
    /// kinds.
    /// </summary>
    public TitleSpot? Spot { get; }

    public string Name => Spot?.Id ?? Kind.ToString();

    /// <summary>
    /// The scene's own view distance, overriding the show's own; set only
    /// by spot scenes that ask for one.
    /// </summary>
    public int? ViewChunks => Spot?.ViewChunks;

    /// <summary>
    /// The scene's own time of day, overriding the show's own; set only by
    /// spot scenes that ask for one.
    /// </summary>
    public float? TimeOfDay => Spot?.Hour;

    /// <summary>
    /// The generator the scene was found in, handed to the show as is.
    /// </summary>
    public TerrainGenerator? Generator { get; private set; }

    /// <summary>
    /// The floor misses the search saw while looking for a village frame, so
    /// the exploration line can say why no pose framed rather than leaving
    /// only a bare failure signal.
    /// </summary>
    public IReadOnlyDictionary<string, int>? StageMisses
    {
        get;
        private set;
    }

    /// <summary>
    /// The subject the scene's exploration search found a pose that truly
    /// frames - null when the search ran and found nothing framing.
    /// </summary>
    public VistaSubject? Subject { get; private set; }

    /// <summary>
    /// The bridge scene's structure, set only on bridge scenes - see
    /// <see cref="TitleBridge.Find"/>.
    /// </summary>
    public TitleBridge? Bridge { get; private set; }

    /// <summary>
    /// The village scene's site, set only on village scenes.
    /// </summary>
    public TitleVillage.Choice? Village { get; private set; }

    /// <summary>Milliseconds <see cref="Prepare"/> took - the scene's model cost.</summary>
    public double PreparedMs { get; private set; }

    /// <summary>
    /// True once <see cref="Prepare"/> has run to the end, whether or not it
    /// found a subject.
    /// </summary>
    public bool IsPrepared => _prepared;

    public bool Showable => _prepared && Subject != null;

    /// <summary>
    /// Cancel this scene's preparation: the token is checked between its
    /// steps, so a preparation still running or not yet begun stops there.
    /// </summary>
    public void Abandon() => _abandon.Cancel();

    /// <summary>
    /// Build the scene's generator and find the subject it shows on. Idempotent;
    /// safe to call from the background thread. Returns false when no framing
    /// view was found and none will be: left out of the show, recorded.
    /// </summary>
    public bool Prepare()
    {
        using Lock.Scope _ = _gate.EnterScope();
        // A second call, or one that waited on the gate, returns the first call's result without
        // preparing again, including after a cancelled or failed preparation.
        if (_prepared)
            return Subject != null;

        var timer = Stopwatch.StartNew();
        try
        {
            Preparing?.Invoke(this);
            Find();
        }
        catch (OperationCanceledException) when (_abandon.IsCancellationRequested)
        {
            Generator = null;
            Subject = null;
        }
        catch (Exception exception) // exception-policy: allow - a scene that cannot be prepared is left out of the show, never shown half-prepared or crashing the title. Logged with the underlying cause (including an AggregateException's own inner ones, which a flat .Message would hide).
        {
            Console.WriteLine($"Title scene {Name} on seed {Seed} could not be prepared, left out of the show: {exception.GetBaseException().Message}");
            Generator = null;
            Subject = null;
        }
        PreparedMs = timer.Elapsed.TotalMilliseconds;
        // Set last and volatile, so a reader of Showable on another thread that sees it true also
        // sees Subject and Generator already written.
        _prepared = true;
        return Subject != null;
    }

    private void Find()
    {
        // Checked before the costly land build and again after it, so an abandoned scene stops at
        // the next step boundary.
        _abandon.Token.ThrowIfCancellationRequested();
        RingsSnapshot? drawnFor = null;
        TitleSpot? spot = Spot;
        (TerrainGenerator Generator, RiverNetwork Network) land = spot is { } own
            ? own.Land()
            : TitleWorld.Land(Seed, out drawnFor);
        TerrainGenerator generator = land.Generator;
        RiverNetwork network = land.Network;
        _abandon.Token.ThrowIfCancellationRequested();
        VistaSubject? subject = null;
        switch (Kind)
        {
            case TitleSceneKind.Bridge:
            {
                (TitleBridge Bridge, VistaSubject Subject)? found = TitleBridge.Find(generator, network);
                if (found is (var bridge, var bridgeSubject))
                {
                    // The bridge is registered without a fence of its own,
                    // and every other planned feature is fenced out.
                    generator.Features.RegisterUnfenced(bridge);
                    // With the fence refusing every cell, the bridge is the only planned feature
                    // that can appear in this scene.
                    generator.Features.Fence = (_, _) => false;
                    Bridge = bridge;
                    subject = bridgeSubject;
                }
                break;
            }
            case TitleSceneKind.Spot:
                // Spot scenes plan their own features here, which is why the PlanRound step below
                // skips them.
                spot!.Fence(generator, 1);
                spot.Plan(generator, 1, _abandon.Token);
                subject = spot.Subject(generator);
                break;
            case TitleSceneKind.Village:
            {
                // Every candidate site on a seed is tried in order before the
                // next seed, within a bounded number of tries and time.
                var sw = Stopwatch.StartNew();
                int tries = 0;
                // The loop ends on the first framing subject, when the seed budget runs out, or on
                // either shared tries or time limit, whichever comes first.
                for (int attempt = 0; attempt < _seedsToTry && subject == null; attempt++)
                {
                    if (tries >= MaxVillageTries
                        || sw.Elapsed.TotalMilliseconds > MaxVillageMilliseconds)
                        break;
                    // Seeds are tried consecutively from ChosenSeed; with 479 and 40 seeds
                    // allowed, the last possible is 518.
                    int tryingSeed = ChosenSeed + attempt;
                    // The first seed reuses the land already built above; only later seeds pay for
                    // a new one.
                    if (attempt > 0)
                    {
                        // A later seed needs its own land.
                        _abandon.Token.ThrowIfCancellationRequested();
                        (TerrainGenerator Generator, RiverNetwork Network) emergencyLand = TitleWorld.Land(tryingSeed, out drawnFor);
                        generator = emergencyLand.Generator;
                        network = emergencyLand.Network;
                    }
                    VistaSubject? framing = FindVillage(tryingSeed, ref generator, network, drawnFor, sw, ref tries);
                    if (framing != null)
                    {
                        // Only updated to where the village actually was -
                        // not left pointed at a seed that got passed on
                        // through.
                        Seed = tryingSeed;
                        subject = framing;
                    }
                }
                // Village is non-null here because FindVillage assigns it before any subject can
                // be returned.
                if (subject != null && Seed != ChosenSeed)
                    Console.WriteLine($"Title scene Village: no village frames on seed {ChosenSeed} with this content - {Village!.Site.Name} on seed {Seed} instead.");
                break;
            }
        }
        // Features around the final eye are made before the scene counts as prepared, so the scene
        // can open without generating them on demand.
        if (subject != null && Kind != TitleSceneKind.Spot)
            TitleWorld.PlanRound(generator, TitleShow.EyeFor(generator, subject));
        if (subject == null)
            Console.WriteLine($"Title scene {Name} on seed {Seed} was not found, left out of the show.");
        // A scene without a subject gives up its generator, so nothing half-found is handed to the
        // show.
        Generator = subject == null ? null : generator;
        Subject = subject;
    }

    /// <summary>
    /// The village search's body for one prepared land - returns the frame
    /// found on it, or null when no candidate framed within the tries and
    /// time allowed. The first candidate uses <paramref name="generator"/>
    /// as given, every later one a fresh redraw of the same land; a framing
    /// candidate's generator is handed back through <paramref name="generator"/>.
    /// Village and StageMisses are set by the first candidate tried and
    /// replaced by a framing one.
    /// </summary>
    private VistaSubject? FindVillage(int seed, ref TerrainGenerator generator, RiverNetwork network, RingsSnapshot? drawnFor, Stopwatch clock, ref int tries)
    {
        bool first = true;
        foreach (TitleVillage.Choice village in TitleVillage.Candidates(generator))
        {
            if (tries >= MaxVillageTries || clock.Elapsed.TotalMilliseconds > MaxVillageMilliseconds)
                return null;
            _abandon.Token.ThrowIfCancellationRequested();
            // Each candidate after the first gets a clean redraw, since the previous candidate's
            // registered source and fence would otherwise remain on the shared generator.
            TerrainGenerator use = first ? generator : TitleWorld.Redrawn(seed, network, drawnFor);
            first = false;
            tries++;
            // The pinned layout applies only on the village's own starting seed, never on later
            // seeds tried.
            if (seed == TitleWorld.VillageSeed)
                TitleLayouts.Apply(use, TitleWorld.VillageLayout, Name);
            (int vx, int vz) = village.Cell;
            use.Features.Register(new SettlementSource(use.Settlements, use, roads: null));
            // Only the candidate's own cell passes the fence, so the staged village is the only
            // settlement made.
            use.Features.Fence = (x, z) => x == vx && z == vz;
            VistaSubject? subject = TitleVillage.Stage(use, village, out Dictionary<string, int> misses);
            // ??= keeps the first tried candidate's site and misses for reporting when nothing
            // frames; a framing candidate overwrites both below.
            Village ??= village;
            StageMisses ??= misses;
            if (subject != null)
            {
                generator = use;
                Village = village;
                StageMisses = misses;
                return subject;
            }
            // Only the two most frequent miss reasons are logged, such as "12 occluded, 3 too
            // far".
            string why = string.Join(", ", misses.OrderByDescending(m => m.Value).Take(2).Select(m => $"{m.Value} {m.Key}"));
            Console.WriteLine($"Title scene Village on seed {seed}: {village.Site.Name} does not frame ({why}).");
        }
        return null;
    }
}
