namespace Belnozo.Items;

/// <summary>The trades that hire a player for a day's work at their bench.</summary>
public enum JobTrade
{
    Carpenter,
    Weaponsmith,
    Armorer,
}
