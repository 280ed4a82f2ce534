/*
 * Immutable record pairing a LakeBedRefusal reason with Course, X, Z, Read and Water values,
 * compared by value.
 */
namespace Belnozo.World.Rivers;

public readonly record struct LakeBedRefused(int Course, LakeBedRefusal Why, float X, float Z, float Read, int Water);
