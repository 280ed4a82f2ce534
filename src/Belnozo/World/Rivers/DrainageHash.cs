/*
 * Computes a 64-bit FNV-1a digest of a drainage solve by feeding every value into one running
 * state, one byte at a time, low byte first. Of(Drainage) unpacks a finished drainage into the
 * long overload. PerArray calls that overload twelve times, each time keeping one array and
 * passing empty arrays for the rest. The key and lattice are folded in on every call, so per-array
 * digests from different keys also differ. The fold order is fixed, so reordering, adding or
 * removing a field changes every digest.
 */
namespace Belnozo.World.Rivers;

/// <summary>
/// A 64-bit FNV-1a digest over everything a drainage solve produced, so two
/// solves can be compared and a change traced to the arrays it moved.
/// </summary>
public static class DrainageHash
{
    /// <summary>
    /// These are the 64-bit FNV offset basis and FNV prime that the FNV-1a scheme uses.
    /// </summary>
    private const ulong Basis = 0xcbf29ce484222325UL;
    private const ulong Prime = 0x100000001b3UL;

    /// <summary>
    /// Every field the solve produced, in declaration order. A field added
    /// to <see cref="Drainage"/> that is not folded in here is a field whose
    /// change the digest cannot see.
    /// </summary>
    public static ulong Of(DrainageKey key,
                          RiverLattice lattice,
                          short[] h,
                          byte[] mask,
                          short[] depId,
                          ushort[] coastDist,
                          IReadOnlyList<CoursePoint> points,
                          IReadOnlyList<Course> courses,
                          IReadOnlyList<Depression> depressions,
                          IReadOnlyList<SeaBody> seaBodies,
                          IReadOnlyList<LagoonInlet> inlets,
                          IReadOnlyList<int> inletNodes,
                          IReadOnlyList<Sill> sills,
                          IReadOnlyList<bool> saltWaterReach)
    {
        // The state starts at the basis and is threaded by ref through every helper, so each
        // value's bytes depend on all the bytes before it.
        var hash = Basis;

        Int(ref hash, key.Seed);
        // The cast from ulong to long keeps the bit pattern, so Long folds the fingerprint's exact
        // eight bytes.
        Long(ref hash, (long)key.RingFingerprint);
        Int(ref hash, (int)key.Landform);
        Int(ref hash, key.NetworkVersion);

        Int(ref hash, lattice.HalfExtent);
        Int(ref hash, lattice.Spacing);
        Int(ref hash, lattice.Side);
        Int(ref hash, lattice.Clamped ? 1 : 0);

        // Each collection's length is folded before its elements, so the boundary between
        // collections is part of the digest. Without it, a value moving from the end of one array
        // to the start of the next could leave the byte stream unchanged.
        Int(ref hash, h.Length);
        // Each short is widened to int and folded as four bytes with its sign extended, so -1
        // feeds FF FF FF FF.
        foreach (var v in h) Int(ref hash, v);
        Int(ref hash, mask.Length);
        // Mask entries are folded as a single byte each, with no widening.
        foreach (var v in mask) Byte(ref hash, v);
        Int(ref hash, depId.Length);
        foreach (var v in depId) Int(ref hash, v);
        Int(ref hash, coastDist.Length);
        // Each ushort is zero-extended to int, so 65535 feeds FF FF 00 00.
        foreach (var v in coastDist) Int(ref hash, v);

        Int(ref hash, points.Count);
        foreach (var p in points)
        {
            // Floats are hashed by their bit pattern, so 0.0 and -0.0 give different digests.
            Float(ref hash, p.X);
            Float(ref hash, p.Z);
            Int(ref hash, p.Node);
            Float(ref hash, p.Q);
            // Enum values and bools are folded as four-byte ints, so each one costs the same as an
            // int field.
            Int(ref hash, (int)p.Flags);
        }

        Int(ref hash, courses.Count);
        foreach (var c in courses)
        {
            Int(ref hash, c.Id);
            Int(ref hash, (int)c.Root);
            Int(ref hash, c.RootLevel);
            Int(ref hash, c.RootBody);
            Int(ref hash, c.ParentCourse);
            Int(ref hash, c.JunctionNode);
            Int(ref hash, c.First);
            Int(ref hash, c.Count);
            Int(ref hash, c.UpstreamLake);
            Float(ref hash, c.LengthVoxels);
        }

        Int(ref hash, depressions.Count);
        foreach (var d in depressions)
        {
            Int(ref hash, d.Id);
            Int(ref hash, (int)d.Kind);
            Int(ref hash, d.PourNode);
            Int(ref hash, d.PourReceiver);
            Int(ref hash, d.Floor);
            Int(ref hash, d.Spill);
            Int(ref hash, d.Level);
            Int(ref hash, d.SillFirst);
            Int(ref hash, d.SillCount);
            Int(ref hash, d.NodeCount);
            Int(ref hash, d.WetNodes);
            Int(ref hash, d.Crossed ? 1 : 0);
            Int(ref hash, d.SeaBody);
            Int(ref hash, d.Inlet);
        }

        Int(ref hash, seaBodies.Count);
        foreach (var b in seaBodies)
        {
            Int(ref hash, b.Id);
            Int(ref hash, (int)b.Kind);
            Int(ref hash, b.NodeCount);
            Int(ref hash, b.LowestNode);
            Int(ref hash, b.PourNode);
            Int(ref hash, b.TouchesBorder ? 1 : 0);
            Int(ref hash, b.Inlet);
            Int(ref hash, b.Fed ? 1 : 0);
        }

        Int(ref hash, inlets.Count);
        foreach (var i in inlets)
        {
            Int(ref hash, i.Id);
            Int(ref hash, i.SeaBody);
            Int(ref hash, i.First);
            Int(ref hash, i.Count);
            Float(ref hash, i.LengthVoxels);
            Float(ref hash, i.StraightVoxels);
        }

        Int(ref hash, inletNodes.Count);
        foreach (var n in inletNodes) Int(ref hash, n);

        Int(ref hash, sills.Count);
        foreach (var s in sills)
        {
            Int(ref hash, s.RimNode);
            Int(ref hash, s.RimReceiver);
            Int(ref hash, s.Crossing);
            Int(ref hash, s.CarriesRiver ? 1 : 0);
        }

        Int(ref hash, saltWaterReach.Count);
        foreach (var b in saltWaterReach) Int(ref hash, b ? 1 : 0);

        return hash;
    }

    /// <summary>Hash a finished drainage.</summary>
    public static ulong Of(Drainage drainage) => Of(
        drainage.Key, drainage.Lattice, drainage.H, drainage.Mask,
        drainage.DepId, drainage.CoastDist, drainage.Points, drainage.Courses,
        drainage.Depressions, drainage.SeaBodies, drainage.Inlets,
        drainage.InletNodes, drainage.Sills, drainage.SaltWaterReach);

    /// <summary>
    /// One digest per array, each taken with every other array emptied, so a
    /// change can be shown as <i>“H moved, the masks did not”</i> rather than
    /// <i>“something moved”</i>.
    /// </summary>
    public static (string Name, ulong Hash)[] PerArray(Drainage d)
    {
        // The except index picks the single collection to keep. Every other collection is folded
        // only as its zero length, which is four zero bytes.
        static ulong Zero(Drainage d, int except)
        {
            return Of(
                d.Key, d.Lattice,
                except == 0 ? d.H : Array.Empty<short>(),
                except == 1 ? d.Mask : Array.Empty<byte>(),
                except == 2 ? d.DepId : Array.Empty<short>(),
                except == 3 ? d.CoastDist : Array.Empty<ushort>(),
                except == 4 ? d.Points : Array.Empty<CoursePoint>(),
                except == 5 ? d.Courses : Array.Empty<Course>(),
                except == 6 ? d.Depressions : Array.Empty<Depression>(),
                except == 7 ? d.SeaBodies : Array.Empty<SeaBody>(),
                except == 8 ? d.Inlets : Array.Empty<LagoonInlet>(),
                except == 9 ? d.InletNodes : Array.Empty<int>(),
                except == 10 ? d.Sills : Array.Empty<Sill>(),
                except == 11 ? d.SaltWaterReach : Array.Empty<bool>());
        }
        // Each name is paired by hand with an except index. The pairs must follow the same 0 to 11
        // order as the conditions in Zero, or a digest will be reported under the wrong name.
        return
        [
            ("H", Zero(d, 0)), ("mask", Zero(d, 1)), ("depId", Zero(d, 2)),
            ("coastDist", Zero(d, 3)), ("points", Zero(d, 4)),
            ("courses", Zero(d, 5)), ("depressions", Zero(d, 6)),
            ("seaBodies", Zero(d, 7)), ("inlets", Zero(d, 8)),
            ("inletNodes", Zero(d, 9)), ("sills", Zero(d, 10)),
            ("saltWaterReach", Zero(d, 11)),
        ];
    }

    private static void Byte(ref ulong hash, byte value)
    {
        // This is one FNV-1a step: the byte is xored into the state, then the state is multiplied
        // by the prime, and only the low 64 bits of the product are kept.
        hash = (hash ^ value) * Prime;
    }

    private static void Int(ref ulong hash, int value)
    {
        // The loop shifts by 0, 8, 16 and 24 bits, so 0x01020304 feeds the bytes 04, 03, 02, 01 in
        // that order.
        for (var i = 0; i < 32; i += 8) Byte(ref hash, (byte)(value >> i));
    }

    private static void Long(ref ulong hash, long value)
    {
        // Works the same way over eight bytes, low byte first.
        for (var i = 0; i < 64; i += 8) Byte(ref hash, (byte)(value >> i));
    }

    private static void Float(ref ulong hash, float value)
    {
        // Routing the float through its raw int bits means two NaNs with different payloads
        // produce different digests.
        Int(ref hash, BitConverter.SingleToInt32Bits(value));
    }
}
