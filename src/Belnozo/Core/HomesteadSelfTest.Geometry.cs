/*
 * Sets up a POI bench whose structures, assets and databases all live in a temporary folder. It
 * also keeps enough state to undo every global it touches. The constructor writes the parity
 * structures as JSON and redirects the structures path to them. It saves the parity assets and
 * swaps the static asset resolver to that database. Dispose restores the layout values, the
 * resolver and the path in turn. Set and Tool write private bench fields through reflection. Frame
 * draws once and condenses the quads inside the viewport into a count and an order-sensitive hash
 * of their corners and colours.
 */
using System.Numerics;
using System.Reflection;
using System.Text.Json;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    /// <summary>A POI bench over a temporary structures folder and asset database.</summary>
    private sealed class PoiParityRig : IDisposable
    {
        /// <summary>
        /// Only instance, non-public fields are found with these flags; a public or static field
        /// makes Set throw.
        /// </summary>
        private static readonly BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

        private readonly string _dir;
        private readonly string? _oldStructures;
        private readonly Func<string, AssetBlueprint?>? _oldResolve;
        private readonly List<(FieldInfo Field, float Value)> _layout;

        public PoiParityRig()
        {
            // The list returned here is what Dispose passes to RestoreGmLayout.
            _layout = ZeroGmLayout();
            _dir = Path.Combine(Path.GetTempPath(), "belnozo_hs_parity_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(_dir, "structures"));
            foreach (StructureDefinition parity in ParityStructures())
                File.WriteAllText(Path.Combine(_dir, "structures", parity.Name + ".json"), JsonSerializer.Serialize(parity, ParityJson));
            _oldStructures = Paths.StructuresOverride;
            Paths.StructuresOverride = Path.Combine(_dir, "structures");
            // Reset runs only after the override is in place.
            StructureLibrary.Reset();

            Widgets = new Widgets(Ui);
            AssetDatabase assets = new(Path.Combine(_dir, "assets"));
            assets.Load();
            foreach (AssetBlueprint bridge in ParityAssets())
                assets.Save(bridge);
            _oldResolve = BuildingDesign.ResolveAsset;
            // This static hook is shared by all BuildingDesign users until Dispose puts
            // _oldResolve back.
            BuildingDesign.ResolveAsset = assets.Find;
            Bench = new PoiForgeScreen(Widgets, new PoiDatabase(Path.Combine(_dir, "pois")),
                new DungeonDatabase(Path.Combine(_dir, "dungeons")), new MobDatabase(Path.Combine(_dir, "mobs")),
                new ItemDatabase(Path.Combine(_dir, "items")), assets);
        }

        public UiRenderer Ui { get; } = new();
        public Widgets Widgets { get; }
        public PoiForgeScreen Bench { get; }

        public void Dispose()
        {
            RestoreGmLayout(_layout);
            BuildingDesign.ResolveAsset = _oldResolve;
            Paths.StructuresOverride = _oldStructures;
            // Reset follows the path restore, mirroring the order used in the constructor.
            StructureLibrary.Reset();
            try { Directory.Delete(_dir, recursive: true); }
            catch (IOException) { }
        }

        public void Set(string field, object value)
        {
            // A missing name throws with the field named. A value of the wrong type makes SetValue
            // throw ArgumentException.
            FieldInfo info = typeof(PoiForgeScreen).GetField(field, Private) ?? throw new InvalidOperationException("the POI bench has no field " + field);
            info.SetValue(Bench, value);
        }

        public void Tool(string name)
        {
            FieldInfo current = typeof(PoiForgeScreen).GetField("_tool", Private)!;
            // The name must match a member of the field's enum type exactly, or Enum.Parse throws.
            current.SetValue(Bench, Enum.Parse(current.FieldType, name));
        }

        /// <summary>Builds one frame and hands back how many quads fall inside the viewport, with a print of their corners and colours.</summary>
        public (int Shown, ulong Print) Frame(int width = 1920, int height = 1080)
        {
            Ui.Begin(width, height);
            Widgets.BeginFrame(new Vector2(-1f, -1f));
            Bench.Draw(width, height);

            (float vx, float vy, float vw, float vh) = Bench.ViewportForChecks;
            List<UiRenderer.QueuedQuad> quads = Ui.QueuedForChecks();
            ulong print = 14695981039346656037UL;
            // Each float's raw bits are XORed into the running value, which is then multiplied
            // with ulong wraparound. The same quads in another order therefore give a different
            // print.
            void Mix(float value) => print = (print ^ (uint)BitConverter.SingleToInt32Bits(value)) * 1099511628211UL;
            // Each edge allows 1 px of slack. For a viewport at (100, 50) sized 800x600, x may run
            // from 99 to 901 and y from 49 to 651.
            bool Inside(Vector2 point) => point.X >= vx - 1f && point.X <= vx + vw + 1f && point.Y >= vy - 1f && point.Y <= vy + vh + 1f;

            int shown = 0;
            for (int i = 0; i < quads.Count; i++)
            {
                (Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3) = Ui.CornersForChecks(i);
                // A quad with even one corner outside is neither counted nor mixed into the print.
                if (!Inside(p0) || !Inside(p1) || !Inside(p2) || !Inside(p3)) continue;
                shown++;
                foreach (Vector2 corner in new[] { p0, p1, p2, p3 })
                {
                    Mix(corner.X);
                    Mix(corner.Y);
                }
                Vector4 tint = quads[i].Colour;
                Mix(tint.X);
                Mix(tint.Y);
                Mix(tint.Z);
                Mix(tint.W);
            }
            return (shown, print);
        }
    }
}
