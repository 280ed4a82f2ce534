using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

public static partial class NpcDoorsSelfTest
{
    /// <summary>
    /// A village of the seed living in a generated world: its town life, the desk its people's door
    /// requests go to, and the world's own ledger. Each step is watched: nobody stands in a shut
    /// door, no door is shut on anybody, and the most people through one opening is counted.
    /// </summary>
    public sealed class Village
    {
        public readonly SettlementSite Site;
        public readonly TownLife Life;
        public readonly EditableGenerated World;
        public readonly NpcDoorDesk Desk = new();
        public readonly NpcDoorLedger Ledger;
        public readonly List<Villager> Live = [];
        public readonly List<string> Violations = [];
        public readonly Func<IEnumerable<DoorBody>> RealBodies;
        public Action<float>? BeforeStep;
        public double Clock;
        public int MostThroughOneOpening;
        readonly StructureFeature _hall;
        readonly Dictionary<(int, int, int), HashSet<Villager>> _through = [];

        Village(SettlementSite site, TownLife life, EditableGenerated world, StructureFeature hall)
        {
            Site = site;
            Life = life;
            World = world;
            _hall = hall;
            RealBodies = () => Live.Select(p => new DoorBody(p.Feet, Villager.Width, Villager.Height, p));
            Ledger = new NpcDoorLedger(world, leaf =>
            {
                // Only a door being shut can close on a body.
                if (leaf.IsOpen)
                    foreach (var body in RealBodies())
                        if (Doors.ShutsOnBody(leaf, body.Feet, body.Width, body.Height))
                            Violations.Add($"t={Clock:0.0}: a door was shut on a body at {body.Feet:0.0}");
                Doors.Toggle(world, leaf);
            }, RealBodies);
        }

        /// <summary>The hall's door, once a walker has come across it: the known leaf nearest the hall's middle.</summary>
        public NpcDoorLeaf? HallDoor =>
            (Life.Manners?.Known ?? []).Where(l => _hall.Footprint.Expanded(1).Contains(l.MinX, l.MinZ))
                .OrderBy(l => Vector2.DistanceSquared(new Vector2(l.MinX, l.MinZ),
                    new Vector2(_hall.Footprint.CentreX, _hall.Footprint.CentreZ)))
                .FirstOrDefault();

        /// <summary>
        /// The first village near the seed's origin (with a hall and a well, when asked), its people
        /// stood at <paramref name="timeOfDay"/>, its desk using the port <paramref name="portFor"/>
        /// makes for it; null when there is none.
        /// </summary>
        public static Village? Make(float timeOfDay, bool hallAndWell, Func<Village, INpcDoorPort> portFor,
            TerrainGenerator generator, EditableGenerated world)
        {
            var scratch = Path.Combine(Path.GetTempPath(), "belnozo_npcdoors_" + Guid.NewGuid());
            var spawner = new VillagerSpawner(generator, new ItemDatabase(scratch, true), new MobDatabase(scratch),
                new NpcTypeDatabase(Path.Combine(scratch, "types")));
            for (var cz = -7; cz <= 7; cz++)
                for (var cx = -7; cx <= 7; cx++)
                {
                    if (generator.Settlements.In(cx, cz) is not { } site) continue;
                    var buildings = VillagerSpawner.BuildingsIn(generator, site, true);
                    if (Bystanders.HallOf(buildings) is not { } hall) continue;
                    if (hallAndWell && !buildings.Any(b => b.Name == "well")) continue;
                    var village = new Village(site, spawner.LifeOf(site), world, hall);
                    village.Desk.Use(portFor(village));
                    village.Life.Doors = village.Desk;
                    village.Life.Update(0.01f, timeOfDay, world, village.Live);
                    return village;
                }
            return null;
        }

        /// <summary>Steps the village with the day's clock running from <paramref name="from"/> to <paramref name="to"/>.</summary>
        public void Run(float from, float to, int steps, float dt)
        {
            for (var i = 0; i < steps; i++)
                Step(from + (to - from) * i / System.Math.Max(1, steps), dt);
        }

        /// <summary>Steps at one time of day while <paramref name="unsettled"/> holds, for a minute at the most.</summary>
        public void Settle(float timeOfDay, float dt, Func<bool> unsettled)
        {
            for (var t = 0f; t < 60f && unsettled(); t += dt) Step(timeOfDay, dt);
        }

        void Step(float timeOfDay, float dt)
        {
            BeforeStep?.Invoke(dt);
            Desk.Advance(dt);
            Life.Update(dt, timeOfDay, World, Live);
            Clock += dt;
            foreach (var leaf in Life.Manners?.Known ?? [])
            {
                var door = leaf.In(World);
                if (!door.IsOpen)
                {
                    // An opening is over: the count of people through it is kept if it is the most.
                    if (_through.Remove(leaf.Key, out var passed))
                        MostThroughOneOpening = System.Math.Max(MostThroughOneOpening, passed.Count);
                    foreach (var person in Live)
                        if (Doors.BodyIn(door, person.Feet, Villager.Width, Villager.Height))
                            Violations.Add($"t={Clock:0.0}: {person.Name} is inside a SHUT door at {person.Feet:0.0}");
                    continue;
                }
                foreach (var person in Live)
                    if (Doors.BodyIn(door, person.Feet, Villager.Width, Villager.Height))
                    {
                        if (!_through.TryGetValue(leaf.Key, out var passing)) _through[leaf.Key] = passing = [];
                        passing.Add(person);
                    }
            }
        }
    }
}
