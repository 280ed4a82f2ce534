/*
 * Immutable records describe a job piece: its three sizes, cells with paint values, palette and
 * handle settings.
 */
using System.Collections.Generic;

namespace Belnozo.Items;

public sealed record JobPiece(
    string ItemId,
    string Name,
    JobTrade Trade,
    int SizeX,
    int SizeY,
    int SizeZ,
    IReadOnlyList<JobCell> Cells,
    IReadOnlyList<int> Palette,
    bool FixedGrid,
    int HandleRows,
    int HandleColumns = 0,
    ArmourPieceKind? Shell = null);

/// <summary>
/// Side defaults to ArmourSide.Whole when not given.
/// </summary>
public readonly record struct JobCell(int X, int Y, int Z, int Paint, ArmourSide Side = ArmourSide.Whole);
