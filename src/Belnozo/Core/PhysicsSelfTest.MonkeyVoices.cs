/*
 * Checks that each bough monkey's sounds are shipped, match what SoundSmith makes, and are the
 * ones played when it is struck, killed or shrieks, while other creatures keep their old sounds.
 * The sound bank and mob library are loaded once at the top and shared by all four checks. Each
 * check is a lambda handed to Check, and its result is added to a running count. The third check
 * swaps the global Sfx hooks for a recorder and restores them in a finally block, so later checks
 * see the real hooks again.
 */
using System.Numerics;
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    public static int RunMonkeyVoiceChecks()
    {
        int failed = 0;

        var bank = new SoundBank(Paths.Sfx);
        var library = new MobDatabase(Paths.Mobs);
        // Load must run before any Find below, or every design lookup would miss.
        library.Load();

        // For each id the counts must match exactly, not just be at least the number shown: for
        // monkey_howler that means 3 plain cries, 2 monkey_howler_big, 3 monkey_howler_hurt and 2
        // monkey_howler_die, all in SoundGroup.Grunts.
        failed += Check("every bough monkey cries with a voice of its own - its id - and the bank holds its cries, its big cry, its hurt cries and its death cries, all on the COMBAT GRUNTS dial", () =>
        {
            foreach (string id in BoughTroop)
            {
                var design = library.Find(id);
                if (design == null) return NotSo($"no design {id} in content/mobs");
                if (design.Voice != id) return NotSo($"{id}'s Voice is '{design.Voice}', not its own id");
                foreach (var (name, need) in new (string, int)[]
                         { (id, 3), (id + "_big", 2), (id + "_hurt", 3), (id + "_die", 2) })
                {
                    int have = bank.Variants(name).Count;
                    if (have != need) return NotSo($"{id}: the bank holds {have} of '{name}', not {need}");
                    if (SoundGroups.Of(name) != SoundGroup.Grunts) return NotSo($"'{name}' is not on the COMBAT GRUNTS dial");
                }
                // The big cry is read through a MobKind built from the design, so the check covers
                // the path the game uses rather than the raw blueprint.
                var kind = MobKind.FromBlueprint(design);
                if (EntityManager.BigVoiceOf(kind) != id + "_big")
                    return NotSo($"{id}'s big cry is not {id}_big");
            }
            // The troop's look sounds must be in the bank as well, on the same dial.
            foreach (string look in new[] { "monkey_chestbeat", "monkey_king_roar" })
                if (!bank.Has(look) || SoundGroups.Of(look) != SoundGroup.Grunts)
                    return NotSo($"'{look}' is not in the bank, or not on the COMBAT GRUNTS dial");
            // Informational only: the printed counts do not affect the result.
            Console.WriteLine($"    {BoughTroop.Length} monkeys, {bank.Names.Count(n => n.StartsWith("monkey_", StringComparison.Ordinal))} named sounds, {Directory.GetFiles(Paths.Sfx, "monkey_*.wav").Length} files");
            return true;
        });

        failed += Check("content/sfx ships the troop's sounds exactly as SoundSmith makes them - every one made is shipped, and no monkey file is an orphan", () =>
        {
            // The "N" Guid format gives 32 hex digits with no hyphens, so each run writes into its
            // own fresh directory.
            var dir = Path.Combine(Path.GetTempPath(), "belnozo_monkeyvoices_" + Guid.NewGuid().ToString("N"));
            try
            {
                // SoundSmith names its files as the banks know them: only the monkey ones are compared here.
                var made = SoundSmith.WriteVehicleSounds(dir).Where(n => n.StartsWith("monkey_", StringComparison.Ordinal)).ToList();
                var fromMade = new SoundBank(dir);

                var shipped = Directory.GetFiles(Paths.Sfx, "monkey_*.wav")
                    .Select(Path.GetFileNameWithoutExtension).ToList();
                // The total of 104 is pinned so that adding or dropping a monkey sound makes this
                // fail until the number is updated here.
                if (made.Count != 104) return NotSo($"SoundSmith makes {made.Count} monkey sounds, not 104");
                // The two set differences catch both directions: sounds generated but missing from
                // content/sfx, and monkey files no generator produces. Only the first four names
                // are listed.
                if (made.Except(shipped).Any())
                    return NotSo("made but not shipped in content/sfx: " + string.Join(", ", made.Except(shipped).Take(4)) + " - run --makesounds");
                if (shipped.Except(made).Any())
                    return NotSo("shipped but not made (orphans): " + string.Join(", ", shipped.Except(made).Take(4)));

                // Sample for sample: not present and the right length is not the sounds being right.
                var fromShip = new SoundBank(Paths.Sfx);
                foreach (string name in made)
                {
                    // Both banks group variants under a base name, so each clip is found by its
                    // base name first and then by its exact full name.
                    string baseName = SoundBank.BaseName(name);
                    var a = fromMade.Variants(baseName).FirstOrDefault(c => c.Name == name);
                    var b = fromShip.Variants(baseName).FirstOrDefault(c => c.Name == name);
                    if (a == null || b == null)
                        return NotSo(name + " is not in " + (a == null ? "what SoundSmith makes" : "content/sfx"));
                    // A length mismatch becomes float.MaxValue so it always fails. DefaultIfEmpty
                    // lets two empty clips compare as 0 instead of Max throwing.
                    float worst = a.Samples.Length == b.Samples.Length
                        ? a.Samples.Zip(b.Samples, (x, y) => MathF.Abs(x - y)).DefaultIfEmpty(0f).Max()
                        : float.MaxValue;
                    // Any single sample differing by more than 0.001 fails the clip, for example
                    // 0.5 against 0.5015.
                    if (worst > 0.001f)
                        return NotSo($"content/sfx/{name}.wav is not what SoundSmith makes now - run --makesounds");
                    if (b.Samples.Max(MathF.Abs) > 0.95f)
                        return NotSo($"{name} peaks past 0.95");
                }
                return true;
            }
            finally
            {
                // An IOException during cleanup is swallowed, so a locked temp file cannot turn
                // the check's result into a thrown exception.
                try { if (Directory.Exists(dir)) Directory.Delete(dir, true); } catch (IOException) { }
            }
        });

        // A monkey struck or killed must be heard with its own hurt and death cries, not another creature's.
        failed += Check("a monkey is heard as itself - struck, killed and shrieking - and every other creature as it always was", () =>
        {
            // heard records every sound name played while it is installed as Sfx.Override.
            var heard = new PlayedNames();
            var realSink = Sfx.Override; var realBank = Sfx.HasOverride;
            // HasOverride is pointed at the shared bank, so cry selection sees exactly the sounds
            // loaded above.
            Sfx.Override = heard; Sfx.HasOverride = bank.Has;
            try
            {
                // The rule, off a real design: the species carries its cries, everything else its old ones.
                var howler = MobKind.FromBlueprint(library.Find("monkey_howler")!);
                var king = MobKind.FromBlueprint(library.Find("monkey_king")!);
                var foreman = MobKind.FromBlueprint(library.Find("foreman")!);
                // Hurt and Death are expected to follow whatever bank check is installed when they
                // are read. The same howler object is read again after the check is removed.
                if (howler.Hurt != "monkey_howler_hurt" || howler.Death != "monkey_howler_die")
                    return NotSo($"the howler is hurt as '{howler.Hurt}' and dies as '{howler.Death}'");
                if (king.Hurt != "monkey_king_hurt" || king.Death != "monkey_king_die")
                    return NotSo($"the king is hurt as '{king.Hurt}' and dies as '{king.Death}'");
                // A creature with no voice of its own is expected to use the shared mob_hurt and
                // no death cry at all (null).
                if (foreman.Hurt != "mob_hurt" || foreman.Death != null)
                    return NotSo($"the foreman is hurt as '{foreman.Hurt}' and dies as '{foreman.Death}'");
                if (MobKind.Wolf.Hurt != "mob_hurt" || MobKind.Wolf.Death != null)
                    return NotSo($"the wolf is hurt as '{MobKind.Wolf.Hurt}' and dies as '{MobKind.Wolf.Death}'");

                // And a bank that does not hold the voice falls back to the creature's old cries.
                Sfx.HasOverride = null;
                // With HasOverride null the howler must fall back to mob_hurt and a null death
                // cry.
                if (howler.Hurt != "mob_hurt" || howler.Death != null)
                    return NotSo($"with no bank the howler is hurt as '{howler.Hurt}' and dies as '{howler.Death}'");
                // The bank check is put back before any swing, or the struck howler would fall
                // back to mob_hurt.
                Sfx.HasOverride = bank.Has;

                // The floor: the player armed with a sword, the mob in front of it reached and struck.
                var front = new System.Numerics.Vector3(1, 0, 0);
                var (_, entities, _) = AchievementRig();
                var player = new Player { Position = new Vector3(200, 64, 200) };
                player.Equipment.Equip(ItemDefinition.NewWeapon(Archetype.Sword));
                // The mob stands 1.5 world units along +X, converted to voxels. The fixed seed 5
                // keeps its random rolls the same on every run.
                var mob = new Mob(howler, player.Position + front * WorldScale.ToVoxels(1.5f), 1, new Random(5));
                entities.AddMobForChecks(mob);
                SwingThrough(entities, player, front);
                // FLOOR failures mean the rig did not produce the hit being tested, as opposed to
                // a wrong sound.
                if (!mob.IsAlive || mob.Health >= mob.MaxHealth)
                    return NotSo($"FLOOR: the swing did not land and leave the howler standing (health {mob.Health:0.0}/{mob.MaxHealth:0.0})");
                if (!heard.Names.Contains("monkey_howler_hurt") || heard.Names.Contains("mob_hurt"))
                    return NotSo("a howler struck was heard as: " + string.Join(", ", heard.Names));

                // Names are cleared and a fresh rig is built, so the first scenario's mob and
                // sounds cannot leak into the kill scenario.
                heard.Names.Clear();
                (_, entities, _) = AchievementRig();
                player = new Player { Position = new Vector3(200, 64, 200) };
                player.Equipment.Equip(ItemDefinition.NewWeapon(Archetype.Sword));
                var doomed = OnLastLegs(entities, howler, player.Position + front * WorldScale.ToVoxels(1.5f));
                SwingThrough(entities, player, front);
                if (doomed.IsAlive) return NotSo("FLOOR: the swing did not kill the howler");
                // A killing blow must be heard as the death cry alone, with no hurt cry from the
                // same swing.
                if (!heard.Names.Contains("monkey_howler_die") || heard.Names.Contains("monkey_howler_hurt"))
                    return NotSo("a howler killed was heard as: " + string.Join(", ", heard.Names));

                // And a wolf killed is heard with no death cry and nothing of a monkey's.
                heard.Names.Clear();
                (_, entities, _) = AchievementRig();
                player = new Player { Position = new Vector3(200, 64, 200) };
                player.Equipment.Equip(ItemDefinition.NewWeapon(Archetype.Sword));
                var wolf = OnLastLegs(entities, MobKind.Wolf, player.Position + front * WorldScale.ToVoxels(1.5f));
                SwingThrough(entities, player, front);
                if (wolf.IsAlive) return NotSo("FLOOR: the swing did not kill the wolf");
                // Any name containing _die or starting with monkey_ fails the wolf, because it has
                // no death cry and no monkey voice.
                if (heard.Names.Any(n => n.Contains("_die", StringComparison.Ordinal) || n.StartsWith("monkey_", StringComparison.Ordinal)))
                    return NotSo("a wolf killed was heard as: " + string.Join(", ", heard.Names));

                Console.WriteLine("    struck: monkey_howler_hurt; killed: monkey_howler_die");
                return true;
            }
            finally { Sfx.Override = realSink; Sfx.HasOverride = realBank; }
        });

        // A monkey's shriek is its own big cry - the howler's and the king's - while a wolf's stays the brute's roar.
        failed += Check("a shriek is the monkey's own - the howler's and the king's big cry, a wolf's still the brute's roar", () =>
        {
            var howler = MobKind.FromBlueprint(library.Find("monkey_howler")!);
            var king = MobKind.FromBlueprint(library.Find("monkey_king")!);
            // The animations are loaded with the bank, the way the game loads them.
            Animation.AnimationLibrary.Load(Path.Combine(Paths.ContentRoot, "animations"), bank.Has);

            // ShriekSounds returns the played names as one comma-separated string, so the Contains
            // checks below are substring matches.
            string monkey = ShriekSounds(howler);
            string wolf = ShriekSounds(MobKind.Wolf);
            string kingsCry = ShriekSounds(king);
            if (!monkey.Contains("monkey_howler_big") || monkey.Contains("brute_roar"))
                return NotSo("a howler's shriek was heard as: " + monkey);
            if (!wolf.Contains("brute_roar"))
                return NotSo("a wolf's shriek was heard as: " + wolf);
            if (!kingsCry.Contains("monkey_king_big") || kingsCry.Contains("brute_roar"))
                return NotSo("a king's shriek was heard as: " + kingsCry);
            // Picks out the first name containing "big" and the wolf's brute_roar for the log line
            // only.
            Console.WriteLine($"    shriek: {monkey.Split(',').FirstOrDefault(n => n.Contains("big", StringComparison.Ordinal))} (a wolf's, {wolf.Split(',').FirstOrDefault(n => n == "brute_roar")})");
            return true;
        });

        // The sum of the four Check results.
        return failed;
    }
}
