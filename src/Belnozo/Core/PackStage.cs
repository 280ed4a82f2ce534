namespace Belnozo.Core;

/// <summary>
/// The wolf pack's stages, in the order the fight reaches them. Which stages hide the wreck and
/// which count the wolves down are ranges of this order, so it stays.
/// </summary>
public enum PackStage
{
    None,
    Due,
    Scene,
    Approach,
    Gather,
    Leap,
    Landing,
    BlockLesson,
    AttackLesson,
    Recoil,
    Close,
    Regather,
    Fight,
    Returning,
    Done,

    // The wreck is hidden from the landing through the regather.
    Script = Landing,
    Parted = Regather,
    // The pack's fight above ground ends when the survivors turn back.
    Underground = Returning,
    // The beats that hold the captain, as the pack's run names them.
    Watched = Gather,
    Coming = Leap,
    Attack = Landing,
    Score = Recoil,
    Taught = Close,
}
