using System;
using System.Collections.Generic;
using System.Numerics;
using Belnozo.World;

namespace Belnozo.Entities
{
    /// <summary>A tiny thing that remembers where the boy has been.</summary>
    /// <remarks>
    /// A square of the world is either seen or not, and nothing is in between.
    /// </remarks>
    public sealed class ExplorationKeeper
    {
        /// <summary>The side of a square, in voxels.</summary>
        public const int Grain = 64;

        /// <summary>How far the boy can see, in voxels.</summary>
        public static readonly float Sight = WorldScale.ToVoxels(260f);

        /// <summary>Whether the fog applies at all. When off, every square counts as seen.</summary>
        public bool FogEnabled { get; set; } = true;

        /// <summary>Every square that has been opened up.</summary>
        /// <remarks>
        /// A square's centre is the test, so the sight range is a circle about it.
        /// </remarks>
        readonly HashSet<(int X, int Z)> _seen = new HashSet<(int, int)>();

        /// <summary>The square a position is in.</summary>
        public static (int X, int Z) SquareOf(float x, float z)
        {
            // Floor rather than a cast, so negative positions fall in the square below: x = -1
            // gives square -1, not 0.
            return ((int)MathF.Floor(x / Grain), (int)MathF.Floor(z / Grain));
        }

        /// <summary>Make everything visible inside a radius - the world map.</summary>
        /// <returns>How many squares were newly opened up.</returns>
        /// <remarks>
        /// This ADDS to what is known; it never wipes it.
        /// </remarks>
        public int Reveal(Vector3 position, float radiusVoxels)
        {
            return Sweep(position, radiusVoxels, open: true);
        }

        /// <summary>How many squares inside a radius the boy has NOT been to.</summary>
        public int Unseen(Vector3 position, float radiusVoxels)
        {
            return Sweep(position, radiusVoxels, open: false);
        }

        /// <summary>The squares inside a radius, read one way or the other.</summary>
        /// <remarks>
        /// Only CHANGES are counted - a Set that already holds the square adds
        /// nothing - so Reveal returns the newly opened count and Unseen is a
        /// question with no side effect.
        /// </remarks>
        int Sweep(Vector3 position, float radiusVoxels, bool open)
        {
            int opened = 0;
            // One extra ring beyond the radius covers squares whose centre is inside the circle
            // but whose index sits past radius/Grain; radius 260 gives 5 rings each way.
            int steps = (int)(radiusVoxels / Grain) + 1;

            (int cx, int cz) = SquareOf(position.X, position.Z);
            for (int dz = -steps; dz <= steps; dz++)
            {
                for (int dx = -steps; dx <= steps; dx++)
                {
                    // Test the square's CENTRE, not its corner.
                    float sx = (cx + dx) * Grain + Grain / 2f;
                    float sz = (cz + dz) * Grain + Grain / 2f;
                    float timeX = sx - position.X;
                    float dir = sz - position.Z;
                    // Compared squared to avoid a square root; a centre exactly on the radius
                    // still counts as inside.
                    if (timeX * timeX + dir * dir > radiusVoxels * radiusVoxels)
                        continue;

                    if (open)
                    {
                        // HashSet.Add returns false for a square already held, so only newly
                        // opened squares are counted.
                        if (_seen.Add((cx + dx, cz + dz))) opened++;
                    }
                    else if (!_seen.Contains((cx + dx, cz + dz)))
                    {
                        // Unseen counts without writing, so asking never changes the memory.
                        opened++;
                    }
                }
            }

            return opened;
        }

        /// <summary>Open up every square inside sight of the boy.</summary>
        public void Update(Vector3 position)
        {
            // Same ring count as Sweep, with the fixed sight range in place of a caller's radius.
            int steps = (int)(Sight / Grain) + 1;

            (int cx, int cz) = SquareOf(position.X, position.Z);
            for (int dz = -steps; dz <= steps; dz++)
            {
                for (int dx = -steps; dx <= steps; dx++)
                {
                    float sx = (cx + dx) * Grain + Grain / 2f;
                    float sz = (cz + dz) * Grain + Grain / 2f;
                    float timeX = sx - position.X;
                    float dir = sz - position.Z;
                    // Same centre-in-circle test as Sweep; the count is not needed here, so the
                    // result of Add is dropped.
                    if (timeX * timeX + dir * dir > Sight * Sight) continue;

                    _seen.Add((cx + dx, cz + dz));
                }
            }
        }

        /// <summary>Whether a square has been stood in - honouring FogEnabled, so
        /// with the fog off every square reads as seen.</summary>
        public bool Seen(float x, float z)
        {
            // With the fog off this is true even for squares never walked; use Visited for the raw
            // memory.
            return !FogEnabled || _seen.Contains(SquareOf(x, z));
        }

        /// <summary>Whether a square has been walked, IGNORING the toggle.</summary>
        public bool Visited(float x, float z)
        {
            return _seen.Contains(SquareOf(x, z));
        }

        /// <summary>Write the whole memory out, two ints a square - the save's shape
        /// for it.</summary>
        public void CaptureTo(List<int> into)
        {
            // Pairs come out in the set's own order, which is not stable; readers must not rely on
            // it.
            foreach ((int x, int z) in _seen)
            {
                into.Add(x);
                into.Add(z);
            }
        }

        /// <summary>Reopen a saved memory.</summary>
        /// <remarks>
        /// REPLACES what is held: the memory is cleared before the saved squares
        /// are read back in.
        /// </remarks>
        public void RestoreFrom(IReadOnlyList<int> saved)
        {
            _seen.Clear();
            // An odd trailing int is skipped, so a cut-off list loses at most its last half pair.
            for (int i = 0; i + 1 < saved.Count; i += 2)
                _seen.Add((saved[i], saved[i + 1]));
        }

        /// <summary>A copy of the memory as it stands.</summary>
        public ExplorationKeeper Snapshot()
        {
            // The copy has its own set, so later reveals on either keeper do not reach the other.
            ExplorationKeeper copy = new ExplorationKeeper { FogEnabled = FogEnabled };
            copy._seen.UnionWith(_seen);
            return copy;
        }

        /// <summary>The boy's memory as it stands - 64-voxel squares he has walked.</summary>
        public int Squares => _seen.Count;

        /// <summary>Forget everything.</summary>
        public void Clear()
        {
            _seen.Clear();
        }
    }
}
