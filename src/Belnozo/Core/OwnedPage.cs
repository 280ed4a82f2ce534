namespace Belnozo.Core;

/// <summary>The pages of the properties screen: homes owned, and land.</summary>
public enum OwnedPage
{
    Homes,
    Land,
}
