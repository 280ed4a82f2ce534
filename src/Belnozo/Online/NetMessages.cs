/*
 * Writers and readers for the player, clock, notice, teleport, story-phase and save messages that
 * have no struct of their own. A writer puts its type byte before the fields, and the reader
 * starts at the first field, so the caller must already have read that byte. Blob readers hand
 * back the bytes exactly as sent after GetBlob's length checks, and any unpacking is left to the
 * caller.
 */
using System.Numerics;
using LiteNetLib.Utils;

namespace Belnozo.Online;

/// <summary>The own-shape payloads. Each writer puts its own type byte first.</summary>
public static class NetMessages
{
    public static void WriteCharacter(NetDataWriter w, byte[] packedSaveJson)
    {
        w.Put((byte)2);
        w.PutBlob(packedSaveJson);
    }

    public static byte[] ReadCharacter(NetDataReader r) => r.GetBlob();

    public static void WritePlayerGone(NetDataWriter w, int netId)
    {
        w.Put((byte)4);
        w.Put(netId);
    }

    public static int ReadPlayerGone(NetDataReader r) => r.GetInt();

    public static void WritePlayerInfo(NetDataWriter w, int netId, int level, string name)
    {
        w.Put((byte)5);
        w.Put(netId);
        w.Put(level);
        w.Put(name);
    }

    public static (int NetId, int Level, string Name) ReadPlayerInfo(NetDataReader r)
        => (r.GetInt(), r.GetInt(), r.GetString());

    public static void WriteClock(NetDataWriter w, float timeOfDay, float dayLengthSeconds)
    {
        w.Put((byte)7);
        w.Put(timeOfDay);
        w.Put(dayLengthSeconds);
    }

    public static (float TimeOfDay, float DayLengthSeconds) ReadClock(NetDataReader r)
        => (r.GetFloat(), r.GetFloat());

    public static void WriteNotice(NetDataWriter w, NoticeKind kind, string text)
    {
        w.Put((byte)8);
        w.Put((byte)kind);
        w.Put(text);
    }

    /// <summary>
    /// The kind is cast straight from the byte, so a value the enum does not name still comes back
    /// as a NoticeKind.
    /// </summary>
    public static (NoticeKind Kind, string Text) ReadNotice(NetDataReader r) => ((NoticeKind)r.GetByte(), r.GetString());

    public static void WriteTeleported(NetDataWriter w, Vector3 feet, float facing)
    {
        w.Put((byte)9);
        w.PutVector(feet);
        // Facing goes as a full float here rather than the two-byte angle that creature poses use.
        w.Put(facing);
    }

    public static (Vector3 Feet, float Facing) ReadTeleported(NetDataReader r)
        => (r.GetVector(), r.GetFloat());

    public static void WritePhase(NetDataWriter w, StoryPhase phase)
    {
        w.Put((byte)66);
        w.Put((byte)phase);
    }

    /// <summary>
    /// As with the notice kind, any byte value is accepted as a StoryPhase.
    /// </summary>
    public static StoryPhase ReadPhase(NetDataReader r) => (StoryPhase)r.GetByte();

    public static void WriteLook(NetDataWriter w, byte[] packedBlueprintJson)
    {
        w.Put((byte)65);
        w.PutBlob(packedBlueprintJson);
    }

    public static byte[] ReadLook(NetDataReader r) => r.GetBlob();

    public static void WritePersonal(NetDataWriter w, byte[] packedSaveJson)
    {
        w.Put((byte)67);
        w.PutBlob(packedSaveJson);
    }

    public static byte[] ReadPersonal(NetDataReader r) => r.GetBlob();
}
