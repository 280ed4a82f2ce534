/*
 * Immutable record grouping blocks off, pass flag, coins, reputation and headline.
 */
namespace Belnozo.Items;

public sealed record JobVerdict(int BlocksOff, bool Passed, int Coins, int Reputation, string Headline);
