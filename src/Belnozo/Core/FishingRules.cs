using System.Numerics;
using Belnozo.Animation;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// The rules of catching a fish, free of Game: is the cast over water, where does the lure land, when can a fish
/// bite and be struck, how short can a fight be, and what a catch or a bait does to the player's inventory.
/// </summary>
public static class FishingRules
{
    /// <summary>How often a player may press while fishing.</summary>
    public const float MaxPressesPerSecond = 20f;

    /// <summary>Seconds after the cast before the first fish.</summary>
    public const float FirstFishAfter = 2.55f;

    /// <summary>Seconds between one fish and the next.</summary>
    public const float NextFishAfter = 2.5f;

    /// <summary>Seconds after a fish before it is struck.</summary>
    public const float StrikeAfterFish = 1f;

    /// <summary>Seconds after a catch before the next cast.</summary>
    public const float CastAfterCatch = 1.85f;

    /// <summary>Seconds between casts.</summary>
    public const float CastGap = 0.5f;

    /// <summary>A lure has to land within this far of where it was pointed.</summary>
    public const float ReachSlackMetres = 4f;

    /// <summary>How far above the player's feet a cast may land.</summary>
    private const float RiseMetres = 6f;

    /// <summary>How far below the player's feet a cast may land.</summary>
    private const float DropMetres = 12f;

    /// <summary>
    /// The shortest a fight can be and still be played as asked: the presses needed to bend the rod past the mild
    /// point at this fish's gain, at the fastest allowed rate of pressing.
    /// </summary>
    public static float MinFightSeconds(FishSpecies fish)
    {
        var fight = FishBook.FightOf(fish);
        // 0.7 is the mild point; the tiny subtraction keeps an exact quotient from rounding up by
        // float error. With a gain of 0.1 this is 7 presses, 0.35 seconds at 20 per second.
        int ticksOfPull = (int)MathF.Ceiling(0.7f / fight.Gain - 0.0001f);
        return ticksOfPull / MaxPressesPerSecond;
    }

    /// <summary>The earliest the fish indexed <c>index</c> can come, in seconds after the cast.</summary>
    public static float EarliestFish(int index) => FirstFishAfter + (NextFishAfter * index);

    /// <summary>
    /// The earliest the fish indexed <c>index</c> can come for this seed, in cast-relative seconds: a press clear
    /// of the cast, about 0.55, plus the seed's wait for every fish through this one.
    /// </summary>
    public static float EarliestFish(uint seed, int index)
    {
        // Each fish's wait builds on the one before, so index 2 sums the waits of fish 0, 1 and 2
        // on top of this 0.55.
        float earliest = 0.55f;
        for (int i = 0; i <= index; i++)
        {
            earliest += FishTiming.At(seed, i).Wait;
        }

        return earliest;
    }

    /// <summary>
    /// Where a player's strike for this catch can land at the earliest - <see cref="EarliestFish(uint, int)"/>
    /// plus the seed's approach for it.
    /// </summary>
    public static float EarliestStrike(uint seed, int index) =>
        EarliestFish(seed, index) + FishTiming.At(seed, index).Approach;

    /// <summary>
    /// The outcome of asking to cast at a point: whether it is allowed, why not ("NOT WATER", "TOO FAR TO CAST",
    /// "TOO CLOSE TO CAST"), and the fishing spot it would reach.
    /// </summary>
    public readonly record struct CastCheck(bool Ok, string Why, FishingSpot Spot);

    /// <summary>
    /// Checks a cast before it is sent, so the player is not told to wait for something that was always going to
    /// be refused.
    /// </summary>
    public static CastCheck CheckCast(
        IVoxelSource world, TerrainGenerator generator, Vector3 feet, Vector3 target)
    {
        // A non-finite position would poison the distance and the floor casts below, so it is
        // refused outright; feet.Y is tested only by the height window.
        if (!float.IsFinite(target.X) || !float.IsFinite(target.Y) || !float.IsFinite(target.Z)
            || !float.IsFinite(feet.X) || !float.IsFinite(feet.Z))
        {
            return new CastCheck(false, "NOT WATER", default);
        }

        float range = new Vector2(target.X - feet.X, target.Z - feet.Z).Length();
        // A negative bound means no range is ever too close, since a length is never below zero.
        float tooClose = WorldScale.ToVoxels(-1f);
        float maxCast = WorldScale.ToVoxels(17f);
        if (range > maxCast)
        {
            return new CastCheck(false, "TOO FAR TO CAST", default);
        }

        if (range < tooClose)
        {
            return new CastCheck(false, "TOO CLOSE TO CAST", default);
        }

        int x = (int)MathF.Floor(target.X);
        int z = (int)MathF.Floor(target.Z);
        // The height is rounded while x and z are floored: the surface is the nearest whole
        // course, the column the one containing the point.
        int top = (int)MathF.Round(target.Y);

        // Level with the player, or a little higher across the bank: a shelf far below their feet is out of reach too.
        if (top < feet.Y - WorldScale.ToVoxels(DropMetres)
            || top > feet.Y + WorldScale.ToVoxels(RiseMetres))
        {
            return new CastCheck(false, "NOT WATER", default);
        }

        // Only a loaded cell of open water can be fished.
        if (!world.IsLoaded(x, top, z) || !FishingWaters.IsOpenWater(world, x, z, top))
        {
            return new CastCheck(false, "NOT WATER", default);
        }

        // Classify sets the spot's kind; its surface is then replaced with the exact aimed point
        // lifted to the water's top.
        var spot = FishingWaters.Classify(world, generator, x, z, top) with
        {
            Surface = new Vector3(target.X, top, target.Z)
        };

        return new CastCheck(true, "", spot);
    }

    /// <summary>
    /// Where a lure sent to a spot actually lands: on the water's top, if it is within reach of the player and over
    /// open water; otherwise nowhere.
    /// </summary>
    public static Vector3? CheckLure(IVoxelSource world, Vector3 feet, int top, Vector3 lure)
    {
        if (!float.IsFinite(lure.X) || !float.IsFinite(lure.Z))
        {
            return null;
        }

        // The lure may land 18 voxel-metres out, one more than a cast may aim, which leaves slack
        // for drift after casting.
        if (new Vector2(lure.X - feet.X, lure.Z - feet.Z).Length()
            > WorldScale.ToVoxels(18f))
        {
            return null;
        }

        // The water top is the one the cast settled on, not re-derived from the lure, so a lure
        // off that water surface is refused.
        if (!FishingWaters.IsOpenWater(world, (int)MathF.Floor(lure.X), (int)MathF.Floor(lure.Z), top))
        {
            return null;
        }

        return new Vector3(lure.X, top, lure.Z);
    }

    /// <summary>Reads a requested bait byte back into a bait quality. Anything past the best is no bait.</summary>
    public static BaitQuality? BaitAsked(byte asked)
    {
        // Only bytes 0 to 2 map to a quality; anything above returns null rather than casting an
        // undefined enum value.
        if (asked > 2)
        {
            return null;
        }

        return (BaitQuality)asked;
    }

    /// <summary>
    /// Room for what a cast has hooked: a slot free, or a stack it can join.
    /// </summary>
    public static bool RoomForCatch(Player player, ItemDefinition catchItem) =>
        !player.Inventory.IsFull
        || player.Inventory.Items.Any(i => i.Stackable
            && string.Equals(i.Id, catchItem.Id, StringComparison.Ordinal)
            && i.Count < i.MaxStack);

    /// <summary>
    /// Lands a hauled catch of one or two fish and returns what changed hands; what does not fit is dropped.
    /// </summary>
    public static Player.Granted GiveCatch(Player player, ItemDefinition template, int count)
    {
        // The template is cloned so the shared definition's count is never changed.
        var fish = template.Clone();
        // A requested count of 0 or less still lands one fish, and more than two is cut to two.
        fish.Count = Math.Clamp(count, 1, 2);
        return player.GiveOrDrop(fish);
    }

    /// <summary>
    /// Uses one bait of the asked quality, found by the item's own stamp (<c>Tackle.QualityOf</c>).
    /// </summary>
    public static bool SpendBait(Player player, BaitQuality bait)
    {
        var stack = player.Inventory.AmmoOf(AmmoKind.Bait).FirstOrDefault(i =>
            Tackle.QualityOf(i) == bait);
        if (stack == null)
        {
            return false;
        }

        // The stack found is decremented in place; once it is empty it is given up so no
        // zero-count item stays in the inventory.
        stack.Count -= 1;
        if (stack.Count <= 0)
        {
            player.RelinquishItem(stack);
        }

        return true;
    }

    /// <summary>
    /// Plays a fishing clip on the player, when the clip is present.
    /// </summary>
    public static void PlayClip(Player player, string id)
    {
        var clip = AnimationLibrary.TryGet(id);
        if (clip != null)
        {
            player.Animation.Start(clip);
        }
    }

    /// <summary>The clips a cast and its fight can play.</summary>
    public static readonly string[] RodClips = ["fish-cast", "fish-wait", "fish-fight", "fish-catch"];

    /// <summary>
    /// Lets the cast-and-fight pose go: any rod clip that is playing fades out.
    /// </summary>
    public static void LetGoOfTheRod(Player player)
    {
        // Each playing rod clip triggers its own fade, so checking all four is what releases
        // whichever pose is active.
        foreach (string id in RodClips)
        {
            if (player.Animation.Is(id))
            {
                player.Animation.FadeOut(0.15f);
            }
        }
    }
}
