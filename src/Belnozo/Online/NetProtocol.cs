/*
 * Holds the protocol constants and helpers both ends share: building and parsing the connect key,
 * checking player names, spotting loopback hosts and compressing JSON payloads with Brotli. Pack
 * and PackFast produce the same format at different compression levels, and Unpack reverses either
 * while capping the decompressed size at NetVectors.MaxBlob.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;

namespace Belnozo.Online;

/// <summary>The protocol's constants and the helpers both ends share: the connect key, the name
/// rule and the packing of JSON payloads.</summary>
public static class NetProtocol
{
    public const int Version = 42;
    public const int DefaultUdpPort = 24642;
    public const int DefaultHttpPort = 8095;
    public const string DefaultHost = "play.game.example";

    public const int TickRate = 30;
    public const int SnapshotRate = 20;
    public const float InterestRadius = 512f;
    public const int NameMax = 16;
    public const int NameMin = 3;

    public const byte ChannelControl = 0;
    public const byte ChannelMotion = 1;
    public const byte ChannelVoice = 2;
    /// <summary>
    /// Channels is the count of the three channel ids above, 0 to 2.
    /// </summary>
    public const byte Channels = 3;

    /// <summary>
    /// The key has four '|'-separated parts: a fixed tag, this build's Version, the caller's
    /// release and the token. TryReadConnectKey reverses it.
    /// </summary>
    public static string ConnectKey(int release, string token) => $"bw|{Version}|{release}|{token}";

    public static bool IsLoopbackHost(string host)
    {
        // Brackets are trimmed so that an IPv6 literal written as [::1] also parses.
        return host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
            || (IPAddress.TryParse(host.Trim('[', ']'), out var ip) && IPAddress.IsLoopback(ip));
    }

    public static bool TryReadConnectKey(string key, out int version, out int release, out string token)
    {
        version = release = 0;
        token = "";
        var parts = key.Split('|');
        // A token containing '|' splits into more than four parts and is rejected. The version is
        // only parsed here and is not compared with Version.
        if (parts.Length != 4 || parts[0] != "bw") return false;
        if (!int.TryParse(parts[1], out version) || !int.TryParse(parts[2], out release)) return false;
        token = parts[3];
        return token.Length > 0;
    }

    /// <summary>Letters, digits, underscore, hyphen; NameMin to NameMax of them.</summary>
    public static string? NameProblem(string name)
    {
        if (name.Length < NameMin) return $"AT LEAST {NameMin} LETTERS";
        if (name.Length > NameMax) return $"AT MOST {NameMax} LETTERS";
        for (int i = 0; i < name.Length; i++)
        {
            char c = name[i];
            // Only ASCII letters pass, so an accented letter fails. Length is checked first, so
            // "ab" reports the minimum before any character is examined.
            bool ok = c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '_' or '-';
            if (!ok) return "LETTERS, NUMBERS, - AND _ ONLY";
        }
        return null;
    }

    public static byte[] Pack(string json)
    {
        var raw = Encoding.UTF8.GetBytes(json);
        using var output = new MemoryStream();
        // The Brotli stream is disposed in its own block before ToArray so that its last bytes are
        // flushed, and leaveOpen keeps the MemoryStream usable after that.
        using (var brotli = new BrotliStream(output, CompressionLevel.Optimal, leaveOpen: true))
            brotli.Write(raw);
        return output.ToArray();
    }

    public static byte[] PackFast(string json)
    {
        var raw = Encoding.UTF8.GetBytes(json);
        using var output = new MemoryStream();
        using (var brotli = new BrotliStream(output, CompressionLevel.Fastest, leaveOpen: true))
            brotli.Write(raw);
        return output.ToArray();
    }

    public static string Unpack(byte[] packed)
    {
        using var input = new MemoryStream(packed);
        using var brotli = new BrotliStream(input, CompressionMode.Decompress);
        using var raw = new MemoryStream();
        var buffer = new byte[81920];
        int read;
        while ((read = brotli.Read(buffer, 0, buffer.Length)) > 0)
        {
            // The size is checked chunk by chunk, so a small payload that expands past MaxBlob
            // throws before the whole of it is held.
            if (raw.Length + read > NetVectors.MaxBlob)
                throw new InvalidDataException(
                    $"A packed payload unpacks to more than {NetVectors.MaxBlob} bytes.");
            raw.Write(buffer, 0, read);
        }
        raw.Position = 0;
        using var reader = new StreamReader(raw, Encoding.UTF8);
        return reader.ReadToEnd();
    }
}
