namespace Belnozo.Core;

/// <summary>
/// The objective ids an errand's driver switches on, by the errand they belong to. Each is the
/// id <see cref="Quests"/> gives the objective, so a save, the journal and the driver read one name.
/// </summary>
public static class QuestObjectives
{
    // A FULL SET OF GEAR, in the order the quest lists them.
    public const string GearSeeTheArmorer = Quests.SeeTheArmorerId;
    public const string GearVisitTheOldMill = Quests.VisitTheOldMillId;
    public const string GearHarvestTheOldMillsFlax = Quests.HarvestTheOldMillsFlaxId;
    public const string GearGatherLinenAndWool = Quests.GatherClothId;
    public const string GearBringTheCloth = Quests.BringTheClothId;
}
