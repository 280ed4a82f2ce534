using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Core;

public static partial class PairDragSelfTest
{
    /// A forge screen editing one item over a throwaway item database,
    /// drawn at 1920x1080 with the pointer off the canvas.
    private sealed class ForgeRig : IDisposable
    {
        /// <summary>
        /// A fresh directory per rig keeps parallel or repeated runs from sharing an item database;
        /// Dispose removes it.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "belnozo_pairdrag_forgerig_" + Guid.NewGuid().ToString("N"));
        private readonly UiRenderer _ui = new UiRenderer();
        private readonly Widgets _widgets;

        public ForgeRig(ItemDefinition item)
        {
            Directory.CreateDirectory(_dir);
            _widgets = new Widgets(_ui);
            Screen = new ForgeScreen(_widgets, new ItemDatabase(_dir, seedDerived: false));
            Screen.EditDesign(item);
        }

        public ForgeScreen Screen { get; }

        public ForgeDesign Design => Screen.DesignForChecks ?? throw new InvalidOperationException("the forge opened no design");

        public List<string> Draw() => DrawWords().Select(w => w.Text.Trim()).ToList();

        /// Draws two frames so the screen settles, then reads back the words
        /// the second one queued.
        public List<PhysicsSelfTest.Written> DrawWords()
        {
            // The first pass lets the screen settle; only the words queued by the second Begin are
            // read back.
            for (int pass = 0; pass < 2; pass++)
            {
                _ui.Begin(1920, 1080);
                // A pointer at (-1, -1) lies off the canvas, so no widget reads as hovered.
                _widgets.BeginFrame(new Vector2(-1f, -1f));
                Screen.Draw(1920, 1080);
            }
            return PhysicsSelfTest.ReadBack(_ui);
        }

        public void Dispose()
        {
            // A directory that is still locked is left behind rather than failing the test.
            try { Directory.Delete(_dir, true); }
            catch (IOException) { }
        }
    }
}
