/*
 * Computes 64-bit FNV-1a digests of a river network. Of walks the network in a fixed order and
 * feeds every field byte by byte through Byte, Int, Long and Float. It starts with the drainage
 * hash and grid side, then takes each array prefixed by its length. PerArray instead gives one
 * digest per array. It packs each element into a single 64-bit value and folds those, so its
 * values never match Of's and leave out the drainage hash and grid side.
 */
using System;

namespace Belnozo.World.Rivers
{
    public static class RiverNetworkHash
    {
        /// <summary>
        /// Standard FNV-1a 64-bit offset basis and prime; every digest starts from Basis.
        /// </summary>
        private const ulong Basis = 14695981039346656037UL;
        private const ulong Prime = 1099511628211UL;

        public static ulong Of(RiverNetwork network)
        {
            ulong hash = Basis;
            // The drainage hash and grid side go in first, so identical arrays over a different
            // drainage or grid still give a different digest.
            Long(ref hash, (long)network.Drainage.Hash);
            Int(ref hash, network.GridSide);

            // Each array's length goes in before its elements. An empty array still changes the
            // hash, and an element moved between neighbouring arrays cannot go unnoticed.
            Int(ref hash, network.Segments.Length);
            foreach (RiverSegment segment in network.Segments)
            {
                Float(ref hash, segment.AX);
                Float(ref hash, segment.AZ);
                Float(ref hash, segment.BX);
                Float(ref hash, segment.BZ);
                Byte(ref hash, segment.Width);
                Byte(ref hash, segment.Depth);
                Int(ref hash, segment.SA);
                Int(ref hash, segment.SB);
                // The ushort cast keeps only the low 16 bits of Flags; Int then feeds them
                // followed by two zero bytes.
                Int(ref hash, (ushort)segment.Flags);
                Int(ref hash, segment.Course);
            }

            Int(ref hash, network.Falls.Length);
            foreach (RiverFall fall in network.Falls)
            {
                Int(ref hash, fall.Course);
                Float(ref hash, fall.X);
                Float(ref hash, fall.Z);
                Int(ref hash, fall.Top);
                Int(ref hash, fall.Bottom);
            }

            Int(ref hash, network.Lakes.Length);
            foreach (LakeWater lake in network.Lakes)
            {
                Int(ref hash, lake.Depression);
                Int(ref hash, lake.Level);
                Int(ref hash, lake.CellX0);
                Int(ref hash, lake.CellZ0);
                Int(ref hash, lake.CellsX);
                Int(ref hash, lake.CellsZ);
                Int(ref hash, lake.BitFirst);
                Int(ref hash, lake.EdgeFirst);
                Int(ref hash, lake.EdgeCount);
                Int(ref hash, lake.WetCells);
            }

            Int(ref hash, network.WetBits.Length);
            foreach (ulong bits in network.WetBits)
            {
                Long(ref hash, (long)bits);
            }

            Int(ref hash, network.ShoreEdges.Length);
            foreach (ShoreEdge edge in network.ShoreEdges)
            {
                Int(ref hash, (int)edge.Packed);
            }

            Int(ref hash, network.BasinRaiseLevel.Length);
            foreach (ushort level in network.BasinRaiseLevel)
            {
                Int(ref hash, level);
            }

            Int(ref hash, network.CellItems.Length);
            foreach (int item in network.CellItems)
            {
                Int(ref hash, item);
            }

            return hash;
        }

        /// <summary>
        /// Returns one named digest per array, which lets a difference between two networks be
        /// narrowed down to a single array; element order within each array still matters through
        /// Fold.
        /// </summary>
        public static (string Name, ulong Hash)[] PerArray(RiverNetwork n)
        {
            return new (string, ulong)[]
            {
                ("segments", Fold(n.Segments.Length, i => Segment(n.Segments[i]))),
                ("falls", Fold(n.Falls.Length, i => Fall(n.Falls[i]))),
                ("lakes", Fold(n.Lakes.Length, i => Lake(n.Lakes[i]))),
                ("wetBits", Fold(n.WetBits.Length, i => n.WetBits[i])),
                ("shoreEdges", Fold(n.ShoreEdges.Length, i => n.ShoreEdges[i].Packed)),
                ("basinRaise", Fold(n.BasinRaiseLevel.Length, i => n.BasinRaiseLevel[i])),
                ("grid", Fold(n.CellItems.Length, i => (ulong)n.CellItems[i])),
            };
        }

        /// <summary>
        /// Starts from Basis and mixes in count, then mixes each value(i) as eight bytes in index
        /// order. With count 0 the result is Basis mixed with four zero bytes.
        /// </summary>
        private static ulong Fold(int count, Func<int, ulong> value)
        {
            ulong hash = Basis;
            Int(ref hash, count);
            for (int i = 0; i < count; i++)
            {
                Long(ref hash, (long)value(i));
            }
            return hash;
        }

        private static ulong Segment(RiverSegment s)
        {
            return (ulong)BitConverter.SingleToInt32Bits(s.AX) * 31ul
                ^ (ulong)BitConverter.SingleToInt32Bits(s.AZ) * 131ul
                ^ (ulong)BitConverter.SingleToInt32Bits(s.BX) * 1031ul
                ^ (ulong)BitConverter.SingleToInt32Bits(s.BZ) * 10007ul
                ^ (ulong)s.Width << 40
                ^ (ulong)s.Depth << 48
                ^ (ulong)(ushort)s.SA << 8
                ^ (ulong)(ushort)s.SB << 24
                ^ (ulong)(ushort)s.Flags << 56
                ^ (uint)s.Course;
        }

        /// <summary>
        /// Uses the same scheme as Segment: the position bit patterns are multiplied by distinct
        /// constants. Top and Bottom are cut to 16 bits and shifted to bits 32 and 48, and Course
        /// is xored into the low 32 bits.
        /// </summary>
        private static ulong Fall(RiverFall f)
        {
            return (ulong)BitConverter.SingleToInt32Bits(f.X) * 31ul
                ^ (ulong)BitConverter.SingleToInt32Bits(f.Z) * 1031ul
                ^ (ulong)(ushort)f.Top << 32
                ^ (ulong)(ushort)f.Bottom << 48
                ^ (uint)f.Course;
        }

        /// <summary>
        /// Each lake field is taken as unsigned 32 bits, multiplied by its own constant and xored
        /// into the result.
        /// </summary>
        private static ulong Lake(LakeWater l)
        {
            return (uint)l.Depression * 31ul
                ^ (uint)l.Level * 131ul
                ^ (uint)l.CellX0 * 1031ul
                ^ (uint)l.CellZ0 * 10007ul
                ^ (uint)l.CellsX * 100003ul
                ^ (uint)l.CellsZ * 1000003ul
                ^ (uint)l.BitFirst * 7ul
                ^ (uint)l.EdgeFirst * 17ul
                ^ (uint)l.EdgeCount * 37ul
                ^ (uint)l.WetCells * 97ul;
        }

        /// <summary>
        /// FNV-1a step: xor the byte in, then multiply by Prime, wrapping modulo 2^64.
        /// </summary>
        private static void Byte(ref ulong hash, byte value)
        {
            hash ^= value;
            hash *= Prime;
        }

        /// <summary>
        /// Feeds the int low byte first, so 0x01020304 goes in as 04, 03, 02, 01.
        /// </summary>
        private static void Int(ref ulong hash, int value)
        {
            for (int shift = 0; shift < 32; shift += 8)
            {
                Byte(ref hash, (byte)(value >> shift));
            }
        }

        /// <summary>
        /// Uses the same low-byte-first order as Int, over eight bytes.
        /// </summary>
        private static void Long(ref ulong hash, long value)
        {
            for (int shift = 0; shift < 64; shift += 8)
            {
                Byte(ref hash, (byte)(value >> shift));
            }
        }

        /// <summary>
        /// Hashes the raw IEEE bit pattern, so 0.0 and -0.0 give different digests and no rounding
        /// is applied.
        /// </summary>
        private static void Float(ref ulong hash, float value)
        {
            Int(ref hash, BitConverter.SingleToInt32Bits(value));
        }
    }
}
