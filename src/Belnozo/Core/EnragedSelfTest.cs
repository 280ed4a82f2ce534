/*
 * Runs console checks of the player's Enrage status and returns how many failed. Run feeds each
 * named lambda to Check, which turns a false result or a thrown exception into one counted
 * failure. Some checks drive real Player objects on the in-memory FlatGround at a fixed 1/60 s
 * step, through Swordsman, Frame, LegsSpeed and SwingFrames. Others read game source files found
 * by SourceRoot and require exact text fragments through Pins. Checks that change CombatTuning
 * swap the earlier config back in a finally block, and Say prints a reason and returns false so a
 * check can end with "condition || Say(...)".
 */
using System;
using System.IO;
using System.Numerics;
using Belnozo.Items;

namespace Belnozo.Core;

/// <summary>
/// Enrage (the Gamemaker): "an enrage effect for the player, lasting 15s,
/// gives you 25% more movement speed and 25% more attack speed, but stops
/// your stamina from being used." These checks hold the game to those three
/// sentences:
///   - Enraged up, the breath stands full and nothing spends it whatever the
///     hand does - sprint, the special moves, a swing, a dodge, a guard - and
///     the way in to every spend is the one door.
///   - Enraged, a swing started in the rage lasts a quarter less, and keeps
///     the pace it started with.
///   - Enraged, the legs are walking and sprinting a quarter faster, measured
///     on flat ground and through PaceNow - and a machine is no body's legs,
///     so a rider gets none of it.
///   - A dial is a dial: 0.25 means 25%, the card's numbers come off the same
///     dials the game reads, and the card stays inside its line.
///   - HUD.cs burns the screen, but only while the player is alive and
///     enraged: the red sits under a hit's, the stamina bar burns, the strip
///     names it.
/// </summary>
public static class EnragedSelfTest
{
    /// <summary>
    /// One stateless ground shared by every check. It only answers block queries, so no check
    /// leaves anything on it for the next one.
    /// </summary>
    private static readonly FlatGround Ground = new();
    /// <summary>
    /// One simulated frame at sixty frames a second. Frame counts below convert to time with it: 60
    /// frames is one second, 600 is ten, and 870 is 14.5.
    /// </summary>
    private const float Step = 1f / 60f;

    /// <summary>
    /// Each Check adds 0 or 1, and the two grouped runners return their own sums, so the result is
    /// the number of failed checks across the whole run.
    /// </summary>
    public static int Run()
    {
        int failures = 0;
        // The root is found once and reused by every check that reads source text. If no solution
        // folder is found, those reads throw and Check records the failure.
        string root = SourceRoot();

        failures += Check(
            "enraged, the bar stands full and nothing spends it - a sprint held ten seconds, fifty special moves, a guard on an empty bar - from an empty bar",
            () =>
            {
                var player = new Player();
                // The bar starts at zero rather than full. One enraged step must then raise it to
                // full, which shows the rage stands the bar full and does not merely stop it
                // falling.
                player.SetStaminaForTest(0f);
                // A fresh Player must start calm, so every later assertion is about the status
                // laid on the next line.
                if (player.Enraged) return Say("    enraged before anything laid it");
                // The rage is laid with the tuning's own length, so this check follows whatever
                // PlayerEnrageSeconds is set to.
                player.AddStatus(Belnozo.Items.StatusKind.Enraged, 1f, CombatTuning.Current.PlayerEnrageSeconds);
                if (!player.Enraged) return Say("    the rage laid is not in force");

                player.StepStamina(Step, sprinting: true);
                if (player.Stamina < player.MaxStamina)
                    return Say($"    a sprint enraged leaves the bar at {player.Stamina:F0} of {player.MaxStamina:F0}");
                // 600 frames of Step is ten seconds of held sprint.
                for (int frame = 0; frame < 600; frame++) player.StepStamina(Step, sprinting: true);
                if (player.Stamina < player.MaxStamina)
                    return Say("    ten seconds' sprint enraged spends the bar");
                // Each of the fifty special moves must be allowed and must leave the bar where it
                // was. The first refusal reports its one-based number.
                for (int i = 0; i < 50; i++)
                    if (!player.TrySpendSpecialMoveStamina())
                        return Say($"    special move {i + 1} enraged is refused");
                if (player.Stamina < player.MaxStamina)
                    return Say("    special moves enraged spend the bar");

                // A sword goes in hand and the bar is emptied again before the guard goes up. The
                // result requires Blocking to be true, so the guard has to actually be raised and
                // not just requested.
                player.Equipment.Equip(Belnozo.Items.ItemDefinition.NewWeapon(Belnozo.Items.Archetype.Sword));
                player.SetStaminaForTest(0f);
                player.HoldBlock(true);
                player.StepStamina(Step, sprinting: false);
                // && binds tighter than ||, so Say runs only when the guard or the full bar is
                // missing, and its false fails the check.
                return player.Blocking && player.Stamina >= player.MaxStamina
                    || Say("    an enraged guard did not stand the bar full");
            });

        failures += Check(
            "the Enrage move's rage runs fifteen seconds (CombatTuning.PlayerEnrageSeconds) and is laid on the player by the move - then the bar spends again",
            () =>
            {
                // Exact float comparison: the shipped length must be precisely 15.
                if (CombatTuning.Current.PlayerEnrageSeconds != 15f)
                    return Say($"    the rage runs {CombatTuning.Current.PlayerEnrageSeconds:F0} s");

                var player = new Player();
                player.AddStatus(Belnozo.Items.StatusKind.Enraged, 1f, CombatTuning.Current.PlayerEnrageSeconds);
                // After 870 ticks (14.5 s) the rage must still hold. After 60 more (15.5 s) it
                // must be gone, which pins the expiry to within half a second on either side.
                for (int frame = 0; frame < 870; frame++) player.TickTimers(Step);
                if (!player.Enraged) return Say("    the rage is gone before its fifteen seconds");
                for (int frame = 0; frame < 60; frame++) player.TickTimers(Step);
                if (player.Enraged) return Say("    the rage outlasts its fifteen seconds");
                // The bar is read after the rage has expired. One full-second sprint step must
                // then lower it, which shows spending returns once the rage is gone.
                float kept = player.Stamina;
                player.StepStamina(1f, sprinting: true);
                if (player.Stamina >= kept) return Say("    after the rage a sprint still costs nothing");
                // Pins the exact call in the ability code that lays the rage, using the same
                // duration read above.
                return Pins(Load(root, "Entities", "EntityManagerAbilities.cs"),
                    ("player.AddStatus(Items.StatusKind.Enraged, 1f, CombatTuning.Current.PlayerEnrageSeconds);",
                        "the Enrage move does not lay the rage on the player"));
            });

        failures += Check(
            "the road's ambush holds the rage for the whole of its fight (the Gamemaker: \"give it to them for the entire bandit fight\"): held by the ambush, never run out on a clock, let go the moment the fight is not on - leaving a rage of the move's own - and every spend of stamina goes through the one door",
            () =>
            {
                var player = new Player();
                var fight = new Belnozo.Core.Intro.AmbushRun();
                // The fourth argument makes the ambush the holder of this rage, which is timed at
                // 3600 s.
                player.AddStatus(Belnozo.Items.StatusKind.Enraged, 1f, 3600f, fight);
                if (!player.EnragedBy(fight)) return Say("    the ambush's rage is not held by it");
                // 600 ticks of one second each is ten minutes of fight.
                for (int frame = 0; frame < 600; frame++) player.TickTimers(1f);
                if (!player.Enraged) return Say("    the ambush's rage ran out on a clock ten minutes into the fight");

                // A second rage with no holder is laid before the release. ReleaseStatuses(fight)
                // must then drop only the fight's rage, and Enraged must stay true through the
                // move's own.
                player.AddStatus(Belnozo.Items.StatusKind.Enraged, 1f, 15f);
                player.ReleaseStatuses(fight);
                if (player.EnragedBy(fight)) return Say("    the fight's rage is not let go");
                if (!player.Enraged) return Say("    letting the fight's rage go took the move's with it");

                string ambush = Load(root, "Core", "Intro", "GameAmbush.cs");
                string journey = Load(root, "Core", "Intro", "GameJourney.cs");
                string effects = Load(root, "Core", "Player.cs");
                // The fight's rage must be tied to the fight stage, a living ambusher (Dying below
                // zero) and a living player. It must be re-laid only when not already held, and
                // released by the ambush. The journey must also call KeepTheRage.
                if (!Pins(ambush,
                        ("bool fighting = run.Stage == JourneyStage.Fight && a.Dying < 0f && _player.IsAlive;",
                            "the rage is not the fight's"),
                        ("if (!_player.EnragedBy(a)) _player.AddStatus(StatusKind.Enraged, 1f, Ambush.RageHoldSeconds, a);",
                            "the fight does not hold the rage"),
                        ("_player.ReleaseStatuses(a);", "the fight's rage is never let go")) ||
                    !Pins(journey, ("KeepTheRage(run);", "the rage is never kept")))
                    return false;
                // Any direct "Stamina -= " in Player.cs fails the check, because every reduction
                // is meant to pass through SpendStamina.
                if (effects.Contains("Stamina -= ", StringComparison.Ordinal))
                    return Say("    a spend of stamina goes round the one door");
                // Pins the SpendStamina body that skips the spend while enraged and clamps at
                // zero. It also pins the guard, dodge and swing callers that route through it, and
                // the enraged exemptions for the dodge refusal and the overdrawn flag.
                return Pins(effects,
                    ("if (!Enraged) Stamina = MathF.Max(0f, Stamina - amount);", "the door does not keep the rage"),
                    ("SpendStamina(tuning.BlockStaminaBase + tuning.BlockStaminaPerDamage * preBlock);", "a blow taken on the guard spends round the door"),
                    ("SpendStamina(tuning.DodgeStaminaCost);", "a dodge spends round the door"),
                    ("SpendStamina(AttackStaminaCost);", "a swing spends round the door"),
                    ("if (!taught && !Enraged && Stamina < tuning.DodgeStaminaCost) return false;", "an enraged dodge is refused on an empty bar"),
                    ("_swingOverdrawn = !Enraged && Stamina < AttackStaminaCost;", "an enraged swing is overdrawn on an empty bar"),
                    ("// ENRAGED: the bar stands full, whatever is being done with it", "a guard held up enraged drains the bar"))
                    && (!effects.Contains("Stamina < AttackStaminaCost)", StringComparison.Ordinal)
                        || Say("    a swing is refused on a bar that cannot pay for it again"));
            });

        // Load turns "\r\n" into "\n", so the multi-line pins here must match the file's
        // indentation exactly. The first pin requires the rage vignette call to sit directly
        // before the damage vignette call.
        failures += Check(
            "the screen burns with it (the Gamemaker: \"Also give an enraged effect on the screen\"): a heartbeat's burn at the edges over a red wash, under a hit's red, eased in and out - the stamina bar burning full, and ENRAGED in the strip",
            () => Pins(Load(root, "Core", "Hud.cs"),
                ("DrawRageVignette(width, height, player);\n        DrawDamageVignette(width, height, player);",
                    "the rage is not drawn, or not under a hit's red"),
                ("bool burning = player.Enraged && player.IsAlive;", "the burn is not the rage's"),
                ("StatusKind.Enraged => \"ENRAGED\",", "the strip does not name the rage"),
                ("StatusKind.Enraged => RageHot,", "the strip's rage is not the burn's colour"),
                ("if (player.Enraged)\n        {\n            float beat = RageBeat();",
                    "the stamina bar does not burn")));

        failures += Check(
            "the Skills board tells the player's Enrage as built - its seconds, nothing spent, the legs and the blade faster by the dials (a changed dial changes the card) - never a creature's harder hits, and inside a card's line",
            () =>
            {
                // The card width is checked first. A line narrower than 30 characters fails before
                // any card text is judged.
                int room = SkillsScreen.CardLineChars;
                if (room < 30) return Say($"    a card's line holds {room} characters");
                // The card is judged against the current tuning, so the tokens it must contain are
                // computed from the same dials the game reads.
                if (!Legible(SkillsScreen.Describe("enrage"), CombatTuning.Current, "at the shipped dials", room))
                    return false;
                // Only the three Enrage dials are set; every other field keeps what a new
                // CombatConfig holds. The config Swap returns is swapped back in the finally
                // block, so later checks run on the tuning that was current before.
                CombatConfig dialed = CombatTuning.Swap(new CombatConfig
                {
                    PlayerEnrageSeconds = 20f,
                    PlayerEnrageMoveSpeedBonus = 0.50f,
                    PlayerEnrageSwingSpeedBonus = 0.30f,
                });
                try
                {
                    // With these dials the card must read "20S", "50%" and "30%".
                    return Legible(SkillsScreen.Describe("enrage"), CombatTuning.Current,
                        "with the dials at 20 s, 0.5 and 0.3", room);
                }
                finally { CombatTuning.Swap(dialed); }
            });

        failures += RunSwingStaminaChecks();
        failures += RunEnragedPaceChecks();

        // The summary is printed after all checks. The per-check pass and FAIL lines were already
        // printed by Check.
        Console.WriteLine(failures == 0 ? "All enraged checks passed." : $"{failures} enraged check(s) FAILED.");
        return failures;
    }

    private static bool Legible(string line, CombatConfig tuning, string when, int room)
    {
        // Words that belong to a creature's rage fail the card straight away, whatever else it
        // says.
        if (line.Contains("HARDER", StringComparison.Ordinal) || line.Contains("REST OF THE FIGHT", StringComparison.Ordinal))
            return Say($"    {when}, the card promises a creature's rage: \"{line}\"");
        // The "0.#" format with the invariant culture turns 15 into "15S" and 12.5 into "12.5S",
        // always with a point and never a comma.
        string seconds = tuning.PlayerEnrageSeconds.ToString("0.#",
            System.Globalization.CultureInfo.InvariantCulture) + "S";
        // The dial is turned into a whole percent: 0.25 gives "25%" and 0.3 gives "30%". Rounding
        // first keeps float error such as 30.000002 out of the token.
        string speed = $"{MathF.Round(tuning.PlayerEnrageMoveSpeedBonus * 100f):0}%";
        string swing = $"{MathF.Round(tuning.PlayerEnrageSwingSpeedBonus * 100f):0}%";
        // Tokens are tested in order and the first missing one is reported. Only when all four are
        // present is the line's length compared with the card width.
        foreach (var (token, what) in new[] { (seconds, "how long it runs"), ("NO STAMINA", "that nothing is spent"), (speed, "the legs' bonus"), (swing, "the swing's bonus") })
            if (!line.Contains(token, StringComparison.Ordinal))
                return Say($"    {when}, the card does not say {what} ({token}): \"{line}\"");
        return line.Length <= room || Say($"    {when}, the card's line is {line.Length} characters and a card shows {room}: \"{line}\"");
    }

    /// <summary>
    /// Swings and the stamina bar: a swing is never refused for want of
    /// breath, an overdrawn swing holds the breath off until it ends however
    /// it ends, a swing that could pay regenerates as if it had not swung,
    /// and an enraged swing spends nothing at all.
    /// </summary>
    private static int RunSwingStaminaChecks()
    {
        int failures = 0;
        // If a sword's cost changes, the full-bar check below fails, because it expects exactly
        // this drop.
        float cost = 12f;                       // what a sword swing takes from a full bar
        failures += Check(
            "low stamina never refuses a swing: it starts on an empty bar and on a bar a hair short of its cost, spends what there is, and never takes the bar below nothing",
            () =>
            {
                // Each start is below the cost: an empty bar, a sliver, one short and a hundredth
                // short. Each must swing, end at exactly zero and be flagged overdrawn.
                float[] starts = { 0f, 0.5f, cost - 1f, cost - 0.01f };
                foreach (float start in starts)
                {
                    var player = Swordsman();
                    player.SetStaminaForTest(start);
                    if (!player.TryAttack()) return Say($"    a swing on a bar of {start:0.##} was refused");
                    if (!player.IsSwinging) return Say($"    a swing on a bar of {start:0.##} began and is not running");
                    if (player.Stamina < 0f) return Say($"    a swing on a bar of {start:0.##} left it at {player.Stamina:0.##}");
                    // Exact zero is required, so a swing short of its cost takes all that is left
                    // and no more.
                    if (player.Stamina != 0f) return Say($"    a swing on a bar of {start:0.##} left {player.Stamina:0.##}: it spends what there is");
                    if (!player.SwingOverdrawn) return Say($"    a swing on a bar of {start:0.##}, short of the cost, is not overdrawn");
                }
                // This player has nothing equipped and is not settled by Update frames, yet an
                // empty hand on an empty bar must still swing.
                var empty = new Player { Position = new Vector3(100f, 64f, 100f) };
                empty.SetStaminaForTest(0f);
                if (!empty.TryAttack()) return Say("    an empty hand on an empty bar did not swing");
                var exact = Swordsman();
                exact.SetStaminaForTest(cost);
                // A bar of exactly the cost pays in full, so the overdrawn flag is set only when
                // the bar is strictly short: 12 on 12 leaves 0 and is not overdrawn.
                if (!exact.TryAttack() || exact.SwingOverdrawn || exact.Stamina != 0f)
                    return Say($"    a swing on a bar of exactly its cost is overdrawn ({exact.SwingOverdrawn}) or left {exact.Stamina:0.##}");
                var full = Swordsman();
                float held = full.Stamina;
                // From a full bar the drop must be the cost within 0.001, and the swing must not
                // be flagged overdrawn.
                if (!full.TryAttack() || full.SwingOverdrawn || MathF.Abs(held - full.Stamina - cost) > 0.001f)
                    return Say($"    a swing on a full bar took {held - full.Stamina:0.##}, not {cost:0.##}, or is overdrawn");
                var busy = Swordsman();
                busy.SetStaminaForTest(0f);
                // The first swing's result is not tested here. Only the second attempt, made while
                // the first is running, must be refused.
                busy.TryAttack();
                return !busy.TryAttack() || Say("    a tired player started a second swing in the middle of the first");
            });

        failures += Check(
            "an overdrawn swing holds the breath off for its whole length - the PEAK of the bar, frame by frame through Player.Update, stays at nothing (not just where it ends), and the breath comes back the frame after",
            () =>
            {
                // Two starts are tried: an empty bar and a bar of 11, one short of the cost.
                foreach (float start in new[] { 0f, cost - 1f })
                {
                    var player = Swordsman();
                    player.SetStaminaForTest(start);
                    player.TryAttack();
                    float peak = player.Stamina;
                    int frames = 0;
                    // The peak is read after every frame, including the one on which the swing
                    // ends, so any regeneration during the swing shows. The 600-frame cap stops
                    // the loop if a swing never ends.
                    while (frames < 600)
                    {
                        Frame(player, held: false);
                        peak = MathF.Max(peak, player.Stamina);
                        frames++;
                        if (!player.IsSwinging) break;
                    }
                    // A swing under ten frames is too short to show the bar creeping back, and one
                    // that reaches the cap never ended, so either case fails instead of passing.
                    if (frames < 10 || frames >= 600) return Say($"    FLOOR: the swing ran {frames} frames");
                    if (peak > 0f) return Say($"    on a bar of {start:0.##} the breath came back as far as {peak:0.###} while the swing ran ({frames} frames)");
                    if (player.SwingOverdrawn) return Say("    the swing is over and is still overdrawn");
                    // One frame after the swing ends, the bar must have risen above zero.
                    Frame(player, held: false);
                    if (player.Stamina <= 0f) return Say("    the frame after the swing the breath did not come back");
                }
                return true;
            });

        failures += Check(
            "a swing that could pay regenerates during the swing exactly as it did - frame for frame against a twin that did not swing",
            () =>
            {
                // Starts of 50 and of exactly the cost. Both can pay, so neither swing is
                // overdrawn.
                foreach (float start in new[] { 50f, cost })
                {
                    var swinging = Swordsman();
                    swinging.SetStaminaForTest(start);
                    if (!swinging.TryAttack() || swinging.SwingOverdrawn)
                        return Say($"    a swing on a bar of {start:0.##} is overdrawn");
                    var resting = Swordsman();
                    // The twin starts where the swinger stands after paying, 38 or 0. From there
                    // the two bars must match frame by frame within 0.0001.
                    resting.SetStaminaForTest(start - cost);
                    int frames = 0;
                    while (swinging.IsSwinging && frames < 600)
                    {
                        Frame(swinging, held: false);
                        Frame(resting, held: false);
                        frames++;
                        if (MathF.Abs(swinging.Stamina - resting.Stamina) > 0.0001f)
                            return Say($"    frame {frames} of a swing that could pay: {swinging.Stamina:0.####} against the resting twin's {resting.Stamina:0.####}");
                    }
                    // The comparison must span at least ten frames and the twin must actually have
                    // regenerated; otherwise matching bars would show nothing.
                    if (frames < 10 || resting.Stamina <= start - cost) return Say($"    FLOOR: {frames} frames compared, the twin's bar {resting.Stamina:0.##} from {start - cost:0.##}");
                }
                return true;
            });

        failures += Check(
            "a held button on an empty bar swings on and on and keeps the bar empty across the whole chain - then the breath refills once the swinging stops",
            () =>
            {
                var player = Swordsman();
                player.SetStaminaForTest(0f);
                // SwingId identifies the current swing, so a change between frames counts one new
                // swing in the held chain.
                int started = 0, previous = player.SwingId;
                float peak = 0f;
                for (int frame = 0; frame < 300; frame++)
                {
                    // The observer reads the bar after Update but before this frame's TryAttack.
                    // That catches any regeneration in the gap between one swing ending and the
                    // next starting. It counts only once the first swing has begun.
                    Frame(player, held: true, observe: stepped =>
                    {
                        if (started > 0) peak = MathF.Max(peak, stepped.Stamina);
                    });
                    if (player.SwingId != previous) { started++; previous = player.SwingId; }
                    peak = MathF.Max(peak, player.Stamina);
                }
                // 300 frames is five seconds, and fewer than four swings is too short a chain to
                // judge.
                if (started < 4) return Say($"    FLOOR: only {started} swings started in five seconds of a held button on an empty bar");
                if (peak > 0f) return Say($"    across {started} swings of a held button on an empty bar the breath crept up to {peak:0.###}");
                // 180 calm frames is three seconds, after which the bar must be at 20 or more.
                for (int frame = 0; frame < 180; frame++) Frame(player, held: false);
                if (player.Stamina < 20f) return Say($"    three seconds after the swinging stopped the bar is only {player.Stamina:0.##}");

                var dagger = Swordsman(ItemDefinition.NewWeapon(Archetype.Dagger));
                dagger.SetStaminaForTest(30f);
                // The twin is used only to read a dagger swing's duration; it starts from a full
                // bar.
                var twin = Swordsman(ItemDefinition.NewWeapon(Archetype.Dagger));
                twin.TryAttack();
                // The dagger's duration times 18 is compared with the sword cost of 12. If it is
                // not below, the check fails as a floor before the held chain is judged.
                if (twin.SwingDuration * 18f >= cost)
                    return Say($"    FLOOR: a dagger's swing of {twin.SwingDuration:0.###} s regenerates {twin.SwingDuration * 18f:0.#}, as much as it costs");
                float least = dagger.Stamina;
                for (int frame = 0; frame < 300; frame++)
                {
                    Frame(dagger, held: true);
                    if (dagger.Stamina < 0f) return Say($"    the bar went below nothing ({dagger.Stamina:0.##})");
                    least = MathF.Min(least, dagger.Stamina);
                }
                // Starting from 30, the held dagger chain must reach exactly zero at some frame
                // and still be at zero after 300 frames.
                return least == 0f && dagger.Stamina == 0f
                    || Say($"    a held chain on 30 breath did not run the bar down and keep it there: least {least:0.##}, now {dagger.Stamina:0.##}");
            });

        failures += Check(
            "an overdrawn swing lets go the moment it ends, however it ends: run out, a guard raised over it, a dodge, the weapon let go, a death, a load - and the breath is not held a frame longer",
            () =>
            {
                // One sword instance is shared by every Broke player, so RelinquishItem below lets
                // go of the exact item that player holds.
                var sword = ItemDefinition.NewWeapon(Archetype.Sword);
                Player Broke()
                {
                    var player = Swordsman(sword);
                    player.SetStaminaForTest(0f);
                    player.TryAttack();
                    Frame(player, held: false);
                    Frame(player, held: false);
                    // Two frames into the swing it must already be overdrawn. The throw is caught
                    // by Check and counted as a failure.
                    if (!player.SwingOverdrawn) throw new InvalidOperationException("the swing the check began is not overdrawn");
                    return player;
                }
                // Returns null when the overdrawn flag is clear and, where asked, the bar has
                // risen one step later; otherwise it returns the failure text. direct advances the
                // bar with StepStamina alone, and otherwise a whole Frame is used.
                static string BreathBack(string how, Player player, bool breathBackAfter, bool direct = true)
                {
                    if (player.SwingOverdrawn) return "after " + how + " the swing is still overdrawn";
                    if (!breathBackAfter) return null;
                    if (direct) player.StepStamina(Step, false); else Frame(player, held: false);
                    return player.Stamina > 0f ? null : "after " + how + " the breath was still held a frame later";
                }

                // The first ending lets the swing run out on its own before the flag is tested.
                var runOut = Broke();
                while (runOut.IsSwinging) Frame(runOut, held: false);
                string result = BreathBack("the swing ran out", runOut, breathBackAfter: true, direct: false);
                if (result != null) return Say("    " + result);

                var guarded = Broke();
                // The guard goes up and straight down again, so only raising it has to end the
                // overdrawn swing.
                guarded.HoldBlock(true);
                guarded.HoldBlock(false);
                result = BreathBack("a guard went up over it", guarded, breathBackAfter: true);
                if (result != null) return Say("    " + result);

                var dodged = Broke();
                // A zero direction and facingTaught true is used here, and the dodge must still be
                // granted for the ending to be tested.
                if (!dodged.TryDodge(Vector3.Zero, 0f, facingTaught: true)) return Say("    the check's dodge was refused");
                result = BreathBack("a dodge took the body", dodged, breathBackAfter: true);
                if (result != null) return Say("    " + result);

                var relinquished = Broke();
                relinquished.RelinquishItem(sword);
                result = BreathBack("the weapon was let go", relinquished, breathBackAfter: true);
                if (result != null) return Say("    " + result);

                var dead = Broke();
                dead.Respawn(new Vector3(100f, 64f, 100f));
                if (dead.IsSwinging) return Say("    a swing outlived its death");
                // For a death and a load only the cleared flag is tested, not whether the bar
                // rises afterwards.
                result = BreathBack("a death and a respawn", dead, breathBackAfter: false);
                if (result != null) return Say("    " + result);

                var loaded = Broke();
                loaded.ClearForLoad();
                result = BreathBack("a load", loaded, breathBackAfter: false);
                if (result != null) return Say("    " + result);

                // An enraged swing on an empty bar must start, must not be overdrawn, and must
                // leave the bar full after one frame.
                var enraged = Swordsman();
                enraged.SetStaminaForTest(0f);
                enraged.AddStatus(Belnozo.Items.StatusKind.Enraged, 1f, 15f);
                if (!enraged.TryAttack()) return Say("    an enraged player on an empty bar did not swing");
                if (enraged.SwingOverdrawn) return Say("    an enraged swing is overdrawn");
                Frame(enraged, held: false);
                return enraged.Stamina >= enraged.MaxStamina || Say("    an enraged swing's bar did not stand full");
            });
        return failures;
    }

    /// <summary>
    /// Enrage's measured speeds. The board's promise is 25% more movement
    /// speed and 25% more attack speed while the rage holds, a dial apiece:
    ///   - The legs: walking and sprinting are a quarter faster than the same
    ///     body un-enraged, read through PaceNow (Player) on the floor; the
    ///     swim and the wade are scaled off the same pace; and a machine is
    ///     no body's legs - a rider enraged goes the un-enraged rider's pace,
    ///     no more and no less.
    ///   - The blade: a swing started in the rage lasts a quarter less -
    ///     base over 1.25 - and the pace is the one it started with: a swing
    ///     begun calm runs calm when the rage begins, a swing begun in it
    ///     finishes fast and the next swing afterwards is calm again.
    /// The shipped file is pinned to the Gamemaker's quarter, and a swapped-in
    /// tuning shows that both dials are read live.
    /// </summary>
    private static int RunEnragedPaceChecks()
    {
        int failures = 0;

        failures += Check(
            "enraged, the player's pace is 1.25 times the same body's calm pace - walking and sprinting, through PaceNow and through real steering - and a machine they ride gets none of it",
            () =>
            {
                // Exact comparison against 0.25.
                if (CombatTuning.Current.PlayerEnrageMoveSpeedBonus != 0.25f)
                    return Say($"    the shipped dial is {CombatTuning.Current.PlayerEnrageMoveSpeedBonus:0.###}, not the Gamemaker's quarter");
                foreach (bool sprint in new[] { false, true })
                {
                    var calm = Swordsman();
                    var enraged = Swordsman();
                    enraged.AddStatus(Belnozo.Items.StatusKind.Enraged, 1f, 15f);
                    // PaceNow is compared as a ratio of an enraged body to the same calm body, so
                    // the weapon and body base values cancel out.
                    float pace = enraged.PaceNow(sprint) / calm.PaceNow(sprint);
                    if (MathF.Abs(pace - 1.25f) > 0.0001f)
                        return Say($"    {(sprint ? "sprinting" : "walking")} enraged is {pace:0.####} times the calm pace through PaceNow");
                    // The same ratio is measured again as real distance. It gets a 0.02 tolerance,
                    // wider than PaceNow's, because it comes from movement.
                    float calmSpeed = LegsSpeed(calm, sprint), enragedSpeed = LegsSpeed(enraged, sprint);
                    // A calm body slower than one voxel a second means movement is not really
                    // being measured, so the check fails as a floor.
                    if (calmSpeed < 1f)
                        return Say($"    FLOOR: a calm {(sprint ? "sprint" : "walk")} covered {calmSpeed:0.##} voxels a second");
                    if (MathF.Abs(enragedSpeed / calmSpeed - 1.25f) > 0.02f)
                        return Say($"    {(sprint ? "sprinting" : "walking")} enraged covered {enragedSpeed:0.##} voxels a second against a calm {calmSpeed:0.##} ({enragedSpeed / calmSpeed:0.###} times)");
                }
                var calmRider = Swordsman();
                var enragedRider = Swordsman();
                enragedRider.AddStatus(Belnozo.Items.StatusKind.Enraged, 1f, 15f);
                foreach (var mount in new[] { calmRider, enragedRider })
                {
                    // Both bodies ride at 1.6, and their PaceNow values must then match within
                    // 0.0001, so the rage adds nothing to a rider.
                    mount.Riding = true;
                    mount.RideSpeed = 1.6f;
                }
                if (MathF.Abs(enragedRider.PaceNow(false) - calmRider.PaceNow(false)) > 0.0001f)
                    return Say($"    a rider enraged goes {enragedRider.PaceNow(false) / calmRider.PaceNow(false):0.###} times a calm rider's pace");
                // Dismounted with RideSpeed back to 1, the 1.25 ratio must return. This shows the
                // equal ride pace came from riding and not from a rage that failed to take.
                calmRider.Riding = enragedRider.Riding = false;
                calmRider.RideSpeed = enragedRider.RideSpeed = 1f;
                return MathF.Abs(enragedRider.PaceNow(false) / calmRider.PaceNow(false) - 1.25f) < 0.0001f
                    || Say("    dismounted, the rage does not reach the legs");
            });

        failures += Check(
            "enraged, a swing started in the rage lasts a quarter less - base over 1.25 - and the pace is the one it STARTED with: a swing begun calm keeps its length when the rage begins, one begun enraged keeps its short one when the rage ends",
            () =>
            {
                var calm = Swordsman();
                if (!calm.TryAttack()) return Say("    the calm swing did not start");
                float calmSeconds = calm.SwingDuration;
                int calmFrames = SwingFrames(calm);
                // 2.5/60 s, about two and a half frames, is allowed between counted frames and the
                // reported duration.
                if (MathF.Abs(calmFrames * Step - calmSeconds) > 2.5f / 60f) return Say($"    FLOOR: the calm swing of {calmSeconds:0.###} s ran {calmFrames} frames");

                var enraged = Swordsman();
                enraged.AddStatus(Belnozo.Items.StatusKind.Enraged, 1f, 15f);
                if (!enraged.TryAttack()) return Say("    the enraged swing did not start");
                // The enraged length is the calm one over 1.25; for example, a 0.5 s calm swing
                // becomes 0.4 s.
                if (MathF.Abs(enraged.SwingDuration - calmSeconds / 1.25f) > 0.0001f)
                    return Say($"    an enraged swing lasts {enraged.SwingDuration:0.####} s, not {calmSeconds / 1.25f:0.####} s (a calm one is {calmSeconds:0.####})");
                int enragedFrames = SwingFrames(enraged);
                if (MathF.Abs(enragedFrames * Step - calmSeconds / 1.25f) > 2.5f / 60f)
                    return Say($"    an enraged swing ran {enragedFrames} frames, a calm one {calmFrames}");

                var began = Swordsman();
                began.TryAttack();
                // Five calm frames pass before the rage is laid, and the running swing must keep
                // its calm length.
                for (int frame = 0; frame < 5; frame++) Frame(began, held: false);
                began.AddStatus(Belnozo.Items.StatusKind.Enraged, 1f, 15f);
                if (MathF.Abs(began.SwingDuration - calmSeconds) > 0.0001f)
                    return Say($"    a swing already running when the rage began is now {began.SwingDuration:0.####} s long");
                // The five frames already run are added back, so the total covers the whole swing
                // from its start.
                int spanning = 5 + SwingFrames(began);
                if (MathF.Abs(spanning * Step - calmSeconds) > 2.5f / 60f)
                    return Say($"    a swing begun calm and run through the rage's start took {spanning} frames, not the calm {calmFrames}");

                var ended = Swordsman();
                // A rage of 0.05 s lasts three frames, so it ends partway through a swing that
                // starts inside it.
                ended.AddStatus(Belnozo.Items.StatusKind.Enraged, 1f, 0.05f);
                ended.TryAttack();
                int frames = 0, clearedAt = -1;
                while (ended.IsSwinging && frames < 1200)
                {
                    Frame(ended, held: false);
                    frames++;
                    if (clearedAt < 0 && !ended.Enraged) clearedAt = frames;
                }
                // The rage must end before the swing does, or the check would not have tested a
                // swing outliving its rage.
                if (clearedAt < 0 || clearedAt >= frames) return Say($"    FLOOR: the rage ended at frame {clearedAt} of a swing of {frames}");
                if (MathF.Abs(frames * Step - calmSeconds / 1.25f) > 2.5f / 60f)
                    return Say($"    a swing begun in the rage and run past its end took {frames} frames, not the short {enragedFrames}");
                ended.TryAttack();
                // The next swing is expected at the weapon's calm seconds times Tempo for its
                // swing set and chain index, floored at MinBlowSeconds, with no rage division.
                float calmNow = MathF.Max(CombatTuning.Current.MinBlowSeconds,
                    calmSeconds * Belnozo.Entities.SwingSets.Tempo(ended.SwingSet, ended.SwingChainIndex, CombatTuning.Current));
                if (MathF.Abs(ended.SwingDuration - calmNow) > 0.0001f)
                    return Say($"    the swing after the rage is {ended.SwingDuration:0.####} s, not the calm {calmNow:0.####} (the chain's blow {ended.SwingChainIndex + 1} at the weapon's calm {calmSeconds:0.####})");

                var sword = ItemDefinition.NewWeapon(Archetype.Sword);
                var calmWielder = Swordsman(sword);
                var enragedWielder = Swordsman(sword);
                // Both wielders get equal Damage. The per-blow readout must be positive and the
                // same enraged and calm.
                calmWielder.Attributes.Damage = enragedWielder.Attributes.Damage = 10;
                enragedWielder.AddStatus(Belnozo.Items.StatusKind.Enraged, 1f, 15f);
                float perHit = calmWielder.AttributeDamagePerHit(sword), perHitEnraged = enragedWielder.AttributeDamagePerHit(sword);
                if (perHit <= 0f || MathF.Abs(perHit - perHitEnraged) > 0.0001f) return Say($"    the weapon's per-blow readout is {perHitEnraged:0.###} enraged and {perHit:0.###} calm");
                float attackSpeed = sword.Stat(StatKind.AttackSpeed);
                // The weapon's base swing seconds, computed from its AttackSpeed stat, must equal
                // the calm swing measured above.
                return MathF.Abs(Player.SwingSecondsFor(sword, attackSpeed) - calmSeconds) < 0.0001f
                    || Say("    a weapon's base swing seconds are not the calm swing's");
            });

        failures += Check(
            "both dials are live and the shipped file is the Gamemaker's quarter: the measured swing and the measured pace follow the dial, whatever it is set to",
            () =>
            {
                CombatConfig shipped = CombatTuning.Current;
                // When the shipped dial is not 0.25, the measured ratio is added to the message
                // before failing.
                if (shipped.PlayerEnrageSwingSpeedBonus != 0.25f)
                {
                    var calm = Swordsman();
                    calm.TryAttack();
                    var swinging = Swordsman();
                    swinging.AddStatus(Belnozo.Items.StatusKind.Enraged, 1f, 15f);
                    swinging.TryAttack();
                    return Say($"    the shipped playerEnrageSwingSpeedBonus is {shipped.PlayerEnrageSwingSpeedBonus:0.###} (an enraged swing measures {calm.SwingDuration / swinging.SwingDuration:0.###} times a calm one), not the Gamemaker's quarter");
                }
                // The dials are set to 0.6 and 0.5, so the measured ratios must come out at 1.6
                // and 1.5.
                CombatConfig dialed = CombatTuning.Swap(new CombatConfig
                {
                    PlayerEnrageSwingSpeedBonus = 0.60f,
                    PlayerEnrageMoveSpeedBonus = 0.50f,
                });
                try
                {
                    var calm = Swordsman();
                    calm.TryAttack();
                    var swinging = Swordsman();
                    swinging.AddStatus(Belnozo.Items.StatusKind.Enraged, 1f, 15f);
                    swinging.TryAttack();
                    float pace = calm.SwingDuration / swinging.SwingDuration;
                    if (MathF.Abs(pace - 1.6f) > 0.0001f)
                        return Say($"    with the swing dial at 0.6 an enraged swing measures {pace:0.####} times a calm one, not 1.6");
                    var calmMover = Swordsman();
                    var enragedMover = Swordsman();
                    enragedMover.AddStatus(Belnozo.Items.StatusKind.Enraged, 1f, 15f);
                    float mover = enragedMover.PaceNow(false) / calmMover.PaceNow(false);
                    return MathF.Abs(mover - 1.5f) < 0.0001f
                        || Say($"    with the move dial at 0.5 an enraged pace measures {mover:0.####} times a calm one, not 1.5");
                }
                finally { CombatTuning.Swap(dialed); }
            });

        failures += Check(
            "the rage's pace rides the one door: PaceNow carries it, the steering reads PaceNow (swimming slows what it returns), and a swing's pace is taken once at its start",
            () =>
            {
                string player = Load(SourceRoot(), "Core", "Player.cs").Replace("\r\n", "\n");
                const string steered = "float speed = PaceNow(canSprint);";
                const string swimmingSlows = "if (IsSwimming || SwimsFlat) speed *= SwimSpeedScale;";
                int readsPace = player.IndexOf(steered, StringComparison.Ordinal);
                int swimmingAt = player.IndexOf(swimmingSlows, StringComparison.Ordinal);
                // The PaceNow line must come first, with the swim line after it. The text between
                // them must not contain "speed =", which catches a fresh assignment; "speed *="
                // does not match, so a multiplication is allowed there.
                bool steersByPace = readsPace >= 0 && swimmingAt >= readsPace
                    && !player[(readsPace + steered.Length)..swimmingAt].Contains("speed =", StringComparison.Ordinal);
                if (!steersByPace)
                    return Say($"    the steering does not read PaceNow before the swim's slowing, or sets the pace afresh between them ({steered} ... {swimmingSlows})");
                // The movement bonus is pinned to a body not riding, and the swing bonus to a
                // division of SwingDuration. Swimming and wading must scale the same speed
                // variable.
                return Pins(player,
                    ("if (Enraged && !Riding) speed *= 1f + RageMoveBonus;", "the rage's pace is not the legs' alone"),
                    (swimmingSlows, "swimming is not scaled off the same pace"),
                    ("else speed *= Entities.SwimStroke.WadePace(WaterDepth, SwimSpeedScale);", "wading is not scaled off the same pace"),
                    ("if (Enraged) SwingDuration /= 1f + RageSwingBonus;", "the swing's pace is not taken at its start"));
            });
        return failures;
    }

    /// <summary>
    /// A player on the flat ground with a sword (or the weapon given) in
    /// hand, settled by twenty frames of Player.Update.
    /// </summary>
    private static Player Swordsman(ItemDefinition sword = null)
    {
        // A height of 64 is the first air block above the ground's top stone, so the body starts
        // standing on the surface.
        var player = new Player { Position = new Vector3(100f, 64f, 100f) };
        player.Equipment.Equip(sword ?? ItemDefinition.NewWeapon(Archetype.Sword));
        // Twenty frames with no movement and every flag off let the body settle before any test
        // reads it.
        for (int frame = 0; frame < 20; frame++)
            player.Update(Ground, Step, Vector3.Zero, false, false, false, 0f);
        return player;
    }

    /// <summary>
    /// One frame on the flat ground: step the body through Player.Update,
    /// let the observer look, and try a swing if the hand is down.
    /// </summary>
    private static void Frame(Player player, bool held, Action<Player> observe = null)
    {
        player.Update(Ground, Step, Vector3.Zero, false, false, false, 0f);
        observe?.Invoke(player);
        // The swing is tried after the observer has looked, so the observer sees the frame's state
        // before a new swing can start.
        if (held) player.TryAttack();
    }

    /// <summary>
    /// How fast the body walks or sprints east across the flat ground, in
    /// voxels a second: ninety frames to settle into its stride, then the
    /// distance covered over thirty more.
    /// </summary>
    private static float LegsSpeed(Player player, bool sprint)
    {
        var easting = new Vector3(1f, 0f, 0f);
        // Ninety frames, 1.5 s, of eastward input with the sprint flag as given, so the stride is
        // up to speed before measuring.
        for (int frame = 0; frame < 90; frame++)
            player.Update(Ground, Step, easting, false, sprint, false, 0f);
        Vector3 settled = player.Position;
        for (int frame = 0; frame < 30; frame++)
            player.Update(Ground, Step, easting, false, sprint, false, 0f);
        // Only horizontal distance counts, so settling or bobbing on Y adds nothing to the speed.
        Vector3 travelled = player.Position - settled;
        return new Vector2(travelled.X, travelled.Z).Length() / 0.5f;   // thirty frames, half a simulated second
    }

    /// <summary>
    /// Frames a swing takes start to finish, the body left to hang.
    /// </summary>
    private static int SwingFrames(Player player)
    {
        int frames = 0;
        // 1200 frames, twenty seconds, caps a swing that never ends.
        while (player.IsSwinging && frames < 1200) { Frame(player, held: false); frames++; }
        return frames;
    }

    /// <summary>
    /// Stone below height 64 everywhere, air above it, all of it loaded.
    /// </summary>
    private sealed class FlatGround : Belnozo.World.IVoxelSource
    {
        public const float Top = 64f;
        /// <summary>
        /// Any y below 64 is stone and 64 upward is air, at every x and z.
        /// </summary>
        public Belnozo.World.BlockType GetBlock(int wx, int wy, int wz) =>
            wy < Top ? Belnozo.World.BlockType.Stone : Belnozo.World.BlockType.Air;
        /// <summary>
        /// Every position reports as loaded, so Update never waits on missing world.
        /// </summary>
        public bool IsLoaded(int wx, int wy, int wz) => true;
    }

    // ---- shared ------------------------------------------------------------

    /// <summary>
    /// Reads a source file under the root with its line endings made "\n".
    /// </summary>
    private static string Load(string root, params string[] parts) =>
        File.ReadAllText(Path.Combine(root, Path.Combine(parts))).Replace("\r\n", "\n");

    /// <summary>
    /// Every fragment must be present in the source.
    /// </summary>
    private static bool Pins(string source, params (string Needle, string Says)[] pins)
    {
        // The first missing fragment is printed with its message and ends the call, so later
        // fragments in the same list go unchecked.
        foreach ((string needle, string says) in pins)
        {
            if (!source.Contains(needle, StringComparison.Ordinal))
                return Say($"    {says} ({needle})");
        }
        return true;
    }

    private static string SourceRoot()
    {
        DirectoryInfo? dir = new(AppContext.BaseDirectory);
        // The search walks up from the binary's directory to the folder holding Belnozo.slnx.
        // If none is found, it falls back to the working directory, and the source reads then fail
        // inside their checks.
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Belnozo.slnx")))
            dir = dir.Parent;
        // The returned path is the solution folder joined with src/Belnozo, and all source reads
        // resolve under it.
        return Path.Combine(dir?.FullName ?? ".", "src", "Belnozo");
    }

    /// <summary>
    /// Always returns false after printing, which lets a check end with "condition || Say(...)".
    /// </summary>
    private static bool Say(string why) { Console.WriteLine(why); return false; }

    private static int Check(string name, Func<bool> test)
    {
        bool ok;
        // A thrown exception fails the check, and its type and message are printed in place of a
        // reason.
        try { ok = test(); }
        catch (Exception ex) { Console.WriteLine("    threw " + ex.GetType().Name + ": " + ex.Message); ok = false; }
        // The reason lines print before this one, so each failure's explanation appears above its
        // FAIL line.
        Console.WriteLine("  " + (ok ? "pass" : "FAIL") + "  " + name);
        return ok ? 0 : 1;
    }
}
