/*
 * Adds a private three-member enum, with explicit values 0 to 2, to the partial class.
 */
using Belnozo.Core;
using Stopwatch = System.Diagnostics.Stopwatch;

namespace Belnozo.Core
{
    public static partial class DrawnStruckSelfTest
    {
        private enum RunOutEnd
        {
            /// <summary>
            /// Being zero, this is what default(RunOutEnd) and unassigned fields of this type hold.
            /// </summary>
            HeldIntoTheNext = 0,
            LetGo = 1,
            GuardCut = 2,
        }
    }
}
