/*
 * Self-tests for the dialogue panel that draw real conversations into the shared Ui, read back the
 * text and quads that were queued, and return false after printing one indented line describing
 * the first thing out of place. The page test walks every shipped NPC type, plus an extra
 * long-winded type, through its greeting and every question page, then checks typing time and
 * scrolling on a standalone DialogueScreen. The other two tests look at a quest-starting line: how
 * it wraps and is tagged, and how the confirmation step gates saying it. Each test begins its own
 * frames, so they can run in any order.
 */
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// <summary>Renders every NPC's greeting, in the first ring and the last, and every page its
    /// questions open, and reads the drawing back to make sure it stays inside the panel, nothing
    /// is drawn over anything else, and the way out is still the last line; then a speech too long
    /// to fit must stop typing, and more lines than the panel holds must scroll.</summary>
    private static bool npc_page_stays_inside_the_page()
    {
        var shipped = NpcTypeDatabase.Shipped();
        var smith = shipped.First(t => t.Id == "blacksmith");
        // The blacksmith is given a weapons merchant on the shipped blueprint object itself. The
        // next lines build an orator whose one speech repeats a 31-character sentence 33 times,
        // far more than the panel can show.
        smith.Merchant = new MerchantSpec { Kind = MerchantKind.Weapons };
        var talkative = new NpcTypeBlueprint { Id = "orator", Name = "Orator" };
        talkative.Dialogue = new List<string>(1) { string.Join(" ", Enumerable.Repeat(
            "THE ROAD GOES ON AND ON AND ON.", 33)) };

        // the armorer once more, with its forge trainings already learned
        var armorer = shipped.First(t => t.Id == "armorer");
        // Collects the ids of the forge trainings the armorer teaches, so one extra fixture can
        // open the armorer with all of them already learned.
        var armorForges = Trainings.TaughtBy(armorer.Id)
            .Where(o => o.Kind == TrainingKind.Forge).Select(o => o.Id).ToArray();
        // Every shipped type except the smith, then the smith and the orator at the end, is paired
        // with ring 1 and with the last ring (WorldRings.Count) and nothing learned. With N
        // shipped types this gives 2(N+1) fixtures before the armorer is added.
        var fixtures = shipped.Where(t => t.Id != smith.Id).Append(smith).Append(talkative)
            .ToList().SelectMany(type => new[] { 1, WorldRings.Count }
                .Select(ring => (type, ring, learned: Array.Empty<string>()))).ToList();
        fixtures.Add((armorer, 1, armorForges));
        // frames, asked and reasoned are counts checked in the floor test below. mostChoices and
        // mostSpeech keep the largest row and speech counts seen, and the three flags record that
        // a five-line greeting, a page of eleven or more rows and an ordinary short greeting were
        // each seen at least once.
        int frames = 0, asked = 0, reasoned = 0, mostChoices = 0, mostSpeech = 0;
        bool longest = false, unused = false, plenty = false;
        foreach (var (kind, ring, learned) in fixtures)
        {
            var talk = new Talk(Ui, kind, ring, 5000);
            foreach (var topic in learned) talk.Player.Learn(topic);
            // employment is offered as the trade jobs say
            talk.Box.OffersEmployment = person => TradeJobs.Hires(person.TypeId);
            talk.Box.EmploymentOffer = person =>
                TradeJobs.TradeOf(person.TypeId) is { } trade ? TradeJobs.Offer(trade) : "";
            talk.Box.Open(talk.Person, talk.Player);
            talk.Box.SayItAll();
            talk.Frame();
            // Any fault in the greeting ends the whole test at once, because the later checks
            // assume the greeting was sound.
            var problem = renders_inside(talk, $"{kind.Id}'s greeting in ring {ring}");
            if (problem != null)
            {
                Console.WriteLine("    " + problem);
                return false;
            }
            longest |= talk.Box.DrawnForChecks.Count >= 5; // the five-line opener must actually be rendered
            // Three or fewer drawn rows counts as an ordinary conversation, except for the orator,
            // whose long speech is allowed to move the layout. Its head, choices and hint must be
            // at exactly 520, 784 and 932.
            if (talk.Box.DrawnForChecks.Count <= 3 && kind != talkative)
            {
                // an ordinary conversation sits exactly where the smaller page always did
                var laid = talk.Box.LaidOutForChecks;
                if (laid.Top != 520f || laid.ChoicesY != 784f || laid.HintY != 932f)
                {
                    Console.WriteLine($"    {kind.Id}'s greeting moved: head {laid.Top}, choices {laid.ChoicesY}, hint {laid.HintY}");
                    return false;
                }
                plenty = true;
            }

            // and every question it can be asked, each on its own page
            var questions = talk.Box.DrawnForChecks.Select(d => d.Item1)
                .Where(c => c.Chosen != null && (c.Label.StartsWith("INQUIRE", StringComparison.Ordinal)
                    || c.Label == "ASK ABOUT EMPLOYMENT"))
                .Select(c => c.Label).ToList();
            // Only rows that have a Chosen action and read INQUIRE… or ASK ABOUT EMPLOYMENT are
            // followed. The labels are taken from the greeting before any press, so they are not
            // changed by the pages that each question opens.
            foreach (var topic in questions)
            {
                // An answer page counts as open only when the press was taken and its bottom row
                // is BACK.
                if (!talk.Press(topic) || talk.Box.DrawnForChecks[^1].Item1.Label != "BACK")
                {
                    Console.WriteLine($"    asking a {kind.Id} '{topic}' did not open its page");
                    return false;
                }
                asked++;
                var answered = renders_inside(talk, $"{kind.Id} in ring {ring}: {topic}");
                if (answered != null)
                {
                    Console.WriteLine("    " + answered);
                    return false;
                }
                // the longest answer pages fill eleven rows
                unused |= talk.Box.DrawnForChecks.Count >= 11;
                // Backs out and draws again so the next question is pressed from the greeting, not
                // from the previous answer page.
                talk.Box.BackOut();
                talk.Frame();
            }
        }

        // and a speech too long to fit stops typing once twelve lines are out
        var wordy = new Talk(Ui, talkative, 1);
        float spoken = 0;
        // Advances the typing in 0.1 s steps while the box still speaks, stopping at 40 s so a
        // speech that never finishes ends the loop and fails the check.
        while (wordy.Box.StillSpeaking && spoken < 40f) { wordy.Box.Update(0.1f); spoken += 0.1f; }
        float twelveLines = 768f;
        // The limit is 768/42 + 0.5, about 18.8 s of typing.
        if (spoken > twelveLines / 42f + 0.5f)
        {
            Console.WriteLine($"    a thousand-letter speech kept typing for {spoken:0.0}s; twelve drawn lines take {twelveLines / 42f:0.0}s");
            return false;
        }

        // and more lines than the panel holds scroll between the head and the hint,
        // with the way out kept at the end
        var many = Enumerable.Range(0, 29)
            .Select(i => new DialogueScreen.Choice($"LINE {i:00}", Widgets.White, () => { })).ToList();
        many.Add(new DialogueScreen.Choice("BACK", Widgets.Dim, () => { }));
        // A DialogueScreen with its own Widgets and no NPC, used only to draw a list of 29
        // numbered lines followed by BACK.
        var scrollWidgets = new Widgets(Ui);
        var scroll = new DialogueScreen(scrollWidgets);
        (string First, string Second, string Last, int Count, float Ends) scrollLayout()
        {
            Ui.Begin(TalkWidth, TalkHeight);
            scrollWidgets.BeginFrame(new System.Numerics.Vector2(-1f, -1f));
            scroll.DrawChoicesForChecks(FlaxBlockSize, many);
            var drawn = scroll.DrawnForChecks;
            // Returns the first, second-to-last and last labels, the row count, and where the last
            // row ends, taken as its top plus 32.
            return (drawn[0].Item1.Label, drawn[^2].Item1.Label, drawn[^1].Item1.Label,
                drawn.Count, drawn[^1].Item2 + 32f);
        }

        var top = scrollLayout();
        var rows = scroll.LaidOutForChecks.Rows;
        for (int i = 0; i < 3; i++) scroll.OnScroll(-1f);
        var nextDown = scrollLayout();
        for (int i = 0; i < 100; i++) scroll.OnScroll(-1f);
        var atBottom = scrollLayout();
        var hintTop = scroll.LaidOutForChecks.HintY - 16f;
        // Every layout must show fewer rows than the 30 lines and keep BACK last. The top and
        // bottom layouts must also end at least 16 above the hint.
        if (rows >= many.Count || top.First != "LINE 00" || top.Last != "BACK" || top.Count != rows || top.Ends > hintTop
            || nextDown.First != "LINE 03" || nextDown.Last != "BACK" || nextDown.Count != rows
            || atBottom.Second != "LINE 28" || atBottom.Last != "BACK" || atBottom.Count != rows || atBottom.Ends > hintTop)
        {
            Console.WriteLine($"    thirty lines in {rows} rows: top {top}, three down {nextDown}, all the way {atBottom}, hint at {hintTop}");
            return false;
        }

        // frames must equal fixtures plus questions, meaning every greeting and every question
        // page went through renders_inside once. At least 18 questions, 4 pages giving a reason
        // and speech of at least FlaxBlockSize lines are required.
        var floor = frames == fixtures.Count + asked && asked >= 18 && reasoned >= 4
            && longest && plenty && unused && mostSpeech >= FlaxBlockSize;
        if (!floor)
        {
            Console.WriteLine($"    FLOOR: {frames} frames for {fixtures.Count} fixtures and {asked} questions, {reasoned} pages giving a reason," +
                $" five-line greeting {longest}, twelve-line page {unused}, ordinary {plenty}, most speech {mostSpeech} lines");
            return false;
        }
        Console.WriteLine($"    {frames} pages, up to {mostChoices} lines and {mostSpeech} lines of speech, all inside and clear;" +
            $" {reasoned} pages say why a line cannot be said; thirty scroll behind BACK");
        return true;

        // reads one drawn page back and says what is wrong with it, or null when it is sound
        string? renders_inside(Talk talk, string page)
        {
            var layout = talk.Box.LaidOutForChecks;
            var choices = talk.Box.DrawnForChecks;
            // The written text and the queued quads are read before any check, and frames is
            // counted before the first early return, so a page that fails is still counted.
            var written = ReadBack(Ui);
            var quads = Ui.QueuedForChecks();
            frames++;
            mostChoices = Math.Max(mostChoices, choices.Count);
            if (choices.Any(d => d.Item1.Reason.Length > 0)) reasoned++;
            // The panel's head must lie between 40 and 520, each with 0.5 of slack.
            if (layout.Top < 39.5f || layout.Top > 520.5f)
            {
                return $"{page}: the panel's head is at {layout.Top}";
            }

            // the first quad is the backdrop; everything else stays on the panel
            foreach (var quad in quads.Skip(1))
            {
                // The negated comparisons also reject a quad whose coordinates are NaN, since
                // every comparison with NaN is false.
                if (!(quad.X >= 119.5f) || !(quad.X + quad.W <= 940.5f)
                    || !(quad.Y >= layout.Top - 0.5f) || !(quad.Y + quad.H <= 980.5f))
                {
                    return $"{page}: a {quad.W}x{quad.H} quad at {quad.X},{quad.Y} is outside the panel {120f},{layout.Top} {820f}x{980f - layout.Top}";
                }
            }

            for (int first = 0; first < written.Count; first++)
            {
                for (int second = first + 1; second < written.Count; second++)
                {
                    var one = written[first];
                    var other = written[second];
                    // The overlap test uses strict inequalities, so words that only touch are
                    // allowed. A word spanning X 100–160 and one starting at 160 pass, because 160
                    // < 160 is false.
                    if (one.X < other.Right && other.X < one.Right && one.Y < other.Bottom && other.Y < one.Bottom)
                    {
                        return $"{page}: '{one.Text}' at {one.X},{one.Y} is drawn over '{other.Text}' at {other.X},{other.Y}";
                    }
                }
            }

            // Speech is taken as the scale-2 text that starts between SpeechY and the first
            // choice.
            var speech = written.Where(w => w.Scale == 2 && w.Y >= layout.SpeechY - 0.5f && w.Y < layout.ChoicesY).ToList();
            mostSpeech = Math.Max(mostSpeech, speech.Count);
            if (speech.Count == 0)
            {
                return page + ": nothing is said";
            }
            if (speech.Max(w => w.Bottom) > layout.ChoicesY)
            {
                return $"{page}: the speech runs down to {speech.Max(w => w.Bottom)}, past the first choice at {layout.ChoicesY}";
            }

            var expected = layout.ChoicesY;
            // Rows must stack with no extra space beyond 4 between them. If choices start at 784
            // and the first row's HeightOf is 32, the second row must be at 820, give or take 0.5.
            for (int row = 0; row < choices.Count; row++)
            {
                if (MathF.Abs(choices[row].Item2 - expected) > 0.5f)
                {
                    return $"{page}: choice {row} is at {choices[row].Item2}, not {expected}";
                }
                expected += DialogueScreen.HeightOf(choices[row].Item1) + 4f;
            }

            var lastEnds = choices[^1].Item2 + DialogueScreen.HeightOf(choices[^1].Item1);
            if (lastEnds > layout.HintY - 16f)
            {
                return $"{page}: the last choice ends at {lastEnds}, against the hint at {layout.HintY}";
            }
            // The hint is matched at exactly HintY, with no tolerance.
            if (!written.Any(w => w.Y == layout.HintY && w.Text.StartsWith("SPACE SKIPS THE TYPING", StringComparison.Ordinal)))
            {
                return $"{page}: the hint is not drawn at {layout.HintY}";
            }
            if (choices[^1].Item1.Label is not ("SAY NOTHING AND WALK AWAY" or "BACK"))
            {
                return page + ": the last line is '" + choices[^1].Item1.Label + "', not the way out";
            }
            if (choices.Count != layout.Rows)
            {
                return $"{page}: {choices.Count} lines drawn of {layout.Rows}";
            }
            return null;
        }
    }

    /// <summary>The long answer and its way out, as a player reads it: the far lands line wraps
    /// across panel lines, is tagged only where it starts, and keeps a gap before the way out.</summary>
    private static bool way_out_clears_wrapped_line()
    {
        // Two choices are drawn into a fresh frame: the far lands line, tagged as starting a
        // quest, and the way out.
        const string farLands = "I'M TRYING TO GET TO THE FAR LANDS, BUT MY BOAT WAS DESTROYED.";
        var offers = new List<DialogueScreen.Choice>
        {
            new(farLands, Widgets.Legend, () => { }) { Tag = "[STARTS QUEST]" },
            new("SAY NOTHING AND WALK AWAY", Widgets.Dim, () => { }),
        };
        var widgets = new Widgets(Ui);
        var box = new DialogueScreen(widgets);
        Ui.Begin(TalkWidth, TalkHeight);
        widgets.BeginFrame(new System.Numerics.Vector2(-1f, -1f));
        box.DrawChoicesForChecks(6, offers);
        var drawn = ReadBack(Ui);
        var laid = box.DrawnForChecks;
        if (drawn.Any(w => w.Scale != 2))
        {
            return Fail($"    an option drew at scale {drawn.First(w => w.Scale != 2).Scale}: {drawn.First(w => w.Scale != 2).Text}");
        }

        var farTop = laid[0].Item2;
        var farFoot = farTop + DialogueScreen.HeightOf(laid[0].Item1);
        // Text whose top falls from the first row's Y up to, but not including, its foot counts as
        // part of the far lands line.
        var farLines = drawn.Where(w => w.Y >= farTop && w.Y < farFoot).ToList();
        if (farLines.Select(w => w.Y).Distinct().Count() < 2)
        {
            return Fail("    the far lands did not wrap onto a second line");
        }

        // Words are read top to bottom, then left to right. The tag is removed and the double
        // space it leaves is closed up, and only the first GroundY characters of the line are
        // compared.
        var reading = string.Join(" ",
            farLines.OrderBy(w => w.Y).ThenBy(w => w.X).Select(w => w.Text));
        if (!reading.Replace("[STARTS QUEST]", "").Replace("  ", " ").Trim().StartsWith(farLands[..GroundY], StringComparison.Ordinal))
        {
            return Fail($"    the far lands read '{reading}'");
        }

        if (!farLines.Any(w => w.Text.Contains("[STARTS QUEST]")))
        {
            return Fail("    no [STARTS QUEST] on the line that starts one");
        }

        // Any STARTS QUEST text at or below the foot of the far lands row fails, so the tag may
        // only appear within that row.
        if (drawn.Any(w => w.Y >= farFoot && w.Text.Contains("STARTS QUEST")))
        {
            return Fail("    [STARTS QUEST] on a line that starts nothing");
        }

        // The way out must start at least 4 below the far lands' foot, with 0.5 of slack. Fail
        // runs only when that check is false.
        return laid[1].Item2 >= farFoot + 4f - 0.5f
            || Fail($"    the way out at {laid[1].Item2} stands over the far lands' foot at {farFoot}");
    }

    /// <summary>A line that begins a quest asks before it is said: the question shows the advice,
    /// NOT YET goes back with nothing begun, ESC goes back to the talk the same way, and CONTINUE says it.</summary>
    private static bool starting_a_quest_is_asked_first()
    {
        // All four story hooks are set before the first frame is drawn, and StoryChosen counts how
        // many times the line was actually said.
        var talk = new Talk(Ui, NpcTypeDatabase.Shipped().First());
        const string offer = "SO, ABOUT GETTING TO THE FAR LANDS...";
        const string advice = "YOU'LL WANT TO MAKE SURE YOU HAVE FOOD.";
        int said = 0;
        talk.Box.StoryOffer = _ => offer;
        talk.Box.StoryStartsQuest = _ => true;
        talk.Box.StoryConfirm = _ => advice;
        talk.Box.StoryChosen += _ => said++;
        // Clicks the middle of a button the box recorded, then draws the frame that shows it.
        bool press_the((float X, float Y, float W, float H) button)
        {
            // Clicks the centre of the rectangle. A button at 100,200 that is 80 by 40 is clicked
            // at 140,220.
            bool was = talk.Widgets.Click(new System.Numerics.Vector2(button.X + button.W * 0.5f, button.Y + button.H * 0.5f), false);
            talk.Frame();
            return was;
        }
        talk.Box.SayItAll();
        talk.Frame();

        if (talk.Row(offer) is not { } row)
        {
            return Fail("    the story's line is not in the box");
        }

        if (row.Item1.Tag != "[STARTS QUEST]")
        {
            return Fail("    the line that begins a quest does not say so");
        }

        // The first press must open the question carrying the advice text, and must not say the
        // line yet.
        if (!talk.Press(offer) || said != 0 || talk.Box.AskingForChecks != advice)
        {
            return Fail($"    choosing it said it at once ({said}) or asked '{talk.Box.AskingForChecks}'");
        }

        var words = string.Join(" ", ReadBack(talk.Ui).Select(w => w.Text));
        if (!words.Contains("CONTINUE?") || !words.Contains("FOOD") || !words.Contains("NOT YET"))
        {
            return Fail($"    the question reads '{words}'");
        }

        // while it is asked, the rows under it take no press
        if (talk.Press(offer) || talk.Press("SAY NOTHING AND WALK AWAY") || said != 0 || talk.Box.AskingForChecks == null)
        {
            return Fail("    a line under the question answered a press");
        }

        // NOT YET must close the question with nothing said. The next press then checks that the
        // question can be asked again.
        if (!press_the(talk.Box.NotYetForChecks) || said != 0 || talk.Box.AskingForChecks != null)
        {
            return Fail("    NOT YET did not go back with nothing begun");
        }

        if (!talk.Press(offer) || talk.Box.AskingForChecks == null)
        {
            return Fail("    chosen again, it did not ask again");
        }

        // BackOut must close the question and leave the box still speaking.
        if (!talk.Box.BackOut() || said != 0 || talk.Box.AskingForChecks != null || talk.Box.Speaking == null)
        {
            return Fail("    ESC did not go back to the talk");
        }

        // and CONTINUE is the line itself: it says the line and leaves
        talk.Frame();
        if (!talk.Press(offer) || !press_the(talk.Box.ContinueForChecks))
        {
            return Fail("    CONTINUE did not answer a press");
        }

        // CONTINUE must say the line exactly once and leave no question open.
        return said == 1 && talk.Box.AskingForChecks == null
            || Fail($"    CONTINUE said the line {said} times");
    }
}
