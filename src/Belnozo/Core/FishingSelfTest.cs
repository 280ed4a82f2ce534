using System.Numerics;
using Belnozo.Animation;
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>The fishing checks, run by '--fishtest'. The library's fishing pole, bait
/// and fish and every drawing of a fish; the waters by position in the world, and
/// casts onto them; the catalogue's odds, played out over thousands of rolls; the
/// fight, played both ways - pressed fast enough, and not; winding in before a bite;
/// the catch in a captain's hands and a skeleton's; the bonefin's rules; the sounds
/// SoundSmith draws and the ones on disk, the same ones; and the game wired to all
/// of it.</summary>
public static class FishingSelfTest
{
    /// <summary>The fixed step the checks play the lure out at.</summary>
    private const float Tick = 1f / 60f;

    public static int Run()
    {
        // Each check adds one failure or none, so the total is the number of checks that failed
        // and the run succeeds only on zero.
        int failures = 0;
        failures += Check("the beach holds five catches, the deep sea eight - the beach's five and a shark, an octopus and a whale", BeachAndDeep);
        failures += Check("every river and lake holds five - cod, bass, catfish, walleye and one fish unique to its biome", RiversByBiome);
        failures += Check("every tier's smallest is bigger than the tier below's biggest, and the sea's giants dwarf a person", BiggerUpTheTiers);
        failures += Check("better bait lands better fish, on the odds and over six thousand rolls - and the beach never gives a giant", BetterBait);
        failures += Check("every catch has a drawing of its own, with an eye where it swims, in its own colours", EveryCatchDrawn);
        failures += Check("a raw fish is refused at the mouth, and every catch cooks into a cooked one", MustBeCooked);
        failures += Check("a cooked fish heals AT THE BITE, never over a digestion", HealsAtOnce);
        failures += Check("fish heal less than meat of the same tier; the middle gives back a little stamina, the top more", LessThanMeat);
        failures += Check("the bonefin feeds nobody and makes a skeleton of its eater for five minutes", BonefinSkeleton);
        failures += Check("the bonefin makes the captain the Skeleton creature itself, standing, facing and turning as they do", SkeletonBody);
        failures += Check("a pond above the sea is fresh water, the shallow sea the beach's, the deep sea the deep's", WhichWater);
        failures += Check("a cast lands on the water under the crosshair, and not through a bank", CastLands);
        failures += Check("on the real coast a cast from the sand lands in the beach's water, and the open sea is deep", RealCoast);
        failures += Check("THE GAMEMAKER'S TIMING (2026-10-08): the first fish appears two to three seconds after the lure lands - none sooner, none later - and moves toward the lure one to two seconds after it appears; every shadow holds where it came for that long, and its patience begins when it moves", TheGamemakersTiming);
        failures += Check("a lure left lying still bores the fish away - no bite, the bait kept", StillBores);
        failures += Check("a lure kept moving spooks the fish - no bite, the bait kept", MovingSpooks);
        failures += Check("short twitches bring every tier to the lure, and the one that bites takes the bait", TwitchesBite);
        failures += Check("E before a bite winds the line in, the bait still on it", EarlyReel);
        failures += Check("up the tiers the fight wants faster pressing and lasts longer, and a giant is hardest of all", FightUpTheTiers);
        failures += Check("pressing faster than the fish lands it; pressing slower loses it", FightPlayed);
        failures += Check("the catch flies from the water into the outstretched hand, goes up overhead, and into the pocket", CatchPlacement);
        failures += Check("the catch clip is cut on the scene's own beats: the turn, both arms up, the hand behind the back", CatchClip);
        failures += Check("no rod pose outlives the fishing: wound in by Escape or anything else, the arms are the sword's again", RodLetGo);
        failures += Check("creatures notice an angler only from a third of their usual range, and everyone else as ever", QuietAngler);
        failures += Check("the journal's fishing: any catch earns Catch a Fish, and only a shark, whale or octopus Catch a Really Big Fish", FishingAchievements);
        failures += Check("a catch is COMMON at level one, RARE at two, LEGENDARY at three - said on its card - and sells as the Gamemaker priced it", RarityAndPrice);
        failures += Check("the pole and the three baits are in the library and on the Portal's rail, and EQUIP puts the pole on the bar", PortalTackle);
        failures += Check("R picks the next bait in the bag; the best is used when none is picked", BaitChoice);
        failures += Check("SoundSmith makes every fishing sound, and content/sfx ships exactly what it makes", Sounds);
        failures += Check("the game wires the prompt, E, the keys, the mouse, the wheel, the clicks, the camera and the tick", Wired);
        Console.WriteLine(failures == 0 ? "All fishing checks passed." : $"{failures} fishing check(s) FAILED.");
        return failures;
    }

    /// <summary>
    /// A check that throws counts as one failure and is reported by the exception's type and
    /// message, so one broken check never stops the ones after it.
    /// </summary>
    private static int Check(string what, Func<bool> check)
    {
        bool passed;
        try { passed = check(); }
        catch (Exception exception)
        {
            Console.WriteLine($"  FAIL  {what} - threw {exception.GetType().Name}: {exception.Message}");
            return 1;
        }
        Console.WriteLine((passed ? "  pass  " : "  FAIL  ") + what);
        return passed ? 0 : 1;
    }

    /// <summary>
    /// Always returns false, so a check can print why it failed and fail in one step, as in "return
    /// Say(...)" or "cond || Say(...)".
    /// </summary>
    private static bool Say(string why)
    {
        Console.WriteLine("    " + why);
        return false;
    }

    /// <summary>A metres figure in voxels, at the world's own scale.</summary>
    private static float V(float metres) => WorldScale.ToVoxels(metres);

    // --- the fish ---

    private static bool BeachAndDeep()
    {
        if (FishBook.Beach.Count != 5)
            return Say($"the beach holds {FishBook.Beach.Count}");
        if (FishBook.DeepSea.Count != 8)
            return Say($"the deep sea holds {FishBook.DeepSea.Count}");
        foreach (FishSpecies fish in FishBook.Beach)
            if (!FishBook.DeepSea.Contains(fish))
                return Say("the deep sea lacks the beach's " + fish.Name);
        // The beach's five, by id.
        foreach (string id in new[] { "crab", "sea_snail", "clam", "lobster", "starfish" })
            if (FishBook.Beach.All(f => f.Id != id))
                return Say("the beach has no " + id);
        string[] own = FishBook.DeepSea.Except(FishBook.Beach).Select(f => f.Id).OrderBy(s => s).ToArray();
        if (!own.SequenceEqual(["octopus", "shark", "whale"]))
            return Say("the deep sea's own are " + string.Join(", ", own));
        if (FishBook.Crab.Tier != 0 || FishBook.Snail.Tier != 0)
            return Say("crab or snail is not the bottom tier");
        if (FishBook.Lobster.Tier != 1 || FishBook.Starfish.Tier != 1)
            return Say("lobster or starfish is not the middle tier");
        if (FishBook.Beach.Any(f => f.Tier == 2))
            return Say("the beach has a top-tier catch");
        if (new[] { FishBook.Shark, FishBook.Octopus, FishBook.Whale }.Any(f => f.Tier != 2))
            return Say("a deep-sea giant is not the top tier");
        return true;
    }

    private static bool RiversByBiome()
    {
        HashSet<string> unique = [];
        foreach (Biome biome in Enum.GetValues<Biome>())
        {
            IReadOnlyList<FishSpecies> table = FishBook.TableFor(FishWater.Fresh, biome);
            if (table.Count != 5)
                return Say($"{biome}'s rivers hold {table.Count}");
            foreach (FishSpecies whole in new[] { FishBook.Cod, FishBook.Bass, FishBook.Catfish, FishBook.Walleye })
                if (!table.Contains(whole))
                    return Say($"{biome}'s rivers lack {whole.Name}");
            FishSpecies top = table.Single(f => f.Tier == 2);
            if (top.Home != FishBook.FreshHome(biome))
                return Say($"{biome}'s top fish {top.Name} is not its own");
        }
        // The four fish every river holds sit in the two lower tiers.
        if (FishBook.Cod.Tier != 0 || FishBook.Bass.Tier != 0 || FishBook.Catfish.Tier != 1 || FishBook.Walleye.Tier != 1)
            return Say("cod and bass are not the bottom, or catfish and walleye not the middle");
        // One fish of its own for every land biome.
        foreach (Biome biome in FishBook.FreshBiomes)
            if (!unique.Add(FishBook.UniqueTo(biome).Id))
                return Say($"{biome} shares its unique fish");
        int land = Enum.GetValues<Biome>().Count(b => b is not Biome.Ocean and not Biome.Beach);
        if (unique.Count != land)
            return Say($"{unique.Count} unique river fish for {land} land biomes");
        List<FishSpecies> skeletons = FishBook.All.Where(f => f.Skeleton).ToList();
        if (skeletons.Count != 1 || skeletons[0].Home is null)
            return Say($"{skeletons.Count} skeleton fish, or not a river's own");
        return true;
    }

    private static bool BiggerUpTheTiers()
    {
        foreach (FishWater water in new[] { FishWater.Beach, FishWater.DeepSea, FishWater.Fresh })
            foreach (Biome biome in water == FishWater.Fresh ? (IEnumerable<Biome>)FishBook.FreshBiomes : [Biome.Ocean])
            {
                IReadOnlyList<FishSpecies> table = FishBook.TableFor(water, biome);
                for (int tier = 1; tier <= 2; tier++)
                {
                    if (!table.Any(f => f.Tier == tier)) continue;
                    float smallest = table.Where(f => f.Tier == tier).Min(f => f.Length);
                    float biggestBelow = table.Where(f => f.Tier < tier).Max(f => f.Length);
                    if (smallest <= biggestBelow)
                        return Say($"{water} {biome}: tier {tier}'s smallest ({smallest} m) is not bigger than {biggestBelow} m below it");
                }
            }
        foreach (FishSpecies giant in new[] { FishBook.Shark, FishBook.Octopus, FishBook.Whale })
        {
            // Half the player's height in voxels stands for a person in metres; each giant must be
            // half again as long.
            if (giant.Length < 1.5f * (Player.Height / 2f))
                return Say($"the {giant.Name} is {giant.Length} m - a person is {Player.Height / 2f}");
            if (!giant.Giant) return Say("the " + giant.Name + " is not a giant");
        }
        // The whale must be at least 90% of five people long.
        if (FishBook.Whale.Length < 5f * (Player.Height / 2f) * 0.9f)
            return Say("the whale is not the joke it should be");
        return true;
    }

    private static bool BetterBait()
    {
        foreach (FishWater water in new[] { FishWater.Beach, FishWater.DeepSea, FishWater.Fresh })
        {
            // The odds first: each table sums to one, and bad bait weights the small
            // fish, good bait the big ones.
            float[] Expected(BaitQuality bait)
            {
                float[] odds = FishBook.TierOdds(water, Biome.Forest, bait, 99);
                if (MathF.Abs(odds.Sum() - 1f) > 0.0001f)
                    throw new InvalidOperationException($"{water} odds sum to {odds.Sum()}");
                return odds;
            }
            float[] poor = Expected(BaitQuality.Poor), medium = Expected(BaitQuality.Medium), high = Expected(BaitQuality.High);
            // The beach has no top tier, so its best reachable tier is the middle one.
            int top = water == FishWater.Beach ? 1 : 2; // the tier the bait can reach
            // Then over the dice, with each quality's own.
            float Measured(BaitQuality bait)
            {
                // A fixed seed makes each quality's 6000 rolls the same every run, so the measured
                // shares are repeatable.
                Random random = new(1234);
                int won = 0;
                for (int i = 0; i < 6000; i++)
                {
                    FishSpecies fish = FishBook.Pick(water, Biome.Forest, bait, 99, random);
                    if (water == FishWater.Beach && fish.Tier == 2)
                        throw new InvalidOperationException("the beach gave a giant");
                    if (fish.Tier == top) won++;
                }
                return won / 6000f;
            }
            if (!(poor[top] < medium[top]) || !(medium[top] < high[top]))
                return Say($"{water}: the top tier's odds {poor[top]:0.00}/{medium[top]:0.00}/{high[top]:0.00}");
            if (!(poor[0] > medium[0]) || !(medium[0] > high[0]))
                return Say($"{water}: the humble tier's odds do not fall with better bait");
            float bad = Measured(BaitQuality.Poor), middling = Measured(BaitQuality.Medium), good = Measured(BaitQuality.High);
            if (!(bad < middling) || !(middling < good))
                return Say($"{water}: top-tier catches measured {bad:0.000}/{middling:0.000}/{good:0.000}");
            // The 6000 high-bait rolls must match the stated odds to within three points.
            if (MathF.Abs(good - high[top]) > 0.03f)
                return Say($"{water}: high bait measured {good:0.000} against odds {high[top]:0.000}");
        }
        return true;
    }

    private static bool EveryCatchDrawn()
    {
        foreach (FishSpecies fish in FishBook.All)
        {
            IReadOnlyList<(int X, int Y, int Z, BlockType Material)> cells = FishModels.Cells(fish).ToList();
            // Too few cells to be a drawing of a fish at all.
            if (cells.Count < 40) return Say($"the {fish.Name} is {cells.Count} cells");
            // Every cell must lie inside a 32-block cube on each axis.
            if (cells.Any(c => c.X is < 0 or >= 32 || c.Y is < 0 or >= 32 || c.Z is < 0 or >= 32))
                return Say("the " + fish.Name + " leaves its canvas");
            // Its own colours, and an eye where the plan has one.
            if (!cells.Any(c => c.Material == BlockType.MatPrimary) || !cells.Any(c => c.Material == BlockType.MatSecondary))
                return Say("the " + fish.Name + " is not in its own colours");
            // The four plans named here must draw an eye; other plans need not.
            if (fish.Plan is FishPlan.FlatFish or FishPlan.Giant or FishPlan.Octopus or FishPlan.Steak
                && !cells.Any(c => c.Material == BlockType.EyeDark))
                return Say("the " + fish.Name + " has no eye");
            // Every drawing rests on its canvas floor.
            if (cells.Min(c => c.Y) > 1) return Say($"the {fish.Name} floats {cells.Min(c => c.Y)} cells over its canvas floor");
        }
        int sharkCells = FishModels.Cells(FishBook.Shark).Count(), whaleCells = FishModels.Cells(FishBook.Whale).Count();
        // Only the counts are compared, so two drawings of equal cell count would fail.
        if (sharkCells == whaleCells) return Say("the shark and the whale are the same drawing");
        return true;
    }

    private static ItemDatabase Library()
    {
        ItemDatabase database = new(Paths.Items);
        database.Load();
        return database;
    }

    private static bool MustBeCooked()
    {
        ItemDatabase database = Library();
        foreach (FishSpecies fish in FishBook.All)
        {
            ItemDefinition raw = database.Find(FishBook.RawIdFor(fish));
            if (raw?.Food is not { } rawFood) return Say("no raw " + fish.Name + " in the library");
            ItemDefinition cooked = database.Find(FishBook.CookedIdFor(fish));
            if (cooked?.Food is not { } cookedFood) return Say("no cooked " + fish.Name + " in the library");
            if (!rawFood.Raw || rawFood.Becomes != cooked.Id || rawFood.CookSeconds <= 0f || rawFood.CookSeconds > 60f)
                return Say("raw " + fish.Name + " does not cook into the cooked one in a minute or less");
            if (cookedFood.Raw) return Say("cooked " + fish.Name + " is raw");

            Player player = new() { Position = Vector3.Zero };
            // The player is hurt first, so a refused raw fish cannot be read as a full player.
            player.ApplyDamage(50f, Vector3.Zero);
            if (player.Eat(raw) != Meal.StillRaw) return Say("raw " + fish.Name + " was not refused as raw");
            if (!Oven.CanCook(raw, player.Attributes.Cooking)) return Say("the oven will not take a raw " + fish.Name);
        }
        return true;
    }

    /// <summary>A cooked fish heals at the bite, then nothing.</summary>
    private static bool HealsAtOnce()
    {
        // A clone is eaten so the library's own definition is not consumed.
        ItemDefinition cooked = Library().Find(FishBook.CookedIdFor(FishBook.Catfish)).Clone();
        Player player = new() { Position = Vector3.Zero };
        player.ApplyDamage(60f, Vector3.Zero);
        float after = player.Health;
        if (player.Eat(cooked) != Meal.Eaten) return Say("the cooked catfish was not eaten");
        float healed = player.Health - after;
        if (MathF.Abs(healed - FishBook.HealsFor(FishBook.Catfish)) > 0.01f)
            return Say($"healed {healed:0.0} at the bite, wanted {FishBook.HealsFor(FishBook.Catfish)}");
        if (player.IsDigesting) return Say("a fish left a digestion running");
        float settled = player.Health;
        // 300 ticks are five seconds; health may not climb past its after-bite level by more than
        // a hundredth.
        for (int i = 0; i < 300; i++) player.TickTimers(Tick);
        return player.Health <= settled + 0.01f || Say("the fish went on healing after the bite");
    }

    private static bool LessThanMeat()
    {
        float[] heals = new float[3], energy = new float[3];
        for (int tier = 0; tier <= 2; tier++)
        {
            float meat = Larder.HealsFor(FishBook.MeatOfTier(tier));
            foreach (FishSpecies fish in FishBook.All.Where(f => f.Tier == tier && !f.Skeleton))
            {
                if (FishBook.HealsFor(fish) <= 0f) return Say("the " + fish.Name + " heals nothing");
                if (FishBook.HealsFor(fish) >= meat) return Say($"the {fish.Name} heals {FishBook.HealsFor(fish)}, meat of its tier {meat}");
                // Each tier keeps the last fish's heal and stamina it met, so those stand for the
                // tier below.
                heals[tier] = FishBook.HealsFor(fish);
                energy[tier] = FishBook.StaminaFor(fish);
            }
        }
        // The humble tier gives no stamina, the middle a little, the top more; and the
        // heals climb with the tiers.
        if (energy[0] != 0f) return Say("the humblest fish give stamina");
        if (!(energy[1] > 0f) || !(energy[2] > energy[1])) return Say($"stamina {energy[1]} middle, {energy[2]} top");
        if (!(heals[0] < heals[1] && heals[1] < heals[2])) return Say("the heals do not climb with the tiers");

        // A humble fish has nothing to give a winded captain, who is told so; a top
        // fish gives its stamina back, up to the most and no further.
        ItemDatabase database = Library();
        Player hale = new() { Position = Vector3.Zero };
        // TireOut sets stamina to 20 through the private setter, so there is stamina to give back.
        TireOut(hale);
        float wind = hale.Stamina;
        ItemDefinition humble = database.Find(FishBook.CookedIdFor(FishBook.Bass));
        // An unhurt player with a humble fish, which gives no stamina, is turned away as full.
        if (hale.Eat(humble) != Meal.AlreadyFull) return Say("a hale captain was let eat a fish with nothing to give");
        ItemDefinition top = database.Find(FishBook.CookedIdFor(FishBook.UniqueTo(Biome.Plains)));
        if (hale.Eat(top) != Meal.Eaten) return Say("a winded captain could not eat a top fish");
        // Stamina after a top fish is the tired 20 plus its stamina, capped at the maximum.
        if (MathF.Abs(hale.Stamina - MathF.Min(hale.MaxStamina, wind + FishBook.StaminaFor(FishBook.UniqueTo(Biome.Plains)))) > 0.01f)
            return Say($"stamina {wind:0} became {hale.Stamina:0}");
        return true;
    }

    private static void TireOut(Player player) => typeof(Player).GetProperty(nameof(Player.Stamina))!.GetSetMethod(true)!.Invoke(player, [20f]);

    private static bool BonefinSkeleton()
    {
        ItemDefinition cooked = Library().Find(FishBook.CookedIdFor(FishBook.Bonefin));
        if (FishBook.UniqueTo(Biome.Hollows) != FishBook.Bonefin) return Say("the Hollows' rivers do not hold the bonefin");

        Player player = new() { Position = Vector3.Zero };
        player.ApplyDamage(40f, Vector3.Zero);
        TireOut(player);
        float health = player.Health, stamina = player.Stamina;
        if (player.Eat(cooked) != Meal.Eaten) return Say("the bonefin was not eaten");
        // Exact comparison: the bonefin must leave health and stamina untouched.
        if (player.Health != health || player.Stamina != stamina) return Say("the bonefin fed somebody");
        if (!player.IsSkeleton) return Say("no skeleton");
        (_, _, float lasts, _) = player.Statuses.FirstOrDefault(s => s.Kind == StatusKind.Skeletal);
        if (MathF.Abs(lasts - 300f) > 0.01f) return Say($"the skeleton lasts {lasts} s");

        // A hale captain can eat it too - there is nothing to give, and the skeleton
        // is not kept back for that.
        Player tired = new() { Position = Vector3.Zero };
        if (tired.Eat(cooked) != Meal.Eaten) return Say("a hale captain could not eat the bonefin");
        // 299 one-second ticks leave the skeleton one second short of its 300 s; two more carry it
        // past, so it must be gone by 301 s and no sooner than 299 s.
        for (int i = 0; i < 299; i++) player.TickTimers(1f);
        if (!player.IsSkeleton) return Say("the skeleton ended early");
        for (int i = 0; i < 2; i++) player.TickTimers(1f);
        return !player.IsSkeleton || Say("the skeleton outlasted five minutes");
    }

    private static bool SkeletonBody()
    {
        MobDatabase mobs = new(Paths.Mobs);
        mobs.Load();
        MobBlueprint? skeleton = mobs.Find("skeleton");
        if (skeleton is null) return Say("the library has no 'skeleton' creature");
        if (skeleton.IsNpc) return Say("the skeleton is a person's design, not the creature's");
        // The body moves by the creatures' own clips, and without joints it would be
        // drawn stiff.
        if (skeleton.Joints.Count == 0) return Say("the skeleton has no joints - it would be drawn stiff");
        if (skeleton.Hands.Count == 0) return Say("the skeleton has no hand to hold anything in");

        // The character state IS the creature's: standing where its captain stands,
        // facing as they face and walking as they walk.
        Player player = new() { Position = new Vector3(10f, 200f, -4f) };
        (CreatureHold.ShooterState body, Vector3 at) = SceneRenderer.SkeletonFrameOf(player, hasLegs: true, hasArms: true, grip: null);
        CharacterState captain = CharacterState.Of(player);
        // The skeleton is drawn at the player's own position to within a ten-thousandth.
        if (Vector3.Distance(at, captain.Position) > 0.0001f) return Say("the skeleton does not stand where the captain stands");
        if (MathF.Abs(body.Facing - captain.Facing) > 0.0001f || body.WalkPhase != player.WalkPhase)
            return Say("the skeleton does not face or walk as the captain");

        // A pole in the hand is no weapon, and the creature does not swing one.
        ItemDatabase database = Library();
        player.EquipDirect(database.Find("fishing_pole")!.Clone());
        (body, _) = SceneRenderer.SkeletonFrameOf(player, hasLegs: true, hasArms: true, grip: null);
        if (body.Held is not null) return Say("the skeleton holds the pole as a weapon");

        // And when the captain lands a catch, the catch clip turns the skeleton too.
        AnimationLibrary.Load(Path.Combine(Paths.ContentRoot, "animations"), new SoundBank(Paths.Sfx).Has);
        player.Animation.Start(AnimationLibrary.TryGet("fish-catch")!);
        // 1.5 s into the clip is when the turn ends, with the catch held up.
        player.Animation.Tick(1.5f, []); // the turn and the catch held up
        (CreatureHold.ShooterState posed, _) = SceneRenderer.SkeletonFrameOf(player, hasLegs: true, hasArms: true, grip: null);
        // Half round either way - the answer can be pi by either way.
        float turned = MathF.IEEERemainder(posed.Facing - player.VisualFacing, 2f * MathF.PI);
        // IEEERemainder folds the turn into minus pi to pi, where half a turn can come out as
        // either +pi or -pi, so the check takes its size only.
        if (MathF.Abs(MathF.Abs(turned) - MathF.PI) > 0.05f)
            return Say($"the skeleton turned {turned:0.00} rad with the catch, not half round");
        if (posed.ClipWeight <= 0f) return Say("the catch clip does not reach the skeleton's limbs");
        return true;
    }

    // --- the water and the cast ---

    private static Tank Basin(int top, int floor, int reach = 60, int wallAtX = int.MaxValue) =>
        new((x, y, z) =>
        {
            // The wall stands above the water line, so from wallAtX on the bank blocks the cast's
            // path.
            if (x >= wallAtX && y < top + 6) return BlockType.Stone;
            bool inside = Math.Abs(x) <= reach && Math.Abs(z) <= reach;
            if (y < floor) return BlockType.Stone;
            // Outside the basin the ground rises one block above the water line, which makes a
            // bank around the water.
            if (!inside) return y < top + 1 ? BlockType.Stone : BlockType.Air;
            // Inside the basin, water fills from the floor up to one block below top, so top -
            // floor is the water's depth in blocks.
            return y >= top ? BlockType.Air : BlockType.Water;
        });

    private static bool WhichWater()
    {
        int sea = 92;
        // A pond four blocks at its deepest, above the sea - fresh, and the plains' own.
        FishingSpot pond = FishingWaters.Classify(Basin(sea + 20, sea + 16), generator: null, 0, 0, sea + 20);
        // Basin(sea + 20, sea + 16) holds water from sea + 16 to sea + 19, so the pond is four
        // blocks deep.
        if (pond.Water != FishWater.Fresh || pond.Biome != Biome.Plains || pond.DepthVoxels != 4)
            return Say($"the pond reads {pond.Water} {pond.Biome} {pond.DepthVoxels} deep");
        // At the sea's own level, both ways: the deep sea begins about ten metres down.
        int ten = (int)MathF.Ceiling(V(10f));
        FishingSpot shallow = FishingWaters.Classify(Basin(sea, sea - ten + 3), generator: null, 0, 0, sea);
        if (shallow.Water != FishWater.Beach) return Say($"shallow sea reads {shallow.Water}");
        FishingSpot deep = FishingWaters.Classify(Basin(sea, sea - ten - 2), generator: null, 0, 0, sea);
        return deep.Water == FishWater.DeepSea || Say($"deep sea reads {deep.Water}");
    }

    private static bool CastLands()
    {
        int sea = 92;
        Tank world = Basin(sea + 20, sea + 10);
        // On the bank, looking out over the water: the crosshair ray crosses the
        // waterline metres out, and the lure lands where the ray does.
        Vector3 eyes = new(-V(8f), sea + 20 + 1, 0f);
        Vector3 origin = eyes + new Vector3(-V(3f), V(2.5f), 0f);
        Vector3 onTheCross = new(eyes.X + V(6f), sea + 20, 0f);
        FishingSpot? hit = FishingWaters.CastTarget(world, null, origin, onTheCross - origin, eyes, classify: true);
        if (hit is not { } spot) return Say("no cast onto open water");
        if (spot.Water != FishWater.Fresh || spot.Top != sea + 20)
            return Say($"it landed in {spot.Water} at {spot.Top}");
        // Halving turns voxels into metres here, and the range 3 to 13 m allows a hundredth of
        // slack at each end.
        float distance = new Vector2(spot.Surface.X - eyes.X, spot.Surface.Z - eyes.Z).Length() / 2f;
        if (distance is < 2.99f or > 13.01f) return Say($"it landed {distance:0.0} m out");

        // A bank square between the caster and the lure: nothing goes through the land.
        FishingSpot? blocked = FishingWaters.CastTarget(
            Basin(sea + 20, sea + 10, wallAtX: (int)(eyes.X + V(2f))), null, origin, onTheCross - origin, eyes, classify: true);
        if (blocked is not null) return Say("a cast went through a bank");

        // And it stops at the cast's reach whatever the look, if the caster looks out.
        FishingSpot? far = FishingWaters.CastTarget(world, null, origin, new(1f, 0.02f, 0f), eyes, classify: true);
        if (far is not { } reached) return Say("no cast to the horizon");
        float toTheHorizon = (reached.Surface.X - eyes.X) / 2f;
        return MathF.Abs(toTheHorizon - 13f) <= 0.6f || Say($"the long cast went {toTheHorizon:0.0} m");
    }

    /// <summary>The sea checks against the world as it really is: a full cast from the
    /// shore lands in the beach's water, and enough of the open sea is the deep
    /// sea's.</summary>
    private static bool RealCoast()
    {
        TerrainGenerator world = new(4242);
        int sea = 92;
        // The sea kind is asked for with the depth under sea level, which is sea level less the
        // ground height at that column.
        FishWater KindAt(int x, int z) => FishingWaters.SeaKind(sea - world.GetHeight(x, z), world, x, z);

        float reach = V(13f);
        int casts = 0, onTheBeach = 0;
        (int X, int Z)[] directions = [(1, 0), (-1, 0), (0, 1), (0, -1)];
        for (int z = -900; z <= 1800; z += 30)
            for (int x = -1200; x <= 900; x += 30)
            {
                // Only dry columns are shores to cast from; a water column is skipped.
                if (world.GetHeight(x, z) < sea) continue;
                foreach ((int dirX, int dirZ) in directions)
                {
                    // The shore faces the first way that is open water four blocks out,
                    // and a full cast that way lands out there.
                    if (world.GetHeight(x + dirX * 4, z + dirZ * 4) >= sea || world.IsRiver(x + dirX * 4, z + dirZ * 4)) continue;
                    int lx = x + (int)(dirX * reach), lz = z + (int)(dirZ * reach);
                    // If a full cast's reach lands on land or a river, this shore is given up on
                    // and no other way is tried.
                    if (world.GetHeight(lx, lz) >= sea || world.IsRiver(lx, lz)) break;
                    casts++;
                    if (KindAt(lx, lz) == FishWater.Beach) onTheBeach++;
                    // Only one cast is counted for each shore, along the first open way.
                    break;
                }
            }
        int openSea = 0, deeps = 0;
        // A 1200-block grid over 48000 blocks each way samples the open sea far wider than the
        // shore scan does.
        for (int z = -24000; z <= 24000; z += 1200)
            for (int x = -24000; x <= 24000; x += 1200)
            {
                if (world.GetHeight(x, z) >= sea || world.IsRiver(x, z)) continue;
                openSea++;
                if (KindAt(x, z) == FishWater.DeepSea) deeps++;
            }
        float beachFraction = casts == 0 ? 0f : (float)onTheBeach / casts;
        float deepFraction = openSea == 0 ? 0f : (float)deeps / openSea;
        Console.WriteLine($"    {casts} casts from the sand: {beachFraction:P0} land in the beach's water; {deepFraction:P0} of {openSea} sea columns are the deep sea's");
        // Under twenty casts the fraction would say too little, so the check fails rather than
        // judging.
        if (casts < 20) return Say("too few stretches of shore round the ocean site to judge");
        if (beachFraction < 0.85f) return Say("a cast from the sand too often lands in the deep sea");
        return deepFraction >= 0.20f || Say("too little of the sea is the deep sea's - the giants could hardly be fished");
    }

    // --- the line ---

    private static readonly string[] FishingSounds =
    [
        "line_cast", "lure_plop", "lure_nibble", "fish_strike", "reel_click_1", "reel_click_2",
        "line_snap", "fish_landed", "catch_chime",
    ];

    /// <summary>A fishing line cast into a fresh pond by the captain's side, the fish
    /// that comes always the one named, the bait as given.</summary>
    private static FishingLine Pond(FishSpecies fish, int seed = 11, BaitQuality bait = BaitQuality.Medium)
    {
        Vector3 captain = new(0f, 200f, 0f);
        FishingSpot spot = new(captain, 200, FishWater.Fresh, Biome.Plains, 12, true);
        Vector3 cast = captain - new Vector3(V(8f), 0f, 0f);
        return new(cast + new Vector3(0f, V(2f), 0f), cast, spot, bait, new Random(seed), (x, z) => MathF.Abs(x) < V(40f) && MathF.Abs(z) < V(40f))
        {
            Forced = fish,
        };
    }

    /// <summary>Plays the line out at the fixed step for a while, feeding the held
    /// direction from the given function of how long the shadow has been shown, and
    /// returns every event raised on the way.</summary>
    private static List<FishingEvent> Play(FishingLine line, float seconds, Func<float, FishingLine, Vector2> pull)
    {
        List<FishingEvent> events = [];
        float shows = -1f;
        for (float t = 0f; t < seconds && line.Now is FishingLine.Stage.Flying or FishingLine.Stage.Waiting; t += Tick)
        {
            // The shadow's shown time restarts at zero when a new non-leaving shadow appears and
            // drops to -1 when none is shown or it is leaving, so the pull function only ever sees
            // time since the current fish came.
            shows = line.Shadow is { Leaving: false } ? shows < 0f ? 0f : shows + Tick : -1f;
            // With no fish shown the lure is held still, so the pull function only steers while
            // there is a fish to steer at.
            line.Tick(Tick, shows < 0f ? Vector2.Zero : pull(shows, line), 0);
            events.AddRange(line.Events);
        }
        return events;
    }

    /// <summary>Twitches, one short tap and then stillness, each way in turn: the fish
    /// takes notice, comes, and bites - for every tier of fish.</summary>
    private static Vector2 Taps(float since, FishingLine line) =>
        since % 1.4f > 0.15f ? Vector2.Zero : new((int)(since / 1.4f) % 2 == 0 ? 1.2f : -1.2f, 0f);

    private static bool TheGamemakersTiming()
    {
        // The gamemaker's own numbers, played out in the water: the first shadow comes
        // two to three seconds after the lure lands, and moves toward it one to two
        // seconds after it appears; every later shadow holds where it came for that
        // long too, and a fish's patience is counted from when it moves.
        float firstAppearMin = float.MaxValue, firstAppearMax = 0f, firstMoveMin = float.MaxValue, firstMoveMax = 0f;
        float waitMin = float.MaxValue, waitMax = 0f, patienceMin = float.MaxValue, patienceMax = 0f;
        float sharkMin = float.MaxValue, sharkMax = 0f;
        int firsts = 0, waited = 0;
        for (int seed = 1; seed <= 300; seed++)
        {
            FishingLine line = Pond(FishBook.Cod, seed);
            float lands = -1f, appears = -1f, moves = -1f, goes = -1f;
            Vector2 held = Vector2.Zero;
            int shadows = 0;
            for (float t = 0f; t < 120f && line.Now is FishingLine.Stage.Flying or FishingLine.Stage.Waiting; t += Tick)
            {
                line.Tick(Tick, Vector2.Zero, 0);
                if (line.Events.Contains(FishingEvent.Plop)) lands = t;
                // Only the first shadow of each line is timed from the plop; later shadows are
                // timed from their own appearing only.
                if (line.Events.Contains(FishingEvent.FishAppeared)) { appears = t; moves = -1f; held = line.Shadow!.Position; shadows++; if (shadows == 1) { firsts++; firstAppearMin = MathF.Min(firstAppearMin, appears - lands); firstAppearMax = MathF.Max(firstAppearMax, appears - lands); } }
                // A shadow counts as moving on the first tick its position leaves where it
                // appeared while it is not leaving.
                if (appears >= 0f && moves < 0f && line.Shadow is { Leaving: false } shade && shade.Position != held)
                {
                    moves = t;
                    if (shadows == 1) { firstMoveMin = MathF.Min(firstMoveMin, moves - appears); firstMoveMax = MathF.Max(firstMoveMax, moves - appears); }
                    else { waitMin = MathF.Min(waitMin, moves - appears); waitMax = MathF.Max(waitMax, moves - appears); waited++; }
                }
                // Setting moves to -2 stops the same shadow's boredom from being counted twice,
                // and a fish that never moved adds no patience.
                if (line.Events.Contains(FishingEvent.Bored) && moves >= 0f) { goes = t - moves; patienceMin = MathF.Min(patienceMin, goes); patienceMax = MathF.Max(patienceMax, goes); moves = -2f; }
                // While a shadow holds, it neither moves nor takes the lure.
                if (line.Holding && (line.Now == FishingLine.Stage.Fighting || line.Shadow!.Position != held))
                    return Say("    a shadow moved, or took the lure, while it was holding");
            }
            // And a shark's patience, counted the same way.
            FishingLine still = Pond(FishBook.Shark, seed);
            float shark = -1f;
            Vector2 stood = Vector2.Zero;
            bool came = false;
            for (float t = 0f; t < 40f && still.Now is FishingLine.Stage.Flying or FishingLine.Stage.Waiting; t += Tick)
            {
                still.Tick(Tick, Vector2.Zero, 0);
                if (still.Events.Contains(FishingEvent.FishAppeared)) { stood = still.Shadow!.Position; came = true; }
                if (came && shark < 0f && still.Shadow is { Leaving: false } shown && shown.Position != stood) shark = t;
                if (still.Events.Contains(FishingEvent.Bored) && shark >= 0f) { sharkMin = MathF.Min(sharkMin, t - shark); sharkMax = MathF.Max(sharkMax, t - shark); break; }
            }
        }
        Console.WriteLine($"    {firsts} first shadows: appeared {firstAppearMin:0.00} to {firstAppearMax:0.00} s after the plop, moved {firstMoveMin:0.00} to {firstMoveMax:0.00} s after appearing; {waited} later shadows held {waitMin:0.00} to {waitMax:0.00} s; " +
            $"a cod was bored {patienceMin:0.00} to {patienceMax:0.00} s after it began to move, a shark {sharkMin:0.00} to {sharkMax:0.00}");
        // Three hundred seeds should give nearly that many first shadows and plenty of later ones;
        // fewer shows the fish stopped coming.
        if (firsts < 250 || waited < 100) return Say($"    only {firsts} first and {waited} later shadows came in two minutes of waiting");

        // Two ticks of slack either side of a range.
        const float slack = 2f * Tick;
        if (firstAppearMin < 2f || firstAppearMax > 3f + slack) return Say("    the first shadow came outside two to three seconds after the lure landed");
        // The wait must reach within 0.15 s of both ends, so a fixed delay inside the range still
        // fails.
        if (firstAppearMin > 2f + 0.15f || firstAppearMax < 2f + 1f - 0.15f) return Say("    the first wait is not spread over two to three seconds: it is always about the same");
        if (firstMoveMin < 1f || firstMoveMax > 2f + slack) return Say("    the first shadow moved outside one to two seconds after it appeared");
        if (firstMoveMin > 1f + 0.15f || firstMoveMax < 1f + 1f - 0.15f) return Say("    the hold is not spread over one to two seconds");
        if (waitMin < 1f || waitMax > 2f + slack) return Say("    a later shadow moved outside one to two seconds after it appeared");
        // The lower bound is 3.6 s less the slack, so patience spent during the hold would start
        // early and fail here.
        if (patienceMin < 3.6f - slack || patienceMax > 5f + slack)
            return Say("    a cod's patience was spent in the hold, or ran past its range");
        // A shark's patience starts at the move too, and runs out sooner.
        if (sharkMin < 2.6f - slack || sharkMax > 3.6f + slack) return Say("    a shark's patience was spent in the hold, or ran past its range");
        return true;
    }

    private static bool StillBores()
    {
        foreach (FishSpecies fish in new[] { FishBook.Cod, FishBook.Catfish, FishBook.Shark })
        {
            FishingLine line = Pond(fish);
            List<FishingEvent> events = Play(line, 30f, (_, _) => Vector2.Zero);
            if (events.Contains(FishingEvent.Strike)) return Say("a " + fish.Name + " bit a lure that never moved");
            if (!events.Contains(FishingEvent.FishAppeared)) return Say("no " + fish.Name + " ever came");
            if (!events.Contains(FishingEvent.Bored)) return Say("the " + fish.Name + " never gave up on a still lure");
            if (line.BaitTaken) return Say("the bait went with no bite");
        }
        return true;
    }

    private static bool MovingSpooks()
    {
        foreach (FishSpecies fish in new[] { FishBook.Cod, FishBook.Catfish, FishBook.Shark })
        {
            FishingLine line = Pond(fish);
            // The direction flips every 2.5 s and never rests, unlike Taps, so the fish sees a
            // lure always moving.
            List<FishingEvent> events = Play(line, 30f, (since, _) => new((int)(since / 2.5f) % 2 == 0 ? 1.2f : -1.2f, 0f));
            if (events.Contains(FishingEvent.Strike)) return Say("a " + fish.Name + " bit a lure dragged about");
            if (!events.Contains(FishingEvent.Spooked)) return Say("the " + fish.Name + " was never spooked");
            if (line.BaitTaken) return Say("the bait went with no bite");
        }
        return true;
    }

    private static bool TwitchesBite()
    {
        foreach (FishSpecies fish in new[] { FishBook.Crab, FishBook.Lobster, FishBook.Cod, FishBook.Walleye, FishBook.UniqueTo(Biome.Forest), FishBook.Shark, FishBook.Whale })
        {
            FishingLine line = Pond(fish);
            List<FishingEvent> events = Play(line, 60f, Taps);
            if (!events.Contains(FishingEvent.Strike))
            {
                string saw = string.Join(",", events.Where(e => e != FishingEvent.None).Distinct());
                return Say($"no {fish.Name} bit to twitches in a minute (saw {saw})");
            }
            if (line.Now != FishingLine.Stage.Fighting || line.Hooked != fish) return Say("the " + fish.Name + " bit but the fight did not begin");
            if (!line.BaitTaken) return Say("the bite left the bait");
            // A fight opens with its fill at 0.3.
            if (MathF.Abs(line.Fill - 0.3f) > 0.0001f) return Say($"the fight opened at {line.Fill}");
        }
        return true;
    }

    private static bool EarlyReel()
    {
        FishingLine line = Pond(FishBook.Bass);
        int frames = 0;
        while (frames++ < 480 && line.Shadow is null) line.Tick(Tick, Vector2.Zero, 0);
        if (line.Shadow is null) return Say("no fish came");
        // A press of 1 while the fish is still only a shadow winds the line in; during a fight the
        // same press would count toward landing.
        line.Tick(Tick, Vector2.Zero, 1);
        if (line.Now != FishingLine.Stage.Over || !line.Events.Contains(FishingEvent.ReeledIn))
            return Say("E did not wind the line in");
        if (line.BaitTaken) return Say("winding in spent the bait");
        // The shadow must be leaving once the line is in, not gone or still holding.
        return line.Shadow is { Leaving: true } || Say("the fish stayed for a lure that had gone");
    }

    // --- the fight ---

    private static bool FightUpTheTiers()
    {
        FishSpecies[] order = [FishBook.Cod, FishBook.Catfish, FishBook.UniqueTo(Biome.Plains), FishBook.Whale];
        // Up the tiers each fish wants faster pressing just to hold, and takes longer
        // to land at the same pace and at its own pace plus two.
        FishBook.Fight[] fights = [.. order.Select(FishBook.FightOf)];
        for (int i = 1; i < fights.Length; i++)
        {
            if (fights[i].HoldingPace <= fights[i - 1].HoldingPace)
                return Say($"the {order[i].Name} wants {fights[i].HoldingPace:0.0} presses a second, the {order[i - 1].Name} {fights[i - 1].HoldingPace:0.0}");
            // The giant's holding pace plus 1.5 is fast enough to land every fish in the row, so
            // all are timed at one pace.
            float fastest = fights[^1].HoldingPace + 1.5f;
            if (fights[i].SecondsAt(fastest) <= fights[i - 1].SecondsAt(fastest))
                return Say($"at {fastest:0.0}/s the {order[i].Name} is no longer a fight");
            if (fights[i].SecondsAt(fights[i].HoldingPace + 2f) <= fights[i - 1].SecondsAt(fights[i - 1].HoldingPace + 2f))
                return Say($"the {order[i].Name}'s fight is no longer than the {order[i - 1].Name}'s");
        }
        foreach (FishSpecies giant in new[] { FishBook.Shark, FishBook.Octopus, FishBook.Whale })
            if (FishBook.FightOf(giant) != fights[^1]) return Say("the " + giant.Name + " does not fight as a giant");
        // Even a giant must be holdable at 6.5 presses a second or fewer.
        return fights[^1].HoldingPace <= 6.5f || Say($"a giant wants {fights[^1].HoldingPace:0.0} presses a second just to hold");
    }

    /// <summary>Bites a shadow and fights it at a fixed pace, returning where the fight
    /// ended up and how long it went on.</summary>
    private static (FishingLine.Stage End, float Seconds) Fight(FishSpecies fish, float pressesPerSecond)
    {
        FishingLine line = Pond(fish);
        // Twitch until it bites.
        Play(line, 60f, Taps);
        if (line.Now != FishingLine.Stage.Fighting) return (line.Now, -1f);

        float owed = 0f, now = 0f;
        while (line.Now == FishingLine.Stage.Fighting && now < 60f)
        {
            // Presses owed build up by rate times the tick and only whole presses are sent, the
            // fraction carried over; at 5 presses a second that is one press about every twelfth
            // tick.
            owed += pressesPerSecond * Tick;
            int whole = (int)owed;
            owed -= whole;
            line.Tick(Tick, Vector2.Zero, whole);
            now += Tick;
        }
        // A fight that never reaches a bite comes back with -1 seconds, which no landing can
        // match.
        return (line.Now, now);
    }

    private static bool FightPlayed()
    {
        float longerThanBefore = 0f;
        foreach (FishSpecies fish in new[] { FishBook.Cod, FishBook.Catfish, FishBook.UniqueTo(Biome.Plains), FishBook.Whale })
        {
            FishBook.Fight fight = FishBook.FightOf(fish);

            // Faster than it lands ...
            (FishingLine.Stage end, float seconds) = Fight(fish, fight.HoldingPace + 2f);
            if (end != FishingLine.Stage.Landed) return Say($"pressing {fight.HoldingPace + 2f:0.0}/s did not land the {fish.Name} ({end})");
            // The fish run up the tiers, so each must take longer than the last at its own holding
            // pace plus two.
            if (seconds <= longerThanBefore) return Say($"the {fish.Name} took {seconds:0.0} s, no longer than the tier below's {longerThanBefore:0.0}");
            longerThanBefore = seconds;

            // ... slower does not.
            if (Fight(fish, MathF.Max(0f, fight.HoldingPace - 1f)).End != FishingLine.Stage.Over)
                return Say($"pressing under {fight.HoldingPace:0.0}/s still landed the {fish.Name}");
        }
        return true;
    }

    // --- the catch ---

    /// <summary>Every beat of the catch's scene: where it begins, the outstretched hand,
    /// the swing round with the turn, the carry held up overhead and across, and the
    /// fish shrunk into the pocket by the end; the rod out of the hands while the fish
    /// is held, and the fish gone after the pocket.</summary>
    private static bool CatchPlacement()
    {
        float facing = 0f;
        Vector3 top = new(V(10f), V(-0.5f), 0f);
        Vector3 left = new(V(0.5f), V(1.3f), V(0.35f));
        Vector3 right = new(V(0.5f), V(1.3f), V(-0.35f));
        FishSpecies whale = FishBook.Whale;
        float whaleCells = V(whale.Length);

        FishHold.Placement begins = FishHold.InScene(0f, top, left, right, facing, whale.Length, 0.3f);
        if (Vector3.Distance(begins.Centre, top) > V(0.2f))
            return Say("the catch did not start where it bit");

        FishHold.Placement held = FishHold.InScene(0.55f, top, left, right, facing, whale.Length, 0.3f);
        // The hand's point is 38% of the whale's length in front of the left hand, and only its
        // ground position is compared.
        Vector3 hand = left + FishHold.Forward(facing) * (whaleCells * 0.38f);
        if (Vector3.Distance(held.Centre with { Y = 0 }, hand with { Y = 0 }) > V(0.3f))
            return Say("the catch did not land in the outstretched hand");

        // Past the turn the facing passed in is half a turn round, so the catch must sit behind
        // the first facing.
        FishHold.Placement round = FishHold.InScene(1.49f, top, left, right, facing + MathF.PI, whale.Length, 0.3f);
        if (Vector3.Dot(round.Centre - left, FishHold.Forward(facing)) > 0f)
            return Say("the catch did not swing round with the turn");

        // Carried up overhead: with both hands held high, the catch is over them.
        Vector3 leftHeld = new(V(0.4f), V(2.4f), V(0.3f)), rightHeld = new(leftHeld.X, leftHeld.Y, -leftHeld.Z);
        FishHold.Placement lifted = FishHold.InScene(2.35f, top, leftHeld, rightHeld, facing, whale.Length, 0.3f);
        if (lifted.Centre.Y <= leftHeld.Y) return Say("the catch is not over the hands");
        // ... and held across, the whale's side to the camera.
        if (MathF.Abs(Vector3.Dot(Vector3.Transform(Vector3.UnitX, lifted.Turn), FishHold.Right(facing))) < 0.9f)
            return Say("the catch is not held across, its side to the camera");
        // The held-up whale must be at least four times a person's length.
        if (lifted.Length < V(Player.Height / 2f) * 4f) return Say("the whale held up is not far bigger than its holder");
        // ... and at the pocket, the fish shrunk into it.
        FishHold.Placement swallowed = FishHold.InScene(4.3f, top, left, right, facing, whale.Length, 0.3f);
        // At 4.3 s, the pocket beat, the catch must have shrunk to nothing.
        if (swallowed.Length > 0.01f) return Say($"the catch is still {swallowed.Length:0.0} long in the pocket");

        CatchScene scene = new(whale, top, 1);
        scene.Tick(0.56f);
        if (scene.RodShown) return Say("the rod is still in the hands holding the fish");
        scene.Tick(4.3f);
        return !scene.FishShown || Say("the fish is still shown after the pocket");
    }

    /// <summary>The border between fishing and the world's own hands: while still
    /// fishing the rod clips play on, and once the fishing ends they are let go within
    /// half a second and the arms are the sword's again.</summary>
    private static bool RodLetGo()
    {
        AnimationLibrary.Load(Path.Combine(Paths.ContentRoot, "animations"), new SoundBank(Paths.Sfx).Has);
        foreach (string clip in Game.RodClips)
        {
            Player angler = new() { Position = new Vector3(0f, 200f, 0f) };
            angler.Animation.Start(AnimationLibrary.TryGet(clip) ?? throw new InvalidOperationException("no " + clip + " clip"));
            angler.Animation.Tick(0.3f, []); // the arms hold the rod's pose
            Game.LetGoOfTheRod(angler, true); // still fishing: nothing to say of it
            angler.Animation.Tick(Tick, []);
            if (!angler.Animation.Is(clip)) return Say(clip + " was let go while still fishing");

            // Wound in, or anything else.
            for (int less = 0; less < 30; less++) { Game.LetGoOfTheRod(angler, false); angler.Animation.Tick(Tick, []); }
            if (angler.Animation.IsPlaying) return Say(clip + " outlived the fishing by half a second");
            if (CharacterState.Of(angler).Anim.Replaces) return Say(clip + " still owns the arms - no swing would be drawn");
        }
        // And the game lets go of the rod on every tick of the fishing.
        string gameSource = File.ReadAllText(Path.Combine(SourceRoot(), "Core", "GameFishing.cs")).Replace("\r\n", "\n");
        // Whitespace in these markers is matched exactly, so re-indenting the line in
        // GameFishing.cs fails the check.
        return gameSource.Contains("        LetGoOfTheRod(_player, FishingHoldsTheAngler);", StringComparison.Ordinal) || Say("TickFishing does not let go of the rod every tick");
    }

    // --- rarity and price ---

    private static bool RarityAndPrice()
    {
        Rarity[] levels = [Rarity.Common, Rarity.Rare, Rarity.Legendary];
        // The buy-back price for every tier of fish, as the gamemaker had it: a catch
        // fresh in the hand, and the cooked one for a little more.
        (int Catch, int Cooked)[] prices = [(6, 10), (15, 20), (50, 75)];
        ItemDatabase database = Library();
        foreach (FishSpecies fish in FishBook.All)
            foreach (bool cooked in new[] { false, true })
            {
                ItemDefinition item = database.Find(cooked ? FishBook.CookedIdFor(fish) : FishBook.RawIdFor(fish));
                string what = (cooked ? "cooked " : "raw ") + fish.Name;
                // A fish's tier is its index into the rarity levels: 0 common, 1 rare, 2
                // legendary.
                if (item.Rarity != levels[fish.Tier]) return Say($"{what} is {item.Rarity}, level {fish.Tier + 1} is {levels[fish.Tier]}");
                // Said on the item's own card, so a captain pocketing it knows what they
                // have.
                string label = levels[fish.Tier].ToString().ToUpperInvariant();
                if (!ItemCard.Lines(item).Any(line => line.Text == label)) return Say(what + "'s card does not say " + label);
                // And a trade screen buys it back at its price.
                if (!TradeScreen.Sellable(item)) return Say(what + " cannot be sold");
                // Buy-back prices by tier are 6, 15 and 50 for a catch, and 10, 20 and 75 cooked.
                int sold = TradeScreen.BuybackOf(item), wanted = cooked ? prices[fish.Tier].Cooked : prices[fish.Tier].Catch;
                if (sold != wanted) return Say($"{what} sells for {sold}, not {wanted}");
            }
        // The giants are legendary.
        foreach (FishSpecies giant in new[] { FishBook.Shark, FishBook.Octopus, FishBook.Whale })
            if (FishBook.RarityOf(giant) != Rarity.Legendary)
                return Say("the " + giant.Name + " is not legendary");
        return true;
    }

    // --- the journal ---

    private static bool FishingAchievements()
    {
        // Both among the fishing's own, and the giants' the harder: one's first fish
        // comes on any water, but it takes a deep sea's shark, whale or octopus to
        // catch a really big fish.
        Achievement catchAll = Achievements.Find("fish.catch"), giant = Achievements.Find("fish.giant");
        if (catchAll is null || catchAll.Group != AchievementGroup.Fishing || giant is null || giant.Group != AchievementGroup.Fishing)
            return Say("the two fishing achievements are not in the journal's FISHING group");
        if (giant.Difficulty <= catchAll.Difficulty) return Say("the really big fish pays no more than any fish");
        string[] giants = [.. FishBook.All.Where(f => f.Giant).Select(f => f.Id).OrderBy(s => s)];
        if (!giants.SequenceEqual(["octopus", "shark", "whale"])) return Say("the giants are " + string.Join(", ", giants));

        // And the keeper turns both the moment a fish is caught - a golden trout one,
        // and nothing more.
        string folder = Path.Combine(Path.GetTempPath(), "belnozo_fishach_" + Guid.NewGuid().ToString("N"));
        // Each keeper loads from the folder fresh, so each catch is judged on its own.
        AchievementKeeper Keeper()
        {
            AchievementBook book = AchievementBook.In(folder);
            book.Load();
            return new AchievementKeeper(book);
        }
        try
        {
            AchievementKeeper any = Keeper();
            any.OnCaught(new Player { Position = Vector3.Zero }, FishBook.UniqueTo(Biome.Plains));
            if (!any.Has("fish.catch")) return Say("a golden trout did not earn Catch a Fish");
            if (any.Has("fish.giant")) return Say("a golden trout earned Catch a Really Big Fish");
            foreach (FishSpecies big in new[] { FishBook.Shark, FishBook.Whale, FishBook.Octopus })
            {
                AchievementKeeper keeper = Keeper();
                keeper.OnCaught(new Player { Position = Vector3.Zero }, big);
                if (!keeper.Has("fish.catch") || !keeper.Has("fish.giant")) return Say("a " + big.Name + " did not earn both");
            }
        }
        finally { if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true); }
        string game = File.ReadAllText(Path.Combine(SourceRoot(), "Core", "GameFishing.cs")).Replace("\r\n", "\n");
        return game.Contains("_achievements.OnCaught(_player, scene.Fish);", StringComparison.Ordinal)
            || Say("the catch never tells the journal");
    }

    private static bool QuietAngler()
    {
        Mob wolf = new(MobKind.Wolf, new Vector3(0f, 200f, 0f), 1, new Random(5));
        Player player = new() { Position = Vector3.Zero };

        // A wolf notices a captain at its own range, and an angler from about a third
        // of it.
        float usual = wolf.NoticeRangeFor(player);
        if (MathF.Abs(usual - MobKind.Wolf.AggroRange) > 0.0001f) return Say($"a wolf notices a captain at {usual}, not its own range {MobKind.Wolf.AggroRange}");
        player.Fishing = true;
        float quiet = wolf.NoticeRangeFor(player);
        // An angler is noticed at 35% of the wolf's aggro range.
        if (MathF.Abs(quiet - MobKind.Wolf.AggroRange * 0.35f) > 0.0001f) return Say($"a wolf notices an angler at {quiet}");
        if (quiet >= usual * 0.5f) return Say("an angler is noticed from half the usual range or more");

        string source = File.ReadAllText(Path.Combine(SourceRoot(), "Entities", "Mob.cs")).Replace("\r\n", "\n");
        // The split gives one piece more than the matches, so this asks for exactly two reads of
        // NoticeRangeFor in Mob.cs.
        if (source.Split("distance < NoticeRangeFor(player)", StringSplitOptions.None).Length - 1 != 2)
            return Say("Mob's notice and bolt do not both read NoticeRangeFor");
        // And the game tells the player when it is fishing.
        string gameSource = File.ReadAllText(Path.Combine(SourceRoot(), "Core", "GameFishing.cs")).Replace("\r\n", "\n");
        return gameSource.Contains("_player.Fishing = FishingHoldsTheAngler;", StringComparison.Ordinal)
            || Say("the fishing never tells the player it is fishing");
    }

    private static bool CatchClip()
    {
        AnimationLibrary.Load(Path.Combine(Paths.ContentRoot, "animations"), new SoundBank(Paths.Sfx).Has);
        List<string> ours = AnimationLibrary.LastErrors.Where(e => e.Contains("fish-", StringComparison.Ordinal)).ToList();
        if (ours.Count > 0) return Say(string.Join("; ", ours));
        foreach (string name in new[] { "fish-cast", "fish-wait", "fish-fight", "fish-catch" })
            if (AnimationLibrary.TryGet(name) is null) return Say("no " + name + " clip");
        if (AnimationLibrary.TryGet("fish-wait") is not { Hold: true } || AnimationLibrary.TryGet("fish-fight") is not { Hold: true })
            return Say("the waiting and fighting holds do not hold");
        AnimationClip clip = AnimationLibrary.TryGet("fish-catch")!;
        // The sampler takes a fraction of the clip, so seconds are divided by its duration.
        ChannelValues At(float seconds) => ClipSampler.Sample(clip, seconds / clip.Duration);
        if (MathF.Abs(clip.Duration - 5f) > 0.001f) return Say($"the clip is {clip.Duration} s, the scene 5");

        // The turn comes after the catch is in the hand, and is done before the arms
        // come up - so the catch is never held up before the angler faces the camera.
        if (MathF.Abs(At(0.9f)[Channel.Spin]) > 0.01f)
            return Say("the body turns before the catch is in the hand");
        if (MathF.Abs(At(1.5f)[Channel.Spin] - MathF.PI) > 0.01f)
            return Say("the body has not turned to the camera by the end of the turn");
        ChannelValues held = At(2.725f);
        // Both arm channels must read at least 2.8 while the catch is held up.
        if (held[Channel.ArmLeft] < 2.8f || held[Channel.ArmRight] < 2.8f) return Say("both arms are not up while the catch is held up");
        // ... and has not turned away again while holding it ...
        if (MathF.Abs(held[Channel.Spin] - MathF.PI) > 0.01f) return Say("the angler turned away while holding it up");
        // ... and the right hand goes behind the back for the pocket.
        if (At(4.3f)[Channel.ArmRight] > -0.5f) return Say("the right hand is not behind the back at the pocket");

        // The hand comes out for the catch before any of it.
        if (At(0.55f)[Channel.ArmRight] < 1.3f) return Say("the hand is not held out to take the catch");
        return MathF.Abs(At(5f)[Channel.Spin]) <= 0.001f || Say("the clip ends turned");
    }

    /// <summary>The pole and the three baits as the library sells them, on the Portal's
    /// own rail, and what equipping the pole does to the captain's hands.</summary>
    private static bool PortalTackle()
    {
        ItemDatabase database = Library();
        ItemDefinition pole = database.Find("fishing_pole");
        if (pole is not { Category: ItemCategory.Tool }) return Say("no fishing pole in the library");
        for (int level = 0; level < 3; level++)
        {
            ItemDefinition bait = database.Find(Tackle.BaitIds[level]);
            if (bait is not { Category: ItemCategory.Ammo, Ammo: AmmoKind.Bait }) return Say("no " + Tackle.BaitIds[level] + " in the library");
            if (bait.Name != Tackle.BaitNames[level]) return Say("the bait is called " + bait.Name);
            // Bait level 0, 1 and 2 map onto the quality enum by number.
            if (Tackle.QualityOf(bait) != (BaitQuality)level) return Say(bait.Name + " is the wrong quality");
        }
        if (!Portal.Kinds.Any(k => k.Category == ItemCategory.Tool) || !Portal.Kinds.Any(k => k.Category == ItemCategory.Food))
            return Say("the Portal's rail has no TOOLS or no FOOD");

        // EQUIP puts the pole in the captain's hand and on the bar, so it can be
        // picked again by its number.
        Player player = new() { Position = Vector3.Zero };
        ItemDefinition at = pole.Clone();
        player.EquipDirect(at);
        if (player.Equipment.MainHand != at) return Say("EQUIP did not put the pole in the hand");
        if (player.Hotbar.IndexOf(at) < 0) return Say("EQUIP did not put the pole on the bar");
        if (!Tackle.IsPole(player.Wielded)) return Say("the pole is not what the hand wields");
        // A pole, not a weapon: it gives nothing towards a blow.
        if (player.Equipment.Totals[StatKind.Reach] != player.Equipment.StatsFor(null)[StatKind.Reach])
            return Say("the pole strikes as a weapon");

        // The bait: TAKE puts the whole stack in the bag.
        ItemDefinition stack = database.Find(Tackle.BaitIds[1]).Clone();
        stack.Count = 20;
        player.EquipDirect(stack);
        return Tackle.Count(player.Inventory, BaitQuality.Medium) == 20 || Say("TAKE did not put the bait in the bag");
    }

    /// <summary>The bait used: the one picked if the bag holds it, else the best in
    /// the bag; and R goes round the baits the bag holds.</summary>
    private static bool BaitChoice()
    {
        ItemDatabase database = Library();
        Player player = new() { Position = Vector3.Zero };
        // With no bait in the bag, Choose gives null whatever is asked.
        if (Tackle.Choose(player.Inventory, null, 99) is not null) return Say("a bait was chosen from an empty bag");

        foreach (int level in new[] { 0, 2 })
        {
            ItemDefinition bait = database.Find(Tackle.BaitIds[level]).Clone();
            bait.Count = 5;
            player.Inventory.TryAdd(bait);
        }
        // The best one when none is picked, the picked one when the bag holds it.
        if (Tackle.Choose(player.Inventory, null, 99) != BaitQuality.High) return Say("the best bait was not the default");
        if (Tackle.Choose(player.Inventory, BaitQuality.Poor, 99) != BaitQuality.Poor) return Say("the bait asked for was not used");
        // Medium is not in the bag, so the best held, High, is used instead.
        if (Tackle.Choose(player.Inventory, BaitQuality.Medium, 99) != BaitQuality.High) return Say("a bait not in the bag was used");
        // R goes round the captain's own, and over the empty space in the middle.
        if (Tackle.Next(player.Inventory, BaitQuality.High) != BaitQuality.Poor) return Say("R did not go round to the poor bait");
        // From Poor, Next skips the missing Medium and comes to High.
        return Tackle.Next(player.Inventory, BaitQuality.Poor) == BaitQuality.High || Say("R did not skip the bait that is not there");
    }

    private static bool Sounds()
    {
        string folder = Path.Combine(Path.GetTempPath(), "belnozo-fishsfx-" + Guid.NewGuid().ToString("N"));
        try
        {
            // The fishing sounds come from the vehicle sound writer into a temporary folder
            // deleted afterwards.
            List<string> made = SoundSmith.WriteVehicleSounds(folder);
            foreach (string name in FishingSounds)
            {
                if (!made.Contains(name)) return Say("SoundSmith makes no " + name);
                string file = Path.Combine(Paths.Sfx, name + ".wav");
                if (!File.Exists(file)) return Say("content/sfx has no " + name + ".wav");
                byte[] drawn = File.ReadAllBytes(Path.Combine(folder, name + ".wav")), shipped = File.ReadAllBytes(file);
                // Every shipped file must match the made file byte for byte.
                if (!drawn.AsSpan().SequenceEqual(shipped)) return Say("content/sfx/" + name + ".wav is not what SoundSmith makes - run --makesounds");
            }
            return true;
        }
        finally { if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true); }
    }

    private static string SourceRoot()
    {
        DirectoryInfo? home = new(AppContext.BaseDirectory);
        while (home is not null && !File.Exists(Path.Combine(home.FullName, "Belnozo.slnx"))) home = home.Parent;
        return Path.Combine(home?.FullName ?? ".", "src", "Belnozo");
    }

    /// <summary>The fishing's parts, in the files it is wired into: the game asks for
    /// the prompt, takes what the captain presses, steps the line, moves the camera and
    /// draws the overlay; and the player's combat leaves the pole alone.</summary>
    private static bool Wired()
    {
        // Line endings are made LF so the markers with newlines match on any checkout.
        string game = File.ReadAllText(Path.Combine(SourceRoot(), "Core", "Game.cs")).Replace("\r\n", "\n");
        foreach ((string marker, string needs) in new[]
        {
            ("?? FishPrompt()", "the HUD's prompt chain asks the fishing"),
            ("else if (TryCast()) { }", "E casts with the pole over water"),
            ("else if (_vehicles.Riding is { Kind: VehicleKind.Boat } && TryCast()) { }", "E casts from a boat before it steps off"),
            ("if (_screen == Screen.None && FishingKey(key)) return;", "a line in the water takes its keys"),
            ("if (FishingHoldsTheAngler) handsOff = true;", "the legs are still while fishing"),
            ("TickFishing(dt);", "the line is ticked"),
            ("FishingViewBeforeFollow();", "the angler's look is given back for the follow"),
            ("FishingViewAfterFollow((float)deltaTime);", "the camera goes over to the lure"),
            ("FishingMouse(delta);", "the mouse works the lure"),
            ("DrawFishing(uiWidth, uiHeight);", "the overlay is drawn"),
            ("PoleInHand) CycleBait();", "R changes the bait with the pole in the hand"),
            // The pole is the fishing's, not a blow's:
            ("if (PoleInHand) break;\n                _player.AttackPressed();", "a left click with the pole in the hand does nothing"),
            ("!WorldBossGunner && !PoleInHand) _player.HoldBlock(true);", "a right click with the pole raises no guard"),
            // The wheel is the fishing's while it holds the angler.
            ("if (FishingHoldsTheAngler) return;\n\n        if (wheel.Y != 0f)", "the wheel does nothing while fishing"),
        })
            if (!game.Contains(marker, StringComparison.Ordinal)) return Say($"{needs} ({marker})");
        // And in the player's own code: the pole strikes as nothing, and the held
        // buttons do nothing with it.
        string combat = File.ReadAllText(Path.Combine(SourceRoot(), "Core", "PlayerCombat.cs")).Replace("\r\n", "\n");
        string round = File.ReadAllText(Path.Combine(SourceRoot(), "Core", "GameCombat.cs")).Replace("\r\n", "\n");
        foreach ((string marker, string needs) in new[]
        {
            ("if (pole) return;", "PlayerCombat.Attack neither swings nor punches with the pole"),
            ("!aiming && !hands.Gunner && !hands.Pole && hands.Left", "the held left button neither swings nor smashes with the pole"),
            ("!aiming && !hands.Gunner && !hands.Pole && hands.Right", "the held right button raises no guard with the pole"),
        })
            if (!combat.Contains(marker, StringComparison.Ordinal)) return Say($"{needs} ({marker})");
        return round.Contains("Pole: PoleInHand", StringComparison.Ordinal) || Say("Game does not tell PlayerCombat the pole is in the hand (GameCombat.CombatHandsNow)");
    }

    /// <summary>A voxel source for the water, as the sea checks build theirs.</summary>
    private sealed class Tank(Func<int, int, int, BlockType> at) : IVoxelSource
    {
        public BlockType GetBlock(int wx, int wy, int wz) => at(wx, wy, wz);
        public bool IsLoaded(int wx, int wy, int wz) => true;
    }
}
