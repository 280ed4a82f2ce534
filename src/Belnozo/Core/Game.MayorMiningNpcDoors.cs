/*
 * Drives the scripted pilot's staging near the mayor's chest, desk, podium and assistant, and
 * handles mining runs and the villagers' door ledger. Staging searches rings of block columns
 * around a piece or villager for open standing spots, scores camera framings from them, then
 * teleports the player and aims the view. The mayor seat wiring and the podium prompts share
 * IsStoryTown, which keeps its offline answer in a memo. Mining is a single _mining run advanced
 * by TickMining, and door work goes through one desk whose port switches between local and remote.
 * CaptureMayorPilotShot writes a PNG for the frame name held in _mayorShotPending and then clears
 * it.
 */
using System.Globalization;
using System.Numerics;
using Belnozo.Audio;
using Belnozo.Core.Intro;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.World;
using Belnozo.World.Features;
using Silk.NET.OpenGL;

namespace Belnozo.Core;

public sealed partial class Game : IDisposable
{
    // Where the captain stands and what he faces, for the pilot's log.
    private string PilotMayorWhere() {
        Vector3 at = _player.Position;
        SettlementSite? site = SiteUnder(at);
        // A null site, meaning no settlement under the player, is logged as "none" instead of
        // coordinates.
        string village = site is { } s ? $"{s.X},{s.Z}" : "none";
        return string.Create(CultureInfo.InvariantCulture,
            $"the captain at {at.X:F1},{at.Y:F1},{at.Z:F1} facing {_camera.Yaw:F2}; the village {village}");
    }

    // The nearest drawn piece whose asset passes the test, or nothing.
    private (string Asset, Vector3 At, bool, int Rotation)? PilotMayorPiece(Func<string, bool> is_) {
        (string Asset, Vector3 At, bool, int Rotation)? nearest = null;
        // Squared distances are compared because only the order matters. With the strict less-than
        // below, the first of two equally near props wins.
        float best = float.MaxValue;
        foreach (var prop in VisibleProps()) {
            if (!is_(prop.Item1)) {
                continue;
            }
            float distance = Vector3.DistanceSquared(prop.Item2, _player.Position);
            if (distance < best) {
                best = distance;
                nearest = (prop.Item1, prop.Item2, prop.Item3, prop.Item4);
            }
        }
        return nearest;
    }

    // The nearest mayor's assistant among the villagers on the screen.
    private Villager PilotMayorAssistant() {
        Villager nearest = null;
        float best = float.MaxValue;
        foreach (Villager villager in DrawnVillagers) {
            // A villager whose Type is null compares as null and is skipped. The method returns
            // null when no assistant is drawn.
            if (!string.Equals(villager.Type?.Id, "mayor_assistant", StringComparison.Ordinal)) {
                continue;
            }
            float distance = Vector3.DistanceSquared(villager.Feet, _player.Position);
            if (distance < best) {
                best = distance;
                nearest = villager;
            }
        }
        return nearest;
    }

    // One line naming every station of the mayor's that is drawn, and where to stand for it.
    private string PilotMayorStations() {
        var lines = new List<string>();
        var stations = new (string Label, Func<string, bool> Is)[] {
            ("chest", MayorsChest.Is),
            ("desk", MayorsDesk.Is),
            ("podium", Podium.Is),
        };
        foreach (var (label, isPiece) in stations) {
            var found = PilotMayorPiece(isPiece);
            if (found is not { } piece) {
                lines.Add(label + ": none drawn");
                continue;
            }
            Vector3? place = PilotMayorStandingPlace(piece.Asset, piece.At);
            string standing = place is { } p
                ? string.Create(CultureInfo.InvariantCulture, $"stand {p.X:F1},{p.Y:F1},{p.Z:F1}")
                : "no standing place";
            lines.Add(string.Create(CultureInfo.InvariantCulture,
                $"{label}: {piece.Asset} at {piece.At.X:F1},{piece.At.Y:F1},{piece.At.Z:F1} rotation {piece.Rotation}; {standing}"));
        }
        Villager assistant = PilotMayorAssistant();
        lines.Add(assistant != null
            ? string.Create(CultureInfo.InvariantCulture,
                $"assistant: {assistant.Name} ({assistant.Type?.Id}) at {assistant.Feet.X:F1},{assistant.Feet.Y:F1},{assistant.Feet.Z:F1}")
            : "assistant: none");
        // Only the first twelve drawn villagers are listed, which keeps the log line bounded.
        lines.Add("villagers drawn: " + string.Join(", ", DrawnVillagers.Take(12).Select(v => v.Name + "/" + v.Type?.Id)));
        return string.Join("; ", lines);
    }

    // Room for a body: three open blocks stacked from the feet up.
    private bool PilotMayorFree(int x, int y, int z) {
        // The feet block and the two above it must be non-solid. The caller checks the floor block
        // beneath separately.
        return !Blocks.IsSolid(_world.GetBlock(x, y, z))
               && !Blocks.IsSolid(_world.GetBlock(x, y + 1, z))
               && !Blocks.IsSolid(_world.GetBlock(x, y + 2, z));
    }

    // Every place on rings around a piece where the captain can stand and still reach it.
    private List<Vector3> PilotMayorPlacesBy(string assetId, Vector3 at) {
        var places = new List<Vector3>();
        // The rings start at 1.6 and grow by 0.5 up to 3.6, and each ring is sampled at 24 evenly
        // spaced angles. Nearby angles can floor to the same block, so one block can be added more
        // than once.
        for (float radius = 1.6f; radius <= 3.6f; radius += 0.5f) {
            for (int step = 0; step < 24; step++) {
                float angle = step * MathF.Tau / 24f;
                int x = (int)MathF.Floor(at.X + MathF.Cos(angle) * radius);
                int z = (int)MathF.Floor(at.Z + MathF.Sin(angle) * radius);
                int top = (int)MathF.Floor(at.Y) + 1;
                int bottom = (int)MathF.Floor(at.Y) - 1;
                // Three feet heights are scanned, from one above the piece's floor level down to
                // one below. A level that is open but fails the reach or collision test falls
                // through to the next lower level.
                for (int y = top; y >= bottom; y--) {
                    if (!Blocks.IsSolid(_world.GetBlock(x, y - 1, z)) || !PilotMayorFree(x, y, z)) {
                        continue;
                    }
                    var feet = new Vector3(x + 0.5f, y, z + 0.5f);
                    if (MayorPieceReach.Reaches(_world, feet, assetId, at, 0f) && !_player.CollidesAt(_world, feet)) {
                        places.Add(feet);
                        // The search stops at the first accepted height, so each sampled column
                        // adds at most one standing place.
                        break;
                    }
                }
            }
        }
        return places;
    }

    // The standing place for a piece that lies nearest the podium, when there is one.
    private Vector3? PilotMayorStandingPlace(string assetId, Vector3 at) {
        Vector3? podium = PilotMayorPiece(Podium.Is) is { } found ? found.At : null;
        Vector3? nearest = null;
        float best = float.MaxValue;
        foreach (Vector3 place in PilotMayorPlacesBy(assetId, at)) {
            // With no podium drawn, every distance is 0. The first place then beats float.MaxValue
            // and later places never beat 0, so the first found place is returned.
            float distance = podium is { } p ? Vector3.DistanceSquared(place, p) : 0f;
            if (distance < best) {
                best = distance;
                nearest = place;
            }
        }
        return nearest;
    }

    /// <summary>
    /// The eye sits at 0.78 of the player's height. The horizontal distance is floored at 0.01, and
    /// the pitch is tilted down 0.12 rad and clamped to -0.6..0.4. A target straight ahead
    /// therefore gives pitch -0.12.
    /// </summary>
    private void PilotMayorLookAt(Vector3 target, float aside = 0f) {
        Vector3 eye = _player.Position + new Vector3(0f, Player.Height * 0.78f, 0f);
        Vector3 toTarget = target - eye;
        float flat = MathF.Sqrt(toTarget.X * toTarget.X + toTarget.Z * toTarget.Z);
        _camera.Yaw = MathF.Atan2(toTarget.Z, toTarget.X) + aside;
        _camera.Pitch = Math.Clamp(MathF.Atan2(toTarget.Y, MathF.Max(flat, 0.01f)) - 0.12f, -0.6f, 0.4f);
        // _facingYaw is kept equal to the camera yaw so the body faces where the view was turned.
        _facingYaw = _camera.Yaw;
    }

    // How good a shot of the mark is from these feet: room for the camera behind, a clear sight line, light.
    private float PilotMayorFrameScore(Vector3 feet, Vector3 mark, float aside) {
        Vector3 eye = MayorPieceReach.EyeOf(feet);
        Vector3 toMark = mark - eye;
        float yaw = MathF.Atan2(toMark.Z, toMark.X) + aside;
        var back = new Vector3(-MathF.Cos(yaw), 0f, -MathF.Sin(yaw));
        int room = 0;
        // Room is the count of clear one-block steps behind the eye, up to 12. The first blocked
        // step stops the count.
        for (int step = 1; step <= 12; step++) {
            if (IsCameraBlocked(eye + back * step)) {
                break;
            }
            room++;
        }
        // The sight test starts one step short of the last clear point, or at the eye when there
        // is no room, so the camera position that would be used is tested.
        bool sighted = EntityManager.Sighted(eye + back * Math.Max(room - 1, 0), mark,
            (x, y, z) => MayorPieceReach.Hides(_world.GetBlock(x, y, z)));
        var light = _world.SampleLight(eye);
        // Each step of room is worth 2 and a clear sight line is worth 20. Example: 5 steps of
        // room and sighted give 10 + 20 = 30, plus six times the two light channels summed.
        return room * 2f + (sighted ? 20f : 0f) + (light.Item1 + light.Item2) * 6f;
    }

    /// <summary>
    /// Each place is scored with the view turned 0.5 and then -0.5 rad aside. Only a strictly
    /// higher score replaces the best, so ties keep the earlier place and the +0.5 offset. An empty
    /// list gives null.
    /// </summary>
    private (Vector3 Place, float Aside)? PilotMayorBestFrame(IEnumerable<Vector3> places, Vector3 mark) {
        (Vector3 Place, float Aside, float Score)? best = null;
        foreach (Vector3 place in places) {
            foreach (float aside in new[] { 0.5f, -0.5f }) {
                float score = PilotMayorFrameScore(place, mark, aside);
                if (best == null || score > best.Value.Score) {
                    best = (place, aside, score);
                }
            }
        }
        if (best is not { } chosen) {
            return null;
        }
        return (chosen.Place, chosen.Aside);
    }

    // Sets the captain down by a piece of the mayor's and turns the view to it.
    private bool PilotMayorStandBy(Func<string, bool> is_, string what) {
        if (PilotMayorPiece(is_) is not { } piece) {
            PilotMayorSay(what + " is not drawn");
            return false;
        }
        // The framing and aim use MarkOf's point for the piece rather than its origin.
        Vector3 mark = MayorPieceReach.MarkOf(piece.Asset, piece.At);
        if (PilotMayorBestFrame(PilotMayorPlacesBy(piece.Asset, piece.At), mark) is not { } frame) {
            PilotMayorSay("no standing place by " + what);
            return false;
        }
        _player.TeleportTo(frame.Place);
        PilotMayorLookAt(mark, frame.Aside);
        PilotMayorSay(string.Create(CultureInfo.InvariantCulture,
            $"STAGING: the captain set down at {frame.Place.X:F1},{frame.Place.Y:F1},{frame.Place.Z:F1} by {what} ({piece.At.X:F1},{piece.At.Y:F1},{piece.At.Z:F1}), the view turned to it (aside {frame.Aside:F1})"));
        return true;
    }

    // Sets the captain down a few steps from a villager, in sight of him, and turns the view to him.
    private bool PilotMayorStandBeside(Villager person) {
        Vector3 feet = person.Feet;
        Vector3 mark = feet + new Vector3(0f, Player.Height * 0.6f, 0f);
        var places = new List<Vector3>();
        // These rings run farther out than the ones used for pieces, from 3 to 5.5 blocks, so the
        // villager stands a few steps away.
        foreach (float radius in new[] { 3f, 3.5f, 4f, 4.5f, 5f, 5.5f }) {
            for (int step = 0; step < 24; step++) {
                float angle = step * MathF.Tau / 24f;
                int x = (int)MathF.Floor(feet.X + MathF.Cos(angle) * radius);
                int z = (int)MathF.Floor(feet.Z + MathF.Sin(angle) * radius);
                int top = (int)MathF.Floor(feet.Y) + 1;
                int bottom = (int)MathF.Floor(feet.Y) - 1;
                for (int y = top; y >= bottom; y--) {
                    if (!Blocks.IsSolid(_world.GetBlock(x, y - 1, z)) || !PilotMayorFree(x, y, z)) {
                        continue;
                    }
                    var place = new Vector3(x + 0.5f, y, z + 0.5f);
                    bool seen = EntityManager.Sighted(MayorPieceReach.EyeOf(place), mark,
                        (bx, by, bz) => MayorPieceReach.Hides(_world.GetBlock(bx, by, bz)));
                    if (!_player.CollidesAt(_world, place) && seen) {
                        places.Add(place);
                    }
                    // Unlike the piece search, the scan stops at the first open level with a solid
                    // floor whether or not that spot was accepted, so a blocked view there is not
                    // retried lower down.
                    break;
                }
            }
        }
        if (PilotMayorBestFrame(places, mark) is not { } frame) {
            return false;
        }
        _player.TeleportTo(frame.Place);
        PilotMayorLookAt(mark, frame.Aside);
        PilotMayorSay(string.Create(CultureInfo.InvariantCulture,
            $"STAGING: the captain set down at {frame.Place.X:F1},{frame.Place.Y:F1},{frame.Place.Z:F1}, {Vector3.Distance(frame.Place, feet):F1} voxels from {person.Name}, the view turned to him (aside {frame.Aside:F1})"));
        return true;
    }

    // Keeps the frame a shot is owed as a PNG in the shots folder.
    private void CaptureMayorPilotShot() {
        string name = _mayorShotPending;
        if (name == null) {
            return;
        }
        // The pending name is cleared before anything can fail or return early, so each requested
        // shot is tried at most once.
        _mayorShotPending = null;
        string folder = MayorShots;
        if (folder == null) {
            return;
        }
        try {
            var size = _window.FramebufferSize;
            int width = size.X;
            int height = size.Y;
            if (width <= 0 || height <= 0) {
                return;
            }
            var pixels = new byte[width * height * 3];
            // A pack alignment of 1 makes rows tightly packed RGB, matching width*3 bytes per row.
            // The alignment is then restored to GL's default of 4.
            _gl.PixelStore(PixelStoreParameter.PackAlignment, 1);
            _gl.ReadPixels<byte>(0, 0, (uint)width, (uint)height, PixelFormat.Rgb, PixelType.UnsignedByte, pixels.AsSpan());
            _gl.PixelStore(PixelStoreParameter.PackAlignment, 4);
            Directory.CreateDirectory(folder);
            // GL hands back the bottom row first. The rows pass through ProbeShot.FlipRows before
            // the PNG is written.
            PngFile.Write(Path.Combine(folder, name + ".png"), width, height, ProbeShot.FlipRows(pixels, width, height));
            _mayorShotsKept++;
            PilotMayorSay($"kept {name}.png ({width}x{height}) screen {_screen}");
        } catch (Exception e) {
            PilotMayorSay("the frame " + name + " could not be kept: " + e.Message);
        }
    }

    // A story town holds no election: the shared world's, the revealed one, or the one last reported
    // (read again at most once a second).
    internal bool IsStoryTown(int x, int z) {
        // When online, only the shared story world's town counts, and the reported-town memo is
        // neither read nor refreshed.
        if (Online) {
            return StoryTown.IsReserved(_online?.StoryWorld?.Town, x, z);
        }
        if (StoryTown.IsReserved(_storyTown, x, z)) {
            return true;
        }
        long now = Environment.TickCount64;
        // A memo time below zero marks the memo stale, as does one that is a second old or more.
        // ReportedTown is then read again, so it runs at most about once a second.
        if (_reportedMemoAt < 0L || now - _reportedMemoAt >= 1000L) {
            _reportedMemo = ReportedTown();
            _reportedMemoAt = now;
        }
        // A null report matches no coordinates.
        return _reportedMemo is { } reported && reported.Item1 == x && reported.Item2 == z;
    }

    /// <summary>
    /// Resets the memo so the next check reads ReportedTown afresh. Boards then ask IsStoryTown
    /// whether a town may hold an election. Seating passes the same answer on to MayorSeats, and
    /// vacating drops the mayor holding at those coordinates.
    /// </summary>
    private void WireTheMayorSeat() {
        _reportedMemoAt = -1L;
        _boards.NoElectionAt = IsStoryTown;
        _boards.MayorSeated += (x, z, village) =>
            MayorSeats.Seat(_mayors, x, z, village, _mayors.Now(), IsStoryTown(x, z));
        _boards.MayorVacated += (x, z, _) => _mayors.RemoveHolding(x, z);
    }

    private void FirstSightOfTheMayors() {
        // Forces the report memo to refresh so the first sight uses the current reported town.
        _reportedMemoAt = -1L;
        MayorSeats.FirstSight(_boards, _mayors, _mayors.Now());
    }

    private string OnlinePodiumLine(Vector3 podium) {
        // The podium's position is floored to the block column that the boards key their towns by.
        if (!_boards.KeepsItsOwnMayorAt((int)MathF.Floor(podium.X), (int)MathF.Floor(podium.Z))) {
            return "THE PODIUM - WHO LEADS THIS TOWN  E";
        }
        return "THIS TOWN KEEPS ITS OWN MAYOR";
    }

    /// <summary>
    /// Returns true when the podium's town keeps its own mayor, after telling the player and
    /// playing a deny sound. It returns false without any effect otherwise.
    /// </summary>
    private bool SayTheTownKeepsItsMayor(Vector3 podium) {
        if (!_boards.KeepsItsOwnMayorAt((int)MathF.Floor(podium.X), (int)MathF.Floor(podium.Z))) {
            return false;
        }
        Told("THIS TOWN KEEPS ITS OWN MAYOR");
        Sfx.Play("ui_deny", 0.8f, 1f);
        return true;
    }

    // Walking off from the job you were running stops it. The line is 0.25 m: normal drift between
    // frames does not cancel, and stepping anywhere real does.
    internal static bool MovedOffMining(Vector3 from, Vector3 now) {
        // 0.0625 is 0.25 squared, and height is ignored. Example: a 0.3 m step across gives 0.09,
        // which is over the line and cancels the run.
        return Vector2.DistanceSquared(new Vector2(now.X, now.Z), new Vector2(from.X, from.Z)) > 0.0625f;
    }

    private bool StartMining(ResourceKind rock, Vector3 at, Func<bool> finish) {
        // A running job is left alone and a new one is not started. The true result is returned
        // both here and after the pickaxe warning.
        if (_mining != null) {
            return true;
        }
        ItemDefinition pick = _player.Hotbar.Selected;
        if (!Mining.IsPickaxe(pick)) {
            Told("YOU NEED A PICKAXE IN HAND TO MINE");
            return true;
        }
        // The start position and the selected pick are stored so TickMining can cancel when the
        // player walks off or switches items.
        _mining = new MiningRun(rock, at, _player.Position, pick, Mining.JobFor(pick, rock), finish);
        return true;
    }

    private void StopMining() {
        _mining = null;
    }

    // Swings start on the period, land a little after, and the job finishes when its time is up.
    private void TickMining(float dt) {
        MiningRun run = _mining;
        if (run == null) {
            return;
        }
        // A run ends without finishing if the player dies, any screen opens, the player walks off
        // or the selected hotbar item is no longer the same pick object.
        if (!_player.IsAlive || _screen != Screen.None || MovedOffMining(run.From, _player.Position)
            || !ReferenceEquals(_player.Hotbar.Selected, run.Pick)) {
            StopMining();
            return;
        }
        run.Elapsed += dt;
        float period = run.Period;
        // Swing n starts once elapsed reaches n times the period, so the first swing begins on the
        // first tick. A long frame can start several swings at once.
        while (run.Swung < run.Job.Strikes && run.Elapsed >= run.Swung * period) {
            _player.BeginWorkStrike(period);
            run.Swung++;
        }
        // Strike n lands at (n + 0.55) periods. Example: with a period of 0.5 and three strikes,
        // swings start at 0, 0.5 and 1.0 and land at 0.275, 0.775 and 1.275.
        while (run.Landed < run.Job.Strikes && run.Elapsed >= (run.Landed + 0.55f) * period) {
            Sfx.PlayVariedAt("forge_hammer", run.At, 0.7f, 0.08f);
            // The puff colour comes from the palette entry of the forge block for the rock's
            // material.
            var colour = Blocks.Palette[(int)ForgeMaterials.Get(ResourceSpots.Material(run.Rock)).Block];
            _entities.SpawnGatherPuff(run.At, colour, 0.45f);
            run.Landed++;
        }
        if (run.Elapsed < run.Job.Seconds) {
            return;
        }
        // The run is cleared before Finish runs, so the finish callback can start a new run
        // without it being wiped.
        _mining = null;
        run.Finish();
    }

    private string MiningPrompt() {
        // An empty string is returned while a run is going and null when none is.
        if (_mining != null) {
            return "";
        }
        return null;
    }

    private MiningReading? MiningReadingNow() {
        MiningRun run = _mining;
        if (run == null) {
            return null;
        }
        return MiningReading.Of(ResourceSpots.Display(run.Rock), run.Elapsed, run.Job.Seconds);
    }

    /// <summary>
    /// Reports the rock, job seconds, strike count and elapsed time of the running job, or null
    /// when there is none.
    /// </summary>
    internal (ResourceKind, float, int, float)? MiningForChecks {
        get {
            MiningRun run = _mining;
            if (run == null) {
                return null;
            }
            return (run.Rock, run.Job.Seconds, run.Job.Strikes, run.Elapsed);
        }
    }

    internal MiningReading? MiningDialForChecks => MiningReadingNow();

    // Opens the villagers' door ledger for the world on the screen.
    private void BeginNpcDoors() {
        // The old desk is detached from its port before it is replaced, and the remote port and
        // its session are dropped. The new ledger opens and shuts doors by toggling leaves in the
        // current world.
        _npcDoorDesk.Use(null);
        _npcDoorDesk = new NpcDoorDesk();
        _npcDoorLedger = new NpcDoorLedger(_world, leaf => Doors.Toggle(_world, leaf), NpcDoorBodies) {
            Worked = NpcDoorSound,
        };
        _npcLocalDoors = new LocalDoorPort(_npcDoorLedger, _npcDoorDesk);
        _npcRemoteDoors = null;
        _npcRemoteFor = null;
        _villagerSpawner.Doors = _npcDoorDesk;
    }

    private void UseNpcDoorPort() {
        // Online play outside the story phase uses the shared port, which may be null until it is
        // ready. Offline play and the story phase use the local port.
        INpcDoorPort port = Online && !InStoryPhase ? NpcSharedDoors() : _npcLocalDoors;
        _npcDoorDesk.Use(port);
    }

    // The remote door port for the current online session, made once per session; null until it is ready.
    private INpcDoorPort NpcSharedDoors() {
        OnlineSession session = _online;
        if (session == null || _npcLocalDoors == null) {
            return null;
        }
        // A new remote port is built only when the session object changes. Repeated calls in one
        // session reuse it.
        if (!ReferenceEquals(_npcRemoteFor, session)) {
            _npcRemoteFor = session;
            _npcRemoteDoors = new RemoteDoorPort(session.SendNpcDoor, _world,
                () => _player.Position,
                () => OnlineInPlay && !InStoryPhase,
                _npcDoorDesk, _npcLocalDoors, NpcDoorSound);
        }
        RemoteDoorPort remote = _npcRemoteDoors;
        if (remote == null || !remote.Ready) {
            return null;
        }
        return remote;
    }

    // Every body a door must not shut on: the player, living mobs, villagers and visible remote players.
    private IEnumerable<DoorBody> NpcDoorBodies() {
        // The enumeration is lazy, so each pass reads current positions. Only villagers carry
        // their own object as the body's owner.
        if (_player.IsAlive) {
            yield return new DoorBody(_player.Position, Player.Width, Player.Height, null);
        }
        foreach (Mob mob in _entities.Mobs) {
            if (mob.IsAlive) {
                yield return new DoorBody(mob.Feet, mob.Kind.Width, mob.Height, null);
            }
        }
        foreach (Villager villager in _villagers) {
            yield return new DoorBody(villager.Feet, Villager.Width, Villager.Height, villager);
        }
        foreach (RemotePlayer remote in _remotes.All) {
            if (remote.Visible) {
                yield return new DoorBody(remote.Feet, Player.Width, Player.Height, null);
            }
        }
    }

    private void NpcDoorSound(NpcDoorLeaf leaf, bool opened) {
        Vector3 centre = leaf.Centre;
        // 2304 is 48 squared, so door sounds farther than 48 blocks from the player are not
        // played.
        if (Vector3.DistanceSquared(centre, _player.Position) > 2304f) {
            return;
        }
        Sfx.PlayVariedAt(opened ? "door_open" : "door_close", centre, 0.35f, 0.06f);
    }

    private bool NpcInDoorway(DoorLeaf door) {
        foreach (DoorBody body in NpcDoorBodies()) {
            // Any single body caught by the door is enough to report the doorway as occupied.
            if (Doors.ShutsOnBody(door, body.Feet, body.Width, body.Height)) {
                return true;
            }
        }
        return false;
    }

    private void NpcDoorsTouched(DoorLeaf door) {
        _npcDoorLedger?.PlayerTouched(door, _npcDoorDesk.Now);
    }

    private IEnumerable<KeyValuePair<(int, int, int), BlockType>> NpcDoorsClean(
        IEnumerable<KeyValuePair<(int, int, int), BlockType>> overrides) {
        // Without a ledger, the overrides pass through unchanged.
        return _npcDoorLedger?.CleanForSave(overrides) ?? overrides;
    }

    private OfficialWindow OfficialUi {
        get {
            // The window is created on first use, and RestartRequested is subscribed only then, so
            // the handler is attached once.
            if (_officialWindow == null) {
                _officialWindow = new OfficialWindow(_widgets);
                _officialWindow.RestartRequested += RestartForLibrary;
            }
            return _officialWindow;
        }
    }

    private bool OfficialWindowUp => _officialWindow?.IsOpen == true && false;

    private bool AtGamemakerBench => false;

    private void ArmOfficial() {
        if (AtGamemakerBench) {
            OfficialJournal.Shared?.Arm(BenchTitle(_screen).ToUpperInvariant());
        }
    }

    /// <summary>
    /// DrawOfficial only calls ArmOfficial. The width, height and dt arguments are not used.
    /// </summary>
    private void DrawOfficial(int uiWidth, int uiHeight, float dt) {
        ArmOfficial();
    }
}
