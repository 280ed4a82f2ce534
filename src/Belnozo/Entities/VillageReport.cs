using Belnozo.Items;

namespace Belnozo.Entities;

/// <summary>
/// What is known about a village: where it is, whether you have been there, your standing in
/// it, and what is traded and for sale there.
/// </summary>
public sealed record VillageReport(
    string Name,
    int SiteX, int SiteZ,
    bool Visited,
    int Percent,
    Standing Standing,
    bool Mayor,
    IReadOnlyList<string> Trades,
    IReadOnlyList<string> Merchants,
    int HomesForSale,
    // The village's tier (0 when not given) and its mayor's name (may be empty).
    int Tier = 0, string MayorName = "")
{
    /// <summary>A village known only by name: not visited, nothing counted.</summary>
    public static VillageReport Rumour(string name) => new(name, 0, 0, Visited: false, Percent: 0,
        Standing.NotKnown, Mayor: false, Array.Empty<string>(), Array.Empty<string>(), HomesForSale: 0);
}
