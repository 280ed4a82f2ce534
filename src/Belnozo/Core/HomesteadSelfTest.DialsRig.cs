/*
 * Runs the quest bench headlessly over a throwaway folder so homestead checks can read what a
 * frame writes and click it. The constructor points the town-needs path at the folder and can seed
 * the homestead file, either through the book or as raw text. It then loads every book from that
 * folder and opens a QuestForgeScreen. Frame draws at a fixed size and reads the written text
 * back. Click and PressRow draw a fresh frame, find a row by its text and click at an offset from
 * it. Dispose puts back the rules and the path captured when the rig was built.
 */
using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

/// <summary>The headless homestead checks.</summary>
internal static partial class HomesteadSelfTest
{
    /// <summary>Everything that pours one frame of the page down the pen, plus the two write-backs behind its buttons.</summary>
    private sealed partial class DialsRig : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "belnozo_dials_" + Guid.NewGuid().ToString("N"));
        public readonly UiRenderer Ui = new();
        /// <summary>
        /// This is a field initializer, so it runs before the constructor body calls
        /// HomesteadBook.Reset. That lets Dispose hand back the rules that were in force before the
        /// rig existed.
        /// </summary>
        private readonly HomesteadRules _before = HomesteadBook.Current;
        private readonly string? _override = Paths.TownNeedsOverride;

        public DialsRig(HomesteadRules? file = null, bool withBook = true, bool withItems = false, string? raw = null)
        {
            Directory.CreateDirectory(Folder);
            // The old value was captured in _override and is restored in Dispose.
            Paths.TownNeedsOverride = Folder;
            HomesteadBook.Reset();
            _withBook = withBook;

            // Seeded rules go through Set and Save on a separate book instance, before the rig's
            // own Book is loaded.
            if (file is not null)
            {
                HomesteadBook onDisk = HomesteadBook.In(Folder);
                onDisk.Set(file);
                onDisk.Save();
            }
            // Raw text is written straight to the book's file path after any seeded rules,
            // bypassing Set and Save.
            if (raw is not null)
                File.WriteAllText(HomesteadBook.In(Folder).FilePath, raw);

            Widgets = new Widgets(Ui);
            _needs = new TownNeedDatabase(Path.Combine(Folder, "needs"));
            _needs.Load();
            _achievements = AchievementBook.In(Folder);
            _achievements.Load();
            _pay = QuestRewardBook.In(Folder);
            _pay.Load();
            _clearing = AreaClearingBook.In(Folder);
            _clearing.Load();
            Xp = PlayXpBook.In(Folder);
            Xp.Load();
            // Loaded only after the seeding above, so it reads whatever was written to disk.
            Book = HomesteadBook.In(Folder);
            Book.Load();
            // Without withItems, Items stays null and the bench is built with a null item
            // database.
            if (withItems)
            {
                Items = new ItemDatabase(Path.Combine(Folder, "items"));
                Items.Load();
            }

            // When withBook is false the bench gets no HomesteadBook, but Book is still loaded so
            // FilePath keeps working.
            Bench = new QuestForgeScreen(Widgets, _needs, _achievements, _pay, Items)
            {
                ClearingBook = _clearing,
                XpBook = Xp,
                HomesteadBook = withBook ? Book : null,
            };
            // The bench is opened here once; Frame and Click assume it is already open.
            Bench.Open();
        }

        /// <summary>Opens the bench again on the disk the first one left behind.</summary>
        public QuestForgeScreen Reopen()
        {
            // Only the homestead book is read fresh from disk; the needs, achievement, reward,
            // clearing and XP books are the in-memory ones from the constructor, and Book still
            // points at the first instance.
            HomesteadBook book = HomesteadBook.In(Folder);
            book.Load();
            QuestForgeScreen bench = new(Widgets, _needs, _achievements, _pay, Items)
            {
                ClearingBook = _clearing,
                XpBook = Xp,
                HomesteadBook = _withBook ? book : null,
            };
            bench.Open();
            return bench;
        }

        public string FilePath => Book.FilePath;
        public string XpFilePath => Path.Combine(Folder, "play-xp.json");
        public HomesteadRules Draft => Bench.HomesteadDraftForChecks;

        /// <summary>One frame of the bench at a fixed size, written down the pen.</summary>
        public List<PhysicsSelfTest.Written> Frame(int width = 1920, int height = 1080)
        {
            Ui.Begin(width, height);
            // The pointer is parked at (-1, -1), outside the surface, so nothing is hovered while
            // the page is read.
            Widgets.BeginFrame(new Vector2(-1f, -1f));
            Bench.Draw(width, height);
            return PhysicsSelfTest.ReadBack(Ui);
        }

        /// <summary>Presses the first row with <paramref name="text"/> that <paramref name="where"/> allows, and reports whether the bench obeyed.</summary>
        public bool Click(string text, Func<PhysicsSelfTest.Written, bool>? where = null)
        {
            // Every click draws a new frame and takes the first match in draw order. The nullable
            // cast lets FirstOrDefault return null rather than a default row.
            PhysicsSelfTest.Written? target = Frame().Where(w => w.Text == text && (where?.Invoke(w) ?? true)).Select(w => (PhysicsSelfTest.Written?)w).FirstOrDefault();
            if (target is null) return false;

            PhysicsSelfTest.Written hit = target.Value;
            // The click lands 4 px right of and below the text's recorded position, inside its
            // row. The result is whatever Widgets.Click reports.
            return Widgets.Click(new Vector2(hit.X + 4f, hit.Y + 4f));
        }

        /// <summary>
        /// A 24 px band starting at SearchY, left of LibX + 420.
        /// </summary>
        public bool InStrip(PhysicsSelfTest.Written w) => w.Y >= GmTools.SearchY && w.Y <= GmTools.SearchY + 24f && w.X < GmTools.LibX + 420f;
        public bool InLibrary(PhysicsSelfTest.Written w) => w.X < GmTools.LibX + 420f;
        /// <summary>
        /// Matches only text within 1 px of FormX + 12, which is the label column of form rows.
        /// </summary>
        public bool InForm(PhysicsSelfTest.Written w) => Math.Abs(w.X - (GmTools.FormX + 12f)) < 1f;
        public bool InFormColumn(PhysicsSelfTest.Written w) => w.X >= GmTools.FormX - 1f;
        public bool OnFoot(PhysicsSelfTest.Written w) => w.Y >= GmTools.FootY - 1f;

        /// <summary>The page's entry in the search strip.</summary>
        public bool OpenPage() => Click("HOMESTEAD", InStrip);

        public bool PickGroup(int group) => Click(HomesteadDials.Groups[group].Name, InLibrary);
        public bool Save() => Click("SAVE", OnFoot);
        public bool Revert() => Click("REVERT", OnFoot);

        /// <summary>The arrow of <paramref name="dial"/>'s own row in the form, and which way it steps.</summary>
        public bool Press(HomesteadDial dial, int direction) => PressRow(dial.Label, direction, dial.Unit);

        /// <summary>The arrow of the form row labelled <paramref name="label"/>, and which way it steps.</summary>
        public bool PressRow(string label, int direction, DialUnit unit = DialUnit.Count)
        {
            PhysicsSelfTest.Written? target = Frame().Where(w => w.Text == label && InForm(w)).Select(w => (PhysicsSelfTest.Written?)w).FirstOrDefault();
            if (target is null) return false;

            PhysicsSelfTest.Written row = target.Value;
            float middle = row.X + 150f;
            // This works out to row.Y + 4. For a label at (1000, 300), centreY is 304, the up
            // arrow of a Count dial is at x = 1252, and its down arrow is at x = 1160.
            float centreY = row.Y - 10f + 4f + 10f;
            float x = unit switch
            {
                DialUnit.Switch => middle + 22f,
                DialUnit.Pick => direction > 0 ? middle + 158f : middle + 10f,
                _ => direction > 0 ? middle + 102f : middle + 10f,
            };
            return Widgets.Click(new Vector2(x, centreY));
        }

        public void Dispose()
        {
            // IOException from the delete is swallowed so a locked temp file does not fail the
            // check. Other exceptions still propagate.
            HomesteadBook.Adopt(_before);
            Paths.TownNeedsOverride = _override;
            try { Directory.Delete(Folder, recursive: true); }
            catch (IOException) { }
        }
    }
}
