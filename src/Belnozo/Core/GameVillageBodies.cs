using System.Numerics;
using Belnozo.Entities;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

public sealed partial class Game
{
    // Everything standing in the changing buildings - mobs, villagers, graves, drops and free vehicles -
    // set down outside them before the ground is swapped.
    private void SetDownTheBodiesIn(int siteX, int siteZ, IReadOnlyList<RectI> changing)
    {
        var bodies = new System.Collections.Generic.List<VillageBodies.Body>();

        // Mobs first: each is placed by its feet, or dismissed if there's nowhere to put it.
        foreach (var mob in _entities.Mobs)
        {
            var m = mob;

            bodies.Add(new VillageBodies.Body(
                "mob",
                m.Feet,
                m.Kind.Width,
                m.Height,
                m.PlaceFeet,
                // The fallback when no clear spot is found: the mob is removed from the world
                // rather than left inside a building being swapped.
                () => _entities.Dismiss(m)));
        }

        // The villagers, each released first.
        bodies.AddRange(VillageBodies.OfVillagers(_villagers, v => LetGoOf([v])));
        bodies.AddRange(VillageBodies.OfGraves(_graves.All));
        bodies.AddRange(VillageBodies.OfDrops(_world, _entities.Drops));

        // Vehicles nobody rides and that aren't scenery, kept at their height above the ground.
        foreach (var machine in _vehicles.All)
        {
            // A ridden vehicle goes with its rider, and scenery stays put.
            if (machine.Ridden || machine.Scenery) continue;
            var vehicle = machine;
            var site = vehicle.Position;
            var top = StoryFooting.GroundTop(_world, (int) float.Floor(site.X), (int) float.Floor(site.Z), site.Y);
            // The height kept above the ground is held between 0 and 3. For example, a vehicle at
            // y 66.5 over ground topped at 64 is set down 2.5 above its new spot, one 10 above is
            // set down 3 above, and with no ground found the rise is 0.
            var rise = top is { } t ? float.Clamp(site.Y - t, 0f, 3f) : 0f;

            bodies.Add(new VillageBodies.Body("vehicle",
                site,
                3f, 3f,
                spot => vehicle.Position = new Vector3(spot.X, spot.Y + rise, spot.Z),
                null));
        }

        // A line is printed only when the setting-down has something to report.
        var said = VillageBodies.Say(VillageBodies.SetDownIn(_world, changing, bodies), siteX, siteZ);
        if (said is not null) Console.WriteLine(said);
    }
}
