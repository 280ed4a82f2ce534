using System;
using System.Collections.Generic;
using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Entities;

/// <summary>
/// Things the player has already read. The keeper remembers each sign by the BLOCK it stands
/// on, which stays where the world put it.
/// </summary>
public sealed class PostKeeper
{
    private readonly HashSet<(int X, int Y, int Z)> _read = new();

    /// <summary>
    /// Rounding to the nearest whole block lets small drift in a sign's position still find the
    /// same entry.
    /// </summary>
    private static (int, int, int) KeyOf(Vector3 at) =>
        ((int)MathF.Round(at.X), (int)MathF.Round(at.Y), (int)MathF.Round(at.Z));

    /// <summary>
    /// [bookmark:keeper-reads] Has this sign been read?
    /// </summary>
    public bool WasRead(Vector3 at) => _read.Contains(KeyOf(at));

    /// <summary>[bookmark:keeper-reads] Record it - and tell the caller whether anything changed.</summary>
    public bool MarkRead(Vector3 at) => _read.Add(KeyOf(at));

    public int Count => _read.Count;

    /// <summary>Save half of <see cref="PostKeeper"/> - "x,y,z" strings.</summary>
    public void CaptureTo(List<string> into)
    {
        // Clears the list first, so a reused list holds only this capture.
        into.Clear();
        foreach ((int x, int y, int z) in _read)
            into.Add($"{x},{y},{z}");
    }

    /// <summary>Restores the read set a save gave back; malformed entries are skipped.</summary>
    public void RestoreFrom(IEnumerable<string> saved)
    {
        // Clears before reading, so a null save leaves nothing marked read rather than keeping old
        // entries.
        _read.Clear();
        if (saved == null) return;
        foreach (string s in saved)
        {
            string[] parts = s.Split(',');
            // Anything without exactly three whole numbers is dropped without error.
            if (parts.Length == 3 &&
                int.TryParse(parts[0], out int x) && int.TryParse(parts[1], out int y) &&
                int.TryParse(parts[2], out int z))
                _read.Add((x, y, z));
        }
    }
}
