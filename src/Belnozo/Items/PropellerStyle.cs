namespace Belnozo.Items;

/// <summary>How a machine's propeller is drawn. Only the plain propeller exists so far.</summary>
public enum PropellerStyle
{
    Plain,
}
