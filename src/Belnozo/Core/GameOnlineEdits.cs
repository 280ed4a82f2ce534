using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

// The presses of the online world that change it (a door, a rock, flax, a pit, UNSTUCK) are asked of
// the server; its edits and verdicts are shown here.
public sealed partial class Game
{
    /// <summary>A door you reach: the work is the host's.</summary>
    private void OnlineDoorPress(DoorLeaf door)
    {
        // A door with no voxels cannot be named to the host, so nothing is sent; the first voxel
        // is taken to stand for the whole door.
        if (_online is not { } session || !OnlineInPlay || door.Voxels.Count == 0) return;
        var (x, y, z) = door.Voxels[0];
        session.SendUseDoor(x, y, z);
    }

    /// <summary>Gather the thing you're looking at: the company keeps the tree, and everyone gets the wood.</summary>
    private bool OnlineGatherPress()
    {
        if (_online is not { } session || !OnlineInPlay) return false;
        if (_resources.Sighted(DoorEye, _camera.Forward) is not { } at) return false;
        ForgeMaterial? rock = ResourceKeeper.Yield(_world.GetBlock(at.X, at.Y, at.Z));
        // For a mineable rock, the gather is sent only from inside the mining callback; any other
        // block is sent straight away.
        if (rock is { } ore && ResourceKeeper.RockOf(ore) is { } kind)
            // The rock is mined here, and the gather is sent to the session from inside the dig.
            return _resources.Mine(kind, new Vector3(at.X + 0.5f, at.Y + 0.5f, at.Z + 0.5f),
                () => { session.SendGather(GatherKind.Block, at.X, at.Y, at.Z); return true; });
        session.SendGather(GatherKind.Block, at.X, at.Y, at.Z);
        return true;
    }

    /// <summary>Fluff a grown flax plant: the company keeps it, and everyone gets their wads.</summary>
    private bool OnlineFlaxPress()
    {
        if (_online is not { } session || !OnlineInPlay) return false;
        if (_wildFlax.FullPlantNear(_player) is not { } at) return false;
        // Positions are floored, not cast, so negative coordinates land in the correct voxel; a
        // cast would round -0.5 up to 0.
        session.SendGather(GatherKind.Pit, (int)MathF.Floor(at.X), (int)MathF.Floor(at.Y), (int)MathF.Floor(at.Z));
        return true;
    }

    /// <summary>A sample from the pit in reach: mined here, and sent to the session as a gather.</summary>
    private bool OnlinePitPress(OnlineSession session)
    {
        if (_pois.FullPitTermsNear(_player) is not var (at, kind)) return false;
        return _resources.Mine(kind, at, () =>
        {
            session.SendGather(GatherKind.Pit, (int)MathF.Floor(at.X), (int)MathF.Floor(at.Y), (int)MathF.Floor(at.Z));
            return true;
        });
    }

    /// <summary>Ask the server to stumble us out of the wall we're stuck in, once the button is warm again.</summary>
    private void OnlineUnstick()
    {
        if (_online is not { } session || !OnlineInPlay) return;
        if (_elapsed < _unstuckReadyAt || StoryHoldsControls) return;
        session.SendUnstuck();
    }

    /// <summary>Apply the company's edits, clocked like the batch queue, and show the verdicts.</summary>
    private void TickOnlineEdits(OnlineSession session)
    {
        if (!OnlineInPlay) return;
        var edits = session.Edits;
        int budget = OnlineEditsPerFrame;
        // Batches left over when the budget runs out stay queued for the next frame; results are
        // drained in full every frame.
        while (budget > 0 && edits.TakeBatch(out var batch))
        {
            OnlineEdits.Apply(_world, _resources, batch, _personalHomes is { } homes ? homes.Hold : null);
            // Each batch costs its edits plus one, so an empty batch still spends budget and the
            // loop always ends; a batch of 5 edits takes 6 from the frame's budget. A batch
            // already taken is applied whole, even past the budget.
            budget -= batch.Edits.Count + 1;
        }
        while (edits.TakeResult(out var result)) ShowEditResult(result);
    }

    /// <summary>What a verdict looks like where it was caused: over the holder, in the word each phase speaks.</summary>
    private void ShowEditResult(EditResult result)
    {
        if (_bot is not null) StoryBotHeardEdit(result);
        var face = _player.Position + new Vector3(0, Player.Height * 0.78f, 0);
        switch (result.Request)
        {
        case EditRequest.Door when result.Outcome is EditOutcome.Done:
            Sfx.PlayVariedAt(result.Open ? "door_open" : "door_close", face, 0.8f, 0.06f); break;
        case EditRequest.Door when result.Outcome is EditOutcome.OutOfReach:
            Told("TOO FAR"); break;
        // These outcomes are ignored on purpose: the gather gives no message for them.
        case EditRequest.Gather
            when result.Outcome is EditOutcome.InTheWay or EditOutcome.Cooldown
                or EditOutcome.NowhereClear or EditOutcome.Dead:
            break;
        case EditRequest.Gather when result.Outcome is EditOutcome.Done:
            ShowGathered(result); break;
        case EditRequest.Gather when result.Outcome is EditOutcome.BagFull: Told("BAG FULL"); break;
        case EditRequest.Gather when result.Outcome is EditOutcome.Worked: Told("WORKED OUT"); break;
        case EditRequest.Gather when result.Outcome is EditOutcome.OutOfReach: Told("TOO FAR"); break;
        case EditRequest.Gather when result.Outcome is EditOutcome.Blocked: Told("SOMETHING IS IN THE WAY"); break;
        case EditRequest.Gather when result.Outcome is EditOutcome.NotThere: Told("NOTHING TO GATHER HERE"); break;
        case EditRequest.Unstuck when result.Outcome is EditOutcome.Done:
            // The session already put us there; out of any vehicle, and the button goes cold for a while.
            _vehicles.Eject(_player, announce: false);
            // When the host gives no cooldown, 10 seconds is used.
            _unstuckReadyAt = _elapsed + (result.Seconds > 0 ? result.Seconds : 10f);
            CloseScreen();
            Told("UNSTUCK"); break;
        case EditRequest.Unstuck when result.Outcome is EditOutcome.Cooldown:
            _unstuckReadyAt = _elapsed + result.Seconds; break;
        case EditRequest.Unstuck when result.Outcome is EditOutcome.NowhereClear:
            _pause.NoteUnstuckFailed(); break;
        }
    }

    /// <summary>An accepted gather, where it was walked to: the line, the puff, the sound, and for a pit the
    /// harvest it leaves on the rock.</summary>
    private void ShowGathered(EditResult result)
    {
        if (result.Line.Length > 0) Told(result.Line);
        // A PitKind of 255 marks a gather that came from a block rather than a pit.
        bool pit = result.PitKind != 255;
        var kind = pit ? (ResourceKind)result.PitKind : default;
        var at = new Vector3(result.X + 0.5f, result.Y + 0.5f, result.Z + 0.5f);
        // A pit's puff is raised so it sits at a height of 0.5 in world units instead of at the
        // voxel's centre.
        if (pit) at += new Vector3(0f, WorldScale.ToVoxels(0.5f) - 0.5f, 0f);
        _entities.SpawnGatherPuff(at, Blocks.Palette[(int)result.Block], result.Size);
        Sfx.PlayVariedAt(pit ? ResourceKeeper.SoundOf(kind) : ResourceKeeper.SoundOf(result.Block), at, GravesLookAside, 0.08f);
        if (pit) _resources.NoteHarvested(kind, result.Count);
    }
}
