/*
 * Story codes: answer topics, quest actions, the story phase, and the host's verdicts.
 */
namespace Belnozo.Online;

public enum StoryAnswers : byte
{
    Scene = 1,
    Quest = 2,
}

public enum StoryKind : byte
{
    Start = 1,
    Step = 2,
    Give = 3,
    Finish = 4,
    Abandon = 5,
}

public enum StoryPhase : byte
{
    None = 0,
    BoatIntro = 1,
    Landed = 2,
    Scene = 3,
}

/// <summary>
/// Values come in three groups, 0 to 8, 10 to 14 and 20 to 25; 9 and 15 to 19 are unused.
/// </summary>
public enum StoryVerdict : byte
{
    Accepted = 0,
    Unknown = 1,
    NotStartable = 2,
    OutOfOrder = 3,
    TooFast = 4,
    WrongPlace = 5,
    Repeated = 6,
    NotOn = 7,
    Lacking = 8,
    SceneNotAllowed = 10,
    SceneTooOften = 11,
    SceneTooFar = 12,
    SceneNotNow = 13,
    PositionRefused = 14,
    SceneLeft = 20,
    SceneCorrected = 21,
    SceneEnded = 22,
    SceneEntered = 23,
    SceneChanged = 24,
    Abandoned = 25,
}
