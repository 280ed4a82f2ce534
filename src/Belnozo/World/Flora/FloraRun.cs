namespace Belnozo.World.Flora;

/// One group's extent in a chunk's instances: the piece and category it
/// holds, whether it replaces the card, and where it starts and how many
/// instances it covers, so a consumer finds its own at Start..Start+Count.
public readonly record struct FloraRun(int Piece, FloraCategory Category, bool ReplacesCard,
                                       int Start, int Count);
