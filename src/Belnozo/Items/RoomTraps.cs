using System;
using System.Collections.Generic;
using System.Numerics;

namespace Belnozo.Items;

/// <summary>A trap built into a room, saved with the room: its kind, its origin cell (X/Y/Z, Y the
/// floor), <see cref="Rotation"/> in quarter-turns clockwise, its timing and its shape. Zero shape
/// values take the kind's defaults.</summary>
public sealed class RoomTrap
{
    /// <summary>What the trap is — a <see cref="TrapKinds"/> name.</summary>
    public string Kind { get; set; } = TrapKinds.Geyser;

    /// <summary>The trap's origin cell.</summary>
    public int X { get; set; }
    /// <summary>The trap's floor row.</summary>
    public int Y { get; set; }
    /// <summary>The trap's origin cell.</summary>
    public int Z { get; set; }
    /// <summary>Quarter-turns clockwise, 0–3.</summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public int Rotation { get; set; }

    /// <summary>Seconds a cycle takes.</summary>
    public float Period { get; set; } = 3f;
    /// <summary>Where the placed trap starts in its cycle (0–1).</summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public float Phase { get; set; }

    /// <summary>The trap's length; 0 — the kind's default.</summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public int Length { get; set; }
    /// <summary>The trap's width; 0 — the kind's default.</summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public int Width { get; set; }
    /// <summary>Crusher column; 0 — the kind's default.</summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public int Height { get; set; }
    /// <summary>Axe swing half-angle in degrees, 0–170.</summary>
    public float Swing { get; set; } = TrapKinds.DefaultSwing;

    /// <summary>The overridden hit; 0 — the kind's default.</summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
    public float Damage { get; set; }
}

/// <summary>The trap kinds and their stock shapes, timing and strengths.</summary>
public static class TrapKinds
{
    public const string Geyser = "geyser";
    public const string Axe = "axe";
    public const string Crusher = "crusher";
    public static readonly string[] All = { Geyser, Axe, Crusher };
    public const float DefaultPeriod = 3f;

    /// <summary>An axe's stock swing half-angle in degrees.</summary>
    public const float DefaultSwing = 60f;

    /// <summary>A geyser's stock length.</summary>
    public const int GeyserLength = 10;
    /// <summary>A geyser's stock width.</summary>
    public const int GeyserWidth = 3;
    /// <summary>An axe's stock width.</summary>
    public const int AxeWidth = 6;
    /// <summary>An axe's stock length.</summary>
    public const int AxeLength = 8;
    /// <summary>A crusher's stock column width.</summary>
    public const int CrusherWidth = 6;
    public const int CrusherHeight = 8;
    public const int CrusherLength = 6;

    /// <summary>The stock strength of each kind.</summary>
    public const float GeyserDamage = 12f;
    public const float AxeDamage = 26f;
    public const float CrusherDamage = 40f;

    /// <summary>The kind's canonical name, or null when the text names no trap.</summary>
    public static string? Normal(string? kind)
    {
        foreach (var k in All) if (string.Equals(kind?.Trim(), k, StringComparison.OrdinalIgnoreCase)) return k;
        return null;
    }
}

/// <summary>What a room's trap records mean to everything that reads them, with the kinds' defaults
/// resolved.</summary>
public static class RoomTraps
{
    /// <summary>The room's traps — none when the key is absent.</summary>
    public static IReadOnlyList<RoomTrap> Of(DungeonRoomBlueprint room) => (IReadOnlyList<RoomTrap>)room.Traps ?? Array.Empty<RoomTrap>();

    /// <summary>An empty trap list is stored as null.</summary>
    public static void Normalise(DungeonRoomBlueprint room)
    {
        // Normalise and Of pair up: null and empty mean the same, and the stored form is null, so
        // the key is left out of saved data.
        if (room.Traps != null && room.Traps.Count == 0) room.Traps = null;
    }

    /// <summary>A detached copy, for a remodel's edits; field-complete — every knob the game reads is here.</summary>
    public static RoomTrap Copy(RoomTrap t) => new()
    {
        Kind = t.Kind, X = t.X, Y = t.Y, Z = t.Z, Rotation = t.Rotation,
        Period = t.Period, Phase = t.Phase,
        Length = t.Length, Width = t.Width, Height = t.Height, Swing = t.Swing,
        Damage = t.Damage,
    };

    /// <summary>The trap's canonical kind, or null for an unknown one.</summary>
    public static string KindOf(RoomTrap t) => TrapKinds.Normal(t.Kind);

    /// <summary>The trap's cycle time, clamped positive.</summary>
    public static float PeriodOf(RoomTrap t) => t.Period > 0 && float.IsFinite(t.Period) ? t.Period : TrapKinds.DefaultPeriod;

    /// <summary>The trap's cycle start, folded into 0–1.</summary>
    public static float PhaseOf(RoomTrap t)
    {
        // NaN or an infinite phase starts the cycle at 0.
        var p = float.IsFinite(t.Phase) ? t.Phase : 0;
        // Floor folds negatives upward too: 1.25 gives 0.25, −0.25 gives 0.75.
        return p - MathF.Floor(p);
    }

    /// <summary>The trap's length, or the kind's default.</summary>
    public static int LengthOf(RoomTrap t) => t.Length > 0 ? t.Length : KindOf(t) switch
    {
        TrapKinds.Axe => TrapKinds.AxeLength,
        TrapKinds.Crusher => TrapKinds.CrusherLength,
        _ => TrapKinds.GeyserLength,
    };

    /// <summary>The trap's width, or the kind's default.</summary>
    public static int WidthOf(RoomTrap t) => t.Width > 0 ? t.Width : KindOf(t) switch
    {
        TrapKinds.Axe => TrapKinds.AxeWidth,
        TrapKinds.Crusher => TrapKinds.CrusherWidth,
        _ => TrapKinds.GeyserWidth,
    };

    /// <summary>The trap's height, or the crusher's stock height.</summary>
    public static int HeightOf(RoomTrap t) => t.Height > 0 ? t.Height : TrapKinds.CrusherHeight;

    /// <summary>An axe's half-swing in degrees, clamped to [0, 170] — NaN and infinities are the kind's
    /// default.</summary>
    public static float SwingOf(RoomTrap t) => !float.IsFinite(t.Swing)
        ? TrapKinds.DefaultSwing
        : Math.Clamp(t.Swing, 0f, 170f);

    /// <summary>The rotation's normal, as the blueprint coordinates the crusher uses:
    /// rotation 0 slams toward +Z, 1 toward −X — west — 2 toward −Z, 3 toward +X — east.</summary>
    public static (int nx, int nz) Slam(int rotation) => (rotation & 3) switch
    {
        0 => (0, 1),
        1 => (-1, 0),
        2 => (0, -1),
        _ => (1, 0),
    };

    /// <summary>A trap's anchor in blueprint coordinates: an axe's is the centre of its cell, a geyser's
    /// the centre of its cell at floor level, and a crusher's sits on the side its slam normal faces
    /// away from, centred across an odd width.</summary>
    public static Vector3 Anchor(RoomTrap t)
    {
        switch (KindOf(t))
        {
            case TrapKinds.Axe:
                return new(t.X + 0.5f, t.Y + 0.5f, t.Z + 0.5f);
            case TrapKinds.Crusher:
                var (nx, nz) = Slam(t.Rotation);
                // Only an odd width is offset by half a cell: width 5 gives 0.5, width 6 gives 0.
                var off = (WidthOf(t) & 1) * 0.5f;
                // A +Z slam anchors on the cell's near Z face, a −Z slam on its far face (Z + 1).
                if (nx == 0) return new(t.X + off, t.Y, nz > 0 ? t.Z : t.Z + 1f);
                // An X slam mirrors that: a −X slam anchors at X + 1, a +X slam at X, centred on Z
                // by the odd-width offset.
                return new(nx < 0 ? t.X + 1f : t.X, t.Y, t.Z + off);
            default:
                return new(t.X + 0.5f, t.Y, t.Z + 0.5f);
        }
    }

    /// <summary>A trap turned a quarter-clockwise with its room: the origin cell maps to
    /// (span − 1 − z, x); a crusher's anchor maps to (span − z, x) and its cell is rebuilt from it for
    /// the new rotation. Span is the room's.</summary>
    public static RoomTrap Turned(RoomTrap t, int span)
    {
        var u = Copy(t);
        // The & 3 wraps rotation 3 back to 0.
        u.Rotation = (t.Rotation + 1) & 3;
        if (KindOf(t) == TrapKinds.Crusher)
        {
            // A crusher anchors on a cell face, not a cell centre, so its anchor is turned as a
            // point and the origin cell rebuilt per new rotation.
            var a = Anchor(t);
            // The turned anchor is (span − z, x) per TurnPoint; with span 10 and anchor (3, 0, 4)
            // the turned point is (6, 0, 3).
            var oldX = span - a.Z;
            var oldZ = a.X;
            var off = (WidthOf(t) & 1) * 0.5f;
            switch (u.Rotation)
            {
                // Rounding absorbs float error from the half-cell offset before the int cast.
                case 0: u.Z = (int)MathF.Round(oldZ); u.X = (int)MathF.Round(oldX - off); break;
                // A −X slam anchors at X + 1, so one is taken back off to recover the cell; the −Z
                // case below does the same on Z.
                case 1: u.X = (int)MathF.Round(oldX) - 1; u.Z = (int)MathF.Round(oldZ - off); break;
                case 2: u.Z = (int)MathF.Round(oldZ) - 1; u.X = (int)MathF.Round(oldX - off); break;
                default: u.X = (int)MathF.Round(oldX); u.Z = (int)MathF.Round(oldZ - off); break;
            }
        }
        else
        {
            // Other kinds use the cell mapping: origin (2, 4) with span 10 becomes (5, 2).
            u.X = span - 1 - t.Z;
            u.Z = t.X;
        }
        return u;
    }

    /// <summary>A blueprint point, the room turned a quarter-clockwise: (span − z, y, x).</summary>
    public static Vector3 TurnPoint(Vector3 p, int span) => new(span - p.Z, p.Y, p.X);
}
