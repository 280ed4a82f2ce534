using System;
using System.Collections.Generic;
using System.Numerics;
using Belnozo.World.Homesteads;
using Belnozo.World;
using Silk.NET.Input;

namespace Belnozo.Core;

// ════════════════════════════════════════════════════════════════════════
/// <summary>The view of the world a settlement session reads against.</summary>
internal sealed record RealView(
    bool Smooth = true,
    Func<Key, bool>? KeyDown = null,     // which keys are held
    Func<int, int, int, bool>? Solid = null,
                                        // cell occupancy
    Func<int, int, float>? Ground = null)
                                        // the terrain
{ }

// ════════════════════════════════════════════════════════════════════════
/// <summary>The editor panel's layout: the library area and the form
/// column.</summary>
internal sealed class EditPanel
{
    /// <summary>
    /// The arguments are stored exactly as given, with no check on range or sign.
    /// </summary>
    public EditPanel(float libX, float libY, float libW, float libH, float formX, float formW, float row)
    {
        LibX = libX;
        LibY = libY;
        LibW = libW;
        LibH = libH;
        FormX = formX;
        FormW = formW;
        Row = row;
    }

    public float LibX { get; }
    public float LibY { get; }
    public float LibW { get; }
    public float LibH { get; }
    public float FormX { get; }
    public float FormW { get; }
    /// <summary>
    /// Row is the only layout value with a setter, so it can change after construction while the
    /// library area and form column stay fixed.
    /// </summary>
    public float Row { get; set; }
}

// ════════════════════════════════════════════════════════════════════════
/// <summary>What a settlement session says and reaches.</summary>
internal sealed class EditSession
{
    /// <summary>
    /// Host and Id are required, so an object initializer that leaves either one out does not
    /// compile.
    /// </summary>
    public required IHomesteadHost Host { get; init; }

    /// <summary>The settlement the records belong to.</summary>
    public required string Id { get; init; }

    /// <summary>
    /// Unlike Arrange, Ask and Answer have no default and may be null, so a caller has to check
    /// them before calling.
    /// </summary>
    public Func<int, HomesteadPlan, string>? Ask { get; init; }

    /// <summary>Poll-once for an outstanding question's answer.</summary>
    public Func<HomesteadOffice.ArrangeResult>? Answer { get; init; }

    /// <summary>
    /// Null when the session passes no placement extras.
    /// </summary>
    public HomesteadOffice.PlacementExtras? Extras { get; init; }

    /// <summary>
    /// Builds the keep-out strokes for one record; it may be null.
    /// </summary>
    public Func<HomesteadRecord, IReadOnlyList<IWildKeepOut>>? BuildStrokes { get; init; }

    /// <summary>The terrain patch under one settlement.</summary>
    public Func<int, int, TerrainPatch>? SamplePatch { get; init; }

    /// <summary>The view of the world the session reads against.</summary>
    public RealView? World { get; init; }

    /// <summary>A head's placement; by default the land office refuses to
    /// settle.</summary>
    public Func<int, HomesteadPlan, HomesteadOffice.ArrangeResult> Arrange { get; init; } =
        (_, _) => HomesteadOffice.ArrangeResult.Refused(
                 "THE LAND OFFICE DOES NOT SETTLE HERE", null, null);

    /// <summary>Whether the settlement's plots all sit on settled works;
    /// by default settled.</summary>
    public Func<bool> Settled { get; init; } = () => true;
}
