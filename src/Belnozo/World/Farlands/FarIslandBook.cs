using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace Belnozo.World.Farlands
{
    /// <summary>
    /// Records for every island in a sample rectangle, in any order, on any
    /// thread, and always the same records.
    /// </summary>
    public sealed class FarIslandBook
    {
        private readonly FarlandsField _field;
        private readonly ConcurrentDictionary<long, Lazy<IslandRecord>> _cache
            = new ConcurrentDictionary<long, Lazy<IslandRecord>>();
        private readonly (int X, int Z)[] _copies;
        private readonly Func<int, int, bool> _couldHang;
        private readonly Func<int, int, bool> _villageHere;
        private readonly IIslandOccupants _occupants;
        private readonly FarFault _fault;

        public FarIslandBook(FarlandsField field, FarlandsHeight strata,
            (int X, int Z)[] copies, Func<int, int, bool> couldHang = null,
            Func<int, int, bool> villageHere = null, IIslandOccupants occupants = null)
            : this(field, strata, copies, couldHang, villageHere, occupants, FarFault.None) { }

        internal FarIslandBook(FarlandsField field, FarlandsHeight strata,
            (int X, int Z)[] copies, Func<int, int, bool> couldHang,
            Func<int, int, bool> villageHere, IIslandOccupants occupants, FarFault fault)
        {
            _field = field;
            _copies = copies;
            _couldHang = couldHang;
            _villageHere = villageHere;
            _occupants = occupants ?? WildOccupants.Instance;
            _fault = fault;
            Body = new IslandBody(field.Seed, strata, fault);
        }

        public IslandBody Body { get; }
        public FarlandsField Field => _field;

        /// <summary>
        /// The high half carries cellX and the low half cellZ as unsigned, so a negative cellZ
        /// cannot spill into cellX's bits.
        /// </summary>
        private static long Key(int cx, int cz) => ((long)cx << 32) ^ (uint)cz;

        /// <summary>
        /// Floor, not truncated divide.
        /// </summary>
        public static int CellOf(int w) => w >> 10;

        /// <summary>
        /// Where an island's foot actually sits: its cell's corner, an inset,
        /// and a seeded offset within the cell.
        /// </summary>
        public (int X, int Z) Centre(int cellX, int cellZ)
        {
            int sd = Body.FarSeed;
            // The offset runs over 184 columns past a 420 inset, so with a draw in [0, 1) the foot
            // stays between 420 and 603 into its 1024-wide cell.
            int cx = cellX * 1024 + 420 + (int)(Noise.Hash2(cellX, cellZ, sd + 61) * 184f);
            int cz = cellZ * 1024 + 420 + (int)(Noise.Hash2(cellX, cellZ, sd + 62) * 184f);
            return (cx, cz);
        }

        /// <summary>
        /// What is there, whether or not anything is. Memoised: a record's
        /// whole identity is its cell, which the dictionary already carries.
        /// </summary>
        public IslandRecord In(int cellX, int cellZ)
        {
            if ((_fault & FarFault.IslandsOff) != 0) return null;

            var key = Key(cellX, cellZ);
            // The plain lookup comes first so a cached cell costs no closure allocation.
            if (_cache.TryGetValue(key, out var memo)) return memo.Value;
            // The Lazy in ExecutionAndPublication mode makes racing threads share a single Plan,
            // so Decide runs once per cell even when two callers arrive together.
            return _cache.GetOrAdd(key, _ => new Lazy<IslandRecord>(
                () => Plan(cellX, cellZ),
                System.Threading.LazyThreadSafetyMode.ExecutionAndPublication)).Value;
        }

        private IslandRecord Plan(int cellX, int cellZ) => Decide(cellX, cellZ, out _);

        /// <summary>
        /// Every way a cell stays water.
        /// </summary>
        public enum Refusal
        {
            None, Chance, LensIsle, Edge, Border, Copy, Village, Depth, Occupant,
        }

        /// <summary>
        /// Why a cell did not produce a plan; <see cref="Refusal.None"/> when it
        /// did.
        /// </summary>
        public IslandRecord Decide(int cellX, int cellZ, out Refusal why)
        {
            // Each check sets why before it can return, so a null result carries the reason of the
            // check that refused it.
            why = Refusal.Chance;

            // Forced cells may be relocated by their occupant.
            bool forced = _occupants.Forces(cellX, cellZ);
            (int X, int Z) at = forced
                ? (_occupants.CentreOf(cellX, cellZ) ?? Centre(cellX, cellZ))
                : Centre(cellX, cellZ);

            // A forced cell skips the draw, so an occupant can claim a cell that chance would
            // leave empty.
            if (!forced && Noise.Hash2(cellX, cellZ, Body.FarSeed + 60) >= Body.PresentChance(at.X, at.Z))
                return null;

            why = Refusal.LensIsle;
            if (_couldHang != null && _couldHang(cellX, cellZ)) return null;

            why = Refusal.Edge;
            // The island's reach of 330 plus a margin of 40 must stay 64 inside the view's outer
            // edge, measured from the world origin.
            if (Math.Sqrt((double)at.X * at.X + (double)at.Z * at.Z) + 330 + 40 > _field.View.Outer - 64) return null;

            why = Refusal.Border;
            float band = 0;
            bool borders = (_fault & FarFault.IslandNoBorder) == 0;
            // The centre, then eight shelf arms around it.
            for (int i = -1; i < 8 && borders; i++)
            {
                (int X, int Z) c = at;
                if (i >= 0)
                {
                    // Eight arms at eighth turns, each 330 columns out and rounded half up, so
                    // every shelf point must lie in water at least 1440 deep.
                    FarMath.Turn(i / 8f, out float dx, out float dz);
                    c = (at.X + (int)MathF.Floor(dx * 330f + 0.5f),
                         at.Z + (int)MathF.Floor(dz * 330f + 0.5f));
                }

                if (!_field.Locate(c.X, c.Z, out _, out float center)
                    || center < 1440f) return null;

                // Only the centre's own reading becomes the band that later picks frontier or
                // deep.
                if (i < 0) band = center;
            }

            why = Refusal.Copy;
            int separation = 420;
            foreach ((int x, int z) in _copies)
            {
                // The square test spans the 420 separation plus one cell on each axis around every
                // copy.
                if (Math.Abs(at.X - x) <= separation + 1024
                    && Math.Abs(at.Z - z) <= separation + 1024)
                    return null;
            }

            why = Refusal.Village;
            // Forced cells skip the village refusal, as the occupant contract promises.
            if (!forced && _villageHere != null && _villageHere(cellX, cellZ)) return null;

            why = Refusal.Occupant;
            var spec = _occupants.Occupy(Body, cellX, cellZ, at.X, at.Z, band, out var occupant);
            if (spec == null) return null;

            why = Refusal.Depth;
            // The band splits at 2600: frontier islands need less, deep islands need at least that
            // much.
            if (spec.Depth == IslandDepth.Frontier && band >= 2600) return null;
            if (spec.Depth == IslandDepth.Deep && band < 2600) return null;

            int pad = Body.PadHeight(cellX, cellZ, at.X, at.Z, spec.Altitude);
            var record = Body.Build(cellX, cellZ, at.X, at.Z, spec, pad);
            record.Occupant = occupant;
            if (occupant == IslandOccupant.Poi)
                record.Place = _occupants.PlaceOf(cellX, cellZ, at.X, at.Z, band);

            why = Refusal.None;
            return record;
        }

        /// <summary>
        /// The answer at any column, from the island of the column's own cell.
        /// </summary>
        public IslandHit Near(int wx, int wz)
        {
            // The shift floors negative columns, so -1 falls in cell -1, not in cell 0.
            var here = In(wx >> 10, wz >> 10);
            return here == null ? IslandHit.None : here.Body.Sample(here, wx, wz);
        }

        public float Clearance(int wx, int wz) => Near(wx, wz).Clearance;

        /// <summary>
        /// Every island whose cell lies within the given columns. Bounds are columns.
        /// </summary>
        public IEnumerable<IslandRecord> InRect(int minX, int minZ, int maxX, int maxZ)
        {
            // Both bounds are inclusive and turned into cells, so a rectangle inside one cell
            // still visits that cell.
            for (int cz = CellOf(minZ); cz <= CellOf(maxZ); cz++)
            for (int cx = CellOf(minX); cx <= CellOf(maxX); cx++)
            {
                var record = In(cx, cz);
                if (record != null) yield return record;
            }
        }
    }
}
