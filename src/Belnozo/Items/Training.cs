using Belnozo.Core;
using Belnozo.Rendering;
using Belnozo.World;

#nullable enable

namespace Belnozo.Items;

// BELNOZO · TEACHERS
//
// You cannot buy a skill from a bench. You bring a master money, he puts you
// on the bench, and the knowledge is in you from then on. Each master works
// one room of town: the armourer teaches armour, the blacksmith teaches
// weapons, the engineer teaches the things that move, the carpenter teaches
// furnishings and the drafter teaches plans.
public sealed record TrainingOffer(
    string Id,
    string Display,
    int Price,
    Teacher Teacher,
    BenchKind Bench
)
{
    // What sort of thing this teaches — read off the id rather than stored
    // a second time, because the id IS the record of it and a second copy
    // would exist only to agree.
    public TrainingKind Kind
    {
        get
        {
            // The order of tests matters. An id that names a gear rung counts as Gear even if it
            // would also pass the plan test, and anything matching neither falls through to Forge.
            if (GearTier.RungOf(Id) != null) return TrainingKind.Gear;
            if (HomesteadPlans.IsPlanTraining(Id)) return TrainingKind.Plan;
            return TrainingKind.Forge;
        }
    }
}

// The teaching, and the room it is taught in.
public static class Trainings
{
    public const string GarageStructure = "engineers_garage";

    /// <summary>The drafter's office: the tool of the drafter's trade,
    /// taught once for the plans, not once per plan.</summary>
    public const string DraftersOffice = "drafters_office";

    public const string DraftId = "learn_draft";
    public const int DraftPrice = 2500;

    // Every training ID is spelled in exactly one place.
    public static string For(ArmourPieceKind piece) => "craft_armour_" + piece.ToString().ToLowerInvariant();
    /// <summary>
    /// The mace and the spear produce the same id, "craft_weapon_spear", so knowing the spear
    /// lesson also permits the mace.
    /// </summary>
    public static string For(ForgeWeaponKind weapon) => "craft_weapon_" + Normalise(weapon).ToString().ToLowerInvariant();
    public static string For(VehicleKind machine) => "craft_vehicle_" + machine.ToString().ToLowerInvariant();
    public static string ForAssets(string category) => "craft_asset_" + category.ToLowerInvariant();

    // A mace is not a thing you are taught on its own: it is learned with
    // the spear, so there is no second key under which the same knowledge
    // could be bought twice.
    private static ForgeWeaponKind Normalise(ForgeWeaponKind weapon) =>
        weapon == ForgeWeaponKind.Mace ? ForgeWeaponKind.Spear : weapon;

    private static List<TrainingOffer> Build()
    {
        var offers = new List<TrainingOffer>();

        // Armour: four items — each keyed by the piece it makes.
        foreach (var (piece, label) in new[]
        {
            (ArmourPieceKind.Helmet, "Helms"),
            (ArmourPieceKind.Chest, "Chestplates"),
            (ArmourPieceKind.Legs, "Leggings"),
            (ArmourPieceKind.Boots, "Boots"),
        })
            offers.Add(new TrainingOffer(For(piece), $"Learn to Craft {label}", 500, Teacher.Armorer, BenchKind.Armour));

        // Weapons: seven offers — the mace is taught with the spear.
        foreach (var (weapon, label, price) in new[]
        {
            (ForgeWeaponKind.Sword, "Swords", 500),
            (ForgeWeaponKind.Axe, "Axes", 500),
            (ForgeWeaponKind.Shield, "Shields", 500),
            (ForgeWeaponKind.Spear, "Spears", 750),
            (ForgeWeaponKind.Bow, "Bows", 750),
            (ForgeWeaponKind.Musket, "Firearms", 1000),
            (ForgeWeaponKind.Pickaxe, "Pickaxes", 100),
        })
            offers.Add(new TrainingOffer(For(weapon), $"Learn to Craft {label}", price, Teacher.Blacksmith, BenchKind.Weapon));

        // Gear by tier: one lesson per rung, taught for nothing — armour is
        // worn at the armourer's, weapons are wielded at the blacksmith's.
        foreach (var (use, tier) in GearTier.All())
        {
            // Rung lessons are free, so Teach can still refuse them for ring or occupation but
            // never for money.
            offers.Add(new TrainingOffer(
                GearTier.LearnId(use, tier),
                $"Learn to {(use == GearUse.Wear ? "Wear" : "Wield")} {Pretty(GearTier.MetalsOf(use, tier))}",
                0,
                use == GearUse.Wear ? Teacher.Armorer : Teacher.Blacksmith,
                use == GearUse.Wear ? BenchKind.Armour : BenchKind.Weapon));
        }

        // Vehicles: one offer per machine, at the engineer's.
        foreach (var (machine, label, price) in new[]
        {
            (VehicleKind.Car, "Motorcars", 1500),
            (VehicleKind.Balloon, "Balloons", 1750),
            (VehicleKind.Plane, "Biplanes", 2000),
            (VehicleKind.Boat, "Boats", 1200),
        })
            offers.Add(new TrainingOffer(For(machine), $"Learn to Craft {label}", price, Teacher.Engineer, BenchKind.Vehicle));

        // Assets: one offer per prefab category.
        foreach (var category in AssetCategories)
            offers.Add(new TrainingOffer(ForAssets(category), $"Learn to Craft {Pretty(category)}", 250, Teacher.Carpenter, BenchKind.Carpenter));

        // The plans model: learn to draft once, then buy each plan.
        offers.Add(new TrainingOffer(DraftId, "Learn to Draft", DraftPrice, Teacher.Drafter, BenchKind.Drafting));
        // Each plan is bought at the office on its own. Learning to draft is a separate offer on
        // the Drafting bench.
        foreach (var l in HomesteadPlans.Catalogue)
            offers.Add(new TrainingOffer(l.Id, l.Display, l.Price, Teacher.Drafter, BenchKind.Office));
        return offers;
    }

    /// <summary>
    /// Only the first letter is upper-cased and the rest lowered, so "CHAIRS" becomes "Chairs" and
    /// "" stays "".
    /// </summary>
    private static string Pretty(string category) =>
        category.Length == 0 ? category : char.ToUpperInvariant(category[0]) + category[1..].ToLowerInvariant();

    /// <summary>
    /// Lookup ignores case, so "CRAFT_ARMOUR_BOOTS" finds the boots lesson.
    /// </summary>
    public static TrainingOffer? Find(string id) =>
        All.FirstOrDefault(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Unknown or blank ids map to Teacher.Nobody. TaughtBy then returns only offers whose teacher
    /// is Nobody, and Build creates none of those.
    /// </summary>
    public static Teacher TeacherOf(string npcTypeId) =>
        npcTypeId.Trim().ToLowerInvariant() switch
        {
            "armorer" => Teacher.Armorer,
            "blacksmith" => Teacher.Blacksmith,
            "engineer" => Teacher.Engineer,
            "carpenter" => Teacher.Carpenter,
            "drafter" => Teacher.Drafter,
            _ => Teacher.Nobody,
        };

    // Where a lesson is taught. A vehicle is taught where the ring sells it,
    // a rung of gear from its own ring on, and a weapon where its pattern is
    // in the ring's stock. Shields are taught everywhere, and so is anything
    // in a ring that names no patterns.
    public static bool TaughtIn(TrainingOffer offer, int tier)
    {
        // Vehicles are decided first and only by what the ring sells, so the pattern test below
        // never sees them. A vehicle id that maps to no machine is never taught.
        if (offer.Bench == BenchKind.Vehicle)
        {
            var machine = MachineOf(offer);
            return machine != null && RingGear.VehicleSold(machine.Value, tier);
        }
        // Rung lessons also sit on the Weapon bench, so they must be caught here, before the
        // weapon-pattern test. A rung is taught in its own ring and every ring with a higher
        // number.
        if (GearTier.RungOf(offer.Id) is (_, var ring))
            return ring <= tier;
        if (offer.Bench == BenchKind.Weapon && WeaponOf(offer) is ForgeWeaponKind weapon)
        {
            if (weapon == ForgeWeaponKind.Shield) return true;
            var spec = WorldRings.SpecForTier(tier);
            // If no spec exists for this tier, or the spec lists no patterns, every weapon is
            // taught.
            if (spec == null || spec.Archetypes.Count == 0) return true;
            var archetype = ForgeKinds.ToArchetype(weapon).ToString();
            // Patterns are matched by archetype name, ignoring case, so two weapons that share an
            // archetype are taught in the same rings.
            return spec.Archetypes.Any(a => string.Equals(a, archetype, StringComparison.OrdinalIgnoreCase));
        }
        return true;
    }

    // One master, one bench.
    public static IEnumerable<TrainingOffer> TaughtBy(string npcTypeId)
    {
        var teacher = TeacherOf(npcTypeId);
        return All.Where(o => o.Teacher == teacher);
    }

    // What a master will teach you, given the ring you are standing in.
    public static IEnumerable<TrainingOffer> OfferedBy(string npcTypeId, int tier) =>
        TaughtBy(npcTypeId).Where(o => TaughtIn(o, tier));

    /// The refusal a master gives for a lesson that is not taught in this ring.
    public static string CannotTeach(TrainingOffer offer) =>
        $"I AM NOT EDUCATED ENOUGH TO TEACH YOU TO {Skill(offer)}. THAT IS {WhereTaught(offer)}.";

    // The skill, as a patron hears it: a plan is reported by what it builds,
    // anything else by its display without the "Learn to" lead-in.
    public static string Skill(TrainingOffer offer)
    {
        if (offer.Kind == TrainingKind.Plan)
        {
            var t = offer.Display.ToUpperInvariant();
            // An empty display still gets "BUILD A ". Only the first letter decides between "A"
            // and "AN", so a word like "UNIT" reads "BUILD AN UNIT".
            return ("AEIOU".Contains(t.Length > 0 ? t[0] : ' ') ? "BUILD AN " : "BUILD A ") + t;
        }
        // The "Learn to " prefix is matched ignoring case but cut by length. "learn to Craft
        // Boots" therefore becomes "CRAFT BOOTS".
        return (offer.Display.StartsWith("Learn to ", StringComparison.OrdinalIgnoreCase)
            ? offer.Display["Learn to ".Length..]
            : offer.Display).ToUpperInvariant();
    }

    public static string WhereTaught(TrainingOffer offer)
    {
        // A rung lesson is taught from its ring.
        if (GearTier.RungOf(offer.Id) is (_, var ring))
            return $"TAUGHT FROM RING {ring}";
        // Everything that is not a rung gets the same vague answer, with no ring number.
        return "TAUGHT FURTHER OUT";
    }

    /// <summary>
    /// The checks run before TrySpend, so a refused lesson never costs money. A free lesson (price
    /// 0) still goes through TrySpend.
    /// </summary>
    public static Lesson Teach(Player player, TrainingOffer offer, int tier)
    {
        // One occupation at a time.
        if (player.FightHolds)
            return Lesson.FightIsOn;
        // Lessons already known are refused before price or place, so a player is never charged
        // twice for one id.
        if (player.KnowsTraining(offer.Id))
            return Lesson.AlreadyKnown;
        if (!TaughtIn(offer, tier))
            return Lesson.NotHere;
        if (!player.TrySpend(offer.Price))
            return Lesson.ShortOfCoin;
        player.Learn(offer.Id);
        return Lesson.Learned;
    }

    public static ForgeWeaponKind? WeaponOf(TrainingOffer offer)
    {
        // Ids are compared exactly, by case, here, while Find ignores case. Because of the mace
        // rule, the spear id is matched by both Spear and Mace, and whichever comes first in the
        // enum is returned.
        foreach (var weapon in Enum.GetValues<ForgeWeaponKind>())
            if (For(weapon) == offer.Id)
                return weapon;
        return null;
    }

    public static VehicleKind? MachineOf(TrainingOffer offer)
    {
        foreach (var machine in Enum.GetValues<VehicleKind>())
            if (For(machine) == offer.Id)
                return machine;
        return null;
    }

    // A gated bench opens once any one of its lessons is known.
    public static bool BenchOpen(BenchKind bench, IReadOnlySet<string> known) =>
        !Gated(bench) || All.Any(o => o.Bench == bench && known.Contains(o.Id));

    public static bool BenchOpen(BenchKind bench, Player player) =>
        player.UnlockedAll || BenchOpen(bench, player.Trained);

    public static bool Gated(BenchKind bench) =>
        bench is BenchKind.Armour or BenchKind.Weapon or BenchKind.Vehicle or BenchKind.Carpenter or BenchKind.Drafting;

    // Names a lesson the player has not learned.
    public static string Untrained(ArmourPieceKind piece) =>
        Untrained(Find(For(piece))?.Display);

    public static string Untrained(ForgeWeaponKind weapon) =>
        Untrained(Find(For(weapon))?.Display);

    // An id with no lesson behind it still gets the plain refusal.
    private static string Untrained(string? display) =>
        string.IsNullOrEmpty(display) ? "YOU HAVE NOT BEEN TAUGHT TO MAKE THAT" : "YOU HAVE NOT BEEN TAUGHT THIS - " + display.ToUpperInvariant();

    // Outside a bench session, or for a player with everything unlocked,
    // anything may be made.
    public static bool MayMake(string trainingId)
    {
        // With no active session, or an active session with no player, every check passes.
        if (!BenchSession.Active) return true;
        var player = BenchSession.Player;
        return player is null || player.UnlockedAll || player.KnowsTraining(trainingId);
    }

    public static bool MayMake(ArmourPieceKind piece) => MayMake(For(piece));
    public static bool MayMake(ForgeWeaponKind weapon) => MayMake(For(weapon));
    public static bool MayMake(VehicleKind machine) => MayMake(For(machine));
    public static bool MayMakeAssets(string category) => MayMake(ForAssets(category));

    /// <summary>
    /// Any bench not named above, including Carpenter, gets the carpenter's message.
    /// </summary>
    public static string ShutMessage(BenchKind bench) =>
        bench == BenchKind.Armour ? "SPEAK WITH AN ARMORER TO PURCHASE ARMOUR TRAINING" :
        bench == BenchKind.Weapon ? "SPEAK WITH A BLACKSMITH TO PURCHASE WEAPON TRAINING" :
        bench == BenchKind.Vehicle ? "SPEAK WITH AN ENGINEER TO PURCHASE VEHICLE TRAINING" :
        bench == BenchKind.Drafting ? "SPEAK WITH A DRAFTER TO LEARN TO DRAFT" :
        "SPEAK WITH A CARPENTER TO PURCHASE FURNISHING TRAINING";

    // The prefab categories a carpenter teaches, less ALL, NODES, SPECIALS
    // and CHESTS. Declared before All, which is built from it.
    public static readonly string[] AssetCategories = Belnozo.Core.AssetCatalogue.Categories
        .Where(c => c != "ALL" && c != "NODES" && c != "SPECIALS" && c != "CHESTS")
        .ToArray();

    /// <summary>
    /// Static fields initialise in textual order, so this must stay below AssetCategories: Build
    /// reads that array, and moved above it Build would run while the array is still null.
    /// </summary>
    public static readonly IReadOnlyList<TrainingOffer> All = Build();
}
