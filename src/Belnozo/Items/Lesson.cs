namespace Belnozo.Items;

/// <summary>
/// What a trainer's lesson came to. Learned and Taught are the same answer: the skill was
/// taught and paid for.
/// </summary>
public enum Lesson
{
    Learned,
    Taught = Learned,
    AlreadyKnown,
    ShortOfCoin,
    NotHere,
    FightIsOn,
}
