using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Audio;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Entities;

/// <summary>
/// The windmills that spin.
///
/// This asks the <i>world</i> for the structures near the player, finds the ones with a
/// <see cref="StructureRotor"/> in them, and advances their angle. A structure with no rotor is silently
/// skipped, so nothing in this class is specific to a windmill.
///
/// <para><b>It renders nothing.</b> Each turning structure and its angle is published in
/// <see cref="Drawn"/> for the frame's models pass.</para>
/// </summary>
public sealed class Windmills
{
    private readonly VoxelWorld _world;

    /// <summary>How far from the player, in blocks, mills are looked for.</summary>
    private const int Reach = 220;

    /// <summary>A full turn every 5 seconds.</summary>
    public const float WorkingRadiansPerSecond = MathF.PI * 2f / 5f;

    /// <summary>How quickly the speed follows its goal, per second.</summary>
    private const float Ease = 0.9f;

    /// <summary>Held all frame, so the per-frame search costs no allocation.</summary>
    private readonly List<WorldFeature> _scratch = new();

    /// <summary>The mills within <see cref="Reach"/> of the player. Rebuilt only when the player has moved
    /// 24 blocks, or when the feature field's <c>Version</c> changes.</summary>
    private List<StructureFeature> _near = new();
    /// <summary>
    /// The far-away start makes the first Find always rebuild, whatever the player's position.
    /// </summary>
    private Vector3 _builtAt = new(float.MaxValue, 0f, float.MaxValue);
    /// <summary>
    /// -1 never matches a field version read in Find, so the first update also rebuilds on the
    /// version test.
    /// </summary>
    private int _builtVersion = -1;

    /// <summary>What each mill is doing, keyed on <see cref="Key"/>.</summary>
    private readonly Dictionary<string, (float Angle, float Speed)> _spin = new();

    /// <summary>The turning structures and their angles for this frame's models pass.</summary>
    public IReadOnlyList<(StructureFeature Feature, float Angle)> Drawn => _drawn;
    private readonly List<(StructureFeature Feature, float Angle)> _drawn = new();

    /// <summary>
    /// A fixed seed makes the gaps between creaks repeat from run to run.
    /// </summary>
    private readonly Random _random = new(12657);
    /// <summary>
    /// Seconds until each mill's next creak, keyed like _spin. An entry is kept when the mill
    /// slows, so the countdown resumes where it stopped.
    /// </summary>
    private readonly Dictionary<string, float> _creakIn = new();

    public Windmills(VoxelWorld world) => _world = world;

    /// <summary>Identifies one structure by name, origin and rotation.</summary>
    public static string Key(StructureFeature building) =>
        $"{building.Name}|{building.OriginX}|{building.OriginZ}|{building.Rotation}";

    /// <summary>The rotor of an authored prefab, or null.</summary>
    public static StructureRotor RotorOf(StructureFeature building) =>
        building.Prefab is AuthoredPrefab a ? a.Definition.Rotor : null;

    /// <summary>Where the hub is in the world.</summary>
    public static Vector3 HubOf(StructureFeature building, StructureRotor rotor)
    {
        (float hubX, float hubZ) = building.ToWorldPoint(rotor.HubX, rotor.HubZ);
        // The hub height counts from the block above the ground, matching the top limit in Inside.
        return new Vector3(hubX, building.GroundY + 1 + rotor.HubY, hubZ);
    }

    /// <summary>Is a point inside one specific structure's footprint, from its ground up to the top of
    /// its prefab?</summary>
    public static bool Inside(StructureFeature building, Vector3 at) =>
        at.X >= building.OriginX && at.X < building.OriginX + building.WorldSizeX &&
        at.Z >= building.OriginZ && at.Z < building.OriginZ + building.WorldSizeZ &&
        at.Y >= building.GroundY && at.Y <= building.GroundY + 1 + building.Prefab.SizeY;

    /// <summary>Discard the nearby building list without touching <see cref="Drawn"/>, so the next
    /// update searches again.</summary>
    public void ForgetNearby()
    {
        _near = new List<StructureFeature>();
        // Resetting _builtAt alone forces the rebuild; _spin and _creakIn survive, so a mill found
        // again keeps its angle and speed.
        _builtAt = new Vector3(float.MaxValue, 0f, float.MaxValue);
    }

    /// <summary>Discard all last-known building and rotor state.</summary>
    public void Clear()
    {
        _near = new List<StructureFeature>();
        _builtAt = new Vector3(float.MaxValue, 0f, float.MaxValue);
        // Without resetting the version as well, a world replaced at the same position and version
        // would keep the old list.
        _builtVersion = -1;
        _spin.Clear();
        _creakIn.Clear();
        _drawn.Clear();
    }

    /// <summary>Advance every mill, and publish them for this frame's models pass (it renders nothing).
    ///
    /// <para>A mill turns while any point of <paramref name="turning"/> is inside its footprint and
    /// <i>coasts to a stop</i> once none is.</para></summary>
    public void Update(Vector3 position, float dt, IReadOnlyList<Vector3> turning)
    {
        // Find runs first so this frame walks the list it may just have rebuilt.
        Find(position);

        _drawn.Clear();
        foreach (StructureFeature building in _near)
        {
            // Find already keeps only rotor structures, so this test is a second guard against a
            // prefab without one.
            if (RotorOf(building) is not { } rotor) continue;

            // A mill never seen before starts at rest, at angle zero.
            string key = Key(building);
            (float angle, float speed) = _spin.TryGetValue(key, out (float A, float S) s) ? s : (0f, 0f);

            bool occupied = false;
            foreach (Vector3 occupant in turning)
            {
                // One occupant is enough; the rest need not be tested.
                if (Inside(building, occupant)) { occupied = true; break; }
            }

            float goal = occupied ? WorkingRadiansPerSecond : 0f;
            // The step is clamped at 1, so a long frame lands exactly on the goal instead of
            // overshooting. At 60 fps the speed closes 0.015 of the gap each frame.
            speed += (goal - speed) * MathF.Min(1f, dt * Ease);
            // The easing only approaches zero, so below 0.01 rad/s the speed is snapped to zero. A
            // mill that is occupied again keeps its small speed.
            if (!occupied && speed < 0.01f) speed = 0f; // settle exactly

            float before = angle;
            // The angle is accumulated before wrapping, so the quarter-turn test below sees an
            // unwrapped value.
            angle += speed * dt;

            // One clunk per quarter turn. Triggered by CROSSING the boundary, and only when turning fast
            // enough.
            Vector3 hub = HubOf(building, rotor);
            // Clunks need over a quarter of working speed. Volume rises with speed, from 0.55 at
            // rest up to 0.9 at working speed.
            if (speed > WorkingRadiansPerSecond * 0.25f
                && MathF.Floor(angle / (MathF.PI / 2f)) != MathF.Floor(before / (MathF.PI / 2f)))
                Sfx.PlayVariedAt("mill_clunk", hub, 0.55f + 0.35f * speed / WorkingRadiansPerSecond, 0.06f);

            // A creak every few seconds while turning fast.
            if (speed > WorkingRadiansPerSecond * 0.4f)
            {
                // A mill reaching creaking speed for the first time waits 2 seconds before its
                // first creak.
                float until = _creakIn.TryGetValue(key, out float t) ? t : 2f;
                until -= dt;
                if (until <= 0f)
                {
                    Sfx.PlayVariedAt("mill_creak", hub, 0.45f, 0.1f);
                    // The next creak falls 2.5 to 6 seconds later.
                    until = 2.5f + (float)_random.NextDouble() * 3.5f;
                }
                _creakIn[key] = until;
            }

            // IEEERemainder keeps the stored angle within about ±π, so the float never grows and
            // keeps its precision. A wrap between frames can cross a quarter boundary without a
            // clunk.
            _spin[key] = (MathF.IEEERemainder(angle, MathF.PI * 2f), speed);

            // Read back from _spin so the published angle is the wrapped one.
            _drawn.Add((building, _spin[key].Angle));
        }
    }

    private void Find(Vector3 position)
    {
        float dxp = position.X - _builtAt.X, dzp = position.Z - _builtAt.Z;
        // A change in the feature field's version forces a rebuild even if the player has not
        // moved.
        int version = _world.Generator.Features.Version;
        // Horizontal distance only.
        if (dxp * dxp + dzp * dzp < 24f * 24f && version == _builtVersion) return;

        // Recorded before the search, so the next call measures 24 blocks from here.
        _builtAt = position; _builtVersion = version;

        var built = new List<StructureFeature>();
        // The cast truncates toward zero, so near the origin the square shifts by up to a block.
        int x = (int)position.X, z = (int)position.Z;
        // _scratch is only filled here; Collect is trusted to replace its contents.
        _world.Generator.Features.Collect(new RectI(x - Reach, z - Reach, x + Reach, z + Reach), _scratch);
        foreach (StructureFeature building in _scratch.OfType<StructureFeature>())
            if (RotorOf(building) is not null) built.Add(building);
        // A new list is assigned rather than the old one refilled, so a list already handed out
        // stays unchanged.
        _near = built;
    }
}
