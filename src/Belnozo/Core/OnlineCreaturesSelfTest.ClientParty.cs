using System;
using System.Collections.Generic;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;

namespace Belnozo.Core;

public static partial class OnlineCreaturesSelfTest
{
    /// <summary>What a client makes of the creatures it is told of: the puppets, the crowd and the health the server sends.</summary>
    static int ClientChecks() =>
        Check("a client's own hands still do what its body did, and the crowd places a puppet where each pose says, carrying what was announced for it",
            PersonalHandsStillDoWhatTheBodyDid)
        + Check("creatures appear, wander and speak for what they do as their hosts tell them", CrowdCreaturesAppearWganderAndSpeakForWhatTheyDo)
        + Check("creatures and ground items the crowd was told of stand in the manager that replaces the first, posed where they were",
            CrowdCreaturesAreClearedWhenTheYardChanges)
        + Check("a puppet is moved by its host alone: in a fight beside the captain it neither walks, strikes nor picks anything up, and the fight music follows it",
            EncounterMonstersAreUnarmedUntilTheFightStarts)
        + Check("health the server sends is taken without a flash of damage or a fight: lowered, mended, capped, ignored when it is no number, floored at zero",
            HealthFromTheServerIsTakenQuietly);

    /// <summary>What a manager running for a party does with its creatures, on a real server-mode world.</summary>
    static int PartyChecks()
    {
        // The live run stands its own wide world, so it runs and is let go before the party's is made.
        int live = Check("live creatures, several people at once: the roaming population drawn on by each person, and nothing left out of everyone's reach",
            RunLive);
        var party = new gsw { brfd = new Bench() };
        try
        {
            party.brfd.arena = new Arena(5);
        }
        catch (Exception error)
        {
            return live + Check("a server-mode world could be made for the party checks", () => Say("    " + error.GetType().Name + ": " + error.Message));
        }
        using var arena = party.brfd.arena;
        party.nearA = arena.LandNear(1200, 1200);
        party.nearB = arena.LandNear((int)party.nearA.X + 20, (int)party.nearA.Z);
        // The far spot is 1400 along X from the near one, beyond its ring.
        party.farA = arena.LandNear((int)party.nearA.X + 1400, (int)party.nearA.Z + 40);
        if (!arena.Stream([party.nearA, party.nearB, party.farA], 120))
            return live + Check("the ground round the party checks streamed in", party.brfd.ReportLoading);

        return live + Check("a shackle slows the player it binds and the partner beside them, and lets the bound player go once dead",
                   party.ShackleSlowsThePartner)
               + Check("the wandering population is made well away from every player in the party", party.WanderersKeepTheirDistance)
               + Check("every design and every special, run against a party, resolves with nothing thrown, and every pose can be written",
                   party.RandomCreaturesRunClean)
               + Check("with one player behind a wall and one in the open, the wolf hunts the one in the open", party.WolfHuntsTheOneInTheOpen)
               + Check("a charge at one player strikes the other player standing in its path", party.ChargeStrikesItsPath)
               + Check("a server's creature leaves no scar on the ground; a game's tears it and it heals", party.ScarsHealInAGameOnly)
               + Check("a respawn clears the single player's creatures and keeps the party's", party.ClearKeepsThePartysCreatures)
               + Check("a single player's kill is paid, its loot theirs to pick up, and nothing of it is numbered", party.SinglePlayerKillIsPaid);
    }

    /// <summary>What a fight shows a party: the wolf's bite, snarl and number as the game alone makes them, and the shots mirrored.</summary>
    static int FightCueChecks()
    {
        var bench = new Bench();
        try
        {
            bench.arena = new Arena(5);
        }
        catch (Exception error)
        {
            return Check("a server-mode world could be made for the fight cue checks", () => Say("    " + error.GetType().Name + ": " + error.Message));
        }
        using var arena = bench.arena;
        var land = arena.LandNear(2200, 2200);
        if (!arena.Stream([land], 120)) return Check("the ground round the fight cue checks streamed in", bench.ReportLoading);
        var sword = arena.Items.Find("stone_shortsword");
        if (sword == null) return Check("the library holds the stone shortsword the fight cue checks strike with", () => Say("    no stone_shortsword"));
        var fights = new WolfFightChecks { brgp = bench, land = land, fight = new gtg { land = land, sword = sword, bench = bench } };
        return Check("a wolf's bite, its snarl and the number over it reach the party the way the game alone makes them", fights.NumberIsShownToTheStriker)
               + Check("a mirrored arrow lands on the ground with its sound and dust, and one flying at the captain does him no harm", fights.ProjectilesMirror);
    }

    private sealed partial class WolfFightChecks
    {
        public Bench brgp;
        public Vector3 land;
        public gtg fight;

        /// <summary>A player with the sword beside a wolf, alone or in a party.</summary>
        (Player Player, Mob Wolf, EntityManager Entities, float Health) WolfFight(bool party) => fight.Setup(party);
    }

    private sealed partial class gsw
    {
        public Bench brfd;
        public Vector3 nearA;
        public Vector3 nearB;
        public Vector3 farA;

        /// <summary>A spot of the walled square, <paramref name="dx"/> and <paramref name="dz"/> from its middle, on its floor.</summary>
        static Vector3 ozi(float dx, float dz, ref gtb wall) =>
            new(wall.baseX + dx + 0.5f, wall.top + 1f, wall.baseZ + dz + 0.5f);

        /// <summary>A spot on the charge's field, <paramref name="dx"/> along its line, on its floor.</summary>
        static Vector3 ozj(float dx, ref gtc field) =>
            new(field.baseX + dx + 0.5f, field.top + 1f, field.baseZ + 0.5f);
    }

    /// <summary>Whether two read-back values are within <paramref name="tolerance"/> of each other.</summary>
    static bool Near(float a, float b, float tolerance) => MathF.Abs(a - b) <= tolerance;

    /// <summary>The smaller angle between two angles in radians, whichever way round.</summary>
    static float AngleGap(float a, float b)
    {
        float gap = MathF.IEEERemainder(a - b, MathF.Tau);
        return MathF.Abs(gap);
    }

    /// <summary>The step of SHIPWRECKED at which its objective <paramref name="id"/> is the one on.</summary>
    static int Objectives(string id)
    {
        var objectives = Quests.Shipwrecked.Objectives;
        for (int step = 0; step < objectives.Count; step++)
            if (objectives[step].Id == id) return step;
        throw new ArgumentException($"SHIPWRECKED has no objective {id}");
    }

    /// <summary>Runs a party's manager a number of 0.05 s ticks.</summary>
    static void RunTicks(EntityManager entities, List<Player> players, int ticks)
    {
        for (int tick = 0; tick < ticks; tick++) entities.UpdateMany(0.05f, players);
    }

    /// <summary>A spot on a charge's line, <paramref name="dx"/> along it, on its floor.</summary>
    static Vector3 Along(float dx, ref ChargeLine line) =>
        new(line.baseX + dx + 0.5f, line.top + 1f, line.baseZ + 0.5f);

    /// <summary>Where a charge's line runs: its middle column and the height of its floor.</summary>
    private struct ChargeLine
    {
        public int baseX;
        public int baseZ;
        public int top;
    }

    /// <summary>The designs, the manager and the roll of the random creatures' run.</summary>
    private struct gta
    {
        public MobDatabase designs;
        public EntityManager entities;
        public Random rng;
    }

    /// <summary>Where the walled square stands: its middle column and the height of its floor.</summary>
    private struct gtb
    {
        public int baseX;
        public int baseZ;
        public int top;
    }

    /// <summary>Where the charge's field stands: its middle column and the height of its floor.</summary>
    private struct gtc
    {
        public int baseX;
        public int baseZ;
        public int top;
    }
}
