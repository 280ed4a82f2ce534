namespace Belnozo.Core;

/// <summary>
/// The homestead against the real world (the integration run): the works' commits of a road, its spur and a square
/// beside a road remaking exactly the chunk columns whose ground they change, and giving the ground back when taken up.
/// </summary>
internal static partial class HomesteadSelfTest
{
    private static int _integrationSkipped;

    internal static int RunIntegration()
    {
        // Every check runs even when an earlier one fails; the failures are summed into one count.
        int failures = 0
            + IntegrationCheck("A COMMIT REMAKES THE GROUND IT CHANGES: a road painted on a homestead remakes every chunk " +
                               "column whose ground changed, a spur of ten cells far fewer than the whole road, and taking " +
                               "the road up gives the ground back as it stood",
                TestHomesteadWork)
            + IntegrationCheck("A SQUARE ADDED BESIDE A ROAD CHANGES ONLY THE SHOULDER'S BAND: the value diff names every " +
                               "column the road's shoulder shapes differently and nothing outside the band, a square far " +
                               "from any road changes nothing, and adding and giving up the square remake only the band's " +
                               "chunk columns",
                TestHomesteadWorkPreround);
        if (_integrationSkipped > 0)
            Console.WriteLine($"  (BW_HS_ONLY is set: {_integrationSkipped} checks of this section were SKIPPED - a red-proof run, not a clean one)");
        // Reset so a later run of this section starts its count from zero.
        _integrationSkipped = 0;
        return failures;
    }

    /// <summary>An integration check, omissible for a red proof (BW_HS_ONLY=token1|token2 runs ONLY the checks whose
    /// name contains a token, ignoring case); a skipped check is counted, not passed silently.</summary>
    private static int IntegrationCheck(string name, Func<bool> test)
    {
        var only = Environment.GetEnvironmentVariable("BW_HS_ONLY");
        if (!string.IsNullOrEmpty(only) && !only.Split('|').Any(part => name.Contains(part, StringComparison.OrdinalIgnoreCase)))
        {
            _integrationSkipped++;
            return 0;
        }
        return Check(name, test);
    }
}
