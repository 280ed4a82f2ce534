/*
 * Byte enum naming three Poi standings: Land, Sky and Island.
 */
namespace Belnozo.World.Features;

public enum PoiStanding : byte { Land, Sky, Island }
