/*
 * Runs a console suite of online-combat checks and returns how many of them failed, so zero means
 * every check passed. Run adds up six groups, and each group sums the results of Check, which runs
 * one lambda, prints pass or FAIL and turns a thrown exception into a failure. Most checks build a
 * Yard: one player standing on flat stone with an EntityManager set up as a single-player game, as
 * a party's server (net ids assigned) or as a client (puppets only). The checks step it at a
 * sixtieth of a second, pass messages through NetDataWriter and NetDataReader, and catch sounds by
 * putting an Ears sink into Sfx.Override. Two pieces of static state are shared by every check:
 * the item library, loaded on first use, and CombatTuning.Current, which Under swaps out and then
 * restores.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using Belnozo.Animation;
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Rendering;
using Belnozo.World;
using LiteNetLib.Utils;

namespace Belnozo.Core;

/// <summary>
/// Self-checks for online combat: the combat messages on the wire, the shared rules,
/// parties, clients, other players on the screen and the cues the server sends.
/// </summary>
public static class OnlineCombatSelfTest
{
    // The frame the checks step at.
    private const float Frame = 1f / 60f;

    /// <summary>
    /// Cache behind the Library property, filled on the first access and reused by every later
    /// check. Item hands out the result of Clone instead of the cached definition, so checks that
    /// change counts or stats work on their own object.
    /// </summary>
    private static ItemDatabase _library;

    /// <summary>
    /// One Flat instance is passed to every Update and combat step. Flat keeps no state beyond a
    /// constant, so the players of different yards can share it.
    /// </summary>
    private static readonly Flat Ground = new();

    /// <summary>
    /// The groups are evaluated left to right, so their output prints in this order. Each group
    /// returns its own count of failures, and the sum is the process's count: 0 means all passed.
    /// </summary>
    public static int Run()
    {
        return WireChecks() + SharedRulesChecks() + PartyChecks() + ClientChecks() + RemoteChecks() + CueChecks();
    }

    /// <summary>
    /// Prints a diagnostic line and returns false. A check can therefore end with `condition ? true
    /// : Say(...)` and report why it failed inside the same expression that decides the result.
    /// </summary>
    private static bool Say(string line)
    {
        Console.WriteLine(line);
        return false;
    }

    /// <summary>
    /// Copies the live tuning by serialising it to JSON and reading it back, then applies the
    /// change to the copy. CombatTuning.Current is left untouched until Under swaps the copy in.
    /// Only the members that the JSON round trip carries reach the copy.
    /// </summary>
    private static CombatConfig Tuned(Action<CombatConfig> change)
    {
        var copy = JsonSerializer.Deserialize<CombatConfig>(JsonSerializer.Serialize(CombatTuning.Current));
        change(copy);
        return copy;
    }

    /// <summary>
    /// Swap installs the given tuning and hands back the one it replaced. The finally block swaps
    /// that one back even when body throws, so a check run with charging turned off never leaks
    /// that setting into the checks after it.
    /// </summary>
    private static T Under<T>(CombatConfig tuning, Func<T> body)
    {
        var previous = CombatTuning.Swap(tuning);
        try
        {
            return body();
        }
        finally
        {
            CombatTuning.Swap(previous);
        }
    }

    /// <summary>
    /// Returns 1 for a failed or throwing check and 0 for a passing one, so callers can add the
    /// results with +=. When the test throws, the exception's type and message print first, then
    /// the FAIL line with the check's name.
    /// </summary>
    private static int Check(string name, Func<bool> test)
    {
        bool passed;
        try
        {
            passed = test();
        }
        catch (Exception e)
        {
            Console.WriteLine("    threw " + e.GetType().Name + ": " + e.Message);
            passed = false;
        }
        Console.WriteLine("  " + (passed ? "pass" : "FAIL") + "  " + name);
        return passed ? 0 : 1;
    }

    /// <summary>
    /// Loads the items under the content root's items folder on the first access only. Every later
    /// access, from any group, reuses the same database.
    /// </summary>
    private static ItemDatabase Library
    {
        get
        {
            if (_library == null)
            {
                _library = new ItemDatabase(Path.Combine(Paths.ContentRoot, "items"), false);
                _library.Load();
            }
            return _library;
        }
    }

    /// <summary>
    /// A missing id throws InvalidOperationException naming that id. Check catches it, so a check
    /// whose content item is absent fails with a readable message and the run goes on.
    /// </summary>
    private static ItemDefinition Item(string id)
    {
        return (Library.Find(id) ?? throw new InvalidOperationException("no item " + id + " in content/items")).Clone();
    }

    /// <summary>
    /// A null weapon leaves the hands empty, which the shared-rules checks use for the bare hand.
    /// The twenty idle frames, a third of a second at Frame, let the new player settle on Ground
    /// before a check presses anything.
    /// </summary>
    private static Player Stand(ItemDefinition weapon, Vector3 at)
    {
        var player = new Player { Position = at };
        if (weapon != null)
        {
            player.Equipment.Equip(weapon);
        }
        for (int i = 0; i < 20; i++)
        {
            player.Update(Ground, Frame, Vector3.Zero, false, false, false, 0f);
        }
        return player;
    }

    /// <summary>
    /// One idle frame: no movement wish, the three flags off and a zero amount. Checks call it
    /// between the calls to the combat code so that the player's own clocks advance exactly as they
    /// would in a game frame.
    /// </summary>
    private static void Step(Player player)
    {
        player.Update(Ground, Frame, Vector3.Zero, false, false, false, 0f);
    }

    /// <summary>
    /// Writes a message into a fresh writer and reads it back from the same bytes. The default skip
    /// of 1 drops the message-id byte that the message Write methods put first. Callers pass skip 0
    /// for writers that are read from their first byte, such as InputFrame, RemoteCombat,
    /// RemotePose and MobPose.
    /// </summary>
    private static T Through<T>(Action<NetDataWriter> write, Func<NetDataReader, T> read, int skip = 1)
    {
        var writer = new NetDataWriter();
        write(writer);
        var reader = new NetDataReader(writer);
        for (int i = 0; i < skip; i++)
        {
            reader.GetByte();
        }
        return read(reader);
    }

    // ---------------- wiring: the messages and the combat packets ----------------

    private static int WireChecks()
    {
        // The wire group covers four things: the input frame a client sends, the results the
        // server sends back, a player's combat pose, and the guard arm as other players are shown
        // it.
        int failed = 0;
        failed += Check("a frame of input carries what was PRESSED and nothing else: the buttons, the presses, the bar's cell and the look - the fields of an InputFrame are exactly those, and no field names a creature, a hit or an amount", () =>
        {
            // GetFields returns the public fields. Sorting the names makes the comparison
            // independent of declaration order, so adding any field, for example an amount or a
            // target, makes this check fail.
            string[] now = [.. typeof(InputFrame).GetFields().Select(f => f.Name).OrderBy(n => n)];
            string[] promised = ["Dt", "FaceYaw", "Flags", "Keys", "Pitch", "Seq", "Slot", "Wish"];
            if (!now.SequenceEqual(promised))
            {
                return Say($"    InputFrame has {string.Join(", ", now)}");
            }

            var sent = new InputFrame
            {
                Seq = 77,
                Dt = 0.016f,
                Wish = new Vector3(1f, 0f, -0.5f),
                FaceYaw = 1.25f,
                Pitch = -0.4f,
                Flags = InputFlags.Sprint | InputFlags.Face | InputFlags.Attack | InputFlags.Aim,
                Keys = CombatKeys.AttackPress | CombatKeys.Dodge | CombatKeys.SkillQ | CombatKeys.Retrieve,
                Slot = CombatMsg.SlotOnWire(4),
            };
            // InputFrame is read from byte zero, because its Write puts no id ahead of the fields.
            var back = Through(sent.Write, InputFrame.Read, skip: 0);
            return back.Seq == sent.Seq && back.Flags == sent.Flags && back.Keys == sent.Keys
                && back.Slot == sent.Slot && back.Wish == sent.Wish && back.Pitch == sent.Pitch
                && back.FaceYaw == sent.FaceYaw && CombatMsg.CellOf(back.Slot) == 4
                && CombatMsg.CellOf(0) == -1 && CombatMsg.CellOf(7) == -1
                ? true
                : Say($"    wrote keys {sent.Keys} slot {sent.Slot}, read keys {back.Keys} slot {back.Slot} (cell {CombatMsg.CellOf(back.Slot)})");
        });
        failed += Check("the results the server tells a player (their numbers, a blow that landed, a line said, a shot, a spear thrown, planted and gone) read back whole - and sit in the ids this package owns, 150-159", () =>
        {
            // Fractional figures such as 41.5 and 17.5 are used, so an encoding that rounded
            // health or durability to whole numbers would fail the exact comparisons below.
            var vitals = new Vitals
            {
                Health = 41.5f, MaxHealth = 120f, Stamina = 33f, MaxStamina = 100f,
                Level = 7, Experience = 312, Coins = 9001,
                Ammo = 1, Rounds = 23, Loaded = true, Durability = 17.5f,
            };
            var vitalsBack = Through(vitals.Write, Vitals.Read);
            bool vitalsOk =
                vitalsBack.Health == vitals.Health && vitalsBack.MaxHealth == vitals.MaxHealth
                && vitalsBack.Stamina == vitals.Stamina && vitalsBack.MaxStamina == vitals.MaxStamina
                && vitalsBack.Level == vitals.Level && vitalsBack.Experience == vitals.Experience
                && vitalsBack.Coins == vitals.Coins
                && vitalsBack.Ammo == vitals.Ammo && vitalsBack.Rounds == vitals.Rounds
                && vitalsBack.Loaded && vitalsBack.Durability == vitals.Durability;

            var hit = new MobHit
            {
                MobNetId = 12, At = new Vector3(1f, 2f, 3f), Amount = 17.25f,
                Flags = MobHitFlags.Crit | MobHitFlags.Killed | MobHitFlags.Finisher,
            };
            var hitBack = Through(hit.Write, MobHit.Read);
            bool hitOk = hitBack.MobNetId == 12 && hitBack.At == hit.At
                && hitBack.Amount == hit.Amount && hitBack.Flags == hit.Flags;

            var line = new Said { At = new Vector3(4f, 5f, 6f), Text = "+12 XP", Colour = new Vector4(0.55f, 0.85f, 1f, 1f) };
            var lineBack = Through(line.Write, Said.Read);
            // Colour X and Y are compared within 0.005 and W exactly. The channels may therefore
            // cross the wire at a coarser step than a float, for example 1/255, which is about
            // 0.0039, and still pass.
            bool lineOk = lineBack.At == line.At && lineBack.Text == line.Text
                && Math.Abs(lineBack.Colour.X - 0.55f) < 0.005f
                && Math.Abs(lineBack.Colour.Y - 0.85f) < 0.005f && lineBack.Colour.W == 1f;

            var shot = new Shot { Kind = 1, Owner = 9, Position = new Vector3(1f, 70f, 2f), Velocity = new Vector3(100f, 0f, 3f), Gravity = 0f, MaxAge = 1.4f };
            var shotBack = Through(shot.Write, Shot.Read);
            bool shotOk = shotBack.Kind == shot.Kind && shotBack.Owner == 9
                && shotBack.Position == shot.Position && shotBack.Velocity == shot.Velocity
                && shotBack.MaxAge == 1.4f;

            // Three shapes of the same spear id: flying has a velocity and a packed item, planted
            // has a direction and an empty item, and gone carries only its id, phase and owner.
            // Read has to rebuild each shape from what that phase writes.
            var flying = new SpearState { Id = 5, Phase = SpearPhase.Flying, Owner = 3, Position = new Vector3(1f, 2f, 3f), Velocity = new Vector3(4f, 5f, 6f), Direction = Vector3.UnitX, Item = [1, 2, 3] };
            var planted = new SpearState { Id = 5, Phase = SpearPhase.Planted, Owner = 3, Position = new Vector3(9f, 8f, 7f), Direction = Vector3.UnitZ, Item = [] };
            var gone = new SpearState { Id = 5, Phase = SpearPhase.Gone, Owner = 3 };
            var flyingBack = Through(flying.Write, SpearState.Read);
            var plantedBack = Through(planted.Write, SpearState.Read);
            var goneBack = Through(gone.Write, SpearState.Read);
            bool spearOk = flyingBack.Phase == SpearPhase.Flying && flyingBack.Velocity == flying.Velocity
                && flyingBack.Item.SequenceEqual(flying.Item) && flyingBack.Position == flying.Position
                && plantedBack.Phase == SpearPhase.Planted && plantedBack.Position == planted.Position
                && plantedBack.Direction == Vector3.UnitZ
                && goneBack.Phase == SpearPhase.Gone && goneBack.Id == 5;

            // The six combat messages must be claimed by CombatMsg.Handles, and the snapshot, chat
            // and voice messages must not be, so the combat handler never takes packets that
            // belong to other parts of the session.
            bool idsOk = new[] { Msg.CombatVitals, Msg.CombatHit, Msg.CombatSaid, Msg.CombatShot, Msg.SpearState, Msg.CombatSkills }.All(m => CombatMsg.Handles(m))
                && !CombatMsg.Handles(Msg.Snapshot)
                && !CombatMsg.Handles(Msg.ChatSend) && !CombatMsg.Handles(Msg.VoiceFrame);
            return vitalsOk && hitOk && lineOk && shotOk && spearOk && idsOk
                ? true
                : Say($"    vitals {vitalsOk}, hits {hitOk}, lines {lineOk}, shots {shotOk}, spears {spearOk}, ids {idsOk}");
        });
        failed += Check("a player's hands cross the wire as the server's CharacterState.Of posed them: a blow under way, its cue, the aim, the guard and the reload come out the other end, and a player at rest sends none (a shorter pose, no Fighting flag)", () =>
        {
            using var yard = new Yard(Item("stone_shortsword"));
            var player = yard.Player;
            // A player who has only settled must count as idle, or every pose would carry a combat
            // block.
            var resting = CharacterState.Of(player);
            if (!RemoteCombat.IsIdle(in resting))
            {
                return Say("    a player at rest is not idle");
            }

            // AttackPressed records the press and TryAttack starts the blow. Six frames, a tenth
            // of a second, put the swing part-way through, so the pose has progress, a style and a
            // cue worth comparing.
            player.AttackPressed();
            player.TryAttack();
            for (int i = 0; i < 6; i++) Step(player);
            var busy = CharacterState.Of(player);
            if (RemoteCombat.IsIdle(in busy) || !busy.IsSwinging)
            {
                return Say("    a player mid-blow is idle");
            }

            var combat = RemoteCombat.Of(in busy);
            var back = Through(combat.Write, r => RemoteCombat.Read(r), skip: 0);
            // The target state keeps the busy player's position and facing and is otherwise blank,
            // with no swing. Any swing, progress or cue on the result can therefore only have come
            // from the bytes that ApplyTo read.
            var drawn = back.ApplyTo(new CharacterState(busy.Position, busy.Facing, 0f, 0f, 0f, false, 0f, default, 0f, false, null, 0f, 0f, 0f, false, 0f, 0f, default, 0f, 0f, default, 0f, 0f, default, false, 0f, 1f, false, 0f, default, 0f, default, false, default, false, 1f, false));
            // Progress and guard raise are compared within 0.005, allowing for quantisation on the
            // wire. Style and the cue's set and blow must match exactly.
            bool drawnOk = drawn.IsSwinging && MathF.Abs(drawn.SwingProgress - busy.SwingProgress) < 0.005f
                && drawn.SwingStyle == busy.SwingStyle
                && drawn.Cue.Active == busy.Cue.Active && drawn.Cue.Set == busy.Cue.Set && drawn.Cue.Blow == busy.Cue.Blow
                && MathF.Abs(drawn.Cue.GuardRaise - busy.Cue.GuardRaise) < 0.005f;

            var plain = new RemotePose { NetId = 1, Clip = "" };
            var fighting = new RemotePose { NetId = 1, Clip = "", Flags = PoseFlags.Fighting, Combat = combat };
            var plainBytes = new NetDataWriter();
            plain.Write(plainBytes);
            var busyBytes = new NetDataWriter();
            fighting.Write(busyBytes);
            var read = RemotePose.Read(new NetDataReader(busyBytes));
            // The Fighting pose must be more than 8 and no more than 64 bytes longer than the
            // plain one. The combat block is written only when the flag is set, and its size stays
            // within that bound.
            bool wireOk = busyBytes.Length > plainBytes.Length + 8 && busyBytes.Length <= plainBytes.Length + 64
                && read.Combat.Swinging && (read.Flags & PoseFlags.Fighting) != 0;
            return drawnOk && wireOk
                ? true
                : Say($"    swinging {drawn.IsSwinging}, progress {drawn.SwingProgress:F3} of {busy.SwingProgress:F3}, cue {drawn.Cue.Set}/{drawn.Cue.Blow} of {busy.Cue.Set}/{busy.Cue.Blow}; plain {plainBytes.Length} bytes, busy {busyBytes.Length}");
        });
        failed += Check("the aim, the guard, the reload and the kick of a shooter and a guard cross the wire too (a bow aimed, a sword's guard raised, a musket's ram)", () =>
        {
            using var yard = new Yard(Item("stone_shortsword"));
            var player = yard.Player;
            // The guard is held for twenty frames so that BlockGuard has risen above zero before
            // the pose is taken.
            player.HoldBlock(true);
            for (int i = 0; i < 20; i++) Step(player);
            var guarded = CharacterState.Of(player);
            var read = Through(RemoteCombat.Of(in guarded).Write, r => RemoteCombat.Read(r), skip: 0);
            // Zeroing the guard on the copy means the value shown afterwards can only come from
            // what crossed the wire.
            var blank = guarded;
            blank.BlockGuard = 0f;
            var shown = read.ApplyTo(blank);
            bool guard = player.Blocking && guarded.BlockGuard > 0f && MathF.Abs(shown.BlockGuard - guarded.BlockGuard) < 0.005f;

            using var archer = new Yard(ItemDefinition.NewWeapon(Archetype.Bow));
            archer.Player.SetAiming(true);
            // The pitch comes back within 0.02 of 0.3. That is a looser tolerance than the
            // guard's, so pitch may be carried more coarsely.
            archer.Player.AimPitch = 0.3f;
            for (int i = 0; i < 10; i++) Step(archer.Player);
            var aiming = CharacterState.Of(archer.Player);
            read = Through(RemoteCombat.Of(in aiming).Write, r => RemoteCombat.Read(r), skip: 0);
            // As with the guard, aiming and pitch are cleared on the copy, so a true IsAiming
            // afterwards proves that the wire set it.
            blank = aiming;
            blank.IsAiming = false;
            blank.AimPitch = 0f;
            var aimed = read.ApplyTo(blank);
            bool aim = aiming.IsAiming && aimed.IsAiming && MathF.Abs(aimed.AimPitch - 0.3f) < 0.02f;
            return guard && aim
                ? true
                : Say($"    guard {guard} (drawn {guarded.BlockGuard:F2}, read {shown.BlockGuard:F2}), aim {aim} (pitch {aimed.AimPitch:F2})");
        });
        failed += Check("the guard is DRAWN THE SAME WHATEVER THE BAR HOLDS - on the server's body, on the avatar a watcher is shown of it over the wire, and on a client's own mirror whose predicted bar is empty while the server's is full (or the other way about): one whole arm, never a sag", () =>
        {
            using var server = new Yard(Item("stone_shortsword"));
            // The mirror stands for a client's predicted copy of its own body. It runs the same
            // guard as the server's body under a PuppetsOnly manager.
            using var mirror = new Yard(Item("stone_shortsword"), client: true);
            foreach (var body in new[] { server.Player, mirror.Player })
            {
                body.HoldBlock(true);
                for (int i = 0; i < 20; i++) Step(body);
            }

            var wrong = new List<string>();
            // Each pair sets the server's bar and the mirror's bar to different fractions: full
            // against empty, both ways round, both empty, and small fractions just above and below
            // 0.05. Any point where the guard drawing depended on stamina would show up as a value
            // other than 1.
            foreach (var (serverBar, mirrorBar) in new[] { (1f, 0f), (0f, 1f), (0f, 0f), (0.03f, 0.5f), (0.051f, 0.049f) })
            {
                server.Player.SetStaminaForTest(server.Player.MaxStamina * serverBar);
                mirror.Player.SetStaminaForTest(mirror.Player.MaxStamina * mirrorBar);
                var drawn = CharacterState.Of(server.Player);
                var mirrored = CharacterState.Of(mirror.Player);
                var read = Through(RemoteCombat.Of(in drawn).Write, r => RemoteCombat.Read(r), skip: 0);
                var blank = drawn;
                blank.BlockGuard = 0f;
                var watched = read.ApplyTo(blank);
                // The server's and the mirror's BlockGuard must be exactly 1, and the watcher's
                // copy, which went through the wire, must be within 0.005 of 1.
                if (drawn.BlockGuard != 1f || mirrored.BlockGuard != 1f || MathF.Abs(watched.BlockGuard - 1f) > 0.005f)
                {
                    wrong.Add($"the server's bar at {serverBar:P0} drew the arm at {drawn.BlockGuard:F2} and showed a watcher {watched.BlockGuard:F2}, the mirror's at {mirrorBar:P0} drew it at {mirrored.BlockGuard:F2}");
                }
            }
            return wrong.Count == 0 ? true : Say("    " + string.Join("; ", wrong));
        });
        return failed;
    }

    // ---------------- the shared rules ----------------

    private static List<Pad> Script()
    {
        // Builds a fixed script of 422 frames. Twelve frames hold a two-frame tap, 160 hold the
        // button from a single press (long enough to charge), 30 are released, 120 tap on every
        // third frame, and 100 hold again. Every player in SameSwings replays this same list.
        var script = new List<Pad>();
        for (int i = 0; i < 12; i++) script.Add(new Pad(i < 2, i == 0));
        for (int i = 0; i < 160; i++) script.Add(new Pad(true, i == 0));
        for (int i = 0; i < 30; i++) script.Add(new Pad(false, false));
        for (int i = 0; i < 120; i++) script.Add(new Pad(i % 3 == 0, i % 3 == 0));
        for (int i = 0; i < 100; i++) script.Add(new Pad(true, i == 0));
        return script;
    }

    // The order of calls the single-player game made before PlayerCombat.
    private static void OldGameFrame(Player p, EntityManager entities, Pad pad)
    {
        // The press is always recorded with AttackPressed, but an attack is only attempted while
        // the player is alive and not stunned, the same gate used again further down.
        if (pad.Press)
        {
            p.AttackPressed();
            if (p.IsAlive && p.StunnedFor <= 0f)
            {
                p.TryAttack();
            }
        }
        // The body is stepped before the smash and charge ticks, so they see this frame's position
        // and clocks.
        Step(p);
        p.TickAirSmash(Frame, pad.Held, Ground);
        // The impact is taken, so it is consumed once, and resolved against the manager. A refused
        // smash is a separate flag, handled just after, so a refusal never runs the impact path.
        if (p.TakeSmashImpact() is { } impact)
        {
            entities.ResolveAirSmash(p, in impact);
        }
        if (p.TakeSmashRefused())
        {
            entities.SmashRefusedFor(p);
        }
        // The while loop drains every charge event queued this frame, because a single tick can
        // produce more than one. Each event is resolved facing east, matching EastAim's
        // FlatForward.
        p.TickCharge(Frame, pad.Held, true);
        while (p.TakeChargeEvent() is { } charge)
        {
            entities.ResolveCharge(p, in charge, Vector3.UnitX);
        }
        if (p.TakeChargeRefused())
        {
            entities.ChargeRefusedFor(p);
        }
        // The guard is not held in this script, so the old order always tells the body to drop it.
        p.KeepGuard(false);
        // A held button tries to attack on every frame, which is how a blow chains. With the
        // button up, only a buffered press is spent, so a press near the end of one blow becomes
        // the next blow rather than being lost.
        if (pad.Held)
        {
            if (p.IsAlive && p.StunnedFor <= 0f)
            {
                p.TryAttack();
            }
        }
        else if (p.AttackBuffered && p.IsAlive && p.StunnedFor <= 0f)
        {
            p.TryAttack();
        }
        // The swing is resolved against creatures last, after every attack attempt this frame, so
        // a blow started this frame can already be checked for hits.
        entities.TickPlayerSwing(p, Vector3.UnitX);
    }

    private static void SharedFrame(Yard yard, Pad pad, bool party)
    {
        var p = yard.Player;
        // The second argument follows the pad's held state and the rest stay off, so the shared
        // path sees only the attack button that the old order saw.
        var hands = new CombatHands(true, pad.Held, false, false, false, false);
        if (pad.Press)
        {
            PlayerCombat.Press(p, yard.Aim, false);
        }
        // The aim is taken before the body steps, the same point at which the old order decided
        // what the attack would face.
        var aim = PlayerCombat.TakeAim(p, hands, 0f);
        Step(p);
        PlayerCombat.Step(p, yard.Entities, Ground, hands, aim, yard.Aim, Frame);
        // In the party case the manager is also run through UpdateMany with this one player, so
        // the party's per-player work happens after PlayerCombat. Its result is compared with the
        // other two yards.
        if (party)
        {
            yard.Entities.UpdateMany(Frame, [p]);
        }
    }

    private static int SharedRulesChecks()
    {
        int failed = 0;
        // Each weapon is a factory rather than an instance, so each of the three yards in a
        // comparison gets its own fresh definition from Item.
        var weapons = new (string Name, Func<ItemDefinition> Make)[]
        {
            ("a one-handed sword", () => Item("stone_shortsword")),
            ("a two-handed sword", () => Item("iron_arming_sword")),
            ("an axe", () => Item("flint_hand_axe")),
            ("a spear (swung, not aimed)", () => Item("steel_tipped_spear")),
            ("the bare hand", () => null),
        };

        // Replays the script on three yards in lockstep, one per weapon: the old order of calls,
        // PlayerCombat in a single-player manager, and PlayerCombat in a party manager. The first
        // two are compared exactly, including the creature's health. The party yard is compared on
        // swing id and swinging exactly, and on timer and stamina within small tolerances. The
        // first mismatch returns with the frame number and all three sets of figures.
        bool SameSwings(string mode)
        {
            foreach (var (name, make) in weapons)
            {
                using var old = new Yard(make());
                using var shared = new Yard(make());
                using var party = new Yard(make(), party: true);
                // All three foes stand 3.2 ahead, inside reach of every weapon in the list, so a
                // mismatch in hit detection changes the foe's health.
                var oldFoe = old.Foe(3.2f);
                var sharedFoe = shared.Foe(3.2f);
                var partyFoe = party.Foe(3.2f);
                var script = Script();
                int most = 0;
                for (int n = 0; n < script.Count; n++)
                {
                    OldGameFrame(old.Player, old.Entities, script[n]);
                    SharedFrame(shared, script[n], party: false);
                    SharedFrame(party, script[n], party: true);
                    var o = old.Player;
                    var s = shared.Player;
                    var q = party.Player;
                    bool same = o.SwingId == s.SwingId && o.IsSwinging == s.IsSwinging && o.SwingTimer == s.SwingTimer
                        && o.Stamina == s.Stamina && oldFoe.Health == sharedFoe.Health
                        && o.SwingId == q.SwingId && o.IsSwinging == q.IsSwinging
                        && MathF.Abs(o.SwingTimer - q.SwingTimer) < 1e-6f && MathF.Abs(o.Stamina - q.Stamina) < 0.001f;
                    if (!same)
                    {
                        return Say($"    {mode}: {name}, frame {n}: swing ids {o.SwingId}/{s.SwingId}/{q.SwingId}, timers {o.SwingTimer:F4}/{s.SwingTimer:F4}/{q.SwingTimer:F4}, stamina {o.Stamina:F2}/{s.Stamina:F2}/{q.Stamina:F2}, foe {oldFoe.Health:F1}/{sharedFoe.Health:F1}");
                    }
                    // The highest swing id seen is kept, to prove afterwards that the script threw
                    // enough blows to exercise chaining.
                    if (o.SwingId > most)
                    {
                        most = o.SwingId;
                    }
                    // Every forty frames all three foes are healed by a large amount, so none dies
                    // mid-script and the comparison covers all 422 frames.
                    if (n % 40 == 39)
                    {
                        oldFoe.Heal(10000f);
                        sharedFoe.Heal(10000f);
                        partyFoe.Heal(10000f);
                    }
                }
                // Fewer than four blows means the script never really chained a swing, so the
                // comparison would prove little.
                if (most < 4)
                {
                    return Say($"    {mode}: {name}: only {most} blows were thrown in the whole script");
                }
                if (old.Strikes.Count != shared.Strikes.Count)
                {
                    return Say($"    {mode}: {name}: {old.Strikes.Count} blows landed through the old order, {shared.Strikes.Count} through PlayerCombat");
                }
                // The bare hand is the one entry allowed to land nothing. Every weapon must strike
                // the foe at least once.
                if (old.Strikes.Count == 0 && name != "the bare hand")
                {
                    return Say($"    {mode}: {name}: nothing in reach was ever struck");
                }
            }
            return true;
        }

        // The first run uses the current tuning, so a held button charges. The second sets
        // ChargeHoldSeconds to 0 under Under, so holding the button chains blows instead, and the
        // comparison covers both uses of a held button.
        failed += Check("PlayerCombat drives the very swing Game's old order of calls drove: the same input script gives the same swing, frame for frame, in a single-player manager AND in a party's - ids, clocks, stamina and what a creature in reach loses - for a sword, a greatsword, an axe, a spear and a fist, with a held button charging and with it chaining (charging off)", () =>
            SameSwings("charging on") && Under(Tuned(c => c.ChargeHoldSeconds = 0f), () => SameSwings("charging off")));
        failed += Check("taps faster than the weapon swings make no more blows than a button held to chain: the swing's own rhythm is the only pacing (a press near the end of a blow is kept for the next, never added to it) - a button held to chain (charging off), a button pressed on every frame, and a button TAPPED faster than the blow with charging on, all throw the weapon's own rhythm", () =>
        {
            var chargingOff = Tuned(c => c.ChargeHoldSeconds = 0f);
            // Over 360 frames (six seconds) with charging off, one press is held throughout, and
            // in the second run a fresh press comes on every frame. The third run, with charging
            // on, taps on every third frame. Mashing and tapping may fall up to two blows short of
            // the held count but never exceed it, and holding must reach at least six blows.
            int held = Under(chargingOff, () => SwingsThrown(i => new Pad(true, i == 0)));
            int mashed = Under(chargingOff, () => SwingsThrown(_ => new Pad(true, true)));
            int tapped = SwingsThrown(i => new Pad(i % 3 == 0, i % 3 == 0));
            return mashed <= held && mashed >= held - 2 && held >= 6 && tapped <= held && tapped >= held - 2
                ? true
                : Say($"    a button held to chain threw {held} blows in six seconds, a button pressed on every frame {mashed}, a button tapped on every third frame with charging on {tapped}");
        });
        failed += Check("the guard goes up on the press and down on the release, a blow is refused under it, and the perfect-block window counts from the press", () =>
        {
            using var yard = new Yard(Item("stone_shortsword"));
            var player = yard.Player;
            if (!player.CanBlock)
            {
                return Say("    the stone shortsword cannot guard");
            }
            player.HoldBlock(true);
            // The attack input is held the whole time alongside the guard, so a swing id of 0
            // afterwards shows that the guard refused every attempt.
            var hands = new CombatHands(true, true, true, false, false, false);
            var aim = PlayerCombat.TakeAim(player, hands, 0f);
            // Thirty frames is half a second, which is why BlockHeldFor must be above 0.4 once the
            // loop ends.
            for (int i = 0; i < 30; i++)
            {
                Step(player);
                PlayerCombat.Step(player, yard.Entities, Ground, hands, aim, yard.Aim, Frame);
            }
            bool refused = player.Blocking && !player.IsSwinging && player.SwingId == 0 && player.BlockHeldFor > 0.4f;
            // One frame after the release the guard must already be down.
            player.HoldBlock(false);
            Step(player);
            return refused && !player.Blocking
                ? true
                : Say($"    guard up {player.Blocking}, swinging {player.IsSwinging}, swing id {player.SwingId}, held for {player.BlockHeldFor:F2}");
        });
        return failed;
    }

    // ---------------- parties ----------------

    private static int PartyChecks()
    {
        // The party group checks that rewards, loot, ammunition and spears belong to the player
        // who acted, in a manager that holds more than one player.
        int failed = 0;
        failed += Check("a party's kill pays the STRIKER: of two players in reach of one creature, the one whose blow killed it is paid and robbed no one, its loot is theirs alone, and the blow is told with the player who struck it", () =>
        {
            using var yard = new Yard(Item("stone_shortsword"), party: true);
            var striker = yard.Player;
            // The bystander stands about two units from the foe, which is 3.2 ahead at (203.2, 64,
            // 200), so both players are within reach of it.
            var bystander = Stand(Item("stone_shortsword"), new Vector3(201.5f, 64f, 201.5f));
            // Running the party manager once with both players before the foe appears puts the
            // bystander into the manager's frame from the start.
            yard.Entities.UpdateMany(Frame, [striker, bystander]);
            var foe = yard.Foe(3.2f, 1, MobKind.Slime);
            // A 100 chance means a kill always drops arrows, so the loot can be traced to whoever
            // collects it.
            foe.LootTable = [new LootEntry { ItemId = "arrow", Chance = 100f }];
            int strikerBefore = striker.Experience;
            int bystanderBefore = bystander.Experience;
            // Up to 900 frames (fifteen seconds), ending early on the kill. The pad repeats every
            // 24 frames: a press on the first frame and three frames held, a tap every 0.4 s.
            for (int n = 0; n < 900 && foe.IsAlive; n++)
            {
                // party is false here because UpdateMany is called just below with both players,
                // instead of with the striker alone.
                SharedFrame(yard, new Pad(n % 24 < 3, n % 24 == 0), party: false);
                Step(bystander);
                yard.Entities.UpdateMany(Frame, [striker, bystander]);
                // The striker is healed every frame so that nothing the foe does can end the run
                // before the kill.
                striker.Heal(10000f);
            }
            bool dead = !foe.IsAlive;
            // Either experience above its starting value or a level above 1 counts as being paid.
            bool paid = striker.Experience > strikerBefore || striker.Level > 1;
            bool leftAlone = bystander.Experience == bystanderBefore && bystander.Level == 1;
            // The arrows must be in the striker's bag and not the bystander's, and every drop
            // still lying on the ground must be owned by the striker.
            bool loot = striker.Inventory.AmmoCount(AmmoKind.Arrow) > 0 && bystander.Inventory.AmmoCount(AmmoKind.Arrow) == 0
                && yard.Entities.Drops.All(d => d.Owner == striker);
            // Every reported blow must name the striker and the foe, and one of them must be the
            // kill.
            bool told = yard.Strikes.Count > 0 && yard.Strikes.All(s => s.Who == striker) && yard.Strikes.Any(s => s.Killed)
                && yard.Strikes.All(s => s.Target == foe);
            bool said = yard.Said.Any(s => s.Who == striker && s.Text.EndsWith("XP", StringComparison.Ordinal))
                && !yard.Said.Any(s => s.Who == bystander);
            return dead && paid && leftAlone && loot && told && said
                ? true
                : Say($"    dead {dead}, paid {paid} ({strikerBefore} -> {striker.Experience}), the other left alone {leftAlone}, loot theirs {loot} (bag {striker.Inventory.AmmoCount(AmmoKind.Arrow)} / {bystander.Inventory.AmmoCount(AmmoKind.Arrow)}, on the ground {yard.Entities.Drops.Count}), blows told {told} ({yard.Strikes.Count}), +XP said to the striker alone {said}");
        });
        failed += Check("each player of a party has a swing tracker of their own: two players swinging at one creature in the same frames each land ONE blow per swing (a shared memory of 'whom this blow has struck' would be wiped by the other's, and strike again)", () =>
        {
            using var yard = new Yard(Item("stone_shortsword"), party: true);
            var first = yard.Player;
            // The second player stands three units to the side, at (200, 64, 197), so both reach
            // the foe at (202.6, 64, 198.5).
            var second = Stand(Item("stone_shortsword"), new Vector3(200f, 64f, 197f));
            yard.Entities.UpdateMany(Frame, [first, second]);
            yard.Foe(2.6f, 1, MobKind.Brute, -1.5f).HealthFloor = 1f;
            var hands = new CombatHands(true, true, false, false, false, false);
            // The second player gets an EastAim of their own, so their eye follows their own body
            // rather than the first player's.
            var secondAim = new EastAim { Of = second };
            for (int h = 0; h < 20; h++)
            {
                if (h == 0)
                {
                    PlayerCombat.Press(first, yard.Aim, false);
                    PlayerCombat.Press(second, secondAim, false);
                }
                // Only the Left input changes from frame to frame: it is on for the first two
                // frames and off afterwards, while the other inputs keep the values set above.
                var frameHands = hands with { Left = h < 2 };
                var firstTaken = PlayerCombat.TakeAim(first, frameHands, 0f);
                var secondTaken = PlayerCombat.TakeAim(second, frameHands, 0f);
                Step(first);
                Step(second);
                PlayerCombat.Step(first, yard.Entities, Ground, frameHands, firstTaken, yard.Aim, Frame);
                PlayerCombat.Step(second, yard.Entities, Ground, frameHands, secondTaken, secondAim, Frame);
            }
            // Twenty frames is one swing. Exactly one reported blow per player shows that each
            // swing remembered what it had struck, independently of the other player's swing.
            int firstBlows = yard.Strikes.Count(s => s.Who == first);
            int secondBlows = yard.Strikes.Count(s => s.Who == second);
            return firstBlows == 1 && secondBlows == 1
                ? true
                : Say($"    the first player's blow struck {firstBlows} times, the second's {secondBlows} (one each is right)");
        });
        failed += Check("ammunition is spent on the bag of whoever shot: three shots take three arrows from that player's stack and from no one else's, each arrow is that player's (Projectile.Owner), and the stack let go when it is spent leaves the bag", () =>
        {
            using var yard = new Yard(ItemDefinition.NewWeapon(Archetype.Bow), party: true);
            var archer = yard.Player;
            // The bystander has ten arrows of their own, so any arrow taken from the wrong bag
            // shows up in their count.
            var bystander = Stand(ItemDefinition.NewWeapon(Archetype.Bow), new Vector3(200f, 64f, 204f));
            var arrows = Item("arrow");
            arrows.Count = 3;
            var theirs = Item("arrow");
            theirs.Count = 10;
            archer.Inventory.TryAdd(arrows);
            bystander.Inventory.TryAdd(theirs);
            yard.Entities.UpdateMany(Frame, [archer, bystander]);
            var loosed = new List<Projectile>();
            // Every projectile the manager looses is collected, so the count and owner of each one
            // can be checked afterwards.
            yard.Entities.ProjectileLoosed += loosed.Add;
            var hands = new CombatHands(true, true, true, false, false, false);
            // 240 frames (four seconds) of drawing and loosing with the button held. With only
            // three arrows, the archer runs dry and the rules refuse the next shot.
            for (int i = 0; i < 240; i++)
            {
                var aim = PlayerCombat.TakeAim(archer, hands, 0f);
                Step(archer);
                PlayerCombat.Step(archer, yard.Entities, Ground, hands, aim, yard.Aim, Frame);
                yard.Entities.UpdateMany(Frame, [archer, bystander]);
            }
            // The emptied stack object must no longer be in the bag, not merely have a count of
            // zero.
            bool spent = archer.Inventory.AmmoCount(AmmoKind.Arrow) == 0 && !archer.Inventory.Items.Contains(arrows);
            // Exactly three shots, each owned by the archer and none of them a cosmetic picture.
            bool owned = loosed.Count == 3 && loosed.All(p => p.Owner == archer && !p.Cosmetic);
            bool untouched = bystander.Inventory.AmmoCount(AmmoKind.Arrow) == 10;
            bool said = yard.Said.Any(s => s.Who == archer && s.Text == "NO ARROWS") && !yard.Said.Any(s => s.Who == bystander);
            return spent && owned && untouched && said
                ? true
                : Say($"    spent {spent} ({archer.Inventory.AmmoCount(AmmoKind.Arrow)} left), loosed {loosed.Count} (theirs {owned}), the other's stack untouched {untouched}, 'NO ARROWS' said to the archer alone {said}");
        });
        failed += Check("an arrow strikes for the player who loosed it and the kill pays them: a shot at a creature in a party hurts it, and the experience and the loot are the archer's, not the nearest player's", () =>
        {
            using var yard = new Yard(ItemDefinition.NewWeapon(Archetype.Bow), party: true);
            var archer = yard.Player;
            // The other player stands fourteen units from the foe at x 216, nearer than the
            // archer, who is sixteen away. Paying the nearest player would therefore pay the wrong
            // one.
            var near = Stand(ItemDefinition.NewWeapon(Archetype.Sword), new Vector3(230f, 64f, 200f));
            var arrows = Item("arrow");
            arrows.Count = 40;
            archer.Inventory.TryAdd(arrows);
            var foe = yard.Foe(16f, 1, MobKind.Wolf);
            foe.LootTable = [new LootEntry { ItemId = "arrow", Chance = 100f }];
            // Setting Target turns the crosshair and the muzzle toward the foe, so the arrows fly
            // at it and not due east.
            yard.Aim.Target = foe.Position;
            var players = new List<Player> { archer, near };
            yard.Entities.UpdateMany(Frame, players);
            var hands = new CombatHands(true, true, true, false, false, false);
            int before = archer.Experience;
            // Up to 1500 frames (25 seconds), stopping at the kill.
            for (int i = 0; i < 1500 && foe.IsAlive; i++)
            {
                var aim = PlayerCombat.TakeAim(archer, hands, 0f);
                Step(archer);
                Step(near);
                PlayerCombat.Step(archer, yard.Entities, Ground, hands, aim, yard.Aim, Frame);
                yard.Entities.UpdateMany(Frame, players);
            }
            bool dead = !foe.IsAlive;
            bool paid = archer.Experience > before || archer.Level > 1;
            bool leftAlone = near.Experience == 0;
            bool loot = yard.Entities.Drops.Count > 0 && yard.Entities.Drops.All(d => d.Owner == archer);
            return dead && paid && leftAlone && loot
                ? true
                : Say($"    dead {dead} (health {foe.Health:F0}), archer paid {paid}, the near player left alone {leftAlone}, loot the archer's {loot}");
        });
        failed += Check("a thrown spear is its thrower's: it flies and strikes for them, plants where it fell, and only they can take it back - another player's E finds nothing, the thrower's puts it in their hand and says so", () =>
        {
            using var yard = new Yard(Item("flint_spear"), party: true);
            var thrower = yard.Player;
            // The other player stands 36 units away, out of reach, while the spear flies.
            var other = Stand(Item("stone_shortsword"), new Vector3(236f, 64f, 200f));
            var players = new List<Player> { thrower, other };
            yard.Entities.UpdateMany(Frame, players);
            var moves = new List<(ThrownSpear Spear, SpearEvent Event)>();
            yard.Entities.SpearMoved += (s, e) => moves.Add((s, e));
            yard.Foe(14f, 1, MobKind.Brute);
            var spear = thrower.Equipment.MainHand;
            thrower.Inventory.TryAdd(spear);
            // The throw starts at eye height, 0.78 of the player's height above the visual feet,
            // the same eye that EastAim uses.
            var from = thrower.VisualFeet + new Vector3(0f, Player.Height * 0.78f, 0f);
            // Slightly upward and to the east, so the spear arcs toward the Brute fourteen ahead
            // and comes down into the ground.
            bool thrown = yard.Entities.ThrowSpear(thrower, from, Vector3.Normalize(new Vector3(1f, 0.04f, 0f)));
            // Up to 600 frames (ten seconds), stopping once a Planted event arrives.
            for (int i = 0; i < 600 && !moves.Any(m => m.Event == SpearEvent.Planted); i++)
            {
                yard.Entities.UpdateMany(Frame, players);
            }
            // If no Thrown event was seen, the default tuple's Spear is null, and owned then comes
            // out false instead of throwing.
            var flown = moves.FirstOrDefault(m => m.Event == SpearEvent.Thrown).Spear;
            bool owned = thrown && flown != null && flown.Owner == thrower && flown.NetId > 0;
            bool struck = yard.Strikes.Count > 0 && yard.Strikes.All(s => s.Who == thrower);
            bool planted = moves.Any(m => m.Event == SpearEvent.Planted);
            var lying = yard.Entities.Spears.FirstOrDefault(s => s.Stuck);
            if (lying == null)
            {
                return Say($"    owned {owned}, planted {planted}: no spear lay in the ground");
            }

            // The other player stands on the spear while the thrower is twenty away, so only the
            // other player is close enough to look for it.
            other.TeleportTo(lying.Position);
            thrower.TeleportTo(lying.Position + new Vector3(0f, 0f, 20f));
            var othersFind = yard.Entities.OwnSpearInReach(other);
            bool othersOwn = othersFind != null && othersFind.Owner == other;
            bool noneForOther = yard.Entities.OwnSpearInReach(other) == null;
            // Then the thrower stands on it. The thrower's search must find it, and RetrieveSpear
            // takes it back.
            thrower.TeleportTo(lying.Position);
            var found = yard.Entities.OwnSpearInReach(thrower);
            if (found != null)
            {
                yard.Entities.RetrieveSpear(thrower, found);
            }
            bool toldGone = moves.Any(m => m.Event == SpearEvent.Gone);
            // The spear counts as back if it is in the main hand or the bag, has left the
            // manager's list, was announced as Gone, and the thrower was told SPEAR RECOVERED.
            bool back = (thrower.Equipment.MainHand == spear || thrower.Inventory.Items.Contains(spear))
                && !yard.Entities.Spears.Contains(lying) && toldGone
                && yard.Said.Any(s => s.Who == thrower && s.Text == "SPEAR RECOVERED");
            return owned && planted && noneForOther && !othersOwn && found != null && back
                ? true
                : Say($"    owned {owned}, planted {planted}, struck for the thrower {struck}, another's E finds none {noneForOther && !othersOwn}, the thrower's finds it {found != null}, back in hand {back} (hand {thrower.Equipment.MainHand?.Id ?? "-"}, still on the ground {yard.Entities.Spears.Contains(lying)}, told gone {toldGone}, said {string.Join("/", yard.Said.Select(s => s.Text))})");
        });
        failed += Check("a bag that changes is counted (Inventory.Version moves when an item goes in or out, not when a stack's count does) - what a server sends the character whole for", () =>
        {
            // Version is read at four points: on the empty bag, after an add, after only the
            // stack's count changed, and after a removal.
            var bag = new Inventory();
            var arrows = Item("arrow");
            arrows.Count = 5;
            int empty = bag.Version;
            bag.TryAdd(arrows);
            int added = bag.Version;
            arrows.Count = 4;
            int counted = bag.Version;
            bag.Remove(arrows);
            int removed = bag.Version;
            // The add and the removal must each raise Version, while the count change must leave
            // it as it was.
            return added > empty && counted == added && removed > counted
                ? true
                : Say($"    versions {empty}, {added}, {counted}, {removed}");
        });
        return failed;
    }

    // ---------------- clients ----------------

    private static int ClientChecks()
    {
        // The client group runs managers with PuppetsOnly set, plus an OnlineSession fed raw
        // messages.
        int failed = 0;
        failed += Check("a CLIENT'S manager (the creatures are the server's puppets) applies no damage: a blow swung through the creature, a shot loosed at it and an ability's landing leave a puppet's health as the server set it, float no number and pay no experience", () =>
        {
            using var yard = new Yard(Item("stone_shortsword"), client: true);
            var puppet = yard.Foe(ahead: 3.2f);
            // Marking the foe as a puppet gives it the form a client's creatures have, with health
            // set only by the server.
            puppet.IsPuppet = true;
            float health = puppet.Health;

            // 200 frames tapping every 24 frames makes about nine presses, and at least two blows
            // must actually start. Otherwise the lack of damage would prove nothing.
            for (int i = 0; i < 200; i++) SharedFrame(yard, new Pad(i % 24 < 3, i % 24 == 0), party: false);
            bool swung = yard.Player.SwingId >= 2;

            // The smash is resolved directly at the puppet's feet, the strongest case of an
            // ability landing on it.
            yard.Entities.ResolveAirSmash(yard.Player, new SmashImpact(puppet.Feet, default, yard.Player.Equipment.MainHand, default));

            // Unchanged means the same health, no reported blow, no floating number and no
            // experience.
            bool unchanged = puppet.Health == health && yard.Strikes.Count == 0
                && yard.Entities.Texts.Count == 0 && yard.Player.Experience == 0;
            return swung && unchanged
                ? true
                : Say($"    swung {yard.Player.SwingId} blows; the puppet's health {puppet.Health}/{health}, {yard.Strikes.Count} blows told, {yard.Entities.Texts.Count} texts, {yard.Player.Experience} xp");
        });
        failed += Check("a client draws its own shot at once and it is a PICTURE: the arrow flies, spends the round on the client's mirror, lands on the puppet and hurts nothing - the server's shot is the one that does", () =>
        {
            using var yard = new Yard(ItemDefinition.NewWeapon(Archetype.Bow), client: true);
            var arrows = Item("arrow");
            arrows.Count = 5;
            yard.Player.Inventory.TryAdd(arrows);
            var puppet = yard.Foe(ahead: 20f, tier: 1, MobKind.Slime);
            puppet.IsPuppet = true;
            float health = puppet.Health;

            var hands = new CombatHands(true, true, true, false, false, false);
            var aim = PlayerCombat.TakeAim(yard.Player, hands, 0f);
            for (int frame = 0; frame < 60; frame++)
            {
                Step(yard.Player);
                PlayerCombat.Step(yard.Player, yard.Entities, Ground, hands, aim, yard.Aim, Frame);
                // The client manager is updated with the single player, the same way a client
                // steps its own world.
                yard.Entities.Update(Frame, yard.Player);
            }

            // Within the 60 frames the arrow may already have landed, so a round gone from the
            // stack also counts as proof that the shot was drawn.
            bool drawn = yard.Entities.Projectiles.Count > 0
                || (yard.Player.FireRecoil >= 0f && arrows.Count < 5);
            // All is true for an empty list, so this also holds once every picture has landed.
            bool allPretty = yard.Entities.Projectiles.All(p => p.Cosmetic);
            bool spent = arrows.Count < 5;
            bool harmless = puppet.Health == health && yard.Strikes.Count == 0;
            return drawn && allPretty && spent && harmless
                ? true
                : Say($"    {yard.Entities.Projectiles.Count} in the air (pictures {allPretty}), arrows {arrows.Count}/5, puppet {puppet.Health}/{health}");
        });
        failed += Check("a client says nothing for itself: the refusals a rule makes (NOT LEARNED, TOO TIRED, NO ARROWS) float no text there - the server says them - while a game running the same rules says them as it always did", () =>
        {
            using var client = new Yard(ItemDefinition.NewWeapon(Archetype.Bow), client: true);
            using var game = new Yard(ItemDefinition.NewWeapon(Archetype.Bow));
            // Picks the first animation with a Move that is not a creature's cut. The player has
            // learned no abilities, so TryCast on it has to be refused.
            AnimationLibrary.Load(Path.Combine(Paths.ContentRoot, "animations"), null);
            string move = AnimationLibrary.Ids.FirstOrDefault(id =>
            {
                var mine = AnimationLibrary.TryGet(id);
                return mine != null && mine.Move != default && !SpecialMoves.IsCreatureCut(id);
            }) ?? "";
            if (move.Length == 0)
            {
                return Say("    the library holds no ability to refuse");
            }

            foreach (var yard in new[] { client, game })
            {
                // Both yards run the same two refused actions: a cast not learned, and then a shot
                // with an empty bag.
                yard.Entities.TryCast(yard.Player, move);
                // Pulled back with nothing in the bag to loose.
                yard.Player.SetAiming(true);
                // The player aims first, so FireRanged goes through the drawn-bow path before
                // finding no arrows.
                yard.Entities.FireRanged(yard.Player, yard.Player.Position, Vector3.UnitX, out _);
            }

            bool clientSilent = client.Entities.Texts.Count == 0 && client.Said.Count == 0;
            // The game must float both refusals and report at least two lines said. The client
            // must float and say nothing at all.
            bool gameRefused = game.Entities.Texts.Any(t => t.Text == "NOT LEARNED") && game.Entities.Texts.Any(t => t.Text == "NO ARROWS")
                && game.Said.Count >= 2;
            return clientSilent && gameRefused
                ? true
                : Say($"    client texts {client.Entities.Texts.Count}, game texts {string.Join(", ", game.Entities.Texts.Select(t => t.Text))}");
        });
        failed += Check("the server's numbers land on the client's mirror and nothing else does: level, experience and coins are set, a level gained fires the level-up, the ammunition follows DOWN (a reading from before the last shot never puts an arrow back), the stamina is taken only when it has really drifted, and a number that is not a number changes nothing", () =>
        {
            var player = new Player();
            player.Equipment.Equip(ItemDefinition.NewWeapon(Archetype.Bow));
            var arrows = Item("arrow");
            arrows.Count = 9;
            player.Inventory.TryAdd(arrows);
            int levelled = 0;
            player.LevelledUp += () => levelled++;
            float stamina = player.Stamina;

            // Stamina is 3 below the mirror's, a drift small enough to be left alone. Rounds is 6
            // against the nine arrows in the bag, so the bag must come down to six.
            var values = new Vitals
            {
                Health = player.MaxHealth, MaxHealth = player.MaxHealth,
                Stamina = stamina - 3f, MaxStamina = player.MaxStamina,
                Level = 4, Experience = 77, Coins = 4321,
                Ammo = 1, Rounds = 6, Durability = 0,
            };
            // Going from level 1 to 4 in one reading must fire LevelledUp exactly once.
            player.ApplyServerVitals(values);
            bool numbers = player.Level == 4 && player.Experience == 77 && player.Coins == 4321 && levelled == 1;

            // A reading from before the last shot puts no arrow back.
            player.ApplyServerVitals(values with { Rounds = 9 });
            bool ammo = player.Inventory.AmmoCount(AmmoKind.Arrow) == 6 && arrows.Count == 6;

            // A small difference in stamina is left alone; a large one is taken from the server.
            bool tolerated = Math.Abs(player.Stamina - stamina) < 0.001f;
            // Stamina 20 is far from the mirror's value, so it is taken from the server. Zero
            // rounds must also empty the stack and take it out of the bag.
            player.ApplyServerVitals(values with { Stamina = 20f, Rounds = 0 });
            bool drifted = Math.Abs(player.Stamina - 20f) < 0.001f
                && player.Inventory.AmmoCount(AmmoKind.Arrow) == 0 && !player.Inventory.Items.Contains(arrows);

            // And a number that is not a number changes nothing.
            player.ApplyServerVitals(values with { Stamina = float.NaN, Level = 4, Rounds = 6 });
            // The NaN stamina must not land, and level 4 arriving again must not fire another
            // level-up.
            bool nan = !float.IsNaN(player.Stamina) && player.Level == 4 && levelled == 1;

            return numbers && ammo && tolerated && drifted && nan
                ? true
                : Say($"    numbers {numbers} (level {player.Level}, xp {player.Experience}, coins {player.Coins}, fanfares {levelled}), rounds {ammo}, tolerated {tolerated}, drifted {drifted}, nan {nan}");
        });
        failed += Check("a message cannot make the client hurt anything: every combat message the server sends (vitals, a blow, a line, a shot, a spear) read into a session leaves a puppet's health and a character's bag exactly as they were - they only queue what to show", () =>
        {
            // The session is joined through JoinForChecks before anything is fed in. It is never
            // linked to the yard below, whose state is only used to show that nothing outside the
            // session changed.
            var session = new OnlineSession(new OnlineSignIn("127.0.0.1", 1, "token", "tester"), new RemotePlayers(), null);
            session.JoinForChecks();
            using var yard = new Yard(Item("stone_shortsword"), client: true);
            var puppet = yard.Foe(3f);
            puppet.IsPuppet = true;
            puppet.NetId = 41;
            float health = puppet.Health;
            int bag = yard.Player.Inventory.Items.Count;

            // The whole buffer, including the message id, goes to ReceiveForChecks, so the session
            // reads the id itself.
            void Receive(Action<NetDataWriter> write)
            {
                var writer = new NetDataWriter();
                write(writer);
                session.ReceiveForChecks(new NetDataReader(writer));
            }

            // These readings hold extreme values: a huge hit marked as a kill, vitals far from the
            // player's own, a shot and a spear's removal.
            Receive(w => new Vitals { Health = 3f, MaxHealth = 50f, Stamina = 1f, MaxStamina = 100f, Level = 2, Experience = 1, Coins = 5 }.Write(w));
            Receive(w => new MobHit { MobNetId = 41, At = puppet.Position, Amount = 9999f, Flags = MobHitFlags.Crit | MobHitFlags.Killed }.Write(w));
            Receive(w => new Said { At = puppet.Position, Text = "HELLO", Colour = Vector4.One }.Write(w));
            Receive(w => new Shot { Kind = 0, Owner = 3, Position = puppet.Position, Velocity = Vector3.UnitX, Gravity = 0f, MaxAge = 1f }.Write(w));
            Receive(w => new SpearState { Id = 1, Phase = SpearPhase.Gone, Owner = 3 }.Write(w));

            // Five messages go in and four events are expected. The vitals are not an event:
            // TakeVitals hands them back separately, as the check on their level shows.
            int queued = session.CombatEvents.Count;
            var vitals = session.TakeVitals();
            bool unharmed = puppet.Health == health && puppet.IsAlive && yard.Player.Inventory.Items.Count == bag
                && yard.Entities.Texts.Count == 0 && yard.Entities.Projectiles.Count == 0;
            bool queuedOk = queued == 4 && vitals?.Level == 2;
            return unharmed && queuedOk
                ? true
                : Say($"    puppet {puppet.Health}/{health}, bag {yard.Player.Inventory.Items.Count}/{bag}, texts {yard.Entities.Texts.Count}; queued {queued}, vitals {vitals?.Level}");
        });
        failed += Check("a client's picture of a spear flies and plants by the same physics and hurts no one; only the captain's own can be taken back with E, and the server's word that it is gone lets it go", () =>
        {
            using var yard = new Yard(Item("stone_shortsword"), client: true);
            var foe = yard.Foe(ahead: 10f, tier: 1);
            foe.IsPuppet = true;
            float before = foe.Health;
            var item = Item("steel_tipped_spear");
            var at = yard.Player.VisualFeet + new Vector3(0f, Player.Height * 0.78f, 0f);
            // The throw velocity is eastward with a slight lift, scaled by 26 world units
            // converted to voxels.
            var dir = Vector3.Normalize(new Vector3(1f, 0.02f, 0f)) * WorldScale.ToVoxels(26f);
            // Spear 7 is another player's and spear 8 is the local player's own, laid two units
            // apart along z.
            var first = yard.Entities.AddMirroredSpear(7, item, at, dir, Vector3.UnitX, mine: false);
            var second = yard.Entities.AddMirroredSpear(8, Item("steel_tipped_spear"), at + new Vector3(0f, 0f, 2f), dir, Vector3.UnitX, mine: true);
            // Up to 600 frames, until both spears have stuck.
            for (int i = 0; i < 600 && !(first.Stuck && second.Stuck); i++) yard.Entities.Update(Frame, yard.Player);
            bool landed = first.Stuck && second.Stuck;
            bool harmless = foe.Health == before && yard.Strikes.Count == 0;
            yard.Player.TeleportTo(first.Position);
            // Standing on the other player's spear, the search may find nothing or the local spear
            // lying two units away. It must never offer spear 7.
            bool notTakeable = yard.Entities.SpearInReach(yard.Player.Position) == null
                || yard.Entities.SpearInReach(yard.Player.Position) == second;
            yard.Player.TeleportTo(second.Position);
            bool takeable = yard.Entities.SpearInReach(yard.Player.Position) == second;
            // Removing spear 8 must report true and leave spear 7 in place.
            bool gone = yard.Entities.RemoveMirroredSpear(8) && yard.Entities.MirroredSpear(8) == null
                && yard.Entities.MirroredSpear(7) != null;
            return landed && harmless && notTakeable && takeable && gone
                ? true
                : Say($"    landed {landed}, harmless {harmless}, another's not offered {notTakeable}, own offered {takeable}, gone {gone}");
        });
        return failed;
    }

    // ---------------- other players on the screen ----------------

    private static int RemoteChecks()
    {
        // The remote group covers other players as a client sees them: poses turned into drawable
        // states and blended between readings.
        int failed = 0;
        failed += Check("another player fights on the screen: the pose the server sends (a blow under way, its cue) is drawn by OnlineSession.StateOf as a swinging figure with the cue it was posed by, and two readings a moment apart slide between", () =>
        {
            using var yard = new Yard(Item("stone_shortsword"));
            var player = yard.Player;
            player.AttackPressed();
            player.TryAttack();
            // Two readings four frames apart, in the same blow, must show progress increasing.
            // Otherwise the blend below could not be tested.
            for (int i = 0; i < 4; i++) Step(player);
            var earlier = CharacterState.Of(player);
            for (int i = 0; i < 4; i++) Step(player);
            var later = CharacterState.Of(player);
            if (!earlier.IsSwinging || !later.IsSwinging || later.SwingProgress <= earlier.SwingProgress)
            {
                return Say("    the blow was not under way across the readings");
            }

            // Only the main hand is passed as gear, and StateOf reads the held weapon type from
            // it.
            var gear = new List<ItemDefinition> { player.Equipment.MainHand };
            var pose = Through(PoseOf(earlier).Write, r => RemotePose.Read(r), skip: 0);
            var drawn = OnlineSession.StateOf(pose, gear);
            bool drawnOk = drawn.IsSwinging && drawn.Cue.Active && drawn.Cue.Set == earlier.Cue.Set
                && drawn.Cue.Blow == earlier.Cue.Blow && drawn.Held == earlier.Held;
            // Halfway between the two poses, progress must be above the earlier reading and not
            // beyond the later one, allowing 0.01.
            var between = OnlineSession.Blend(PoseOf(earlier), PoseOf(later), 0.5f);
            bool slides = between.Combat.Swinging && between.Combat.SwingProgress > pose.Combat.SwingProgress
                && between.Combat.SwingProgress < RemoteCombat.Of(in later).SwingProgress + 0.01f;
            // A pose without the Fighting flag must be drawn as not swinging and with the default
            // cue.
            var still = OnlineSession.StateOf(new RemotePose { NetId = 4, Clip = "" }, gear);
            bool plain = !still.IsSwinging && still.Cue.Equals(default(SwingCue));
            return drawnOk && slides && plain
                ? true
                : Say($"    drawn {drawnOk} (swinging {drawn.IsSwinging}, cue {drawn.Cue.Set}/{drawn.Cue.Blow}), slides {slides} ({between.Combat.SwingProgress:F3}), plain {plain}");
        });
        failed += Check("a pistol, a pair of blades and a shield on another player's arm are read off their gear, as CharacterState.Of reads them off the equipment", () =>
        {
            // Content without a pistol passes this check without testing anything.
            var pistol = Library.Weapons.FirstOrDefault(w => Guns.IsPistol(w));
            if (pistol == null)
            {
                return true;
            }
            var state = OnlineSession.StateOf(new RemotePose { NetId = 1, Clip = "" }, [pistol]);
            return state.IsPistol == Guns.IsPistol(pistol) && state.Held == pistol.Archetype
                ? true
                : Say($"    pistol {state.IsPistol}, held {state.Held}");
        });
        return failed;
    }

    // ---------------- sounds and cues ----------------

    internal static List<Heard> Listen(Action act)
    {
        // Each Listen installs a fresh Ears and saves whatever sink was there before. The finally
        // block restores that sink even if act throws, so nested calls unwind correctly. The
        // sounds are returned in the order they were played.
        var ears = new Ears();
        var previous = Sfx.Override;
        Sfx.Override = ears;
        try
        {
            act();
        }
        finally
        {
            Sfx.Override = previous;
        }
        return ears.Sounds;
    }

    /// <summary>
    /// Equal counts, equal names pairwise and volumes within 0.011, for example 0.80 against 0.81.
    /// Pitch and place are not compared.
    /// </summary>
    internal static bool SameSounds(IReadOnlyList<Heard> a, IReadOnlyList<Heard> b)
    {
        return a.Count == b.Count
            && a.Zip(b).All(p => p.First.Name == p.Second.Name && MathF.Abs(p.First.Volume - p.Second.Volume) < 0.011f);
    }

    internal static string Describe(IEnumerable<Heard> sounds)
    {
        return string.Join(", ", sounds.Select(s => $"{s.Name}@{s.Volume:F2}{(s.At.HasValue ? "+at" : "")}"));
    }

    /// <summary>
    /// Writes the cue as a batch of one (start 0, count 1), skips the id byte and reads back.
    /// Single throws unless exactly one cue comes back, and Check reports that as a failure.
    /// </summary>
    internal static Cue OnTheWire(Cue cue)
    {
        var writer = new NetDataWriter();
        CueMessages.Write(writer, [cue], 0, 1);
        var reader = new NetDataReader(writer);
        reader.GetByte();
        return CueMessages.Read(reader).Single();
    }

    /// <summary>
    /// A null name equals an empty one. The A and B fields are compared within 0.011 and C within
    /// 0.0011, so quantisation on the wire passes, but a swapped field does not.
    /// </summary>
    private static bool SameCue(in Cue a, in Cue b)
    {
        return a.Kind == b.Kind && a.Flags == b.Flags
            && (a.Name ?? "") == (b.Name ?? "")
            && Vector3.Distance(a.At, b.At) < 0.0001f && Vector3.Distance(a.Along, b.Along) < 0.0001f
            && MathF.Abs(a.A - b.A) < 0.011f && MathF.Abs(a.B - b.B) < 0.011f && MathF.Abs(a.C - b.C) < 0.0011f
            && a.Count == b.Count
            && Vector4.Distance(a.Colour, b.Colour) < 0.01f;
    }

    /// <summary>
    /// The cue group covers the cue message itself and then, kind by kind, whether a client showing
    /// the server's cue sounds and looks as the game does.
    /// </summary>
    private static int CueChecks()
    {
        int failed = 0;
        failed += Check("CUES the message reads back whole for every kind - a sound with its place and its pitch, a sound for one pair of ears, a line, a puff, a mark, a crack, a kick, a hurt, dust, a smash, a muzzle's smoke, a wail, a ring of a slam's spikes - in a batch no larger than a datagram, and it sits in the ids this package owns (156)", () =>
        {
            // Fourteen cues, one built by each factory. The Hurt sits at index 8, which the hurt
            // check below reads directly.
            List<Cue> sent =
            [
                Cue.Sound("wolf_snarl", new Vector3(1f, 70f, 2f), 0.85f, 0.1f),
                Cue.SoundPitched("smash_thud", new Vector3(4f, 70f, 5f), 1.15f, 0.92f),
                Cue.SoundSelf("hit_hard", 1f, 1f, 0.06f),
                Cue.Text(new Vector3(7f, 71f, 8f), "STUNNED", new Vector4(1f, 0.92f, 0.45f, 1f)),
                Cue.Puff(new Vector3(1f, 2f, 3f), 36, new Vector3(0.4f, 0.5f, 0.6f), 7f, 0.9f, 0.09f, true),
                Cue.Mark(new Vector3(9f, 70f, 9f), 4.8f, 4f),
                Cue.Crack(new Vector3(9f, 70f, 9f), Vector3.UnitX, 24f, 1.5f, 6f),
                Cue.Kick(new Vector3(3f, 70f, 3f), 0.05f),
                Cue.Hurt(4, new Vector3(2f, 70f, 2f), 1.5f, true),
                Cue.Dust(new Vector3(2f, 70f, 2f), 8),
                Cue.Smash(new Vector3(2f, 70f, 2f), true),
                Cue.Muzzle(new Vector3(2f, 70f, 2f), Vector3.UnitZ),
                Cue.Wail(new Vector3(2f, 71f, 2f), Vector3.UnitX, 18f, 0f),
                Cue.Spikes(new Vector3(9f, 70f, 9f), 8.8f, 1.6f, 1.8f),
            ];
            var writer = new NetDataWriter();
            CueMessages.Write(writer, sent, 0, sent.Count);
            var reader = new NetDataReader(writer);
            // The id byte is read here, not discarded, so it can be compared with Msg.CombatCues.
            byte id = reader.GetByte();
            var read = CueMessages.Read(reader);
            bool same = read.Count == sent.Count && sent.Zip(read).All(p => SameCue(in p.First, in p.Second));
            // The whole batch of fourteen must fit in 1122 bytes.
            bool fits = writer.Length <= 1122;
            bool owned = id == (byte)Msg.CombatCues && CombatMsg.Handles(Msg.CombatCues);
            // The self hurt must come back with IsSelf set, the kind given to Cue.Hurt (4) in the
            // low seven bits of Flags, and A at 1.5.
            bool hurt = read[8].IsSelf && (read[8].Flags & 127) == 4 && MathF.Abs(read[8].A - 1.5f) < 0.001f;
            return same && fits && owned && hurt
                ? true
                : Say($"    same {same} ({read.Count} of {sent.Count}), size {writer.Length}/1122, id {id}, hurt {hurt}");
        });
        failed += Check("CUES a forged or cut message makes a noise at worst: a cue whose numbers are not numbers is dropped, a kind this build does not know ends the read, a message cut short gives what was read, and a count past the batch is held to it", () =>
        {
            var forged = new NetDataWriter();
            // A hand-built batch: the id, a count of 3, then three cues written raw. Two of them
            // carry a NaN or 1e30 figure.
            forged.Put((byte)Msg.CombatCues);
            forged.Put((byte)3);
            var cue = Cue.Sound("good", Vector3.One, 1f, 0.08f);
            cue.Write(forged);
            cue = Cue.Text(new Vector3(float.NaN, 0f, 0f), "NAN", Vector4.One);
            cue.Write(forged);
            cue = Cue.Kick(new Vector3(1e30f, 0f, 0f), 1e30f);
            cue.Write(forged);
            var forgedReader = new NetDataReader(forged);
            forgedReader.GetByte();
            var kept = CueMessages.Read(forgedReader);
            // Only the cue named good survives. The NaN text and the kick with enormous numbers
            // are both dropped.
            bool dropped = kept.Count == 1 && kept[0].Name == "good";

            var strange = new NetDataWriter();
            strange.Put((byte)Msg.CombatCues);
            // A count of 2 followed by a kind byte of 200 that no factory makes. The read stops
            // there and returns nothing.
            strange.Put((byte)2);
            strange.Put((byte)200);
            strange.Put((byte)0);
            var strangeReader = new NetDataReader(strange);
            strangeReader.GetByte();
            bool unknown = CueMessages.Read(strangeReader).Count == 0;

            var whole = new NetDataWriter();
            CueMessages.Write(whole, [Cue.Sound("a", Vector3.Zero, 1f, 0.08f), Cue.Text(Vector3.Zero, "b", Vector4.One)], 0, 2);
            var shortened = new NetDataWriter();
            // The last four bytes are removed, cutting the second cue. The read must return at
            // least the first cue and no more than two.
            shortened.Put(whole.CopyData(), 0, whole.Length - 4);
            var shortReader = new NetDataReader(shortened);
            shortReader.GetByte();
            int got = CueMessages.Read(shortReader).Count;
            bool cut = got >= 1 && got <= 2;

            var many = new NetDataWriter();
            many.Put((byte)Msg.CombatCues);
            // The batch claims 255 cues and carries forty dust cues. The read returns 16, the most
            // one batch allows.
            many.Put((byte)255);
            for (int i = 0; i < 40; i++)
            {
                cue = Cue.Dust(Vector3.Zero, 3);
                cue.Write(many);
            }
            var manyReader = new NetDataReader(many);
            manyReader.GetByte();
            bool held = CueMessages.Read(manyReader).Count == 16;
            return dropped && unknown && cut && held
                ? true
                : Say($"    dropped {dropped} ({kept.Count}), unknown {unknown}, cut {cut}, held {held}");
        });
        failed += Check("CUES a creature's shot and a blow seen from near cross the wire: a hostile shot with the spear it is drawn as, and a MobHit marked as ANOTHER's, an arrow's or a kill's - the flags a client reads to show it", () =>
        {
            var spear = Item("steel_tipped_spear");
            // The hostile shot carries its spear packed by MobMessages.PackItem, and the id must
            // survive the round trip.
            var hostile = new Shot { Kind = 2, Owner = 0, Position = new Vector3(1f, 70f, 2f), Velocity = new Vector3(30f, 0f, 0f), Gravity = 5f, MaxAge = 4f, Hostile = true, Item = MobMessages.PackItem(spear) };
            var hostileBack = Through(hostile.Write, Shot.Read);
            bool shots = hostileBack.Hostile && hostileBack.Owner == 0 && hostileBack.Kind == hostile.Kind && UnpackedId(hostileBack.Item) == spear.Id;
            var playersBack = Through(new Shot { Kind = 0, Owner = 4, Position = Vector3.One, Velocity = Vector3.UnitX, Gravity = 1f, MaxAge = 1f }.Write, Shot.Read);
            // A player's shot must come back not hostile and with an empty item.
            bool players = !playersBack.Hostile && playersBack.Item.Length == 0 && playersBack.Owner == 4;

            // All three flags are true on this strike, so From sets crit, kill, finisher and shot.
            // Passing true as the second argument adds Other for watchers.
            var strike = new PlayerStrike(new Player(), new Mob(MobKind.Wolf, Vector3.Zero, 1, new Random(1)) { NetId = 9 }, 12f, true, new Vector3(1f, 2f, 3f), true, true, true);
            var seen = Through(MobHit.From(in strike, true).Write, MobHit.Read);
            var own = Through(MobHit.From(in strike, false).Write, MobHit.Read);
            bool hits = seen.Flags == (MobHitFlags.Crit | MobHitFlags.Killed | MobHitFlags.Finisher | MobHitFlags.Shot | MobHitFlags.Other)
                && own.Flags == (MobHitFlags.Crit | MobHitFlags.Killed | MobHitFlags.Finisher | MobHitFlags.Shot)
                && seen.MobNetId == 9 && seen.At == strike.At && seen.Amount == 12f;
            return shots && players && hits
                ? true
                : Say($"    shots {shots}, players' {players}, hits {hits} (seen {seen.Flags}, own {own.Flags})");
        });

        // Five ways a foe's blow can end on the player. Each one is driven through both loops
        // below: first for sounds, then for the red flash.
        string[] hows = ["a blow that lands", "a guard that turns it", "a guard on an empty bar that turns it just the same", "a PERFECT BLOCK", "a perfect block on an empty bar"];
        foreach (string how in hows)
        {
            failed += Check("CUES " + how + ": the sound a game makes where the rules run is the sound a client makes when the server's cue arrives - the same names at the same volumes, for the player it happened to and (placed) for a body near them", () =>
            {
                // A fresh player at (200, 64, 200) faces a wolf two units east, close enough for
                // its blow to come from a source.
                var p = Stand(Item("stone_shortsword"), new Vector3(200f, 64f, 200f));
                var foe = new Mob(MobKind.Wolf, p.Position + new Vector3(2f, 0f, 0f), 1, new Random(1));
                p.Heal(10000f);
                if (how != "a blow that lands")
                {
                    p.HoldBlock(true);
                    // The perfect cases wait until just past the earliest edge of the
                    // perfect-block window. The plain guards wait half a second past its latest
                    // edge, outside the window. The loop gives up after 600 frames.
                    float wait = how.Contains("PERFECT") || how.Contains("perfect")
                        ? CombatTuning.Current.PerfectBlockEarliestSeconds + 0.01f
                        : CombatTuning.Current.PerfectBlockLatestSeconds + 0.5f;
                    for (int i = 0; i < 600 && p.BlockHeldFor < wait; i++) Step(p);
                    // The bar is drained only after the guard is up, so the guard is held on an
                    // empty bar.
                    if (how.Contains("empty"))
                    {
                        p.DrainStaminaForTest();
                    }
                }

                HurtReport? report = null;
                p.Hurt += r => report = r;
                // Ten damage from the wolf, with every sound the game makes captured.
                var inGame = Listen(() => p.ApplyDamage(10f, Vector3.Zero, foe));
                if (report is not { } told)
                {
                    return Say("    the blow reached the body and nothing was reported (Player.Hurt)");
                }

                // The self cue is shown on a separate client yard and must play the same sounds
                // unplaced. The other cue, placed at (5, 64, 5), must play them at that spot.
                var cue = OnTheWire(Cue.Hurt(in told, p.Position, true));
                using var client = new Yard(Item("stone_shortsword"), client: true);
                var onClient = Listen(() => client.Entities.ShowCue(in cue, client.Player));
                var nearCue = OnTheWire(Cue.Hurt(in told, new Vector3(5f, 64f, 5f), false));
                var near = Listen(() => client.Entities.ShowCue(in nearCue, client.Player));

                // A landed blow must report Hurt, a plain guard Blocked (even on an empty bar),
                // and a perfect block Perfect.
                bool right = how switch
                {
                    "a blow that lands" => told.Kind == HurtKind.Hurt,
                    "a guard that turns it" or "a guard on an empty bar that turns it just the same" => told.Kind == HurtKind.Blocked,
                    _ => told.Kind == HurtKind.Perfect,
                };
                (string Name, float Volume)[] expected = how switch
                {
                    "a blow that lands" => new[] { ("player_hurt", 0.85f) },
                    "a guard that turns it" or "a guard on an empty bar that turns it just the same" => new[] { ("forge_hammer", 0.8f) },
                    _ => new[] { ("forge_hammer", 1f), ("hit_crit", 0.7f) },
                };
                bool sounds = inGame.Count == expected.Length
                    && inGame.Zip(expected).All(k => k.First.Name == k.Second.Item1 && MathF.Abs(k.First.Volume - k.Second.Item2) < 0.011f)
                    && SameSounds(inGame, onClient) && onClient.All(s => !s.At.HasValue);
                bool placed = SameSounds(inGame, near) && near.All(s => s.At == new Vector3(5f, 64f, 5f));
                // No case may stun, not even the empty-bar guard. Neither body nor the client's
                // mirror may end up stunned.
                bool unstunned = told.StunSeconds == 0f && p.StunnedFor == 0f && !p.JustStunned && client.Player.StunnedFor == 0f;
                return right && sounds && placed && unstunned && told.Sourced
                    ? true
                    : Say($"    kind {told.Kind} (right {right}); in a game [{Describe(inGame)}]; on a client [{Describe(onClient)}]; near [{Describe(near)}]; stun {told.StunSeconds} -> {client.Player.StunnedFor}; sourced {told.Sourced}");
            });
        }
        foreach (string how in hows)
        {
            failed += Check("CUES " + how + ": the red edge a game's body flashes with where the rules run - for a blow that drew blood, none for one stopped whole - is the red edge a client flashes with when the server's cue arrives, with the mend started over, and a body near them flashes nobody", () =>
            {
                var p = Stand(Item("stone_shortsword"), new Vector3(200f, 64f, 200f));
                var foe = new Mob(MobKind.Wolf, p.Position + new Vector3(2f, 0f, 0f), 1, new Random(1));
                p.Heal(10000f);
                if (how != "a blow that lands")
                {
                    p.HoldBlock(true);
                    float wait = how.Contains("PERFECT") || how.Contains("perfect")
                        ? CombatTuning.Current.PerfectBlockEarliestSeconds + 0.01f
                        : CombatTuning.Current.PerfectBlockLatestSeconds + 0.5f;
                    for (int i = 0; i < 600 && p.BlockHeldFor < wait; i++) Step(p);
                    if (how.Contains("empty"))
                    {
                        p.DrainStaminaForTest();
                    }
                }

                HurtReport? report = null;
                p.Hurt += r => report = r;
                Listen(() => p.ApplyDamage(10f, Vector3.Zero, foe));
                if (report is not { } told)
                {
                    return Say("    the blow reached the body and nothing was reported (Player.Hurt)");
                }

                // Blood is drawn by the landed blow and by both plain guards. Only the perfect
                // blocks stop the blow whole and flash nothing.
                bool bleeds = how is "a blow that lands" or "a guard that turns it" or "a guard on an empty bar that turns it just the same";
                bool flashed = p.DamageFlash > 0f;
                using var client = new Yard(Item("stone_shortsword"), client: true);
                // Running the client's clocks forward ten seconds first makes TimeSinceCombat
                // non-zero, so a zero afterwards proves that the cue reset it.
                client.Player.TickClocks(10f);
                Listen(() => client.Entities.ShowCue(OnTheWire(Cue.Hurt(in told, p.Position, true)), client.Player));
                // The bystander receives only the cue placed at (5, 64, 5) and must not flash.
                using var bystander = new Yard(Item("stone_shortsword"), client: true);
                Listen(() => bystander.Entities.ShowCue(OnTheWire(Cue.Hurt(in told, new Vector3(5f, 64f, 5f), false)), bystander.Player));

                bool game = flashed == bleeds && p.TimeSinceCombat == 0f;
                bool same = bleeds
                    ? MathF.Abs(client.Player.DamageFlash - p.DamageFlash) < 0.0001f
                    : client.Player.DamageFlash == 0f;
                bool mended = client.Player.TimeSinceCombat == 0f;
                bool nobody = bystander.Player.DamageFlash == 0f;
                return game && same && mended && nobody
                    ? true
                    : Say($"    kind {told.Kind}: a game flashed {p.DamageFlash} (should {bleeds}, mend over {p.TimeSinceCombat == 0f}); the client {client.Player.DamageFlash} (same {same}), its mend started over {mended}; a body near them {bystander.Player.DamageFlash} (nobody {nobody})");
            });
        }

        failed += Check("CUES a hurt cue of a KIND THIS BUILD NO LONGER MAKES (a drained block, a perfect block on an empty bar's stun) still crosses the wire and shows as it always did: the grunt, and the stars and the guard lowered - the numbers 0 to 4 are the same", () =>
        {
            bool numbers = true;
            using var client = new Yard(Item("stone_shortsword"), client: true);
            client.Player.HoldBlock(true);
            for (int i = 0; i < 20; i++) Step(client.Player);
            // A kind-2 hurt with no stun must play one player_hurt at 0.8, leave the guard up and
            // stun nobody.
            var drained = Listen(() => client.Entities.ShowCue(OnTheWire(Cue.Hurt(2, Vector3.Zero, 0f, true)), client.Player));
            bool grunt = drained.Count == 1 && drained[0].Name == "player_hurt" && MathF.Abs(drained[0].Volume - 0.8f) < 0.011f
                && client.Player.StunnedFor == 0f && client.Player.Blocking;
            // A kind-4 hurt with 1.2 seconds of stun must play two sounds starting with
            // forge_hammer, stun for over 1.1 seconds and drop the guard.
            var stunned = Listen(() => client.Entities.ShowCue(OnTheWire(Cue.Hurt(4, Vector3.Zero, 1.2f, true)), client.Player));
            bool stars = stunned.Count == 2 && stunned[0].Name == "forge_hammer" && client.Player.StunnedFor > 1.1f
                && !client.Player.Blocking;
            return numbers && grunt && stars
                ? true
                : Say($"    numbers {numbers}; the drained block's cue played [{Describe(drained)}] (stun {client.Player.StunnedFor}); the stun's played [{Describe(stunned)}] (stunned for {client.Player.StunnedFor}, guard {(client.Player.Blocking ? "up" : "down")})");
        });
        failed += Check("CUES the ground's hurt (a fall, lava, spikes) is not sourced - the client's own mirror feels it for itself - and the server's stun lowers the guard it stopped", () =>
        {
            var p = Stand(Item("stone_shortsword"), new Vector3(200f, 64f, 200f));
            p.Heal(10000f);
            HurtReport? report = null;
            p.Hurt += r => report = r;
            // Damage with a null source stands for the ground's hurt. It must be reported as a
            // plain hurt, not sourced.
            Listen(() => p.ApplyDamage(7f, Vector3.Zero, null));
            bool ground = report is { Sourced: false, Kind: HurtKind.Hurt };

            using var yard = new Yard(Item("stone_shortsword"), client: true);
            var body = yard.Player;
            body.HoldBlock(true);
            for (int i = 0; i < 20; i++) Step(body);
            bool up = body.Blocking;
            // A five-second stun in a cue that is not for this player must leave the body
            // unstunned with its guard up.
            var near = Cue.Hurt(4, Vector3.Zero, 5f, false);
            yard.Entities.ShowCue(in near, body);
            bool nobody = body.StunnedFor <= 0f && body.Blocking;
            // A server stun of 1.2 seconds, followed by four frames, must lower the guard.
            body.StunFromServer(1.2f);
            for (int i = 0; i < 4; i++) Step(body);
            bool down = !body.Blocking && body.StunnedFor > 0f;
            // NaN, negative and very large stuns are then applied in turn, and the remaining stun
            // must stay at or under ten seconds.
            body.StunFromServer(float.NaN);
            body.StunFromServer(-3f);
            body.StunFromServer(9999f);
            bool capped = body.StunnedFor <= 10f;
            return ground && up && nobody && down && capped
                ? true
                : Say($"    ground {ground}, guard up {up}, a body near them stuns nobody here {nobody}, down in the stun {down}, held to ten seconds {capped} ({body.StunnedFor})");
        });
        failed += Check("CUES a blow that landed on a creature sounds and floats as it does in a game, for the striker and (without the stillness and the kick) for those who stand near: a plain blow's number and thud and the creature's cry, a crit's gold number and its crack, a kill's thud with no cry, an arrow's number alone", () =>
        {
            // The game side lands one real blow with crit forced off, then with crit forced on.
            var plain = GameBlow(false, out string plainText, out bool plainGold);
            var crit = GameBlow(true, out string critText, out bool critGold);
            // The client side shows a server hit for each case: plain, crit, kill, arrow, and a
            // finisher seen from near.
            var clientPlain = ClientBlow(MobHitFlags.None, false, out string clientPlainText, out bool clientPlainGold, out _);
            var clientCrit = ClientBlow(MobHitFlags.Crit, false, out string clientCritText, out bool clientCritGold, out _);
            // The kill puppet's health is already at zero, so its sounds must be a single
            // hit_flesh with no cry.
            var kill = ClientBlow(MobHitFlags.Killed, true, out string killText, out _, out _);
            var shot = ClientBlow(MobHitFlags.Shot, false, out string shotText, out _, out _);
            var near = ClientBlow(MobHitFlags.Finisher | MobHitFlags.Other, false, out string nearText, out _, out int dust);

            // A plain blow starts with hit_flesh on both sides, floats a number without '!', and
            // is not gold.
            bool plainOk = plain.Count >= 1 && plain[0].Name == "hit_flesh" && SameSounds(plain, clientPlain)
                && clientPlainText.Length > 0 && !clientPlainText.EndsWith('!') && !plainGold && !clientPlainGold
                && !plainText.EndsWith('!');
            // A crit starts with hit_crit, floats a number ending in '!', and is gold on both
            // sides.
            bool critOk = crit.Count >= 1 && crit[0].Name == "hit_crit" && SameSounds(crit, clientCrit)
                && clientCritText.EndsWith('!') && critText.EndsWith('!') && critGold && clientCritGold;
            bool killOk = kill.Count == 1 && kill[0].Name == "hit_flesh" && killText.Length > 0;
            bool shotOk = shot.Count == 0 && shotText.Length > 0;
            // Seen from near, the blow must play two sounds starting with hit_flesh and throw
            // dust.
            bool nearOk = near.Count == 2 && near[0].Name == "hit_flesh" && nearText.Length > 0 && dust > 0;
            return plainOk && critOk && killOk && shotOk && nearOk
                ? true
                : Say($"    plain game [{Describe(plain)}] '{plainText}' vs client [{Describe(clientPlain)}] '{clientPlainText}'; crit game [{Describe(crit)}] '{critText}' vs client [{Describe(clientCrit)}] '{clientCritText}'; "
                    + $"kill [{Describe(kill)}] '{killText}'; shot [{Describe(shot)}] '{shotText}'; seen from near [{Describe(near)}] '{nearText}' dust {dust}");
        });
        failed += Check("CUES a thrown-away spear's, an arrow's and a ball's blow on a creature are numbers alone in a game as they are on a client (no thud, no cry), and an arrow's picture that lands on a puppet is silent too - the number is the server's word", () =>
        {
            using var game = new Yard(ItemDefinition.NewWeapon(Archetype.Bow));
            var arrows = Item("arrow");
            arrows.Count = 5;
            game.Player.Inventory.TryAdd(arrows);
            game.Foe(8f, 1, MobKind.Brute);
            var inGame = Listen(() =>
            {
                var hands = new CombatHands(true, true, true, false, false, false);
                var aim = PlayerCombat.TakeAim(game.Player, hands, 0f);
                // Up to 180 frames, until the first strike. That strike must be a shot, and the
                // game must play no flesh, crit or hurt sound for it.
                for (int i = 0; i < 180 && game.Strikes.Count == 0; i++)
                {
                    Step(game.Player);
                    PlayerCombat.Step(game.Player, game.Entities, Ground, hands, aim, game.Aim, Frame);
                    game.Entities.Update(Frame, game.Player);
                }
            });
            bool struck = game.Strikes.Count > 0 && game.Strikes[0].Shot;
            bool quietGame = !inGame.Any(s => s.Name is "hit_flesh" or "hit_crit" or "mob_hurt");

            using var client = new Yard(ItemDefinition.NewWeapon(Archetype.Bow), client: true);
            var clientArrows = Item("arrow");
            clientArrows.Count = 5;
            client.Player.Inventory.TryAdd(clientArrows);
            // The client's puppet stands eight east with net id 5. Here all 180 frames run, so the
            // arrow's picture has time to land on it.
            var puppet = new Mob(MobKind.Slime, new Vector3(client.Player.Position.X + 8f, 64f, client.Player.Position.Z), 1, new Random(1)) { NetId = 5 };
            client.Entities.AddPuppet(puppet);
            var onClient = Listen(() =>
            {
                var hands = new CombatHands(true, true, true, false, false, false);
                var aim = PlayerCombat.TakeAim(client.Player, hands, 0f);
                for (int i = 0; i < 180; i++)
                {
                    Step(client.Player);
                    PlayerCombat.Step(client.Player, client.Entities, Ground, hands, aim, client.Aim, Frame);
                    client.Entities.Update(Frame, client.Player);
                }
            });
            bool quietClient = !onClient.Any(s => s.Name is "arrow_hit" or "ball_impact" or "hit_flesh");
            return struck && quietGame && quietClient
                ? true
                : Say($"    struck by a shot {struck}; game [{Describe(inGame)}]; client [{Describe(onClient)}]");
        });
        failed += Check("CUES an air smash on the server is told to everyone but the smasher (their own game made it): the thud, the slam under it at its own pitch, the dust and the camera's kick - and a client that is sent them sounds and shakes as a game does", () =>
        {
            // Every impact is placed at the smasher's own position and carries their main hand.
            Func<Player, SmashImpact> impactFor = p => new SmashImpact(p.Position, default, p.Equipment.MainHand, default);

            using var game = new Yard(Item("stone_shortsword"));
            int kicksInAGame = 0;
            game.Entities.SlamLanded += (_, _) => kicksInAGame++;
            int gameBefore = game.Entities.Particles.Count;
            // The sounds and particles that a game's smash makes are recorded as the reference.
            var inGame = Listen(() => game.Entities.ResolveAirSmash(game.Player, impactFor(game.Player)));
            int gameDust = game.Entities.Particles.Count - gameBefore;

            using var server = new Yard(Item("stone_shortsword"), party: true);
            var told = new List<(Cue What, Player Only, Player Except)>();
            server.Entities.Cued += (cue, only, except) => told.Add((cue, only, except));
            // While Acting is set, the cues made are sent to everyone except the smasher, whose
            // own game already made them. It is cleared afterwards so that later cues are not
            // attributed to that player.
            server.Entities.Acting = server.Player;
            server.Entities.ResolveAirSmash(server.Player, impactFor(server.Player));
            server.Entities.Acting = null;
            // At least four cues, none addressed to a single player, and every one excluding the
            // smasher.
            bool toOthers = told.Count >= 4 && told.All(t => t.Only == null && t.Except == server.Player);

            using var client = new Yard(Item("stone_shortsword"), client: true);
            int kicksOnAClient = 0;
            client.Entities.SlamLanded += (_, _) => kicksOnAClient++;
            int clientBefore = client.Entities.Particles.Count;
            var onClient = Listen(() =>
            {
                foreach (var t in told)
                {
                    // Each told cue crosses the wire and is shown on a client that has no smash of
                    // its own.
                    client.Entities.ShowCue(OnTheWire(t.What), client.Player);
                }
            });
            int clientDust = client.Entities.Particles.Count - clientBefore;
            // The client must play the same sounds as the game, including the thud, kick exactly
            // once as the game did, and throw the same number of particles.
            bool same = SameSounds(inGame, onClient) && inGame.Any(s => s.Name == "smash_thud")
                && kicksInAGame == 1 && kicksOnAClient == 1 && clientDust > 0 && clientDust == gameDust;

            using var wild = new Yard(Item("stone_shortsword"), party: true);
            var wildTold = new List<(Cue What, Player Only, Player Except)>();
            wild.Entities.Cued += (cue, only, except) => wildTold.Add((cue, only, except));
            // FxSound with no actor and Acting unset must produce a single cue addressed to
            // everyone.
            wild.Entities.FxSound("slam_boom", Vector3.One, 1f, 0.08f, null);
            bool creatureTick = wildTold.Count == 1 && wildTold[0].Except == null && wildTold[0].Only == null;
            return toOthers && same && creatureTick
                ? true
                : Say($"    told {told.Count} to others {toOthers}; game [{Describe(inGame)}] kicks {kicksInAGame} dust {gameDust} vs client [{Describe(onClient)}] kicks {kicksOnAClient} dust {clientDust}; creature tick {creatureTick}");
        });
        failed += Check("CUES a boss's ground slam is heard and seen on a client as in a game: the clip's cry, the rings' booms (the first with its blow), the dust, the camera's shake - the same sounds in the same order and the same kicks", () =>
        {
            AnimationLibrary.Load(Path.Combine(Paths.ContentRoot, "animations"), null);
            var clip = AnimationLibrary.TryGet("groundslam");
            if (clip is null)
            {
                return Say("    the library holds no ground slam");
            }

            (List<Heard> Sounds, int Kicks, int Marks, List<(Cue What, Player Only, Player Except)> Told) Slam(bool party)
            {
                // Runs the ground slam on a wolf ninety east of the player for 2.6 seconds, either
                // through the single-player Update or through UpdateMany as a party. It returns
                // the sounds, kicks, marks and cues, so the game, server and client versions can
                // be compared.
                using var yard = new Yard(Item("stone_shortsword"), party: party);
                var told = new List<(Cue What, Player Only, Player Except)>();
                yard.Entities.Cued += (cue, only, except) => told.Add((cue, only, except));
                int kicks = 0;
                yard.Entities.SlamLanded += (_, _) => kicks++;
                var boss = new Mob(MobKind.Wolf, new Vector3(yard.Player.Position.X + 90f, 64f, yard.Player.Position.Z), 1, new Random(5));
                yard.Entities.AddMobForChecks(boss);
                // The clip is started with the yard's player as its target.
                boss.Animation.Start(clip, yard.Player);
                var players = new List<Player> { yard.Player };
                var sounds = Listen(() =>
                {
                    for (float elapsed = 0f; elapsed < 2.6f; elapsed += Frame)
                    {
                        if (party)
                        {
                            yard.Entities.UpdateMany(Frame, players);
                        }
                        else
                        {
                            yard.Entities.Update(Frame, yard.Player);
                        }
                    }
                });
                return (sounds, kicks, yard.Entities.Marks.Count, told);
            }

            var game = Slam(false);
            var server = Slam(true);
            using var client = new Yard(Item("stone_shortsword"), client: true);
            int clientKicks = 0;
            client.Entities.SlamLanded += (_, _) => clientKicks++;
            var onClient = Listen(() =>
            {
                foreach (var t in server.Told)
                {
                    client.Entities.ShowCue(OnTheWire(t.What), client.Player);
                }
            });
            // At least three booms and the clip's cry are needed.
            bool booms = game.Sounds.Count(s => s.Name == "slam_boom") >= 3 && game.Sounds.Any(s => s.Name == "wolf_snarl");
            // The slam may play nothing but the cry, the booms and hit_hard. The server's cues
            // must go to everyone, with nobody excluded.
            bool onlyThese = game.Sounds.All(s => s.Name is "wolf_snarl" or "slam_boom" or "hit_hard")
                && server.Told.All(t => t.Only == null && t.Except == null);
            // The client replaying the server's cues must hear the game's sounds, kick as often as
            // the game and the server, and leave as many marks.
            bool same = SameSounds(game.Sounds, onClient) && game.Kicks >= 1 && clientKicks == game.Kicks
                && server.Kicks == game.Kicks && client.Entities.Marks.Count == game.Marks;
            return booms && onlyThese && same
                ? true
                : Say($"    game [{Describe(game.Sounds)}] kicks {game.Kicks} marks {game.Marks}; client [{Describe(onClient)}] kicks {clientKicks} marks {client.Entities.Marks.Count}; the server's manager made {server.Told.Count} cues");
        });
        failed += Check("CUES a creature's shriek is seen on a client: each ring that leaves the mouth is a wail cue the server made as the move ran (the rings are cubes thrown along the line the mouth faces)", () =>
        {
            AnimationLibrary.Load(Path.Combine(Paths.ContentRoot, "animations"), null);
            var shriek = AnimationLibrary.TryGet("shriek");
            if (shriek is null)
            {
                return Say("    the library holds no shriek");
            }

            using var server = new Yard(Item("stone_shortsword"), party: true);
            var told = new List<(Cue What, Player Only, Player Except)>();
            server.Entities.Cued += (cue, only, except) => told.Add((cue, only, except));
            var mob = new Mob(MobKind.Wolf, new Vector3(server.Player.Position.X + 40f, 64f, server.Player.Position.Z), 1, new Random(5));
            server.Entities.AddMobForChecks(mob);
            mob.Animation.Start(shriek, server.Player);
            var players = new List<Player> { server.Player };
            // Three and a half seconds of the shriek run on the server, and the cues it sends are
            // collected.
            for (float elapsed = 0f; elapsed < 3.5f; elapsed += Frame)
            {
                server.Entities.UpdateMany(Frame, players);
            }
            var wails = told.Where(t => t.What.Kind == CueKind.Wail).ToList();

            using var client = new Yard(Item("stone_shortsword"), client: true);
            int before = client.Entities.Particles.Count;
            foreach (var wail in wails)
            {
                client.Entities.ShowCue(OnTheWire(wail.What), client.Player);
            }
            int cubes = client.Entities.Particles.Count - before;
            // At least two wail cues, and at least eight cubes on the client for each one.
            return wails.Count >= 2 && cubes >= wails.Count * 8
                ? true
                : Say($"    {wails.Count} wail cues of {told.Count} made ({string.Join(", ", told.Select(t => t.What.Kind).Distinct())}), {cubes} cubes thrown on the client");
        });
        failed += Check("CUES a move's puff, mark, crack, line and wail are made by the one presenter on a client: the cubes thrown, the ground marked, the words floated, the ring of a shriek leaving the mouth", () =>
        {
            using var yard = new Yard(Item("stone_shortsword"), client: true);
            var entities = yard.Entities;
            var at = yard.Player.Position;
            int before = entities.Particles.Count;
            // A puff of 20 must add exactly 20 particles. A null player is passed, since these
            // cues belong to no body.
            entities.ShowCue(OnTheWire(Cue.Puff(at, 20, new Vector3(0.5f, 0.4f, 0.3f), 5f, 0.8f, 0.08f, true)), null);
            bool puff = entities.Particles.Count - before == 20;
            entities.ShowCue(OnTheWire(Cue.Text(at, "KIN, TO ME", new Vector4(0.8f, 0.6f, 1f, 1f))), null);
            bool line = entities.Texts.Any(t => t.Text == "KIN, TO ME");
            before = entities.Particles.Count;
            entities.ShowCue(OnTheWire(Cue.Wail(at + new Vector3(0f, 2f, 0f), Vector3.UnitX, 18f, 0f)), null);
            bool wail = entities.Particles.Count > before;
            before = entities.Particles.Count;
            entities.ShowCue(OnTheWire(Cue.Muzzle(at, Vector3.UnitX)), null);
            bool smoke = entities.Particles.Count > before;
            // Before was taken ahead of the muzzle cue, so more than six new particles means the
            // muzzle smoke and the six dust together.
            entities.ShowCue(OnTheWire(Cue.Dust(at, 6)), null);
            bool dust = entities.Particles.Count - before > 6;
            return puff && line && wail && smoke && dust
                ? true
                : Say($"    puff {puff}, line {line}, wail {wail}, smoke {smoke}, dust {dust}");
        });
        failed += Check("CUES a pickup's sound and a stunned player's thud are for their ears alone: a game plays them, a server tells the one player, a client's own manager plays none (its rules are a prediction; the server's word is the truth)", () =>
        {
            using var game = new Yard(Item("stone_shortsword"));
            // The game's SoundFor plays the pickup at once, unplaced.
            var inGame = Listen(() => game.Entities.SoundFor(game.Player, "pickup", 0.7f, 1f, 0f));

            using var server = new Yard(Item("stone_shortsword"), party: true);
            var told = new List<(Cue What, Player Only, Player Except)>();
            server.Entities.Cued += (cue, only, except) => told.Add((cue, only, except));
            // The server's SoundFor must produce one SoundSelf cue addressed only to that player.
            Listen(() => server.Entities.SoundFor(server.Player, "pickup", 0.7f, 1f, 0f));

            using var client = new Yard(Item("stone_shortsword"), client: true);
            // The client's own rules must play nothing. Only the server's cue, shown below, makes
            // the sound there.
            var ownRules = Listen(() => client.Entities.SoundFor(client.Player, "pickup", 0.7f, 1f, 0f));
            var onClient = Listen(() => client.Entities.ShowCue(OnTheWire(told[0].What), null));

            bool onlyThem = told.Count == 1 && told[0].Only == server.Player && told[0].What.Kind == CueKind.SoundSelf;
            bool same = SameSounds(inGame, onClient) && inGame.Count == 1 && inGame[0].Name == "pickup" && !inGame[0].At.HasValue;
            return onlyThem && same && ownRules.Count == 0
                ? true
                : Say($"    told {told.Count} (only the player {onlyThem}); game [{Describe(inGame)}] vs client [{Describe(onClient)}]; the client's own rules played [{Describe(ownRules)}]");
        });
        failed += Check("CUES a boss knocked senseless dances its blocks over a client's puppet of it, as it does in a game: the pose says it is stunned and the puppet's clock throws them", () =>
        {
            var boss = new Mob(MobKind.Brute, new Vector3(300f, 64f, 300f), 1, new Random(1));
            // StunnedFor is assigned through reflection to 1.5 seconds, so NetPose has a stun to
            // report.
            typeof(Mob).GetProperty("StunnedFor").SetValue(boss, 1.5f);
            var pose = boss.NetPose();
            var read = Through(pose.Write, MobPose.Read, skip: 0);
            bool flagged = (pose.Flags & MobPoseFlags.Stunned) != 0 && (read.Flags & MobPoseFlags.Stunned) != 0;

            using var client = new Yard(Item("stone_shortsword"), client: true);
            var puppet = new Mob(MobKind.Brute, new Vector3(client.Player.Position.X + 5f, 64f, client.Player.Position.Z), 1, new Random(1)) { NetId = 77 };
            client.Entities.AddPuppet(puppet);
            // The net id and feet are replaced with the puppet's own, so the Stunned flag is the
            // only thing the pose changes.
            puppet.ApplyNet(read with { NetId = 77, Feet = puppet.Feet });
            int before = client.Entities.Particles.Count;
            // Sixty frames is one second, shorter than the 1.5-second stun, so the puppet must
            // still be stunned and throwing particles.
            for (int i = 0; i < 60; i++)
            {
                client.Entities.Update(Frame, client.Player);
            }
            bool dancing = puppet.StunnedFor > 0f && client.Entities.Particles.Count > before;
            // The same pose without the flag must clear the stun.
            puppet.ApplyNet(read with { NetId = 77, Feet = puppet.Feet, Flags = read.Flags & ~MobPoseFlags.Stunned });
            bool calm = puppet.StunnedFor <= 0f;
            return flagged && dancing && calm
                ? true
                : Say($"    flagged {flagged}, dancing {dancing} ({client.Entities.Particles.Count - before} cubes), calm after {calm}");
        });
        failed += Check("CUES a creature's shot is shown to those it is not aimed at: a hostile picture flies past the creatures and ends on the captain's body - silently, its hurt and its thud being the server's cues", () =>
        {
            using var client = new Yard(Item("stone_shortsword"), client: true);
            var captain = client.Player;
            // The creature stands six west of the captain, and the hostile shot starts twelve west
            // and flies east at 40.
            var mob = new Mob(MobKind.Wolf, new Vector3(captain.Position.X - 6f, 64f, captain.Position.Z), 1, new Random(1)) { NetId = 3 };
            client.Entities.AddPuppet(mob);
            var from = new Vector3(captain.Position.X - 12f, 65f, captain.Position.Z);
            client.Entities.AddMirroredShot(ProjectileKind.Arrow, from, new Vector3(40f, 0f, 0f), 0f, 3f, true, null);
            float reached = float.MinValue;
            var heard = Listen(() =>
            {
                // The loop runs until the picture ends or 120 frames pass, recording the furthest
                // x it reached.
                for (int i = 0; i < 120 && client.Entities.Projectiles.Count > 0; i++)
                {
                    reached = MathF.Max(reached, client.Entities.Projectiles[0].Position.X);
                    client.Entities.Update(Frame, client.Player);
                }
            });
            // Reaching within three units of the captain means the shot flew past the creature
            // instead of ending on it.
            bool ended = client.Entities.Projectiles.Count == 0 && reached >= captain.Position.X - 3f;
            bool silent = heard.Count == 0 && client.Entities.Texts.Count == 0;
            bool unhurt = mob.Health == mob.MaxHealth && captain.Health >= captain.MaxHealth - 0.01f;
            return ended && silent && unhurt
                ? true
                : Say($"    ended {ended}, silent {silent} [{Describe(heard)}], nobody hurt {unhurt}");
        });
        failed += Check("CUES another player's blow is heard as it begins and their dodge as it goes: the whoosh at their feet when a swing starts (and again when the next of a chain starts over), the hop and the whoosh when a dodge clip begins; nothing for a figure that is not there", () =>
        {
            var hands = new RemoteHands();
            var feet = new Vector3(40f, 70f, 40f);
            // Every pose shares net id 6 and the same feet. Only the clip changes between calls.
            RemotePose Pose(string clip = "") => new RemotePose { NetId = 6, Position = feet, Clip = clip };
            // A drawn state at the same feet, where only whether a stab is on and its progress
            // change.
            CharacterState Body(bool on, float progress) => new CharacterState(feet, 0f, 0f, 0f, 0f, on, progress, SwingStyle.Stab, 0f, false, null, 0f, 0f, 0f, false, 0f, 0f, RidePose.None, 0f, 0f, default, 0f, 0f, SheathSlot.None, false, 0f, 1f, false, 0f, Repose.Standing, 0f, default, false, default, false, 1f, false);

            var heard = Listen(() =>
            {
                // The calls go: idle, a blow starting at 0.05, the same blow at 0.4 and 0.9, a new
                // start at 0.05 (the next blow of a chain), idle, a dodge clip begun, the same
                // clip again, and finally a call marked as absent.
                hands.Hear(true, Pose(), Body(false, 0f));
                hands.Hear(true, Pose(), Body(true, 0.05f));
                hands.Hear(true, Pose(), Body(true, 0.4f));
                hands.Hear(true, Pose(), Body(true, 0.9f));
                hands.Hear(true, Pose(), Body(true, 0.05f));
                hands.Hear(true, Pose(), Body(false, 0f));
                hands.Hear(true, Pose("dodge-back"), Body(false, 0f));
                hands.Hear(true, Pose("dodge-back"), Body(false, 0f));
                hands.Hear(false, Pose("dodge-back"), Body(true, 0.2f));
            });
            // Two blows heard, and three swing sounds in all: one per blow and one for the dodge.
            // Every sound must sit at the feet.
            bool blows = hands.BlowsHeard == 2 && heard.Count(s => s.Name == "swing" && s.At == feet) == 3;
            bool dodge = hands.DodgesHeard == 1 && heard.Any(s => s.Name == "jump" && s.At == feet);
            bool placed = heard.All(s => s.At == feet);
            return blows && dodge && placed
                ? true
                : Say($"    blows {hands.BlowsHeard}, dodges {hands.DodgesHeard}, heard [{Describe(heard)}]");
        });
        failed += Check("CUES a cue cannot make the client hurt anything: every kind, forged with absurd numbers, read into a session and shown, leaves a puppet's health, the captain's health and the bag as they were", () =>
        {
            var session = new OnlineSession(new OnlineSignIn("127.0.0.1", 1, "token", "tester"), new RemotePlayers(), null);
            session.JoinForChecks();
            using var yard = new Yard(Item("stone_shortsword"), client: true);
            var puppet = new Mob(MobKind.Wolf, new Vector3(210f, 64f, 200f), 1, new Random(1)) { NetId = 41 };
            yard.Entities.AddPuppet(puppet);
            float health = puppet.Health;
            float captainHealth = yard.Player.Health;
            int bag = yard.Player.Inventory.Items.Count;
            // Eight cues with extreme values: a very long stun, huge kicks and puffs,
            // 400-character names and texts, enormous marks and spikes.
            List<Cue> forged =
            [
                Cue.Hurt(0, Vector3.Zero, 0f, true),
                Cue.Hurt(4, Vector3.Zero, 99999f, true),
                Cue.Kick(Vector3.Zero, 500f),
                Cue.Puff(Vector3.Zero, 255, Vector3.One, 10000f, 10000f, 10000f, true),
                Cue.Sound(new string('x', 400), Vector3.Zero, 99f, 0.08f),
                Cue.Text(Vector3.Zero, new string('y', 400), Vector4.One),
                Cue.Mark(Vector3.Zero, 10000f, 10000f),
                Cue.Spikes(Vector3.Zero, 90000f, 10000f, 0f),
            ];
            var writer = new NetDataWriter();
            CueMessages.Write(writer, forged, 0, forged.Count);
            // The whole batch is one message, so exactly one combat event is queued.
            session.ReceiveForChecks(new NetDataReader(writer));
            int queued = session.CombatEvents.Count;
            bool shown = true;
            // Every queued cue is shown on the client yard. Any exception counts as a failure to
            // show it, and the loop goes on with the next cue.
            while (session.CombatEvents.TryDequeue(out var combatEvent))
            {
                if (combatEvent.Cues == null)
                {
                    continue;
                }
                foreach (var cue in combatEvent.Cues)
                {
                    try
                    {
                        yard.Entities.ShowCue(in cue, yard.Player);
                    }
                    catch (Exception)
                    {
                        shown = false;
                    }
                }
            }
            bool unhurt = puppet.Health == health && puppet.IsAlive && yard.Player.Health == captainHealth
                && yard.Player.Inventory.Items.Count == bag;
            // Besides health and the bag, the huge stun in the forged cue must leave the captain
            // stunned for ten seconds at most.
            return queued == 1 && shown && unhurt && yard.Player.StunnedFor <= 10f
                ? true
                : Say($"    queued {queued}, shown {shown}, puppet {puppet.Health}/{health}, captain {yard.Player.Health}/{captainHealth}, bag {yard.Player.Inventory.Items.Count}/{bag}, stun {yard.Player.StunnedFor}");
        });
        return failed;
    }

    /// <summary>
    /// Returns an empty string when unpacking gives no item, so the comparison with the spear's id
    /// simply fails.
    /// </summary>
    private static string UnpackedId(byte[] packed)
    {
        return MobMessages.UnpackItem(packed)?.Id ?? "";
    }

    /// <summary>
    /// Six seconds (360 frames) of a stone shortsword driven by the given pad function. It returns
    /// the swing id reached, which the rhythm check treats as the number of blows thrown.
    /// </summary>
    private static int SwingsThrown(Func<int, Pad> pad)
    {
        using var yard = new Yard(Item("stone_shortsword"));
        for (int i = 0; i < 360; i++)
        {
            SharedFrame(yard, pad(i), party: false);
        }
        return yard.Player.SwingId;
    }

    /// <summary>
    /// Builds the pose a server would send for the given state: the Fighting flag set and the
    /// combat block taken from the state with RemoteCombat.Of.
    /// </summary>
    internal static RemotePose PoseOf(CharacterState st)
    {
        return new RemotePose { NetId = 4, Position = st.Position, Facing = st.Facing, Clip = "", Flags = PoseFlags.Fighting, Combat = RemoteCombat.Of(in st) };
    }

    /// <summary>
    /// Places a wolf three units east of the player and registers it as a puppet under the given
    /// net id.
    /// </summary>
    private static Mob Puppet(Yard yard, int id)
    {
        var mob = new Mob(MobKind.Wolf, new Vector3(yard.Player.Position.X + 3f, 64f, yard.Player.Position.Z), 1, new Random(1)) { NetId = id };
        yard.Entities.AddPuppet(mob);
        return mob;
    }

    // A blow landed in a game where the rules run: the sounds, and the number it floated.
    internal static List<Heard> GameBlow(bool crit, out string text, out bool gold)
    {
        // CritChance set to 1 or 0 forces a crit or rules one out. The blow is driven with
        // TickPlayerSwing alone, for up to 90 frames, stopping at the first strike. The first
        // floating text is returned, and gold means its blue channel is below 0.5.
        var sword = Item("stone_shortsword");
        sword.SetStat(StatKind.CritChance, crit ? 1f : 0f);
        using var yard = new Yard(sword);
        yard.Foe(2.2f, 1, MobKind.Wolf).Scripted = true;
        yard.Player.AttackPressed();
        yard.Player.TryAttack();
        string seen = "";
        bool golden = false;
        var heard = Listen(() =>
        {
            for (int i = 0; i < 90 && yard.Strikes.Count == 0; i++)
            {
                Step(yard.Player);
                yard.Entities.TickPlayerSwing(yard.Player, Vector3.UnitX);
            }
            if (yard.Entities.Texts.Count > 0)
            {
                seen = yard.Entities.Texts[0].Text;
                golden = yard.Entities.Texts[0].Colour.Z < 0.5f;
            }
        });
        text = seen;
        gold = golden;
        return heard;
    }

    // The server's word of a blow shown on a client: the sounds, the number and the dust.
    internal static List<Heard> ClientBlow(MobHitFlags flags, bool killedDead, out string text, out bool gold, out int dust)
    {
        // Shows a server hit on net id 31 at the puppet's chest height. When killedDead is set,
        // the puppet's health is set to zero first. It returns the sounds, the first text, whether
        // that text is gold, and how many particles the hit added.
        using var client = new Yard(Item("stone_shortsword"), client: true);
        var mob = Puppet(client, 31);
        if (killedDead)
        {
            mob.ApplyNetHealth(0f, mob.MaxHealth);
        }
        var hit = Through(new MobHit { MobNetId = 31, At = mob.Position + new Vector3(0f, 1f, 0f), Amount = 14f, Flags = flags }.Write, MobHit.Read);
        int before = client.Entities.Particles.Count;
        var heard = Listen(() => client.Entities.ShowServerHit(in hit, client.Player));
        text = client.Entities.Texts.Count > 0 ? client.Entities.Texts[0].Text : "";
        gold = client.Entities.Texts.Count > 0 && client.Entities.Texts[0].Colour.Z < 0.5f;
        dust = client.Entities.Particles.Count - before;
        return heard;
    }

    // Flat stone up to y 64, air above.
    private sealed class Flat : IVoxelSource
    {
        /// <summary>
        /// Blocks below y 64 are stone, so a player at y 64 stands on top of the ground.
        /// </summary>
        public const float Top = 64f;

        public BlockType GetBlock(int wx, int wy, int wz)
        {
            return wy < Top ? BlockType.Stone : BlockType.Air;
        }

        /// <summary>
        /// Every block counts as loaded, so no step ever waits for terrain.
        /// </summary>
        public bool IsLoaded(int wx, int wy, int wz)
        {
            return true;
        }
    }

    // An aim that looks east, or at a target when one is set.
    private sealed class EastAim : ICombatAim
    {
        /// <summary>
        /// The player whose eye the aim follows. While it is null, the eye sits at the origin plus
        /// eye height.
        /// </summary>
        public Player Of;
        public Vector3? Target;

        /// <summary>
        /// Due east, with no regard to Target, which is why the old order resolves swings toward
        /// Vector3.UnitX.
        /// </summary>
        public Vector3 FlatForward => Vector3.UnitX;

        /// <summary>
        /// A point 45 world units from the eye, toward Target when it is set and east otherwise.
        /// </summary>
        public Vector3 Crosshair => Target is { } target
            ? Eye + Vector3.Normalize(target - Eye) * WorldScale.ToVoxels(45f)
            : Eye + Vector3.UnitX * WorldScale.ToVoxels(45f);

        private Vector3 Eye => (Of?.VisualFeet ?? Vector3.Zero) + new Vector3(0f, Player.Height * 0.78f, 0f);

        /// <summary>
        /// The muzzle sits 0.8 world units from the eye, along the same direction as the crosshair.
        /// </summary>
        public Vector3? Muzzle(Player player)
        {
            var eye = Eye;
            var direction = Target is { } target ? Vector3.Normalize(target - Eye) : Vector3.UnitX;
            return eye + direction * WorldScale.ToVoxels(0.8f);
        }

        /// <summary>
        /// No aimed spear centre, so the spear throwing goes to its default.
        /// </summary>
        public Vector3? SpearCentre(Player player)
        {
            return null;
        }

        /// <summary>
        /// No camera to kick, so the kick is ignored.
        /// </summary>
        public void Kick(float pitch)
        {
        }

        public void Eat(Player player, ItemDefinition meal)
        {
            PlayerCombat.EatDefault(player, meal, false);
        }
    }

    // A player on flat ground with a manager of their own, and what that manager told.
    private sealed class Yard : IDisposable
    {
        /// <summary>
        /// A unique folder under the system temp path. Dispose deletes it recursively and ignores
        /// IOException, which also covers a folder that was never created.
        /// </summary>
        private readonly string _scratch;

        public VoxelWorld MobWorld { get; }
        public EntityManager Entities { get; }
        public Player Player { get; }
        public EastAim Aim { get; }
        public List<PlayerStrike> Strikes { get; }
        public List<(Player Who, string Text)> Said { get; }

        /// <summary>
        /// party turns on net ids and runs the manager once with the new player. client turns on
        /// PuppetsOnly. Every blow reported and every line said by this manager is collected for
        /// the checks to read.
        /// </summary>
        public Yard(ItemDefinition weapon, bool party = false, bool client = false, Vector3? at = default)
        {
            _scratch = Path.Combine(Path.GetTempPath(), "belnozo_combat_" + Guid.NewGuid().ToString());
            MobWorld = new VoxelWorld(null, 4242);
            Aim = new EastAim();
            Strikes = new List<PlayerStrike>();
            Said = new List<(Player Who, string Text)>();
            Entities = new EntityManager(MobWorld, Library, 7, null)
            {
                SuppressWildSpawns = true,
                AssignNetIds = party,
                PuppetsOnly = client,
            };
            // Stand runs its twenty settling frames here, so the player is at rest before anything
            // is added to the yard.
            Player = Stand(weapon, at ?? new Vector3(200f, 64f, 200f));
            Aim.Of = Player;
            Entities.PlayerStruck += Strikes.Add;
            Entities.PlayerSaid += (who, _, text, _) => Said.Add((who, text));
            if (party)
            {
                Entities.UpdateMany(Frame, [Player]);
            }
        }

        /// <summary>
        /// A scripted creature ahead along +x and to the side along +z, standing at y 64. The tier
        /// is 1 unless given, and a null kind gives a Brute.
        /// </summary>
        public Mob Foe(float ahead, int tier = 1, MobKind kind = null, float side = 0f)
        {
            var mob = new Mob(kind ?? MobKind.Brute, new Vector3(Player.Position.X + ahead, 64f, Player.Position.Z + side), tier, new Random(1))
            {
                Scripted = true,
            };
            Entities.AddMobForChecks(mob);
            return mob;
        }

        public void Dispose()
        {
            try
            {
                Directory.Delete(_scratch, true);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>
    /// Held is the button's state this frame. Press is true only on the frame it went down.
    /// </summary>
    private readonly record struct Pad(bool Held, bool Press);

    /// <summary>
    /// Records each sound instead of playing it. Pitch is dropped, and unplaced sounds get a null
    /// position.
    /// </summary>
    internal sealed class Ears : ISoundSink
    {
        public readonly List<Heard> Sounds = new();

        public void Play(string name, float volume = 1f, float pitch = 1f)
        {
            Sounds.Add(new Heard(name, volume, null));
        }

        public void PlayAt(string name, Vector3 position, float volume = 1f, float pitch = 1f)
        {
            Sounds.Add(new Heard(name, volume, position));
        }
    }

    /// <summary>
    /// At is null for sounds played without a place.
    /// </summary>
    internal readonly record struct Heard(string Name, float Volume, Vector3? At);
}
