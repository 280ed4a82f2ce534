/*
 * Holds the armorer step of the intro. GearRun keeps the state of one run: the town, the armorer
 * villager, whether he has talked and handed over the set, and the timing for teaching levelling.
 * Gear keeps the rules and text. It builds his lines and the levelling lines, and it measures the
 * player's linen, felt and flax through a caller-supplied function that returns how much of a
 * material is held. From those counts it picks what is still to do at the old mill. It also
 * recognises the armorer by his type and by where he lives.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.Items;
using Belnozo.Entities;

namespace Belnozo.Core.Intro;

/// <summary>
/// One run with the armorer, and all it changes: what he has been asked, what he has handed over,
/// and whether he has taught the player to level.
/// </summary>
public sealed class GearRun
{
    /// <summary>
    /// Matched against a villager's site by ArmorerOf on X and Z only; while this is null, no
    /// villager counts as the armorer.
    /// </summary>
    public (int X, int Z, string Id)? Town { get; set; }

    public Villager? Armorer { get; set; }

    public bool Stood { get; set; }

    public GearTalk? Talk { get; set; }

    public bool Handed { get; set; }

    public float Unanswered { get; set; }

    public float? LevelsIn { get; set; }

    public bool LevelsTaught { get; set; }

    public List<string> Told { get; } = new();
}

/// <summary>
/// The armorer at the end of the intro: what he asks the player to fetch from the old mill, what he says,
/// and how far the player has got with it.
/// </summary>
public static class Gear
{
    public const string ArmorerType = "armorer";

    public const string MapAsk = "SEE THE ARMORER";
    public const string OldMillAsk = "THE OLD MILL";

    /// <summary>
    /// Visited compares with &lt;=, so a distance of exactly 40 m already counts as a visit.
    /// </summary>
    public const float VisitedWithinMetres = 40;

    public const string AskLine = "THE MAYOR SAYS YOU CAN HELP ME GET A FULL SET OF GEAR?";
    public const string ReturnLine = "I HAVE YOUR LINEN AND FELT.";

    /// <summary>
    /// These values match positions in ReturnedLines: index 1 is the line where he hands over the
    /// set, and index 2 is the line where he takes the materials.
    /// </summary>
    public const int HandLine = 1, TakeLine = 2;

    /// <summary>
    /// Turns come in plus/minus pairs of growing size, so going through them in order tries both
    /// sides at 0.35 before widening to 0.50 and then 0.65.
    /// </summary>
    public static readonly float[] ShoulderTurns = { 0.35f, -0.35f, 0.50f, -0.50f, 0.65f, -0.65f };
    public static readonly float[] EyeLifts = { 0, 0.35f };

    public const float ShoulderBackMetres = 1.1f;
    public const float SideMetres = 2.6f;

    /// <summary>
    /// LevelsUp is true only below this level: level 1 gives true, and level 2 or higher gives
    /// false.
    /// </summary>
    public const int LevelAfterTheAsking = 2;

    public const float LevelsAfterSeconds = 1.8f;

    public const string LevelsTitle = "LEVEL UP";

    public const ForgeMaterial Felt = ForgeMaterial.FeltBlack;

    /// <summary>
    /// The four pieces of the gambeson set, ordered head to foot.
    /// </summary>
    public static readonly string[] SetIds = { "gambeson_coif", "gambeson_coat", "gambeson_leggings", "gambeson_boots" };

    /// <summary>What is still to be done at the old mill.</summary>
    public enum AtTheMill
    {
        Stretcher,
        Chest,
        Nothing,
    }

    public static bool Visited(float metres) => metres <= VisitedWithinMetres;

    public static StoryLine[] AskedLines(string armorer) => new[]
    {
        new StoryLine(armorer, "OF COURSE THE MAYOR SAID THAT. MY LINEN AND MY FELT, GIVEN AWAY LIKE THEY GROW ON TREES.", ""),
        new StoryLine(armorer, "AND THERE'S NO MORE COMING. IT ALL CAME FROM THE OLD MILL OUT OF TOWN - TILL IT GOT OVERRUN.", "OVERRUN?"),
        new StoryLine(armorer, "NOT A WORD OUT OF THE PLACE SINCE. YOU WANT A FULL SET? GO AND SEE TO THE OLD MILL YOURSELF.", ""),
        new StoryLine(armorer, "ITS FIELDS WILL STILL BE FULL OF FLAX. PULL A HUNDRED AND TWENTY OF IT.", ""),
        new StoryLine(armorer, "THE MILL'S STRETCHER WILL BE IN ONE PIECE - NO BANDIT EVER KNEW WHAT IT WAS FOR. STRETCH THE FLAX THERE.", ""),
        new StoryLine(armorer, "THERE'S A CHEST OF MY FELT IN ITS YARD - FIFTY OF IT. BRING ME THE LINEN AND THE FELT. OFF YOU GO.", "I'LL BE BACK."),
    };

    public static StoryLine[] ReturnedLines(string armorer) => new[]
    {
        new StoryLine(armorer, "YOU ACTUALLY WENT AND GOT IT. YOU'RE THE FIRST SUCKER TO EVER GO GET YOUR OWN MATERIALS.", ""),
        new StoryLine(armorer, "HERE - I MADE IT ALREADY. A FULL SET, LINEN AND FELT, HEAD TO FOOT.", ""),
        new StoryLine(armorer, "AND I WILL TAKE THOSE.", ""),
    };

    public static bool LevelsUp(int level) => level < LevelAfterTheAsking;

    /// <summary>
    /// A count of zero or less gives the general line. Otherwise the count is spelled out with the
    /// singular for exactly one: level 2 with 3 unspent gives "LEVEL 2! YOU HAVE 3 POINTS TO
    /// SPEND.", and with 1 unspent gives "1 POINT".
    /// </summary>
    public static IReadOnlyList<string> LevelsLines(int level, int unspent) =>
    [
        unspent <= 0
            ? $"LEVEL {level}! EVERY LEVEL PAYS YOU POINTS TO SPEND."
            : $"LEVEL {level}! YOU HAVE {unspent} {(unspent == 1 ? "POINT" : "POINTS")} TO SPEND.",
        "PRESS + BESIDE AN ATTRIBUTE TO PUT A POINT IN IT.",
        "HEALTH AND STAMINA KEEP YOU UP - DAMAGE HITS HARDER.",
        "FORGING, HARVESTING, COOKING, FISHING,",
        "FARMING AND SMITHING ALL PAY OFF.",
        "CLICK ONE TO SEE ITS LADDER - WHAT EACH LEVEL OPENS.",
        "NOTHING IS SPENT FOR YOU - PRESS L TO COME BACK.",
    ];

    /// <summary>The highest level any of the pieces demands to be worn - 0 when none does.</summary>
    public static int WearRung(IEnumerable<ItemDefinition> pieces) =>
        pieces.Select((GearUse, int)? (ItemDefinition p) => p != null ? GearTier.Demands(p) : null)
              .Where(d => d is { } x && x.Item1 == GearUse.Wear)
              .Select(d => d!.Value.Item2)
              .DefaultIfEmpty(0)
              .Max();

    /// <summary>
    /// The goals of 120 linen and 50 felt are also written as literals in Progress, FlaxProgress
    /// and WayAtTheMill. A change to either goal has to be made in each of these places.
    /// </summary>
    public static bool HasItAll(Func<ForgeMaterial, int> held) =>
        held(ForgeMaterial.LinenCream) >= 120 && held(ForgeMaterial.FeltBlack) >= 50;

    /// <summary>
    /// Each count is capped at its goal for display, so holding 150 linen shows "LINEN 120 OF 120"
    /// rather than over-reporting.
    /// </summary>
    public static string Progress(Func<ForgeMaterial, int> held) =>
        $"LINEN {Math.Min(held(ForgeMaterial.LinenCream), 120)} OF 120 - FELT {Math.Min(held(ForgeMaterial.FeltBlack), 50)} OF 50";

    /// <summary>
    /// Linen is added to flax because flax that has already been stretched into linen still counts
    /// toward the flax goal. For example, 70 flax plus 50 linen gives 120.
    /// </summary>
    public static int FlaxHeld(Func<ForgeMaterial, int> held) =>
        held(ForgeMaterial.Flax) + held(ForgeMaterial.LinenCream);

    public static string FlaxProgress(int counted) => $"FLAX {Math.Min(counted, 120)} OF 120";

    /// <summary>
    /// The checks run in order. Linen comes first, so the stretcher is reported even when felt is
    /// already held. Example: with 120 linen, 10 felt and the chest unopened, the result is Chest.
    /// Once the chest is opened, the result is Nothing even if the felt has since been spent.
    /// </summary>
    public static AtTheMill WayAtTheMill(Func<ForgeMaterial, int> held, bool chestOpened)
    {
        if (held(ForgeMaterial.LinenCream) < 120)
            return AtTheMill.Stretcher;
        if (held(ForgeMaterial.FeltBlack) >= 50 || chestOpened)
            return AtTheMill.Nothing;
        return AtTheMill.Chest;
    }

    /// <summary>
    /// The armorer must have the armorer type and his Site must equal the run's town on both X and
    /// Z. A null town fails the pattern match, so no villager matches.
    /// </summary>
    public static bool ArmorerOf(Villager person, (int X, int Z, string Id)? town) =>
        person.TypeId == ArmorerType
        && town is { } t
        && person.Site.Item1 == t.X
        && person.Site.Item2 == t.Z;
}
