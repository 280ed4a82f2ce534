using System;
using System.Collections.Generic;
using Belnozo.Rendering;

namespace Belnozo.Core;

public static partial class TwoHandSelfTest
{
    /// <summary>
    /// Yields each timeline with its label; the timelines are built lazily, one per enumeration
    /// step, against the tuning read once here.
    /// </summary>
    private static IEnumerable<(string, List<CharacterState>)> GuardTimelines(Kit kit, bool walking)
    {
        CombatConfig tuning = CombatTuning.Current;
        // Frames needed for the guard to finish lowering at 60 per second, rounded up, plus 6
        // spare; e.g. 0.25 s gives 15 + 6 = 21 frames.
        int settle = (int)MathF.Ceiling(tuning.GuardLowerSeconds * 60f) + 6;

        yield return ("a guard held a second and let go", Play(kit, walking, (p, f) =>
        {
            if (f == 0) p.HoldBlock(true);
            if (f == 60) p.HoldBlock(false);
        }, 60 + settle));

        // Short holds run 4 frames past settle so the release lands even when let go before the
        // guard is fully up.
        yield return ("a guard tapped (let go 3 frames up)", Play(kit, walking, (p, f) =>
        {
            if (f == 0) p.HoldBlock(true);
            if (f == 3) p.HoldBlock(false);
        }, 3 + settle + 4));

        yield return ("a guard let go 7 frames up", Play(kit, walking, (p, f) =>
        {
            if (f == 0) p.HoldBlock(true);
            if (f == 7) p.HoldBlock(false);
        }, 7 + settle + 4));

        yield return ("a guard that cut a blow, let go 3 frames on", Play(kit, walking, (p, f) =>
        {
            if (f == 0)
            {
                p.AttackPressed();
                p.TryAttack();
            }
            // The guard rises 6 frames into the blow, so it cuts the swing; 30 more frames let the
            // blow play out.
            if (f == 6) p.HoldBlock(true);
            if (f == 9) p.HoldBlock(false);
        }, 9 + settle + 30));

        foreach (int again in new[] { 2, 4 })
        {
            yield return ($"a guard let go and raised again {again} frames on", Play(kit, walking, (p, f) =>
            {
                if (f == 0) p.HoldBlock(true);
                if (f == 60) p.HoldBlock(false);
                // Re-raising 2 or 4 frames after release tests a guard brought back up while still
                // lowering.
                if (f == 60 + again) p.HoldBlock(true);
            }, 60 + again + 30));
        }

        foreach (int after in new[] { 0, 3 })
        {
            yield return ($"a guard let go and a blow pressed {after} frames on", Play(kit, walking, (p, f) =>
            {
                if (f == 0) p.HoldBlock(true);
                if (f == 60) p.HoldBlock(false);
                if (f == 60 + after)
                {
                    p.AttackPressed();
                    p.TryAttack();
                }
            }, 60 + after + 40));
        }
    }
}
