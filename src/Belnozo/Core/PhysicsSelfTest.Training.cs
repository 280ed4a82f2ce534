/*
 * Runs self-checks over the training catalogue: which benches a set of learned ids opens, which
 * teacher and ring offers each lesson, what a refusal says, and how the drafter's building plans
 * are sold and charged. Each check is a named lambda passed to Check, and whatever Check returns
 * is added to a running failure count that is printed and returned at the end. The inline lambdas
 * stop at their first mismatch, printing one indented line or returning Fail's result, so a
 * failing check reports only its first problem. WorldRings is reset and its biome lookup cleared
 * first, because tiers, ring specs and the ring count used throughout come from it.
 */
using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// <summary>
    /// Returns the summed results of Check for every check below. Callers can treat zero as a clean
    /// run, and the same number is printed in the summary line.
    /// </summary>
    public static int RunTrainingChecks()
    {
        int failures = 0;
        // Resetting the rings and clearing BiomeAt lets WorldRings.Count and SpecForTier answer
        // from their reset state, whatever an earlier run left behind.
        WorldRings.Reset();
        WorldRings.BiomeAt = null;

        // An empty set of learned ids must keep every gated bench shut and every ungated bench
        // open. The two ifs split the enum on Gated, so each bench kind is tested against exactly
        // one expectation.
        failures += Check("a new player can open no crafting bench at all", static () =>
        {
            // A HashSet with no entries stands for a player who has been taught nothing.
            IReadOnlySet<string> nothing = new HashSet<string>();

            foreach (BenchKind bench in Enum.GetValues<BenchKind>())
            {
                bool open = Trainings.BenchOpen(bench, nothing);

                if (Trainings.Gated(bench) && open)
                {
                    Console.WriteLine($"    the {bench} bench opened for somebody taught nothing");
                    return false;
                }

                if (!Trainings.Gated(bench) && !open)
                {
                    Console.WriteLine($"    the {bench} bench was locked, and it is not a craft");
                    return false;
                }
            }

            return true;
        });

        // One trade, one lesson, and only that lesson's line on the bench.
        failures += Check("one training opens a bench without opening every line of it", static () =>
        {
            // For maps a piece kind to its training id, and that id alone is all the player holds.
            var helm = Trainings.For(ArmourPieceKind.Helmet);
            HashSet<string> taught = [helm];

            if (!Trainings.BenchOpen(BenchKind.Armour, taught))
            {
                Console.WriteLine("    helm training did not open the armour bench");
                return false;
            }

            // The weapon bench must stay shut because the helm id belongs to the armour bench
            // only.
            if (Trainings.BenchOpen(BenchKind.Weapon, taught))
            {
                Console.WriteLine("    helm training opened the WEAPON bench");
                return false;
            }

            // The player holds a single id, so any other piece whose For returns the helm's id
            // would show up here as a piece bought along with helms.
            foreach (ArmourPieceKind piece in Enum.GetValues<ArmourPieceKind>())
                if (taught.Contains(Trainings.For(piece)) != (piece == ArmourPieceKind.Helmet))
                {
                    Console.WriteLine($"    buying helms also bought {piece}");
                    return false;
                }

            return true;
        });

        failures += Check("every training has one id and one teacher who has it", static () =>
        {
            // The case-insensitive comparer makes ids that differ only by letter case count as
            // duplicates.
            HashSet<string> ids =
               new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (TrainingOffer offer in Trainings.All)
            {
                if (!ids.Add(offer.Id))
                {
                    Console.WriteLine($"    {offer.Id} is in the catalogue twice");
                    return false;
                }

                // A price of zero or less is only allowed on a gear rung id, i.e. one for which
                // GearTier.RungOf returns a value. Every other offer must cost something.
                if (offer.Price <= 0 && GearTier.RungOf(offer.Id) is null)
                {
                    Console.WriteLine($"    {offer.Id} costs {offer.Price}");
                    return false;
                }

                // TrainingMisfiled returns null when the offer passes the filing check, and
                // otherwise a message that is printed as the failure line.
                string misfiled = TrainingMisfiled(offer);

                if (misfiled != null)
                {
                    Console.WriteLine($"    {misfiled}");
                    return false;
                }
            }

            // Every gated bench needs at least one catalogue line that teaches it, or nobody could
            // ever open it.
            foreach (BenchKind bench in Enum.GetValues<BenchKind>())
                if (Trainings.Gated(bench)
                    && !Trainings.All.Any(o => o.Bench == bench))
                {
                    Console.WriteLine($"    nothing at all teaches the {bench} bench");
                    return false;
                }

            return true;
        });

        // For each of the armour, vehicle and weapon enums, every member's For id must resolve
        // through Find. A kind with no catalogue line fails here before any bench could try to
        // make it.
        failures += Check("everything a bench can make has a training behind it", static () =>
        {
            foreach (ArmourPieceKind piece in Enum.GetValues<ArmourPieceKind>())
                if (Trainings.Find(Trainings.For(piece)) is null)
                {
                    Console.WriteLine($"    no training teaches {piece}");
                    return false;
                }

            foreach (VehicleKind machine in Enum.GetValues<VehicleKind>())
                if (Trainings.Find(Trainings.For(machine)) is null)
                {
                    Console.WriteLine($"    no training teaches {machine}");
                    return false;
                }

            foreach (ForgeWeaponKind weapon in Enum.GetValues<ForgeWeaponKind>())
                if (Trainings.Find(Trainings.For(weapon)) is null)
                {
                    Console.WriteLine($"    no training teaches {weapon}");
                    return false;
                }

            // Mace and Spear must map to the same training id, so spear training also covers
            // maces.
            if (Trainings.For(ForgeWeaponKind.Mace) != Trainings.For(ForgeWeaponKind.Spear))
            {
                Console.WriteLine("    a legacy mace is not covered by spear training");
                return false;
            }

            // Each asset category must have its own training line through ForAssets.
            foreach (string shelf in Trainings.AssetCategories)
                if (Trainings.Find(Trainings.ForAssets(shelf)) is null)
                {
                    Console.WriteLine($"    no training teaches the {shelf} shelf");
                    return false;
                }

            // The Gamemaker's own shelves are never for sale.
            if (Trainings.AssetCategories.Any(static c => c is "NODES" or "SPECIALS" or "ALL"))
            {
                Console.WriteLine("    a Gamemaker-only shelf is being sold as training");
                return false;
            }

            return true;
        });

        // Each row pairs a trade string with the Teacher it should parse to and the bench its
        // lessons must sit on.
        failures += Check("a teacher teaches their own trade and nobody else's", static () =>
        {
            (string, Teacher, BenchKind)[] trades =
            [
                ("armorer", Teacher.Armorer, BenchKind.Armour),
                ("blacksmith", Teacher.Blacksmith, BenchKind.Weapon),
                ("engineer", Teacher.Engineer, BenchKind.Vehicle),
            ];

            foreach ((string trade, Teacher teacher, BenchKind bench) in trades)
            {
                // TeacherOf turns an NPC type string into a Teacher value, and the three craft
                // trades must read as their own teacher.
                if (Trainings.TeacherOf(trade) != teacher)
                {
                    Console.WriteLine($"    {trade} reads as {Trainings.TeacherOf(trade)}, not {teacher}");
                    return false;
                }

                // At the outermost ring, WorldRings.Count, each trade must offer something, and
                // all of it must be on that trade's bench.
                List<TrainingOffer> offered = [.. Trainings.OfferedBy(trade, WorldRings.Count)];

                if (offered.Count == 0)
                {
                    Console.WriteLine($"    the {trade} teaches nothing even at the edge of the world");
                    return false;
                }

                if (offered.Any(o => o.Bench != bench))
                {
                    Console.WriteLine($"    the {trade} teaches something off the {bench} bench");
                    return false;
                }
            }

            // The carpenter is checked at ring 1 alone: it must offer something there, and only
            // carpenter-bench lines.
            List<TrainingOffer> furniture = [.. Trainings.OfferedBy("carpenter", 1)];
            if (furniture.Count == 0 || furniture.Any(static o => o.Bench != BenchKind.Carpenter))
            {
                Console.WriteLine("    a carpenter does not teach furniture, or teaches more than it");
                return false;
            }

            return true;
        });

        failures += Check("a ring teaches only what it would sell you", static () =>
        {
            // Walks every ring tier from 1 to WorldRings.Count and compares what TaughtIn allows
            // against what the ring sells, one bench at a time.
            for (int tier = 1; tier <= WorldRings.Count; tier++)
            {
                RingSpec spec = WorldRings.SpecForTier(tier);
                // A tier with no spec is skipped whole, including its gear rung checks.
                if (spec is null) continue;

                // Weapons.
                foreach (TrainingOffer o in Trainings.All.Where(o => o.Bench == BenchKind.Weapon))
                {
                    // Weapon-bench lines that WeaponOf does not map to a weapon kind are passed
                    // over.
                    ForgeWeaponKind? kind = Trainings.WeaponOf(o);
                    if (kind is not ForgeWeaponKind k)
                        continue;
                    // A shield is taught in every ring.
                    if (k == ForgeWeaponKind.Shield)
                    {
                        if (!Trainings.TaughtIn(o, tier))
                        {
                            Console.WriteLine($"    tier {tier}: {o.Id} is not taught - a shield is taught in every ring");
                            return false;
                        }

                        continue;
                    }

                    // The weapon kind is turned into its archetype name so it can be compared with
                    // the spec's archetype strings, ignoring case.
                    string arch = ForgeKinds.ToArchetype(k).ToString();
                    // An empty archetype list counts as selling every archetype. So in such a ring
                    // every non-shield weapon line must be taught.
                    bool sold = spec.Archetypes.Count == 0 ||
                                spec.Archetypes.Any(a => string.Equals(a, arch, StringComparison.OrdinalIgnoreCase));

                    if (Trainings.TaughtIn(o, tier) != sold)
                    {
                        Console.WriteLine($"    tier {tier}: {o.Id} taught={Trainings.TaughtIn(o, tier)} but sold={sold}");
                        return false;
                    }
                }

                // Machines.
                foreach (TrainingOffer o in Trainings.All.Where(o => o.Bench == BenchKind.Vehicle))
                {
                    // Lines that MachineOf does not map to a vehicle kind are skipped. The rest
                    // must be taught exactly where RingGear.VehicleSold says the machine is sold.
                    if (Trainings.MachineOf(o) is not VehicleKind kind)
                        continue;
                    bool sold = RingGear.VehicleSold(kind, tier);
                    if (Trainings.TaughtIn(o, tier) != sold)
                    {
                        Console.WriteLine($"    tier {tier}: {o.Id} taught={Trainings.TaughtIn(o, tier)} but sold={sold}");
                        return false;
                    }
                }

                // Armour pieces and furniture are rationed by no ring, so
                // every ring teaches them.
                foreach (TrainingOffer o in Trainings.All
                                                     .Where(o => o.Bench is BenchKind.Armour or BenchKind.Carpenter)
                                                     .Where(o => !GearTier.RungOf(o.Id).HasValue))
                {
                    // These lines are filtered to those with no gear rung, so armour gear rungs
                    // fall to the rung check below instead.
                    if (!Trainings.TaughtIn(o, tier))
                    {
                        Console.WriteLine($"    tier {tier} refused to teach {o.Id}, which is not rationed");
                        return false;
                    }
                }

                // A gear rung is taught from its own tier outwards.
                foreach ((GearUse use, int rung) in GearTier.All())
                {
                    // First throws if no catalogue line carries the rung's LearnId, so a rung
                    // missing from the catalogue ends this check with an exception rather than a
                    // printed line.
                    TrainingOffer o = Trainings.All.First(o => o.Id == GearTier.LearnId(use, rung));

                    // The relational operator binds before inequality, so TaughtIn is compared
                    // with (rung <= tier). For example, rung 3 must be refused in tier 2 and
                    // taught in tiers 3 and up.
                    if (Trainings.TaughtIn(o, tier) != rung <= tier)
                    {
                        Console.WriteLine($"    tier {tier} teaches {o.Id}={Trainings.TaughtIn(o, tier)}, " +
                                          $"but that rung is taught from tier {rung} outwards");
                        return false;
                    }
                }
            }

            return true;
        });

        // The armourer teaches the worn ladder and the blacksmith the
        // wielded one, each every rung up to the ring's tier, five at most.
        failures += Check("a smith teaches every gear rung up to their own ring, and none above it", static () =>
        {
            // The armorer is paired with the Wear ladder and the blacksmith with Wield, and each
            // pair is checked in every ring.
            foreach ((string teacher, GearUse use) in new[] { ("armorer", GearUse.Wear), ("blacksmith", GearUse.Wield) })
                for (int tier = 1; tier <= WorldRings.Count; tier++)
                {
                    // Lines with no gear rung are dropped, so only this teacher's gear rungs are
                    // compared.
                    List<(GearUse Use, int Rung)> taught = [.. Trainings.OfferedBy(teacher, tier)
                                                                      .Select(o => GearTier.RungOf(o.Id))
                                                                      .Where(r => r.HasValue)
                                                                      .Select(r => r!.Value)];

                    if (taught.Any(r => r.Use != use))
                    {
                        Console.WriteLine($"    the {teacher} in ring {tier} teaches somebody else's ladder");
                        return false;
                    }

                    // The expected rungs are 1 up to the tier, capped at five. Tier 3 expects
                    // [1,2,3], and tier 7 expects Min(7,5) = 5, so [1,2,3,4,5].
                    List<int> rungs = [.. Enumerable.Range(1, Math.Min(tier, 5))];

                    // Sorting first means the order OfferedBy returns does not matter, while a
                    // duplicate or missing rung still fails SequenceEqual.
                    List<int> offered = [.. taught.Select(r => r.Rung).OrderBy(t => t)];
                    if (!offered.SequenceEqual(rungs))
                    {
                        Console.WriteLine($"    the {teacher} in ring {tier} teaches rungs [{string.Join(",", offered)}] - wanted [{string.Join(",", rungs)}]");
                        return false;
                    }
                }

            return true;
        });

        failures += Check("the Gamemaker is never charged for training", static () =>
        {
            // With no bench session open, MayMake must allow every catalogue id. That case is what
            // this check calls the Gamemaker.
            BenchSession.Close();

            foreach (TrainingOffer o in Trainings.All)
                if (!Trainings.MayMake(o.Id))
                {
                    Console.WriteLine($"    the Gamemaker was refused {o.Id} with no bench session open");
                    return false;
                }

            return true;
        });

        // This check passes or fails on whatever aqav returns for a new ckf.
        failures += Check("training costs what progression was built on", static () =>
            new ckf().aqav());

        failures += Check("a teacher shows their whole trade even where they cannot teach it", static () =>
        {
            // Shown beyond the ring they can teach in, so the same teacher
            // looks the same wherever you are.
            List<TrainingOffer> offeredByTheSmith = [.. Trainings.TaughtBy("blacksmith")];
            List<TrainingOffer> offeredInTheVale = [.. Trainings.OfferedBy("blacksmith", 1)];

            // The blacksmith's board must hold exactly as many lines as the catalogue has
            // weapon-bench lines.
            if (offeredByTheSmith.Count != Trainings.All.Count(o => o.Bench == BenchKind.Weapon))
            {
                Console.WriteLine($"    a smith's board shows {offeredByTheSmith.Count} of their trade, not all of it");
                return false;
            }

            // ... but the first ring holds some of it back.
            if (offeredInTheVale.Count >= offeredByTheSmith.Count)
            {
                Console.WriteLine("    the first ring held nothing back from a smith at all");
                return false;
            }

            // Whatever ring 1 offers must also be on the board, so OfferedBy can only narrow
            // TaughtBy.
            foreach (TrainingOffer offer in offeredInTheVale)
                if (!offeredByTheSmith.Contains(offer))
                {
                    Console.WriteLine($"    {offer.Id} can be taught here but is not on the board");
                    return false;
                }

            // A teacher's board is their own trade, and no other.
            if (offeredByTheSmith.Any(o => o.Bench != BenchKind.Weapon))
            {
                Console.WriteLine("    a smith's board carries a line off the weapon bench");
                return false;
            }

            List<TrainingOffer> boardByEngineer = [.. Trainings.TaughtBy("engineer")];
            // The engineer's board must hold one line per vehicle body, and none of them may be
            // buyable in ring 1.
            if (boardByEngineer.Count != VehicleBodies.All.Count()
                || Trainings.OfferedBy("engineer", 1).Any())
            {
                Console.WriteLine($"    an engineer's board has {boardByEngineer.Count} lines and {Trainings.OfferedBy("engineer", 1).Count()} of them buyable in the Vale");
                return false;
            }

            // At the world's edge every line that is not a gear rung is
            // taught.
            foreach (string trade in new[] { "blacksmith", "engineer" })
            {
                // Gear rungs are left out on both sides, since they are capped at five per ring.
                // Every other line on the board must be buyable at the outermost ring.
                int heldByThem = Trainings.TaughtBy(trade).Count(o => GearTier.RungOf(o.Id) is null);
                if (Trainings.OfferedBy(trade, WorldRings.Count).Count(o => GearTier.RungOf(o.Id) is null) != heldByThem)
                {
                    Console.WriteLine($"    the {trade} still cannot teach their whole trade at the world's edge");
                    return false;
                }
            }

            return true;
        });

        // The refusal says what cannot be taught and where it is taught
        // instead, and never repeats the sales line.
        failures += Check("a locked line says what cannot be taught, and where it is taught instead", static () =>
        {
            // The musket's training and the fourth Wear rung are used as two lines expected to be
            // locked. Each row gives the lesson text, plus the text that must say where that
            // lesson is taught instead.
            TrainingOffer musket = Trainings.Find(Trainings.For(ForgeWeaponKind.Musket));
            TrainingOffer steel = Trainings.Find(GearTier.LearnId(GearUse.Wear, 4));

            (TrainingOffer Offer, string Lesson, string FurtherOut)[] locked =
            [
                (musket, "CRAFT FIREARMS", "FURTHER OUT"),
                (steel, "WEAR STEEL", "RING 4"),
            ];

            foreach ((TrainingOffer offer, string lesson, string namesTheTier) in locked)
            {
                // CannotTeach's text must name the lesson, contain NOT, and name the place it is
                // taught. It must also leave out the LEARN TO wording, and all four tests are
                // case-sensitive.
                string refusal = Trainings.CannotTeach(offer);

                if (!refusal.Contains(lesson, StringComparison.Ordinal))
                {
                    Console.WriteLine($"    the refusal does not name the lesson ({lesson}): {refusal}");
                    return false;
                }

                if (!refusal.Contains("NOT", StringComparison.Ordinal))
                {
                    Console.WriteLine($"    the refusal reads as an offer: {refusal}");
                    return false;
                }

                if (!refusal.Contains(namesTheTier, StringComparison.Ordinal))
                {
                    Console.WriteLine($"    the refusal does not say where it is taught ({namesTheTier}): {refusal}");
                    return false;
                }

                if (refusal.Contains("LEARN TO", StringComparison.Ordinal))
                {
                    Console.WriteLine($"    the refusal repeats the sales line: {refusal}");
                    return false;
                }
            }

            return true;
        });

        // Nobody outside the teaching trades counts as a teacher or has
        // lessons on a board.
        failures += Check("only the four trades teach, and nobody else", static () =>
        {
            // Each of these NPC type strings must parse to Teacher.Nobody and have an empty board.
            foreach (string other in new[]
            {
                "balloonist", "mayor", "merchant",
                "armour_merchant", "weapon_merchant", "vehicle_merchant",
                "innkeeper", "type_1",
            })
            {
                if (Trainings.TeacherOf(other) != Teacher.Nobody)
                {
                    Console.WriteLine($"    a {other} counts as {Trainings.TeacherOf(other)}");
                    return false;
                }

                if (Trainings.TaughtBy(other).Any())
                {
                    Console.WriteLine($"    a {other} has {Trainings.TaughtBy(other).Count()} lines on their board");
                    return false;
                }
            }

            // No catalogue line may be filed under Teacher.Nobody, or its board would belong to
            // nobody who parses as a teacher.
            if (Trainings.All.Any(o => o.Teacher == Teacher.Nobody))
            {
                Console.WriteLine("    a training is filed under a teacher who does not exist");
                return false;
            }

            // And exactly one trade teaches each gated bench.
            foreach (BenchKind bench in Enum.GetValues<BenchKind>())
            {
                if (!Trainings.Gated(bench))
                    continue;

                // Distinct teachers are collected per gated bench, and the count must be exactly
                // one. A bench taught by no one also fails, since the count would be zero.
                List<Teacher> teaching = [.. Trainings.All
                                                      .Where(o => o.Bench == bench)
                                                      .Select(o => o.Teacher)
                                                      .Distinct()];
                if (teaching.Count != 1)
                {
                    Console.WriteLine($"    the {bench} bench has {teaching.Count} trades teaching it");
                    return false;
                }
            }

            return true;
        });

        failures += Check("every teaching trade is somebody the world actually spawns", static () =>
        {
            // The shipped NPC ids are read once, then every Teacher other than Nobody must be what
            // TeacherOf returns for at least one of them.
            List<string> shipped = [.. NpcTypeDatabase.Shipped().Select(static t => t.Id)];

            foreach (Teacher teacher in Enum.GetValues<Teacher>())
                if (teacher != Teacher.Nobody && !shipped.Any(id => Trainings.TeacherOf(id) == teacher))
                {
                    Console.WriteLine($"    nobody the world ships is a {teacher}");
                    return false;
                }

            return true;
        });

        // The result rests entirely on EngineerTeachesWhereMachinesAppear.
        failures += Check("the engineer's garage stands only where a machine may be built", static () =>
            EngineerTeachesWhereMachinesAppear());

        // A plan is permission to place a building and belongs on the
        // ungated office, so it is the one offer the training check lets
        // through there - and only there.
        failures += Check("the training check's one exemption: a PLAN is permission to place a building and belongs on the ungated office - an office offer that is not a plan, a plan on any other bench, and a stray plan_ id all still fail it", static () =>
        {
            // These preconditions hold up the case table below: office ungated, drafting gated,
            // oven ungated, and plan_cottage_small read as a plan. If any of them changes, the
            // check fails here and says so, rather than on a case whose expectation no longer
            // holds.
            if (Trainings.Gated(BenchKind.Office)
                || !Trainings.Gated(BenchKind.Drafting)
                || Trainings.Gated(BenchKind.Oven)
                || Offer("plan_cottage_small", BenchKind.Office).Kind != TrainingKind.Plan)
                return Fail("    FLOOR: the office is gated, the drafting table is not, or plan_cottage_small is not read as a plan - this check was built on the opposite");

            // A Wear rung 1 id is used as an ordinary gear line that should pass the filing check
            // on the armour bench.
            string rung = GearTier.LearnId(GearUse.Wear, 1);
            (TrainingOffer risky, bool planLooking, string says)[] cases =
            [
                (Offer("plan_cottage_small", BenchKind.Office), false,
                    "a plan on the office is how every plan is filed"),
                (Offer("plan_farm_windmill_great", BenchKind.Office), false,
                    "and so is the dearest"),
                (Offer("craft_asset_seating", BenchKind.Office), true,
                    "an OFFICE offer that is not a plan teaches no gated bench"),
                (Offer("learn_to_juggle", BenchKind.Oven), true,
                    "nor does an oven offer"),
                (Offer("plan_cottage_small", BenchKind.Oven), true,
                    "a plan belongs on the office and nowhere else ungated"),
                (Offer("plan_cottage_small", BenchKind.Drafting), true,
                    "a plan filed under the drafting table would open it - the 2,500 lesson's door and nobody else's"),
                (Offer("plan_cottage_small", BenchKind.Weapon), true,
                    "nor may a plan open the weapon forge"),
                (Offer("plan_the_moon", BenchKind.Office), true,
                    "a plan_ id the drafter does not sell is not a plan, so it cannot borrow the exemption"),
                (Offer("learn_draft", BenchKind.Drafting), false, "the drafting lesson opens its gated bench"),
                (Offer(Trainings.For(ForgeWeaponKind.Sword), BenchKind.Weapon), false,
                    "a craft opens its gated bench"),
                (Offer(rung, BenchKind.Armour), false, "so does a rung of gear"),
                (Offer(Trainings.ForAssets(Trainings.AssetCategories[0]), BenchKind.Carpenter), false,
                    "so does a shelf of furniture"),
            ];

            // For each case, the second field says whether TrainingMisfiled must flag the offer.
            // True means a message is expected, false means null, and any disagreement fails with
            // the case's explanation.
            foreach ((TrainingOffer offer, bool planLooking, string says) in cases)
                if ((TrainingMisfiled(offer) is not null) != planLooking)
                    return Fail($"    {offer.Id} on the {offer.Bench} bench: {(planLooking ? "passed the training check" : "failed it")} - {says}");

            // After the synthetic cases, every real catalogue line must also pass the filing
            // check.
            foreach (TrainingOffer offer in Trainings.All)
            {
                string misfiled = TrainingMisfiled(offer);
                if (misfiled != null)
                    return Fail($"    {misfiled}");
            }

            return true;
        });

        // The drafter's plans are trainings read off the plan catalogue:
        // buying a plan is permission to build it, and a plan opens no
        // bench.
        failures += Check("the drafter's plans are trainings that open no bench: every plan of the shelf on the office at the catalogue's prices, told by their ids, bought once through the one lesson door - and the drafting table opens for the lesson alone (HR51)", static () =>
        {
            // The rings are reset again so the plan sales below run against the same state no
            // matter what the earlier checks did.
            WorldRings.Reset();
            WorldRings.BiomeAt = null;

            IReadOnlyList<HomesteadPlans.Listing> catalogue = HomesteadPlans.Catalogue;
            // The plans are taken in catalogue order, and the loop below compares them with the
            // listings index by index. So the two lists must agree on order as well as on count.
            List<TrainingOffer> plans = [.. Trainings.All.Where(static o => o.Kind == TrainingKind.Plan)];

            // At least six listings are needed, and the counts must match, before the
            // index-by-index comparison can mean anything.
            if (catalogue.Count < 6 || plans.Count != catalogue.Count)
                return Fail($"    FLOOR: the catalogue sells {catalogue.Count} plans and the training list holds {plans.Count}");

            // The catalogue's prices are its own, so the drafter cannot
            // quietly undercut or gouge it; and nobody but him teaches one.
            for (int i = 0; i < catalogue.Count; i++)
            {
                HomesteadPlans.Listing listing = catalogue[i];
                TrainingOffer offer = plans[i];

                // Id, display name and price must all equal the listing's own fields.
                if (offer.Id != listing.Id || offer.Display != listing.Display || offer.Price != listing.Price)
                    return Fail($"    plan {i} is {offer.Id} '{offer.Display}' at {offer.Price}, not the catalogue's {listing.Id} '{listing.Display}' at {listing.Price}");

                if (offer.Teacher != Teacher.Drafter || offer.Bench != BenchKind.Office)
                    return Fail($"    {offer.Id} is {offer.Teacher}'s on the {offer.Bench} bench - a plan is the drafter's, on the office");
            }

            // Kind is read off the id, so nothing else reads as a plan -
            // least of all the drafting lesson, which stays a craft.
            foreach (TrainingOffer offer in Trainings.All)
            {
                // Kind is worked out in a fixed order: a gear rung first, then a plan id, then
                // Forge for everything else. So an id that GearTier recognises is Gear even if it
                // also looked like a plan.
                TrainingKind kind = GearTier.RungOf(offer.Id) is not null
                    ? TrainingKind.Gear
                    : HomesteadPlans.IsPlanTraining(offer.Id) ? TrainingKind.Plan : TrainingKind.Forge;

                if (offer.Kind != kind)
                    return Fail($"    {offer.Id} reads as {offer.Kind} training, not {kind}");
            }

            if (Trainings.Find("learn_draft").Kind != TrainingKind.Forge
                || Trainings.Find(Trainings.For(ForgeWeaponKind.Sword)).Kind != TrainingKind.Forge
                || Trainings.Find(GearTier.LearnId(GearUse.Wear, 1)).Kind != TrainingKind.Gear)
                return Fail("    the drafting lesson, a sword or a rung of gear changed kind");

            // Teaching opens nothing: every plan at once leaves the
            // drafting table shut, and only the lesson opens it.
            HashSet<string> everyPlan = [.. plans.Select(static o => o.Id)];
            // A player holding every plan id at once must still find the drafting table shut.
            if (Trainings.BenchOpen(BenchKind.Drafting, everyPlan))
                return Fail("    holding every plan opened the drafting table");

            if (!Trainings.BenchOpen(BenchKind.Drafting, new HashSet<string> { "learn_draft" }))
                return Fail("    the drafting lesson did not open the drafting table");

            // No gated bench other than the office may open for plan ids alone.
            foreach (BenchKind bench in Enum.GetValues<BenchKind>())
                if (bench != BenchKind.Office && Trainings.Gated(bench) && Trainings.BenchOpen(bench, everyPlan))
                    return Fail($"    holding every plan opened the {bench} bench");

            // Every plan is sold in every ring, costs what the catalogue
            // says, is charged for once, and teaches the plan and nothing
            // else.
            foreach (TrainingOffer offer in plans)
                for (int tier = 1; tier <= WorldRings.Count; tier++)
                {
                    // Each plan must be allowed in each tier and also appear in the drafter's
                    // offers for that tier.
                    if (!Trainings.TaughtIn(offer, tier) || !Trainings.OfferedBy("drafter", tier).Contains(offer))
                        return Fail($"    ring {tier} does not offer {offer.Id} (a plan is sold in every ring)");

                    // One coin short must give ShortOfCoin and leave the coins and knowledge
                    // untouched. For a plan priced 300, the player starts and ends with 299.
                    Player broke = PlayerWith(offer.Price - 1);
                    if (Trainings.Teach(broke, offer, tier) != Lesson.ShortOfCoin || broke.Coins != offer.Price - 1 || broke.KnowsTraining(offer.Id))
                        return Fail($"    {offer.Price - 1} coin bought {offer.Id} in ring {tier}, or was taken for it");

                    // The buyer starts with the price plus GroundY, so a correct charge leaves
                    // exactly GroundY coins. A second Teach must then report AlreadyKnown and take
                    // nothing more.
                    Player buyer = PlayerWith(offer.Price + GroundY);
                    if (Trainings.Teach(buyer, offer, tier) != Lesson.Learned || buyer.Coins != GroundY || !buyer.KnowsTraining(offer.Id))
                        return Fail($"    {offer.Price} coin did not buy {offer.Id} in ring {tier} ({buyer.Coins} left)");
                    if (Trainings.Teach(buyer, offer, tier) != Lesson.AlreadyKnown || buyer.Coins != GroundY)
                        return Fail($"    {offer.Id} was charged for twice");
                    // Once bought, the plan must leave the drafting table shut, must not teach the
                    // drafting lesson, and must be the only plan the buyer knows.
                    if (Trainings.BenchOpen(BenchKind.Drafting, buyer) || buyer.KnowsTraining("learn_draft") || plans.Count(o => buyer.KnowsTraining(o.Id)) != 1)
                        return Fail($"    buying {offer.Id} opened the drafting table or taught something besides itself");
                }

            // Through BenchRequests, the online lesson door, the same
            // lesson is sold for its price.
            foreach (TrainingOffer offer in plans)
            {
                // Starting with exactly the price means a correct sale through the online door
                // leaves zero coins.
                Player buyer = PlayerWith(offer.Price);
                // BenchRequests.Teach takes an id, a trade string and a ring, and returns a Made
                // whose Outcome is Done on a sale.
                Made made = BenchRequests.Teach(buyer, offer.Id, "drafter", 1);
                if (made.Outcome != Belnozo.Online.ItemOutcome.Done || buyer.Coins != 0 || !buyer.KnowsTraining(offer.Id))
                    return Fail($"    the online lesson door did not sell {offer.Id} ({made.Outcome}, {made.Line})");
            }

            // And no other trade sells a plan.
            foreach (string trade in new[] { "mayor", "mayor_assistant", "blacksmith", "armorer", "carpenter", "engineer", "merchant" })
            {
                if (Trainings.TaughtBy(trade).Any(static o => o.Kind == TrainingKind.Plan))
                    return Fail($"    '{trade}' has plans on his board");
                // Each other trade is offered each plan with exactly enough coin. The sale must
                // not be Done, and the coins and knowledge must stay as they were.
                foreach (TrainingOffer offer in plans)
                {
                    Player buyer = PlayerWith(offer.Price);
                    if (BenchRequests.Teach(buyer, offer.Id, trade, 1).Outcome == Belnozo.Online.ItemOutcome.Done
                        || buyer.Coins != offer.Price || buyer.KnowsTraining(offer.Id))
                        return Fail($"    a '{trade}' sold {offer.Id}");
                }
            }

            // The drafter's words, word for word.
            TrainingOffer bought = plans.First(static o => o.Id == "plan_farm_windmill_great");
            // LessonSays builds the drafter's reply from the outcome and the offer's display name,
            // and two known plans are checked against their exact text.
            string taught = BenchRequests.LessonSays(Lesson.Learned, bought, new Player());
            string keen = BenchRequests.LessonSays(Lesson.AlreadyKnown, plans.First(static o => o.Id == "plan_cottage_small"), new Player());
            if (taught != "THERE. NOW YOU KNOW HOW TO BUILD A GREAT WINDMILL." || keen != "YOU ALREADY KNOW HOW TO BUILD A SMALL COTTAGE.")
                return Fail($"    the drafter's words are '{taught}' and '{keen}'");
            foreach (TrainingOffer offer in plans)
            {
                string display = offer.Display.ToUpperInvariant();
                // The article depends on the upper-cased display's first letter. GREAT WINDMILL
                // starts with G, so it reads "A GREAT WINDMILL", while a vowel would give "AN".
                string expected = $"THERE. NOW YOU KNOW HOW TO BUILD {("AEIOU".Contains(display[0]) ? "AN" : "A")} {display}.";
                if (BenchRequests.LessonSays(Lesson.Learned, offer, new Player()) != expected)
                    return Fail($"    the drafter says '{BenchRequests.LessonSays(Lesson.Learned, offer, new Player())}' of {offer.Id}, not '{expected}'");
            }

            // A save written before trainings were kept (Trained == null)
            // is granted the whole catalogue, and that grant must cover the
            // drafting lesson and every plan.
            if (!TrainingSource("Core/SaveGame.cs").Contains("player.RestoreTraining(data.Player.Trained ?? [.. Items.Trainings.All.Select(t => t.Id)]);", StringComparison.Ordinal))
                return Fail("    SaveGame no longer grants a legacy save (Trained == null) the whole catalogue - the plans-for-free note in HR51 needs reading again");
            // Restoring every catalogue id onto a fresh player copies what SaveGame grants when
            // Trained is null. The grant must then include the drafting lesson and every plan.
            Player legacy = new();
            legacy.RestoreTraining(new List<string>([.. Trainings.All.Select(t => t.Id)]));
            if (!legacy.KnowsTraining("learn_draft") || plans.Any(o => !legacy.KnowsTraining(o.Id)))
                return Fail("    a legacy grant of the whole catalogue left out drafting or a plan");

            // The summary prints the plan count, the cheapest and dearest catalogue prices with
            // thousands separators, and the ring count.
            Console.WriteLine($"    {plans.Count} plans {catalogue.Min(static l => l.Price):N0} to {catalogue.Max(static l => l.Price):N0}, each bought once in {WorldRings.Count} rings; the table opens for the lesson alone");
            return true;
        });

        // The summary line reports either that all checks passed or the number that failed.
        Console.WriteLine(failures == 0 ? "All training checks passed." : $"{failures} training check(s) FAILED.");
        return failures;
    }
}
