/*
 * Pairs an optional chat line with an optional chat note in one immutable value.
 */
namespace Belnozo.Online;

public readonly record struct ChatEvent(ChatLine? Line, ChatNote? Note);
