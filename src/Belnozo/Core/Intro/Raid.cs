using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core.Intro;

/// <summary>
/// The bandit raid that ends the intro.
/// </summary>
public static class Raid
{
    /// <summary>What the raid chant is called.</summary>
    public const string Song = "story/Bandit Raid.mp3";

    public const float SongGain = 1.5f;

    /// <summary>How far below the bed the fight sounds play.</summary>
    public const float FightSoundScale = 0.5f;

    /// <summary>The bed once the fighting starts.</summary>
    public const float FightSongGain = 2.2f;

    public const float FightMixSeconds = 1.2f;

    public const string AskLine = "SO, ABOUT GETTING TO THE FAR LANDS...";

    public const string FoodWarning = "YOU'LL WANT TO MAKE SURE YOU HAVE FOOD.";

    public const string MapAsk = "TALK TO THE MAYOR";

    /// <summary>The girl who runs out of the wood.</summary>
    public const string GirlDesign = "raid_girl";

    /// <summary>Her name.</summary>
    public const string GirlName = "TILLY";

    public const float ShockSeconds = 3.2f;

    /// <summary>When the bandits pin her.</summary>
    public const float PinAt = 30f;

    public const float PinLeapFromMetres = 4.5f;

    public const float PinLeapSeconds = 0.8f;

    public const float PinHeldSeconds = 2f;

    public const float PinChestMetres = 0.45f;

    public const float PinStandMetres = 0.75f;

    public const float MemoryFaceSeconds = 1.8f;

    public const float MemoryAimSeconds = 2f;

    public const float MemoryShotSeconds = 0.35f;

    public const float MemoryFallSeconds = 2.2f;

    public const float MemoryBehindMetres = 12f;

    public const float MemoryRifleMetres = 7f;

    public const float MemoryOutsideMetres = 7f;

    public const float ClearingMetres = 6f;

    public const float MemoryClearingMetres = 7.5f;

    public const float ClearingSearchMetres = 30f;

    public const float ClearingApartMetres = 20f;

    /// <summary>How far short of the well the raid stands.</summary>
    public const float WellClearingMetres = 3f;

    public const float ClearingHeadroomMetres = 3.4f;

    public const float MemoryFaceMetres = 2.8f;

    public const float CrowdPenaltyMetres = 6f;

    public const float MemorySaturation = 0.12f;

    public const float MemoryMuffle = 1f;

    /// <summary>The one line she speaks during the raid.</summary>
    public static readonly StoryLine[] GirlLines = new[]
    {
        new StoryLine("TILLY", "BANDITS! BANDITS ON THE ROAD - THEY'RE RIGHT BEHIND ME!", "")
    };

    public static readonly Vector4 MemoryWash = new Vector4(0.55f, 0.42f, 0.25f, 0.24f);

    public const float ComeBackSeconds = 1.8f;

    public const float LaunchSeconds = 2.6f;

    public const float LaunchAirSeconds = 1.6f;

    /// <summary>How far up he's thrown.</summary>
    public const float LaunchMetres = 9f;

    public const float PinHeadBackMetres = 0.75f;

    public const float PinHeadUpMetres = 0.55f;

    public const float EyesShotAlongMetres = 0.2f;

    public const float EyesShotUpMetres = 1.3f;

    public const float EyesShotPastMetres = 0.18f;

    public const float EyesShotFov = 44f;

    public const float ThrowLaneMetres = 1.25f;

    public const float LandingRoomMetres = 1.5f;

    public const float ShortestThrowMetres = 5f;

    public const float ThrowEyeAcrossMetres = 6.5f;

    public const float ThrowEyeAlongMetres = 2f;

    public const float ThrowEyeUpMetres = 0.7f;

    public const int ThrowWays = 24;

    public const float ThrowEyeRoomMetres = 2.5f;

    /// <summary>What he does once set down.</summary>
    public const string PinnedClip = "pinned";

    public const string PinDownClip = "pin-down";

    /// <summary>What he does on being thrown off.</summary>
    public const string ThrowOffClip = "throw-off";

    public const string TumbleClip = "intro-tumble";

    public const string MemoryFallClip = "collapse";

    public const string MemoryRiseClip = "rifle-rise";

    public const float RoutSeconds = 3.5f;

    public const string ShockClip = "shock";

    public const float ShockStagger = 0.18f;

    public const float FieldTalkMetres = 2.6f;

    public const float ShockShotMetres = 7.5f;

    public const float ShockShotFov = 58f;

    public const float ShockRowMetres = 2.6f;

    public const float ShockNearMetres = 2.4f;

    public const float ShockFarMetres = 5f;

    /// <summary>How far to the side of the mayor the line fans out.</summary>
    public const float ShockArcRadians = 1.45f;

    /// <summary>How much each man's facing is turned either way.</summary>
    public const float ShockTurnRadians = 0.5f;

    public const float ShockGapMetres = 0.6f;

    public const float PointShotBackMetres = 1f;

    public const float PointShotSideMetres = 2f;

    public const float PointShotUpMetres = 1.8f;

    public const float PointShotFov = 46f;

    public const float HallStandMetres = 2.2f;

    public const int PointsOnLine = 1;

    public const string PointClip = "point";

    public const float MapAfterSeconds = 0.8f;

    public const string StandingTitle = "TOWN STANDING";

    public static readonly string[] StandingLines = new[]
    {
        "EVERY TOWN KEEPS ITS OWN OPINION OF YOU.",
        "NOT KNOWN - WELL KNOWN - POPULAR - REVERED",
        "RAISE IT WITH WORK FROM A TOWN'S BOARD AND ITS PEOPLE.",
        "A GOOD NAME BUYS CHEAPER HOMES, AND A RUN FOR MAYOR.",
        "CLICK A TOWN ON THE MAP TO SEE WHERE YOU STAND."
    };

    public const float SideOneAt = 4.5f;

    public const float SideTwoAt = 7.3f;

    public const float SurroundedAt = 10f;

    public const float BanditEyesAt = 11.4f;

    public const float MayorEyesAt = 13.7f;

    public const float BirdsEyeAt = 16f;

    public const float GroundAt = 18f;

    public const float RunUpAt = 19f;

    public const float LeapAt = 19.2f;

    public const float SmashAt = 20f;

    public const float ControlAt = 21f;

    public const float SqueezeSeconds = 0.35f;

    /// <summary>How far from the centre a way out has to be to count.</summary>
    public const float MinWayVoxels = 8f;

    /// <summary>How far apart two ways out must bear to be different ways.</summary>
    public const float WaysApartRadians = 0.6f;

    public const float BearingRimShare = 0.75f;

    public const float WellClearMetres = 3f;

    public const float GatherFromWellMetres = 6f;

    public const float GatherToWellMetres = 18f;

    public const float GatherLevelMetres = 0.45f;

    public const int GatheringPlaces = 8;

    public static readonly float[] GatherAside = new[] { 0f, 2.5f, -2.5f, 5f, -5f };

    public const float GirlOutsideMetres = 14f;

    public const float GirlEyeInsideMetres = 10f;

    public const float GateEyeUpMetres = 1.7f;

    public const float GirlMetresPerSecond = 5f;

    public const float GirlFov = 40f;

    public const float GirlPastEyeMetres = 4f;

    public const float GirlSeconds = 5.5f;

    public const float TalkApartMetres = 2.6f;

    public const float ZoomBackMetres = 5f;

    public const float ZoomUpMetres = 2.6f;

    public const float ZoomOutsideMetres = 4f;

    public const float ZoomFromFov = 58f;

    public const float ZoomFrameMetres = 12f;

    public const float GateFov = 46f;

    public const float BirdsReachMetres = 30f;

    public const float EyesFov = 40f;

    public const float EyesMetres = 1.15f;

    public const float RunUpMinMetresPerSecond = 1f;

    public const float RunUpMaxMetresPerSecond = 7f;

    public const float HideMetres = 18f;

    public const float ArrivalOutsideMetres = 10f;

    public const float ArrivalFromGatheringMetres = 28f;

    public static readonly float[] WayOutsideMetres = new[] { 7.7f, 13.1f, 18f };

    /// <summary>How much of a bandit's height is its eyes, when the mob has none to measure.</summary>
    public const float EyeShareFallback = 0.78f;

    /// <summary>How far below the top of the eye row the eye line is taken to be.</summary>
    public const float EyeRowDrop = 2.17f;

    public const float SideEyeInsideMetres = 7f;

    public const int Waves = 3;

    public const float WaveGapMetres = 4f;

    public const float SwarmAlongMetres = 2.6f;

    public const float SwarmAcrossMetres = 4.5f;

    /// <summary>How much a wave's pace varies either way.</summary>
    public const float SwarmPaceSpread = 0.3f;

    public const float WalkInSprintBlend = 0.35f;

    /// <summary>How many guards hold the line.</summary>
    public const int Guards = 5;

    /// <summary>How far ahead of the middle the guards' line stands.</summary>
    public const float GuardLineMetres = 4f;

    /// <summary>Each guard's place along the line.</summary>
    public const float GuardSpacingMetres = 2.2f;

    public const int MainSideCount = 12;

    public const int OtherSideCount = 9;

    public const float WalkInMetresPerSecond = 1.8f;

    public const float ChargeMetresPerSecond = 3f;

    public const float GuardsChargeMetresPerSecond = 2f;

    public const float GuardsChargeAt = 16.3f;

    public const float LaneSpreadMetres = 2.2f;

    public const float BirdsGapMetres = 20f;

    public const float SidesAtMetres = 28f;

    public const float BirdsRowMetres = 3f;

    public const float SwarmOffAtSmashMetres = 8f;

    public const float SidesOffAtSmashMetres = 16f;

    public const float GuardsBraceAt = 16.9f;

    public const float RunUpMetres = 5.5f;

    public const float LeapFromMetres = 4.5f;

    public const float LandShortMetres = 0f;

    public const float RunOutSeconds = 0.6f;

    public const float RunOutMetresPerSecond = 4f;

    public const float LeapFov = 56f;

    public const float LeapTopMetres = 4.5f;

    public const float LeapLookShare = 0.6f;

    public static readonly float[] LeapEyeBackMetres = new[] { 3.5f, 5f, 2.5f };

    public static readonly float[] LeapEyeAsideMetres = new[] { 3f, -3f, 4.5f, -4.5f };

    public static readonly float[] LeapEyeUpMetres = new[] { 1.6f, 2.6f, 3.8f };

    public static readonly float[] EyeNearer = new[] { 0f, 1.5f, 3f };

    public static readonly float[] EyeLifts = new[] { 0f, 1.5f, 3f };

    public const float GuardsFromBackMetres = 4f;

    public const float GuardsFromSideMetres = 5.5f;

    public const float GuardsRunInMetresPerSecond = 3.6f;

    public const float GatherWaitSeconds = 3.2f;

    /// <summary>How many bandits the field holds at most.</summary>
    public const int FieldSize = 30;

    public const float ArrivalSeconds = 0.5f;

    public const int ArrivalsAtOnceMost = 4;

    public const int ShortPerArrival = 3;

    public const float NearWayShare = 0.7f;

    public const int OpeningSize = 18;

    public const float GuardBlow = 4f;

    public const float TownsfolkBlow = 3f;

    public const float BulletEase = -1f;

    public const float GuardReplenishSeconds = 4f;

    public const float KnockOutHealth = 1f;

    public const float HelpUpMetres = 2.2f;

    public const float HelpUpHealth = 0.5f;

    public const string HelpUpPrompt = "HELP UP  E";

    public const string KnockedOutLine = "KNOCKED OUT";

    public const string HelpedUpLine = "BACK ON THEIR FEET";

    public const float MayorBlow = 2f;

    public const float FightRadiusMetres = 40f;

    public const string StayLine = "THE TOWN NEEDS YOU - STAY AND FIGHT";

    public const float StayEverySeconds = 2.5f;

    public const float LeapEverySeconds = 5f;

    public const float WhirlwindEverySeconds = 1.5f;

    public const int LeapsAtOnce = 1;

    public const int WhirlwindsAtOnce = 2;

    public const float LeashMetres = 40f;

    public const string MeterLabel = "SURVIVE THE RAID";

    public const string SwordItem = "stone_longsword";

    public const string MeatItem = "cooked_meat_wolf";

    public const int MeatCount = 10;

    public const float HomeSeconds = 25f;

    public const float GuardsGoneSeconds = 60f;

    public const float GuardsGoneMetres = 45f;

    public const float AftermathQuietSeconds = 20f;

    public const float ShakeSeconds = 0.8f;

    public const float ShakeMetres = 0.4f;

    public const float SmashThrowMetres = 4.5f;

    public const float KnockDownMetres = 4.5f;

    public const float KnockDownHurt = 0.1f;

    public const float KnockDownThrowMetres = 2.5f;

    public const float DownSeconds = 2.2f;

    public const int KnockedDown = 2;

    public const int DustPuffs = 12;

    public const string FallClip = "collapse";

    public const string RiseClip = "intro-getup";

    /// <summary>The least share, in percent, of a wave that fights hand to hand.</summary>
    public const int MeleeLeastPercent = 75;

    public static StoryLine[] MayorLines(string mayor)
    {
        return new[]
        {
            new StoryLine(mayor, "HAHA! STILL ON ABOUT THE FAR LANDS? I TOLD YOU, FRIEND - THEY'RE A FAIRY TALE. A MYTH. A LEGEND THEY TELL CHILDREN.", ""),
            new StoryLine(mayor, "ANYONE WHO WENT LOOKING FOR THEM NEVER CAME BACK. AND THE FEW WHO DID GAVE UP, AND STARTED A LIFE RIGHT HERE.", ""),
            new StoryLine(mayor, "LOOK AROUND YOU - GOOD LAND, GOOD PEOPLE, AND A TOWN THAT COULD USE A FIGHTER. SETTLE DOWN WITH US. MAKE YOUR HOME HERE.", ""),
        };
    }

    public static StoryLine[] SurroundedLines(string mayor)
    {
        return new[]
        {
            new StoryLine(mayor, "WE'RE SURROUNDED. GET READY, BOYS!", ""),
        };
    }

    /// <summary>Where the i-th of n shocked men stands around the mayor, and which way he faces.</summary>
    public static (Vector3 At, Vector3 Look) ShockSpot(Vector3 mayor, Vector3 look, int i, int n, Random rng)
    {
        // With one man he stands dead ahead; otherwise the i-th takes the i-th of n equal slices,
        // jittered within its middle half, so neighbours never swap sides. With n = 4, i = 0 lands
        // between 0.0625 and 0.1875.
        var share = n <= 1 ? 0.5f : (i + 0.25f + rng.NextSingle() * 0.5f) / n;
        // Maps the share from 0..1 to -ShockArcRadians..+ShockArcRadians either side of the
        // mayor's facing.
        var arc = (share * 2f - 1f) * ShockArcRadians;
        // Splits the near-to-far span into two equal bands with a gap between: (5 - 2.4 - 0.6) / 2
        // = 1 metre each.
        var band = (ShockFarMetres - ShockNearMetres - ShockGapMetres) / 2f;
        // Even men stand in the near band (2.4 to 3.4 m), odd men in the far band (4.0 to 5.0 m),
        // so adjacent men in the arc are staggered in depth.
        var metres = ShockNearMetres + (i % 2 == 0 ? 0f : band + ShockGapMetres) + rng.NextSingle() * band;
        return (mayor + Turned(look, arc) * WorldScale.ToVoxels(metres),
            Turned(look, (rng.NextSingle() * 2f - 1f) * ShockTurnRadians));
    }

    public static StoryLine[] FieldLines(string mayor)
    {
        return new[]
        {
            new StoryLine(mayor, "LET'S GET THEM CLEANED UP.", ""),
            new StoryLine(mayor, "YOU - COME WITH ME.", ""),
        };
    }

    public static StoryLine[] HallLines(string mayor)
    {
        return new[]
        {
            new StoryLine(mayor, "HA! WHAT DID I SAY - A TOWN THAT COULD USE A FIGHTER! I'VE NEVER SEEN ANYONE HOLD A FIELD LIKE THAT, CAPTAIN.", ""),
            new StoryLine(mayor, "I'M GOING TO SAY SOMETHING I DON'T NORMALLY SAY...", ""),
            new StoryLine(mayor, "BUT I MIGHT KNOW SOMEONE WHO CAN HELP WITH YOUR... DESTINATION GOALS.", ""),
            new StoryLine(mayor, "IF THEY'RE EVEN REAL, THAT IS! HA!", ""),
            new StoryLine(mayor, "BUT THE GUY I KNOW WON'T TALK TO JUST ANYONE. YOU'VE GOT TO BE A REAL TRUSTWORTHY GUY AROUND HERE.", ""),
            new StoryLine(mayor, "GET YOUR NAME OUT THERE, AND THEN COME BACK AND TALK TO ME.", ""),
        };
    }

    /// <summary>The ways out of a settlement: its gates, then wall gates, then roads if it has no gates.</summary>
    public static List<(Vector2 At, string Kind)> WaysOf(SettlementLayout layout)
    {
        var found = new List<(Vector2 At, string Kind)>();
        void Take(IEnumerable<SettlementLayoutCell> cells, string kind)
        {
            foreach (var c in cells)
            {
                var at = new Vector2(c.X, c.Z);
                // Cells too close to the centre are skipped as ways out; this is measured in
                // voxels, not metres.
                if (at.Length() < MinWayVoxels)
                    continue;
                var bearing = MathF.Atan2(at.Y, at.X);
                // one each, and far enough from one already taken to be a different way out
                if (!found.Any(w => AngleBetween(MathF.Atan2(w.At.Y, w.At.X), bearing) < WaysApartRadians))
                    found.Add((at, kind));
            }
        }
        // A null layout gives an empty list, which ThreeWays turns into a single straight bearing.
        if (layout == null)
            return found;
        // Gates are taken first so that, when a wall gate or road bears close to one, the gate
        // wins.
        Take(layout.Gates, "gate");
        Take(layout.WallGates, "wall gate");
        // Roads count only when the layout has no gates; wall gates alone do not stop roads being
        // taken.
        if (layout.Gates.Count == 0)
            Take(layout.Exits(), "road");
        return found;
    }

    /// <summary>Three bearings to look down: the found ways, topped up with bearings in the widest
    /// gaps, a third of a turn apart when only one was found, and one straight out when none were.</summary>
    public static List<(Vector2 At, string Kind)> ThreeWays(IReadOnlyList<(Vector2 At, string Kind)> found, float rim)
    {
        // At most three found ways are kept, in the order WaysOf found them.
        var ways = found.Take(3).ToList();
        if (ways.Count == 0)
            ways.Add((new Vector2(rim, 0f), "bearing"));
        // A single way is topped up at plus and minus a third of a turn, not by the widest-gap
        // search.
        if (ways.Count == 1)
        {
            var bearing = MathF.Atan2(ways[0].At.Y, ways[0].At.X);
            foreach (var turn in new[] { 2f * MathF.PI / 3f, -2f * MathF.PI / 3f })
                ways.Add((new Vector2(MathF.Cos(bearing + turn), MathF.Sin(bearing + turn)) * rim, "bearing"));
            return ways;
        }
        // Each pass halves the widest angular gap between the bearings already held, wrapping the
        // last one round to the first plus a full turn. With bearings at 0 and pi/2, the widest
        // gap runs from pi/2 to 2 pi, so the new bearing is 5 pi / 4.
        while (ways.Count < 3)
        {
            var taken = ways.Select(w => MathF.Atan2(w.At.Y, w.At.X)).OrderBy(a => a).ToList();
            var best = -1f;
            var at = 0f;
            for (var i = 0; i < taken.Count; i++)
            {
                var from = taken[i];
                var to = i + 1 < taken.Count ? taken[i + 1] : taken[0] + 2f * MathF.PI;
                if (to - from > best)
                {
                    best = to - from;
                    at = (from + to) * 0.5f;
                }
            }
            ways.Add((new Vector2(MathF.Cos(at), MathF.Sin(at)) * rim, "bearing"));
        }
        return ways;
    }

    public static float AngleBetween(float a, float b)
    {
        // The result is the shorter way round, always between 0 and pi, whatever turns a and b
        // carry. With 0.1 and 2 pi - 0.1, the difference is 0.2.
        var turn = MathF.Abs(a - b) % (2f * MathF.PI);
        return turn > MathF.PI ? 2f * MathF.PI - turn : turn;
    }

    public static bool OffTheWell(Vector3 place, Vector3 well)
        => new Vector2(place.X - well.X, place.Z - well.Z).Length() >= WorldScale.ToVoxels(WellClearingMetres);

    /// <summary>
    /// Gives the field of view that frames ZoomFrameMetres at the given distance, clamped to 8..30
    /// degrees. Distances under a metre count as one metre, so it never divides by zero.
    /// </summary>
    public static float ZoomToFov(float metres)
        => Math.Clamp(2f * MathF.Atan(ZoomFrameMetres * 0.5f / MathF.Max(1f, metres)) * 180f / MathF.PI, 8f, 30f);

    /// <summary>How much of a mob's height is its eye line - the highest row holding two or more eye
    /// cells, else the highest eye cell.</summary>
    public static float EyeShare(IReadOnlyList<MobCellData> cells)
    {
        // With no cells there is no height to measure, so the fallback share is used.
        if (cells.Count == 0)
            return EyeShareFallback;
        var height = cells.Max(c => c.Y) + 1;
        var eyes = cells.Where(c => c.Material == MobMaterial.Eye || c.Material == MobMaterial.EyeDark).ToList();
        if (eyes.Count == 0 || height <= 0)
            return EyeShareFallback;
        // A row with two or more eye cells is taken to be the eye line. With no such row, the
        // highest single eye cell is used.
        var row = eyes.GroupBy(c => c.Y)
            .Where(r => r.Count() >= 2)
            .Select(r => r.Key)
            .DefaultIfEmpty(eyes.Max(c => c.Y))
            .Max();
        // Takes the middle of the chosen row and drops it by EyeRowDrop cells. With the row at 9
        // and a height of 12, (9.5 - 2.17) / 12 is about 0.61.
        return (row + 0.5f - EyeRowDrop) / height;
    }

    /// <summary>How fast this wave is run down the road, as a share either way.</summary>
    public static float SwarmPace(float roll)
        => 1f + (Math.Clamp(roll, 0f, 1f) * 2f - 1f) * SwarmPaceSpread;

    /// <summary>Where the i-th guard stands in the line ahead of the middle.</summary>
    public static Vector3 GuardSpot(Vector3 middle, Vector3 look, int i)
    {
        var side = new Vector3(-look.Z, 0f, look.X);
        // Centres the line on the middle guard: with 5 guards, i = 0..4 gives offsets of -4.4,
        // -2.2, 0, 2.2 and 4.4 metres.
        var offset = (i - (Guards - 1) / 2f) * GuardSpacingMetres;
        return middle + look * WorldScale.ToVoxels(GuardLineMetres) + side * WorldScale.ToVoxels(offset);
    }

    public static (Vector3 At, Vector3 Across, Vector3 Walked) Gathered(Vector3 middle, Vector3 look)
    {
        var side = new Vector3(-look.Z, 0f, look.X);
        return (
            At: middle + look * WorldScale.ToVoxels(1.2f),
            Across: middle - look * WorldScale.ToVoxels(0.6f) - side * WorldScale.ToVoxels(GuardSpacingMetres),
            Walked: middle - look * WorldScale.ToVoxels(EyesShotAlongMetres) + side * WorldScale.ToVoxels(GuardSpacingMetres));
    }

    public static float LeapReachMetres(float airTime, float chaseMetresPerSecond)
        => MathF.Max(chaseMetresPerSecond * 4f, 6f) * airTime;

    /// <summary>Where the i-th guard runs in from - behind the middle and out to his side; the
    /// middle guard starts at his spot.</summary>
    public static Vector3 GuardFrom(Vector3 middle, Vector3 look, int i)
    {
        var spot = GuardSpot(middle, look, i);
        var offset = (i - (Guards - 1) / 2f) * GuardSpacingMetres;
        // The centre guard has no side to come from, so he starts already on his spot.
        if (MathF.Abs(offset) < 0.01f)
            return spot;
        var side = new Vector3(-look.Z, 0f, look.X);
        // Starts GuardLineMetres behind the middle and GuardsFromSideMetres further out than his
        // own spot, on the same side.
        return middle - look * WorldScale.ToVoxels(GuardLineMetres) + side * WorldScale.ToVoxels(MathF.Sign(offset) * GuardsFromSideMetres + offset);
    }

    /// <summary>How many of the men left at the gate join now.</summary>
    public static int ArrivalsDue(int onTheField, float now, float lastArrivalAt)
    {
        // Nothing arrives once the field is full or within ArrivalSeconds of the last arrival.
        var due = FieldSize - onTheField;
        if (due <= 0 || now - lastArrivalAt < ArrivalSeconds)
            return 0;
        // a share of what's still outstanding, never the whole swarm at once
        return Math.Min(due, Math.Min(ArrivalsAtOnceMost, 1 + (due - 1) / ShortPerArrival));
    }

    public static string ArrivalDesign(int arrival)
        => Ambush.ArrivalDesign(arrival);

    public static bool ArrivalRifle(int arrival) => Ambush.ArrivalRifle(arrival);

    /// <summary>How many of a wave may fight with the rifle.</summary>
    public static int GunsMost(int bandits) => bandits - (MeleeLeastPercent * bandits + 99) / 100;

    /// <summary>Whether one more gun is allowed onto the field.</summary>
    public static bool GunAllowed(int standing, int standingGuns)
    {
        // Counts the newcomer in both the head count and the gun count before checking the cap.
        var most = GunsMost(standing + 1);
        return standingGuns + 1 <= most;
    }

    /// <summary>A bandit who would stand as one gun too many on the field is handed his design's
    /// camp blade instead - the brute the heavier one. True when he was.</summary>
    public static bool KeepToTheBlade(Belnozo.Entities.Mob bandit, string design, int standing, int standingGuns, ItemDatabase items)
    {
        if (Payback.CarriesABlade(bandit) || GunAllowed(standing, standingGuns)) return false;
        string id = Payback.CampBlades[design == Ambush.BruteDesign ? 1 : 0];
        if (items.Find(id) is not { } blade) return false;
        bandit.Outfit ??= new Equipment();
        bandit.Outfit.Equip(blade);
        bandit.Shoots = Belnozo.Entities.RangedStyle.None;
        return true;
    }

    /// <summary>Whether a man coming up should have the rifle.</summary>
    public static bool RifleHanded(bool turn, int standing, int standingGuns)
        => turn && GunAllowed(standing, standingGuns);

    /// <summary>Yaw about the world's up - the result stays horizontal.</summary>
    public static Vector3 Turned(Vector3 look, float turn)
    {
        var cos = MathF.Cos(turn);
        var sin = MathF.Sin(turn);
        return new Vector3(look.X * cos - look.Z * sin, 0f, look.X * sin + look.Z * cos);
    }
}
