using System;
using System.Globalization;
using Belnozo.Items;

namespace Belnozo.Core;

/// <summary>What the sign on the firstborn village's chest says.</summary>
public static class MayorChestPrompt
{
    public const string Name = "THE MAYOR'S CHEST";

    /// <summary>
    /// A story town reads the same to everyone, and only the mayor sees the amount or the time to
    /// the next levy.
    /// </summary>
    public static string For(MayorSiteView view)
    {
        if (view.StoryTown) return "THIS TOWN KEEPS ITS OWN MAYOR";
        if (!view.IsMayor) return Name;
        return view.ChestNow <= 0
            ? "MAYOR'S CHEST - EMPTY - TAXES IN " + HoursTo(view.NextLevyIn) + " H"
            : "MAYOR'S CHEST - " + MayorTaxes.Money(view.ChestNow) + " COIN  E TO COLLECT";
    }

    /// <summary>Whole hours, rounded up and never reading "0 H".</summary>
    public static string HoursTo(long seconds) =>
        Math.Max(1L, (Math.Max(0L, seconds) + 3599L) / 3600L)
            .ToString(CultureInfo.InvariantCulture);
}
