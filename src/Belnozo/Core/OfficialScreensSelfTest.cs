/*
 * Runs three self-checks and returns how many failed, and each check prints pass or FAIL with its
 * description. The first check draws the library window's toasts frame by frame against a scratch
 * library while a recording sink stands in for sound. It checks what is drawn at scale 2 or scale
 * 1 and how many sounds play as staged notices arrive. The second writes the library's sounds to a
 * scratch folder, compares them byte for byte with the bank copy and searches source files for
 * expected lines. The third only reads source text, pinning lines with Pins and their order with
 * Ordered. A failing step prints its reason through Say.
 */
namespace Belnozo.Core;

using System.Numerics;
using System.Runtime.InteropServices;

using Belnozo.Audio;

using Belnozo.Rendering;


/// <summary>
///     A toast that reports a library SAVE says it in a large heading, SAVED TO THE SERVER, over the line
///     under it (what was saved and its revision), and official_saved.wav sounds once when it appears - not
///     per repaint while it stands, and once for batches that come back together in one frame. The pull and
///     the library's warning keep the note size and no sound - they are not saves.
/// </summary>
public static class OfficialScreensSelfTest
{
    /// <summary>
    /// Each Check adds 0 or 1, so the result counts failed checks out of three, and all three run
    /// even when an earlier one fails.
    /// </summary>
    public static int Run()
    {
        var failed = 0;
        failed += Check(
            "A SAVE THE LIBRARY TOOK IS A CARD WITH THE LIBRARY'S SOUND: SAVED TO THE SERVER written large, what and the revision under it, official_saved heard once as it is shown - once for two batches that come back together, again after the gap - and a plain line or a warning is no card and no sound",
            () =>
            {
                var setup = new Setup();
                // A new GUID-named folder per run keeps this scratch library apart from other
                // runs, and the library home variable is pointed inside it.
                var home = Path.Combine(Path.GetTempPath(), "belnozo_libraryscreens_" + Guid.NewGuid().ToString("N"));
                // The old value is kept so the finally block can put it back; setting it back to
                // null removes the variable when it had none.
                var previous = Environment.GetEnvironmentVariable("BW_LIBRARY_HOME");
                Environment.SetEnvironmentVariable("BW_LIBRARY_HOME", Path.Combine(home, "home"));
                var heard = new Heard();
                // Plays go to Heard as names instead of being sounded, and the finally block
                // restores the previous sink.
                var previousSink = Sfx.Override;
                Sfx.Override = heard;
                // The journal is cleared before the try, so the finally block's null-conditional
                // Dispose skips it when construction never finished.
                setup.journal = null!;
                try
                {
                    var content = Path.Combine(home, "content");
                    Directory.CreateDirectory(Path.Combine(content, "items"));
                    File.WriteAllText(Path.Combine(content, "items", "sword.json"), "{}");
                    setup.journal = new OfficialJournal(content, "http://127.0.0.1:1", null, null, null);
                    setup.journal.Start(false);
                    // The wait polls every 10 ms with no time limit until the journal reports
                    // Ready.
                    while (!setup.journal.Ready)
                    {
                        Thread.Sleep(10);
                    }

                    // The window draws through the widgets, which draw into the renderer, and
                    // Frame reads that renderer back.
                    setup.ui = new UiRenderer();
                    setup.widgets = new Widgets(setup.ui);
                    setup.window = new OfficialWindow(setup.widgets);
                    // Revision 5 stages a plain pull line and a warning; neither passes the third
                    // argument, so neither may sound or be drawn at scale 2.
                    setup.journal.StageForShot(5, new OfficialNotice("PULLED 2 FILES FROM THE OFFICIAL LIBRARY (REVISION 5)", false),
                        new OfficialNotice("THE LIBRARY CANNOT BE REACHED - YOUR SAVES WAIT", true));
                    Frame(0.016f, ref setup, out var lines);
                    if (heard.Played.Count != 0)
                    {
                        return Say("    a plain line or a warning played [" + string.Join(", ", heard.Played) + "]");
                    }

                    // Scale 2 is how the test recognises the large heading, and scale 1 is the
                    // line under it.
                    if (lines.Any(w => w.Scale == 2))
                    {
                        return Say("    a plain line was drawn as a card");
                    }

                    // A notice whose third argument is true is the save that the card and the
                    // sound are for.
                    setup.journal.StageForShot(6, new OfficialNotice("SAVED TO THE SERVER - IRON SWORD - REVISION 6", false, true));
                    Frame(0.016f, ref setup, out var card);
                    if (!heard.Played.SequenceEqual(new[] { OfficialWindow.SavedSound }))
                    {
                        return Say($"    a save the library took played [{string.Join(", ", heard.Played)}], not {OfficialWindow.SavedSound} once");
                    }

                    if (!card.Any(w => w.Scale == 2 && w.Text.Contains("SAVED TO THE SERVER")))
                    {
                        return Say("    no large SAVED TO THE SERVER: [" + string.Join(" | ", card.Select(w => $"{w.Text}@{w.Scale}")) + "]");
                    }

                    if (!card.Any(w => w.Scale == 1 && w.Text.Contains("IRON SWORD") && w.Text.Contains("REVISION 6")))
                    {
                        return Say("    what was saved and its revision are not under the heading");
                    }

                    // Each line's right edge is its X plus BitmapFont.Measure at its scale, and
                    // anything past the 1920-wide canvas or left of 0 fails.
                    if (card.Any(w => w.X + BitmapFont.Measure(w.Text, w.Scale) > 1920 || w.X < 0))
                    {
                        return Say("    the card runs off the screen");
                    }

                    // The same notice stands for one more frame, and the count must stay at 1, so
                    // the sound follows the notice appearing rather than each draw.
                    Frame(0.016f, ref setup, out _);
                    if (heard.Played.Count != 1)
                    {
                        return Say("    the card's sound played again while it stood");
                    }

                    // Revisions 7 and 8 arrive together in one frame and must add exactly one
                    // sound, bringing the total to 2.
                    setup.journal.StageForShot(8, new OfficialNotice("SAVED TO THE SERVER - 24 FILES - REVISION 7", false, true),
                        new OfficialNotice("SAVED TO THE SERVER - 9 FILES - REVISION 8", false, true));
                    Frame(0.65000004f, ref setup, out _);
                    if (heard.Played.Count != 2)
                    {
                        return Say($"    two batches together played {heard.Played.Count - 1} sound(s), not one");
                    }

                    // Revision 9 is a save notice that comes 0.10 s later, inside what the test
                    // calls the gap, so the count must stay at 2.
                    setup.journal.StageForShot(9, new OfficialNotice("ALREADY ON THE SERVER - WOLF - REVISION 9", false, true));
                    Frame(0.10f, ref setup, out _);
                    if (heard.Played.Count != 2)
                    {
                        return Say("    a save inside the gap played a second sound");
                    }

                    // Revision 10 follows a 0.60 s frame and must add the third sound.
                    setup.journal.StageForShot(10, new OfficialNotice("SAVED TO THE SERVER - TOWN_HALL - REVISION 10", false, true));
                    Frame(0.60f, ref setup, out _);
                    // Because of the ||, Say runs and returns false only when the count is not 3.
                    return heard.Played.Count == 3 || Say($"    a save after the gap played {heard.Played.Count - 2} sound(s), not one");
                }
                finally
                {
                    // Restoration runs even when a step returns early or throws, and an
                    // IOException while deleting the folder is swallowed so it does not fail the
                    // check.
                    Sfx.Override = previousSink;
                    setup.journal?.Dispose();
                    Environment.SetEnvironmentVariable("BW_LIBRARY_HOME", previous);
                    try
                    {
                        Directory.Delete(home, true);
                    }
                    catch (IOException)
                    {
                    }
                }
            });

        failed += Check(
            "THE SOUND IS IN THE BANK: content/sfx/official_saved.wav is exactly what SoundSmith writes (a re-run of \"--makesounds official\" changes nothing), under a second, and the full regeneration writes it too",
            () =>
            {
                var scratch = Path.Combine(Path.GetTempPath(), "belnozo_officialsound_" + Guid.NewGuid().ToString("N"));
                try
                {
                    // WriteOfficialSounds returns the names it wrote, and that list must be
                    // exactly the one saved sound.
                    var written = SoundSmith.WriteOfficialSounds(scratch);
                    if (!written.SequenceEqual([OfficialWindow.SavedSound]))
                    {
                        return Say("    the library's sounds are [" + string.Join(", ", written) + "]");
                    }

                    var bank = Path.Combine(Paths.Sfx, OfficialWindow.SavedSound + ".wav");
                    var made = Path.Combine(scratch, OfficialWindow.SavedSound + ".wav");
                    if (!File.Exists(bank))
                    {
                        return Say("    official_saved.wav is not in content/sfx (Belnozo --makesounds official writes it)");
                    }

                    // The bank copy must equal a fresh generation byte for byte, which is what the
                    // description's claim that a re-run changes nothing rests on.
                    if (!File.ReadAllBytes(bank).SequenceEqual(File.ReadAllBytes(made)))
                    {
                        return Say("    content/sfx/official_saved.wav is not what SoundSmith writes");
                    }

                    var length = new FileInfo(made).Length;
                    // The fresh file's length must lie in the closed range 40000 to 88244, and a
                    // failure reports the actual length.
                    if (length is < 40000 or > 88244)
                    {
                        return Say($"    {OfficialWindow.SavedSound}.wav is {length} bytes (want a short sound, under a second)");
                    }

                    // The last two conditions are text searches in source files resolved from
                    // SourceRoot; the first path climbs from Core to the Audio folder.
                    return Pins(Source("..", "Audio", "SoundSmith.cs"),
                               ("foreach (string officialSound in WriteOfficialSounds(directory)) written.Add(officialSound);",
                                "the full --makesounds does not write it"))
                           && Pins(Source("..", "Program.cs"),
                               ("args[1] == \"official\"", "--makesounds official is not a command"));
                }
                finally
                {
                    try
                    {
                        Directory.Delete(scratch, true);
                    }
                    catch (IOException)
                    {
                    }
                }
            });

        failed += Check(
            "NO TURNING MODEL OVER A BOX: the library's window and a forge's prompts are in ModalOpen (the 3D pass stops for them) and in the question guard's list, the window's test is its draw's own, the window keeps its keys, typing, presses and releases ahead of the guard, and the Mobs tab draws no person under its NPC TYPES or loot panel",
            () =>
            {
                // These four files sit under the Core folder and are only read, not run, so this
                // check pins the wording and order of lines.
                var game = Source("Game.cs");
                var questions = Source("GameQuestions.cs");
                var official = Source("GameOfficial.cs");
                var forge = Source("MobForgeScreen.cs");
                // The && chain stops at the first failing pin, so only that one reason is printed.
                return Pins(game,
                           ("|| ChatOpen   // CHAT (GameChat)", "ModalOpen lost the chat"),
                           ("|| ForgePromptUp || OfficialWindowUp;", "ModalOpen does not name the forge's prompts and the library's window: a turning model is drawn in front of them"),
                           ("case Screen.MobForge when _mobForge.PaintingPerson && !_mobForge.PersonCovered:",
                               "the Mobs tab draws its person under its own panels"))
                       && Ordered(game, "if (ModalOpen)\n        {\n            Widgets.ForgetTip();",
                           "case Screen.Portal when _portal.IsOpen && _portal.ShowsPreview:",
                           "the Portal's turning piece is drawn before the 3D pass asks ModalOpen")
                       && Ordered(game, "if (OfficialKey(key)) return;", "if (Question.KeyDown(key)) return;",
                           "the guard takes the window's keys")
                       && Ordered(game, "if (OfficialCharacter(c)) return;", "if (Question.Typed()) return;",
                           "the guard takes the sign-in's typing")
                       && Ordered(game, "OfficialRelease()) return;", "if (Question.Release(button)) return;",
                           "the guard takes the window's releases")
                       && Ordered(game, "OfficialPress(ToUiSpace(mouse.Position))) return;",
                           "if (Question.Press(button, ToUiSpace(mouse.Position))) return;", "the guard takes the window's presses")
                       && Pins(questions, ("|| OfficialWindowUp ||", "the question guard does not know the library's window"))
                       && Pins(official,
                           ("private bool OfficialWindowUp => _officialWindow is { IsOpen: true } && Edition.GamemakerTools && !Online;",
                               "the window's box test changed"),
                           ("if (!Edition.GamemakerTools || Online) return;", "the window's draw is not under the box test's own condition"))
                       && Pins(forge, ("public bool PersonCovered => _typePanel.IsOpen || _lootPanel.IsOpen;",
                           "the Mobs tab does not say when a panel stands over its person"));
            });

        return failed;
    }

    private static string SourceRoot()
    {
        // Walks up from the build output to the folder holding Belnozo.slnx; if none is found,
        // it falls back to the current directory.
        DirectoryInfo? directory = new(AppContext.BaseDirectory);
        while (directory is not null && !File.Exists(Path.Combine(directory.FullName, "Belnozo.slnx")))
        {
            directory = directory.Parent;
        }

        // The result is always src/Belnozo/Core under the root found, so after the fallback it is
        // relative to the current directory.
        return Path.Combine(directory?.FullName ?? ".", "src", "Belnozo", "Core");
    }

    private static string Source(params string[] parts) =>
        File.ReadAllText(Path.Combine([SourceRoot(), ..parts])).Replace("\r\n", "\n");

    /// <summary>
    /// Returns true only when every needle appears as an ordinal substring, and true when there are
    /// no pins. At the first missing needle it prints that pin's reason and stops, so later pins go
    /// unchecked.
    /// </summary>
    private static bool Pins(string text, params (string Needle, string Why)[] pins)
    {
        foreach ((string? needle, string? why) in pins)
        {
            if (!text.Contains(needle, StringComparison.Ordinal))
            {
                return Say("    " + why);
            }
        }

        return true;
    }

    /// <summary>
    /// Only the first occurrence of each string is used. For example, positions 120 and 340 pass,
    /// while 340 and 120, or -1 for either, print the reason and return false.
    /// </summary>
    private static bool Ordered(string text, string first, string second, string why)
    {
        int a = text.IndexOf(first, StringComparison.Ordinal);
        int b = text.IndexOf(second, StringComparison.Ordinal);

        return a >= 0 && b > a || Say("    " + why);
    }

    /// <summary>
    /// Always returns false, so a failure can be printed and returned in one expression, as in
    /// return Say(...) or cond || Say(...).
    /// </summary>
    private static bool Say(string why)
    {
        Console.WriteLine(why);

        return false;
    }

    /// <summary>
    /// A throwing test is printed with its exception type and message and counted as a failure, so
    /// it does not stop later checks. The method returns 1 for a failure and 0 for a pass.
    /// </summary>
    private static int Check(string name, Func<bool> test)
    {
        bool ok;
        try
        {
            ok = test();
        }
        catch (Exception ex)
        {
            Console.WriteLine("    threw " + ex.GetType().Name + ": " + ex.Message);
            ok = false;
        }

        Console.WriteLine("  " + (ok ? "pass" : "FAIL") + "  " + name);

        return ok ? 0 : 1;
    }

    /// <summary>One frame of the window's own toasts, as where it stands and what it wrote.</summary>
    private static void Frame(float dt, ref Setup setup, out List<PhysicsSelfTest.Written> lines)
    {
        // Each frame begins a new 1920 by 1080 batch, so ReadBack returns only this frame's lines.
        setup.ui.Begin(1920, 1080);
        // The mouse sits at (-1, -1), off the canvas, so nothing is hovered.
        setup.widgets.BeginFrame(new Vector2(-1, -1));
        // dt is the only time the toasts see between frames in this test.
        setup.window.DrawToasts(1920, 60, setup.journal, dt);
        lines = PhysicsSelfTest.ReadBack(setup.ui);
    }

    /// <summary>
    /// The four objects travel together by ref through Frame.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct Setup
    {
        public OfficialJournal journal;
        public UiRenderer ui;
        public Widgets widgets;
        public OfficialWindow window;
    }

    /// <summary>
    /// Both play methods record only the name and drop volume, pitch and position, so the checks
    /// compare sequences of names.
    /// </summary>
    private sealed class Heard : ISoundSink
    {
        public readonly List<string> Played = [];

        public void Play(string name, float volume = 1, float pitch = 1) => Played.Add(name);

        public void PlayAt(string name, Vector3 position, float volume = 1, float pitch = 1) => Played.Add(name);
    }
}
