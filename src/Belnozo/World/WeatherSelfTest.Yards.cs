/*
 * Builds small voxel worlds and a sound-loop recorder for the weather self-test. Yard is an air
 * box over layered ground, Buried is a stone block under a grass surface that Put can hollow out,
 * and Flat is a stone plane with optional water and a pillar. Place pairs one of these sources
 * with a floor height, vertical size and XZ bounds. LoopRecorder keeps every loop call in arrival
 * order, so a check can ask which handles were renewed or stopped and which came first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Audio;

namespace Belnozo.World;

public static partial class WeatherSelfTest
{
    private sealed partial record Walked;

    private sealed record Place(string Name, IVoxelSource Ground, int FloorY, int SizeY,
        int MinX, int MaxX, int MinZ, int MaxZ, bool IsRoom);

    private sealed class Yard : IVoxelSource
    {
        /// <summary>
        /// One cell per block of the inclusive box x0..x1, y0..y1, z0..z1, all starting as Air.
        /// </summary>
        private readonly BlockType[] _cells;
        private readonly int _floorY;
        private readonly int _x0, _z0, _y0, _spanX, _spanZ, _spanY;

        public Yard(int floorY, int x0, int x1, int y0, int y1, int z0, int z1)
        {
            _floorY = floorY; _x0 = x0; _y0 = y0; _z0 = z0;
            _spanX = x1 - x0 + 1; _spanY = y1 - y0 + 1; _spanZ = z1 - z0 + 1;
            _cells = new BlockType[_spanX * _spanY * _spanZ];
            Array.Fill(_cells, BlockType.Air);
        }

        /// <summary>
        /// Points outside the box give index -1 and are silently ignored.
        /// </summary>
        public void Put(int wx, int wy, int wz, BlockType block)
        {
            int i = Index(wx, wy, wz);
            if (i >= 0) _cells[i] = block;
        }

        /// <summary>
        /// A stored non-Air cell wins; Air cells and points outside the box fall through to layered
        /// ground, so putting Air cannot dig below the floor. With floorY 5: y 0 is basalt, 1..4
        /// stone, 5 grass, 6 and up or below 0 air.
        /// </summary>
        public BlockType GetBlock(int wx, int wy, int wz)
        {
            int i = Index(wx, wy, wz);
            if (i >= 0 && _cells[i] != BlockType.Air) return _cells[i];
            if (wy < 0 || wy > _floorY) return BlockType.Air;
            if (wy == 0) return BlockType.Basalt;
            return wy == _floorY ? BlockType.GrassPlains : BlockType.Stone;
        }

        public bool IsLoaded(int wx, int wy, int wz) => true;

        /// <summary>
        /// Layout has x varying fastest, then z, then y; with spans 4 (x) and 3 (z), offset (1,2,2)
        /// maps to (2*3+2)*4+1 = 33.
        /// </summary>
        private int Index(int wx, int wy, int wz)
        {
            int x = wx - _x0, y = wy - _y0, z = wz - _z0;
            return x < 0 || x >= _spanX || y < 0 || y >= _spanY || z < 0 || z >= _spanZ
                ? -1 : ((y * _spanZ + z) * _spanX + x);
        }
    }

    private sealed class Buried : IVoxelSource
    {
        private readonly BlockType[] _cells;
        private readonly int _surfaceY;
        private readonly int _x0, _y0, _z0, _spanX, _spanY, _spanZ;

        /// <summary>
        /// Unlike Yard, the box starts as solid stone and every stored cell is returned as is, even
        /// Air, so Put(Air) carves a cavity.
        /// </summary>
        public Buried(int surfaceY, int x0, int x1, int y0, int y1, int z0, int z1)
        {
            _surfaceY = surfaceY; _x0 = x0; _y0 = y0; _z0 = z0;
            _spanX = x1 - x0 + 1; _spanY = y1 - y0 + 1; _spanZ = z1 - z0 + 1;
            _cells = new BlockType[_spanX * _spanY * _spanZ];
            Array.Fill(_cells, BlockType.Stone);
        }

        public void Put(int wx, int wy, int wz, BlockType block)
        {
            int i = Index(wx, wy, wz);
            if (i >= 0) _cells[i] = block;
        }

        /// <summary>
        /// Outside the box: above surfaceY is air, surfaceY is grass, y 0 is basalt, and everything
        /// else, including negative y, is stone.
        /// </summary>
        public BlockType GetBlock(int wx, int wy, int wz)
        {
            int i = Index(wx, wy, wz);
            if (i >= 0) return _cells[i];
            if (wy > _surfaceY) return BlockType.Air;
            if (wy == _surfaceY) return BlockType.GrassPlains;
            return wy == 0 ? BlockType.Basalt : BlockType.Stone;
        }

        public bool IsLoaded(int wx, int wy, int wz) => true;

        private int Index(int wx, int wy, int wz)
        {
            int x = wx - _x0, y = wy - _y0, z = wz - _z0;
            return x < 0 || x >= _spanX || y < 0 || y >= _spanY || z < 0 || z >= _spanZ
                ? -1 : ((y * _spanZ + z) * _spanX + x);
        }
    }

    private sealed class Flat : IVoxelSource
    {
        public const int GroundY = 40;

        /// <summary>0 = open sky. Else water fills the blocks above GroundY up to GroundY + n.</summary>
        public int WaterDepthVoxels;

        /// <summary>A 3×3 stone pillar centred on (PillarX, PillarZ), standing from above GroundY
        /// up to PillarTop while PillarStands is set.</summary>
        public int? PillarX;
        public int? PillarZ;
        public bool PillarStands = true;
        public int PillarTop;

        /// <summary>
        /// The pillar test runs before the ground and water tests, so pillar stone replaces water.
        /// With WaterDepthVoxels 3: y 41..43 is water and 44 is air. A PillarTop of 40 or less
        /// yields no pillar blocks.
        /// </summary>
        public BlockType GetBlock(int wx, int wy, int wz)
        {
            if (wy < 0) return BlockType.Air;
            if (PillarStands && PillarX is int px && PillarZ is int pz
                && Math.Abs(wx - px) <= 1 && Math.Abs(wz - pz) <= 1
                && wy > GroundY && wy <= PillarTop) return BlockType.Stone;
            if (wy <= GroundY) return BlockType.Stone;
            return wy <= GroundY + WaterDepthVoxels ? BlockType.Water : BlockType.Air;
        }

        public bool IsLoaded(int wx, int wy, int wz) => true;
    }

    private sealed partial class LoopRecorder : ILoopSink
    {
        /// <summary>
        /// Stops are stored with Renewal false; StopAllLoops is stored under handle "*".
        /// </summary>
        public readonly List<Call> Calls = new();

        public void Loop(string handle, string name, Vector3 position, float volume, float pitch)
            => Calls.Add(new Call(true, handle, name, position, volume, pitch));

        public void StopLoop(string handle)
            => Calls.Add(new Call(false, handle, "", Vector3.Zero, 0f, 1f));

        public void StopAllLoops()
            => Calls.Add(new Call(false, "*", "", Vector3.Zero, 0f, 1f));

        /// <summary>
        /// True only when exactly one renewal exists for the handle; none or several give false and
        /// a default call.
        /// </summary>
        public bool Renewed(string handle, out Call call)
        {
            List<Call> renewals = Calls.FindAll(c => c.Renewal && c.Handle == handle);
            call = renewals.Count == 1 ? renewals[0] : default;
            return renewals.Count == 1;
        }

        /// <summary>
        /// First stop for the handle or -1; comparing it with FirstRenewal shows whether a stop
        /// came before any renewal.
        /// </summary>
        public int IndexOfStop(string handle) => Calls.FindIndex(c => !c.Renewal && c.Handle == handle);

        public int FirstRenewal => Calls.FindIndex(c => c.Renewal);

        /// <summary>
        /// Renewals print as handle=name@volume to three decimals, stops as "stop " plus the
        /// handle.
        /// </summary>
        public string Describe()
            => Calls.Count == 0
                ? "nothing"
                : string.Join(", ", Calls.Select(c => c.Renewal ? $"{c.Handle}={c.Name}@{c.Volume:0.000}" : "stop " + c.Handle));

        public readonly partial record struct Call(bool Renewal, string Handle, string Name, Vector3 At, float Volume, float Pitch);
    }
}
