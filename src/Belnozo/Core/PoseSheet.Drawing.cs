/*
 * Builds a pose sheet from command-line options. The options become rows of frames: a weapon's
 * combo, one named blow, a named state or an animation clip. Each frame is posed once through a
 * headless CharacterRig, and the same matrices are both measured and rasterised in software. Make
 * validates the options and throws ArgumentException for anything it cannot draw. Run catches that
 * and returns 2; otherwise it writes the PNG and prints the header and one line per frame. Each
 * Row maps a frame index to a progress and a progress to a Posed; Soaked layers swimming and an
 * additive clip over it, Pose yields a FrameReport plus the parts to draw, and Draw lays out
 * bands, strips and cells, counting how many pixels of each part show in every cell.
 */
using System.Globalization;
using System.Numerics;
using Belnozo.Animation;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// The pose sheet's drawing: the rows a set of options asks for, each frame posed through the
/// game's own rig (<see cref="CharacterRig.Matrices"/>), measured, and rasterised in software
/// from the views asked for; <see cref="Run"/> writes the picture to a PNG.
/// </summary>
public static partial class PoseSheet
{
    /// <summary>
    /// RGB colours in the 0 to 1 range, used for the background, each cell's fill, the ground line
    /// and the text.
    /// </summary>
    static readonly Vector3 Paper = new(0.13f, 0.14f, 0.16f);
    static readonly Vector3 Cell = new(0.1f, 0.11f, 0.13f);
    static readonly Vector3 Ground = new(0.9f, 0.85f, 0.6f);
    static readonly Vector3 Ink = new(0.88f, 0.9f, 0.94f);

    /// <summary>The states a --state names.</summary>
    static readonly string[] States = ["idle", "walk", "sprint", "guard", "sheathed", "sheathe", "draw", "aim", "lead", "smash", "throw"];

    /// <summary>One row of the sheet: its name, and the body at each of its frames.</summary>
    sealed record Row(string Name, int Frames, Func<int, float> ProgressAt, Func<float, Posed> At);

    /// <summary>The body at one frame: its state, whether it holds its weapon, the glide and the height it is lifted.</summary>
    readonly record struct Posed(CharacterState State, bool Holding, float? Glide = null, float LiftMetres = 0f);

    /// <summary>
    /// <b>dev:</b> <c>--posesheet [out.png] --weapon W --combo | --style S | --state S | --clip C ...</c>:
    /// draws the sheet, writes it (to <c>posesheet.png</c> when no file is named) and prints its numbers.
    /// </summary>
    public static int Run(string[] args)
    {
        string output = "posesheet.png";
        // The leading --posesheet switch is optional; when it is present it is skipped, so the
        // remaining list can begin with the output file.
        var rest = args.Skip(args.Length > 0 && args[0] == "--posesheet" ? 1 : 0).ToList();
        // A first argument not starting with "--" is taken as the output path; everything after it
        // goes to Parse.
        if (rest.Count > 0 && !rest[0].StartsWith("--", StringComparison.Ordinal))
        {
            output = rest[0];
            rest.RemoveAt(0);
        }
        SheetResult sheet;
        try
        {
            sheet = Make(Parse(rest.ToArray()));
        }
        catch (ArgumentException e)
        {
            Console.WriteLine("--posesheet: " + e.Message);
            return 2;
        }
        // GetFullPath gives a bare file name a folder, so the directory always exists before the
        // PNG is written.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(output)) ?? ".");
        PngFile.Write(output, sheet.Width, sheet.Height, sheet.Rgb);
        foreach (string line in sheet.Header) Console.WriteLine(line);
        foreach (var f in sheet.Frames) Console.WriteLine(Line(f));
        Console.WriteLine($"{output}: {sheet.Rows.Count} rows, {sheet.Frames.Count} frames ({sheet.Width} x {sheet.Height})");
        return 0;
    }

    /// <summary>Draws the sheet the options ask for. What it cannot draw is turned away with an <see cref="ArgumentException"/>.</summary>
    public static SheetResult Make(SheetOptions options)
    {
        // Absent options become empty strings, so the length checks below read as "not asked for".
        string style = options.Style ?? "", state = options.State ?? "", clipId = options.Clip ?? "", under = options.Under ?? "";
        if (options.Frames < 1) throw new ArgumentException($"--frames must be at least 1, not {options.Frames}");
        // Written as a negated comparison so that NaN fails the test too; the swim check below
        // works the same way.
        if (!(options.Px > 0f)) throw new ArgumentException($"--px must be above 0, not {options.Px}");
        if (!(options.Swim >= 0f && options.Swim <= 1f)) throw new ArgumentException($"--swim must be 0 to 1, not {options.Swim}");
        // An unknown view name throws from inside Select; ToArray forces that here. With no
        // --views, the sheet draws the side view alone.
        var views = (options.Views ?? ["side"]).Select(v => v is "side" or "front" or "top" or "three"
            ? ViewFor(v) : throw new ArgumentException($"no view \"{v}\" (expected side, front, top or three)")).ToArray();
        if (views.Length == 0) throw new ArgumentException("--views names no view (expected side, front, top or three)");
        // At most one of combo, style, state and clip may be asked for. When none is asked,
        // RowsFor falls back to the combo.
        int asked = (options.Combo ? 1 : 0) + (style.Length > 0 ? 1 : 0) + (state.Length > 0 ? 1 : 0) + (clipId.Length > 0 ? 1 : 0);
        if (asked > 1) throw new ArgumentException("--combo, --style, --state and --clip are alternatives: ask for one");
        if (under.Length > 0 && clipId.Length > 0) throw new ArgumentException("--under and --clip both lay a clip on the body: pick one");
        if (state.Length > 0 && !States.Contains(state))
            throw new ArgumentException($"no state \"{state}\" (expected {string.Join(", ", States)})");

        ItemDefinition? item = WeaponOf(options.Weapon ?? "none");
        // The presence of the "leap" clip is taken to mean the library is already loaded, so it is
        // loaded from the content folder only when that clip is missing.
        if (AnimationLibrary.TryGet("leap") is null) AnimationLibrary.Load(Path.Combine(Paths.ContentRoot, "animations"), null);

        // The additive clip held under every row, at its own moment or the row's clock.
        AnimationClip? underClip = null;
        float? underAt = null;
        if (under.Length > 0)
        {
            // The form is "clip@moment". A moment from 0 to 1 pins the sample for every frame.
            // Without one, underAt stays null and each frame samples at its own progress.
            string[] split = under.Split('@');
            underClip = AnimationLibrary.TryGet(split[0]) ?? throw new ArgumentException($"--under {split[0]}: no such clip");
            if (split.Length > 1)
            {
                if (!float.TryParse(split[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float at) || at < 0f || at > 1f)
                    throw new ArgumentException($"--under {under}: the moment after @ must be a number from 0 to 1");
                underAt = at;
            }
            // A clip that replaces the body would hide the row's own pose, so only additive clips
            // are accepted.
            if (underClip.Blend == BlendMode.Replace)
                throw new ArgumentException($"--under {split[0]}: that clip REPLACES the body; only an additive clip goes under a row");
        }

        var header = new List<string> { $"POSE SHEET  {(item is null ? "bare hand" : item.Name)}" };
        List<Row> rows = RowsFor(options, item, style, state, clipId, header);
        // One rig and one Equipment serve every frame, with the item equipped once before any
        // frame is posed.
        var rig = CharacterRig.Headless(Player.Height, VillagerBodies.DefaultPlayerLook());
        var equipment = new Equipment();
        if (item != null) equipment.Equip(item);
        // The column names match the order in which Line prints each frame.
        header.Add("row | frame | progress | seconds | hand m | tip m | grip cm | height m | soles cm | lowest");

        // Every frame posed once: its matrices feed both the numbers and the picture.
        var posed = new List<(FrameReport Report, List<(VoxelModel.Baked Mesh, Matrix4x4 Matrix, Vector3 At, int Part)> Parts)>();
        foreach (var row in rows)
        {
            for (int i = 0; i < row.Frames; i++)
            {
                float progress = row.ProgressAt(i);
                Posed p = row.At(progress);
                // The under clip is sampled at the pinned moment if there is one, else at this
                // frame's progress.
                CharacterState s = Soaked(p.State, options.Swim, underClip, underAt ?? progress, progress);
                posed.Add(Pose(rig, equipment, item, row.Name, i, progress, s, p));
            }
        }

        var result = new SheetResult();
        result.Header.AddRange(header);
        result.Rows.AddRange(rows.Select(r => r.Name));
        result.Frames.AddRange(posed.Select(p => p.Report));
        // Drawing waits until every frame is posed, because Draw sizes each view over all frames
        // together.
        Draw(result, rows, posed.Select(p => p.Parts).ToList(), views, options.Px);
        return result;
    }

    /// <summary>A weapon by its archetype, its content id, a forge kind (forged-pickaxe), the micro fixtures, or a pair.</summary>
    static ItemDefinition? WeaponOf(string text)
    {
        if (text.Equals("none", StringComparison.OrdinalIgnoreCase)) return null;
        // "pair:a+b" resolves each half recursively. A "none" half is rejected, and then the two
        // halves must pass CanPair.
        if (text.StartsWith("pair:", StringComparison.OrdinalIgnoreCase))
        {
            // text[5..] drops the five-character "pair:" prefix.
            string[] halves = text[5..].Split('+');
            if (halves.Length != 2) throw new ArgumentException($"--weapon {text}: a pair is two blades, pair:<weapon>+<weapon>");
            ItemDefinition? right = halves[0].Equals("none", StringComparison.OrdinalIgnoreCase) ? null : WeaponOf(halves[0]);
            ItemDefinition? left = halves[1].Equals("none", StringComparison.OrdinalIgnoreCase) ? null : WeaponOf(halves[1]);
            if (right is null || left is null) throw new ArgumentException($"--weapon {text}: each half of a pair must be a weapon");
            if (!DualPairs.CanPair(right, left))
                throw new ArgumentException($"--weapon {text}: a pair is two micro blades of ONE family, as the bag's COMBINE makes it");
            return DualPairs.Join(right, left);
        }
        string lower = text.ToLowerInvariant();
        if (lower == "micro-sword") return MicroBladeFixture.Sword(ForgeMaterial.Iron);
        if (lower == "micro-axe") return MicroBladeFixture.Axe(ForgeMaterial.Iron);
        // The int check keeps a bare number such as "2", which Enum.TryParse would accept as an
        // underlying value, from being read as an archetype.
        if (Enum.TryParse(text, true, out Archetype archetype) && !int.TryParse(text, out _))
            return archetype == Archetype.Shield ? Shields.NewShield() : ItemDefinition.NewWeapon(archetype);
        // The content database is loaded only after the archetype and fixture forms have failed; a
        // match is returned as a Clone.
        var items = new ItemDatabase(Path.Combine(Paths.ContentRoot, "items"), false);
        items.Load();
        if (items.Find(text) is { } found) return found.Clone();
        // text[7..] drops the seven-character "forged-" or "forged_" prefix before parsing the
        // forge kind.
        if ((lower.StartsWith("forged-") || lower.StartsWith("forged_"))
            && Enum.TryParse(text[7..], true, out ForgeWeaponKind kind))
            return new ForgeDesign(kind).ToItemDefinition();
        throw new ArgumentException($"--weapon {text}: not an archetype ({string.Join(", ", Enum.GetNames<Archetype>())}), a content item, forged-<kind>, micro-sword, micro-axe or pair:<w>+<w>");
    }

    /// <summary>The rows the options ask for; the header takes the line naming them.</summary>
    static List<Row> RowsFor(SheetOptions o, ItemDefinition? item, string style, string state, string clipId, List<string> header)
    {
        int frames = o.Frames;
        // Spreads the frames evenly from From to To: From 0, To 1 and 5 frames give 0, 0.25, 0.5,
        // 0.75 and 1. A single frame stays at From.
        Func<int, float> even = i => o.From + (o.To - o.From) * (frames == 1 ? 0f : i / (float)(frames - 1));
        // Null for a bare hand; otherwise the archetype of the item DualPairs.Drawn returns.
        Archetype? held = DualPairs.Drawn(item)?.Archetype;
        SheathSlot slot = Sheaths.SlotFor(item);
        bool pair = DualPairs.IsBladePair(item);
        var tuning = CombatTuning.Current;
        SwingSet set = SwingSets.Of(item);
        // The neutral body every row starts from, already holding the weapon, sheath slot and pair
        // flag; each row changes it only through `with`.
        var baseState = new CharacterState(Vector3.Zero, 0f, 0f, 0f, 0f, false, 0f, SwingStyle.Stab,
            Held: held, Sheath: slot, DualBlades: pair);

        // A swinging row named like "Sword1H.2 <blow name>", numbered from 1. Progress runs
        // evenly, and the chain length is passed into the cue.
        Row Blow(SwingSet s, int blow, int length) => new($"{s}.{blow + 1} {SwingContact.BlowName(s, blow)}", frames, even,
            t => new Posed(baseState with
            {
                IsSwinging = true, SwingProgress = t, SwingStyle = SwingSets.ContactClass(s, blow),
                Cue = new SwingCue(true, s, blow, default, 0f, default, 0f, 0f, SmashPhase.None, 0f, 0f, false, ChainLength: length),
            }, true));

        // A shield counts as ranged here, so it is refused a combo, a lead-out and a smash just as
        // bows and guns are.
        bool ranged = held is { } a && (Archetypes.IsRanged(a) || a == Archetype.Shield);
        if (clipId.Length > 0)
        {
            var clip = AnimationLibrary.TryGet(clipId) ?? throw new ArgumentException($"--clip {clipId}: no such clip");
            header.Add($"clip {clipId} ({clip.Duration:0.00} s)");
            // The clip is sampled at t and fully weighted. The weapon is held only when there is
            // an item, and LeapLift raises the body along the leap's arc.
            return [new Row("CLIP " + clipId.ToUpperInvariant(), frames, even, t => new Posed(baseState with
            {
                Anim = new AnimationOverlay(ClipSampler.Sample(clip, t), 1f, clip.Blend, true),
            }, item != null, null, LeapLift(clip, t)))];
        }
        if (style.Length > 0)
        {
            var (s, blow) = BlowNamed(style, item);
            header.Add($"style {s}.{blow + 1} {SwingContact.BlowName(s, blow)}");
            return [Blow(s, blow, SwingSets.ChainLength(s, tuning))];
        }
        // Reached when neither clip, style nor state was given, whether or not --combo was.
        if (state.Length == 0)
        {
            // The combo, asked for or not: the weapon's own chain at its tuned length.
            if (ranged) throw new ArgumentException($"--weapon {o.Weapon}: a {held} does not swing, so it has no combo");
            var chain = ComboOf(item);
            header.Add($"combo ({set}): {string.Join(" > ", chain.Select(b => b.Name))}");
            // Every row of the combo carries the full chain length, chain.Count.
            return chain.Select(b => Blow(b.Set, b.Blow, chain.Count)).ToList();
        }

        header.Add("state " + state);
        bool needsWeapon = state is "sheathed" or "sheathe" or "draw" or "aim" or "throw";
        if (needsWeapon && item is null) throw new ArgumentException($"--state {state} needs a weapon");
        string name = "STATE " + state.ToUpperInvariant();
        // Ignores From and To and spreads n frames across 0 to 1: n = 3 gives 0, 0.5 and 1, and n
        // = 1 gives 0.
        Func<int, float> fixedOf(int n) => i => n == 1 ? 0f : i / (float)(n - 1);
        switch (state)
        {
            case "idle":
                return [new Row(name, 1, fixedOf(1), _ => new Posed(baseState, item != null))];
            case "walk":
            case "sprint":
                // i / frames never reaches 1, so the walk phase never returns to the first frame's
                // pose: 4 frames give 0, 0.25, 0.5 and 0.75 of a cycle.
                return [new Row(name, frames, i => i / (float)frames, t => new Posed(baseState with
                {
                    WalkPhase = t * MathF.Tau, WalkIntensity = 1f, SprintBlend = state == "sprint" ? 1f : 0f,
                }, item != null))];
            case "guard":
                return
                [
                    new Row("GUARD RAISE", frames, even, t => new Posed(baseState with
                    {
                        BlockGuard = t, Cue = new SwingCue(false, set, 0, default, 0f, default, 0f, 0f, SmashPhase.None, 0f, t, false),
                    }, item != null)),
                    new Row(name, 3, fixedOf(3), t => new Posed(baseState with
                    {
                        BlockGuard = 1f, Cue = new SwingCue(false, set, 0, default, 0f, default, 0f, 0f, SmashPhase.None, 0f, 1f, false),
                    }, item != null)),
                ];
            case "sheathed":
                // Three frames at 0, 1/3 and 2/3 of a walk cycle, with the weapon stowed and not
                // held.
                return [new Row(name, 3, i => i / 3f, t => new Posed(baseState with
                {
                    Stowed = true, WalkPhase = t * MathF.Tau, WalkIntensity = 1f,
                }, false))];
            case "sheathe":
            case "draw":
                // Draw runs the sheath reach backwards from 1 to 0, and the glide is passed the
                // same value.
                return [new Row(name, frames, even, t => new Posed(baseState with { SheathReach = state == "draw" ? 1f - t : t },
                    true, state == "draw" ? 1f - t : t))];
            case "aim":
                if (!ranged && held != Archetype.Spear) throw new ArgumentException($"--state aim needs a bow, a gun or a spear, not a {held}");
                // A spear at the aim is drawn fully aimed at the three pitches it is thrown at: below, level and above.
                if (held == Archetype.Spear)
                    return [new Row(name, 3, fixedOf(3), t => new Posed(baseState with
                    {
                        IsAiming = true, AimPitch = -0.6f + 1.2f * t, AimBlend = 1f,
                    }, true))];
                // Bows and guns get two frames at the option's pitch, with the aim blend at 0 and
                // then 1.
                return [new Row(name, 2, fixedOf(2), t => new Posed(baseState with
                {
                    IsAiming = true, AimPitch = o.Pitch, AimBlend = t, IsPistol = Guns.IsPistol(item),
                }, true))];
            case "throw":
                if (held != Archetype.Spear) throw new ArgumentException($"--state throw needs a spear, not {(held is { } h ? "a " + h : "a bare hand")}");
                // t is floored at 1e-4, so ThrowProgress is never exactly 0, even on a first frame
                // at From 0.
                return [new Row(name, frames, even, t => new Posed(baseState with { ThrowProgress = MathF.Max(t, 1e-4f), AimPitch = o.Pitch }, true))];
            case "lead":
            {
                if (ranged) throw new ArgumentException($"--weapon {o.Weapon}: a {held} does not swing, so it has no lead-out");
                // The lead-out time depends on whether the set swings with both hands.
                float lead = SwingSets.BothHands(set) ? tuning.SwingLeadSecondsTwoHand : tuning.SwingLeadSecondsOneHand;
                float cutLead = tuning.SwingCutLeadSeconds;
                var combo = ComboOf(item);
                // Each blow led out of from its end; the opener and the finisher cut by the guard at
                // their wind apex; and a guard raised as the opener leads out.
                static BlowEntry Ended(BlowRef b, float at) => new(EntryKind.Blow, b.Set, b.Blow, at, SheathSlot.None);
                // Each blow becomes its own row, led out from the blow's end (entry at 1), with t
                // × lead seconds elapsed out of lead.
                var rows = combo.Select(b => new Row($"LEAD {b.Name}", frames, even, t => new Posed(baseState with
                {
                    Cue = new SwingCue(false, b.Set, b.Blow, default, 0f, Ended(b, 1f), t * lead, lead, SmashPhase.None, 0f, 1f, false),
                }, true))).ToList();
                // The opener and the finisher are also cut by the guard at their wind fraction,
                // using the shorter cut lead time.
                foreach (var b in new[] { combo[0], combo[^1] })
                    rows.Add(new Row($"CUT {b.Name}", frames, even, t => new Posed(baseState with
                    {
                        BlockGuard = 1f,
                        Cue = new SwingCue(false, b.Set, b.Blow, default, 0f, Ended(b, SwingContact.WindFraction(b.Set, b.Blow)), t * cutLead, cutLead, SmashPhase.None, 0f, 1f, false),
                    }, true)));
                // The guard rises with t while the opener leads out; the eased guard value is
                // floored at 1e-4 so it never reaches 0.
                rows.Add(new Row("RAISE", frames, even, t => new Posed(baseState with
                {
                    BlockGuard = t,
                    Cue = new SwingCue(false, combo[0].Set, combo[0].Blow, default, 0f, Ended(combo[0], 1f), t * lead, lead, SmashPhase.None, 0f, MathF.Max(1e-4f, SwingContact.Ease(t)), false),
                }, true)));
                return rows;
            }
            // Only "smash" reaches here, because the state was checked against States and every
            // other name has its own case.
            default: // smash
                if (ranged) throw new ArgumentException($"--weapon {o.Weapon}: a {held} does not swing, so it has no smash");
            {
                // One row for each smash phase, in order. The last cue flag is true only for
                // Gather and Dive.
                var rows = new[] { SmashPhase.Gather, SmashPhase.Dive, SmashPhase.Impact, SmashPhase.Recover }
                    .Select(phase => new Row(phase.ToString().ToUpperInvariant(), frames, even, t => new Posed(baseState with
                    {
                        Cue = new SwingCue(true, set, 0, default, 0f, default, 0f, 0f, phase, t, 0f, phase is SmashPhase.Gather or SmashPhase.Dive),
                    }, true))).ToList();
                // The gather from a blow the smash cut short, at the blow's wind apex.
                var cut = new BlowEntry(EntryKind.Blow, set, 0, SwingContact.WindFraction(set, 0), SheathSlot.None);
                // Inserted at index 1, right after GATHER, so both gather rows sit together.
                rows.Insert(1, new Row("GATHER FROM A CUT", frames, even, t => new Posed(baseState with
                {
                    Cue = new SwingCue(true, set, 0, cut, 1f, default, 0f, 0f, SmashPhase.Gather, t, 0f, true),
                }, true)));
                return rows;
            }
        }
    }

    /// <summary>The blow a --style names (<see cref="ResolveBlow"/>), or a sentence turning it away.</summary>
    static (SwingSet Set, int Blow) BlowNamed(string text, ItemDefinition? item) =>
        ResolveBlow(text, item) is { } named
            ? (named.Set, named.Blow)
            : throw new ArgumentException($"--style {text} is not a swing style, a set's blow (Sword1H.2), a blow's name or a charged move's");

    /// <summary>How high a leaping clip throws the body at this moment: the arc <see cref="Player.LeapToward"/> launches.</summary>
    static float LeapLift(AnimationClip clip, float t)
    {
        // Only a clip with both a takeoff and a slam moment is treated as a leap; any other clip
        // keeps the body on the ground.
        if (clip.Moment("takeoff") is not { } takeoff || clip.Moment("slam") is null) return 0f;
        float airborne = SpecialMoves.AirTime(clip);
        var player = new Player();
        // A fresh Player is launched at a point 6 metres along X with the clip's air time, only to
        // read the vertical speed of that launch.
        player.LeapToward(player.Position + new Vector3(WorldScale.ToVoxels(6f), 0f, 0f), airborne);
        float up = player.Velocity.Y;
        // Seconds since takeoff: both t and the takeoff moment are fractions of the clip, so their
        // difference is scaled by the duration.
        float s = (t - takeoff) * clip.Duration;
        if (s <= 0f || s >= airborne) return 0f;
        // Height is up × s − ½ × a × s², with a set to 30 metres per second squared in voxels. The
        // result is divided back into metres and is 0 outside the airborne span.
        return (up * s - 0.5f * WorldScale.ToVoxels(30f) * s * s) / WorldScale.ToVoxels(1f);
    }

    /// <summary>The row's body in the water and under the additive clip the options lay on it.</summary>
    static CharacterState Soaked(CharacterState state, float swim, AnimationClip? under, float underAt, float progress)
    {
        // A swim of 0 adds no swim pose; otherwise the stroke phase follows progress through one
        // full cycle.
        if (swim > 0f) state = state with { Swim = new SwimPose(swim, progress * MathF.Tau, 0.5f, 0f, 0f, 0f) };
        // This replaces any Anim the row set; Make refuses --under together with --clip, so clip
        // rows are never overwritten.
        if (under != null) state = state with { Anim = new AnimationOverlay(ClipSampler.Sample(under, underAt), 1f, under.Blend, true) };
        return state;
    }

    /// <summary>One frame through the rig: its matrices, and what the sheet measures in them.</summary>
    static (FrameReport, List<(VoxelModel.Baked, Matrix4x4, Vector3, int)>) Pose(CharacterRig rig, Equipment equipment,
        ItemDefinition? item, string row, int index, float progress, CharacterState state, Posed p)
    {
        // Voxels per metre; every metric value in the report is divided by this.
        float unit = WorldScale.ToVoxels(1f);
        ItemDefinition? drawn = DualPairs.Drawn(item);
        VoxelModel? model = drawn is null ? null : HeadlessModels.Weapon(drawn);
        float scale = drawn is null ? 1f : RangedHold.ItemScaleFor(drawn);
        bool top = item != null && Sheaths.TopRaised(item.Archetype, state.Sheath);
        bool turned = item != null && Sheaths.Turned(item.Archetype, state.Sheath);
        float behind = SheathHold.ArmourBehind(equipment, Player.Height);
        // The hand carries a weapon only when the item has a model and the frame holds it;
        // otherwise the rig poses an empty hand.
        CharacterRig.WeaponInHand? inHand = model is null || !p.Holding ? null
            : new CharacterRig.WeaponInHand(model.Frame, scale, CharacterRig.RestStyleFor(item!), top, behind, turned, p.Glide);
        // Only a blade pair has an off-hand model, built from the pair's left half.
        VoxelModel? offModel = DualPairs.IsBladePair(item) ? HeadlessModels.Weapon(DualPairs.Halves(item).Left) : null;
        CharacterRig.WeaponInHand? offInHand = offModel is null || !p.Holding ? null
            : new CharacterRig.WeaponInHand(offModel.Frame, RangedHold.ItemScaleFor(DualPairs.Halves(item!).Left), CharacterRig.RestStyleFor(item!));
        var m = rig.Matrices(state, equipment, p.Holding, inHand, offInHand);
        Matrix4x4? weapon = m.Weapon;
        // A stowed weapon that the rig gave no matrix is placed by the sheath transform instead.
        if (weapon is null && model != null && state.Stowed)
            weapon = rig.SheathedItemTransform(model, state, scale, state.Sheath, top, behind, turned);

        // The lift is added to every part and every measured point, raising the whole figure by
        // LiftMetres.
        Vector3 lift = new(0f, p.LiftMetres * unit, 0f);
        Vector3 feet = state.Position;
        var parts = new List<(VoxelModel.Baked, Matrix4x4, Vector3, int)>();
        var rigParts = rig.Parts;
        void Add(VoxelModel? part, Matrix4x4 matrix, Vector3 at, int index)
        {
            // A part with no filled voxel (a bald head's hair) has no bounds to frame: it is left out.
            if (part?.Mesh is { Any: true } mesh) parts.Add((mesh, matrix, at + lift, index));
        }
        // The owner indices are 0 for body and hair, 1 and 2 for the legs, 3 and 4 for the arms,
        // and 5 for either weapon; Draw counts pixels under these.
        Add(rigParts.Body, m.Body, m.Position, 0);
        // The hair rides the body's matrix and is counted as the body: a bald or cropped head has none.
        if (CharacterRig.ShowsHair(equipment)) Add(rigParts.Hair, m.Body, m.Position, 0);
        Add(rigParts.LegLeft, m.LegLeft, m.Position, 1);
        Add(rigParts.LegRight, m.LegRight, m.Position, 2);
        Add(rigParts.ArmLeft, m.ArmLeft, m.Position, 3);
        Add(rigParts.ArmRight, m.ArmRight, m.Position, 4);
        // A weapon in hand is placed from the rig's WeaponOrigin; a sheathed one is placed from
        // the body's position.
        Vector3 origin = weapon is null ? Vector3.Zero : (m.Weapon is null ? state.Position : m.WeaponOrigin);
        if (weapon is { } w) Add(model, w, origin, 5);
        Matrix4x4? offWeapon = m.OffWeapon;
        Vector3 offOrigin = m.WeaponOrigin;
        if (offWeapon is null && offModel != null && state.Stowed)
        {
            offWeapon = rig.OffSheathedItemTransform(offModel, state, RangedHold.ItemScaleFor(DualPairs.Halves(item!).Left),
                state.Sheath, top, behind, turned);
            offOrigin = state.Position;
        }
        if (offWeapon is { } ow) Add(offModel, ow, offOrigin, 5);

        Vector3 Metres(Vector3 world) => (world - feet) / unit;
        // Hand points are the model's hand offsets carried through each arm matrix and moved to
        // the rig position.
        Vector3 hand = Vector3.Transform(ModelLibrary.HandRight, m.ArmRight) + m.Position + lift;
        Vector3 leftHand = Vector3.Transform(ModelLibrary.HandLeft, m.ArmLeft) + m.Position + lift;
        // With no weapon, the tip stays at the hand and the gaps stay NaN, which Line prints as
        // dashes.
        Vector3 tip = hand, offTip = leftHand;
        float gap = float.NaN, offGap = float.NaN, lowest = float.NaN, offLowest = float.NaN;
        if (weapon is { } held && model != null)
        {
            (tip, gap, lowest) = Measure(model, held, origin + lift, hand, unit);
        }
        if (offWeapon is { } off && offModel != null)
        {
            (offTip, offGap, offLowest) = Measure(offModel, off, offOrigin + lift, leftHand, unit);
        }
        // The lowest leg vertex above the feet, in centimetres; NaN for a leg with no mesh.
        float Sole(VoxelModel? leg, Matrix4x4 matrix) => leg?.Mesh is { } mesh
            ? (Lowest(mesh, matrix, m.Position + lift) - feet.Y) / unit * 100f : float.NaN;

        var report = new FrameReport(row, index, progress, progress, m.Pose,
            Metres(hand), Metres(tip), weapon is not null, gap, p.LiftMetres,
            CharacterRig.FightingPose(state, p.Holding),
            Sole(rigParts.LegLeft, m.LegLeft), Sole(rigParts.LegRight, m.LegRight),
            float.IsNaN(lowest) ? float.NaN : (lowest - feet.Y) / unit,
            offWeapon is null ? null : Metres(offTip), offGap,
            float.IsNaN(offLowest) ? float.NaN : (offLowest - feet.Y) / unit);
        return (report, parts);
    }

    /// <summary>A weapon's tip, how far its spine passes from the hand (cm), and its lowest vertex, through its matrix.</summary>
    static (Vector3 Tip, float GapCm, float Lowest) Measure(VoxelModel model, Matrix4x4 matrix, Vector3 origin, Vector3 hand, float unit)
    {
        ItemFrame frame = model.Frame;
        // The weapon's spine runs through the pivot's X and Z, from the lowest to the highest
        // filled Y, carried through the matrix.
        Vector3 low = Vector3.Transform(new Vector3(frame.LocalPivot.X, frame.FilledLow.Y, frame.LocalPivot.Z), matrix) + origin;
        Vector3 tip = Vector3.Transform(new Vector3(frame.LocalPivot.X, frame.FilledHigh.Y, frame.LocalPivot.Z), matrix) + origin;
        Vector3 along = tip - low;
        // Projects the hand onto the spine segment and clamps it to the segment. With the hand 2
        // cm beside the spine's midpoint, t = 0.5 and the gap is 2 cm. A spine of zero length
        // measures from its low end.
        float t = along.LengthSquared() > 0f ? Math.Clamp(Vector3.Dot(hand - low, along) / along.LengthSquared(), 0f, 1f) : 0f;
        float gap = Vector3.Distance(hand, low + along * t) / unit * 100f;
        return (tip, gap, model.Mesh is { } mesh ? Lowest(mesh, matrix, origin) : float.NaN);
    }

    /// <summary>The least height any vertex of a mesh reaches through a matrix, as <see cref="SoftRaster.Mesh"/> places it.</summary>
    static float Lowest(VoxelModel.Baked mesh, Matrix4x4 model, Vector3 at)
    {
        float lowest = float.PositiveInfinity;
        foreach (var (part, offset) in mesh.PlacedMeshes)
        {
            // A part's placement offset is applied before the model matrix, so it moves the part
            // in the model's own space.
            Matrix4x4 placed = offset == Vector3.Zero ? model : Matrix4x4.CreateTranslation(offset) * model;
            foreach (uint index in part.OpaqueIndices)
            {
                uint packed = part.OpaqueVertices[index];
                // Each axis sits in 6 bits of the packed vertex, x lowest, so every coordinate
                // runs from 0 to 63.
                var local = new Vector3(packed & 63, (packed >> 6) & 63, (packed >> 12) & 63);
                lowest = MathF.Min(lowest, Vector3.Transform(local, placed).Y + at.Y);
            }
        }
        // NaN when the mesh has no opaque vertex, so the report shows a dash.
        return float.IsPositiveInfinity(lowest) ? float.NaN : lowest;
    }

    /// <summary>
    /// The picture: a band per row, a strip per view in it, a cell per frame; each part drawn
    /// under its own owner so every cell can count what of the figure shows.
    /// </summary>
    static void Draw(SheetResult result, List<Row> rows, List<List<(VoxelModel.Baked Mesh, Matrix4x4 Matrix, Vector3 At, int Part)>> frames,
        PoseSheet.View[] views, float px)
    {
        // Pixels per unit of view space, scaled by --px.
        float ppv = 40f * px;
        const int Label = 14, Gap = 3, Margin = 6;
        // Each view is sized once over every frame, so motion between cells is not rescaled away.
        var sized = new (float Left, float Top, int W, int H)[views.Length];
        for (int v = 0; v < views.Length; v++)
        {
            float u0 = float.MaxValue, u1 = float.MinValue, v0 = float.MaxValue, v1 = float.MinValue;
            void Extend(Vector3 p)
            {
                u0 = MathF.Min(u0, views[v].U(p)); u1 = MathF.Max(u1, views[v].U(p));
                v0 = MathF.Min(v0, views[v].V(p)); v1 = MathF.Max(v1, views[v].V(p));
            }
            // These two corners keep a ±1 square of floor around the origin inside every view.
            Extend(new Vector3(-1f, 0f, -1f));
            Extend(new Vector3(1f, 0f, 1f));
            foreach (var frame in frames)
            {
                foreach (var (mesh, matrix, at, _) in frame)
                {
                    // The three low bits of c choose low or high on each axis, giving all 8
                    // corners of the part's bounds.
                    for (int c = 0; c < 8; c++)
                        Extend(at + Vector3.Transform(new Vector3((c & 1) == 0 ? mesh.Low.X : mesh.High.X,
                            (c & 2) == 0 ? mesh.Low.Y : mesh.High.Y, (c & 4) == 0 ? mesh.Low.Z : mesh.High.Z), matrix));
                }
            }
            // The view is padded by 0.3 on every side, and each strip is at least 8 pixels each
            // way. Top is v1 because pixel rows grow downward.
            u0 -= 0.3f; u1 += 0.3f; v0 -= 0.3f; v1 += 0.3f;
            sized[v] = (u0, v1, Math.Max(8, (int)MathF.Ceiling((u1 - u0) * ppv)), Math.Max(8, (int)MathF.Ceiling((v1 - v0) * ppv)));
        }
        int most = rows.Max(r => r.Frames);
        int headerBand = 8 + result.Header.Count * 10;
        // The sheet is as wide as the longest row of the widest strip, or the widest header line
        // if that is wider.
        int width = Math.Max(Margin * 2 + most * (sized.Max(s => s.W) + Gap), Margin * 2 + result.Header.Max(h => SoftRaster.TextWidth(h, 1)));
        // Each row band holds its label followed by one strip per view, each with a gap.
        int height = headerBand + rows.Count * (Label + sized.Sum(s => s.H + Gap)) + Margin;
        var raster = new SoftRaster(Math.Max(width, 100), Math.Max(height, 100));
        raster.Fill(Paper);
        for (int h = 0; h < result.Header.Count; h++) raster.Text(Margin, 4 + h * 10, result.Header[h].ToUpperInvariant(), 1, Ink);

        // first is the index in the flat frame list at which the current row's frames begin.
        int cursor = headerBand, first = 0;
        foreach (var row in rows)
        {
            raster.Text(Margin, cursor + 3, row.Name.ToUpperInvariant(), 1, Ink);
            cursor += Label;
            for (int v = 0; v < views.Length; v++)
            {
                var (left, top, w, h) = sized[v];
                var view = views[v];
                for (int i = 0; i < row.Frames; i++)
                {
                    int x0 = Margin + i * (w + Gap), y0 = cursor;
                    // The clip rectangle keeps each mesh inside its own cell.
                    raster.Clip(x0, y0, x0 + w, y0 + h);
                    raster.Rect(x0, y0, x0 + w, y0 + h, Cell, true);
                    // Maps a world point to pixels, flipping V because the strip's top edge is at
                    // v1.
                    Vector3 Place(Vector3 p) => new(x0 + (view.U(p) - left) * ppv, y0 + (top - view.V(p)) * ppv, view.Depth(p));
                    var a = Place(Vector3.Zero);
                    var b = Place(view.Right * 2f);
                    // Side and front views draw the ground as a level line at the origin's height;
                    // the other views draw a segment from the origin along the view's right axis.
                    if (view.Name is "side" or "front") raster.Line(x0, a.Y, x0 + w, a.Y, Ground, 0.6f);
                    else raster.Line(a.X, a.Y, b.X, b.Y, Ground, 0.6f);
                    foreach (var (mesh, matrix, at, part) in frames[first + i])
                    {
                        // Set before each mesh, so that the pixels it draws carry this part's
                        // owner index.
                        raster.Part = (byte)part;
                        raster.Mesh(mesh, matrix, at, Place, -view.Dir, block => Blocks.Palette[block]);
                    }
                    // Tallies the visible pixels of each part in this cell; an owner outside the
                    // range of names is skipped.
                    var counts = new int[PartNames.Length];
                    for (int y = y0; y < y0 + h; y++)
                        for (int x = x0; x < x0 + w; x++)
                            if (raster.OwnerAt(x, y) is int owner && owner < counts.Length) counts[owner]++;
                    result.Cells.Add(new CellReport(row.Name, i, view.Name, counts));
                    raster.Text(x0 + 2, y0 + 2, i.ToString(CultureInfo.InvariantCulture), 1, Ink);
                    // Removes the cell's clip before the next cell is drawn.
                    raster.ClipAll();
                }
                cursor += h + Gap;
            }
            first += row.Frames;
        }
        result.Width = raster.Width;
        result.Height = raster.Height;
        result.Rgb = raster.Rgb;
    }

    /// <summary>One frame's numbers, in the header's columns; a dash where there is nothing to measure.</summary>
    static string Line(FrameReport f)
    {
        // NaN prints as a dash; numbers use the invariant culture, so the decimal point never
        // changes with the locale.
        static string N(float v, string format) => float.IsNaN(v) ? "-" : v.ToString(format, CultureInfo.InvariantCulture);
        static string V(Vector3 v) => string.Create(CultureInfo.InvariantCulture, $"{v.X:0.00} {v.Y:0.00} {v.Z:0.00}");
        return $"{f.Row} | {f.Index} | {N(f.Progress, "0.00")} | {N(f.Seconds, "0.00")} | {V(f.HandMetres)} | "
            + $"{(f.HasWeapon ? V(f.TipMetres) : "-")} | {N(f.GripGapCentimetres, "0.0")} | {N(f.HeightMetres, "0.00")} | "
            + $"{N(f.LeftSoleCentimetres, "0.0")} {N(f.RightSoleCentimetres, "0.0")} | {N(f.LowestSolidMetres, "0.000")}";
    }
}
