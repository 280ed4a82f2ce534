using System.Numerics;
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Core;

public static partial class DrawnStruckSelfTest
{
    /// <summary>The way the yard's player faces and swings: along +X.</summary>
    internal static readonly Vector3 Ahead = Vector3.UnitX;

    /// <summary>The level ground the yard stands on: solid up to y 63, so feet stand at 64.</summary>
    internal static readonly IVoxelSource Ground = new Level();

    private sealed class Level : IVoxelSource
    {
        public BlockType GetBlock(int wx, int wy, int wz) => wy < 64 ? BlockType.Stone : BlockType.Air;
        public bool IsLoaded(int wx, int wy, int wz) => true;
    }

    private sealed class Hush : ISoundSink
    {
        public void Play(string name, float volume = 1, float pitch = 1) { }
        public void PlayAt(string name, Vector3 position, float volume = 1, float pitch = 1) { }
        public int PlayIn(string name, float seconds, float volume = 1, float pitch = 1) => 0;
        public void Cancel(int ticket) { }
    }

    /// <summary>
    /// A player on level ground with a weapon in hand (or none), and an entity manager with no wild
    /// spawns, so the only bodies near them are the ones a check places. Sound is hushed while it
    /// stands, and the previous sink is put back when it is disposed.
    /// </summary>
    internal sealed class Yard : IDisposable
    {
        private readonly string _scratch = Path.Combine(Path.GetTempPath(), "belnozo_drawnstruck_" + Guid.NewGuid());
        private readonly ISoundSink _previousSink;

        public readonly Player Player;
        public readonly EntityManager Entities;

        /// <summary>Where the player stood once settled: the middle the checks place bodies around.</summary>
        public readonly Vector3 Centre;

        public Yard(ItemDefinition? weapon = null)
        {
            _previousSink = Sfx.Override;
            Sfx.Override = new Hush();
            Entities = new EntityManager(new VoxelWorld(null!, seed: 4242), new ItemDatabase(_scratch), seed: 7)
            { SuppressWildSpawns = true };
            Player = new Player { Position = new Vector3(200.5f, 64f, 200.5f) };
            if (weapon is not null)
            {
                Player.Inventory.TryAdd(weapon);
                Player.Hotbar.Store(0, weapon);
                Player.Hotbar.Select(0);
                Player.Equipment.Equip(weapon);
            }
            // Twenty frames let the player land before anything is measured.
            for (int i = 0; i < 20; i++) Step(null, false);
            Centre = Player.Position;
        }

        /// <summary>
        /// One 60 Hz frame of the player on the yard's ground, walking along
        /// <paramref name="direction"/> when one is given. A frame begun on the ground
        /// (<paramref name="wasGroundedOnEntry"/>) is the one that takes the jump, so the frames
        /// after it are in the air.
        /// </summary>
        public void Step(Vector3? direction, bool wasGroundedOnEntry)
        {
            Player.Update(Ground, 1f / 60f, direction ?? Vector3.Zero, wasGroundedOnEntry && Player.OnGround, false, false, 0f);
        }

        public void Dispose()
        {
            Sfx.Override = _previousSink;
            try { if (Directory.Exists(_scratch)) Directory.Delete(_scratch, true); }
            catch (IOException) { }
        }
    }
}
