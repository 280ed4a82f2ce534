/*
 * Runs two groups of self-checks. The combat-pace group measures each weapon's swing time under an
 * older tuning and under the default `CombatConfig`, and compares the two. It also hits bosses
 * with timed slices of their health to find the stun threshold. The dialogue group draws every
 * check through one shared `UiRenderer` kept in a static field, which `RunDialogueChecks` must
 * assign before any check uses it. `ReadBack` turns the renderer's queued glyph quads back into
 * runs of text, and `Talk` sessions press labels and inspect the purse, the known trainings and
 * the teacher's answer. Each check's result goes through `Check`, and the results are summed into
 * a failure count.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// <summary>Fighting's pace. Every weapon's swing, from the fastest to
    /// an absurdly slow one, takes four fifths of the time its old tuning
    /// gave it; and a boss is knocked senseless by eight per cent of its
    /// largest health dealt inside five seconds, and not by less or by the
    /// same spread over a longer time.</summary>
    private static int RunCombatPaceChecks() =>
        0 + Check("every weapon swings a quarter faster than it did - the fastest, the slowest and every shape between", () =>
        {
            // The older tuning: a swing-speed scale of 1.1 and a 1 s cap. The default config
            // beside it is the pace being checked, and every swing there must last 0.8 times as
            // long as here.
            CombatConfig tuningOrder = new CombatConfig { SwingSpeedScale = 1.1f, MaxSwingDurationSeconds = 1f };
            CombatConfig inTheOrder = new CombatConfig();
            // Attack speed 0.2 slows this greatsword until it reaches the 1 s cap, so the capped
            // case is measured too; the floor test below needs at least one swing at about 1 s.
            ItemDefinition theSlowest = ItemDefinition.NewWeapon(Archetype.Greatsword);
            theSlowest.SetStat(StatKind.AttackSpeed, 0.2f);
            List<(string Weapon, ItemDefinition Item)> contenders = Enum.GetValues<Archetype>()
                .Select(shape => (shape.ToString(), ItemDefinition.NewWeapon(shape)))
                .Append(("an absurdly slow greatsword", theSlowest)).ToList();
            List<(string Weapon, float Ordered, float Is)> changed = new();
            foreach ((string name, ItemDefinition weapon) in contenders)
            {
                // A weapon is measured only when both configs give it a duration; if either call
                // returns null, the weapon is left out of the comparison.
                if (SwingDurationSeconds(tuningOrder, weapon) is { } ordered
                    && SwingDurationSeconds(inTheOrder, weapon) is { } now)
                {
                    changed.Add((name, ordered, now));
                }
            }
            // Floor guard: the check fails unless at least three swings were measured, the fastest
            // old swing is at most 0.55 s, and the slowest is at least 0.999 s. This makes the
            // comparison cover both the fast end and the cap.
            if (changed.Count < 3 || changed.Min(m => m.Ordered) > 0.55f || changed.Max(m => m.Ordered) < 0.999f)
            {
                // `DefaultIfEmpty` keeps `Min` and `Max` from throwing when nothing was measured;
                // in that case both print as 0.
                Console.WriteLine($"    FLOOR: {changed.Count} swings measured, from {changed.Select(m => m.Ordered).DefaultIfEmpty().Min():0.##} s " +
                    $"to {changed.Select(m => m.Ordered).DefaultIfEmpty().Max():0.##} s before");
                return false;
            }
            List<(string Weapon, float Ordered, float Is)> outside =
                changed.Where(m => MathF.Abs(m.Is - m.Ordered * 0.8f) > 1e-3f).ToList();
            if (outside.Count == 0)
            {
                Console.WriteLine("    " + string.Join(", ", changed.Select(m => $"{m.Weapon} {m.Ordered:0.##} -> {m.Is:0.##} s")));
                return true;
            }
            Console.WriteLine("    not four fifths as long: " + string.Join(", ", outside.Select(m => $"{m.Weapon} {m.Ordered:0.###} -> {m.Is:0.###} s")));
            return false;
        })
        + Check("a boss is knocked senseless by eight per cent of its health inside five seconds, and not by less", () =>
        {
            // `Swap` installs a fresh default config and hands back the previous one; the
            // `finally` block puts it back, even if the check throws.
            CombatConfig before = CombatTuning.Swap(new CombatConfig());
            try
            {
                VoxelWorld world = new VoxelWorld(null, 4242);
                // A new temp folder named with a GUID gives each run its own item database, so
                // runs never share files.
                ItemDatabase items = new ItemDatabase(Path.Combine(Path.GetTempPath(), "belnozo_stun_" + Guid.NewGuid()), true);
                // Wild spawns are switched off, so only the three bosses made here take part.
                EntityManager entities = new EntityManager(world, items, 7, null) { SuppressWildSpawns = true };
                Vector3 stand = new Vector3(200f, 612f, 200f);
                Player walker = new Player { Position = stand + new Vector3(40f, 0f, 0f) };
                // The three bosses stand at x offsets 0, -60 and 60 from the same point, so each
                // keeps its own damage history.
                Mob inASecond = BossAt(0f, entities, stand, walker);
                // 4% now and 3.9% one second later make 7.9% inside the window. That is under 8%,
                // so this boss must still be standing.
                inASecond.ApplyDamage(inASecond.MaxHealth * 0.04f, Vector3.Zero, null);
                LetTimePass(inASecond, 1f, entities, stand, walker);
                inASecond.ApplyDamage(inASecond.MaxHealth * 0.039f, Vector3.Zero, null);
                bool stunnedShort = inASecond.StunnedFor > 0f;
                // Another 0.2% brings the total to 8.1%, which must stun.
                inASecond.ApplyDamage(inASecond.MaxHealth * 0.002f, Vector3.Zero, null);
                bool stunnedOver = inASecond.StunnedFor > 0f;
                Mob withinFive = BossAt(-60f, entities, stand, walker);
                // 4.1% twice, 4.5 s apart, makes 8.2% within five seconds, which must stun.
                withinFive.ApplyDamage(withinFive.MaxHealth * 0.041f, Vector3.Zero, null);
                LetTimePass(withinFive, 4.5f, entities, stand, walker);
                withinFive.ApplyDamage(withinFive.MaxHealth * 0.041f, Vector3.Zero, null);
                Mob pastFive = BossAt(60f, entities, stand, walker);
                pastFive.ApplyDamage(pastFive.MaxHealth * 0.041f, Vector3.Zero, null);
                // The same two hits 5.25 s apart: the first has left the five-second window, so
                // only 4.1% counts and the boss must stand.
                LetTimePass(pastFive, 5.25f, entities, stand, walker);
                pastFive.ApplyDamage(pastFive.MaxHealth * 0.041f, Vector3.Zero, null);
                bool passed = !stunnedShort && stunnedOver && withinFive.StunnedFor > 0f && pastFive.StunnedFor <= 0f;
                string report;
                if (!passed)
                {
                    // On failure, each outcome that went the wrong way is printed in capitals.
                    report = $"    7.9% in a second {(stunnedShort ? "STUNNED" : "stood")}, 8.1% {(stunnedOver ? "stunned" : "STOOD")}, " +
                        $"8.2% over 4.5 s {(withinFive.StunnedFor > 0f ? "stunned" : "STOOD")}, over 5.25 s {(pastFive.StunnedFor > 0f ? "STUNNED" : "stood")}";
                }
                else
                {
                    report = "    7.9% in a second: standing; 8.1%: senseless; 8.2% over 4.5 s: senseless; over 5.25 s: standing";
                }
                Console.WriteLine(report);
                return passed;
            }
            finally
            {
                CombatTuning.Swap(before);
            }
        });

    /// <summary>The one renderer the dialogue checks draw through, set by their runner.</summary>
    private static UiRenderer? ui;
    /// <summary>
    /// Null until `RunDialogueChecks` assigns `ui`; the `!` only silences the compiler's nullable
    /// warning.
    /// </summary>
    private static UiRenderer Ui => ui!;

    /// <summary>Runs the dialogue checks against one UI renderer and
    /// reports how many of them failed.</summary>
    public static int RunDialogueChecks()
    {
        int failed = 0;
        // The ring state is reset and the biome lookup cleared before any check draws.
        WorldRings.Reset();
        WorldRings.BiomeAt = null;
        // One fresh renderer for the whole run; every check below draws through this same
        // instance, in the order listed.
        ui = new UiRenderer();
        failed += Check("a teacher's lessons are lines of the conversation, each with its price, FREE, KNOWN or NOT HERE where the price goes", () => ProveTrainingDoors(ui));
        failed += Check("pressing a lesson pays for it and teaches it; short of coin or not taught here it takes nothing, and the teacher says why", () => TestBuyingALesson(ui));
        failed += Check("the dialogue box grows to hold what is said and offered: nothing overlaps, nothing leaves the panel, the way out is always on it", npc_page_stays_inside_the_page);
        failed += Check("every option speaks at one size: a line too long for the panel wraps at scale 2 - never shrinks - and a quest's line wears [STARTS QUEST] after its words", way_out_clears_wrapped_line);
        failed += Check("the story's line that begins a quest wears [STARTS QUEST]; one that asks first puts CONTINUE? over the talk - the talk under it deaf to the pointer, NOT YET or ESC back to the talk with nothing begun, CONTINUE the line said once", starting_a_quest_is_asked_first);
        failed += Check("the drafter's greeting asks about DRAFTING and PLANS in place of forge training - and where land is not sold (online with the homestead switch off) he asks about neither, while every other teacher's questions stand as they were", CheckTheDrafterServesTheOrders);
        failed += Check("the drafter teaches drafting from his DRAFTING page: Learn to Draft is 2,500, red with a purse a coin short and green without, paid for once, KNOWN after - and it opens the drafting table", CheckTheDrafterWhoDraws);
        failed += Check("the plans page: the drafter's buildings, six to a page, each with a portrait drawn beside its name and a price on a row 72 high - the pages turned by MORE PLANS and EARLIER PLANS and nothing scrolled, KNOWN once bought, the table untouched - and online the server is asked, not the purse", () => TestThePlansPage(ui));
        Console.WriteLine(failed == 0 ? "All dialogue checks passed." : $"{failed} dialogue check(s) FAILED.");
        return failed;
    }

    /// <summary>
    /// Maps each printable ASCII character from '!' to '~' to its texture U. Characters for which
    /// `BitmapFont.IndexOf` returns 1 are skipped. `TryAdd` keeps the first character when two
    /// share a U. Space is not in the range; `ReadBack` rebuilds spaces from gaps.
    /// </summary>
    private static Dictionary<float, char> BuildGlyphByCell()
    {
        Dictionary<float, char> byCell = new();
        for (char c = '!'; c <= '~'; c++)
        {
            if (BitmapFont.IndexOf(c) != 1)
            {
                byCell.TryAdd(UiRenderer.CellU(c), c);
            }
        }
        return byCell;
    }

    /// <summary>Reads the queue back into runs of text the way a reader
    /// sees a page: quads on one line, in order, a space where one was left
    /// out, and never a glyph of another size or colour.</summary>
    internal static List<Written> ReadBack(UiRenderer ui)
    {
        // Keeps only quads whose U is a known glyph. The scale is the height divided by 7,
        // rounded, and the width must be 5 times that scale (height 14 gives scale 2, which needs
        // width 10). Quads are then sorted by line, then scale, then x.
        List<(UiRenderer.QueuedQuad Quad, int Scale)> glyphs = ui.QueuedForChecks()
            .Where(q => GlyphByCell.ContainsKey(q.U))
            .Select(q => (q, Scale: (int)MathF.Round(q.H / 7f)))
            .Where(g => g.Scale >= 1 && MathF.Abs(g.q.W - 5 * g.Scale) < 0.01f)
            .OrderBy(g => g.q.Y).ThenBy(g => g.Scale).ThenBy(g => g.q.X).ToList();
        List<Written> runs = new();
        StringBuilder text = new();
        (UiRenderer.QueuedQuad Quad, int Scale)? first = null, last = null;
        // Closes the current run. It records the text, the first glyph's position and colour and
        // the last glyph's scale, then clears state for the next run.
        void End()
        {
            if (first is { } f && last is { } l)
            {
                runs.Add(new Written(text.ToString(), f.Quad.X, f.Quad.Y, l.Scale, f.Quad.Colour));
            }
            text.Clear();
            (first, last) = (null, null);
        }
        foreach ((UiRenderer.QueuedQuad quad, int scale) in glyphs)
        {
            if (last is { } p)
            {
                // Distance to the previous glyph, counted in character advances of 6 × scale. At
                // scale 2, a gap of 12 gives 1 (adjacent) and 24 gives 2 (one space left out).
                float advances = (quad.X - p.Quad.X) / (6 * scale);
                // A new run starts when the line, scale or colour changes, or when the gap is
                // under one advance, over three, or not a whole number. The negated comparisons
                // also treat a NaN gap as a break.
                if (p.Quad.Y != quad.Y || p.Scale != scale || p.Quad.Colour != quad.Colour
                    || !(advances >= 0.99f) || !(advances <= 3.01f)
                    || !(MathF.Abs(advances - MathF.Round(advances)) < 0.01f))
                {
                    End();
                }
                else
                {
                    // A gap of n advances means n−1 spaces were left out, so at most two spaces
                    // are inserted.
                    text.Append(' ', (int)MathF.Round(advances) - 1);
                }
            }
            // Set only by the first glyph of a run, since `End` resets it to null.
            first ??= (quad, scale);
            text.Append(GlyphByCell[quad.U]);
            last = (quad, scale);
        }
        // Flushes the last run, which no later glyph closes.
        End();
        return runs;
    }

    /// <summary>Everything the speech window says, as a reader would take
    /// it: the text at the speech size from the top of the speech down to
    /// where the choices begin, top to bottom and left to right.</summary>
    private static string SpeechOf(List<Written> written, DialogueScreen.Layout layout) =>
        string.Join(" ", written
            .Where(w => w.Scale == 2 && w.Y >= layout.SpeechY - 0.5f
                        && w.Bottom <= layout.ChoicesY)
            .OrderBy(w => w.Y).ThenBy(w => w.X).Select(w => w.Text));

    /// <summary>
    /// Pressing a priced lesson where it is taught pays for it and teaches it; a purse a coin
    /// short, or a lesson taught in another ring, takes nothing and teaches nothing, and the
    /// teacher answers with why.
    /// </summary>
    static bool TestBuyingALesson(UiRenderer ui)
    {
        // The first priced lesson, not a plan (plans are paged), taught or not taught in a ring.
        (NpcTypeBlueprint Type, TrainingOffer Offer, int Ring)? Find(bool taughtThere)
        {
            // The search runs through shipped NPC types, then their priced non-plan lessons, then
            // rings 1 to `Count`, and returns the first match; null means there is none.
            foreach (var type in NpcTypeDatabase.Shipped())
                foreach (var offer in Trainings.TaughtBy(type.Id).Where(o => o.Kind != TrainingKind.Plan && o.Price > 0))
                    for (int ring = 1; ring <= WorldRings.Count; ring++)
                        if (Trainings.TaughtIn(offer, ring) == taughtThere) return (type, offer, ring);
            return null;
        }

        // Asks the teacher about the lesson's kind and presses the lesson, with the purse given.
        (bool Pressed, bool Learned, int Coins, string Said) Buy((NpcTypeBlueprint Type, TrainingOffer Offer, int Ring) at, int coins)
        {
            // Each purchase opens a new `Talk` with the given purse; `Frame` comes first so the
            // labels exist to press. The `&&` stops before the lesson if the ask label could not
            // be pressed.
            var talk = new Talk(ui, at.Type, at.Ring, coins);
            talk.Frame();
            bool pressed = talk.Press(DialogueScreen.AskLabel(at.Type.Id, at.Offer.Kind))
                && talk.Press(at.Offer.Display.ToUpperInvariant());
            return (pressed, talk.Player.KnowsTraining(at.Offer.Id), talk.Player.Coins, talk.Box.AnswerForChecks);
        }

        // Without a lesson taught somewhere there is nothing to buy, so the check fails.
        if (Find(true) is not { } here)
        { Console.WriteLine("    FLOOR: no priced lesson is taught anywhere"); return false; }
        int price = here.Offer.Price;

        // A purse of price+100 must leave exactly 100, teach the lesson, and produce an answer;
        // for a price of 500 the purse is 600 and 100 remains.
        var paid = Buy(here, price + 100);
        if (!paid.Pressed || !paid.Learned || paid.Coins != 100 || paid.Said.Length == 0)
        { Console.WriteLine($"    {here.Offer.Id} at {price} from a purse of {price + 100}: pressed {paid.Pressed}, learned {paid.Learned}, {paid.Coins} left, said \"{paid.Said}\""); return false; }

        // One coin short, nothing may be taken or taught, and the answer must differ from the one
        // given on a successful purchase.
        var shortOf = Buy(here, price - 1);
        if (!shortOf.Pressed || shortOf.Learned || shortOf.Coins != price - 1 || shortOf.Said.Length == 0 || shortOf.Said == paid.Said)
        { Console.WriteLine($"    {here.Offer.Id} at {price} from a purse of {price - 1}: learned {shortOf.Learned}, {shortOf.Coins} left, said \"{shortOf.Said}\""); return false; }

        // This step runs only if some priced lesson is not taught in some ring; otherwise it is
        // skipped and the check still passes.
        if (Find(false) is { } away)
        {
            int purse = away.Offer.Price + 100;
            var elsewhere = Buy(away, purse);
            if (!elsewhere.Pressed || elsewhere.Learned || elsewhere.Coins != purse || elsewhere.Said.Length == 0 || elsewhere.Said == paid.Said)
            { Console.WriteLine($"    {away.Offer.Id}, taught in another ring than {away.Ring}: learned {elsewhere.Learned}, {elsewhere.Coins} of {purse} left, said \"{elsewhere.Said}\""); return false; }
        }
        return true;
    }

    /// <summary>
    /// The drafter's plans page: six plans a page, each row with a portrait and a price and the
    /// rows a portrait's height apart, turned by MORE PLANS and EARLIER PLANS; a plan bought
    /// reads KNOWN; and online the press asks the server and leaves the purse alone.
    /// </summary>
    static bool TestThePlansPage(UiRenderer ui)
    {
        NpcTypeBlueprint? drafter = NpcTypeDatabase.Shipped().FirstOrDefault(t => Trainings.TeacherOf(t.Id) == Teacher.Drafter);
        if (drafter is null) { Console.WriteLine("    FLOOR: nobody the world ships is a drafter"); return false; }
        List<TrainingOffer> plans = Trainings.TaughtBy(drafter.Id).Where(o => o.Kind == TrainingKind.Plan).ToList();
        if (plans.Count == 0) { Console.WriteLine("    FLOOR: the drafter draws no plans"); return false; }
        // Rings are numbered from 1, so the 0 that `FirstOrDefault` returns on no match means no
        // ring teaches the first plan.
        int ring = Enumerable.Range(1, WorldRings.Count).FirstOrDefault(r => Trainings.TaughtIn(plans[0], r));
        if (ring == 0) { Console.WriteLine($"    FLOOR: {plans[0].Id} is taught in no ring"); return false; }

        string ask = DialogueScreen.AskLabel(drafter.Id, TrainingKind.Plan);
        // Ten million coins, so no price can block the purchase.
        var talk = new Talk(ui, drafter, ring, 10_000_000);
        talk.Frame();
        if (!talk.Press(ask)) { Console.WriteLine($"    the drafter could not be asked \"{ask}\""); return false; }

        int pages = DialogueScreen.PlanPages(plans.Count);
        for (int page = 0; page < pages; page++)
        {
            var shown = plans.Skip(page * DialogueScreen.PlansPerPage).Take(DialogueScreen.PlansPerPage).ToList();
            // The first drawn rows are expected to be this page's plans, in the same order as the
            // plan list.
            var rows = talk.Box.DrawnForChecks.Take(shown.Count).ToList();
            if (!rows.Select(r => r.Choice.Label).SequenceEqual(shown.Select(o => o.Display.ToUpperInvariant())))
            { Console.WriteLine($"    page {page + 1} of {pages} shows [{string.Join(", ", rows.Select(r => r.Choice.Label))}]"); return false; }
            for (int i = 0; i < rows.Count; i++)
            {
                if (rows[i].Choice.Portrait.Length == 0 || rows[i].Choice.Price.Length == 0)
                { Console.WriteLine($"    {rows[i].Choice.Label} has no portrait or no price"); return false; }
                // Rows closer together than `PortraitRow` (minus half a unit of slack) would
                // overlap their portraits.
                if (i > 0 && rows[i].Y - rows[i - 1].Y < DialogueScreen.PortraitRow - 0.5f)
                { Console.WriteLine($"    {rows[i].Choice.Label} stands {rows[i].Y - rows[i - 1].Y} under the row above, not {DialogueScreen.PortraitRow}"); return false; }
            }
            // Every page but the last must offer `MORE PLANS`; after the loop the talk stands on
            // the last page.
            if (page + 1 < pages && !talk.Press("MORE PLANS")) { Console.WriteLine($"    page {page + 1} has no MORE PLANS"); return false; }
        }
        if (pages > 1)
        {
            if (!talk.Press("EARLIER PLANS")) { Console.WriteLine("    the last page has no EARLIER PLANS"); return false; }
            // One page back from the last starts at index (pages−2) × `PlansPerPage`; with three
            // pages of six, that is index 6.
            string first = plans[(pages - 2) * DialogueScreen.PlansPerPage].Display.ToUpperInvariant();
            if (talk.Box.DrawnForChecks.FirstOrDefault().Choice?.Label != first)
            { Console.WriteLine($"    EARLIER PLANS did not turn back to the page that starts with {first}"); return false; }
        }

        // Bought on its page, a plan is paid for once and reads KNOWN.
        var bought = new Talk(ui, drafter, ring, 10_000_000);
        bought.Frame();
        bought.Press(ask);
        string label = plans[0].Display.ToUpperInvariant();
        if (!bought.Press(label) || !bought.Player.KnowsTraining(plans[0].Id) || bought.Player.Coins != 10_000_000 - plans[0].Price)
        { Console.WriteLine($"    {plans[0].Id}: learned {bought.Player.KnowsTraining(plans[0].Id)}, purse {bought.Player.Coins}"); return false; }
        // After the purchase, the same row's price must read `KNOWN`.
        if (bought.Row(label)?.Choice.Price != "KNOWN")
        { Console.WriteLine($"    bought, {label} reads \"{bought.Row(label)?.Choice.Price}\", not KNOWN"); return false; }

        // Online the server is asked, and the purse is not touched here.
        var online = new Talk(ui, drafter, ring, 10_000_000);
        TrainingOffer? asked = null;
        // The stub records which offer the server was asked for and answers true. The hook is set
        // before `Frame` so that the press reaches it.
        online.Box.AskTheServer = (_, offer) => { asked = offer; return true; };
        online.Frame();
        online.Press(ask);
        online.Press(label);
        // Online, the server must be asked for the first plan, while the purse and the player's
        // known trainings stay untouched.
        if (asked?.Id != plans[0].Id || online.Player.Coins != 10_000_000 || online.Player.KnowsTraining(plans[0].Id))
        { Console.WriteLine($"    online the press asked the server for {asked?.Id ?? "nothing"} and left {online.Player.Coins} in the purse"); return false; }
        return true;
    }
}
