using System.Numerics;
using Belnozo.Audio;
using Belnozo.Core.Intro;
using Belnozo.Entities;
using Belnozo.Rendering;
using Belnozo.World;
using Silk.NET.Input;

namespace Belnozo.Core;

/// <summary>The intro's skip, its camera, and the funnel the storm keeps standing over the sea.</summary>
public sealed partial class Game
{
    /// <summary>Escape held for the config's seconds skips the intro. The story is still laid where the
    /// real world has it, so the skip waits on that; then the boat is thrown and broken on the beach all
    /// the same, and the player is handed the world at the landing.</summary>
    private void TickSkip(IntroSession s, float dt)
    {
        if (!s.MaySkip) return;
        if (!s.Skipping)
        {
            // Letting go empties the bar; only a hold all the way through skips.
            s.SkipHeld = _keyboard.IsKeyPressed(Key.Escape) ? s.SkipHeld + dt : 0f;
            if (s.SkipHeld < s.Config.SkipHoldSeconds) return;
            s.Skipping = true;
            Console.WriteLine($"Intro: skipped during the {s.Part}, {s.RealSeconds:F1} s after NEW GAME.");
        }

        // The landing and the world around it are still being made: the intro plays on until they stand.
        if (s.Site is not { } site) return;
        if (!s.Swapped)
        {
            if (!RealWorldReady(s)) return;
            SwapToRealWorld(s);
        }

        ThrowSkippedBoat(s, site);
        if (s.Boat is { } boat)
        {
            _vehicles.Eject(_player, false);
            _vehicles.Remove(boat);
            s.Boat = null;
        }
        _player.TeleportTo(site.Rest);
        _player.Facing = MathF.Atan2(-site.Seaward.Z, -site.Seaward.X);
        _camera.Yaw = _player.Facing;
        _camera.Pitch = 0f;
        GiveControl(s);
    }

    /// <summary>The intro's camera: the chase behind the boat while the run is on, otherwise the shot the
    /// moment names, framed on what the session holds now, with the jolt laid over it.</summary>
    private void AimIntroCamera(IntroSession s, float dt)
    {
        var f = s.Frame;
        var boat = s.Boat is { } b ? b.DrawnPosition : _player.Position;
        // The boat's height is eased, so a swell under the hull does not bob the shot.
        if (!s.BoatSmoothSet || s.CamShot != s.Moment.Shot)
        {
            s.BoatSmoothY = boat.Y;
            s.BoatSmoothSet = true;
        }
        s.BoatSmoothY = float.Lerp(s.BoatSmoothY, boat.Y, 1f - MathF.Exp(-4f * dt));
        f.Boat = new Vector3(boat.X, s.BoatSmoothY, boat.Z);
        f.Seat = _player.Position;
        f.Time = _elapsed;
        f.Course = s.Heading;
        f.Sea = IntroBrim;
        f.Funnel = s.Funnel;
        f.Anchor = s.Gripped || s.Moment.Shot == IntroShot.Grabbed ? s.GrabFrom : s.Funnel;

        // The chase follows the rail, easing across after the boat so a swerve is seen, not copied.
        float along = s.Part == IntroPart.Run ? s.Gauntlet.Along : s.Along;
        float across = s.Part == IntroPart.Run ? s.Gauntlet.Across : s.Across;
        s.ChaseAcross = float.Lerp(s.ChaseAcross, across, 1f - MathF.Exp(-3f * dt));
        f.ChaseFocus = CoursePoint(s, along, s.ChaseAcross);

        if (s.Word is { } word)
        {
            f.WordCentre = word.BaseCentre;
            f.WordAlong = word.Along;
            f.WordLength = word.Length;
            f.WordHeight = word.Height;
            // The funnel and the word shots share one pull-back, run over both.
            float from = s.Timeline.AfterRunStartOf(IntroShot.Funnel);
            float to = s.Timeline.AfterRunStartOf(IntroShot.Grabbed);
            f.WordThrough = to > from ? Math.Clamp((s.After.Seconds - from) / (to - from), 0f, 1f) : 1f;
        }
        if (s.Site is { } site)
        {
            f.Landing = site.Landing;
            f.Rest = site.Rest;
            f.Seaward = site.Seaward;
        }
        f.Body = s.Tumble?.Feet ?? _player.Position;
        f.BodyFacing = s.Tumble?.Facing ?? _player.Facing;
        // The play camera the get-up hands over to: on the boom behind the captain, facing as they face.
        var ahead = new Vector3(MathF.Cos(_player.Facing), 0f, MathF.Sin(_player.Facing));
        var right = Vector3.Normalize(Vector3.Cross(ahead, Vector3.UnitY));
        f.Play = new CameraPose(CameraPivot - ahead * _camera.BoomLength + right * _camera.ShoulderOffset,
            _player.Facing, 0f, IntroShots.PlayFov);

        var pose = s.Part == IntroPart.Run
            ? IntroShots.Chase(f, s.SpeedKick)
            : IntroShots.Pose(s.Moment.Shot, s.Moment.Through, f);
        pose = IntroShots.Jolt(pose, _elapsed, s.Jolt);
        s.CamShot = s.Moment.Shot;

        _camera.Position = pose.Eye;
        _camera.Yaw = pose.Yaw;
        _camera.Pitch = pose.Pitch;
        _camera.ClampPitch();
        _camera.FovDegrees = pose.Fov;
    }

    /// <summary>The storm's funnel over the sea is the intro's, not the weather's: it is said to stand
    /// where the session has it, and it roars there, for as long as it is up.</summary>
    private void RenewIntroFunnel(IntroSession s)
    {
        if (!s.FunnelUp)
        {
            Weather.Funnel = null;
            Sfx.StopLoop(WeatherKeeper.TornadoHandle);
            return;
        }
        Weather.Funnel = s.Funnel;
        Sfx.Loop(WeatherKeeper.TornadoHandle, WeatherKeeper.TornadoBed, s.Funnel, WeatherKeeper.TornadoBedVolume, 1f);
    }

    /// <summary>Spray torn off the water in a ring under the funnel's foot, while it stands on the sea.</summary>
    private void SprayUnderFunnel(IntroSession s)
    {
        if (!s.FunnelUp) return;
        var foot = s.Funnel;
        float sea = WaterSwell.SurfaceY(IntroBrim, foot.X, foot.Z, _elapsed, 1f);
        // The foot high in the air throws nothing off the water.
        if (foot.Y - sea > WorldScale.ToVoxels(30f)) return;
        for (int i = 0; i < 2; i++)
        {
            var angle = s.Random.NextSingle() * MathF.Tau;
            var outward = new Vector3(MathF.Cos(angle), 0f, MathF.Sin(angle));
            var at = new Vector3(foot.X, sea, foot.Z) + outward * WorldScale.ToVoxels(3f + 4f * s.Random.NextSingle());
            _entities.SpawnSpray(at, outward, 0.6f + 0.6f * s.Random.NextSingle());
        }
    }

    /// <summary>The intro's own models, built on the first frame that draws it: the sea's hazards,
    /// the word's blocks, and the boat as a wreck still whole, to be broken where it lands.</summary>
    private void EnsureIntroModels(IntroSession s)
    {
        _introModels ??= new IntroModels(_gl);
        if (s.Wreck is null && _machines.ForKind(VehicleKind.Boat) is { } boat)
            s.Wreck = Intro.Wreck.Build(_gl, boat);
    }

    /// <summary>The weather's frame with the intro's funnel stood in it, drawn thicker, while the
    /// funnel is up; the weather's own frame otherwise.</summary>
    private WeatherFrame IntroWeatherFrame(WeatherFrame frame)
    {
        if (_intro is not { FunnelUp: true } s) return frame;
        var funnel = TornadoState.TouchDown(new Vector2(s.Funnel.X, s.Funnel.Z), s.Funnel.Y, s.HeadingYaw, 600f, 1f);
        // Well into its life, so it stands formed from the first frame it is shown.
        funnel.Age = 30f;
        return frame with { Funnel = funnel, DebrisFoot = s.Funnel, FunnelBoost = IntroFunnelBoost };
    }

    /// <summary>What the intro draws loose in the world: the broken boat's pieces, the word's blocks
    /// in flight and in place, and the run's hazards riding the swell ahead of the boat.</summary>
    private void DrawIntroLoose()
    {
        if (_scene is null) return;
        FogFrame.Current.Apply(_shader);
        var wreck = _intro?.Wreck is { Broken: true } flying ? flying : _wreckage;
        if (wreck is { Broken: true })
            foreach (var piece in wreck.Pieces)
                _scene.DrawLoose(_world, piece.Model, piece.Position, Intro.Wreck.TransformOf(piece),
                    piece.Position + new Vector3(0f, WorldScale.ToVoxels(0.6f), 0f));
        if (_intro is not { } s || _introModels is not { } models) return;

        if (s.Word is { } word)
        {
            var block = models.LetterBlock;
            _scene.UseGlow(IntroModels.LetterGlow());
            for (int i = 0; i < word.Blocks.Count; i++)
            {
                var pose = word.PoseOf(i, s.After.Seconds);
                if (!pose.Shown) continue;
                var turn = Matrix4x4.CreateTranslation(-block.FilledCentre)
                    * Matrix4x4.CreateScale(block.Scale * word.Pixel * pose.Scale)
                    * Matrix4x4.CreateFromQuaternion(pose.Turn);
                _scene.DrawLoose(_world, block, pose.Centre, turn);
            }
            _scene.UseGlow(null);
        }

        if (s.Part != IntroPart.Run || s.Gauntlet is not { } g) return;
        foreach (var hazard in g.Course.Hazards)
        {
            // Behind the boat and far ahead of it nothing is drawn.
            if (hazard.Along < g.Along - 20f) continue;
            if (hazard.Along > g.Along + 160f) break;
            VoxelModel? model = hazard.Kind switch
            {
                HazardKind.Wreck => models.Wrecks[hazard.Variant % models.Wrecks.Length],
                HazardKind.Barrel => models.Barrels[hazard.Variant % models.Barrels.Length],
                HazardKind.Crate => models.Crates[hazard.Variant % models.Crates.Length],
                HazardKind.Timber => models.Timbers[hazard.Variant % models.Timbers.Length],
                HazardKind.Shark when hazard.Leap > 0f => models.Shark,
                _ => null,
            };
            if (model is null) continue;
            var at = CoursePoint(s, hazard.Along, hazard.Across);
            at.Y = WaterSwell.SurfaceY(IntroBrim, at.X, at.Z, _elapsed, 1f);
            _scene.DrawLoose(_world, model, at, model.Transform(s.HeadingYaw + hazard.Turn));
        }
    }

    /// <summary>The intro's screen over the world: the card's lines over black, the run's bar and
    /// words, the dips through black between shots, and the hold to skip.</summary>
    private void DrawIntroOverlay(int w, int h)
    {
        if (_intro is not { } s) return;
        var ui = _widgets.Ui;
        if (s.Part == IntroPart.Card)
        {
            ui.Rect(0f, 0f, w, h, new Vector4(0f, 0f, 0f, 1f));
            var lines = s.Config.Lines ?? [];
            var at = s.Config.LineSeconds ?? [];
            // Each line fades in at its second, and all of them out as the card ends.
            float closing = Math.Clamp((s.Timeline.CardEnds - s.Song.Seconds) / 0.8f, 0f, 1f);
            for (int i = 0; i < lines.Count; i++)
            {
                float since = s.Song.Seconds - (i < at.Count ? at[i] : i * 2f);
                if (since <= 0f) continue;
                float alpha = Math.Clamp(since / 0.8f, 0f, 1f) * closing;
                ui.TextCentred(w * 0.5f, h * 0.4f + i * 44f, 3, new Vector4(1f, 1f, 1f, alpha), lines[i]);
            }
        }
        else if (s.Part == IntroPart.Run) DrawRunOverlay(s, w, h);
        else
        {
            float dip = IntroShots.Dip(s.Moment.Shot, s.Moment.ShotSeconds, s.Moment.ShotLength, IntroShot.None);
            if (dip > 0f) ui.Rect(0f, 0f, w, h, new Vector4(0f, 0f, 0f, dip));
            if (s.Flash > 0f) ui.Rect(0f, 0f, w, h, new Vector4(1f, 1f, 1f, 0.5f * s.Flash));
        }
        DrawSkip(s, w, h);
    }
}
