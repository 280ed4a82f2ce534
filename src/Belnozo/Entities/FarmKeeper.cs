using System.Numerics;
using Belnozo.Audio;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Entities;

/// <summary>
/// The farm. A player carries a seed in the hotbar into a village's
/// <see cref="FarmPlotFeature"/> and uses it on soil: that sows a spot. Crops
/// age on their own (<see cref="Update"/>) and <see cref="Harvest"/> gives crop
/// and seed back. <see cref="CaptureTo"/> / <see cref="RestoreFrom"/> keep
/// them across saves.
///
/// A <see cref="FarmPlotFeature.Public"/> plot is everyone's: any player may
/// sow it, but a crop records who set it, so only its sower may pick it. A
/// ripe crop on a public plot rots after <see cref="RotAfter"/>, and a player
/// may hold only <see cref="PublicShare"/> crops on one of its fields.
/// </summary>
public sealed class FarmKeeper
{
    public FarmKeeper(IVoxelSource world, FeaturePlanner planner, ItemDatabase items)
    {
        _world = world;
        _planner = planner;
        _items = items;
    }

    /// <summary>The world the crops stand in.</summary>
    IVoxelSource _world;

    /// <summary>
    /// Which planner the plots come from.
    /// </summary>
    FeaturePlanner _planner;
    ItemDatabase _items;

    /// <summary>
    /// Half-width of the square of plots fetched around a point: a point at (1000, 500) asks for x
    /// 800..1200, z 300..700.
    /// </summary>
    const int Window = 200;
    /// <summary>
    /// Horizontal distance within which crops are drawn and a rotting crop gives off a puff.
    /// </summary>
    const int DrawReach = 120;
    /// <summary>
    /// Upper bound on the tuned crop gap, so the neighbour scan in HasRoom stays at most 7 by 7
    /// columns.
    /// </summary>
    const int MaxGap = 3;

    /// <summary>
    /// How far the eye's ray reaches, stepped a quarter voxel at a time in Probe.
    /// </summary>
    static readonly float Reach = WorldScale.ToVoxels(3.2f);

    /// <summary>
    /// One crop per voxel, keyed by the dirt block it is sown in; a crop stands one block above its
    /// key.
    /// </summary>
    readonly Dictionary<(int X, int Y, int Z), Crop> _crops = new();
    /// <summary>
    /// Seconds left before the next rot and dug-out sweep in Update.
    /// </summary>
    float _validate;
    public int Count => _crops.Count;

    /// <summary>The name the local player sows under.</summary>
    public const string LocalSower = "you";

    /// <summary>Who this keeper sows as; the crops it sets carry this name.</summary>
    public string Sower { get; set; } = LocalSower;

    /// <summary>The time ripening and rot are measured against.</summary>
    public Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;

    /// <summary>The dice a harvest is rolled with.</summary>
    public Random Dice { get; set; } = Random.Shared;

    /// <summary>A burst of particles: where, what colour, how big.</summary>
    public Action<Vector3, Vector3, float>? Puff;

    /// <summary>What a player is told when their share of a public field is sown.</summary>
    public static string ShareFullWords => $"YOU HAVE {PublicShare} OF {PublicShare} CROPS ON THIS FARM";

    /// <summary>
    /// The most crops this farm holds at once, from the homestead book.
    /// </summary>
    public static int MaxSown => Belnozo.World.Homesteads.HomesteadBook.Current.MaxSownCrops;

    /// <summary>Whether the farm already holds <see cref="MaxSown"/> crops.</summary>
    public bool Full => _crops.Count >= MaxSown;

    /// <summary>No room for another crop.</summary>
    public const string NoRoomWords = "NOT ENOUGH SPACE";

    /// <summary>The farm holds as many crops as it may.</summary>
    public const string FieldsFullWords = "YOUR FIELDS ARE FULL";

    /// <summary>Harvesting a crop someone else set on the land.</summary>
    public const string NotYoursWords = "ANOTHER PLAYER PLANTED THIS";

    /// <summary>Seeds in the bag but not in hand.</summary>
    public const string HoldSeedsWords = "HOLD YOUR SEEDS TO PLANT";

    /// <summary>
    /// What a sown crop reads as: the stage it is at, and, on a ripe
    /// <see cref="FarmPlotFeature.Public"/> crop, the seconds left before
    /// <see cref="FarmKeeper.RotAfter"/> is up.
    /// </summary>
    public CropReading? At(int x, int y, int z)
    {
        if (!_crops.TryGetValue((x, y, z), out var crop))
        {
            return null;
        }

        return Reading(crop);
    }

    CropReading Reading(Crop crop)
    {
        // Only a ripe public crop with a recorded ripening time has a countdown; it is held at
        // zero rather than going negative once rot time has passed.
        float? spoilsIn = crop.Public && crop.Remaining <= 0f && crop.RipeAt is { } ripe
            ? (float)Math.Max(0.0, (ripe + RotAfter - Clock()).TotalSeconds)
            : null;
        return new CropReading(
            crop.Kind, crop.Remaining, crop.Total, spoilsIn, (float)RotAfter.TotalSeconds, Mine(crop));
    }

    /// <summary>
    /// A crop with no owner, as from a save that had none, counts as everyone's to pick.
    /// </summary>
    bool Mine(Crop crop) => crop.Owner is null || crop.Owner == Sower;

    public FarmPlotFeature? PlotAt(int x, int z)
    {
        foreach (var plot in _plots)
        {
            if (plot.Contains(x, z))
            {
                return plot;
            }
        }

        return null;
    }

    /// <summary>
    /// The farm plots around the last place asked about. Crops on a field
    /// that is no longer a plot are dropped by <see cref="ForgetCropsWithoutAPlot"/>.
    /// </summary>
    public IReadOnlyList<FarmPlotFeature> Plots => _plots;
    List<FarmPlotFeature> _plots = new();
    Vector3 _plotsAt = new(float.MaxValue, 0f, float.MaxValue);
    int _plotsVersion = -1;
    readonly List<WorldFeature> _scratch = new();

    /// <summary>Crops this player's own sowing has put on the field of a public plot.</summary>
    public int SownOnFarm(int x, int z)
    {
        var plot = PlotAt(x, z);
        if (plot is null || !plot.Public)
        {
            return 0;
        }

        // The share is counted per field, not per plot, so one player may fill their share on each
        // field of the same plot.
        int field = plot.FieldOf(x, z);
        int count = 0;
        foreach (var ((cx, _, cz), crop) in _crops)
        {
            // Only crops sown under the current Sower count; crops with no owner never use up
            // anyone's share.
            if (crop.Owner == Sower && plot.FieldOf(cx, cz) == field)
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Whether this spot's field already holds a player's share; the rest of
    /// the field is for whoever next needs it.
    /// </summary>
    public bool ShareFull(int x, int z) => SownOnFarm(x, z) >= PublicShare;

    void RefreshPlots(Vector3 near, bool force = false)
    {
        if (_planner is null)
        {
            return;
        }

        // The plot list is reused until the planner's version changes or the point moves 24 voxels
        // or more from where it was last fetched.
        float dx = near.X - _plotsAt.X, dz = near.Z - _plotsAt.Z;
        int version = _planner.Version;
        if (!force && version == _plotsVersion && dx * dx + dz * dz < 24f * 24f)
        {
            return;
        }

        // Crops are dropped only on a real change of planner version, never on the first fetch
        // (version -1) or on a move alone, so a keeper that has just started loses nothing.
        bool changed = _plotsVersion >= 0 && version != _plotsVersion;
        _plotsAt = near;
        _plotsVersion = version;

        // A window, not the whole book: the deeds of fields far away are of no
        // use here. The planner decides which features those are.
        _scratch.Clear();
        int cx = (int)near.X, cz = (int)near.Z;
        var window = new RectI(cx - Window, cz - Window, cx + Window, cz + Window);
        _planner?.Collect(window, _scratch);
        _plots = _scratch.OfType<FarmPlotFeature>().ToList();

        if (changed)
        {
            // Only crops inside the new window are checked; crops farther out are kept, since
            // their plots were not fetched.
            ForgetCropsWithoutAPlot(window);
        }
    }

    /// <summary>
    /// A crop inside the window that no longer has a plot under it belonged to
    /// a field the village lost, and is dropped.
    /// </summary>
    void ForgetCropsWithoutAPlot(RectI window)
    {
        // Removals are gathered first because a dictionary cannot be changed while it is being
        // enumerated.
        List<(int X, int Y, int Z)>? forgotten = null;
        foreach (var ((x, y, z), _) in _crops)
        {
            if (!window.Contains(x, z))
            {
                continue;
            }

            if (!IsPlot(x, z))
            {
                (forgotten ??= new()).Add((x, y, z));
            }
        }

        if (forgotten is not null)
        {
            foreach (var spot in forgotten)
            {
                _crops.Remove(spot);
            }
        }
    }

    public bool IsPlot(int x, int z)
    {
        foreach (var plot in _plots)
        {
            if (plot.Contains(x, z))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// For tests and the seeder: set the plots directly instead of asking
    /// the planner.
    /// </summary>
    internal void UsePlots(IEnumerable<FarmPlotFeature> plots, Vector3 at)
    {
        _plots = plots.ToList();
        _plotsAt = at;
        // Taking the planner's current version keeps the next refresh from replacing these plots
        // until the planner changes or the point moves away.
        _plotsVersion = _planner?.Version ?? -1;
    }

    /// <summary>The crop or plot soil in front of the eye, if any.</summary>
    public FarmSight? Sight(Vector3 eye, Vector3 forward)
    {
        var probe = Probe(eye, forward);
        if (probe is null || (!probe.Value.CropSpot && !probe.Value.Soil))
        {
            return null;
        }

        var (crop, x, y, z, _) = probe.Value;
        return new FarmSight(crop, x, y, z);
    }

    /// <summary>
    /// The first crop or solid block the eye's ray meets, and whether that
    /// block is sowable soil. A grown crop can stand taller than a block, so
    /// each step also looks a few voxels down for a crop whose height reaches it.
    /// </summary>
    (bool CropSpot, int X, int Y, int Z, bool Soil)? Probe(Vector3 eye, Vector3 forward)
    {
        // The ray runs from 0.25 up to Reach in quarter steps, so a crop or block closer than a
        // quarter voxel is never found.
        for (float d = 0.25f; d <= Reach; d += 0.25f)
        {
            var p = eye + forward * d;
            int x = (int)MathF.Floor(p.X), y = (int)MathF.Floor(p.Y), z = (int)MathF.Floor(p.Z);
            // A crop keyed up to four blocks below is hit only if its drawn height at its current
            // stage reaches this far, so a seedling does not catch rays passing above it.
            for (int up = 1; up <= 4; up++)
            {
                if (_crops.TryGetValue((x, y - up, z), out var crop)
                    && up <= CropArt.HeightVoxels(crop.Kind, CropArt.StageOf(crop.Remaining, crop.Total)))
                {
                    // A crop hit is never reported as soil, whatever lies under it.
                    return (true, x, y - up, z, false);
                }
            }

            // The first solid block ends the ray; Soil says whether a seed could go there.
            if (Blocks.IsSolid(_world.GetBlock(x, y, z)))
            {
                return (false, x, y, z, SoilAt(x, y, z));
            }
        }

        return null;
    }

    /// <summary>Plot dirt with nothing sown and open air above: where a seed may go.</summary>
    bool SoilAt(int x, int y, int z)
        => IsPlot(x, z)
           && _world.GetBlock(x, y, z) == BlockType.Dirt
           && !Blocks.IsSolid(_world.GetBlock(x, y + 1, z))
           && _world.GetBlock(x, y + 1, z) != BlockType.Water
           && !_crops.ContainsKey((x, y, z));

    /// <summary>
    /// The crop the eye's ray meets, if any.
    /// </summary>
    public CropReading? Hover(Vector3 eye, Vector3 forward)
    {
        if (Sight(eye, forward) is not { IsCrop: true } sight)
        {
            return null;
        }

        return At(sight.X, sight.Y, sight.Z);
    }

    /// <summary>
    /// The seeds in the player's selected hotbar slot, if it holds any to sow.
    /// </summary>
    public static ItemDefinition? SeedToSow(Player player)
    {
        var held = player.Hotbar.Selected;
        // Only the selected slot sows; seeds elsewhere in the bag lead to HoldSeedsWords instead.
        return Farm.OfSeed(held) is not null && held.Count > 0 ? held : null;
    }

    static bool CarriesSeed(Player player)
    {
        return player.Inventory.Items.Any(i => i.Count > 0 && Farm.OfSeed(i) is not null);
    }

    public string? Prompt(Player player, Vector3 eye, Vector3 forward)
    {
        RefreshPlots(player.Position);

        if (Sight(eye, forward) is not { } sight)
        {
            return null;
        }

        if (sight.IsCrop)
        {
            var crop = _crops[(sight.X, sight.Y, sight.Z)];
            // An unripe crop gives no prompt, whoever owns it.
            if (crop.Remaining <= 0f)
            {
                return Mine(crop) ? $"E  HARVEST {Farm.Spec(crop.Kind).Name.ToUpperInvariant()}" : NotYoursWords;
            }

            return null;
        }

        if (SeedToSow(player) is { } seed && Farm.OfSeed(seed) is { } plan)
        {
            // A full farm is checked before the share, so a full farm always reads as
            // FieldsFullWords.
            if (Full)
            {
                return FieldsFullWords;
            }

            if (ShareFull(sight.X, sight.Z))
            {
                return ShareFullWords;
            }

            return HasRoom(plan.Kind, sight.X, sight.Y, sight.Z) ? $"E  PLANT {plan.Name.ToUpperInvariant()} SEEDS" : NoRoomWords;
        }

        return CarriesSeed(player) ? HoldSeedsWords : null;
    }

    public event Action<bool>? Sown;

    /// <summary>
    /// How many crops one player may have on a field of a public plot.
    /// </summary>
    public static int PublicShare => Math.Max(1, Core.FarmingTuning.Current.PublicFarmCrops);

    /// <summary>
    /// How long a ripe crop on a public plot stays before the land lets it go,
    /// so a field does not stay picked bare by crops nobody collects.
    /// </summary>
    public static TimeSpan RotAfter =>
        TimeSpan.FromHours(Math.Max(
            1.0 / 60.0,
            float.IsFinite(Core.FarmingTuning.Current.PublicCropRotHours)
                ? Core.FarmingTuning.Current.PublicCropRotHours
                : 24.0));

    /// <summary>
    /// Pick or plant whatever is in front. True when something was taken,
    /// even if there was nothing to do (a message then).
    /// </summary>
    public bool Interact(Player player, Vector3 eye, Vector3 forward)
    {
        RefreshPlots(player.Position);

        if (Sight(eye, forward) is not { } sight)
        {
            return false;
        }

        if (sight.IsCrop)
        {
            return Harvest(player, sight.X, sight.Y, sight.Z);
        }

        if (SeedToSow(player) is not { } seed || Farm.OfSeed(seed) is not { } kind)
        {
            return false;
        }

        // When the farm is full these checks are skipped and Plant announces FieldsFullWords
        // instead.
        if (!Full && ShareFull(sight.X, sight.Z))
        {
            Announce?.Invoke(ShareFullWords);
            return true;
        }

        if (!Full && !HasRoom(kind.Kind, sight.X, sight.Y, sight.Z))
        {
            Announce?.Invoke(NoRoomWords);
            return true;
        }

        // A full farm still counts as handled, since Plant has already told the player why.
        return Plant(player, kind.Kind, sight.X, sight.Y, sight.Z, seed) || Full;
    }

    /// <summary>The message for a spot the farm could not take.</summary>
    public event Action<string>? Announce;

    /// <summary>
    /// Whether a crop still has room above the spot it is dug into, and the gap
    /// between it and the crops already growing.
    /// </summary>
    public bool HasRoom(CropKind kind, int x, int y, int z)
    {
        // Stage 2 is taken as full-grown, so room is kept for the tallest stage from the moment of
        // sowing.
        int high = CropArt.HeightVoxels(kind, 2);
        for (int up = 1; up <= high; up++)
        {
            if (Blocks.IsSolid(_world.GetBlock(x, y + up, z)))
            {
                return false;
            }
        }

        // The gap is kept over the height a full-grown crop fills; the spot
        // itself is left out.
        int gap = Math.Clamp(Core.FarmingTuning.Current.CropGapBlocks, 0, MaxGap);
        for (int rx = -gap; rx <= gap; rx++)
        {
            for (int rz = -gap; rz <= gap; rz++)
            {
                if (rx == 0 && rz == 0)
                {
                    continue;
                }

                // The gap is checked across every key from high blocks below to high blocks above,
                // so crops on a slope next to this one also keep it apart.
                for (int ry = -high; ry <= high; ry++)
                {
                    if (_crops.ContainsKey((x + rx, y + ry, z + rz)))
                    {
                        return false;
                    }
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Where a seed in hand would land and whether it would take there.
    /// </summary>
    public FarmAim? Aim(Player player, Vector3 eye, Vector3 forward)
    {
        if (SeedToSow(player) is not { } seed || Farm.OfSeed(seed) is not { } spec)
        {
            return null;
        }

        RefreshPlots(player.Position);

        if (Probe(eye, forward) is not { CropSpot: false } probe)
        {
            return null;
        }

        // Checks run in the same order as Prompt, so the aim marker and the prompt agree.
        var verdict = !probe.Soil ? Placing.NotSoil
            : Full ? Placing.FleetFull
            : ShareFull(probe.X, probe.Z) ? Placing.ShareFull
            : HasRoom(spec.Kind, probe.X, probe.Y, probe.Z) ? Placing.Room : Placing.NoRoom;
        return new FarmAim(spec.Kind, probe.X, probe.Y, probe.Z, verdict);
    }

    /// <summary>
    /// Which of four turns a crop stands at on a spot, fixed by place, so a
    /// field does not read as one crop repeated.
    /// </summary>
    public static int TurnOf(int x, int z)
    {
        // The hash is shifted right without sign, and only two bits are kept, giving 0..3; the
        // same spot always gets the same turn.
        return ((x * 73856093) ^ (z * 19349663)) >>> 7 & 3;
    }

    /// <summary>
    /// Sow a crop on the spot, taking one of the seed if given. The crop is
    /// the sower's and counts as public when its plot is.
    /// </summary>
    public bool Plant(Player player, CropKind kind, int x, int y, int z, ItemDefinition? seed = null)
    {
        // Soil is checked again here, since Plant can be called directly and not only through
        // Interact.
        if (!SoilAt(x, y, z))
        {
            return false;
        }

        if (Full)
        {
            Announce?.Invoke(FieldsFullWords);
            return false;
        }

        var spec = Farm.Spec(kind);
        // The seed is used up only after every check has passed, so a refused sowing costs
        // nothing.
        if (seed is not null && !player.ConsumeOne(seed))
        {
            return false;
        }

        // Total is set to the same value as Remaining, so stage reading starts at zero growth.
        float grow = FarmingSkill.GrowSeconds(spec, player.Attributes.Farming);
        var plot = PlotAt(x, z);
        // A spot outside every plot counts as private land; SoilAt has already ruled that out
        // here.
        bool land = plot?.Public ?? false;
        _crops[(x, y, z)] = new Crop
        {
            Kind = kind,
            Remaining = grow,
            Total = grow,
            Owner = Sower,
            Public = land,
        };

        var at = new Vector3(x + 0.5f, y + 1f, z + 0.5f);
        Puff?.Invoke(at, Blocks.Palette[(int)BlockType.Produce], 0.8f);
        Sfx.PlayVariedAt("step_soft", at, 0.8f, 0.08f);
        Sown?.Invoke(land);
        return true;
    }

    /// <summary>
    /// Stand ripe crops of the given kinds on the plots round a point, every
    /// other spot, until the farm is full.
    /// </summary>
    /// <returns>How many were set.</returns>
    public int RipenAround(Vector3 near, int reach, IReadOnlyList<CropKind> kinds, int strip = 0)
    {
        RefreshPlots(near);
        if (kinds.Count == 0)
        {
            return 0;
        }

        int set = 0;
        int fx = (int)MathF.Floor(near.X), fz = (int)MathF.Floor(near.Z), fy = (int)MathF.Floor(near.Y);
        // Every other column and row only, so ripened crops sit two apart.
        for (int z = fz - reach; z <= fz + reach; z += 2)
        {
            for (int x = fx - reach; x <= fx + reach; x += 2)
            {
                if (Full)
                {
                    return set;
                }

                if (!IsPlot(x, z))
                {
                    continue;
                }

                // A strip, or a pair of them with an unsown lane between.
                int strand = strip > 0 ? (x - fx + reach) / strip : 0;
                if (strip > 0 && strand % 2 == 1)
                {
                    continue;
                }

                // First soil going down, from above.
                for (int y = fy + 12; y >= fy - 24; y--)
                {
                    if (!SoilAt(x, y, z))
                    {
                        continue;
                    }

                    var kind = strip > 0
                        // One kind a sown strand.
                        ? kinds[strand / 2 % kinds.Count]
                        : kinds[(z - fz + reach) / 4 % kinds.Count];
                    var spec = Farm.Spec(kind);
                    _crops[(x, y, z)] = new Crop
                    {
                        Kind = kind,
                        Remaining = 0f,
                        Total = spec.GrowSeconds,
                        Owner = Sower,
                        Public = PlotAt(x, z)?.Public ?? false,
                    };
                    set++;
                    break;
                }
            }
        }

        return set;
    }

    public bool Harvest(Player player, int x, int y, int z)
    {
        // Unripe crops and empty spots are not handled here, letting the key reach other uses.
        if (!_crops.TryGetValue((x, y, z), out var crop) || crop.Remaining > 0f)
        {
            return false;
        }

        if (!Mine(crop))
        {
            // Someone else's crop stays standing.
            Announce?.Invoke(NotYoursWords);
            return true;
        }

        // The crop is removed before the produce is given, so a failing give cannot leave it
        // standing to be picked again.
        _crops.Remove((x, y, z));
        var spec = Farm.Spec(crop.Kind);
        string cropName = spec.Name.ToUpperInvariant();
        var gathered = FarmingSkill.Gather(spec, player.Attributes.Farming, Dice);
        Player.Granted crops = default;
        // A crop with an empty CropId gives a forge material instead of an item.
        if (spec.CropId.Length == 0)
        {
            // Flax has no food: its body is the weaver's thread.
            crops = player.GiveMaterial(Items.ForgeMaterial.Flax, gathered.Crops);
        }
        else if (_items.Find(spec.CropId) is { } cropItem)
        {
            var given = cropItem.Clone();
            given.Count = gathered.Crops;
            crops = player.GiveOrDrop(given);
        }

        var seeds = gathered.Seeds;
        if (_items.Find(spec.SeedId) is { } seedItem)
        {
            var given = seedItem.Clone();
            given.Count = seeds;
            player.GiveOrDrop(given);
        }

        // What it was worth reads off how long the crop takes to grow.
        player.GainSkillXp(
            Core.Attribute.Farming,
            Core.LifeSkillXp.ForCrop(spec.GrowSeconds));

        var at = new Vector3(x + 0.5f, y + 1f, z + 0.5f);
        Puff?.Invoke(at + new Vector3(0f, 0.6f, 0f),
            Blocks.Palette[crop.Kind == CropKind.Tomato ? (int)BlockType.FlowerRed
                : crop.Kind == CropKind.Corn ? (int)BlockType.FlowerGold : (int)BlockType.DryTuft], 1.2f);
        Sfx.PlayVariedAt("step_soft", at, 0.9f, 0.08f);

        string bumper = gathered.Bumper ? " - BUMPER CROP!" : "";
        Announce?.Invoke(crops.Spilled
            ? $"+{crops.Kept} {cropName} - BAG FULL, {crops.Dropped} AT YOUR FEET  +{seeds} SEEDS{bumper}"
            : $"+{crops.Kept} {cropName}  +{seeds} SEEDS{bumper}");
        return true;
    }

    public void Update(float dt, Vector3 near)
    {
        RefreshPlots(near);

        var now = Clock();
        foreach (var crop in _crops.Values)
        {
            if (crop.Remaining <= 0f)
            {
                continue;
            }

            // Clamped at zero so Remaining never goes negative.
            crop.Remaining = MathF.Max(0f, crop.Remaining - dt);
            // The moment it ripens is recorded once.
            if (crop.Remaining <= 0f)
            {
                // Ripening is stamped with the wall clock, not with dt, so rot goes on across
                // saves and time away.
                crop.RipeAt ??= now;
            }
        }

        _validate -= dt;
        // The sweeps below run at most twice a second; with no crops the timer keeps running down.
        if (_validate > 0f || _crops.Count == 0)
        {
            return;
        }

        _validate = 0.5f;

        // A crop no player has picked goes when its rot time is up, in sight or
        // not: the spot goes back to soil and its field welcomes the next crop.
        List<(int X, int Y, int Z)>? gone = null;
        foreach (var ((x, y, z), crop) in _crops)
        {
            if (Rotten(crop, now))
            {
                (gone ??= new()).Add((x, y, z));
            }
        }

        if (gone is not null)
        {
            foreach (var spot in gone)
            {
                _crops.Remove(spot);
                float rdx = spot.X + 0.5f - near.X, rdz = spot.Z + 0.5f - near.Z;
                if (rdx * rdx + rdz * rdz <= DrawReach * DrawReach)
                {
                    // Only where it could be seen.
                    Puff?.Invoke(
                        new Vector3(spot.X + 0.5f, spot.Y + 1.2f, spot.Z + 0.5f),
                        Blocks.Palette[(int)BlockType.Produce], 1.0f);
                }
            }
        }

        // A block under a crop was dug or flooded out from under it.
        List<(int X, int Y, int Z)>? dug = null;
        foreach (var ((x, y, z), _) in _crops)
        {
            float dx = x - near.X, dz = z - near.Z;
            // Only crops within 96 voxels are checked for missing dirt, and only where the chunk
            // is loaded, so an unloaded chunk never loses its crops.
            if (dx * dx + dz * dz > 96f * 96f)
            {
                continue;
            }

            if (_world.IsLoaded(x, y, z) && _world.GetBlock(x, y, z) != BlockType.Dirt)
            {
                (dug ??= new()).Add((x, y, z));
            }
        }

        if (dug is not null)
        {
            foreach (var spot in dug)
            {
                _crops.Remove(spot);
            }
        }
    }

    static bool Rotten(Crop crop, DateTime now)
        => crop.Public && crop.Remaining <= 0f && crop.RipeAt is { } ripe && now - ripe >= RotAfter;

    /// <summary>
    /// The crops standing within draw reach, as props: a sowing or a harvest
    /// appears and goes on its own within a frame, the way a block does.
    /// </summary>
    public IEnumerable<(string Asset, Vector3 Pos, bool Flip, int Turn)> VisibleProps(Vector3 near)
    {
        foreach (var ((x, y, z), crop) in _crops)
        {
            float dx = x + 0.5f - near.X, dz = z + 0.5f - near.Z;
            if (dx * dx + dz * dz > DrawReach * DrawReach)
            {
                continue;
            }

            int turn = TurnOf(x, z);
            yield return (CropArt.PropId(crop.Kind, CropArt.StageOf(crop.Remaining, crop.Total)),
                new Vector3(x + 0.5f, y + 1f, z + 0.5f), false, turn);
        }
    }

    public void CaptureTo(List<SavedCrop> into)
    {
        foreach (var ((x, y, z), crop) in _crops)
        {
            into.Add(new SavedCrop
            {
                X = x,
                Y = y,
                Z = z,
                Kind = crop.Kind.ToString(),
                Remaining = crop.Remaining,
                Total = crop.Total,
                Owner = crop.Owner,
                Public = crop.Public,
                RipeAt = crop.RipeAt,
            });
        }
    }

    public void RestoreFrom(IEnumerable<SavedCrop> saved)
    {
        _crops.Clear();
        var now = Clock();
        // A null list restores nothing and leaves the farm empty.
        foreach (var entry in saved ?? Array.Empty<SavedCrop>())
        {
            if (!Enum.TryParse<CropKind>(entry.Kind, out var kind))
            {
                // An entry whose kind no longer parses is skipped.
                continue;
            }

            // A total from an older save, or none: the crop's own growth time.
            float remaining = Math.Max(0f, entry.Remaining);
            var crop = new Crop
            {
                Kind = kind,
                Remaining = remaining,
                Total = entry.Total > 0f && float.IsFinite(entry.Total) ? MathF.Max(entry.Total, remaining) : Farm.Spec(kind).GrowSeconds,
                Owner = entry.Owner,
                Public = entry.Public,
                RipeAt = remaining > 0f ? null : entry.RipeAt is { } ripe ? DateTime.SpecifyKind(ripe, DateTimeKind.Utc) : now,
            };
            // A crop that rotted while the game was away is not brought back.
            if (Rotten(crop, now))
            {
                continue;
            }

            _crops[(entry.X, entry.Y, entry.Z)] = crop;
        }
    }

    public void Clear() => _crops.Clear();

    sealed class Crop
    {
        public CropKind Kind;
        public float Remaining;
        public float Total;
        public string? Owner;
        public bool Public;
        public DateTime? RipeAt;
    }
}
