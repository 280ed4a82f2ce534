namespace Belnozo.Core;

/// <summary>Where a quest stands for a party member who joins it.</summary>
public enum PartyCredit
{
    Begins,
    Current,
    Done,
    NotYet,
    OtherQuest,
}
