/*
 * Byte codes, one to six, for the group-quest commands a player sends.
 */
namespace Belnozo.Online;

public enum GqCommandKind : byte { Invite = 1, Begin = 2, Cancel = 3,
     Accept = 4, Decline = 5, Leave = 6 }
