using System.Numerics;
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World.Features;

namespace Belnozo.Core;

public sealed partial class Game
{
    /// <summary>Forgets the chest prompt kept and the chests' waiting states.</summary>
    private void ForgetTheChestPrompt()
    {
        _chestPromptFor = null;
        _chestPromptText = null;
        _chestWaiting.Clear();
    }

    /// <summary>The mayor's anchored chest within open distance, if the player is beside one.</summary>
    private Vector3? NearMayorsChest()
    {
        var feet = _player.Position;
        // The first matching chest in reach is returned, even if another is also in reach.
        foreach (var (assetId, at, _, _) in VisibleProps())
        {
            if (!MayorsChest.Is(assetId)) continue;
            if (!MayorPieceReach.Reaches(_world, feet, assetId, at)) continue;
            return at;
        }
        return null;
    }

    /// <summary>
    /// The village a prop stands in — the settlement site at its cell, else the nearest one
    /// within six cells.
    /// </summary>
    private (int X, int Z)? VillageOfProp(Vector3 at)
    {
        // Flooring gives the cell even for negative places; -0.3 falls in cell -1.
        int x = (int)MathF.Floor(at.X);
        int z = (int)MathF.Floor(at.Z);
        SettlementSites settlements = _world.Generator.Settlements;
        // The site at the prop's own cell is preferred over the nearest one within six cells.
        if ((settlements.SiteAt(x, z) ?? settlements.Nearest(x, z, 6)) is not { } site)
        {
            return null;
        }
        return (site.X, site.Z);
    }

    /// <summary>
    /// The prompt for the mayor's anchored chest the player stands beside, or nothing; the text
    /// is kept for a while as long as the player stays at the same chest.
    /// </summary>
    private string? MayorsChestPrompt()
    {
        if (MayorHost is not { } host || NearMayorsChest() is not { } chest) return null;
        long now = Environment.TickCount64;
        // The kept text is reused only for the same chest and within ChestPromptEveryMs; another
        // chest builds the text again.
        if (_chestPromptText != null && _chestPromptFor == chest &&
            now - _chestPromptAt < ChestPromptEveryMs)
        {
            return _chestPromptText;
        }
        // Without a village no prompt is given, and the kept text is left as it was.
        if (VillageOfProp(chest) is not { } site)
        {
            return null;
        }
        _chestPromptFor = chest;
        _chestPromptAt = now;
        return _chestPromptText = MayorChestPrompt.For(host.ViewOf(site.X, site.Z));
    }

    /// <summary>
    /// Adds a glow over each mayor's chest in view whose village has something waiting in it,
    /// the state of each chest being looked up again only now and then. Nothing is added in a
    /// dungeon or without a mayor host.
    /// </summary>
    private IReadOnlyList<(Vector3 At, float Height)> WithTheMayorsChestGlow(IReadOnlyList<(Vector3 At, float Height)> dungeonSpots)
    {
        if (MayorHost is not { } host || _dungeons?.Inside is not null) return dungeonSpots;
        // The same list is cleared and filled on each call, so a list returned earlier changes
        // with the next call.
        _chestGlow.Clear();
        long now = Environment.TickCount64;
        foreach (var (asset, position, _, _) in VisibleProps())
        {
            if (!MayorsChest.Is(asset))
            {
                continue;
            }
            // States are kept by chest position and looked up again once ChestGlowEveryMs has
            // passed.
            if (!_chestWaiting.TryGetValue(position, out var known) || now - known.At >= ChestGlowEveryMs)
            {
                // A chest waits only for a village that has a mayor, is not the story town, and
                // has a chest count above zero.
                bool waiting = VillageOfProp(position) is { } village
                    && host.ViewOf(village.X, village.Z) is { IsMayor: true, StoryTown: false, ChestNow: > 0 };
                known = _chestWaiting[position] = (waiting, now);
            }
            if (known.Open)
            {
                // The glow sits one cell above the blueprint's top at a quarter unit a cell; a top
                // cell of Y 9 gives 2.5, the same as with no blueprint.
                _chestGlow.Add((position, BuildingDesign.ResolveAsset(asset) is { Cells.Count: > 0 } blueprint
                    ? (blueprint.Cells.Max(c => c.Y) + 1) * 0.25f
                    : 2.5f));
            }
        }
        // With no chest glowing, the dungeon spots are passed on as they came.
        return _chestGlow.Count == 0 ? dungeonSpots : _chestGlow;
    }

    /// <summary>The mayor's chest within reach: takes what it holds, says so
    /// with the chest's own sound, and reports whether anything was taken.</summary>
    private bool CollectTheMayorsChest()
    {
        if (NearMayorsChest() is not { } chest) return false;
        var press = MayorChestPress.At(MayorHost, VillageOfProp(chest));
        // The chest speaks only when the press has both a line and a sound. Whether anything was
        // taken is reported either way.
        if (press is { Line: { } line, Sound: { } sound })
        {
            Told(line);
            Audio.Sfx.Play(sound, 0.8f);
            ForgetTheChestPrompt();
        }
        return press.Taken;
    }
}
