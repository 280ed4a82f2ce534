namespace Belnozo.Online;

/// <summary>Message ids on the wire.</summary>
public enum Msg : byte
{
    /// <summary>
    /// These ids share one byte space with the ranges in MobMsg (90–109), PoiMsg (160–169) and
    /// RelicMsg (60–63). A new id must stay outside those ranges.
    /// <para>The families that own a band of their own by their constants alone - designs (20-29),
    /// homesteads (40-49), storage (50-59), items (180-189) and fishing (220-229) - have no name
    /// here, and neither have the party's walls (249, 254), which GqMsg names. A second name on
    /// one id is the name the checks use for it.</para>
    /// </summary>
    Welcome = 1,
    Character = 2,
    PlayerAppeared = 3,
    PlayerGone = 4,
    PlayerInfo = 5,
    Snapshot = 6,
    Clock = 7,
    Notice = 8,
    Teleported = 9,
    /// <summary>Graves, 10-19 (<see cref="GraveMsg"/>).</summary>
    GraveLoot = 10,
    GraveResult = 11,
    GraveNews = 12,
    /// <summary>The mayor's words from the host, 31-36 of 30-39 (<see cref="MayorMsg"/>).</summary>
    MayorReply = 31,
    TownBook = 32,
    MayorDesk = 33,
    VillageEditChunk = 34,
    TierBook = 35,
    MayorRules = 36,
    /// <summary>
    /// Ids from 64 upward start just past the relic range, which ends at 63.
    /// </summary>
    Inputs = 64,
    Look = 65,
    Phase = 66,
    Personal = 67,
    /// <summary>Vehicles, 70-77 of 70-79 (<see cref="VehMsg"/>).</summary>
    VehicleAppeared = 70,
    VehicleGone = 71,
    VehicleState = 72,
    VehicleDesign = 73,
    VehicleRequest = 74,
    VehicleAnswer = 75,
    VehicleDesignAsk = 76,
    VehicleRideState = 77,
    /// <summary>Achievements and notes, 80-84 of 80-89 (<see cref="ProgressMsg"/>).</summary>
    AchievementState = 80,
    AchievementUnlocked = 81,
    NotesPending = 82,
    NotesClaim = 83,
    NotesPaid = 84,
    /// <summary>
    /// 110 is the first id past the mob range, which ends at 109.
    /// </summary>
    VoiceFrame = 110,
    VoiceFrom = 111,
    ChatSend = 120,
    ChatLine = 121,
    ChatNote = 122,
    /// <summary>The world boss, 130-139 (<see cref="BossMsg"/>).</summary>
    BossBegin = 130,
    BossReport = 131,
    BossAnswer = 132,
    BossAllyBegin = 133,
    BossFrame = 135,
    BossAllyEnd = 136,
    /// <summary>The game master's panel, 140-147 of 140-149 (<see cref="GmMsg"/>).</summary>
    GmGrant = 140,
    OnlinePlayers = GmGrant,
    GmAsk = 141,
    GmResult = 142,
    GmOptions = 143,
    OnlineOptions = GmOptions,
    GmSend = 144,
    GmStart = 145,
    GmMute = 146,
    GmPlayers = 147,
    GmAnnounce = GmPlayers,
    /// <summary>Combat, 150-156 of 150-159 (<see cref="CombatMsg"/>).</summary>
    CombatVitals = 150,
    CombatWitness = 151,
    CombatHit = CombatWitness,
    CombatSaid = 152,
    CombatShot = 153,
    CombatSpear = 154,
    SpearState = CombatSpear,
    CombatSkills = 155,
    CombatSays = 156,
    CombatCues = CombatSays,
    /// <summary>World edits and doors, 170-176 of 170-179 (<see cref="EditMsg"/>).</summary>
    UseDoor = 170,
    Gather = 171,
    GatherSpot = Gather,
    Unstuck = 172,
    EditResult = 173,
    DoorResult = EditResult,
    EditColumn = 174,
    ColumnEdits = EditColumn,
    EditLive = 175,
    LiveEdits = EditLive,
    NpcDoor = 176,
    /// <summary>Groups and friends, 190-196, then the group quest's asks, 197-199 (<see cref="GroupMsg"/>,
    /// <see cref="GqMsg"/>).</summary>
    GroupCommand = 190,
    GroupRoster = 191,
    GroupPulse = 192,
    GroupInvite = 193,
    Friends = 194,
    FriendList = Friends,
    PlayerList = 195,
    GroupNote = 196,
    GqAsk = 197,
    GqCommand = 198,
    GqOffer = 199,
    /// <summary>Benches, 200-205 of 200-209 (<see cref="BenchMsg"/>).</summary>
    BenchOrder = 200,
    BenchResult = 201,
    BenchAttribute = 202,
    AttributeSpent = 203,
    BenchAttributed = AttributeSpent,
    BenchSleep = 204,
    SpawnAnswer = 205,
    BenchSlept = SpawnAnswer,
    /// <summary>Towns, homes and jobs, 210-219 (<see cref="TownMsg"/>).</summary>
    HomeRequest = 210,
    HomeView = 211,
    TownRequest = 212,
    TownState = 213,
    Board = 214,
    Podium = 215,
    TownResult = 216,
    JobAnswer = 218,
    JobTables = 219,
    /// <summary>The story, 230-237 of 230-239 (<see cref="StoryMsg"/>).</summary>
    SceneEnter = 230,
    SceneBegin = SceneEnter,
    SceneLeave = 231,
    QuestReport = 232,
    ScenePos = 233,
    StoryAnswer = 234,
    QuestState = 235,
    QuestPaid = 236,
    StoryWorld = 237,
    /// <summary>The group quest's party, 238-244 (<see cref="GqMsg"/>).</summary>
    GqInvited = 238,
    GqState = 239,
    GqHostPose = 240,
    GqHostMobs = 241,
    GqHostStrike = 242,
    GqHostBlow = 243,
    GqHostRoster = 244,
    /// <summary>Weather, 245-248 of 245-249 (<see cref="WxMsg"/>).</summary>
    WxState = 245,
    Weather = WxState,
    WxFunnels = 246,
    WeatherFunnels = WxFunnels,
    WxStrike = 247,
    Strike = WxStrike,
    WxEffect = 248,
    WeatherEffect = WxEffect,
    /// <summary>Dungeon portals, 250-253 of 250-255 (<see cref="DungeonMsg"/>).</summary>
    DungeonCommand = 250,
    DungeonOffer = 251,
    DungeonState = 252,
    DungeonEvent = 253,
}

/// <summary>Why the host turned a connection away.</summary>
public enum RefuseReason : byte
{
    /// <summary>
    /// Zero is not a reason, so a zeroed byte never reads as a real refusal.
    /// </summary>
    BadRequest = 1,
    WrongVersion = 2,
    WrongRelease = 3,
    BadToken = 4,
    Banned = 5,
    Full = 6,
    Kicked = 7,
    SignedInElsewhere = 8,
    Restarting = 9,
}

public enum NoticeKind : byte
{
    Info = 0,
    Warning = 1,
    Gamemaker = 2,
    Restarting = 3,
}

/// <summary>
/// Bit flags: one player can be Friend, Grouped and YourGroup at once (value 7).
/// </summary>
[Flags]
public enum PlayerFlags : byte
{
    None = 0,
    Friend = 1,
    Grouped = 2,
    YourGroup = 4,
    Self = 8,
}

/// <summary>
/// Bit flags. All seven bits in use add up to 127, which leaves only the top bit of the byte free.
/// </summary>
[Flags]
public enum PoseFlags : byte
{
    None = 0,
    Dead = 1,
    Stowed = 2,
    Phased = 4,
    Fighting = 8,
    Riding = 16,
    Underground = 32,
    Spinning = 64,
}

/// <summary>
/// This enum is int-backed, unlike the wire enums around it.
/// </summary>
public enum IdentityState
{
    Missing = 0,
    Ready = 1,
    Unreadable = 2,
}

public enum SpawnKind : byte
{
    Bed = 0,
    Wren = 1,
    Wagon = 2,
}
