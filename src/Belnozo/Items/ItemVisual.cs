namespace Belnozo.Items;

/// <summary>An item's colours, as "#RRGGBB".</summary>
public sealed class ItemVisual
{
  /// <summary>
  /// A file that leaves out a colour keeps the default here.
  /// </summary>
  public string Primary { get; set; } = "#B9C2CE";
  public string Secondary { get; set; } = "#4A331F";
  public string Accent { get; set; } = "#C9A227";
}
