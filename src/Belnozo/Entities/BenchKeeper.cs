using System;
using System.Collections.Generic;
using System.Numerics;
using Belnozo.Core;
using Belnozo.Items;

namespace Belnozo.Entities;

/// <summary>
/// The rule "a bench is reached by being STANDING NEAR it, not by targeting
/// it" - so two benches close together are both reachable, and a bench you
/// are facing away from still counts.
///
/// <para>
/// Opening is raised as an EVENT: this class decides WHETHER and WHICH bench
/// is in reach and never opens one itself.
/// </para>
/// </summary>
public sealed class BenchKeeper
{
    /// <summary>How close you have to be standing to one.</summary>
    public const float Reach = 4.5f;
    /// <summary>
    /// Nearest uses this radius as its limit too.
    /// </summary>
    public const float NoticeRange = 24f;

    private Func<IEnumerable<(string Type, Vector3 Position, bool Placed, int Layer)>> _props;

    public BenchKeeper(Func<IEnumerable<(string Type, Vector3 Position, bool Placed, int Layer)>> props)
    {
        _props = props;
    }

    /// <summary>Asks for a bench of this kind to be opened. The shell decides
    /// what - if anything - that means on its side.</summary>
    public event Action<BenchKind> OpenRequested;

    /// <summary>Where the nearest bench of this KIND is, for facing it.</summary>
    public Vector3? Nearest(BenchKind kind, Vector3 position)
    {
        Vector3? found = null;
        // The limit starts as a squared 24-block radius and then shrinks to each closer match, so
        // the last anchor kept is the nearest one.
        float boxSq = 24f * 24f;
        foreach (var (type, anchor, _, _) in _props())
        {
            if (Benches.KindOf(type) != kind) continue;
            float dx = anchor.X - position.X, dy = anchor.Y - position.Y, dz = anchor.Z - position.Z;
            float d2 = dx * dx + dy * dy + dz * dz;
            // Comparing squared distances avoids square roots. A bench exactly 24 blocks away
            // still counts.
            if (d2 > boxSq) continue;
            boxSq = d2;
            found = anchor;
        }
        return found;
    }

    /// <summary>
    /// The nearest bench you are close enough to, of any kind, with its
    /// position for the caller to face.
    /// </summary>
    public (BenchKind Kind, Vector3 Position)? Reachable(Vector3 position)
    {
        (BenchKind, Vector3)? found = null;
        // This is Reach squared, 20.25. Distance is measured in 3D, so a bench a floor above or
        // below can still be in reach.
        float r = 4.5f * 4.5f;
        foreach (var (type, anchor, _, _) in _props())
        {
            // Props that are not benches are skipped. Every kind of bench competes, and the
            // nearest one wins.
            if (Benches.KindOf(type) is not { } kind) continue;
            float dx = anchor.X - position.X, dy = anchor.Y - position.Y, dz = anchor.Z - position.Z;
            float d2 = dx * dx + dy * dy + dz * dz;
            // Same reach as opening a chest - standing at it, not aiming at it.
            if (d2 > r) continue;
            // Each match narrows the radius, so only a strictly nearer bench can replace the one
            // already found.
            r = d2;
            found = (kind, anchor);
        }
        return found;
    }

    /// <summary>The hotbar's line for what is in reach.</summary>
    public string Prompt(Player player)
    {
        (BenchKind Kind, Vector3 Position)? at = Reachable(player.Position);
        if (at is not { } bench) return null;

        // A bench that is not ready still gets a prompt, but Interact refuses to open it.
        return Benches.Ready(bench.Kind)
            ? $"{Benches.Verb(bench.Kind)}  E"
            : $"{Benches.Display(bench.Kind)} - COMING SOON";
    }

    /// <summary>Open the reachable bench, if there is one. True when it did.</summary>
    public bool Interact(Player player)
    {
        (BenchKind Kind, Vector3 Position)? at = Reachable(player.Position);
        if (at is not { } bench) return false;

        // A bench that is not ready is reported as not opened, and nothing is raised.
        if (!Benches.Ready(bench.Kind)) return false;
        OpenRequested?.Invoke(bench.Kind);
        return true;
    }
}
