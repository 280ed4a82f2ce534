using System;
using System.Numerics;
using LiteNetLib.Utils;

namespace Belnozo.Online;

/// <summary>Vectors and blobs on the wire: a blob is a length-prefixed byte run, read back only
/// when its length fits both the cap and what is left.</summary>
public static class NetVectors
{
    public const int MaxBlob = 16 * 1024 * 1024;

    public static void PutVector(this NetDataWriter w, Vector3 v)
    {
        w.Put(v.X);
        w.Put(v.Y);
        w.Put(v.Z);
    }

    public static Vector3 GetVector(this NetDataReader r) => new(r.GetFloat(), r.GetFloat(), r.GetFloat());

    /// <summary>A null array is a zero-length blob, not an exception.</summary>
    public static void PutBlob(this NetDataWriter w, byte[]? bytes)
    {
        bytes ??= [];
        // The length prefix is an int written before the bytes. GetBlob reads it back with GetInt.
        w.Put(bytes.Length);
        w.Put(bytes);
    }

    public static byte[] GetBlob(this NetDataReader r, int max = MaxBlob)
    {
        int n = r.GetInt();
        // A negative length, a length over the cap, or a length past the end of the message is
        // rejected before any allocation happens.
        if (n < 0 || n > max || n > r.AvailableBytes)
            throw new System.IO.InvalidDataException(
                $"A blob of {n} bytes (at most {Math.Min(max, r.AvailableBytes)} could be read).");
        var bytes = new byte[n];
        r.GetBytes(bytes, n);
        return bytes;
    }
}
