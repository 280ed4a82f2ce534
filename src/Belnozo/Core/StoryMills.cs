using System.Diagnostics;
using System.Numerics;
using Belnozo.Core.Intro;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>The story mills as laid in one world: the old watermill, or none when
/// no place was found for it.</summary>
/// <remarks>
/// Where the mill was laid is recorded with the save, and a load REAPPLIES that
/// location rather than trusting the search to land in the same place again.
/// </remarks>
public sealed class StoryMillsLaid
{
    public StoryMillsLaid(StoryFarm old)
    {
        Old = old;
    }

    /// <summary>The old watermill, or null when the search found no place.</summary>
    public StoryFarm? Old { get; }

    /// <summary>What should be recorded in the save for a POI.</summary>
    public SavedStorySite? Site(string poi) => poi switch
    {
        StoryMills.OldMillId => Old?.Site,
        _ => null,
    };

    /// <summary>The mill's chest holding the felt, with its index and world position.</summary>
    public (PoiFeature Place, int Chest, Vector3 At)? FeltChest
    {
        get
        {
            var place = Old?.Ground;
            if (place is null)
            {
                return null;
            }

            var chests = place.Blueprint.Chests;
            for (int c = 0; c < chests.Count; c++)
            {
                if (chests[c].Loot.Any(l => l.ItemId == StoryMills.FeltItemId))
                {
                    (float x, float y, float z) = place.ChestWorld(chests[c]);
                    return (place, c, new Vector3(x, y, z));
                }
            }

            return null;
        }
    }
}

/// <summary>The story mills beside the story's town: the old watermill is searched for
/// around the town, or restored from where the save recorded it.</summary>
public static class StoryMills
{
    public const string OldMillId = "story_old_mill";

    /// <summary>The retired ID of the newer story mill. Its save entry is still
    /// recognised, but the mill is no longer laid.</summary>
    public const string RetiredNewMillId = "story_mill";

    public const string OldMillWindmill = "farm_windmill";

    public const string FeltItemId = "material_feltblack";

    /// <summary>The nearest distance from the town the search tries.</summary>
    public const float OldNearestMetres = 170f;

    /// <summary>The farthest distance from the town the search tries.</summary>
    public const float OldFarthestMetres = 420f;

    /// <summary>The distance from the town the search prefers.</summary>
    public const float OldBestMetres = 250f;

    /// <summary>Compass bearings tried around the town.</summary>
    public const int Bearings = 24;

    /// <summary>How many of the best-scored candidates are planned before the search gives up.</summary>
    public const int PlansPerLook = 40;

    /// <summary>The walk cost given to a bearing whose walk from the town is refused.</summary>
    const float NoWalk = 400f;

    /// <summary>
    /// Rounds to whole voxels, so every ring radius in the search lands on a whole voxel distance.
    /// </summary>
    static int V(float metres) => (int)MathF.Round(WorldScale.ToVoxels(metres));

    /// <summary><see cref="OldMillId"/> and the retired ID of the newer story mill.</summary>
    public static bool Owns(string poi) =>
        poi is OldMillId or RetiredNewMillId;

    /// <summary>Lays the old watermill near the town: where the save recorded it when
    /// that still plans, otherwise wherever the search finds a place.</summary>
    /// <remarks>The retired story mill is never laid; a save that records it only gets a note in the log.</remarks>
    public static StoryMillsLaid Lay(
        TerrainGenerator g,
        Intro.SavedStoryTown town,
        IReadOnlyList<SavedStorySite> saved)
    {
        var clock = Stopwatch.StartNew();
        var tally = new Dictionary<string, int>();
        // Half a voxel is added to measure from the middle of the town's block rather than its
        // corner.
        var from = new Vector2(town.X + 0.5f, town.Z + 0.5f);

        // A recorded place is tried first so a loaded world keeps its mill where it was; the
        // search runs only if that fails.
        var old = Relay(g, saved, OldMillId)
            ?? Find(g, OldMillId, from, OldNearestMetres, OldFarthestMetres,
                OldBestMetres, tally);
        if (old is null)
        {
            Console.WriteLine(
                $"Story: no place out of {town.Name} will take the old mill " +
                $"({clock.Elapsed.TotalSeconds:F1} s; turned down: {StoryFarmstead.Said(tally)}).");
            // The town is kept without a mill; callers must allow for a null old watermill.
            return new StoryMillsLaid(null);
        }

        var mill = new Vector2(old.Site.X + 0.5f, old.Site.Z + 0.5f);
        string notice = $"Story: the old mill laid {Metres(from, mill):F0} m out of {town.Name}, at {old.Site.X}, {old.Site.Z}, turned {old.Site.Turn}";
        string retired = saved.Any(s => s.Poi == RetiredNewMillId)
            ? " (the record's new mill is retired - not laid)"
            : "";
        Console.WriteLine(notice + retired + $" ({clock.Elapsed.TotalSeconds:F1} s).");
        return new StoryMillsLaid(old);
    }

    /// <summary>
    /// Halving the voxel distance gives metres, two voxels to the metre: 500 voxels apart reads as
    /// 250 m.
    /// </summary>
    static float Metres(Vector2 a, Vector2 b) => Vector2.Distance(a, b) * 0.5f;

    /// <summary>The place a save already has for this POI: the stored origin and turn,
    /// planned again without a search. A missing record, a missing blueprint or a plan
    /// that fails falls back to the search.</summary>
    static StoryFarm? Relay(TerrainGenerator g, IReadOnlyList<SavedStorySite> saved, string id)
    {
        var previous = saved.FirstOrDefault(s => s.Poi == id);
        if (previous is null)
        {
            return null;
        }

        var blueprint = Blueprint(id);
        if (blueprint is null || StoryFarmstead.Source(g) is not { } source)
        {
            return null;
        }

        // The recorded place is planned with the recorded turn and without the checks the search
        // passes, so a recorded place is not turned down for the reasons the search counts.
        var features = source.PlanStory(blueprint.Turned(previous.Turn), previous.X, previous.Z, false, null);

        if (features is null)
        {
            return null;
        }

        return Laid(g, new StoryFarm(previous, features), blueprint);
    }

    /// <summary>A place in rings between the nearest and farthest distance around the town,
    /// candidates scored by closeness to the best distance, the ground's relief and the walk
    /// from the town, then planned best first. Every reason a candidate is turned down is
    /// counted in <paramref name="tally"/>.</summary>
    static StoryFarm? Find(
        TerrainGenerator g, string id, Vector2 from, float nearest, float farthest,
        float best, Dictionary<string, int> tally)
    {
        void Refused(string why) => tally[why] = tally.GetValueOrDefault(why) + 1;

        var blueprint = Blueprint(id);
        if (blueprint is null || StoryFarmstead.Source(g) is not { } source)
        {
            return null;
        }

        int reach = blueprint.Reach();
        var candidates = new List<(float Score, int X, int Z, int Turn)>();
        // Rings every 15 m: from 170 to 420 m that is 17 rings of 24 bearings, 408 candidates,
        // each scored before any is planned.
        for (float radius = nearest; radius <= farthest + 0.01f; radius += 15f)
        {
            for (int bearing = 0; bearing < Bearings; bearing++)
            {
                float angle = bearing * (2f * MathF.PI) / Bearings;
                // The ring radius is rounded to whole voxels first, so the ring lies at a whole
                // voxel distance from the town.
                var at = from + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * V(radius);
                int x = (int)MathF.Floor(at.X), z = (int)MathF.Floor(at.Y);

                // A place whose middle lies at the sea's height is not tried.
                if (g.NaturalHeight(x, z) <= 94)
                {
                    Refused("its middle is at the sea's height");
                    continue;
                }

                string? trip;
                float walk = StoryFarmstead.WalkCost(g, from, at, out trip);
                if (trip is not null)
                {
                    // A refused walk costs a fixed 400 instead of its computed cost, pushing that
                    // candidate far down the order without dropping it.
                    walk = NoWalk;
                }

                // Nearest the range's best distance wins, with uneven ground and
                // a long walk from the town counting against a place.
                float score = MathF.Abs(radius - best)
                    + StoryFarmstead.Relief(g, x, z, reach) * 2f + walk;
                candidates.Add((score, x, z, StoryFarmstead.TurnFacing(from - at)));
            }
        }

        int tried = 0;
        foreach ((_, int x, int z, int turn) in candidates.OrderBy(c => c.Score))
        {
            // Only the 40 best-scored candidates are planned; planning is what makes the search
            // costly.
            if (++tried > PlansPerLook)
            {
                Refused("the look gave up planning");
                break;
            }

            var features = source.PlanStory(
                blueprint.Turned(turn), x, z, true, Refused);
            if (features is null)
            {
                continue;
            }

            var ground = features.OfType<PoiFeature>().FirstOrDefault();
            if (ground is null)
            {
                Refused("it has no ground of its own");
            }
            else if (StoryFarmstead.SomethingPlanned(g, ground))
            {
                Refused("something else is planned there");
            }
            else
            {
                // The place found is recorded with its origin and turn so a later load can plan it
                // again without a search.
                return Laid(g, new StoryFarm(
                    new SavedStorySite { Poi = id, X = x, Z = z, Turn = turn }, features), blueprint);
            }
        }

        return null;
    }

    /// <summary>Clears the world's other features around a story place and overlays the
    /// place's own features there.</summary>
    static StoryFarm Laid(TerrainGenerator g, StoryFarm place, PoiBlueprint blueprint)
    {
        // Other features are cleared 24 voxels past the blueprint's reach so nothing generated
        // overlaps the mill's edge before its own features go in.
        g.Features.Clear(
            place.Site.X, place.Site.Z, place.Site.X, place.Site.Z,
            blueprint.Reach() + 24f);
        g.Features.Overlay(place.Features);
        return place;
    }

    /// <summary>The catalogue's place with its id - and only if it is marked as a story
    /// place.</summary>
    static PoiBlueprint? Blueprint(string id)
    {
        var found = PoiPlacementSource.Pois.Find(id);
        // A place in the catalogue that is not marked as a story place is refused like a missing
        // one.
        if (found is not null && found.Story)
        {
            return found;
        }

        Console.WriteLine(
            $"Story: the POI library holds no story place '{id}' - that mill is not laid.");
        return null;
    }
}
