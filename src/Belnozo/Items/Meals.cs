namespace Belnozo.Items;

/// <summary>
/// Unknown meals give an empty string.
/// </summary>
public static class Meals
{
    /// <summary>The words a refusal shows to the player.</summary>
    public static string Says(Meal meal) => meal switch
    {
        Meal.StillRaw => "RAW - COOK IT AT AN OVEN FIRST",
        Meal.AlreadyEating => "STILL EATING",
        Meal.AlreadyFull => "ALREADY AT FULL HEALTH",
        _ => "",
    };
}
