/*
 * Five detail levels, L1 through L5, backed by the values 0 to 4.
 */
namespace Belnozo.World.Lod;

public enum LodLevel { L1, L2, L3, L4, L5 }
