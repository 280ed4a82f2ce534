/*
 * Two river landform styles: Legacy, the zero default, and Terraced.
 */
namespace Belnozo.World.Rivers;

public enum RiverLandform { Legacy, Terraced }
