using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core
{
    /// <summary>
    /// The words the MAYOR'S DESK says - what the game leaves up after a
    /// keypress, and what its dialog says besides - kept here so the desk is
    /// measured at the same words the player reads, and so nothing in the
    /// screen hardcodes them.
    /// </summary>
    static class MayorDeskWords
    {
        public const string PromptMayor = "MAYOR'S DESK  E";
        public const string PromptOther = "THE MAYOR'S DESK";
        /// <summary>What a keypress by the desk says when the desk stands outside every village.</summary>
        public const string NoVillageHere = "THIS DESK STANDS IN NO VILLAGE";
        /// <summary>The slate's own line, for a desk that cannot be reached.</summary>
        public const string NoOffice = "THE MAYOR'S DESK CANNOT BE REACHED HERE";

        /// <summary>The prompt under the cross-hair, for this site.</summary>
        public static string Prompt(bool storyTown, bool mayor)
        {
            // Outside a story town, the mayor's prompt carries the key to press and anyone else's
            // does not.
            if (!storyTown) return mayor ? PromptMayor : PromptOther;
            // A story town gives the same line whether or not the player is mayor.
            return "THIS TOWN KEEPS ITS OWN MAYOR";
        }

        /// <summary>The slate's own line for an answer The Seat refuses, or null when it only settled the account.</summary>
        public static string Refusal(bool storyTown) => storyTown ? "THIS TOWN KEEPS ITS OWN MAYOR" : null;

        /// <summary>The ladder's rung, as the desk is hearing it now: the one the town holds, and where it can get to.</summary>
        public static string TierTitle(MayorSiteView view) =>
            "VILLAGE TIER " + view.EffectiveTier + " OF " + System.Math.Max(view.EffectiveTier, VillageTiers.Highest);

        /// <summary>What a rung is and what it costs, in the words the desk says them in.</summary>
        public static string TierNote(MayorSiteView view)
        {
            // Zero or less means no next tier; the view's own line, when present, wins over the
            // stock wording.
            if (view.NextTier <= 0) return view.TierLine ?? "ALREADY THE HIGHEST TIER";
            // More than one step means the ladder is climbed in turn; one step means a single
            // advance past the region.
            return view.TierSteps > 1
                ? "EACH TIER IS BOUGHT IN TURN - THE LADDER GOES ON UP TO TIER " + VillageTiers.Highest
                : "ONE-TIME - A VILLAGE CAN BE ADVANCED ONE TIER BEYOND ITS REGION, ONCE";
        }
    }
}
