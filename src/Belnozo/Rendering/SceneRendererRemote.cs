using System.Numerics;
using Belnozo.Core;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.Online;
using Belnozo.World.Features;
using Silk.NET.OpenGL;

namespace Belnozo.Rendering;

// The other players of an online world, drawn in the world pass and cast in the shadow pass.
public sealed partial class SceneRenderer
{
    /// <summary>
    /// Built on first use; the second delegate releases a rig's GL resources when its player
    /// leaves.
    /// </summary>
    RemoteFigures<CharacterRig> Figures => _remoteFigures ??= new RemoteFigures<CharacterRig>(
        player => CharacterRig.From(_gl, Player.Height, RemoteLook.AvatarOf(player)),
        rig => rig.Dispose());

    /// <summary>
    /// The weapon sits in its resting pose, 6, only while not swinging, aiming or recoiling; any of
    /// those gives 0.
    /// </summary>
    static float RestOf(in CharacterState state)
        => !state.IsSwinging && !state.IsAiming && !(state.FireRecoil > 0f) ? 6f : 0f;

    /// <summary>Every player that is not us, drawn where the server last heard
    /// them — through the same door the local body comes in by, so wearing a
    /// build changes how you look to everyone.</summary>
    void DrawRemotes(VoxelWorld world, IReadOnlyCollection<RemotePlayer> remotes, Vector3 eye, float cullRadius)
    {
        // Sweeping against the current list first lets figures of players who have gone be
        // released before any are looked up.
        Figures.Sweep(remotes);
        // Fresh each frame: a remote that is not carrying anything now must not
        // keep the lantern it fished with lit where its rod last stood.
        _remoteRodTips.Clear();
        foreach (var player in remotes)
        {
            if (!player.Visible) continue;
            var pose = player.State;
            // Culling comes after the sweep, so a player out of view keeps its built figure.
            if (!DrawsEntityAt(pose.Position, eye, cullRadius))
                continue;
            var (rig, outfit) = Figures.For(player);
            MoveWith(player, pose.Position);
            using var rest = WeaponRest.Wielded(RestOf(pose));
            UsePalette(null);
            SetLightOverride(world, pose.Position + new Vector3(0, Player.Height * 0.5f, 0), 0f);
            // A remote at a trade job is drawn holding something even when its own gear shows
            // nothing in hand.
            rig.Draw(_shader, pose, outfit, RemoteHold.Holding(pose, outfit) || player.Working != null);
            // The carried list is reused across players, so it is cleared before each is filled.
            _remoteCarried.Clear();
            // A working remote shows only its job tool, never its carried pieces.
            if (player.Working == null)
                RemoteHold.Pieces(rig, pose, outfit, ResolveItemModel, _arrowFlight, _remoteCarried);
            if (player.Working != null)
            {
                var trade = player.Working.Value;
                // Only a carpenter gets the saw; every other trade gets the hammer.
                var tool = trade == Items.JobTrade.Carpenter ? SawTool : HammerTool;
                var model = tool.Archetype == Archetype.Hammer ? _smithHammer : _handSaw;
                UsePalette(tool.Visual);
                model.DrawWithMatrix(_shader, pose.Position,
                    rig.HeldItemTransform(model, pose, true, ToolScale, CharacterRig.HeldStyle.Standard));
            }
            foreach (var piece in _remoteCarried)
            {
                // Forged shapes and the arrow flight keep the colours in their own model; other
                // items take their item palette.
                UsePalette(HasForgedShape(piece.Item) || ReferenceEquals(piece.Model, _arrowFlight)
                    ? null : piece.Item.Visual);
                piece.Model.DrawWithMatrix(_shader, pose.Position, piece.Transform);
                if (Tackle.IsPole(piece.Item))
                    _remoteRodTips[player.NetId] = pose.Position + Vector3.Transform(FishModels.PoleTip, piece.Transform);
            }
            // The palette is reset so the next thing drawn does not inherit the last item's
            // colours.
            UsePalette(null);
        }
    }

    /// <summary>Every remote body, drawn into the shadow pass.</summary>
    void DrawRemoteCasters(ShaderProgram shadowShader, IReadOnlyCollection<RemotePlayer> remotes)
    {
        foreach (var player in remotes)
        {
            if (!player.Visible) continue;
            var pose = player.State;
            var (rig, outfit) = Figures.For(player);
            using var rest = WeaponRest.Wielded(RestOf(pose));
            rig.Draw(shadowShader, pose, outfit, RemoteHold.Holding(pose, outfit));
        }
    }
}
