namespace Belnozo.Core;

using System.Collections.Generic;
using Belnozo.Items;
using Belnozo.Online;

// What one strike of the hammer did, already said in words.
public sealed class Made
{
    public string Line { get; init; } = "";
    public ItemOutcome Outcome { get; init; }
    public ItemDefinition? Item { get; init; }
    public VehicleBlueprint? Machine { get; init; }

    /// <summary>The experience the craft earns.</summary>
    public int Xp { get; init; }

    /// <summary>The materials this craft cost: how many were drawn and how many are left.</summary>
    public List<(ForgeMaterial ForgeSide, int Drawn, int Left)> Spent { get; init; } = new();

    /// <summary>
    /// Stale and refused results both read as not done.
    /// </summary>
    public bool Done => Outcome == ItemOutcome.Done;

    /// <summary>
    /// Carries only the line; Item, Machine and Xp stay at their defaults and Spent is empty.
    /// </summary>
    public static Made No(string line, ItemOutcome outcome = ItemOutcome.Refused) =>
        new() { Outcome = outcome, Line = line };

    /// <summary>Someone else put the same item on the same bench first. Nothing was lost.</summary>
    public static Made Stale => new() { Outcome = ItemOutcome.Stale };
}
