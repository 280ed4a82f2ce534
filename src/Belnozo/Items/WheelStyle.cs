namespace Belnozo.Items;

/// <summary>How a machine's wheel is drawn. Only the plain wheel exists so far.</summary>
public enum WheelStyle
{
    Plain,
}
