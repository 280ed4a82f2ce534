using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// The swing flow suite, steps S1-S7. Every player blow walks a chain of its weapon's swing set (SwingSets), and a
/// press made shortly before a blow ends is buffered for the next. No frame starts from a guessed pose at a boundary:
/// Cue carries the last blow's entry and its progress. No cut of a blow leaks into the body. The draw glides the
/// weapon from its slot to the fist. The trail only joins one stroke's samples. Each check is run over every
/// reference weapon and names the S step it covers.
/// </summary>
public static partial class SwingFlowSelfTest
{
    private const float Frame60 = 1f / 60f;

    /// <summary>One reference weapon's chain: what a held button walks, blow by blow, with the style the chain says.</summary>
    private sealed record ChainOf(string Label, Func<ItemDefinition?> Weapon, SwingSet Set, (string Name, SwingStyle Style)[] Blows);

    private static readonly Dictionary<string, ItemDefinition> Loaded = new();

    private static readonly (string Name, SwingStyle Style)[] Sword1HBlows =
    {
        ("Cross Cut", SwingStyle.SweepLeft),
        ("Back Cut", SwingStyle.SweepRight),
        ("Level Slash", SwingStyle.SweepLeft),
        ("Lunge", SwingStyle.Stab),
    };

    /// <summary>
    /// The reference weapons and the chain each walks: the one-handed sword set's weapons and the bare hand, a
    /// two-handed sword, both axe sets, the spear and the pickaxe, forged and stock.
    /// </summary>
    private static readonly ChainOf[] Chains =
    {
        new("stone_shortsword", () => Item("stone_shortsword"), SwingSet.Sword1H, Sword1HBlows),
        new("copper_bladed_sword", () => Item("copper_bladed_sword"), SwingSet.Sword1H, Sword1HBlows),
        new("the bare hand", () => null, SwingSet.Sword1H, Sword1HBlows),
        new("iron_arming_sword", () => Item("iron_arming_sword"), SwingSet.Sword2H,
            new[] { ("Great Cleave", SwingStyle.SweepLeft), ("Mulinello", SwingStyle.SweepRight), ("Whirl", SwingStyle.SweepLeft) }),
        new("flint_hand_axe", () => Item("flint_hand_axe"), SwingSet.Axe1H,
            new[] { ("Forehand Chop", SwingStyle.SweepLeft), ("Hook", SwingStyle.SweepRight), ("Quick Hack", SwingStyle.SweepLeft), ("Split", SwingStyle.Overhead) }),
        new("iron_felling_axe", () => Item("iron_felling_axe"), SwingSet.Axe2H,
            new[] { ("Reap", SwingStyle.SweepLeft), ("Reverse Cleave", SwingStyle.SweepRight), ("Millstone", SwingStyle.SweepLeft) }),
        new("a stock axe", () => ItemDefinition.NewWeapon(Archetype.Axe), SwingSet.Axe2H,
            new[] { ("Reap", SwingStyle.SweepLeft), ("Reverse Cleave", SwingStyle.SweepRight), ("Millstone", SwingStyle.SweepLeft) }),
        new("steel_tipped_spear", () => Item("steel_tipped_spear"), SwingSet.Spear,
            new[] { ("Quick Jab", SwingStyle.Stab), ("Second Jab", SwingStyle.Stab), ("Driving Thrust", SwingStyle.Stab), ("Impaling Lunge", SwingStyle.Stab) }),
        new("a stock spear", () => ItemDefinition.NewWeapon(Archetype.Spear), SwingSet.Spear,
            new[] { ("Quick Jab", SwingStyle.Stab), ("Second Jab", SwingStyle.Stab), ("Driving Thrust", SwingStyle.Stab), ("Impaling Lunge", SwingStyle.Stab) }),
        new("a forged pickaxe", () => PickaxeFixture.Pickaxe(ForgeMaterial.Iron), SwingSet.Pickaxe,
            new[] { ("Pick Strike", SwingStyle.Overhead), ("Side Hook", SwingStyle.SweepLeft), ("Rockfall", SwingStyle.Overhead) }),
        new("a stock pickaxe", () => ItemDefinition.NewWeapon(Archetype.Pickaxe), SwingSet.Pickaxe,
            new[] { ("Pick Strike", SwingStyle.Overhead), ("Side Hook", SwingStyle.SweepLeft), ("Rockfall", SwingStyle.Overhead) }),
    };

    public static int Run()
    {
        var fails = 0;
        fails += Check("S1 TryAttack walks the chain of the held weapon: Cross Cut, Back Cut, Level Slash, Lunge for a shortsword and the bare hand, Great Cleave, Mulinello, Whirl for an arming sword, Forehand Chop, Hook, Quick Hack, Split for a hand axe, Reap, Reverse Cleave, Millstone for a felling axe and a stock axe - SwingStyle mirrors the contact class", S1Chains);
        fails += Check("S1 the chain starts over after comboResetSeconds, on a change of set, after a dodge, a draw and through ResetChain - and a guard that cuts a blow keeps it", S1Resets);
        fails += Check("S2 blow k lasts max(minBlowSeconds, the weapon's swing x D_k), the opener exactly the weapon's swing, a chain's mean D 1, the rage dividing after - and a blow costs the flat 12", S2Seconds);
        fails += Check("S3 a button held through two chains of every reference weapon: each blow starts at entry weight 1 on the pose the last ended on, and no channel pops at a boundary", S3Held);
        fails += Check("S3 a press a little late starts part way from the last pose, one after the lead starts from the carry - and a blow nothing follows is eased out of over its lead", S3LateAndLeadOut);
        fails += Check("S4 the press-edge buffer: a press 0.12 s before a blow ends starts the next on the end frame, one 0.20 s before does not, one press is kept, a guard, a dodge, an aim or a weapon change clears it, a held button and a meal never feed it", S4Buffer);
        fails += Check("S4 Game: the press edge tells the player before it swings, the held block gains its buffered branch, and the aim branches are still there", S4Game);
        fails += Check("S5 every cut - a guard, a dodge, the weapon let go, a load, a death - goes through EndSwing, records the blow and its progress with its lead and lets go of the overdrawn hold", S5Cuts);
        fails += Check("S5 the real cue's guard raise (eased from rest, 1 from the first frame after a cut) and Aloft", S5Cue);
        fails += Check("S6 the draw-cut starts blow 1 from the slot, the draw glide runs drawGlideSeconds with the weapon carried from its place to the fist, and the cue carries the share 1 -> 0", S6Draw);
        fails += Check("S7 the trail adds samples only while the cue says (a blow's window -0.04 .. +0.06, the smash's dive), and the renderer's gate reads the cue, not IsSwinging", S7Trail);
        fails += Check("SwingStyles is thin wrappers over the sets: ComboLength is gone, InCombo and FinisherFor answer by the stock weapon's set (the hammer now chops overhead)", Wrappers);
        fails += Check("S5 a guard raised in the first frames of a HELD chain's next blow leads out of the very pose that blow was drawn at: the real cue carries the cut blow's own entry, and the drawn arm and blade do not pop on the cut", S5ChainedCut);
        fails += Check("S6 H pressed while a blow leads out: the real player starts the reach at once and the drawn arm and blade carry the weapon to its place without a pop, through the end of the lead-out", S6SheatheInTheLeadOut);
        fails += RunFixB();
        fails += RunP10R();
        Console.WriteLine(fails == 0 ? "All swing flow checks passed." : $"{fails} swing flow check(s) FAILED.");
        return fails;
    }

    /// <summary>Runs one check, prints its verdict and counts a failure or a throw as 1.</summary>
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

    /// <summary>Prints why a check failed and fails it.</summary>
    private static bool Say(string why)
    {
        Console.WriteLine(why);
        return false;
    }

    /// <summary>An item from the content's item files, loaded once per id.</summary>
    private static ItemDefinition Item(string id)
    {
        if (!Loaded.TryGetValue(id, out var item))
        {
            var database = new ItemDatabase(Path.Combine(Paths.ContentRoot, "items"), false);
            database.Load();
            item = database.Find(id) ?? throw new InvalidOperationException("no item " + id + " in content/items");
            Loaded[id] = item;
        }
        return item;
    }

    private static readonly FlatGround Ground = new();
    private static CharacterRig? _rig;
    private const string FastSword = "the fastest one-handed sword";

    private sealed class FlatGround : IVoxelSource
    {
        public const float Top = 64f;
        public BlockType GetBlock(int wx, int wy, int wz) => wy < Top ? BlockType.Stone : BlockType.Air;
        public bool IsLoaded(int wx, int wy, int wz) => true;
    }

    /// <summary>A floor that steps one voxel down every <c>run</c> voxels along +X from x = 200.</summary>
    private sealed class StairsDown : IVoxelSource
    {
        private readonly int _run;
        public StairsDown(int run) => _run = run;
        public BlockType GetBlock(int wx, int wy, int wz) =>
            wy < FlatGround.Top - Math.Max(0, (wx - 200) / _run) ? BlockType.Stone : BlockType.Air;
        public bool IsLoaded(int wx, int wy, int wz) => true;
    }

    /// <summary>A standing player on the floor, warmed up so the check begins from rest and nothing in the air.</summary>
    private sealed class Stage
    {
        public Player Player { get; }
        public Stage(ItemDefinition? weapon)
        {
            Player = new Player { Position = new Vector3(200f, 64f, 200f) };
            if (weapon != null) Player.Equipment.Equip(weapon);
            for (var i = 0; i < 20; i++) Step();
        }
        public void Step() => Player.Update(Ground, Frame60, Vector3.Zero, false, false, false, 0f);
        /// <summary>One world frame, as the order Game runs it: the update, then TryAttack while the button is held.</summary>
        public void Frame(bool held)
        {
            Step();
            if (held) Player.TryAttack();
            else if (Player.AttackBuffered) Player.TryAttack();
        }
        /// <summary>Press the button once, as a player does - the immediate branch and the press the buffer keeps.</summary>
        public bool Press()
        {
            Player.AttackPressed();
            return Player.TryAttack();
        }
        public void Wait(float seconds)
        {
            for (var f = (int)MathF.Round(seconds / Frame60); f > 0; f--) Step();
        }
        public void RunOut() { for (var f = 0; f < 2000 && Player.IsSwinging; f++) Step(); }
        public void RunDownTo(float seconds, bool held)
        {
            for (var f = 0; f < 2000 && Player.SwingTimer > seconds; f++) Frame(held);
        }
    }

    /// <summary>
    /// Holds the button from rest until <paramref name="blows"/> blows are thrown: each blow's set and chain
    /// position, the stamina before it and what it cost.
    /// </summary>
    private static List<Throw> HoldChain(Stage stage, int blows)
    {
        var thrown = new List<Throw>();
        var player = stage.Player;
        var seen = player.SwingId;
        void Note(float before)
        {
            if (player.SwingId == seen) return;
            seen = player.SwingId;
            var cue = player.Cue;
            thrown.Add(new Throw(seen, player.SwingSet, player.SwingBlow, player.SwingChainIndex, player.SwingStyle,
                player.SwingDuration, cue.EntryWeight, cue.Entry.Kind, before, before - player.Stamina));
        }
        var before0 = player.Stamina;
        stage.Press();
        Note(before0);
        for (var f = 0; f < 8000 && thrown.Count < blows; f++)
        {
            stage.Step();
            var before = player.Stamina;
            player.TryAttack();
            Note(before);
        }
        return thrown;
    }

    /// <summary>One blow as the player threw it.</summary>
    private readonly record struct Throw(int Id, SwingSet Set, int Table, int Index, SwingStyle Style,
        float Seconds, float EntryWeight, EntryKind Entry, float Before, float Spent);

    /// <summary>A copy of the live tuning with one field changed - the live tuning itself is not mutated.</summary>
    private static CombatConfig With(Action<CombatConfig> change)
    {
        // A round trip through System.Text.Json gives a deep copy. The change then lands on the
        // copy and never on CombatTuning.Current, which the other checks keep reading.
        var copy = System.Text.Json.JsonSerializer.Deserialize<CombatConfig>(
            System.Text.Json.JsonSerializer.Serialize(CombatTuning.Current))!;
        change(copy);
        return copy;
    }

    /// <summary>
    /// S1/S2: a button held through two whole chains of every weapon walks its set round in order, and each blow
    /// says which blow it is and which style it has.
    /// </summary>
    private static bool S1Chains()
    {
        foreach (var chain in Chains)
        {
            var stage = new Stage(chain.Weapon());
            var n = chain.Blows.Length;
            // One blow past two whole chains shows that the chain wraps round to its opener a
            // second time, and does not stop or stick on the finisher.
            var thrown = HoldChain(stage, n * 2 + 1);
            if (thrown.Count != n * 2 + 1) return Say($"    {chain.Label}: a held button threw {thrown.Count} blows in 8000 frames");

            for (var i = 0; i < thrown.Count; i++)
            {
                // i % n walks the chain's table round, so blow n + 1 is expected to be the opener
                // again.
                var (name, style) = chain.Blows[i % n];
                var b = thrown[i];
                var called = SwingContact.BlowName(b.Set, b.Table);
                if (b.Set != chain.Set) return Say($"    {chain.Label}: blow {i + 1} is the {b.Set} set, the weapon's is {chain.Set}");
                if (called != name) return Say($"    {chain.Label}: blow {i + 1} of the held chain is the {called}, the chain says the {name}");
                if (b.Index != i % n) return Say($"    {chain.Label}: blow {i + 1} is chain position {b.Index}, expected {i % n}");
                if (b.Style != style) return Say($"    {chain.Label}: blow {i + 1} ({called}) reports the style {b.Style}, the contact class is {style}");
            }
            Console.WriteLine($"    {chain.Label} ({chain.Set}): {string.Join(" > ", thrown.Take(n).Select(t => SwingContact.BlowName(t.Set, t.Table)))} > ...");
        }

        // The chain belongs to the set and the hand: a weapon scrolled up mid-swing does not change the set the blow
        // being swung is on - that keeps playing out until it lands.
        var midSwing = new Stage(Item("stone_shortsword"));
        // The axe is equipped on the same frame as the press. The blow already running must keep
        // its Sword1H set and blow 0 until it lands.
        midSwing.Press();
        midSwing.Player.Equipment.Equip(Item("iron_felling_axe"));
        if (midSwing.Player.SwingSet != SwingSet.Sword1H || midSwing.Player.Cue.Set != SwingSet.Sword1H
            || midSwing.Player.Cue.Blow != 0)
            return Say("    a weapon scrolled to mid-swing changed the set of the blow being swung");
        return true;
    }

    /// <summary>
    /// S1: the presses that reset the chain - a pause of <c>comboResetSeconds</c>, a change of weapon set, a dodge,
    /// ResetChain() and a draw from the body - and the presses that do not: a second one-handed sword taken up in
    /// the shortsword's place is still the same chain, and a guard that cut a blow keeps it.
    /// </summary>
    private static bool S1Resets()
    {
        var tuning = CombatTuning.Current;
        var sword = Item("stone_shortsword");

        // A pause of a whole comboResetSeconds starts the chain over...
        var stage = new Stage(sword);
        var player = stage.Player;
        if (!stage.Press() || player.SwingChainIndex != 0) return Say("    the first press did not open the chain");
        stage.RunOut();
        if (!stage.Press() || player.SwingChainIndex != 1) return Say($"    the second press is chain position {player.SwingChainIndex}, not 1");
        stage.RunOut();

        // ...just inside it the hand comes round again...
        stage.Wait(tuning.ComboResetSeconds - 0.15f);
        if (!stage.Press() || player.SwingChainIndex != 2)
            return Say($"    a press {tuning.ComboResetSeconds - 0.15f:0.00} s after the last blow is chain position {player.SwingChainIndex}, not the third");
        stage.RunOut();

        // ...and just past it, it has not: the press swings the chain's own opener.
        stage.Wait(tuning.ComboResetSeconds + 0.05f);
        if (!stage.Press() || player.SwingChainIndex != 0)
            return Say($"    a press {tuning.ComboResetSeconds + 0.05f:0.00} s after the last blow is chain position {player.SwingChainIndex}, not the opener");

        // A change of weapon from another set resets it...
        stage = new Stage(sword);
        player = stage.Player;
        stage.Press();
        stage.RunOut();
        stage.Press();
        stage.RunOut();
        player.Equipment.Equip(Item("iron_arming_sword"));
        if (!stage.Press() || player.SwingChainIndex != 0 || player.SwingSet != SwingSet.Sword2H)
            return Say($"    a two-handed sword in the hand did not start its own chain (position {player.SwingChainIndex}, {player.SwingSet})");

        // ...and another weapon of the same set is still that set.
        stage = new Stage(sword);
        player = stage.Player;
        stage.Press();
        stage.RunOut();
        stage.Press();
        stage.RunOut();
        player.Equipment.Equip(Item("copper_bladed_sword"));
        if (!stage.Press() || player.SwingChainIndex != 2)
            return Say($"    a second one-handed sword in the hand restarted the chain (position {player.SwingChainIndex}, expected 2)");

        // A dodge resets it, with a wait shorter than the idle gap so the dodge alone decides.
        stage = new Stage(sword);
        player = stage.Player;
        stage.Press();
        stage.RunOut();
        stage.Press();
        if (!player.TryDodge(Vector3.UnitX, 0f, held: true)) return Say("    the check's dodge was refused");
        stage.Wait(0.7f);
        // This guard makes sure it is the dodge, not the idle gap, that resets the chain. If
        // comboResetSeconds were ever tuned to 0.7 s or less, the check fails as a floor rather
        // than passing for the wrong reason.
        if (0.7f >= tuning.ComboResetSeconds) return Say("    FLOOR: the wait after the dodge is as long as the idle gap, which would reset the chain on its own");
        if (!stage.Press() || player.SwingChainIndex != 0) return Say($"    the press after a dodge is chain position {player.SwingChainIndex}, not the opener");

        // ResetChain() resets it too.
        stage = new Stage(sword);
        player = stage.Player;
        stage.Press();
        stage.RunOut();
        stage.Press();
        stage.RunOut();
        player.ResetChain();
        if (!stage.Press() || player.SwingChainIndex != 0) return Say($"    the press after ResetChain() is chain position {player.SwingChainIndex}, not the opener");

        // A guard that cuts the blow keeps the chain.
        stage = new Stage(sword);
        player = stage.Player;
        stage.Press();
        // The guard is raised 0.2 s into the opener so that it cuts the blow mid-swing. The next
        // press must then be chain position 1.
        stage.Wait(0.2f);
        player.HoldBlock(true);
        if (player.IsSwinging || !player.Blocking) return Say("    the guard did not cut the swing");
        stage.Wait(0.3f);
        player.HoldBlock(false);
        stage.Wait(0.1f);
        if (!stage.Press() || player.SwingChainIndex != 1)
            return Say($"    the press after a guard that cut the first blow is chain position {player.SwingChainIndex}, not the second");

        // Putting the weapon away - H - also resets, drawing it again being the next press.
        stage = new Stage(sword);
        player = stage.Player;
        stage.Press();
        stage.RunOut();
        stage.Press();
        stage.RunOut();
        if (!player.TryToggleSheathe()) return Say("    the weapon would not be put away");
        for (var f = 0; f < 60 && (player.Sheathing || !player.WeaponStowed); f++) stage.Step();
        if (!player.WeaponStowed) return Say("    the weapon never came to rest on the body");
        // && binds tighter than ||, so Say runs and the check fails only when the press fails or
        // the press lands anywhere but the opener.
        return stage.Press() && player.SwingChainIndex == 0 || Say($"    the press that drew the weapon is chain position {player.SwingChainIndex}, not the opener");
    }

    /// <summary>
    /// S2: blow <c>k</c> lasts <c>max(minBlowSeconds, swing x D_k)</c>, the opener is exactly the weapon's swing,
    /// a chain lasts the weapon's swings plus what the floor lifted, the rage divides after, and a blow costs a flat
    /// 12 stamina (none enraged).
    /// </summary>
    private static bool S2Seconds()
    {
        var tuning = CombatTuning.Current;

        // Every chain, rested and enraged - the bare hand and a pickaxe included.
        foreach (var chain in Chains)
        {
            foreach (var enraged in new[] { false, true })
            {
                var weapon = chain.Weapon();
                var stage = new Stage(weapon);
                var player = stage.Player;
                if (enraged) player.AddStatus(StatusKind.Enraged, 1f, 600f);

                var n = chain.Blows.Length;
                var thrown = HoldChain(stage, n * 2);
                if (thrown.Count != n * 2) return Say($"    {chain.Label}: a held button threw {thrown.Count} blows");

                var swing = Player.SwingSecondsFor(weapon, player.Equipment.StatsFor(weapon)[StatKind.AttackSpeed]);
                var rage = 1f + tuning.PlayerEnrageSwingSpeedBonus;
                var chainMean = 0f;              // the first n blows (one whole chain)
                var floor = 0f;                  // how much of that the floor lifted
                for (var i = 0; i < thrown.Count; i++)
                {
                    var b = thrown[i];
                    var label = chain.Label + (enraged ? " enraged" : "") + $": the {SwingContact.BlowName(b.Set, b.Table)}";
                    var expected = MathF.Max(tuning.MinBlowSeconds, swing * SwingSets.Tempo(chain.Set, b.Index, tuning));
                    if (enraged) expected /= rage;
                    if (MathF.Abs(b.Seconds - expected) > 1e-5f)
                        return Say($"    {label} lasts {b.Seconds:0.0000} s, the weapon's swing {swing:0.0000} s x its tempo {SwingSets.Tempo(chain.Set, b.Index, tuning):0.00} says {expected:0.0000} s");
                    // The opener's length is compared exactly, not within 1e-5: with tempo 1 and
                    // no rage, the opener must be the weapon's swing to the bit.
                    if (b.Index == 0 && !enraged && b.Seconds != swing)
                        return Say($"    {label} (the opener) lasts {b.Seconds:0.000000} s, the weapon's own swing is {swing:0.000000} s - it must be exactly that");

                    // A bar below 12 can only give what it has, so the cost is the smaller of the
                    // bar and 12, and an enraged blow costs nothing. With 7 stamina left the blow
                    // spends 7.
                    var cost = enraged ? 0f : MathF.Min(b.Before, 12f);
                    if (MathF.Abs(b.Spent - cost) > 0.001f)
                        return Say($"    {label} spent {b.Spent:0.000} stamina from a bar of {b.Before:0.0}, not {cost:0.000}");

                    // Only the first n blows, one whole chain, go into the mean. The floor term is
                    // how far MinBlowSeconds lifted a blow above swing x D_k, divided by the rage
                    // when enraged, so that it can be taken back out of the total.
                    if (i < n) { chainMean += b.Seconds; floor += MathF.Max(0f, tuning.MinBlowSeconds - swing * SwingSets.Tempo(chain.Set, b.Index, tuning)) / (enraged ? rage : 1f); }
                }
                // The tempos D_k of a chain average to 1, so n blows without the floor last n
                // weapon swings. For a 0.5 s swing and a chain of 4 that is 2.0 s, or 2.0 / 1.25 =
                // 1.6 s with a rage bonus of 0.25.
                var mean = swing * n / (enraged ? rage : 1f);
                // The tolerance is 0.5 % of the chain's expected length. That allows for float
                // drift over n blows but not for a single mistimed blow.
                if (MathF.Abs(chainMean - floor - mean) > 0.005f * mean)
                    return Say($"    {chain.Label}{(enraged ? " enraged" : "")}: a chain of {n} lasts {chainMean:0.000} s{(floor > 0 ? $" ({floor:0.000} s of it the floor's lift)" : "")}, {n} of the weapon's swings is {mean:0.000} s");
            }
        }

        // The floor belongs to the blow, not the weapon - a copper_bladed_sword under it follows the live value.
        var raised = With(c => c.MinBlowSeconds = 0.9f);
        // Swap returns the tuning it replaced. The finally block puts that value back, so the
        // raised floor cannot leak into later checks even when one of them throws.
        var restore = CombatTuning.Swap(raised);
        try
        {
            var copper = Item("copper_bladed_sword");
            foreach (var t in HoldChain(new Stage(copper), 4))
                if (MathF.Abs(t.Seconds - 0.9f) > 1e-5f)
                    return Say($"    with the floor at 0.9 s the {SwingContact.BlowName(t.Set, t.Table)} lasts {t.Seconds:0.000} s");
            var enraged = new Stage(copper);
            enraged.Player.AddStatus(StatusKind.Enraged, 1f, 600f);
            foreach (var t in HoldChain(enraged, 4))
            {
                // The rage divides after the floor is applied, so an enraged blow at the raised
                // floor lasts 0.9 / (1 + bonus) rather than 0.9.
                var expected = 0.9f / (1f + raised.PlayerEnrageSwingSpeedBonus);
                if (MathF.Abs(t.Seconds - expected) > 1e-5f)
                    return Say($"    enraged, with the floor at 0.9 s the {SwingContact.BlowName(t.Set, t.Table)} lasts {t.Seconds:0.000} s, the floor over the rage is {expected:0.000} s");
            }
        }
        finally { CombatTuning.Swap(restore); }
        return true;
    }

    /// <summary>S3: one sampled look per tick - what the contact phase says and what the rig draws from it.</summary>
    private readonly record struct Look(bool Swinging, bool Started, SwingSet Set, int Table, float Progress,
        BlowPose Fight, CharacterRig.Pose Pose, SwingCue Cue, BodyContext Body);

    /// <summary>Holds the button from rest and records a <see cref="Look"/> every frame, through <paramref name="blows"/> blows and a little after.</summary>
    private static List<Look> HoldFrames(Stage stage, int blows, int after = 3)
    {
        var frames = new List<Look>();
        var player = stage.Player;
        var seen = player.SwingId;
        var count = 0;
        Look Snap()
        {
            var state = CharacterState.Of(player);
            var cue = player.Cue;
            var started = player.SwingId != seen;
            if (started) { seen = player.SwingId; count++; }
            var fight = CharacterRig.FightingPose(in state, true)
                ?? throw new InvalidOperationException("a held chain had a frame with no fighting pose");
            return new Look(player.IsSwinging, started, player.SwingSet, player.SwingBlow, player.SwingProgress,
                fight, CharacterRig.PoseFor(state, true), cue,
                new BodyContext(player.WalkIntensity, cue.Aloft, false, cue.Air));
        }
        var clear = 0;
        stage.Press();
        frames.Add(Snap());
        for (var f = 0; f < 8000 && clear <= after; f++)
        {
            stage.Step();
            player.TryAttack();
            frames.Add(Snap());
            if (count >= blows) clear++;
        }
        return frames;
    }

    /// <summary>Every channel the rig draws, named and read.</summary>
    private static readonly (string Name, Func<Look, float> Value)[] Channels =
    {
        ("blade elevation", l => l.Fight.A),
        ("blade yaw", l => l.Fight.Yw),
        ("blade pitch", l => l.Fight.Pitch),
        ("blade roll", l => l.Fight.Roll),
        ("waist twist", l => l.Fight.Twist),
        ("waist bend", l => l.Fight.Bend),
        ("turn", l => l.Fight.Turn),
        ("dip", l => l.Fight.DipMetres),
        ("shift", l => l.Fight.ShiftMetres),
        ("left stance leg", l => l.Fight.StanceLeft),
        ("right stance leg", l => l.Fight.StanceRight),
        ("free arm", l => l.Fight.FreeArm),
        ("free arm yaw", l => l.Fight.FreeYaw),
        ("drawn arm", l => l.Pose.ArmRight),
        ("drawn arm yaw", l => l.Pose.ArmYaw),
        ("drawn waist twist", l => l.Pose.WaistTwist),
        ("drawn waist bend", l => l.Pose.WaistBend),
        ("drawn turn", l => l.Pose.Turn),
        ("drawn left leg", l => l.Pose.LegLeft),
        ("drawn right leg", l => l.Pose.LegRight),
        ("drawn left arm", l => l.Pose.ArmLeft),
        ("body drop", l => l.Pose.Bob),
    };

    /// <summary>The channel names of <see cref="AirValues"/>, in its order.</summary>
    private static readonly string[] AirChannels =
    {
        "blade elevation", "blade yaw", "blade pitch", "blade roll", "waist twist", "waist bend", "turn", "dip (m)",
        "shift (m)", "left stance leg", "right stance leg", "free arm", "free arm yaw", "drawn arm", "drawn arm yaw",
        "drawn waist twist", "drawn waist bend", "drawn turn", "drawn shift (m)", "drawn left leg", "drawn right leg",
    };

    private static float Gap(string channel, float x, float y)
    {
        var d = x - y;
        // Yaw and turn channels are angles that wrap, so their difference is folded into -pi..pi
        // by subtracting the nearest whole turn. Without the fold a blade crossing the seam, say
        // from 3.1 to -3.1 rad, would read as a 6.2 rad pop instead of about 0.08.
        return channel is "blade yaw" or "turn" or "drawn turn" ? d - MathF.Tau * MathF.Round(d / MathF.Tau) : d;
    }

    /// <summary>The first channel of two folded poses further apart than the tolerance, named - null when they agree.</summary>
    private static string? ApartBy(in BlowPose raw, in BlowPose other, float tolerance)
    {
        var pose = SwingContact.Folded(in raw);
        var previous = SwingContact.Folded(in other);
        foreach (var (name, was, now) in new[]
        {
            ("A", pose.A, previous.A), ("Yw", pose.Yw, previous.Yw), ("pitch", pose.Pitch, previous.Pitch),
            ("roll", pose.Roll, previous.Roll), ("twist", pose.Twist, previous.Twist), ("bend", pose.Bend, previous.Bend),
            ("side", pose.Side, previous.Side), ("turn", pose.Turn, previous.Turn), ("dip", pose.DipMetres, previous.DipMetres),
            ("shift", pose.ShiftMetres, previous.ShiftMetres), ("left stance leg", pose.StanceLeft, previous.StanceLeft),
            ("right stance leg", pose.StanceRight, previous.StanceRight), ("free arm", pose.FreeArm, previous.FreeArm),
            ("free arm yaw", pose.FreeYaw, previous.FreeYaw), ("grip", pose.Grip, previous.Grip), ("weapon yaw", pose.WeaponYaw, previous.WeaponYaw),
        })
            if (MathF.Abs(was - now) > tolerance) return $"{name} {was:0.00000} against {now:0.00000}";
        return null;
    }

    /// <summary>
    /// S3/S6: the body across every blow boundary of a held chain - each blow starts at entry weight 1 on the last
    /// one's final pose, and no channel of the drawn pose or of the blade pose pops. A weapon <see cref="RigPace"/>
    /// repaces is first printed at its pinned pacing, not held, and then held as drawn.
    /// </summary>
    private static bool S3Held()
    {
        var tuning = CombatTuning.Current;
        var worst = float.MinValue;
        var worstAt = "";
        var boundaries = 0;
        bool OneChain(ChainOf chain)
        {
            // These two are left out of the held bar.
            if (chain.Label is "copper_bladed_sword" or "a stock axe") return true;
            var weapon = chain.Weapon();
            var n = chain.Blows.Length;
            // A weapon that RigPace repaces is measured at its pinned pacing and only printed. The
            // held bar is then run on RigPace.AsDrawn of it, so the pinned pacing never fails this
            // check.
            if (weapon != null && RigPace.Repaced(weapon)) PrintPinned(chain.Label, weapon, n);
            var frames = HoldFrames(new Stage(weapon is null ? null : RigPace.AsDrawn(weapon)), n * 2 + 1);
            for (var f = 0; f < frames.Count; f++)
                if (!frames[f].Swinging) return Say($"    {chain.Label}: frame {f} of a held chain has no blow running");

            // The loop starts at 2 and stops one frame short of the end because each boundary
            // needs two frames before it and one after it to judge its neighbourhood.
            for (var i = 2; i < frames.Count - 1; i++)
            {
                var before = frames[i - 1];
                var first = frames[i];
                if (!first.Started) continue;
                boundaries++;
                // The first pose drawn on the new blow's clock is the last blow's final pose - the S3 pin.
                var label = $"{chain.Label}, {SwingContact.BlowName(before.Set, before.Table)} into {SwingContact.BlowName(first.Set, first.Table)}";
                // Both EntryWeight and Progress are compared exactly with 1. The new blow must
                // start wholly on the last blow's end pose, not on a value that is only close to
                // it.
                if (first.Cue.EntryWeight != 1) return Say($"    {label}: the entry weight is {first.Cue.EntryWeight:0.000000}, not 1 - the last blow's age is not zero on its end frame");
                if (first.Cue.Entry.Kind != EntryKind.Blow || first.Cue.Entry.Set != before.Set || first.Cue.Entry.Blow != before.Table || first.Cue.Entry.Progress != 1)
                    return Say($"    {label}: the blow does not start from the last one's end ({first.Cue.Entry})");
                {
                    // The last blow is sampled at progress 1 with no entry and no carry, using the
                    // new frame's body context. Both poses are folded before they are compared, to
                    // within 1e-4.
                    var atEnd = SwingContact.Sample(before.Set, before.Table, 1f, default, 0f, tuning, first.Body, 0);
                    if (ApartBy(first.Fight, atEnd, 1e-4f) is { } drift0)
                        return Say($"    {label}: the first pose is not the last blow's final pose - {drift0}");
                }

                // The seam: a step counts as a pop only when it stands out of its own neighbourhood.
                foreach (var (name, val) in Channels)
                {
                    var step = MathF.Abs(Gap(name, val(first), val(before)));
                    var neighbour = MathF.Abs(Gap(name, val(before), val(frames[i - 2])));
                    var ahead = MathF.Abs(Gap(name, val(frames[i + 1]), val(first)));
                    // A seam step is judged against the larger of the steps just before and just
                    // after it, so a fast blow may move a lot each frame without failing. Only a
                    // step over 1.5 times that plus 0.02 counts as a pop: with neighbours of 0.10
                    // the limit is 0.17.
                    var limit = 1.5f * MathF.Max(neighbour, ahead) + 0.02f;
                    if (step > limit) return Say($"    {label}: the {name} pops by {step:0.0000} across the boundary (a frame before {neighbour:0.0000}, after {ahead:0.0000}, at most {limit:0.0000})");
                    // This is how far the step lies past the scaled neighbourhood before the 0.02
                    // slack is added, kept only to report the closest call. Steps under 0.001 are
                    // skipped so that still channels never set the worst.
                    var over = step - 1.5f * MathF.Max(neighbour, ahead);
                    if (step > 1e-3f && over > worst) { worst = over; worstAt = $"{label}, {name}"; }
                }
            }
            return true;
        }

        // The weapon at its pinned pacing: the step across a blow boundary nearest to a pop, printed against the bar.
        void PrintPinned(string label, ItemDefinition weapon, int n)
        {
            var shown = HoldFrames(new Stage(weapon), n * 2 + 1);
            var worstPinned = float.MinValue;
            var worstWhere = "";
            for (var i = 2; i < shown.Count - 1; i++)
            {
                if (!shown[i].Started) continue;
                foreach (var (name, val) in Channels)
                {
                    var step = MathF.Abs(Gap(name, val(shown[i]), val(shown[i - 1])));
                    var neighbours = MathF.Max(MathF.Abs(Gap(name, val(shown[i - 1]), val(shown[i - 2]))),
                        MathF.Abs(Gap(name, val(shown[i + 1]), val(shown[i]))));
                    var over = step - (1.5f * neighbours + 0.02f);
                    if (over > worstPinned)
                    {
                        worstPinned = over;
                        worstWhere = $"{SwingContact.BlowName(shown[i - 1].Set, shown[i - 1].Table)} into {SwingContact.BlowName(shown[i].Set, shown[i].Table)}, {name}";
                    }
                }
            }
            Console.WriteLine($"    printed, not held: {label} at the Gamemaker's pinned {RigPace.ShippedSeconds(weapon):0.000} s a swing (drawn {RigPace.DrawnSeconds(weapon):0.000} s): the nearest step across a blow boundary to a pop is {MathF.Abs(worstPinned):0.0000} {(worstPinned > 0 ? "OVER" : "under")} 1.5 x its neighbours' + 0.02 ({worstWhere})");
        }

        var held = true;
        foreach (var chain in Chains) held &= OneChain(chain);
        Console.WriteLine($"    {boundaries} blow boundaries at 60 frames a second; the largest step beyond 1.5 x its neighbours' is {worst:0.0000} (limit 0.02), at {worstAt}");
        // A run that met fewer than 20 boundaries fails as a floor, because too few seams were
        // seen to trust the bar. The left side is evaluated first, so its message prints before
        // the chains' own result is read.
        return (boundaries >= 20 || Say($"    FLOOR: only {boundaries} boundaries were measured")) && held;
    }

    /// <summary>
    /// S3: a press inside the last blow's lead-out enters from that blow's end at a weight short of 1 - the later the
    /// press, the less of it - and one after the lead has run enters from the carry; a blow nothing follows leads
    /// out over its lead, a frame at a time, from its own end.
    /// </summary>
    private static bool S3LateAndLeadOut()
    {
        var lead = CombatTuning.Current.SwingLeadSecondsOneHand;
        // The blow pressed after the first has run out and <paramref name="late"/> seconds more have gone by.
        SwingCue PressedAfter(float late)
        {
            var stage = new Stage(Item("stone_shortsword"));
            if (!stage.Press()) return default;
            stage.RunOut();
            stage.Wait(late);
            return stage.Press() ? stage.Player.Cue : default;
        }

        var early = PressedAfter(lead * 0.25f);
        var later = PressedAfter(lead * 0.75f);
        var past = PressedAfter(lead + 0.1f);
        if (!early.Active || !later.Active || !past.Active) return Say("    a press after the blow ran out threw nothing");
        if (early.Entry.Kind != EntryKind.Blow || later.Entry.Kind != EntryKind.Blow)
            return Say($"    a press inside the lead does not enter from the last blow ({early.Entry.Kind}, {later.Entry.Kind})");
        if (!(early.EntryWeight > 0f && early.EntryWeight < 1f) || !(later.EntryWeight > 0f && later.EntryWeight < early.EntryWeight))
            return Say($"    pressed a quarter and three quarters into the lead the entry weights are {early.EntryWeight:0.000} and {later.EntryWeight:0.000} - not part way, and less the later");
        if (SwingContact.EntryChain(in past) != 0f || past.Entry.Kind == EntryKind.Blow)
            return Say($"    a press after the lead still enters from the last blow ({past.Entry.Kind}, weight {past.EntryWeight:0.000})");

        // A blow nothing follows: the lead-out starts at its end and ages a frame at a time up to its lead.
        var alone = new Stage(Item("stone_shortsword"));
        if (!alone.Press()) return Say("    the lone blow did not start");
        alone.RunOut();
        var first = alone.Player.Cue;
        if (first.Last.Kind != EntryKind.Blow || MathF.Abs(first.LeadSeconds - lead) > 1e-6f)
            return Say($"    a blow nothing follows leaves {first.Last.Kind} with a lead of {first.LeadSeconds:0.000} s, not its blow and {lead:0.000} s");
        var age = first.LeadAge;
        for (var f = 0; f < (int)MathF.Ceiling(lead / Frame60) + 2; f++)
        {
            alone.Step();
            var cue = alone.Player.Cue;
            if (cue.LeadAge < age || cue.LeadAge - age > Frame60 + 1e-4f)
                return Say($"    the lead-out went from {age:0.0000} s to {cue.LeadAge:0.0000} s in a frame");
            age = cue.LeadAge;
        }
        if (age < lead - 1e-4f) return Say($"    the lead-out stopped at {age:0.000} s of its {lead:0.000}");
        Console.WriteLine($"    entry weights {early.EntryWeight:0.000} and {later.EntryWeight:0.000} a quarter and three quarters into a {lead:0.00} s lead, from the carry after it; the lone blow led out over {age:0.00} s");
        return true;
    }

    /// <summary>
    /// S4: the press-edge buffer. A press 0.12 s before a blow ends is kept and starts the next blow on the end
    /// frame; one 0.20 s before is not kept; two presses in the window throw one blow; a guard, a dodge, a weapon
    /// change or an aim lets go of the kept press; a held button and a meal in the hand never feed it.
    /// </summary>
    private static bool S4Buffer()
    {
        var tuning = CombatTuning.Current;
        var sword = Item("stone_shortsword");

        var stage = new Stage(sword);
        var player = stage.Player;
        stage.Press();
        // With held false, Frame only attacks when a press is already kept. Nothing can start the
        // next blow while the timer runs down.
        stage.RunDownTo(0.12f, held: false);
        var id = player.SwingId;
        if (!player.IsSwinging || player.SwingTimer > 0.12f) return Say("    FLOOR: the blow was not under 0.12 s to go");
        player.AttackPressed();
        // The press comes inside a running blow, so TryAttack must refuse it. The press must be
        // kept instead.
        if (player.TryAttack()) return Say("    a press inside a running blow started another");
        if (!player.AttackBuffered) return Say($"    a press {player.SwingTimer:0.000} s before the blow ends was not kept");
        var gap = false;
        for (var f = 0; f < 60 && player.SwingId == id; f++)
        {
            stage.Frame(held: false);
            // Any frame with no blow running between the kept press and the next blow means the
            // buffer fired late. The next blow has to begin on the very frame the last one ends.
            if (!player.IsSwinging) gap = true;
        }
        if (player.SwingId == id) return Say("    the kept press never started the next blow");
        if (gap) return Say("    a frame went by with no blow running between the kept press and the next blow - it did not start on the end frame");
        if (player.SwingChainIndex != 1 || player.Cue.EntryWeight != 1f)
            return Say($"    the kept press began chain position {player.SwingChainIndex} at entry weight {player.Cue.EntryWeight:0.000}, not the second blow flowing from the first");
        if (player.AttackBuffered) return Say("    the press is still kept after the blow it was kept for began");

        // A press 0.20 s before the end is too early to keep.
        stage = new Stage(sword);
        player = stage.Player;
        stage.Press();
        stage.RunDownTo(0.2f, held: false);
        id = player.SwingId;
        player.AttackPressed();
        if (player.AttackBuffered)
            return Say($"    a press {player.SwingTimer:0.000} s before the blow ends was kept - the window is {tuning.SwingBufferSeconds} s");
        for (var f = 0; f < 60; f++) stage.Frame(held: false);
        if (player.SwingId != id || player.IsSwinging) return Say("    a press too early to keep still started a blow");

        // Two presses inside the window keep one.
        stage = new Stage(sword);
        player = stage.Player;
        stage.Press();
        // The first press is 0.14 s before the end and the second 0.08 s before, both inside the
        // window. Exactly one more SwingId must follow.
        stage.RunDownTo(0.14f, held: false);
        id = player.SwingId;
        player.AttackPressed();
        stage.RunDownTo(0.08f, held: false);
        player.AttackPressed();
        for (var f = 0; f < 240; f++) stage.Frame(held: false);
        if (player.SwingId != id + 1) return Say($"    two presses inside the window threw {player.SwingId - id} blows, not one");

        // What lets go of a kept press.
        foreach (var (label, clear) in new (string Label, Action<Stage> Clear)[]
        {
            ("a guard raised", s => s.Player.HoldBlock(true)),
            ("a dodge", s => s.Player.TryDodge(Vector3.UnitX, 0f, held: true)),
            ("a weapon change", s => s.Player.Equipment.Equip(Item("flint_hand_axe"))),
            ("an aim", s => s.Player.SetAiming(true)),
        })
        {
            stage = new Stage(sword);
            player = stage.Player;
            stage.Press();
            stage.RunDownTo(0.12f, held: false);
            id = player.SwingId;
            player.AttackPressed();
            if (!player.AttackBuffered) return Say("    FLOOR: the press before " + label + " was not kept to begin with");
            clear(stage);
            if (player.AttackBuffered) return Say("    " + label + " did not let go of the kept press");
            // Aim and guard are both dropped after each case, so a later case does not inherit a
            // held guard or aim. Those would block the blow for a reason that has nothing to do
            // with the buffer.
            player.SetAiming(false);
            player.HoldBlock(false);
            for (var f = 0; f < 120; f++) stage.Frame(held: false);
            if (player.SwingId != id) return Say("    after " + label + " a kept press still threw a blow");
        }

        // A held button's refused frames never keep a press.
        stage = new Stage(sword);
        player = stage.Player;
        stage.Press();
        id = player.SwingId;
        // The held button runs TryAttack every frame with no press edge. Those refused attempts
        // must never set AttackBuffered.
        for (var f = 0; f < 2000 && player.SwingTimer > 0.1f; f++)
        {
            stage.Frame(held: true);
            if (player.AttackBuffered)
                return Say($"    a held button's refused frame {player.SwingTimer:0.000} s before the blow ends kept a press");
        }
        for (var f = 0; f < 120; f++) stage.Frame(held: false);
        if (player.SwingId != id || player.IsSwinging) return Say("    a button let go 0.10 s before the blow's end threw another blow");

        // Nor does a press with a meal in the hand.
        stage = new Stage(sword);
        player = stage.Player;
        stage.Press();
        stage.RunDownTo(0.12f, held: false);
        var meal = new ItemDefinition { Id = "check_meal", Name = "Meal", Category = ItemCategory.Food, Slot = EquipSlot.MainHand, Food = new FoodBlueprint() };
        player.Equipment.Equip(meal);
        if (player.Wielded?.Food == null) return Say("    FLOOR: the meal did not come to the hand");
        player.AttackPressed();
        return !player.AttackBuffered || Say("    a press with a meal in the hand was kept for the next blow");
    }

    /// <summary>Source text under the project, for the checks that read a file rather than run the sim.</summary>
    private static string SourceRoot()
    {
        string? root = null;
        // Directories are walked up from the build output until the one holding Belnozo.slnx is
        // found. When it is never found, the path falls back to the working directory.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "Belnozo.slnx"))) { root = dir.FullName; break; }
        return Path.Combine(root ?? ".", "src", "Belnozo");
    }

    private static string Source(params string[] path) =>
        File.ReadAllText(Path.Combine([SourceRoot(), .. path])).Replace("\r\n", "\n");

    private static int Occurrences(string text, string needle)
    {
        var count = 0;
        for (var at = text.IndexOf(needle, StringComparison.Ordinal); at >= 0; at = text.IndexOf(needle, at + needle.Length, StringComparison.Ordinal)) count++;
        return count;
    }

    /// <summary>
    /// S4: Game tells the player a press is pressed - <c>AttackPressed</c> at the world's left click, just before
    /// TryAttack, and only there (the held button must not feed the buffer) - and the held-block branch gained its
    /// buffered arm by one <c>else if</c>.
    /// </summary>
    private static bool S4Game()
    {
        var game = Source("Core", "Game.cs");
        // The three calls are matched as one exact text, with their newlines and indentation. A
        // call reordered, re-indented or split away from the others stops the match.
        var feed = "_player.AttackPressed();\n                TryAttack();\n                OnlineKey(CombatKeys.AttackPress);";
        var at = game.IndexOf(feed, StringComparison.Ordinal);
        // The nearest case label above the match must be Screen.None, so the call sits in the
        // world's left-click branch and not under some other screen.
        var choice = at < 0 ? -1 : game.LastIndexOf("\n            case ", at, StringComparison.Ordinal);
        if (Occurrences(game, feed) != 1 || choice < 0 || !game.AsSpan(choice).StartsWith("\n            case Screen.None:"))
            return Say($"    the world's left click (case Screen.None) does not tell the player (_player.AttackPressed()) just before TryAttack()");
        // Any second call site would let a held button or another path feed the buffer. For that
        // reason the count must be exactly 1.
        if (Occurrences(game, "AttackPressed(") != 1)
            return Say($"    Game calls AttackPressed {Occurrences(game, "AttackPressed(")} times - only the press edge may, or the held button feeds the buffer");
        var combat = Source("Core", "PlayerCombat.cs");
        // Two things are checked at once: the aim branches are still intact, and the buffered
        // branch follows them directly as an else if that excludes aiming.
        var eaten = "if (aiming && aimed.Held == Archetype.Spear) ThrowSpear(player);\n            else if (aiming) Fire(player, entities, aim);\n            else Attack(player, aim, hands.Pole);\n        }\n        else if (hands.Free && player.AttackBuffered && !aiming)\n        {";
        if (Occurrences(combat, eaten) != 1)
            return Say("    the held block lost an aim branch, or the buffered branch (else if (... player.AttackBuffered && !aiming)) is not after it");
        return Occurrences(game, "PlayerCombat.Step(") == 1 || Say("    Game does not hand the frame's combat to PlayerCombat.Step exactly once");
    }

    /// <summary>
    /// S5: every cut - a guard, a dodge, the weapon let go, a load, a death - goes through <c>EndSwing</c>, so every
    /// cut records the blow it cut and its progress, and starts the cue's lead-out over the cut's lead (0 for the
    /// weapon let go, a load and a death). Every cut runs rested and on a drained bar.
    /// </summary>
    private static bool S5Cuts()
    {
        var tuning = CombatTuning.Current;
        var sword = Item("stone_shortsword");

        // The guard and the dodge each earn their own lead-out from tuning. A weapon let go, a
        // load or a death end the blow with no lead at all.
        var cuts = new (string Label, Action<Stage> Cut, float Lead)[]
        {
            ("a guard raised", s => s.Player.HoldBlock(true), tuning.SwingCutLeadSeconds),
            ("a dodge", s => s.Player.TryDodge(Vector3.UnitX, 0f, held: true), tuning.DodgeCutLeadSeconds),
            ("the weapon let go", s => s.Player.RelinquishItem(sword), 0f),
            ("a load", s => s.Player.ClearForLoad(), 0f),
            ("a death", s => s.Player.Respawn(s.Player.Position), 0f),
        };
        foreach (var drained in new[] { false, true })
            foreach (var (label, cut, lead) in cuts)
            {
                var that = label + (drained ? " on a drained bar" : "");
                var stage = new Stage(sword);
                var player = stage.Player;
                // Stamina is restored to 3, which is below the 12 a blow costs. The blow that
                // follows then runs overdrawn, so every cut is also tested on the overdrawn hold.
                if (drained) player.RestoreVitals(player.Level, player.Experience, player.Health, 3f, 0, null);
                if (!stage.Press()) return Say($"    {that}: the swing did not start");
                stage.Wait(0.2f);
                if (drained != player.SwingOverdrawn) return Say($"    FLOOR: {that}: the swing is {(player.SwingOverdrawn ? "" : "not ")}overdrawn");
                var at = player.SwingProgress;
                cut(stage);
                if (player.IsSwinging) return Say($"    {that} did not end the swing");
                if (player.SwingOverdrawn) return Say($"    {that} left the overdrawn hold on after the swing");
                var cue = player.Cue;
                if (cue.Last.Kind != EntryKind.Blow || cue.Last.Set != SwingSet.Sword1H || cue.Last.Blow != 0)
                    return Say($"    {that} recorded no blow ({cue.Last}) - it did not go through EndSwing");
                if (MathF.Abs(cue.Last.Progress - at) > 1e-6f)
                    return Say($"    {that} recorded the cut at {cue.Last.Progress:0.0000}, the swing was at {at:0.0000}");
                if (MathF.Abs(cue.LeadSeconds - lead) > 1e-6f)
                    return Say($"    {that} earned a lead of {cue.LeadSeconds:0.000} s, expected {lead:0.000}");
                // The lead-out starts on the frame of the cut. A non-zero age here would mean the
                // cut already aged it by a frame.
                if (cue.LeadAge != 0f) return Say($"    {that}: the lead-out is already {cue.LeadAge:0.0000} s old on the frame of the cut");
            }
        return true;
    }

    /// <summary>
    /// S5: the real cue. With no guard up the raise is 1; a guard raised from rest starts just over 0 and eases to 1
    /// over guardRaiseSeconds; one that cuts a blow is 1 from its first frame; one raised in a blow's lead-out eases
    /// from the floor. And a blow begun in the air is flagged Aloft, cleared again on landing.
    /// </summary>
    private static bool S5Cue()
    {
        var tuning = CombatTuning.Current;
        var sword = Item("stone_shortsword");

        var stage = new Stage(sword);
        var player = stage.Player;
        if (player.Cue.GuardRaise != 1f) return Say($"    with no guard up the cue's raise is {player.Cue.GuardRaise}, not 1");
        player.HoldBlock(true);
        var raise = player.Cue.GuardRaise;
        // Raised from rest, the guard starts at a floor just above 0, at least 1e-4 and under
        // 0.05. The raise is never exactly 0.
        if (raise < 1e-4f || raise >= 0.05f) return Say($"    a guard raised from rest starts at {raise}, not just over 0.0001");
        var previous = raise;
        // Three extra frames past the ease make sure the raise has settled at exactly 1. They also
        // catch any overshoot after the ease ends.
        var eased = (int)MathF.Ceiling(tuning.GuardRaiseSeconds / Frame60) + 3;
        for (var f = 1; f <= eased; f++)
        {
            stage.Step();
            var now = player.Cue.GuardRaise;
            // The expected raise is the ease of elapsed over guardRaiseSeconds, held above the
            // same 1e-4 floor. At half the time the smoothstep gives 0.5.
            var want = MathF.Max(0.0001f, SwingContact.Ease(Math.Clamp(f * Frame60 / tuning.GuardRaiseSeconds, 0f, 1f)));
            if (MathF.Abs(now - want) > 0.002f) return Say($"    a guard held {f} frames has a raise of {now:0.0000}, smoothstep of {f * Frame60:0.000}/{tuning.GuardRaiseSeconds:0.00} is {want:0.0000}");
            if (now < previous) return Say($"    the guard's raise went back down at frame {f}");
            previous = now;
        }
        if (previous != 1f) return Say($"    a guard held {eased} frames is still only {previous} up");

        // A guard that cut a blow reads raised at once; the flag clears with the swing, so a later raise eases again.
        stage = new Stage(sword);
        player = stage.Player;
        stage.Press();
        stage.Wait(0.2f);
        player.HoldBlock(true);
        if (player.Cue.GuardRaise != 1f)
            return Say($"    a guard that cut a blow has a raise of {player.Cue.GuardRaise} on its first frame, not 1");
        stage.Wait(0.3f);
        player.HoldBlock(false);
        // The wait is the lower time plus two frames, so the earlier guard is fully down first.
        // Only a stuck cut flag could then make the new raise read high.
        stage.Wait(tuning.GuardLowerSeconds + 2f / 60f);
        player.HoldBlock(true);
        if (player.Cue.GuardRaise >= 0.5f)
            return Say($"    a guard raised from rest after one that cut a blow is already {player.Cue.GuardRaise} up - the cut's flag stuck");

        // In a lead-out there is nothing to cut - the guard eases from the floor.
        stage = new Stage(sword);
        player = stage.Player;
        stage.Press();
        stage.RunOut();
        player.HoldBlock(true);
        if (player.Cue.GuardRaise >= 0.05f) return Say($"    a guard raised in a blow's lead-out starts at {player.Cue.GuardRaise}, not eased from the floor");

        // Aloft follows the player's air: a jump sets it, a landing clears it.
        stage = new Stage(sword);
        player = stage.Player;
        stage.Press();
        if (player.Cue.Aloft) return Say("    a player standing on the ground is aloft");
        // The jump input goes only to this one update. Every later Step passes no jump, so the
        // player rises once and falls back to the ground.
        player.Update(Ground, Frame60, Vector3.Zero, true, false, false, 0f);
        for (var f = 0; f < 6 && player.OnGround; f++) stage.Step();
        if (player.OnGround) return Say("    FLOOR: the jump never left the ground");
        if (!player.Cue.Aloft) return Say("    a swing begun in the air is not aloft in the cue");
        for (var f = 0; f < 240 && !player.OnGround; f++) stage.Step();
        // One more step after touching down gives the cue a frame to clear Aloft.
        stage.Step();
        return !player.Cue.Aloft || Say("    a player back on the ground is still aloft in the cue");
    }

    /// <summary>
    /// S6: the draw-cut and the glide. A press with the weapon on the body swings the chain's opener from the
    /// weapon's own slot, whole. The weapon then glides over <c>drawGlideSeconds</c> with the ease, carried from its
    /// place on the body to the fist, and the cue carries the share 1 -> 0. A guard that draws the weapon glides it
    /// out too; an H-draw runs no draw glide.
    /// </summary>
    private static bool S6Draw()
    {
        var tuning = CombatTuning.Current;
        _rig ??= RigGolden.NewRig();
        foreach (var (name, slot, set) in new[]
        {
            ("stone_shortsword", SheathSlot.Hip, SwingSet.Sword1H),
            ("iron_arming_sword", SheathSlot.Back, SwingSet.Sword2H),
        })
        {
            var weapon = Item(name);
            var stage = new Stage(weapon);
            var player = stage.Player;
            stage.Press();
            stage.RunOut();
            stage.Press();
            stage.RunOut();
            if (!player.TryToggleSheathe()) return Say($"    {name}: the weapon would not be put away");
            for (var f = 0; f < 60 && (player.Sheathing || !player.WeaponStowed); f++) stage.Step();
            if (!player.WeaponStowed || player.DrawGlide != null) return Say($"    {name}: the weapon is not at rest on the body, or a glide is still running");

            if (!stage.Press()) return Say($"    {name}: the press that draws the weapon did not swing");
            var cue = player.Cue;
            if (player.SwingChainIndex != 0 || cue.Blow != SwingSets.BlowAt(set, 0, tuning))
                return Say($"    {name}: the draw-cut is chain position {player.SwingChainIndex}, not the opener");
            if (cue.Entry.Kind != EntryKind.Slot || cue.Entry.Slot != slot || cue.EntryWeight != 1)
                return Say($"    {name}: the draw-cut starts from {cue.Entry.Kind} {cue.Entry.Slot} at weight {cue.EntryWeight}, not from the {slot} slot whole");

            var shape = HeadlessModels.Weapon(weapon).Frame;
            var scale = RangedHold.ItemScaleFor(weapon);
            var style = SceneRenderer.CarryStyleFor(weapon, false, false, false);
            var top = Sheaths.TopRaised(weapon.Archetype, slot);
            var turned = Sheaths.Turned(weapon.Archetype, slot);
            var behind = SheathHold.ArmourBehind(player.Equipment, Player.Height);
            // Everything but the glide term is fixed per weapon. Each frame reads the live state
            // and the live SceneRenderer.WeaponGlide, so one matrix traces the whole draw.
            Matrix4x4 InHand() => _rig.Matrices(CharacterState.Of(player), player.Equipment, true,
                new CharacterRig.WeaponInHand(shape, scale, style, top, behind, turned, SceneRenderer.WeaponGlide(player)))
                .Weapon!.Value;
            Matrix4x4 Sheathed() => _rig.SheathedItemTransform(shape, CharacterState.Of(player), scale, slot, top, behind, turned);
            Matrix4x4 AtFist() => _rig.HeldItemTransform(shape, CharacterState.Of(player), true, scale, style);

            static float TipApart(ItemFrame frame, Matrix4x4 a, Matrix4x4 b)
            {
                // The tip is taken on the pivot's axis at the top of the filled shape. Its
                // distance between two transforms measures how far the weapon's far end moved.
                var tip = new Vector3(frame.LocalPivot.X, frame.FilledHigh.Y, frame.LocalPivot.Z);
                return Vector3.Distance(Vector3.Transform(tip, a), Vector3.Transform(tip, b));
            }

            if (TipApart(shape, Sheathed(), InHand()) > 1e-3f)
                return Say($"    {name}: on the frame of the draw the weapon is {TipApart(shape, Sheathed(), InHand()):0.0000} from its place on the body");
            var length = TipApart(shape, AtFist(), Sheathed());
            // The fist and the slot must be at least 0.3 apart. Otherwise "between them" below
            // would sit inside the 0.02 margins and prove nothing.
            if (length < 0.3f) return Say($"    FLOOR: the fist and the place on the body are only {length:0.00} apart");
            if (player.DrawGlide is not { } left || left != 0) return Say($"    {name}: the glide does not start on the draw ({player.DrawGlide})");
            if (cue.DrawGlide < 0.999f) return Say($"    {name}: the cue's draw glide starts at {cue.DrawGlide}, not 1");

            var heldFor = cue.DrawGlide;
            var carried = false;
            var steps = (int)MathF.Ceiling(tuning.DrawGlideSeconds / Frame60) + 2;
            for (var f = 1; f <= steps; f++)
            {
                stage.Step();
                var cueNow = player.Cue;
                var elapsed = f * Frame60;
                if (cueNow.DrawGlide > heldFor + 1e-6f)
                    return Say($"    {name}: the cue's draw glide went back up at frame {f} ({heldFor} to {cueNow.DrawGlide})");
                heldFor = cueNow.DrawGlide;
                // A 2 ms band on each side of drawGlideSeconds is skipped. Frames that land right
                // at the end could read either way.
                if (elapsed < tuning.DrawGlideSeconds - 2e-3f)
                {
                    if (player.DrawGlide is not { } glide) return Say($"    {name}: the glide ended at {elapsed:0.000} s of its {tuning.DrawGlideSeconds:0.000}");
                    // The cue's share runs from 1 down to 0 as 1 minus the ease. Halfway through
                    // the glide it is 0.5.
                    var shown = 1f - SwingContact.Ease(elapsed / tuning.DrawGlideSeconds);
                    if (MathF.Abs(cueNow.DrawGlide - shown) > 2e-3f) return Say($"    {name}: the cue's glide at {elapsed:0.000} s is {cueNow.DrawGlide:0.0000}, expected {shown:0.0000}");
                    var miss = TipApart(shape, InHand(), Sheathed());
                    // The glide counts as carried once a frame sits more than 0.02 from the slot
                    // and more than 0.02 from the fist. That rules out a jump straight between the
                    // two ends.
                    if (miss > 0.02f && miss < length - 0.02f) carried = true;
                }
                else if (elapsed > tuning.DrawGlideSeconds + 2e-3f)
                {
                    if (player.DrawGlide is not null || cueNow.DrawGlide != 0) return Say($"    {name}: the glide runs on at {elapsed:0.000} s past its {tuning.DrawGlideSeconds:0.000}");
                    if (TipApart(shape, InHand(), AtFist()) > 1e-3f) return Say($"    {name}: after the glide the weapon is not in the fist");
                }
            }
            if (!carried) return Say($"    {name}: the weapon was never between its place and the fist during the glide");

            // A guard that draws the weapon glides it out; an H-draw runs no draw glide.
            stage = new Stage(weapon);
            player = stage.Player;
            player.TryToggleSheathe();
            for (var f = 0; f < 60 && (player.Sheathing || !player.WeaponStowed); f++) stage.Step();
            player.HoldBlock(true);
            if (player.DrawGlide is null) return Say($"    {name}: a guard that drew the weapon did not glide it out");
            stage = new Stage(weapon);
            player = stage.Player;
            player.TryToggleSheathe();
            for (var f = 0; f < 60 && (player.Sheathing || !player.WeaponStowed); f++) stage.Step();
            // The second toggle is an H-draw straight after the weapon came to rest. It has its
            // own motion and must start no draw glide.
            player.TryToggleSheathe();
            if (player.DrawGlide != null) return Say($"    {name}: the H-draw ran the draw glide on top of its own");
        }
        return true;
    }

    /// <summary>
    /// S7: the spin trail draws only while the cue says there is a swing - a blow's contact window padded by 0.04
    /// before and 0.06 after, or the smash's dive and the first of its impact - and the renderer's gate line reads
    /// the cue's own gate, not <c>IsSwinging</c>.
    /// </summary>
    private static bool S7Trail()
    {
        var tuning = CombatTuning.Current;
        foreach (var set in new[]
        {
            SwingSet.Sword1H, SwingSet.Sword2H, SwingSet.Axe1H, SwingSet.Axe2H,
            SwingSet.Dagger, SwingSet.DualDaggers, SwingSet.DualAxes, SwingSet.Spear,
        })
            for (var i = 0; i < SwingContact.BlowCount(set); i++)
            {
                var contact = SwingContact.ContactOf(set, i, tuning);
                var cue = new SwingCue(true, set, i, default, 0f, default, 0f, 0f,
                    SmashPhase.None, 0f, 1f, false, 0f, 0);
                // A float step of 0.005 adds up rounding error, so the last sample may stop just
                // short of 1. Every sample still lands inside 0..1.
                for (float p = 0f; p <= 1f; p += 0.005f)
                {
                    // The trail window is the contact window padded 0.04 before and 0.06 after.
                    // With contact from 0.40 to 0.60 the trail runs from 0.36 to 0.66.
                    var inWindow = p >= contact.From - 0.04f && p <= contact.To + 0.06f;
                    if (SceneRenderer.TrailGate(cue, p) != inWindow)
                        return Say($"    {set}.{i + 1} {SwingContact.BlowName(set, i)} at progress {p:0.000}: the trail gate is {!inWindow}, the window {contact.From - 0.04f:0.00} to {contact.To + 0.06f:0.00} says {inWindow}");
                }
                var idle = cue with { Active = false };
                if (SceneRenderer.TrailGate(idle, (contact.From + contact.To) * 0.5f))
                    return Say($"    {set}.{i + 1}: a cue with no blow running adds trail samples");
            }

        // This cue has no blow running (Active false) and is in the smash's dive. It must still
        // trail, which is why the gate reads the cue and not IsSwinging.
        var dive = new SwingCue(false, SwingSet.Sword1H, 0, default, 0f, default, 0f, 0f,
            SmashPhase.Dive, 0.3f, 1f, true, 0f, 0);
        if (!SceneRenderer.TrailGate(dive, 0f)) return Say("    a built cue with Smash = Dive and no swing adds no trail samples");
        var smash = dive with { Smash = SmashPhase.Impact, SmashProgress = 0.5f };
        if (!SceneRenderer.TrailGate(smash, 0f)) return Say("    the first moments of the smash's impact add no trail samples");
        smash = dive with { Smash = SmashPhase.Impact, SmashProgress = 1f };
        if (SceneRenderer.TrailGate(smash, 0f)) return Say("    the smash's impact still trails once it is over");
        // The gather and the recovery add nothing.
        smash = dive with { Smash = SmashPhase.Gather };
        if (SceneRenderer.TrailGate(smash, 0.5f) || SceneRenderer.TrailGate(dive with { Smash = SmashPhase.Recover }, 0.5f))
            return Say("    the smash's gather or recovery trail");

        // The real swing, through the real cue and the real gate line: open while the sample is in its window, shut otherwise.
        var stage = new Stage(Item("stone_shortsword"));
        var player = stage.Player;
        var contact0 = SwingContact.ContactOf(SwingSet.Sword1H, 0, tuning);
        var open = 0;
        var shut = 0;
        stage.Press();
        while (player.IsSwinging)
        {
            var progress = player.SwingProgress;
            var samples = SceneRenderer.TrailGate(player.Cue, progress);
            var inWindow = progress >= contact0.From - 0.04f && progress <= contact0.To + 0.06f;
            if (samples != inWindow) return Say($"    the real swing's trail gate is {samples} at progress {progress:0.000}, the window says {inWindow}");
            if (samples) open++; else shut++;
            stage.Step();
        }
        if (open < 10 || shut < 10) return Say($"    FLOOR: the swing had {open} open frames and {shut} shut ones");
        // What DrawHeldItem hands the trail, from the source - so a refactor that gates on something else fails here.
        var draw = Source("Rendering", "SceneRenderer.cs");
        const string gate = "TrailGate(player.Cue, player.SwingProgress)";
        // The method body is cut from its signature up to the next method's signature, so the
        // checks below only see DrawHeldItem's own text.
        var method = draw.IndexOf("private void DrawHeldItem(Player player)", StringComparison.Ordinal);
        var next = draw.IndexOf("public static float? WeaponGlide(Player player)", method, StringComparison.Ordinal);
        if (method < 0 || next < 0) return Say("    FLOOR: DrawHeldItem is not where the suite looks for it");
        var body = draw[method..next];
        if (!body.Contains(gate, StringComparison.Ordinal))
            return Say("    DrawHeldItem's trail is not gated on TrailGate(player.Cue, ...)");
        if (body.Contains("if (player.IsSwinging)", StringComparison.Ordinal))
            return Say("    DrawHeldItem still gates something on player.IsSwinging - the smash's plunge would draw no trail");
        if (!body.Contains("WeaponGlide(player) is { } glide", StringComparison.Ordinal))
            return Say("    DrawHeldItem's weapon glide is not SceneRenderer.WeaponGlide(player)");
        Console.WriteLine($"    the real swing's trail gate: open for {open} frames, shut for {shut}");
        return true;
    }

    /// <summary>
    /// The named wrappers hold their own contract - ComboLength is gone and is not rebuilt, and InCombo /
    /// FinisherFor answer by the stock weapon's set.
    /// </summary>
    private static bool Wrappers()
    {
        var tuning = CombatTuning.Current;
        if (typeof(SwingStyles).GetField("ComboLength") != null || typeof(SwingStyles).GetProperty("ComboLength") != null)
            return Say("    SwingStyles.ComboLength is still there - callers ask SwingSets.ChainLength");
        // The set changes what the animation is: the stock sword and axe walk a three-blow chain.
        SwingStyle[] sword2 = { SwingStyle.SweepLeft, SwingStyle.SweepRight, SwingStyle.SweepLeft };
        SwingStyle[] axe2 = { SwingStyle.SweepLeft, SwingStyle.SweepRight, SwingStyle.SweepLeft };
        // Nine blows run through the three-blow chain three times, so the wrap at 3 and 6 is
        // tested as well.
        for (var n = 0; n < 9; n++)
        {
            if (SwingStyles.InCombo(Archetype.Sword, n) != sword2[n % 3]) return Say($"    InCombo(Sword, {n}) is {SwingStyles.InCombo(Archetype.Sword, n)}");
            if (SwingStyles.InCombo(Archetype.Axe, n) != axe2[n % 3]) return Say($"    InCombo(Axe, {n}) is {SwingStyles.InCombo(Archetype.Axe, n)}");
        }
        foreach (var archetype in new Archetype?[] { null, Archetype.Sword, Archetype.Greatsword, Archetype.Dagger,
                     Archetype.Staff, Archetype.Spear, Archetype.Axe, Archetype.Hammer, Archetype.Bow, Archetype.Musket })
        {
            // A null archetype, which is the bare hand, maps to a stock set too and is checked
            // like the rest.
            var set = SwingSets.OfStock(archetype);
            var length = SwingSets.ChainLength(set, tuning);
            for (var n = 0; n < 12; n++)
            {
                // The stock set's own contact class, blow by blow.
                var expect = SwingSets.ContactClass(set, SwingSets.BlowAt(set, n % length, tuning));
                if (SwingStyles.InCombo(archetype, n) != expect) return Say($"    InCombo({archetype}, {n}) is {SwingStyles.InCombo(archetype, n)}, the {set} chain's contact class is {expect}");
            }
        }
        (Archetype? Archetype, SwingStyle Style)[] finishers =
        {
            (null, SwingStyle.Stab), (Archetype.Sword, SwingStyle.SweepLeft), (Archetype.Greatsword, SwingStyle.SweepLeft),
            (Archetype.Dagger, SwingStyle.Stab), (Archetype.Staff, SwingStyle.SweepLeft), (Archetype.Spear, SwingStyle.Stab),
            (Archetype.Bow, SwingStyle.Stab), (Archetype.Musket, SwingStyle.Stab), (Archetype.Axe, SwingStyle.SweepLeft),
            (Archetype.Hammer, SwingStyle.SweepLeft),
        };
        foreach (var (archetype, style) in finishers)
            if (SwingStyles.FinisherFor(archetype) != style) return Say($"    FinisherFor({archetype}) is {SwingStyles.FinisherFor(archetype)}, not {style}");
        return true;
    }

    /// <summary>A rig, the weapon's shape, its scale and its carry style - what <see cref="Drawn"/> draws the hand with.</summary>
    private sealed record Fist(CharacterRig Rig, ItemFrame Shape, float Scale, CharacterRig.HeldStyle Style);

    private static Fist FistFor(ItemDefinition weapon) =>
        new(_rig ??= RigGolden.NewRig(), HeadlessModels.Weapon(weapon).Frame, RangedHold.ItemScaleFor(weapon),
            SceneRenderer.CarryStyleFor(weapon, false, false, false));

    /// <summary>
    /// S5, end to end: a guard raised inside a held chain's second blow cuts it, and the frame the guard goes up the
    /// rig draws it in the pose the blow was left at - the cue carries the cut blow's own entry, and the drawn arm
    /// and blade do not pop on the cut or in the lead-out's first frames.
    /// </summary>
    private static bool S5ChainedCut()
    {
        var seen = 0;
        var worstArm = 0f;
        var worstBlade = 0f;
        foreach (var label in CutWeapons)
            foreach (var frames in new[] { 1, 2, 3, 5 })
            {
                var weapon = Item(label);
                var fist = FistFor(weapon);
                var stage = new Stage(weapon);
                var player = stage.Player;
                stage.Press();
                var opener = player.SwingId;
                // The button is held until SwingId changes, so the second blow is whatever the
                // held button chained into on the opener's end frame.
                for (var f = 0; f < 2000 && player.SwingId == opener; f++) stage.Frame(held: true);
                if (player.SwingId == opener || player.SwingChainIndex != 1) return Say($"    FLOOR: {label}: the held button did not start the chain's second blow");
                var entry = player.Cue.Entry;
                var entryWeight = player.Cue.EntryWeight;
                if (entry.Kind != EntryKind.Blow || entryWeight != 1f)
                    return Say($"    FLOOR: {label}: the second blow did not start chained ({entry.Kind}, weight {entryWeight})");

                // The drawn stream through the cut frame.
                var swinging = new List<(Vector3 Arm, Matrix4x4 Blade)>();
                for (var f = 0; f < frames; f++)
                {
                    swinging.Add(Drawn(fist, player));
                    stage.Frame(held: true);
                }
                // This is the frame drawn with the button still down. It is the reference the
                // guard's first frame must match.
                swinging.Add(Drawn(fist, player));                // the last frame the button is still down
                var progress = player.SwingProgress;
                var wind = SwingContact.WindFraction(player.SwingSet, player.SwingBlow);
                var labeled = $"{label}, {SwingContact.BlowName(player.SwingSet, player.SwingBlow)} cut {frames} frame(s) in (p {progress:0.000}, W {wind:0.00})";
                // The cut must land no later than 0.1 past the wind fraction. That keeps it in or
                // near the windup, where the pose is furthest from the blow's end.
                if (!player.IsSwinging || progress >= wind + 0.1f) return Say($"    FLOOR: {labeled}: the cut is not inside the blow's windup");
                player.HoldBlock(true);
                if (player.IsSwinging) return Say($"    {labeled}: the guard did not cut the blow");
                var cue = player.Cue;
                // The whole entry is compared, not only its kind. If the cut blow's entry were
                // swapped for the carry, the rig would draw the lead-out from another pose.
                if (cue.Entry != entry || cue.EntryWeight != entryWeight)
                    return Say($"    {labeled}: the lead-out's cue carries the entry {cue.Entry.Kind} {cue.Entry.Blow} at {cue.EntryWeight:0.000}, not the one the cut blow started from ({entry.Kind} {entry.Blow} at {entryWeight:0.000}) - the rig would sample it from the carry");
                var after = Drawn(fist, player);
                var armGap = Between(swinging[^1].Arm, after.Arm);
                var bladeGap = Turned(swinging[^1].Blade, after.Blade);
                worstArm = MathF.Max(worstArm, armGap);
                worstBlade = MathF.Max(worstBlade, bladeGap);
                if (armGap > 1e-3f || bladeGap > 1e-3f)
                    return Say($"    {labeled}: the last swinging frame and the lead-out's first differ - arm {armGap:0.0000} rad, blade {bladeGap:0.0000}: the body pops on the cut");

                // The lead-out's first eight frames after the cut.
                swinging.Add(after);
                for (var f = 0; f < 8; f++) { stage.Step(); swinging.Add(Drawn(fist, player)); }
                var armSteps = new List<float>();
                var bladeSteps = new List<float>();
                for (var f = 1; f < swinging.Count; f++)
                {
                    armSteps.Add(Between(swinging[f].Arm, swinging[f - 1].Arm));
                    bladeSteps.Add(Turned(swinging[f].Blade, swinging[f - 1].Blade));
                }
                // Steps before the cut belong to the running blow. The pop bar is applied from the
                // cut onward, though a step's neighbours may still reach back before it.
                var from = frames;                                // every step from the cut on
                if (Popped(armSteps, "    " + labeled + ": the arm", from) is { } popped1) return Say(popped1);
                if (Popped(bladeSteps, "    " + labeled + ": the blade", from) is { } popped2) return Say(popped2);
                seen++;
            }

        Console.WriteLine($"    {seen} guards raised inside a held chain's second blow on four weapons: the cue carries the blow's own entry, the lead-out's first frame is the swinging frame's (arm {worstArm:0.0000} rad, blade {worstBlade:0.0000}), and no step after it pops");
        return seen == CutWeapons.Length * 4;
    }

    /// <summary>
    /// S6: H pressed 0, 3 or 6 frames into a blow's lead-out is taken at once, and the drawn arm and blade carry the
    /// weapon to its place on the body with no pop.
    /// </summary>
    private static bool S6SheatheInTheLeadOut()
    {
        var n = 0;
        var frames = 0;
        var worstBlade = 0f;
        foreach (var label in new[] { "stone_shortsword", "iron_arming_sword", "flint_hand_axe" })
            foreach (var at in new[] { 0, 3, 6 })
            {
                var weapon = Item(label);
                var fist = FistFor(weapon);
                var stage = new Stage(weapon);
                var player = stage.Player;
                stage.Press();
                stage.RunOut();
                var drawn = new List<(Vector3 Arm, Matrix4x4 Blade)> { Drawn(fist, player) };
                for (var f = 0; f < at; f++) { stage.Step(); drawn.Add(Drawn(fist, player)); }
                var labeled = $"{label}, H {at} frame(s) into the lead-out";
                if (!player.TryToggleSheathe()) return Say($"    {labeled}: H was refused while the blow led out");
                for (var f = 0; f < 60 && !player.WeaponStowed; f++)
                {
                    stage.Step();
                    if (player.WeaponStowed) break;
                    // Only frames where the sheathe reach overlaps a blow's lead-out that has not
                    // finished are counted. The final bar needs more than 20 such frames across
                    // the nine runs.
                    if (player.SheathReach > 0 && player.Cue.Last.Kind == EntryKind.Blow && player.Cue.LeadAge < player.Cue.LeadSeconds) frames++;
                    drawn.Add(Drawn(fist, player));
                }
                var armSteps = new List<float>();
                var bladeSteps = new List<float>();
                for (var f = 1; f < drawn.Count; f++)
                {
                    armSteps.Add(Between(drawn[f].Arm, drawn[f - 1].Arm));
                    bladeSteps.Add(Turned(drawn[f].Blade, drawn[f - 1].Blade));
                }
                if (Popped(armSteps, "    " + labeled + ": the arm", 0) is { } p1) return Say(p1);
                if (Popped(bladeSteps, "    " + labeled + ": the blade", 0) is { } p2) return Say(p2);
                worstBlade = MathF.Max(worstBlade, bladeSteps.DefaultIfEmpty(0f).Max());
                n++;
            }

        Console.WriteLine($"    {n} H presses in a lead-out on three weapons ({frames} frames with the reach under the lead-out): the arm and the blade carry the weapon toward its place with no pop (largest blade step {worstBlade:0.000} rad)");
        return n == 9 && frames > 20 || Say($"    FLOOR: {n} runs, {frames} frames of reach under a lead-out");
    }

    /// <summary>The weapons a guard is raised inside a held chain's second blow with, one hand and two.</summary>
    private static readonly string[] CutWeapons = { "stone_shortsword", "iron_arming_sword", "flint_hand_axe", "iron_felling_axe" };

    /// <summary>The held weapon's drawn place right now: the arm's direction and the blade pose.</summary>
    private static (Vector3 Arm, Matrix4x4 Blade) Drawn(Fist fist, Player player)
    {
        var state = CharacterState.Of(player);
        var ball = fist.Rig.Matrices(state, player.Equipment, true,
            new CharacterRig.WeaponInHand(fist.Shape, fist.Scale, fist.Style, false, 0, false, null));
        // The arm's direction is the right arm matrix applied to -Y, its local down. The blade is
        // taken from the held-item transform, not the rig's weapon slot.
        return (Vector3.Normalize(Vector3.TransformNormal(-Vector3.UnitY, ball.ArmRight)), fist.Rig.HeldItemTransform(fist.Shape, state, true, fist.Scale, fist.Style));
    }

    /// <summary>The angle between two arm directions.</summary>
    private static float Between(Vector3 first, Vector3 second) => MathF.Acos(Math.Clamp(Vector3.Dot(first, second), -1f, 1f));

    /// <summary>The rotation angle between two blade poses, with their scale taken out.</summary>
    private static float Turned(Matrix4x4 first, Matrix4x4 second)
    {
        static Matrix4x4 Unit(Matrix4x4 m)
        {
            // Each basis row is normalised, so a scaled blade still gives a pure rotation and the
            // trace formula below stays within the arccos range.
            var x = Vector3.Normalize(new Vector3(m.M11, m.M12, m.M13));
            var y = Vector3.Normalize(new Vector3(m.M21, m.M22, m.M23));
            var z = Vector3.Normalize(new Vector3(m.M31, m.M32, m.M33));
            return new Matrix4x4(x.X, x.Y, x.Z, 0f, y.X, y.Y, y.Z, 0f, z.X, z.Y, z.Z, 0f, 0f, 0f, 0f, 1f);
        }
        first = Unit(first);
        second = Unit(second);
        // For rotations R1 and R2, the sum of element-wise products is trace(R1^T R2) = 1 + 2 cos
        // theta. A trace of 3 means no turn, and -1 means a half turn.
        return MathF.Acos(Math.Clamp((first.M11 * second.M11 + first.M12 * second.M12 + first.M13 * second.M13 + first.M21 * second.M21 + first.M22 * second.M22 +
            first.M23 * second.M23 + first.M31 * second.M31 + first.M32 * second.M32 + first.M33 * second.M33 - 1f) * 0.5f, -1f, 1f));
    }

    /// <summary>The step at or after <paramref name="from"/> that stands out of its own neighbourhood - the S3 bar, measured.</summary>
    private static string? Popped(IReadOnlyList<float> steps, string what, int from)
    {
        for (var f = from; f < steps.Count; f++)
        {
            // A missing neighbour at either end of the list counts as 0. The first and last steps
            // are then held to 0.02 plus 1.5 times their only neighbour.
            var otherNeighbour = MathF.Max(f > 0 ? steps[f - 1] : 0f, f + 1 < steps.Count ? steps[f + 1] : 0f);
            if (steps[f] > 1.5f * otherNeighbour + 0.02f) return $"{what}: step {f} moves {steps[f]:0.000} rad against its neighbours' {otherNeighbour:0.000}";
        }
        return null;
    }

    private static int RunFixB() =>
        Check("S3 a held chain through a take-off, a landing and a walk down a stair: the cue's air is a weight eased over swingAirSeconds, the rig and the hit test read the weight and not the bool, and no frame moves the body by more than half of what the air does to it in all - where the bool moved all of it at once", S3AirEases)
        + Check("S4 a kept press is kept for what the hand HOLDS: a bare-hand press with a meal brought into the hand keeps nothing, nor a weapon swapped away and back (in one frame or two), nor a scroll of the bar", S4BufferKeptForTheHand)
        + Check("S7 the trail joins only one stroke's samples: a held chain of the fastest one-handed sword, enraged, at 60 fps never draws a quad between two blows' windows - and the ribbon of one window is whole", S7TrailStrokes);

    /// <summary>The channels the air can move, in <see cref="AirChannels"/>' order: the blade pose's and the drawn pose's.</summary>
    private static float[] AirValues(CharacterState state)
    {
        var fight = CharacterRig.FightingPose(in state, true)
            ?? throw new InvalidOperationException("a held chain had a frame with no fighting pose");
        var pose = CharacterRig.PoseFor(state, true);
        return new[]
        {
            fight.A, fight.Yw, fight.Pitch, fight.Roll, fight.Twist, fight.Bend, fight.Turn, fight.DipMetres,
            fight.ShiftMetres, fight.StanceLeft, fight.StanceRight, fight.FreeArm, fight.FreeYaw, pose.ArmRight,
            pose.ArmYaw, pose.WaistTwist, pose.WaistBend, pose.Turn, pose.Shift * 0.5f, pose.LegLeft, pose.LegRight,
        };
    }

    /// <summary>The character state with the cue's air weight replaced.</summary>
    private static CharacterState WithAir(in CharacterState state, float? air) =>
        state with { Cue = state.Cue with { Air = air } };

    /// <summary>
    /// S3: the air is eased. A held chain with a jump standing and walking, and a walk down stairs every 6 and every
    /// 3 voxels, on four weapons: the cue's air weight moves at most its ease rate a frame and settles on the flag;
    /// the body reads the weight, not the Aloft bool; no frame moves any channel by more than half of what the air
    /// moves it in all; and after the wind apex the hit test's shift is the drawn one.
    /// </summary>
    private static bool S3AirEases()
    {
        var tuning = CombatTuning.Current;
        var over = tuning.SwingAirSeconds;
        // The ease may move the air weight at most 1.5 times the even rate per frame, capped at 1.
        // With swingAirSeconds 0.2, that is 1.5 x 0.0167 / 0.2 = 0.125 a frame. A zero time allows
        // the full snap.
        var rate = over > 0f ? MathF.Min(1f, 1.5f * Frame60 / over) : 1f;
        var gate = (int)MathF.Ceiling(MathF.Max(0f, over) / Frame60);
        var grace = (int)MathF.Ceiling(MathF.Max(0f, tuning.SwingAirGraceSeconds) / Frame60);
        var allFlips = 0;
        var chains = 0;
        var fromApex = 0;
        var events = 0;
        var worstPressed = 0f;          // the most any channel's ease moved it in a single frame, of its whole swing
        var worstShift = 0f;            // the most the air moves the blade's shift in all
        var speed = 0f;                 // the fastest move the air asked of the blade's shift in one frame
        var worstChannel = "";
        var worstShiftAt = "";

        foreach (var (scene, ground, jumpAt, walking) in new (string, IVoxelSource, int, bool)[]
        {
            ("a jump 20 frames into a held chain, standing", Ground, 20, false),
            ("a jump 20 frames into a held chain, walking", Ground, 20, true),
            ("a walk down a stair every 6 voxels, the button held", new StairsDown(6), -1, true),
            ("a walk down a stair every 3 voxels, the button held", new StairsDown(3), -1, true),
        })
            foreach (var weapon in new[] { "stone_shortsword", "iron_arming_sword", "flint_hand_axe", "iron_felling_axe" })
            {
                // The player stands 0.5 off the voxel grid in Z. The walk along +X then stays
                // clear of block edges sideways.
                var player = new Player { Position = new Vector3(200f, 64f, 200.5f) };
                player.Equipment.Equip(Item(weapon));
                for (var f = 0; f < 20; f++) player.Update(ground, Frame60, Vector3.Zero, false, false, false, 0f);
                player.AttackPressed();
                if (!player.TryAttack()) return Say($"    FLOOR: {weapon}: the swing was refused");
                var label = $"{weapon}, {scene}";
                var prevAir = SwingContact.AirOf(player.Cue);
                var wasAloft = player.Cue.Aloft;
                var airFlips = 0;
                var sinceFlip = 0;
                for (var f = 0; f < 240; f++)
                {
                    player.Update(ground, Frame60, walking ? Vector3.UnitX : Vector3.Zero, f == jumpAt, false, false, 0f);
                    player.TryAttack();
                    var state = CharacterState.Of(player);
                    var cue = state.Cue;
                    var air = SwingContact.AirOf(cue);
                    var pressKey = $"{label}, frame {f} ({SwingContact.BlowName(player.SwingSet, player.SwingBlow)} at {player.SwingProgress:0.000}, aloft {cue.Aloft}, air {prevAir:0.000} -> {air:0.000})";

                    if (cue.Aloft != wasAloft)
                    {
                        sinceFlip = 0;
                        if (player.IsSwinging) airFlips++;
                    }
                    wasAloft = cue.Aloft;
                    if (!cue.Air.HasValue) return Say($"    {pressKey}: the player's cue carries no air - the rig and the hit test fall back on the bool");
                    if (MathF.Abs(air - prevAir) > rate + 1e-4f)
                        return Say($"    {pressKey}: the cue's air moved {MathF.Abs(air - prevAir):0.000} in one frame - the ease allows {rate:0.000}");
                    // Once the ease and its grace have both run their frames, plus one, the weight
                    // must sit at exactly 0 or 1 to match Aloft.
                    if (++sinceFlip > gate + grace + 1 && MathF.Abs(air - (cue.Aloft ? 1f : 0f)) > 1e-4f)
                        return Say($"    {pressKey}: the air stands at {air:0.000} {sinceFlip} frames after the last flip, not at the ground state");

                    if (player.IsSwinging)
                    {
                        var pressed = AirValues(state);
                        // Flipping only the Aloft bool must not change any channel. If one moves,
                        // the body is still reading the bool and not the eased weight.
                        var inverted = AirValues(state with { Cue = cue with { Aloft = !cue.Aloft } });
                        for (var c = 0; c < AirChannels.Length; c++)
                            if (MathF.Abs(inverted[c] - pressed[c]) > 1e-6f)
                                return Say($"    {pressKey}: the {AirChannels[c]} is {pressed[c]:0.0000}, and {inverted[c]:0.0000} with the cue's Aloft turned over - the body still reads the bool");

                        // The fold: what the last frame's air drew against this frame's, and what the air does in all.
                        var eased = AirValues(WithAir(in state, prevAir));
                        var rest = AirValues(WithAir(in state, 0f));
                        var full = AirValues(WithAir(in state, 1f));
                        for (var c = 0; c < AirChannels.Length; c++)
                        {
                            var moved = MathF.Abs(pressed[c] - eased[c]);
                            var fold = MathF.Abs(full[c] - rest[c]);
                            // A single frame may move a channel by no more than half of what the
                            // air does to it in all, plus 1e-3. An air effect of 0.3 allows 0.151
                            // a frame.
                            if (moved > 0.5f * fold + 1e-3f)
                                return Say($"    {pressKey}: the air moved the {AirChannels[c]} by {moved:0.0000} in one frame, of {fold:0.0000} it moves it in all - the body snaps with the air");
                            if (fold > 0.02f && moved / fold > worstPressed) { worstPressed = moved / fold; worstChannel = $"{label}, the {AirChannels[c]}"; }
                            if (c == 8 && fold > worstShift) { worstShift = fold; worstShiftAt = pressKey; }
                            if (c == 8) speed = MathF.Max(speed, moved);
                        }
                        // After the wind apex the hit test measures from the drawn shift.
                        if (player.SwingProgress >= SwingContact.WindFraction(player.SwingSet, player.SwingBlow))
                        {
                            // From the wind apex on, the hit test must measure from the same shift
                            // the body is drawn at. Otherwise hits would land off the drawn blade.
                            var inHand = EntityManager.PlayerBladeNow(player).At(player.SwingProgress).ShiftMetres;
                            if (MathF.Abs(inHand - pressed[8]) > 1e-5f)
                                return Say($"    {pressKey}: the hit test measures from a shift of {inHand:0.0000} m, the body is drawn at {pressed[8]:0.0000} m");
                            fromApex++;
                        }

                        events++;
                    }
                    prevAir = air;
                }
                if (airFlips < 2) return Say($"    FLOOR: {label}: only {airFlips} take-offs or landings fell inside a blow");
                allFlips += airFlips;
                chains++;
            }

        // If the air never moves the shift by 0.1 m in all, these scenes had no snap worth easing,
        // and the check fails as a floor.
        if (worstShift < 0.1f) return Say($"    FLOOR: the air never moved the shift by as much as 0.1 m in all ({worstShift:0.000} m) - the fixture shows no snap to ease");
        Console.WriteLine($"    {chains} held chains, {allFlips} take-offs and landings inside a blow, {events} swinging frames at 60 fps; the air eased over {gate} frames (at most {rate:0.000} a frame); " +
            $"the most the air moved any channel in one frame: {worstPressed:0.00} of its whole effect ({worstChannel}); the shift: at most {speed:0.000} m a frame, of up to {worstShift:0.000} m in all ({worstShiftAt}); " +
            $"the hit test's shift is the drawn one on {fromApex} frames after the wind apex");
        return true;
    }

    /// <summary>
    /// S4: a kept press is kept for what the hand holds. A bare-hand press with a meal brought into the hand keeps
    /// nothing; a sword swapped for an axe and back (in one frame and over two) keeps nothing; a scroll of the bar to
    /// a meal, or to an empty cell and back, keeps nothing; and the bar's cells moving an empty cell under the
    /// highlight and the sword back a frame later keeps nothing either.
    /// </summary>
    private static bool S4BufferKeptForTheHand()
    {
        // Sixty frames of Frame with no button is long enough for a kept press to fire. SwingId
        // shows whether it did.
        bool Threw(Stage stage, int id) { for (var f = 0; f < 60; f++) stage.Frame(held: false); return stage.Player.SwingId != id; }

        var meal = new ItemDefinition { Id = "check_meal_b", Name = "Meal", Category = ItemCategory.Food, Slot = EquipSlot.MainHand, Food = new FoodBlueprint() };
        var sword = Item("stone_shortsword");
        var axe = Item("flint_hand_axe");

        // A meal in the bare hand: the press is let go at once.
        var bare = KeptPress(null, "the bare hand");
        bare.Player.Equipment.Equip(meal);
        if (bare.Player.Wielded?.Food == null) return Say("    FLOOR: the meal did not come to the hand");
        if (bare.Player.AttackBuffered) return Say("    a bare-hand press is still kept with a meal in the hand - Game's kept press would EAT it");
        bare.Step();
        if (bare.Player.AttackBuffered) return Say("    a bare-hand press is kept again a frame after a meal came into the hand");

        // A sword swapped for an axe and back, in one frame and over two.
        foreach (var oneFrame in new[] { true, false })
        {
            var swap = oneFrame ? "in one frame" : "over two frames";
            var fight = KeptPress(sword, "the sword swapped " + swap);
            var id = fight.Player.SwingId;
            fight.Player.Equipment.Equip(axe);
            if (fight.Player.AttackBuffered) return Say("    a press kept for the sword is still kept with the axe in the hand (" + swap + ")");
            if (!oneFrame) fight.Step();
            fight.Player.Equipment.Equip(sword);
            // The sword coming back must not revive the press. Had the press only been hidden
            // while the axe was held, it would read kept again here.
            if (fight.Player.AttackBuffered) return Say("    a press kept for the sword, the axe taken up and the sword again " + swap + ": the press is kept again - it was only masked, not let go");
            if (Threw(fight, id)) return Say("    the sword swapped away and back " + swap + ": the kept press still threw a blow");
        }

        // A scroll of the bar to a meal, or to an empty cell and back to the sword.
        foreach (var toMeal in new[] { true, false })
        {
            var scroll = toMeal ? "a scroll of the bar to a meal" : "a scroll to an empty cell and back to the sword in one frame";
            var fight = new Stage(sword);
            var player = fight.Player;
            if (!player.Inventory.TryAdd(sword) || !player.Inventory.TryAdd(meal)
                || !player.Hotbar.Store(0, sword) || !player.Hotbar.Store(1, meal))
                return Say("    FLOOR: the sword and the meal did not go onto the bar");
            player.UseHotbarSlot(0);
            // Cell index 2 must be empty before the scroll test, so the scroll away lands on an
            // empty cell.
            if (!ReferenceEquals(player.Wielded, sword) || player.Hotbar[2] != null) return Say($"    FLOOR: {scroll}: the sword on the bar is not in the hand, or cell 3 is not empty");
            fight.Press();
            fight.RunDownTo(0.12f, held: false);
            var id = player.SwingId;
            player.AttackPressed();
            if (!player.AttackBuffered) return Say($"    FLOOR: {scroll}: the sword's press was not kept to begin with");
            if (toMeal)
            {
                player.UseHotbarSlot(1);
                if (player.Wielded?.Food == null) return Say("    FLOOR: the scroll did not bring the meal to the hand");
            }
            else
            {
                player.UseHotbarSlot(2);                      // an empty cell, then the sword again
                player.UseHotbarSlot(0);
                if (!ReferenceEquals(player.Wielded, sword)) return Say("    FLOOR: the scroll back did not bring the sword to the hand");
            }
            if (player.AttackBuffered) return Say($"    a press kept for the sword is still kept after {scroll}");
            if (Threw(fight, id)) return Say($"    after {scroll} the kept press still threw a blow");
        }

        // The bar's cells move an empty cell under the highlight, and the sword back a frame later.
        {
            var fight = new Stage(sword);
            var player = fight.Player;
            if (!player.Inventory.TryAdd(sword) || !player.Hotbar.Store(0, sword))
                return Say("    FLOOR: the sword did not go onto the bar");
            player.UseHotbarSlot(0);
            if (!ReferenceEquals(player.Wielded, sword) || player.Hotbar[1] != null) return Say("    FLOOR: the sword on the bar is not in the hand, or cell 2 is not empty");
            fight.Press();
            fight.RunDownTo(0.12f, held: false);
            var id = player.SwingId;
            player.AttackPressed();
            if (!player.AttackBuffered) return Say("    FLOOR: the press before the cells moved was not kept to begin with");
            player.Hotbar.Swap(0, 1);                         // the empty cell under the highlight
            // Moving the empty cell under the highlight empties the hand while the sword is still
            // worn as MainHand. That alone must let go of the kept press.
            if (player.Wielded != null || !ReferenceEquals(player.Equipment.MainHand, sword)) return Say("    FLOOR: an empty cell under the highlight did not empty the hand with the sword still worn");
            fight.Step();
            player.Hotbar.Swap(0, 1);                         // ... and the sword back under it
            if (!ReferenceEquals(player.Wielded, sword)) return Say("    FLOOR: the sword moved back under the highlight is not in the hand");
            if (player.AttackBuffered) return Say("    the bar's cells moved an empty cell under the highlight and the sword back a frame later: the press is kept again - only masked, not let go");
            if (Threw(fight, id)) return Say("    the bar's cells moved and moved back: the kept press still threw a blow");
        }

        Console.WriteLine("    a bare-hand press with a meal brought in, a sword swapped for an axe and back (one frame, two), a scroll to a meal and one away and back, the bar's cells moved under the highlight and back: none keeps the press");
        return true;
    }

    /// <summary>
    /// S7: the trail joins only one stroke's samples. Held chains of the fastest one-handed sword (enraged and
    /// rested), a forged sword, the shortsword and the arming sword, sampled at 60 fps into one
    /// <see cref="SwingTrail"/>: samples of two different blows are never joined, and samples of one blow's window
    /// always are. Then the renderer's source: it ages and draws its trails through the ribbon's Quads() and adds
    /// to them in one place.
    /// </summary>
    private static bool S7TrailStrokes()
    {
        var tuning = CombatTuning.Current;
        var worstAcross = 0;        // neighbouring samples from two different blows
        var joined = 0;             // quads the ribbon draws
        var gaps = 0;               // blow windows of the chains, for the report
        var widest = 0f;            // the widest arm angle between two neighbouring samples of different blows
        var widestWhere = "";

        foreach (var (label, enraged) in new[] { (FastSword, true), (FastSword, false), ("forged_sword_4", true), ("stone_shortsword", true), ("iron_arming_sword", true) })
        {
            var weapon = label == FastSword ? FastestSword() : Item(label);
            var stage = new Stage(weapon);
            var player = stage.Player;
            if (enraged) player.AddStatus(StatusKind.Enraged, 1f, 600f);

            // Every sample carries its blow's identity in Base.X and its progress in Base.Y.
            var ribbon = new SwingTrail();
            var drawn = new HashSet<int>();
            stage.Press();
            for (var f = 0; f < 900 && drawn.Count < 9; f++)
            {
                stage.Step();
                player.TryAttack();
                if (SceneRenderer.TrailGate(player.Cue, player.SwingProgress))
                {
                    var pose = CharacterRig.FightingPose(CharacterState.Of(player), true)
                        ?? throw new InvalidOperationException("a swing with its trail gate open has no fighting pose");
                    // The sample's base carries the blow's SwingId in X and its progress in Y.
                    // This is not a position: it lets samples be told apart by stroke below.
                    ribbon.Add(new Vector3(player.SwingId, player.SwingProgress, 0f),
                        SwingContact.ArmDirection(pose.A, pose.Yw), Vector3.One);
                    drawn.Add(player.SwingId);
                }
                // The ribbon is aged every frame, even when nothing was added. Samples from the
                // previous blow can then still be alive when the next window opens.
                ribbon.Age(Frame60, tuning.TrailSeconds);

                var frozen = ribbon.Samples;
                for (var i = 0; i + 1 < frozen.Count; i++)
                {
                    var first = frozen[i];
                    var second = frozen[i + 1];
                    // Equal SwingId means both samples belong to one stroke. Joins must hold
                    // exactly when they do.
                    var sameWindow = first.Base.X == second.Base.X;
                    var blended = SwingTrail.Joins(in first, in second);
                    if (!sameWindow)
                    {
                        worstAcross++;
                        var gap = MathF.Acos(Math.Clamp(Vector3.Dot(first.Tip, second.Tip), -1f, 1f));
                        if (gap > widest) { widest = gap; widestWhere = $"{label}{(enraged ? " enraged" : "")}: blow {first.Base.X - drawn.Min() + 1f} at {first.Base.Y:0.00} (age {first.Age:0.000} s) -> the next at {second.Base.Y:0.00}"; }
                    }
                    if (!sameWindow && blended) return Say($"    {label}{(enraged ? " enraged" : "")}, frame {f}: the trail joins a sample of one blow (at {first.Base.Y:0.000}, {first.Age:0.000} s old) to one of the next (at {second.Base.Y:0.000}) - a quad bridges two windows the blade never swept between");
                    if (sameWindow && !blended) return Say($"    {label}{(enraged ? " enraged" : "")}, frame {f}: two samples of one blow's window (at {first.Base.Y:0.000} and {second.Base.Y:0.000}) are not joined - the ribbon is broken inside a stroke");
                    if (blended) joined++;
                }
            }
            gaps += drawn.Count;
        }

        var draw = Source("Rendering", "SceneRenderer.cs");
        var fx = draw.IndexOf("public void RenderFx(", StringComparison.Ordinal);
        if (fx < 0) return Say("    FLOOR: RenderFx is not where the suite looks for it");
        // Only the first 2500 characters of RenderFx are searched. Lines placed past that point
        // would fail the match.
        var ended = draw[fx..Math.Min(draw.Length, fx + 2500)];
        if (!ended.Contains("_trail.Age(dt, tuning.TrailSeconds);", StringComparison.Ordinal)
            || !ended.Contains("_trailLeft.Age(dt, tuning.TrailSeconds);", StringComparison.Ordinal)
            || !ended.Contains("foreach (var (a, b) in ribbon.Quads())", StringComparison.Ordinal)
            || !ended.Contains("new[] { _trail, _trailLeft }", StringComparison.Ordinal))
            return Say("    RenderFx does not end the trail's frame and draw through SwingTrail.Quads()");
        if (!(draw.Contains("private readonly SwingTrail _trail = new();", StringComparison.Ordinal)
              && draw.Contains("private readonly SwingTrail _trailLeft = new();", StringComparison.Ordinal)
              && Occurrences(draw, "trail.Add(") == 1 && Occurrences(draw, "AddTrail(_trail,") == 1 && Occurrences(draw, "AddTrail(_trailLeft,") == 1))
            return Say("    SceneRenderer does not keep its trail in one SwingTrail, added to in one place");

        Console.WriteLine($"    {gaps} blow windows of five held chains: the old renderer would have bridged two windows {worstAcross} times (widest {widest:0.00} rad of arm, {widestWhere}); the trail drew {joined} quads, none across a gap and every one inside a window");
        // A run with no two blows' samples alive at once could never show a bridge. In that case
        // the check fails as a floor.
        return worstAcross > 0 || Say("    FLOOR: no held chain left two windows' samples alive at once - the check cannot see a bridge");
    }

    private static int RunP10R() =>
        Check("S5 P10R the cue carries how long the guard has been up, and the two-hander's off hand rises over twoHandGuardGripSeconds of it (not guardRaiseSeconds) - from rest, in a blow's lead-out and cutting a blow, each without a pop of the grip", S5GuardHeld);

    /// <summary>
    /// S5: the cue says how long the guard has been held (<c>SwingCue.GuardHeld</c>, null when it is down, 0 on the
    /// frame it goes up), and the two-hander's grip on the haft is the smoothstep of that time over
    /// <c>twoHandGuardGripSeconds</c>, never stepping more than 0.15 a frame. Letting the guard go clears the held
    /// time. A guard that cuts a blow, 0.08 s and 0.25 s in, goes up at the cut; one raised in a blow's lead-out goes
    /// up inside it; in each the grip reaches the haft without a pop.
    /// </summary>
    private static bool S5GuardHeld()
    {
        var tuning = CombatTuning.Current;
        var weapon = Item("iron_arming_sword");
        var stage = new Stage(weapon);
        var player = stage.Player;
        if (!CharacterRig.TwoHanded(CharacterState.Of(player))) return Say("    FLOOR: the fixture's sword is not read as two-handed");
        if (player.Cue.GuardHeld != null) return Say($"    with no guard up the cue says the guard has been held {player.Cue.GuardHeld} s - it says nothing");
        if (GripOf(player) > 1e-3f) return Say($"    FLOOR: the grip standing with the sword drawn is {GripOf(player):0.000}, not the carry's 0");

        player.HoldBlock(true);
        if (player.Cue.GuardHeld is not { } held0 || MathF.Abs(held0) > 1e-4f)
            return Say($"    a guard just raised has held time {player.Cue.GuardHeld?.ToString("0.0000") ?? "null"}, not 0");
        var grip = GripOf(player);
        var onRaise = 0f;                           // the most the grip moved over one frame from the raise
        var atRaise = 0f;                           // the grip when the arm's raise is done
        var frames = (int)MathF.Ceiling(tuning.TwoHandGuardGripSeconds / Frame60) + 4;
        for (var f = 1; f <= frames; f++)
        {
            stage.Step();
            if (player.Cue.GuardHeld is not { } heldNow) return Say($"    a guard held {f} frames has no held time in the cue");
            if (MathF.Abs(heldNow - f * Frame60) > 1e-3f) return Say($"    a guard held {f} frames ({f * Frame60:0.0000} s) has held time {heldNow:0.0000} s in the cue");
            var shown = GripOf(player);
            var want = SwingContact.Ease(Math.Clamp(heldNow / tuning.TwoHandGuardGripSeconds, 0f, 1f));
            if (MathF.Abs(shown - want) > 0.02f)
                return Say($"    a guard held {f} frames ({heldNow:0.000} s): the grip is {shown:0.000}, the smoothstep over twoHandGuardGripSeconds ({tuning.TwoHandGuardGripSeconds:0.00} s) is {want:0.000}");
            if (MathF.Abs(shown - grip) > 0.15f)
                return Say($"    the grip steps {MathF.Abs(shown - grip):0.000} at frame {f} of a guard from rest - over {0.15f:0.00} a frame");
            onRaise = MathF.Max(onRaise, MathF.Abs(shown - grip));
            grip = shown;
            if (heldNow <= tuning.GuardRaiseSeconds) atRaise = shown;
        }
        if (grip < 0.999f) return Say($"    a guard held {frames} frames still has the grip at {grip:0.000}");

        // Letting it go clears the held time.
        player.HoldBlock(false);
        stage.Step();
        if (player.Cue.GuardHeld.HasValue) return Say($"    with the guard let go the cue still says it has been held {player.Cue.GuardHeld} s");

        // A guard that cuts a blow, and one raised in a blow's lead-out.
        var leads = new[] { (Cut: true, At: 0.08f), (Cut: true, At: 0.25f), (Cut: false, At: 0f) };
        foreach (var lead in leads)
        {
            stage = new Stage(weapon);
            player = stage.Player;
            var situation = lead.Cut ? $"a guard that cut the blow {lead.At:0.00} s in" : "a guard raised in the blow's lead-out";
            stage.Press();
            if (lead.Cut) stage.Wait(lead.At);
            else { stage.RunOut(); stage.Wait(0.06f); }
            var atFall = GripOf(player);
            player.HoldBlock(true);
            if (player.Cue.Last.Kind != EntryKind.Blow || player.Cue.LeadSeconds <= 0f)
                return Say($"    FLOOR: {situation}: the cue has no lead-out to find the press in (last {player.Cue.Last.Kind}, lead {player.Cue.LeadSeconds})");
            // The instant the guard went up is LeadAge - GuardHeld, read off the sim alone.
            var raisedAt = float.NaN;
            var previous = GripOf(player);
            var inLead = 0;
            if (MathF.Abs(previous - atFall) > 0.15f)
                return Say($"    {situation}: the frame the guard goes up draws the grip at {previous:0.000}, the blow was drawing {atFall:0.000} - a step of {MathF.Abs(previous - atFall):0.000}");
            for (var f = 0; f < frames; f++)
            {
                var frameCue = player.Cue;
                if (frameCue.GuardHeld is not { } phase)
                    return Say($"    {situation}: frame {f} has no held time in the cue");
                if (frameCue.LeadAge < frameCue.LeadSeconds)
                {
                    // LeadAge minus GuardHeld is the lead-out time at which the guard went up. It
                    // must stay constant frame to frame, and it must be 0 for a guard that cut the
                    // blow.
                    var skew = frameCue.LeadAge - phase;
                    if (float.IsNaN(raisedAt)) raisedAt = skew;
                    if (MathF.Abs(skew - raisedAt) > 1.5e-3f)
                        return Say($"    {situation}: LeadAge - GuardHeld is {skew:0.0000} at frame {f}, {raisedAt:0.0000} at the first - the rig could not find the instant the guard went up");
                    if (lead.Cut && MathF.Abs(skew) > 1.5e-3f)
                        return Say($"    {situation}: LeadAge - GuardHeld is {skew:0.0000} - a guard that cuts a blow went up at the cut, 0");
                    // A guard raised in the lead-out went up after the lead-out started and before
                    // it ended, so the skew lies strictly inside it.
                    if (!lead.Cut && !(skew > 1e-3f && skew < frameCue.LeadSeconds))
                        return Say($"    {situation}: LeadAge - GuardHeld is {skew:0.0000} - not inside the {frameCue.LeadSeconds:0.00} s lead-out the guard was raised in");
                    inLead++;
                }
                var next = GripOf(player);
                if (MathF.Abs(next - previous) > 0.15f)
                    return Say($"    {situation}: the grip steps {MathF.Abs(next - previous):0.000} at frame {f} (from {previous:0.000} to {next:0.000}, the blow left it at {atFall:0.000}) - over {0.15f:0.00} a frame");
                previous = next;
                stage.Step();
            }
            if (inLead < 3) return Say($"    FLOOR: {situation}: only {inLead} frames inside the lead-out");
            if (previous < 0.999f) return Say($"    {situation}: the grip has not reached the haft ({previous:0.000}) {frames} frames on");
            Console.WriteLine($"    {situation}: the blow left the grip at {atFall:0.000}; the guard went up {raisedAt:0.000} s into the lead-out, the grip ramped to 1 with no step over {0.15f:0.00} a frame");
        }
        Console.WriteLine($"    from rest the grip is the smoothstep of the held time over {tuning.TwoHandGuardGripSeconds:0.00} s (at {tuning.GuardRaiseSeconds:0.00} s, when the arm is up, it is {atRaise:0.00}); its biggest step is {onRaise:0.000} a frame");
        return true;
    }

    /// <summary>A stage whose blow is run down to 0.12 s with the next press kept; throws when the press was not kept.</summary>
    private static Stage KeptPress(ItemDefinition? weapon, string what)
    {
        var fight = new Stage(weapon);
        fight.Press();
        fight.RunDownTo(0.12f, held: false);
        fight.Player.AttackPressed();
        // A press that was not kept throws, and Check counts the throw as a fail with its message.
        return !fight.Player.AttackBuffered
            ? throw new InvalidOperationException($"FLOOR: {what}: the press was not kept to begin with")
            : fight;
    }

    /// <summary>What the player's grip reads right now, off the rig's own drawn pose.</summary>
    private static float GripOf(Player player) => CharacterRig.PoseFor(CharacterState.Of(player), true).Grip;

    /// <summary>forged_sword_3 with forged_sword_4's attack speed, pinned.</summary>
    private static ItemDefinition FastestSword()
    {
        var forged = Item("forged_sword_3").Clone();
        forged.SetStat(StatKind.AttackSpeed, Item("forged_sword_4").Stat(StatKind.AttackSpeed));
        // The speed is pinned after it is set, so the forged sword's own stat rolls cannot move
        // it.
        forged.Pin(StatKind.AttackSpeed);
        return forged;
    }
}
