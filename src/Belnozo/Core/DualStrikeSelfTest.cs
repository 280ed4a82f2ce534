/*
 * Runs eleven checks on the strikes of dual-wield pairs, each a bool method that Check counts and
 * Run totals. Most checks build a Yard, a fresh player and entity manager with its own sound sink,
 * and equip a pair that Kit.Pair makes from two tuned blades. They then drive the swing at a fixed
 * step, either blow by blow through HeldChain or frame by frame through Yard.Frame. HeldChain
 * records, for each blow, the slices the hit test sampled, the creatures the hit sounds landed on,
 * the health lost, the camera kicks, the dust and the whooshes. Each check compares these records
 * with values worked from the SwingSets tables and CombatTuning.Current, and stops at its first
 * mismatch through Say.
 */
using System.Numerics;
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// Checks of the dual-wield pairs' strikes, run from <see cref="Run"/>. Each blade strikes what IT reaches,
/// at ITS OWN blade's damage, effects and throw, and a blade the blow leaves out of its strikers strikes
/// nothing (Z1, Z2, Z3). The finisher's hit-stop, camera kick and dust come once a blow, with one whoosh
/// and twelve stamina a blow (Z4). The pair swings at the mean of its halves' own swing seconds (Z5). A blow
/// that runs out finishes each striking blade's slice, the frame rate never changes what a blow strikes,
/// and the left blade the hit test samples is the one the rig's pose carries (Z6). The air smash with a
/// pair (Z7), a re-tuned blade followed into its pairs (Z8), no wear (Z9), the player's own kin never
/// struck (Z10), and the Spinning Stab striking what is in front (Z11).
/// </summary>
/// <remarks>
/// FPS CONTRACT: everything here ticks at a fixed step - 60 Hz by default, and 30, 60 and 240 Hz where
/// the frame-rate independence is checked.
/// </remarks>
public static class DualStrikeSelfTest
{
    /// <summary>
    /// One step at 60 Hz. It is the default dt of Step, Frame and HeldChain, and Z7 turns its frame
    /// counts back into seconds with it.
    /// </summary>
    private const float Frame60 = 1f / 60f;

    /// <summary>
    /// The facing handed to every TickPlayerSwing call. AddAt puts yaw 0 along +X, so "dead ahead"
    /// in the placements and the swing's own ahead agree.
    /// </summary>
    private static readonly Vector3 Ahead = Vector3.UnitX;
    /// <summary>
    /// One stateless ground shared by every yard, since Ground holds no state of its own.
    /// </summary>
    private static readonly Ground Flat = new();

    /// <summary>
    /// Kits[0] is the daggers kit and Kits[1] the axes kit. Z3, Z5 and Z7 index the daggers by
    /// position and Z6 the axes, so reordering this array changes what those checks test.
    /// </summary>
    private static readonly Kit[] Kits =
    [
        new Kit("DualDaggers", SwingSet.DualDaggers, () => MicroBladeFixture.Sword(ForgeMaterial.Iron)),
        new Kit("DualAxes", SwingSet.DualAxes, () => MicroBladeFixture.Axe(ForgeMaterial.Iron)),
    ];

    /// <summary>
    /// Returns the number of failed checks; zero means every check passed. Every check runs even
    /// after an earlier one fails, because Check turns both a false result and an exception into a
    /// count of one.
    /// </summary>
    public static int Run()
    {
        var failed = 0;
        failed += Check("Z1 per blade: a blade out of the blow's strikers strikes nothing, an Off Jab strikes with the left alone, a creature ahead of a Spinning Stab / Twin Split is struck twice (once a blade) and knocked back ONCE, a creature the first blade kills is not struck by the second, nothing is struck twice by one blade, each strike carries its own blade's effects", Z1PerBlade);
        failed += Check("Z2 each strike deals its own blade's damage (plus the attributes' share at the pair's pace) times the blow's share M and throws by its own stagger; a chain of four lands five strikes; a pair of identical blades deals 5/4 of one blade's damage a second", Z2Damage);
        failed += Check("Z3 per-blade reach: a creature past the shorter blade's reach and inside the longer's is struck only by the longer blade's blows, whichever hand holds it", Z3Reach);
        failed += Check("Z4 the finisher's hit-stop, camera kick and dust come once a blow, on the first contact of either blade, however many creatures and blades; one whoosh a blow; twelve stamina a blow, both-blade blows included", Z4Feedback);
        failed += Check("Z5 pace: SwingSecondsFor(pair) is the mean of the halves' swing seconds (a pinned slow blade uncapped, an unpinned slow one capped, each on its own); the opener lasts exactly that, the rage divides after, the attributes' share is worked at it", Z5Pace);
        failed += Check("Z6 a blow that runs out finishes EACH striking blade's slice (a creature only the left blade's last stretch reaches is struck, once, never by a cut blow), the chain strikes at 30 and 60 fps what it strikes at 240, and the left blade the hit test samples is the one the rig's pose carries", Z6FinishAndFrames);
        failed += Check("Z7 the air smash with a pair: 24 stamina in all, radius 2.4 m, the pair's damage at the pair's pace, one impact a creature; the pair doors refuse for every phase of it; a kill is credited to the STRIKING blade's archetype", Z7Smash);
        failed += Check("Z8 Player.FollowAuthored reaches a pair's halves and refreshes the equipped pair: a blade the Gamemaker re-tuned in the Portal swings at its new pace inside its pair", Z8FollowAuthored);
        failed += Check("Z9 a pair's blows wear neither blade (melee wears nothing; E.5 - if it ever does, the striking blade), and a pair's stats hold no durability", Z9NoWear);
        failed += Check("Z10 the player's own kin are never struck by a pair (final tip, reviewer's finding 1): a ring of twelve allies round the player takes no strike and no damage from any blow of either pair's chain - the Spinning Stab's and the Twin Split's both blades included - while the same ring of foes IS struck in every blow, and an ally among foes costs none of them its strike", Z10KinAreNeverStruck);
        failed += Check("Z11 the Spinning Stab strikes what is IN FRONT (the Gamemaker's playtest, 2026-10-04): through the real hit test at 60 fps with a ring of twelve foes round the player, the dual daggers' finisher - one whole turn, then the stab - strikes the foe dead ahead with both blades, once each, and nothing more than 45 degrees off ahead; the turn is the wind-up, not a sweep", Z11SpinningStabStrikesAhead);
        Console.WriteLine(failed == 0 ? "All dual strike checks passed." : $"{failed} dual strike check(s) FAILED.");
        return failed;
    }

    /// <summary>
    /// Reports one check and returns 1 on failure, 0 on a pass. An exception inside the check
    /// counts as a failure, with its type and message printed, so one throwing check cannot stop
    /// the ones after it.
    /// </summary>
    private static int Check(string what, Func<bool> check)
    {
        bool passed;
        try
        {
            passed = check();
        }
        catch (Exception e)
        {
            Console.WriteLine($"  FAIL  {what} - threw {e.GetType().Name}: {e.Message}");
            return 1;
        }
        Console.WriteLine((passed ? "  pass  " : "  FAIL  ") + what);
        return passed ? 0 : 1;
    }

    /// <summary>
    /// Always returns false, so `return Say(...)` ends a check as failed with its reason indented
    /// under it. Reasons that begin "FLOOR:" report that the setup never reached the case being
    /// checked, so a pass could not have shown anything.
    /// </summary>
    private static bool Say(string why)
    {
        Console.WriteLine("    " + why);
        return false;
    }

    /// <summary>
    /// Read afresh on each use, so it always follows CombatTuning.Current.
    /// </summary>
    private static CombatConfig Tuning => CombatTuning.Current;

    /// <summary>
    /// Solid stone below Top and air from Top up. Yard places the player at y 64 and AddAround
    /// places creatures at y 64, so all of them stand on the surface.
    /// </summary>
    private sealed class Ground : IVoxelSource
    {
        public const float Top = 64f;
        /// <summary>
        /// wx and wz are ignored, so the ground is flat everywhere. IsLoaded answers true for any
        /// block, so no position ever counts as unloaded.
        /// </summary>
        public BlockType GetBlock(int wx, int wy, int wz) => wy < Top ? BlockType.Stone : BlockType.Air;
        public bool IsLoaded(int wx, int wy, int wz) => true;
    }

    /// <summary>
    /// Captures sound requests instead of playing them. Play and PlayAt go into Heard; Play records
    /// a zero position. PlayIn goes into Asked. HeldChain matches hit sounds in Heard to creatures
    /// by position, and counts "swing" requests in Asked as whooshes.
    /// </summary>
    private sealed class Sounds : ISoundSink
    {
        public readonly List<(string Name, Vector3 At)> Heard = new();
        public readonly List<(string Sound, float Seconds)> Asked = new();

        public void Play(string name, float volume = 1f, float pitch = 1f) => Heard.Add((name, Vector3.Zero));
        public void PlayAt(string name, Vector3 position, float volume = 1f, float pitch = 1f) => Heard.Add((name, position));
        public int PlayIn(string name, float seconds, float volume = 1f, float pitch = 1f)
        {
            Asked.Add((name, seconds));
            // The ticket is the running count of Asked, so tickets start at 1 and no two are
            // equal. Cancel ignores them.
            return Asked.Count;
        }
        public void Cancel(int ticket)
        {
        }
    }

    /// <summary>A bare world, one player and its entities (no blocks, no dummy).</summary>
    private sealed class Yard : IDisposable
    {
        /// <summary>
        /// A temporary folder unique to this yard, through its GUID, for the ItemDatabase. Dispose
        /// deletes it again.
        /// </summary>
        private readonly string _scratch = Path.Combine(Path.GetTempPath(), "belnozo_dualstrikes_" + Guid.NewGuid());
        private readonly ISoundSink _previousSink;

        public Sounds Sounds { get; } = new();
        public EntityManager Entities { get; }
        public Player Player { get; }
        /// <summary>
        /// Written by Frame. ImpactFrame is the Frames count at the first impact and EndFrame the
        /// first frame after it on which the smash phase is None. Both stay -1 until seen, and Z7
        /// reads their difference as the smash's recovery.
        /// </summary>
        public int ImpactFrame = -1;
        public int EndFrame = -1;
        public int Impacts;
        public int Frames;
        public SmashImpact? LastImpact;
        /// <summary>
        /// PressSpend is the stamina one Press cost. SmashSpend is what the smash cost on the frame
        /// its phase went from None to Gather. Z7 sums the two to get the full cost of the smash.
        /// </summary>
        public float PressSpend;
        public float SmashSpend;

        /// <summary>
        /// Sets the yard's Sounds as Sfx.Override, keeping the sink it replaces for Dispose to
        /// restore. This means yards must be disposed before a new one relies on the sink it set.
        /// Wild spawns are suppressed, so the only creatures present are the ones a check adds. The
        /// player stands at (200, 64, 200) with the given Damage attribute and weapon.
        /// </summary>
        public Yard(ItemDefinition? weapon, float? startHeightMetres = null, int damageAttribute = 0)
        {
            _previousSink = Sfx.Override;
            Sfx.Override = Sounds;
            Entities = new EntityManager(new VoxelWorld(null, 4242), new ItemDatabase(_scratch, true), 7)
            {
                SuppressWildSpawns = true,
            };
            Player = new Player { Position = new Vector3(200f, 64f, 200f) };
            Player.Attributes.Damage = damageAttribute;
            if (weapon != null) Player.Equipment.Equip(weapon);
            // Twenty idle frames run before any check starts. The optional lift comes after them:
            // startHeightMetres is turned into voxels and added to the ground height of 64.
            for (var i = 0; i < 20; i++) Step(Frame60);
            if (startHeightMetres is { } h) Player.TeleportTo(new Vector3(200f, 64f + WorldScale.ToVoxels(h), 200f));
        }

        /// <summary>
        /// Advances the player alone, with no movement and no buttons held. It does not run the
        /// swing's hit test; only TickPlayerSwing does that.
        /// </summary>
        public void Step(float dt = Frame60) => Player.Update(Flat, dt, Vector3.Zero, false, false, false, 0f);

        /// <summary>One fixed step: the player, the air smash, the held button and the swing.</summary>
        public void Frame(float dt, bool held)
        {
            // The order of steps matters. The player moves first. The air smash then ticks with
            // the button state. Any impact is resolved against the creatures before the attack is
            // retried and the swing is ticked, so a frame's impact and its swing contact come from
            // the same player state.
            Step(dt);
            var before = Player.Smash;
            var stamina = Player.Stamina;
            Player.TickAirSmash(dt, held, Flat);
            // Measures only the frame on which the phase changes from None to Gather, so
            // SmashSpend is the stamina the smash's start cost, apart from the cost of the press.
            if (before == SmashPhase.None && Player.Smash == SmashPhase.Gather) SmashSpend = stamina - Player.Stamina;
            if (Player.TakeSmashImpact() is { } impact)
            {
                Impacts++;
                LastImpact = impact;
                Entities.ResolveAirSmash(Player, impact);
            }
            if (held) Player.TryAttack();
            Entities.TickPlayerSwing(Player, Ahead);
            // Frames counts completed calls. For example, an impact on the 30th call makes
            // ImpactFrame 29, and a smash that ends on the 45th call makes EndFrame 44. That is 15
            // frames, which is 0.25 s at 60 Hz.
            if (Impacts > 0 && ImpactFrame < 0) ImpactFrame = Frames;
            if (ImpactFrame >= 0 && EndFrame < 0 && Player.Smash == SmashPhase.None) EndFrame = Frames;
            Frames++;
        }

        public void Press()
        {
            // The press is a single AttackPressed followed by one TryAttack. The stamina before
            // and after gives PressSpend. In Z7 this press, made while the player is in the air,
            // is what starts the smash.
            var stamina = Player.Stamina;
            Player.AttackPressed();
            Player.TryAttack();
            PressSpend = stamina - Player.Stamina;
        }

        /// <summary>The point a creature's gap is measured from - the player as a combat target.</summary>
        public Vector3 Centre => ((ICombatTarget)Player).Position;

        public void Dispose()
        {
            // Restores the sink this yard replaced. Failing to delete the folder because of an
            // IOException is ignored, so a locked file never fails a check.
            Sfx.Override = _previousSink;
            try
            {
                if (Directory.Exists(_scratch)) Directory.Delete(_scratch, recursive: true);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>A pair kit: its set and the blade both halves are made of.</summary>
    private sealed record Kit(string Name, SwingSet Set, Func<ItemDefinition> Blade)
    {
        /// <summary>
        /// Builds two fresh blades from Blade and tunes each one. The first argument to
        /// DualPairs.Make is taken as the right half and the second as the left. The default
        /// damages of 7 and 12 are what later checks use to tell the halves' strikes apart. Both
        /// speeds are pinned unless a check says otherwise.
        /// </summary>
        public ItemDefinition Pair(float rightDamage = 7f, float leftDamage = 12f, float? rightReach = null, float? leftReach = null,
            float? rightSpeed = null, float? leftSpeed = null, bool pinRight = true, bool pinLeft = true) =>
            DualPairs.Make(Tuned(Blade(), rightDamage, rightReach, rightSpeed, pinRight), Tuned(Blade(), leftDamage, leftReach, leftSpeed, pinLeft));
    }

    /// <summary>A blade's tuning - the pair's halves, told apart by it, pinned or not.</summary>
    private static ItemDefinition Tuned(ItemDefinition blade, float? damage = null, float? reach = null, float? speed = null, bool pinSpeed = true)
    {
        // Crit chance is set to zero on every tuned blade, so no strike can crit and the damage
        // sums the checks expect hold exactly.
        blade.SetStat(StatKind.CritChance, 0f);
        if (damage is { } d) blade.Override(StatKind.Damage, d);
        if (reach is { } r) blade.Override(StatKind.Reach, r);
        // Override pins a value, while SetStat only sets it. A speed passed with pinSpeed false
        // stays unpinned, and SecondsBlade then caps its swing seconds at MaxSwingDurationSeconds.
        // Blades are changed in place and returned.
        if (speed is { } s)
        {
            if (pinSpeed) blade.Override(StatKind.AttackSpeed, s);
            else blade.SetStat(StatKind.AttackSpeed, s);
        }
        return blade;
    }

    /// <summary>
    /// Blow numbers are shown from one. For example, table blow 0 of DualAxes prints as
    /// "DualAxes.1" followed by the blow's name.
    /// </summary>
    private static string Name(SwingSet set, int blow) => $"{set}.{blow + 1} {SwingContact.BlowName(set, blow)}";

    /// <summary>
    /// Length in the XZ plane, with height ignored. For example, (3, 5, 4) gives 5.
    /// </summary>
    private static float Horizontal(Vector3 v) => MathF.Sqrt(v.X * v.X + v.Z * v.Z);

    private static bool Near(float a, float b, float tolerance) => MathF.Abs(a - b) <= tolerance;

    /// <summary>
    /// The creature is a level 1 skeleton with a fixed Random(5), so every run places the same
    /// creature. The health scale of 400 lets it survive a whole chain, and 0.05 makes it one that
    /// a single strike kills. Allies are also marked Summoned.
    /// </summary>
    private static Mob AddDummy(EntityManager entities, Vector3 feet, float healthScale = 400f, bool ally = false)
    {
        var dummy = new Mob(MobKind.Skeleton, feet, 1, new Random(5), (healthScale, 1f, 1f)) { Ally = ally, Summoned = ally };
        entities.AddMobForChecks(dummy);
        return dummy;
    }

    /// <summary>A creature <paramref name="gap"/> out from the player's edge, at a yaw from ahead.</summary>
    private static Mob AddAt(Yard yard, float gap, float yaw = 0f, float healthScale = 400f, bool ally = false)
    {
        var centre = yard.Centre;
        var reach = gap + MobKind.Skeleton.Width * 0.5f;
        return AddDummy(yard.Entities,
            new Vector3(centre.X + MathF.Cos(yaw) * reach, yard.Player.Position.Y, centre.Z - MathF.Sin(yaw) * reach),
            healthScale, ally);
    }

    /// <summary>One blow's evidence: its identity, the creatures placed for it and what it did to them.</summary>
    private sealed class Blow
    {
        /// <summary>
        /// Set, Table, Index and Finisher are read from the player the moment the blow begins.
        /// Table is the blow's row in the set's table and Index its place in the chain; damage and
        /// knock are looked up by Index.
        /// </summary>
        public SwingSet Set;
        public int Table, Index;
        public bool Finisher;
        public float Seconds;
        public float Spend;
        /// <summary>
        /// Dummies[i] and Health0[i] line up, and every index in Hits refers into Dummies.
        /// </summary>
        public Mob[] Dummies = [];
        public float[] Health0 = [];
        public readonly List<float> Progress = [];
        public readonly List<int> Hits = [];               // who (index into Dummies) was told they were hit
        public readonly List<(Vector3 At, float Strength)> Kicks = [];
        public int Particles;
        /// <summary>
        /// RightFrames and LeftFrames count the frames on which each blade's slice was tested.
        /// FinishRight and FinishLeft count the finish slices tested after a blow ran out.
        /// </summary>
        public int RightFrames, LeftFrames, FinishRight, FinishLeft;
        public int Whooshes;

        public int HitsOn(int dummy) => Hits.Count(h => h == dummy);
        /// <summary>
        /// Health lost by one creature since its blow began. Creature 0 is the default, since most
        /// placements put just one creature there.
        /// </summary>
        public float Damage(int dummy = 0) => Health0[dummy] - Dummies[dummy].Health;
        /// <summary>What the blow dealt to all its creatures.</summary>
        public float Dealt => Dummies.Select((d, i) => Health0[i] - d.Health).Sum();
        /// <summary>
        /// Counts the neighbouring pairs of progress samples that are equal, which are the frames
        /// the swing clock stood still. For example, [0.1, 0.2, 0.2, 0.2, 0.3] gives 2.
        /// </summary>
        public int FrozenFrames => Progress.Zip(Progress.Skip(1), (a, b) => b == a).Count(same => same);
    }

    /// <summary>A held chain at a FIXED dt: the held button re-arms each frame until <c>blows</c> blows
    /// have been called, and the last blow runs out on its own. Each blow's creatures are placed by
    /// <c>place</c> the moment the blow begins.</summary>
    private static List<Blow> HeldChain(Yard yard, int blows, Func<Yard, int, Mob[]> place, float dt = Frame60)
    {
        var player = yard.Player;
        var sounds = yard.Sounds;
        var records = new List<Blow>();
        var asks = new List<int>();
        Blow? current = null;
        var heard = sounds.Heard.Count;
        yard.Entities.SlamLanded += (at, strength) => current?.Kicks.Add((at, strength));

        void Record(int askedBefore, float spend)
        {
            // A new record snapshots the blow the player has just started. ClearMobs then removes
            // the last blow's creatures, so each blow is tested only against those that place adds
            // for it. place receives the blow's number from zero.
            current = new Blow { Set = player.SwingSet, Table = player.SwingBlow, Index = player.SwingChainIndex, Finisher = player.SwingIsFinisher, Seconds = player.SwingDuration, Spend = spend };
            yard.Entities.ClearMobs();
            var dummies = place(yard, records.Count);
            current.Dummies = dummies;
            current.Health0 = dummies.Select(d => d.Health).ToArray();
            current.Progress.Add(player.SwingProgress);
            records.Add(current);
            // The number of sound requests before this blow's press. The whoosh count at the end
            // slices Asked between one blow's mark and the next.
            asks.Add(askedBefore);
        }

        void Tallies(int particlesBefore)
        {
            var e = yard.Entities;
            // Only the particles added since particlesBefore count, so dust from earlier frames is
            // never charged to this blow.
            current!.Particles += e.Particles.Count - particlesBefore;
            var slice = e.LastSlice;
            if (slice.Tested) current.RightFrames++;
            slice = e.LastSliceLeft;
            if (slice.Tested) current.LeftFrames++;
            slice = e.LastFinish;
            if (slice.Tested) current.FinishRight++;
            slice = e.LastFinishLeft;
            if (slice.Tested) current.FinishLeft++;
            // Moves the heard cursor across every new sound. A hit sound is given to the creature
            // standing within 1e-3 of its position. If no creature stands there, FindIndex returns
            // -1, which still adds to Hits.Count but to no creature's HitsOn.
            while (heard < sounds.Heard.Count)
            {
                (string name, Vector3 at) = sounds.Heard[heard];
                if (name is "hit_flesh" or "hit_crit")
                {
                    var who = Array.FindIndex(current.Dummies, d => Vector3.Distance(d.Position, at) < 1e-3f);
                    current.Hits.Add(who);
                }
                heard++;
            }
        }

        // The first blow is pressed here and ticked once at once. That way the hit test looks at
        // the blow's opening frame before any time has passed.
        var askedBefore = sounds.Asked.Count;
        var stamina = player.Stamina;
        player.AttackPressed();
        if (!player.TryAttack()) throw new InvalidOperationException("the swing was refused");
        Record(askedBefore, stamina - player.Stamina);
        var particlesBefore = yard.Entities.Particles.Count;
        yard.Entities.TickPlayerSwing(player, Ahead);
        Tallies(particlesBefore);
        // Each frame runs in a set order. The progress of the swing is read, the player is
        // updated, then the stamina and sound marks are taken, so a new blow's cost and whoosh are
        // measured from this point.
        for (var frame = 0; frame < 20000; frame++)
        {
            var id = player.SwingId;
            particlesBefore = yard.Entities.Particles.Count;
            player.Update(Flat, dt, Vector3.Zero, false, false, false, 0f);
            askedBefore = sounds.Asked.Count;
            stamina = player.Stamina;
            // While fewer blows have started than were asked for, the button is re-armed every
            // frame. After that it is left alone, so the last blow runs out on its own.
            if (records.Count < blows)
            {
                player.TryAttack();
            }
            else if (!player.IsSwinging)
            {
                // The blow's last window test, on the frame it runs out.
                yard.Entities.TickPlayerSwing(player, Ahead);
                Tallies(particlesBefore);
                break;
            }
            yard.Entities.TickPlayerSwing(player, Ahead);
            Tallies(particlesBefore);
            // A changed SwingId means a blow began this frame. This frame's tallies were already
            // added to the blow before it, and the new blow's creatures are placed only after this
            // frame's tick.
            if (player.SwingId != id) Record(askedBefore, stamina - player.Stamina);
            else current!.Progress.Add(player.SwingProgress);
        }
        for (var i = 0; i < records.Count; i++)
        {
            // The last blow's range runs to the end of Asked, so requests made after the chain's
            // last press still count toward it.
            var to = i + 1 < asks.Count ? asks[i + 1] : sounds.Asked.Count;
            records[i].Whooshes = sounds.Asked.Skip(asks[i]).Take(to - asks[i]).Count(a => a.Sound == "swing");
        }
        return records;
    }

    /// <summary>A creature 0.5 m out, dead ahead - each blow of a held chain is called for HERE.</summary>
    private static Mob[] OneAhead(Yard yard, int blow) => [AddAt(yard, Metres(0.5f), 0f)];

    /// <summary>Metres put into voxels - the units the world and the creatures deal in.</summary>
    private static float Metres(float metres) => WorldScale.ToVoxels(metres);

    /// <summary>One blade's strike of one blow at the blow's M - the pool the pair's totals sit in.</summary>
    private static float Strike(Player player, ItemDefinition pair, ItemDefinition blade, SwingSet set, int index) =>
        (player.Equipment.StatsFor(blade)[StatKind.Damage] + player.AttributeDamagePerHit(pair)) *
        SwingSets.Damage(set, index, Tuning);

    // ----- Z1 PER BLADE -----

    private static bool Z1PerBlade()
    {
        // Walks the kits in reverse, so the axes run first and the idle-axe case comes before the
        // shared cases.
        var tuning = CombatTuning.Current;
        var findings = new List<string>();
        foreach (var kit in Kits.Reverse())
        {
            var chainLength = SwingSets.ChainLength(kit.Set, tuning);
            if (kit.Set == SwingSet.DualAxes)
            {
                // The first two axe blows strike with one axe each: the idle axe's cocked path strikes nothing.
                using var one = new Yard(kit.Pair(
                    rightDamage: 7f, leftDamage: 12f, pinRight: true, pinLeft: true));
                // Each of the two axe blows gets two creatures 0.6 m out. Index 0 stands at +1 rad
                // and index 1 at -1 rad. Blow one sweeps only the right axe and blow two only the
                // left, so each creature is owed one strike in just one of the blows.
                var swings = HeldChain(one, 2, (y, _) => [AddAt(y, Metres(0.6f), 1f), AddAt(y, Metres(0.6f), -1f)]);
                var (first, second) = (swings[0], swings[1]);
                if (first.Table != 0 || second.Table != 1)
                    return Say($"FLOOR: {kit.Name}: the chain's first two blows were table blows {first.Table} and {second.Table}");
                if (first.HitsOn(1) != 1)
                    return Say($"FLOOR: {Name(first.Set, 0)}: the creature on the right (-1.0 rad), in the right axe's own sweep, was struck {first.HitsOn(1)} times, not once");
                if (first.HitsOn(0) != 0)
                    return Say($"{Name(first.Set, 0)}: the creature on the left (+1.0 rad), where only the idle LEFT axe is cocked, was struck {first.HitsOn(0)} time(s) - a blade that does not strike in the blow struck");
                if (second.HitsOn(0) != 1)
                    return Say($"FLOOR: {Name(second.Set, 1)}: the creature on the left (+1.0 rad), in the left axe's own sweep, was struck {second.HitsOn(0)} times, not once");
                if (second.HitsOn(1) != 0)
                    return Say($"{Name(second.Set, 1)}: the creature on the right (-1.0 rad), where only the idle RIGHT axe is cocked, was struck {second.HitsOn(1)} time(s) - a blade that does not strike in the blow struck");
                findings.Add($"{kit.Name}: the idle axe's cocked path struck nothing");
            }

            var pair = kit.Pair(rightDamage: 7f, leftDamage: 12f, pinRight: true, pinLeft: true);
            var (right, left) = DualPairs.Halves(pair);
            using (var yard = new Yard(pair))
            {
                // One creature dead ahead for each blow. Each blow is then checked against the
                // table: hits equal to StrikesOf's blade count, no strike on anything else, and a
                // sampled slice for just the blades the table names.
                var blows = HeldChain(yard, chainLength, OneAhead);
                if (blows.Count != chainLength)
                    return Say($"FLOOR: {kit.Name}: the held chain threw {blows.Count} blows, not {chainLength}");
                foreach (var record in blows)
                {
                    var name = Name(record.Set, record.Table);
                    var strikes = SwingSets.StrikesOf(record.Set, record.Table);
                    var struck = SwingSets.StrikeCount(record.Set, record.Table);
                    if (record.Set != kit.Set) return Say($"FLOOR: {kit.Name}: swings {record.Set}, not {kit.Set}");
                    if (record.HitsOn(0) != struck)
                        return Say($"{name} ({strikes}): the creature dead ahead was struck {record.HitsOn(0)} times, {struck} strike(s) are owed - once by each blade that strikes in the blow");
                    if (record.Hits.Count != struck)
                        return Say($"{name}: {record.Hits.Count} strikes were made in all, {struck} are owed");
                    // The SAMPLES: a blade strikes exactly when the table says it does. A blade the table
                    // leaves out is never swung, so its sample must stay empty.
                    var wantsRight = (strikes & BladeStrikes.Right) != 0;
                    var wantsLeft = (strikes & BladeStrikes.Left) != 0;
                    if (wantsRight && record.RightFrames == 0) return Say($"{name}: the right blade strikes in this blow and the hit test never looked with it");
                    if (!wantsRight && record.RightFrames != 0) return Say($"{name}: the right blade does not strike in this blow and the hit test looked with it on {record.RightFrames} frames");
                    if (wantsLeft && record.LeftFrames == 0) return Say($"{name}: the left blade strikes in this blow and the hit test never looked with it");
                    if (!wantsLeft && record.LeftFrames != 0) return Say($"{name}: the left blade does not strike in this blow and the hit test looked with it on {record.LeftFrames} frames");
                    // The strikes are the blades' own, each blade's own damage at the blow's M.
                    var multiplier = SwingSets.Damage(record.Set, record.Index, tuning);
                    // The expected damage adds one Strike for each blade the table names. For
                    // example, if the right blade's damage with its share is 7.5 and M is 1.2, a
                    // right-only blow owes 9.0.
                    var expected = (wantsRight ? Strike(yard.Player, pair, right, record.Set, record.Index) : 0f) +
                                   (wantsLeft ? Strike(yard.Player, pair, left, record.Set, record.Index) : 0f);
                    // The tolerance is 0.3 % plus 0.003. For example, an expected 10 allows 9.967
                    // to 10.033.
                    if (!Near(record.Damage(), expected, 0.003f * expected + 0.003f))
                        return Say($"{name} ({strikes}): the creature took {record.Damage():0.000}, the blades' own strikes at M {multiplier:0.000} come to {expected:0.000}");
                }
            }

            // The finisher strikes with both blades, and the creature both carry is thrown ONCE, by the
            // blow's own knockback.
            var knocked = kit.Pair(rightDamage: 7f, leftDamage: 12f, pinRight: true, pinLeft: true);
            // Both halves come from the same kit blade, so they share a StaggerPower, and the
            // right half's stagger stands for the blow's single throw.
            var knockRight = DualPairs.Halves(knocked).Item1;
            using (var yard = new Yard(knocked))
            {
                var blows = HeldChain(yard, chainLength, OneAhead);
                var last = blows[^1];
                if (SwingSets.StrikesOf(last.Set, last.Table) != BladeStrikes.Both)
                    return Say($"FLOOR: {kit.Name}: the finisher is not a both-blades blow");
                if (last.HitsOn(0) != 2)
                    return Say($"FLOOR: {Name(last.Set, last.Table)}: the creature ahead was struck {last.HitsOn(0)} times, once a blade is two");
                var k = SwingSets.Knock(last.Set, last.Index, tuning);
                var shove = (tuning.KnockbackBackBlocks + yard.Player.Equipment.StatsFor(knockRight)[StatKind.StaggerPower] * tuning.StaggerKnockbackBlocks) * k;
                // A reference skeleton at the struck creature's feet takes one hit of 1 damage
                // with the blow's own shove along +X. The creature both blades struck must leave
                // at that reference's horizontal and vertical speed, within 1 %; a second shove
                // would have added to it.
                var reference = AddDummy(yard.Entities, last.Dummies[0].Feet);
                reference.ApplyDamage(1f, Vector3.UnitX * shove, yard.Player);
                var thrown = last.Dummies[0].Velocity;
                if (Horizontal(reference.Velocity) <= 0f)
                    return Say($"FLOOR: {kit.Name}: the reference creature was not thrown");
                if (!Near(Horizontal(thrown), Horizontal(reference.Velocity), 0.01f * Horizontal(reference.Velocity)))
                    return Say($"{Name(last.Set, last.Table)}: the creature struck by both blades left at {Horizontal(thrown):0.000} sideways, the blow's own throw (K {k:0.00}) is {Horizontal(reference.Velocity):0.000} - it was thrown {Horizontal(thrown) / Horizontal(reference.Velocity):0.00} x the blow's knockback");
                if (!Near(thrown.Y, reference.Velocity.Y, 0.01f * MathF.Abs(reference.Velocity.Y) + 0.0001f))
                    return Say($"{Name(last.Set, last.Table)}: the creature struck by both blades was launched at {thrown.Y:0.000}, the blow's own launch is {reference.Velocity.Y:0.000}");
                findings.Add($"{kit.Name}: {Name(last.Set, last.Table)} struck twice and threw once ({Horizontal(thrown):0.00} of {Horizontal(reference.Velocity):0.00} sideways)");
            }

            // A creature the first blade kills is not struck by the second.
            using (var yard = new Yard(kit.Pair(rightDamage: 7f, leftDamage: 12f, pinRight: true, pinLeft: true)))
            {
                // A frail creature, at health scale 0.05, is placed for every blow. Only the
                // finisher is examined: its first blade kills, and one hit sound with a sampled
                // left slice shows the second blade looked and skipped the dead.
                var blows = HeldChain(yard, chainLength, (y, _) => [AddAt(y, Metres(0.5f), 0f, 0.05f)]);
                var last = blows[^1];
                if (last.Dummies[0].IsAlive)
                    return Say($"FLOOR: {kit.Name}: the frail creature survived the chain");
                if (last.HitsOn(0) != 1)
                    return Say($"{Name(last.Set, last.Table)}: a creature the first blade killed was struck {last.HitsOn(0)} times - the second blade struck the dead");
                if (last.LeftFrames == 0)
                    return Say($"FLOOR: {kit.Name}: the left blade never looked, so skipping the dead proves nothing");
                findings.Add($"{kit.Name}: the first blade's kill was struck once");
            }

            // A ring of twelve: no creature is struck more often than the blow has blades.
            using (var yard = new Yard(kit.Pair(rightDamage: 7f, leftDamage: 12f, pinRight: true, pinLeft: true)))
            {
                // Twelve creatures 0.5 m out, 30° apart. For each blow, no creature may be struck
                // more times than the blow has blades, and the ring must be struck at least once.
                foreach (var record in HeldChain(yard, chainLength, (y, _) => [.. Enumerable.Range(0, 12).Select(i => AddAt(y, Metres(0.5f), i * MathF.PI * 2 / 12))]))
                {
                    var most = Enumerable.Range(0, 12).Max(record.HitsOn);
                    var blades = SwingSets.StrikeCount(record.Set, record.Table);
                    if (most > blades)
                        return Say($"{Name(record.Set, record.Table)}: a creature in the ring was struck {most} times by a blow of {blades} blade(s)");
                    if (record.Hits.Count == 0)
                        return Say($"FLOOR: {Name(record.Set, record.Table)}: the ring was not struck at all");
                }
            }

            // Each strike carries its own blade's effects: poison on the right, burning on the left.
            var poisoned = Tuned(kit.Blade(), 7f);
            // The effects are put on the blades alone, and the pair must carry none of its own. A
            // poisoned or burning creature can then only have got it from the matching blade's
            // strike.
            poisoned.Effects.Add(EffectRegistry.CreateDefault(EffectRegistry.Find("poison")));
            var burning = Tuned(kit.Blade(), 12f);
            burning.Effects.Add(EffectRegistry.CreateDefault(EffectRegistry.Find("burn")));
            var effected = DualPairs.Make(poisoned, burning);
            if (effected.Effects.Count != 0)
                return Say($"FLOOR: {kit.Name}: the pair carries {effected.Effects.Count} effects of its own");
            using (var yard = new Yard(effected))
            {
                foreach (var record in HeldChain(yard, chainLength, OneAhead))
                {
                    var strikes = SwingSets.StrikesOf(record.Set, record.Table);
                    var dummy = record.Dummies[0];
                    var isPoisoned = dummy.HasStatus(StatusKind.Poisoned);
                    var isBurning = dummy.HasStatus(StatusKind.Burning);
                    var byRight = (strikes & BladeStrikes.Right) != 0;
                    var byLeft = (strikes & BladeStrikes.Left) != 0;
                    if (isPoisoned != byRight || isBurning != byLeft)
                        return Say($"{kit.Name} {Name(record.Set, record.Table)} ({strikes}): the creature is {(isPoisoned ? "poisoned" : "not poisoned")} and {(isBurning ? "burning" : "not burning")}, the right blade's poison {(byRight ? "was" : "was not")} and the left blade's burn {(byLeft ? "was" : "was not")} in the blow");
                }
                findings.Add($"{kit.Name}: poison by the right blade's strikes, burning by the left's");
            }
        }
        Console.WriteLine("    " + string.Join("; ", findings));
        return true;
    }

    // ----- Z2 DAMAGE, PER BLADE -----

    private static bool Z2Damage()
    {
        var tuning = CombatTuning.Current;
        var findings = new List<string>();
        foreach (var kit in Kits)
        {
            var length = SwingSets.ChainLength(kit.Set, tuning);
            // Speeds of 0.9 and 3 make the pair's pace differ from both halves' own. With Damage
            // at 10, the attribute share worked at the pair's pace differs from each blade's,
            // which the next check requires.
            var pair = kit.Pair(rightDamage: 7f, leftDamage: 12f, rightSpeed: 0.9f, leftSpeed: 3f);
            var (right, left) = DualPairs.Halves(pair);
            using (var yard = new Yard(pair, damageAttribute: 10))
            {
                var player = yard.Player;
                var attRight = player.AttributeDamagePerHit(pair);
                var attRightBlade = player.AttributeDamagePerHit(right);
                var attLeftBlade = player.AttributeDamagePerHit(left);
                if (attRight <= 0f || Near(attRight, attRightBlade, 0.01f) || Near(attRight, attLeftBlade, 0.01f))
                    return Say($"FLOOR: {kit.Name}: the pair's share {attRight:0.000} is not told apart from the right blade's {attRightBlade:0.000} and the left's {attLeftBlade:0.000}");
                var blows = HeldChain(yard, length, OneAhead);
                var struck = 0;
                foreach (var record in blows)
                {
                    var strikes = SwingSets.StrikesOf(record.Set, record.Table);
                    var multiplier = SwingSets.Damage(record.Set, record.Index, tuning);
                    var expected = 0f;
                    // Both blades add the pair's share and not their own. For example, with a
                    // share of 2 and M of 1.5, a both-blade blow owes (7 + 2) × 1.5 + (12 + 2) ×
                    // 1.5 = 34.5.
                    if ((strikes & BladeStrikes.Right) != 0) { expected += (7f + attRight) * multiplier; struck++; }
                    if ((strikes & BladeStrikes.Left) != 0) { expected += (12f + attRight) * multiplier; struck++; }
                    if (!Near(record.Dealt, expected, 0.003f * expected + 0.003f))
                        return Say($"{Name(record.Set, record.Table)} ({strikes}): dealt {record.Dealt:0.000}, the strikes' own are {expected:0.000} (7 / 12 plus the pair's share {attRight:0.000}, x M {multiplier:0.000})");
                }
                // By the table, the chain's blows name five strikes in all. That number must hold
                // before the five landed strikes on the next line mean anything.
                if (struck != 5) return Say($"FLOOR: {kit.Name}: the chain's blows strike {struck} times by the table, five are owed");
                var blowsTotal = blows.Sum(b => b.Hits.Count);
                if (blowsTotal != 5) return Say($"{kit.Name}: a chain of {length} blows landed {blowsTotal} strikes, five are owed (4 blows, one of them with both blades)");
                findings.Add($"{kit.Name}: 5 strikes of 7 / 12 plus {attRight:0.00} each at the pair's pace");
            }

            // THE CAP, per second: a pair of identical blades deals 5/4 of one blade's damage a second.
            var same = kit.Pair(rightDamage: 7f, leftDamage: 7f, rightSpeed: 2f, leftSpeed: 2f);
            // Both halves are the same, so the right half serves as the single blade for the
            // one-blade yard.
            var half = DualPairs.Halves(same).Item1;
            using (var yard = new Yard(same, damageAttribute: 10))
            {
                var blows = HeldChain(yard, length, OneAhead);
                // Damage a second is the total dealt over the chain divided by the total seconds
                // of its blows. It is compared with one blade's single-blow damage divided by that
                // blow's seconds.
                var dealtByPair = blows.Sum(b => b.Dealt) / blows.Sum(b => b.Seconds);
                using (var single = new Yard(half, damageAttribute: 10))
                {
                    single.Press();
                    var duration = single.Player.SwingDuration;
                    var perSecondOne = (single.Player.Equipment.StatsFor(half)[StatKind.Damage] + single.Player.AttributeDamagePerHit(half)) / duration;
                    // A blow on the seconds floor has its pace lifted, and 5/4 no longer holds exactly.
                    if (blows.Any(b => b.Seconds <= tuning.MinBlowSeconds + 0.0001f))
                        return Say($"FLOOR: {kit.Name}: a blow of the chain sits on the {tuning.MinBlowSeconds:0.00} s floor, which lifts its pace and makes 5/4 inexact");
                    var factor = dealtByPair / perSecondOne;
                    if (!Near(factor, 1.25f, 0.006f))
                        return Say($"{kit.Name}: the pair deals {dealtByPair:0.00} a second, one blade {perSecondOne:0.00}: {factor:0.0000} x, 5/4 is owed");
                    findings.Add($"{kit.Name} {factor:0.0000} x one blade a second");
                }
            }

            // THE THROW, per blade: every creature a blow threw was thrown by the blade that struck it.
            var soft = Tuned(kit.Blade(), 7f);
            soft.Override(StatKind.StaggerPower, 0f);
            var heavy = Tuned(kit.Blade(), 12f);
            heavy.Override(StatKind.StaggerPower, 60f);
            var hard = DualPairs.Make(soft, heavy);
            using (var yard = new Yard(hard))
            {
                var blows = HeldChain(yard, length, OneAhead);
                var thrown = 0;
                foreach (var record in blows)
                {
                    var strikes = SwingSets.StrikesOf(record.Set, record.Table);
                    var blade = (strikes & BladeStrikes.Right) != 0 ? soft : heavy;
                    var k = SwingSets.Knock(record.Set, record.Index, tuning);
                    var shove = (tuning.KnockbackBackBlocks + yard.Player.Equipment.StatsFor(blade)[StatKind.StaggerPower] * tuning.StaggerKnockbackBlocks) * k;
                    // A fresh reference skeleton takes the one shove that the chosen blade's
                    // stagger and the blow's K give. The struck creature's horizontal speed must
                    // match it within 1 %.
                    var reference = AddDummy(yard.Entities, record.Dummies[0].Feet);
                    reference.ApplyDamage(1f, Vector3.UnitX * shove, yard.Player);
                    var seen = Horizontal(record.Dummies[0].Velocity);
                    var owed = Horizontal(reference.Velocity);
                    if (owed <= 0f)
                        return Say($"FLOOR: {kit.Name}: the reference creature was not thrown");
                    if (!Near(seen, owed, 0.01f * owed))
                        return Say($"{kit.Name} {Name(record.Set, record.Table)} ({strikes}): the creature was thrown {seen:0.000}, the striking blade's stagger {yard.Player.Equipment.StatsFor(blade)[StatKind.StaggerPower]:0} and the blow's K {k:0.00} make it {owed:0.000}");
                    thrown++;
                }
                findings.Add($"{kit.Name}: {thrown} throws by the striking blade's own stagger");
            }
        }
        Console.WriteLine("    " + string.Join("; ", findings));
        return true;
    }

    // ----- Z3 PER-BLADE REACH -----

    /// <summary>A creature inside one blade's reach and outside the other's is struck only by that blade's blows.</summary>
    private static bool Z3Reach()
    {
        var tuning = CombatTuning.Current;
        var findings = new List<string>();
        foreach (var kit in Kits)
        {
            foreach (var longRight in new[] { false, true })
            {
                // One half reaches 2.6 m and the other 1.6 m. The creature 2.1 m from the player's
                // edge lies between the two, so only the long blade's blows are owed a strike on
                // it.
                var pair = kit.Pair(
                    rightDamage: 7f, leftDamage: 12f,
                    rightReach: longRight ? 2.6f : 1.6f, leftReach: longRight ? 1.6f : 2.6f);
                using var yard = new Yard(pair);
                var length = SwingSets.ChainLength(kit.Set, tuning);
                var blows = HeldChain(yard, length, (y, _) => [AddAt(y, Metres(2.1f))]);
                var name = longRight ? "right" : "left";
                var struck = 0;
                foreach (var record in blows)
                {
                    var strikes = SwingSets.StrikesOf(record.Set, record.Table);
                    // The strike is owed exactly when the blow's table names the long blade. For
                    // example, with the long blade on the left, a right-only blow owes 0.
                    var isOwed = (strikes & (longRight ? BladeStrikes.Right : BladeStrikes.Left)) != 0 ? 1 : 0;
                    if (record.HitsOn(0) != isOwed)
                        return Say($"{kit.Name} (the {name} blade 2.6 m, the other 1.6 m) {Name(record.Set, record.Table)} ({strikes}): the creature 2.1 m out was struck {record.HitsOn(0)} times, {isOwed} owed - each blade reaches as far as its OWN reach");
                    struck += record.HitsOn(0);
                }
                if (struck == 0) return Say($"FLOOR: {kit.Name}: the long blade never struck the creature past the short one's reach");
                findings.Add($"{kit.Name} long {name}: {struck} strike(s) by the long blade alone");
            }
        }
        // The counter-floor: a creature inside both reaches is struck by both blades of the Spinning Stab.
        using (var yard = new Yard(Kits[0].Pair(
                   rightDamage: 7f, leftDamage: 12f, rightReach: 1.6f, leftReach: 2.6f)))
        {
            // Four blows of the daggers kit. The last of them, the Spinning Stab, must strike
            // twice a creature 0.5 m out, which lies inside both reaches.
            var blows = HeldChain(yard, 4, (y, _) => [AddAt(y, Metres(0.5f))]);
            if (blows[^1].HitsOn(0) != 2)
                return Say($"the Spinning Stab struck a creature inside both reaches {blows[^1].HitsOn(0)} times, twice owed");
        }
        Console.WriteLine("    " + string.Join("; ", findings));
        return true;
    }

    // ----- Z4 FEEDBACK ONCE PER BLOW -----

    private static bool Z4Feedback()
    {
        var tuning = CombatTuning.Current;
        var findings = new List<string>();
        foreach (var kit in Kits)
        {
            var length = SwingSets.ChainLength(kit.Set, tuning);
            // Reaches of 1.6 and 2.6 let the first run set a baseline. A creature 2.1 m out is
            // placed only for the finisher, so only the left blade reaches it, and its one strike
            // gives one landing's kick, dust and stopped frames.
            var pair = kit.Pair(
                rightDamage: 7f, leftDamage: 12f, rightReach: 1.6f, leftReach: 2.6f);
            Blow finisher;
            using (var yard = new Yard(pair))
            {
                // Earlier blows get no creatures, so nothing except the finisher's single strike
                // can add a kick or dust.
                var blows = HeldChain(yard, length, (y, i) => i == length - 1 ? [AddAt(y, Metres(2.1f))] : []);
                finisher = blows[^1];
                if (finisher.Hits.Count != 1) return Say($"FLOOR: {kit.Name}: the baseline finisher struck {finisher.Hits.Count} times, one blade's one strike was to be shown");
                if (finisher.Kicks.Count != 1 || finisher.Particles <= 0 || finisher.FrozenFrames <= 0)
                    return Say($"FLOOR: {kit.Name}: the baseline finisher was not felt (kicks {finisher.Kicks.Count}, dust {finisher.Particles}, stop {finisher.FrozenFrames} frames)");
            }
            using (var yard = new Yard(pair))
            {
                var blows = HeldChain(yard, length, OneAhead);
                var last = blows[^1];
                // With the creature 0.5 m out, both blades strike in the finisher. The kick, dust
                // and frozen frames must still equal the one-strike baseline.
                if (last.Hits.Count != 2) return Say($"FLOOR: {kit.Name}: the finisher struck {last.Hits.Count} times, two were to be shown");
                if (last.Kicks.Count != 1)
                    return Say($"{kit.Name} {Name(last.Set, last.Table)}: both blades struck and the camera kicked {last.Kicks.Count} times - once a blow");
                if (last.Particles != finisher.Particles)
                    return Say($"{kit.Name} {Name(last.Set, last.Table)}: both blades struck and {last.Particles} specks of dust flew, a blow's one landing is {finisher.Particles}");
                if (last.FrozenFrames != finisher.FrozenFrames)
                    return Say($"{kit.Name} {Name(last.Set, last.Table)}: the swing's clock stood still {last.FrozenFrames} frames, a blow's one landing stops it {finisher.FrozenFrames}");
                if (!Near(last.Kicks[0].Strength, tuning.FinisherCameraKick, 1e-6f))
                    return Say($"{kit.Name}: the kick was {last.Kicks[0].Strength:0.0000}, the dial says {tuning.FinisherCameraKick:0.0000}");
                // Blows before the finisher must raise no kick and no dust even though they
                // strike.
                foreach (var record in blows.Take(length - 1))
                {
                    if (record.Kicks.Count != 0 || record.Particles != 0)
                        return Say($"{kit.Name} {Name(record.Set, record.Table)}: a blow that is not the finisher kicked ({record.Kicks.Count}) or raised dust ({record.Particles})");
                }
            }
            // Three creatures in the arc: still one blow's feedback.
            using (var yard = new Yard(pair))
            {
                // Three creatures 0.5 m out, dead ahead and 0.12 rad to either side. At least four
                // strikes are needed so that more than one creature is struck.
                var blows = HeldChain(yard, length, (y, _) => [AddAt(y, Metres(0.5f), 0f), AddAt(y, Metres(0.5f), 0.12f), AddAt(y, Metres(0.5f), -0.12f)]);
                var last = blows[^1];
                if (last.Hits.Count < 4) return Say($"FLOOR: {kit.Name}: the finisher made {last.Hits.Count} strikes into a crowd of three");
                if (last.Kicks.Count != 1) return Say($"{kit.Name} {Name(last.Set, last.Table)}: {last.Hits.Count} strikes into a crowd and the camera kicked {last.Kicks.Count} times");
                if (last.Particles != finisher.Particles) return Say($"{kit.Name}: {last.Hits.Count} strikes into a crowd and {last.Particles} specks flew, one landing's is {finisher.Particles}");
            }
            // Twelve stamina a blow, and one whoosh a blow.
            using (var yard = new Yard(pair))
            {
                var blows = HeldChain(yard, length, OneAhead);
                foreach (var record in blows)
                {
                    if (record.Whooshes != 1) return Say($"{kit.Name} {Name(record.Set, record.Table)}: {record.Whooshes} whooshes were asked for, one is owed");
                    // Each blow's press must cost 12 stamina, within 0.001, whether one blade
                    // strikes or both.
                    if (!Near(record.Spend, 12f, 0.001f))
                        return Say($"{kit.Name} {Name(record.Set, record.Table)} ({SwingSets.StrikesOf(record.Set, record.Table)}): the press spent {record.Spend:0.000} stamina, a blow costs 12");
                }
            }
            findings.Add($"{kit.Name}: one kick, one burst ({finisher.Particles} specks), one stop ({finisher.FrozenFrames} frames), one whoosh, 12 stamina");
        }
        Console.WriteLine("    " + string.Join("; ", findings));
        return true;
    }

    // ----- Z5 PACE AND THE OPENER -----

    /// <summary>One blade's own swing seconds: uncapped when its speed is pinned, capped when not.</summary>
    private static float SecondsBlade(ItemDefinition blade)
    {
        // Speed is floored at 0.2, so raw is at most five times SwingSpeedScale. For example, a
        // speed of 0.5 gives twice the scale.
        var speed = blade.Stat(StatKind.AttackSpeed);
        var raw = 1f / MathF.Max(0.2f, speed) * Tuning.SwingSpeedScale;
        // A pinned speed keeps its raw seconds. An unpinned one is capped at
        // MaxSwingDurationSeconds.
        return blade.IsPinned(StatKind.AttackSpeed) ? raw : MathF.Min(Tuning.MaxSwingDurationSeconds, raw);
    }

    /// <summary>The pair's pace is the MEAN of the halves' own swing seconds: the slow blade pinned or
    /// not, each capped or not - and the opener lasts it.</summary>
    private static bool Z5Pace()
    {
        var tuning = CombatTuning.Current;
        var findings = new List<string>();
        // Each case pairs a fast and a slow right and left speed, pinned or not. Among them are a
        // pinned blade against a capped one, two capped blades, two pinned blades, and a very slow
        // capped blade against a fast one.
        var cases = new[]
        {
            (fast: 0.7f, fastPinned: true, slow: 0.5f, slowPinned: false),
            (fast: 2.0f, fastPinned: false, slow: 3.0f, slowPinned: false),
            (fast: 0.7f, fastPinned: true, slow: 1.0f, slowPinned: true),
            (fast: 0.5f, fastPinned: false, slow: 4.0f, slowPinned: false),
            (fast: 0.6f, fastPinned: true, slow: 0.7f, slowPinned: true),
        };
        foreach (var kit in Kits)
        {
            foreach (var c in cases)
            {
                var pair = kit.Pair(
                    rightDamage: 7f, leftDamage: 12f,
                    rightSpeed: c.fast, leftSpeed: c.slow, pinRight: c.fastPinned, pinLeft: c.slowPinned);
                var (right, left) = DualPairs.Halves(pair);
                var seconds = 0.5f * (SecondsBlade(right) + SecondsBlade(left));
                // SwingSecondsFor is given the pair's own AttackSpeed stat and must still return
                // the mean of the halves' seconds.
                var mean = Player.SwingSecondsFor(pair, pair.Stat(StatKind.AttackSpeed));
                var label = $"{kit.Name} (right {c.fast:0.0}/s {(c.fastPinned ? "pinned" : "capped")}, left {c.slow:0.0}/s {(c.slowPinned ? "pinned" : "capped")})";
                if (!Near(mean, seconds, 0.00001f))
                    return Say($"{label}: SwingSecondsFor(pair) is {mean:0.0000} s, the mean of the halves' own ({SecondsBlade(right):0.0000} and {SecondsBlade(left):0.0000}) is {seconds:0.0000} s");
                foreach (var enraged in new[] { false, true })
                {
                    using var yard = new Yard(pair, damageAttribute: 10);
                    if (enraged) yard.Player.AddStatus(StatusKind.Enraged, 1f, 600f);
                    yard.Press();
                    var tempo = SwingSets.Tempo(kit.Set, 0, tuning);
                    // The tempo scales the mean first and the floor applies next. Rage divides
                    // what the floor leaves. For example, a floored 0.6 s with a bonus of 0.2
                    // lasts 0.5 s when enraged.
                    var floored = MathF.Max(tuning.MinBlowSeconds, seconds * tempo);
                    var expected = enraged ? floored / (1f + tuning.PlayerEnrageSwingSpeedBonus) : floored;
                    if (!Near(yard.Player.SwingDuration, expected, 0.00001f))
                        return Say($"{label}{(enraged ? " enraged" : "")}: the opener lasts {yard.Player.SwingDuration:0.0000} s, the mean of the halves ({seconds:0.0000} s, tempo {tempo:0.00}, floor {tuning.MinBlowSeconds:0.00}) makes it {expected:0.0000} s");
                    var perHit = yard.Player.AttributeDamagePerHit(pair);
                    // The attribute share for each hit is the attributes' damage a second times
                    // the pair's mean seconds, not the opener's tempo-scaled or enraged duration.
                    if (!Near(perHit, yard.Player.AttributeDamagePerSecond * seconds, 0.0001f))
                        return Say($"{label}: the attributes' share is {perHit:0.0000}, {yard.Player.AttributeDamagePerSecond:0.00} a second at the pair's {seconds:0.0000} s is {yard.Player.AttributeDamagePerSecond * seconds:0.0000}");
                }
                // Only the daggers' cases go into the printed line, but both kits are checked.
                if (kit == Kits[0]) findings.Add($"{c.fast:0.0}{(c.fastPinned ? "p" : "c")}+{c.slow:0.0}{(c.slowPinned ? "p" : "c")} -> {seconds:0.000} s");
            }
        }
        // The control: on a pinned-and-capped pair the mean must differ from the one formula on the pair's
        // attack speed, or the case tells nothing apart.
        var probe = Kits[0].Pair(
            rightDamage: 7, leftDamage: 12, rightSpeed: 0.7f, leftSpeed: 0.5f, pinRight: true, pinLeft: false);
        // Seconds from the single speed formula on the pair's AttackSpeed, capped. The mixed probe
        // counts only if the mean is more than 0.01 s away from this value.
        var perReference = 1f / MathF.Max(0.2f, probe.Stat(StatKind.AttackSpeed)) * tuning.SwingSpeedScale;
        var oneFormula = MathF.Min(tuning.MaxSwingDurationSeconds, perReference);
        var blended = Player.SwingSecondsFor(probe, probe.Stat(StatKind.AttackSpeed));
        if (Near(blended, oneFormula, 0.01f))
            return Say($"FLOOR: the pinned and capped halves' mean {blended:0.000} s is the one formula's {oneFormula:0.000} s - the case does not tell the two apart");

        Console.WriteLine("    the pair swings at the mean of its halves' seconds: " +
                          string.Join(", ", findings) + " (DualDaggers); the opener lasts it, calm and enraged");
        return true;
    }

    // ----- Z6 THE BLOW RUNS OUT, AND CADENCE NEVER LEAKS IN -----

    /// <summary>A creature standing at a bearing from the player.</summary>
    private static Mob AddAround(Yard yard, float gapMetres, float dx, float dz)
    {
        // Measured from Player.Position, at a fixed height of 64. The bearing is not normalised,
        // so (1, -1) puts the creature √2 times the gap away.
        var halfWidth = MobKind.Skeleton.Width * 0.5f;
        var gap = Metres(gapMetres) + halfWidth;
        var c = yard.Player.Position;
        return AddDummy(yard.Entities, new Vector3(c.X + dx * gap, 64f, c.Z + dz * gap));
    }

    /// <summary>A creature standing at a bearing from another point - the smash's strike point is not the player's.</summary>
    private static Mob AddAround(Yard yard, float gapMetres, float dx, float dz, Vector3 centre)
    {
        // The same placement around a given point. Z7 uses it to ring the smash's strike point.
        var halfWidth = MobKind.Skeleton.Width * 0.5f;
        var gap = Metres(gapMetres) + halfWidth;
        return AddDummy(yard.Entities, new Vector3(centre.X + dx * gap, 64f, centre.Z + dz * gap));
    }

    private static bool Z6FinishAndFrames()
    {
        var tuning = CombatTuning.Current;
        var findings = new List<string>();
        // The axes at equal speeds of 0.9. Blow 1 of their table, the Off Chop, strikes with the
        // left axe only.
        var kit = Kits[1];
        var pair = kit.Pair(
            rightDamage: 7f, leftDamage: 12f, rightSpeed: 0.9f, leftSpeed: 0.9f);
        // A bearing that is inside the hit test's angular reach only over the stretch the end test samples.
        var reachAngle = float.NaN;
        // A probe yard runs to the Off Chop and reads its contact window. head is 55 % of the way
        // through it. The left blade's yaw at head and at the window's end, each less the padded
        // half width of a skeleton at 0.9 m, bound the bearings only the tail reaches. reachAngle
        // is their midpoint.
        using (var probe = new Yard(pair))
        {
            probe.Press();
            for (var spin = 0; spin < 1000 && probe.Player.SwingChainIndex != 1; spin++)
                probe.Frame(Frame60, held: true);
            if (probe.Player.SwingSet != kit.Set || probe.Player.SwingBlow != 1)
                return Say($"FLOOR: the chain never reached the Off Chop (it is on {probe.Player.SwingSet}.{probe.Player.SwingBlow})");
            var slices = EntityManager.PlayerBladeNow(probe.Player);
            var contact = slices.Contact;
            var head = contact.From + 0.55f * (contact.To - contact.From);
            var off = slices.OffAt(head);
            var atHead = off.Yw;
            off = slices.OffAt(contact.To);
            var atTo = off.Yw;
            var pad = EntityManager.SwingAngularHalfWidth(new Mob(MobKind.Skeleton, Vector3.Zero, 1, new Random(5)), Metres(0.9f)) + tuning.SweepContactPadding;
            reachAngle = 0.5f * (atHead - pad + (atTo - pad));
            // The midpoint must lie strictly inside that range, with 0.03 rad to spare from the
            // head side. Otherwise no bearing is reached only by the tail.
            if (!(atTo - pad < reachAngle) || !(reachAngle < atHead - pad - 0.03f))
                return Say($"FLOOR: the Off Chop's tail ({atHead:0.000} to {atTo:0.000} rad, pad {pad:0.000}) holds no bearing only it reaches");
        }

        // The same cut made two ways. Without a hold, the blow runs out past its window in one
        // long step. With a hold, the guard cuts the blow, and the creature in the tail must then
        // never be struck.
        foreach (var hold in new[] { false, true })
        {
            using var yard = new Yard(pair);
            var player = yard.Player;
            yard.Press();
            for (var spin = 0; spin < 2000 && (player.SwingBlow != 1 || !(player.SwingProgress > 0f) || player.SwingSet != kit.Set); spin++)
                yard.Frame(Frame60, held: true);
            if (player.SwingBlow != 1) return Say("FLOOR: the chain never reached the Off Chop");
            var slices = EntityManager.PlayerBladeNow(player);
            var contact = slices.Contact;
            var head = contact.From + 0.55f * (contact.To - contact.From);
            yard.Entities.ClearMobs();
            var inTail = AddAt(yard, Metres(0.9f), reachAngle);                  // only the left axe's last stretch reaches it
            var early = AddAt(yard, Metres(0.9f), slices.OffAt(head).Yw);       // struck at the blow's last look
            var tailHealth = inTail.Health;
            var earlyHealth = early.Health;
            // Runs unheld frames until progress reaches head. If the blow changes before that, the
            // check fails, since the tail must not yet have been tested.
            for (var spin = 0; spin < 2000 && player.SwingProgress < head - 1e-4f && player.IsSwinging; spin++)
            {
                var id = player.SwingId;
                yard.Frame(Frame60, held: false);
                if (player.SwingId != id) return Say("FLOOR: the blow ended before the last look");
            }
            if (inTail.Health < tailHealth)
                return Say($"FLOOR: the creature in the tail was struck before the hitch (progress {player.SwingProgress:0.000}) - the tail does not set it apart");
            if (early.Health >= earlyHealth)
                return Say("FLOOR: the early creature (at the blow's last look) was not struck before the hitch");
            var fleshBefore = yard.Sounds.Heard.Count(h => h.Name == "hit_flesh");
            if (hold)
            {
                player.HoldBlock(true);
                for (var i = 0; i < 10; i++) yard.Frame(Frame60, held: false);
                if (inTail.Health < tailHealth)
                    return Say("a blow the guard cut was finished: the creature in its tail was struck");
            }
            else
            {
                // One step longer than the time left ends the blow at once. The tick that follows
                // must finish the left blade from head to the window's end. That strikes the tail
                // creature once and not the creature already struck, so exactly one hit_flesh is
                // added.
                yard.Step(player.SwingTimer + 0.01f);
                yard.Entities.TickPlayerSwing(player, Ahead);
                if (player.IsSwinging) return Say("FLOOR: the hitch did not run the blow out");
                if (inTail.Health >= tailHealth)
                    return Say($"the Off Chop ran out at {head:0.000} with the end of its window ({contact.To:0.000}) untested and the creature only the left axe's last stretch reaches ({reachAngle:+0.00;-0.00} rad) was not struck - the finish forgot the left blade");
                var left = yard.Entities.LastFinishLeft;
                // The left finish must start at head, within 0.002, and end at the window's end,
                // within 1e-5. The right finish must test nothing, since the right axe takes no
                // part in the Off Chop.
                if (!left.Tested || !Near(left.From, head, 0.002f) || !Near(left.To, contact.To, 1e-5f))
                    return Say($"LastFinishLeft tested {(left.Tested ? $"{left.From:0.000}-{left.To:0.000}" : "nothing")}, the stretch the hitch left is {head:0.000}-{contact.To:0.000}");
                var right = yard.Entities.LastFinish;
                if (right.Tested) return Say("the right axe, which does not strike in the Off Chop, tested a finish slice");
                if (yard.Sounds.Heard.Count(h => h.Name == "hit_flesh") != fleshBefore + 1)
                    return Say("the finish struck the creatures other than once each (the early creature, struck before the hitch, must not be struck again)");
                findings.Add($"the Off Chop's tail ({head:0.000}-{contact.To:0.00}, {reachAngle:+0.00;-0.00} rad) struck by the left blade's finish, never by a cut");
            }
        }

        // A finisher that runs out halfway finishes BOTH blades, each to the end of the window.
        foreach (var finisherKit in Kits)
        {
            // For each kit, the finisher is run to the middle of its window and then ended with
            // one long step. Both blades' finish slices must then be tested, each ending at the
            // window's end.
            var finisherPair = finisherKit.Pair(rightDamage: 7f, leftDamage: 12f, rightSpeed: 0.9f, leftSpeed: 0.9f);
            var finisher = SwingSets.ChainLength(finisherKit.Set, tuning) - 1;
            using var yard = new Yard(finisherPair);
            var player = yard.Player;
            yard.Press();
            for (var spin = 0; spin < 4000 && (!player.SwingIsFinisher || player.SwingSet != finisherKit.Set); spin++)
                yard.Frame(Frame60, held: true);
            if (!player.SwingIsFinisher)
                return Say($"FLOOR: {finisherKit.Name}: the chain never reached its finisher");
            var contact = EntityManager.PlayerBladeNow(player).Contact;
            var middle = contact.From + 0.5f * (contact.To - contact.From);
            for (var spin = 0; spin < 2000 && player.SwingProgress < middle - 1e-4f && player.IsSwinging; spin++)
                yard.Frame(Frame60, held: false);
            yard.Step(player.SwingTimer + 0.01f);
            yard.Entities.TickPlayerSwing(player, Ahead);
            var right = yard.Entities.LastFinish;
            var left = yard.Entities.LastFinishLeft;
            if (!right.Tested || !left.Tested)
                return Say($"{finisherKit.Name} {Name(finisherKit.Set, finisher)} ran out at {middle:0.000} of a window to {contact.To:0.000}: the right blade's finish tested {(right.Tested ? "its stretch" : "nothing")}, the left's {(left.Tested ? "its stretch" : "nothing")} - both blades finish");
            if (!Near(right.To, contact.To, 1e-5f) || !Near(left.To, contact.To, 1e-5f))
                return Say($"{finisherKit.Name}: the finishes end at {right.To:0.000} and {left.To:0.000}, the window ends at {contact.To:0.000}");
            findings.Add($"{finisherKit.Name} {Name(finisherKit.Set, finisher)}: both blades finished {right.From:0.000}-{right.To:0.000}");
        }

        // THE FRAME-RATE INDEPENDENCE: a fan of 24 creatures, near and far, struck the same at 30 and 60 fps
        // as at 240 fps, blow by blow.
        foreach (var fanKit in Kits)
        {
            // Reaches of 1.9 and 2.3 with creatures at 0.6 m and 1.8 m put the near ring inside
            // both reaches and the far ring inside both as well.
            var fanPair = fanKit.Pair(rightDamage: 7f, leftDamage: 12f, rightReach: 1.9f, leftReach: 2.3f);
            var length = SwingSets.ChainLength(fanKit.Set, tuning);

            List<int[]> Fan(float fps)
            {
                using var yard = new Yard(fanPair);
                // i / 2 is integer division, so each near and far pair shares a bearing 30° apart
                // from the next. For example, i = 5 stands 1.8 m out at 60°. Each blow turns into
                // an array of 24 hit counts.
                return HeldChain(yard, length,
                        (y, _) => [.. Enumerable.Range(0, 24).Select(i => AddAt(y, Metres(i % 2 == 0 ? 0.6f : 1.8f), i / 2 * MathF.PI * 2 / 12))],
                        1f / fps)
                    .Select(record => Enumerable.Range(0, 24).Select(record.HitsOn).ToArray()).ToList();
            }

            // 240 fps is the reference. The 60 and 30 fps chains must give the same hit count for
            // every creature in every blow.
            var reference = Fan(240f);
            foreach (var fps in new[] { 60f, 30f })
            {
                var seen = Fan(fps);
                for (var blow = 0; blow < length; blow++)
                {
                    // BlowAt maps a place in the chain to its table blow, so the name printed
                    // matches the blow compared.
                    if (Enumerable.Range(0, 24).Any(i => seen[blow][i] != reference[blow][i]))
                        return Say($"{fanKit.Name} {Name(fanKit.Set, SwingSets.BlowAt(fanKit.Set, blow, tuning))} at {fps:0} fps struck [{string.Join(", ", seen[blow])}], at 240 fps [{string.Join(", ", reference[blow])}] - the blow's strikes depend on the frame rate");
                }
            }
            var fanStrikes = reference.Sum(blow => blow.Sum());
            // At least 12 strikes on the fan at 240 fps, or equal counts could come from a fan the
            // chain barely reaches.
            if (fanStrikes < 12)
                return Say($"FLOOR: {fanKit.Name}: the fan was struck only {fanStrikes} times at 240 fps");
            findings.Add($"{fanKit.Name}: 30, 60 and 240 fps strike the same ({fanStrikes} strikes of the fan)");
        }

        // The left blade the hit test samples is the one the rig's pose carries, at both ends of each slice.
        foreach (var poseKit in Kits)
        {
            using var yard = new Yard(poseKit.Pair(rightDamage: 7f, leftDamage: 12f));
            var player = yard.Player;
            var compared = 0;
            var worst = 0f;
            yard.Press();
            // Keeps pressing so the chain cycles until 400 left slices have been compared or 3000
            // frames have passed. A frame with no swing only re-presses and skips.
            for (var frame = 0; frame < 3000 && compared < 400; frame++)
            {
                yard.Step(Frame60);
                if (player.IsSwinging || player.AttackBuffered) player.TryAttack();
                if (!player.IsSwinging)
                {
                    player.TryAttack();
                    continue;
                }
                yard.Entities.TickPlayerSwing(player, Ahead);
                var slice = yard.Entities.LastSliceLeft;
                if (!slice.Tested) continue;
                // The player's state is read once per frame. Two copies of it are set to the
                // slice's two ends, and the rig's fighting pose at each end is compared with the
                // left blade sample the hit test stored.
                var state = CharacterState.Of(player);
                var stateFrom = state;
                stateFrom.SwingProgress = slice.From;
                var poseFrom = CharacterRig.FightingPose(in stateFrom, true);
                var stateTo = state;
                stateTo.SwingProgress = slice.To;
                var poseTo = CharacterRig.FightingPose(in stateTo, true);
                if (!poseFrom.HasValue || !poseTo.HasValue)
                    return Say($"{poseKit.Name}: the rig draws no fighting pose for a swinging pair");
                // A and Yw are compared at both ends and ShiftMetres only at the end. The largest
                // difference must stay within 1e-5.
                var atStart = MathF.Max(MathF.Abs(slice.AtFrom.A - poseFrom.Value.OffA), MathF.Abs(slice.AtFrom.Yw - poseFrom.Value.OffYw));
                var gap = MathF.Max(atStart, MathF.Max(MathF.Abs(slice.AtTo.A - poseTo.Value.OffA),
                    MathF.Max(MathF.Abs(slice.AtTo.Yw - poseTo.Value.OffYw), MathF.Abs(slice.AtTo.ShiftMetres - poseTo.Value.ShiftMetres))));
                worst = MathF.Max(worst, gap);
                if (gap > 1e-5f)
                    return Say($"{poseKit.Name} {Name(slice.Set, slice.Blow)} at progress {slice.To:0.000}: the left blade the hit test sampled is {gap:0.000000} from the one the rig's pose carries (A {slice.AtTo.A:0.0000} / {poseTo.Value.OffA:0.0000}, Yw {slice.AtTo.Yw:0.0000} / {poseTo.Value.OffYw:0.0000})");
                compared++;
            }
            if (compared < 30)
                return Say($"FLOOR: {poseKit.Name}: only {compared} left-blade slices were compared");
            findings.Add($"{poseKit.Name}: {compared} left-blade slices are the rig's (worst gap {worst:0.0e+0})");
        }
        Console.WriteLine("    " + string.Join("; ", findings));
        return true;
    }

    // ----- Z7 THE AIR SMASH, WITH A PAIR -----

    /// <summary>The smash from the press to the end of its recovery. In every phase the hands must be busy
    /// and the pair's doors must refuse to separate or combine. Null when all of it held.</summary>
    private static string? SmashAndLand(Yard yard, ItemDefinition pair, Func<ItemDefinition>? stranger = null)
    {
        // Holds the button until the impact lands, then runs on until the smash phase is None
        // again, for at most 240 frames. Each phase is tested once, on the first frame it is seen.
        var seen = new HashSet<SmashPhase>();
        yard.Press();
        for (var frame = 0; frame < 240 && (yard.Impacts == 0 || yard.Player.Smash != SmashPhase.None); frame++)
        {
            yard.Frame(Frame60, yard.Impacts == 0);
            var phase = yard.Player.Smash;
            if (phase == SmashPhase.None) continue;
            if (!PairDoors.HandsBusy(yard.Player))
                return $"the hands are free in the smash's {phase} phase";
            if (!seen.Add(phase)) continue;
            var held = yard.Player.Equipment.MainHand;
            // Separating must be refused as HandsBusy, and the main hand and the pair's halves
            // must stay as they were.
            var separated = PairDoors.Separate(yard.Player, pair);
            if (separated.Refusal != PairRefusal.HandsBusy)
                return $"SEPARATE in the smash's {phase} phase answered {separated.Refusal}, not HandsBusy - a pair was separated mid-smash";
            if (!ReferenceEquals(yard.Player.Equipment.MainHand, held) || pair.Pair == null)
                return $"a refused SEPARATE in the {phase} phase moved the pair";
            // Two fresh swords go into the bag so Combine has a real pair of candidates. Combine
            // must still be refused as HandsBusy, and both swords are taken back out afterwards.
            var first = MicroBladeFixture.Sword(ForgeMaterial.Iron);
            var second = MicroBladeFixture.Sword(ForgeMaterial.Iron);
            yard.Player.Inventory.TryAdd(first);
            yard.Player.Inventory.TryAdd(second);
            var combined = PairDoors.Combine(yard.Player, first, second);
            if (combined.Refusal != PairRefusal.HandsBusy)
                return $"COMBINE in the smash's {phase} phase answered {combined.Refusal}, not HandsBusy";
            yard.Player.RelinquishItem(first);
            yard.Player.RelinquishItem(second);
        }
        // Fewer than three distinct phases means the smash never passed through gather, peak and
        // recovery.
        if (seen.Count < 3) return $"FLOOR: only {seen.Count} phases of the smash were seen";
        return null;
    }

    private static bool Z7Smash()
    {
        var tuning = CombatTuning.Current;
        // The pair's damage AND speed are derived here rather than assumed: the smash's share of a pair's
        // damage multiplies the MEAN of the halves' own seconds, and the case has to be able to tell that
        // mean from the speed formula's one seconds.
        var dagger = Kits[0];
        // Unpinned speeds of 0.5 and 4 are both run through the cap. The smash's blow scale is
        // worked from the mean seconds and again from the pair's single speed, and the two must
        // differ by more than 0.05 blows for the case to tell them apart.
        var pair = dagger.Pair(
            rightDamage: 7f, leftDamage: 12f, rightSpeed: 0.5f, leftSpeed: 4, pinRight: false, pinLeft: false);
        var meanSeconds = Player.SwingSecondsFor(pair, pair.Stat(StatKind.AttackSpeed));
        var perSpeed = MathF.Min(tuning.MaxSwingDurationSeconds, 1f / MathF.Max(0.2f, pair.Stat(StatKind.AttackSpeed)) * tuning.SwingSpeedScale);
        // The scale is AirSmashDamageSeconds over the mean seconds, clamped to the tuning's range.
        // For example, 1.2 s over a 0.6 s mean gives 2 blows, unless the clamp cuts it.
        var scale = Math.Clamp(tuning.AirSmashDamageSeconds / meanSeconds, tuning.AirSmashDamageScaleMin, tuning.AirSmashDamageScaleMax);
        var wrongScale = Math.Clamp(tuning.AirSmashDamageSeconds / perSpeed, tuning.AirSmashDamageScaleMin, tuning.AirSmashDamageScaleMax);
        if (Near(scale, wrongScale, 0.05f)) return Say($"FLOOR: the pair's mean pace ({scale:0.00} blows) is not told apart from the one formula's ({wrongScale:0.00})");
        // The doors, asked while the smash is in its gather, at its peak, and while it recovers.
        using var yard = new Yard(pair, startHeightMetres: 5f, damageAttribute: 10);
        // The smash starts 5 m up with the Damage attribute at 10.
        var entities = yard.Entities;
        // The strike point is asked of the entities for an impact aimed at the player's XZ on the
        // ground. The ring of creatures is placed around that point and not around the player.
        var aimedImpact = new SmashImpact(yard.Player.Position with { Y = 64f }, SwingSet.DualDaggers, pair, Ahead);
        var strike = entities.SmashStrikePoint(in aimedImpact, null);
        // Four creatures stand 0.1 m inside the radius and four 0.1 m outside, on the compass
        // bearings. A bystander stands 1 m from the player on a diagonal. before holds their
        // starting health in that order: 0 to 3, 4 to 7, then 8.
        var onEdges = Compass.Select(c => AddAround(yard, tuning.AirSmashRadiusMetres - 0.1f, c.Dx, c.Dz, strike)).ToArray();
        var pastEdges = Compass.Select(c => AddAround(yard, tuning.AirSmashRadiusMetres + 0.1f, c.Dx, c.Dz, strike)).ToArray();
        var bystander = AddAround(yard, 1f, 1f, -1f);
        var before = onEdges.Concat(pastEdges).Append(bystander).Select(m => m.Health).ToArray();
        var holding = SmashAndLand(yard, pair);
        if (holding is not null) return Say(holding);
        if (yard.Impacts != 1) return Say($"FLOOR: the smash landed {yard.Impacts} impacts");
        // The impact carries the dual daggers' set and the pair itself.
        if (yard.LastImpact is not { Set: SwingSet.DualDaggers, Weapon: var struckWithPair } || !ReferenceEquals(struckWithPair, pair))
            return Say($"the impact was made with {yard.LastImpact?.Set} and {yard.LastImpact?.Weapon?.Name}, not the {nameof(SwingSet.DualDaggers)} pair");
        // The press and the gather together must cost the tuning's AirSmashStaminaCost.
        var spent = yard.PressSpend + yard.SmashSpend;
        if (!Near(spent, tuning.AirSmashStaminaCost, 0.001f))
            return Say($"the smash cost {spent:0.00} stamina in all (the press {yard.PressSpend:0.00}, the smash {yard.SmashSpend:0.00}), a one-handed smash costs {tuning.AirSmashStaminaCost:0.00}");
        for (var i = 0; i < 4; i++)
        {
            if (onEdges[i].Health >= before[i])
                return Say($"a creature 0.1 m inside the {tuning.AirSmashRadiusMetres:0.0} m radius ({Compass[i]}) was not struck");
            if (pastEdges[i].Health < before[4 + i])
                return Say($"a creature 0.1 m outside the {tuning.AirSmashRadiusMetres:0.0} m radius ({Compass[i]}) was struck - the pair smashes at a two-hander's radius");
        }
        // The four creatures inside the radius and the bystander make five, each struck once.
        var hits = yard.Sounds.Heard.Count(s => s.Name == "hit_flesh");
        if (hits != 5) return Say($"the smash made {hits} hit_flesh sounds, five creatures were struck once each");
        // The damage: the pair's own (the mean of 7 and 12) plus the attributes' share at the pair's own
        // pace, times the smash's share of blows and its bonus.
        var damage = pair.Stat(StatKind.Damage);
        if (!Near(damage, 9.5f, 0.001f)) return Say($"FLOOR: the pair's Damage is {damage:0.000}, the mean of 7 and 12 is 9.5");
        // The pair's damage plus the attributes' share for each second at the mean seconds, times
        // the blow scale, times the smash bonus. It is compared on the bystander.
        var expected = (damage + yard.Player.AttributeDamagePerSecond * meanSeconds) * scale * Player.DamageBonusOf(tuning.AirSmashDamageBonus);
        var dealt = before[8] - bystander.Health;
        if (!Near(dealt, expected, 0.003f * expected + 0.003f))
            return Say($"the smash dealt {dealt:0.000}, the pair's damage {damage:0.0} plus the attributes' share at the pair's {meanSeconds:0.000} s, times {scale:0.00} blows, times {tuning.AirSmashDamageBonus:0.00} (every smash), is {expected:0.000}");
        // The recovery, in frames from the landing to the smash's end.
        if (yard.ImpactFrame < 0 || yard.EndFrame < 0)
            return Say($"FLOOR: the smash's landing (frame {yard.ImpactFrame}) or its end (frame {yard.EndFrame}) was not seen");
        // Frames from the landing to the end, at 1/60 s each. The tolerance is 1/24 s.
        var recovered = (yard.EndFrame - yard.ImpactFrame) * Frame60;
        if (!Near(recovered, tuning.AirSmashRecoverSeconds, 1f / 24f))
            return Say($"the smash's recovery took {recovered:0.000} s, a one-handed smash recovers in {tuning.AirSmashRecoverSeconds:0.00} s (a two-hander's, x{tuning.AirSmashTwoHandScale:0.00}, is {tuning.AirSmashRecoverSeconds * tuning.AirSmashTwoHandScale:0.00} s)");
        if (yard.Player.Smash != SmashPhase.None) return Say("the smash's recovery never ended");
        if (PairDoors.HandsBusy(yard.Player)) return Say("the hands are still busy after the smash ended");
        Console.WriteLine($"    the smash: {spent:0.0} stamina in all, {tuning.AirSmashRadiusMetres:0.0} m, recovered in {recovered:0.00} s, {dealt:0.00} to each of 5 creatures once ({damage:0.0} + the share at {meanSeconds:0.000} s, x {scale:0.00}), the doors refused in every phase");

        // The kill credit: a creature a blow kills carries the striking blade's archetype - on an
        // axe-and-hammer pair, Axe for the right blade's strikes and Hammer for the left's.
        var axe = Tuned(MicroBladeFixture.Axe(ForgeMaterial.Iron), damage: 7f);
        var hammer = Tuned(MicroBladeFixture.Hammer(ForgeMaterial.Iron), damage: 12f);
        var axeHammer = DualPairs.Make(axe, hammer);
        // Made from an axe on the right and a hammer on the left, the pair reports the Axe
        // archetype.
        if (axeHammer.Archetype != Archetype.Axe)
            return Say($"FLOOR: the axe-and-hammer pair is a {axeHammer.Archetype}");
        using (var yard2 = new Yard(axeHammer))
        {
            // A creature at health scale 0.05 is placed for every blow, so each blow's first
            // strike kills it. StruckWith must name the archetype of the blade that struck: Axe
            // when the table names the right, Hammer otherwise.
            var blows = HeldChain(yard2, SwingSets.ChainLength(SwingSet.DualAxes, tuning), (y, _) => [AddAt(y, Metres(0.5f), 0f, healthScale: 0.05f)]);
            foreach (var record in blows)
            {
                var strikes = SwingSets.StrikesOf(record.Set, record.Table);
                var dummy = record.Dummies[0];
                var striking = (strikes & BladeStrikes.Right) != 0 ? Archetype.Axe : Archetype.Hammer;
                if (dummy.IsAlive) return Say($"FLOOR: {Name(record.Set, record.Table)}: the frail creature survived");
                if (dummy.StruckWith != striking)
                    return Say($"{Name(record.Set, record.Table)} ({strikes}): the kill is credited to {dummy.StruckWith}, the striking blade is a {striking}");
                if (record.Hits.Count != 1) return Say($"{Name(record.Set, record.Table)}: the kill was struck {record.Hits.Count} times");
            }
            Console.WriteLine("    kill credit: " + string.Join(", ", blows.Select(b => $"{SwingContact.BlowName(b.Set, b.Table)} -> {b.Dummies[0].StruckWith}")));
        }
        return true;
    }

    // ----- Z8 THE UPGRADE, PAIR-AWARE -----

    private static bool Z8FollowAuthored()
    {
        var tuning = CombatTuning.Current;
        var stock = MicroBladeFixture.Sword(ForgeMaterial.Iron);
        // The authored blade is tuned to speed 3 and its Id set. The held pair carries a clone of
        // it on the right and the other blade, at speed 2, on the left.
        var authored = Tuned(stock, damage: 7f, speed: 3f);
        authored.Id = "micro_follow_dagger";
        authored.Resolve();
        var otherBlade = MicroBladeFixture.Sword(ForgeMaterial.Iron);
        var other = Tuned(otherBlade, damage: 12, speed: 2f);
        other.Id = "micro_other_dagger";
        other.Resolve();
        var ownCopy = authored.Clone();
        var pair = DualPairs.Make(ownCopy, other);
        using var yard = new Yard(pair);
        var player = yard.Player;
        // A bag pair of two copies, a pair with one copy and a pair with none.
        var twins = DualPairs.Make(authored.Clone(), authored.Clone());
        var mixed = DualPairs.Make(authored.Clone(), other.Clone());
        var strangers = DualPairs.Make(other.Clone(), other.Clone());
        if (!player.Inventory.TryAdd(twins)) return Say("FLOOR: the bag did not take the second pair");
        var beforeSpeed = pair.Stat(StatKind.AttackSpeed);
        if (!Near(player.Equipment.StatsFor(pair)[StatKind.AttackSpeed], beforeSpeed, 0.0001f)) return Say("FLOOR: the equipped pair's totals do not hold its speed to begin with");

        // Re-tuning the authored blade to a pinned 1.2 is the change that is followed.
        // FollowAuthored must reach three copies: the held pair's right half and both halves of
        // the twins.
        authored.Override(StatKind.AttackSpeed, 1.2f);
        var reached = player.FollowAuthored(authored);
        var reachedInBag = DualPairs.FollowAuthored(mixed, authored);
        var reachedInOtherBag = DualPairs.FollowAuthored(strangers, authored);
        if (reached != 3) return Say($"FollowAuthored reached {reached} copies, three are in the player's pairs (the held pair's right blade, and both of the bag pair's)");
        if (!Near(ownCopy.Stat(StatKind.AttackSpeed), 1.2f, 0.0001f))
            return Say($"the held pair's right blade has speed {ownCopy.Stat(StatKind.AttackSpeed):0.000}, the Gamemaker set 1.2");
        if (!ownCopy.IsPinned(StatKind.AttackSpeed)) return Say("the held pair's right blade took the number but not the pin");
        // 2 / (1/1.2 + 1/2.0) a second.
        const float expectedSpeed = 1.5000001f;
        // After its copy is re-tuned, the held pair's speed must be re-derived as the harmonic
        // mean. That is 2 / (1/1.2 + 1/2.0) = 2 / 1.3333 = 1.5. The hand's totals must show the
        // same value.
        if (!Near(pair.Stat(StatKind.AttackSpeed), expectedSpeed, 0.001f))
            return Say($"the pair's speed is {pair.Stat(StatKind.AttackSpeed):0.000} after its half was re-tuned, 2 / (1/1.2 + 1/2.0) is {expectedSpeed:0.000} - the pair was not re-derived");
        if (!Near(player.Equipment.StatsFor(pair)[StatKind.AttackSpeed], expectedSpeed, 0.001f))
            return Say($"the hand's totals hold speed {player.Equipment.StatsFor(pair)[StatKind.AttackSpeed]:0.000}, the equipped pair is at {expectedSpeed:0.000} - the equipment was not told the pair changed");
        var (twinRight, twinLeft) = DualPairs.Halves(twins);
        if (!Near(twins.Stat(StatKind.AttackSpeed), 1.2f, 0.001f) ||
            !Near(twinRight.Stat(StatKind.AttackSpeed), 1.2f, 0.0001f) || !Near(twinLeft.Stat(StatKind.AttackSpeed), 1.2f, 0.0001f))
            return Say($"the bag pair is at {twins.Stat(StatKind.AttackSpeed):0.000} (halves {twinRight.Stat(StatKind.AttackSpeed):0.000} and {twinLeft.Stat(StatKind.AttackSpeed):0.000}), both blades are copies and 1.2 is owed");
        // The held pair's left half is not a copy, so it must keep its speed of 2.
        if (!Near(pair.Pair!.Left.Stat(StatKind.AttackSpeed), 2f, 0.0001f))
            return Say("the other blade of the held pair, no copy of the authored one, changed");
        if (reachedInBag != 1 || !Near(mixed.Pair!.Right.Stat(StatKind.AttackSpeed), 1.2f, 0.0001f) ||
            !Near(mixed.Stat(StatKind.AttackSpeed), expectedSpeed, 0.001f))
            return Say($"a pair on the ground followed {reachedInBag} half(s) to {mixed.Pair!.Right.Stat(StatKind.AttackSpeed):0.000}, the pair at {mixed.Stat(StatKind.AttackSpeed):0.000} - its copy half follows (1.2) and the pair re-derives ({expectedSpeed:0.000})");
        if (reachedInOtherBag != 0 || !Near(strangers.Stat(StatKind.AttackSpeed), 2f, 0.0001f))
            return Say($"a pair with no copy of the blade followed {reachedInOtherBag} half(s) and stands at {strangers.Stat(StatKind.AttackSpeed):0.000} - it is left as it was");

        yard.Press();
        // The next opener must last the mean of the re-tuned halves' seconds times the opening
        // tempo, floored at MinBlowSeconds.
        var seconds = MathF.Max(tuning.MinBlowSeconds, 0.5f * (SecondsBlade(ownCopy) + SecondsBlade(pair.Pair!.Left)) * SwingSets.Tempo(SwingSet.DualDaggers, 0, tuning));
        if (!Near(player.SwingDuration, seconds, 0.0001f))
            return Say($"the next opener lasts {player.SwingDuration:0.0000} s, the re-tuned pair's pace makes it {seconds:0.0000} s");
        Console.WriteLine($"    FollowAuthored reached {reached} copies inside two pairs; the held pair went {beforeSpeed:0.000} -> {expectedSpeed:0.000} a second and the hand's totals with it; the opener now lasts {player.SwingDuration:0.000} s");
        return true;
    }

    // ----- Z9 NO WEAR FOR A MELEE BLOW -----

    private static bool Z9NoWear()
    {
        var tuning = CombatTuning.Current;
        foreach (var kit in Kits)
        {
            var pair = kit.Pair(
                rightDamage: 7f, leftDamage: 12f);
            var (right, left) = DualPairs.Halves(pair);
            // Both halves get a durability of 40 and the pair is resolved again. The pair may hold
            // no durability, or only zero, of its own.
            right.SetStat(StatKind.Durability, 40f);
            left.SetStat(StatKind.Durability, 40f);
            pair.Resolve();
            if (pair.Stats.ContainsKey(StatKind.Durability.ToString()) && pair.Stat(StatKind.Durability) != 0f)
                return Say($"{kit.Name}: the pair carries a durability of its own ({pair.Stat(StatKind.Durability):0.0}) - each blade keeps its own");
            using var yard = new Yard(pair);
            var length = SwingSets.ChainLength(kit.Set, tuning);
            // Two whole chains against a creature dead ahead, with at least eight strikes. Both
            // halves must still read 40 afterwards.
            var blows = HeldChain(yard, length * 2, OneAhead);
            var strikes = blows.Sum(b => b.Hits.Count);
            if (strikes < 8) return Say($"FLOOR: {kit.Name}: only {strikes} strikes were made");
            if (right.Stat(StatKind.Durability) != 40f || left.Stat(StatKind.Durability) != 40f)
                return Say($"{kit.Name}: after {strikes} strikes the blades' durabilities are {right.Stat(StatKind.Durability):0.0} and {left.Stat(StatKind.Durability):0.0}, melee wears nothing (40 and 40 as they were)");
        }
        Console.WriteLine("    two chains of eight blows each struck and neither blade of either pair lost a point of durability");
        return true;
    }

    // ----- Z10 THE PLAYER'S KIN ARE NEVER STRUCK -----

    /// <summary>Three held chains a pair: one where every creature of the ring is the player's own kin,
    /// one where they are foes, and one where they alternate - and each blow's hit-flesh events are the
    /// strikes: a foe is struck, a kin never is and never loses a point.</summary>
    private static bool Z10KinAreNeverStruck()
    {
        // foeStrikes adds up the strikes on foes across both kits. kinExposures counts each ally
        // and blow checked, and must end at the sum of the chain lengths times 12.
        var tuning = CombatTuning.Current;
        var foeStrikes = 0;
        var kinExposures = 0;
        foreach (var kit in Kits)
        {
            var length = SwingSets.ChainLength(kit.Set, tuning);
            // A fresh yard for each ring, so the three chains start alike and differ only in who
            // is kin.
            List<Blow> Chain(Func<int, bool> kin)
            {
                using var yard = new Yard(kit.Pair(
                    rightDamage: 7f, leftDamage: 12f));
                return HeldChain(yard, length, (y, _) => Ring(y, kin));
            }
            var allKin = Chain(_ => true);
            var allFoes = Chain(_ => false);
            var mixed = Chain(i => i % 2 == 0);                // kin at 0, 60, .., 300 degrees; foes at 30, 90, .., 330
            if (allKin.Count != length || allFoes.Count != length || mixed.Count != length)
                return Say($"FLOOR: {kit.Name}: the held chains threw {allKin.Count}, {allFoes.Count} and {mixed.Count} blows, not {length}");
            for (var blow = 0; blow < length; blow++)
            {
                var (foes, kins, side) = (allFoes[blow], allKin[blow], mixed[blow]);
                var name = Name(foes.Set, foes.Table);
                if (kins.Table != foes.Table || side.Table != foes.Table)
                    return Say($"FLOOR: {kit.Name} {name}: the three chains' blow {blow + 1} are not the same blow");
                // The ring of foes must be struck somewhere in each blow, or the kin in the same
                // places prove nothing.
                if (Enumerable.Range(0, 12).Count(i => foes.HitsOn(i) > 0) == 0)
                    return Say($"FLOOR: {kit.Name} {name}: the ring of foes was not struck at all - the blow never reaches the ring, so the kin prove nothing");
                foeStrikes += foes.Hits.Count;
                for (var i = 0; i < 12; i++)
                {
                    // A kin in the ring never loses health and never reads a hit-flesh against it.
                    if (kins.HitsOn(i) != 0 || kins.Damage(i) > 0f)
                        return Say($"{kit.Name} {name} ({SwingSets.StrikesOf(kins.Set, kins.Table)}): the player's own kin at {i * 30} degrees {(foes.HitsOn(i) > 0 ? "(a foe there is struck)" : "(out of this blow's path)")} was struck {kins.HitsOn(i)} time(s) and lost {kins.Damage(i):0.0} health - an Ally is never a target of the player's blow");
                    kinExposures++;
                }
                for (var i = 0; i < 12; i++)
                {
                    // In the mixed ring, even places are kin and must take no strike. Each odd foe
                    // must be struck as many times as in the ring of all foes.
                    if (i % 2 == 0)
                    {
                        if (side.HitsOn(i) != 0)
                            return Say($"{kit.Name} {name}: with foes between them, the kin at {i * 30} degrees was struck {side.HitsOn(i)} time(s)");
                    }
                    else if (side.HitsOn(i) != foes.HitsOn(i))
                    {
                        // The kin standing between two foes changes neither a foe's count nor who is hit.
                        return Say($"{kit.Name} {name}: the foe at {i * 30} degrees was struck {side.HitsOn(i)} time(s) with kin beside it and {foes.HitsOn(i)} in a ring of foes - the kin changed who is struck");
                    }
                }
            }
            // The last blow must strike with both blades and strike some foe twice, so the kin
            // were exposed to the second blade as well.
            var last = allFoes[^1];
            if (SwingSets.StrikesOf(last.Set, last.Table) != BladeStrikes.Both ||
                Enumerable.Range(0, 12).Max(last.HitsOn) < 2)
                return Say($"FLOOR: {kit.Name}: the finisher did not strike a foe with both blades - the kin are not tested against the second blade");
        }
        Console.WriteLine($"    two chains, three rings each (kin, foes, every other a foe): {foeStrikes} strikes on foes, {kinExposures} kin-blow pairs of the ring of twelve with no strike and no health lost");
        return foeStrikes > 0 && kinExposures == Kits.Sum(k => SwingSets.ChainLength(k.Set, tuning)) * 12;
    }

    /// <summary>A ring of twelve creatures 0.5 m out, each the player's kin or a foe by the rule.</summary>
    private static Mob[] Ring(Yard yard, Func<int, bool> kin) =>
        Enumerable.Range(0, 12).Select(i => AddAt(yard, Metres(0.5f), i * MathF.PI * 2 / 12, ally: kin(i))).ToArray();

    // ----- Z11 THE SPINNING STAB STRIKES WHAT IS IN FRONT -----

    private static readonly (float Dx, float Dz)[] Compass =
        [(1f, 0f), (-1f, 0f), (0f, 1f), (0f, -1f)];

    /// <summary>The dual daggers' finisher - one whole turn, then the stab - through the real hit test at
    /// 60 fps with a ring of twelve foes round the player: the foe dead ahead is struck by both blades,
    /// once each, and nothing more than 45 degrees off ahead is struck.</summary>
    private static bool Z11SpinningStabStrikesAhead()
    {
        var tuning = CombatTuning.Current;
        // Single throws unless exactly one kit swings the daggers.
        var kit = Kits.Single(k => k.Set == SwingSet.DualDaggers);
        var length = SwingSets.ChainLength(kit.Set, tuning);
        using var yard = new Yard(kit.Pair(rightDamage: 7f, leftDamage: 12f));
        // Twelve foes 0.5 m out, 30° apart. Index 0 is dead ahead and index i stands at i × 30°.
        var blows = HeldChain(yard, length, (y, _) => [.. Enumerable.Range(0, 12).Select(i => AddAt(y, Metres(0.5f), i * MathF.PI * 2 / 12))]);
        if (blows.Count != length) return Say($"FLOOR: the held chain threw {blows.Count} blows, not {length}");
        var stab = blows[^1];
        // The last blow of the chain must be the one whose name is "Spinning Stab".
        if (SwingContact.BlowName(stab.Set, stab.Table) != "Spinning Stab")
            return Say($"FLOOR: the chain's last blow is {Name(stab.Set, stab.Table)}, not the Spinning Stab");
        // The foe dead ahead (0 degrees): both blades' strikes, once each.
        if (stab.HitsOn(0) != 2)
            return Say($"the Spinning Stab struck the foe dead ahead {stab.HitsOn(0)} time(s) - both blades, once each, are owed");
        // The foes at 60 to 300 degrees are never struck.
        for (var i = 2; i <= 10; i++)
            if (stab.HitsOn(i) != 0)
                return Say($"the Spinning Stab struck the foe at {i * 30} degrees {stab.HitsOn(i)} time(s) - it turns and THEN stabs ahead: nothing more than 45 degrees off ahead is struck");
        Console.WriteLine($"    the Spinning Stab: the foe ahead struck {stab.HitsOn(0)} times (both blades), at 30 and 330 degrees {stab.HitsOn(1)} and {stab.HitsOn(11)}, the other nine never");
        return true;
    }
}
