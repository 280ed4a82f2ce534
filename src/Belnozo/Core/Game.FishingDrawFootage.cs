using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using Key        = Silk.NET.Input.Key;
using MouseButton = Silk.NET.Input.MouseButton;

namespace Belnozo.Core;

/// <summary>
/// Top-level controller. Owns the world, player, renderer and HUD; ties input,
/// simulation and rendering together each frame.
/// </summary>
public sealed partial class Game : IDisposable
{
    private void DrawShadow(FishShadow fish, float y, Matrix4x4 vp, int width, int height)
    {
        float amount = Math.Clamp(fish.Alpha, 0f, 1f);
        // Shadows that are almost transparent are skipped, so nothing is drawn for them.
        if (amount <= 0.01f) return;
        Vector4 ink = ShadowInk with { W = ShadowInk.W * amount };
        float length = WorldScale.ToVoxels(fish.Species.Length);
        Vector2 dir = new(MathF.Cos(fish.Heading), MathF.Sin(fish.Heading));
        Vector2 side = new(-dir.Y, dir.X);
        Vector2 mid = fish.Position;
        var shade = new GroundInkScope { y = y, vp = vp, width = width, height = height, game = this, ink = ink, dir = dir, side = side, mid = mid };

        if (fish.Species.Plan == FishPlan.Crab)
        {
            shade.Ellipse(mid, length * 0.26f, length * 0.36f, 18);
            float jiggle = MathF.Sin(fish.Age * 14f) * 0.08f;
            foreach (int s in new[] { -1, 1 })
            {
                for (int i = 0; i < 3; i++)
                {
                    float along = (i - 1) * 0.16f;
                    Vector2 knee = mid + dir * (along * length) + side * (s * length * 0.34f);
                    Vector2 foot = knee + side * (s * length * 0.16f) + dir * ((jiggle - 0.05f) * length);
                    shade.Stroke(knee, foot, length * 0.035f);
                }
                shade.Ellipse(mid + dir * (length * 0.36f) + side * (s * length * 0.24f), length * 0.09f, length * 0.07f, 10);
            }
            return;
        }
        // Round animals sit flat, a dark round under the body.
        if (fish.Species.Plan == FishPlan.Snail || fish.Species.Plan == FishPlan.Clam)
        {
            shade.Ellipse(mid, length * 0.5f, length * 0.33f, 18);
            return;
        }
        // A star's shadow is its pointed outline, turning with the fish.
        if (fish.Species.Plan == FishPlan.Star)
        {
            float pose = fish.Heading + fish.Age * 0.1f;
            for (int i = 0; i < 10; i++)
            {
                // The ten points alternate between reach 0.5 and 0.2 of the length, at steps of
                // π/5, which gives a five-armed outline.
                float theta = pose + i * MathF.PI / 5f;
                float next = pose + (i + 1) * MathF.PI / 5f;
                float reach = i % 2 == 0 ? 0.5f : 0.2f;
                float neckBack = i % 2 == 0 ? 0.2f : 0.5f;
                Vector2 point = mid + new Vector2(MathF.Cos(theta), MathF.Sin(theta)) * (length * reach);
                Vector2 back = mid + new Vector2(MathF.Cos(next), MathF.Sin(next)) * (length * neckBack);
                shade.Triangle(mid, point, back);
            }
            return;
        }
        if (fish.Species.Plan == FishPlan.Octopus)
        {
            Vector2 head = mid - dir * (length * 0.22f);
            shade.Ellipse(head, length * 0.16f, length * 0.13f, 18);
            // Arms fanned underneath, waving as the octopus drives.
            for (int i = 0; i < 8; i++)
            {
                // The eight arms are spread evenly from -1.3 to +1.3 radians either side of the
                // heading.
                float spread = -1.3f + i * (2f * 1.3f / 7f);
                Vector2 shoulder = head + dir * (length * 0.1f);
                Vector2 tip = shoulder;
                for (int step = 1; step <= 5; step++)
                {
                    float along = step / 5f;
                    float a = spread + 0.5f * MathF.Sin(fish.Age * 3f + i + along * 3f) * along;
                    Vector2 offset = new(dir.X * MathF.Cos(a) - dir.Y * MathF.Sin(a), dir.X * MathF.Sin(a) + dir.Y * MathF.Cos(a));
                    Vector2 point = shoulder + offset * (length * 0.62f * along);
                    shade.Stroke(tip, point, length * (0.05f - 0.035f * along));
                    tip = point;
                }
            }
            return;
        }

        DrawSwimmer(fish, mid, dir, side, length, shade.Quad, shade.Triangle);
    }

    // A swimming shadow viewed from above - the same run of chunks as the model.
    private static void DrawSwimmer(FishShadow fish, Vector2 mid, Vector2 dir, Vector2 side, float length,
        Action<Vector2, Vector2, Vector2, Vector2> quad, Action<Vector2, Vector2, Vector2> triangle)
    {
        FishPlan plan = fish.Species.Plan;
        float wide = plan switch
        {
            FishPlan.Eel => 0.05f,
            FishPlan.Shark => 0.085f,
            FishPlan.Whale => 0.14f,
            FishPlan.Lobster => 0.09f,
            _ => SharkDiveShare,
        };
        // A fish that is leaving beats its tail faster, 13 instead of 7.
        float beat = fish.Leaving ? 13f : 7f;
        float sway = plan == FishPlan.Eel ? 0.09f : 0.06f;

        Vector2 Spine(float z) => mid
            + dir * ((z - 0.5f) * length)
            + side * (MathF.Sin(fish.Age * beat - z * (plan == FishPlan.Eel ? 7f : RunnersLead)) * sway * length * (ChestClearMetres - z));

        // Half-width at a spine fraction - the body is fat in the middle.
        float Half(float t)
        {
            float taper = plan == FishPlan.Eel
                ? MathF.Min(1f, MathF.Min(t * 6f + 0.15f, (1f - t) * 7f + 0.2f))
                : MathF.Pow(MathF.Sin(MathF.PI * (SharkDiveShare + 0.86f * t)), plan == FishPlan.Whale ? GrabBegins : 0.65f);
            // The half-width never goes below 0.012 of the plan's width, so the tip segments do
            // not fold down to zero.
            return MathF.Max(0.012f, taper) * wide * length;
        }

        for (int i = 0; i < 14; i++)
        {
            float a = i / 14f;
            float b = (i + 1) / 14f;
            Vector2 p0 = Spine(a), p1 = Spine(b);
            float w0 = Half(a), w1 = Half(b);
            // The body is drawn as 14 quads along the spine, each one widened sideways by the
            // half-width at its two ends.
            quad(p0 + side * w0, p1 + side * w1, p1 - side * w1, p0 - side * w0);
        }

        // The tail flicks from side to side behind the body.
        Vector2 stalk = Spine(0f);
        Vector2 tailAt = stalk - dir * (length * (plan == FishPlan.Whale ? SharkDiveShare : 0.14f));
        float flukeWide = (plan == FishPlan.Whale ? 0.22f : plan == FishPlan.Eel ? 0.02f : plan == FishPlan.Shark ? 0.07f : 0.09f) * length;
        float flip = MathF.Sin(fish.Age * beat - 0.2f) * sway * length * 1.4f;
        Vector2 upper = tailAt + side * (flukeWide + flip);
        Vector2 lower = tailAt - side * (flukeWide - flip);
        triangle(stalk, upper, lower);

        if (plan is FishPlan.Shark or FishPlan.Whale)
        {
            Vector2 dorsal = Spine(0.68f);
            float wide2 = Half(0.68f);
            foreach (int s in new[] { -1, 1 })
            {
                // A fin trails back and out from each flank.
                triangle(dorsal + side * (s * wide2),
                         dorsal + side * (s * wide2) - dir * (length * 0.08f),
                         dorsal + side * (s * (wide2 + length * 0.13f)) - dir * (length * SharkDiveShare));
            }
        }

        // Lobster claws reach out in front.
        if (plan == FishPlan.Lobster)
        {
            Vector2 joint = Spine(1f);
            foreach (int s in new[] { -1, 1 })
            {
                Vector2 tip = joint + dir * (length * SharkDiveShare) + side * (s * length * SharkDiveShare);
                quad(joint + side * (s * length * 0.03f), tip + side * (s * length * 0.05f), tip + dir * (length * 0.1f), tip - side * (s * length * 0.04f));
            }
        }
    }

    private static float PixelsPer(Vector3 at, Matrix4x4 vp, int width, int height)
    {
        // If any of the three points fails to project, the result falls back to 1 pixel per block.
        if (!OnScreen(at, vp, width, height, out Vector2 a)
            || !OnScreen(at + new Vector3(1, 0, 0), vp, width, height, out Vector2 b)
            || !OnScreen(at + new Vector3(0, 0, 1), vp, width, height, out Vector2 c))
            return 1f;
        // This is the larger on-screen length of a single block step along X or along Z, so a
        // flattened view still gives a usable size.
        return MathF.Max(Vector2.Distance(a, b), Vector2.Distance(a, c));
    }

    // The rings spreading out of each ripple, projected point by point and joined.
    private void DrawRings(Matrix4x4 vp, int width, int height)
    {
        foreach (var ripple in _ripples)
        {
            float grown = ripple.Age / ripple.Life;
            // The ring's radius grows with the square root of age, so it spreads quickly and then
            // slows. At a quarter of its life it has reached half its full reach.
            float reach = ripple.Reach * MathF.Sqrt(grown);
            float faded = ripple.Strength * (1f - grown) * 0.55f;
            if (faded <= 0.01f || reach <= 0.01f) continue;
            Vector2? last = null;
            for (int i = 0; i <= 24; i++)
            {
                float a = i / 24f * MathF.PI * 2f;
                Vector3 at = new Vector3(MathF.Cos(a) * reach, 0.02f, MathF.Sin(a) * reach);
                // A point that is off screen breaks the ring, so no line is drawn across the gap.
                if (!OnScreen(ripple.At + at, vp, width, height, out Vector2 p))
                { last = null; continue; }
                if (last is Vector2 prev) _ui.Line(prev, p, 2f, RingInk with { W = faded });
                last = p;
            }
        }
    }

    private void DrawLineAndBobber(FishingLine line, Matrix4x4 vp, int width, int height)
    {
        Vector3 bob = line.Lure + new Vector3(0f, line.Bob, 0f);
        Vector3 rod = _scene.RodTip ?? _player.Position + new Vector3(0f, Player.Height * 1.2f, 0f);
        float length = Vector3.Distance(rod, bob);
        // Slack is dropped while fighting, so the line draws taut. Otherwise the middle sags by
        // 4·t·(1−t)·slack, which peaks at exactly slack when t is 0.5.
        float slack = line.Now == FishingLine.Stage.Fighting ? 0f : length * SharkDiveShare;
        // The thread, dipping in the middle under its own weight.
        Vector2? last = null;
        for (int i = 0; i <= 10; i++)
        {
            float t = i / 10f;
            Vector3 point = Vector3.Lerp(rod, bob, t) - new Vector3(0f, slack * 4f * t * (1f - t), 0f);
            if (!OnScreen(point, vp, width, height, out Vector2 p)) { last = null; continue; }
            if (last is Vector2 prev) _ui.Line(prev, p, 1.6f, LineInk);
            last = p;
        }
        if (!OnScreen(bob, vp, width, height, out Vector2 at)) return;
        // The bobber: a red and white ball, shrunk and shaking while the fish fights.
        float perPixel = PixelsPer(bob, vp, width, height);
        // The bobber never draws smaller than 4 px across, even at a distance or when PixelsPer
        // falls back to 1.
        float wide = MathF.Max(4f, WorldScale.ToVoxels(0.1f) * perPixel);
        float lift = line.Now == FishingLine.Stage.Fighting ? 0.55f : 1f;
        if (line.Now == FishingLine.Stage.Fighting) at += new Vector2(MathF.Sin(line.FightSeconds * 47f), MathF.Cos(line.FightSeconds * 39f)) * wide * HowlNoseUp;
        for (int i = 0; i < TitleDetailChunks; i++)
        {
            // The segment angles assume 16 segments around the ring, whatever count the loop runs.
            float a = i / 16f * MathF.PI * 2f;
            float b = (i + 1) / 16f * MathF.PI * 2f;
            Vector2 p = at + new Vector2(MathF.Cos(a), MathF.Sin(a)) * wide * lift;
            Vector2 q = at + new Vector2(MathF.Cos(b), MathF.Sin(b)) * wide * lift;
            _ui.Polygon(at, p, q, q, (MathF.Sin((a + b) * 0.5f) < 0f ? BobberRed : BobberWhite) with { W = lift < 1f ? 0.7f : 1f });
        }
    }

    // The fight as a bar: the fill, from warning to good, is how far along the landing has got.
    private void DrawFight(FishingLine line, int width, int height)
    {
        float x = width * 0.5f - 230f;
        float y = height * 0.74f;
        float taken = Math.Clamp(line.Fill, 0f, 1f);
        // A reel makes the prompt above the bar kick larger for a moment.
        float pulling = line.Events.Contains(FishingEvent.Reel) ? 1f : 0f;
        // The kick jumps to 1 on a reel and then shrinks by 0.82 each frame. It takes about 4
        // frames to fall below 0.5 and drop the text back to size 5.
        _fightKick = MathF.Max(pulling, _fightKick * 0.82f);
        int kickScale = _fightKick > 0.5f ? 6 : 5;
        _ui.TextCentred(width * 0.5f, y - 64f - (kickScale - 5) * 6f, kickScale, Widgets.White, "PRESS E!");
        _ui.Rect(x - 4, y - 4, 468f, 32f, Widgets.Fade(Widgets.Panel, DazeMuffleShare));
        Vector4 fill = Vector4.Lerp(Widgets.WarnText, Widgets.GoodText, taken);
        _ui.Rect(x, y, 460f * taken, ScourMetres, fill);
        _ui.RectOutline(x - 4, y - 4, 468f, 32f, 2f, Widgets.Fade(Widgets.White, 0.8f));
    }

    // The fish you caught, in the middle of the screen, for a moment.
    private void DrawCatchCaption(CatchScene scene, int width, int height)
    {
        float t = scene.Seconds;
        // The caption shows only from 1.85 s to 3.9 s into the scene. It fades in over 0.25 s and
        // out over WorldBossNameUnder.
        if (t < 1.85f || t > 3.9f) return;
        // Hold full for most of it, fade at either end.
        float fade = Math.Clamp((t - 1.85f) / 0.25f, 0f, 1f) * Math.Clamp((3.9f - t) / WorldBossNameUnder, 0f, 1f);
        string noun = scene.Fish.Name.ToUpperInvariant();
        // The article depends only on the first letter being a vowel. An empty name would throw
        // here.
        string article = "AEIOU".Contains(noun[0]) ? "AN" : "A";
        string line1 = scene.Count > 1 ? $"DOUBLE CATCH! {scene.Count} X {noun}" : $"YOU CAUGHT {article} {noun}!";
        _ui.TextCentred(width * 0.5f, height * 0.14f, 5, Widgets.Fade(Widgets.Legend, fade), line1);
        // How rare the fish is, and how long.
        Rarity rarity = FishBook.RarityOf(scene.Fish);
        _ui.TextCentred(width * 0.5f, height * 0.14f + 52, 3, Widgets.Fade(ItemCard.Tint(rarity), fade), FishBook.RarityLabel(scene.Fish));
        _ui.TextCentred(width * 0.5f, height * 0.14f + 82, 2, Widgets.Fade(Widgets.White, fade), $"{scene.Fish.Length:0.0} M");
    }

    // -----------------------------------------------------------------
    // Footage.  Opt-in: with a footage folder set, the game feeds its own
    // input through the bot keyboard and mouse, levels a yard, stages each
    // ability tier in turn and films one clip per tier into the folder.
    // Set BW_FOOTAGE_SIZE to change the picture.
    // -----------------------------------------------------------------

    internal static bool FootageOn => FootageFolder != null;

    internal static (int Width, int Height) FootageSize { get; } = ParseFootageSize(Environment.GetEnvironmentVariable("BW_FOOTAGE_SIZE"));
    private static (int X, int Y) ParseFootageSize(string? text)
    {
        string[]? parts = text?.Split('x');
        // Anything that is not "WxH" with both parts whole numbers and at least 320x240 falls back
        // to 1280x720. For example "640x480" is accepted and "300x200" is not.
        if (parts != null && parts.Length == 2 && int.TryParse(parts[0], out int w) && int.TryParse(parts[1], out int h) && w >= 320 && h >= 240)
            return (w, h);
        return (1280, 720);
    }

    // Called with the real keyboard and mouse; the wrappers are handed back
    // so that every consumer reads the queues the footage run fills.
    private (IKeyboard Input, IMouse InventoryInput) WrapForFootage(IKeyboard keyboard, IMouse mouse)
    {
        _fKeys = new StoryBot.BotKeyboard(keyboard);
        _fMouse = new StoryBot.BotMouse(mouse);
        return (_fKeys, _fMouse);
    }

    // Called every frame once the world is running and no other screen owns
    // the picture. It walks the list once, staging and then filming.
    private void TickFootage(float dt)
    {
        // Once the stage reaches Done this returns for good; the clip list is walked only once per
        // session.
        if (!FootageOn || _fStage == FootageStage.Done) return;
        // Until the intro is gone and the world is showing. The clock must
        // not start under the title card.
        if (!_worldStarted || _intro != null || _arrival != null || _screen != Screen.None) return;
        _fClock += dt;
        _fKeys?.Tick();
        // The yard is not reasserted while Waiting, because the yard, its yaw and its origin are
        // only chosen in BeginFootage.
        if (_fStage != FootageStage.Waiting) KeepTheYard();

        switch (_fStage)
        {
            case FootageStage.Waiting:
                BeginFootage();
                break;
            case FootageStage.Loading:
                // Give the chunks around the origin time to load; once the
                // ground under the origin is there, or the wait runs long,
                // build the yard.
                if (_fClock > 12f &&
                    (_world.GetBlock((int)_fOrigin.X, _fSurface - 1, (int)_fOrigin.Z) != BlockType.Air || _fClock > 90f))
                { BuildYard(); Advance(FootageStage.Building); }
                break;
            case FootageStage.Building:
                // This gives the batch of block edits 9 s to land before the first clip is staged
                // on it.
                if (_fClock > 9f) Advance(FootageStage.Staging);
                break;
            case FootageStage.Staging:
                StageClip();
                break;
            case FootageStage.Settling:
                // The staged scene gets 1.6 s to settle before the clip's file is chosen and
                // filming begins.
                if (_fClock >= 1.6f) BeginRecording();
                break;
            case FootageStage.Lead:
            case FootageStage.Run:
                RunClip();
                break;
        }
    }

    /// <summary>
    /// Every stage change zeroes the clock, so each timeout in TickFootage is measured from
    /// entering that stage.
    /// </summary>
    private void Advance(FootageStage to) { _fStage = to; _fClock = 0f; }

    private void BeginFootage()
    {
        Directory.CreateDirectory(FootageFolder!);
        _fClips = FootageClips();
        Console.WriteLine($"FOOTAGE: {_fClips.Count} clip(s) to film into {FootageFolder} at {FootageSize.Width}x{FootageSize.Height}, {FootageFps} fps.");
        Player.GodMode = true;
        _entities.SuppressWildSpawns = true;
        _entities.ClearMobs();
        ChooseYard();
        Advance(FootageStage.Loading);
    }

    // What there is to film, in the skills screen's order so a run is reproducible.
    // BW_FOOTAGE_CLIPS=shriek:5,howl:3 films exactly those (tier optional).
    private static List<(string Ability, int Tier)> FootageClips()
    {
        List<string> all = SkillsScreen.Abilities();
        string? pick = Environment.GetEnvironmentVariable("BW_FOOTAGE_CLIPS");
        var clips = new List<(string, int)>();
        if (string.IsNullOrWhiteSpace(pick))
        {
            foreach (string ability in all)
                for (int tier = 1; tier <= 5; tier++)
                    clips.Add((ability, tier));
            return clips;
        }
        foreach (string piece in pick.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string[] bits = piece.Split(':');
            // Names are stored in lower case, and later form both the folder names and the
            // lookups.
            string ability = bits[0].ToLowerInvariant();
            // Unknown ability names are dropped without a word. A tier outside 1..5 is clamped,
            // and a missing or unreadable tier films all five.
            if (!all.Contains(ability, StringComparer.OrdinalIgnoreCase)) continue;
            if (bits.Length > 1 && int.TryParse(bits[1], out int tier))
                clips.Add((ability, Math.Clamp(tier, 1, 5)));
            else for (int t = 1; t <= 5; t++) clips.Add((ability, t));
        }
        return clips;
    }

    // The yard wants ground above the sea with its whole footprint roughly
    // level. Scan around where the player actually is, take the most level
    // spot available, say how level it is, and carry on.
    private void ChooseYard()
    {
        TerrainGenerator g = _world.Generator;
        int sx = (int)MathF.Floor(_player.Position.X);
        int sz = (int)MathF.Floor(_player.Position.Z);

        (int X, int Z, int Relief, int BestY, int SpreadScore) best = (sx, sz, 0, 95, int.MaxValue);
        // The scan runs from -900 out to WindowedHeight in steps of RecordFps on both axes, around
        // the player's floored position.
        for (int dx = -900; dx <= WindowedHeight; dx += RecordFps)
        for (int dz = -900; dz <= WindowedHeight; dz += RecordFps)
        {
            // Two framings for the same footprint: across the view and along it.
            for (int framing = 0; framing < 2; framing++)
            {
                int low = int.MaxValue, high = int.MinValue;
                var ys = new List<int>();
                // The footprint is sampled sparsely, every UndergroundFramesToGate blocks, over
                // ahead -30..YardAhead and side -64..YardHalf. BuildYard later covers the same
                // range block by block.
                for (int ahead = -30; ahead < YardAhead; ahead += UndergroundFramesToGate)
                for (int side = -64; side <= YardHalf; side += UndergroundFramesToGate)
                {
                    // Framing 0 builds across your view; 1 builds along it,
                    // so the camera can look down the length of a wall.
                    int wx = sx + dx + (framing == 0 ? ahead : side), wz = sz + dz + (framing == 0 ? side : ahead);
                    int y = g.GetHeight(wx, wz);
                    ys.Add(y); low = Math.Min(low, y); high = Math.Max(high, y);
                }
                // A footprint with any sample at or below height 95 is skipped, so the yard never
                // sits at or under that level. If nothing passes, the default stays: the player's
                // spot, framing 0 and surface 95.
                if (low <= 95) continue;
                // The most level footprint wins; its median height is the surface.
                int spread = high - low;
                ys.Sort();
                // The comparison is strict, so on a tie the first footprint scanned keeps its
                // place. The surface is the median sample: with samples 100, 101 and 104 it is
                // 101, even though the spread is 4.
                if (spread < best.SpreadScore) best = (sx + dx, sz + dz, framing, ys[ys.Count / 2], spread);
            }
        }
        // Relief holds the winning framing, 0 or 1. Framing 1 turns the yard's heading a quarter
        // turn.
        _fYaw = best.Relief == 0 ? 0f : MathF.PI / 2f;   // relief: framing 1 builds along your view
        _fSurface = best.BestY;
        _fYard = (best.X, best.Z, best.Relief);
        _fOrigin = new Vector3(best.X + 0.5f, best.BestY + 1f, best.Z + 0.5f);

        // Drop the player in from above while the chunks load.
        _player.TeleportTo(_fOrigin + new Vector3(0f, 6f, 0f));
        Console.WriteLine($"FOOTAGE: the yard goes at {best.X}, {best.Z} (heading {best.Relief}) - the ground there stands within {best.SpreadScore} blocks, surface {best.BestY}.");
    }

    // Level the footprint to the chosen surface in one batch: hollows filled,
    // hills cut down, grass on top and nothing left standing over it.
    private void BuildYard()
    {
        TerrainGenerator g = _world.Generator;
        int baseX = _fYard.X, baseZ = _fYard.Z, y = _fSurface;
        int relief = _fYard.Relief;

        // Which world axis "ahead" runs along for this framing.
        int alongX, alongZ;
        if (relief != 0) { alongX = 0; alongZ = 1; }
        else { alongX = 1; alongZ = 0; }
        var blocks = new List<(int X, int Y, int Z, BlockType Type)>();

        for (int ahead = -30; ahead < YardAhead; ahead++)
        for (int side = -64; side <= YardHalf; side++)
        {
            // Ahead and side are rotated onto world axes. In framing 0, ahead runs along X and
            // side along Z; in framing 1 they swap, which matches the sampling in ChooseYard.
            int wx = baseX + alongX * ahead - alongZ * side;
            int wz = baseZ + alongZ * ahead + alongX * side;
            int ground = g.GetHeight(wx, wz);
            // Each column is filled with dirt from just above the natural ground up to one below
            // the surface, and is cut to air down from the ground to just above it. A column
            // already at the surface gets neither.
            for (int fy = Math.Min(ground, y) + 1; fy <= y; fy++)
                blocks.Add((wx, fy, wz, BlockType.Dirt));
            for (int cy = ground; cy > y; cy--)
                blocks.Add((wx, cy, wz, BlockType.Air));
            blocks.Add((wx, y, wz, BlockType.GrassPlains));
            // Anything standing up to 40 blocks above the surface is cleared, such as trees or
            // overhangs. Only non-air blocks are queued, which keeps the batch small.
            for (int up = y + 1; up <= y + 40; up++)
                if (_world.GetBlock(wx, up, wz) != BlockType.Air)
                    blocks.Add((wx, up, wz, BlockType.Air));
        }
        // All edits go through in one SetBlocks call rather than block by block.
        _world.SetBlocks(blocks);
        Console.WriteLine($"FOOTAGE: the yard - {blocks.Count} blocks, heading {relief} (yaw {_fYaw:0.00}), surface {y}.");
        // The origin is reset from the yard and surface, and the player lands on the new grass
        // rather than being left in the air 6 blocks up.
        _fOrigin = new Vector3(baseX + 0.5f, y + 1f, baseZ + 0.5f);
        _player.TeleportTo(_fOrigin);
    }

    // Reasserted every frame while footage runs: daylight, clear skies, the
    // scene's framing, full vitals, and held and passive mobs kept in place.
    private void KeepTheYard()
    {
        // Time and weather are set again every frame so they cannot drift in the middle of a clip.
        // This method runs in every stage after Waiting.
        _day.SetTime(0.47f);          // comfortably daylight, on every run of the route
        _weather.ClearNow(0f);        // always together with the clock
        _camera.Yaw = _fYaw;
        _facingYaw = _fYaw;
        if (_fScene is { } framed)
        {
            _camera.Yaw = _fYaw + framed.YawOffset;
            _camera.BoomLength = WorldScale.ToVoxels(framed.BoomMetres);
            _camera.Pitch = framed.Pitch;
            _camera.FovDegrees = framed.Fov;
            // Only in the Lead or Run stages does a pinned scene pull the player back to the
            // origin, once they stray horizontally more than HowlNoseUp metres from it.
            if (framed.Pin
                && _fStage is FootageStage.Lead or FootageStage.Run
                && (_player.Position - _fOrigin) is { } offset
                && new Vector3(offset.X, 0f, offset.Z).Length() > WorldScale.ToVoxels(HowlNoseUp))
                _player.TeleportTo(_fOrigin);
        }
        // With no scene, or a scene that keeps vitals, health and stamina are topped up every
        // frame.
        if (_fScene == null || _fScene.KeepVitals) { _player.Heal(_player.MaxHealth); _player.RestoreStamina(1000f); }
        foreach ((Mob mob, Vector3 spot) in _fHeld) mob.PlaceFeet(spot);
        // Passive mobs stay idle, their abilities held back.
        foreach (Mob mob in _fPassive)
            if (mob.IsAlive) { EntityManager.SetStateForChecks(mob, MobState.Idle); mob.AbilityCooldown = 1000f; }
    }

    // A point in the yard's own terms: aheadMetres along the yard's heading,
    // sideMetres across it, standing on the yard's surface.
    internal Vector3 YardAt(float aheadMetres, float sideMetres)
    {
        float ahead = WorldScale.ToVoxels(aheadMetres);
        float side = WorldScale.ToVoxels(sideMetres);
        Vector3 forward = new(MathF.Cos(_fYaw), 0f, MathF.Sin(_fYaw));
        Vector3 right = new(-forward.Z, 0f, forward.X);
        return new Vector3(_fOrigin.X, _fSurface + 1f, _fOrigin.Z) + forward * ahead + right * side;
    }

    // The next clip in the list, staged.
    private void StageClip()
    {
        // When the list is used up, the run ends: the stage becomes Done and _fClosing is set.
        if (_fIndex >= _fClips.Count) { Console.WriteLine("FOOTAGE: every clip is filmed."); Advance(FootageStage.Done); _fClosing = true; return; }
        (string ability, int tier) = _fClips[_fIndex];
        _entities.ClearMobs();
        _entities.HealScars();   // clear whatever the last clip left worth clearing
        _fHeld.Clear();
        _fPassive.Clear();
        _fKeys?.ReleaseAll();
        _fMouse?.ReleaseAll();
        // GodMode, abilities, cooldowns and statuses are all reset for each clip, so each one
        // starts the same whatever the last one did.
        Player.GodMode = true;
        _player.ForgetAbilities();
        _player.TeachAbility(ability, tier);
        _player.ClearCooldowns();
        _player.ClearAllStatuses();
        // A weapon in hand for the clips that need one.
        if (_player.Equipment.MainHand == null)
        {
            ItemDefinition sword = ItemDefinition.NewWeapon(Archetype.Sword);
            _player.Inventory.TryAdd(sword);
            _player.Equipment.Equip(sword);
        }
        _player.TeleportTo(_fOrigin);

        // This default framing is in place while the scene stages itself, then the scene's own
        // values replace it.
        _camera.BoomLength = WorldScale.ToVoxels(6f);
        _camera.Pitch = -0.26f;
        _fScene = BuildFootageScene(ability, tier);
        _fSceneSeen = -1f;
        StepFootageScene(_fScene);
        _fBeat = 0;
        _camera.BoomLength = WorldScale.ToVoxels(_fScene.BoomMetres);
        _camera.Pitch = _fScene.Pitch;
        _camera.FovDegrees = _fScene.Fov;
        _hud.FootageVitals = _fScene.ShowVitals;
        _hud.FootagePlain = FootagePlain;
        string label = AbilityTiers.NameOf(ability);
        _hud.FootageLabel = $"{label}  -  TIER {tier}";
        IReadOnlyList<string>? captions = AbilityTiers.Lines(ability);
        // The caption is picked by tier, clamped to the lines on hand. With only 3 lines, tier 5
        // shows the third; with none, the caption is empty.
        _hud.FootageCaption = captions != null && captions.Count > 0 ? captions[Math.Clamp(tier, 1, captions.Count) - 1] : "";
        Console.WriteLine($"FOOTAGE: {_fIndex + 1}/{_fClips.Count} {label} tier {tier} staged.");
        Advance(FootageStage.Settling);
    }

    // Settled: pick the clip's file and let the first beat fall.
    private void BeginRecording()
    {
        (string ability, int tier) = _fClips[_fIndex];
        string dir = Path.Combine(FootageFolder!, ability);
        Directory.CreateDirectory(dir);
        // Each clip goes to <folder>/<ability>/tier-<tier>.mp4, so filming it again overwrites the
        // earlier file.
        _fPath = Path.Combine(dir, $"tier-{tier}.mp4");
        _fFrames = 0;
        Advance(FootageStage.Lead);
    }

    private void RunClip()
    {
        FootageScene scene = _fScene!;
        StepFootageScene(scene);
        while (_fBeat < scene.Beats.Count && _fClock >= scene.Beats[_fBeat].At) scene.Beats[_fBeat++].Act();
        scene.Each?.Invoke(_fClock);
        // The clip ends on the first frame where its clock reaches the scene's length; Lead and
        // Run share one clock.
        if (_fClock >= scene.Seconds) FinishClip();
    }

    private void FinishClip()
    {
        EndEncoder();
        (string ability, int tier) = _fClips[_fIndex];
        Console.WriteLine($"FOOTAGE: {ability} tier {tier} filmed - {_fFrames} frames, {_fFrames / (float)FootageFps:0.0} s -> {_fPath}");
        _fIndex++;
        // Held bot keys and buttons are released so nothing carries over into the next clip's
        // staging.
        _fKeys?.ReleaseAll();
        _fMouse?.ReleaseAll();
        Advance(FootageStage.Staging);
    }
}
