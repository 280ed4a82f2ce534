// The trap kinds' models and where their parts stand at any moment.
using Belnozo.Items;
using System.Linq;
using System.Numerics;
using Features = Belnozo.World.Features;

namespace Belnozo.Rendering;

/// <summary>
/// A model-drawn trap part: its asset, where it stands, its pose and the box that stands in
/// for it.
/// </summary>
public readonly record struct TrapPart(
    string Asset, Vector3 World, Matrix4x4 Pose, TrapModelBox? Box, TrapStandIn Stand)
{
    /// <summary>The trap model asset (one of <see cref="TrapPose.Assets"/>).</summary>
    public string Asset { get; init; } = Asset;

    /// <summary>The part's translation this frame — where its anchor stands.</summary>
    public Vector3 World { get; init; } = World;

    /// <summary>The part's pose on top of <see cref="World"/> — scale and orientation.</summary>
    public Matrix4x4 Pose { get; init; } = Pose;

    /// <summary>Its bind-pose model bounds; null when the model asset could not be read.</summary>
    public TrapModelBox? Box { get; init; } = Box;

    /// <summary>The oriented box that stands in for the part.</summary>
    public TrapStandIn Stand { get; init; } = Stand;

    /// <summary>The eight corners of the bind-pose bounds in world space; all zero without bounds.</summary>
    public Vector3[] WorldCorners()
    {
        var corners = new Vector3[8];
        // With no bounds all eight corners stay at zero, so WorldBounds gives a zero box at the
        // origin rather than at World.
        if (Box is not { } box) return corners;
        int i = 0;
        // Corner index bits are x, y, z from high to low: index 0 is Lo,Lo,Lo and index 7 is
        // Hi,Hi,Hi.
        foreach (float x in new[] { box.Lo.X, box.Hi.X })
            foreach (float y in new[] { box.Lo.Y, box.Hi.Y })
                foreach (float z in new[] { box.Lo.Z, box.Hi.Z })
                    corners[i++] = World + Vector3.Transform(new Vector3(x, y, z), Pose);
        return corners;
    }

    /// <summary>The world-space axis-aligned bounds of <see cref="WorldCorners"/>.</summary>
    public (Vector3 Lo, Vector3 Hi) WorldBounds()
    {
        Vector3[] corners = WorldCorners();
        // The corners come from a rotated box, so these bounds can be larger than the part itself.
        return (corners.Aggregate(Vector3.Min), corners.Aggregate(Vector3.Max));
    }
}

/// <summary>
/// The pose law of the traps: a function from (trap, clock) to a <see cref="TrapState"/>,
/// and the model parts drawn for a trap in a given state. Render computes; it stores nothing
/// but the cached model bounds.
/// </summary>
public static class TrapPose
{
    public const string Vent = "trap_vent";
    public const string AxePivot = "trap_axe_pivot";
    public const string AxeArm = "trap_axe_arm";
    public const string AxeBlade = "trap_axe_blade";
    public const string Crusher = "trap_crusher";
    public const string Piston = "trap_piston";

    /// <summary>The thickness, in world units, of a part's unfitted axes.</summary>
    public const float Unit = 0.25f;

    /// <summary>The drawn traps' asset ids. The axe is three pieces — see AxeParts.</summary>
    public static readonly string[] Assets = [Vent, AxePivot, AxeArm, AxeBlade, Crusher, Piston];

    // Per-asset bind-pose model bounds, cached.
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<AssetBlueprint, System.Runtime.CompilerServices.StrongBox<TrapModelBox>> Boxes = new();

    /// <summary>The bind-pose bounds of an asset in cells: centred on x/z, resting on its
    /// mount height. Null when the asset cannot be resolved or has no cells.</summary>
    public static TrapModelBox? BoxOf(string assetId)
    {
        AssetBlueprint? asset = BuildingDesign.ResolveAsset(assetId);
        if (asset is null || asset.Cells.Count == 0) return null;
        // The empty-cells check comes first, so an asset with no cells is never cached.
        if (Boxes.TryGetValue(asset, out var cached)) return cached.Value;
        int minX = int.MaxValue, minY = int.MaxValue, minZ = int.MaxValue;
        int maxX = int.MinValue, maxY = int.MinValue, maxZ = int.MinValue;
        foreach (AssetCellData c in asset.Cells)
        {
            minX = Math.Min(minX, c.X); maxX = Math.Max(maxX, c.X);
            minY = Math.Min(minY, c.Y); maxY = Math.Max(maxY, c.Y);
            minZ = Math.Min(minZ, c.Z); maxZ = Math.Max(maxZ, c.Z);
        }
        int sx = maxX - minX + 1, sy = maxY - minY + 1, sz = maxZ - minZ + 1;
        // Integer halving puts an odd size's extra cell on the positive side: sx = 5 gives cx =
        // -2, so x spans -2..3.
        float cx = -(sx / 2), cz = -(sz / 2);
        // The box rests on the mount height, not on the lowest cell's Y, so the cells' own
        // vertical offset does not move it.
        float floor = asset.MountCells;
        TrapModelBox box = new(new Vector3(cx, floor, cz), new Vector3(cx + sx, floor + sy, cz + sz));
        // The bounds depend only on the asset's cells, so they are computed once per blueprint and
        // dropped with it.
        Boxes.AddOrUpdate(asset, new System.Runtime.CompilerServices.StrongBox<TrapModelBox>(box));
        return box;
    }

    /// <summary>Whether every drawn-trap model is reachable.</summary>
    public static bool AllModelsPresent()
    {
        foreach (string id in Assets)
            if (BuildingDesign.ResolveAsset(id) is null) return false;
        return true;
    }

    /// <summary>Pose at a clock.</summary>
    public static TrapState StateAt(Features.PlacedTrap t, double clock, double dayLength)
    {
        // Each kind reads its own field of the state; fields for other kinds stay zero.
        double cycle = Features.TrapLaw.Cycle(t, clock, dayLength);
        return t.Kind switch
        {
            Features.TrapKind.Geyser => new(cycle, 0, 0, 0, Features.TrapLaw.GeyserColumn(cycle)),
            Features.TrapKind.Axe => new(cycle, Features.TrapLaw.AxeAngle(t, cycle), 0, 0, 0),
            _ => new(cycle, 0, Features.TrapLaw.CrusherExtension(cycle),
                Features.TrapLaw.CrusherShake(cycle,
                    Features.TrapLaw.EffectivePeriod(t.Period, dayLength)), 0),
        };
    }

    /// <summary>A fixed pose that shows what the trap does: the axe at full swing, the
    /// crusher half extended, the vent's column at full height.</summary>
    public static TrapState Representative(Features.PlacedTrap t) => t.Kind switch
    {
        Features.TrapKind.Axe => new(0.25, t.AxeSign * t.SwingRadians, 0, 0, 0),
        Features.TrapKind.Crusher => new(0.6, 0, 0.5f, 0, 0),
        _ => new(0.8, 0, 0, 0, 1),
    };

    static Matrix4x4 Basis(Vector3 x, Vector3 y, Vector3 z) => new(
        x.X, x.Y, x.Z, 0,
        y.X, y.Y, y.Z, 0,
        z.X, z.Y, z.Z, 0,
        0, 0, 0, 1);

    /// <summary>A part whose model-space <paramref name="anchor"/> is moved to the origin,
    /// then scaled and oriented by <paramref name="basis"/>, standing at <paramref name="world"/>.
    /// Without model bounds the anchor is the origin and the scale is uniform.</summary>
    static TrapPart Anchored(string asset, Vector3 world, Func<TrapModelBox, Vector3> anchor,
        Func<TrapModelBox, Vector3> scale, Matrix4x4 basis, TrapStandIn stand)
    {
        TrapModelBox? box = BoxOf(asset);
        // Without bounds the model origin serves as the anchor.
        Vector3 a = box is { } m ? anchor(m) : Vector3.Zero;
        // A quarter-unit uniform scale stands in when the asset has no bounds, matching Unit.
        Vector3 s = box is { } b ? scale(b) : new Vector3(0.25f);
        // Row-vector order: the anchor is moved to the origin first, then scaled, then turned by
        // the basis, so scaling never shifts the anchor.
        return new TrapPart(asset, world,
            Matrix4x4.CreateTranslation(-a) * Matrix4x4.CreateScale(s) * basis, box, stand);
    }

    /// <summary>The model parts to draw for a trap in the given state.</summary>
    public static List<TrapPart> Parts(Features.PlacedTrap t, in TrapState s)
    {
        var parts = new List<TrapPart>(4);
        switch (t.Kind)
        {
            case Features.TrapKind.Geyser: GeyserParts(t, parts); break;
            case Features.TrapKind.Axe: AxeParts(t, in s, parts); break;
            default: CrusherParts(t, in s, parts); break;
        }
        return parts;
    }

    // The vent sits on its anchor, bottom-centred, fitted to the trap's width.
    static void GeyserParts(Features.PlacedTrap t, List<TrapPart> parts)
    {
        TrapStandIn stand = new(t.Anchor + new Vector3(0f, Unit, 0f), Vector3.UnitX, Vector3.UnitY,
            t.Width * 0.5f, t.Width * 0.5f, Unit);
        parts.Add(Anchored(Vent, t.Anchor,
            box => new Vector3(box.Centre.X, box.Lo.Y, box.Centre.Z),
            box => new Vector3(t.Width / box.Size.X, Unit, t.Width / box.Size.Z),
            Matrix4x4.Identity, stand));
    }

    // The axe: a pivot at the anchor, an arm hanging from it along the swing, and the blade
    // at the arm's hub.
    static void AxeParts(Features.PlacedTrap t, in TrapState s, List<TrapPart> parts)
    {
        Features.AxePose pose = Features.TrapLaw.AxePoseAt(t, s.Angle);
        Vector3 hub = Features.TrapLaw.AxeHub(t, in pose);
        // Axes not laid along X are turned a quarter turn about Y to lie along Z.
        Matrix4x4 mount = t.AlongX ? Matrix4x4.Identity : Matrix4x4.CreateRotationY(MathF.PI / 2f);
        parts.Add(Anchored(AxePivot, t.Anchor,
            box => box.Centre,
            _ => new Vector3(Unit),
            mount,
            new TrapStandIn(t.Anchor, t.AlongX ? Vector3.UnitX : Vector3.UnitZ, Vector3.UnitY, 0.75f, 0.5f, 0.75f)));

        Vector3 tangent = pose.Tangent;
        Vector3 down = -pose.Radial;
        Vector3 normal = Vector3.Cross(tangent, down);
        // Rows become the model's axes: model x runs along the swing tangent, model y points from
        // the pivot out to the hub, model z is their cross product.
        Matrix4x4 swing = Basis(tangent, down, normal);

        TrapStandIn armStand = new((t.Anchor + hub) * 0.5f, pose.Radial, pose.Normal, t.Length * 0.5f, Unit, Unit);
        parts.Add(Anchored(AxeArm, t.Anchor,
            box => new Vector3(box.Centre.X, box.Hi.Y, box.Centre.Z),
            box => new Vector3(Unit, t.Length / box.Size.Y, Unit),
            swing, armStand));

        TrapStandIn bladeStand = new(Features.TrapLaw.AxeBladeCentre(t, in pose), pose.Radial, pose.Normal,
            2f, t.Width * 0.5f, Unit);
        // The blade stands at the hub, not the anchor, and hangs from its top centre like the arm.
        parts.Add(Anchored(AxeBlade, hub,
            box => new Vector3(box.Centre.X, box.Hi.Y, box.Centre.Z),
            box => new Vector3(t.Width / box.Size.X, Unit, Unit),
            swing, bladeStand));
    }

    // The crusher head at its face, and the piston behind it once it reaches out far enough.
    static void CrusherParts(Features.PlacedTrap t, in TrapState s, List<TrapPart> parts)
    {
        (int dx, int dz) = t.Slam;
        Vector3 forward = new(dx, 0f, dz);
        // The side axis is forward turned a quarter turn about Y: slam (1, 0) gives side (0, 0,
        // -1), keeping side, up and forward a right-handed basis.
        Matrix4x4 basis = Basis(new Vector3(dz, 0f, -dx), Vector3.UnitY, forward);
        Vector3 face = Features.TrapLaw.CrusherFace(t, s.Extension, s.Shake);
        (Vector3 lo, Vector3 hi) = Features.TrapLaw.CrusherHead(t, s.Extension, s.Shake);
        TrapStandIn headStand = new((lo + hi) * 0.5f,
            dx == 0 ? Vector3.UnitX : Vector3.UnitZ, Vector3.UnitY,
            (dx == 0 ? hi.X - lo.X : hi.Z - lo.Z) * 0.5f,
            (dx == 0 ? hi.Z - lo.Z : hi.X - lo.X) * 0.5f,
            t.Height * 0.5f);
        // The head is anchored at its bottom centre on the far Z face, so model +Z ends at the
        // face and the rest reaches back behind it.
        parts.Add(Anchored(Crusher, face,
            box => new Vector3(box.Centre.X, box.Lo.Y, box.Hi.Z),
            box => new Vector3(t.Width / box.Size.X, t.Height / box.Size.Y, Unit),
            basis, headStand));

        float reach = s.Extension * t.Length;
        // Under 0.02 units the piston would be a sliver, so it is not drawn; the head alone stands
        // for the trap.
        if (reach < 0.02f) return;
        // The piston root stays two units behind the unextended face, at half the trap's height,
        // whatever the extension.
        Vector3 root = Features.TrapLaw.CrusherFace(t, 0f, 0f) - forward * 2f + new Vector3(0f, t.Height * 0.5f, 0f);
        TrapStandIn pistonStand = new(root + forward * (reach * 0.5f),
            dx == 0 ? Vector3.UnitZ : Vector3.UnitX, Vector3.UnitY, reach * 0.5f, 0.4f, 0.4f);
        parts.Add(Anchored(Piston, root,
            box => new Vector3(box.Centre.X, box.Centre.Y, box.Lo.Z),
            box => new Vector3(Unit, Unit, reach / box.Size.Z),
            basis, pistonStand));
    }
}
