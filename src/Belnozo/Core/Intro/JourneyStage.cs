namespace Belnozo.Core.Intro;

/// <summary>
/// The journey's stages, in story order: waiting for her, her talk of the far lands, the errand
/// and the linen, the bed and the night, the morning, the boarding, the jacket in the wagon, the
/// drive, the ambush's fight, and after it. The stages past the drive are compared by value.
/// </summary>
public enum JourneyStage
{
    Waiting,
    Talk,
    Errand,
    Linen,
    Sleep,
    Night,
    Morning,
    Board,
    Jacket,
    Drive,
    Fight,
    Done,

    // Before her talk: her question mark is up and she waits, awake, for the captain.
    Start = Waiting,
    Awake = Waiting,
    // The farm's stretch, from the bed to the boarding; the farm keeps watch over all of it.
    Farm = Sleep,
    Ward = Sleep,
    Bed = Board,
    Watch = Board,
    // The road's stretch, from the jacket in the wagon to the ambush's fight.
    Landed = Jacket,
    Riding = Drive,
    Chase = Drive,
    Ambush = Fight,
    Aboard = Fight,
}
