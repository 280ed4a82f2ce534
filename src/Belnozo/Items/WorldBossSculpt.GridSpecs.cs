/*
 * Holds the shared tools for building world-boss sculpts on a fixed voxel grid. A seeded integer
 * hash gives repeatable noise per cell, and the Grid class stores cell materials and owner tags in
 * flat arrays. Head, face and snout records hold the shape settings, and head records work out
 * per-column offsets from them. TintedByLimb turns a blueprint into a copy coloured by limb.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Belnozo.Items;

public static partial class WorldBossSculpt
{
    /// <summary>
    /// Offsets to the six face-sharing neighbours of a cell, one step along each of x, y and s.
    /// </summary>
    static readonly (int x, int y, int s)[] Six = { (1, 0, 0), (-1, 0, 0), (0, 1, 0), (0, -1, 0), (0, 0, 1), (0, 0, -1) };
    public static string BuildLog { get; private set; } = "";

    /*
     * Recolours every cell that belongs to a limb with a colour picked by that limb's
     * index, cycling through a fixed palette; cells outside any limb keep their material.
     */
    public static MobBlueprint TintedByLimb(MobBlueprint print)
    {
        Limbs(print, out var owner, out var groups);
        var colours = new[] { MobMaterial.SkinLight, MobMaterial.SkinDeep, MobMaterial.Hide, MobMaterial.HairGinger,
            MobMaterial.SlimeBody, MobMaterial.Cloth, MobMaterial.Claw, MobMaterial.HairGrey };
        // Limb indices wrap around the eight-colour palette, so limb 9 gets colours[1]. Name, weak
        // points and joints carry over as they are.
        return new MobBlueprint
        {
            Name = print.Name + " (limbs)",
            WeakPoints = print.WeakPoints,
            Joints = print.Joints,
            Cells = print.Cells.Select(c =>
                owner.TryGetValue((c.X, c.Y, c.S), out var limb) ? new MobCellData { X = c.X, Y = c.Y, S = c.S, Material = colours[limb % colours.Length] } : c).ToList(),
        };
    }

    public readonly record struct Limb(MobJointData Joint, int Cells, (int x, int y, int s) Min, (int x, int y, int s) Max);

    /// <summary>
    /// Mixes the seed, then x, y and z in turn by multiply, xor and rotate, and ends with shift-xor
    /// scrambling. The same inputs always give the same hash.
    /// </summary>
    static uint Mix(int x, int y, int z, int seed)
    {
        uint h = unchecked((uint)seed * 0x9E3779B1u);
        h ^= unchecked((uint)x * 0x85EBCA6Bu);
        h = (h << 13 | h >> 19) * 5 + 0xe6546b64u;
        h ^= unchecked((uint)y * 0xC2B2AE35u);
        h = (h << 13 | h >> 19) * 5 + 0xe6546b64u;
        h ^= unchecked((uint)z * 0x27d4eb2fu);
        h = (h << 13 | h >> 19) * 5 + 0xe6546b64u;
        h ^= h >> 16; h *= 0x85EBCA6B;
        h ^= h >> 13; h *= 0xC2B2AE35;
        h ^= h >> 16;
        return h;
    }

    /// <summary>
    /// Keeps the low 24 bits and divides by 2^24, so the result is in [0, 1). Even the largest
    /// value, 16777215, gives less than 1.
    /// </summary>
    static float Unit(int x, int y, int z, int seed) => (Mix(x, y, z, seed) & 0xFFFFFF) / 16777216f;

    sealed class Grid
    {
        /// <summary>
        /// Each byte is the material value plus one, so 0 means an empty cell.
        /// </summary>
        readonly byte[] _cells = new byte[128 * 128 * 64];
        public readonly byte[] Owner = new byte[128 * 128 * 64];
        public bool[] Guard;
        public byte Current;
        public List<int> Group;
        public bool Blocked;

        /// <summary>
        /// Lays cells out with s varying fastest. For example, (1,2,3) gives (128+2)*64+3 = 8323,
        /// and Decode(8323) gives back (1,2,3).
        /// </summary>
        public static int Index(int x, int y, int s) => (x * 128 + y) * 64 + s;
        /// <summary>
        /// The cast to uint sends negative coordinates to large values, so one comparison per axis
        /// rejects both ends.
        /// </summary>
        public static bool In(int x, int y, int s) => (uint)x < 128 && (uint)y < 128 && (uint)s < 64;
        public static (int x, int y, int s) Decode(int i) => (i / (128 * 64), i / 64 % 128, i % 64);
        public bool Has(int x, int y, int s) => In(x, y, s) && _cells[Index(x, y, s)] != 0;
        public MobMaterial At(int x, int y, int s) => (MobMaterial)(_cells[Index(x, y, s)] - 1);

        public void Put(int x, int y, int s, MobMaterial material)
        {
            if (!In(x, y, s)) return;
            int i = Index(x, y, s);
            if (Group != null)
            {
                if (_cells[i] != 0) return;
                // While a group is being recorded, new cells only go into empty slots. Reaching a
                // guarded cell with Current 0 sets Blocked instead of writing.
                if (Guard != null && Guard[i] && Current == 0) { Blocked = true; return; }
                Group.Add(i);
            }
            else if (Guard != null && Guard[i]) return;
            _cells[i] = (byte)((int)material + 1);
            Owner[i] = Current;
        }
        /// <summary>
        /// Changes the material only on cells that are already filled. Owner stays the same.
        /// </summary>
        public void Paint(int x, int y, int s, MobMaterial material) { if (Has(x, y, s)) _cells[Index(x, y, s)] = (byte)((int)material + 1); }
        public void Clear(int x, int y, int s) { if (!In(x, y, s)) return; int i = Index(x, y, s); _cells[i] = 0; Owner[i] = 0; }
        public void ClearAt(int i) { _cells[i] = 0; Owner[i] = 0; }
        public byte[] Bytes => _cells;
    }

    sealed record FaceSpec(
        float MidV, float Open, float Grin, float Tilt,
        float EyeInU, float EyeInV, float EyeOutU, float EyeOutV,
        float EyeThick, bool WhiteEyes, int CrackedEye, int FangBoost, int Salt);

    sealed record SnoutSpec(int Half, int Reach, int Top, int NoseHalf, int Drop);

    sealed partial record HeadSpec(string Name, int X0, int X1, int Y0, int Y1, int S0, int S1, bool Crown,
        float Yaw, float Roll, FaceSpec Face, SnoutSpec Snout)
    {
        public int CentreX => (X0 + X1) / 2;
        public int Half => (X1 - X0) / 2;
        /// <summary>
        /// Moves in proportion to the distance from the centre column. With X0=10, X1=20 and Roll
        /// 0.2, x=20 gives round(5*0.2) = 1.
        /// </summary>
        public int LiftAt(int x) => (int)MathF.Round((x - CentreX) * Roll);
        public int ForwardAt(int x) => (int)MathF.Round((x - CentreX) * Yaw);
        /// <summary>
        /// Clamps x into the head first, so columns outside the head get the edge's forward offset.
        /// </summary>
        public int PlateAt(int x) => S1 + ForwardAt(Math.Clamp(x, X0, X1));
    }
}
