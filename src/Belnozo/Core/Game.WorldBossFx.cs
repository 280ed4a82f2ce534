using Belnozo.Audio;
using Belnozo.Core.WorldBoss;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Rendering;
using Belnozo.World;
using Silk.NET.Input;
using Silk.NET.Windowing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace Belnozo.Core;

/// <summary>
/// The game: render loop, UI, and input dispatch.
/// </summary>
public sealed partial class Game : IDisposable
{
    private void DrawImpact(Rendering.FxRenderer fx, Camera camera, WorldBossImpact hit)
    {
        // Age runs 0..1 over a 0.22-second life; fade is its complement, so glow and embers dim
        // together as the sparks fly outward.
        var age = hit.Age / 0.22f; // 0 new .. 1 spent
        var fade = 1f - age;
        var range = Vector3.Distance(camera.Position, hit.At);
        var (glow, burst) = hit.Kind switch
        {
            ImpactKind.Face => (new Vector3(1f, 0.95f, 1f), new Vector3(HowlSpinSeconds, GrabBegins, 1f)),
            ImpactKind.Flyer => (new Vector3(1f, 0.93f, 1f), new Vector3(0.8f, GrabBegins, 1f)),
            _ => (new Vector3(1f, 0.95f, HowlSpinSeconds), new Vector3(1f, 0.55f, 0.15f)),
        };
        var intense = hit.Burst ? 2.2f : 1f;
        var shots = hit.Burst ? 10 : 5; // a burst sheds more of them
        // The glow never shrinks below a fixed minimum up close, and beyond that grows with
        // distance (1.8% of range) so a far hit still reads on screen; a burst scales it by 2.2.
        var radius = MathF.Max(V(1.2f), range * 0.018f) * intense * (HowlNoseUp + 0.6f * fade);
        _scene!.ExtraGlows.Add((hit.At, radius, new System.Numerics.Vector4(glow, DazeMuffleShare * fade)));

        // Seeding from the hit's own seed gives the same ember directions every frame of its life,
        // so sparks travel outward instead of flickering.
        var rng = new Random(hit.Seed);
        var away = camera.Position - hit.At;
        // If the camera sits on the hit point the direction is undefined; falling back to straight
        // up keeps Normalize away from a zero vector.
        away = away.LengthSquared() > 0.0001f ? Vector3.Normalize(away) : Vector3.UnitY;
        var reach = MathF.Max(V(0.8f), range * 0.028f) * (hit.Burst ? 1.8f : 1f);
        var width = WorldBossFight.TracerHalfWidth(range) * 0.55f;
        for (var i = 0; i < shots; i++)
        {
            // Where it ends: towards the camera (+away), scattered around it, each
            // ember taking its own direction.
            var spread = new Vector3(rng.NextSingle() - 0.5f, rng.NextSingle() - 0.5f, rng.NextSingle() - 0.5f) * 2f;
            // Weighting away by 0.7 against a spread of up to ±1 per axis biases embers toward the
            // viewer while still letting some point sideways or back.
            var end = Vector3.Normalize(away * 0.7f + spread);
            var t = reach * (0.5f + (float)rng.NextSingle() * 0.7f);
            // The tail starts at the hit and, as age grows, trails 0.7 of the way behind the head,
            // so each ember is a streak that lifts off the impact rather than a stretching line.
            var from = hit.At + end * t * age * 0.7f;
            var to = hit.At + end * t * (0.3f + age);
            // The same ribbon a tracer is drawn as, thinned.
            DrawRibbon(fx, camera, from, to, width, new System.Numerics.Vector4(burst, 0f), new System.Numerics.Vector4(glow, fade));
        }
    }

    /// <summary>A slug on the way - a ribbon from a cold tail to a hot head.</summary>
    private void DrawTracer(Rendering.FxRenderer fx, Camera camera, WorldBossFight.Round round)
    {
        var speed = round.Velocity.Length();
        // A round slower than 1 unit per second gives no usable direction or length, so it is not
        // drawn.
        if (speed < 1f)
        {
            return;
        }

        var dir = round.Velocity / speed;
        var range = Vector3.Distance(camera.Position, round.Position);

        // Drawn as a trail no longer than one the round has flown: no tail behind
        // where it began.
        var length = MathF.Min(WorldBossFight.TracerLength(speed), round.Age * speed);
        var width = WorldBossFight.TracerHalfWidth(range);
        DrawRibbon(fx, camera, round.Position - dir * length, round.Position, width, TracerTail, TracerHead);

        // Like the impact glow, a minimum size up close and 0.65% of range far away keeps a
        // distant round visible.
        var radius = MathF.Max(V(0.7f), range * 0.0065f);
        _scene!.ExtraGlows.Add((round.Position, radius, new System.Numerics.Vector4(1f, 0.82f, WorldBossMoonShare, 0.6f)));
    }

    /// <summary>
    /// The minion cloud - sixty-four small heads circling the heart, with embers
    /// rising through them, drawn as plain cubes.
    /// </summary>
    private static void DrawStorm(Rendering.FxRenderer fx, WorldBossFight fight, float time)
    {
        var heart = fight.Heart;
        var scale = fight.Pose.Scale * fight.Frame.UnitsTall;
        for (var i = 0; i < 64; i++)
        {
            var a = Hash(i, 1);
            var b = Hash(i, 2);
            var c = Hash(i, 3);
            // 2.39996 radians is the golden angle, so consecutive heads start spread around the
            // circle instead of bunching; odd heads orbit the other way so the cloud churns rather
            // than turning as one disc.
            var orbit = i * 2.39996f + time * (0.12f + 0.25f * a) * (i % 2 == 0 ? 1f : -1f);
            var reach = scale * (0.32f + 0.42f * b);
            var rise = (c - 0.45f) * scale * 0.9f + MathF.Sin(time * 0.7f + i) * scale * 0.03f;
            var at = heart + new Vector3(MathF.Cos(orbit) * reach, rise, MathF.Sin(orbit) * reach);
            var size = fight.Pose.Scale * fight.Frame.Detail * (0.4f + 1.4f * Hash(i, 4));
            var tone = 0.07f + 0.08f * Hash(i, 5);
            fx.Cube(at, size, new System.Numerics.Vector4(tone, tone * 0.9f, tone * 1.15f, 1f));
        }

        for (var i = 0; i < 28; i++)
        {
            // Each ember climbs from the bottom of the cloud to the top once every 1/0.15, about
            // 6.7 seconds, then wraps to 0; its own hash offsets the phase so they do not rise in
            // step.
            var rise = (time * 0.15f + Hash(i, 6)) % 1f; // 0 = just lit
            var orbit = Hash(i, 7) * 6.2831853f + time * 0.2f;
            var reach = scale * (0.2f + 0.35f * Hash(i, 8));
            var at = heart + new Vector3(MathF.Cos(orbit) * reach, (rise - 0.5f) * scale * 1.1f, MathF.Sin(orbit) * reach);
            // Alpha follows sin(rise * PI): 0 at the bottom, full at the middle, 0 again at the
            // top, so the wrap from 1 back to 0 never pops.
            fx.Cube(at, fight.Pose.Scale * fight.Frame.Detail * 0.25f, new System.Numerics.Vector4(0.75f, 0.5f, 1f, 0.7f * MathF.Sin(rise * MathF.PI)));
        }
    }

    /// <summary>A stable 0..1 from the head's number and a salt - every frame draws the same cloud.</summary>
    private static float Hash(int i, int salt)
    {
        // Integer multiplies wrap silently here (the project compiles unchecked by default), which
        // is part of the mix; the unsigned shift (>>>) keeps the sign bit from smearing down, so
        // negative i or salt still scatter evenly.
        var h = i * 374761393 + salt * 668265263;
        h = (h ^ (h >>> 13)) * 1274126177;
        // Dividing by uint.MaxValue maps the full unsigned range onto 0..1 inclusive, so a result
        // of exactly 1 is possible; callers that take % 1f fold it back to 0.
        return (uint)(h ^ (h >>> 16)) / 4294967295f;
    }

    /// <summary>
    /// The beam from the moon to the head it is burning - drawn as a ribbon. While it
    /// only aims it is a violet warning; burning, it is two layers and sparks run
    /// down it.
    /// </summary>
    private static void DrawBeam(Rendering.FxRenderer fx, Camera camera, Vector3 from, Vector3 to,
        float radius, float alpha, float time, bool burning)
    {
        // Two layers, not one: a wide soft glow under a tight bright core - the
        // heat-beam read. Fading only the core left a pale rod; the outer layer
        // dies with it.
        if (!burning)
        {
            DrawRibbon(fx, camera, from, to, radius, WarnViolet with { W = WarnViolet.W * alpha }, WarnViolet with { W = WarnViolet.W * alpha });
            return;
        }
        else
        {
            // The outer layer is 2.4 times the radius and the core 0.55, so the bright core sits
            // well inside the soft glow; both are scaled by alpha so they fade together.
            DrawRibbon(fx, camera, from, to, radius * 2.4f, BeamOuter with { W = BeamOuter.W * alpha }, BeamOuter with { W = BeamOuter.W * alpha });
            DrawRibbon(fx, camera, from, to, radius * 0.55f, BeamCore with { W = BeamCore.W * alpha }, BeamCore with { W = BeamCore.W * alpha * 0.7f });
        }

        // Only while it is firing: a dead sight reads as not burning at all.
        var axis = to - from;
        var length = axis.Length();
        // Beams shorter than 1 unit get no sparks; this also keeps the direction division away
        // from zero.
        if (length < 1f)
        {
            return;
        }

        var direction = axis / length;
        // Crossing with UnitY fails for a near-vertical beam, so above |Y| 0.9 UnitX is used; side
        // and other then form a frame around the axis for the spark spiral.
        var side = Vector3.Normalize(Vector3.Cross(direction, MathF.Abs(direction.Y) > 0.9f ? Vector3.UnitX : Vector3.UnitY));
        var other = Vector3.Cross(side, direction);
        // One spark per 2.5 scaled units of length, capped at 90: a 100-unit beam at scale 1 gets
        // 40.
        var count = Math.Min(90, (int)(length / V(2.5f)));
        for (var i = 0; i < count; i++)
        {
            // Each spark slides toward the target at its own speed and wraps back to the source at
            // 1.
            var along = (Hash(i, 11) + time * (0.05f + 0.05f * Hash(i, 12))) % 1f;
            var spin = Hash(i, 13) * 6.2831853f + time * 0.6f;
            var reach = radius * (0.6f + 1.8f * Hash(i, 14));
            var at = from + (direction * (along * length)) + ((side * MathF.Cos(spin)) + (other * MathF.Sin(spin))) * reach;
            fx.Cube(at, MathF.Max(V(0.07f + 0.08f * Hash(i, 15)), radius * (0.025f + 0.03f * Hash(i, 15))), new System.Numerics.Vector4(0.9f, 0.75f, 1f, alpha * 0.9f));
        }
    }

    /// <summary>
    /// A beam, its tracer - a ribbon through the points, facing the camera:
    /// ORIENTED quads, since an axis-aligned cube along a beam is a lie about its
    /// direction.
    /// <para><c>Vector3.Cross(forward, away)</c>, not the beam's <c>forward x up</c>:
    /// a downward or level beam would put its width straight up. The <c>core</c>
    /// end fades to the <c>far</c> end: the cold tail behind the hot head.</para>
    /// </summary>
    private static void DrawRibbon(Rendering.FxRenderer fx, Camera camera, Vector3 from, Vector3 to, float halfWidth, System.Numerics.Vector4 core, System.Numerics.Vector4 far)
    {
        var along = to - from;
        // A zero-length ribbon has no direction and nothing to draw.
        if (along.LengthSquared() < 1e-6f)
        {
            return;
        }

        var mid = (from + to) * 0.5f;
        var away = camera.Position - mid;
        // Cross(along, away) is the usual width direction, but along the view LINE the
        // whole quad collapses to a point. Try the other cross so those still draw.
        var side = Vector3.Cross(along, away);
        // When the ribbon runs straight along the view line the first cross is zero; the world-up
        // cross covers that case, and only a ribbon that is also vertical is dropped.
        if (side.LengthSquared() < 1e-8f)
        {
            side = Vector3.Cross(along, Vector3.UnitY);
        }
        if (side.LengthSquared() < 1e-8f)
        {
            return;
        }
        side = Vector3.Normalize(side) * halfWidth;

        var fade0 = core with { W = 0f };
        var fadeFar = far with { W = 0f };

        // Two quads share the centre line at full alpha and fade to zero at each outer edge, which
        // gives the soft edge; core and far carry the colour from the from end to the to end.
        fx.Quad(from - side, to - side, to, from, fade0, fadeFar, far, core);
        fx.Quad(from, to, to + side, from + side, core, far, fadeFar, fade0);
    }

    /// <summary>
    /// A flat ring around <paramref name="centre"/> on the floor, with a wall rising
    /// from it when <paramref name="wall"/> is positive.
    /// </summary>
    private static void DrawRing(Rendering.FxRenderer fx, Vector3 centre, float radius, float halfWidth, System.Numerics.Vector4 colour, float wall)
    {
        // Rings this small are skipped rather than drawn as a degenerate shape.
        if (radius <= 0.05f)
        {
            return;
        }

        // Segment count grows with radius, about 1.2 per unit, clamped between TitleDetailChunks
        // and 96 so large rings stay round without unbounded quads.
        var sides = Math.Clamp((int)(radius * 1.2f), TitleDetailChunks, 96);
        // Clamped at 0 so a half-width wider than the radius fills to the centre instead of
        // folding inside out.
        var inner = MathF.Max(0f, radius - halfWidth);
        var outer = radius + halfWidth;
        var risen = new Vector3(0f, wall, 0f);
        var seen = colour with { W = 0f };
        for (var i = 0; i < sides; i++)
        {
            var fromAngle = i * MathF.PI * 2f / sides;
            var toAngle = (i + 1) * MathF.PI * 2f / sides;
            var fromDirection = new Vector3(MathF.Cos(fromAngle), 0f, MathF.Sin(fromAngle));
            var toDirection = new Vector3(MathF.Cos(toAngle), 0f, MathF.Sin(toAngle));

            fx.Quad(centre + fromDirection * inner, centre + toDirection * inner, centre + toDirection * outer, centre + fromDirection * outer, colour);

            // The wall rises by `wall`, fading out towards its top.
            if (wall > 0f)
            {
                fx.Quad(
                    centre + fromDirection * radius, centre + toDirection * radius,
                    centre + toDirection * radius + risen, centre + fromDirection * radius + risen,
                    colour, colour, seen, seen);
            }
        }
    }

    /// <summary>
    /// A filled disc around <paramref name="centre"/>, its rim fainter than its middle.
    /// </summary>
    private static void DrawDisc(Rendering.FxRenderer fx, Vector3 centre, float radius, System.Numerics.Vector4 colour)
    {
        // The rim keeps HowlNoseUp of the centre's alpha; each of the 24 wedges is a quad with two
        // corners on the centre, giving a fan.
        var edge = colour with { W = colour.W * HowlNoseUp };
        for (var i = 0; i < 24; i++)
        {
            var a = i * MathF.PI * 2f / 24f;
            var b = (i + 1) * MathF.PI * 2f / 24f;
            var fromDirection = new Vector3(MathF.Cos(a), 0f, MathF.Sin(a)) * radius;
            var toDirection = new Vector3(MathF.Cos(b), 0f, MathF.Sin(b)) * radius;
            fx.Quad(centre, centre, centre + toDirection, centre + fromDirection, colour, colour, edge, edge);
        }
    }

    /// <summary>
    /// One crack: its line, drawn on the floor in jittered steps. Three kinds of line:
    /// the cutting head (bright, with a spark), the part already cut, and the rest
    /// (dim).
    /// </summary>
    private static void DrawCrack(Rendering.FxRenderer fx, WorldBossFight.Crack crack, float floor, float time)
    {
        // Show scales how much of the line is laid out; Front marks how far it has been cut, and
        // only counts once Show reaches 1.
        var length = crack.Length * crack.Show;
        var step = V(1f);
        var across = new Vector3(-crack.Dir.Z, 0f, crack.Dir.X);

        // A salt from the crack's own line, so every frame jitters it the same way.
        var salt = (int)(crack.From.X * 13f + crack.From.Z * 7f + (crack.Dir.X * 1000f));
        for (var s = 0f; s < length; s += step)
        {
            var wander = (Hash((int)(s / step), salt) - 0.5f) * V(0.6f);
            // The next step's wander uses the index one higher, so each segment's end lines up
            // with the next segment's start and the line stays connected.
            var wander2 = (Hash((int)(s / step) + 1, salt) - 0.5f) * V(0.6f);
            var from = crack.From + (crack.Dir * s) + (across * wander);
            // The last step is clipped to length so the crack does not overshoot its shown end.
            var to = crack.From + (crack.Dir * MathF.Min(length, s + step)) + (across * wander2);
            from.Y = to.Y = floor;

            var drawn = crack.Show >= 1f && s < crack.Front;
            // The cutting head is the last 2.5 scaled units behind the front.
            var cutting = drawn && s > crack.Front - V(2.5f);
            var colour = cutting
                ? new System.Numerics.Vector4(1f, DazeMuffleShare, 1f, 1f)
                : drawn
                    ? new System.Numerics.Vector4(0.7f, 0.25f, 1f, 0.9f)
                    : new System.Numerics.Vector4(0.12f, 0.06f, 0.16f, 0.95f);
            var gap = cutting ? V(0.9f) : drawn ? V(0.55f) : V(0.3f);

            var across2 = across * gap;
            fx.Quad(from - across2, to - across2, to + across2, from + across2, colour);

            // The cutter's bit: a spark catching at the cut's head.
            if (cutting)
            {
                // The bob picks a new height 30 times a second and differs for each step of the
                // head, which makes the spark flicker.
                var bob = V(0.6f) + (V(1.4f) * Hash((int)(time * 30f) + (int)(s / step), salt + 5));
                fx.Cube(from + new Vector3(0f, bob, 0f), V(0.35f), new System.Numerics.Vector4(0.35f, 0.3f, 0.36f, 1f));
            }
        }
    }

    /// <summary>
    /// The fight's whole screen: the long black with the boss's name, the boss bar,
    /// the stage's line, the orb prompt, the skip meter, the gunship's gauges and
    /// sight, and the caption.
    /// </summary>
    private void DrawWorldBossHud(int width, int height)
    {
        var b = _worldBoss;
        if (b == null)
        {
            return;
        }

        var fight = b.Fight;
        var ui = _ui!;

        // The black covers everything; until arrival it also shows the title and returns, so
        // nothing beneath it is drawn.
        if (b.Black > 0.001f)
        {
            ui.Rect(0, 0, width, height, new System.Numerics.Vector4(0f, 0f, 0f, b.Black));
            if (!b.Arrived)
            {
                ui.TextCentred(width * 0.5f, height * WorldBossMoonShare, 4, new System.Numerics.Vector4(DazeMuffleShare, 0.7f, 1f, b.Black), fight.Design.Name.ToUpperInvariant());
                ui.TextCentred(width * 0.5f, height * WorldBossMoonShare + 50f, 2, new System.Numerics.Vector4(0.8f, 0.8f, 0.85f, b.Black), WorldBossPlace);
                // Cycles one to three dots, three changes a second.
                var dots = new string('.', 1 + (int)(_elapsed * 3f) % 3);
                ui.TextCentred(width * 0.5f, height * WorldBossMoonShare + 84f, 1, new System.Numerics.Vector4(0.6f, 0.6f, 0.65f, b.Black), "THE SKY IS GATHERING" + dots);
                return;
            }
        }

        // An open screen hides the fight HUD, but only after the black has been drawn.
        if (_screen != Screen.None)
        {
            return;
        }

        var facing = fight.Stage == FightStage.Grab;
        // The bar is hidden once shattered and during the grab stage.
        if (!fight.Shattered && !facing)
        {
            var (x, y, barW, barH) = Hud.BossBarRect(width);
            // Clamped to 0..1, with MaxHealth floored at 1 so a zero max cannot divide by zero.
            var hp = Math.Clamp(fight.Health / MathF.Max(1f, fight.MaxHealth), 0f, 1f);
            var struck = fight.WeakPoints.Any(wp => wp.Flash > 0f) || (b.StandIn != null && fight.StunOpen && b.StandInHealth < 0f);
            ui.TextCentred(width * 0.5f, y - 22f, 2, Widgets.White, fight.Design.Name.ToUpperInvariant());
            ui.Rect(x, y, barW, barH, Widgets.Fade(Widgets.Shade, 0.82f));
            ui.RectOutline(x, y, barW, barH, 1f, Widgets.Border);
            ui.Rect(x + 2f, y + 2f, (barW - 4f) * hp, barH - 4f, struck ? Widgets.White : new System.Numerics.Vector4(0.62f, 0.3f, 0.95f, 1f));
            // The half-way tick.
            ui.Rect(x + (barW * 0.5f) - 1f, y - 3f, 2f, barH + 6f, Widgets.White);
            ui.TextCentred(width * 0.5f, y + ((barH - 7f) * 0.5f), 1, Widgets.White, $"{fight.Health:F0} / {fight.MaxHealth:F0}");

            var second = y + barH + 8f;
            switch (fight.Stage)
            {
                case FightStage.Opening:
                case FightStage.Howl:
                    var eyes = fight.WeakPoints.Count(wp => !wp.Broken);
                    ui.TextCentred(width * 0.5f, second, 2, new System.Numerics.Vector4(0.9f, 0.8f, 1f, 1f), $"FACES LEFT  {eyes} / {fight.WeakPoints.Count}");
                    break;
                case FightStage.Floes:
                case FightStage.Horizon:
                    if (fight.StunOpen)
                    {
                        // The window's own clock: a bar, dwindling - you can see how
                        // much of it is left without counting it out.
                        var fraction = fight.StunLeft / MathF.Max(0.1f, fight.Card.StunSeconds);
                        ui.TextCentred(width * 0.5f, second, 2, new System.Numerics.Vector4(1f, 0.92f, 0.45f, 1f), $"STRIKE IT  {fight.StunLeft:F1} S");
                        ui.Rect(x + (barW * 0.25f), second + 22f, barW * 0.5f, 6f, Widgets.Fade(Widgets.Shade, 0.8f));
                        ui.Rect(x + (barW * 0.25f), second + 22f, barW * 0.5f * fraction, 6f, new System.Numerics.Vector4(1f, 0.85f, 0.35f, 1f));
                    }
                    else
                    {
                        var toUncover = fight.Orb == WorldBossFight.OrbState.Flying
                            ? "THE ORB IS AWAY"
                            : fight.Orb == WorldBossFight.OrbState.Waiting
                                ? "CLIMB TO THE ORB"
                                : fight.Pillars.Count > 0 && !fight.PillarsSinking
                                    ? "THE PILLARS ARE RISING"
                                    : fight.Move == WorldBossFight.IsleMove.Falling
                                        ? "IT FALLS"
                                        : "SURVIVE";
                        ui.TextCentred(width * 0.5f, second, 2, new System.Numerics.Vector4(1f, HowlSpinSeconds, HowlNoseUp, 1f), toUncover);
                    }

                    break;
            }

            // In reach of the orb the captain is told how to strike it.
            if (fight.OrbInReach(CaptainChest))
            {
                var pulse = HowlSpinSeconds + (0.25f * MathF.Sin(_elapsed * 9f));
                ui.TextCentred(width * 0.5f, height * 0.62f, 3, new System.Numerics.Vector4(1f, 0.8f * pulse, 0.35f, 1f), "PRESS E - STRIKE THE ORB AT IT");
            }

            // A negative EscapeHeld means escape is not held; 1.2 seconds fills the meter.
            if (b.EscapeHeld >= 0f)
            {
                // The hold-to-skip meter, filling while escape is held.
                var held = Math.Clamp(b.EscapeHeld / 1.2f, 0f, 1f);
                const float barW2 = 360f;
                var bx = (width * 0.5f) - (barW2 * 0.5f);
                var by = height * 0.7f;
                ui.TextCentred(width * 0.5f, by - 26f, 2, Widgets.White, "HOLD ESC - SKIPPING TO THE ISLAND");
                ui.Rect(bx, by, barW2, 10f, Widgets.Fade(Widgets.Shade, DazeMuffleShare));
                ui.Rect(bx + 2f, by + 2f, (barW2 - 4f) * held, 6f, new System.Numerics.Vector4(1f, HowlSpinSeconds, 0.35f, 1f));
                ui.RectOutline(bx, by, barW2, 10f, 1f, Widgets.Border);
            }
        }

        if (fight.Stage == FightStage.Opening && b.Ship != null)
        {
            var broken = fight.Overheated;
            // The last argument flips every 1/6 second to blink the gauges.
            WorldBossGauges.Draw(ui, width, height, fight.Hull / MathF.Max(1f, fight.HullMax), fight.Heat, broken, (int)(_elapsed * 6f) % 2 == 0);
            WorldBossGauges.DrawSteer(ui, width, height);
            if (b.Sight is { } sighted && Hud.Project(sighted, _camera!.ViewProjection, width, height, out var glass, out _))
            {
                WorldBossGauges.DrawSight(ui, glass.X, glass.Y, broken);
            }
        }

        if (b.CaptionFor > 0f && b.Caption.Length > 0)
        {
            // The caption fades over its last 0.6 seconds.
            var fade = Math.Clamp(b.CaptionFor / 0.6f, 0f, 1f);
            var y = height * (facing ? 0.2f : 0.28f);
            ui.TextCentred(width * 0.5f, y, 4, new System.Numerics.Vector4(0.92f, 0.82f, 1f, fade), b.Caption);
            if (b.CaptionSub.Length > 0)
            {
                ui.TextCentred(width * 0.5f, y + 46f, 2, new System.Numerics.Vector4(0.95f, 0.95f, 1f, fade), b.CaptionSub);
            }
        }
    }

    /// <summary>Whether a world-boss fight is on.</summary>
    private bool InWorldBossFight => _worldBoss != null;

    /// <summary>
    /// The captain mans the guns while the fight has not yet reached the floes.
    /// </summary>
    private bool WorldBossGunner => _worldBoss?.Fight.Stage < FightStage.Floes;

    /// <summary>
    /// Holds the captain's view while the fight's sequence is not his: until the
    /// arrival, and again once the fight is past its opening and howl.
    /// </summary>
    private bool WorldBossHoldsTheView => _worldBoss is { Arrived: false } or { Fight.Stage: not (FightStage.Opening or FightStage.Howl) };

    /// <summary>
    /// The name of the place while a fight is on; none otherwise.
    /// </summary>
    private string? WorldBossPlaceName => _worldBoss == null ? null : WorldBossPlace;

    /// <summary>
    /// Shows the place's title card once, when <see cref="WorldBossNamesThePlace"/> says so.
    /// </summary>
    private void NameTheFight(WorldBossRun run)
    {
        if (!WorldBossNamesThePlace(run.Arrived, run.Black, run.Named))
        {
            return;
        }

        run.Named = true;
        _titleCard.Show(WorldBossPlace);
    }

    /// <summary>
    /// Whether the place is named on the captain's screen now: once the fight has
    /// arrived, once the black has mostly lifted - and only once.
    /// </summary>
    /// <param name="arrived">Past the opening's gathering: the card lands when the scene opens.</param>
    /// <param name="black">How much of the long black is still over the captain's eyes.</param>
    /// <param name="named">Already said - the card once, no matter how often the bar is read.</param>
    internal static bool WorldBossNamesThePlace(bool arrived, float black, bool named) =>
        arrived && !named && black < WorldBossNameUnder;

    /// <summary>Whether a fight holds the clock.</summary>
    private bool WorldBossHoldsTheClock => _worldBoss != null;

    /// <summary>Whether a fight hushes the land.</summary>
    private bool WorldBossHushesTheLand => _worldBoss != null;

    /// <summary>Whether a fight takes over the death screen.</summary>
    private bool WorldBossTakesTheDeath => _worldBoss != null;

    private void BeginWorldBossFight(MobBlueprint design, Belnozo.Online.BossBegin? ticket = null)
    {
        // Returns quietly while a session change is pending or the intro runs.
        if (!_worldStarted || _intro != null)
        {
            return; // mid session-change: BeginWorldBossFight reads _world/_screen; commit owns the changeover
        }

        if (design.WorldBoss == null)
        {
            return;
        }

        if (_dungeons.Inside != null)
        {
            Told("LEAVE THE DUNGEON FIRST - A WORLD BOSS IS FOUGHT IN THE SKY");
            return;
        }

        // An earlier fight is ended before the new one replaces it.
        if (_worldBoss != null)
        {
            EndWorldBossFight(false, false);
        }

        // Close whatever screens are open, a few at most.
        for (var i = 0; i < 4 && _screen != Screen.None; i++)
        {
            CloseScreen();
        }

        // A fight needs a plane to fly in: the warbird, or any plane.
        var plane = _machines.Find("warbird") ?? _machines.ForKind(Belnozo.Rendering.VehicleKind.Plane);
        if (plane == null)
        {
            return;
        }

        var minion = design.WorldBoss.MinionDesign.Length > 0
            ? _mobDatabase!.Find(design.WorldBoss.MinionDesign)
            : null;
        if (minion != null)
        {
            _mobModelRefreshes.Add(minion);
        }

        _mobModelRefreshes.Add(design);

        var size = design.WorldBoss.SizeMetres;
        // An online ticket places the arena from its own origin so every player finds the same
        // spot.
        var arena = WorldBossArena.Find(
            _world.Generator,
            ticket.HasValue ? ticket.Value.From : _player!.Position,
            size,
            WorldBossFight.RiseMetres(design));
        var fight = new WorldBossFight(design, minion, arena, Environment.TickCount);

        // Step out of anything the captain was in - a boss fight starts afoot.
        _vehicles.Eject(_player!, false);

        var run = new WorldBossRun
        {
            Fight = fight,
            Design = design,
            Gunship = plane,
            Arena = arena,
            ReturnTo = _player!.Position,
            ReturnYaw = _camera!.Yaw,
            ReturnPitch = _camera.Pitch,
            TimeWas = _day!.TimeOfDay,
            Kit = TakeTheKit(),
            Isle = [],
            Ticket = (uint)(ticket?.Ticket ?? 0),
        };
        _worldBoss = run;

        // Online fights stop here with the run stored; launching comes later, once the scene
        // arrives.
        if (run.Online)
        {
            // An online fight waits for its scene; it is not launched here.
            Console.WriteLine($"World boss: {design.Name}'s fight under ticket {run.Ticket} - the scene is asked for.");
            return;
        }

        LaunchTheFight(run);
    }

    /// <summary>
    /// Launches a begun fight: the kit switch, the arena's blocks, the night, the
    /// gunship, and the opening caption.
    /// </summary>
    private void LaunchTheFight(WorldBossRun run)
    {
        var design = run.Design;
        var arena = run.Arena;
        run.Launched = true;
        // The kit is taken again at launch, since an online run waits between begin and launch.
        run.Kit = TakeTheKit();
        run.UnlockedWas = _player!.UnlockedAll;

        // Every block is unlocked for the fight.
        if (!run.UnlockedWas)
        {
            _player.ToggleUnlockAll();
        }

        // The fight kit.
        PutOnTheFightKit();
        run.FightKit = Intro.CaptainsKit.Take(_player);

        // The arena's blocks, seeded alike for everyone when online.
        var onBoard = arena.Blocks(run.Online ? arena.StableSeed : null).ToList();
        _world.SetBlocks(onBoard);
        // The placed block positions are recorded so the island can be identified later.
        run.Isle.AddRange(onBoard.Select(b => (b.X, b.Y, b.Z)));

        _day!.SetTime(0.8f);
        _weather!.ClearNow(3600f);
        _entities.ClearMobs();
        _entities.SuppressWildSpawns = true;
        SetTheGunship(run);

        // Plan the stream ahead of the arena's middle.
        PlanAheadOf(arena.Middle);
        run.Arriving = 0f;
        // The fight opens in full black; the HUD shows the title until arrival.
        run.Black = 1f;
        Caption(run, design.Name.ToUpperInvariant(), "BREAK ITS GLOWING FACES WITH THE GATLINGS - LEFT MOUSE");
        Console.WriteLine(
            $"World boss: {design.Name}'s fight begun - the arena at ({arena.Middle.X:F0}, {arena.DeckTop}, {arena.Middle.Z:F0}), {onBoard.Count} blocks, beside " +
            $"{(arena.Isle is { } isle ? $"the island at ({isle.X:F0}, {isle.Z:F0})" : "no island - over the captain")}.");
    }
}
