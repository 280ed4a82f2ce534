namespace Belnozo.Core;

/// <summary>Sim‑owned world facts a homestead claim is judged against: who is alive, riding, flying,
/// asleep; whether there is ground to dig there; which boss fight (if any) is playing out and whether
/// it is holding. <see cref="IHomesteadHost.Facts"/> gathers it; <see cref="Belnozo.World.Homesteads.HomesteadRules.Judge"/>
/// is the one function that says what a given fact forbids.</summary>
/// <param name="Dead">The player is down (only when not testing).</param>
/// <param name="Swimming">The feet are in or under a water column.</param>
/// <param name="Riding">A steed is carrying or towing.</param>
/// <param name="Flying">A flying steed is aloft.</param>
/// <param name="Napping">In a couple’s bed, lying down, the hour true.</param>
/// <param name="Underground">A cave under the ground here.</param>
/// <param name="ScriptedFight">Some boss fight still has life (a bound or a phase threshold left
/// unreached, or a minion still standing) — claiming mid-fight would reorder the scripted record.</param>
/// <param name="FightHolds">That boss fight means combat right now: a bound is up, or an
/// attack is playing. <paramref name="ScriptedFight"/> stays the stronger word and holds one correctly
/// between attacks; this second fact exists for one boss that also flies, where a patrol pass
/// alone is not a thing owed over.</param>
public readonly record struct ClaimFacts(bool Dead = false, bool Swimming = false, bool Riding = false,
    bool Flying = false, bool Napping = false, bool Underground = false, bool ScriptedFight = false,
    bool FightHolds = false);
