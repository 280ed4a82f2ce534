/*
 * Two claim modes: Single, the zero default, and Online.
 */
namespace Belnozo.World.Homesteads;


public enum ClaimMode { Single, Online }
