using System.Collections.Concurrent;
using System.Numerics;
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using Belnozo.World;
using Belnozo.Core.Intro;
using Belnozo.Core.WorldBoss;
using Belnozo.Online;
using IInputKeyboard = Silk.NET.Input.IKeyboard;
using Key = Silk.NET.Input.Key;
using MouseButton = Silk.NET.Input.MouseButton;

namespace Belnozo.Core;

public sealed partial class Game : IDisposable
{
    // A door in the scene: put shut or open, heard, and the sights redone.
    private void ToggleDoorInScene(DoorLeaf door)
    {
        // The sound is picked from the state before the toggle: a shut door plays "door_open".
        Sfx.PlayVariedAt(door.IsOpen ? "door_close" : "door_open", DoorEye, 0.8f, 0.06f);
        Doors.Toggle(_world, door);
        // The NPCs that know of this leaf hear of it, so an NPC that paces later
        // does not stand against what is standing now.
        NpcDoorsTouched(door);
        // The sightings are redone after the toggle, so they see the leaf as it now stands.
        _sightedDoor = Doors.Sighted(_world, DoorEye, _camera.Forward,
            _world.Overrides.WasDoor, _doorRegistry.RegionAt);
        _sightedVillager = NearestSightedVillager();
        _sightedSettler = NearestSightedSettler();
    }
}
