namespace Belnozo.Items;

/// <summary>A person's gender, read for their voice and their cries.</summary>
public enum Gender
{
    Male,
    Female,
}
