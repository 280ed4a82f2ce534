/*
 * Runs fifteen numbered checks of the spear's aim, throw and flight, and returns how many failed.
 * Run passes each check to Check, which prints pass or FAIL and turns a thrown exception into one
 * failure, so every check runs even after another fails. Most checks pose the one golden rig
 * through LookAt, which turns the rig's matrices into metres in the character's own frame. Others
 * drive a Player or an EntityManager tick by tick, and one reads the game's source text and
 * matches it against patterns. The rig, the item library and the spear kits are built on first use
 * and then kept for the rest of the run; Spears needs Library, so the library loads first.
 */
namespace Belnozo.Core;

using Belnozo.Animation;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using System.IO;
using System.Numerics;
using System.Text;
using System.Text.RegularExpressions;

/// <summary>
/// The javelin, checked like the other two-plane weapons. The spear is CARRIED at
/// eye level and pointed where it is looking the moment the draw begins, and the
/// left hand is forward reaching for the point. The throw is a spike: drawn back
/// and driven straight along the aim, the palm on a line that runs straight out of
/// it. The spear LEAVES the hand partway through that drive, still moving, and the
/// flying spear is built from the one fact a thrown spear can carry (a position
/// and a direction), so it is drawn about its MIDDLE, the very point the release
/// drew it from.
/// Every part of the throw is shared, and SceneRenderer keeps to that: the flying
/// spear is SceneRenderer.FlyingSpearTransform alone for the player or for a
/// creature, and a person's muzzle for a spear is the rig's own spear centre -
/// the drawn middle, not the point and not the eye - the one place the flight
/// may start from (the release reads it through ICombatAim.SpearCentre).
/// </summary>
public static class SpearThrowSelfTest
{
    /// <summary>
    /// Aim pitches in radians. Aim(pitch) is (cos, sin, 0), so -0.6 points down about 34 degrees
    /// and +0.6 points up as far.
    /// </summary>
    private static readonly float[] Pitches = [-0.6f, 0f, 0.6f];
    /// <summary>
    /// Passed as the character's facing. LookAt rotates the world back by the facing, so every
    /// heading is expected to land on the same +X aim.
    /// </summary>
    private static readonly float[] Headings = [0f, 0.7f, -2.1f];
    /// <summary>
    /// Near-vertical aims: 1.5 rad is about 86 degrees, just short of straight up or straight down.
    /// </summary>
    private static readonly float[] SteepPitches = [-1.5f, -1.35f, -1.25f, 1.2f, 1.5f];

    /// <summary>
    /// World units per metre. LookAt divides by it, so a 0.05 m shaft radius is 0.1 world units.
    /// </summary>
    private const float Metre = 2f;
    /// <summary>
    /// One degree in radians. The 3-degree tolerance used below is 3 * Degree, about 0.052 rad.
    /// </summary>
    private const float Degree = MathF.PI / 180f;
    /// <summary>
    /// One step of throw progress. J8 checks that the throw timer starts at 0.5 s, so 1/120 of
    /// progress is 1/240 s, the "240 frames a second" in the check names.
    /// </summary>
    private const float Step240 = 1f / 120f;
    /// <summary>
    /// Turns a depth into a shaft width in pixels in the camera check. Together with
    /// HeadRadiusMetres, it is used only there.
    /// </summary>
    private const float ShaftRadiusMetres = 0.05f;
    private const float HeadRadiusMetres = 0.17f;

    /// <summary>
    /// Filled on first use and never cleared. Every check in the run shares the same rig, library
    /// and kit list.
    /// </summary>
    private static CharacterRig _rig;
    private static ItemDatabase _library;
    private static List<Kit> _spears;

    /// <summary>The sections, and the count that did not pass.</summary>
    public static int Run()
    {
        // Each Check adds 0 or 1, so the total runs from 0 to 15.
        var fail = 0;
        // Each Check pairs the sentence printed on pass or fail with the method that decides it.
        fail += Check("J1 the spear at the aim lies along the aim within 3 degrees - level at pitch 0, tilting with the camera at -0.6 and +0.6 rad, at any heading - for the stock spear and every spear shipped",
            CockedAlongTheAim);
        fail += Check("J2 the cocked spear is above the shoulder near eye height, the palm UNDER the shaft (3.5 cm below its axis, never beside or above it) a third of the way up it, and the hand beside the head, not through it",
            CockedOnTheRaisedHand);
        fail += Check("J3 the free arm is extended forward at the target at the carry: ahead of its shoulder, within 40 degrees of the aim, at -0.6, 0 and +0.6 rad",
            TheFreeArmReachesForward);
        fail += Check("J4 the throw is a SPIKE: from the carry to the release the palm runs one straight line along the aim (within 2 cm, never rising over the head), drawn back at least 20 cm and then driven forward at least 45 cm and never back, the spear within 3 degrees of the aim at every 240th of a second, the point's path as straight",
            TheDriveIsAStraightLine);
        fail += Check("J5 nothing pops: at 240 frames a second over the whole throw - the carry, the draw, the drive, the release, the follow-through and the ease home - no step of the hand, the arms, the body or the spear is more than 1.5 times its neighbours' plus a hair, and the last frame is the walk's own",
            NothingPops);
        fail += Check("J6 the spear that leaves is the spear that was drawn: the flight starts at the drawn spear's middle (SpearThrow.Plan, the one rule of Game and the arc), turned as the flying spear is turned - point, and roll about it - and flies point first along its velocity; from inside a wall it starts at the eye as it always did",
            TheReleaseIsTheSpawn);
        fail += Check("J7 a creature that throws a spear draws the player's pose: its hand at the stance's place in ITS arm lengths from ITS shoulder - mirrored for the left hand, for a hanging arm and a sideways one - the spear along the aim; it holds its spear until the release and throws it then, from where it is drawn, and a release with no shot to take throws nothing",
            ACreatureThrowsThePlayersThrow);
        fail += Check("J8 the click begins the throw and the release launches it: BeginSpearThrow starts the animation with the spear in the hand and the release pending, the release comes due at SpearReleaseProgress and not before, the throw takes the spear out of the hand without restarting the gesture, a throw the spear cannot finish is dropped, and a throw with no wind-up still plays",
            TheClickAndTheRelease);
        fail += Check("J9 the spear still RESTS OVER THE SHOULDER like the two-handed sword and axe: held on its shoulder carry (the two-hand style, the carry's arm), the point back over the right shoulder and the butt at the hip; aiming and throwing leave it, and when the throw is over it is back on the shoulder",
            TheSpearStillRestsOnTheShoulder);
        fail += Check("J10 the pose sheet draws the javelin: --state aim on a spear is three frames at -0.6, 0 and +0.6 rad with the spear in the hand, --state throw is the throw's frames with the spear in the hand until the release and the empty hand after it, at the pitch it is asked for, and a weapon that is not a spear is refused in a sentence",
            TheSheetDrawsTheJavelin);
        fail += Check("J11 the game wires the javelin as one rule: the click only BEGINS the throw (no spear leaves at the click), the release launches through SpearThrow.Plan from the drawn spear's middle (SpearCentreWorld) and the dotted arc previews the very same plan at the release moment - source-pinned, since the game's own loop cannot run headless",
            TheGameIsWiredToTheOneRule);
        fail += Check("J12 from the AIM CAMERA (the real Camera, 1080p, the shipped aim zoom and its spear shoulder) the javelin is a sliver you can read - at least 60 px long at -0.6, 0 and +0.6 rad, its point at least 60 px off the crosshair - with its butt clear of the avatar's head; and with a wall behind pulling the camera in to two metres and to a metre and a half it never covers the crosshair or swells past 200 px across; a wall beside the player keeps the camera out of it",
            TheCameraSeesAJavelin);
        fail += Check("J13 a throw on the MOVE keeps the stride: at walk intensity 0.55 and at a sprint the legs never leave the stride's by more than 0.3 rad through the whole throw (the lunge and the slide are a standing thrower's), and the standing thrower STEPS: each foot travels under 5 cm along the floor while it is on it, the front foot picked up at least 8 cm to step out and home",
            TheLegsKeepTheirStrideAndTheStepIsAStep);
        fail += Check("J14 nothing pops at the steep aims either: at -1.5, -1.35, -1.25, 1.2 and 1.5 rad as well, at 240 frames a second over the whole throw, no step of the hand or either arm is more than 1.5 times its neighbours' plus a hair",
            NothingPopsAtSteepAims);
        fail += Check("J15 the arm stays on its shoulder and the head on the target: through the throw the arm's joint is within 22 cm of the body's shoulder socket (12 cm after the release), the hand a full reach (0.9 of the arm) from the socket in the follow-through, and the shoulders are never turned more than 12 degrees off the aim",
            TheArmStaysOnItsShoulderAndTheHeadOnTheTarget);

        // Prints the summary after all fifteen checks have run. The same count is returned, so a
        // caller can treat any non-zero result as a failed run.
        Console.WriteLine(fail == 0
            ? "All spear throw checks passed."
            : $"{fail} spear throw check(s) FAILED.");
        return fail;
    }

    /// <summary>
    /// An exception inside a check counts as a single failure. Its type, message and stack trace
    /// are printed, so one broken check does not stop the others.
    /// </summary>
    private static int Check(string what, Func<bool> check)
    {
        bool held;
        try { held = check(); }
        catch (Exception ex) { Console.WriteLine($"  FAIL  {what} - threw {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}"); return 1; }
        Console.WriteLine((held ? "  pass  " : "  FAIL  ") + what);
        return held ? 0 : 1;
    }

    /// <summary>
    /// Always returns false. Checks can therefore write "return Fail(why)", or "condition ||
    /// Fail(why)" to pass when the condition holds.
    /// </summary>
    private static bool Fail(string why)
    {
        Console.WriteLine($"    {why}");
        return false;
    }

    /// <summary>The golden avatar (the rig's one test fixture).</summary>
    private static CharacterRig Rig => _rig ??= RigGolden.NewRig();

    /// <summary>The shipped items, for the spears shipped as JSON.</summary>
    private static ItemDatabase Library => _library ??= LoadLibrary();

    /// <summary>
    /// Load must run before Weapons is read. Spears reads Weapons through the Library property,
    /// which calls this once.
    /// </summary>
    private static ItemDatabase LoadLibrary()
    {
        var library = new ItemDatabase(System.IO.Path.Combine(Paths.ContentRoot, "items"), false);
        library.Load();
        return library;
    }

    /// <summary>
    /// One spear under test. It holds the weapon frame and scale the rig needs, and an Equipment
    /// holding only that item.
    /// </summary>
    private sealed record Kit(string Id, ItemDefinition Item, ItemFrame Frame, float Scale, Equipment Equipment)
    {
        /// <summary>The spear laid in the hand, the way the game lays its weapons.</summary>
        public CharacterRig.WeaponInHand InHand => new CharacterRig.WeaponInHand(Frame, Scale, CharacterRig.HeldStyle.SpearAim);
    }

    /// <summary>
    /// The stock spear always comes first, so Spears()[0] is the stock spear. Spears()[^1] is the
    /// last shipped spear, or the stock spear again if no shipped spear exists.
    /// </summary>
    private static List<Kit> Spears()
    {
        if (_spears != null) return _spears;
        var kits = new List<Kit> { KitOf("stock spear", RigGolden.StockWeapon(Archetype.Spear)) };
        // Only weapons whose archetype is Spear are added, in the library's own order.
        foreach (var item in Library.Weapons.Where(w => w.Archetype == Archetype.Spear)) kits.Add(KitOf(item.Id, item));
        return _spears = kits;
    }

    /// <summary>
    /// A fresh Equipment per kit, so the kits never share worn items.
    /// </summary>
    private static Kit KitOf(string id, ItemDefinition item)
    {
        var equipment = new Equipment();
        equipment.Equip(item);
        return new Kit(id, item, HeadlessModels.Weapon(item).Frame, RangedHold.ItemScaleFor(item), equipment);
    }

    /// <summary>A standing person with its spear ready and aimed, at a moment of the throw.</summary>
    private static CharacterState StateOf(Kit kit, float progress, float pitch, float facing = 0.7f, bool aiming = true) =>
        new CharacterState(Vector3.Zero, facing, 0f, 0f, 0f, false, 0f, SwingStyle.Stab, 0f, false, null, 0f, 0f, 0f,
            false, 0f, 0f, RidePose.None, 0f, 0f, default, 0f, 0f)
        { IsAiming = aiming, Held = Archetype.Spear, ThrowProgress = progress, AimPitch = pitch, Sheath = Sheaths.SlotFor(kit.Item) };

    /// <summary>
    /// A unit vector in the character's X-Y plane: forward along +X and up along +Y. At pitch 0.6
    /// it is about (0.825, 0.565, 0).
    /// </summary>
    private static Vector3 Aim(float pitch) => new Vector3(MathF.Cos(pitch), MathF.Sin(pitch), 0f);

    /// <summary>Where one pose has the spear: its two ends, the two hands, the two shoulders, the body's facing and the body's own shoulder socket (metres).</summary>
    private sealed record Look(Vector3 Butt, Vector3 Tip, Vector3 Palm, Vector3 Hand, Vector3 Shoulder,
        Vector3 LeftHand, Vector3 LeftShoulder, CharacterRig.RigMatrices Matrices, float Facing, Vector3 Socket = default)
    {
        /// <summary>
        /// The unit direction from butt to point. When the weapon is not drawn, both ends are zero
        /// and this normalizes a zero vector, so it is read only for drawn poses.
        /// </summary>
        public Vector3 Spine => Vector3.Normalize(Tip - Butt);
    }

    /// <summary>
    /// Poses the rig for the state, then maps each point into metres in the character's frame. The
    /// rotation by the facing undoes the heading, and the division by Metre gives metres.
    /// </summary>
    private static Look LookAt(Kit kit, CharacterState state, bool weapon = true)
    {
        // Without the weapon, no hand item is passed, and m.Weapon is expected to be empty. The
        // butt, point and palm then stay at zero.
        var m = Rig.Matrices(state, kit.Equipment, weapon, weapon ? kit.InHand : null);
        var frame = kit.Frame;
        Vector3 Char(Vector3 world) => Vector3.Transform(world, Matrix4x4.CreateRotationY(state.Facing)) / Metre;
        // A point on the shaft's axis at local height y. It keeps the pivot's X and Z, so it lies
        // on the line through the pivot, and goes through the weapon matrix and its origin.
        Vector3 OnSpine(float y) => Char(Vector3.Transform(new Vector3(frame.LocalPivot.X, y, frame.LocalPivot.Z), m.Weapon!.Value) + m.WeaponOrigin);

        // Stay at zero when no weapon is drawn, after the release in the throw sweeps.
        var butt = Vector3.Zero;
        var tip = Vector3.Zero;
        var palm = Vector3.Zero;
        if (m.Weapon.HasValue)
        {
            butt = OnSpine(frame.LocalPivot.Y);
            tip = OnSpine(frame.FilledHigh.Y);
            // A third of the way from the pivot (the butt) to the top of the filled model. For
            // example, with the pivot at 0 and the top at 30 units the palm is at 9.9.
            palm = OnSpine(frame.LocalPivot.Y + (frame.FilledHigh.Y - frame.LocalPivot.Y) * 0.33f);
        }
        // The hand and shoulder points go through their arm matrices. Socket is the same
        // right-shoulder model point sent through the BODY matrix, so J15 can measure how far the
        // arm's joint drifts from the torso.
        return new Look(butt, tip, palm,
            Char(Vector3.Transform(ModelLibrary.HandRight, m.ArmRight) + m.Position),
            Char(Vector3.Transform(ModelLibrary.ShoulderRight, m.ArmRight) + m.Position),
            Char(Vector3.Transform(ModelLibrary.HandLeft, m.ArmLeft) + m.Position),
            Char(Vector3.Transform(ModelLibrary.ShoulderLeft, m.ArmLeft) + m.Position),
            m, state.Facing,
            Char(Vector3.Transform(ModelLibrary.ShoulderRight, m.Body) + m.Position));
    }

    /// <summary>
    /// The clamp keeps rounding from pushing the dot product just past 1, which would make Acos
    /// return NaN.
    /// </summary>
    private static float AngleBetween(Vector3 a, Vector3 b) =>
        MathF.Acos(Math.Clamp(Vector3.Dot(Vector3.Normalize(a), Vector3.Normalize(b)), -1f, 1f));

    /// <summary>
    /// J1: for every kit, pitch and heading, the carry pose (progress 0) must lay the spine along
    /// Aim(pitch). Only the worst angle and where it happened are kept for the message.
    /// </summary>
    private static bool CockedAlongTheAim()
    {
        var worst = 0f;
        var where = "";
        foreach (var kit in Spears())
        {
            foreach (var pitch in Pitches)
            foreach (var heading in Headings)
            {
                var state = StateOf(kit, 0f, pitch, facing: heading);
                var aimed = LookAt(kit, state).Spine;
                var off = AngleBetween(aimed, Aim(pitch));
                if (off > worst) { worst = off; where = $"{kit.Id} at pitch {pitch:0.0}, heading {heading:0.0}"; }
            }
        }
        // Fails once over 3 degrees, naming the worst kit, pitch and heading found.
        if (worst > 3 * Degree) return Fail($"the spear lies {worst / Degree:0.0} degrees off the aim ({where})");

        // and the literal answer, level at the level aim: a javelin in front of
        // the avatar, point at the target
        foreach (var kit in Spears())
        {
            // The level aim is also checked outright. The spine may climb at most 0.05 (about 2.9
            // degrees), and the point must lie at least 1 m ahead of the butt along +X.
            var look = LookAt(kit, StateOf(kit, 0f, 0f));
            if (MathF.Abs(look.Spine.Y) > 0.05f) return Fail($"{kit.Id} is not level at the level aim: its spine climbs {look.Spine.Y:0.000}");
            if (look.Tip.X - look.Butt.X < 1f) return Fail($"{kit.Id} points {look.Tip.X - look.Butt.X:0.00} m forward - a javelin lies along the aim, point at the target");
        }
        // Reports the kit count and the worst angle, so a pass shows how much margin is left.
        Console.WriteLine($"    {Spears().Count} spears x 3 pitches x 3 headings: the spine is at most {worst / Degree:0.00} degrees off the aim ({where})");
        return true;
    }

    /// <summary>
    /// J2: where the hand sits on the carried spear. The hand must be above the shoulder, under the
    /// shaft and a third of the way up it. At the level aim it must also be near eye height and
    /// beside the head.
    /// </summary>
    private static bool CockedOnTheRaisedHand()
    {
        // The eye as 0.78 of the player's height, in metres here. TheReleaseIsTheSpawn uses the
        // same factor in world units.
        var eye = Player.Height * 0.78f / Metre;
        // The stance's shoulder point and arm length, both in world units. They are divided by
        // Metre where compared with LookAt's metres.
        var (shoulder, armLength) = CharacterRig.SpearGeometry();

        foreach (var kit in Spears())
        {
            foreach (var pitch in Pitches)
            {
                var look = LookAt(kit, StateOf(kit, 0f, pitch));
                // Despite its name, this is the direction perpendicular to the aim, pointing
                // upward in the aim plane. At pitch 0 it is straight up, so the dot product below
                // measures how far the shaft's axis sits above the fist.
                var aim = new Vector3(-MathF.Sin(pitch), MathF.Cos(pitch), 0f);
                // The fist grips the spear BENEATH its axis and at the palm's
                // height along it (a third from the butt): the spear rests on the hand.
                if (look.Palm.Y < shoulder.Y / Metre + 0.20f)
                    return Fail($"{kit.Id} at {pitch:0.0}: the palm is only {look.Palm.Y - shoulder.Y / Metre:0.00} m above the shoulder");
                // along is the shaft's height over the fist. beside is everything else, both along
                // the aim and sideways, and must stay under 3 cm.
                var along = Vector3.Dot(look.Palm - look.Hand, aim);
                var beside = look.Palm - look.Hand - aim * along;
                // The shaft must sit 1.5 to 6 cm above the fist, around the 3.5 cm the message
                // names. Zero or negative means the hand is on or above the axis.
                if (along < 0.015f || along > 0.06f)
                    return Fail($"{kit.Id} at {pitch:0.0}: the shaft is {along * 100f:0.0} cm above the hand, not resting on it (3.5 cm)");
                if (beside.Length() > 0.03f)
                    return Fail($"{kit.Id} at {pitch:0.0}: the hand is {beside.Length() * 100f:0.0} cm off the shaft's line");
                // A third of the way UP the shaft, measured from its butt along its tip axis.
                var fraction = Vector3.Dot(look.Palm - look.Butt, look.Spine) / Vector3.Dot(look.Tip - look.Butt, look.Spine);
                // The accepted band is 0.28 to 0.40 around the one-third grip.
                if (fraction is < 0.28f or > 0.40f)
                    return Fail($"{kit.Id} at {pitch:0.0}: the palm is {fraction:0.00} of the way up the spear, not a third of the way");
            }
            // At the level aim, the palm must be within 15 cm of eye height. The hand must also be
            // 0.4 to 0.7 m to the side along +Z: nearer means through the head, farther means out
            // at arm's length.
            var level = LookAt(kit, StateOf(kit, 0f, 0f));
            if (MathF.Abs(level.Palm.Y - eye) > 0.15f)
                return Fail($"{kit.Id}: the level spear's shaft is at {level.Palm.Y:0.00} m, the eye at {eye:0.00}");
            if (level.Hand.Z is < 0.4f or > 0.7f)
                return Fail($"{kit.Id}: the hand is {level.Hand.Z:0.00} m to the right of the centre line - through the head or out at arm's length");
        }

        // The stance's own hand at the carry, in arm lengths from the shoulder. More than 1.2
        // could not be reached by the arm.
        var idle = ShootingPose.Spear(0f, 0f);
        if (idle.Hand.Length() > 1.2f)
            return Fail($"the carry's hand is {idle.Hand.Length():0.00} arm lengths from the shoulder");
        // Prints the stock spear's palm height next to the eye, the shoulder and the arm length,
        // for reading alongside a pass.
        Console.WriteLine($"    palm {LookAt(Spears()[0], StateOf(Spears()[0], 0f, 0f)).Palm.Y:0.00} m up at the level aim (eye {eye:0.00}, shoulder {shoulder.Y / Metre:0.00}); the arm is {armLength / Metre:0.00} m");
        return true;
    }

    /// <summary>
    /// J3, for the stock spear only: the free left hand must be at least 30 cm ahead of its own
    /// shoulder, and within 40 degrees of the aim at each pitch.
    /// </summary>
    private static bool TheFreeArmReachesForward()
    {
        var kit = Spears()[0];
        foreach (var pitch in Pitches)
        {
            var look = LookAt(kit, StateOf(kit, 0f, pitch));
            var reach = look.LeftHand - look.LeftShoulder;
            if (reach.X < 0.3f) return Fail($"at {pitch:0.0} the free hand is {reach.X:0.00} m ahead of its shoulder - not out at the target");
            var off = AngleBetween(reach, Aim(pitch));
            if (off > 40f * Degree) return Fail($"at {pitch:0.0} the free arm is {off / Degree:0.0} degrees off the aim");
        }

        // the arm falls through the follow-through
        var home = LookAt(kit, StateOf(kit, 0.5f, 0f), weapon: false);
        // True when the arm has come down. Otherwise Fail prints the reason and returns false.
        return !((home.LeftHand - home.LeftShoulder).X > 0.15f) || Fail("the free arm is still out at the target at the end of the follow-through");
    }

    /// <summary>
    /// J4: sweeps the carry to the release in 1/240 s steps for every kit, pitch and heading. The
    /// hand's offset from its carry position is split into depth along the aim, height over it and
    /// sideways along Z. The depth must first fall (the draw) and then rise without falling again
    /// (the drive).
    /// </summary>
    private static bool TheDriveIsAStraightLine()
    {
        // The worst sideways or upward distance off the aim line, kept across every kit, pitch and
        // heading.
        var worstPath = 0f; // metres, off the throw's own axis (the aim)
        var worstPoint = 0f;
        var worstOff = 0f;
        // The deepest draw and the farthest drive across all runs, used only for the closing
        // report. Both start at 0, the carry position.
        var minPath = 0f;
        var maxPath = 0f;
        var where = "";

        foreach (var kit in Spears())
        foreach (var pitch in Pitches)
        foreach (var heading in Headings)
        {
            var aim = Aim(pitch);
            var over = new Vector3(-MathF.Sin(pitch), MathF.Cos(pitch), 0f);
            var carry = LookAt(kit, StateOf(kit, 0f, pitch, heading));
            // Negative infinity, so the first sample can neither count as drawing nor mark the
            // turn.
            var previous = float.NegativeInfinity; // the palm's depth along the aim
            var turn = 0f;
            var turned = false;
            var drawing = 0;
            // Progress below 0.3 is before the release, about 36 samples per run.
            for (var ticks = 0f; ticks < 0.3f; ticks += Step240)
            {
                var here = LookAt(kit, StateOf(kit, ticks, pitch, heading));
                var off = here.Hand - carry.Hand;
                var depth = Vector3.Dot(off, aim);
                var beside = Vector3.Dot(off, over);
                // aim and over both lie in the X-Y plane, so the third direction, their cross
                // product, is ±Z.
                var across = off.Z; // |aim x over|
                var path = MathF.Sqrt(beside * beside + across * across);
                var pointOff = here.Tip - carry.Tip;
                // The same off-line distance for the spear's point, measured from the point's own
                // carry position.
                var pointPath = MathF.Sqrt(MathF.Pow(Vector3.Dot(pointOff, over), 2f) + pointOff.Z * pointOff.Z);
                worstPoint = MathF.Max(worstPoint, pointPath);
                worstOff = MathF.Max(worstOff, AngleBetween(here.Spine, aim));
                // Rising more than 1 cm above the carry line fails at once. Sinking is caught only
                // through the path limit.
                if (beside > 0.01f)
                    return Fail($"{kit.Id} at pitch {pitch:0.0}, progress {ticks:0.000}: the hand rises {beside * 100f:0.0} cm over where it started - an arc over the top, not a spike");
                if (path > worstPath)
                {
                    worstPath = path;
                    where = $"{kit.Id} at pitch {pitch:0.0}, heading {heading:0.0}";
                }
                // A small state machine with 0.01 mm dead bands. Before the turn, each backward
                // step adds a drawing sample. The first forward step marks the turn and keeps the
                // deepest depth. After the turn, any backward step over 0.1 mm fails the drive.
                if (!turned && depth < previous - 1e-5f) { drawing++; }
                else if (!turned && previous > float.NegativeInfinity && depth > previous + 1e-5f) { turned = true; turn = previous; }
                else if (turned && depth < previous - 1e-4f) return Fail($"{kit.Id} at {pitch:0.0}, progress {ticks:0.000}: the hand goes BACK again in the drive ({(previous - depth) * 100f:0.00} cm)");
                previous = depth;
                minPath = MathF.Min(minPath, depth);
                maxPath = MathF.Max(maxPath, depth);
            }
            // Each run must turn from the draw to the drive before the release.
            if (!turned) return Fail($"{kit.Id} at {pitch:0.0}: the hand never turned from the draw to the drive before the release");
            // The deepest draw must reach 20 cm behind the carry.
            if (turn > -0.2f) return Fail($"{kit.Id} at {pitch:0.0}: the hand is drawn back only {-turn * 100f:0.0} cm");
            // Drawing samples are 1/240 s each, so 0.065 s needs at least 16 backward steps.
            if (drawing / 240f < 0.065f) return Fail($"{kit.Id} at {pitch:0.0}: the hand is drawn back in {drawing / 240f:0.000} s - a flinch, not a draw (0.065 s at least)");
            // The last depth before the release minus the turn's depth is the drive length. For
            // example, turning at -0.22 m and ending at +0.25 m gives 0.47 m, which passes the
            // 0.45 m minimum.
            if (previous - turn < 0.45f) return Fail($"{kit.Id} at {pitch:0.0}: the drive is only {(previous - turn) * 100f:0.0} cm to the release");
        }
        // These limits apply to the worst values over every kit, pitch and heading together: 2 cm
        // for the palm, 3 cm for the point and 3 degrees for the spine.
        if (worstPath > 0.02f) return Fail($"the palm strays {worstPath * 100f:0.00} cm from the straight line along the aim ({where})");
        if (worstPoint > 0.03f) return Fail($"the point strays {worstPoint * 100f:0.00} cm from its straight line along the aim");
        if (worstOff > 3 * Degree) return Fail($"the spear is {worstOff / Degree:0.00} degrees off the aim somewhere in the throw");
        // The report gives the deepest draw and the farthest drive in cm, from the minimum and
        // maximum depths.
        Console.WriteLine($"    the palm is at most {worstPath * 100f:0.00} cm off its line (the point {worstPoint * 100f:0.00}), the spear {worstOff / Degree:0.00} degrees off the aim, drawn back to {-minPath * 100f:0.0} cm and driven out to {maxPath * 100f:0.0} cm of the carry");
        return true;
    }

    /// <summary>The first step that is more than 1.5 times its neighbours' plus a hair, as a sentence for the failure list; null when none is.</summary>
    private static string Jumpy(IReadOnlyList<float> steps, string what, float hair)
    {
        // Each step is compared with the larger of its two neighbours. The first and last steps
        // have only one, and a missing neighbour counts as 0.
        for (var i = 0; i < steps.Count; i++)
        {
            // A list of one step has no neighbours, so that step is flagged whenever it exceeds
            // the hair.
            var neighbour = MathF.Max(i > 0 ? steps[i - 1] : 0f, i + 1 < steps.Count ? steps[i + 1] : 0f);
            // For example, with steps 0.2, 0.2, 0.9, 0.2 and a hair of 0.02, step 2 is flagged
            // because 0.9 > 1.5 × 0.2 + 0.02 = 0.32.
            if (steps[i] > 1.5f * neighbour + hair) return $"{what}: step {i} moves {steps[i]:0.0000} against its neighbours' {neighbour:0.0000}";
        }
        return null;
    }

    /// <summary>
    /// Rotates v by the matrix's three rows, each normalized, so the matrix's scale and translation
    /// are dropped. It moves the stance's shoulder offset with the body in J7.
    /// </summary>
    private static Vector3 Turned(Vector3 v, Matrix4x4 m) =>
        v.X * Vector3.Normalize(new Vector3(m.M11, m.M12, m.M13)) + v.Y * Vector3.Normalize(new Vector3(m.M21, m.M22, m.M23)) + v.Z * Vector3.Normalize(new Vector3(m.M31, m.M32, m.M33));

    /// <summary>The angle by which a matrix turns between two frames (its own scale taken out first).</summary>
    private static float RotationStep(Matrix4x4 a, Matrix4x4 b)
    {
        // Normalizes each basis row to take out per-axis scale and drops the translation, leaving
        // the rotation alone.
        static Matrix4x4 Rot(Matrix4x4 m)
        {
            var x = Vector3.Normalize(new Vector3(m.M11, m.M12, m.M13));
            var y = Vector3.Normalize(new Vector3(m.M21, m.M22, m.M23));
            var z = Vector3.Normalize(new Vector3(m.M31, m.M32, m.M33));
            return new Matrix4x4(x.X, x.Y, x.Z, 0f, y.X, y.Y, y.Z, 0f, z.X, z.Y, z.Z, 0f, 0f, 0f, 0f, 1f);
        }

        a = Rot(a);
        b = Rot(b);
        // The sum of element-wise products of two rotation matrices is the trace of A times
        // B-transposed, and (trace − 1) / 2 is the cosine of the angle between them. Identical
        // matrices give trace 3, cosine 1 and angle 0.
        var cos = (a.M11 * b.M11 + a.M12 * b.M12 + a.M13 * b.M13 + a.M21 * b.M21 + a.M22 * b.M22 + a.M23 * b.M23 + a.M31 * b.M31 + a.M32 * b.M32 + a.M33 * b.M33 - 1f) * 0.5f;
        // The clamp keeps rounding from taking the cosine outside [-1, 1].
        return MathF.Acos(Math.Clamp(cos, -1f, 1f));
    }

    /// <summary>
    /// 240 frames a second over the whole throw, for the stock spear and the last
    /// one shipped: no step of the hand, the arms, the legs, the body or the spear
    /// is more than 1.5 times its neighbours' plus a hair, and the throw ends in
    /// the walk's own pose.
    /// </summary>
    private static bool NothingPops()
    {
        // The stock spear and the last shipped one, which is the stock spear again when none is
        // shipped, at the three usual pitches.
        if (!NothingPopsAt([Spears()[0], Spears()[^1]], Pitches)) return false;
        return true;
    }

    /// <summary>The same, at the steep aims.</summary>
    private static bool NothingPopsAtSteepAims()
    {
        // The steep pitches run for the stock spear only.
        if (!NothingPopsAt([Spears()[0]], SteepPitches)) return false;
        return true;
    }

    /// <summary>
    /// Poses every 1/240 s from progress 0 up to just under 1. Each step's movement of the hand,
    /// both arms, the legs, the body and the spear is recorded, each series goes through Jumpy, and
    /// the last pose is then compared with plain walking.
    /// </summary>
    private static bool NothingPopsAt(IEnumerable<Kit> kits, float[] pitches)
    {
        foreach (var kit in kits)
        foreach (var pitch in pitches)
        {
            var hand = new List<float>();
            var right = new List<float>();
            var left = new List<float>();
            var legs = new List<float>();
            var torso = new List<float>();
            var spear = new List<float>();
            Look previous = null;
            // The weapon is drawn only before progress 0.3, the release. After that the spear is
            // in flight and not in the hand.
            for (var ticks = 0f; ticks < 0.9999f; ticks += Step240)
            {
                var look = LookAt(kit, StateOf(kit, ticks, pitch), weapon: ticks < 0.3f);
                if (previous != null)
                {
                    // The hand is measured in centimetres, so its hair is 1 (1 cm). The rotation
                    // series are in radians with a hair of 0.02.
                    hand.Add((look.Hand - previous.Hand).Length() * 100f);
                    right.Add(RotationStep(look.Matrices.ArmRight, previous.Matrices.ArmRight));
                    left.Add(RotationStep(look.Matrices.ArmLeft, previous.Matrices.ArmLeft));
                    // One series for both legs: the larger turn of the two at each step.
                    legs.Add(MathF.Max(RotationStep(look.Matrices.LegLeft, previous.Matrices.LegLeft), RotationStep(look.Matrices.LegRight, previous.Matrices.LegRight)));
                    torso.Add(RotationStep(look.Matrices.Body, previous.Matrices.Body));
                    // Added only while both frames hold a weapon. The spear series therefore ends
                    // at the release, and its disappearance is not counted as a step.
                    if (look.Matrices.Weapon is Matrix4x4 now && previous.Matrices.Weapon is Matrix4x4 then)
                        spear.Add(RotationStep(now, then));
                }
                previous = look;
            }
            // The first series that Jumpy flags fails the check, naming the kit, the pitch and the
            // part.
            foreach (var (what, steps, hair) in new (string What, List<float> Steps, float Hair)[]
                     { ("the hand", hand, 1f), ("the right arm", right, 0.02f), ("the left arm", left, 0.02f), ("the legs", legs, 0.02f), ("the body", torso, 0.02f), ("the spear", spear, 0.02f) })
                if (Jumpy(steps, $"{kit.Id} at pitch {pitch:0.0}, {what}", hair) is { } jumped) return Fail(jumped);

            // and the throw ends in the walk's own pose, to the bit
            var end = LookAt(kit, StateOf(kit, 0.9999f, pitch), weapon: false);
            // The resting pose for comparison: the same kit, not aiming, holding nothing and
            // without the weapon.
            var walking = StateOf(kit, 0f, pitch, aiming: false);
            walking.Held = null;
            var rest = LookAt(kit, walking, weapon: false);
            // The final frame must match walking within 0.03 rad for each arm, and within 0.02 rad
            // and 2 cm for the body and the hand.
            if (RotationStep(end.Matrices.ArmRight, rest.Matrices.ArmRight) > 0.03f || RotationStep(end.Matrices.ArmLeft, rest.Matrices.ArmLeft) > 0.03f)
                return Fail($"{kit.Id}: the throw does not end in the walk's arms ({RotationStep(end.Matrices.ArmRight, rest.Matrices.ArmRight):0.000} and {RotationStep(end.Matrices.ArmLeft, rest.Matrices.ArmLeft):0.000} rad off)");
            if (RotationStep(end.Matrices.Body, rest.Matrices.Body) > 0.02f || (end.Hand - rest.Hand).Length() > 0.02f)
                return Fail($"{kit.Id}: the throw does not end in the walk's body ({(end.Hand - rest.Hand).Length() * 100f:0.0} cm of hand)");
        }
        return true;
    }

    /// <summary>The spear that leaves is the spear that was drawn: the flight starts from the drawn spear's middle, flies turned as the flying spear is turned, and flies point first.</summary>
    internal static bool TheReleaseIsTheSpawn()
    {
        // The stock spear and the last shipped spear, at every pitch and heading, run through the
        // planner and the renderer.
        var kit = Spears()[0];
        // The eye in world units here, because SpearThrow.Plan and SpearCentre work in world units
        // and not in LookAt's metres.
        var eye = Player.Height * 0.78f;

        // The rule, for every kit and pitch and heading: the flight starts at the
        // drawn spear's middle and runs along the aim to its target.
        foreach (var shown in new[] { kit, Spears()[^1] })
        foreach (var pitch in Pitches)
        foreach (var heading in Headings)
        {
            // Progress 0.31, just after the release at 0.3.
            var state = StateOf(shown, 0.31f, pitch, heading);
            // The drawn spear's middle in world units, with the character standing at the origin.
            var spearAt = Rig.SpearCentre(shown.Frame, state, shown.Scale);
            var eyeAt = new Vector3(0f, eye, 0f);
            // Turns the character-frame aim into the world by the opposite of the heading. The
            // target is then 45 m straight along it from the drawn middle.
            var aim = Vector3.Transform(Aim(pitch), Matrix4x4.CreateRotationY(-heading));
            var target = spearAt + aim * WorldScale.ToVoxels(45f);
            // A solid test that always answers false, so nothing blocks the hand. The plan must
            // start from the drawn middle and head dead on for the target.
            var launch = SpearThrow.Plan(eyeAt, spearAt, target, _ => false);
            if (!launch.FromTheHand || Vector3.Distance(launch.Origin, spearAt) > 0.01f)
                return Fail($"{shown.Id}: the spear starts {Vector3.Distance(launch.Origin, spearAt):0.000} voxels from where it is drawn");
            if (AngleBetween(launch.Direction, aim) > 0.5f * Degree)
                return Fail($"{shown.Id}: the throw is {AngleBetween(launch.Direction, aim) / Degree:0.00} degrees off a target dead along the aim");

            // and what gets turned is the flying one: the same middle and the
            // same axes, or the spear jumps or swings the instant it leaves the hand
            var pose = Rig.Matrices(state, shown.Equipment, true, shown.InHand);
            var weapon = pose.Weapon!.Value;
            // The local point on the shaft's axis at the flight's centre height. FlightCentreUnits
            // gets the height in the frame's unscaled units.
            var flightsAt = new Vector3(shown.Frame.LocalPivot.X,
                RangedHold.FlightCentreUnits(shown.Frame.WorldHeight / shown.Frame.Scale), shown.Frame.LocalPivot.Z);
            // Sent through the held weapon's matrix, that point must land on SpearCentre within
            // 0.01 voxels. Otherwise the rig's spawn point and the drawn middle are two different
            // places.
            if (Vector3.Distance(Vector3.Transform(flightsAt, weapon) + pose.WeaponOrigin, spearAt) > 0.01f)
                return Fail($"{shown.Id}: the drawn middle and the spawn point part company");
            // The flying spear's transform must put the same local point at the origin. The
            // projectile's position then names the spear's middle, with no offset.
            var flying = SceneRenderer.FlyingSpearTransform(shown.Frame, shown.Scale, launch.Direction);
            if (Vector3.Distance(Vector3.Transform(flightsAt, flying), Vector3.Zero) > 0.01f)
                return Fail($"{shown.Id}: the flying spear is not drawn about its middle");
            // Each local axis must point the same way in the hand and in flight, within 2 degrees.
            // TransformNormal keeps scale, but AngleBetween normalizes it away.
            foreach (var (axis, name) in new[]
                     { (Vector3.UnitX, "X"), (Vector3.UnitY, "Y (the point)"), (Vector3.UnitZ, "Z") })
            {
                var fromHand = Vector3.TransformNormal(axis, weapon);
                var inFlight = Vector3.TransformNormal(axis, flying);
                if (AngleBetween(fromHand, inFlight) > 2f * Degree)
                    return Fail($"{shown.Id} at pitch {pitch:0.0}, heading {heading:0.0}: the spear's {name} axis turns {AngleBetween(fromHand, inFlight) / Degree:0.0} degrees as it leaves the hand");
            }
        }

        // and a target off to one side is hit dead on: the flight runs from the
        // drawn middle straight to the crosshair's point
        var released = StateOf(kit, 0.3f, 0f, 0f);
        var spear = Rig.SpearCentre(kit.Frame, released, kit.Scale);
        var crosshair = new Vector3(WorldScale.ToVoxels(45f), spear.Y, spear.Z - WorldScale.ToVoxels(0.95f));
        var plain = SpearThrow.Plan(new Vector3(0f, eye, 0f), spear, crosshair, _ => false);
        var offCrosshair = AngleBetween(plain.Direction, crosshair - plain.Origin);
        if (offCrosshair > 0.01f * Degree)
            return Fail($"the throw is {offCrosshair / Degree:0.00} degrees off the crosshair's point");

        // and a spear drawn inside a wall leaves from the player's EYE
        var eyePoint = new Vector3(0f, eye, 0f);
        var far = eyePoint + Vector3.UnitX * WorldScale.ToVoxels(45f);
        var walled = eyePoint + new Vector3(1f, 0f, WorldScale.ToVoxels(0.5f));
        var insideWall = SpearThrow.Plan(eyePoint, walled, far, p => p.Z > 0.5f);
        if (insideWall.FromTheHand ||
            Vector3.Distance(insideWall.Origin, eyePoint + Vector3.UnitX * SpearThrow.EyeAheadVoxels) > 0.01f)
            return Fail("a spear drawn inside a wall does not start at the eye");

        // and one with no drawn spear at all starts at the eye too
        var nothing = SpearThrow.Plan(eyePoint, null, far, _ => false);
        if (nothing.FromTheHand || Vector3.Distance(nothing.Origin, eyePoint + Vector3.UnitX * SpearThrow.EyeAheadVoxels) > 0.01f)
            return Fail("a throw with no drawn spear to measure does not start at the eye");

        // the real flight, run to where it stops: the spear must face its
        // velocity as it flies, point first
        var world = new VoxelWorld(null, 4242);
        var items = new ItemDatabase(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "belnozo_spear_throw_" + Guid.NewGuid()), true);
        var manager = new EntityManager(world, items, 7, null);
        var thrower = new Player { Position = new Vector3(0f, 120f, 0f) };
        var spearItem = ItemDefinition.NewWeapon(Archetype.Spear);
        thrower.Inventory.TryAdd(spearItem);
        thrower.EquipFromInventory(spearItem);
        var origin = new Vector3(3f, 120f, 5f);
        var direction = Vector3.Normalize(new Vector3(1f, 0.35f, 0.2f));
        // The flight must exist and start exactly where it was thrown from, to 0.0001 voxels.
        if (!manager.ThrowSpear(thrower, origin, direction)) return Fail("the spear was not thrown");
        if (Vector3.Distance(manager.Spears[0].Position, origin) > 0.0001f)
            return Fail("the flight does not start where it was thrown from");
        var worst = 0f;
        // Up to 90 updates of 1/60 s (1.5 s), or until the spear sticks. Each step sends local Y,
        // the point, through OrientAlong of the current velocity and must land within 0.5 degrees
        // of that velocity.
        for (var step = 0; step < 90 && !manager.Spears[0].Stuck; step++)
        {
            var thrown = manager.Spears[0];
            var flyDir = Vector3.Normalize(thrown.Velocity);
            var drawn = Vector3.TransformNormal(Vector3.UnitY, SceneRenderer.OrientAlong(flyDir));
            worst = MathF.Max(worst, AngleBetween(drawn, flyDir));
            manager.Update(1f / 60f, thrower);
        }
        if (worst > 0.5f * Degree) return Fail($"the flying spear is turned {worst / Degree:0.00} degrees off its velocity");
        return true;
    }

    /// <summary>
    /// J7 runs in six parts. The player's hand is checked against the stance, then three creature
    /// fixtures' hands, spears and arm steps. Then a live creature throws, a designed creature's
    /// muzzle is tested, and the throwing cadence is measured.
    /// </summary>
    private static bool ACreatureThrowsThePlayersThrow()
    {
        var stock = RigGolden.StockWeapon(Archetype.Spear);
        var (shoulder, armLength) = CharacterRig.SpearGeometry();
        var kit = Spears()[0];

        // the player's own hand, measured the way the stance names it: from the
        // shoulder, planted or carried with the body, in arm lengths
        var walking = StateOf(kit, 0f, 0f, 0f, aiming: false);
        walking.Held = null;
        var socketOffset = shoulder - LookAt(kit, walking, weapon: false).Socket * Metre;
        // Moments on both sides of the release at 0.3 and well into the follow-through.
        var moments = new[] { 0f, 0.05f, 0.1f, 0.15f, 0.22f, 0.3f, 0.34f, 0.40f, 0.46f, 0.54f, 0.7f };
        foreach (var pitch in Pitches)
        foreach (var progress in moments)
        {
            var stance = ShootingPose.Spear(progress, pitch);
            var look = LookAt(kit, StateOf(kit, progress, pitch, 0f), weapon: progress < 0.3f);
            // The planted shoulder: the stance's shoulder moved forward along X by the stance's
            // shift, scaled by its ease and converted to world units.
            var planted = shoulder + new Vector3(stance.ShiftMetres * stance.Ease * Metre, 0f, 0f);
            // The carried shoulder: the socket at this moment plus the walking offset turned with
            // the body. It follows the torso as it lunges.
            var carried = look.Socket * Metre + Turned(socketOffset, look.Matrices.Body);
            // Blends the two shoulders by BodyCarry and measures the hand from the blend in arm
            // lengths. For example, a hand 1.2 units from the shoulder on an arm 2 units long is
            // 0.6.
            var place = (look.Hand * Metre - Vector3.Lerp(planted, carried, stance.BodyCarry)) / armLength;
            // Compared only once the stance is fully eased in, at Ease 1 or more. The easing
            // itself is left to J5's smoothness test.
            if (stance.Ease >= 1f && Vector3.Distance(place, stance.Hand) > 0.02f)
                return Fail($"the player's hand is {Vector3.Distance(place, stance.Hand):0.000} arm lengths from the stance's place at {progress:0.00}, pitch {pitch:0.0}");
        }

        // and the creature fixtures: the hand in ITS OWN arm lengths from ITS
        // OWN shoulder, mirrored for the left hand, and the spear along the aim
        var fixture = 0;
        // Three fixtures: a hanging arm, a right-handed creature and a left-handed one.
        foreach (var measured in CreatureFixtures())
        {
            var body = CreatureHold.MeasureBody(measured);
            var grip = MobArms.WeaponGrip(measured).Value;
            var side = CreatureHold.WeaponSide(grip);
            var size = CreatureHold.WeaponSizeFor(measured);
            var joint = CreatureHold.JointOf(grip);
            // The arm from its joint to its hand, in the creature's model cells. Multiplied by
            // body.Scale, it gives the length the hand is measured in.
            var arm = CreatureHold.HandOf(grip) - joint;
            var armSize = arm.Length() * body.Scale;
            // The shoulder joint relative to the body pivot, at the body's scale, the same frame
            // WeaponHand answers in.
            var jointAt = (joint - body.Pivot) * body.Scale;
            var weaponScale = RangedHold.ItemScaleFor(stock) * size;
            var modelScale = RangedHold.ModelUnitScaleOf(stock);
            var frame = FrameOf(stock);
            foreach (var pitch in Pitches)
            foreach (var progress in moments)
            {
                var want = ShootingPose.Spear(progress, pitch);
                var state = new CreatureHold.ShooterState(0f, 1f, 0f, 0f, true, Archetype.Spear, false,
                    pitch, 0f, progress, default, 0f, false, false, 0f, SwingStyle.Stab, null, 0f, null, 0f, default, 1f, 0, 0f);
                var hand = CreatureHold.WeaponHand(grip, state, body, false, false);
                var fromJoint = hand - jointAt;
                // Z is multiplied by side, so a left hand is mirrored onto the right hand's stance
                // before the comparison. The failure text reads side > 0 as the right hand.
                var place = new Vector3(fromJoint.X, fromJoint.Y, fromJoint.Z * side) / armSize;
                if (want.Ease >= 1f && Vector3.Distance(place, want.Hand) > 0.02f)
                    return Fail($"a creature's hand is {Vector3.Distance(place, want.Hand):0.000} arm lengths from the stance's place at {progress:0.00}, pitch {pitch:0.0} (fixture {fixture}, {(side > 0f ? "right" : "left")} hand)");

                // The spear's direction is checked only while it is still held, before progress
                // 0.3.
                if (progress >= 0.3f) continue;
                // The flag arguments are aiming true and throwing (progress above 0). Both must
                // name the javelin hold.
                var style = SceneRenderer.CarryStyleFor(stock, true, false, progress > 0f);
                if (style != CharacterRig.HeldStyle.SpearAim)
                    return Fail($"a spear aimed or thrown is carried {style} by a creature");
                var transform = CreatureHold.HeldItemTransform(grip, state, body, style,
                    RangedHold.ModelHeightVoxels, weaponScale, VoxelModel.Pivot, modelScale, null,
                    frame.FilledHigh.Y, false);
                // The butt at the model pivot and the point at the top of the filled model, both
                // through the creature's held-item transform. The line between them must lie
                // within 3 degrees of the aim.
                var butt = Vector3.Transform(VoxelModel.Pivot, transform);
                var off = AngleBetween(Vector3.Transform(new Vector3(VoxelModel.Pivot.X, frame.FilledHigh.Y, VoxelModel.Pivot.Z), transform) - butt, Aim(pitch));
                if (off > 3 * Degree)
                    return Fail($"a creature's spear is {off / Degree:0.0} degrees off the aim at {progress:0.00}, pitch {pitch:0.0}");
            }

            // and the weapon arm's own limb matrix never pops, in its turn or
            // in where its shoulder end is drawn
            var limb = MobParts.Split(measured).Skip(1).Select(p =>
                    (p.Kind, Point: CreatureHold.CellCentre(p.PivotX, p.PivotY, p.PivotS), p.Order))
                .ToList().First(l => l.Kind == MobPartKind.Arm && l.Order == grip.ArmOrder);
            // Includes the steep aims at ±1.5 rad besides the usual three.
            foreach (var pitch in new[] { -1.5f, -0.6f, 0f, 0.6f, 1.5f })
            {
                var turns = new List<float>();
                var drags = new List<float>();
                Matrix4x4? prior = null;
                for (var progress = 0f; progress < 0.9999f; progress += Step240)
                {
                    var state = new CreatureHold.ShooterState(0f, 1f, 0f, 0f, true, Archetype.Spear, false,
                        pitch, 0f, progress, default, 0f, false, false, 0f, SwingStyle.Stab, null, 0f, null, 0f, default, 1f, 0, 0f);
                    var limbMatrix = CreatureHold.LimbMatrixFor(limb.Point, limb.Kind, limb.Order, grip, state, body, body.Scale,
                        null, 0f, null, null);
                    if (prior is Matrix4x4 before)
                    {
                        turns.Add(RotationStep(limbMatrix, before));
                        // How far the limb's shoulder end moves per step, in centimetres: world
                        // units, divided by Metre, times 100.
                        drags.Add(Vector3.Distance(Vector3.Transform(limb.Point, limbMatrix), Vector3.Transform(limb.Point, before)) / Metre * 100f);
                    }
                    prior = limbMatrix;
                }
                // The turn series uses a 0.02 rad hair. The drag series below uses 1 cm, matching
                // the hand's hair in NothingPopsAt.
                if (Jumpy(turns, $"a creature's weapon arm (fixture {fixture}, {(side > 0f ? "right" : "left")} hand) at pitch {pitch:0.0}, its turn", 0.02f) is { } turned)
                    return Fail(turned);
                if (Jumpy(drags, $"a creature's weapon arm (fixture {fixture}) at pitch {pitch:0.0}, where its shoulder end is drawn (cm)", 1f) is { } dragged)
                    return Fail(dragged);
            }

            // Rendered on request for the redraw sheets in BW_SPEAR_SHEETS
            var sheets = Environment.GetEnvironmentVariable("BW_SPEAR_SHEETS");
            // The directory is created if it is missing. Rendering the sheets has no effect on the
            // outcome of the check.
            if (!string.IsNullOrEmpty(sheets))
            {
                Directory.CreateDirectory(sheets);
                foreach (var pitch in new[] { 0f, 0.4f })
                    Console.WriteLine("    sheet " + CreatureSheet.Render(System.IO.Path.Combine(sheets, $"creature_throw_{fixture}_{pitch:0.0}.png"),
                        $"a spear thrown, fixture {fixture}", measured, stock, null, SwingSet.Sword1H, 1, new[] { "side", "top" }, 12, 0.7f, 0f, pitch, null));
            }
            // Counts the fixtures. Its final value, 3, is printed in the pass line.
            fixture++;
        }

        // the world: a creature begins a throw, holds its spear until the
        // release, throws it then from where it is drawn, and gets it back; a
        // release with no shot to take throws nothing and drops the throw
        var world = new VoxelWorld(null, 91);
        var items = new ItemDatabase(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "belnozo_creature_javelin_" + Guid.NewGuid().ToString("N")), true);
        var probeSpear = ItemDefinition.NewWeapon(Archetype.Spear);
        probeSpear.Id = "probe_spear";
        probeSpear.Name = "probe_spear";
        items.Save(probeSpear);
        items.Load();
        // Round 0 throws normally. Round 1 moves the target away just before the release, to test
        // a throw with nothing to hit.
        for (var round = 0; round < 2; round++)
        {
            var shoots = round == 0;
            // Aggressive and hostile, with a 40 m aggro range and a 30 m ranged range, so the
            // target 14 units away is in reach.
            var blueprint = new MobBlueprint { Id = "probe_javelin", Name = "Probe", IsNpc = true, Hostile = true,
                Aggressive = true, DamagePoints = 10f, AggroRangeMetres = 40f, RangedRangeMetres = 30f,
                RangedInterval = 1f, RangedWeapon = "", WeaponItemId = "probe_spear" };
            var manager = new EntityManager(world, items, 9, null);
            var target = new Player { Position = new Vector3(0f, 120f, 0f) };
            var mob = new Mob(MobKind.FromBlueprint(blueprint, null), new Vector3(14f, 120f, 0f), 1, new Random(3), null);
            manager.ApplyDesign(mob, blueprint);
            manager.AddMobForChecks(mob);
            // Forced into Chase, so the creature goes straight for the target.
            EntityManager.SetStateForChecks(mob, MobState.Chase);
            var lastMuzzle = default(Vector3);
            var lastMiddle = default(Vector3);
            // Replaces the muzzle lookup. It records both the rig's SpearCentre and the middle
            // worked out from the held weapon matrix, in captured locals. The loop can then
            // compare the two at the tick the spear appears.
            manager.MuzzleLocator = m =>
            {
                var held = m.Outfit?.MainHand;
                // Weapons without a release point get no muzzle.
                if (held == null || !Archetypes.HasReleasePoint(held.Archetype)) return null;
                var heldFrame = HeadlessModels.Weapon(held).Frame;
                var state = SceneRenderer.PersonStateForChecks(m);
                var scale = RangedHold.ItemScaleFor(held);
                lastMuzzle = Rig.SpearCentre(heldFrame, state, scale) + m.VisualFeet;
                // The pose is taken with the position zeroed, because the visual feet are added
                // afterwards.
                var atOrigin = state;
                atOrigin.Position = Vector3.Zero;
                var pose = Rig.Matrices(atOrigin, m.Outfit, true, new CharacterRig.WeaponInHand(heldFrame, scale, CharacterRig.HeldStyle.SpearAim));
                var middleAt = new Vector3(heldFrame.LocalPivot.X, RangedHold.FlightCentreUnits(heldFrame.WorldHeight / heldFrame.Scale), heldFrame.LocalPivot.Z);
                lastMiddle = Vector3.Transform(middleAt, pose.Weapon!.Value) + pose.WeaponOrigin + m.VisualFeet;
                return lastMuzzle;
            };

            var began = -1f;
            var released = -1f;
            var releasedAt = -1f;
            var ended = -1f;
            var heldBefore = true;
            var emptiedAfter = false;
            var heldAgain = false;
            var muzzleAtRelease = default(Vector3);
            var middleAtRelease = default(Vector3);
            var spawnedAt = default(Vector3);
            // At most 180 ticks of 1/60 s, three seconds.
            for (var tick = 0; tick < 180; tick++)
            {
                var time = tick / 60f;
                // Healed every tick, so the target stays alive and keeps drawing throws.
                target.Heal(target.MaxHealth);
                // with no shot to take, the target walks out of reach just before the release
                if (!shoots && mob.SpearReleasePending && mob.ThrowProgress > 0.26f)
                    target.Position = new Vector3(0f, 120f, 5000f);
                manager.Update(1f / 60f, target);
                if (began < 0f && mob.ThrowProgress > 0f) began = time;
                var shown = SceneRenderer.HeldWeaponShown(mob);
                // Stays true only if the weapon shows on every tick between the start and the
                // release.
                if (mob.ThrowProgress > 0f && mob.ThrowProgress < 0.3f) heldBefore &= shown;
                // Set once any tick after the release has the throw running and the spear hidden.
                if (released >= 0f && mob.ThrowProgress > 0f) emptiedAfter |= !shown;
                if (released >= 0f && mob.ThrowProgress <= 0f && shown) heldAgain = true;
                // The release is read as the first projectile shot by this creature. The locator
                // values stored by its most recent call are kept as the state at the release.
                if (released < 0f && manager.Projectiles.Any(p => p.Shooter == mob))
                {
                    released = time;
                    releasedAt = mob.ThrowProgress;
                    muzzleAtRelease = lastMuzzle;
                    middleAtRelease = lastMiddle;
                    spawnedAt = manager.Projectiles.First(p => p.Shooter == mob).Position;
                }
                // The throw has ended once progress is back at 0. The loop runs 0.05 s (three
                // ticks) longer, so heldAgain can see the spear return.
                if (began >= 0f && mob.ThrowProgress <= 0f && ended < 0f) ended = time;
                if (ended >= 0f && time > ended + 0.05f) break;
            }
            if (began < 0f) return Fail("the creature never began a throw");
            if (shoots)
            {
                if (released < 0f) return Fail("the creature began a throw and never let the spear go");
                // A 0.5 s throw moves about 0.033 progress per 1/60 s tick, so a 0.3 to 0.35 band
                // allows the release to land one tick late.
                if (releasedAt < 0.3f || releasedAt > 0.35f)
                    return Fail($"the creature's spear left at progress {releasedAt:0.000}, not at the release ({0.3f:0.00})");
                if (!heldBefore) return Fail("the creature's spear was out of its fist before the release");
                if (!emptiedAfter) return Fail("the creature's spear stayed in its fist after it was thrown (two spears)");
                if (!heldAgain) return Fail("the creature's spear never came back to its hand when the throw was over");
                // The two ways of finding the middle must agree within 0.01 voxels, or the spear
                // would jump at the release.
                if (Vector3.Distance(middleAtRelease, muzzleAtRelease) > 0.01f)
                    return Fail($"the creature's spear leaves {Vector3.Distance(middleAtRelease, muzzleAtRelease):0.00} voxels from the middle of the spear it is drawn holding - the flying spear is drawn about its middle, so it would jump at the release");
                // One sixtieth of 26 metres in voxels plus 0.05. The failure text calls it a frame
                // of flight, the most the spawn may have moved by the tick it is seen.
                var oneFrame = WorldScale.ToVoxels(26f) / 60f + 0.05f;
                if (Vector3.Distance(spawnedAt, muzzleAtRelease) > oneFrame)
                    return Fail($"the creature's spear started {Vector3.Distance(spawnedAt, muzzleAtRelease):0.00} voxels from where it was drawn (a frame of flight is {oneFrame:0.00})");
            }
            else
            {
                if (released >= 0f) return Fail("a throw whose release found nothing to shoot at threw a spear anyway");
                // An unfinished throw must leave neither progress nor a pending release, and the
                // spear must show in the fist.
                if (mob.ThrowProgress > 0f || mob.SpearReleasePending) return Fail("a throw that could not be finished was not dropped");
                if (!SceneRenderer.HeldWeaponShown(mob)) return Fail("a dropped throw left the creature without its spear in its fist");
            }
        }

        // a designed creature's spear leaves from the middle of the spear in its fist
        {
            // A handed creature fixture set to throw spears through its ranged weapon and not
            // through WeaponItemId.
            var designed = PhysicsSelfTest.HandedCreatureForChecks(true, false);
            designed.RangedWeapon = "spear";
            designed.RangedRangeMetres = 30f;
            designed.AggroRangeMetres = 40f;
            designed.RangedInterval = 1f;
            var manager = new EntityManager(world, items, 9, null);
            var target = new Player { Position = new Vector3(0f, 120f, 0f) };
            var mob = new Mob(MobKind.FromBlueprint(designed, null), new Vector3(14f, 120f, 0f), 1, new Random(3), null);
            manager.ApplyDesign(mob, designed);
            manager.AddMobForChecks(mob);
            EntityManager.SetStateForChecks(mob, MobState.Chase);
            var body = CreatureHold.MeasureBody(designed);
            var grip = MobArms.WeaponGrip(designed).Value;
            var muzzle = default(Vector3);
            var middle = default(Vector3);
            var pointAt = default(Vector3);
            var asked = false;
            // Works out the creature's muzzle from its grip, with leavesAt from LeavesAtUnits,
            // together with the held item's middle and point. asked is set before the archetype
            // test, so it shows that the lookup was called at all.
            manager.MuzzleLocator = m =>
            {
                var held = m.Outfit?.MainHand;
                if (held == null) return null;
                // The animation overlay is used only while active. Otherwise it is the default.
                CreatureOverlay overlay = m.Animation.Overlay.Active ? m.Animation.Overlay.Values.ForCreature(true, true) : default;
                var creature = SceneRenderer.CreatureFrameOf(m, in overlay, 0f, null);
                var item = HeadlessModels.Weapon(held).Frame;
                var scale = SceneRenderer.CreatureWeaponScale(held, m);
                var style = SceneRenderer.CarryStyleFor(held, m.Aiming, false, m.ThrowProgress > 0f);
                var state = creature.State;
                var leavesAt = RangedHold.LeavesAtUnits(style, item.WorldHeight, item.Scale);
                muzzle = CreatureHold.MuzzleWorld(grip, state, body, style, RangedHold.ReleaseUnits(held), item.WorldHeight, scale,
                    item.LocalPivot, item.Scale, creature.Position, null, leavesAt);
                var transform = CreatureHold.HeldItemTransform(grip, state, body, style, item.WorldHeight, scale,
                    item.LocalPivot, item.Scale, null, item.FilledHigh.Y, false);
                middle = Vector3.Transform(new Vector3(item.LocalPivot.X, RangedHold.FlightCentreUnits(item.WorldHeight / item.Scale), item.LocalPivot.Z), transform) + creature.Position;
                pointAt = Vector3.Transform(new Vector3(item.LocalPivot.X, item.FilledHigh.Y, item.LocalPivot.Z), transform) + creature.Position;
                asked = true;
                if (!Archetypes.HasReleasePoint(held.Archetype)) return null;
                return muzzle;
            };
            Projectile thrown = null;
            var muzzleAt = default(Vector3);
            var middleAt = default(Vector3);
            var pointAtRelease = default(Vector3);
            // Up to 240 ticks (four seconds) until the first projectile. The locator values from
            // that tick are kept.
            for (var tick = 0; tick < 240 && thrown == null; tick++)
            {
                target.Heal(target.MaxHealth);
                manager.Update(1f / 60f, target);
                thrown = manager.Projectiles.FirstOrDefault(p => p.Shooter == mob);
                if (thrown != null)
                {
                    muzzleAt = muzzle;
                    middleAt = middle;
                    pointAtRelease = pointAt;
                }
            }
            if (!asked || thrown == null)
                return Fail("a designed creature set to throw spears never threw one, or was never asked where its spear is");
            // The middle and the point must be at least half a metre apart. Closer, a muzzle at
            // the middle could not be told from one at the point.
            if (Vector3.Distance(middleAt, pointAtRelease) < WorldScale.ToVoxels(0.5f))
                return Fail("this fixture's spear is too short to tell its middle from its point");
            if (Vector3.Distance(middleAt, muzzleAt) > 0.01f)
                return Fail($"a designed creature's spear leaves {Vector3.Distance(middleAt, muzzleAt):0.00} voxels from the middle of the spear in its fist ({Vector3.Distance(pointAtRelease, muzzleAt):0.00} from its point)");
            if (Vector3.Distance(thrown.Position, muzzleAt) > WorldScale.ToVoxels(26f) / 60f + 0.05f)
                return Fail("a designed creature's spear started away from its muzzle");
        }

        // and a creature throws at its interval, or at the throw's own 0.5 s if that is longer
        foreach (var (interval, every) in new[] { (1f, 1f), (0.6f, 0.6f), (0.4f, 0.5f) })
        {
            var paced = new MobBlueprint { Id = "probe_cadence", Name = "Probe", IsNpc = true, Hostile = true,
                Aggressive = true, DamagePoints = 10f, AggroRangeMetres = 40f, RangedRangeMetres = 30f,
                RangedInterval = interval, RangedWeapon = "", WeaponItemId = "probe_spear" };
            var manager = new EntityManager(world, items, 9, null);
            var target = new Player { Position = new Vector3(0f, 120f, 0f) };
            var mob = new Mob(MobKind.FromBlueprint(paced, null), new Vector3(14f, 120f, 0f), 1, new Random(3), null);
            manager.ApplyDesign(mob, paced);
            manager.AddMobForChecks(mob);
            EntityManager.SetStateForChecks(mob, MobState.Chase);
            var times = new List<float>();
            var seen = new HashSet<Projectile>();
            // Six seconds of ticks. The HashSet gives each projectile's time only for the tick it
            // first appears.
            for (var tick = 0; tick < 360; tick++)
            {
                target.Heal(target.MaxHealth);
                manager.Update(1f / 60f, target);
                foreach (var projectile in manager.Projectiles)
                    if (projectile.Shooter == mob && seen.Add(projectile)) times.Add(tick / 60f);
            }
            if (times.Count < 3)
                return Fail($"a creature with a {interval:0.0} s interval threw only {times.Count} spears in six seconds");
            // The mean spacing between the first and last throw. For example, six throws from 0.5
            // s to 5.5 s give 5 / 5 = 1.0 s, and it must be within 0.05 s of the expected value.
            var spacing = (times[^1] - times[0]) / (times.Count - 1);
            if (MathF.Abs(spacing - every) > 0.05f)
                return Fail($"a creature with a {interval:0.0} s interval throws every {spacing:0.00} s, not every {every:0.00} s (the interval, or the throw's own 0.5 s if that is longer)");
        }

        Console.WriteLine($"    the player and {fixture} creatures (a hanging arm and a sideways one, a right hand and a left) place the hand at the stance's place in their own arm lengths, at 3 pitches and {moments.Length} moments of the throw");
        return true;
    }

    /// <summary>
    /// The creature bodies J7 measures: a hanging arm, a right hand and a left hand.
    /// </summary>
    private static IEnumerable<MobBlueprint> CreatureFixtures()
    {
        yield return PhysicsSelfTest.HangingArmCreatureForChecks();
        yield return PhysicsSelfTest.HandedCreatureForChecks(true, false);
        yield return PhysicsSelfTest.HandedCreatureForChecks(false, true);
    }

    private static ItemFrame FrameOf(ItemDefinition stock) => HeadlessModels.Weapon(stock).Frame;

    /// <summary>
    /// J8 runs the Player's own throw state machine: when a throw may begin, when the release comes
    /// due, what the launch takes out of the hand, and how a throw is dropped or runs out.
    /// </summary>
    private static bool TheClickAndTheRelease()
    {
        var world = new VoxelWorld(null, 4242);
        var items = new ItemDatabase(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "belnozo_spear_click_" + Guid.NewGuid()), true);
        var manager = new EntityManager(world, items, 7, null);
        // Stone below height 100. Players placed at 101 stand on it.
        var ground = new FlatGround(100);

        void Tick(Player player, float seconds)
        {
            // The 0.0001 keeps float drift from adding a tick. 0.05 s runs exactly three ticks of
            // 1/60 s, not four.
            for (var t = 0f; t < seconds - 0.0001f; t += 1f / 60f)
                player.Update(ground, 1f / 60f, Vector3.Zero, false, false, false, null);
        }

        // The spear goes into reserve slot 0 before it is equipped, and the aim is set as asked.
        static Player Armed(bool aiming = true)
        {
            var player = new Player { Position = new Vector3(0f, 101f, 0f) };
            var spear = ItemDefinition.NewWeapon(Archetype.Spear);
            player.Inventory.Place(Inventory.ReserveIndex(0), spear);
            player.EquipFromInventory(spear);
            player.SetAiming(aiming);
            return player;
        }

        var idle = Armed(false);
        // With the spear not aimed, the click must neither begin a throw nor start the timer.
        if (idle.BeginSpearThrow() || idle.ThrowTimer > 0f) return Fail("a throw began with the spear not aimed");
        if (new Player { Position = new Vector3(0f, 101f, 0f) }.BeginSpearThrow()) return Fail("a throw began with no spear in the hand");

        var thrower = Armed(true);
        if (!thrower.BeginSpearThrow()) return Fail("the click did not begin the throw");
        // The timer starts at 0.5 s, the length of the whole gesture, and the release is pending.
        if (thrower.ThrowTimer < 0.4999f || !thrower.SpearReleasePending) return Fail("the throw's animation did not start with the release pending");
        if (thrower.BeginSpearThrow()) return Fail("a throw began inside a throw");
        if (thrower.Equipment.MainHand == null) return Fail("the spear left the hand at the click: it leaves at the release");

        // 0.15 s is progress 0.3 on the 0.5 s timer. Seven ticks (about 0.117 s, progress about
        // 0.23) must not be due. Three more (about 0.167 s, progress about 0.33) must be.
        var windup = 0.15f;
        Tick(thrower, windup - 2f / 60f);
        if (thrower.SpearReleaseDue) return Fail($"the release is due at {thrower.ThrowProgress:0.000}, before {0.3f:0.00}");
        Tick(thrower, 0.05f);
        if (!thrower.SpearReleaseDue) return Fail($"the release is not due at progress {thrower.ThrowProgress:0.000}");
        // Saved to check that the launch below does not reset the timer.
        var left = thrower.ThrowTimer;
        thrower.TakeSpearRelease();
        if (thrower.SpearReleaseDue) return Fail("a release taken is still due");
        // The launch must take the spear from the hand into the manager's flying spears, the only
        // one it holds.
        if (!manager.ThrowSpear(thrower, new Vector3(0f, 102f, 0f), Vector3.UnitX)) return Fail("the spear could not be thrown at the release");
        if (thrower.Equipment.MainHand != null || manager.Spears.Count != 1) return Fail("the throw did not take the spear out of the hand");
        if (MathF.Abs(thrower.ThrowTimer - left) > 0.0001f)
            return Fail($"the throw restarted the gesture ({left:0.000} s left, then {thrower.ThrowTimer:0.000})");

        // Launching with no BeginSpearThrow first must still start the full 0.5 s gesture.
        var unwound = Armed(true);
        if (!manager.ThrowSpear(unwound, new Vector3(0f, 102f, 0f), Vector3.UnitX) || unwound.ThrowTimer < 0.4999f)
            return Fail("a throw with no wind-up did not play its animation");

        // The spear is given up two ticks into the throw, then the release is taken and the throw
        // abandoned. Both the timer and the pending release must be cleared.
        var dropped = Armed(true);
        dropped.BeginSpearThrow();
        Tick(dropped, 2f / 60f);
        dropped.RelinquishItem(dropped.Equipment.MainHand);
        dropped.TakeSpearRelease();
        dropped.AbandonSpearThrow();
        if (dropped.ThrowTimer > 0f || dropped.SpearReleasePending) return Fail("a throw the spear could not finish was not dropped");

        var ranOut = Armed(true);
        ranOut.BeginSpearThrow();
        // 0.6 s outlasts the 0.5 s throw. With no release taken, the pending release must be gone
        // by then.
        Tick(ranOut, 0.6f);
        if (ranOut.SpearReleasePending) return Fail("a throw that ran out is still waiting to release");

        var held = Armed(true);
        held.BeginSpearThrow();
        Tick(held, 2f / 60f);
        // The aim is released mid-throw. An attack attempt must be refused and must not disturb
        // the pending release.
        held.SetAiming(false);
        if (held.TryAttack() || held.IsSwinging)
            return Fail("a swing began under a throw that was still going (the right button was let go, the left held)");
        if (!held.SpearReleasePending) return Fail("the refused swing disturbed the throw's release");
        Tick(held, 0.6f);
        return !(held.ThrowTimer > 0f) || Fail("the throw never ended");
    }

    private static bool TheSheetDrawsTheJavelin()
    {
        // The aim sheet must give three frames with a spear, a grip gap of 2 to 5 cm, and the
        // point rising from the first frame to the last.
        var aimed = PoseSheet.Make(new SheetOptions { Weapon = "Spear", State = "aim", Views = new[] { "side" }, Px = 0.3f });
        if (aimed.Frames.Count != 3) return Fail($"--state aim on a spear is {aimed.Frames.Count} frames, not the three pitches");
        if (aimed.Frames.Any(f => !f.HasWeapon)) return Fail("--state aim on a spear drew a frame with no spear in the hand");
        if (aimed.Frames.Any(f => f.GripGapCentimetres < 2f || f.GripGapCentimetres > 5f))
            return Fail($"--state aim on a spear: the shaft is {aimed.Frames[0].GripGapCentimetres:0.0} cm off the hand in the sheet's own measure, not resting on it");
        if (!(aimed.Frames[0].TipMetres.Y < aimed.Frames[1].TipMetres.Y) || !(aimed.Frames[1].TipMetres.Y < aimed.Frames[2].TipMetres.Y))
            return Fail("--state aim on a spear: the point does not rise with the pitch");

        // At pitch 0 and 0.4, twelve throw frames must show the spear exactly while progress is
        // below 0.3.
        foreach (var pitch in new[] { 0f, 0.4f })
        {
            var throwing = PoseSheet.Make(new SheetOptions { Weapon = "Spear", State = "throw", Frames = 12, Pitch = pitch, Views = new[] { "side" }, Px = 0.3f });
            if (throwing.Frames.Count != 12) return Fail($"--state throw is {throwing.Frames.Count} frames, not 12");
            foreach (var frame in throwing.Frames)
            {
                var inHand = frame.Progress < 0.3f;
                if (frame.HasWeapon != inHand)
                    return Fail($"--state throw at progress {frame.Progress:0.00}: the spear is {(frame.HasWeapon ? "in the hand after the release" : "missing before it")}");
            }
            var first = throwing.Frames[0];
            // At pitch 0.4, the first frame's point must be more than 0.3 m above the hand,
            // showing the pitch reached the pose.
            if (pitch > 0f && first.TipMetres.Y <= first.HandMetres.Y + 0.3f) return Fail("--pitch did not tilt the spear in --state throw");
        }

        // Four frames from 0 to 0.2 must begin at progress 0 and end at 0.2 exactly. Both ends are
        // included.
        var windowed = PoseSheet.Make(new SheetOptions { Weapon = "Spear", State = "throw", Frames = 4, From = 0f, To = 0.2f, Views = new[] { "side" }, Px = 0.3f });
        if (MathF.Abs(windowed.Frames[^1].Progress - 0.2f) > 0.0001f || MathF.Abs(windowed.Frames[0].Progress) > 0.0001f)
            return Fail("--from and --to did not window the throw");

        // Each non-spear must raise an ArgumentException whose message mentions "spear". Any other
        // exception passes to Check and fails the check.
        foreach (var weapon in new[] { "Sword", "Bow", "none" })
        {
            try
            {
                PoseSheet.Make(new SheetOptions { Weapon = weapon, State = "throw", Px = 0.3f });
                return Fail($"--state throw was drawn for {weapon}");
            }
            catch (ArgumentException ex) when (ex.Message.Contains("spear"))
            {
            }
        }
        return true;
    }

    /// <summary>
    /// Walks up from the program's base directory to the folder holding Belnozo.slnx. If none is
    /// found, it falls back to "." as the root.
    /// </summary>
    private static string SourceRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(System.IO.Path.Combine(dir.FullName, "Belnozo.slnx"))) dir = dir.Parent;
        return System.IO.Path.Combine(dir?.FullName ?? ".", "src", "Belnozo");
    }

    /// <summary>
    /// Removes block comments first, across lines, then line comments. Commented-out code cannot
    /// satisfy the pattern tests below.
    /// </summary>
    private static string StripComments(string code) =>
        Regex.Replace(Regex.Replace(code, @"/\*.*?\*/", "", RegexOptions.Singleline), @"//[^\n]*", "");

    /// <summary>The method that starts at the signature, up to its closing brace, comments stripped; null when it is not there.</summary>
    private static string BodyOf(string source, string signature)
    {
        // Takes the text from the first occurrence of the signature, matched ordinally.
        var start = source.IndexOf(signature, StringComparison.Ordinal);
        if (start < 0) return null;
        // The end is the first closing brace indented four spaces on a line of its own, the
        // member-level brace in these sources. That only holds once line endings are "\n", which
        // is why each file's CRLF is replaced on reading.
        var end = source.IndexOf("\n    }\n", start, StringComparison.Ordinal);
        return end >= 0 ? StripComments(source.Substring(start, end - start)) : null;
    }

    private static bool TheGameIsWiredToTheOneRule()
    {
        var game = File.ReadAllText(System.IO.Path.Combine(SourceRoot(), "Core", "Game.cs")).Replace("\r\n", "\n");
        var scene = StripComments(File.ReadAllText(System.IO.Path.Combine(SourceRoot(), "Rendering", "SceneRenderer.cs")).Replace("\r\n", "\n"));
        var combat = File.ReadAllText(System.IO.Path.Combine(SourceRoot(), "Core", "PlayerCombat.cs")).Replace("\r\n", "\n");
        var gameCombat = StripComments(File.ReadAllText(System.IO.Path.Combine(SourceRoot(), "Core", "GameCombat.cs")).Replace("\r\n", "\n"));
        // Both bodies are cut out by their signatures. A null means the anchor was not found,
        // which fails with a message of its own.
        var click = BodyOf(combat, "public static void ThrowSpear(Player player)");
        var release = BodyOf(combat, "public static void ReleaseSpear(");
        if (click == null || release == null)
            return Fail("PlayerCombat.ThrowSpear or PlayerCombat.ReleaseSpear is not where this pin looks for it - move the anchors with the code");
        // The click must begin the throw and must not launch a spear.
        if (!click.Contains("player.BeginSpearThrow()"))
            return Fail("the click does not begin the throw (Player.BeginSpearThrow)");
        if (click.Contains("entities.ThrowSpear("))
            return Fail("the click launches the spear itself: it leaves at the release, early in the drive, not at the click");
        // The release must wait for SpearReleaseDue, take it, abandon a throw it cannot finish,
        // and launch through SpearThrow.Plan.
        if (!release.Contains("player.SpearReleaseDue") || !release.Contains("player.TakeSpearRelease()"))
            return Fail("the release is not taken when it comes due (Player.SpearReleaseDue / TakeSpearRelease)");
        if (!release.Contains("player.AbandonSpearThrow()"))
            return Fail("a throw the spear cannot finish is not dropped in PlayerCombat.ReleaseSpear");
        if (!release.Contains("SpearThrow.Plan("))
            return Fail("the release does not launch through SpearThrow.Plan - the one rule the arc is drawn by too");
        // The release must get the drawn middle through the aim's SpearCentre, and GameCombat must
        // answer it with the scene's SpearCentreWorld.
        if (!release.Contains("aim.SpearCentre(player)") || !gameCombat.Contains("game._scene.SpearCentreWorld(player)"))
            return Fail("the release does not start the flight from the drawn spear's middle (SceneRenderer.SpearCentreWorld, through the game's ICombatAim)");
        // The launch must pass the plan's origin and direction unchanged. The regex allows any
        // whitespace after the commas.
        if (!Regex.IsMatch(release, @"entities\.ThrowSpear\(player,\s*launch\.Origin,\s*launch\.Direction\)"))
            return Fail("the release throws from somewhere other than the plan's origin and direction");
        // Fails on an eye plus an identifier times something anywhere in the release body.
        if (Regex.IsMatch(release, @"eye\s*\+\s*\w+\s*\*"))
            return Fail("the release still starts the spear at the eye plus a stride along the aim (the lob's spawn)");
        var combatCode = StripComments(combat);
        // At least one ReleaseSpear(player, ...) call in PlayerCombat, and a PlayerCombat.Step
        // call in Game, are required for the release to run each frame.
        if (Regex.Matches(combatCode, @"\bReleaseSpear\(player,").Count < 1 || !StripComments(game).Contains("PlayerCombat.Step("))
            return Fail("nothing calls PlayerCombat.ReleaseSpear in the frame - a begun throw would never let go");
        // An exact text match, spacing included. The pitch must be kept while aiming, during a
        // throw, or while the aim is shown.
        if (!combatCode.Contains("player.AimPitch = aiming || player.ThrowTimer > 0f || player.AimShown ? pitch : 0f;"))
            return Fail("the aim's pitch is not kept through a throw: the spear would swing off the aim if the button is let go before it leaves");

        var gameCode = StripComments(game);
        // The arc is looked for in the 900 characters after the first SpearThrow.Plan call in the
        // scene. Math.Min keeps the window inside the text.
        var arcAt = scene.IndexOf("SpearThrow.Plan(", StringComparison.Ordinal);
        if (arcAt < 0) return Fail("the dotted arc is not drawn from SpearThrow.Plan");
        var arc = scene.Substring(arcAt, Math.Min(scene.Length, arcAt + 900) - arcAt);
        // The arc must take the drawn middle at the release's progress, start from the plan's
        // origin, and move at the flight's speed.
        if (!arc.Contains("SpearCentreWorld(aimer, ShootingPose.SpearReleaseProgress)"))
            return Fail("the arc does not start from the spear as it will be drawn at the release (SpearReleaseProgress)");
        if (!arc.Contains("Vector3 arcPosition = launch.Origin;") || !arc.Contains("launch.Direction * World.WorldScale.ToVoxels(EntityManager.SpearThrowVelocity)"))
            return Fail("the arc is not drawn from the plan's origin and direction at the flight's speed");

        // A missing body becomes empty, which the next test turns into the anchor message.
        var projectiles = BodyOf(scene, "private void DrawProjectiles(") ?? "";
        var thrownSpears = BodyOf(scene, "private void DrawThrownSpears(") ?? "";
        if (projectiles.Length == 0 || thrownSpears.Length == 0)
            return Fail("SceneRenderer.DrawProjectiles or DrawThrownSpears is not where this pin looks for it - move the anchors with the code");
        // Both drawing paths must call FlyingSpearTransform and none of the listed helpers that
        // would place or turn the spear another way.
        if (!projectiles.Contains("FlyingSpearTransform(") || projectiles.Contains("CentreAndScale(") || projectiles.Contains("OrientAlong("))
            return Fail("a creature's spear in the air is not drawn by SceneRenderer.FlyingSpearTransform alone");
        if (!thrownSpears.Contains("FlyingSpearTransform(") || thrownSpears.Contains("CentreAndScale(") || thrownSpears.Contains("CreateFromAxisAngle("))
            return Fail("the player's spear in the air is not drawn by SceneRenderer.FlyingSpearTransform alone");

        var playerMuzzle = BodyOf(scene, "public Vector3? RangedMuzzleWorld(Core.Player player)") ?? "";
        var mobMuzzle = BodyOf(scene, "public Vector3? RangedMuzzleWorld(Mob mob)") ?? "";
        if (playerMuzzle.Length == 0 || mobMuzzle.Length == 0)
            return Fail("SceneRenderer.RangedMuzzleWorld is not where this pin looks for it - move the anchors with the code");
        // For the spear's aim style, the player's muzzle must return the drawn middle and the
        // person's the rig's SpearCentre. The regexes allow whitespace between the style and the
        // return.
        if (!Regex.IsMatch(playerMuzzle, @"SpearAim\)\s*return SpearCentreWorld\(player\)"))
            return Fail("the player's muzzle for a spear is not its drawn middle (SpearCentreWorld)");
        if (!Regex.IsMatch(mobMuzzle, @"SpearAim\)\s*return person\.SpearCentre\("))
            return Fail("a person's muzzle for a spear is not the rig's SpearCentre - the throw would start at the point");
        // The designed creature's muzzle must compute leavesAt and pass it as the last argument of
        // rig.MuzzleWorld.
        if (!Regex.IsMatch(mobMuzzle, @"leavesAt\s*=\s*RangedHold\.LeavesAtUnits\(style,") || !Regex.IsMatch(mobMuzzle, @"rig\.MuzzleWorld\([^;]*leavesAt\)"))
            return Fail("a designed creature's muzzle for a spear is not told where the flight starts (RangedHold.LeavesAtUnits) - the throw would start at the point");

        // The aim camera's shoulder and zoom must switch to the spear's values while a spear is
        // held.
        if (!gameCode.Contains("_camera.AimShoulder = _aimShoulder;"))
            return Fail("the game does not give the aim camera its shoulder (Camera.AimShoulder)");
        if (!gameCode.Contains("heldArchetype == Archetype.Spear ? Camera.SpearAimShoulder : Camera.StockAimShoulder"))
            return Fail("the aim camera's shoulder is not the spear's while a spear is wielded (Camera.SpearAimShoulder)");
        return gameCode.Contains("heldArchetype == Archetype.Spear ? Camera.SpearAimZoom : 1f") || Fail("the aim camera's zoom is not Camera.SpearAimZoom while a spear is wielded");
    }

    /// <summary>
    /// J12 projects the carried spear through the real camera at 1920×1080. At each pitch, with a
    /// free boom and with walls behind at 2 m and 1.5 m, it checks the spear's length, distance
    /// from the crosshair, clearance of the head and width. A wall to one side then must not take
    /// in the camera.
    /// </summary>
    private static bool TheCameraSeesAJavelin()
    {
        var kit = Spears()[0];
        // The first part mesh, which this check treats as the head for the clearance test.
        var head = Rig.Parts.Item1.Mesh;
        // Pixels per unit of depth: half the screen height over the tangent of 0.61086524 rad (35
        // degrees), about 771.
        var focal = 540f / MathF.Tan(0.61086524f); // pixels, at 1080p
        var centre = new Vector2(960f, 540f);
        var lengths = new StringBuilder();
        var problems = new List<string>();

        foreach (var pitch in Pitches)
        foreach (var wall in new float?[] { null, 2f, 1.5f })
        {
            var cam = new Camera { Yaw = 0f, Pitch = pitch, AspectRatio = 16f / 9f, AimShoulder = Camera.SpearAimShoulder };
            var pivot = new Vector3(0f, Player.Height * 0.78f, 0f);
            // Solid means more than at metres behind the pivot along the camera's forward
            // direction, a wall behind the player that pulls the camera in.
            Func<Vector3, bool> solid = wall is float at
                ? p => Vector3.Dot(p - pivot, cam.Forward) < -WorldScale.ToVoxels(at)
                : _ => false;
            // The 0.45 is the zoom printed in the closing report.
            cam.FollowThirdPerson(pivot, solid, 0.45f, 1f);
            // Facing 0, so LookAt's metres share the world's axes and only need scaling back by
            // Metre.
            var look = LookAt(kit, StateOf(kit, 0f, pitch, 0f));
            var viewProjection = cam.View * cam.Projection;

            float Depth(Vector3 p) => Vector3.Dot(p - cam.Position, cam.Forward);
            Vector2 Screen(Vector3 p)
            {
                // Clip space is divided by W into -1..1, then mapped to pixels, with Y flipped so
                // that 0 is the top of the screen.
                var clip = Vector4.Transform(new Vector4(p, 1f), viewProjection);
                return new Vector2((clip.X / clip.W * 0.5f + 0.5f) * 1920f, (0.5f - clip.Y / clip.W * 0.5f) * 1080f);
            }

            var butt = look.Butt * Metre;
            var tip = look.Tip * Metre;
            // Depths past the near plane. Both ends behind it means nothing is drawn, and the case
            // is skipped.
            var buttDepth = Depth(butt) - cam.NearPlane;
            var tipDepth = Depth(tip) - cam.NearPlane;
            if (buttDepth < 0f && tipDepth < 0f) continue;
            // Moves a butt behind the near plane to where the shaft crosses it. For example,
            // depths -1 and 3 give t = 0.25 along the shaft.
            if (buttDepth < 0f) butt = Vector3.Lerp(butt, tip, buttDepth / (buttDepth - tipDepth));

            var where = $"at pitch {pitch:0.0} with {(wall.HasValue ? $"a wall pulling the camera in to {Vector3.Distance(cam.Position, pivot) / Metre:0.0} m" : "the free boom")}";
            var nearest = float.PositiveInfinity;
            var nearestAt = default(Vector2);
            var closest = float.PositiveInfinity;
            // 401 samples along the shaft. Only the on-screen ones count, for the closest approach
            // to the crosshair and for the nearest point, which is drawn widest.
            for (var i = 0; i <= 400; i++)
            {
                var point = Vector3.Lerp(butt, tip, i / 400f);
                var onScreen = Screen(point);
                if (onScreen.X < 0f || onScreen.X > 1920f || onScreen.Y < 0f || onScreen.Y > 1080f) continue;
                closest = MathF.Min(closest, Vector2.Distance(onScreen, centre));
                if (Depth(point) < nearest)
                {
                    nearest = Depth(point);
                    nearestAt = onScreen;
                }
            }
            // The shaft's half-width in pixels at its nearest point. For example, 0.1 units of
            // radius at 1 unit of depth is about 77 px, 154 across. It stays 0 when no sample is
            // on screen.
            var halfWidth = float.IsPositiveInfinity(nearest) ? 0f : ShaftRadiusMetres * Metre / nearest * focal;
            var buttOnScreen = Screen(butt);
            var tipOnScreen = Screen(tip);

            // On the free boom: at least 60 px long, the point at least 60 px from the crosshair,
            // and the shaft clear of the head.
            if (!wall.HasValue)
            {
                var length = Vector2.Distance(buttOnScreen, tipOnScreen);
                if (length < 60f)
                    problems.Add($"the javelin is {length:0} px long {where} - an end-on stub, not a spear (60 px at least)");
                if (Vector2.Distance(tipOnScreen, centre) < 60f)
                    problems.Add($"the javelin's point is {Vector2.Distance(tipOnScreen, centre):0} px from the crosshair {where} - it sits on the target");

                var crown = new Vector3((head.Low.X + head.High.X) / 2f, head.High.Y, (head.Low.Z + head.High.Z) / 2f);
                // The top-centre of the head mesh through the body matrix, lowered by 0.32 world
                // units, taken as the head's middle.
                var headAt = Vector3.Transform(crown, look.Matrices.Body) + look.Matrices.Position - new Vector3(0f, 0.32f, 0f);
                var headOnScreen = Screen(headAt);
                var headRadius = HeadRadiusMetres * Metre / Depth(headAt) * focal;
                var shaft = tipOnScreen - buttOnScreen;
                // Projects the head's middle onto the screen segment from butt to point, clamped
                // to the segment, to find the nearest shaft point.
                var along = Math.Clamp(Vector2.Dot(headOnScreen - buttOnScreen, shaft) / shaft.LengthSquared(), 0f, 1f);
                var clear = Vector2.Distance(headOnScreen, buttOnScreen + shaft * along);
                // The gap from the shaft's edge to the head's middle must be at least half a head
                // radius.
                if (clear - halfWidth < 0.5f * headRadius)
                    problems.Add($"the javelin's shaft reaches {(0.5f * headRadius - (clear - halfWidth)) / headRadius * 100f:0} % of a head radius into the avatar's head {where}: the butt is across the face " +
                        $"(centre line {clear:0} px from the head's middle, the head {headRadius:0} px in radius, the shaft {halfWidth * 2f:0} px across)");
                lengths.Append($" {length:0}px/{clear - headRadius:0}");
            }
            else
            {
                // With a wall behind: the spear must stay at least 60 px from the crosshair and at
                // most 200 px wide.
                if (closest < 60f)
                    problems.Add($"the javelin comes within {closest:0} px of the crosshair {where}");
                if (halfWidth * 2f > 200f)
                    problems.Add($"the javelin's shaft is {halfWidth * 2f:0} px across where it comes on the screen {where} (nearest {nearest / Metre:0.00} m, at {nearestAt.X:0},{nearestAt.Y:0}) - the butt is across the view (200 px at most; the stub it replaces was 250)");
                lengths.Append($" [wall: {halfWidth * 2f:0} px across]");
            }
        }

        // a wall beside the player keeps the spear's aim camera out of it, and
        // leaves the other weapons' aim camera as it was
        var sideCam = new Camera { Yaw = 0f, Pitch = 0f, AspectRatio = 16f / 9f, AimShoulder = Camera.SpearAimShoulder };
        var eye = new Vector3(0f, Player.Height * 0.78f, 0f);
        var wallAt = eye.Z + WorldScale.ToVoxels(0.9f);
        sideCam.FollowThirdPerson(eye, p => p.Z > wallAt, 0.45f, 1f);
        if (sideCam.Position.Z > wallAt + 0.01f)
            problems.Add($"with a wall 0.9 m to the player's right the aim camera sits {(sideCam.Position.Z - eye.Z) / Metre:0.00} m out - inside the wall");
        // With zoom 1, a camera on the other weapons' shoulder and one with no shoulder set must
        // end at exactly the same position. The spear's wall rule must not reach them.
        var stockCam = new Camera { Yaw = 0f, Pitch = 0f, AspectRatio = 16f / 9f, AimShoulder = Camera.StockAimShoulder };
        var plainCam = new Camera { Yaw = 0f, Pitch = 0f, AspectRatio = 16f / 9f };
        stockCam.FollowThirdPerson(eye, p => p.Z > wallAt, 1f, 1f);
        plainCam.FollowThirdPerson(eye, p => p.Z > wallAt, 1f, 1f);
        if (stockCam.Position != plainCam.Position)
            problems.Add("the bow's and musket's aim camera was moved by the spear's wall-side rule");

        // Problems are collected over every pitch and wall. All are printed, and the check fails
        // once.
        if (problems.Count > 0)
        {
            foreach (var problem in problems) Console.WriteLine("    " + problem);
            return false;
        }
        Console.WriteLine($"    the shipped aim camera (zoom {0.45f}, {1.1f:0.0} m out): sliver length / clear of the head at -0.6, 0 and +0.6 rad:{lengths}");
        return true;
    }

    /// <summary>
    /// J13: a throw on the move must leave the legs close to the stride's, and a standing throw
    /// must step without sliding a foot.
    /// </summary>
    private static bool TheLegsKeepTheirStrideAndTheStepIsAStep()
    {
        // The bottom-centre of a leg mesh through its leg matrix and the body position, in metres.
        // It is taken as the sole.
        static Vector3 Sole(VoxelModel.Baked mesh, Matrix4x4 leg, Vector3 position) =>
            (Vector3.Transform(new Vector3((mesh.Low.X + mesh.High.X) / 2f, mesh.Low.Y, (mesh.Low.Z + mesh.High.Z) / 2f), leg) + position) / Metre;

        var kit = Spears()[0];
        // A walk at intensity 0.55 without sprint, and a full sprint.
        foreach (var (intensity, sprint) in new[] { (0.55f, 0f), (1f, 1f) })
        {
            var worst = 0f;
            var worstAt = 0f;
            for (var progress = 0f; progress < 0.9999f; progress += 1f / 60f)
            {
                // The stride's phase advances with the throw, from 1 to 7 over the whole throw, so
                // the legs keep moving through it.
                var phase = 1f + 12f * progress * 0.5f;
                // The same phase and motion, with only the throw progress changed. The stride
                // compared against is the same state at progress 0, so any difference is the
                // throw's.
                CharacterState Moving(float at) =>
                    new CharacterState(Vector3.Zero, 0f, 0f, phase, intensity, false, 0f, SwingStyle.Stab, sprint, false, null, 0f, 0f, 0f,
                        false, 0f, 0f, RidePose.None, 0f, 0f, default, 0f, 0f)
                    { IsAiming = true, Held = Archetype.Spear, ThrowProgress = at, AimPitch = 0f, Sheath = Sheaths.SlotFor(kit.Item) };
                var held = progress < 0.3f;
                var throwing = Rig.Matrices(Moving(progress), kit.Equipment, held, held ? kit.InHand : null);
                var striding = Rig.Matrices(Moving(0f), kit.Equipment, true, kit.InHand);
                // The larger difference between the two legs' pose angles.
                var off = MathF.Max(MathF.Abs(throwing.Pose.LegLeft - striding.Pose.LegLeft), MathF.Abs(throwing.Pose.LegRight - striding.Pose.LegRight));
                if (off > worst)
                {
                    worst = off;
                    worstAt = progress;
                }
            }
            if (worst > 0.3f)
                return Fail($"a throw {(sprint > 0f ? "at a sprint" : $"at walk intensity {intensity:0.00}")} pulls the legs {worst:0.00} rad off the stride (at progress {worstAt:0.00}): the lunge overrides the stride of a thrower on the move");
        }

        // The third and fourth parts are used as the front (left) and rear (right) leg meshes.
        var parts = Rig.Parts;
        foreach (var pitch in new[] { 0f, 0.6f })
        {
            Vector3? lastFront = null;
            Vector3? lastRear = null;
            var frontSlide = 0f;
            var rearSlide = 0f;
            var lift = 0f;
            // The standing thrower, at pitch 0 and 0.6, in 1/240 s steps.
            for (var progress = 0f; progress < 0.9999f; progress += Step240)
            {
                var held = progress < 0.3f;
                var m = Rig.Matrices(StateOf(kit, progress, pitch, 0f), kit.Equipment, held, held ? kit.InHand : null);
                var front = Sole(parts.Item3.Mesh, m.LegLeft, m.Position);
                var rear = Sole(parts.Item4.Mesh, m.LegRight, m.Position);
                // A foot counts as on the floor when it is under 1.2 cm on both samples. Only then
                // does its horizontal movement add to the slide.
                if (lastFront is Vector3 wasFront && front.Y < 0.012f && wasFront.Y < 0.012f)
                    frontSlide += Vector2.Distance(new Vector2(front.X, front.Z), new Vector2(wasFront.X, wasFront.Z));
                if (lastRear is Vector3 wasRear && rear.Y < 0.012f && wasRear.Y < 0.012f)
                    rearSlide += Vector2.Distance(new Vector2(rear.X, rear.Z), new Vector2(wasRear.X, wasRear.Z));
                // The front foot's highest point over the throw. It must reach 8 cm to count as a
                // step.
                lift = MathF.Max(lift, front.Y);
                lastFront = front;
                lastRear = rear;
            }
            if (frontSlide > 0.05f)
                return Fail($"at pitch {pitch:0.0} the front foot slides {frontSlide * 100f:0.0} cm along the floor while it is on it - skating, not stepping (5 cm at most)");
            if (rearSlide > 0.05f)
                return Fail($"at pitch {pitch:0.0} the planted rear foot slides {rearSlide * 100f:0.0} cm along the floor as the body slides over it (5 cm at most)");
            if (lift < 0.08f)
                return Fail($"at pitch {pitch:0.0} the front foot is picked up only {lift * 100f:0.0} cm to step into the throw (8 cm at least)");
        }
        return true;
    }

    /// <summary>
    /// J15: the arm's joint must stay near the body's shoulder socket and the hand must reach out
    /// in the follow-through. The shoulders, which carry the head, must stay turned to the aim.
    /// </summary>
    private static bool TheArmStaysOnItsShoulderAndTheHeadOnTheTarget()
    {
        var kit = Spears()[0];
        var (_, armLength) = CharacterRig.SpearGeometry();
        var arm = armLength / Metre;
        foreach (var pitch in Pitches)
        {
            var worst = 0f;
            var worstAfter = 0f;
            var reach = float.PositiveInfinity;
            var turn = 0f;
            var worstAt = 0f;
            var worstAfterAt = 0f;
            // Progress in steps of 1/60, sixty poses, with the weapon drawn before the release.
            for (var progress = 0f; progress < 0.9999f; progress += 1f / 60f)
            {
                var look = LookAt(kit, StateOf(kit, progress, pitch, 0f), weapon: progress < 0.3f);
                // The distance between the shoulder point on the arm matrix and the same point on
                // the body matrix.
                var off = Vector3.Distance(look.Shoulder, look.Socket);
                if (off > worst)
                {
                    worst = off;
                    worstAt = progress;
                }
                // From 0.44 to 0.62 is taken as the follow-through. The joint must be within 12 cm
                // there, and the hand at least 0.9 of the arm from the socket.
                if (progress >= 0.44f && progress <= 0.62f)
                {
                    if (off > worstAfter)
                    {
                        worstAfter = off;
                        worstAfterAt = progress;
                    }
                    reach = MathF.Min(reach, Vector3.Distance(look.Hand, look.Socket));
                }
                // Up to 0.54, the chest's yaw, the angle of the body's X axis in the floor plane,
                // may not pass 12 degrees.
                if (progress <= 0.54f)
                {
                    var chest = Vector3.TransformNormal(Vector3.UnitX, look.Matrices.Body);
                    turn = MathF.Max(turn, MathF.Abs(MathF.Atan2(chest.Z, chest.X)));
                }
            }
            if (worst > 0.22f)
                return Fail($"at pitch {pitch:0.0} the arm's joint is {worst * 100f:0.0} cm off the body's shoulder socket (at progress {worstAt:0.00}): the arm is floated off its shoulder (22 cm at most)");
            if (worstAfter > 0.12f)
                return Fail($"at pitch {pitch:0.0} the arm's joint is {worstAfter * 100f:0.0} cm off the shoulder socket in the follow-through (at progress {worstAfterAt:0.00}): the arm is folded against the body, not reaching out of its shoulder (12 cm at most)");
            if (reach < 0.9f * arm)
                return Fail($"at pitch {pitch:0.0} the hand is only {reach * 100f:0.0} cm from the shoulder socket in the follow-through, {reach / arm * 100f:0} % of the arm's {arm * 100f:0} cm - the reach reads short (90 % at least)");
            if (turn > 12f * Degree)
                return Fail($"at pitch {pitch:0.0} the shoulders - and the head with them - are turned {turn / Degree:0.0} degrees off the aim: the face is not on the target (12 degrees at most)");
        }
        return true;
    }

    /// <summary>
    /// J9: the spear at rest must sit on the two-handed sword's shoulder carry. Aiming and throwing
    /// must move it off, and the end of the throw must bring it back exactly.
    /// </summary>
    private static bool TheSpearStillRestsOnTheShoulder()
    {
        // A neutral state: not aiming, no throw, facing 0, holding the kit's own archetype.
        static CharacterState Rest(Kit kit) =>
            new CharacterState(Vector3.Zero, 0f, 0f, 0f, 0f, false, 0f, SwingStyle.Stab, 0f, false, null, 0f, 0f, 0f,
                false, 0f, 0f, RidePose.None, 0f, 0f, default, 0f, 0f)
            { Held = kit.Item.Archetype, Sheath = Sheaths.SlotFor(kit.Item) };
        // Facing is 0 here, so the rotation LookAt applies is left out.
        static Vector3 Char(Vector3 world) => world / Metre;

        var spear = Spears()[0];
        var sword = KitOf("iron_arming_sword", Library.Find("iron_arming_sword"));
        var axe = KitOf("iron_felling_axe", Library.Find("iron_felling_axe"));
        // The spear's rest style must be the two-handed sword's.
        var rest = CharacterRig.RestStyleFor(spear.Item);
        if (rest != CharacterRig.HeldStyle.TwoHandSword)
            return Fail($"the stock spear's rest style is {rest}, not the sword family's shoulder carry");

        var carried = new Dictionary<string, (Look Look, CharacterRig.Pose Pose)>();
        // The spine's angle in the X-Y plane minus the right arm's pose angle, giving the weapon's
        // tilt relative to its arm.
        float Tilt(string id)
        {
            var (look, pose) = carried[id];
            var spine = look.Spine;
            return MathF.Atan2(spine.Y, spine.X) - pose.ArmRight;
        }

        foreach (var shown in new[] { spear, sword, axe })
        {
            // The axe has no point to check, so only its arm angle and tilt are tested.
            var pointed = shown != axe;
            var inHand = new CharacterRig.WeaponInHand(shown.Frame, shown.Scale, CharacterRig.RestStyleFor(shown.Item));
            var m = Rig.Matrices(Rest(shown), shown.Equipment, true, inHand);
            // The right arm must be within 0.02 of the tuned two-hand carry angle.
            var carryArm = CombatTuning.Current.TwoHandCarryArm;
            if (MathF.Abs(m.Pose.ArmRight - carryArm) > 0.02f)
                return Fail($"{shown.Id} at rest: the right arm is at {m.Pose.ArmRight:0.00}, the shoulder carry's {carryArm:0.00}");
            var weapon = m.Weapon!.Value;
            var butt = Char(Vector3.Transform(shown.Frame.LocalPivot, weapon) + m.WeaponOrigin);
            var tip = Char(Vector3.Transform(new Vector3(shown.Frame.LocalPivot.X, shown.Frame.FilledHigh.Y, shown.Frame.LocalPivot.Z), weapon) + m.WeaponOrigin);
            var shoulder = Char(Vector3.Transform(ModelLibrary.ShoulderRight, m.ArmRight) + m.Position);
            // Only the ends, the shoulder and the matrices are filled. The other Look fields are
            // left at their defaults.
            carried[shown.Id] = (new Look(butt, tip, default, default, shoulder, default, default, m, 0f), m.Pose);
            if (pointed)
            {
                // A pointed weapon's point must be at least 0.5 m behind the shoulder and 0.4 m
                // above it, with the butt ahead of the shoulder.
                if (tip.X > shoulder.X - 0.5f)
                    return Fail($"{shown.Id} at rest: the point is at x {tip.X:0.00} m, the shoulder at {shoulder.X:0.00} - not back over it");
                if (tip.Y < shoulder.Y + 0.4f)
                    return Fail($"{shown.Id} at rest: the point is only {tip.Y - shoulder.Y:0.00} m above the shoulder");
                if (butt.X < shoulder.X)
                    return Fail($"{shown.Id} at rest: the butt is behind the shoulder, the weapon is not carried by the fist at the front");
            }
        }
        // The spear and the two-handed sword must sit within 3 degrees of each other relative to
        // their arms.
        if (MathF.Abs(Tilt(spear.Id) - Tilt(sword.Id)) > 3 * Degree)
            return Fail($"the spear rests at {Tilt(spear.Id) / Degree:0.0} degrees to its arm, the two-handed sword at {Tilt(sword.Id) / Degree:0.0}");

        // All four poses use the rest style in the hand, so any difference comes from the state
        // alone.
        var onShoulder = Rig.Matrices(Rest(spear), spear.Equipment, true, new CharacterRig.WeaponInHand(spear.Frame, spear.Scale, rest));
        var aimingState = Rest(spear);
        aimingState.IsAiming = true;
        var aiming = Rig.Matrices(aimingState, spear.Equipment, true, new CharacterRig.WeaponInHand(spear.Frame, spear.Scale, rest));
        var throwingState = Rest(spear);
        throwingState.IsAiming = true;
        throwingState.ThrowProgress = 0.1f;
        var throwing = Rig.Matrices(throwingState, spear.Equipment, true, new CharacterRig.WeaponInHand(spear.Frame, spear.Scale, rest));
        var afterState = Rest(spear);
        afterState.ThrowProgress = 0f;
        afterState.IsAiming = false;
        var after = Rig.Matrices(afterState, spear.Equipment, true, new CharacterRig.WeaponInHand(spear.Frame, spear.Scale, rest));
        // Nullable matrix comparison is by value. Aiming and throwing must change the weapon
        // matrix, and the state after must match the rest pose in every compared matrix.
        if (aiming.Weapon == onShoulder.Weapon) return Fail("aiming the spear did not take it off the shoulder");
        if (throwing.Weapon == onShoulder.Weapon) return Fail("the throw did not take the spear off the shoulder");
        if (after.Weapon != onShoulder.Weapon || after.ArmRight != onShoulder.ArmRight || after.ArmLeft != onShoulder.ArmLeft || after.Body != onShoulder.Body)
            return Fail("the spear is not back on the shoulder, to the bit, when the aim and the throw are over");
        // The style names: at rest the shoulder carry, and the javelin hold when aiming or when
        // throwing.
        if (SceneRenderer.CarryStyleFor(spear.Item, false, false, false) != rest)
            return Fail("a spear at rest is not named the shoulder carry");
        if (SceneRenderer.CarryStyleFor(spear.Item, true, false, false) != CharacterRig.HeldStyle.SpearAim)
            return Fail("a spear at the aim is not named the javelin hold");
        if (SceneRenderer.CarryStyleFor(spear.Item, false, false, true) != CharacterRig.HeldStyle.SpearAim)
            return Fail("a spear in the throw is not named the javelin hold");
        Console.WriteLine($"    the stock spear at rest: arm {carried[spear.Id].Pose.ArmRight:0.00}, point {carried[spear.Id].Look.Tip.X:0.00} m back and {carried[spear.Id].Look.Tip.Y:0.00} m up, {Tilt(spear.Id) / Degree:0.0} degrees to its arm (the two-handed sword {Tilt(sword.Id) / Degree:0.0}, the felling axe {Tilt(axe.Id) / Degree:0.0})");
        return true;
    }

    /// <summary>Solid stone below a height, air from it up, all of it loaded.</summary>
    private sealed record FlatGround(int Top) : IVoxelSource
    {
        /// <summary>
        /// Air at or above Top and stone below, at any X and Z.
        /// </summary>
        public BlockType GetBlock(int wx, int wy, int wz) => wy >= Top ? BlockType.Air : BlockType.Stone;

        /// <summary>
        /// Every cell reports loaded, so the player never waits for terrain.
        /// </summary>
        public bool IsLoaded(int wx, int wy, int wz) => true;
    }
}
