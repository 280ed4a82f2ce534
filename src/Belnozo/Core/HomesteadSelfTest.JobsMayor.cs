using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Core;

internal
static partial class HomesteadSelfTest
{
    // === R1 - the drafting table, the warrants and the mayor for land ===

    private static int DrafterMayor()
    {
        // The first check is handed to jobs_deeds; if it is unset, the check counts as failed.
        int f = 0
        // the mayor IS for land (AM2/HR70a): Jobs EMPTY at the code-default layer
        + Check("the mayor is for land (AM2, HR70a, HR68): his code-default Jobs are EMPTY, so the WORK badge is gone - and the LAND badge (the rolled deed, the merchant's colour) marks him, and the mayor's assistant, and wins over a list of jobs",
            () => jobs_deeds?.Invoke() ?? false)
        // HR80: where no land is sold, nobody wears the deed
        + Check("where no land is sold (online while the homestead switch is off, HR80) nobody wears the deed: the mayor and his assistant wear what they would without it, nobody else's badge moves, and the default sells",
            () =>
        {
            List<NpcTypeBlueprint> all = NpcTypeDatabase.Shipped();
            // The mayor is looked up by exact Id in the shipped list.
            NpcTypeBlueprint mayor = all.FirstOrDefault(t => t.Id == "mayor");
            if (mayor is null) return Say("    the world ships no mayor");
            // the floor: with land sold the mayor wears the deed, or the lines
            // below would prove nothing
            if (NpcBadges.For(mayor, mayor.Id, landOpen: true) is not { } deed || deed.Mark != Icon.Deed)
                return Say("    FLOOR: with land sold the mayor does not wear the deed - this check would prove nothing");
            // the sellers - the mayor and his assistant, under both spellings -
            // wear no deed where none is sold
            foreach (string seller in new[] { "mayor", "mayor_assistant", "Mayor_Assistant" })
            {
                // t may be null for a spelling not shipped; NpcBadges.For is called with that null
                // and the seller's id string.
                NpcTypeBlueprint t = all.FirstOrDefault(n => n.Id == seller);
                if (NpcBadges.For(t, seller, landOpen: false) is { Mark: Icon.Deed })
                    return Say($"    '{seller}' wears the deed where no land is sold");
            }
            // With no jobs and no land sold the mayor should wear no badge at all, not merely no
            // deed.
            if (NpcBadges.For(mayor, mayor.Id, landOpen: false) is { } gone)
                return Say($"    the job-less mayor wears {gone.Mark} where no land is sold");
            // nobody who sells no land has a badge that follows the switch
            foreach (NpcTypeBlueprint t in all.Where(t => !LandDeeds.SoldBy(t.Id)))
            {
                // For anyone LandDeeds does not mark as a seller, the badge must be identical
                // whether land is sold or not.
                if (NpcBadges.For(t, t.Id, false) != NpcBadges.For(t, t.Id, true))
                    return Say($"    the {t.Id}'s badge changes with the land switch");
            }
            // ...and with land sold the mayor wears it again
            if (NpcBadges.For(mayor, mayor.Id, landOpen: true) is not { Mark: Icon.Deed })
                return Say("    a call that says nothing of land does not sell it");
            return true;
        })
        // the deed mark (Icon.Deed) - a rolled sheet, told apart from the notice
        // board's sheet with the two-colour countersign
        + Check("the deed mark (Icon.Deed): a drawing of its own - a sheet rolled at both ends, in two colours - that is not the notice board's mark",
            () =>
        {
            // The deed mark needs at least 6 rectangles for both rolled ends, the sheet and the
            // writing.
            if (Icons.RectCount(Icon.Deed) < 6)
                return Say($"    the deed mark is {Icons.RectCount(Icon.Deed)} rectangle(s)");
            var deed_ui = new UiRenderer();
            deed_ui.Begin(100, 100);
            // White as the first colour and red as the second: a quad with green under 0.5 can
            // only come from the second colour, over 0.5 only from the first.
            Icons.Draw(deed_ui, Icon.Deed, 10f, 10f, 12f,
                new System.Numerics.Vector4(1f, 1f, 1f, 1f), new System.Numerics.Vector4(1f, 0f, 0f, 1f));
            List<UiRenderer.QueuedQuad> deed_q = deed_ui.QueuedForChecks();
            if (!deed_q.Any(q => q.Colour.Y < 0.5f) || !deed_q.Any(q => q.Colour.Y > 0.5f))
                return Say("    the deed mark does not use its second colour for the writing and the seal");
            var jobs_ui = new UiRenderer();
            jobs_ui.Begin(100, 100);
            Icons.Draw(jobs_ui, Icon.Jobs, 10f, 10f, 12f,
                new System.Numerics.Vector4(1f, 1f, 1f, 1f), new System.Numerics.Vector4(1f, 0f, 0f, 1f));
            List<UiRenderer.QueuedQuad> jobs_q = jobs_ui.QueuedForChecks();
            // Fails only when the deed and notice-board marks draw the same number of quads with
            // the same place, size and colour in order.
            return deed_q.Count != jobs_q.Count
                   || !deed_q.Zip(jobs_q).All(p => p.First.X == p.Second.X && p.First.Y == p.Second.Y
                        && p.First.W == p.Second.W && p.First.H == p.Second.H && p.First.Colour == p.Second.Colour)
                || Say("    the deed mark is the notice board's mark");
        })
        // nothing in the story leans on the mayor's old offers, and the town
        // board still rolls the two needs he used to carry
        + Check("nothing leans on what the mayor used to offer (HR70a): no story file names clear_camp, deliver_post, PersonJobs or WorkFrom, and the town board still rolls both needs",
            () =>
        {
            string intro = Path.Combine(SourceRoot(), "Core", "Intro");
            if (!Directory.Exists(intro)) return Say("    there is no Core/Intro folder to look in");
            List<string> files = Directory.EnumerateFiles(intro, "*.cs", SearchOption.AllDirectories).ToList();
            // Fewer than 10 files likely means the wrong root was found, and the search for
            // forbidden words would pass vacuously.
            if (files.Count < 10)
                return Say($"    FLOOR: only {files.Count} story files found - this check would prove nothing");
            foreach (string file in files)
            {
                string text = File.ReadAllText(file);
                foreach (string word in new[] { "clear_camp", "deliver_post", "PersonJobs", "WorkFrom" })
                {
                    // Ordinal plain substring match, so it catches identifiers inside longer names
                    // and comments too.
                    if (text.Contains(word, StringComparison.Ordinal))
                        return Say($"    {Path.GetFileName(file)} names {word}: a story step leans on a mayor's offers");
                }
            }
            // A fresh temporary folder each run, so loading the town needs neither reads nor
            // writes any real save data.
            string scratch = Path.Combine(Path.GetTempPath(), "bw_r1_needs_" + Guid.NewGuid().ToString("N"));
            try
            {
                var needs = new TownNeedDatabase(scratch);
                needs.Load();
                foreach (string id in new[] { "clear_camp", "deliver_post" })
                {
                    TownNeedBlueprint need = needs.Find(id);
                    // A need counts as still rolled only if it exists, is enabled and has a weight
                    // above zero.
                    if (need is null || !need.Enabled || need.Weight <= 0)
                        return Say("    the town board no longer rolls " + id);
                }
                return true;
            }
            finally
            {
                // Cleanup errors are swallowed so a locked or missing folder never turns a passing
                // check into a failure.
                try { Directory.Delete(scratch, true); } catch { }
            }
        });
        return f;
    }

    /// <summary>The mayor's first check: his code-default jobs are empty, and with land sold the deed - the
    /// merchant's badge - marks him and his assistant, even over a list of jobs.</summary>
    private static readonly Func<bool>? jobs_deeds = () =>
    {
        List<NpcTypeBlueprint> all = NpcTypeDatabase.Shipped();
        NpcTypeBlueprint? mayor = all.FirstOrDefault(t => t.Id == "mayor");
        if (mayor is null) return Say("    the world ships no mayor");
        if (mayor.Jobs is { Count: > 0 })
            return Say($"    the mayor's code-default jobs are [{string.Join(", ", mayor.Jobs)}], not empty");
        foreach (string seller in new[] { "mayor", "mayor_assistant" })
        {
            NpcTypeBlueprint? t = all.FirstOrDefault(n => n.Id == seller);
            if (NpcBadges.For(t, seller, landOpen: true) is not { Mark: Icon.Deed, Kind: BadgeKind.Merchant })
                return Say($"    with land sold '{seller}' does not wear the deed in the merchant's colour");
        }
        // A list of jobs is a WORK badge anywhere else; the deed wins over it.
        NpcTypeBlueprint busy = mayor.Copy();
        busy.Jobs = ["errand"];
        return NpcBadges.For(busy, busy.Id, landOpen: true) is { Mark: Icon.Deed }
            || Say("    a mayor with jobs wears the work badge, not the deed");
    };
}
