/*
 * Lays out a seeded obstacle course for the ship run, together with a safe line that stays
 * passable through it. Build walks forward from the open start, placing one pattern (a wreck, a
 * run of sharks, a flotsam field or a volley of bolts) every couple of seconds of cruising. Each
 * pattern moves the safe line aside by no more than the helm can swing in that gap. Difficulty
 * rises with progress, and a fixed finale order takes over for the last quarter. StrewDebris then
 * scatters extra debris kept clear of that line, and the hazards are sorted by Along, which
 * Gauntlet's collision scan relies on to stop early.
 */
namespace Belnozo.Core.Intro;

/// <summary>
/// Leap is set only for sharks: Gauntlet's SharkAt starts the shark Leap metres back across from
/// Across and brings it to Across by the end of the leap.
/// </summary>
public readonly record struct Hazard(HazardKind Kind, float Along, float Across, float Radius, float Height,
    int Variant, float Turn, float Leap = 0f)
{
    /// <summary>Anything wood breaks.</summary>
    public bool Breaks => Kind is HazardKind.Barrel or HazardKind.Crate or HazardKind.Timber;

    /// <summary>A wreck is its gunwale timbers, not its whole footprint, so it sits inside its own drawing.</summary>
    public float HitRadius => Kind == HazardKind.Wreck ? Radius * 0.8f : Radius;
}

public sealed class GauntletCourse
{
    private enum Pattern { Wreck, Sharks, Flotsam, Bolts }

    /// <summary>
    /// Once progress reaches FinaleShare, patterns stop being rolled and are taken from this list
    /// in order, wrapping after the eighth.
    /// </summary>
    private static readonly Pattern[] Finale =
    {
        Pattern.Sharks, Pattern.Bolts, Pattern.Wreck, Pattern.Flotsam,
        Pattern.Bolts, Pattern.Sharks, Pattern.Wreck, Pattern.Bolts,
    };

    public const int Seed = 27262;

    /// <summary>The opening is flat out in open water, to prove the speed before the reef begins.</summary>
    public const float OpenStartSeconds = 3.2f;
    /// <summary>
    /// Seconds at top speed left hazard-free before the finish; pastOpen is derived from it.
    /// </summary>
    public const float OpenEndSeconds = 2.6f;
    public const float OutsideReachMetres = 7f;

    /// <summary>How much of its top speed the helm may spend swinging across the channel; the rest holds the course over.</summary>
    public const float SwingShare = 0.7f;
    /// <summary>
    /// Minimum gap kept between the safe line and the edge of a hazard when placing wrecks, bolts
    /// and debris.
    /// </summary>
    public const float Clearance = 1.9f;
    public const float LaneInsetMetres = 4f;
    public const float DebrisStart = 1.6f;
    public const float DebrisEnd = 4.2f;
    public const float DebrisMarginStart = 1.4f;
    public const float DebrisMarginEnd = 0.5f;
    public const float VolleySpacingMetres = 6f;
    public const float FinaleShare = 0.75f;
    public const float DebrisSpreadMetres = 14f;

    private readonly List<Hazard> _hazards;
    private readonly List<(float Along, float Across)> _line;

    private GauntletCourse(List<Hazard> hazards, List<(float Along, float Across)> line, float length)
    {
        _hazards = hazards;
        _line = line;
        Length = length;
    }

    public IReadOnlyList<Hazard> Hazards => _hazards;
    public float Length { get; }

    /// <summary>The line kept open through the course, one point per pattern.</summary>
    public IReadOnlyList<(float Along, float Across)> SafeLine => _line;

    public float SafeAcross(float along) => LineAcross(_line, along);

    /// <summary>
    /// Grows from 0.15 at the start to 1 at the end, slow at first: progress 0.5 gives 0.15 + 0.85
    /// × 0.406 ≈ 0.50.
    /// </summary>
    public static float DifficultyAt(float progress)
    {
        progress = Math.Clamp(progress, 0f, 1f);
        return 0.15f + 0.85f * MathF.Pow(progress, 1.3f);
    }

    /// <summary>
    /// The course is dealt from one seed, so every attempt is the same course.
    /// </summary>
    public static GauntletCourse Build(float seconds, float speed, float swingSpeed, float halfWidth,
        int seed = Seed, bool debris = true, float throttle = 0f)
    {
        var random = new Random(seed);
        var hazards = new List<Hazard>();
        var line = new List<(float Along, float Across)>();
        // Distances that bound the course use the throttled top speed, but commitEnd uses cruise
        // speed, so with throttle above zero progress can pass 1. DifficultyAt clamps it.
        float fastest = speed * (1f + MathF.Max(0f, throttle));
        float end = seconds * fastest;
        float openEnd = OpenStartSeconds * speed;
        float pastOpen = end - OpenEndSeconds * fastest;
        // Where the plan is dealt to: a full cruising time before the finish, ticked off in patterns.
        float commitEnd = seconds * speed - OpenEndSeconds * speed;
        // Debris may land up to 7 m outside the channel. The safe line is held 4 m inside it, and
        // never narrower than ±2 m.
        float width = halfWidth + 7f;
        float lane = MathF.Max(2f, halfWidth - LaneInsetMetres);

        // The metres across the helm may swing while covering metresAlong at top speed. For
        // example, swingSpeed 10, fastest 20 and 20 m along give 10 × 0.7 × 20 / 20 = 7 m.
        float Room(float metresAlong) => swingSpeed * SwingShare * metresAlong / fastest;

        // Here dt is a position along the course, not a time. The requested offset is clamped to
        // what Room allows since the last line point, then to the lane. From (100, 0), a request
        // of 10 at 120 with 7 m of room lands at 7.
        float Step(float dt, float to)
        {
            var (d, x) = line[^1];
            float room = Room(MathF.Max(0f, dt - d));
            float across = Math.Clamp(Math.Clamp(to, x - room, x + room), -lane, lane);
            line.Add((dt, across));
            return across;
        }

        // A squeeze swings back toward the middle once the line is well off to one side; otherwise the side is a coin toss.
        float Side(float from, float need)
        {
            float side = MathF.Abs(from) > lane * 0.5f ? -MathF.Sign(from) : random.Next(2) * 2 - 1;
            // If the chosen side would push the line past the lane edge, the other side is taken
            // instead.
            if (MathF.Abs(from + side * need) > lane) side = -side;
            return side;
        }

        float held = 0f;
        int shuffle = 0;
        float cursor = openEnd;
        // The line runs straight down the middle through the open start.
        line.Add((0f, 0f));
        line.Add((openEnd, 0f));
        while (true)
        {
            float progress = (cursor - openEnd) / MathF.Max(1f, commitEnd - openEnd);
            float difficulty = DifficultyAt(progress);
            bool finale = progress >= FinaleShare;
            // The gap is between 2.1 and 1.15 seconds of cruising, narrowing with difficulty and
            // jittered ±15%. At difficulty 0.15 it averages about 1.96 s.
            float gap = float.Lerp(2.1f, 1.15f, finale ? 1f : difficulty) * (0.85f + 0.3f * random.NextSingle()) * speed;
            float at = cursor + gap;
            // Stops dealing while a full second of cruise still fits before the closing open
            // water.
            if (at + speed >= pastOpen) break;

            float drift = (random.NextSingle() * 2f - 1f) * Room(gap) * 0.8f;
            float roll = random.NextSingle();
            var pattern = finale ? Finale[shuffle++ % Finale.Length] : PickPattern(difficulty, roll);
            switch (pattern)
            {
                case Pattern.Wreck:
                {
                    float hull = DebrisEnd + random.NextSingle() * 2.2f;
                    // hull × 0.8 is the wreck's HitRadius, so need measures from the line to the
                    // hit edge plus clearance.
                    float need = hull * 0.8f + Clearance + 0.8f;
                    float room = Room(MathF.Max(0f, at - line[^1].Along)) * 0.9f;
                    float side = Side(held, MathF.Min(need, room));
                    // When the swing room falls short of need, the wreck is pushed the other way
                    // by the shortfall. Line and wreck centre still end up need apart. For
                    // example, need 6.7 and room 5 put the wreck at −1.7·side and the line at
                    // +5·side.
                    float across = held - side * MathF.Max(0f, need - room);
                    hazards.Add(new Hazard(HazardKind.Wreck, at, across, hull, 4f, random.Next(3),
                        random.NextSingle() * MathF.PI * 2f, 0f));
                    held = Step(at, across + side * need);
                    cursor = at;
                    break;
                }

                case Pattern.Sharks:
                {
                    // Sharks come in ones, twos or threes as difficulty passes 0.3 and 0.6. Each
                    // is spaced 1.25 cruise-seconds along and escapes to alternate sides.
                    int count = finale || difficulty >= 0.6f ? 3 : difficulty >= 0.3f ? 2 : 1;
                    float otherAlong = at;
                    float escape = random.Next(2) * 2 - 1;
                    const float reach = 6.3f;
                    for (int i = 0; i < count && otherAlong + speed < pastOpen; i++)
                    {
                        // Close to a lane edge, the escape is forced back toward the middle.
                        if (MathF.Abs(held) > lane - reach) escape = -MathF.Sign(held);
                        float room = Room(MathF.Max(0f, otherAlong - line[^1].Along));
                        // The shark sits at least far enough from the held line that the line can
                        // still step a full reach beyond it within the available room.
                        float away = MathF.Max(0f, reach - room * 0.9f);
                        float across = Math.Clamp(held - escape * float.Lerp(away, MathF.Max(away, 3f), random.NextSingle()),
                            -lane, lane);
                        float of = 18f + random.NextSingle() * 6f;
                        hazards.Add(new Hazard(HazardKind.Shark, otherAlong, across, 3f, 0f, random.Next(4), 0f, escape * of));
                        held = Step(otherAlong, across + escape * reach);
                        otherAlong += speed * 1.25f;
                        escape = -escape;
                    }
                    // Leaves the cursor at the last shark actually placed.
                    cursor = otherAlong - speed * 1.25f;
                    break;
                }

                case Pattern.Flotsam:
                {
                    held = Step(at, held + drift);
                    float span = speed * 0.8f;
                    // 16 pieces are tried at the easiest point, 32 at difficulty 1. A piece is
                    // dropped when it falls within its size plus Clearance plus 0.5 of the held
                    // line.
                    int count = 16 + (int)(difficulty * 16f);
                    for (int i = 0; i < count; i++)
                    {
                        var here = PickDebris(random.NextSingle());
                        float size = DebrisRadius(here);
                        float debrisAcross = (random.NextSingle() * 2f - 1f) * width;
                        if (MathF.Abs(debrisAcross - held) < size + Clearance + 0.5f) continue;
                        hazards.Add(new Hazard(here, at + random.NextSingle() * span, debrisAcross, size,
                            DebrisHeight(here), random.Next(4), random.NextSingle() * MathF.PI * 2f, 0f));
                    }
                    // A drifting wreck in the trail itself has to be read and put beside: the hull's own width is the squeeze it forces.
                    float bulk = 4.5f + random.NextSingle() * 2f;
                    float farOut = held + (random.Next(2) * 2 - 1) * (bulk * 0.8f + Clearance + 3f + random.NextSingle() * 5f);
                    // The wreck is only placed if it lands within the debris width.
                    if (MathF.Abs(farOut) < width)
                    {
                        hazards.Add(new Hazard(HazardKind.Wreck, at + span * 0.5f, farOut, bulk, 4f,
                            random.Next(3), random.NextSingle() * MathF.PI * 2f, 0f));
                    }
                    // Adds a line point at the field's far end with the same offset, so the line
                    // runs straight through the debris.
                    cursor = Hold(line, at + span, held);
                    break;
                }

                default: // Bolts
                {
                    // Two belts in the finale or above difficulty 0.8, a 60% chance of two above
                    // 0.45, and otherwise one.
                    int count = finale || difficulty > 0.8f || (difficulty > 0.45f && random.NextSingle() < 0.6f) ? 2 : 1;
                    float belt = at;
                    // Pins the line at its current offset one cruise-second before the first belt,
                    // so the dodge starts from a known point.
                    held = Step(at - speed, held);
                    for (int i = 0; i < count && belt + speed < pastOpen; belt += speed * 1.1f, i++)
                    {
                        // Bolts per belt: 1, then 3 from difficulty 0.25, then 4 from 0.55.
                        int formed = difficulty < 0.25f ? 1 : difficulty < 0.55f ? 3 : 4;
                        const float need = Clearance + 4f;
                        float room = Room(MathF.Max(0f, belt - line[^1].Along)) * 0.9f;
                        float side = Side(held, MathF.Min(need, room));
                        float across = held - side * MathF.Max(0f, need - room);
                        // As with wrecks, across and other end up need (5.9 m) apart before the
                        // lane clamp. That is wider than the 4.1 m band Gauntlet strikes for a 3.6
                        // m bolt.
                        float other = Math.Clamp(held + side * MathF.Min(need, room), -lane, lane);
                        hazards.Add(new Hazard(HazardKind.Bolt, belt, across, 3.6f, 0f, random.Next(8), 0f));
                        for (int j = 1; j < formed; j++)
                        {
                            // The integer divisions alternate extra bolts. Odd ones go further out
                            // past the first bolt in 6 m steps; even ones go beyond the escape
                            // point at 10 m, 16 m and so on. For example, across −0.9 and other 5
                            // give −6.9, 15, then −12.9.
                            float away = j % 2 == 1 ? across - side * ((j + 1) / 2 * VolleySpacingMetres) : other + side * (j / 2 * VolleySpacingMetres + 4f);
                            // Drops any bolt within 6.1 m of the escape point or outside the
                            // debris width.
                            if (MathF.Abs(away - other) < 6.1f || MathF.Abs(away) > width) continue;
                            hazards.Add(new Hazard(HazardKind.Bolt, belt, away, 3.6f, 0f, random.Next(8), 0f));
                        }
                        held = Step(belt, other);
                    }
                    cursor = belt - speed * 1.1f;
                    break;
                }
            }
        }

        // Holds the open water to the finish; out past the last pattern there are no hazards at all.
        line.Add((end, held));
        if (debris) StrewDebris(hazards, line, random, openEnd, pastOpen, commitEnd, width);
        // Gauntlet advances its first-live index and stops scanning on the assumption that hazards
        // ascend in Along.
        hazards.Sort(static (a, b) => a.Along.CompareTo(b.Along));
        return new GauntletCourse(hazards, line, end);
    }

    /// <summary>
    /// Strewn across the whole run, not one patch, and kept clear of the line by a margin that narrows as the difficulty rises.
    /// </summary>
    private static void StrewDebris(List<Hazard> hazards, List<(float Along, float Across)> line, Random random,
        float start, float end, float cruiseEnd, float reach)
    {
        void Drop(float at, float x, float margin)
        {
            var kind = PickDebris(random.NextSingle());
            float radius = DebrisRadius(kind);
            int variant = random.Next(4);
            float turn = random.NextSingle() * MathF.PI * 2f;
            // Every random value is drawn before the checks, so a rejected piece uses the same
            // number of draws as a placed one.
            if (NearestLine(line, at, x) < radius + Clearance + margin) return;
            if (Overlaps(hazards, at, x, radius)) return;
            hazards.Add(new Hazard(kind, at, x, radius, DebrisHeight(kind), variant, turn));
        }

        for (float along = start + 8f; along < end - 8f; along += 2.5f)
        {
            float difficulty = DifficultyAt((along - start) / MathF.Max(1f, cruiseEnd - start));
            // Expected pieces per 2.5 m step: lerp(1.6, 4.2) × 0.25. The fraction becomes a chance
            // of one more, so difficulty 0.15 gives 0.4975, a near coin toss for one piece.
            float density = float.Lerp(DebrisStart, DebrisEnd, difficulty) * 2.5f / 10f;
            int count = (int)density + (random.NextSingle() < (density - (int)density) ? 1 : 0);
            // The gap kept from the line narrows from 1.4 m to 0.5 m as difficulty rises.
            float margin = float.Lerp(DebrisMarginStart, DebrisMarginEnd, difficulty);
            for (int i = 0; i < count; i++)
            {
                Drop(along + random.NextSingle() * 2.5f, (random.NextSingle() * 2f - 1f) * reach, margin);
            }

            // Now and then a piece washes up outside the channel walls.
            if (random.NextSingle() < 0.45f)
            {
                int side = random.Next(2) * 2 - 1;
                Drop(along + random.NextSingle() * 2.5f, side * (reach + random.NextSingle() * DebrisSpreadMetres), margin);
            }
        }
    }

    /// <summary>
    /// How far a spot is from the line, taken as the nearest of the line's positions a few metres either way along it.
    /// </summary>
    private static float NearestLine(List<(float Along, float Across)> line, float along, float x)
    {
        float best = float.MaxValue;
        // Nine samples at 1.5 m steps from −6 to +6 along. Only the across distance is compared,
        // not a true distance to the line.
        for (float d = -6f; d <= 6f; d += 1.5f)
        {
            best = MathF.Min(best, MathF.Abs(x - LineAcross(line, along + d)));
        }
        return best;
    }

    private static bool Overlaps(List<Hazard> hazards, float along, float across, float radius)
    {
        foreach (var other in hazards)
        {
            // Only solid pieces block placement, so debris may lie under a shark or bolt.
            if (other.Kind is HazardKind.Shark or HazardKind.Bolt) continue;
            float limit = radius + other.Radius + 0.3f;
            float da = other.Along - along, dx = other.Across - across;
            if (da * da + dx * dx < limit * limit) return true;
        }
        return false;
    }

    private static float LineAcross(List<(float Along, float Across)> line, float along)
    {
        // Linear between points, held flat before the first and after the last. Two points at the
        // same Along give t = 1, so the later one wins.
        if (line.Count == 0) return 0f;
        if (along <= line[0].Along) return line[0].Across;
        for (int i = 1; i < line.Count; i++)
        {
            if (along <= line[i].Along)
            {
                var (aAlong, aAcross) = line[i - 1];
                var (bAlong, bAcross) = line[i];
                float t = bAlong > aAlong ? (along - aAlong) / (bAlong - aAlong) : 1f;
                return float.Lerp(aAcross, bAcross, t);
            }
        }
        return line[^1].Across;
    }

    /// <summary>
    /// Four in ten pieces are barrels, about a third crates, and the rest timber.
    /// </summary>
    private static HazardKind PickDebris(float roll)
    {
        // The remaining 0.28 of rolls give timber.
        if (roll < 0.40f) return HazardKind.Barrel;
        return roll < 0.72f ? HazardKind.Crate : HazardKind.Timber;
    }

    public static float DebrisRadius(HazardKind kind) => kind switch
    {
        HazardKind.Barrel => 0.65f,
        HazardKind.Crate => 0.75f,
        _ => 1.1f,
    };

    private static float DebrisHeight(HazardKind kind) => kind switch
    {
        HazardKind.Barrel => 1.1f,
        HazardKind.Crate => 1.3f,
        _ => 0.4f,
    };

    private static float Hold(List<(float Along, float Across)> line, float until, float across)
    {
        line.Add((until, across));
        return until;
    }

    private static Pattern PickPattern(float difficulty, float roll)
    {
        // Shares for sharks, wreck, bolts and flotsam are 35/30/20/15 below 0.3, 33/22/30/15 below
        // 0.6, and 38/14/38/10 above.
        return difficulty < 0.3f
            ? roll < 0.35f ? Pattern.Sharks : roll < 0.65f ? Pattern.Wreck : roll < 0.85f ? Pattern.Bolts : Pattern.Flotsam
            : difficulty < 0.6f
                ? roll < 0.33f ? Pattern.Sharks : roll < 0.55f ? Pattern.Wreck : roll < 0.85f ? Pattern.Bolts : Pattern.Flotsam
                : roll < 0.38f ? Pattern.Sharks : roll < 0.52f ? Pattern.Wreck : roll < 0.9f ? Pattern.Bolts : Pattern.Flotsam;
    }
}
