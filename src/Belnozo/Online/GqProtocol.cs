/*
 * Group-quest wire codes: a player's role, each roster entry's standing, the kind of mob news, and
 * the walls' state.
 */
namespace Belnozo.Online;

public enum GqRole : byte { None = 0, Host = 1, Member = 2 }

public enum GqEntryState : byte { Eligible = 0, Invited = 1, Joined = 2, Declined = 3,
     TooFar = 4, Dead = 5, Elsewhere = 6, Busy = 7, Loading = 8 }

public enum GqMobsKind : byte { Announce = 1, Poses = 2, Gone = 3, Fell = 4 }

public enum GqWallsState : byte { Down = 0, Open = 1, Shut = 2 }
