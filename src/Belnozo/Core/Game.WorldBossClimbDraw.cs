using System.Numerics;
using Belnozo.Core.Intro;
using Belnozo.Core.WorldBoss;
using Belnozo.Items;
using Belnozo.Entities;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

public sealed partial class Game : IDisposable
{
    /// <summary>
    /// Brings the arena's pillars to the heights the fight wants, one course at a time: pillars
    /// taller than wanted come down, short ones go up, and the last pillar carries the heart.
    /// </summary>
    private void KeepThePillars(WorldBossRun run, bool all = true)
    {
        var fight = run.Fight;
        var deck = run.Arena.DeckTop;

        // Every pillar's wanted height above the deck; the last one is the heart's.
        var wants = new Dictionary<(int X, int Z, int Size), (int Height, bool Heart)>();
        if (all) for (int i = 0; i < fight.Pillars.Count; i++)
        {
            var p = fight.Pillars[i];
            // Up is floored, so a pillar counts only whole courses; at 4.9 it stands four courses
            // high. Only the pillar at the last index carries the heart.
            wants[(p.X, p.Z, p.Size)] = ((int)MathF.Floor(p.Up), i == fight.Pillars.Count - 1);
        }

        var edits = new List<(int, int, int, BlockType)>();
        var gone = new List<(int, int, int)>();
        // One course of a pillar at height r: cleared to Air (and its override forgotten) where the
        // pillar comes down, otherwise the pillar's own block for that cell.
        void Course(int x0, int z0, int size, int r, BlockType? block, bool top, bool highest)
        {
            for (int x = x0; x < x0 + size; x++)
            for (int z = z0; z < z0 + size; z++)
            {
                if (block == null) { edits.Add((x, r, z, BlockType.Air)); gone.Add((x, r, z)); continue; }
                edits.Add((x, r, z, PillarBlock(x, r, z, top, highest)));
            }
        }

        // Pillars taller than wanted come down: the courses above cleared, the new top topped.
        foreach (var ((x, z, size), i) in run.PillarLaid.ToList())
        {
            wants.TryGetValue((x, z, size), out var want);
            // A pillar missing from the wanted set reads as height 0 here, so every course from
            // the deck up to its laid height is cleared.
            if (want.Height < i)
            {
                // Courses run from one above the new top to the old top inclusive; with the deck
                // at 10, a laid height of 6 and a wanted height of 2, rows 13 to 16 are cleared
                // and row 12 is re-laid as the top.
                for (int r = deck + want.Height + 1; r <= deck + i; r++)
                    Course(x, z, size, r, null, false, false);
                if (want.Height > 0) Course(x, z, size, deck + want.Height, BlockType.Stone, true, want.Heart);
                // A pillar wanted at height 0 (or not wanted at all, as when called with all
                // false) is dropped from the record entirely, so the grow pass treats it as never
                // laid; otherwise the record holds the new lower height.
                if (want.Height == 0) run.PillarLaid.Remove((x, z, size));
                else run.PillarLaid[(x, z, size)] = want.Height;
            }
        }
        // And short ones go up.
        foreach (var ((x, z, size), (want, heart)) in wants)
        {
            int have = run.PillarLaid.GetValueOrDefault((x, z, size));
            if (want <= have) continue;
            // The old top course is re-laid as a plain course, since it is no longer the top once
            // the pillar grows over it.
            if (have > 0) Course(x, z, size, deck + have, BlockType.Stone, false, heart);
            // Only the last course, at deck plus the wanted height, is laid as the top; with the
            // deck at 10, a laid height of 3 and a wanted height of 5, rows 14 and 15 are added
            // and row 15 is the top.
            for (int r = deck + have + 1; r <= deck + want; r++)
                Course(x, z, size, r, BlockType.Stone, r == deck + want, heart);
            run.PillarLaid[(x, z, size)] = want;
        }
        // Nothing changed, so the world is left untouched and no overrides are forgotten.
        if (edits.Count == 0) return;
        _world.SetBlocks(edits);
        // Overrides are forgotten only after the Air edits are applied, and only for cells that
        // were cleared, never for cells that were laid.
        foreach (var (px, py, pz) in gone) _world.ForgetOverride(px, py, pz);
    }
    private void TickTheClimb(WorldBossRun run, float dt)
    {
        var fight = run.Fight;
        // The pillars are kept every tick, so the arena follows the fight's wanted heights frame
        // by frame.
        KeepThePillars(run);
        // On these two stages the player moves faster and jumps higher.
        bool drives = fight.Stage is FightStage.Releasing or FightStage.Falling;
        _player.MoveBoost = drives ? 1.2f : 1f;
        _player.JumpSnap = drives ? IsleJumpSnap : 1f;
        // The shove only drifts the player while riding, and it is scaled by dt so it acts as a
        // per-second push.
        if (fight.Shove != System.Numerics.Vector3.Zero && _vehicles.Riding is not null)
            _player.Drift(_world, fight.Shove * dt);
        if (fight.Orb == WorldBossFight.OrbState.Flying)
        {
            _entities.Puff(fight.OrbAt, 3, new Vector3(1f, 0.55f, 0.15f), 2f, -0.2f, 0.35f, false);
            _entities.Puff(fight.OrbAt, 1, new Vector3(0.75f, 0.45f, 1f), 1f, 0f, 0.25f, false);
        }
        // Escape, held: the skip to the island. Mid-hold the pause screen must not open, so it waits
        // for the hold to end.
        if (run.EscapeHeld >= 0f)
        {
            if (_keyboard.IsKeyPressed(Silk.NET.Input.Key.Escape))
            {
                run.EscapeHeld += dt;
                // It takes 1.2 seconds of holding to skip; the return skips the rest of the climb
                // tick once the run has been rearranged.
                if (run.EscapeHeld >= 1.2f)
                {
                    run.EscapeHeld = -1f;
                    SkipToTheIsland(run);
                    return;
                }
            }
            else
            {
                run.EscapeHeld = -1f; // released early: a tap, not a hold, so open the pause screen
                if (_screen == Screen.None) OpenScreen(Screen.Pause);
            }
        }
    }

    /// <summary>
    /// Skips the fight straight to the island: the grab ends, the ship and the wreck go, and the
    /// player stands healed at the arena's start.
    /// </summary>
    private void SkipToTheIsland(WorldBossRun run)
    {
        var fight = run.Fight;
        // The grab is ended before the ship goes, so it never refers to a ship that has been
        // removed.
        if (run.Grab is not null) EndTheGrab(run);
        var ship = run.Ship;
        if (ship is not null)
        {
            // The player is ejected first, so the vehicle system is not removing the ship the
            // player is still riding.
            if (ReferenceEquals(_vehicles.Riding, ship)) _vehicles.Eject(_player, false);
            _vehicles.Remove(ship);
            run.Ship = null;
        }
        // Clearing BreakAt and WantsWreck keeps the draw pass from building a new wreck after the
        // skip.
        run.Wreck?.Dispose(); run.Wreck = null; run.BreakAt = null; run.WantsWreck = false;
        run.Lost = -1f; // a skip ends these whatever stage it was
        run.Black = 0f; // mid-fade, the next thing onscreen should not still be black
        fight.SkipToIsle();
        // A dead player is respawned rather than teleported, and then healed to full either way.
        if (_player.IsAlive) _player.TeleportTo(run.Arena.PlayerStart);
        else _player.Respawn(run.Arena.PlayerStart);
        _player.Heal(_player.MaxHealth);
        _respawnTimer = 0f;
        Caption(run, "ON THE ISLAND", IsleWords);
        Console.WriteLine("World boss: skipped to the island (Escape held).");
    }

    private void DrawWorldBossLoose()
    {
        if (_scene is null) { return; }
        var run = _worldBoss;
        // No run, no rigs: they are GPU buffers the run built for itself.
        if (run is null) { ForgetWorldBossRigs(); return; }
        var fight = run.Fight;

        // The rigs are rebuilt when the boss's design or its minion changes.
        string shape = fight.Design.Id + "|" + fight.Design.Cells.Count + "|" + fight.Minion?.Id;
        if (_worldBossRigFor != shape)
        {
            ForgetWorldBossRigs();
            _worldBossRig = new Rendering.WorldBossRig(_gl, fight.Design);
            // A minion with no cells gets no flyer rig, and then no flyers are drawn.
            _worldBossFlyerRig = fight.Minion is { } flyer && flyer.Cells is { Count: > 0 }
                ? new Rendering.WorldBossRig(_gl, flyer, false)
                : null;
            _worldBossRigFor = shape;
        }
        // The broken hull is built once, when the break is wanted, and broken from the recorded blast.
        if (run.WantsWreck && run.BreakAt is { } blowUp)
        {
            // WantsWreck is cleared first, so the wreck is built once per request; any old wreck
            // is disposed so its GPU buffers are not leaked.
            run.WantsWreck = false;
            run.Wreck?.Dispose();
            run.Wreck = Intro.Wreck.Build(_gl, run.Gunship);
            run.Wreck.Break(blowUp.Item1, blowUp.Item2, blowUp.Item3, blowUp.Item4, blowUp.Item5,
                new Random(31));
        }

        var heart = fight.Heart;
        // The blocks the moonlight lifts are worked out again with the rigs.
        if (_worldBossMoonlightFor != shape)
        {
            _worldBossDarkBlocks = WorldBossDarkBlocks(fight.Design, fight.Minion);
            // The moonlight array is sized to the emissive span and reused each frame, so there is
            // one allocation per design change.
            _worldBossMoonlight = new float[World.Blocks.EmissiveSpan.Length];
            _worldBossMoonlightFor = shape;
        }
        // Under the moon a floor lifts the dark blocks, so the hull can still be read by night.
        float floor = WorldBossMoonFloorFor(fight);
        float[]? moonlit = WorldBossMoonlight(_worldBossDarkBlocks, floor, _worldBossMoonlight);
        // The boss and its flyers draw clear of the fog.
        FogFrame.None.Apply(_shader);
        if (_worldBossRig is { } rig && run.Arrived && !fight.Shattered)
        {
            _scene.UseGlow(moonlit);
            // While the stun is open the boss is lit at WorldBossNameUnder, on victory at 1.2, and
            // otherwise at 1.
            float lamp = fight.StunOpen ? Game.WorldBossNameUnder : fight.Stage == FightStage.Victory ? 1.2f : 1f;
            rig.Draw(in fight.Pose, fight.SwayClock, 0f, lamp,
                (v, pos, m) => VoxelMeshRenderer.Draw(v, _gl, _shader, m, pos),
                nums => WorldBossPalette.Upload(_shader, nums),
                face => WorldBossFaceLevel(fight, face),
                WorldBossVeinLevel(fight), fight.HeadTurns,
                fight.Drift);
        }
        // The flyers share one rig, drawn once per flyer at its own spot, phase and flash.
        if (_worldBossFlyerRig is { } flyers)
        {
            _scene.UseGlow(moonlit);
            float flyerScale = flyers.Frame.ScaleFor(Game.IntroFunnelBoost);
            foreach (var flyer in fight.Flyers) if (!flyer.Dead)
            {
                // Body bank and climb are the speed's, not the yaw's.
                var (bank, climb) = WorldBossFight.Attitude(flyer);
                var flyerPose = new BossPose
                {
                    Facing = bank,
                    Pitch = Math.Clamp(climb, -0.9f, Game.GravesLookAside),
                    Scale = flyerScale,
                };
                flyerPose.Position = WorldBossFrame.FootFor(flyers.Frame.Middle, flyer.Position, in flyerPose);
                // Full light while the flyer flashes, dimmer otherwise.
                float lit = flyer.Flash > 0f ? 1f : Game.DazeMuffleShare;
                flyers.Draw(in flyerPose, flyer.Phase, 1f, 1f,
                    (v, pos, m) => VoxelMeshRenderer.Draw(v, _gl, _shader, m, pos),
                    nums => WorldBossPalette.Upload(_shader, nums), _ => lit, lit);
                if (flyer.Flash > 0f)
                {
                    float dist = Vector3.Distance(_camera.Position, flyer.Position);
                    _scene.ExtraGlows.Add((flyer.Position,
                        MathF.Max(V(2f), dist * 0.02f), new Vector4(1f, 0.9f, 1f, 0.8f * flyer.Flash / 0.12f)));
                }
            }
        }
        // The glow is reset, so the moonlit emissives do not leak into what is drawn next.
        _scene.UseGlow(null);
        // The wreck's loose pieces draw under the world's fog, each with its shadow cast from a
        // little above it.
        FogFrame.Current.Apply(_shader);
        if (run.Wreck is { Broken: true } wreck)
            foreach (var piece in wreck.Pieces) if (piece.Position.Y >= run.Arena.Floor - V(120f))
                _scene.DrawLoose(_world, piece.Model, piece.Position, Intro.Wreck.TransformOf(piece),
                    piece.Position + new Vector3(0f, V(0.6f), 0f));
        _scene.UseGlow(null);
    }

    /// <summary>
    /// The block ids the designs use that are never drawn lit: the blocks the moonlight floor
    /// lifts. A block used lit anywhere is left out.
    /// </summary>
    internal static int[] WorldBossDarkBlocks(params MobBlueprint[] designs)
    {
        var dark = new HashSet<int>();
        var lit = new HashSet<int>();
        foreach (var design in designs)
        {
            if (design is null) continue;
            foreach (var cell in design.Cells)
                (Rendering.WorldBossRig.Lit(cell.Material) ? lit : dark).Add((int)MobDesign.BlockOf(cell.Material));
        }
        // A block drawn lit by any cell is removed, so the moon floor never changes a block that
        // is also used lit. The result is sorted so it comes out the same every time.
        dark.ExceptWith(lit);
        return dark.Order().ToArray();
    }

    /// <summary>
    /// The moonlight: the emissive span with a floor lifted onto every marked index, into a
    /// reused array.
    /// </summary>
    internal static float[] WorldBossMoonlight(int[] dark, float floor, float[]? into = null)
    {
        var lights = into ?? new float[World.Blocks.EmissiveSpan.Length];
        // The base emissive values are copied in every call, so a floor from an earlier frame
        // never stays in a reused array. Only an array at least as long as the span is safe to
        // pass as into.
        World.Blocks.EmissiveSpan.CopyTo(lights);
        foreach (int block in dark)
            lights[block] = MathF.Max(lights[block], floor);
        return lights;
    }

    /// <summary>
    /// The floor the moonlight lifts the boss's dark blocks to: a share of its flare.
    /// </summary>
    internal static float WorldBossMoonFloorFor(WorldBossFight fight) =>
        WorldBossMoonShare * Math.Clamp(fight.Flare, 0f, 1f);
    /// <summary>
    /// Each face's own level: the flare, full while its weak point flashes, and nearly dark for a
    /// broken weak point before the fight is under way.
    /// </summary>
    internal static float WorldBossFaceLevel(WorldBossFight fight, int face) =>
        face >= fight.WeakPoints.Count ? fight.Flare
        : fight.WeakPoints[face].Flash > 0f ? 1f
        : fight.Stage is FightStage.Intro or FightStage.Waking && fight.WeakPoints[face].Broken ? 0.05f
        : fight.Flare;
    internal static float WorldBossVeinLevel(WorldBossFight fight) => fight.Flare * Game.GravesLookAside;

    private void ForgetWorldBossRigs()
    {
        _worldBossRig?.Dispose(); _worldBossFlyerRig?.Dispose();
        _worldBossRig = null; _worldBossFlyerRig = null; _worldBossRigFor = null;
        // The moonlight goes with the rigs it was worked out for.
        _worldBossDarkBlocks = null; _worldBossMoonlight = null; _worldBossMoonlightFor = null;
    }

    private void DrawWorldBossFx(Rendering.FxRenderer fx, Rendering.Camera camera)
    {
        var run = _worldBoss;
        if (run is null || !run.Arrived || _scene is null) return;
        var fight = run.Fight;
        float time = fight.Clock;

        // The storm under the cloud.
        if (!fight.Shattered) DrawStorm(fx, fight, time);

        // Each beam bar and the skewering beam is the same lit cylinder.
        const float hot = 0.6f, cold = 0.15f;
        foreach (var beam in fight.Beams)
        {
            // Beams that have all but faded out are skipped rather than drawn invisibly.
            if (beam.Alpha <= 0.01f) continue;
            if (beam.Kind == WorldBossFight.BeamKind.Bar)
            {
                // The bar itself, thicker while it burns.
                DrawBeam(fx, camera, beam.BarA, beam.BarB, beam.Burning ? V(hot) : V(cold), beam.Alpha, time, beam.Burning);
                // A burning bar is fed by a beam from its source to its middle.
                if (beam.Burning)
                    DrawBeam(fx, camera, beam.From, (beam.BarA + beam.BarB) * 0.5f, fight.Scaled(1.2f),
                        beam.Alpha * 0.8f, time, true);
            }
            else
            {
                // A plain bolt has a least radius; a burning beam keeps its own.
                float radius = beam.Burning ? beam.Radius : MathF.Max(fight.Scaled(0.25f), beam.Radius);
                DrawBeam(fx, camera, beam.From, beam.To, radius, beam.Alpha, time, beam.Burning);
                if (beam.Burning)
                    _scene.ExtraGlows.Add((beam.From, fight.Scaled(4f), new Vector4(0.8f, 0.55f, 1f, 0.6f * beam.Alpha)));
            }
        }

        foreach (var round in fight.Rounds)
        {
            if (!round.Tracer || round.Age <= 0f) continue;
            DrawTracer(fx, camera, round);
        }

        // The impacts.
        foreach (var mouth in run.Impacts) DrawImpact(fx, camera, mouth);

        // The howl's rings, spreading from the mouth as it goes on.
        if (fight.HowlProgress > 0f)
        {
            float progress = fight.HowlProgress;
            var mouth = fight.Mouth(Math.Max(0, fight.Frame.Crown));
            // The rings grow with the square root of the progress, fast at first and then slowing;
            // a quarter of the way through, they already reach half of the full size of 52.
            float maxR = fight.Scaled(52f) * MathF.Sqrt(progress);
            for (int ring = 0; ring < 3; ring++)
            {
                // The three rings trail at 100%, 82% and 64% of the outer radius, each fainter
                // than the one before.
                float ringR = maxR * (1f - ring * 0.18f);
                DrawShockRing(fx, camera, mouth, ringR, MathF.Max(V(0.6f), ringR * 0.05f),
                    new Vector4(0.8f, 0.75f, 1f, 0.55f * (1f - progress) * (1f - ring * 0.3f)));
            }
            // The glow at the mouth lasts only the first 30% of the howl, fading to nothing by
            // then.
            if (progress < 0.3f)
                _scene.ExtraGlows.Add((mouth, fight.Scaled(10f), new Vector4(Game.DazeMuffleShare, 0.7f, 1f, 0.6f * (1f - progress / 0.3f))));
        }

        // The orb, wherever it is not buried.
        if (fight.Orb != WorldBossFight.OrbState.None)
            DrawOrb(fx, fight, fight.OrbAt, time);

        // The flash at the crown when the orb strikes it.
        if (run.OrbFlash > 0f)
        {
            var crown = fight.Pose.World(fight.CrownLocal);
            // The flash's alpha assumes it starts at 0.6; its size grows as it fades, from 1.0 to
            // 1.6 times the scaled 18.
            _scene.ExtraGlows.Add((crown, fight.Scaled(18f) * (1.6f - run.OrbFlash), new Vector4(1f, 0.7f, 0.3f, run.OrbFlash / 0.6f)));
        }

        // The fight's flying chunks: bolts glow, rock chunks tumble as lumps of their block's colour.
        foreach (var chunk in fight.Chunks)
        {
            if (chunk.Gone) continue;
            if (chunk.Kind == WorldBossFight.ChunkKind.Bolt)
            {
                fx.Cube(chunk.Position, V(0.25f), new Vector4(0.85f, 0.6f, 1f, 1f));
                _scene.ExtraGlows.Add((chunk.Position, V(1.2f), new Vector4(0.75f, 0.4f, 1f, 0.7f)));
            }
            else
            {
                var colour = new Vector4(World.Blocks.Palette[(int)chunk.Block], 1f);
                var spin = Matrix4x4.CreateFromAxisAngle(chunk.Axis, chunk.Spin);
                float size = chunk.Radius * 0.55f;
                foreach (var lump in chunk.Lumps)
                    fx.Cube(chunk.Position + Vector3.Transform(lump, spin), size, colour);
            }
        }

        // Everything on the deck sits just above its floor.
        float ground = run.Arena.Floor + 0.06f;
        foreach (var ring in fight.Rings)
        {
            if (ring.Done) continue;
            // The max is floored at 1, so a ring with no max does not divide by zero.
            float fade = 1f - ring.Radius / MathF.Max(1f, ring.Max);
            var colour = ring.Shove
                ? new Vector4(0.9f, 0.9f, 1f, 0.6f * fade)
                : new Vector4(0.8f, 0.3f, 1f, 0.95f * fade + 0.05f);
            var centre = ring.Centre;
            centre.Y = ground;
            DrawRing(fx, centre, ring.Radius, V(0.6f), colour, ring.Shove ? 0f : V(0.9f));
        }
        // A mark where a strike will land, its inner ring closing as the strike comes.
        foreach (var mark in fight.Marks)
        {
            if (mark.Landed) continue;
            // The total is floored at 0.01 against dividing by zero; closing goes from 0 when the
            // mark appears to 1 when the strike lands, shrinking the inner ring to a point.
            float closing = 1f - mark.Left / MathF.Max(0.01f, mark.Total);
            var at = mark.At;
            at.Y = ground;
            DrawDisc(fx, at, mark.Radius, new Vector4(0.9f, 0.15f, 0.35f, 0.12f + 0.3f * closing));
            DrawRing(fx, at, mark.Radius, V(0.18f), new Vector4(1f, 0.3f, 0.45f, 0.9f), 0f);
            DrawRing(fx, at, mark.Radius * (1f - closing), V(0.12f), new Vector4(1f, 0.85f, 0.9f, 0.7f), 0f);
        }
        foreach (var crack in fight.Cracks)
            if (!crack.Done) DrawCrack(fx, crack, ground, time);

        // The weak points' glows: nearly dark when broken before the fight is under way, bright
        // while they flash.
        if (!fight.Shattered)
            for (int i = 0; i < fight.WeakPoints.Count; i++)
            {
                float level = fight.Stage is FightStage.Intro or FightStage.Waking && fight.WeakPoints[i].Broken ? 0.05f : fight.Flare;
                // A flashing weak point overrides even the dim broken level, at 1.3.
                if (fight.WeakPoints[i].Flash > 0f) level = 1.3f;
                _scene.ExtraGlows.Add((fight.WeakAt(i), fight.WeakRadius * 1.7f, new Vector4(0.85f, 0.7f, 1f, 0.22f * level)));
            }

        // The gunship's muzzle flash: a glow at each gun while it fires.
        if (run.MuzzleFlash > 0f && run.Ship is { } ship && fight.Stage == FightStage.Intro)
        {
            var (bore, sister) = Muzzles(run, ship);
            _scene.ExtraGlows.Add((bore, V(0.9f), new Vector4(1f, 0.85f, 0.4f, 0.9f)));
            _scene.ExtraGlows.Add((sister, V(0.9f), new Vector4(1f, 0.85f, 0.4f, 0.9f)));
        }
        foreach (var shard in run.Shards) // the hull's own shards burning on the gunship
        {
            // A shard fades out over its last 1.2 seconds of life; past its life the alpha is
            // clamped to 0.
            float life = Math.Min(1f, (shard.Life - shard.Age) / 1.2f);
            fx.Cube(shard.Position, shard.Size * 0.5f, new Vector4(shard.Colour, MathF.Max(0f, life)));
        }
    }

    /// <summary>
    /// The orb: a pulsing core, eight sparks orbiting it, five motes circling the other way, and
    /// its glow.
    /// </summary>
    private void DrawOrb(Rendering.FxRenderer fx, WorldBossFight fight, Vector3 at, float time)
    {
        float pulse = 0.5f + 0.5f * MathF.Sin(time * 7f);
        float core = V(0.45f) * (0.9f + 0.15f * pulse);
        fx.Cube(at, core, new Vector4(1f, 0.95f, 0.75f, 1f));
        for (int i = 0; i < 8; i++)
        {
            float around = time * 2.2f + i * MathF.Tau / 8f;
            float tilt = time * 1.3f + i * 0.9f;
            var offset = new Vector3(MathF.Cos(around) * MathF.Cos(tilt), MathF.Sin(tilt) * 0.8f, MathF.Sin(around) * MathF.Cos(tilt)) * V(0.75f);
            fx.Cube(at + offset, V(0.22f), new Vector4(1f, 0.5f + 0.2f * pulse, 0.12f, 0.95f));
        }
        for (int i = 0; i < 5; i++)
        {
            float around = -time * 3.1f + i * MathF.Tau / 5f;
            var offset = new Vector3(MathF.Cos(around), MathF.Sin(around * 0.7f) * 0.5f, MathF.Sin(around)) * V(1.3f);
            fx.Cube(at + offset, V(0.1f), new Vector4(0.8f, 0.5f, 1f, 0.9f));
        }
        _scene.ExtraGlows.Add((at, V(3.2f) * (0.85f + 0.3f * pulse), new Vector4(1f, 0.6f, 0.2f, 0.75f)));
    }

    /// <summary>
    /// A ring facing the camera, solid at its radius and fading to clear on both sides.
    /// </summary>
    private static void DrawShockRing(Rendering.FxRenderer fx, Rendering.Camera camera, Vector3 centre, float radius, float halfWidth, Vector4 colour)
    {
        var right = camera.Right;
        // The ring's plane is built from the camera's axes, so it always faces the viewer.
        var up = Vector3.Normalize(Vector3.Cross(right, camera.Forward));
        var clear = colour;
        clear.W = 0f;
        for (int i = 0; i < 40; i++)
        {
            float from = i * MathF.Tau / 40f;
            float to = (i + 1) * MathF.Tau / 40f;
            var a = right * MathF.Cos(from) + up * MathF.Sin(from);
            var b = right * MathF.Cos(to) + up * MathF.Sin(to);
            // Each of the 40 segments is two quads, fading from clear at radius ± halfWidth to
            // solid at the radius.
            fx.Quad(centre + a * (radius - halfWidth), centre + b * (radius - halfWidth), centre + b * radius, centre + a * radius, clear, clear, colour, colour);
            fx.Quad(centre + a * radius, centre + b * radius, centre + b * (radius + halfWidth), centre + a * (radius + halfWidth), colour, colour, clear, clear);
        }
    }
}
