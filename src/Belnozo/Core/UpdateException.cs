namespace Belnozo.Core;

/// <summary>An update that stopped for a reason already worded for the player.</summary>
public sealed class UpdateException : Exception
{
    public UpdateException(string message) : base(message)
    {
    }
}
