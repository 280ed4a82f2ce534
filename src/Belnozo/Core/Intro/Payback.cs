using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core.Intro;

/// <summary>
/// "Payback", the follow-up to the bandit raid. Three watchmen ask the player to
/// come along to Blackstake Hold, the bandits' stockade. Holds the mission's
/// tuning, its lines, and the rules for the hideout, the bandits' arms, the
/// duels, the arena and restoring a saved run.
/// </summary>
public static class Payback
{
    /// <summary>The encampment's id, as the rest of the campaign knows it.</summary>
    public const string CampPoiId = "poi_blackstake_hold";

    public const string Sergeant = "SERGEANT ROWAN", Corporal = "CORPORAL BRANNOCK", Guard = "GUARD PELL", Chief = "THE GUNSLINGER";

    /// <summary>How far out from the sill the watch huddles, how far aside, and the huddle's radius.</summary>
    public const float HuddleOutMetres = 5.5f, HuddleAsideMetres = 3.2f, HuddleRadiusMetres = 1.15f;

    public const float TalkMetres = 3.2f;

    public const float HearMetres = 16f;

    public const float TalkStandMetres = 2.6f;

    public const string TalkPrompt = "TALK  E";

    /// <summary>The player's answers to the sergeant's question.</summary>
    public const string YesWords = "I'M IN.";
    public const string NoWords = "NOT YET.";

    public const string Caption = "BLACKSTAKE HOLD";

    /// <summary>How far past the gate the watch's hideout sits.</summary>
    public const float RocksPastGateMetres = 14f;

    public const float HideBehindRocksMetres = 3.6f;
    public const float HideAsideMetres = 4.5f;

    public const float HideGroundMetres = 6f;

    public const float BriefingStandAsideMetres = 0.5f;

    /// <summary>The crouching pose the watch holds in the hideout.</summary>
    public const string CrouchClip = "grass-crouch";

    public const float GuardBlow = 3, GuardRestSeconds = 1.6f, GuardFloor = 0.35f, GuardHealthTimes = 6;

    public const float FoeMetres = 14, LeashMetres = 24, KeepUpMetres = 6, WalkMetresPerSecond = 2, RunMetresPerSecond = 4.4f, ChargeMetresPerSecond = 3.4f;

    /// <summary>How many of every hundred bandits carry a blade rather than a gun.</summary>
    public const int MeleePercent = 60, GuardDuelists = 2;

    /// <summary>How close a bandit must be to a watchman to be sent at him, and the arena's margins around the
    /// stockade and around the starting spots.</summary>
    public const float DuelMetres = 20, ArenaMarginMetres = 14, ArenaStartMarginMetres = 18;

    /// <summary>The counter's label over the camp.</summary>
    public const string BanditsLeft = "BANDITS LEFT";

    public const float MusterMetres = 6.5f;

    public const float EntranceCameraMetres = 7.5f, EntranceCameraUp = 0.9f, WalkOutMetres = 3.5f, WalkOutSeconds = 2.2f, LeapAirSeconds = 0.75f;

    public const float DownHoldSeconds = 1.6f;

    public const float EntranceLensRoomMetres = 2.2f;

    public const float CaptainBackMetres = 6.5f;
    public const string FallClip = "collapse", RiseClip = "intro-getup";

    public const string KnockedOutLine = "KNOCKED OUT";

    public const float StirAfterSeconds = 2.2f, RiseStagger = 0.45f;

    public const float OutOfSightMetres = 55;

    public const float WalkCapSeconds = 120;

    public const float BehindMetres = 25;

    public const float FireBlackSeconds = 0.7f, FireDarkSeconds = 0.6f, FireLiftSeconds = 0.9f;

    public const float LeavingSeconds = 8.5f, LeaveFromMetres = 7, LeaveToMetres = 24, LeaveAbreastMetres = 1.5f, LeavePace = 2.3f, LeaveCameraUp = 2.2f;

    public const int Fires = 30, FireCubes = 12;

    public const float FireApartMetres = 4.5f, FireOverGroundMetres = 2.2f, FireScale = 7;

    public const float SmokePuffSeconds = 0.05f, SmokeRiseMetresPerSecond = 2.6f;
    public const float SmokePuffMetres = 3;
    public const float SmokeGrow = 0.3f, SmokeLife = 9;

    public const int SearchCells = 12;

    /// <summary>The middle of the watch's huddle, out from the sill and off to one side.</summary>
    public static Vector3 HuddleMiddle(Vector3 sill, Vector3 outward)
    {
        var aside = new Vector3(-outward.Z, 0f, outward.X);
        return sill + outward * WorldScale.ToVoxels(HuddleOutMetres) + aside * WorldScale.ToVoxels(HuddleAsideMetres);
    }

    /// <summary>The three spots around the huddle's middle, each with the direction that faces into it.</summary>
    public static IReadOnlyList<(Vector3 Spot, Vector3 Facing)> HuddlePlaces(Vector3 middle, Vector3 outward)
    {
        float radius = WorldScale.ToVoxels(HuddleRadiusMetres);
        float start = MathF.Atan2(-outward.Z, -outward.X);
        var places = new List<(Vector3 Spot, Vector3 Facing)>();
        for (int i = 0; i < 3; i++)
        {
            float angle = start + i * MathF.Tau / 3f;
            var spot = middle + new Vector3(MathF.Cos(angle), 0f, MathF.Sin(angle)) * radius;
            places.Add((spot, Vector3.Normalize(new Vector3(middle.X - spot.X, 0f, middle.Z - spot.Z))));
        }
        return places;
    }

    public static string LevelNote => $"RECOMMENDED LEVEL {Quests.Payback.Level}";

    /// <summary>The watch's first ask, ending on the question.</summary>
    public static IReadOnlyList<StoryLine> AskLines(int captainLevel) =>
    [
        new StoryLine(Sergeant, "CAPTAIN! THERE YOU ARE. WE WERE JUST TALKING ABOUT YOU.", "GOOD THINGS, I HOPE."),
        new StoryLine(Sergeant, "THE WAY YOU FOUGHT OUT THERE... I'VE NEVER SEEN ANYTHING LIKE IT. THEY KEPT COMING, AND YOU KEPT CUTTING THEM DOWN.", "THEY DIDN'T GIVE ME MUCH CHOICE."),
        new StoryLine(Corporal, "IT WAS LIKE NOTHING COULD STOP YOU. HALF THE TOWN'S STILL TALKING ABOUT IT.", "THE TOWN DID ITS PART."),
        new StoryLine(Sergeant, "THOSE RATS CAME OUT OF BLACKSTAKE HOLD - THE BIG CAMP OUT IN THE WILDS. WE'RE GOING AFTER THEM.", "JUST THE THREE OF YOU?"),
        new StoryLine(Sergeant, "WE CAN'T STAND BY AND DO NOTHING. NOT AFTER WHAT THEY DID HERE.", "I UNDERSTAND."),
        new StoryLine(Guard, "IT'S NO PLACE FOR THE GREEN, MIND. THEY'VE GOT GUNS UP THERE, AND PLENTY OF THEM.", "NOTED."),
        Question(captainLevel),
    ];

    /// <summary>The shorter ask once the player has said no before.</summary>
    public static IReadOnlyList<StoryLine> AskAgainLines(int captainLevel) =>
    [
        new StoryLine(Sergeant, "CAPTAIN. READY TO PAY BLACKSTAKE HOLD A VISIT?", "TELL ME AGAIN."),
        new StoryLine(Sergeant, "WE GO IN, WE KILL EVERY LAST ONE OF THEM, AND WE BURN THE PLACE DOWN. WE'D RATHER NOT DO IT WITHOUT YOU.", "AND THE GUNS?"),
        new StoryLine(Guard, "PLENTY OF THEM. IT'S NO PLACE FOR THE GREEN.", "NOTED."),
        Question(captainLevel),
    ];

    /// <summary>The sergeant's question, with the yes and no answers and the quest's level tag.</summary>
    public static StoryLine Question(int captainLevel) =>
        new StoryLine(Sergeant, "YOU'RE WELCOME TO COME WITH US. WITH YOU AT OUR SIDE, WE MIGHT EVEN WALK BACK OUT.", YesWords)
        {
            Other = NoWords,
            ReplyTag = Quests.StartsTag(Quests.Payback, captainLevel),
            ReplyTagColour = Quests.StartsTagWarns(Quests.Payback, captainLevel) ? Widgets.WarnText : null,
            Note = LevelNote,
        };

    /// <summary>The watch's hideout past the gate: the spot itself (moved to the evener side when ground is known),
    /// the direction back to the camp, and the unshifted spot on the gate line.</summary>
    public static (Vector3 Hide, Vector3 ToCamp, Vector3 OnLine) HidingPlace(Vector3 campMiddle, Vector2? gateFromMiddle, Func<float, float, float>? groundAt = null)
    {
        // Falls back to an approach from the camp's -Z side, 120 voxels out, when no gate offset
        // is known or it is shorter than one voxel, so the division by the length below never sees
        // zero.
        var groundApproach = gateFromMiddle is { } gap && gap.LengthSquared() > 1f ? new Vector3(gap.X, 0f, gap.Y) : new Vector3(0f, 0f, -120f);
        var awayOut = groundApproach;
        float len = awayOut.Length();
        var along = awayOut / len;
        var aside = new Vector3(-along.Z, 0f, along.X);
        // The hideout sits past the gate by the rocks' distance plus the depth behind them. With a
        // gate 40 voxels out and two voxels per metre, that is 40 + (14 + 3.6) × 2 = 75.2 voxels
        // from the middle.
        float rooked = len + WorldScale.ToVoxels(RocksPastGateMetres + HideBehindRocksMetres);
        var hide = campMiddle + along * rooked;
        var site = hide + aside * WorldScale.ToVoxels(HideAsideMetres);
        if (groundAt is not null)
        {
            // The mirrored spot on the other side of the gate line. The spot keeps the +aside side
            // on ties and whenever no ground sampler is given.
            var nosed = hide - aside * WorldScale.ToVoxels(HideAsideMetres);
            if (Unevenness(nosed, groundAt) < Unevenness(site, groundAt)) site = nosed;
        }
        // Both spots take the camp's height, so the caller has to settle them on the ground
        // itself.
        site.Y = campMiddle.Y;
        hide.Y = campMiddle.Y;
        // OnLine stays unshifted and on the gate line. Rocks and HidingPlaces take their hide from
        // here, not from the moved spot.
        return (site, -along, hide);
    }

    /// <summary>How uneven the ground is around a point: the summed height differences to eight samples six metres out.</summary>
    public static float Unevenness(Vector3 at, Func<float, float, float> groundAt)
    {
        // Each sample adds its absolute height difference from the centre, so a slope counts as
        // much as a bump. Ground one block higher on every side scores 8.
        float under = groundAt(at.X, at.Z), miss = 0f;
        float reach = WorldScale.ToVoxels(6f);
        for (int i = 0; i < 8; i++)
        {
            float bearing = i * MathF.PI * 0.25f;
            miss += MathF.Abs(groundAt(at.X + MathF.Cos(bearing) * reach, at.Z + MathF.Sin(bearing) * reach) - under);
        }
        return miss;
    }

    /// <summary>The rock heaps between the hideout and the camp: three elliptical mounds of stone, mossy stone and
    /// cobble, each standing on the ground height of its own cells.</summary>
    public static List<(int X, int Y, int Z, BlockType Material)> Rocks(Vector3 hide, Vector3 toCamp, Func<int, int, int> groundAt)
    {
        var aside = new Vector3(-toCamp.Z, 0f, toCamp.X);
        var rocks = new List<(int X, int Y, int Z, BlockType Material)>();
        var taken = new HashSet<(int, int, int)>();
        (float Towards, float AcrossAxis, float AcrossReach, float Height, float AlongReach)[] lumps =
        {
            (7f, 0f, HideBehindRocksMetres, 2.8f, 2.4f), (6.2f, 5.6f, 2.8f, 2.4f, 2.2f), (7.6f, -5.2f, 3f, 2.2f, LeavePace),
        };
        foreach (var (towards, across, acrossReach, height, alongReach) in lumps)
        {
            var middle = hide + toCamp * towards + aside * across;
            // The scan square reaches one cell past the longer semi-axis, so no cell of the
            // rotated ellipse is cut off. For a 3 by 2.4 lump the reach is 4, a 9 by 9 square.
            int reach = (int)MathF.Ceiling(MathF.Max(acrossReach, alongReach)) + 1;
            for (int dz = -reach; dz <= reach; dz++)
                for (int dx = -reach; dx <= reach; dx++)
                {
                    int cellX = (int)MathF.Floor(middle.X) + dx, cellZ = (int)MathF.Floor(middle.Z) + dz;
                    var offset = new Vector3(cellX + 0.5f - middle.X, 0f, cellZ + 0.5f - middle.Z);
                    // These are the cell centre's coordinates normalised by the lump's semi-axes.
                    // A sum of squares of at most 1 puts the cell inside the ellipse.
                    float across2 = Vector3.Dot(offset, aside) / acrossReach, along2 = Vector3.Dot(offset, toCamp) / alongReach;
                    float radial = across2 * across2 + along2 * along2;
                    if (radial > 1f) continue;
                    int bed = groundAt(cellX, cellZ);
                    // The height follows a half-ellipsoid profile. At the centre it is round(2.8)
                    // = 3, giving 4 blocks from h = 0 to 3. At the rim it is 0, but one block is
                    // still laid on the ground.
                    int above = (int)MathF.Round(height * MathF.Sqrt(1f - radial));
                    for (int h = 0; h <= above; h++)
                        if (taken.Add((cellX, bed + h, cellZ)))
                        {
                            var cell = BlockType.Stone;
                            // The hash mixes the cell and the layer and masks off the sign bit, so
                            // the modulo is never negative. The same cell always gets the same
                            // material. Residues 0 and 3 give moss, 1 gives cobble, and the other
                            // four give stone, so about 2/7, 1/7 and 4/7.
                            int roll = ((cellX * 73856093) ^ (cellZ * 19349663) ^ (h * 83492791)) & int.MaxValue;
                            switch (roll % 7)
                            {
                                case 0:
                                case 3: cell = BlockType.MossStone; break;
                                case 1: cell = BlockType.Cobble; break;
                            }
                            rocks.Add((cellX, bed + h, cellZ, cell));
                        }
                }
        }
        return rocks;
    }

    /// <summary>The three watchmen's spots in the hideout, turned away from the road's side when the road is known.</summary>
    public static IReadOnlyList<Vector3> HidingPlaces(Vector3 hide, Vector3 toCamp, Vector3? road = null)
    {
        var aside = new Vector3(-toCamp.Z, 0f, toCamp.X);
        // The side offsets flip so that the watchman pushed furthest aside ends up on the side
        // away from the road.
        if (road is { } whereTheRoadComesUp && Vector3.Dot(whereTheRoadComesUp - hide, aside) > 0f) aside = -aside;
        float grid = WorldScale.ToVoxels(1f);
        return
        [
            hide + toCamp * 1.4f * grid + aside * 0.5f * grid,
            hide - aside * 2.2f * grid + toCamp * 0.3f * grid,
            hide - toCamp * 1.6f * grid + aside * 0.6f * grid,
        ];
    }

    /// <summary>How many of an arriving batch should carry blades so the whole crew comes nearest to MeleePercent.</summary>
    public static int BladesAmong(int arriving, int standingBlades, int standingGuns) =>
        Math.Clamp((MeleePercent * (standingBlades + standingGuns + arriving) + 50) / 100 - standingBlades, 0, arriving);

    /// <summary>Which of a batch's arriving fighters carry blades: a shuffle seeded by the site and the standing count.</summary>
    public static bool[] PickBlades(int arriving, int blades, int siteX, int siteZ, int standing)
    {
        var order = Enumerable.Range(0, arriving).ToArray();
        // The seed ties the shuffle to the site and the standing count, so arming the same batch
        // again picks the same fighters.
        var rng = new Random(siteX * 73856093 ^ siteZ * 19349663 ^ standing * 83492791 ^ 727646);
        // This is a Fisher–Yates shuffle. The first `blades` entries of the shuffled order become
        // the blade carriers.
        for (int i = arriving - 1; i > 0; i--)
        {
            int j = rng.Next(i + 1);
            (order[i], order[j]) = (order[j], order[i]);
        }
        var isBlade = new bool[arriving];
        // The clamp keeps a negative or oversized count from indexing past the array.
        for (int i = 0; i < Math.Clamp(blades, 0, arriving); i++) isBlade[order[i]] = true;
        return isBlade;
    }

    /// <summary>A bandit carries a blade when he has no ranged style.</summary>
    public static bool CarriesABlade(Mob bandit) => bandit.Shoots is RangedStyle.None;

    /// <summary>Hands an arriving batch its weapons out of the camp's blades and guns and returns how many of each it holds.</summary>
    public static (int Blades, int Guns) ArmTheBatch(IReadOnlyList<Mob> batch, int standingBlades, int standingGuns, int siteX, int siteZ, ItemDatabase items)
    {
        // Only non-boss NPCs are armed or counted. The indices into isBlade follow this filtered
        // list, not the batch.
        var arrivals = batch.Where(m => m.Kind.IsNpc && !m.IsBoss).ToList();
        if (arrivals.Count is 0) return (0, 0);
        int blades = BladesAmong(arrivals.Count, standingBlades, standingGuns);
        var isBlade = PickBlades(arrivals.Count, blades, siteX, siteZ, standingBlades + standingGuns);
        // The weapon cycling starts at the camp's standing counts, so successive batches carry on
        // through the lists instead of each restarting at the first item.
        int armedBlade = 0, armedGun = 0, bladeAt = standingBlades, gunAt = standingGuns;
        for (int i = 0; i < arrivals.Count; i++)
        {
            var bandit = arrivals[i];
            bandit.Outfit ??= new Equipment();
            if (isBlade[i])
            {
                // A bandit already carrying a melee weapon keeps it, and no blade is spent. Only
                // bandits who shoot or have an empty main hand are given one.
                if (!CarriesABlade(bandit) || bandit.Outfit.MainHand is null)
                    if (items.Find(CampBlades[bladeAt++ % CampBlades.Length]) is { } blade) bandit.Outfit.Equip(blade);
            }
            else if (items.Find(CampGuns[gunAt++ % CampGuns.Length]) is { } gun) bandit.Outfit.Equip(gun);
            // The tally reads the bandit's actual style after equipping. An item that fails to
            // resolve leaves the bandit counted by whatever he already carried.
            if (CarriesABlade(bandit)) armedBlade++; else armedGun++;
        }
        return (armedBlade, armedGun);
    }

    /// <summary>Arms an arriving batch against the mix of the camp's bandits already standing.</summary>
    public static (int Blades, int Guns) ArmTheCamp(PoiFeature feature, IReadOnlyList<Mob> batch, IEnumerable<Mob> packs, ItemDatabase items)
    {
        var arriving = new HashSet<Mob>(batch);
        // Bandits in the arriving batch are excluded here, so they are not counted twice as
        // standing.
        var standing = packs.Where(m => m.Kind.IsNpc && !m.IsBoss && !arriving.Contains(m)).ToList();
        int blades = standing.Count(CarriesABlade), guns = standing.Count - blades;
        return ArmTheBatch(batch, blades, guns, feature.SiteX, feature.SiteZ, items);
    }

    /// <summary>Up to two bandit-and-watchman pairs: first the bandits already sent at a standing watchman, nearest
    /// first; then the bandits within DuelMetres of their nearest standing watchman.</summary>
    public static List<(Mob Bandit, Mob Guard)> WhoIsSent(IReadOnlyList<Mob> bandits, IReadOnlyList<Mob> guards)
    {
        // A watchman who is down, not defending, or spared is never a target. With none left,
        // nobody is sent.
        var standing = guards.Where(g => g.IsAlive && g.Defends && !g.Spared).ToList();
        var sent = new List<(Mob Bandit, Mob Guard)>();
        if (standing.Count == 0) return sent;
        // Existing pairings come first, so a bandit already sent keeps his watchman while he stays
        // standing.
        foreach (var bandit in bandits
                     .Where(b => Sendable(b) && b.SentAt is { } at && standing.Contains(at))
                     .OrderBy(b => WolfPack.FlatMetres(b.Feet, b.SentAt.Feet))
                     .Take(2))
            sent.Add((bandit, bandit.SentAt));
        foreach (var pick in bandits
                     .Select((b, i) => (Bandit: b, Index: i))
                     .Where(c => Sendable(c.Bandit) && sent.All(s => s.Bandit != c.Bandit))
                     .Select(c => (c.Bandit, c.Index, Away: NearestStanding(c.Bandit)))
                     .Where(c => c.Away.Metres <= DuelMetres)
                     .OrderBy(c => c.Away.Metres)
                     .ThenBy(c => c.Index))
        {
            if (sent.Count >= 2) break;
            sent.Add((pick.Bandit, pick.Away.Mark));
        }
        return sent;

        static bool Sendable(Mob b) =>
            b.IsAlive && b.OnlyWhoIsSent && !b.IsBoss && !b.Scripted
            && CarriesABlade(b);

        (Mob Mark, float Metres) NearestStanding(Mob b)
        {
            var nearest = standing[0];
            float best = float.MaxValue;
            foreach (var s in standing)
            {
                // A watchman more than six metres above or below counts as 1000 metres further
                // away. Another level then loses to anyone on the same one, and he is beyond
                // DuelMetres unless he is the only choice.
                float d = WolfPack.FlatMetres(b.Feet, s.Feet) + (MathF.Abs(b.Feet.Y - s.Feet.Y) > WorldScale.ToVoxels(6) ? 1000 : 0);
                if (d < best) { nearest = s; best = d; }
            }
            return (nearest, best);
        }
    }

    public static bool ArenaUp(PaybackStage stage) => stage is >= PaybackStage.Camp and <= PaybackStage.Boss;

    /// <summary>The smallest ring, in metres, around the stockade's hull (or the site when there is no fence) and
    /// the starting spots, each with its margin: its middle X, Z and its radius rounded up to a tenth.</summary>
    public static (float X, float Z, float RadiusMetres) ArenaRing(IEnumerable<(int X, int Z)> fence, int siteX, int siteZ, int reachVoxels, IReadOnlyList<(float X, float Z)>? starts = null)
    {
        // The ring is worked out in voxels at two per metre and turned back to metres on return.
        double voxelsPerMetre = 2d;
        var holds = new List<(double X, double Z, double Hub)>();
        // The fence is copied only when it is not already a sized collection, so it is enumerated
        // once.
        if (fence is not IReadOnlyCollection<(int X, int Z)> cells) cells = [.. fence];
        if (cells.Count == 0)
            holds.Add((siteX + 0.5, siteZ + 0.5, reachVoxels + ArenaMarginMetres * voxelsPerMetre));
        else
            foreach (var (cellX, cellZ) in HullOf(cells))
                holds.Add((siteX + cellX + 0.5, siteZ + cellZ + 0.5, ArenaMarginMetres * voxelsPerMetre));
        if (starts is not null)
            foreach (var (startX, startZ) in starts)
                holds.Add((startX, startZ, ArenaStartMarginMetres * voxelsPerMetre));
        double loX = holds.Min(h => h.X), hiX = holds.Max(h => h.X);
        double loZ = holds.Min(h => h.Z), hiZ = holds.Max(h => h.Z);
        // These are nested ternary searches: 60 rounds on X, each running 60 rounds on Z. The
        // worst-case distance plus radius is convex in the centre, so the search closes in on the
        // smallest enclosing ring. Sixty rounds shrink each range by a factor of about (2/3)^60.
        for (int step = 0; step < 60; step++)
        {
            double x1 = loX + (hiX - loX) / 3, x2 = hiX - (hiX - loX) / 3;
            if (BestZ(x1, out _) < BestZ(x2, out _)) hiX = x2; else loX = x1;
        }
        double middleX = (loX + hiX) * 0.5;
        double radius = BestZ(middleX, out double middleZ);
        // The radius is rounded up to a tenth of a metre, so the ring never falls short. 23.41
        // metres becomes 23.5.
        return ((float)middleX, (float)middleZ, MathF.Ceiling((float)(radius / voxelsPerMetre) * 10f) / 10f);

        double Worst(double cx, double cz)
        {
            double worst = 0;
            foreach (var (hx, hz, hub) in holds)
                worst = Math.Max(worst, Math.Sqrt((hx - cx) * (hx - cx) + (hz - cz) * (hz - cz)) + hub);
            return worst;
        }

        double BestZ(double cx, out double cz)
        {
            double lo = loZ, hi = hiZ;
            for (int round = 0; round < 60; round++)
            {
                double m1 = lo + (hi - lo) / 3, m2 = hi - (hi - lo) / 3;
                if (Worst(cx, m1) < Worst(cx, m2)) hi = m2; else lo = m1;
            }
            cz = (lo + hi) * 0.5;
            return Worst(cx, cz);
        }
    }

    /// <summary>The convex hull of a set of cells (monotone chain).</summary>
    private static List<(int X, int Z)> HullOf(IEnumerable<(int X, int Z)> cells)
    {
        var sorted = cells.Distinct().OrderBy(c => c.X).ThenBy(c => c.Z).ToList();
        // Fewer than three distinct cells are returned as they are.
        if (sorted.Count < 3) return sorted;
        var hull = new List<(int X, int Z)>();
        foreach (var cell in sorted)
        {
            while (hull.Count >= 2 && Cross(hull[^2], hull[^1], cell) <= 0L) hull.RemoveAt(hull.Count - 1);
            hull.Add(cell);
        }
        // The upper pass must not pop back into the finished lower chain.
        int lower = hull.Count + 1;
        for (int i = sorted.Count - 2; i >= 0; i--)
        {
            while (hull.Count >= lower && Cross(hull[^2], hull[^1], sorted[i]) <= 0L) hull.RemoveAt(hull.Count - 1);
            hull.Add(sorted[i]);
        }
        // The last point repeats the first sorted cell and is removed.
        hull.RemoveAt(hull.Count - 1);
        return hull;

        static long Cross(
            (int X, int Z) o,
            (int X, int Z) a,
            (int X, int Z) b) =>
            (long)(a.X - o.X) * (b.Z - o.Z) - (long)(a.Z - o.Z) * (b.X - o.X);
    }

    /// <summary>The bandit counter's text while the camp is being fought, otherwise null.</summary>
    public static string? MeterText(PaybackStage stage, int standing, bool campPaid = false)
    {
        // A negative standing count means the counter is not shown.
        if (stage != PaybackStage.Camp || campPaid || standing < 0) return null;
        return $"{BanditsLeft}  {standing}";
    }

    public static PaybackStage? RestoredStage(bool raidOver, bool paybackOver, bool paybackOn, bool onTheChief)
    {
        // Without a finished raid there is nothing to restore. A null stage differs from None,
        // which means the raid is over but payback was never started.
        if (!raidOver) return null;
        return paybackOver ? PaybackStage.Done
            : paybackOn ? (onTheChief ? PaybackStage.Boss : PaybackStage.Camp)
            : PaybackStage.None;
    }

    public static PaybackStage? RestoredStage(QuestKeeper quests) =>
        RestoredStage(
            quests.Finished("bandit_raid"),
            quests.Finished("payback"),
            quests.IsOn("payback"),
            quests.Objective?.Id == "defeat_the_gunslinger" || quests.Next?.Id == "defeat_the_gunslinger");

    /// <summary>Rebuilds a run from the saved quests; a run on the camp or the boss restarts as a death with the kept kit.</summary>
    public static PaybackRun? Restore(QuestKeeper quests, Player player, CaptainsKit? kept, (int, int, string)? town)
    {
        if (RestoredStage(quests) is not { } stage) return null;
        // A saved run on the boss that is still waiting for its next objective is treated as a
        // camp already cleared. It restores to Camp with CampPaid set and without giving the
        // objective.
        bool campPaid = stage == PaybackStage.Boss && quests.Waiting;
        if (campPaid) stage = PaybackStage.Camp;
        var run = new PaybackRun(stage) { Town = town, CampPaid = campPaid };
        if (stage is not (PaybackStage.Camp or PaybackStage.Boss)) return run;
        run.BossShown = stage == PaybackStage.Boss;
        run.Died = true;
        // A kit passed in wins. Otherwise the player's current kit is taken as the one to restore
        // on the respawn.
        run.Kit = kept ?? CaptainsKit.Take(player);
        // Any other waiting objective is handed out now, so the restored run has it active.
        if (quests.Waiting && !campPaid) quests.Give();
        return run;
    }

    public static bool ChestsHidden(PaybackStage stage) => ArenaUp(stage);

    public static bool CampHeldDown(PaybackStage stage, bool campQuiet, bool campPaid = false) =>
        stage is > PaybackStage.Camp and <= PaybackStage.BossDown || campQuiet || campPaid;

    public static bool CampMustWait(PaybackStage stage, bool campKnown, bool searched, string poiId) =>
        stage is >= PaybackStage.Camp and <= PaybackStage.Boss
        && !campKnown && !searched
        && string.Equals(poiId, CampPoiId, StringComparison.OrdinalIgnoreCase);

    public static StoryLine ChiefLine(string name) => new StoryLine(name.ToUpperInvariant(), "WHO'S BEEN KILLING MY BOYS?");

    /// <summary>Up to count fire spots, highest first, each at least apart from the others on the ground plane.</summary>
    public static List<Vector3> PickFires(IEnumerable<Vector3> tops, int count, float apart)
    {
        var fires = new List<Vector3>();
        // Highest tops are tried first. A candidate closer than `apart` on the ground plane to any
        // chosen fire is skipped, so fewer than `count` may come back.
        foreach (var top in tops.OrderByDescending(t => t.Y))
        {
            if (fires.Count >= count) break;
            if (!fires.Any(f => Vector2.Distance(new Vector2(f.X, f.Z), new Vector2(top.X, top.Z)) < apart))
                fires.Add(top);
        }
        return fires;
    }

    /// <summary>A random line index that is not the last one said.</summary>
    public static int NextLine(Random random, int last, int count)
    {
        // With one line or none, this always returns 0.
        if (count <= 1) return 0;
        if (last < 0 || last >= count) return random.Next(count);
        // The pick is drawn from count − 1 values and shifted past `last`, so every other line is
        // equally likely. With count 4 and last 1, picks 0, 1 and 2 map to 0, 2 and 3.
        int pick = random.Next(count - 1);
        return pick < last ? pick : pick + 1;
    }

    /// <summary>The site nearest to a cell, or null when there are none.</summary>
    public static (int X, int Z)? Nearest(IEnumerable<(int X, int Z)> sites, (int X, int Z) from)
    {
        (int X, int Z)? nearest = null;
        long best = long.MaxValue;
        foreach (var site in sites)
        {
            // Long arithmetic keeps the squared distance of far-apart cells from overflowing. Ties
            // keep the first site seen.
            long dx = site.X - from.X, dz = site.Z - from.Z;
            long distance = dx * dx + dz * dz;
            if (distance < best)
            {
                best = distance;
                nearest = site;
            }
        }
        return nearest;
    }

    /// <summary>
    /// This array is indexed in parallel with Names, one entry per watchman.
    /// </summary>
    public static readonly string[] Designs = { "town_guard", "town_guard_2", "town_guard" };
    public static readonly string[] Names = { Sergeant, Corporal, Guard };
    public static readonly StoryLine YesLine = new StoryLine(Sergeant, "HA! I CAN'T WAIT TO SEE YOU WORK. WE MOVE NOW.", "LEAD THE WAY.");
    public static readonly StoryLine NoLine = new StoryLine(Sergeant, "FAIR ENOUGH. WE'LL BE RIGHT HERE WHEN YOU'RE READY.");
    public static readonly IReadOnlyList<StoryLine> BriefingLines =
    [
        new StoryLine(Sergeant, "THERE IT IS. BLACKSTAKE HOLD. EVERY RAID ON OUR ROADS STARTS BEHIND THOSE STAKES.", "HOW MANY OF THEM?"),
        new StoryLine(Corporal, "TOO MANY TO COUNT FROM HERE. AND A GOOD MANY OF THEM ARE CARRYING GUNS NOW.", "THEN WE DON'T STAND STILL."),
        new StoryLine(Sergeant, "WE KILL THEM ALL. EVERY LAST ONE. NOBODY RIDES OUT OF THERE TO WARN ANYONE.", "AND THEN?"),
        new StoryLine(Sergeant, "THEN WE BURN IT. THE STAKES, THE TENTS, THE HALL - THE LOT. THEY WON'T HAVE ANYTHING TO COME BACK TO.", "LET'S END THIS."),
        new StoryLine(Guard, "ON YOUR LEAD, CAPTAIN.")
    ];

    public static readonly (float, float)[] Slots = { (2.6f, 2.4f), (2.6f, -2.4f), (4.4f, 0f) };

    public static readonly string[] CampGuns = { "ashfell_musket", "briarhold_pistol", "iron_barrel_musket", "ashfell_pistol" };
    public static readonly string[] CampBlades = { "forged_sword_2", "copper_bladed_sword" };

    public static readonly float[] EntranceCameraReaches = { EntranceCameraMetres, 9, 6, 11 };
    public static readonly float[] EntranceCameraTurns = { 0.38f, -0.38f, 0.6f, -0.6f, 0.85f, -0.85f, 0.15f, -0.15f };
    public static readonly float[] EntranceCameraLifts = { EntranceCameraUp, 1.8f, 3 };

    public static readonly IReadOnlyList<StoryLine> AfterLines =
    [
        new StoryLine(Sergeant, "HE'S DOWN. BY THE STARS, CAPTAIN - YOU TOOK HIM ALL ON YOUR OWN.", "YOU HELD THE LINE."),
        new StoryLine(Corporal, "WE HELD THE DIRT, MORE LIKE. HE PUT US DOWN LIKE SACKS OF FLOUR, AND YOU JUST KEPT GOING.", "HE WAS QUICK."),
        new StoryLine(Guard, "NOT QUICK ENOUGH. THE TOWN'S GOING TO SING ABOUT THIS ONE FOR YEARS.", "LET THEM."),
        new StoryLine(Sergeant, "WE'LL HEAD BACK AND TELL THE MAYOR. FIND US BY THE HALL - THE FIRST ROUND'S ON US.", "I'LL HOLD YOU TO THAT."),
    ];

    public static readonly float[] LeaveCameraMetres = { 16, 13, 19 };
    public static readonly float[] LeaveCameraAside = { 3.5f, 5.5f, 1.5f };

    public static readonly Vector3 FireSmokeColour = new Vector3(0.17f, 0.16f, 0.15f);

    public static readonly string[] HuddleChatter =
    {
        "YOU SAW IT TOO. NOTHING COULD STOP THEM.",
        "WE GO SOON, OR WE DON'T GO AT ALL.",
        "BLACKSTAKE HOLD. I'VE SEEN THE SMOKE FROM THE RIDGE.",
        "AYE.",
        "THE MAYOR WON'T LIKE IT.",
        "THE MAYOR WASN'T OUT THERE.",
        "MY HANDS STILL WON'T STOP SHAKING.",
        "HMM.",
        "THEY'LL BE BACK IF WE DON'T GO TO THEM.",
        "QUIET - HERE THEY COME.",
    };

    public static readonly string[] HomewardChatter =
    {
        "DID YOU SEE HIM FLY? LIKE A CROW!",
        "MY HEAD'S STILL RINGING.",
        "THE FIRST ROUND'S ON YOU, PELL.",
        "AYE.",
        "WE'RE TELLING IT MY WAY.",
        "TWO PISTOLS. WHO CARRIES TWO PISTOLS?",
        "HMM.",
        "I'LL SLEEP FOR A WEEK.",
        "BURN IT ALL, HE SAYS. WITH WHAT, MY BOOTS?",
    };
}
