/*
 * Draws the intro's run overlay (steering hints, wind warning, close-call text, hit flash, death
 * and revival fades), the storm progress bar and the hold-to-skip prompt, and adds glow and spray
 * warnings for bolt hazards. It also steps the after-run cutscene. TickSecondCutscene maps the
 * after-run clock to a timeline moment and acts per shot. The boat is swept into the funnel,
 * thrown, and broken on impact into a wreck and a Tumble that TickWreckAndTumble advances over
 * terrain found by GroundTopAt. From Thrown onward every shot needs the real world swapped in, and
 * until then HoldForRealWorld pins the clock inside IntoTheSky. The journey code restores stages
 * from a save and ticks whichever stage is active.
 */
using System.Numerics;
using Belnozo.Animation;
using Belnozo.Core.Intro;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

public sealed partial class Game
{
    /// <summary>
    /// Layers are drawn in a fixed order, so the death fade and revival darkness, drawn last, cover
    /// the hints, banners and flash beneath them.
    /// </summary>
    private void DrawRunOverlay(IntroSession s, int w, int h)
    {
        var ui = _widgets.Ui;
        var gauntlet = s.Gauntlet;
        var config = s.Config;
        DrawOutrunBar(s, w);

        // Hint alpha stays 1 for the first 5 seconds of the run, then falls to 0 over the next
        // second; at 5.4 s it is 1 - 0.4 = 0.6.
        var hint = 1f - Math.Clamp(s.Run.Seconds - 5f, 0f, 1f);
        // Hints show only on a first attempt; once the player has died they do not return.
        if (hint > 0f && s.Deaths == 0)
        {
            var white = new Vector4(1f, 1f, 1f, hint);
            ui.TextCentred(w * 0.5f, h * 0.72f, 3, white, "A  /  D   TO STEER      W  /  S   FASTER  /  SLOWER");
            ui.TextCentred(w * 0.5f, h * 0.72f + ThrowFromMetres, 2, new Vector4(0.84f, 0.64f, 0.25f, hint),
                "DODGE THE WRECKS - THE WIND WILL NOT LET YOU STRAY");
        }

        // The banner appears above 0.25 wind and its alpha is (wind - 0.25) * 2, so wind 0.5 gives
        // 0.5 and full opacity is reached at 0.75.
        if (gauntlet.Wind > 0.25f)
            ui.TextCentred(w * 0.5f, h * WorldBossNameUnder, 3,
                new Vector4(0.7f, DazeMuffleShare, 1f, Math.Clamp((gauntlet.Wind - 0.25f) * 2f, 0f, 1f)),
                "THE WIND DRIVES YOU BACK");

        // The vertical offset grows as CloseCall falls, so a decaying value lifts the text up the
        // screen, and alpha is twice CloseCall capped at 1, so it stays solid until CloseCall
        // drops below 0.5.
        if (s.CloseCall > 0f)
            ui.TextCentred(w * 0.5f, h * HowlNoseUp - (GravesLookAside - s.CloseCall) * 30f, 4,
                new Vector4(0.98f, 0.82f, HowlNoseUp, MathF.Min(1f, s.CloseCall * 2f)), "CLOSE!");

        // Red wash scaled by Flash, reaching 0.28 alpha when Flash is 1.
        if (s.Flash > 0f)
            ui.Rect(0f, 0f, w, h, new Vector4(0.7f, 0.05f, 0.03f, 0.28f * s.Flash));

        // Dying is negative while alive and counts seconds from 0 once death begins.
        if (s.Dying >= 0f)
        {
            var hold = config.DeathHoldSeconds;
            // The red tint reaches full 0.6 s in. The black fade only starts after
            // DeathHoldSeconds and runs over DeathFadeSeconds, and the tint and text are both
            // multiplied by (1 - fade); with a hold of 2 and a fade of 1, fade is 0.5 at 2.5 s.
            var redden = MathF.Min(1f, s.Dying / 0.6f);
            var fade = Math.Clamp((s.Dying - hold) / config.DeathFadeSeconds, 0f, 1f);
            ui.Rect(0f, 0f, w, h, new Vector4(0.18f, 0.01f, 0.01f, 0.55f * redden * (1f - fade)));
            ui.Rect(0f, 0f, w, h, new Vector4(0f, 0f, 0f, fade));
            // The death text starts 0.35 s into the death and is fully visible at 0.95 s.
            var words = MathF.Min(1f, MathF.Max(0f, s.Dying - 0.35f) / 0.6f) * (1f - fade);
            ui.TextCentred(w * 0.5f, h * 0.44f, 5, new Vector4(0.95f, NapDark, 0.84f, words),
                "IT WAS OVER BEFORE IT EVEN BEGAN...");
        }

        if (s.Reviving >= 0f)
        {
            // Black starts opaque when Reviving is 0 and clears linearly over RestartFadeSeconds.
            var dark = 1f - Math.Clamp(s.Reviving / config.RestartFadeSeconds, 0f, 1f);
            ui.Rect(0f, 0f, w, h, new Vector4(0f, 0f, 0f, dark));
        }
    }

    /// <summary>
    /// Hidden while dying. Alpha fades in over the first 0.6 s and out over the last 0.5 s of
    /// MinigameSeconds, which is floored at 0.01 so the divisions stay finite; with 30 s, alpha is
    /// 0.5 at 0.3 s and again at 29.75 s.
    /// </summary>
    private void DrawOutrunBar(IntroSession s, int w)
    {
        if (s.Dying >= 0f) return;

        var clock = s.Run.Seconds;
        var total = MathF.Max(0.01f, s.Config.MinigameSeconds);
        var alpha = Math.Clamp(clock / 0.6f, 0f, 1f) * Math.Clamp((total - clock) / 0.5f, 0f, 1f);
        // During a revival the bar fades back in at the same rate the black overlay clears.
        if (s.Reviving >= 0f)
            alpha *= Math.Clamp(s.Reviving / s.Config.RestartFadeSeconds, 0f, 1f);
        if (alpha <= 0f) return;

        DrawOutrun(_widgets.Ui, w, Math.Clamp(clock / total, 0f, 1f), alpha, clock, "OUTRUN THE STORM");
    }

    /// <summary>
    /// Takes everything as parameters and reads no session state. The bar is centred, its top fixed
    /// 66 px down, with a backing panel drawn 3 px outside it, a 12 px fill with a 3 px highlight,
    /// and a 4 px marker at the fill edge.
    /// </summary>
    internal static void DrawOutrun(UiRenderer ui, int w, float fill, float alpha, float clock,
        string title = "OUTRUN THE STORM")
    {
        var left = (w - OutrunWidth) * 0.5f;
        var top = 66f;
        ui.TextShadowed(w * 0.5f - BitmapFont.Measure(title, 3) * 0.5f, top - 36f, 3,
            Widgets.Fade(Widgets.White, alpha), title);
        ui.Rect(left - 3f, top - 3f, 646f, WordPixelMetres, new Vector4(0.02f, 0.03f, 0.05f, 0.62f * alpha));
        ui.RectOutline(left - 3f, top - 3f, 646f, WordPixelMetres, 1f, Widgets.Fade(Widgets.Border, alpha));
        ui.Rect(left, top, OutrunWidth * fill, 12f, Widgets.Fade(Widgets.Legend, 0.95f * alpha));
        ui.Rect(left, top, OutrunWidth * fill, 3f, Widgets.Fade(Widgets.White, 0.28f * alpha));
        // The marker's alpha pulses with a cosine at 1.4 cycles per second of clock.
        var pulse = 0.7f + WorldBossNameUnder * MathF.Cos(clock * MathF.Tau * 1.4f);
        ui.Rect(left + OutrunWidth * fill - 2f, top - 5f, 4f, SceneSeconds, Widgets.Fade(Widgets.White, alpha * pulse));
    }

    /// <summary>
    /// Nothing is drawn once skipping has started or while skipping is not allowed.
    /// </summary>
    private void DrawSkip(IntroSession s, int w, int h)
    {
        var ui = _widgets.Ui;
        if (s.Skipping || !s.MaySkip) return;

        const string label = "HOLD ESC TO SKIP";
        // Full alpha while Esc is held, 0.55 when Part holds its default enum value, 0.35
        // otherwise.
        var alpha = s.SkipHeld > 0f ? 1f : s.Part == default ? 0.55f : 0.35f;
        var colour = new Vector4(0.8f, 0.83f, GravesLookAside, alpha);
        // The label is right-aligned 40 px from the right edge and 44 px up from the bottom.
        float x = w - BitmapFont.Measure(label, 2) - 40;
        float y = h - 44;
        ui.Text(x, y, 2, colour, label);
        if (s.SkipHeld > 0f)
        {
            // The progress bar under the label fills as SkipHeld approaches SkipHoldSeconds, so
            // half the hold time fills half the label width.
            var held = Math.Clamp(s.SkipHeld / s.Config.SkipHoldSeconds, 0f, 1f);
            ui.Rect(x, y + SkippedSettleSeconds, BitmapFont.Measure(label, 2), 4f, new Vector4(0f, 0f, 0f, 0.5f));
            ui.Rect(x, y + SkippedSettleSeconds, BitmapFont.Measure(label, 2) * held, 4f, Widgets.White);
        }
    }

    /// <summary>
    /// Runs only during the Run part with a gauntlet and a scene, and not while dying.
    /// </summary>
    private void WarnBolts(IntroSession s)
    {
        if (s.Part != IntroPart.Run) return;
        var gauntlet = s.Gauntlet;
        if (gauntlet is null || s.Dying >= 0f || _scene is null) return;

        var hazards = gauntlet.Course.Hazards;
        for (var i = 0; i < hazards.Count; i++)
        {
            var hazard = hazards[i];
            if (hazard.Kind != HazardKind.Bolt) continue;
            // Looks ahead 1.4 seconds of travel plus one unit; with Along 100 and Speed 10 the
            // limit is 115. This breaks rather than continues, so any bolt listed after the first
            // one beyond the limit is not considered.
            if (hazard.Along > gauntlet.Along + gauntlet.Speed * 1.4f + 1f) break;
            if (gauntlet.HasStruck(i)) continue;

            var warning = gauntlet.Warning(i);
            if (warning <= 0f) continue;

            var spot = CoursePoint(s, hazard.Along, hazard.Across);
            // The glow sits on the animated water surface at this hazard's position, raised above
            // it.
            spot.Y = WaterSwell.SurfaceY(IntroBrim, spot.X, spot.Z, _elapsed, 1f) + WorldScale.ToVoxels(HowlNoseUp);
            // Adding the index to the phase makes each bolt flicker out of step with its
            // neighbours.
            var flicker = HowlSpinSeconds + 0.25f * MathF.Sin(_elapsed * 37f + i);
            var radius = WorldScale.ToVoxels(hazard.Radius);
            // Two glows: a wide halo that grows with warning, and a tight bright core at 0.35 of
            // the radius.
            _scene.ExtraGlows.Add((spot, radius * (0.8f + HowlNoseUp * warning),
                new Vector4(0.55f, HowlSpinSeconds, 1f, 0.35f * warning * flicker)));
            _scene.ExtraGlows.Add((spot, radius * 0.35f,
                new Vector4(DazeMuffleShare, 0.95f, 1f, 0.6f * warning * flicker)));

            // Spray becomes more likely as the warning rises and is thrown outward from a random
            // point on the rim.
            if (s.Random.NextSingle() < SharkDiveShare + 0.25f * warning)
            {
                var angle = s.Random.NextSingle() * MathF.Tau;
                var outward = new Vector3(MathF.Cos(angle), 0f, MathF.Sin(angle));
                _entities.SpawnSpray(spot + outward * radius * 0.8f, outward, HowlNoseUp * warning);
            }
        }
    }

    /// <summary>
    /// Places the title word ahead of the boat at water level, running along s.Right, and parks the
    /// funnel at -0.62 along it, the same value the Funnel shot's sweep starts from.
    /// </summary>
    private void BeginSecondCutscene(IntroSession s)
    {
        var ahead = CoursePoint(s, s.Along, s.Across) + s.Heading * WorldScale.ToVoxels(WordAheadMetres);
        ahead.Y = IntroBrim;
        s.Word = new TitleWord("BELNOZO", ahead, s.Right, WorldScale.ToVoxels(WordPixelMetres));
        s.Funnel = FunnelAlongWord(s, -0.62f);
        s.FunnelUp = true;
    }

    /// <summary>
    /// t scales the word's length along its direction from BaseCentre, and the result is then set
    /// back 45 metres against the heading.
    /// </summary>
    private static Vector3 FunnelAlongWord(IntroSession s, float t)
    {
        var word = s.Word;
        return word.BaseCentre + word.Along * (word.Length * t) - s.Heading * WorldScale.ToVoxels(45f);
    }

    private void TickSecondCutscene(IntroSession s, float dt)
    {
        // changed is true only on the first tick of a new shot; it gates the one-off sounds,
        // strikes and captures below.
        var moment = s.Timeline.AfterRun(s.After.Seconds);
        var changed = moment.Shot != s.Moment.Shot;
        var through = moment.Through;
        var shotClock = s.After.Seconds;
        s.Moment = moment;
        s.Part = moment.Part;

        if (moment.Part == IntroPart.Done)
        {
            // If the real world was never swapped in, the intro holds rather than handing over
            // control.
            if (!s.Swapped) HoldForRealWorld(s);
            else GiveControl(s);
            return;
        }

        switch (moment.Shot)
        {
            case IntroShot.Funnel:
                // The boat eases from 19 down to 10 across the shot, while its sideways offset
                // decays by e^-0.6 per second.
                s.BoatSpeed = float.Lerp(19f, 10f, IntroShots.Ease(through));
                s.Along += s.BoatSpeed * dt;
                s.Across *= MathF.Exp(-0.6f * dt);
                SailIntroBoat(s, dt, s.Along, s.Across, 0f, s.BoatSpeed);
                // The funnel waits at -0.62 for the first 8% of the shot, then sweeps to 0.56 by
                // 94%; at through 0.51 the fraction is 0.5, giving -0.03.
                var funnelT =
                    float.Lerp(-0.62f, 0.56f, Math.Clamp((through - 0.08f) / 0.86f, 0f, 1f));
                s.Funnel = FunnelAlongWord(s, funnelT);
                s.Word.Pass(s.Funnel, shotClock);
                if (changed) Audio.Sfx.Play("thunder_roll", GravesLookAside, 1f);
                break;

            case IntroShot.TheWord:
                s.Along += s.BoatSpeed * dt;
                SailIntroBoat(s, dt, s.Along, s.Across, 0f, s.BoatSpeed);
                s.Word.Finish(shotClock);
                var wordFunnel = FunnelAlongWord(s, 0.56f);
                var ride = CoursePoint(s, s.Along, s.Across);
                ride.Y = wordFunnel.Y;
                var wordBoat = ride;
                // The funnel leaves the word's end and moves up to 62% of the way toward the boat,
                // kept at the funnel's own height.
                s.Funnel = Vector3.Lerp(wordFunnel, wordBoat, 0.62f * IntroShots.Ease(through));
                // On the first tick, three strikes land at -0.35, 0 and +0.35 word lengths, 60, 85
                // and 110 metres ahead of the word.
                if (changed)
                    for (var i = 0; i < 3; i++)
                    {
                        var strike = s.Word.BaseCentre +
                                     s.Word.Along * (s.Word.Length * (i - 1) * 0.35f) +
                                     s.Heading * WorldScale.ToVoxels(60f + i * 25f);
                        _weather.StrikeAt(
                            new Vector3(strike.X, IntroBrim, strike.Z), _camera.Position);
                    }

                break;

            case IntroShot.Grabbed:
                // GrabFrom is captured once so the lift lerp has a fixed start for the whole shot.
                if (changed) s.GrabFrom = s.Funnel;
                var lift = CoursePoint(s, s.Along + 10f, s.Across + 12f);
                lift.Y = s.GrabFrom.Y;
                var liftTo = lift;
                s.Funnel = Vector3.Lerp(s.GrabFrom, liftTo,
                    IntroShots.Ease(Math.Clamp(through / 0.55f, 0f, 1f)));
                // Until through passes GrabBegins, grab stays at or below 0 and the boat just
                // sails on at half speed.
                var grab = IntroShots.Ease((through - GrabBegins) / WorldBossNameUnder);
                if (grab <= 0f)
                {
                    s.Along += s.BoatSpeed * 0.5f * dt;
                    SailIntroBoat(s, dt, s.Along, s.Across, 0f, s.BoatSpeed * 0.5f);
                    break;
                }

                // Gripped latches so this runs once; starting FunnelSpin at the funnel-to-boat
                // angle makes the orbit begin where the boat already is.
                if (!s.Gripped)
                {
                    s.Gripped = true;
                    s.FunnelSpin = MathF.Atan2(s.Boat.Position.Z - s.Funnel.Z,
                        s.Boat.Position.X - s.Funnel.X);
                    Audio.Sfx.PlayVaried("boat_splash", 1f, 0.08f);
                    Audio.Sfx.PlayVaried("boat_creak", 1f, 0.08f);
                }

                CarryInFunnel(s, dt,
                    0.05f +
                    WorldBossNameUnder * IntroShots.Ease((through - GrabBegins) / 0.55f), grab);
                break;

            case IntroShot.IntoTheSky:
                // Height climbs from 0.35 to 1 across the shot, and a swap is attempted only after
                // 86% of it.
                CarryInFunnel(s, dt, 0.35f + 0.65f * through);
                if (through <= 0.86f || s.Swapped) break;
                if (RealWorldReady(s)) SwapToRealWorld(s);
                else HoldForRealWorld(s);

                break;

            case IntroShot.Thrown:
                if (!s.Swapped)
                {
                    HoldForRealWorld(s);
                    break;
                }

                ThrowBoat(s, dt, through, moment.ShotLength);
                break;

            case IntroShot.Impact:
                if (!s.Swapped)
                {
                    HoldForRealWorld(s);
                    break;
                }

                if (!s.Struck) Impact(s);
                // Slow motion runs at 0.32 for the first 1.3 s, then ramps to full speed over 0.5
                // s; at 1.55 s it is 0.66.
                var beat = moment.ShotSeconds < 1.3f
                    ? 0.32f
                    : float.Lerp(0.32f, 1f,
                        Math.Clamp((moment.ShotSeconds - 1.3f) / 0.5f, 0f, 1f));
                s.SlowMotion = beat;
                // Scaling dt puts the wreck, chest and tumble into the same slow motion.
                TickWreckAndTumble(s, dt * beat);
                break;

            case IntroShot.Plains:
                if (!s.Swapped)
                {
                    HoldForRealWorld(s);
                    break;
                }

                s.SlowMotion = 1f;
                TickWreckAndTumble(s, dt);
                // Entering Plains clears the weather once and lowers the funnel.
                if (changed)
                {
                    _weather.Summon(WeatherKind.Clear, _player.Position, _camera.FlatForward);
                    s.Cleared = true;
                    s.FunnelUp = false;
                }

                break;

            case IntroShot.GetUp:
                if (!s.Swapped)
                {
                    HoldForRealWorld(s);
                    break;
                }

                TickWreckAndTumble(s, dt);
                if (changed)
                {
                    // The get-up clip is started only if the library has it.
                    var getUp = AnimationLibrary.TryGet(GetUpClip);
                    if (getUp is not null)
                        _player.Animation.Start(getUp);
                }

                break;
        }
    }

    /// <summary>
    /// height runs from 0 to 1: rise is 70 metres times height squared and radius is 4 + 6*height
    /// metres, so height 0.5 gives 17.5 m and 7 m. A pull below 1 blends from a water point to the
    /// orbit by pull squared and turns the yaw from the heading by the wrapped difference.
    /// </summary>
    private void CarryInFunnel(IntroSession s, float dt, float height, float pull = 1f)
    {
        var boat = s.Boat;
        if (boat is null) return;

        var rise = WorldScale.ToVoxels(70f) * height * height;
        var radius = WorldScale.ToVoxels(4f + 6f * height);
        // Spin speeds up with both height and pull.
        s.FunnelSpin += dt * (2.2f + 1.6f * height) * (WorldBossNameUnder + 0.7f * pull);
        var orbit = s.Funnel + new Vector3(MathF.Cos(s.FunnelSpin) * radius, rise, MathF.Sin(s.FunnelSpin) * radius);
        var orbitYaw = s.FunnelSpin + MathF.PI / 2f + MathF.Sin(s.FunnelSpin * 1.7f) * 0.6f;

        var position = orbit;
        var yaw = orbitYaw;
        if (pull < 1f)
        {
            var water = CoursePoint(s, s.Along, s.Across);
            water.Y = IntroBrim + WorldScale.ToVoxels(3f) * pull;
            position = Vector3.Lerp(water, orbit, pull * pull);
            yaw = s.HeadingYaw + CameraPose.Wrap(orbitYaw - s.HeadingYaw) * pull;
            var toFunnel = s.Funnel - position;
            toFunnel.Y = 0f;
            // While the boat is more than one unit from the funnel horizontally, spray toward the
            // funnel spawns on about 80% of ticks.
            if (toFunnel.LengthSquared() > 1f && s.Random.NextSingle() < 0.8f)
                _entities.SpawnSpray(position, Vector3.Normalize(toFunnel), 0.6f + 0.8f * pull);
        }

        // The distance moved is measured before overwriting the position, and Carry receives it;
        // the player is pinned to the boat.
        var moved = Vector3.Distance(position, boat.Position);
        boat.Position = position;
        boat.Facing = yaw;
        boat.Afloat = false;
        boat.Aground = false;
        boat.Headway = 6f;
        _vehicles.Carry(boat, dt, moved);
        _player.Position = position;
        _player.Facing = boat.Facing;
    }

    /// <summary>
    /// Only acts in Grabbed, IntoTheSky or Thrown while the boat is not afloat; pitch and bank
    /// oscillate at different rates of the spin angle, so the tumble never lines up.
    /// </summary>
    private static void TipInFunnel(IntroSession s)
    {
        var boat = s.Boat;
        if (boat is null ||
            s.Moment.Shot is not (IntroShot.Grabbed or IntroShot.IntoTheSky or IntroShot.Thrown))
            return;
        if (boat.Afloat) return;

        var spin = s.FunnelSpin;
        boat.Pitch = MathF.Sin(spin * 1.3f) * GrabBegins;
        boat.Bank = MathF.Sin(spin * GravesLookAside + 1f) * 0.5f;
    }

    /// <summary>
    /// Marks the session held and sets the after-run clock into IntoTheSky using the fourth
    /// TitleShotSeconds entry times 0.87, re-reading the moment so Part matches. If the world is
    /// ready, it swaps at once and jumps the clock to the start of Thrown.
    /// </summary>
    private void HoldForRealWorld(IntroSession s)
    {
        s.Held = true;
        s.After.Set(s.Timeline.AfterRunStartOf(IntroShot.IntoTheSky) + s.Config.TitleShotSeconds[3] * 0.87f);
        s.Moment = s.Timeline.AfterRun(s.After.Seconds);
        s.Part = s.Moment.Part;
        if (RealWorldReady(s))
        {
            SwapToRealWorld(s);
            s.After.Set(s.Timeline.AfterRunStartOf(IntroShot.Thrown));
        }
    }

    /// <summary>
    /// For the first 22% of the shot the boat keeps circling the funnel at the site's foot. The
    /// rest maps to t from 0 to 1 along the throw line, with a parabolic arc added to the height.
    /// </summary>
    private void ThrowBoat(IntroSession s, float dt, float u, float length)
    {
        var site = s.Site;
        s.Funnel = site.FunnelFoot;
        s.FunnelUp = true;
        if (u < 0.22f)
        {
            CarryInFunnel(s, dt, GrabBegins + u);
            return;
        }

        var boat = s.Boat;
        if (boat is null) return;

        var t = (u - 0.22f) / 0.78f;
        var (from, to, velocity) = ThrowLine(site, length);
        var arc = WorldScale.ToVoxels(12f);
        var position = Vector3.Lerp(from, to, t);
        // 4 * arc * t * (1 - t) peaks at t = 0.5, where it equals arc, 12 metres.
        position.Y = float.Lerp(from.Y, to.Y, t) + 4f * arc * t * (1f - t);

        var moved = Vector3.Distance(position, boat.Position);
        boat.Position = position;
        boat.Facing = MathF.Atan2(to.Z - from.Z, to.X - from.X);
        boat.Afloat = false;
        boat.Aground = false;
        _vehicles.Carry(boat, dt, moved);
        // Saved so Impact can hand the throw's velocity to the wreck.
        s.ThrowVelocity = velocity;
        _player.Position = position;
        _player.Facing = boat.Facing;
    }

    /// <summary>
    /// Velocity is the displacement over the flight time, 78% of the shot length floored at 0.1 s,
    /// plus a downward 9 metres per second; a 5 s shot gives 3.9 s of flight.
    /// </summary>
    private static (Vector3 From, Vector3 To, Vector3 Velocity) ThrowLine(LandfallSite site, float shotLength)
    {
        var from = site.FunnelFoot + new Vector3(0f, WorldScale.ToVoxels(ThrowFromMetres), 0f);
        var to = site.Landing + new Vector3(0f, WorldScale.ToVoxels(HowlNoseUp), 0f);
        var flight = 0.78f * shotLength;
        var velocity = (to - from) / MathF.Max(0.1f, flight) + new Vector3(0f, -WorldScale.ToVoxels(9f), 0f);
        return (from, to, velocity);
    }

    /// <summary>
    /// Does nothing without an unbroken wreck. Otherwise it breaks the wreck straight at the
    /// landing, then steps it at 60 Hz until it settles or SkippedSettleSeconds runs out.
    /// </summary>
    private void ThrowSkippedBoat(IntroSession s, LandfallSite site)
    {
        var wreck = s.Wreck;
        if (wreck is null || wreck.Broken) return;

        // Sampling 0.001 s into Thrown makes ShotLength that of the Thrown shot.
        var thrown = s.Timeline.AfterRun(s.Timeline.AfterRunStartOf(IntroShot.Thrown) + 0.001f);
        var (from, to, velocity) = ThrowLine(site, thrown.ShotLength);
        wreck.Break(to, MathF.Atan2(to.Z - from.Z, to.X - from.X), 0f, 0f, velocity, s.Random);
        ThrowWreckChest(s, to);

        const float step = 1f / 60f;
        for (var settled = 0f; settled < SkippedSettleSeconds && !wreck.Settled; settled += step)
            wreck.Step(step, GroundTopAt, IntroBrim);

        Console.WriteLine(
            $"Intro: the skipped boat thrown all the same - {wreck.Pieces.Count} pieces {(wreck.Settled ? "at rest" : "still settling")} on the beach.");
    }

    /// <summary>
    /// Struck is set first, so the caller's check runs this once. With a boat present, the boat is
    /// swapped for wreck pieces, a chest and a Tumble from the ride perch to the site's rest point;
    /// the sounds and dust at the landing play either way.
    /// </summary>
    private void Impact(IntroSession s)
    {
        s.Struck = true;
        var site = s.Site;
        var boat = s.Boat;
        if (boat is not null)
        {
            // The perch is read before Eject moves the player off the boat.
            var perch = _player.RidePerch ?? boat.Position;
            s.Wreck?.Break(boat.DrawnPosition, boat.Facing, boat.Pitch, boat.Bank, s.ThrowVelocity, s.Random);
            ThrowWreckChest(s, _scene?.MachinePoint(boat, WreckChest.BoatCell) ?? boat.DrawnPosition);
            _vehicles.Eject(_player, false);
            _vehicles.Remove(boat);
            s.Boat = null;
            s.Tumble = new Tumble(perch, site.Rest, GroundTopAt);
            _player.TeleportTo(perch);
            _player.Facing = s.Tumble.Facing;
            var fall = AnimationLibrary.TryGet(TumbleClip);
            if (fall is not null)
                _player.Animation.Start(fall);
        }

        var landing = site.Landing;
        Audio.Sfx.PlayAt("earth_split", landing, 1f, 1f);
        Audio.Sfx.PlayVariedAt("hit_hard", landing, 1f, 0.05f);
        Audio.Sfx.PlayVariedAt("boat_bump", landing, 1f, 0.05f);
        Audio.Sfx.PlayVariedAt("rock_rip", landing, 0.8f, 0.08f);
        _entities.SpawnGatherPuff(landing, new Vector3(0.8f, 0.72f, 0.55f), RunnersLead);
        _entities.SpawnGatherPuff(landing, new Vector3(GrabBegins, 0.33f, 0.22f), 2.5f);
        s.Jolt = 1.2f;
    }

    private void TickWreckAndTumble(IntroSession s, float dt)
    {
        // The wreck and chest advance even when no tumble exists.
        s.Wreck?.Step(dt, GroundTopAt, IntroBrim);
        TickChestToss(dt);

        var tumble = s.Tumble;
        if (tumble is null) return;

        var stretch = tumble.Stretch;
        tumble.Step(dt);
        _player.TeleportTo(tumble.Feet);
        _player.Facing = tumble.Facing;
        // Feedback plays only when Stretch changes from 0 or 1; the change from 0 plays the hurt
        // sound, the change from 1 a soft step.
        if (tumble.Stretch != stretch && stretch < 2)
        {
            Audio.Sfx.PlayVariedAt("land", tumble.Feet, 1f, 0.06f);
            Audio.Sfx.PlayVariedAt(stretch == 0 ? "player_hurt" : "step_soft", tumble.Feet, 0.8f, 0.06f);
            _entities.SpawnGatherPuff(tumble.Feet, new Vector3(0.8f, 0.72f, 0.55f), 1.2f);
        }
    }

    /// <summary>
    /// Scans from natural height plus UndergroundFramesToGate downward and returns one above the
    /// first solid block. Air and water are skipped, and so is any other block that is not solid.
    /// If nothing solid is found, it returns natural height plus one.
    /// </summary>
    private float GroundTopAt(float x, float z)
    {
        var blockX = (int)MathF.Floor(x);
        var blockZ = (int)MathF.Floor(z);
        var natural = _world.Generator.NaturalHeight(blockX, blockZ);
        for (var y = natural + UndergroundFramesToGate; y >= natural - UndergroundFramesToGate; y--)
        {
            var block = _world.GetBlock(blockX, y, blockZ);
            if (block is BlockType.Air or BlockType.Water) continue;
            if (Blocks.IsSolid(block)) return y + 1;
        }

        return natural + 1;
    }

    /// <summary>
    /// True only while the journey waits and no quest is active.
    /// </summary>
    private bool JourneyMarked =>
        _journey is { Stage: JourneyStage.Waiting } && _quests.Active is null;

    /// <summary>
    /// Null when not riding, or when riding the journey's own car or wagon; otherwise the ride's
    /// kind.
    /// </summary>
    private VehicleKind? RideForTheJournal
    {
        get
        {
            var ride = _vehicles.Riding;
            if (ride is null) return null;
            var journey = _journey;
            if (journey is not null && (ride == journey.Car || ride == journey.Wagon)) return null;
            return ride.Kind;
        }
    }

    private void ResetJourney()
    {
        // Jacket and Night call OutOfTheBed before the journey is cleared.
        if (_journey?.Stage is JourneyStage.Jacket or JourneyStage.Night)
            OutOfTheBed();
        Audio.Sfx.StopLoop(EngineLoop);
        _music.Hushed = false;
        _journey = null;
        _storyTimeScale = 1f;
    }

    private void RestoreJourney(SaveData save)
    {
        _journey = Journey.Restored(_quests);
        _savedAmbush = save.Ambush;
        // A save taken on the road forces the Board stage and queues both morning and ride-again
        // setup, skipping the per-stage handling below.
        if (Journey.RestoredOnTheRoad(_quests, save.Ambush is not null))
        {
            _journey = new JourneyRun(JourneyStage.Board);
            _layMorningPending = true;
            _rideAgainPending = true;
            return;
        }

        switch (_journey?.Stage)
        {
            case JourneyStage.Sleep:
                _quests.Target = BigBed()?.Item1;
                break;
            case JourneyStage.Board:
                _layMorningPending = true;
                break;
            case JourneyStage.Fight or JourneyStage.Done:
                _layAmbushPending = true;
                break;
        }
    }

    private (Vector3 Block, int MetaBits)? BigBed() => _storyFarm?.HousePiece("bed_double", true);

    /// <summary>
    /// A Waiting journey is created once the quests before back_on_your_feet are done, none is
    /// active, and back_on_your_feet itself is unfinished. The HUD fields are refreshed every tick,
    /// even without a journey.
    /// </summary>
    private void TickJourney(float dt)
    {
        if (_journey is null && Quests.AllBeforeFinished(_quests, "back_on_your_feet") &&
            _quests.Active is null && !_quests.Finished("back_on_your_feet"))
            _journey = new JourneyRun(JourneyStage.Waiting);

        _hud.QuestGiver = JourneyMarked || LinenReady ? FarmFolk("WREN") : null;
        _hud.DeathNote = AmbushTakesTheDeath ? "THE FIGHT STARTS AGAIN" : null;

        var journey = _journey;
        if (journey is null) return;

        // The order is clock, then engine, then the stage's tick, then KeepTheRage, every tick.
        journey.Clock += dt;
        TickEngine(journey);
        switch (journey.Stage)
        {
            case JourneyStage.Talk:
                TickFarLandsTalk(journey, dt);
                break;
            case JourneyStage.Errand:
                TickErrand(journey);
                break;
            case JourneyStage.Linen:
                TickLinenTalk(journey, dt);
                break;
            case JourneyStage.Sleep:
                TickSleep();
                break;
            case JourneyStage.Jacket:
                TickJacket(journey, dt);
                break;
            case JourneyStage.Night:
                TickNight(journey);
                break;
            case JourneyStage.Morning:
                TickMorning(journey, dt);
                break;
            case JourneyStage.Board:
                TickBoard(journey);
                break;
            case JourneyStage.Drive:
                TickDrive(journey, dt);
                break;
            case JourneyStage.Fight:
                TickFight(journey, dt);
                break;
            case JourneyStage.Done:
                TickAftermath(journey, dt);
                break;
        }

        KeepTheRage(journey);
    }
}
