/*
 * Checks the forge's length readout and dual-wield sentence, first as row data from
 * ForgeScreen.ReadoutRows and then as text drawn by a real ForgeScreen that a renderer reads back.
 * Each check adds a message to one failure list rather than stopping, and Report turns that list
 * into the test's result. The dial sweep changes the global CombatTuning configuration, so the
 * test first checks that both dials start at 20%, keeps the starting configuration and puts it
 * back in a finally block. The spear, bow and musket check runs after that, so it sees the
 * restored dials.
 */
using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>
/// The forge's length readout and the dual-wield rule beside it.
///
/// B13. The forge's length row counts a sword's blade against 22 rows
/// and an axe end to end against 24. Beside it, a sentence says whether
/// the weapon pairs for dual wield or how near it comes. This test reads
/// the rows, opens the screen and reads what it draws, moves the dials
/// and puts them back, and checks that a spear, a bow and a musket grow
/// no rows of the rule.
/// </summary>
public static partial class PairDragSelfTest
{
    /// <summary>B13: the length row, the rule sentence and the drawn
    /// screen, with the dials at 20% and moved.</summary>
    private static bool B13ForgeSaysTheRule()
    {
        // Every failed check appends a message here and the test runs on, so one run reports every
        // broken case at once.
        List<string> fail = [];
        // Built once while the dials are at 0.20, so "0.#" turns 20 into "20%"; the hammer checks
        // below reuse it before any dial moves.
        var pct = $"{DualPairs.DaggerBladeFraction * 100f:0.#}%"; // "20%"
        // (description, design, is a sword, the count the length row
        // must say, the rule sentence, its tone)
        var cases = new (string What, ForgeDesign D, bool Sword, int End, string? Rule, ForgeScreen.RuleTone Tone)[]
        {
            ("the Gamemaker's wooden dagger (rows 0-9, a 4-row blade)",
                MicroBladeFixture.SwordDesign(4, ForgeMaterial.Wood), true, 4, "DAGGER - PAIRS FOR DUAL WIELD", ForgeScreen.RuleTone.Pairs),
            ("a sword with a 1-row blade",
                MicroBladeFixture.SwordDesign(1, ForgeMaterial.Wood), true, 1, "DAGGER - PAIRS FOR DUAL WIELD", ForgeScreen.RuleTone.Pairs),
            ("a sword with a 5-row blade",
                MicroBladeFixture.SwordDesign(5, ForgeMaterial.Iron), true, 5, "DAGGER AT A 4-ROW BLADE OR LESS - THIS IS 5", ForgeScreen.RuleTone.Near),
            ("a sword with a 6-row blade",
                MicroBladeFixture.SwordDesign(6, ForgeMaterial.Iron), true, 6, "DAGGER AT A 4-ROW BLADE OR LESS - THIS IS 6", ForgeScreen.RuleTone.Near),
            ("a sword with an 8-row blade",
                MicroBladeFixture.SwordDesign(8, ForgeMaterial.Iron), true, 8, "DAGGER AT A 4-ROW BLADE OR LESS - THIS IS 8", ForgeScreen.RuleTone.Near),
            ("a sword with a 9-row blade (40% of the zone)",
                MicroBladeFixture.SwordDesign(9, ForgeMaterial.Iron), true, 9, null, ForgeScreen.RuleTone.None),
            ("a sword with a 12-row blade",
                MicroBladeFixture.SwordDesign(12, ForgeMaterial.Iron), true, 12, null, ForgeScreen.RuleTone.None),
            ("a sword with no blade yet (a handle)",
                MicroBladeFixture.SwordDesign(0, ForgeMaterial.Iron), true, 0, null, ForgeScreen.RuleTone.None),
            ("the micro axe, 4 rows end to end",
                MicroBladeFixture.AxeDesign(4, ForgeMaterial.Iron), false, 4, "HATCHET - PAIRS FOR DUAL WIELD", ForgeScreen.RuleTone.Pairs),
            ("an axe 5 rows end to end",
                MicroBladeFixture.AxeDesign(5, ForgeMaterial.Iron), false, 5, "HATCHET AT 4 ROWS OR LESS END TO END - THIS IS 5", ForgeScreen.RuleTone.Near),
            ("an axe 7 rows end to end",
                MicroBladeFixture.AxeDesign(7, ForgeMaterial.Iron), false, 7, "HATCHET AT 4 ROWS OR LESS END TO END - THIS IS 7", ForgeScreen.RuleTone.Near),
            ("an axe 9 rows end to end",
                MicroBladeFixture.AxeDesign(9, ForgeMaterial.Iron), false, 9, "HATCHET AT 4 ROWS OR LESS END TO END - THIS IS 9", ForgeScreen.RuleTone.Near),
            ("a short-hafted axe with a full-sized head (10 rows, 40% of the grid)",
                MicroBladeFixture.AxeDesign(10, ForgeMaterial.Iron), false, 10, null, ForgeScreen.RuleTone.None),
            ("a long-hafted axe with a small head (an 18-row haft, a 2-row head)",
                MicroBladeFixture.HaftedAxeDesign(18, 2, ForgeMaterial.Iron), false, 18, null, ForgeScreen.RuleTone.None),
            ("a normal axe (a 12-row haft, a 6-row head)",
                MicroBladeFixture.HaftedAxeDesign(12, 6, ForgeMaterial.Iron), false, 12, null, ForgeScreen.RuleTone.None),
        };
        // This pass reads only the row data; no screen or renderer is made.
        foreach (var (what, d, sword, end, rule, tone) in cases)
        {
            // The design under test is the only input, so the rows depend on the design and the
            // current dials.
            var rows = ForgeScreen.ReadoutRows(d);
            string weapon = sword ? "DAGGER" : "HATCHET";
            // The heading names what is measured: the blade for a sword and the whole weapon for
            // an axe.
            string top = sword ? $"BLADE - UNDER {pct} IS A {weapon}, 4 ROWS OR LESS" : $"WHOLE AXE - UNDER {pct} IS A {weapon}, 4 ROWS OR LESS";

            // The length row, and nothing else naming the line
            var length = rows.Where(r => r.Rule == ForgeScreen.RuleTone.None && r.Label.Contains("UNDER")).ToList();
            // The checks below read length[0], so a case without exactly one length row is
            // reported and skipped.
            if (length.Count != 1) { fail.Add($"{what}: the readout has {length.Count} rows naming the line, not 1: {string.Join(" | ", rows.Select(r => r.Label))}"); continue; }
            if (length[0].Label != top) fail.Add($"{what}: the length row says '{length[0].Label}', not '{top}'");
            // Value and Suffix are separate fields, so a 5-row iron sword must give Value "5" and
            // Suffix "OF 22", and an axe counts against 24.
            if (length[0].Value != $"{end}" || length[0].Suffix != $"OF {(sword ? 22 : 24)}")
                fail.Add($"{what}: the length row counts {length[0].Value} {length[0].Suffix}, not {end} OF {(sword ? 22 : 24)}");

            // A rule sentence only where the case has one
            var drawn = rows.Where(r => r.Rule != ForgeScreen.RuleTone.None).ToList();
            // A case with no sentence must draw no rule row. Otherwise there must be exactly one,
            // with both the wording and the tone matching.
            if (rule == null)
            { if (drawn.Count > 0) fail.Add($"{what}: the readout says '{drawn[0].Label}' of a weapon that is neither micro nor nearly"); }
            else if (drawn.Count != 1 || drawn[0].Label != rule || drawn[0].Rule != tone) fail.Add($"{what}: the sentence is {(drawn.Count != 0 ? $"'{drawn[0].Label}' ({drawn[0].Rule})" : "missing")}, not '{rule}' ({tone})");

            // DUAL WIELD is said only of a weapon that pairs
            List<string> lines = ForgeScreen.ReadoutLines(d);
            // The flattened lines must say DUAL WIELD exactly when the case pairs; the near
            // sentences never contain those words.
            if (lines.Any(l => l.Contains("DUAL WIELD")) != (rule != null && tone == ForgeScreen.RuleTone.Pairs)) fail.Add($"{what}: DUAL WIELD is said {lines.Count(l => l.Contains("DUAL WIELD"))} time(s): {string.Join(" | ", lines)}");

            // The words never name a head
            if (!sword && rows.Any(r => r.Label.Contains("HEAD"))) fail.Add($"{what}: the readout speaks of the axe's HEAD, which is not what is measured");

            // Every row fits the panel, in characters the font draws
            foreach (var r in rows)
            {
                // A character the font lacks is taken to share the space's glyph index, so any
                // non-space character that does is reported as not drawn.
                foreach (char c in r.Label + r.Value + r.Suffix)
                    if (BitmapFont.IndexOf(c) == BitmapFont.IndexOf(' ') && c != ' ') fail.Add($"{what}: '{r.Label}' asks the font for '{c}', which it does not draw");
                // A rule row is only its label plus 28 px. A length row adds its value at the
                // row's own scale, its suffix and 32 px of gaps.
                float width = r.Rule != ForgeScreen.RuleTone.None ? BitmapFont.Measure(r.Label, 1) + 28f : BitmapFont.Measure(r.Label, 1) + BitmapFont.Measure(r.Value, r.Scale) + BitmapFont.Measure(r.Suffix, 1) + 12f + 12f + 8f;
                // Any row wider than the readout's 424 px fails.
                if (width > 424f) fail.Add($"{what}: the row '{r.Label}' needs {width:0} px of the readout's 424");
            }
            // The panel grows a row past its seven, and must stay clear of the CRAFT button
            float grown = Math.Max(0, rows.Count - 7) * 30f;
            // The panel holds seven rows and grows 30 px for each row beyond that, so nine rows
            // add 60 px. Its bottom must stay at 888 or above, short of the CRAFT button at 896.
            if (ForgeChrome.Height + 606f + grown > 888f) fail.Add($"{what}: {rows.Count} readout rows push the discount panel to {ForgeChrome.Height + 606f + grown:0}, into the CRAFT button at 896");
        }

        // The premise: both dials are at 20%
        if (MathF.Abs(DualPairs.DaggerBladeFraction - 0.20f) > 0.000001f || MathF.Abs(DualPairs.HatchetLengthFraction - 0.20f) > 0.000001f) fail.Add($"the premise is wrong: the dials are {DualPairs.DaggerBladeFraction} and {DualPairs.HatchetLengthFraction}");

        // The forge screen opened on some of the cases, and what it draws
        foreach (var (what, d, sword, end, rule, _) in cases)
        {
            string path;
            // Only ends 0, 4, 5, 10 and 18 open a screen. That is seven cases: the handle, the
            // wooden dagger, the micro axe, both 5-row weapons, the 10-row axe and the long haft.
            switch (end)
            {
                case 0: case 4: case 5: case 10: case 18:
                    // Each screen gets its own folder, named with a fresh GUID, for its
                    // ItemDatabase.
                    path = Path.Combine(Path.GetTempPath(), "belnozo_pairdrag_rule_" + Guid.NewGuid().ToString("N"));
                    Directory.CreateDirectory(path);
                    try
                    {
                        var uiR = new UiRenderer();
                        var wRule = new Widgets(uiR);
                        // The screen draws through wRule, which draws into uiR, so reading back
                        // uiR shows the screen's text.
                        var rScreen = new ForgeScreen(wRule, new ItemDatabase(path, false));
                        // The design goes in as an item definition, the same way an existing item
                        // would be opened for editing.
                        rScreen.EditDesign(d.ToItemDefinition());
                        // Two frames are drawn, each begun with a 1920x1080 canvas and a pointer
                        // position off the screen. The readback is taken after the second frame.
                        for (int f = 0; f < 2; f++) { uiR.Begin(1920, 1080); wRule.BeginFrame(new Vector2(-1, -1)); rScreen.Draw(1920, 1080); }
                        var written = PhysicsSelfTest.ReadBack(uiR);
                        // Trimming lets drawn text be compared whole against labels and sentences.
                        var drawn = written.Select(w => w.Text.Trim()).ToList();
                        // For example, a sword with a 5-row blade expects "BLADE 5 ROWS", and an
                        // axe 10 rows end to end expects "10 ROWS END TO END"; "ROW" is singular
                        // only at 1.
                        string bracket = !sword ? $"{end} {(end == 1 ? "ROW" : "ROWS")} END TO END" : $"BLADE {end} {(end == 1 ? "ROW" : "ROWS")}";
                        var rowLabels = ForgeScreen.ReadoutRows(d).Select(r => r.Label).ToHashSet();
                        var costHeading = written.FirstOrDefault(w => w.Text.Trim() == "WHAT IT WILL COST");
                        // The last readout row is the drawn text that matches one of the design's
                        // row labels and has the greatest Y.
                        var lastRow = written.Where(w => rowLabels.Contains(w.Text.Trim())).OrderByDescending(w => w.Y).FirstOrDefault();
                        // A missing match comes back as the default element, whose Text is null.
                        // The cost heading must sit at least 20 px below the last row, which shows
                        // that the box grew with its rows.
                        if (costHeading.Text == null || lastRow.Text == null) fail.Add($"{what}: the forge screen does not draw its cost heading or its last readout row");
                        else if (costHeading.Y < lastRow.Y + 20) fail.Add($"{what}: the cost heading (y {costHeading.Y:0}) is not clear below the last readout row (y {lastRow.Y:0}) - the box did not grow with its rows");
                        if (rule != null && !drawn.Contains(rule)) fail.Add($"{what}: the forge screen does not draw '{rule}'");
                        // With no rule, neither the pairing wording nor "THIS IS " may appear
                        // anywhere on the screen.
                        if (rule == null && drawn.Any(t => t.Contains("PAIRS FOR DUAL WIELD") || t.Contains("THIS IS "))) fail.Add($"{what}: the forge screen draws a rule sentence for a weapon that has none");
                        if (end > 0 && !drawn.Contains(bracket)) fail.Add($"{what}: the forge screen does not draw its bracket's '{bracket}'");
                        // A handle has no blade, so any drawn text ending in ROW or ROWS counts as
                        // a stray bracket.
                        if (end == 0 && drawn.Any(t => t.EndsWith("ROWS") || t.EndsWith("ROW"))) fail.Add($"{what}: the forge screen draws a bracket for a blade there is not");
                    }
                    finally { try { Directory.Delete(path, true); } catch (IOException) { } }
                    // Other ends fall through the switch and open no screen.
                    break;
            }
        }

        // B15: an axe turned hammer is measured whole like the axe, and
        // its words say MALLET, never HATCHET.
        foreach (var (palmRows, rule, tone, card) in new (int, string, ForgeScreen.RuleTone, string)[]
        {
            (4, "MALLET - PAIRS FOR DUAL WIELD", ForgeScreen.RuleTone.Pairs, "MALLET"),
            (7, "MALLET AT 4 ROWS OR LESS END TO END - THIS IS 7", ForgeScreen.RuleTone.Near, "MALLET IS 4 OR LESS"),
        })
        {
            var headArchetype = MicroBladeFixture.Axe(palmRows, ForgeMaterial.Iron);
            // The archetype is changed after the axe is built, so the shape stays an axe's while
            // it is named a hammer.
            headArchetype.Archetype = global::Belnozo.Items.Archetype.Hammer;
            // The rig is disposed at the end of each loop pass.
            using var rig = new ForgeRig(headArchetype);
            var rows = ForgeScreen.ReadoutRows(rig.Design);
            string what = $"a forged hammer {palmRows} rows end to end";
            var length = rows.Where(r => r.Rule == ForgeScreen.RuleTone.None && r.Label.Contains("UNDER")).ToList();
            // A hammer is measured whole against 24, like the axe, but its words say HAMMER and
            // MALLET.
            string top = "WHOLE HAMMER - UNDER " + pct + " IS A MALLET, 4 ROWS OR LESS";
            if (length.Count != 1 || length[0].Label != top || length[0].Value != $"{palmRows}" || length[0].Suffix != "OF 24")
                fail.Add($"{what}: the length row is '{string.Join(" | ", length.Select(r => $"{r.Label} {r.Value} {r.Suffix}"))}', not '{top} {palmRows} OF 24'");
            var drawn = rows.Where(r => r.Rule != ForgeScreen.RuleTone.None).ToList();
            if (drawn.Count != 1 || drawn[0].Label != rule || drawn[0].Rule != tone) fail.Add($"{what}: the sentence is {(drawn.Count != 0 ? $"'{drawn[0].Label}' ({drawn[0].Rule})" : "missing")}, not '{rule}' ({tone})");
            var looked = rig.Draw();
            if (!looked.Contains(rule)) fail.Add($"{what}: the forge screen does not draw '{rule}'");
            // The 4-row hammer's bracket card is plain "MALLET", and the 7-row one's is "MALLET IS
            // 4 OR LESS".
            if (!looked.Contains(card)) fail.Add($"{what}: the forge screen does not draw its bracket's '{card}'");
            // Any drawn text containing HATCHET fails, whether it is the sentence, the card or
            // another row.
            if (looked.Any(s => s.Contains("HATCHET"))) fail.Add($"{what}: the forge screen calls it a hatchet: '{looked.First(s => s.Contains("HATCHET"))}'");
        }

        // B14: with the dials moved, the length row, the sentence,
        // WEAPON TYPE and the bag's card all follow, and the dials are
        // put back afterwards.
        var sword5 = MicroBladeFixture.SwordDesign(5, ForgeMaterial.Iron);
        var axe5 = MicroBladeFixture.AxeDesign(5, ForgeMaterial.Iron);
        var wooden = MicroBladeFixture.SwordDesign(4, ForgeMaterial.Wood);
        // The sweep goes 0.20, 0.25, 0.15 and back to 0.20, so its last three rows repeat its
        // first three and show that moving a dial back restores the old words. The expected counts
        // are the largest whole row count strictly under the fraction of 22 or 24. At 0.25, 22
        // gives 5.5 and so 5, and 24 gives exactly 6, yet the row says 5.
        var sweep = new (string What, ForgeDesign D, float Dial, string Top, string Count, string Rule, ForgeScreen.RuleTone Tone, string Type)[]
        {
            ("a sword with a 5-row blade", sword5, 0.20f, "BLADE - UNDER 20% IS A DAGGER, 4 ROWS OR LESS", "5 OF 22", "DAGGER AT A 4-ROW BLADE OR LESS - THIS IS 5", ForgeScreen.RuleTone.Near, "SWORD"),
            ("an axe 5 rows end to end", axe5, 0.20f, "WHOLE AXE - UNDER 20% IS A HATCHET, 4 ROWS OR LESS", "5 OF 24", "HATCHET AT 4 ROWS OR LESS END TO END - THIS IS 5", ForgeScreen.RuleTone.Near, "AXE"),
            ("the wooden dagger", wooden, 0.20f, "BLADE - UNDER 20% IS A DAGGER, 4 ROWS OR LESS", "4 OF 22", "DAGGER - PAIRS FOR DUAL WIELD", ForgeScreen.RuleTone.Pairs, "DAGGER"),
            ("a sword with a 5-row blade", sword5, 0.25f, "BLADE - UNDER 25% IS A DAGGER, 5 ROWS OR LESS", "5 OF 22", "DAGGER - PAIRS FOR DUAL WIELD", ForgeScreen.RuleTone.Pairs, "DAGGER"),
            ("an axe 5 rows end to end", axe5, 0.25f, "WHOLE AXE - UNDER 25% IS A HATCHET, 5 ROWS OR LESS", "5 OF 24", "HATCHET - PAIRS FOR DUAL WIELD", ForgeScreen.RuleTone.Pairs, "HATCHET"),
            ("the wooden dagger", wooden, 0.15f, "BLADE - UNDER 15% IS A DAGGER, 3 ROWS OR LESS", "4 OF 22", "DAGGER AT A 3-ROW BLADE OR LESS - THIS IS 4", ForgeScreen.RuleTone.Near, "SWORD"),
            ("a sword with a 5-row blade", sword5, 0.20f, "BLADE - UNDER 20% IS A DAGGER, 4 ROWS OR LESS", "5 OF 22", "DAGGER AT A 4-ROW BLADE OR LESS - THIS IS 5", ForgeScreen.RuleTone.Near, "SWORD"),
            ("an axe 5 rows end to end", axe5, 0.20f, "WHOLE AXE - UNDER 20% IS A HATCHET, 4 ROWS OR LESS", "5 OF 24", "HATCHET AT 4 ROWS OR LESS END TO END - THIS IS 5", ForgeScreen.RuleTone.Near, "AXE"),
            ("the wooden dagger", wooden, 0.20f, "BLADE - UNDER 20% IS A DAGGER, 4 ROWS OR LESS", "4 OF 22", "DAGGER - PAIRS FOR DUAL WIELD", ForgeScreen.RuleTone.Pairs, "DAGGER"),
        };
        // The whole tuning configuration is kept, so the finally block restores it exactly,
        // whatever the sweep does.
        CombatConfig saved = CombatTuning.Current;
        try
        {
            foreach (var (what, d, dial, top, count, rule, tone, type) in sweep)
            {
                // The same dial is passed twice, so the sword and axe lines always move together
                // here.
                CombatTuning.Swap(DaggerSetSelfTest.WithMicroLines(dial, dial));
                string at = $"{what}, the dial at {dial:0.00}";
                var rows = ForgeScreen.ReadoutRows(d);
                var length = rows.Where(r => r.Rule == ForgeScreen.RuleTone.None && r.Label.Contains("UNDER")).ToList();
                var drawn = rows.Where(r => r.Rule != ForgeScreen.RuleTone.None).ToList();
                // With no WEAPON TYPE row, Value is null and becomes "", which fails against every
                // expected type.
                string weaponType = rows.FirstOrDefault(r => r.Label == "WEAPON TYPE").Value ?? "";
                // The bag's card reads the item definition and not the forge rows, so it must
                // agree with the forge on its own.
                string bagCard = ItemCard.KindOf(d.ToItemDefinition());
                if (length.Count != 1 || length[0].Label != top || length[0].Value + " " + length[0].Suffix != count)
                    fail.Add($"{at}: the length row is '{string.Join(" | ", length.Select(r => $"{r.Label} {r.Value} {r.Suffix}"))}', not '{top} {count}'");
                if (drawn.Count != 1 || drawn[0].Label != rule || drawn[0].Rule != tone) fail.Add($"{at}: the sentence is {(drawn.Count != 0 ? $"'{drawn[0].Label}' ({drawn[0].Rule})" : "missing")}, not '{rule}' ({tone})");
                if (weaponType != type) fail.Add($"{at}: WEAPON TYPE is {weaponType}, not {type}");
                // At 0.25 the 5-row sword must say DAGGER both in the forge and in the bag; at
                // 0.15 the wooden dagger must say SWORD in both.
                if (bagCard != type) fail.Add($"{at}: the bag's card of what it makes says {bagCard}, the forge {weaponType} (wanted {type})");
                // The design has a non-default micro family exactly when its sentence pairs.
                if ((d.MicroFamily != default) != (tone == ForgeScreen.RuleTone.Pairs)) fail.Add($"{at}: the design answers {d.MicroFamily}, which its own sentence contradicts");
            }

            // One open screen, the dial moved under it
            using var rig = new ForgeRig(MicroBladeFixture.Sword(5, ForgeMaterial.Iron));
            CombatTuning.Swap(DaggerSetSelfTest.WithMicroLines(0.20f, 0.20f));
            var before = rig.Draw();
            CombatTuning.Swap(DaggerSetSelfTest.WithMicroLines(0.25f, 0.25f));
            var after = rig.Draw();
            // At 0.20 a 5-row blade is one row over and must draw the near sentence.
            if (!before.Contains("DAGGER AT A 4-ROW BLADE OR LESS - THIS IS 5")) fail.Add("the forge screen with a 5-row blade open, at 0.20, does not draw 'DAGGER AT A 4-ROW BLADE OR LESS - THIS IS 5'");
            if (!after.Contains("DAGGER - PAIRS FOR DUAL WIELD") || !after.Contains("DAGGER")) fail.Add("the same forge screen, the dial moved to 0.25, does not draw 'DAGGER - PAIRS FOR DUAL WIELD' and its DAGGER");
            // After the move, no "THIS IS" sentence may remain from the earlier draw.
            if (after.Any(s => s.Contains("THIS IS"))) fail.Add($"the same forge screen, the dial moved to 0.25, still draws '{after.First(s => s.Contains("THIS IS"))}' of a blade that is now a dagger");
        }
        finally { CombatTuning.Swap(saved); }

        // This holds only if the saved configuration was at 20%, which the premise check above
        // already confirmed.
        if (MathF.Abs(DualPairs.DaggerBladeFraction - 0.20f) > 0.000001f || MathF.Abs(DualPairs.HatchetLengthFraction - 0.20f) > 0.000001f) fail.Add($"the dials were not put back: they read {DualPairs.DaggerBladeFraction} and {DualPairs.HatchetLengthFraction}");

        // A spear, a bow and a musket grow no rows of the rule
        foreach (var kind in new[] { ForgeWeaponKind.Spear, ForgeWeaponKind.Bow, ForgeWeaponKind.Musket })
        {
            // Each design is built only from its weapon kind, with no rows set.
            var rows = ForgeScreen.ReadoutRows(new ForgeDesign(kind));
            // A pass means exactly the seven base rows, none with a rule tone and none naming the
            // 20% line.
            if (rows.Count == 7 && !rows.Any(r => r.Rule != ForgeScreen.RuleTone.None || r.Label.Contains("UNDER 20%"))) continue;
            fail.Add($"the {kind}'s readout grew rows of the dual-wield rule");
        }
        // The collected failures go to Report, whose answer is the test's result.
        return Report(fail);
    }
}
