/*
 * Builds a fixed catalogue of character poses and turns each one into text rows, one per body
 * part, that hold a position and a 4x4 matrix, for comparison against a stored golden text file.
 * Scenarios pairs a CharacterState, built through State, with a cached stock weapon, a held style
 * and a holding flag. Drawn captures rows by installing the static VoxelModel.DrawObserver hook
 * around rig.Draw and clearing it afterwards. FromMatrices builds rows in the same
 * name|part|position|matrix layout from rig.Matrices alone. GoldenPath finds the text file by
 * walking up from the build output to the solution file.
 */
using System.Numerics;
using Belnozo.Animation;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>The rig, fed by hand-built blend values instead of the shared animation clock.
/// The golden is about the rig's arithmetic, so each scenario names the blend it wants rather
/// than the one the clock happened to produce — the rig was separated from the clock for this
/// ([`game.md`](../../../docs/design/game.md) §1).</summary>
internal static class RigGolden
{
    /// <summary>A rig with the soldier's look, so the golden records composed box geometry and
    /// not any particular villager's clothes.</summary>
    internal static CharacterRig NewRig()
    {
        // Uses Player.Height, the same height the SheathHold.ArmourBehind calls below are given,
        // so the rig and the sheath offsets are computed against one figure.
        return CharacterRig.Headless(Player.Height, VillagerBodies.DefaultPlayerLook());
    }

    /// <summary>
    /// One definition per archetype, created on first request and kept for the life of the process,
    /// so every scenario that names the same archetype shares one ItemDefinition instance. It is a
    /// plain Dictionary with no locking.
    /// </summary>
    private static readonly Dictionary<Archetype, ItemDefinition> Stock = [];

    internal static ItemDefinition StockWeapon(Archetype archetype)
    {
        // The chained assignment stores the new weapon and also sets the out variable, so a first
        // call and a later call return the same instance.
        if (!Stock.TryGetValue(archetype, out var definition)) Stock[archetype] = definition = ItemDefinition.NewWeapon(archetype);
        return definition;
    }

    /// <summary>
    /// Every scenario shares the fixed position (10.25, 20.5, 30.75) and the two fixed constructor
    /// values after it, so rows differ only in the named pose inputs. The defaults describe an idle
    /// standing figure with nothing held and grow 1. Parameters are listed in a different order
    /// from the constructor's and passed positionally, so reordering the constructor's float
    /// parameters would silently feed values into the wrong slots.
    /// </summary>
    private static CharacterState State(SwingStyle style = SwingStyle.Stab, bool swinging = false,
        float progress = 0, float walkPhase = 0, float walk = 0,
        Archetype? held = null, bool aiming = false, float aimPitch = 0, float recoil = 0,
        float reload = 0, float thrown = 0, bool pistol = false, float guard = 0,
        float eat = 0, SheathSlot sheath = SheathSlot.None, bool stowed = false, float reach = 0,
        float grow = 1, bool dual = false, float offRecoil = 0, AnimationOverlay anim = default,
        float sprint = 0, float sidestep = 0, float bulge = 0,
        RidePose ride = RidePose.None, float ridePitch = 0,
        Repose repose = Repose.Standing, float gesture = 0)
        => new(new Vector3(10.25f, 20.5f, 30.75f), 0.7f, 0.04f, walkPhase, walk,
            swinging, progress, style, sprint, aiming, held, recoil, reload, thrown, pistol,
            bulge, aimPitch, ride, ridePitch, guard, anim, sidestep, eat, sheath, stowed,
            reach, grow,
            dual, offRecoil, repose, gesture);

    /// <summary>Every channel distinct so a wrong-but-plausible rename still moves the
    /// matrix.</summary>
    private static AnimationOverlay Flip(float flip, float weight) => new(new ChannelValues
    {
        [Channel.Flip] = flip, [Channel.LegLeft] = 1.3f, [Channel.LegRight] = 1.1f,
        [Channel.Bob] = -0.1f, [Channel.ArmRight] = 1.0f, [Channel.Weapon] = 0.4f,
    }, weight, BlendMode.Replace, true);

    /// <summary>
    /// Unlike Flip, this overlay uses BlendMode.Add at a fixed weight of 0.8, so it tests additive
    /// layering rather than replacement.
    /// </summary>
    private static AnimationOverlay Spin(float spin) => new(new ChannelValues
    {
        [Channel.Spin] = spin, [Channel.Roll] = 0.9f, [Channel.Pitch] = -0.1f,
        [Channel.TorsoYaw] = 0.15f, [Channel.ArmYaw] = 0.6f, [Channel.ArmRight] = 1.57f,
    }, 0.8f, BlendMode.Add, true);

    /// <summary>
    /// Weapon and Holding vary independently. A scenario can carry a weapon that is not held (the
    /// sheathed cases), or hold with no weapon (the bare stab). Swinging defaults to false and is
    /// set only by the swing scenarios.
    /// </summary>
    internal sealed record Scenario(string Name, CharacterState State, ItemDefinition? Weapon,
        bool Holding, CharacterRig.HeldStyle Style, bool Swinging = false);

    /// <summary>
    /// A lazy iterator: the StockWeapon calls below run on the first MoveNext, not when Scenarios
    /// is called. Each Name becomes the prefix of every row that scenario emits.
    /// </summary>
    internal static IEnumerable<Scenario> Scenarios()
    {
        var sword = StockWeapon(Archetype.Sword);
        var axe = StockWeapon(Archetype.Axe);
        var spear = StockWeapon(Archetype.Spear);
        var musket = StockWeapon(Archetype.Musket);
        var bow = StockWeapon(Archetype.Bow);
        var greatsword = StockWeapon(Archetype.Greatsword);

        yield return new Scenario("idle-bare", State(), null, false, CharacterRig.HeldStyle.Standard);
        yield return new Scenario("idle-sword", State(), sword, true, CharacterRig.HeldStyle.Standard);
        yield return new Scenario("idle-axe", State(held: Archetype.Axe), axe,
            true, CharacterRig.HeldStyle.AxeRest);
        yield return new Scenario("walk-sword", State(walkPhase: 1.1f, walk: 1, held: Archetype.Sword), sword,
            true, CharacterRig.HeldStyle.Standard);
        yield return new Scenario("sprint-greatsword", State(walkPhase: 2.4f, walk: 1,
            held: Archetype.Greatsword, sprint: 1), greatsword, true, CharacterRig.HeldStyle.Standard);
        yield return new Scenario("sidestep-sword", State(walkPhase: 0.6f, walk: 0.8f,
            held: Archetype.Sword, sidestep: 0.7f), sword, true, CharacterRig.HeldStyle.Standard);

        yield return new Scenario("walk-bare", State(walkPhase: 4.0f, walk: 0.7f), null, false,
            CharacterRig.HeldStyle.Standard);

        // Four styles times three progress values yield twelve scenarios. Overhead uses the axe
        // with AxeRest, and the other three use the sword with Standard.
        foreach (var style in new[] { SwingStyle.SweepLeft, SwingStyle.SweepRight,
            SwingStyle.Stab, SwingStyle.Overhead })
        {
            foreach (var progress in new[] { 0.2f, 0.5f, 0.85f })
            {
                var item = style == SwingStyle.Overhead ? axe : sword;
                var held = item.Archetype;
                var style2 = style == SwingStyle.Overhead ? CharacterRig.HeldStyle.AxeRest : CharacterRig.HeldStyle.Standard;
                // Invariant formatting with 0.00 keeps names culture-independent; for example,
                // Overhead at 0.85 becomes "swing-Overhead-0.85".
                yield return new Scenario(FormattableString.Invariant($"swing-{style}-{progress:0.00}"), State(style,
                    swinging: true, progress: progress, held: held), item, true, style2,
                    Swinging: true);
            }
        }

        yield return new Scenario("swing-SweepLeft-0.50-running",
            State(SwingStyle.SweepLeft, swinging: true, progress: 0.5f, walkPhase: 1.3f, walk: 1,
                held: Archetype.Sword), sword, true, CharacterRig.HeldStyle.Standard, true);
        // Holding is true but Weapon is null, so the hand takes its holding pose with no item, and
        // Drawn and FromMatrices emit no weapon or offhand row.
        yield return new Scenario("swing-Stab-0.50-bare",
            State(SwingStyle.Stab, swinging: true, progress: 0.5f), null, true,
            CharacterRig.HeldStyle.Standard, true);

    // Guard at 1 and then 0.3 records the same guard pose at two strengths.
    yield return new Scenario("guard-fresh", State(guard: 1, held: Archetype.Sword), sword,
        true, CharacterRig.HeldStyle.Standard);
    yield return new Scenario("guard-tired", State(guard: 0.3f, held: Archetype.Sword), sword,
        true, CharacterRig.HeldStyle.Standard);
    yield return new Scenario("musket-rest", State(held: Archetype.Musket), musket,
        true, CharacterRig.HeldStyle.MusketRest);
    yield return new Scenario("musket-aim", State(held: Archetype.Musket,
        aiming: true, aimPitch: 0.2f, recoil: 0.4f), musket, true, CharacterRig.HeldStyle.MusketAim);
    yield return new Scenario("musket-aim-bulge", State(held: Archetype.Musket,
        aiming: true, aimPitch: -0.1f, bulge: 0.25f), musket, true, CharacterRig.HeldStyle.MusketAim);
    yield return new Scenario("musket-reload", State(held: Archetype.Musket,
        reload: 0.5f), musket, true, CharacterRig.HeldStyle.MusketReload);
    yield return new Scenario("musket-reload-early", State(held: Archetype.Musket,
        reload: 0.12f), musket, true, CharacterRig.HeldStyle.MusketReload);
    // Pistol scenarios reuse the musket definition and differ through the pistol flag and the
    // Pistol held styles.
    yield return new Scenario("pistol-aim", State(held: Archetype.Musket, aiming: true,
        aimPitch: 0.1f, recoil: 0.3f, pistol: true), musket, true, CharacterRig.HeldStyle.PistolAim);
    yield return new Scenario("pistol-reload", State(held: Archetype.Musket,
        reload: 0.5f, pistol: true), musket, true, CharacterRig.HeldStyle.PistolReload);
    // The only scenario that sets dual and offRecoil. Drawn and FromMatrices add an offhand row
    // when State.DualWield is true.
    yield return new Scenario("pistol-dual-aim", State(held: Archetype.Musket,
        aiming: true, recoil: 0.2f, pistol: true, dual: true, offRecoil: 0.5f), musket, true,
        CharacterRig.HeldStyle.PistolAim);
    yield return new Scenario("bow-rest", State(held: Archetype.Bow), bow,
        true, CharacterRig.HeldStyle.BowRest);
    yield return new Scenario("bow-aim", State(held: Archetype.Bow, aiming: true,
        aimPitch: -0.12f, recoil: 0.5f), bow, true, CharacterRig.HeldStyle.BowAim);
    yield return new Scenario("bow-aim-up", State(held: Archetype.Bow, aiming: true,
        aimPitch: 0.3f), bow, true, CharacterRig.HeldStyle.BowAim);
    yield return new Scenario("spear-cocked", State(held: Archetype.Spear, aiming: true),
        spear, true, CharacterRig.HeldStyle.Standard);
    yield return new Scenario("spear-thrown", State(held: Archetype.Spear,
        thrown: 0.4f), spear, true, CharacterRig.HeldStyle.Standard);

    yield return new Scenario("eat-0.30", State(eat: 0.3f), null, false, CharacterRig.HeldStyle.Standard);
    yield return new Scenario("eat-0.75", State(held: Archetype.Sword, eat: 0.75f), sword, true,
        CharacterRig.HeldStyle.Standard);

    // Flip angles of 1.4, 3.14 and, below, 6.28 at half weight cover a partial turn, a near half
    // turn and a near full turn.
    yield return new Scenario("flip-quarter",
        State(held: Archetype.Sword, anim: Flip(1.4f, 1)), sword, true, CharacterRig.HeldStyle.Standard);
    yield return new Scenario("flip-inverted",
        State(held: Archetype.Sword, anim: Flip(3.14f, 1)), sword, true, CharacterRig.HeldStyle.Standard);
    // The crossfade weighting feeding a partially applied gesture.
    yield return new Scenario("flip-fade",
        State(held: Archetype.Sword, anim: Flip(6.28f, 0.5f)), sword, true, CharacterRig.HeldStyle.Standard);
    yield return new Scenario("spin-add",
        State(held: Archetype.Sword, anim: Spin(2f)), sword, true, CharacterRig.HeldStyle.Standard);

    // Holding is false and stowed is true, so Drawn takes the SheathedItemTransform branch instead
    // of the held one.
    yield return new Scenario("sheathed-back", State(held: Archetype.Greatsword,
        sheath: SheathSlot.Back, stowed: true), greatsword, false, CharacterRig.HeldStyle.Standard);
    yield return new Scenario("sheathed-hip", State(held: Archetype.Sword,
        walkPhase: 0.9f, walk: 0.6f, sheath: SheathSlot.Hip, stowed: true), sword, false,
        CharacterRig.HeldStyle.Standard);
    yield return new Scenario("sheathed-back-flip", State(held: Archetype.Greatsword,
        sheath: SheathSlot.Back, stowed: true, anim: Flip(2.5f, 1)),
        greatsword, false, CharacterRig.HeldStyle.Standard);

    // The held style comes from RestStyleFor(greatsword) instead of a fixed style, so the row
    // follows whatever rest style the rig assigns to that weapon.
    yield return new Scenario("sheathe-reach-back", State(held: Archetype.Greatsword,
        sheath: SheathSlot.Back, reach: 0.6f), greatsword, true,
        CharacterRig.RestStyleFor(greatsword));
    yield return new Scenario("sheathe-reach-hip", State(held: Archetype.Sword,
        sheath: SheathSlot.Hip, reach: 0.9f), sword, true, CharacterRig.HeldStyle.Standard);

    // grow: 1 equals State's default and is spelled out only to match the other two-handed carry
    // scenarios.
    yield return new Scenario("carry-2h-sword", State(held: Archetype.Sword,
        sheath: SheathSlot.Back, grow: 1), sword, true, CharacterRig.HeldStyle.TwoHandSword);
    yield return new Scenario("carry-2h-sword-walk", State(walkPhase: 1.1f, walk: 1,
        held: Archetype.Sword, sheath: SheathSlot.Back, grow: 1), sword, true,
        CharacterRig.HeldStyle.TwoHandSword);
    yield return new Scenario("carry-2h-axe", State(held: Archetype.Axe,
        sheath: SheathSlot.Back, grow: 1), axe, true, CharacterRig.HeldStyle.TwoHandAxe);
    yield return new Scenario("guard-2h-fresh", State(guard: 1, held: Archetype.Sword,
        sheath: SheathSlot.Back, grow: 1), sword, true, CharacterRig.HeldStyle.TwoHandSword);
    yield return new Scenario("guard-2h-tired-axe", State(guard: 0.3f, held: Archetype.Axe,
        sheath: SheathSlot.Back, grow: 1), axe, true, CharacterRig.HeldStyle.TwoHandAxe);
    yield return new Scenario("swing-2h-SweepLeft-0.50", State(SwingStyle.SweepLeft,
        swinging: true, progress: 0.5f, held: Archetype.Sword,
        sheath: SheathSlot.Back, grow: 1), sword, true,
        CharacterRig.HeldStyle.TwoHandSword, true);
    yield return new Scenario("swing-2h-Stab-0.50", State(SwingStyle.Stab,
        swinging: true, progress: 0.5f, held: Archetype.Sword,
        sheath: SheathSlot.Back, grow: 1), sword, true,
        CharacterRig.HeldStyle.TwoHandSword, true);
    yield return new Scenario("swing-2h-Overhead-0.85", State(SwingStyle.Overhead,
        swinging: true, progress: 0.85f, held: Archetype.Axe,
        sheath: SheathSlot.Back, grow: 1), axe, true,
        CharacterRig.HeldStyle.TwoHandAxe, true);
    yield return new Scenario("sheathe-reach-2h-sword", State(held: Archetype.Sword,
        sheath: SheathSlot.Back, reach: 0.6f), sword, true,
        CharacterRig.HeldStyle.TwoHandSword);

    // These three leave the weapon out and vary only repose or gesture, so their rows isolate
    // those body poses.
    yield return new Scenario("seated", State(repose: Repose.Seated), null, false, CharacterRig.HeldStyle.Standard);
    yield return new Scenario("leaning", State(repose: Repose.Leaning), null, false, CharacterRig.HeldStyle.Standard);
    yield return new Scenario("talking", State(gesture: 0.4f), null, false, CharacterRig.HeldStyle.Standard);
    yield return new Scenario("riding", State(held: Archetype.Sword, ride: RidePose.Seated,
        ridePitch: 0.2f), sword, true, CharacterRig.HeldStyle.Standard);

    // grow: 2, the only value above the default, records how that input changes the composed
    // matrices.
    yield return new Scenario("grown-sword", State(held: Archetype.Sword, grow: 2), sword,
        true, CharacterRig.HeldStyle.Standard);
    }

    /// <summary>
    /// Returns a fresh Equipment on each call and equips only the scenario's weapon, if any, so
    /// ShowsHair and ArmourBehind see no other equipped items.
    /// </summary>
    internal static Equipment EquipmentFor(Scenario s)
    {
        var e = new Equipment();
        if (s.Weapon != null) e.Equip(s.Weapon);
        return e;
    }

    /// <summary>
    /// Writes all sixteen elements in M11…M44 order, separated by spaces, with up to five decimals
    /// and trailing zeros dropped; for example, 1f gives "1" and 0.123456f gives "0.12346".
    /// Invariant culture keeps the decimal point independent of the machine's locale.
    /// </summary>
    internal static string Row(System.Numerics.Matrix4x4 m)
        => string.Join(' ', new[] { m.M11, m.M12, m.M13, m.M14, m.M21, m.M22, m.M23, m.M24,
            m.M31, m.M32, m.M33, m.M34, m.M41, m.M42, m.M43, m.M44 }
            .Select(f => f.ToString("0.#####", System.Globalization.CultureInfo.InvariantCulture)));

    internal static List<string> Drawn(CharacterRig rig, Scenario s)
    {
        var parts = rig.Parts;
        var lines = new List<string>();
        var equipment = EquipmentFor(s);
        // The observer is a static hook, so rows from any model drawn while it is set land in this
        // scenario's list.
        VoxelModel.DrawObserver = (model, at, matrix) =>
        {
            // Parts are recognised by reference identity with the rig's own models. Any other
            // model drawn is recorded as "?".
            var name = ReferenceEquals(model, parts.Body) ? "body"
                : ReferenceEquals(model, parts.Hair) ? "hair"
                : ReferenceEquals(model, parts.LegLeft) ? "legLeft"
                : ReferenceEquals(model, parts.LegRight) ? "legRight"
                : ReferenceEquals(model, parts.ArmLeft) ? "armLeft"
                : ReferenceEquals(model, parts.ArmRight) ? "armRight" : "?";
            lines.Add(FormattableString.Invariant($"{s.Name}|{name}|{at.X:0.#####} {at.Y:0.#####} {at.Z:0.#####}|{Row(matrix)}"));
        };
        // The first Draw argument is null. The finally block clears the hook even if Draw throws,
        // so a failing scenario cannot leave the observer set.
        try { rig.Draw(null, s.State, equipment, s.Holding); }
        finally { VoxelModel.DrawObserver = null; }

        if (s.Weapon is { } weapon)
        {
            var scale = RangedHold.ItemScaleFor(weapon);
            var model = Rendering.HeadlessModels.Weapon(weapon);
            // A stowed weapon is placed by the sheath transform, using per-archetype raise and
            // turn flags and the armour offset; otherwise it is placed by the held transform with
            // the scenario's style.
            var m = s.State.Stowed
                ? rig.SheathedItemTransform(model, s.State, scale, s.State.Sheath,
                    Sheaths.TopRaised(weapon.Archetype, s.State.Sheath), SheathHold.ArmourBehind(equipment, Player.Height),
                    Sheaths.Turned(weapon.Archetype, s.State.Sheath))
                : rig.HeldItemTransform(model, s.State, s.Holding, scale, s.Style);
            // Item rows leave the position field empty but keep all four fields, so both row kinds
            // split the same way on '|'.
            lines.Add($"{s.Name}|weapon||{Row(m)}");
            if (s.State.DualWield) lines.Add($"{s.Name}|offhand||{Row(rig.OffHandItemTransform(model, s.State, scale, s.Style))}");
        }
        return lines;
    }

    /// <summary>The weapon's in-hand transform.</summary>
    internal static CharacterRig.WeaponInHand InHand(Scenario s, Equipment equipment)
    {
        // The null-forgiving operator means callers must pass only scenarios that have a weapon;
        // FromMatrices checks Weapon before calling this.
        var weapon = s.Weapon!;
        return new CharacterRig.WeaponInHand(Rendering.HeadlessModels.Weapon(weapon).Frame,
            RangedHold.ItemScaleFor(weapon), s.Style, Sheaths.TopRaised(weapon.Archetype, s.State.Sheath),
            SheathHold.ArmourBehind(equipment, Player.Height), Sheaths.Turned(weapon.Archetype, s.State.Sheath));
    }

    /// <summary>The drawn rows with no GL behind them: the same matrices, the same names, and
    /// the same five-decimal text.</summary>
    internal static List<string> FromMatrices(CharacterRig rig, Scenario s)
    {
        var equipment = EquipmentFor(s);
        // The in-hand description is passed only when a weapon exists, so m.Weapon can be null and
        // the weapon row below is skipped in that case.
        var m = rig.Matrices(s.State, equipment, s.Holding, s.Weapon != null ? InHand(s, equipment) : null);
        // Every part row shares this one position text, formatted the same way as the observer
        // rows in Drawn.
        var at = FormattableString.Invariant($"{m.Position.X:0.#####} {m.Position.Y:0.#####} {m.Position.Z:0.#####}");
        var list = new List<string> { $"{s.Name}|body|{at}|{Row(m.Body)}" };
        // Hair reuses the body matrix and is listed only when the rig has a hair model and
        // ShowsHair allows it for the current equipment.
        if (rig.Parts.Hair is { } && CharacterRig.ShowsHair(equipment)) list.Add($"{s.Name}|hair|{at}|{Row(m.Body)}");
        list.Add($"{s.Name}|legLeft|{at}|{Row(m.LegLeft)}");
        list.Add($"{s.Name}|legRight|{at}|{Row(m.LegRight)}");
        list.Add($"{s.Name}|armLeft|{at}|{Row(m.ArmLeft)}");
        list.Add($"{s.Name}|armRight|{at}|{Row(m.ArmRight)}");
        if (m.Weapon is { } weapon) list.Add($"{s.Name}|weapon||{Row(weapon)}");
        if (s.Weapon is { } item && s.State.DualWield)
            list.Add($"{s.Name}|offhand||{Row(rig.OffHandItemTransform(Rendering.HeadlessModels.Weapon(item).Frame, s.State, RangedHold.ItemScaleFor(item), s.Style))}");
        return list;
    }

    internal static string? GoldenPath()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Climbs parent directories until one contains Belnozo.slnx. Reaching the filesystem root
        // without finding it makes dir null.
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Belnozo.slnx")))
            dir = dir.Parent;
        // Returns null when no solution file was found, so callers must handle a missing golden
        // location.
        return dir == null ? null : Path.Combine(dir.FullName, "src", "Belnozo", "Core", "RigGolden.txt");
    }
}
