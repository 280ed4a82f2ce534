using System;
using System.Collections.Generic;
using System.Numerics;
using Belnozo.Items;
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
    /// <summary>
    /// A real player on flat stone with the kit's weapon in hand, standing or walking, run frame by frame at 60 a
    /// second with <paramref name="script"/> pressing what it presses on each frame: the body's state every frame.
    /// </summary>
    private static List<CharacterState> Play(Kit kit, bool walking, Action<Player, int> script, int frames)
    {
        var player = new Player { Position = new Vector3(0.5f, FlatStone.Top, 0.5f) };
        player.Equipment.Equip(kit.Item);
        // A few frames to stand on the stone before the script begins.
        for (int f = 0; f < 10; f++) player.Update(Stone, Frame60, Vector3.Zero, false, false, false, 0f);
        var states = new List<CharacterState>(frames);
        for (int f = 0; f < frames; f++)
        {
            script(player, f);
            player.Update(Stone, Frame60, walking ? Vector3.UnitX : Vector3.Zero, false, false, false, 0f);
            states.Add(CharacterState.Of(player));
        }
        return states;
    }

    /// <summary>The angle in radians between two matrices' rotations, whatever their scale or place.</summary>
    private static float RotationApart(Matrix4x4 a, Matrix4x4 b)
    {
        Matrix4x4.Decompose(a, out _, out Quaternion qa, out _);
        Matrix4x4.Decompose(b, out _, out Quaternion qb, out _);
        float dot = MathF.Min(1f, MathF.Abs(Quaternion.Dot(Quaternion.Normalize(qa), Quaternion.Normalize(qb))));
        return 2f * MathF.Acos(dot);
    }
    /// <summary>
    /// The style the rig takes the kit's weapon up in when it rides in <paramref name="sheath"/> (null: its own slot):
    /// its rest style reconciled with a body in that state.
    /// </summary>
    private static CharacterRig.HeldStyle HeldStyleOf(Kit kit, SheathSlot? sheath) => CharacterRig.Reconciled(StateOf(kit, sheath: sheath), kit.Style);
}
