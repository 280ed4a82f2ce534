/*
 * Runs the creature and calm self-tests from the console. Run adds up failure counts from each
 * group of checks. Each group passes a name and a predicate to Check, which prints pass or FAIL
 * and turns a false result or a thrown exception into a count of one. Failing branches are written
 * as `condition || Say(...)`, so a detail line is printed only when the condition fails. The calm
 * rule checks compare StoryCalm's answers with the game's own quest and sweep tests, using quest
 * keepers built by Story, On and Over. The manager checks build a server-mode Arena, stream ground
 * round two distant points and hand both to CalmParty's checks. The wire checks round-trip poses,
 * announcements and outfit pieces through LiteNetLib writers and readers.
 */
namespace Belnozo.Core;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.World;

  public static partial class OnlineCreaturesSelfTest {

    private const int Seed = 4242;

    /// <summary>
    /// Adds the failures of the rule checks, which only ask pure questions of quest state and mobs,
    /// to those of the manager checks, which need a live world.
    /// </summary>
    private static int CalmChecks() {
      return 0
          + CalmRuleChecks()
          + CalmManagerChecks();
    }

    /// <summary>
    /// Gives the source folder that the source pin reads, found by walking up from the build
    /// output.
    /// </summary>
    private static string CalmSource() {
      var directory = new DirectoryInfo(AppContext.BaseDirectory);
      // Walk up from the build output until the folder holding Belnozo.slnx is found, so the
      // source pin reads the real source tree.
      while (directory != null && !File.Exists(Path.Combine(directory.FullName, "Belnozo.slnx"))) {
        directory = directory.Parent;
      }
      // If no folder holds Belnozo.slnx, directory ends null and the path falls back to
      // src/Belnozo under the working directory. Reading that folder then throws if it is absent,
      // and Check records the throw as a failure.
      return Path.Combine(directory?.FullName ?? ".", "src", "Belnozo");
    }

    /// <summary>A quest keeper restored fresh from saved records, so the step and the records are what the game's own restore reads.</summary>
    private static QuestKeeper Story(params SavedQuest[] saved) {
      var quests = new QuestKeeper();
      // Every keeper starts with the same revision record ahead of the given ones, so the cases in
      // a table differ only in the quests passed in.
      quests.RestoreFrom([new SavedQuest { Id = QuestKeeper.RevisionId(2), Step = -4, Paid = true }, .. saved]);
      return quests;
    }

    /// <summary>
    /// Builds a quest still in progress: step is the objective index reached, and waiting marks
    /// that objective as held back, as the landing case at kill_the_pack uses.
    /// </summary>
    private static SavedQuest On(string quest, int step, bool waiting = false) => new SavedQuest { Id = quest, Step = step, Waiting = waiting };

    /// <summary>
    /// Builds a finished quest: step -1 with the reward paid.
    /// </summary>
    private static SavedQuest Over(string quest) => new SavedQuest { Id = quest, Step = -1, Paid = true };

    private static int CalmRuleChecks() {
      int failures = 0;

      failures += Check("CALM the farm's rule: the tutorial at the farm is the oven's wood to the wagon driven off - SHIPWRECKED from GATHER WOOD (not before it), its end, BACK ON YOUR FEET on, and no more once the wagon has gone or the quest is over; the ring is 110 m", () => {
        // Each row holds a name, a quest keeper, whether the wagon has gone (the second argument
        // to FarmTutorial) and the expected answer. Taken together the rows mark where the
        // tutorial begins and where it ends.
        var beforeWood = new[] {
          ("no quest begun", Story(), false, false),
          ("SHIPWRECKED at the chest", Story(On("shipwrecked", Objectives("loot_the_chest"))), false, false),
          ("SHIPWRECKED at the pack", Story(On("shipwrecked", Objectives("kill_the_pack"))), false, false),
          ("SHIPWRECKED at the skeleton", Story(On("shipwrecked", Objectives("defeat_the_skeleton"))), false, false),
          ("SHIPWRECKED at the meal", Story(On("shipwrecked", Objectives("eat_something"))), false, false),
          ("SHIPWRECKED at the walk to the farm", Story(On("shipwrecked", Objectives("follow_wren"))), false, false),
          ("SHIPWRECKED at the wood for the oven", Story(On("shipwrecked", Objectives("gather_wood"))), false, true),
          ("SHIPWRECKED at the oven", Story(On("shipwrecked", Objectives("cook_the_meat"))), false, true),
          ("SHIPWRECKED over, BACK ON YOUR FEET not begun (Wren's question mark)", Story(Over("shipwrecked")), false, true),
          ("BACK ON YOUR FEET at the flax", Story(Over("shipwrecked"), On("back_on_your_feet", 0)), false, true),
          ("BACK ON YOUR FEET at the linen", Story(Over("shipwrecked"), On("back_on_your_feet", 1)), false, true),
          ("BACK ON YOUR FEET, the wagon driven off", Story(Over("shipwrecked"), On("back_on_your_feet", 3)), true, false),
          ("BACK ON YOUR FEET over", Story(Over("shipwrecked"), Over("back_on_your_feet")), false, false),
          ("IT WAS AN AMBUSH! on", Story(Over("shipwrecked"), Over("back_on_your_feet"), On("it_was_an_ambush", 0)), false, false),
        };
        foreach (var (name, quests, roadTaken, want) in beforeWood) {
          // Example: BACK ON YOUR FEET at step 1 with the wagon not gone must give true, while the
          // same quest at step 3 with the wagon gone must give false.
          bool got = Belnozo.Core.Intro.StoryCalm.FarmTutorial(quests, roadTaken);
          // Here got is !want, so the message prints the value actually returned.
          if (got != want) return Say($"    {name}: the farm's tutorial is {!want}, wanted {want}");
        }
        var shipwrecked = Story(Over("shipwrecked"));
        // Checks the boundary from both sides: 110 must still hold and 110.5 must not, so the ring
        // includes its edge.
        if (!Belnozo.Core.Intro.StoryCalm.FarmHolds(shipwrecked, false, 110f)
            || Belnozo.Core.Intro.StoryCalm.FarmHolds(shipwrecked, false, 110.5f)) {
          return Say("    the ring is not 110 m");
        }
        // With no quest begun, even a distance of zero must not hold, so the ring applies only
        // while the tutorial is on.
        if (Belnozo.Core.Intro.StoryCalm.FarmHolds(Story(), false, 0f)) return Say("    the ring holds with no tutorial");
        // Because && binds tighter than ||, Say runs only if either comparison fails. The second
        // comparison ties the rule's starting index to the gather_wood objective, so reordering
        // the objectives fails here instead of moving the calm.
        return Game.FarmCalmFromStep == Belnozo.Core.Intro.StoryCalm.FarmFromStep
          && Quests.Shipwrecked.Objectives[Belnozo.Core.Intro.StoryCalm.FarmFromStep].Id == "gather_wood"
          || Say("    the game's numbers are not the rule's");
      });

      failures += Check("CALM the landing's rule: the first quest on, short of the walk to the farm, with the chest on the beach - and the game asks the very same question (Game.LandingHoldsFor); the server's ring round the rest point covers the game's round the chest", () => {
        var firsts = Quests.Shipwrecked.Objectives;
        // Walks every SHIPWRECKED objective. The landing must hold at every step except
        // follow_wren when the chest is on the beach, and never when it is not.
        for (int step = 0; step < firsts.Count; step++) {
          var quests = Story(On("shipwrecked", step));
          bool want = firsts[step].Id != "follow_wren";
          bool got = Belnozo.Core.Intro.StoryCalm.LandingHolds(quests, true);
          if (got != want || Belnozo.Core.Intro.StoryCalm.LandingHolds(quests, false)) {
            return Say($"    SHIPWRECKED at step {step}: the landing {(want ? "lets go" : "holds")}");
          }
          // Game.LandingHoldsFor must give the same answer as the rule at every step, so the two
          // cannot drift apart.
          if (Game.LandingHoldsFor(quests, true) != got) return Say($"    SHIPWRECKED at step {step}: the game and the rule disagree");
        }
        // A quest held back at kill_the_pack must still hold the landing in both the rule and the
        // game.
        var waiting = Story(On("shipwrecked", Objectives("kill_the_pack"), waiting: true));
        if (!Belnozo.Core.Intro.StoryCalm.LandingHolds(waiting, true) || !Game.LandingHoldsFor(waiting, true)) {
          return Say("    the landing let go with an objective held back");
        }
        // With no first quest, or with it finished, the landing must let go.
        return !Belnozo.Core.Intro.StoryCalm.LandingHolds(Story(), true)
          && !Belnozo.Core.Intro.StoryCalm.LandingHolds(Story(Over("shipwrecked")), true)
          || Say("    the landing holds with no first quest on");
      });

      failures += Check("CALM what is kept away is what the game's sweeps send away: a creature that hunts - the wolf, the boar - and no other (never the sheep or the stag that only run, an ally, or one a place's keeper holds)", () => {
        var rng = new Random(3);
        var centre = new Vector3(0, 60, 0);
        // All six mobs stand 20 m from the centre along x, converted to voxels, so only their kind
        // and flags differ.
        var beyondTheRing = centre + new Vector3(WorldScale.ToVoxels(20f), 0, 0);
        var wolf = new Mob(MobKind.Wolf, beyondTheRing, 1, rng);
        var boar = new Mob(MobKind.Boar, beyondTheRing, 1, rng);
        var sheep = new Mob(MobKind.Sheep, beyondTheRing, 1, rng);
        var stag = new Mob(MobKind.Stag, beyondTheRing, 1, rng);
        var wolfAlly = new Mob(MobKind.Wolf, beyondTheRing, 1, rng) { Ally = true };
        var wolfKept = new Mob(MobKind.Wolf, beyondTheRing, 1, rng) { Kept = true };
        // The third value says whether the mob counts as a hunter. Only the wolf and the boar with
        // neither Ally nor Kept set are expected to.
        foreach (var (who, mob, accused) in new[] {
          ("wolf", wolf, true), ("boar", boar, true), ("sheep", sheep, false), ("stag", stag, false),
          ("ally", wolfAlly, false), ("kept", wolfKept, false),
        }) {
          if (Belnozo.Core.Intro.StoryCalm.Hunts(mob) != accused) return Say($"    the {who}: the calm says {!accused}, wanted {accused}");
          // The game's sweep is asked with no other mobs present, about the same centre, and must
          // agree with StoryCalm.Hunts for every mob.
          bool swept = Game.LandingSweeps(mob, Array.Empty<Mob>(), centre);
          if (swept != accused) return Say($"    the {who}: the game's sweep says {!accused}, wanted {accused}");
        }
        return true;
      });

      return failures;
    }

    private static int CalmManagerChecks() {
      var game = new OnlineCreaturesSelfTest.CalmWorld();
      int failures = 0;
      try {
        // If the server-mode world cannot be built, this reports a single failure and skips every
        // manager check.
        game.arena = new OnlineCreaturesSelfTest.Arena(5);
      } catch (Exception error) {
        return Check("a server-mode world could be made for the calm checks", () => Say("    " + error.GetType().Name + ": " + error.Message));
      }
      // The arena is disposed only when this method returns, after every party check has run on
      // it.
      using var arena = game.arena;
      var party = new OnlineCreaturesSelfTest.CalmParty { world = game };
      // The second point lies 1400 along x and 40 along z from the first, which gives the checks
      // that need a player well away from the calm one their distance.
      party.farA = party.world.arena.LandNear(3000, 3000);
      party.farB = party.world.arena.LandNear((int)party.farA.X + 1400, (int)party.farA.Z + 40);
      // If the ground round either point fails to stream, GroundMissing runs as one failed check
      // and nothing else runs.
      if (!party.world.arena.Stream([party.farA, party.farB], 120)) {
        return failures + Check("the ground round the calm checks streamed in", party.world.GroundMissing);
      }

      // The party checks below share one world and the same two points, and run in the order
      // listed.
      failures += Check("CALM nothing that hunts chooses a calm player: the wolf nearer the calm one hunts and bites the other, and the calm one is not touched - and with no calm on anyone the wolf takes the nearer, as ever", party.CalmPlayerNotChosen);

      failures += Check("CALM a hunter with only a calm player near is stood down and sent away; a peaceful creature, an ally and a place's own are not touched; and the calm lifted, the next one hunts again", party.LoneHunterStandsDown);

      failures += Check("CALM what a place's keeper holds, what fights for a player and what the Gamemaker placed on purpose are no hunters of the calm's: they hunt a calm player as they always did", party.KeptHuntersStillHunt);

      failures += Check("CALM nothing is born round a calm player, and a player beside no calm has their own population: of two far apart, the calm one stands among no creatures and the other among a good many; with the calm lifted the first fills as well", party.NothingBornRoundCalm);

      failures += Check("CALM nothing is born within a hundred metres of a calm player, whoever it is made for: with another player 80 m off, born all round them, not one of their creatures appears in the calm player's sweep (and without the calm they do)", party.NothingBornWithinHundred);

      failures += Check("CALM no move of a creature lands on a calm player: a ground slam aimed at the other covers them both and hurts only the other, and a shot flying through them goes on to the one behind", party.MovesPassCalm);

      failures += Check("CALM begins mid-chase: a wolf already on a player drops them the moment the calm is on them and takes the other player instead - and with the other dead, it stands down on the calm one (a corpse in range keeps it standing) and never bites", party.CalmMidChase);

      failures += Check("CALM a charge does not trample a calm player in its way: the first body it meets is the first that is not calm - the same charge tramples them when no calm is on them", party.ChargePassesCalm);

      failures += Check("CALM a creature that has not noticed anyone yet does not 'see' a calm player first: with the calm player nearer and in the open, the wolf notices the other, farther off, and hunts them - and bites them, not the calm one", party.CalmNotNoticed);

      failures += Check("CALM nothing is aimed at a calm player: a brute with moves that has just bitten a player starts none of them in the recover that follows once the calm is on that player - the same brute with no calm starts one", party.NothingAimedAtCalm);

      failures += Check("CALM every place a creature's move picks the players it lands on asks the calm (a source pin: a new loop over the party that forgets to would let a slam, a whirlwind, a shot or a trample through)", () => {
        var source = CalmSource();
        int loops = 0;
        var skipping = new List<string>();
        // Scans every EntityManager*.cs under Entities for loops over a party's players, matching
        // ordinal text exactly.
        foreach (string file in Directory.GetFiles(Path.Combine(source, "Entities"), "EntityManager*.cs")) {
          var lines = File.ReadAllLines(file);
          for (int i = 0; i < lines.Length; i++) {
            if (!lines[i].Contains("foreach (var victim in PlayersOf(", StringComparison.Ordinal)) continue;
            loops++;
            // The matching line and the three after it must contain a Shields(victim, call; if
            // they do not, the file and its 1-based line are recorded.
            string following = string.Join("\n", lines.Skip(i).Take(4));
            if (!following.Contains("Shields(victim,", StringComparison.Ordinal)) skipping.Add($"{Path.GetFileName(file)}:{i + 1}");
          }
        }
        string whole = File.ReadAllText(Path.Combine(source, "Entities", "EntityManager.cs"));
        // The first 600 characters from ShotMeetsPlayer's declaration must ask Shields(player,
        // shooter). If fewer than 600 characters remain, Substring throws and Check records a
        // failure.
        int shot = whole.IndexOf("private bool ShotMeetsPlayer(", StringComparison.Ordinal);
        bool shotAsksToo = shot >= 0 && whole.Substring(shot, 600).Contains("Shields(player, shooter)", StringComparison.Ordinal);
        // Requiring at least four loops keeps the pin from passing when a rename leaves the
        // pattern matching nothing.
        return (loops >= 4 && skipping.Count == 0 && shotAsksToo)
          || Say($"    {loops} loops over the party's players; those that do not ask: [{string.Join(", ", skipping)}]; the shot asks: {shotAsksToo}");
      });

      // The timing figures are printed by CalmCostsNoTick itself; this line only records whether
      // it passed.
      failures += Check("CALM costs no tick anything it can feel: twenty players in a party with forty creatures among them - none of the players calm, ten of them and nineteen - the manager's tick takes no longer (the figures are printed; the load-test budget is a tick under 16 ms at the 99th percentile)", party.CalmCostsNoTick);

      failures += Check("CALM names nobody by default and in a game with one player: no calm is on anyone, and a calm named to a single-player manager (no party) changes no hunt that the game's own sweeps do not", party.NobodyCalmByDefault);

      return failures;
    }

    /// <summary>
    /// Returns the total number of failed checks, so zero means every check passed. A failing group
    /// does not stop the groups after it.
    /// </summary>
    public static int Run() {
      return 0
          + WireChecks()
          + PoseChecks()
          + ClientChecks()
          + BodyClockChecks()
          + PartyChecks()
          + FightCueChecks()
          + CalmChecks();
    }

    /// <summary>Say a failing comparison's figures, and reads false.</summary>
    private static bool Say(string line) {
      Console.WriteLine(line);
      return false;
    }

    /// <summary>
    /// Any exception from the test is printed above the pass/FAIL line and counts as a failure. The
    /// return value is 1 for a failure and 0 for a pass, ready to be summed.
    /// </summary>
    private static int Check(string name, Func<bool> test) {
      bool passed;
      try {
        passed = test();
      } catch (Exception error) {
        Console.WriteLine("    threw " + error.GetType().Name + ": " + error.Message);
        passed = false;
      }
      Console.WriteLine("  " + (passed ? "pass" : "FAIL") + "  " + name);
      return passed ? 0 : 1;
    }

    // ---- The wire --------------------------------------------------------------------
    private static int WireChecks() {
      return 0
          + Check("a pose written and read back is the same pose to the quantisation (angles to a hundredth of a degree, unit values to a 255th), clip and lead-out included", () => {
              // Every field is set to a non-default value so that a field dropped in Write or Read
              // shows up as a mismatch.
              var pose = new MobPose {
                NetId = 77001,
                Feet = new Vector3(1234.5f, 70.25f, -987.75f),
                Facing = -2.4f,
                State = (byte)MobState.Dead,
                Flags = MobPoseFlags.BlowDrawn | MobPoseFlags.Aiming | MobPoseFlags.Aloft,
                WalkPhase = 5.9f, WalkIntensity = 1.2f, Sidestep = -0.6f, SprintBlend = 0.4f,
                Windup = 0.5f, Recover = 0.25f, SwingSet = 3, SwingBlow = 2,
                Run = 3,
                AimPitch = -0.7f, AimBlend = 0.8f, FireRecoil = 0.3f, OffFireRecoil = 0.1f, ThrowProgress = 0.9f, Reload = 0.6f,
                Stance = 0.2f, HitFlash = 0.5f, Air = 0.35f,
                Health = 41.5f, Clip = "ground_slam", ClipTime = 0.62f,
                LastSet = 1, LastBlow = 4, LastProgress = 0.7f, LeadFraction = 0.4f, LeadSeconds = 0.3f,
              };
              var writer = new LiteNetLib.Utils.NetDataWriter();
              pose.Write(writer);
              var back = MobPose.Read(new LiteNetLib.Utils.NetDataReader(writer));
              // The Frightened flag is masked out of the read-back flags before comparing. Unit
              // values step by 1/255, about 0.0039, so rounding errs by at most about 0.002,
              // inside the 0.003 tolerance. Health, Clip and ClipTime must come back exactly.
              return back.NetId == pose.NetId
                  && back.Feet == pose.Feet
                  && back.State == pose.State
                  && (back.Flags & ~MobPoseFlags.Frightened) == pose.Flags
                  && AngleGap(back.Facing, pose.Facing) < 0.001f
                  && AngleGap(back.WalkPhase, pose.WalkPhase) < 0.001f
                  && Near(back.WalkIntensity, pose.WalkIntensity, 0.004f) && Near(back.Sidestep, pose.Sidestep, 0.01f)
                  && Near(back.SprintBlend, pose.SprintBlend, 0.003f) && Near(back.Windup, pose.Windup, 0.003f) && Near(back.Recover, pose.Recover, 0.003f)
                  && back.SwingSet == pose.SwingSet && back.SwingBlow == pose.SwingBlow && back.Run == pose.Run
                  && Near(back.AimPitch, pose.AimPitch, 0.015f) && Near(back.AimBlend, pose.AimBlend, 0.003f)
                  && Near(back.FireRecoil, pose.FireRecoil, 0.003f) && Near(back.ThrowProgress, pose.ThrowProgress, 0.003f) && Near(back.Reload, pose.Reload, 0.003f)
                  && Near(back.HitFlash, pose.HitFlash, 0.003f) && Near(back.Air, pose.Air, 0.003f)
                  && back.Health == pose.Health && back.Clip == pose.Clip && back.ClipTime == pose.ClipTime
                  && back.LastSet == pose.LastSet && back.LastBlow == pose.LastBlow
                  && Near(back.LeadFraction, pose.LeadFraction, 0.003f) && Near(back.LeadSeconds, pose.LeadSeconds, 0.01f)
                  ? true
                  : Say($"    wrote {pose.Feet} / {pose.Facing} / {pose.Clip}, read {back.Feet} / {back.Facing} / {back.Clip} (flags {back.Flags})");
            })
          + Check("a pose with no clip and no lead-out is shorter than one with both - the optional parts are not sent when there is nothing to say", () => {
              // An empty clip and zero lead seconds give a plain pose with nothing optional to
              // send.
              var plain = new MobPose { NetId = 1, Clip = "" };
              var busy = new MobPose { NetId = 1, Clip = "leap", ClipTime = 0.2f, LeadSeconds = 0.3f };
              var first = new LiteNetLib.Utils.NetDataWriter();
              plain.Write(first);
              var second = new LiteNetLib.Utils.NetDataWriter();
              busy.Write(second);
              // The busy pose must be more than 8 bytes longer than the plain one, and the plain
              // pose must fit in 52 bytes.
              return second.Length > first.Length + 8 && first.Length <= 52
                ? true : Say($"    a plain pose is {first.Length} bytes, a busy one {second.Length}");
            })
          + Check("an announcement carries what builds the puppet - kind, tier, name, size, health, flags, a person's outfit and second hand - and reads back whole", () => {
              var announced = new MobAppeared {
                NetId = 9, Design = "bandit_archer", Species = 10, Tier = 3,
                Name = "Bandit Archer", HeightMetres = 1.8f, WidthMetres = 0.6f,
                Health = 80, MaxHealth = 120, Flags = MobFlags.Boss | MobFlags.Folk, FolkLook = "farmer",
                Outfit = new[] {
                  new MobOutfit.Item(0, "short_bow", Array.Empty<byte>()),
                  new MobOutfit.Item(1, "", new byte[] { 1, 2, 3 }),
                },
                OffHand = new MobOutfit.Item(0, "dagger", Array.Empty<byte>()),
                Feet = new Vector3(10, 20, 30), Facing = 1.5f,
              };
              var writer = new LiteNetLib.Utils.NetDataWriter();
              announced.Write(writer);
              var reader = new LiteNetLib.Utils.NetDataReader(writer);
              // Write puts the message byte first and Read expects the reader to be past it, so
              // the byte is consumed and checked here before Read runs.
              if (reader.GetByte() != (byte)MobMsg.Appeared) return Say("    the message byte is not MobMsg.Appeared");
              var back = MobAppeared.Read(reader);
              // An AvailableBytes of zero shows that Read consumed exactly what Write produced.
              return back.NetId == 9 && back.Design == "bandit_archer" && back.Tier == 3
                  && back.Name == "Bandit Archer" && back.HeightMetres == 1.8f && back.Health == 80 && back.MaxHealth == 120
                  && back.Flags == (MobFlags.Boss | MobFlags.Folk) && back.FolkLook == "farmer"
                  && back.Outfit.Length == 2 && back.Outfit[0].Id == "short_bow"
                  && back.Outfit[1].Packed.AsSpan().SequenceEqual(new byte[] { 1, 2, 3 })
                  && back.OffHand is { Id: "dagger" } && back.Feet == new Vector3(10, 20, 30) && back.Facing == 1.5f
                  && reader.AvailableBytes == 0
                ? true : Say($"    read back {back.Design} tier {back.Tier} flags {back.Flags}, {reader.AvailableBytes} bytes left over");
            })
          + Check("the creature messages sit in 90-109, clear of the voice (110-119) and the panel (140-149), and none is a message of the foundation (1-9, 64-67)", () => {
              var ids = new[] { MobMsg.Appeared, MobMsg.Gone, MobMsg.Snapshot, MobMsg.Cleared, MobMsg.DropAppeared, MobMsg.DropGone };
              // Every id must lie within 90 to 109, and no two may share a byte.
              return ids.All(id => (byte)id >= 90 && (byte)id <= 109) && ids.Distinct().Count() == ids.Length
                ? true : Say("    " + string.Join(", ", ids.Select(i => (byte)i)));
            })
          + Check("an outfit piece the library holds travels by its id alone; one it does not (a stock weapon a design asked for by its shape) travels whole and comes back the same weapon", () => {
              // Loads the item library from Paths.Items on disk, so this check needs the items
              // data to be present.
              var database = new ItemDatabase(Paths.Items);
              database.Load();
              var library = database.Weapons.First();                                             // an authored piece: it has an id, and the library is what the receiver builds it from
              var stock = ItemDefinition.NewWeapon(Archetype.Bow);                                // a piece a design asked for by its shape: it has no id
              var byId = MobOutfit.Encode(EquipSlot.MainHand, library, database);
              var whole = MobOutfit.Encode(EquipSlot.MainHand, stock, database);
              // A library piece must travel with an empty Packed and its own id.
              if (byId.Packed.Length != 0 || byId.Id != library.Id) return Say($"    a library weapon travelled {(byId.Packed.Length != 0 ? "whole" : "by id")} as '{byId.Id}'");
              if (whole.Packed.Length == 0) return Say("    a stock weapon travelled by an id the library does not hold");
              var back = MobOutfit.Decode(byId, database);
              var backStock = MobOutfit.Decode(whole, database);
              // Decoding by id must return the very instance the database holds. The stock piece
              // must come back as a bow.
              return ReferenceEquals(back, database.Find(library.Id)) && backStock is not null && backStock.Archetype == Archetype.Bow
                ? true : Say($"    decoded {back?.Id} and {backStock?.Archetype}");
            });
    }

    /// <summary>
    /// Returns what a receiver would read for the pose: the pose is written into a fresh writer and
    /// read back from a reader over it.
    /// </summary>
    private static MobPose Through(MobPose pose) {
      var writer = new LiteNetLib.Utils.NetDataWriter();
      pose.Write(writer);
      return MobPose.Read(new LiteNetLib.Utils.NetDataReader(writer));
    }

    /// <summary>
    /// Compares only the lead-out of two swing cues, and only when the wanted cue is not active.
    /// </summary>
    private static bool SameLeadOut(SwingCue want, SwingCue got) {
      if (want.Active) return true;
      // A lead-out is live while LeadSeconds is positive and LeadAge is below it. For example, 0.3
      // seconds at age 0.31 is over.
      bool wantLead = want.LeadSeconds > 0f && want.LeadAge < want.LeadSeconds;
      bool gotLead = got.LeadSeconds > 0f && got.LeadAge < got.LeadSeconds;
      if (wantLead != gotLead) return false;
      // When neither cue has a live lead-out, they match whatever their other values.
      if (!wantLead) return true;
      // Live lead-outs must agree within 0.02 seconds on length and age, on the last set and blow,
      // and within 0.01 on progress.
      return Math.Abs(got.LeadSeconds - want.LeadSeconds) < 0.02f && Math.Abs(got.LeadAge - want.LeadAge) < 0.02f
          && got.Last.Set == want.Last.Set && got.Last.Blow == want.Last.Blow && Math.Abs(got.Last.Progress - want.Last.Progress) < 0.01f;
    }
  }
