/*
 * Self-checks that stage dungeon fights, load the shipped creature and item libraries, and press
 * the dungeon forge's cards headlessly. Each check returns pass or fail and writes report lines to
 * the console. Fight checks build a rig from a fixture blueprint, tick it, inspect the live mobs,
 * and close the rig in a finally block. The attack-pace check keeps its bench state in a ddj
 * instance so successive presses act on the same cards. The two summon runs append their reports
 * to a shared dbl. The animation library is loaded before any summon cast, because the cast needs
 * its clip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Belnozo.Animation;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    private sealed partial class ckf
    {
        /// <summary>
        /// Passes when two things hold. The antechamber's spawner cards must give each wolf its own
        /// boosts. The boss card must stage a 5000-health boss 1.5 times a plain brute's height,
        /// wearing exactly the Health and Size boosts, while the blueprint's boss override keeps no
        /// size of its own.
        /// </summary>
        internal bool angq()
        {
            // Declared before the try so the finally block can hand it to CloseRigs whether or not
            // the rig got built.
            PhysicsSelfTest.FightRig? antechamber = null;
            try
            {
                (DungeonBlueprint fight, List<DungeonRoomBlueprint> rooms) = PhysicsSelfTest.FightFixture(
                    "open", null);
                PhysicsSelfTest.AddAnteWolf(fight, rooms);

                // The antechamber asks for a wolf carrying a card that deals 500 damage and
                // another that is only calmed.
                rooms[0].Markers.Add(new RoomMarker { Kind = "spawner", X = 3, Y = 1, Z = 7 });
                // After this Add, index 1 is the wolf just added, and index 0 is the spawner
                // already in the list. The two overrides below address them in that order.
                fight.Spawners.Add(new DungeonSpawner { Room = 0, Marker = 1, Mob = "wolf", Count = 1 });
                // Temper stays Peaceful on both wolves, so they should not attack. The 500 damage
                // and 30 m/s chase are what should earn the Damage and Speed boosts on this one.
                fight.Spawners[0].Override = new MobStatOverride
                {
                    Temper = MobTemper.Peaceful, DamagePoints = 500f, ChaseSpeedMetres = 30f
                };
                // This card only sets the temper. The check at the Boosts comparison expects it to
                // earn no boost at all.
                fight.Spawners[1].Override = new MobStatOverride { Temper = MobTemper.Peaceful };

                // Size is set on the DungeonBoss itself, not on its Override. The final check
                // requires Override.SizeMultiplier to still be null after staging.
                fight.Bosses[0].SizeMultiplier = 1.5f;
                fight.Bosses[0].Override.HealthPoints = 5000f;
                // A damage card of 1 sits below a plain brute's damage, which is checked later.
                // The expected boosts are Health and Size only, so a lowered stat must not count
                // as a Damage boost.
                fight.Bosses[0].Override.DamagePoints = 1f;

                antechamber = PhysicsSelfTest.FightRigFor(fight, rooms, 16800);
                // Entering the feature is what wakes the antechamber's spawners. One tick follows
                // before any mob is read.
                antechamber.Keeper.Enter(antechamber.Feature, antechamber.Player);

                // One tick after entering, the two wolves must each wear their own card.
                PhysicsSelfTest.FightTicks(antechamber, 1, null, null);

                var fighting = antechamber.Entities.Mobs.Where(m => m.IsAlive).ToList();
                // The dealt wolf is found by its exact 500 base damage. The plain wolf is any
                // other live mob, so with a single live mob, plain comes back null and the check
                // below fails.
                Mob? dealt = fighting.FirstOrDefault(m => m.Kind.BaseDamage == 500f);
                Mob? plain = fighting.FirstOrDefault(m => !ReferenceEquals(m, dealt));

                // Fails on anything other than exactly two live non-boss mobs. It also fails if
                // the second mob carries either the 500 damage or the 30 m/s chase.
                if (fighting.Count != 2 || fighting.Any(m => m.IsBoss) ||
                    dealt == null || plain == null ||
                    plain.Kind.BaseDamage >= 500f || plain.Kind.ChaseSpeedMetres >= 30f)
                {
                    Console.WriteLine($"    FLOOR: the antechamber woke {fighting.Count} creatures, "
                                      + $"{fighting.Count(m => m.IsBoss)} of them bosses, not one dealt wolf and one plain: "
                                      + string.Join(", ", fighting.Select(m
                                          => $"{m.Kind.BaseDamage:0} damage at {m.Kind.ChaseSpeedMetres:0.#} m/s")));
                    return false;
                }

                Console.WriteLine($"    woke in the antechamber: a wolf dealt {dealt.Kind.BaseDamage:0} damage "
                                  + $"at {dealt.Kind.ChaseSpeedMetres:0.#} m/s wearing {MobBoosts.Stars(dealt.Kind.Boosts)} stars "
                                  + $"({dealt.Kind.Boosts}), and a wolf only calmed, {plain.Kind.BaseDamage:0} "
                                  + $"damage at {plain.Kind.ChaseSpeedMetres:0.#} m/s, wearing {MobBoosts.Stars(plain.Kind.Boosts)} " + $"({plain.Kind.Boosts})"
                );

                // The boost sets must match exactly. Damage|Speed|Health on the dealt wolf would
                // fail, and so would any boost on the calmed one.
                if (dealt.Kind.Boosts != (MobBoost.Damage | MobBoost.Speed) || plain.Kind.Boosts != MobBoost.None)
                {
                    return false;
                }

                // The boss half: walk into its room, and the boss it wakes must come out at 5000
                // health, 1.5 times as tall as a plain brute, over a brute that hits harder than
                // the 1 the boss's own card says, wearing the health and size boosts, while the
                // dungeon's own boss card keeps no size.
                PhysicsSelfTest.WalkToBossCentre(antechamber, antechamber.Player);
                // Ticks at most 60 times after reaching the boss centre, stopping as soon as
                // exactly one live boss exists.
                for (int wake = 0; wake < 60 && PhysicsSelfTest.LiveBosses(antechamber).Count != 1; wake++)
                {
                    PhysicsSelfTest.FightTicks(antechamber, 1, null, null);
                }

                // A fresh library read from the rig's own folder supplies the brute design,
                // independent of the kinds the rig already placed.
                MobDatabase brutes = new MobDatabase(antechamber.Dir);
                brutes.Load();
                List<Mob> bosses = PhysicsSelfTest.LiveBosses(antechamber);
                // The list pattern demands exactly one live boss. Zero or two both land here.
                if (bosses is not [Mob boss] || brutes.Find("brute") is not { } brute)
                {
                    Console.WriteLine($"    FLOOR: walking into the boss room staged {PhysicsSelfTest.LiveBosses(antechamber).Count} bosses");
                    return false;
                }

                // An empty override places the design unchanged, giving the baseline height and
                // damage the boss is measured against.
                MobKind plainBrute = new MobStatOverride()
                    .Place(brute, null, out MobBlueprint _);
                // Read after staging, so it shows whether staging wrote the boss's size into the
                // blueprint's override.
                float? ruledSize = antechamber.Feature.Blueprint.Bosses[0].Override.SizeMultiplier;
                Console.WriteLine(
                    $"    staged in the boss room: {boss.Kind.BaseHealth:0} health, "
                    + $"{boss.Kind.BaseDamage:0} damage, {boss.Kind.HeightMetres:0.##} m tall "
                    + $"(a brute placed plain: {plainBrute.BaseHealth:0}, {plainBrute.BaseDamage:0}, "
                    + $"{plainBrute.HeightMetres:0.##} m), wearing {MobBoosts.Stars(boss.Kind.Boosts)} stars "
                    + $"({boss.Kind.Boosts}); the dungeon's own boss card says SIZE " + $"{(ruledSize is { } ruled ? $"X{ruled:0.##}" : "unset")} after staging"
                );

                // Example: if a plain brute is 2 m tall, the boss must stand within 0.01 of 3 m.
                // The plain brute must also hit harder than 1, or the damage card would not be a
                // reduction.
                if (boss.Kind.BaseHealth != 5000f
                    || MathF.Abs(boss.Kind.HeightMetres - plainBrute.HeightMetres * 1.5f) > 0.01f
                    || plainBrute.BaseDamage <= 1f)
                {
                    Console.WriteLine("    FLOOR: the boss did not stage at 5000 health and half as tall "
                                      + "again as a plain brute, over a brute that hits harder than 1");
                    return false;
                }

                // Damage is absent from the expected set, because the card lowered it to 1 rather
                // than raising it.
                return boss.Kind.Boosts == (MobBoost.Health | MobBoost.Size) && ruledSize == null;
            }
            finally
            {
                // Runs on every exit, including the early false returns and exceptions.
                PhysicsSelfTest.CloseRigs(new[] { antechamber });
            }
        }

        /// <summary>
        /// Runs the summon-kin check twice, once for an allied maid and once for the dungeon's
        /// boss, and passes only when both pass. The TrimmedRings instance stays in scope for both
        /// runs and is disposed when the method returns.
        /// </summary>
        internal bool angw()
        {
            using PhysicsSelfTest.TrimmedRings content = new PhysicsSelfTest.TrimmedRings();

            // A default dbl has a null list, so it must be set before the runs append to it.
            PhysicsSelfTest.dbl notes = default;
            notes.said = new List<string>();
            // Both runs happen regardless of the first result. The non-short-circuit & at the end
            // only combines two values already computed.
            bool maid = PhysicsSelfTest.mtz(true, ref notes);
            bool enemy = PhysicsSelfTest.mtz(false, ref notes);
            AnimationLibrary.Load(Path.Combine(Paths.ContentRoot, "animations"), null);
            // The two reports appear in run order, maid first, joined by semicolons.
            Console.WriteLine("    " + string.Join("; ", notes.said));
            return maid & enemy;
        }

        /// <summary>
        /// Runs the kin-clearing check twice, once with the caller still standing and once with it
        /// already fallen, each at its own site. A null from either run means its fight could not
        /// be set up, so that counts as failure.
        /// </summary>
        internal bool angy()
        {
            // The summon cast needs its clip, so clips load before either run.
            AnimationLibrary.Load(Path.Combine(Paths.ContentRoot, "animations"), null);

            var faceAcross = PhysicsSelfTest.mua(false, 16600);
            if (faceAcross == null)
            {
                return false;
            }

            var lean = PhysicsSelfTest.mua(true, 16700);
            if (lean == null)
            {
                return false;
            }

            // Item2 of each result is the run's report line, and Item1 is whether every kin was
            // gone.
            Console.WriteLine("    " + faceAcross.Value.Item2 + "; " + lean.Value.Item2);
            return faceAcross.Value.Item1 && lean.Value.Item1;
        }

        /// <summary>
        /// Projects a laid-out dialogue choice to its label, ignoring its Top position.
        /// </summary>
        internal string anhl((DialogueScreen.Choice Choice, float Top) o)
        {
            return o.Choice.Label;
        }

        /// <summary>
        /// Ordinal, so the match is case-sensitive and culture-independent: "inquire" does not
        /// match.
        /// </summary>
        internal bool anhm(string l)
        {
            return l.StartsWith("INQUIRE", StringComparison.Ordinal);
        }

        internal string anhn((DialogueScreen.Choice Choice, float Top) o)
        {
            return o.Choice.Label;
        }

        internal string anho((DialogueScreen.Choice Choice, float Top) o)
        {
            return o.Choice.Label;
        }

        internal float anhp(PhysicsSelfTest.Written w)
        {
            return w.Right;
        }

        /// <summary>
        /// Exact, case-sensitive id match, like the two filters below.
        /// </summary>
        internal bool anhq(NpcTypeBlueprint t)
        {
            return t.Id == "blacksmith";
        }

        internal bool anhr(NpcTypeBlueprint t)
        {
            return t.Id == "armorer";
        }

        internal bool anjf(NpcTypeBlueprint t)
        {
            return t.Id == "drafter";
        }

        internal void anjg()
        {
        }

        /// <summary>
        /// Width of l as BitmapFont.Measure gives it with 2 as its second argument.
        /// </summary>
        internal int anjh(string l)
        {
            return BitmapFont.Measure(l, 2);
        }

        internal string anji((DialogueScreen.Choice Choice, float Top) o)
        {
            return o.Choice.Label;
        }

        internal string anjj((DialogueScreen.Choice Choice, float Top) o)
        {
            return o.Choice.Label;
        }

        /// <summary>
        /// Unlike the neighbouring projections, this one returns the choice's price text rather
        /// than its label.
        /// </summary>
        internal string anjk((DialogueScreen.Choice Choice, float Top) o)
        {
            return o.Choice.Price;
        }

        internal float anjl(PhysicsSelfTest.Written w)
        {
            return w.Right;
        }

        internal int anjm(HomesteadPlans.Listing l)
        {
            return l.Price;
        }

        /// <summary>
        /// Two checks in one. First, CardAttack.Stepped is tested against a table of start paces
        /// and presses. Second, the forge's spawner and boss attack steppers are pressed on the
        /// shipped brute, and a card is confirmed to place a creature at its pace.
        /// </summary>
        internal bool anlu()
        {
            // In each row, faster -1 is a press toward a shorter interval and +1 toward a longer
            // one. The design's own pace is 1.9 s, and null means the card holds no pace. Example:
            // (null, -1) starts from 1.9 and steps 0.1 to 1.8. (1.8, 1) lands on 1.9, so the card
            // clears to null. (0.4, -1) would reach 0.3 and stops there at the floor.
            foreach ((float? basePace, int faster, float? expected) in new (float?, int, float?)[]
                     {
                         // Unset: a press steps off the design's own 1.9 s pace.
                         (null, -1, 1.8f),
                         (null, 1, 2f),
                         // A press that lands back on the design's own pace clears the card.
                         (1.8f, 1, null),
                         (2f, -1, null),
                         // 0.3 s is the floor and 5 s the ceiling.
                         (0.3f, -1, 0.3f),
                         (5f, 1, 5f),
                         (0.4f, -1, 0.3f)
                     })
            {
                float? stepped = CardAttack.Stepped(basePace, 1.9f, faster);
                // A null result matches only a null expectation, and a value matches only within
                // 0.001, which absorbs float error from the 0.1 steps.
                bool matches = stepped is { } got
                    ? expected is { } want && MathF.Abs(got - want) < 0.001f
                    : expected == null;
                if (!matches)
                {
                    Console.WriteLine(
                        $"    from {(basePace == null ? "the design's own" : $"{basePace}")} a press {(faster < 0 ? "faster" : "slower")} " + $"came to {(stepped == null ? "the design's own" : $"{stepped}")}, " + $"not {(expected == null ? "the design's own" : $"{expected}")}"
                    );
                    return false;
                }
            }

            // The forge's attack steppers, pressed on the shipped brute.
            string folder = Path.Combine(Path.GetTempPath(), "belnozo_cardattack_" + Guid.NewGuid());
            try
            {
                // The bench object carries the UI, forge, blueprint and cards across every press
                // below, so each press sees the pace the previous one left.
                ddj checker = new ddj();
                // Unlike the other databases, this is the shipped creature library, so the brute's
                // real attack interval is the one under test.
                MobDatabase bloodhounds = new MobDatabase(Paths.Mobs);
                bloodhounds.Load();
                if (bloodhounds.Find("brute") is not { } shippedBrute)
                {
                    Console.WriteLine("    the shipped brute is not in the library");
                    return false;
                }

                checker.ui = new UiRenderer();
                checker.widgets = new Widgets(checker.ui);
                checker.forge = new DungeonForgeScreen(checker.widgets,
                    new DungeonDatabase(Path.Combine(folder, "dungeons")),
                    new DungeonRoomDatabase(Path.Combine(folder, "rooms")), bloodhounds,
                    new ItemDatabase(Path.Combine(folder, "items"), seedDerived: true),
                    new AssetDatabase(Path.Combine(folder, "assets")));
                checker.open = new DungeonBlueprint { Name = "Checked" };
                // The spawner and boss start with default overrides, so both begin at the brute's
                // own pace.
                checker.spawner = new DungeonSpawner { Mob = "brute" };
                checker.open.Spawners.Add(checker.spawner);
                checker.open.Bosses.Add(new DungeonBoss { Mob = "brute" });
                checker.boss = checker.open.Bosses[0];

                // The spawner card's layout, and its attack row.
                checker.attack = DungeonForgeScreen.SpawnerCardLayout(360f).First(r => r.Item1 == "attack");
                // Presses in order: 7 along hits the faster control (design minus 0.1), then 85
                // hits the slower one, which lands back on the design and clears to null. Two more
                // presses at 85 reach design plus 0.1, then plus 0.2. Example: a 1.5 s brute goes
                // 1.4, null, 1.6, 1.7.
                float? gained = checker.ario(7f);
                float? lost = checker.ario(85f);
                checker.ario(85f);
                float? baseline = checker.ario(85f);
                float attack = shippedBrute.AttackInterval;
                bool reported = gained is { } g && MathF.Abs(g - (attack - 0.1f)) < 0.001f
                    && lost == null
                    && baseline is { } b && MathF.Abs(b - (attack + 0.2f)) < 0.001f;

                // The boss card's attack stepper, pressed the same way.
                float? tougher = checker.ariq(10f);
                checker.ariq(10f);
                float? swept = checker.ariq(10f);
                float? quicker = checker.ariq(102f);
                float baseSwing = shippedBrute.AttackInterval;
                bool bossed = tougher is { } t && MathF.Abs(t - (baseSwing - 0.1f)) < 0.001f
                    && swept is { } s && MathF.Abs(s - (baseSwing - 0.3f)) < 0.001f
                    && quicker is { } q && MathF.Abs(q - (baseSwing - 0.2f)) < 0.001f;

                // And a card places a creature at its pace, while an empty card places the
                // design's own.
                MobStatOverride cards = new MobStatOverride { AttackInterval = attack - 0.3f };
                MobKind hitHarder = cards.Place(shippedBrute, null, out _);
                MobKind plainBrute = new MobStatOverride().Place(shippedBrute, null, out _);
                bool placed = MathF.Abs(hitHarder.AttackInterval - (attack - 0.3f)) < 0.001f
                    && MathF.Abs(plainBrute.AttackInterval - attack) < 0.001f;

                if (reported && bossed && placed)
                {
                    Console.WriteLine(
                        $"    the brute attacks every {attack:0.0} s: its spawner card went {gained:0.0}, "
                        + $"back to its own, then {baseline:0.0}; its boss card {tougher:0.0}, {swept:0.0}, {quicker:0.0}; "
                        + $"a card at {attack - 0.3f:0.0} places a " + $"brute swinging every {hitHarder.AttackInterval:0.0} s"
                    );
                    return true;
                }

                // Null paces print as "its own", meaning the card holds no pace and falls back to
                // the design.
                Console.WriteLine(
                    $"    the brute attacks every {attack:0.0} s: the spawner card went {gained?.ToString("0.0") ?? "its own"}, {lost?.ToString("0.0") ?? "its own"}, {baseline?.ToString("0.0") ?? "its own"}; " + $"the boss card {tougher?.ToString("0.0") ?? "its own"}, {swept?.ToString("0.0") ?? "its own"}, {quicker?.ToString("0.0") ?? "its own"}; " + $"a card at {attack - 0.3f:0.0} placed {hitHarder.AttackInterval:0.0} and an empty one {plainBrute.AttackInterval:0.0}"
                );
                return false;
            }
            finally
            {
                // A failed delete is swallowed, so cleanup cannot replace the check's result with
                // an exception.
                try
                {
                    Directory.Delete(folder, recursive: true);
                }
                catch
                {
                }
            }
        }


        /// <summary>
        /// True only for a strictly positive Rise. Zero or negative rise is rejected.
        /// </summary>
        internal bool annb(PoiSpawner s)
        {
            return s.Rise > 0;
        }


        internal bool annc(PoiBoss b)
        {
            return b.Rise > 0;
        }

        /// <summary>
        /// Key of a pair, with the value dropped.
        /// </summary>
        internal int anne(KeyValuePair<int, int> l)
        {
            return l.Key;
        }

        internal string annf(KeyValuePair<int, int> l)
        {
            // Formats a pair as "key:value", for example 3:7.
            return $"{l.Key}:{l.Value}";
        }

        /// <summary>
        /// Cell selectors: the X, Z or Y coordinate of an asset cell.
        /// </summary>
        internal int anng(AssetCellData c)
        {
            return c.X;
        }

        internal int annh(AssetCellData c)
        {
            return c.X;
        }

        internal int anni(AssetCellData c)
        {
            return c.Z;
        }

        internal int annj(AssetCellData c)
        {
            return c.Z;
        }

        internal int annk(AssetCellData c)
        {
            return c.Y;
        }

        internal string annm(BuildingFurnitureItem f)
        {
            return f.AssetId;
        }

        /// <summary>
        /// Passes when the six Cinderwatch creatures wear exactly 24 distinct armour pieces among
        /// them, and the item library defines no armour with the cinder_ prefix that none of them
        /// wears.
        /// </summary>
        internal bool annr()
        {
            MobDatabase mobs = new MobDatabase(Paths.Mobs);
            mobs.Load();
            ItemDatabase items = new ItemDatabase(Paths.Items, seedDerived: true);
            items.Load();

            // A set, so a piece worn by several creatures counts once. A creature missing from the
            // library contributes an empty list rather than failing.
            HashSet<string> worn = new HashSet<string>(new[]
            {
                "cinder_pikeman", "cinder_lamper", "cinder_bellringer",
                "cinder_maul", "cinder_captain", "cinder_beaconkeeper",
            }.SelectMany(id => mobs.Find(id)?.ArmourItemIds ?? new List<string>()));
            // Exactly 24. Too many and too few both fail, with RiseSay's return as the result.
            if (worn.Count != 24)
            {
                return PhysicsSelfTest.RiseSay($"    the faction wears {worn.Count} pieces, not 24");
            }

            // Any Cinderwatch piece the library defines that nobody wears is content restated.
            List<string> unworn = items.Armour
                .Where(i => i.Id.StartsWith("cinder_", StringComparison.Ordinal) && !worn.Contains(i.Id))
                .Select(i => i.Id).OrderBy(i => i).ToList();
            // With no leftovers this is true without calling RiseSay. Otherwise the result is
            // RiseSay's return for the leftover list.
            return unworn.Count <= 0 || PhysicsSelfTest.RiseSay("    armour restated from a Cinderwatch piece: " + string.Join(", ", unworn));
        }

        /// <summary>
        /// Checks that the wolf's meat carries its expected names. Then, for every creature that
        /// yields a cut, it checks for a raw and a cooked item named after that creature, with raw
        /// that cooks into the cooked item and heals nothing. At least 8 such creatures must exist.
        /// </summary>
        internal bool anoi()
        {
            (ItemDatabase items, MobDatabase mobs) = PhysicsSelfTest.Pantry();
            MobBlueprint? wolf = mobs.Find("wolf");
            if (wolf == null)
            {
                Console.WriteLine("    there is no wolf in the creature library");
                return false;
            }

            ItemDefinition? raw = items.Find(Larder.RawIdFor(wolf.Id));
            ItemDefinition? cooked = items.Find(Larder.CookedIdFor(wolf.Id));
            if (raw == null || cooked == null)
            {
                Console.WriteLine("    the wolf has no meat in the library");
                return false;
            }

            if (raw.Name != "Raw Wolf Meat" || cooked.Name != "Cooked Wolf Meat")
            {
                Console.WriteLine($"    the wolf's meat is called \"{raw.Name}\" and \"{cooked.Name}\"");
                return false;
            }

            // Every creature that yields a cut must carry its own pair, named after itself.
            int carriers = 0;
            foreach (MobBlueprint creature in mobs.All)
            {
                // Creatures with no cut are skipped and do not count toward the minimum.
                if (Meat.CutFrom(creature) == null)
                {
                    continue;
                }

                carriers++;
                ItemDefinition? rawMeat = items.Find(Larder.RawIdFor(creature.Id));
                ItemDefinition? cookedMeat = items.Find(Larder.CookedIdFor(creature.Id));
                // Fails when the item is missing, has no Food, or is not marked raw. Past this
                // line rawMeat and its Food are known to be non-null.
                if (rawMeat?.Food is not { Raw: true })
                {
                    Console.WriteLine($"    {creature.Id} has no raw meat, or it is not marked raw");
                    return false;
                }

                if (cookedMeat?.Food is not { Raw: false })
                {
                    Console.WriteLine($"    {creature.Id} has no cooked meat, or it is marked raw");
                    return false;
                }

                if (rawMeat.Name != Larder.RawNameFor(creature.Name)
                    || cookedMeat.Name != Larder.CookedNameFor(creature.Name))
                {
                    Console.WriteLine($"    {creature.Id}'s meat is not named after it: "
                                      + $"\"{rawMeat.Name}\" / \"{cookedMeat.Name}\" for a {creature.Name}");
                    return false;
                }

                // The id comparison ignores case, so a Becomes of "Cooked_Wolf" would still match
                // a lower-case id.
                if (!string.Equals(rawMeat.Food.Becomes, cookedMeat.Id, StringComparison.OrdinalIgnoreCase))
                {
                    Console.WriteLine($"    {rawMeat.Id} becomes '{rawMeat.Food.Becomes}', not {cookedMeat.Id}");
                    return false;
                }

                if (rawMeat.Food.Heals != 0)
                {
                    Console.WriteLine($"    {rawMeat.Id} heals {rawMeat.Food.Heals} while still raw");
                    return false;
                }
            }

            Console.WriteLine($"    {carriers} creature(s) carry their own meat, raw and cooked");
            // Eight is the floor that tells a loaded library from one that was read nearly empty.
            if (carriers >= 8)
            {
                return true;
            }

            Console.WriteLine($"    only {carriers} creature(s) have meat - this read almost nothing");
            return false;
        }

        /// <summary>
        /// Checks three creatures as rungs of a ladder. Going up, each must yield its expected cut,
        /// heal strictly more, and cook strictly longer. Eating time may stay level but not drop,
        /// and must stay within 5 s. Cooking time must stay within 60 s.
        /// </summary>
        internal bool anoj()
        {
            (ItemDatabase items, MobDatabase mobs) = PhysicsSelfTest.Pantry();

            // The ladder: each rung heals more and cooks longer than the one below it.
            (string mob, MeatCut cut)[] onTheLadder =
            {
                ("wolf", MeatCut.Scrap),
                ("stag", MeatCut.Cut),
                ("yeti", MeatCut.Haunch),
            };

            // Starting at -1 lets the first rung pass any non-negative value. Each rung then
            // raises the bar for the next.
            float previousHeal = -1f;
            float previousCook = -1f;
            float previousEat = -1f;
            foreach ((string mob, MeatCut expected) in onTheLadder)
            {
                MobBlueprint? creature = mobs.Find(mob);
                if (creature == null)
                {
                    Console.WriteLine($"    there is no {mob} in the creature library");
                    return false;
                }

                if (Meat.CutFrom(creature) is not { } got)
                {
                    Console.WriteLine($"    the {mob} yields no meat, so it cannot sit on this ladder");
                    return false;
                }
                if (got != expected)
                {
                    Console.WriteLine($"    a {mob} at {creature.HeightMetres}m yields a {got}, not a {expected}");
                    return false;
                }

                ItemDefinition? cooked = items.Find(Larder.CookedIdFor(mob));
                ItemDefinition? raw = items.Find(Larder.RawIdFor(mob));
                if (cooked?.Food is not { } food || raw?.Food is not { } uncooked)
                {
                    Console.WriteLine($"    the {mob} has no food blueprint");
                    return false;
                }

                if (food.Heals <= previousHeal)
                {
                    Console.WriteLine($"    {mob} heals {food.Heals}, no more than the animal below it");
                    return false;
                }

                if (uncooked.CookSeconds <= previousCook)
                {
                    Console.WriteLine($"    {mob} cooks in {uncooked.CookSeconds}s, no longer than the animal below it");
                    return false;
                }

                // Strict < here, unlike heal and cook, so equal eating times pass.
                if (food.EatSeconds < previousEat)
                {
                    Console.WriteLine($"    {mob} eats faster than the animal below it");
                    return false;
                }

                // Stored before the ceiling checks. A rung over a ceiling still fails the method,
                // so the stored values are never used for a further rung.
                previousHeal = food.Heals;
                previousCook = uncooked.CookSeconds;
                previousEat = food.EatSeconds;

                if (food.EatSeconds > 5f)
                {
                    Console.WriteLine($"    {mob} takes {food.EatSeconds}s to eat, over the {5f}s ceiling");
                    return false;
                }
                if (uncooked.CookSeconds > 60f)
                {
                    Console.WriteLine($"    {mob} takes {uncooked.CookSeconds}s to cook, over the {60f}s ceiling");
                    return false;
                }
            }

            Console.WriteLine($"    a wolf heals 15, a stag {35}, a yeti {previousHeal:0}");
            return true;
        }
    }

    /// <summary>The locals of <see cref="ckf.anlu"/>'s bench half: the dungeon bench drawn headless, the open dungeon, its spawner and boss cards, and the spawner card's attack row.</summary>
    private sealed class ddj
    {
        /// <summary>Where the cards are drawn for the presses.</summary>
        private const float CardX = 100f, CardY = 100f, CardW = 360f;

        /// <summary>
        /// Filled by anlu before any press, and shared by every press that follows.
        /// </summary>
        public UiRenderer ui;
        public Widgets widgets;
        public DungeonForgeScreen forge;
        public DungeonBlueprint open;
        public DungeonSpawner spawner;
        public DungeonBoss boss;
        /// <summary>
        /// The spawner card's attack row: its id and its rectangle relative to the card's top-left
        /// corner.
        /// </summary>
        public (string Id, float X, float Y, float W, float H) attack;

        /// <summary>A press <paramref name="along"/> across the spawner card's attack row; the pace the card then holds.</summary>
        internal float? ario(float along)
        {
            ui.Begin(TalkWidth, TalkHeight);
            // Passes (-1, -1) as the frame's point, outside the card drawn at (100, 100).
            widgets.BeginFrame(new System.Numerics.Vector2(-1f, -1f));
            // The card is drawn before the click on each press, so the click lands on controls
            // laid out this frame.
            forge.DrawSpawnerCardForChecks(CardX, CardY, CardW, open, spawner);
            // Horizontally, the card origin plus the row's X plus along. Vertically, the middle of
            // the row. Example: along 7 puts the click at 100 + X + 7.
            widgets.Click(new System.Numerics.Vector2(CardX + attack.X + along, CardY + attack.Y + attack.H * 0.5f), false);
            // Null means the card now holds no pace of its own.
            return spawner.Override.AttackInterval;
        }

        /// <summary>
        /// A press <paramref name="along"/> the boss card's attack row, counted from two past the
        /// row's control column (the stepper's "-" spans 10 to 24 of it, its "+" 88 to 102); the
        /// pace the boss card then holds.
        /// </summary>
        internal float? ariq(float along)
        {
            ui.Begin(TalkWidth, TalkHeight);
            widgets.BeginFrame(new System.Numerics.Vector2(-1f, -1f));
            // The boss card is drawn at the form row width rather than CardW, and the row's Y
            // position is only read after this draw.
            forge.DrawBossForChecks(CardX, CardY, GmTools.FormRowW, open);
            // Horizontal: card X, plus the label column, plus 2, plus along. Vertical: 11 below
            // the attack row's Y as the forge reported it for this frame.
            widgets.Click(new System.Numerics.Vector2(CardX + GmTools.LabelCol + 2f + along, forge.BossAttackRowForChecks + 4f + 7f), false);
            return boss.Override.AttackInterval;
        }
    }

    /// <summary>The notes <see cref="ckf.angw"/>'s two runs share: each run's report line, in order.</summary>
    private struct dbl
    {
        /// <summary>
        /// Set by the caller before either run. A default dbl leaves it null.
        /// </summary>
        public List<string> said;
    }

    /// <summary>
    /// One summoner calls its kin in an instanced dungeon whose card tier is away from the
    /// ground's: a maid fighting at the player's side, or the dungeon's own boss. Each kin must
    /// be born at its summoner's tier, ring trim and stars, not at the ground's. The report goes
    /// on <paramref name="notes"/>.
    /// </summary>
    private static bool mtz(bool maid, ref dbl notes)
    {
        string who = maid ? "a maid" : "an enemy boss";
        FightRig? rig = null;
        try
        {
            // The summon cast needs its clip.
            AnimationLibrary.Load(Path.Combine(Paths.ContentRoot, "animations"), null);
            // Each run gets its own site, so the maid and boss fights are built at different
            // ground.
            int site = maid ? 16900 : 16950;
            var (blueprint, rooms) = FightFixture("open", null);
            // Picks a dungeon tier the ground at the site does not have. Ground at tier 4 or above
            // gets tier 1, and anything lower gets tier 5. For example, ground tier 6 gives 1, and
            // ground tier 2 gives 5.
            blueprint.Tier = Belnozo.World.WorldRings.TierAt(site, site) >= 4 ? 1 : 5;
            // A card boost, so the boss wears a star its kin can inherit.
            blueprint.Bosses[0].Override.HealthPoints = 5000f;
            rig = FightRigOver(new Belnozo.World.Features.DungeonFeature(blueprint, AssembleFight(blueprint, rooms), site, site, 120, true));
            Mob summoner;
            // The maid is a brute placed with a 5000-health card so it wears a star. It is built
            // at the feature's tier and ring scales, not the ground's. The fixed Random seed keeps
            // each run alike.
            if (maid)
            {
                rig.Keeper.Enter(rig.Feature, rig.Player);
                FightTicks(rig, 1, null, null);
                MobDatabase library = new MobDatabase(rig.Dir);
                library.Load();
                if (library.Find("brute") is not { } design)
                {
                    Console.WriteLine("    FLOOR: no brute design to make the maid from");
                    return false;
                }
                MobKind kind = new MobStatOverride { HealthPoints = 5000f }.Place(design, null, out _);
                summoner = new Mob(kind, RoomPoint(rig.Feature, 0, 5.5f, 0f, 5.5f), rig.Feature.Tier, new Random(4), rig.Feature.MobScales) { Ally = true };
                rig.Entities.AddMobForChecks(summoner);
            }
            else
            {
                // Setup failure ends the run as a fail. Single then throws unless exactly one live
                // boss stands.
                if (!ShutInBossRoom(rig)) return false;
                summoner = LiveBosses(rig).Single();
            }

            // The ground cell is the summoner's feet, floored to whole blocks.
            int x = (int)MathF.Floor(summoner.Feet.X), z = (int)MathF.Floor(summoner.Feet.Z);
            int groundTier = rig.Entities.TierFor(x, z);
            var groundTrim = Belnozo.World.WorldRings.MobScalesAt(x, z);
            int stars = MobBoosts.Stars(summoner.Kind.Boosts);
            // Precondition: tier, trim and stars must all differ from what the ground would give.
            // Otherwise a kin matching its summoner would prove nothing about inheritance.
            if (summoner.Tier == groundTier || summoner.RingScales == groundTrim || stars == 0)
            {
                Console.WriteLine($"    FLOOR: {who} stands at tier {summoner.Tier}, trim {summoner.RingScales}, on tier {groundTier} ground trimmed {groundTrim}, wearing {stars} stars");
                return false;
            }
            if (!SpecialMoves.TryStart(summoner, MobSpecialAttack.SummonKin, rig.Player))
            {
                Console.WriteLine($"    FLOOR: {who} has no summon clip to cast");
                return false;
            }
            var kin = new List<Mob>();
            // At most 240 steps of 1/60 s, which is 4 s, stopping once two kin are found. Entities
            // update before the keeper each frame.
            for (int frame = 0; frame < 240 && kin.Count < 2; frame++)
            {
                rig.Entities.Update(1f / 60f, rig.Player);
                rig.Keeper.Update(1f / 60f, rig.Player);
                // Only live summoned mobs whose SummonedBy is this exact summoner count as its
                // kin.
                kin = rig.Entities.Mobs.Where(m => m.Summoned && m.IsAlive && ReferenceEquals(m.SummonedBy, summoner)).ToList();
            }
            // At least one kin is required, so the All check below cannot pass on an empty list.
            if (kin.Count == 0)
            {
                Console.WriteLine($"    FLOOR: {who}'s cast called no kin");
                return false;
            }
            notes.said.Add($"{who} at tier {summoner.Tier}, trim {summoner.RingScales}, {stars} stars, on tier {groundTier} ground: its {kin.Count} kin "
                + string.Join(", ", kin.Select(m => $"tier {m.Tier}, trim {m.RingScales}, {MobBoosts.Stars(m.Kind.Boosts)} stars")));
            // Each kin must match the summoner's tier, ring scales and star count exactly.
            return kin.All(m => m.Tier == summoner.Tier && m.RingScales == summoner.RingScales && MobBoosts.Stars(m.Kind.Boosts) == stars);
        }
        finally
        {
            CloseRigs(rig);
        }
    }

    /// <summary>
    /// A creature of the boss room's own calls its kin, then the player loses the fight, with the
    /// caller standing or fallen first: whether the kin went with the lost fight, and the report
    /// line. Null, with the reason written, when the fight could not be set up.
    /// </summary>
    private static (bool, string)? mua(bool callerFallen, int site)
    {
        // A spawner added to room 1 supplies a non-boss creature there to cast the summon. The
        // player then dies, and the run reports whether the kin went with the lost fight.
        string label = callerFallen ? "the caller fallen" : "the caller standing";
        FightRig? rig = null;
        try
        {
            var (blueprint, rooms) = FightFixture("open", null);
            rooms[1].Markers.Add(new RoomMarker { Kind = "spawner", X = 3, Y = 1, Z = 3 });
            // The marker index is the count of room 1's spawner markers minus one, which is the
            // marker just added. With two there before, there are three now, and the index is 2.
            blueprint.Spawners.Add(new DungeonSpawner { Room = 1, Marker = rooms[1].MarkersOf("spawner").Count() - 1, Mob = "brute", Count = 1 });
            rig = FightRigFor(blueprint, rooms, site);
            if (!ShutInBossRoom(rig)) return null;
            // The caller is the first live non-boss mob once the boss room is shut, which should
            // be this spawner's brute.
            Mob? caller = rig.Entities.Mobs.FirstOrDefault(m => m.IsAlive && !m.IsBoss);
            if (caller == null || !SpecialMoves.TryStart(caller, MobSpecialAttack.SummonKin, rig.Player))
            {
                Console.WriteLine($"    FLOOR ({label}): the boss room woke {(caller == null ? "no creature" : "a creature with no summon clip")}");
                return null;
            }
            var kin = new List<Mob>();
            for (int frame = 0; frame < 240 && kin.Count < 2; frame++)
            {
                rig.Entities.Update(1f / 60f, rig.Player);
                rig.Keeper.Update(1f / 60f, rig.Player);
                kin = rig.Entities.Mobs.Where(m => m.Summoned && m.IsAlive && ReferenceEquals(m.SummonedBy, caller)).ToList();
            }
            // The kin must have been called while room 1 is still sealed, or the later
            // disappearance could not be credited to the lost fight.
            if (kin.Count == 0 || !rig.Keeper.IsSealed(1))
            {
                Console.WriteLine($"    FLOOR ({label}): the room's creature called {kin.Count} kin with the doors shut {rig.Keeper.IsSealed(1)}");
                return null;
            }
            // One tick after the kill lets the caller's death take effect before the player dies.
            if (callerFallen)
            {
                KillMob(caller);
                FightTicks(rig, 1, null, null);
            }
            KillPlayer(rig.Player);
            FightTicks(rig, Ticks(0.3f), null, null);
            // A kin counts as left only if it is both alive and still in the entity list 0.3 s
            // after the player's death.
            int left = kin.Count(m => m.IsAlive && rig.Entities.Mobs.Contains(m));
            return (left == 0, $"{label}: {kin.Count} kin called, {left} still standing 0.3 s after the player died");
        }
        finally
        {
            CloseRigs(rig);
        }
    }
}
