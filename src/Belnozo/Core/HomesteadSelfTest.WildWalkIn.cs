using System.Collections.Generic;
using System.Linq;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    /// <summary>The wild test a square is stood against, walking in toward a place: a square
    /// of <see cref="Span"/> at a corner is clear when every piece of the place lies at least
    /// <see cref="Margin"/> off it.</summary>
    private sealed class NearestRun
    {
        public int Span;
        public int Margin;
        public List<SquareBox> rects = null!;

        internal bool Clear(int cornerX, int cornerZ)
        {
            SquareBox square = SquareBox.OfSquare(cornerX, cornerZ, Span);
            return rects.All(r => SquareGeometry.Passes(SquareGeometry.Gap(square, r), Margin));
        }
    }
}
