/*
 * Drives a building forge screen with a temporary world database and plan shelf, and counts the
 * events it raises. It can also open a drafting bench session for the player it holds. Click, Drag
 * and RightClick turn world points into screen points through the forge, draw frames with the
 * pointer there, then press and release. Dispose closes any bench session, clears the forge
 * chrome's bench line and removes the folder.
 */
using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    private sealed class TableRig : IDisposable
    {
        public readonly string Dir = TableTemp("rig");
        public readonly UiRenderer Ui = new();
        public readonly Widgets Draw;
        public readonly BuildingDatabase Database;
        public readonly BuildingForgeScreen Forge;
        public readonly PlanShelf Shelf;
        public readonly Player Who = new();
        public readonly List<SavedPlan> Kept = new();
        /// <summary>
        /// Each counter goes up by one every time its matching forge event fires.
        /// </summary>
        public int Struck, Left, Closed, Back;
        public static readonly Vector2 Away = new(-1f, -1f);
        public const int Width = 1920, Height = 1080;

        public TableRig(bool craftingOpen)
        {
            Draw = new Widgets(Ui);
            // Assets come from the real design path, not the rig's folder.
            AssetDatabase assets = new(Paths.AssetDesigns);
            assets.Load();
            Database = new BuildingDatabase(Path.Combine(Dir, "world"));
            Forge = new BuildingForgeScreen(Draw, Database, assets);
            Shelf = new PlanShelf(Path.Combine(Dir, "shelf"), owner: 0);
            Forge.ShelfForChecks(Shelf);
            Forge.Struck += () => Struck++;
            Forge.LeaveRequested += () => Left++;
            Forge.CloseRequested += () => Closed++;
            Forge.BackRequested += () => Back++;
            Forge.PlanKept += plan => Kept.Add(plan);
            if (craftingOpen)
                BenchSession.Open(BenchKind.Drafting, Who);
        }

        public void Frame(Vector2 mouse)
        {
            Ui.Begin(Width, Height);
            Draw.BeginFrame(mouse);
            Forge.Draw(Width, Height);
        }

        public void Click(Vector3 at)
        {
            // A frame is drawn with the pointer off-surface before the world point is converted.
            // The press and release then follow a frame with the pointer on that point.
            Frame(Away);
            Vector2 point = Forge.ScreenForChecks(at);
            Frame(point);
            Forge.PressForChecks(point);
            Forge.ReleaseForChecks(point);
        }

        public void Drag(Vector3 from, Vector3 to)
        {
            Frame(Away);
            Vector2 start = Forge.ScreenForChecks(from);
            Vector2 end = Forge.ScreenForChecks(to);
            // The drag gets just two frames, one at the start and one at the end, with no
            // positions in between.
            Frame(start);
            Forge.PressForChecks(start);
            Frame(end);
            Forge.ReleaseForChecks(end);
        }

        public void RightClick(Vector3 at)
        {
            Frame(Away);
            Vector2 point = Forge.ScreenForChecks(at);
            Frame(point);
            Forge.RightClickForChecks(point);
        }

        public void Dispose()
        {
            // Runs even when no session was opened in the constructor.
            BenchSession.Close();
            ForgeChrome.BenchLine = null;
            ForgeChrome.BenchLineAction = null;
            TableClean(Dir);
        }
    }
}
