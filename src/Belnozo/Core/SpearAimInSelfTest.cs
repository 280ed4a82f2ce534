/*
 * Five checks of the spear's aim-in run against real Player, ShootingPose, SceneRenderer,
 * CharacterRig and Camera code, with no world loaded. Holding builds a player by placing a stock
 * weapon in the first reserve slot and equipping it from there. Spend then moves that player's
 * clocks in fixed 1/60 s frames through TickTimers. Check counts a false or throwing check as one
 * failure and carries on. Fail prints a reason and returns false, so a check can end on `condition
 * || Fail(...)`. Run prints a summary and returns the number of failures.
 */
using System;
using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// The spear's aim-in: the player's aim eases in and out rather than snapping, a spear's aim stays
/// drawn while it eases out, a creature's aim ramps on ShootingPose's one ease step, the spear is
/// carried level while aimed or thrown, and the aim camera takes the spear's own shoulder.
/// </summary>
public static class SpearAimInSelfTest
{
    /// <summary>
    /// One frame at 60 frames a second; every timed step here moves in whole frames of this length.
    /// </summary>
    private const float Tick = 1f / 60f;

    public static int Run()
    {
        var failed = 0;
        failed += Check("A1 the aim eases IN: SetAiming on a spear starts AimBlend at 0, climbs it over about 0.2 s (not in one frame) to 1, and a sword in hand draws no aim at all", EasesIn);
        failed += Check("A2 the spear's aim eases OUT: let go, AimShown holds while AimBlend falls and ends once it is down; a bow's aim shows no longer than it is held", EasesOut);
        failed += Check("A3 a creature's aim ramps on ShootingPose.EaseAimIn: half-way at half of AimInSeconds, full at AimInSeconds, and back to 0 in the same time", CreatureRamp);
        failed += Check("A4 the spear is carried LEVEL (SpearAim) while aimed or thrown, on its rest carry otherwise; a bow aimed is BowAim", CarriedLevel);
        failed += Check("A5 the aim camera at the spear's zoom settles its shoulder at SpearAimShoulderMetres; with no override it keeps the stock shoulder", SpearShoulder);
        Console.WriteLine(failed == 0 ? "All spear aim-in checks passed." : $"{failed} spear aim-in check(s) FAILED.");
        return failed;
    }

    private static int Check(string what, Func<bool> check)
    {
        bool passed;
        // A check that throws counts as one failure and the run goes on to the next.
        try { passed = check(); }
        catch (Exception exception)
        {
            Console.WriteLine($"  FAIL  {what} - threw {exception.GetType().Name}: {exception.Message}");
            return 1;
        }
        Console.WriteLine((passed ? "  pass  " : "  FAIL  ") + what);
        return passed ? 0 : 1;
    }

    private static bool Fail(string why)
    {
        Console.WriteLine($"    {why}");
        return false;
    }

    /// <summary>A player holding a fresh stock weapon, equipped from the reserve as the game arms one.</summary>
    private static Player Holding(Archetype archetype)
    {
        var player = new Player { Position = new Vector3(0f, 101f, 0f) };
        var weapon = ItemDefinition.NewWeapon(archetype);
        player.Inventory.Place(Inventory.ReserveIndex(0), weapon);
        player.EquipFromInventory(weapon);
        return player;
    }

    private static void Spend(Player player, float seconds)
    {
        // The 0.0001 slack keeps float drift in t from adding an extra frame. For example, 0.1 s
        // runs six frames, not seven.
        for (var t = 0f; t < seconds - 0.0001f; t += Tick) player.TickTimers(Tick);
    }

    private static bool EasesIn()
    {
        var sword = Holding(Archetype.Sword);
        sword.SetAiming(true);
        // A sword cannot take the aim, so IsAiming must stay false even after SetAiming(true).
        if (sword.IsAiming) return Fail("a sword in hand took the aim");

        var spear = Holding(Archetype.Spear);
        if (spear.AimBlend != 0f || spear.AimShown) return Fail($"an unaimed spear shows its aim (AimBlend {spear.AimBlend:0.00})");
        spear.SetAiming(true);
        if (!spear.IsAiming) return Fail("SetAiming did not take the aim with a spear in hand");
        spear.TickTimers(Tick);
        // After one frame the blend must lie strictly between 0 and 0.5: the ease has begun but
        // has not snapped.
        if (spear.AimBlend <= 0f || spear.AimBlend >= 0.5f) return Fail($"one frame into the aim AimBlend is {spear.AimBlend:0.00}: it should have begun, not arrived");
        // With the first frame already ticked, this brings the total to 0.1 s. The blend must
        // still be short of 1 there, and must reach 1 by 0.22 s.
        Spend(spear, 0.1f - Tick);
        if (spear.AimBlend >= 1f) return Fail($"the aim is fully in after 0.1 s ({spear.AimBlend:0.00}): it snapped");
        Spend(spear, 0.12f);
        return spear.AimBlend >= 1f || Fail($"0.22 s into the aim AimBlend is only {spear.AimBlend:0.00}");
    }

    private static bool EasesOut()
    {
        var spear = Holding(Archetype.Spear);
        spear.SetAiming(true);
        // 0.3 s is past the roughly 0.2 s ease-in, so the ease-out below starts from a full blend.
        Spend(spear, 0.3f);
        spear.SetAiming(false);
        spear.TickTimers(Tick);
        if (spear.IsAiming) return Fail("the aim is still held after it was let go");
        // One frame after release, IsAiming is off but AimShown stays on, with the blend strictly
        // between 0 and 1.
        if (!spear.AimShown || spear.AimBlend <= 0f || spear.AimBlend >= 1f)
            return Fail($"one frame after letting go the spear's aim shows {spear.AimShown} at AimBlend {spear.AimBlend:0.00}: it should ease out");
        // Another 0.3 s must finish the ease-out, turning AimShown off and bringing the blend to
        // 0.
        Spend(spear, 0.3f);
        if (spear.AimShown || spear.AimBlend > 0f) return Fail($"0.3 s after letting go the spear's aim still shows (AimBlend {spear.AimBlend:0.00})");

        var bow = Holding(Archetype.Bow);
        bow.SetAiming(true);
        if (!bow.IsAiming) return Fail("a bow took no aim");
        Spend(bow, 0.3f);
        bow.SetAiming(false);
        bow.TickTimers(Tick);
        // A bow's AimShown must already be off one frame after release; only the spear keeps its
        // aim shown while easing out.
        return !bow.AimShown || Fail("a bow's aim still shows after it was let go: only the spear eases out drawn");
    }

    private static bool CreatureRamp()
    {
        // The step is a tenth of AimInSeconds, so five steps make half the time and ten make all
        // of it. A linear ramp lands on 0.5 and then 1.
        var step = ShootingPose.AimInSeconds / 10f;
        var blend = 0f;
        for (var i = 0; i < 5; i++) blend = ShootingPose.EaseAimIn(blend, true, step);
        if (MathF.Abs(blend - 0.5f) > 0.001f) return Fail($"half-way through AimInSeconds a creature's aim is {blend:0.000}, not 0.5");
        for (var i = 0; i < 5; i++) blend = ShootingPose.EaseAimIn(blend, true, step);
        if (MathF.Abs(blend - 1f) > 0.001f) return Fail($"after AimInSeconds a creature's aim is {blend:0.000}, not 1");
        if (ShootingPose.EaseAimIn(blend, true, step) > 1f) return Fail("the aim climbs past 1");
        for (var i = 0; i < 10; i++) blend = ShootingPose.EaseAimIn(blend, false, step);
        if (blend > 0.001f) return Fail($"AimInSeconds after letting go a creature's aim is {blend:0.000}, not 0");
        return ShootingPose.EaseAimIn(0f, false, step) >= 0f || Fail("the aim falls below 0");
    }

    private static bool CarriedLevel()
    {
        var spear = ItemDefinition.NewWeapon(Archetype.Spear);
        // The rest carry must differ from SpearAim, or the idle check below could not tell the aim
        // carry from the rest carry.
        var rest = CharacterRig.RestStyleFor(spear);
        if (rest == CharacterRig.HeldStyle.SpearAim) return Fail("the spear's rest carry is the aim's");
        // The first flag marks the spear aimed and the last marks it thrown, as the failure
        // messages name them. The middle flag is false in every call here.
        if (SceneRenderer.CarryStyleFor(spear, true, false, false) != CharacterRig.HeldStyle.SpearAim) return Fail("an aimed spear is not carried SpearAim");
        if (SceneRenderer.CarryStyleFor(spear, false, false, true) != CharacterRig.HeldStyle.SpearAim) return Fail("a thrown spear is not carried SpearAim");
        if (SceneRenderer.CarryStyleFor(spear, false, false, false) != rest) return Fail($"an idle spear is carried {SceneRenderer.CarryStyleFor(spear, false, false, false)}, not its rest {rest}");
        var bow = ItemDefinition.NewWeapon(Archetype.Bow);
        return SceneRenderer.CarryStyleFor(bow, true, false, false) == CharacterRig.HeldStyle.BowAim || Fail("an aimed bow is not carried BowAim");
    }

    private static bool SpearShoulder()
    {
        var pivot = new Vector3(0f, 100f, 0f);
        // Each call builds a fresh camera with a fixed yaw, a level pitch and a 16:9 aspect. It
        // follows the pivot with a callback that answers false to every query, then measures the
        // camera's offset along its right vector.
        float Shoulder(float? aimShoulder, float zoom)
        {
            var cam = new Camera { Yaw = 0.4f, Pitch = 0f, AspectRatio = 16f / 9f, AimShoulder = aimShoulder };
            cam.FollowThirdPerson(pivot, _ => false, zoom, 1f);
            // The boom runs along the facing, so what is left across it is the shoulder.
            return Vector3.Dot(cam.Position - pivot, cam.Right);
        }
        var spear = Shoulder(Camera.SpearAimShoulder, Camera.SpearAimZoom);
        // The spear's shoulder is set in metres but measured in voxels, so the expected offset is
        // converted through WorldScale.
        var want = WorldScale.ToVoxels(Camera.SpearAimShoulderMetres);
        if (MathF.Abs(spear - want) > 0.01f) return Fail($"at the spear's zoom the shoulder sits {spear:0.000} voxels out, not {want:0.000}");
        // With no override at a zoom of 1, the shoulder must settle at StockAimShoulder.
        var stock = Shoulder(null, 1f);
        if (MathF.Abs(stock - Camera.StockAimShoulder) > 0.01f) return Fail($"with no override the full aim's shoulder is {stock:0.000}, not the stock {Camera.StockAimShoulder:0.000}");
        // If the spear's shoulder equalled the stock one, the first comparison could not show that
        // the override was used at all.
        return MathF.Abs(Camera.SpearAimShoulder - Camera.StockAimShoulder) > 0.01f || Fail("the spear's aim shoulder is the stock one");
    }
}
