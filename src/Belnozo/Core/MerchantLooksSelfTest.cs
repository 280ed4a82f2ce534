/*
 * Runs four self-checks on how merchants are given varied looks, and returns how many of them
 * failed. It first loads the item, mob, NPC-type and hairstyle data and builds 300 fixed village
 * coordinates that every check reuses. Each check is a lambda handed to Check, which prints pass
 * or FAIL and turns a false result or a thrown exception into a count of 1. Say prints the reason
 * and returns false, so a check can fail and return in one statement. A floor message means the
 * data was too thin for the check to prove anything, and that counts as a failure too.
 */
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

public static class MerchantLooksSelfTest
{
    public static int Run()
    {
        int failures = 0;
        var items = new ItemDatabase(Paths.Items, true); items.Load();
        var mobs = new MobDatabase(Paths.Mobs); mobs.Load();
        var types = new NpcTypeDatabase(Paths.NpcTypes);
        // If the NPC-type directory is missing, Load is skipped, and the floor lines in the checks
        // below catch the empty library.
        if (Directory.Exists(Paths.NpcTypes)) types.Load();
        Hairstyles.Load(Paths.Hairstyles);
        // Any type whose merchant kind is anything but None counts as a merchant for all four
        // checks.
        var merchants = types.All.Where(t => t.Merchant.Kind != MerchantKind.None).ToList();
        // The sites step by a fixed stride from (-40000, 31000). For example, i=1 gives (-37289,
        // 29093) and i=299 gives (770589, -539193), so every run tests the same widely spread
        // places.
        var sites = Enumerable.Range(0, 300).Select(i => (-40000 + i * 2711, 31000 - i * 1907)).ToList();

        failures += Check("MERCHANTS ARE PEOPLE OF THEIR OWN: across 300 villages about half the merchants are women, " +
            "every woman wears a woman's 3D style off the shelf and no hat, every man either the trade's hat or a man's style, " +
            "the looks are many and the same village and trade always give the same one", () =>
        {
            if (merchants.Count == 0) return Say("    FLOOR: no merchant types in the library");
            if (Hairstyles.All.Count == 0) return Say("    FLOOR: no hairstyles on the shelf");
            // Distinct KeyOf strings are collected to count how many different looks appeared.
            var kinds = new HashSet<string>();
            int women = 0, made = 0;
            foreach (var (sx, sy) in sites)
                foreach (var t in merchants)
                {
                    var look = MerchantLooks.For((sx, sy), t.Id);
                    // For is called twice with the same site and type, and the two results must
                    // compare equal, so the look can depend on nothing but these inputs.
                    if (look != MerchantLooks.For((sx, sy), t.Id))
                        return Say($"    {t.Id} at ({sx}, {sy}) came out two ways");
                    made++; kinds.Add(MerchantLooks.KeyOf("merchant", look));
                    if (look.Gender == Gender.Female)
                    {
                        women++;
                        if (look.Hat) return Say($"    a woman at ({sx}, {sy}) wears the hat over her hair");
                        if (Hairstyles.Find(look.Style) is null || MerchantLooks.IsMens(look.Style))
                            return Say($"    a woman at ({sx}, {sy}) wears '{look.Style}', not a woman's style off the shelf");
                    }
                    else
                    {
                        // Because ?: binds looser than ||, a hatted man must have an empty style.
                        // A man without a hat must have a style found on the shelf that IsMens
                        // accepts.
                        if (look.Hat ? look.Style.Length > 0 : Hairstyles.Find(look.Style) is null || !MerchantLooks.IsMens(look.Style))
                            return Say($"    a man at ({sx}, {sy}) wears hat {look.Hat} and style '{look.Style}'");
                    }
                }
            // made is above zero here, because the floor above needs at least one merchant and
            // there are 300 sites. With 600 women in 1200 merchants, share is 0.5 and passes. 400
            // in 1200 is 0.33 and fails.
            float share = (float)women / made;
            if (share < .35f || share > .65f) return Say($"    {women} of {made} merchants are women ({share:P0}) - not about half");
            // At least 60 distinct look keys are needed across all sites and trades.
            if (kinds.Count < 60) return Say($"    only {kinds.Count} different looks among {made} merchants");
            return true;
        });

        failures += Check("THE GAMEMAKER'S OWN PEOPLE STAND AS DRAWN: a merchant design with its own hairstyle or its own " +
            "name, and every trade that is not a merchant, gets no look", () =>
        {
            var m = merchants.FirstOrDefault();
            var nonMerchant = types.All.FirstOrDefault(t => t.Merchant.Kind == MerchantKind.None);
            if (m is null || nonMerchant is null) return Say("    FLOOR: the library lacks a merchant or a trade that is not one");
            // Varies must be true both with no design and with a bare NPC design that sets neither
            // a hairstyle nor a name.
            if (!MerchantLooks.Varies(m, null) || !MerchantLooks.Varies(m, new MobBlueprint { Id = "plain", IsNpc = true }))
                return Say("    a merchant with no design, or a plain one, gets no look of their own");
            if (MerchantLooks.Varies(m, new MobBlueprint { Id = "styled", IsNpc = true, HairStyle = "hair_low_bun" }))
                return Say("    a design with its own hairstyle was given a look");
            if (MerchantLooks.Varies(m, new MobBlueprint { Id = "named", IsNpc = true, PersonName = "Hilde Stone" }))
                return Say("    a design with its own name was given a look");
            // The || short-circuits: when Varies is false the check passes, and otherwise Say
            // prints and yields false.
            return !MerchantLooks.Varies(nonMerchant, null) || Say($"    {nonMerchant.Id}, who keeps no shop, was given a merchant's look");
        });

        // One spawner serves the last two checks, so the names and bodies they compare come from
        // the same setup.
        var spawner = new VillagerSpawner(new TerrainGenerator(4242), items, mobs, types);
        failures += Check("THE SHOP KEEPS ITS NAME: a merchant made a woman by their look is named from the women's names, " +
            "but their counter keeps the name the trade always gave there - the same stock as before the looks, " +
            "the same name the online server knows them by", () =>
        {
            var counters = new MerchantCounters(items);
            int shown = 0;
            foreach (var (sx, sy) in sites.Take(60))
                foreach (var t in merchants)
                {
                    var person = spawner.PersonFor(t, (sx, sy), "Testholm", System.Numerics.Vector3.Zero, 0f);
                    var design = mobs.ForVillager(t.Id);
                    // NameFor gives the name the trade has always had at this site, and the
                    // counter must keep exactly that.
                    string trade = VillagerSpawner.NameFor(t, design, (sx, sy));
                    if (person.CounterName != trade)
                        return Say($"    {t.Id} at ({sx}, {sy}): the counter's name is '{person.CounterName}', not '{trade}' as it always was");
                    // Stand builds the same merchant without a look. Comparing stock by ids with
                    // SequenceEqual means order counts as well as content.
                    var plain = VillagerSpawner.Stand(t, design, (sx, sy), "Testholm", System.Numerics.Vector3.Zero, 0f);
                    var sameItems = counters.Goods(person).Select(i => i.Id);
                    var stock = counters.Goods(plain).Select(i => i.Id);
                    if (!sameItems.SequenceEqual(stock)) return Say($"    {t.Id} at ({sx}, {sy}): their stock changed with their look");
                    // A gender that differs from the design's, or from Male when there is no
                    // design, shows the look changed it. Only the first word of the name is
                    // checked against the women's names.
                    if (person.Gender != (design?.Gender ?? Gender.Male))
                    {
                        shown++;
                        if (!PersonNames.Hers.Contains(person.Name.Split(' ')[0]))
                            return Say($"    {person.Name} at ({sx}, {sy}) became a woman and is not named from the women's names");
                    }
                    // The name the online shop link asks under must be the counter's name, not the
                    // displayed person's name.
                    if (GameOnlineItemsRef(person) != person.CounterName)
                        return Say($"    the online counter is asked under the shown name, not the counter's");
                }
            if (shown == 0) return Say("    FLOOR: no merchant changed from man to woman in 60 villages");
            return true;
        });

        failures += Check("A LOOK IS A BODY AND A COAT: the body is built in the look's skin with the 3D style worn, " +
            "a woman has no beard, the hat is off where the hair shows, the coat's main cloth is the look's, " +
            "and everyone in one colour of one coat shares one piece", () =>
        {
            var design = mobs.ForVillager("merchant");
            if (design is null || design.Cells.Count == 0) return Say("    FLOOR: no merchant design to build looks over");
            // Coats are keyed by coat id and cloth, so the check can require one shared instance
            // per pair.
            var coats = new Dictionary<(string, ForgeMaterial), ItemDefinition>();
            int withStyle = 0;
            foreach (var (sx, sy) in sites.Take(80))
                foreach (var t in merchants)
                {
                    var person = spawner.PersonFor(t, (sx, sy), "Testholm", System.Numerics.Vector3.Zero, 0f);
                    // People whose avatar key does not parse as a merchant look are skipped.
                    if (!MerchantLooks.TryParse(person.AvatarKey, out var id, out var look))
                        continue;
                    // The parsed key must round-trip to the same look For gives, and the person's
                    // gender must match it.
                    if (look != MerchantLooks.For((sx, sy), t.Id) || person.Gender != look.Gender)
                        return Say($"    {person.AvatarKey} reads back as another look");
                    var made = MerchantLooks.Restyle(mobs.Find(id), look);
                    var cells = MobDatabase.AvatarCells(made).ToList();
                    var skin = MobDesign.BlockOf(look.Skin);
                    // Any cell still holding another skin's block fails, unless that block is the
                    // same as the look's own skin block. Item4 is the block element of each avatar
                    // cell tuple.
                    foreach (var other in new[] { MobMaterial.SkinLight, MobMaterial.SkinMid, MobMaterial.SkinDeep }.Where(m => m != look.Skin))
                        if (cells.Any(c => c.Item4 == MobDesign.BlockOf(other) && MobDesign.BlockOf(other) != skin))
                            return Say($"    {person.AvatarKey} keeps {other} skin");
                    // For a woman, hair cells below height 19 are treated as a beard.
                    if (look.Gender == Gender.Female && made.Cells.Any(c => Hairstyles.IsHair(c.Material) && c.Y < 19))
                        return Say($"    {person.AvatarKey} has a beard");
                    var body = VillagerBodies.FromCells(person.AvatarKey, cells, Hairstyles.WornBy(made));
                    if (look.Style.Length > 0)
                    {
                        withStyle++;
                        if (body.Parts[VillagerBodies.Part.Hair].Count == 0)
                            return Say($"    {person.AvatarKey} is built with no hair to wear");
                    }
                    // Without a hat in the look, the head slot must be empty so the style shows.
                    if (!look.Hat && person.Equipment.Get(EquipSlot.Head) is not null)
                        return Say($"    {person.Name} wears the hat over a {look.Style}");
                    foreach (var (_, coat) in person.Equipment.Worn.Where(w => w.Item2.ArmourForge is not null))
                    {
                        // Only coats whose id starts with villager_merchant_ are checked. When the
                        // look's cloth is not blue wool, no forge cell may still be blue wool.
                        if (coat.Id.StartsWith("villager_merchant_", StringComparison.Ordinal) && look.Cloth != ForgeMaterial.WoolBlue
                            && coat.ArmourForge!.Cells.Any(c => c.Material == ForgeMaterial.WoolBlue))
                            return Say($"    {person.Name}'s {coat.Id} is still blue under a {look.Cloth} look");
                        // A second merchant with the same coat id and cloth must wear the very
                        // same object, checked with ReferenceEquals.
                        if (coats.TryGetValue((coat.Id, look.Cloth), out var twin) && !ReferenceEquals(twin, coat))
                            return Say($"    two merchants in {look.Cloth} wear two different {coat.Id}s - one model each instead of one between them");
                        coats[(coat.Id, look.Cloth)] = coat;
                    }
                }
            if (withStyle == 0) return Say("    FLOOR: nobody wore a style");
            return true;
        });
        return failures;
    }

    private static string GameOnlineItemsRef(Villager merchant) => OnlineShopLink.Ref(merchant).Name;
    private static bool Say(string message) { Console.WriteLine(message); return false; }
    private static int Check(string name, Func<bool> test)
    {
        // An exception is printed with its type and message and counted as a failure, so one
        // broken check does not stop the ones after it.
        bool ok; try { ok = test(); } catch (Exception e) { Console.WriteLine($"    threw {e.GetType().Name}: {e.Message}"); ok = false; }
        Console.WriteLine($"  {(ok ? "pass" : "FAIL")}  {name}");
        return ok ? 0 : 1;
    }
}
