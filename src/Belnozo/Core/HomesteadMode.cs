namespace Belnozo.Core;

/// <summary>What the homestead screen is open for: claiming a square, or editing one already held.</summary>
public enum HomesteadMode
{
    Claim,
    Edit,
}
