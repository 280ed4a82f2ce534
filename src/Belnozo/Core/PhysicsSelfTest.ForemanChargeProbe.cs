using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// <summary>
    /// The foreman's charge throws the player a set distance along and up, with a boom and a cloud of
    /// dust; a stag's charge only shoves, and not as far.
    /// </summary>
    private static bool ForemanChargeProbe()
    {
        var database = new MobDatabase(Paths.Mobs);
        database.Load();
        MobBlueprint? foreman = database.Find("foreman");
        if (foreman is null)
        {
            Console.WriteLine("    there is no foreman design");
            return false;
        }

        (Vector3 thrown, bool boom, int motes) charged = ChargeOutcome(MobKind.FromBlueprint(foreman, null));
        (Vector3 thrown, bool boom, int motes) shoved = ChargeOutcome(MobKind.Stag);
        // Targets are converted with WorldScale, so the check follows the design numbers of 24
        // along and 10 up, whatever the voxel scale.
        float wantAlong = WorldScale.ToVoxels(24f);
        float wantUp = WorldScale.ToVoxels(10f);

        bool thrownRight = MathF.Abs(charged.thrown.X - wantAlong) < 0.5f && MathF.Abs(charged.thrown.Z) < 0.5f
                           && MathF.Abs(charged.thrown.Y - wantUp) < 0.5f;
        // The stag must travel forward but stay under 60% of the foreman's distance, and make no
        // boom, so the two kinds of charge stay distinct.
        bool stagShoved = shoved.thrown.X > 0f && shoved.thrown.X < wantAlong * 0.6f && !shoved.boom;

        Console.WriteLine($"    the foreman's charge: thrown {charged.thrown.X:0.#} along and {charged.thrown.Y:0.#} up (wanted {wantAlong:0.#}, {wantUp:0.#}), boom {charged.boom}, {charged.motes} motes of dust; a stag's: shoved {shoved.thrown.X:0.#} along, boom {shoved.boom}");
        // At least 20 dust motes are required so a charge that gives only a token puff does not
        // pass.
        return thrownRight && charged.boom && charged.motes >= 20 && stagShoved;
    }
}
