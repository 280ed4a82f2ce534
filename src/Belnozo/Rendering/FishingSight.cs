using Belnozo.Entities;

namespace Belnozo.Rendering;

/// <summary>
/// What the scene needs to know of the player's fishing to draw it: whether the rod is down
/// because the cast is out, and the catch scene playing, if any.
/// </summary>
public sealed record FishingSight(bool RodHidden, CatchScene? Scene);
