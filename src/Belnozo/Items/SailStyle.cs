namespace Belnozo.Items;

/// <summary>How a machine's sail is rigged. Only the gaff sail exists so far.</summary>
public enum SailStyle
{
    Gaff,
}
