using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    /// <summary>The source of a scattering world with none of the generated one's ore and features.</summary>
    private sealed class StanceWorld : IVoxelSource
    {
        private readonly Dictionary<(int X, int Y, int Z), BlockType> _blocks = new();

        public void Set(int x, int y, int z, BlockType type)
        {
            // Setting Air removes the entry, so the dictionary only ever holds solid blocks.
            if (type == BlockType.Air) _blocks.Remove((x, y, z));
            else _blocks[(x, y, z)] = type;
        }

        /// <summary>
        /// Any position not set reads as Air, which makes an unset world empty.
        /// </summary>
        public BlockType GetBlock(int wx, int wy, int wz) => _blocks.TryGetValue((wx, wy, wz), out BlockType found) ? found : BlockType.Air;
        /// <summary>
        /// Every position counts as loaded, so nothing waits on chunks.
        /// </summary>
        public bool IsLoaded(int wx, int wy, int wz) => true;
    }

    /// <summary>Cleared footing with a table on it inside <paramref name="Office"/>'s own frame.</summary>
    private sealed record OfficeStage(
        StanceWorld World, StructureDefinition Office, BuildingBlueprint Design, BuildingFurnitureItem Table, AssetBlueprint Asset,
        float HalfX, float HalfZ, Vector3 Centre, int OriginX, int OriginY, int OriginZ)
    {
        /// <summary>
        /// One above the origin, so things stand on top of the origin block rather than inside it.
        /// </summary>
        public float Floor => OriginY + 1f;
    }

    /// <summary>One claim's homestead and the host that keeps it.</summary>
    private sealed class EditRig
    {
        public required TerrainGenerator World { get; init; }
        public required ClaimHost Host { get; init; }
        public required string Id { get; init; }
        public required List<(int X, int Z)> Cells { get; init; }

        /// <summary>
        /// Looked up on every access, so it always reflects the keeper's latest record after an
        /// Arrange.
        /// </summary>
        public HomesteadRecord Record => Host.Keeper.Get(Id);

        /// <summary>How many of an asset the player carries in the bag.</summary>
        public int Count(string asset) => HomesteadOffice.AssetsInBag(Host.Player, asset);

        /// <summary>Adds <paramref name="count"/> of an asset straight into the bag.</summary>
        public void Give(string asset, int count)
        {
            ItemDefinition definition = ItemDefinition.NewAsset(asset, ParityOf(asset).Name);
            definition.Count = count;
            Host.Player.Inventory.TryAdd(definition);
        }
        /// <summary>
        /// A copy, so a check can change the plan without touching the stored record before
        /// Arrange.
        /// </summary>
        public HomesteadPlan Plan() => Record.Plan.Copy();
        public HomesteadOffice.ArrangeResult Arrange(HomesteadPlan plan, int? revision = null, HomesteadOffice.PlacementExtras? extras = null)
            => HomesteadOffice.Arrange(Host, Id, revision ?? Record.Revision, plan, extras);
    }

    /// <summary>A flat view that keeps every facet it is handed and flips depth on directions.</summary>
    private sealed class FlatView(List<PoiPieces.Facet> facets) : PoiPieces.IView
    {
        public Vector3 ToView(Vector3 point) => point;
        /// <summary>
        /// Only Z is negated; points pass through unchanged, so positions keep their sign while
        /// directions face the other way.
        /// </summary>
        public Vector3 RotateDir(Vector3 direction) => new(direction.X, direction.Y, -direction.Z);
        public Vector2 Project(Vector3 view) => new(view.X, view.Y);
        public void Add(PoiPieces.Facet facet) => facets.Add(facet);
    }

    /// <summary>Answers plan requests from a fixed set of structures.</summary>
    private sealed partial class FixedPlans(params StructureDefinition[] definitions) : IPlanResolver;
}
