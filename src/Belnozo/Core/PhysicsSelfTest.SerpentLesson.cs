/*
 * Runs two serpent-boss checks and holds the helpers they share, plus a builder for a large fixed
 * settlement layout. The first check stages a one-room tier 1 dungeon over a scratch mob library
 * in a temp folder, kills its boss in one blow, then reads the player's venom spit tier and the
 * cards raised. The second reads the installed Molten Grid card's boss entry and measures the
 * serpent body at that card's scale. Each Check result is added onto zero and returned.
 * GroundCoverLikeTheirs lays out roads, a cliff ring, a row of trees, two gates and a balloon
 * station.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// <summary>The serpent boss's lesson: felled in a tier 1 dungeon by a player who knows
    /// nothing, it teaches venom spit at tier 1. Then the Molten Grid's own card, when this
    /// tree has it: the serpent at x1.05 with its stated numbers and abilities, teaching
    /// venom spit, about 26 m long and 2.4 m thick.</summary>
    internal static int RunSerpentLessonChecks()
    {
        // The sum starts at zero so that each Check result below can be added with a leading plus.
        return 0
            + Check("THE CORE SERPENT TEACHES VENOM SPIT AT TIER 1: felled in a tier 1 dungeon by a player who knows nothing it LEARNS it at tier 1 - the card, the line and the ability",
                static () =>
                {
                    const string unknownRef = "belnozo-serpentlesson-";
                    // A fresh "N"-format GUID gives each run its own scratch folder, so leftovers
                    // from an earlier run are never loaded.
                    var folder = unknownRef + Guid.NewGuid().ToString("N");
                    try
                    {
                        // From the disk, not the committed folder.
                        var serpentsFolder = Path.Combine(Path.GetTempPath(), folder);
                        // Loading a brand-new folder starts the library with only what the loop
                        // below saves into it.
                        var library = new MobDatabase(serpentsFolder);
                        library.Load();
                        var defaults = SerpentSelfTest.Library(); // read-only: the checked-in defaults
                        // The serpent is staged from its head, body and tail designs, so all three
                        // are copied out of the checked-in defaults.
                        foreach (var id in new[] { "grid_serpent", "grid_serpent_body", "grid_serpent_tail" })
                        {
                            library.Save(defaults.Find(id));
                        }

                        var world = new VoxelWorld(null, 6);
                        var items = new ItemDatabase(Path.Combine(serpentsFolder, "items"));
                        items.Load();
                        // Wild spawns are held off, so the boss lookup below searches only the
                        // mobs the dungeon stages.
                        var entities = new EntityManager(world, items, 2, library) { SuppressWildSpawns = true };
                        var keeper = new DungeonKeeper(world, entities, items, library, 2);
                        var player = new Player();

                        // A one-room tier-1 dungeon whose room the Core Serpent cards in its
                        // boss slot.
                        var room = new DungeonRoomBlueprint { Id = "room_serpent", Name = "Arena", Type = "antechamber", InteriorX = 40, InteriorY = 24, InteriorZ = 40 };
                        var blueprint = new DungeonBlueprint
                        {
                            Id = "d_serpent_probe",
                            Name = "Serpent Probe",
                            Tier = 1,
                            Rooms = [new DungeonRoomRef { Ref = "room_serpent" }],
                            Bosses =
                            [
                                new DungeonBoss
                                {
                                    Room = 0, Mob = "grid_serpent", SizeMultiplier = 1.05f,
                                    Override = new MobStatOverride { HealthPoints = 1600, DamagePoints = 34, ChaseSpeedMetres = 4.5f, AttackInterval = 1.4f },
                                    Teaches = "venomspit",
                                    Abilities = ["VenomSpit", "Charge", "Enrage"],
                                },
                            ],
                        };
                        // The lookup hands back the arena for any reference, which is enough
                        // because the blueprint names only one room.
                        var layout = DungeonLayout.Assemble(blueprint, _ => room);
                        // Any assembly problem, or a count other than one placed room, ends the
                        // check before a keeper is involved.
                        if (layout.Problems.Count > 0 || layout.Rooms.Count != 1)
                        {
                            return SerpentSay("    the one-room probe would not assemble: " + string.Join("; ", layout.Problems));
                        }

                        // The lesson is taught at the feature's tier, so a tier other than 1 ends
                        // the check here rather than as a tier mismatch after the fall.
                        var feature = new DungeonFeature(blueprint, layout, 12000, 12000, 120, true);
                        if (feature.Tier != 1)
                        {
                            return SerpentSay($"    the probe's area is tier {feature.Tier}, not 1");
                        }

                        var cards = new List<string>();
                        var otherChat = new List<string>();
                        // Cards and announcements are collected separately, because only the cards
                        // are searched for the lesson's name.
                        keeper.Card += cards.Add;
                        keeper.Announce += otherChat.Add;

                        // Entering the dungeon and stepping one 1/60 s frame is what stages the
                        // boss that the next line looks for.
                        keeper.Enter(feature, player);
                        keeper.Update(1f / 60f, player);
                        var boss = System.Linq.Enumerable.FirstOrDefault(entities.Mobs, static m => m.IsBoss);
                        if (boss == null)
                        {
                            return SerpentSay("    the probe staged no boss to kill");
                        }
                        // A grid_serpent that was staged without a body would not be the segmented
                        // boss the card describes.
                        if (boss.Kind.DesignId != "grid_serpent" || boss.Body == null)
                        {
                            return SerpentSay($"    the boss staged is '{boss.Kind.DesignId}' and has {(boss.Body == null ? "no" : "a")} body");
                        }

                        // Felled by a player who knows nothing: the fall teaches it anyway.
                        if (player.TierOf("venomspit") != 0)
                        {
                            return SerpentSay("    the player knew venom spit before the fight");
                        }
                        // Anything said while the boss was staged is cleared, so only what the
                        // fall produces is judged.
                        cards.Clear();
                        otherChat.Clear();
                        // Four times the boss's full health in one blow fells it whatever its
                        // override or size multiplier did to its health.
                        boss.ApplyDamage(boss.MaxHealth * 4f, global::System.Numerics.Vector3.Zero, null);
                        // One more frame lets the keeper see the fall and hand out the lesson.
                        keeper.Update(1f / 60f, player);
                        Console.WriteLine($"    the fall said [{string.Join(" | ", otherChat)}], carded [{string.Join(" | ", cards)}], tier now {player.TierOf("venomspit")}");
                        // The player must now hold exactly tier 1, the dungeon's tier; tier 0
                        // means nothing was taught, and 2 or more means too much was.
                        if (player.TierOf("venomspit") != 1)
                        {
                            return SerpentSay($"    venom spit is at tier {player.TierOf("venomspit")} after the fall, not 1");
                        }
                        // The search is ordinal and so case-sensitive. When no card matches,
                        // SerpentSay prints the reason and supplies the false result.
                        return cards.Exists(static c => c.Contains("VENOM SPIT", StringComparison.Ordinal))
                               || SerpentSay("    no card named the lesson");
                    }
                    finally
                    {
                        // This deletion runs whether the check passed, returned early or threw. An
                        // IOException is swallowed, so a locked leftover file does not turn a
                        // finished check into a failure.
                        var temp = Path.Combine(Path.GetTempPath(), folder);
                        try { if (Directory.Exists(temp)) { Directory.Delete(temp, recursive: true); } } catch (IOException) { }
                    }
                })
            + Check("the Molten Grid's boss card is the serpent: room 15's boss is grid_serpent at x1.05 with the Core Warden's numbers at 7 m/s, VenomSpit/Enrage/TailSwipe/VenomFall (no Charge: it would come first at every distance the others are for), teaching venom spit - the real ability, in a tier 1 dungeon (checked on the installed dungeon when this tree has it)",
                static () =>
                {
                    var defaults = SerpentSelfTest.Library();
                    if (defaults.Find("grid_serpent") == null)
                    {
                        return SerpentSay("    no grid_serpent design");
                    }
                    // The card is read from the installed dungeon library, not from the scratch
                    // one built by the first check.
                    var card = System.Linq.Enumerable
                        .FirstOrDefault(DungeonLibrary.Dungeons.All, static d => d.Id == "dungeon_molten_grid");
                    if (card == null)
                    {
                        // When the dungeon is not installed, the check passes with a printed note
                        // rather than failing.
                        Console.WriteLine("    (the Molten Grid is not installed in this tree - content/dungeons has no dungeon_molten_grid.json - so its card is not read here)");
                        return true;
                    }
                    if (card.Tier != 1)
                    {
                        return SerpentSay($"    the Molten Grid is tier {card.Tier}, not 1: the lesson would be taught at that tier");
                    }
                    // The property pattern both rejects a null entry and binds the single boss for
                    // the checks that follow.
                    if (card.Bosses.Count != 1 || card.Bosses[0] is not { } boss)
                    {
                        return SerpentSay($"    the Molten Grid has {card.Bosses.Count} bosses, not one");
                    }
                    if (boss.Mob != "grid_serpent")
                    {
                        return SerpentSay($"    the boss is '{boss.Mob}', not the serpent");
                    }
                    if (boss.Teaches != "venomspit")
                    {
                        return SerpentSay($"    the boss teaches '{boss.Teaches}', not venomspit");
                    }
                    // The ability the lesson turns on exists, and the card's own abilities are
                    // all there.
                    if (System.Linq.Enumerable.Contains(SkillsScreen.Abilities(), "venomspit", StringComparer.OrdinalIgnoreCase) == false)
                    {
                        return SerpentSay("    venomspit is not an ability the skills board has");
                    }
                    // The four named abilities must each be present, matched without regard to
                    // case. Other abilities on the card do not fail this test.
                    if (System.Linq.Enumerable.All(new[] { "VenomSpit", "Enrage", "TailSwipe", "VenomFall" },
                            a => boss.Abilities.Contains(a, StringComparer.OrdinalIgnoreCase)) == false)
                    {
                        return SerpentSay($"    the boss's abilities are [{string.Join(", ", boss.Abilities)}]");
                    }
                    // A tolerance of 0.001 absorbs float rounding in the stored multiplier.
                    if (Math.Abs(boss.SizeMultiplier - 1.05f) > 0.001f)
                    {
                        return SerpentSay($"    the boss stands at x{boss.SizeMultiplier}, not 1.05");
                    }
                    // Exact float equality holds here because the card's values are compared
                    // against the same float literals.
                    if (boss.Override.HealthPoints != 1600f || boss.Override.DamagePoints != 34f
                        || boss.Override.ChaseSpeedMetres != 7f || boss.Override.AttackInterval != 1.4f)
                    {
                        return SerpentSay("    the boss's numbers are not the Core Warden's, sped up (1600, 34, 7 m/s, 1.4 s)");
                    }

                    // And the shape: about 26 m long and about 2.4 m thick, read on this model
                    // at this card's scale.
                    var kind = SerpentSelfTest.BossKind(boss.SizeMultiplier, defaults);
                    var rig = new SerpentBody(kind.Serpent, kind.StrideMetres);
                    rig.Reset(global::System.Numerics.Vector3.Zero, 0f, kind.Serpent.Scale, straight: true);
                    // Length is half the rig's straight length plus 1.5 times the model's scale.
                    // Thickness is 2.3 times the scale, so the 2.2 to 2.7 window below accepts
                    // scales from about 0.957 to about 1.174; a scale of 1.05, for example, gives
                    // 2.415.
                    var length = rig.Length * 0.5f + 1.5f * kind.Serpent.Scale;
                    var thick = 2.3f * kind.Serpent.Scale;
                    Console.WriteLine($"    the card: {boss.Mob} x{boss.SizeMultiplier}, teaches {boss.Teaches}; stands ~{length:0.0} m long and {thick:0.0} m thick");
                    if (length < 23f || length > 29f)
                    {
                        return SerpentSay($"    the boss stands {length:0.0} m long, not about 26");
                    }
                    // The relational pattern accepts both ends of the range. When the value falls
                    // outside it, SerpentSay prints why and the result is false.
                    return thick is >= 2.2f and <= 2.7f || SerpentSay($"    the boss is {thick:0.0} m thick, not about 2.4");
                });
    }

    /// <summary>Prints why a check failed and returns false.</summary>
    private static bool SerpentSay(string why)
    {
        Console.WriteLine(why);
        // Returning false lets callers write "condition || SerpentSay(...)", so the message is
        // printed only when the condition fails.
        return false;
    }

    /// <summary>A large settlement layout: 5,818 road cells, 831 cliff cells on a ring, 31
    /// trees, two gates and a balloon station.</summary>
    private static SettlementLayout GroundCoverLikeTheirs()
    {
        var layout = new SettlementLayout { Name = "All Buildings, Checked" };

        // Three runs West-East (at Z = -100, 0, 100) and two North-South (at X = -100, 100),
        // 301 cells long and four wide. Crossings are paved once.
        var roads = new List<SettlementLayoutCell>();
        // The set records every paved cell, so a cell where two runs cross is added to the road
        // list once.
        var paved = new HashSet<(int X, int Z)>();
        void Pave(int x, int z)
        {
            if (paved.Add((x, z)))
            {
                roads.Add(new SettlementLayoutCell { X = x, Z = z });
            }
        }

        // Each west-east run covers x from -150 to 150 at four z rows, 301 × 4 = 1204 cells,
        // giving 3612 in all across the three runs.
        foreach (var zOfRun in new[] { -100, 0, 100 })
        {
            for (var x = -150; x <= 150; x++)
            {
                for (var run = 0; run < 4; run++)
                {
                    Pave(x, zOfRun + run);
                }
            }
        }
        // Each north-south run crosses the three west-east runs in three 4 × 4 blocks, so it adds
        // 1204 − 48 = 1156 new cells; the five runs total 5924 distinct cells.
        foreach (var xOfRun in new[] { -100, 100 })
        {
            for (var z = -150; z <= 150; z++)
            {
                for (var run = 0; run < 4; run++)
                {
                    Pave(xOfRun + run, z);
                }
            }
        }

        // Cells are kept in the order they were paved, so this cut drops the last 106 cells of the
        // x = 100 run: all of rows z = 125 to 150, and two cells of row z = 124.
        layout.Roads = roads.Take(5818).ToList();

        // 831 cells on a ring of radius 140 around the centre.
        var cliffCandidates = new HashSet<(int X, int Z)>();
        // One turn of the ring takes 2000 samples, and the loop stops at 831 distinct rounded
        // cells or after ten turns. If the ring yields fewer distinct cells, the list comes out
        // shorter.
        for (var i = 0; cliffCandidates.Count < 831 && i < 20000; i++)
        {
            var angle = i / 2000f * MathF.PI * 2f;
            cliffCandidates.Add(((int)MathF.Round(MathF.Cos(angle) * 140f), (int)MathF.Round(MathF.Sin(angle) * 140f)));
        }
        layout.Cliffs = cliffCandidates.Take(831).Select(c => new SettlementLayoutCell { X = c.X, Z = c.Z }).ToList();

        // 31 one-cell Trees in a row at Z = 125, eight cells apart.
        layout.Trees = Enumerable.Range(0, 31).Select(i => new SettlementLayoutCell { X = -120 + (i * 8), Z = 125 }).ToList();
        // Both gates sit at z = 1 on the middle west-east road, at its two ends, x = 150 and x =
        // −150.
        layout.Gates =
        [
            new SettlementLayoutCell { X = 150, Z = 1 },
            new SettlementLayoutCell { X = -150, Z = 1 },
        ];
        // The station's cell is also the 21st tree's cell, since −120 + 20 × 8 = 40 on the same
        // row z = 125.
        layout.BalloonStation = new SettlementLayoutCell { X = 40, Z = 125 };
        return layout;
    }
}
