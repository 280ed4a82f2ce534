/*
 * Small holder classes carry the state that several self-test checks share, each with a method
 * that runs one step against it. The constructors set nothing, so the caller fills the public
 * fields before calling any method. The forge frame classes start the UI renderer and widgets,
 * then draw a forge screen at the talk size. The dizzy-stars class draws the stars and filters the
 * queued quads. The asset probe puts one blueprint ahead of an earlier resolver. The dungeon light
 * class builds stamped stone chunks on demand and counts the sky-lit cells of a room.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Rendering;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    private sealed class DizzyStarsCheck
    {
        public Belnozo.Rendering.UiRenderer ui;
        public Hud hud;
        public Belnozo.Rendering.Camera camera;
        public Player player;
        public float starCell;
        public Vector2 headAt;
        public Vector2 crownAt;
        public float ring;
        public DizzyStarsCheck()
        {
        }

        internal List<Belnozo.Rendering.UiRenderer.QueuedQuad> QueueStars()
        {
            ui.Begin(TalkWidth, TalkHeight);
            hud.DrawDizzyStars(TalkWidth, TalkHeight, camera, player);
            // Only quads whose U equals the star cell and whose colour channels sum above zero are
            // kept, so other HUD quads and all-black quads drop out.
            return ui.QueuedForChecks().Where(q => q.U == starCell && q.Colour.X + q.Colour.Y + q.Colour.Z > 0)
                .ToList();
        }

        internal bool IsStray(Belnozo.Rendering.UiRenderer.QueuedQuad q)
        {
            // A quad is stray when its bottom edge passes headAt.Y, or when its centre lies
            // farther across from the crown than the ring plus one quad width. For example, with
            // ring 20, width 8 and crown X 100, a centre at 129 is stray (29 > 28) and one at 127
            // is not.
            return q.Y + q.H > headAt.Y || MathF.Abs(q.X + q.W * .5f - crownAt.X) > ring + q.W;
        }
    }

    private sealed class SettlementForgeFrame
    {
        public Belnozo.Rendering.UiRenderer ui;
        public Belnozo.Rendering.Widgets widgets;
        public SettlementForgeScreen forge;
        public SettlementForgeFrame()
        {
        }

        internal void Draw()
        {
            ui.Begin(TalkWidth, TalkHeight);
            // The pointer is given as (-1, -1), a point left of and above the screen's origin.
            widgets.BeginFrame(new Vector2(-1, -1));
            forge.Draw(TalkWidth, TalkHeight);
        }
    }

    private sealed class SettlementForgeNameFrame
    {
        public Belnozo.Rendering.UiRenderer ui;
        public Belnozo.Rendering.Widgets widgets;
        public SettlementForgeScreen forge;
        public Vector2 threeName;
        public SettlementForgeNameFrame()
        {
        }

        internal void Draw()
        {
            ui.Begin(TalkWidth, TalkHeight);
            widgets.BeginFrame(new Vector2(-1, -1));
            forge.Draw(TalkWidth, TalkHeight);
        }

        internal float RowDistance(Written r)
        {
            // Only the vertical gap counts; the row's X plays no part.
            return MathF.Abs(r.Y - threeName.Y);
        }
    }

    private sealed class AssetProbe
    {
        public Belnozo.Items.AssetBlueprint probe;
        public System.Func<string, Belnozo.Items.AssetBlueprint> before;
        public AssetProbe()
        {
        }

        internal Belnozo.Items.AssetBlueprint Resolve(string id)
        {
            // The probe's own Id returns the probe; every other id goes to the earlier resolver.
            return id == probe.Id ? probe : before(id);
        }
    }

    private sealed class DungeonLightCheck
    {
        public Belnozo.Items.DungeonRoomBlueprint room;
        public Dictionary<Belnozo.World.ChunkPos, Belnozo.World.Chunk> roofed;
        public Dictionary<Belnozo.World.ChunkPos, Belnozo.World.Chunk> bare;
        public Belnozo.World.Features.DungeonFeature feature;
        public int y0;
        public int z0;
        public int x0;
        public DungeonLightCheck()
        {
        }

        internal Belnozo.Items.DungeonRoomBlueprint RoomFor(Belnozo.Items.DungeonRoomRef a)
        {
            // Every room reference maps to the one stored room, whatever it names.
            return room;
        }

        internal Belnozo.World.Chunk ChunkAt(int cx, int cy, int cz, bool withRoofs)
        {
            var pos2 = new Belnozo.World.ChunkPos(cx, cy, cz);
            if ((withRoofs ? roofed : bare).TryGetValue(pos2, out var hit) == true) return hit;
            var built = new Belnozo.World.Chunk(pos2);
            // The chunk is filled with stone before stamping, so every cell the feature does not
            // set stays solid.
            System.Array.Fill(built.Raw, Belnozo.World.BlockType.Stone);
            feature.Stamp(built);
            var unroofed = new Belnozo.World.Chunk(pos2);
            built.Raw.CopyTo(unroofed.Raw, 0);
            built.MarkGenerated();
            unroofed.MarkGenerated();
            // Both dictionaries get an entry together, so a later call for either variant at this
            // position is a cache hit.
            roofed[pos2] = built;
            bare[pos2] = unroofed;
            return withRoofs ? built : unroofed;
        }

        internal int CountSkyLit(bool withRoofs, ref PhysicsSelfTest.cna a)
        {
            var bright = new System.Collections.Generic.HashSet<(int, int, int)>();
            for (int cy = PhysicsSelfTest.mwc(y0 - 1); cy <= PhysicsSelfTest.mwc(y0 + a.tall); cy++)
            for (int cz = PhysicsSelfTest.mwc(z0 - 1); cz <= PhysicsSelfTest.mwc(z0 + 24); cz++)
            for (int cx = PhysicsSelfTest.mwc(x0 - 1); cx <= PhysicsSelfTest.mwc(x0 + 24); cx++)
            {
                // The 27 chunks around the current one sit at index dx+1 + (dy+1)*3 + (dz+1)*9.
                // For example, dx 1, dy 0, dz -1 gives 2+3+0 = 5, and the centre is 13.
                var neigh = new Belnozo.World.Chunk?[27];
                for (int dz2 = -1; dz2 <= 1; dz2++)
                for (int dy2 = -1; dy2 <= 1; dy2++)
                for (int dx2 = -1; dx2 <= 1; dx2++)
                    neigh[dx2 + 1 + (dy2 + 1) * 3 + (dz2 + 1) * 9] = ChunkAt(cx + dx2, cy + dy2, cz + dz2, withRoofs);
                var c = neigh[13]!;
                using var light = Belnozo.World.LightField.Solve(neigh!, c.OriginY);
                // Local coordinates run from -1 to 32, one cell into the neighbours. Only cells
                // inside the room's 24 by 24 box are kept, and the set counts a cell seen from two
                // chunks once.
                for (int y = -1; y <= 32; y++)
                for (int z = -1; z <= 32; z++)
                for (int x = -1; x <= 32; x++)
                {
                    int X00 = c.OriginX + x, Yf = c.OriginY + y, Z0 = c.OriginZ + z;
                    if (X00 >= x0 && X00 < x0 + 24 && Yf >= y0 && Yf < y0 + a.tall && Z0 >= z0 && Z0 < z0 + 24
                        && light.Sky(x, y, z) > 0) bright.Add((X00, Yf, Z0));
                }
            }
            return bright.Count;
        }
    }

    private sealed class BuildingForgeFrame
    {
        public Belnozo.Rendering.UiRenderer ui;
        public Belnozo.Rendering.Widgets widgets;
        public BuildingForgeScreen forge;
        public BuildingForgeFrame()
        {
        }

        internal void Draw()
        {
            ui.Begin(TalkWidth, TalkHeight);
            widgets.BeginFrame(new Vector2(-1, -1));
            forge.Draw(TalkWidth, TalkHeight);
        }
    }

}
