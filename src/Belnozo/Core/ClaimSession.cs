/*
 * Holds, as init-only properties set once in an object initializer, the host, extra wild sources
 * and callbacks a claim run uses; Host and Claim must be given, while the rest may be left unset.
 */
using System;
using System.Collections.Generic;

namespace Belnozo.Core
{
    internal sealed class ClaimSession
    {
        public required IHomesteadHost Host { get; init; }
        public IReadOnlyList<World.Homesteads.IWildSource> Extra { get; init; }
        public required Func<World.Homesteads.SquareKey, World.Homesteads.WildScene, HomesteadOffice.ClaimResult> Claim { get; init; }
        public Func<World.Features.RectI, long, World.Homesteads.WildScene>? BuildScene { get; init; }
        public Func<int, int, TerrainPatch>? SamplePatch { get; init; }
        /// <summary>
        /// When not set, this reports settled on every call.
        /// </summary>
        public Func<bool> Settled { get; init; } = () => true;
        public Func<string> Heard { get; init; }
        public Func<int, int, string> PlaceNear { get; init; } = (_, _) => "";
    }
}
