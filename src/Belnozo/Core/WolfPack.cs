using System.Numerics;
using Belnozo.Animation;
using Belnozo.Core.Intro;
using Belnozo.Entities;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// The wolf pack encounter's logic, kept apart from the renderer and the sound
/// player so it can be tested: where the den and its flanking wolves are,
/// how the cut-away frames them, how the wolves are driven, and when the hush
/// holds.
/// </summary>
public static class WolfPack
{
    /// <summary>The wolf's call.</summary>
    public const string HowlSound = "wolf_howl";

    /// <summary>How long after the call a wolf begins to come.</summary>
    public const float DueSeconds = 3f;

    /// <summary>
    /// The den is chosen from a ring of this many bearings and a ring per
    /// distance in <see cref="DenMetres"/>; the best-scoring candidate loaded
    /// chunks offer is taken.
    /// </summary>
    public const int DenBearings = 24;

    /// <summary>A den may be this much higher or lower than the player stands.</summary>
    public const float DenRiseMetres = 10f;

    /// <summary>How far to either side of the way back the flanking wolves sit.</summary>
    public const float FlankMetres = 2.4f;

    /// <summary>How far behind the player's own flank the flankers start.</summary>
    public const float FlankBackMetres = 1.4f;

    /// <summary>Health, relative to <see cref="MobKinds.Wolf"/>.</summary>
    public const float HealthScale = 0.5f;

    /// <summary>Damage, relative to <see cref="MobKinds.Wolf"/>.</summary>
    public const float DamageScale = 0.4f;

    public const float WatchingSeconds = 2.4f;
    public const float ComingSeconds = 2.3f;
    public const float ReturnSeconds = 0.6f;

    /// <summary>How long the shot that stays on them runs, from the call.</summary>
    public const float SceneSeconds = WatchingSeconds + ComingSeconds + ReturnSeconds;

    /// <summary>The howl is played this far in, over the watching shot.</summary>
    public const float HowlAt = 0.35f;

    /// <summary>When the wolf has worked round to a line of sight and begins to come.</summary>
    public const float TrotAt = 2.5f;

    public const float TrotMetresPerSecond = 3.6f;

    public const float BarsIn = 0.35f;

    public const float WatchingFov = 46f;

    /// <summary>Because the shot is widening as the wolf comes.</summary>
    public const float ComingFov = 54f;

    public const float WatchingPushMetres = 0.6f;

    public const float ComingLiftMetres = 1.25f;

    // --- Driving the wolves --------------------------------------------------

    /// <summary>Exploring speed: a stalk that is held up.</summary>
    public const float StalkMetresPerSecond = 2.4f;

    /// <summary>Beyond this the lead wolf closes at hunting speed.</summary>
    public const float CatchUpMetres = 12f;

    /// <summary>How far from the player the flankers hold.</summary>
    public const float HoldBackMetres = 9f;

    /// <summary>How far round the player each flanker's hold point sits.</summary>
    public const float FlankDegrees = 42f;

    /// <summary>How far a flanker's hold point drifts round, either way.</summary>
    public const float ProwlDegrees = 9f;

    public const float ProwlRate = 0.7f;

    /// <summary>A wolf comes to this far from the player and no nearer.</summary>
    public const float StandMetres = 0.6f;

    /// <summary>
    /// The distance at which the player may take the leap. In bite reach and
    /// clear of <see cref="StandMetres"/> by well more than the speed covers
    /// in one tick, so the tick that finds it cannot leave it the far side.
    /// </summary>
    public const float LeapFromMetres = 5.5f;

    /// <summary>The nearest a leap is begun to land, so it does not reach the player.</summary>
    public const float LeapNearestMetres = 1.8f;

    /// <summary>How far the wolf pulls off when it leaps, the shield in the way.</summary>
    public const float BackOffMetres = 3.2f;

    /// <summary>
    /// Computing a path only to stand still and watch the player too long is a
    /// wolf that will not come close: past this the player is told nothing.
    /// </summary>
    public const float ApproachGiveUpSeconds = 30f;

    /// <summary>
    /// The part of a leap spent gathering its legs behind the body, before the
    /// "takeoff" moment. A leap that has no such moment keeps this fixed
    /// gather.
    /// </summary>
    public const float DefaultGatherSeconds = 0.46f;

    /// <summary>
    /// How long a leap is in the air, from "takeoff" to the "slam" moment; a
    /// leap that has no such moments keeps this.
    /// </summary>
    public const float DefaultAirSeconds = 0.6f;

    /// <summary>How far short of the player the leap lands when the player stands still.</summary>
    public const float StopShortMetres = 1f;

    /// <summary>
    /// How long before the landing the wolf stops carrying the leap forward:
    /// from there the final dive is onto the spot the player has reached, so a
    /// player who noticed the attack, set down and turned no longer has a wolf
    /// travelling towards where they stood. The landing itself is unchanged.
    /// </summary>
    public const float FreezeBeforeLandingSeconds = 0.2f;

    /// <summary>How far across a bite reaches.</summary>
    public const float BiteReachMetres = 1.5f;

    /// <summary>How far up or down a bite reaches.</summary>
    public const float BiteRiseMetres = 1.6f;

    public const float LateBiteMetres = 2.4f;

    /// <summary>What a leap, or the approach of it, knocks the player back.</summary>
    public const float RecoilMetres = 0.9f;

    public const float RecoilAirSeconds = 0.3f;

    /// <summary>The nearest a wolf is still in its attack stand.</summary>
    public const float AttackNearMetres = 1.6f;
    public const float AttackReachMetres = 2.2f;

    /// <summary>
    /// How far from the player a wolf takes its attack stand, between
    /// <see cref="AttackNearMetres"/> and <see cref="AttackReachMetres"/>.
    /// </summary>
    public const float AttackLessonMetres = 1.9f;

    /// <summary>
    /// How long a wolf waits, seen and in reach, for the player to hold the
    /// block before it takes the stand anyway.
    /// </summary>
    public const float CloseGiveUpSeconds = 3f;

    /// <summary>How long a wolf stands seen and still before the player hears a word of it.</summary>
    public const float LessonReadSeconds = 0.7f;

    /// <summary>How long turning to look takes.</summary>
    public const float LessonTurnSeconds = 0.45f;
    public const float LessonPitchLow = -0.4f;
    public const float LessonPitchHigh = 0.25f;

    /// <summary>How far off the very front the back and the far side sit, so every line is its own to read.</summary>
    public const float LessonAsideDegrees = 4f;

    /// <summary>Other mobs within this far of the player are cleared away.</summary>
    public const float ClearMetres = 100f;
    public const float SweepSeconds = 0.5f;

    /// <summary>How near a wolf keeps the hush.</summary>
    public const float HushMetres = 150f;

    public const float LookAgainSeconds = 0.5f;

    /// <summary>When the notebook begins to be asked for, and again much later with the text set down.</summary>
    public const float NearerAfterSeconds = 8f;

    public const float LastResortAfterSeconds = 16f;
    public const float ReturnAfterSeconds = 2.5f;

    /// <summary>The due clock a restored run starts with when the pack quest is next.</summary>
    public const float RestoredDueSeconds = 1.5f;

    // --- The cut-away --------------------------------------------------------

    /// <summary>How far behind the den the watching shot is placed.</summary>
    public const float WatchingBackMetres = 4.5f;

    /// <summary>How far to either side of the den's line the watching shot sits.</summary>
    public const float WatchingAsideMetres = 1.4f;

    public const float WatchingOnLead = 0.45f;

    static float V(float metres) => WorldScale.ToVoxels(metres);

    /// <summary>Half health and two-fifths the damage, applied at the mob's creation.</summary>
    public static (float rings, float damage, float loot) Scales((float rings, float damage, float loot) ring) =>
        (ring.rings * HealthScale, ring.damage * DamageScale, ring.loot);

    /// <summary>How far the bars are drawn in at this point of the cut-away.</summary>
    public static float Bars(float seconds) => MathF.Min(
        IntroShots.Ease(seconds / BarsIn),
        1f - IntroShots.Ease((seconds - WatchingSeconds - ComingSeconds) / ReturnSeconds));

    // --- Driving the wolves --------------------------------------------------

    /// <summary>The point <paramref name="metres"/> from the player towards the lead wolf.</summary>
    public static Vector3 BackOff(Vector3 player, Vector3 lead, float metres = BackOffMetres)
    {
        var toward = new Vector3(lead.X - player.X, 0, lead.Z - player.Z);
        // A lead standing on the player has no direction, so UnitX is used to keep Normalize from
        // dividing by zero.
        var direction = toward.LengthSquared() > 1e-6f ? Vector3.Normalize(toward) : Vector3.UnitX;
        return player + direction * V(metres);
    }

    /// <summary>A flanker's hold point, drifting round slowly about its ring.</summary>
    public static Vector3 HoldPoint(Vector3 player, Vector3 lead, int flank, float seconds)
    {
        var toward = new Vector2(lead.X - player.X, lead.Z - player.Z);
        // With no usable bearing to the lead, the ring starts from angle 0. Each flank is offset
        // FlankDegrees from the lead's bearing. Adding flank to the sine's phase puts the two
        // flankers out of step as they prowl.
        var bearing = (toward.LengthSquared() > 1e-4f ? MathF.Atan2(toward.Y, toward.X) : 0f)
                    + flank * FlankDegrees * MathF.PI / 180f
                    + ProwlDegrees * MathF.PI / 180f * MathF.Sin(seconds * ProwlRate + flank);
        float metres = V(HoldBackMetres);
        // The hold point keeps the player's height; ground height is not taken into account here.
        return new Vector3(player.X + MathF.Cos(bearing) * metres, player.Y, player.Z + MathF.Sin(bearing) * metres);
    }

    /// <summary>Right of the way back for index one, left for the others.</summary>
    public static int FlankOf(int index) => index == 1 ? 1 : -1;

    /// <summary>
    /// What the stalking wolf covers the ground at per second: the chase speed
    /// beyond <see cref="CatchUpMetres"/> of the player, the stalk within it.
    /// </summary>
    public static float LeadSpeed(float flatMetres, float chaseSpeed) =>
        flatMetres > CatchUpMetres ? chaseSpeed : V(StalkMetresPerSecond);

    /// <summary>
    /// The point <see cref="AttackLessonMetres"/> from the player, towards the
    /// wolf. A degenerate bearing (the wolf stands on the player) is taken as
    /// along the X axis.
    /// </summary>
    public static Vector3 AttackStand(Vector3 player, Vector3 lead)
    {
        var toward = new Vector3(lead.X - player.X, 0, lead.Z - player.Z);
        // Same fallback as BackOff, so a lead on the player still gets a defined stand point.
        var direction = toward.LengthSquared() > 1e-6f ? Vector3.Normalize(toward) : Vector3.UnitX;
        return player + direction * V(AttackLessonMetres);
    }

    public static bool InAttackStand(float flatMetres) =>
        flatMetres is >= AttackNearMetres and <= AttackReachMetres;

    /// <summary>
    /// The leap clip trimmed to a pounce: no movement of its own, and only its
    /// telegraph events up to the "takeoff" moment. The gather is the time to
    /// takeoff and the air the time from takeoff to the "slam" moment. A clip
    /// without both moments, in order, gives no clip and the default gather
    /// and air.
    /// </summary>
    public static (AnimationClip? clip, float gather, float air) Pounce(AnimationClip? leap)
    {
        // Both moments must exist and slam must come strictly after takeoff, or the air time would
        // be zero or negative; any other case falls back to the fixed gather and air.
        if (leap?.Moment("takeoff") is not { } takeoff || leap.Moment("slam") is not { } land || land <= takeoff)
            return (null, DefaultGatherSeconds, DefaultAirSeconds);
        // The copy keeps the leap's telegraph and its snarl up to takeoff but none of its movement,
        // so the wolf's travel is driven here and not by the clip.
        var clip = leap with
        {
            Id = leap.Id + ":pounce",
            Move = MoveKind.None,
            Events = leap.Events.Where(e => e.Kind is EventKind.TelegraphOn or EventKind.TelegraphOff or EventKind.Sound && e.T <= takeoff + 1e-4f).ToArray(),
        };
        // Moments are fractions of the clip, so they are scaled by its duration. With takeoff 0.4,
        // slam 0.7 and a 1.5 second clip, the gather is 0.6 s and the air 0.45 s.
        return (clip, takeoff * leap.Duration, (land - takeoff) * leap.Duration);
    }

    /// <summary>
    /// Where a leap ends: <see cref="StopShortMetres"/> short of the player on
    /// the wolf's side, or on the player when the wolf is nearer than that.
    /// </summary>
    public static Vector3 LeapTarget(Vector3 player, Vector3 lead)
    {
        var toward = new Vector3(player.X - lead.X, 0, player.Z - lead.Z);
        float metres = toward.Length();
        // A leap from farther than StopShortMetres lands that far short on the wolf's side; from
        // nearer it lands on the player. With V taken as identity, a wolf 5 away lands 1 short,
        // and one 0.5 away lands on the player. The 1e-4 guard keeps the division by metres off
        // zero.
        return metres < 1e-4f ? player : player - toward / metres * MathF.Min(V(StopShortMetres), metres);
    }

    /// <summary>
    /// Whether a leap of <paramref name="airSeconds"/> has reached its last
    /// <see cref="FreezeBeforeLandingSeconds"/>, which carry it no further
    /// forward: the dive is onto where the player has got to.
    /// </summary>
    public static bool HoldsForBlock(float flight, float airSeconds) =>
        flight >= airSeconds - FreezeBeforeLandingSeconds;

    /// <summary>
    /// Whether a block is held but not yet for
    /// <see cref="CombatTuning.PerfectBlockEarliestSeconds"/>.
    /// </summary>
    public static bool GuardSettling(bool blocking, float blockHeldFor) =>
        blocking && blockHeldFor < CombatTuning.Current.PerfectBlockEarliestSeconds;

    /// <summary>
    /// Whether the wolf at <paramref name="lead"/> is within bite reach of the
    /// player, across and in height.
    /// </summary>
    public static bool Bites(Vector3 lead, Vector3 player, float reachMetres = BiteReachMetres)
    {
        var flat = new Vector2(player.X - lead.X, player.Z - lead.Z);
        // The reach is an upright cylinder: the flat distance and the height difference are tested
        // separately.
        return flat.Length() <= V(reachMetres) && MathF.Abs(player.Y - lead.Y) <= V(BiteRiseMetres);
    }

    /// <summary>The horizontal distance between two points, halved.</summary>
    public static float FlatMetres(Vector3 a, Vector3 b) =>
        new Vector2(a.X - b.X, a.Z - b.Z).Length() * 0.5f;

    /// <summary>
    /// Whether nothing opaque lies on the line from <paramref name="from"/> to
    /// <paramref name="to"/>, sampled every half voxel; the last
    /// <paramref name="spareVoxels"/> before the target are not checked.
    /// </summary>
    public static bool ClearLine(Vector3 from, Vector3 to, Func<Vector3, bool> opaque, float spareVoxels = 0f)
    {
        float length = Vector3.Distance(from, to);
        // Steps are two per unit of length, with at least one, so points about half a voxel apart
        // are tested from the start to the end. For a length of 3 there are 6 steps, at 0, 0.5 and
        // so on up to 3.
        for (int steps = Math.Max(1, (int)(length * 2f)), step = 0; step <= steps; step++)
        {
            float along = length * step / steps;
            // Points closer to the target than spareVoxels are skipped, so the target's own block
            // or surface does not count as blocking the line.
            if (along > length - spareVoxels) break;
            // MathF.Max keeps the division defined when from and to are the same point; that case
            // tests only the start point.
            if (opaque(Vector3.Lerp(from, to, along / MathF.Max(length, 1e-4f)))) return false;
        }
        return true;
    }

    /// <summary>The yaw and pitch that look from an eye at a target, the pitch kept within the lesson's limits.</summary>
    public static (float yaw, float pitch) ViewToward(Vector3 eye, Vector3 target)
    {
        var pose = CameraPose.Looking(eye, target, 70f);
        return (pose.Yaw, Math.Clamp(pose.Pitch, LessonPitchLow, LessonPitchHigh));
    }

    /// <summary>
    /// The yaw and pitch that put the crosshair of a camera held on a boom
    /// behind and a shoulder beside <paramref name="pivot"/> on the target,
    /// turned aside by <paramref name="asideDegrees"/>.
    /// </summary>
    public static (float yaw, float pitch) CrosshairOn(Vector3 pivot, Vector3 target, float boom, float shoulder, float asideDegrees = 0f)
    {
        float aside = asideDegrees * MathF.PI / 180f;
        var (yaw, pitch) = ViewToward(pivot, target);
        // The boom and shoulder offsets depend on the yaw and pitch being solved for, so the pose
        // is refined through a fixed 16 passes with no convergence check. The aside turn is
        // applied after each pass, so the final pose includes it.
        for (int pass = 0; pass < 16; pass++)
        {
            float level = MathF.Cos(pitch);
            var forward = new Vector3(MathF.Cos(yaw) * level, MathF.Sin(pitch), MathF.Sin(yaw) * level);
            // The cross product is zero when forward is straight up or down. ViewToward clamps
            // pitch to between -0.4 and 0.25, which keeps forward away from vertical.
            var right = Vector3.Normalize(Vector3.Cross(forward, Vector3.UnitY));
            (yaw, pitch) = ViewToward(pivot + right * shoulder - forward * boom, target);
            yaw -= aside;
        }
        return (yaw, pitch);
    }

    /// <summary>The view part way through turning from one yaw and pitch to another.</summary>
    public static (float yaw, float pitch) Turned((float yaw, float pitch) from, (float yaw, float pitch) to, float seconds)
    {
        float eased = IntroShots.Ease(seconds / LessonTurnSeconds);
        // Wrap takes the short way round, so turning from just under pi to just over minus pi does
        // not spin through a whole circle.
        return (from.yaw + CameraPose.Wrap(to.yaw - from.yaw) * eased, float.Lerp(from.pitch, to.pitch, eased));
    }

    // --- Choosing the den and reading the shot -------------------------------

    /// <summary>The rings the den is chosen from, in metres.</summary>
    public static readonly float[] DenMetres = [30f, 26f, 34f, 22f, 18f];

    /// <summary>The rings the way back may be along.</summary>
    public static readonly float[] ReturnMetres = [24f, 20f, 28f, 16f];

    /// <summary>When each wolf comes in: the call is out first, then a ragged second.</summary>
    public static readonly float[] JoinSeconds = [0f, 0.6f, 2.4f];

    /// <summary>
    /// When the hush holds: always; while a wolf stands within
    /// <see cref="HushMetres"/> of the player; or while the last place a wolf
    /// was seen is within it, or none has been seen.
    /// </summary>
    public enum Nearness { Always, WhileStanding, WhileLastSeen }

    /// <summary>
    /// The hush rule a stage of the run follows: while the fight is on, the
    /// wolves standing; while returning, the last place one was seen; else
    /// always.
    /// </summary>
    public static bool Near(PackStage stage, IEnumerable<Vector3> standing, Vector3? lastSeen, Vector3 player) => Near(
        stage switch
        {
            PackStage.Fight => Nearness.WhileStanding,
            PackStage.Returning => Nearness.WhileLastSeen,
            _ => Nearness.Always,
        },
        standing, lastSeen, player);

    /// <summary>
    /// A null lastSeen counts as near, so the hush holds until a wolf has been seen. With no
    /// standing wolves, WhileStanding is false.
    /// </summary>
    public static bool Near(Nearness rule, IEnumerable<Vector3> standing, Vector3? lastSeen, Vector3 player) => rule switch
    {
        Nearness.WhileStanding => standing.Any(at => Vector3.Distance(at, player) <= V(HushMetres)),
        Nearness.WhileLastSeen => lastSeen is not { } at || Vector3.Distance(at, player) <= V(HushMetres),
        _ => true,
    };

    /// <summary>
    /// Whether a mob is one to clear away for the encounter: not of the pack,
    /// not an ally, not kept, and within <see cref="ClearMetres"/> of the
    /// player.
    /// </summary>
    public static bool Clears(Mob mob, IReadOnlyCollection<Mob> pack, Vector3 player) =>
        !pack.Contains(mob) && !mob.Ally && !mob.Kept && Vector3.Distance(mob.Feet, player) <= V(ClearMetres);

    /// <summary>The stages in which the encounter holds the player.</summary>
    public static bool HoldsThePlayer(PackStage stage) =>
        stage is PackStage.Approach or PackStage.Watched or PackStage.Coming or PackStage.Attack or PackStage.Score or PackStage.Taught
            or PackStage.Parted;

    /// <summary>The stages during which the wreck is kept out of view.</summary>
    public static bool HidesTheWreck(PackStage stage) =>
        stage is >= PackStage.Script and <= PackStage.Parted;

    /// <summary>
    /// Advances the pack quest's objective once for every wolf down that has
    /// not been counted yet, for as long as that objective is the current one.
    /// </summary>
    public static void CountDown(PackRun pack, QuestKeeper quests)
    {
        // The counter catches up one kill at a time and stops the moment the objective changes, so
        // kills made after the quest has moved on are never charged to it. Counted never passes
        // Down.
        while (pack.Counted < pack.Down && quests.Objective?.Id == "kill_the_pack")
        {
            pack.Counted++;
            quests.Advance("kill_the_pack", true);
        }
    }

    /// <summary>
    /// The run a restart resumes: due again shortly when the pack quest is
    /// next, returning with the progress shown when it is the objective, else
    /// none.
    /// </summary>
    public static PackRun? Restored(QuestKeeper quests)
    {
        // The Next check comes first, so a quest that is both next and the objective resumes as
        // Due.
        if (quests.Next?.Id == "kill_the_pack") return new PackRun(PackStage.Due) { Clock = RestoredDueSeconds };
        if (quests.Objective?.Id == "kill_the_pack")
            return new PackRun(PackStage.Returning) { Down = quests.Progress, Counted = quests.Progress };
        return null;
    }

    /// <summary>
    /// The best-scoring den loaded chunks offer across the rings: dry ground
    /// within <see cref="DenRiseMetres"/> of the player's height, with room
    /// for both flankers, preferring a dry and open line from the player, some
    /// height, and distances near the first ring.
    /// <paramref name="groundTop"/> is the ground's top surface at a point;
    /// <paramref name="wet"/> whether there is water there;
    /// <paramref name="opaque"/> whether a point blocks the view;
    /// <paramref name="loaded"/> whether a column is loaded;
    /// <paramref name="stands"/> whether a wolf may stand at a point.
    /// </summary>
    public static Den? ChooseDen(Vector3 player, IReadOnlyList<float> rings,
        Func<float, float, float, float> groundTop, Func<float, float, bool> wet,
        Func<Vector3, bool> opaque, Func<float, float, bool> loaded,
        Func<Vector3, bool>? stands = null)
    {
        float best = float.NegativeInfinity;
        Den? chosen = null;
        var eye = player + Vector3.UnitY * V(1.6f);
        foreach (float ring in rings)
        for (int bearing = 0; bearing < DenBearings; bearing++)
        {
            float angle = bearing * MathF.PI * 2 / DenBearings;
            float x = player.X + MathF.Cos(angle) * V(ring), z = player.Z + MathF.Sin(angle) * V(ring);
            // Unloaded or wet columns are skipped before groundTop is called, so groundTop is only
            // asked about loaded, dry ground.
            if (!loaded(x, z) || wet(x, z)) continue;
            float y = groundTop(x, z, player.Y);
            if (MathF.Abs(y - player.Y) > V(DenRiseMetres)) continue;
            var lead = new Vector3(x, y, z);
            if (stands is not null && !stands(lead)) continue;
            // The candidate is on a ring with a radius above zero, so its flat offset from the
            // player is never zero and Normalize is defined.
            var toward = Vector3.Normalize(new Vector3(player.X - x, 0, player.Z - z));
            var side = new Vector3(-toward.Z, 0, toward.X);
            // One flanker to each side of the den, a little behind it.
            Vector3? Flank(float aside)
            {
                var at = lead + side * (aside * V(FlankMetres)) - toward * V(FlankBackMetres);
                if (!loaded(at.X, at.Z) || wet(at.X, at.Z)) return null;
                float rise = groundTop(at.X, at.Z, y);
                // Flankers may be at most 1.5 m above or below the den; steeper ground drops the
                // candidate.
                if (MathF.Abs(rise - y) > V(1.5f)) return null;
                var stood = at with { Y = rise };
                return stands is not null && !stands(stood) ? null : stood;
            }
            // Both flankers must be placed or the candidate is dropped. The one at -1 is stored as
            // flank and the one at +1 as beside.
            if (Flank(-1) is not { } flank || Flank(1) is not { } beside) continue;
            // Probe the line from the player for water and for anything blocking the view.
            int covered = 0, walled = 0, probes = Math.Max(2, (int)(ring / 2));
            for (int probe = 1; probe < probes; probe++)
            {
                float along = probe / (float)probes;
                if (wet(float.Lerp(player.X, x, along), float.Lerp(player.Z, z, along))) covered++;
                if (opaque(Vector3.Lerp(eye, lead + Vector3.UnitY * V(0.7f), along))) walled++;
            }
            // Water on the line costs double what a blocked view costs. Height above the player
            // earns at most V(6) times 0.2, and standing below the player counts against a
            // candidate. Drifting from the first ring costs 0.25 per metre.
            float score = -covered * 3 - walled * 1.5f + MathF.Min(y - player.Y, V(6f)) * 0.5f * 0.4f
                        - MathF.Abs(ring - rings[0]) * 0.25f;
            // The comparison is strict, so on a tie the earlier ring and bearing are kept. Rings
            // are tried in the order given, so the first ring wins ties.
            if (score > best) { best = score; chosen = new Den(lead, flank, beside, toward, side); }
        }
        return chosen;
    }

    /// <summary>
    /// The watching shot, from behind the den to one side and raised until it
    /// sees both the den and the player, and the eye of the coming shot, ahead
    /// of the den along its way in.
    /// </summary>
    public static (CameraPose watching, Vector3 coming) Shots(Den den, Vector3 player,
        Func<float, float, float, float> groundTop, Func<Vector3, bool> opaque)
    {
        var low = den.Lead + Vector3.UnitY * V(0.5f);
        var aim = player + Vector3.UnitY * V(1f);
        // Over the den and a little behind it, if no better place is found.
        var watchAt = den.Lead + Vector3.UnitY * V(6f) - den.Toward * V(2f);
        // Behind the den, to either side, raised higher and higher until both
        // the den and the player are in sight.
        bool seen = false;
        // Lower lifts are tried first, and +1 before -1 at each lift, so the lowest clear spot
        // wins.
        foreach (float lift in new[] { 1.2f, 1.9f, 2.8f, 4f })
        {
            foreach (float aside in new[] { 1f, -1f })
            {
                var at = den.Lead - den.Toward * V(WatchingBackMetres) + den.Side * (aside * V(WatchingAsideMetres));
                at.Y = MathF.Max(den.Lead.Y, groundTop(at.X, at.Z, den.Lead.Y)) + V(lift);
                // Both the den and the player's head must be visible, with the last stretch before
                // each target not checked.
                if (!ClearLine(at, low, opaque, V(0.6f)) || !ClearLine(at, aim, opaque, V(1f))) continue;
                watchAt = at;
                seen = true;
                break;
            }
            if (seen) break;
        }
        // The watching shot aims between the den and the player, leaning slightly toward the
        // player.
        var watchTo = Vector3.Normalize(Vector3.Normalize(low - watchAt) * 0.45f + Vector3.Normalize(aim - watchAt) * 0.55f);
        // The coming shot is placed along the den's own line, ahead of it
        // towards the player, to either side where it sees the den.
        var comingFrom = den.Lead + Vector3.UnitY * V(5f) + den.Toward * V(4f);
        foreach (float aside in new[] { 1f, -1f })
        {
            var at = den.Lead + den.Toward * V(8f) + den.Side * (aside * V(2.6f));
            // Unlike the watching shot, the coming eye is not raised to the den's height, so it
            // follows the ground ahead.
            at.Y = groundTop(at.X, at.Z, den.Lead.Y) + V(ComingLiftMetres);
            if (!ClearLine(at, low, opaque, V(0.6f))) continue;
            comingFrom = at;
            break;
        }
        return (CameraPose.Looking(watchAt, watchAt + watchTo * V(DenRiseMetres), WatchingFov), comingFrom);
    }

    /// <summary>
    /// Where the view is during the cut-away, or <c>null</c> once it is the
    /// player's own again.
    /// </summary>
    public static CameraPose? ScenePose(CameraPose watching, Vector3 comingEye, Vector3 subject, float seconds)
    {
        if (seconds < WatchingSeconds)
        {
            // The push eases from nothing to WatchingPushMetres along the watching shot's forward
            // over the whole watching shot.
            var pushed = watching.Forward * (V(WatchingPushMetres) * IntroShots.Ease(seconds / WatchingSeconds));
            return watching with { Eye = watching.Eye + pushed };
        }
        // The view returns when the coming shot ends, at 4.7 s, as the bars start opening over the
        // last ReturnSeconds.
        if (seconds < WatchingSeconds + ComingSeconds)
            return CameraPose.Looking(comingEye, subject + Vector3.UnitY * V(0.35f), ComingFov);
        return null;
    }

    /// <summary>
    /// A point beside a chest: the first dry step round from the way it faces,
    /// a little above the ground there, else straight above the chest.
    /// </summary>
    public static Vector3 BesideChest(Vector3 chest, int rotation, Func<float, float, float, float> groundTop, Func<float, float, bool> wet)
    {
        // The chest faces the way of its left-right rotation; the first free
        // step off it to any side, else straight up.
        var facing = Vector3.Transform(Vector3.UnitZ, Matrix4x4.CreateRotationY(-rotation * MathF.PI * 0.5f));
        // The offsets are fractions of a half turn: straight ahead, then a quarter turn each way,
        // then directly behind.
        foreach (float aside in new[] { 0f, 0.5f, -0.5f, 1f })
        {
            var direction = Vector3.Transform(facing, Matrix4x4.CreateRotationY(aside * MathF.PI));
            var candidate = chest + direction * V(1.6f);
            if (wet(candidate.X, candidate.Z)) continue;
            return candidate with { Y = groundTop(candidate.X, candidate.Z, chest.Y) + V(0.25f) };
        }
        // If every step round the chest is wet, this spot above the chest is used without checking
        // for water.
        return chest + Vector3.UnitY * V(2f);
    }
}
