/*
 * Holds the experience, points and coins one achievement pays, with a ceiling for each kind.
 * Clamped returns a new reward held between zero and those ceilings. SameAs compares all three
 * amounts, and Line turns the reward into printed text.
 */
using System;
using System.Collections.Generic;

namespace Belnozo.Items;

public sealed class AchievementReward
{
    public const int MaxPoints = 2;
    public const int MaxCoins = 100;
    public const int MaxExperience = 20000;

    public int Experience { get; set; }
    public int Points { get; set; }
    public int Coins { get; set; }

    public AchievementReward Copy()
    {
        // A shallow copy is enough because every field is an int, so the caller can change it
        // without touching this one.
        return (AchievementReward)MemberwiseClone();
    }

    public AchievementReward Clamped()
    {
        // Example: Points 5 and Coins -3 come back as Points 2 and Coins 0.
        return new AchievementReward
        {
            Experience = Math.Clamp(Experience, 0, MaxExperience),
            Points = Math.Clamp(Points, 0, MaxPoints),
            Coins = Math.Clamp(Coins, 0, MaxCoins)
        };
    }

    public bool SameAs(AchievementReward other)
    {
        return Experience == other.Experience && Points == other.Points && Coins == other.Coins;
    }

    /// <summary>
    /// The line the book prints for this reward, or "PAYS NOTHING" when it pays nothing.
    /// </summary>
    public string Line()
    {
        var paid = new List<string>();
        if (Experience > 0) paid.Add($"+{Experience} XP");
        if (Points > 0) paid.Add(Points == 1 ? "+1 POINT" : $"+{Points} POINTS");
        if (Coins > 0) paid.Add($"+{Coins} COINS");
        // Example: 300 XP and 1 point print as "+300 XP - +1 POINT".
        return paid.Count == 0 ? "PAYS NOTHING" : string.Join(" - ", paid);
    }
}
