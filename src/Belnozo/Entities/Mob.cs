using System.Numerics;
using Belnozo.Items;

namespace Belnozo.Entities;

public sealed partial class Mob
{
    public Mob(MobKind kind, Vector3 feet, int tier, Random random, (float Health, float Damage, float Xp)? ringScales = null)
    {
        Kind = kind;
    }

    public MobKind Kind { get; private set; }
}
