/*
 * Byte codes for world cues, events, offers, NPC door holds, spear phases, dungeon and design
 * asks, and one draft cell.
 */
namespace Belnozo.Online;

public enum CueKind : byte
{
    Sound = 1,
    SoundSelf = 2,
    Text = 3,
    Puff = 4,
    Mark = 5,
    Crack = 6,
    Kick = 7,
    Hurt = 8,
    Dust = 9,
    Smash = 10,
    Muzzle = 11,
    Wail = 12,
    Spikes = 13,
    Daze = 14,
}

public enum EventKind : byte
{
    Announce = 0,
    Card = 1,
    Fight = 2,
    Heads = 3,
    Lever = 4,
}

public enum OfferKind : byte
{
    Popup = 0,
    Standing = 1,
    Gone = 2,
}

public enum NpcDoorOp : byte
{
    Hold = 0,
    Release = 1,
    ReleaseAll = 2,
}

public enum SpearPhase : byte
{
    Flying = 0,
    Planted = 1,
    Gone = 2,
}

public enum DungeonAsk : byte
{
    Enter = 0,
    Use = 1,
    Accept = 2,
    Decline = 3,
    Join = 4,
}

public enum DesignAskKind : byte
{
    Invite = 1,
    Accept = 2,
    Decline = 3,
    Leave = 4,
}

/// <summary>
/// Signed byte offsets limit each coordinate to -128 through 127.
/// </summary>
public struct DraftCell
{
    public sbyte X;
    public sbyte Y;
    public sbyte Z;
    public byte Part;
    public byte Kind;
}
