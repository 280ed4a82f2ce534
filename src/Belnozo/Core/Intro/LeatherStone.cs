/*
 * Holds the fixed text, distances and timings for the leather-and-stone arc. It also has builders
 * that return a fresh dialogue array on every call, with the speaker and home-town names filled in
 * and the town names uppercased with the invariant culture. BalloonLines reuses the smith's script
 * from index 4 onward, and BalloonFov turns a distance into a camera angle. SmithOf and MayorOf
 * match villagers by type id and, where a town is given, by that town's site coordinates.
 */
using System;
using System.Collections.Generic;
using Belnozo.Entities;
using Belnozo.World;

namespace Belnozo.Core.Intro;

// The second arc: go back to the Mayor, be taught to wear leather, go and learn to
// wield stone, find a balloon, and fly home.
//
// This file holds the constants and the pure rules the play loop reads.
public static class LeatherStone
{
    /// <summary>
    /// SmithOf matches a villager's TypeId against this exact string. When no town is passed, any
    /// smith counts; MayorOf instead rejects a null town outright.
    /// </summary>
    public const string SmithType = "blacksmith";

    public const string AskLine = "IS THERE ANYTHING ELSE I SHOULD KNOW?";
    public const string ArmorerLine = "THE MAYOR SAYS YOU CAN SHOW ME HOW TO WEAR LEATHER.";

    /// <summary>
    /// Index into SmithLines: element 3 is the line saying stone can now be wielded, and it is the
    /// first smith line with a player reply.
    /// </summary>
    public const int SmithTaughtLine = 3;

    /// <summary>
    /// Index into SmithLines of the balloon line. BalloonLines slices from a literal 4 rather than
    /// this constant, so the two must change together.
    /// </summary>
    public const int BalloonLine = 4;

    public const float BalloonEyeUpMetres = 2.2f;

    public const float BalloonEyeBackMetres = 3f;
    public const float EnvelopeUpMetres = 5.1f;
    public const float BalloonSearchMetres = 260f;
    public const float BalloonNearMetres = 22f;
    /// <summary>
    /// BalloonFov keeps this half-width in view: it takes 2·atan(14/d) in degrees and clamps the
    /// result to 18–50, with d floored at 1. At 28 m that gives about 53.1°, clamped to 50; at 80 m
    /// about 19.9°; beyond roughly 88 m it holds at 18.
    /// </summary>
    public const float BalloonFrameMetres = 14f;
    public const float SmithNearMetres = 12f;
    public const float HomeArrivalMetres = 120f;

    public const string TravelTitle = "FAST TRAVEL";

    public const string MapAskArmorer = "SEE THE ARMORER";
    public const string MapAskSmith = "SEE THE WEAPONSMITH";
    public const string MapAskHome = "FLY BACK TO THE MAYOR";
    public const string MapAskMayor = "TELL THE MAYOR";

    /// <summary>
    /// Returns a new five-line array on each call; only the last line carries a reply, and the rest
    /// pass an empty one.
    /// </summary>
    public static StoryLine[] AfterTheMapLines(string mayor) => new[]
    {
        new StoryLine(mayor,
            "ONE MORE THING, CAPTAIN. IF YOU'RE GOING TO MAKE A NAME OUT THERE, YOU'LL NEED TO HOLD A HEAVIER SWORD - AND WEAR HEAVIER GEAR.", ""),
        new StoryLine(mayor,
            "GO AND SEE OUR ARMORER ABOUT LEATHER - THE ARMORER WILL SHOW YOU HOW TO PUT IT ON AND TIE IT UP PROPERLY.", ""),
        new StoryLine(mayor,
            "AS FOR THE SWORD... THIS TOWN DOESN'T HAVE A WEAPONSMITH, UNFORTUNATELY. BUT YOU NEED TO LEARN TO WIELD HEAVIER THINGS - STONE, FOR A START.", ""),
        new StoryLine(mayor,
            "SO SEEK OUT THE OTHER TOWNS. NOT EVERY TOWN HAS THE SAME FOLK IN IT - ONE OF THEM MAY HAVE A WEAPONSMITH WHO CAN TEACH YOU.", ""),
        new StoryLine(mayor,
            "THE MORE TOWNS YOU FIND, THE MORE THERE IS TO LEARN. COME BACK AND TELL ME WHEN IT'S DONE.", "I WILL."),
    };

    /// <summary>
    /// Four armorer lines; only the last has the player's reply.
    /// </summary>
    public static StoryLine[] ArmorerLines(string armorer) => new[]
    {
        new StoryLine(armorer, "THE MAYOR AGAIN. WELL - AT LEAST THIS TIME IT DOESN'T COST ME ANY CLOTH.", ""),
        new StoryLine(armorer, "LEATHER GOES ON LIKE A COAT. ARMS IN FIRST, THEN PULL IT DOWN SNUG OVER YOUR SHOULDERS.", ""),
        new StoryLine(armorer, "NOW THE LACES. CROSS THEM UP THE SIDE, PULL EACH ONE TIGHT, AND TIE IT OFF UNDER THE ARM - WHERE A BLADE CAN'T CUT IT.", ""),
        new StoryLine(armorer, "TOO LOOSE AND IT SLIPS WHEN YOU SWING. TOO TIGHT AND YOU CAN'T BREATHE. THERE - NOW YOU CAN WEAR LEATHER AND WOOL.", "THANK YOU."),
    };

    /// <summary>The smith's opening line, naming the player's home town.</summary>
    public static string SmithLine(string home) => "THE MAYOR OF " + home.ToUpperInvariant() + " SENT ME TO LEARN TO WIELD STONE.";

    /// <summary>
    /// Both home-based lines call ToUpperInvariant, so a null home throws. Replies sit at index 3
    /// and index 6, closing the lesson and the balloon offer.
    /// </summary>
    public static StoryLine[] SmithLines(string smith, string home) => new[]
    {
        new StoryLine(smith, home.ToUpperInvariant() + "? NO SMITH IN THAT TOWN, I HEAR. WELL, YOU'VE COME TO THE RIGHT PLACE.", ""),
        new StoryLine(smith, "STONE IS HEAVY. YOU DON'T SWING IT LIKE A STICK - YOU LIFT IT, AND YOU LET IT FALL.", ""),
        new StoryLine(smith, "FEET APART. BOTH HANDS ON THE GRIP. LET THE WEIGHT DO THE WORK, AND DON'T FIGHT IT ON THE WAY BACK UP.", ""),
        new StoryLine(smith, "THAT'S IT. YOU CAN WIELD STONE NOW.", "THANK YOU."),
        new StoryLine(smith, "YOUR MAYOR WILL WANT TO HEAR OF IT. SEE THAT BALLOON?", ""),
        new StoryLine(smith, "EVERY TOWN HAS ONE. ASK THE BALLOONIST FOR PASSAGE AND YOU CAN FLY TO ANY TOWN YOU'VE BEEN TO.", ""),
        new StoryLine(smith, "IT'LL HAVE YOU BACK IN " + home.ToUpperInvariant() + " BEFORE YOUR LEGS KNOW YOU'VE LEFT.", "I'LL TAKE IT."),
    };

    /// <summary>The smith's lines from the balloon on.</summary>
    public static StoryLine[] BalloonLines(string smith, string home) =>
        SmithLines(smith, home)[4..];

    public static readonly float[] BalloonEyeLifts = { 0f, 3f, 7f, 12f };

    /// <summary>The balloon camera's field of view, narrowing with distance so the balloon keeps its framing.</summary>
    public static float BalloonFov(float metres) => Math.Clamp(
        2f * MathF.Atan(BalloonFrameMetres / MathF.Max(metres, 1f)) * 180f / MathF.PI, 18f, 50f);

    /// <summary>
    /// Five hint lines for the travel map; only the fourth names the home town, uppercased.
    /// </summary>
    public static IReadOnlyList<string> TravelLines(string home) =>
    [
        "EVERY TOWN HAS A BALLOON, AND A BALLOONIST TO FLY IT.",
        "YOU CAN FLY TO ANY TOWN YOU HAVE BEEN TO.",
        "TOWNS YOU HAVE NOT VISITED CANNOT BE PICKED.",
        "CLICK " + home.ToUpperInvariant() + " TO FLY BACK TO THE MAYOR -",
        "THIS FLIGHT IS ON THE MAYOR.",
    ];

    /// <summary>
    /// Three lines, with a reply only on the last.
    /// </summary>
    public static StoryLine[] ReturnLines(string mayor) => new[]
    {
        new StoryLine(mayor, "LEATHER ON YOUR BACK AND STONE IN YOUR HAND. YOU'RE STARTING TO LOOK THE PART, CAPTAIN.", ""),
        new StoryLine(mayor, "YOU'RE READY TO BUILD YOUR NAME NOW.", ""),
        new StoryLine(mayor, "SO GO FORTH, AND BUILD YOUR REPUTATION IN THE AREA. EVERY TOWN WILL KNOW YOU BEFORE LONG.", "I WILL."),
    };

    // ---- the pure rules the loop reads. ----

    /// <param name="town">(x, z, name) of the burg the answer was given in - a smith only counts in his own.</param>
    public static bool SmithOf(Villager person, (int X, int Z, string Name)? town = null) =>
        person.TypeId == SmithType && (town is not { } t || (person.Site.X == t.X && person.Site.Z == t.Z));

    /// <summary>The mayor, and only the mayor of the given town.</summary>
    public static bool MayorOf(Villager person, (int X, int Z, string Name)? town) =>
        person.TypeId == "mayor" && town is { } t
        && person.Site.X == t.X && person.Site.Z == t.Z;

    public static readonly string[] DemoLines =
    {
        "YOU CAN EXPLORE ALL LEVEL 1 - 10 AREAS",
        "AND LEVEL UP TO LEVEL 10 FOR THE REST OF THE DEMO.",
    };

    public const string ReturnLine = "I'VE LEARNT TO WEAR LEATHER AND WIELD STONE.";

    public const string DemoWord = "GAME DEMO COMPLETE";

    public const float DemoHoldSeconds = 7f;
}
