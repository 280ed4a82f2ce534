/*
 * Records one reason a homestead spot was refused, with the gap, the requirement, positions and a
 * keep-out shape, and turns it into printed words chosen by kind. IsKeepOut sets refusals about
 * nearby things apart from those about the land itself. Any kind not matched explicitly prints the
 * gap-and-need message.
 */
using System.Numerics;

namespace Belnozo.World.Homesteads;

/// What the fit refused on, named rather than counted, with the slack it
/// refused by and the words the refusal prints.
public sealed record Offender(OffenderKind Kind, string Label, int Gap, int Needed,
                              Vector2 OnShape, Vector2 OnSquare, KeepOutShape Shape)
{
    public double Slack { get; init; }
    /// <summary>
    /// Only the Water words print Percent, beside Needed, so both matter only for that kind.
    /// </summary>
    public int Percent { get; init; }

    /// True unless the refusal is about the edge, water, footing or survey.
    public bool IsKeepOut => Kind is not (OffenderKind.Edge or OffenderKind.Middle or OffenderKind.Water
        or OffenderKind.Unstandable or OffenderKind.Unsurveyed);

    /// The words the refusal prints, per kind.
    public string Words => Kind switch
    {
        OffenderKind.Edge => "TOO NEAR THE EDGE OF THE WORLD",
        OffenderKind.Middle => "THE MIDDLE IS UNDER WATER",
        OffenderKind.Water => $"TOO MUCH WATER - {Percent}% DRY, NEEDS {Needed}%",
        OffenderKind.Unstandable => "THE GROUND HERE CANNOT BE STOOD ON",
        OffenderKind.Unsurveyed => "THE LAND HERE HAS NOT BEEN SURVEYED",
        OffenderKind.Instance => "TOO NEAR " + Label,
        _ => $"TOO NEAR {Label} - {Gap} BLOCKS, NEEDS {Needed}"
    };
}
