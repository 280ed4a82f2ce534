/*
 * Runs a self-test of creature and person melee blows and returns how many checks failed, zero
 * when all pass. Run passes each named check to Check, which turns a result or a thrown exception
 * into one printed pass or FAIL line and a count of 0 or 1. The checks build fighters from mob
 * designs loaded from content with their attack interval and size overridden, arm them with items
 * from the item database, tick them, and compare blow order, flinch behaviour and poses with
 * expected values. A check that changes CombatTuning keeps the config that Swap hands back and
 * swaps it in again in finally, so the checks that follow see the tuning they started with.
 */
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
namespace Belnozo.Core
{
    // The creatures' and the persons' blows: a run walks the chain its weapon
    // swings in the player's hand, a flinch gives the blow back, the blow
    // keeps its clock, a person is drawn as the player is, a designed
    // creature turns its whole body into the blow, and the mob AI timing
    // stays where it was.
    public static partial class CreatureBlowSelfTest
    {
        public static int Run()
        {
            // Each Check adds one for a failed or throwing check, and each extra suite adds its
            // own count, so the sum is the number of failed checks.
            int failures = 0;
            failures += Check("C1 persons and creatures walk the chain their weapon swings in the player's hand, shortened to their run of mobBlowsBeforeBreather - every run opens on the weapon's own swing and ends on its finisher, across the sets and the dial", RunsWalkTheChain);
            failures += Check("C1 a flinch gives the blow back: the same blow is wound up again after the freeze, the run goes on and still ends on the finisher", AFlinchRestartsTheSameBlow);
            failures += Check("C2 the blow's clock: the blade is at its wind apex W as the blow commits (0.6 of the windup) and at its impact I the frame the damage lands, for every blow of every set; the recovery runs I to 1 and the body leads out of the blow", TheBlowClock);
            failures += Check("C2 a flinch mid-windup leads out of the cut pose: the cue keeps the blow where it was caught for swingCutLeadSeconds and no frame of the person's pose pops on the way home", AFlinchLeadsOutOfTheCut);
            failures += Check("C3 a person's pose equals the player's for the same cue - the waist, the turn, the two-hand grip - and a person holds a weapon in one hand or two by the player's own sheath rule", APersonIsDrawnAsThePlayerIs);
            failures += Check("C4 a designed creature turns its whole body into the blow - only with a weapon arm to show it - and its arm and blade keep the table's heading: arm yaw = Yw - turn, the blade's heading is Yw", ACreatureTurnsIntoTheBlow);
            failures += Check("C5 mob AI timing did not move: a windup is 0.45 of the attack interval and the damage lands at its end, the blow commits at 0.6 of it, blows come an interval apart", MobTimingDidNotMove);
            failures += RunExtras();
            failures += RunMoves();
            failures += RunP10G();
            Console.WriteLine(failures == 0
                ? "All creature blow checks passed."
                : $"{failures} creature blow check(s) FAILED.");
            return failures;
        }

        /// <summary>
        /// Wraps one check so that an exception fails only that check and the remaining checks
        /// still run; the exception's type name and message are printed with the label.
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
        /// Prints the reason indented under the check's line and returns false, so a check can end
        /// with `return Fail(...)`.
        /// </summary>
        private static bool Fail(string message)
        {
            Console.WriteLine("    " + message);
            return false;
        }

        // ---------------------------------------------------------------- fixtures

        private const string DaggerFixtureId = "fixture_sword_4_iron";

        /// <summary>
        /// Cache for the item database, shared by every check: null until the first Item call loads
        /// it, and reused by each call after that.
        /// </summary>
        private static ItemDatabase? _items;

        /// <summary>
        /// Loads the items folder under the content root the first time it is called, then looks
        /// ids up in the cached database; an unknown id throws instead of returning null, so a
        /// misspelled fixture fails its check loudly.
        /// </summary>
        internal static ItemDefinition Item(string id)
        {
            if (_items == null)
            {
                var database = new ItemDatabase(Path.Combine(Paths.ContentRoot, "items"), false);
                database.Load();
                _items = database;
            }
            return _items.Find(id)
                ?? throw new InvalidOperationException("no item " + id + " in content/items");
        }

        /// <summary>
        /// Builds a fresh mob database on every call and applies the stat override to the named
        /// blueprint; a missing id throws.
        /// </summary>
        private static MobBlueprint Design(string id, MobStatOverride over)
        {
            var mobs = new MobDatabase(Paths.Mobs);
            mobs.Load();
            return over.Apply(mobs.Find(id)
                ?? throw new InvalidOperationException("no mob " + id + " in content/mobs"));
        }

        private const float PersonInterval = 2f;
        private const float CreatureInterval = 1.9f;

        /// <summary>
        /// A designed creature is the brute blueprint at a size multiplier of 2 by default, with
        /// its special attacks cleared so that its windups come from the blow chain the checks
        /// count.
        /// </summary>
        internal static MobKind CreatureKind(float interval = CreatureInterval, float size = 2f)
        {
            var design = Design("brute", new MobStatOverride { SizeMultiplier = size, AttackInterval = interval });
            design.SpecialAttacks.Clear();
            return MobKind.FromBlueprint(design, MobSpecies.Brute);
        }

        internal static MobKind PersonKind(float interval = PersonInterval)
        {
            // the bandit is the person
            var design = Design("bandit", new MobStatOverride { AttackInterval = interval });
            design.RangedWeapon = "";
            design.SpecialAttacks.Clear();
            // A person is built with no species, while a creature carries the Brute species.
            return MobKind.FromBlueprint(design, null);
        }

        // A windup per blow until `count` have been wound up or `most` ticks
        // have passed; never the cooldown.
        internal static List<Wound> Windups(Fighter f, int count, int most)
        {
            // Remembers the state before the first tick, so a fighter already winding up when this
            // is called is not counted until it leaves the windup and enters a new one.
            var wound = new List<Wound>();
            var was = f.Mob.State;
            for (int t = 0; t < most && wound.Count < count; t++)
            {
                f.Tick();
                // A windup is recorded on the tick the state turns into Windup, together with the
                // set, blow, chain length and style the mob has on that tick.
                if (f.Mob.State == MobState.Windup && was != MobState.Windup)
                    wound.Add(new Wound(f.Mob.SwingSet, f.Mob.SwingBlow, f.Mob.BlowCue.ChainLength, f.Mob.SwingStyle, f.Ticks));
                was = f.Mob.State;
            }
            return wound;
        }

        // A blow's name within its set, numbered from one.
        private static string Named(SwingSet set, int blow)
            => $"{set}.{blow + 1} {SwingContact.BlowName(set, blow)}";

        /// <summary>
        /// Joins the runs' blow names with commas for the failure messages, for example "Cross Cut,
        /// Back Cut, Lunge".
        /// </summary>
        private static string Named(IEnumerable<Wound> run) => string.Join(", ",
            run.Select(w => SwingContact.BlowName(w.Set, w.Blow)));

        // ---------------------------------------------------------------- C1

        private static bool RunsWalkTheChain()
        {
            // The expected runs in the tables below are written for the current tuning, so it is
            // read once here and rows that need another dial swap it per fight.
            CombatConfig config = CombatTuning.Current;
            if (config.MobBlowsBeforeBreather != 3)
                return Fail($"mobBlowsBeforeBreather is {config.MobBlowsBeforeBreather} - the Gamemaker's 'attack attack attack break' is three");

            var person = PersonKind();
            var creature = CreatureKind();
            var stockSword = ItemDefinition.NewWeapon(Archetype.Sword);

            // Each row names the fighter, what it holds, the run length to set as
            // mobBlowsBeforeBreather, optional combo overrides and the blow names expected; a null
            // Expected leaves the names unchecked. The rows trace the dial: the shortsword's
            // three-blow run Cross Cut, Back Cut, Lunge drops to Cross Cut, Lunge at 2, gains
            // Level Slash at 4 and wraps back to Cross Cut before Lunge at 5.
            var oneHeld = new (string What, MobKind Kind, ItemDefinition? Held, int Run, (int OneHand, int TwoHand)? Combo, string[]? Expected)[]
            {
                ("a person with a stock sword", person, stockSword, 3, null, new[] { "Great Cleave", "Mulinello", "Whirl" }),
                ("a designed creature with a hand axe", creature, Item("flint_hand_axe"), 3, null, new[] { "Forehand Chop", "Hook", "Split" }),
                ("a person with a shortsword", person, Item("stone_shortsword"), 3, null, new[] { "Cross Cut", "Back Cut", "Lunge" }),
                ("a designed creature with a felling axe", creature, Item("iron_felling_axe"), 3, null, new[] { "Reap", "Reverse Cleave", "Millstone" }),
                ("a person with a bare hand", person, null, 3, null, new[] { "Cross Cut", "Back Cut", "Lunge" }),
                ("a designed creature with a stock dagger", creature, ItemDefinition.NewWeapon(Archetype.Dagger), 3, null, new[] { "Jab", "Cross Jab", "Lunge" }),
                ("a person with a spear", person, Item("steel_tipped_spear"), 3, null, new[] { "Quick Jab", "Second Jab", "Impaling Lunge" }),
                ("a designed creature with a stock spear", creature, ItemDefinition.NewWeapon(Archetype.Spear), 3, null, new[] { "Quick Jab", "Second Jab", "Impaling Lunge" }),
                ("a person with a shortsword at a dial of 2", person, Item("stone_shortsword"), 2, null, new[] { "Cross Cut", "Lunge" }),
                ("a person with a shortsword at a dial of 4", person, Item("stone_shortsword"), 4, null, new[] { "Cross Cut", "Back Cut", "Level Slash", "Lunge" }),
                ("a designed creature with a hand axe at a dial of 1", creature, Item("flint_hand_axe"), 1, null, null),
                ("a person with an arming sword at a dial of 4", person, Item("iron_arming_sword"), 4, null, new[] { "Great Cleave", "Mulinello", "Great Cleave", "Whirl" }),
                ("a designed creature with a felling axe at a dial of 4", creature, Item("iron_felling_axe"), 4, null, new[] { "Reap", "Reverse Cleave", "Reap", "Millstone" }),
                ("a person with a shortsword at a dial of 5", person, Item("stone_shortsword"), 5, null, new[] { "Cross Cut", "Back Cut", "Level Slash", "Cross Cut", "Lunge" }),
                ("a person with an arming sword at comboBlowsTwoHand 2", person, Item("iron_arming_sword"), 3, (4, 2), new[] { "Great Cleave", "Great Cleave", "Whirl" }),
                ("a person with a shortsword at comboBlowsOneHand 2", person, Item("stone_shortsword"), 3, (2, 3), new[] { "Cross Cut", "Cross Cut", "Lunge" }),
                ("a designed creature with a hand axe at comboBlowsOneHand 2", creature, Item("flint_hand_axe"), 3, (2, 3), new[] { "Forehand Chop", "Forehand Chop", "Split" }),
            };

            // Rows for two held weapons: two matching micro weapons swing their paired chain,
            // while a mismatched pair or an empty other hand falls back to the single chain Jab,
            // Cross Jab, Lunge, and two stock swords keep the one stock sword's chain.
            var twoHeld = new (string What, MobKind Kind, ItemDefinition? Held, ItemDefinition? Offhand, int Run, (int OneHand, int TwoHand)? Combo, string[]? Expected)[]
            {
                ("a person with two micro swords", person, MicroBladeFixture.Sword(ForgeMaterial.Iron), MicroBladeFixture.Sword(ForgeMaterial.Wood), 3, null, new[] { "Quick Jab", "Off Jab", "Spinning Stab" }),
                ("a designed creature with two micro swords", creature, MicroBladeFixture.Sword(ForgeMaterial.Iron), MicroBladeFixture.Sword(ForgeMaterial.Copper), 3, null, new[] { "Quick Jab", "Off Jab", "Spinning Stab" }),
                ("a person with two micro axes", person, MicroBladeFixture.Axe(ForgeMaterial.Iron), MicroBladeFixture.Axe(ForgeMaterial.Copper), 3, null, new[] { "Forehand Chop", "Off Chop", "Twin Split" }),
                ("a designed creature with a micro hatchet and a micro mallet", creature, MicroBladeFixture.Axe(ForgeMaterial.Iron), MicroBladeFixture.Hammer(ForgeMaterial.Iron), 3, null, new[] { "Forehand Chop", "Off Chop", "Twin Split" }),
                ("a person with two micro swords at a dial of 2", person, MicroBladeFixture.Sword(ForgeMaterial.Iron), MicroBladeFixture.Sword(ForgeMaterial.Iron), 2, null, new[] { "Quick Jab", "Spinning Stab" }),
                ("a person with two micro swords at a dial of 4", person, MicroBladeFixture.Sword(ForgeMaterial.Iron), MicroBladeFixture.Sword(ForgeMaterial.Iron), 4, null, new[] { "Quick Jab", "Off Jab", "Gut Stab", "Spinning Stab" }),
                ("a designed creature with two micro axes at a dial of 4", creature, MicroBladeFixture.Axe(ForgeMaterial.Iron), MicroBladeFixture.Axe(ForgeMaterial.Iron), 4, null, new[] { "Forehand Chop", "Off Chop", "Quick Hack", "Twin Split" }),
                ("a person with a micro sword and a micro axe (not a pair)", person, MicroBladeFixture.Sword(ForgeMaterial.Iron), MicroBladeFixture.Axe(ForgeMaterial.Iron), 3, null, new[] { "Jab", "Cross Jab", "Lunge" }),
                ("a designed creature with a micro sword and a five-row sword (not a pair)", creature, MicroBladeFixture.Sword(ForgeMaterial.Iron), MicroBladeFixture.Sword(5, ForgeMaterial.Iron), 3, null, new[] { "Jab", "Cross Jab", "Lunge" }),
                ("a person with a micro sword and an empty other hand", person, MicroBladeFixture.Sword(ForgeMaterial.Iron), null, 3, null, new[] { "Jab", "Cross Jab", "Lunge" }),
                ("a person with two stock swords (not micro: the sheath rule's two-hander)", person, stockSword, ItemDefinition.NewWeapon(Archetype.Sword), 3, null, new[] { "Great Cleave", "Mulinello", "Whirl" }),
            };

            // One-hand rows are widened with a null offhand so that both tables run through the
            // same loop.
            var fights = oneHeld
                .Select(c => (c.What, c.Kind, c.Held, Offhand: (ItemDefinition?)null, c.Run, c.Combo, c.Expected))
                .Concat(twoHeld)
                .ToList();

            var tally = new dtk();
            var failures = new List<string>();
            foreach (var (what, kind, held, offhand, run, combo, expected) in fights)
            {
                // The tuning is swapped only when the row's run or combo differs from the current
                // config, and only the three fields this row needs are set on the new config;
                // restore stays null when nothing was swapped.
                CombatConfig? restore = run == config.MobBlowsBeforeBreather && combo == null
                    ? null
                    : CombatTuning.Swap(new CombatConfig
                    {
                        MobBlowsBeforeBreather = run,
                        ComboBlowsOneHand = combo?.OneHand ?? config.ComboBlowsOneHand,
                        ComboBlowsTwoHand = combo?.TwoHand ?? config.ComboBlowsTwoHand,
                    });
                try
                {
                    // CheckChainRuns returns null on a good run or a message saying what went
                    // wrong, and adds the blows it walked to the tally passed by ref.
                    string? failure = CheckChainRuns(what, kind, held, offhand, run, expected, ref tally);
                    if (failure != null)
                        failures.Add(failure);
                }
                finally
                {
                    // Runs even when the check throws, so one fight's dial never carries over into
                    // the next fight.
                    if (restore != null)
                        CombatTuning.Swap(restore);
                }
            }

            // Failures are collected and printed after every fight has run, so one bad row does
            // not hide the rows after it.
            foreach (var failure in failures)
                Console.WriteLine("    " + failure);
            if (failures.Count > 0)
                return false;
            Console.WriteLine($"    {tally.walked} blows across {fights.Count} fights, every one the chain's own at its run");
            return true;
        }

        /// <summary>
        /// A flinch caught halfway through the windup cuts the blow where it stood: the cue keeps
        /// that blow at that progress and leads out of it over swingCutLeadSeconds, and the
        /// person's first lead-out frame is the windup's last.
        /// </summary>
        private static bool AFlinchLeadsOutOfTheCut()
        {
            // Every hit flinches; the tuning is put back in finally even when a check throws.
            CombatConfig saved = CombatTuning.Swap(FlinchEveryHit());
            try
            {
                // The lead-out length is read after the swap, since the swapped config is the one
                // the fighter uses.
                float lead = CombatTuning.Current.SwingCutLeadSeconds;
                foreach (bool asPerson in new[] { true, false })
                {
                    string what = asPerson ? "a person" : "a creature";
                    // Both kinds hold the same shortsword, at a person's interval of 2 and a
                    // creature's of 1.9 at size 2.
                    var fighter = new Fighter(asPerson ? PersonKind(2f) : CreatureKind(1.9f, 2f), Item("stone_shortsword"));
                    Mob m = fighter.Mob;
                    // 7200 ticks at 60 a second is two minutes to reach the middle of a windup.
                    if (!fighter.Until(f => f.Mob.State == MobState.Windup && f.Mob.IsBlowing
                            && f.Mob.WindupProgress >= 0.5f * f.Mob.WindupDuration, 7200))
                        return Fail($"{what}: never reached the middle of a drawn windup");
                    // The progress is taken before the hit, because the cue must keep the blow at
                    // exactly this point.
                    float caught = m.BlowProgress;
                    // Only a person has a pose to compare, so for a creature before stays null and
                    // the pop check below is skipped.
                    BlowPose? before = asPerson ? PersonPose(m) : null;
                    // A tiny hit from the origin is enough to cause a flinch under the swapped
                    // tuning; the check is on the flinch, not on the damage.
                    m.ApplyDamage(0.01f, Vector3.Zero, fighter.Walker);
                    if (m.FlinchFor <= 0f)
                        return Fail($"{what}: the hit mid-windup did not flinch it");
                    SwingCue cue = m.BlowCue;
                    // The cut counts only if the cue's last entry is still a Blow at the caught
                    // progress (within 1e-4) and its lead equals swingCutLeadSeconds (within
                    // 1e-6).
                    if (cue.Last.Kind != EntryKind.Blow || MathF.Abs(cue.Last.Progress - caught) > 1e-4f
                        || MathF.Abs(cue.LeadSeconds - lead) > 1e-6f)
                        return Fail($"{what}: the cut kept {cue.Last.Kind} at {cue.Last.Progress:0.0000} over {cue.LeadSeconds:0.000} s, the windup was at {caught:0.0000} and the lead is {lead:0.000} s");
                    // The pose is taken again with no tick in between; any of the four angles
                    // moving by more than 1e-3 is a visible jump on the cut frame.
                    if (before is BlowPose poise && PersonPose(m) is BlowPose cut
                        && (MathF.Abs(cut.A - poise.A) > 1e-3f || MathF.Abs(cut.Yw - poise.Yw) > 1e-3f
                            || MathF.Abs(cut.Twist - poise.Twist) > 1e-3f || MathF.Abs(cut.Turn - poise.Turn) > 1e-3f))
                        return Fail($"{what}: the lead-out's first pose is not the windup's last - it pops on the cut");
                    // The cut blow stays the cue's last entry, at the progress it was caught, while
                    // the lead-out runs.
                    while (m.BlowCue.LeadAge < lead - fighter.Dt)
                    {
                        fighter.Tick();
                        if (m.BlowCue.Last.Kind != EntryKind.Blow || MathF.Abs(m.BlowCue.Last.Progress - caught) > 1e-4f)
                            return Fail($"{what}: {m.BlowCue.LeadAge:0.000} s into the lead-out the cue no longer holds the cut blow at {caught:0.0000}");
                        // Ticks count from the fighter's start, search included, so this caps the
                        // whole test at 14,400 ticks in case the lead age never grows.
                        if (fighter.Ticks > 14_400)
                            return Fail($"{what}: the lead-out never ran");
                    }
                }
                return true;
            }
            finally { CombatTuning.Swap(saved); }
        }

        /// <summary>
        /// A person is drawn as the player is: on every frame of a fight, its pose is the one the
        /// player's state gives for the same cue, weapon and sheath rule - the waist, the turn and
        /// the grip of a one-handed sword and of a stock two-hander alike.
        /// </summary>
        private static bool APersonIsDrawnAsThePlayerIs()
        {
            // One weapon of each grip: the shortsword held in one hand and the stock sword, which
            // the sheath rule makes a two-hander.
            foreach (ItemDefinition weapon in new[] { Item("stone_shortsword"), ItemDefinition.NewWeapon(Archetype.Sword) })
            {
                var fighter = new Fighter(PersonKind(), weapon);
                int drawn = 0;
                // 1200 ticks at 60 a second is twenty seconds of blows.
                for (int tick = 0; tick < 1200; tick++)
                {
                    fighter.Tick();
                    // The person's render state comes from the renderer's own helper, so the
                    // comparison covers the same path that draws persons.
                    Belnozo.Rendering.CharacterState person = Belnozo.Rendering.SceneRenderer.PersonStateForChecks(fighter.Mob);
                    // The player state copies the person's swing fields and cue but takes its main
                    // hand and sheath from the weapon, so any grip difference has to come from the
                    // sheath rule.
                    var player = new Belnozo.Rendering.CharacterState
                    {
                        IsSwinging = person.IsSwinging, UseTime = person.UseTime, Style = person.Style,
                        MainHand = weapon.Archetype, Sheath = Sheaths.SlotFor(weapon), Cue = person.Cue,
                    };
                    BlowPose? got = Belnozo.Rendering.CharacterRig.FightingPose(in person, true);
                    BlowPose? wanted = Belnozo.Rendering.CharacterRig.FightingPose(in player, true);
                    // Person and player have to agree on whether this frame is drawn fighting at
                    // all before their angles are compared.
                    if ((got is null) != (wanted is null))
                        return Fail($"{weapon.Id}, tick {tick}: the person is {(got is null ? "not " : "")}drawn fighting, the player {(wanted is null ? "is not" : "is")}");
                    // Frames where neither is drawn fighting are skipped and not counted.
                    if (got is not BlowPose p || wanted is not BlowPose q) continue;
                    drawn++;
                    // Waist, turn and grip must each match within 1e-4.
                    if (MathF.Abs(p.Twist - q.Twist) > 1e-4f || MathF.Abs(p.Turn - q.Turn) > 1e-4f || MathF.Abs(p.Grip - q.Grip) > 1e-4f)
                        return Fail($"{weapon.Id}, tick {tick}: the person's waist {p.Twist:0.000}, turn {p.Turn:0.000} and grip {p.Grip:0.000} are not the player's {q.Twist:0.000}, {q.Turn:0.000}, {q.Grip:0.000}");
                }
                // A fight with no drawn frame would pass the loop without comparing anything, so
                // it fails here.
                if (drawn == 0)
                    return Fail($"{weapon.Id}: the person never drew a blow in twenty seconds");
            }
            return true;
        }

        /// <summary>
        /// Only the exact values 1, 2 and 3 get their own suffix; every other number, 11 and 21
        /// included, gets "th".
        /// </summary>
        private static string Ordinal(int n) => n switch
        {
            1 => "st",
            2 => "nd",
            3 => "rd",
            _ => "th",
        };

        private static bool AFlinchRestartsTheSameBlow()
        {
            // A flinch chance of 1 makes the hit below flinch for certain; the swap returns the
            // old config, which finally puts back.
            CombatConfig restore = CombatTuning.Swap(new CombatConfig { MobFlinchChance = 1f });
            try
            {
                CombatConfig config = CombatTuning.Current;
                int restarted = 0;
                var fights = new (string What, MobKind Kind, ItemDefinition Held, ItemDefinition? Offhand)[]
                {
                    ("a person with a shortsword", PersonKind(), Item("stone_shortsword"), null),
                    ("a designed creature with a hand axe", CreatureKind(), Item("flint_hand_axe"), null),
                    ("a person with an arming sword", PersonKind(), Item("iron_arming_sword"), null),
                    ("a person with two micro swords", PersonKind(), MicroBladeFixture.Sword(ForgeMaterial.Iron), MicroBladeFixture.Sword(ForgeMaterial.Wood)),
                    ("a designed creature with two micro axes", CreatureKind(), MicroBladeFixture.Axe(ForgeMaterial.Iron), MicroBladeFixture.Axe(ForgeMaterial.Copper)),
                };
                foreach (var (what, kind, held, offhand) in fights)
                {
                    // The set is chosen from both hands, so a matching micro pair swings its
                    // paired set.
                    SwingSet set = SwingSets.Of(held, offhand);
                    // Run length and finisher are taken for this set and config, so the positions
                    // below are read against the same run the mob walks.
                    int run = Mob.RunLength(set, config);
                    int finisher = SwingContact.BlowCount(set) - 1;
                    var f = new Fighter(kind, held, 1f / 60f, 0.4f, 1, 64f, offhand);

                    // seen counts entries into Windup inside the Until predicate, and was carries
                    // the previous tick's state across calls, in the same way as Windups.
                    int seen = 0;
                    var was = f.Mob.State;
                    if (!f.Until(r =>
                        {
                            if (r.Mob.State == MobState.Windup && was != MobState.Windup)
                                seen++;
                            was = r.Mob.State;
                            // Stops halfway through the second windup, that is the run's position
                            // 1, within 3600 ticks (sixty seconds at 60 a second).
                            return seen == 2 && r.Mob.State == MobState.Windup && r.Mob.WindupProgress >= r.Mob.WindupDuration * 0.5f;
                        }, 3600))
                        return Fail(what + ": the second blow of the run never reached half its telegraph");

                    int caughtOn = f.Mob.SwingBlow;
                    // With a run of three the caught blow is the middle one, which makes the blow
                    // after it the finisher.
                    int second = SwingSets.BlowAt(set, 1, run);
                    if (f.Mob.SwingSet != set)
                        return Fail($"{what}: the creature was caught on the {f.Mob.SwingSet} chain, its hands swing {set}");
                    if (caughtOn != second)
                        return Fail($"{what}: the second blow was the {Named(set, caughtOn)}, the run says the {Named(set, second)}");

                    f.Mob.ApplyDamage(0.01f, Vector3.Zero, f.Walker);
                    // A flinch has to drop the mob out of the windup into Chase and freeze it for
                    // some time.
                    if (f.Mob.State != MobState.Chase || f.Mob.FlinchFor <= 0f)
                        return Fail($"{what}: flinched half way, the creature was {f.Mob.State}, frozen {f.Mob.FlinchFor:0.00} s");

                    // Four windups are enough to see the restarted blow, the finisher, and the
                    // first two blows of the next run.
                    var after = Windups(f, 4, 3600);
                    if (after.Count < 4)
                        return Fail($"{what}: only {after.Count} windups followed the flinch");
                    if (after.Any(w => w.Set != set))
                        return Fail($"{what}: after the flinch it wound up on the {after.First(w => w.Set != set).Set} chain, its hands swing {set}");
                    // The first windup after the freeze must be the same blow again: the flinch
                    // gives the blow back and does not move the run on.
                    if (after[0].Blow != caughtOn)
                        return Fail($"{what}: after the flinch it wound up the {Named(set, after[0].Blow)}, where it was caught on the {Named(set, caughtOn)}");

                    // Expected order is the caught blow again, then position 2, then a new run
                    // from positions 0 and 1.
                    int[] expected = { caughtOn, SwingSets.BlowAt(set, 2, run), SwingSets.BlowAt(set, 0, run), SwingSets.BlowAt(set, 1, run) };
                    for (int i = 0; i < expected.Length; i++)
                    {
                        if (after[i].Blow != expected[i])
                            return Fail($"{what}: the blows after the flinch were {Named(after)}, the run goes {string.Join(", ", expected.Select(b => SwingContact.BlowName(set, b)))}");
                    }
                    // Position 2 must also be the set's last blow, so the interrupted run still
                    // ends on its finisher.
                    if (after[1].Blow != finisher)
                        return Fail(what + ": the run did not end on the finisher after a flinch (it ended on the " + Named(set, after[1].Blow) + ")");

                    restarted++;
                    Console.WriteLine($"    {what}: caught on the {SwingContact.BlowName(set, caughtOn)}, wound it up again, then {Named(after.Skip(1))}");
                }
                // Every one of the five fights must get this far; an early return fails the whole
                // check.
                return restarted == 5;
            }
            finally
            {
                CombatTuning.Swap(restore);
            }
        }
    }
}
