using System.Text.Json;
using LiteNetLib.Utils;

namespace Belnozo.Online;

/// <summary>
/// The homesteaders' side of the conversation, carried over this room's own transport.
/// Strings read off the wire are bounded by <see cref="Text"/>.
/// </summary>
public static class HsMsg
{
    public const Msg Ask       = (Msg)40;
    public const Msg Result    = (Msg)41;
    public const Msg Ledger    = (Msg)42;
    public const Msg Content   = (Msg)43;
    public const Msg PlanIs    = (Msg)44;
    public const Msg PlanAsk   = (Msg)45;
    public const Msg PlanUpload = (Msg)46;
    public const Msg PlanResult = (Msg)47;

    public const byte First = 40;
    public const byte Last  = 49;

    /// <summary>
    /// The longest land identifier this protocol will carry.
    /// </summary>
    public const int MaxId = 40;

    public const int MaxName = 24;
    public const int MaxOwnerName = 40;
    public const int MaxLine = 96;

    /// <summary>A whole object, packed.</summary>
    public const int MaxPacked = 65_536;

    /// <summary>Blocks one object may edit.</summary>
    public const int MaxUpserts = 64;

    /// <summary>Blocks one object may remove.</summary>
    public const int MaxRemoved = 256;

    /// <summary>
    /// How many squares a host may hold at once.</summary>
    public const int MaxSquares = 100;

    /// <summary>
    /// One content chunk on the wire.
    /// </summary>
    public const int ChunkBytes = 8192;

    /// <summary>
    /// A string off the wire as <see cref="NetDataWriter.Put(string)"/> wrote it, with one
    /// extra check: the string may be at most <paramref name="max"/> characters long.
    /// </summary>
    public static string Text(NetDataReader r, int max)
    {
        string s = r.GetString();
        // This check runs after the whole string has been read, so an overlong string is consumed
        // before the exception is thrown.
        if (s.Length > max)
            throw new InvalidDataException($"A string of {s.Length} characters (at most {max}).");
        return s;
    }

    /// <summary>
    /// Covers every byte from 40 to 49, including the codes from 48 to 49 that no message here uses
    /// yet.
    /// </summary>
    public static bool Handles(Msg msg) => (byte)msg is >= First and <= Last;

    /// <summary>
    /// Ask, PlanAsk and PlanUpload are absent from this list because they travel from client to
    /// server.
    /// </summary>
    public static bool ForClient(Msg msg) => msg is Result or Ledger or Content
        or PlanIs or PlanResult;
}
