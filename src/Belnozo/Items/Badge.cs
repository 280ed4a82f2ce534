using Belnozo.Rendering;

namespace Belnozo.Items;

/// <summary>A badge: its insignia, and what kind of thing can wear it.</summary>
public readonly record struct Badge(Icon Mark, BadgeKind Kind);
