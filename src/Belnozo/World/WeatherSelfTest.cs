using System.Numerics;
using Belnozo.Entities;

namespace Belnozo.World
{
    /// <summary>
    /// Deterministic weather conduct proof.
    /// </summary>
    public static partial class WeatherSelfTest
    {
        /// <summary>
        /// Fixed tuning constants keep every self-test run replaying the same transitions.
        /// </summary>
        private const float FadeSeconds = 0.15f;
        private const float OutdoorsMayClaim = 0.5f;
        private const int DiscIndexSpan = 37;

        /// <summary>
        /// Held across runs so a later walk can be compared against it.
        /// </summary>
        private static Walked _shipped;

        internal static string WalkOnly;

        /// <summary>
        /// The --weatherwalk tool: the shipped walk over one POI site's own buildings, its figures
        /// printed. Exit code 2 when no site of that id was walked, 1 when the rain's shelter
        /// breaks a rule the walk pins, else 0.
        /// </summary>
        public static int WalkOne(string poi)
        {
            // The walk is held across runs, so it is taken again for this site alone and let go
            // afterwards.
            WalkOnly = poi;
            _shipped = null;
            try
            {
                Walked walk = ShippedWalk();
                Console.WriteLine($"Weather walk of {poi}: {walk.Sites} sites, {walk.Buildings} buildings, {walk.Rooms} dungeon rooms, {walk.Cells} standable cells ({walk.Roofed} roofed), {walk.Steps} strides, {walk.Jumps} jumps");
                Console.WriteLine($"  worst level move {walk.WorstFlat:0.000} ({walk.FlatAt}); onto a block {walk.WorstStep:0.000} ({walk.StepAt}); on a rise {walk.WorstUp:0.000} ({walk.UpAt}); through a gate {walk.WorstGate:0.000} ({walk.GateAt})");
                Console.WriteLine($"  loudest open cell {walk.LoudestOpenCell:0.000} ({walk.OpenCellAt}); jumped into {walk.LoudestJumpedInto:0.000} ({walk.JumpedIntoAt}); rising into rain {walk.WorstRiseIntoRain:0.000} ({walk.RiseIntoRainAt})");
                Console.WriteLine($"  quietest room cell {walk.LoudestRoomCell:0.000} ({walk.RoomCellAt}); unheard rain {walk.WorstUnheard:0.000} ({walk.UnheardAt}) over {walk.Owing} cells owing");
                if (walk.Sites == 0)
                {
                    Console.WriteLine($"No site of {poi} was walked.");
                    return 2;
                }
                bool broken = walk.WorstUnheard > 0.0001f || walk.LoudestJumpedInto > OutdoorsMayClaim
                    || walk.WorstRiseIntoRain > 0.1f || (walk.Rooms > 0 && walk.LoudestRoomCell < 1f);
                return broken ? 1 : 0;
            }
            finally
            {
                WalkOnly = null;
                _shipped = null;
            }
        }
    }
}
