namespace Belnozo.Core;

/// <summary>
/// The steps a party shares.
///
/// A step is shared when there is a reason to go together to do it. A step you could
/// do anywhere (farming, cooking, cutting wood) is not.
/// </summary>
public static class PartySteps
{
    /// <summary>
    /// Ids not listed are not shared, so a new objective must be added here to be shared.
    /// </summary>
    public static bool Shared(string objectiveId) => objectiveId switch
    {
        "kill_the_pack" or "defeat_the_skeleton" or "report_the_incident"
            or "survive_the_ambush" or "visit_the_old_mill" or "survive_the_raid"
            or "clear_the_bandit_camp" or "defeat_the_gunslinger" => true,
        _ => false,
    };
}
