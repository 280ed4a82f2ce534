using System.Numerics;
using Belnozo.World;

namespace Belnozo.Core.Intro;

/// <summary>Where the guide's farm and its land were set down in this world - laid fresh, laid around a known landing spot, or laid again from a <see cref="StoryWorldRecord"/>.</summary>
public sealed class StoryWorld
{
    public required LandfallSite Site { get; init; }
    public StoryFarm? Farm { get; init; }
    /// <summary>The story's town - or null where none was chosen or the laying could not be settled.</summary>
    public SavedStoryTown? Town { get; init; }
    /// <summary>The mills laid beside the town, or null where there was no town or they could not be laid.</summary>
    public StoryMillsLaid? Mills { get; init; }
    /// <summary>The guide's camp, or null where none was kept.</summary>
    public SavedStorySite? Camp { get; init; }

    public StoryWorldRecord Record()
    {
        // Farm, town and camp are saved as they are, whether they were found or not; a null stays
        // null and is laid fresh when the record is relayed.
        var record = new StoryWorldRecord { Landing = LandingRecord.Of(Site), Farm = Farm?.Site, Town = Town, Camp = Camp };
        // Only story_old_mill is saved, which keeps the list of mills within the four that
        // FromJson accepts.
        if (Mills?.Site("story_old_mill") is { } mill) record.Mills.Add(mill);
        return record;
    }

    /// <summary>The world as the guide is brought to it for the very first time - landing and farm first, then the town, the mills and the camp. Where the farm cannot be laid, only a landing spot is found, falling back on <paramref name="road"/>.</summary>
    public static StoryWorld LayNew(TerrainGenerator g, Vector2 moonward, Func<LandfallSite> road)
    {
        try
        {
            // Once the farm is laid, the town is chosen from that farm, so the town has to follow
            // the farm.
            var (site, farm) = StoryFarmstead.LandAndLay(g, moonward, road);
            var town = KeepTheTown(g, farm);
            return new StoryWorld { Site = site, Farm = farm, Town = town, Mills = LayTheMills(g, town, []), Camp = StoryCamp.Keep(g, town, []) };
        }
        catch (Exception e)
        {
            Console.WriteLine("Story: the farm could not be laid: " + e.GetBaseException().Message);
            // When the farm fails, the landing spot is found again from scratch and no town, mills
            // or camp are kept, since the town is chosen from the farm.
            return new StoryWorld { Site = Landfall.Find(g, moonward) ?? road() };
        }
    }

    /// <summary>The farm laid around <paramref name="site"/>, then the town, the mills and the camp.</summary>
    public static StoryWorld LayAround(TerrainGenerator g, LandfallSite site)
    {
        StoryFarm? farm = null;
        // When the farm cannot be laid properly at the given site, it is laid anyway; a throw
        // leaves it null, but the town is still chosen with no farm.
        try { farm = StoryFarmstead.Lay(g, site) ?? StoryFarmstead.LayAnyway(g, site); }
        catch (Exception e) { Console.WriteLine("Story: the farm could not be laid: " + e.GetBaseException().Message); }
        var town = KeepTheTown(g, farm);
        return new StoryWorld { Site = site, Farm = farm, Town = town, Mills = LayTheMills(g, town, []), Camp = StoryCamp.Keep(g, town, []) };
    }

    /// <summary>This very world again - the farm, the town, the mills and the camp as noted down in <paramref name="record"/>.</summary>
    public static StoryWorld Relay(TerrainGenerator g, StoryWorldRecord record)
    {
        StoryFarm? farm = null;
        if (record.Farm is { } home)
        {
            try { farm = StoryFarmstead.Relay(g, home); }
            catch (Exception e) { Console.WriteLine("Story: the farm could not be laid again: " + e.GetBaseException().Message); }
        }
        // The saved town is used as it stands and only laid again; a new town is chosen only when
        // the record has none.
        var town = KeepTheTown(g, farm, record.Town);
        // The bang operator relies on FromJson having rejected every record that has no landing
        // spot.
        return new StoryWorld { Site = record.Landing!.ToSite(), Farm = farm, Town = town, Mills = LayTheMills(g, town, record.Mills), Camp = StoryCamp.Keep(g, town, record.Camp is { } c ? [c] : []) };
    }

    /// <summary>The story's own town - the known one again, or one chosen for this farm - laid whole; null where it could not be chosen.</summary>
    public static SavedStoryTown? KeepTheTown(TerrainGenerator g, StoryFarm? farm, SavedStoryTown? known = null)
    {
        try
        {
            // A known town is never chosen again, so a relayed world keeps its own town even where
            // Choose would now pick another.
            var town = known ?? StoryTown.Choose(g, farm);
            if (town is not null) StoryTown.Lay(g, town);
            return town;
        }
        catch (Exception e) { Console.WriteLine("Story: the story's town could not be chosen: " + e.GetBaseException().Message); return null; }
    }

    /// <summary>The mills <c>StoryMills</c> lays beside the town, keeping those in <paramref name="saved"/> where they were.</summary>
    public static StoryMillsLaid? LayTheMills(TerrainGenerator g, SavedStoryTown? town, IReadOnlyList<SavedStorySite> saved)
    {
        if (town is null) return null; // nowhere for them to stand until there is a town
        try { return StoryMills.Lay(g, town, saved); }
        catch (Exception e) { Console.WriteLine("Story: the armorer's mills could not be laid: " + e.GetBaseException().Message); return null; }
    }
}
