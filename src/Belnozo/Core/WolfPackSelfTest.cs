using System.Numerics;
using Belnozo.Animation;
using Belnozo.Audio;
using Belnozo.Core.Intro;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// Black-box checks for <see cref="WolfPack"/> - the pack's approach and leaps and the spot its
/// two beside the player stand - and <see cref="QuestKeeper"/> holding a task back across a save
/// before the story asks it Given. Each check prints pass or FAIL; <see cref="Run"/> returns how
/// many failed.
/// </summary>
public static partial class WolfPackSelfTest
{
    /// <summary>One fixed-update period - the tick every mob in the game is simulated at.</summary>
    private const float Step = 1f / 60f;

    /// <summary>Voxels in <paramref name="metres"/> metres, for laying a pack out the way the game does.</summary>
    private static float V(float metres) => WorldScale.ToVoxels(metres);

    /// <summary>
    /// Runs every check in order and returns how many failed, so zero means the whole encounter
    /// held. Checks share no state except Sfx.Override and the animation library, and the chime
    /// check puts Sfx.Override back.
    /// </summary>
    public static int Run()
    {
        int failures = 0;

        failures += Check("the chest's objective is done with the pack's held back - its done card and nothing given - waiting across a save, given by the story, and counted only once given", () =>
        {
            QuestKeeper quests = new QuestKeeper();
            List<string> heard = new List<string>();
            quests.ObjectiveGiven += (_, o) => heard.Add("give " + o.Id);
            quests.ObjectiveDone += (_, o) => heard.Add("done " + o.Id);
            quests.Progressed += (_, _, n) => heard.Add($"count {n}");

            quests.Start(Quests.Shipwrecked);
            // Clearing after Start means the wanted list below starts at the chest's done notice,
            // not at the quest's opening notices.
            heard.Clear();                          // the Start's own notices are not part of it

            if (!quests.Complete("loot_the_chest", holdNext: true)) return Say("    the chest's objective was not done");

            // Done announces itself and gives nothing in its place - not even briefly.
            if (!heard.SequenceEqual(new[] { "done loot_the_chest" }))
                return Say("    heard: " + string.Join(", ", heard));

            // Held back means three things at once: no current objective, Waiting set, and the
            // pack's objective queued as Next. Any one alone would let a half-held state pass.
            if (quests.Objective != null || !quests.Waiting || quests.Next?.Id != "kill_the_pack")
                return Say("    the pack's objective is not held back");

            // Held back, it counts nothing.
            if (quests.Advance("kill_the_pack")) return Say("    a wolf counted on an objective not given yet");

            // Across a save the chest comes back done and the wait with it - the story gives it later.
            List<SavedQuest> saved = new List<SavedQuest>();
            // The save is taken while the wait is open, so the restore has to carry the wait
            // itself, not only the step index.
            quests.CaptureTo(saved);
            QuestKeeper afterLoad = new QuestKeeper();
            afterLoad.RestoreFrom(saved);
            // The restore is checked on a fresh keeper, so nothing left in memory from the first
            // keeper can make it pass.
            if (!afterLoad.Waiting || afterLoad.Next?.Id != "kill_the_pack" || afterLoad.Objective != null)
                return Say("    the held-back objective came back from the save given");

            // Given once: a second call has nothing waiting left to hand over.
            if (!quests.Give() || quests.Give()) return Say("    the held objective was not given exactly once");

            // Give has to both install the objective and clear Waiting; a keeper that set one and
            // not the other would fail here.
            if (quests.Objective?.Id != "kill_the_pack" || quests.Waiting)
                return Say("    the pack is not the objective once given");

            // Counted once given, and the last one done completes it.
            for (int i = 0; i < 3; i++) quests.Advance("kill_the_pack", true);

            // The loop advances three times but only two counts are heard. The third advance
            // completes the objective, so it is announced as done rather than as count 3.
            string[] wanted = { "done loot_the_chest", "give kill_the_pack", "count 1", "count 2", "done kill_the_pack" };
            if (!heard.SequenceEqual(wanted))
                return Say("    heard: " + string.Join(", ", heard));

            // The skeleton's objective is held back past the pack's done card in its turn.
            if (!quests.Waiting || quests.Next?.Id != "defeat_the_skeleton")
                return Say("    the skeleton's objective is not held back after the pack");

            // An older save on the pack's step comes back with the pack's objective in place.
            QuestKeeper midCutscene = new QuestKeeper();
            // Step 1 with Progress 1 is a save from before holding existed. It must come back
            // given, with its count kept, not held.
            midCutscene.RestoreFrom(new[] { new SavedQuest { Id = "shipwrecked", Step = 1, Progress = 1 } });
            if (midCutscene.Waiting || midCutscene.Objective?.Id != "kill_the_pack"
                || midCutscene.Progress != 1)
                return Say("    an older save's pack objective came back held");
            // The pack being done leaves the quest active with no objective, because the
            // skeleton's step is now the one held back.
            return quests.Active == Quests.Shipwrecked && quests.Objective == null
                   || Say("    the quest did not wait on for the skeleton");
        });

        failures += Check("an objective the story gives later arrives at once with its chime; one given as the last is done still waits for the done card", () =>
        {
            Heard heard = new Heard();
            // The sink is swapped for the recorder so every chime can be timed, and the finally
            // block always restores the previous one.
            ISoundSink was = Sfx.Override;
            Sfx.Override = heard;
            try
            {
                // One keeper whose next step is held back, one whose next step follows at once.
                QuestKeeper quests = new QuestKeeper();
                QuestCards cards = new QuestCards();
                quests.Started += cards.QuestStarted;
                quests.ObjectiveGiven += cards.ObjectiveGiven;
                quests.ObjectiveDone += cards.ObjectiveDone;
                quests.Progressed += cards.ObjectiveProgressed;

                // This keeper never holds its next step. It shows the ordinary queue, where the
                // next card waits behind the done card.
                QuestKeeper instant = new QuestKeeper();
                QuestCards showsAtOnce = new QuestCards();
                instant.Started += showsAtOnce.QuestStarted;
                instant.ObjectiveGiven += showsAtOnce.ObjectiveGiven;
                instant.ObjectiveDone += showsAtOnce.ObjectiveDone;
                instant.Start(Quests.Shipwrecked);

                // The opening card runs its time out.
                for (float t = 0; t < 4.04f; t += Step) showsAtOnce.Update(Step);

                // No holdNext here, so the pack's objective is given at once and its card has to
                // queue behind the done card.
                instant.Complete("loot_the_chest");

                // The done card holds the corner to itself.
                for (float t = 0; t < 2.1000001f; t += Step)
                    showsAtOnce.Update(Step);
                // Nothing is shown yet, so the new objective did not push over the done card while
                // it was still up.
                if (showsAtOnce.Shown != null) return Say("    the next objective arrived over the done card");

                // Another 0.6 s at most, so the next card follows shortly after the done card and
                // is not lost.
                for (float t = 0; t < 0.6f; t += Step) showsAtOnce.Update(Step);
                if (showsAtOnce.Shown?.Id != "kill_the_pack")
                    return Say("    the next objective never arrived after the done card");

                // The same step again - but held back and given later - arrives on its own clock:
                // the corner clears while it waits, and it lands a fixed time after it was given.
                quests.Start(Quests.Shipwrecked);
                // Elapse also moves heard.Now, so sounds played by this keeper's cards get real
                // times. The instant keeper's updates above never move that clock.
                Elapse(4.04f, heard, cards);
                quests.Complete("loot_the_chest", holdNext: true);

                // Because of the Elapse just before, this is later than zero. The final return
                // relies on that to show the sound clock really moved.
                float given = heard.Now;
                // Four seconds is long enough for the done card to clear. After that, nothing may
                // be shown while the objective is held.
                Elapse(4f, heard, cards);
                if (cards.Shown != null || cards.ShownDone != null)
                    return Say("    the corner is not clear while the pack is held back");
                // Earlier chimes are dropped, so only what Give causes is counted below.
                heard.Played.Clear();

                float heldAt = heard.Now;
                quests.Give();
                float arrived = -1f;
                // The wait is capped at 240 ticks, four seconds, so a card that never arrives
                // fails instead of looping forever.
                for (int i = 0; i < 240 && arrived < 0; i++)
                {
                    Elapse(Step, heard, cards);
                    if (cards.Shown?.Id == "kill_the_pack") arrived = heard.Now - heldAt;
                }
                if (arrived < 0) return Say("    the pack's objective never arrived");
                // The card must land 0.3 s after Give. Two ticks of slack cover where the per-tick
                // sampling falls.
                if (MathF.Abs(arrived - 0.3f) > 2 * Step)
                    return Say($"    it arrived {arrived:F2} s after it was given, not {0.3f:F2}");

                // The chime is the arriving's own - one new task, one note, at the same moment.
                List<(string Name, float At)> chimes = heard.Played.Where(p => p.Name == "objective_new").ToList();
                // There must be exactly one chime, and it must fall within two ticks of the card
                // arriving. Here heldAt plus arrived is the arrival time on the sound clock.
                if (chimes.Count != 1 || MathF.Abs(chimes[0].At - heldAt - arrived) > 2 * Step)
                    return Say("    the chime did not play once, as it arrived");

                // The check returns whether the clock had moved before Give, as a sanity check on
                // the timing it relied on.
                return given > 0f;
            }
            finally { Sfx.Override = was; }
        });

        // Bites are counted two ways. Update reports a bite through its return value, and the
        // dummy counts blows actually applied.
        failures += Check("a wolf held by the story neither notices nor bites the player beside it, but falls and walks where it is steered - and let go, it hunts", () =>
        {
            FlatGround ground = new FlatGround();
            // The ground's top is at 64, so a settled mob's feet should read 64.
            Dummy player = new Dummy { Position = new Vector3(100, 64, 100) };

            // Right beside the player - a free wolf would already be biting here.
            Mob held = new Mob(MobKind.Wolf, new Vector3(100 + V(1.2f), 66, 100), 1, new Random(3))
            {
                // Scripted is what holds the wolf. It spawns 2 voxels up so the check also sees
                // that it falls to the ground.
                Scripted = true
            };
            // 180 ticks is three seconds of standing right beside the player with no bite allowed.
            for (int i = 0; i < 180; i++)
                if (held.Update(ground, Step, player, true))
                    return Say("    a held wolf bit");
            if (player.Blows > 0) return Say("    a held wolf's blow landed");
            if (held.State != MobState.Idle) return Say($"    a held wolf went into {held.State}");
            // The wolf must have landed within 0.05 of the top and have OnGround set, so a held
            // wolf still falls.
            if (MathF.Abs(held.Feet.Y - 64f) > 0.05f || !held.OnGround)
                return Say($"    a held wolf hangs at {held.Feet.Y:F2}, not on the ground");

            // Walked where it is sent.
            Vector3 place = new Vector3(100 + V(6f), 64, 100 + V(3f));
            // 300 ticks is five seconds of Stalk and Update. Update runs too, because Stalk alone
            // only steers.
            for (int i = 0; i < 300; i++)
            {
                held.Stalk(ground, place, V(2.4f), Step);
                held.Update(ground, Step, player, true);
            }
            // Dividing by 2 prints metres, on the two-voxels-a-metre scale this file uses wherever
            // it reports metres.
            if (Flat(held.Feet, place) > V(0.6f))
                return Say($"    steered, it stopped {Flat(held.Feet, place) / 2f:F1} m short of where it was sent");

            // And with the hold let go it is a wolf again - standing right on the player, it notices.
            held.Scripted = false;
            // Alert is called because a scripted wolf is Idle, and clearing Scripted alone might
            // leave it idle.
            held.Alert();
            // Update only reports a bite, so the check applies the damage itself. The cap is 600
            // ticks, ten seconds.
            for (int i = 0; i < 600 && player.Blows == 0; i++)
                if (held.Update(ground, Step, player, true)) player.ApplyDamage(1f, Vector3.Zero, held);
            return player.Blows > 0 || Say("    let go, it never came for the player");
        });

        failures += Check("the lead's pounce is the creature leap's own pose with the slam taken out - its snarl and its jump kept, no mechanic, no cracks, holding no body", () =>
        {
            // The pounce is built from the shared creature leap clip, with what it must not do taken out.
            (AnimationClip clip, float crouchAt, float airAt) = WolfPack.Pounce(LeapClip());
            // A null clip means the leap animation could not be loaded, so nothing below could be
            // tested.
            if (clip == null) return Say("    the leap's clip is missing, and with it the pose");

            if (clip.Move != MoveKind.None) return Say("    the pose still carries the leap's move - the body would be the clip's");

            // Decal and Mechanic events would crack the ground or move the body. The pounce has to
            // keep neither.
            bool forced = clip.Events.Any(e => e.Kind is EventKind.Decal or EventKind.Mechanic);
            if (forced) return Say("    the pose still takes off, slams or cracks the ground");

            if (!clip.Events.Any(e => e.Kind == EventKind.Sound && e.Name == "voice"))
                return Say("    the snarl went with the slam");

            // Both times must be taken from the clip. Zero or tiny values would mean they fell
            // back to defaults.
            return crouchAt > 0.2f && airAt > 0.3f ? true
                : Say($"    the crouch ({crouchAt:F2} s) or the flight ({airAt:F2} s) is not the clip's");
        });

        failures += Check("the leap is held in the air, nearing the player, a fifth of a second from the bite: a guard raised as the world comes back blocks it perfectly - even with the wolf already in reach - and none takes the whole bite", () =>
        {
            // Item3 is the flight time returned by Pounce, the moment the leap is held in the air.
            float held = WolfPack.Pounce(LeapClip()).Item3;
            CombatConfig config = CombatTuning.Current;

            // The held moment must fall inside the perfect block's window.
            if (0.23333333f >= config.PerfectBlockLatestSeconds || 0.2f <= config.PerfectBlockEarliestSeconds + Step)
                return Say("    the held moment is not inside the perfect block's window");

            // A negative result means the scene itself went wrong, not the block. The reason comes
            // back in why.
            float perfect = Pounce(guard: true, held, out string why, out bool withTheForce, crowd: false);
            if (perfect < 0f) return Say(why);
            if (perfect > 0.001f || !withTheForce)
                return Say($"    the guard raised as the world came back took {perfect:F2} (perfect: {withTheForce})");

            // With the wolf already against the player when the moment comes back, nothing changes.
            float crowded = Pounce(guard: true, held, out why, out withTheForce, crowd: true);
            if (crowded < 0f) return Say(why);
            if (crowded > 0.001f || !withTheForce)
                return Say($"    with the wolf already in reach the guard took {crowded:F2} (perfect: {withTheForce})");

            float bare = Pounce(guard: false, held, out why, out withTheForce, crowd: false);
            if (bare < 0f) return Say(why);
            // An unguarded bite must take more than half a point, so the two guarded results above
            // are not zero only because the wolf does no damage.
            return bare > 0.5f || Say($"    with no guard the bite took only {bare:F2}");
        });

        failures += Check("the land is kept quiet and the fight's music plays only near the pack: always for the cutscene and the lessons, in the fight near a wolf still standing, coming back near where it was last seen", () =>
        {
            // The cutscene holds it from the very first frame, even with the boss standing in the
            // field - a stale fight cannot play underneath it the way it is meant to for the town.
            if (!FightMusicHolds(9999f, 3, fighting: false, ahead: false, cutscene: true, close: true))
                return Say("    the cutscene still drops the music to the land's own");

            // Turned off - as it is on a world that began in the cutscene - it holds nowhere,
            // whatever the range would otherwise say.
            if (FightMusicHolds(1f, 3, fighting: false, ahead: false, cutscene: false, close: false, socket: false))
                return Say("    a music role with no matching track plays some other track");

            // The lessons the same, whatever the range says.
            if (!FightMusicHolds(9999f, 0, fighting: false, ahead: false, cutscene: false, close: true))
                return Say("    the lessons drop the music to the land's own");

            // In a fight, near a wolf still standing and coming on: the fight's.
            if (!FightMusicHolds(5f, 3, fighting: false, ahead: false, cutscene: false, close: true))
                return Say("    the fight's music drops the moment a wolf is in earshot even while close");

            // Drawn off facing the town - the fight is still being talked about, but the wolves
            // are behind it, and it must not play a fight out of earshot.
            if (FightMusicHolds(25f, 3, fighting: true, ahead: false, cutscene: false, close: false))
                return Say("    the fight's music holds after the wolves are further away and across");

            // Drawn off facing the wolves even past where it was coming on: still in the fight.
            if (!FightMusicHolds(25f, 3, fighting: true, ahead: true, cutscene: false, close: false))
                return Say("    the fight's music drops while the player is looking at the wolves");

            // Beyond the distance it hangs on for - over the dust still in its wake, close to a
            // wolf no longer standing: over.
            if (FightMusicHolds(1f, 0, fighting: false, ahead: false, cutscene: false, close: true))
                return Say("    the fight's music plays with the chase already lost");

            // Out where the run began again - back at the lodge, or anywhere else off the chase -
            // the music has nothing to say about it.
            return !FightMusicHolds(1f, 3, fighting: false, ahead: false, cutscene: false, close: true)
                   || Say("    the fight's music holds with no wolf and nothing calling one");
        });

        failures += Check("the leap is aimed short of the player on the line from the lead, and never past them", () =>
        {
            // Every player position below is measured from this lead position.
            Vector3 at = new Vector3(0, 64, 0);

            // The mob leaps to where it is AIMED, so a lead aimed a pounce's distance short of
            // the player sets down a metre or so out where it can be seen.
            Span<float> distances = stackalloc float[] { 5.5f, 3f, 1.2f, 0.4f };
            for (int i = 0; i < distances.Length; i++)
            {
                float away = distances[i];
                // 0.6 and 0.8 make a unit direction, so the player stands exactly away metres from
                // the lead.
                Vector3 player = at + new Vector3(V(away) * 0.6f, 0, V(away) * 0.8f);
                Vector3 aim = WolfPack.LeapTarget(at, player);

                // A metre out, or less when the player is closer than that - but never PAST the
                // player: up close the aim is cut short at them.
                float gap = Flat(aim, at) / 2f;
                if (MathF.Abs(gap - MathF.Min(1f, away)) > 0.01f)
                    return Say($"    from {away} m the leap is aimed {gap:F2} m short");
                // The thousandth is float slack. The aim may sit on the player but never beyond
                // them.
                if (Flat(aim, player) > Flat(at, player) + 0.001f)
                    return Say($"    from {away} m the leap is aimed past the player");
            }
            return true;
        });

        failures += Check("the pack is half as tough and bites for four in ten of the ring's own wolf", () =>
        {
            (EntityManager entities, Player _) = Field("wp_scales");
            // The spawn height is only somewhere to stand. Only the ratios of the two mobs are
            // compared, so difficulty and placement cancel out.
            Vector3 spot = new Vector3(100, 400, 100);

            // The same mob twice - one at the ring's own scales, one through the pack's - so the
            // only thing in it is what Scales puts on.
            Mob ring = entities.SpawnAt(MobKind.Wolf, spot, 1, scales: (1f, 1f, 1f));
            Mob pack = entities.SpawnAt(MobKind.Wolf, spot, 1,
                scales: WolfPack.Scales((1f, 1f, 1f)));

            // Ratios against the same kind at unit scales leave only what Scales adds: health
            // times 0.5 and bite times 0.4.
            float health = pack.MaxHealth / ring.MaxHealth;
            float bite = pack.Damage / ring.Damage;

            if (MathF.Abs(health - 0.5f) > 0.01f || MathF.Abs(bite - 0.4f) > 0.01f)
                return Say($"    the pack's wolf has {health:P0} of the health and {bite:P0} of the bite");

            (float biggerHealth, float biggerBite, float biggerSize) =
                WolfPack.Scales((1.4f, 1.2f, 1.1f));   // laid over the ring's own scales, size untouched

            // Scales multiplies the ring's health and bite and leaves size as passed. So (1.4,
            // 1.2, 1.1) gives 0.7, 0.48 and 1.1.
            return MathF.Abs(biggerHealth - 1.4f * 0.5f) < 0.0001f
                   && MathF.Abs(biggerBite - 1.2f * 0.4f) < 0.0001f
                   && biggerSize == 1.1f
                   || Say("    the pack's scales are not laid over the ring's own");
        });

        failures += Check("while the pack is about every other creature near is sent away - never one of the pack, never one fighting for the player, never one far off", () =>
        {
            Vector3 player = new Vector3(0, 64, 0);
            Random rng = new Random(9);

            // Each mob is placed on the X axis, metres out from the player. All of them share one
            // seeded Random, so the run repeats exactly.
            Mob Near(MobKind kind, float metres, bool ally = false) =>
                new Mob(kind, player + new Vector3(V(metres), 0, 0), 1, rng) { Ally = ally };

            // The pack's own wolves are left in the field while it charges.
            List<Mob> band = new List<Mob> { Near(MobKind.Wolf, 6f), Near(MobKind.Wolf, 9f) };
            // Each pack wolf is tested against a band it is part of. The test is by membership,
            // not by kind.
            if (WolfPack.Clears(band[0], band, player) || WolfPack.Clears(band[1], band, player))
                return Say("    the pack itself was sent away");

            // A creature fighting for the player - a tame wolf at heel - is never in the way.
            if (WolfPack.Clears(Near(MobKind.Wolf, 4f, ally: true), band, player))
                return Say("    a creature fighting for the player was sent away");

            // Others near enough to join in are sent away.
            if (!WolfPack.Clears(Near(MobKind.Boar, 50f), band, player))
                return Say("    a boar fifty metres off was left to join in");

            // A wolf at 99 m must be cleared and a boar at 120 m must not. The clearing range ends
            // between those two distances.
            if (!WolfPack.Clears(Near(MobKind.Wolf, 99f), band, player))
                return Say("    a wolf just inside the ring was left");

            return !WolfPack.Clears(Near(MobKind.Boar, 120f), band, player) || Say("    a boar well out of it was sent away");
        });

        failures += Check("the two held back stand on a ring round the player, each on its own side of the lead's line - the side it stood on in the den - prowling there", () =>
        {
            Vector3 player = new Vector3(0, 64, 0);
            // The lead stands a little ahead and to the right of the player - the two hold OFF to
            // either side of the line from IT.
            Vector3 lead = player + new Vector3(V(8f), 0, V(3f));
            // This is the lead's bearing from the player on the ground plane, with height dropped.
            Vector2 toLead = Vector2.Normalize(new Vector2(lead.X - player.X, lead.Z - player.Z));

            // Which side of that line a point is on, by the cross of it against each.
            float Side(Vector3 p) =>
                MathF.Sign(Cross(toLead, new Vector2(p.X - player.X, p.Z - player.Z)));

            // Where the two stood in the den, either side of the lead.
            Vector3 forward = Vector3.Normalize(new Vector3(player.X - lead.X, 0, player.Z - lead.Z));
            // This is perpendicular to forward on the ground plane, so the den's flankers stand
            // 2.4 m either side of the lead.
            Vector3 right = new Vector3(-forward.Z, 0, forward.X);
            Vector3 leftOfIt = lead + right * -V(2.4f);
            Vector3 rightOfIt = lead + right * V(2.4f);

            // The 0.37 s step is not a fraction of any round period, so over twenty seconds the
            // prowl is sampled at many phases.
            for (float clock = 0; clock < 20f; clock += 0.37f)
                for (int wolf = 1; wolf <= 2; wolf++)
                {
                    // FlankOf maps wolf 1 and wolf 2 to their sides. Wolf 1 must land on the side
                    // of leftOfIt.
                    int flank = WolfPack.FlankOf(wolf);
                    Vector3 p = WolfPack.HoldPoint(player, lead, flank, clock);

                    // The hold ring has a radius of 9 m, converted to voxels, at every clock
                    // value.
                    if (MathF.Abs(Flat(p, player) - V(9f)) > 0.01f)
                        return Say($"    a held wolf's place is {Flat(p, player) / 2f:F2} m from the player");

                    // p.X and p.Z can be used directly as the offset because the player stands at
                    // the origin. The clamp keeps Acos from getting NaN on rounding.
                    float angle = MathF.Acos(Math.Clamp(Vector2.Dot(toLead, Vector2.Normalize(new Vector2(p.X, p.Z))), -1, 1)) * 180f / MathF.PI;
                    // The hold point must stay 32.9 to 51.1 degrees off the lead's line, so the
                    // prowl sways within that band and never onto the line.
                    if (angle < 32.9f || angle > 51.1f)
                        return Say($"    a held wolf's place is {angle:F0} degrees off the lead's line");

                    // The messages count the lead as the first wolf, so wolf 1 here is called the
                    // second.
                    if (Side(p) != Side(wolf == 1 ? leftOfIt : rightOfIt))
                        return Say("    the " + (wolf == 1 ? "second" : "third") + " wolf's place is across the lead's line from where it stood");
                }
            return true;
        });

        failures += Check("the pack watches from dry ground inland, at the distance wanted, with its two beside it dry too and no water between it and the player - and nowhere at all on an island", () =>
        {
            Vector3 player = new Vector3(0, 64, 0);

            // Water on the seaward side of the player, ground rising inland of them.
            static float Ground(float x, float z, float nearY) => 64f + MathF.Max(0, x) * 0.05f;
            static bool Water(float x, float z) => x < -V(6);
            static bool Covered(Vector3 p) => p.Y < Ground(p.X, p.Z, p.Y);
            // On the island everything beyond 5 m on either axis is water, so no den ring fits on
            // dry land.
            static bool Island(float x, float z) => MathF.Abs(x) > V(5) || MathF.Abs(z) > V(5);

            Den? found = WolfPack.ChooseDen(player, WolfPack.DenMetres, Ground, Water, Covered, loaded: (_, _) => true);
            // ChooseDen returns null when no ring has a spot. The open beach must give one.
            if (found is not { } den) return Say("    no den on an open beach");

            Vector3[] places = { den.Lead, den.Left, den.Right };
            foreach (Vector3 stood in places)
                if (Water(stood.X, stood.Z)) return Say("    the pack stands in the sea");

            // A den position on none of the DenMetres rings would mean it was placed by some other
            // rule.
            float metres = Flat(den.Lead, player) / 2f;
            if (!WolfPack.DenMetres.Any(r => MathF.Abs(r - metres) < 0.1f))
                return Say($"    the den is {metres:F1} m off, on none of the rings");

            // Only +X is inland here, so a den at X of 0 or less stands on the sea's side.
            if (den.Lead.X <= 0) return Say("    the pack watches from the sea's side of the player, not inland");

            // The ground between the pack and the player is dry all the way.
            for (float t = 0.05f; t < 1f; t += 0.05f)
                if (Water(float.Lerp(player.X, den.Lead.X, t), float.Lerp(player.Z, den.Lead.Z, t)))
                    return Say("    there is water between the pack and the player");

            // It faces the player.
            if (Vector3.Dot(den.Toward, Vector3.Normalize(new Vector3(player.X - den.Lead.X, 0, player.Z - den.Lead.Z))) < 0.999f)
                return Say("    the den does not face the player");

            // On a small island, with water all round, there is no place for the pack at all.
            found = WolfPack.ChooseDen(player, WolfPack.DenMetres, Ground, Island, Covered, loaded: (_, _) => true);
            return found == null || Say("    the pack stood on water round an island");
        });

        failures += Check("the cutscene closes its letterbox, holds it, and opens it again over the return to play", () =>
        {
            // No bars before it begins, whole through the shots, and opening over the return
            // to the player, so play never comes back behind them.
            if (WolfPack.Bars(0f) > 0.01f) return Say("    the bars are in before the cutscene begins");
            // The bars must be fully in by 0.35 s and still in at 3.4 s. Bars(0) is tested above.
            if (WolfPack.Bars(0.35f) < 0.99f || WolfPack.Bars(3.4f) < 0.99f)
                return Say("    the bars are not in through the shots");
            float half = WolfPack.Bars(4.9999995f);
            // Halfway through the opening, the bars must be neither closed nor open, so they fade
            // over the return rather than snapping.
            if (half <= 0.05f || half >= 0.95f) return Say($"    the bars do not open over the return ({half:F2} half way)");
            if (WolfPack.Bars(5.2999997f) >= 0.01f) return Say("    the bars are still in when play comes back");
            return true;
        });

        failures += Check("the cutscene's cameras see the pack: over their backs down past the lead at the player, then low in their path on the lead", () =>
        {
            Vector3 player = new Vector3(0, 64, 0);
            static float Ground(float x, float z, float nearY) => 64f + MathF.Max(0, x) * 0.05f;
            static bool Covered(Vector3 p) => p.Y < Ground(p.X, p.Z, p.Y);
            static float Degrees(CameraPose pose, Vector3 at) =>
                MathF.Acos(Math.Clamp(Vector3.Dot(pose.Forward, Vector3.Normalize(at - pose.Eye)), -1f, 1f)) * 180f / MathF.PI;

            // With no water the den is always found. If Value did throw, Check would report it as
            // a FAIL with where it was thrown.
            Den den = WolfPack.ChooseDen(player, WolfPack.DenMetres, Ground, (_, _) => false, Covered, loaded: (_, _) => true).Value;

            (CameraPose Watching, Vector3 Coming) shots = WolfPack.Shots(den, player, Ground, Covered);

            // The watching shot: behind the pack and above it, the lead and the player in view.
            CameraPose watching = shots.Watching;
            // Behind the pack means a negative projection on Toward, the direction the pack faces.
            if (Vector3.Dot(watching.Eye - den.Lead, den.Toward) >= 0) return Say("    the watching camera is not behind the pack");
            if (watching.Eye.Y <= den.Lead.Y) return Say("    the watching camera is not above the pack");
            if (Covered(watching.Eye)) return Say("    the watching camera is in the ground");

            Vector3 overTheLead = den.Lead + Vector3.UnitY * V(0.5f);
            // The lead is aimed at half a metre up, inside 45% of the field of view, so it sits
            // near the middle. The player only has to be inside the frame.
            if (Degrees(watching, overTheLead) > watching.Fov * 0.45f)
                return Say($"    the lead is {Degrees(watching, overTheLead):F0} degrees off the watching shot");

            if (Degrees(watching, player) > watching.Fov * 0.5f)
                return Say($"    the player is {Degrees(watching, player):F0} degrees off the watching shot");

            // The coming shot: in the pack's path, held on the lead.
            Vector3 coming = shots.Coming;
            // A positive projection on Toward puts the coming camera ahead of the lead, where the
            // pack runs.
            if (Vector3.Dot(coming - den.Lead, den.Toward) <= 0) return Say("    the coming camera is not in the pack's path");
            if (Covered(coming)) return Say("    the coming camera is in the ground");

            Vector3 heldOn = den.Lead + den.Toward * V(3f);
            // At 2.9 s the scene pose must exist and look within 8 degrees of the point 3 m ahead
            // of the lead.
            if (WolfPack.ScenePose(watching, coming, heldOn, 2.9f) is not { } through) return Say("    no coming shot");
            if (Degrees(through, heldOn) > 8f) return Say($"    the coming shot is {Degrees(through, heldOn):F1} degrees off the lead");

            // At 4.71 s ScenePose must give null, which hands the camera back for the return to
            // play.
            return WolfPack.ScenePose(watching, coming, heldOn, 4.71f) == null
                   || Say("    the cutscene still holds the camera through the return");
        });

        failures += Check("the held view puts the wolf just right of the crosshair of the camera behind the player - beside them, never hidden behind them", () =>
        {
            // Behind the player - the view the lesson holds - and the wolf a little off the
            // player's own shoulder.
            Vector3 player = new Vector3(0, 64 + V(1.4f), 0);
            // The boom and shoulder lengths go to CrosshairOn and also rebuild the eye here, so
            // both sides use the same camera.
            float boom = V(5f);
            float shoulder = V(0.75f);

            static float Degrees(Vector3 eye, Vector3 forward, Vector3 at) =>
                MathF.Acos(Math.Clamp(Vector3.Dot(forward, Vector3.Normalize(at - eye)), -1f, 1f)) * 180f / MathF.PI;

            // The wolf both in front of the player and beside them, the way a lesson's wolf stands.
            Vector3[] places = { new Vector3(V(1.6f), 64 + V(0.4f), 0), new Vector3(V(1.9f), 64 + V(0.4f), 0), new Vector3(V(2.2f), 64 + V(0.4f), 0), new Vector3(V(1.6f), 64 + V(1.9f), V(1.6f)) };
            foreach (Vector3 beside in places)
            {
                // Aimed the way the camera itself aims - by the same function - behind the player.
                (float yaw, float pitch) = WolfPack.CrosshairOn(player, beside, boom, shoulder, 4f);
                // This is the camera's forward from yaw and pitch, with yaw measured in the XZ
                // plane from +X toward +Z.
                Vector3 forward = new Vector3(MathF.Cos(yaw) * MathF.Cos(pitch), MathF.Sin(pitch), MathF.Sin(yaw) * MathF.Cos(pitch));
                Vector3 right = Vector3.Normalize(Vector3.Cross(forward, Vector3.UnitY));
                // The eye sits a shoulder to the right and a boom behind the pivot, matching the
                // third-person camera the result is aimed for.
                Vector3 eye = player + right * shoulder - forward * boom;

                // Right of the crosshair by the bearing asked - not dead ahead, where it would sit
                // in the player's line of sight instead of beside it.
                Vector3 rightOfIt = beside - eye;
                // Wrap keeps the yaw difference in one turn, so a bearing across ±π does not read
                // as about 360 degrees.
                float offset = CameraPose.Wrap(MathF.Atan2(rightOfIt.Z, rightOfIt.X) - yaw) * 180f / MathF.PI;
                if (MathF.Abs(offset - 4f) > 0.5f)
                    return Say($"    the wolf stands {offset:F1} degrees across the frame, not {4f:F0} right of the crosshair");
                // The 4.5-degree test only runs while the pitch is inside the view's limits. At a
                // limit, the crosshair cannot reach the wolf.
                if (pitch > -0.3999f && pitch < 0.2499f
                    && Degrees(eye, forward, beside) > 4.5f)
                    return Say($"    the wolf is {Degrees(eye, forward, beside):F1} degrees off the crosshair");

                // And the player is in the frame with it - not hidden behind it.
                Vector3 onThem = player - Vector3.UnitY * V(0.5f);
                // Seven degrees between the wolf and the player's body keeps the player from being
                // hidden behind the wolf in the frame.
                float they = MathF.Acos(Math.Clamp(Vector3.Dot(Vector3.Normalize(beside - eye), Vector3.Normalize(onThem - eye)), -1, 1)) * 180f / MathF.PI;
                if (they < 7f) return Say($"    the player stands only {they:F1} degrees from the wolf in the frame");

                // And the wolf is inside the sword's swing from where the view faces.
                float mine = MathF.Atan2(beside.Z - player.Z, beside.X - player.X);
                // The bearing from the player, not the eye, must fall inside half the sweep arc,
                // so a swing from this view reaches the wolf.
                if (MathF.Abs(CameraPose.Wrap(mine - yaw)) > CombatTuning.Current.SweepYawArc * 0.5f)
                    return Say($"    the held view faces the player {MathF.Abs(CameraPose.Wrap(mine - yaw)) * 180f / MathF.PI:F0} degrees off the wolf - out of the swing");
            }

            return true;
        });

        failures += Check("the lead stands for the attack lesson in the sword's reach: walked in from out of it, or back out from under the player's feet, on its own side", () =>
        {
            Vector3 player = new Vector3(0, 64, 0);
            // 0.6 and 1.2 m are inside the stand, 2.8 and 4 m beyond it. 1.9 m is the stand
            // itself, checked after the loop.
            Span<float> far = stackalloc float[] { 0.6f, 1.2f, 2.8f, 4f };   // inside the stand and beyond it

            for (int i = 0; i < far.Length; i++)
            {
                // This is a unit ground direction, so the lead starts exactly far metres away.
                Vector3 at = player + Vector3.Normalize(new Vector3(0.6f, 0, -0.8f)) * V(far[i]);
                Vector3 stand = WolfPack.AttackStand(player, at);

                // In the blade's reach.
                float stood = WolfPack.FlatMetres(stand, player);
                // Whatever the start, the stand ends at 1.9 m. Walking in and backing out both end
                // there.
                if (!WolfPack.InAttackStand(stood) || MathF.Abs(stood - 1.9f) > 0.01f)
                    return Say($"    from {far[i]} m it walks to {stood:F2} m");

                // On the side it came in on.
                if (Vector3.Dot(stand - player, at - player) <= 0)
                    return Say($"    from {far[i]} m it walks round to the player's other side");

                // Each start distance lies off 1.9 m, so none may count as already in the stand.
                if (WolfPack.InAttackStand(far[i]))
                    return Say($"    {far[i]} m counts as in the lesson's stand");
            }

            // The stand's own distance counts as in it.
            return WolfPack.InAttackStand(1.9f) || Say("    the lesson's own distance is not in its stand");
        });

        failures += Check("the lessons' view turns the short way round onto the wolf, and looks no further up or down than behind the player", () =>
        {
            // Half way from 3 rad to -3 rad the short way round is across pi.
            (float yaw, float pitch) mid = WolfPack.Turned((3f, 0f), (-3f, 0f), 0.225f);
            if (MathF.Abs(CameraPose.Wrap(mid.yaw - MathF.PI)) > 0.2f)
                return Say($"    half way round the yaw is {mid.yaw:F2} - the long way");

            // And it ends on the wolf, the turn over.
            (float yaw, float pitch) done = WolfPack.Turned((3f, 0f), (-3f, 0f), 0.45f);
            if (MathF.Abs(CameraPose.Wrap(done.yaw + 3f)) > 0.001f) return Say("    the turn does not end on the wolf");

            // No further up or down than the view behind the player allows.
            Vector3 over = new Vector3(0, 64, 0);
            (float, float) looks = WolfPack.ViewToward(over, over + new Vector3(1, 40, 0));
            // The pitch limits are +0.25 rad up and −0.4 rad down. Looking at a point 40 up or
            // down must clamp to them.
            if (looks.Item2 > 0.2501f) return Say("    the held view looks straight up");
            (float, float) below = WolfPack.ViewToward(over, over + new Vector3(1, -40, 0));
            return below.Item2 >= -0.4001f || Say("    the held view looks straight down");
        });

        failures += Check("a captain killed while the first quest is on wakes beside their chest, on its dry side, on the ground", () =>
        {
            Vector3 chest = new Vector3(100, 64, 100);
            // The water covers z more than 1 m past the chest, the side the chest's front faces.
            bool WaterFarSide(float x, float z) => z > chest.Z + V(1f);

            // Facing 0 puts the front toward +Z, so the dry-land wake spot is 1.6 m in +Z.
            Vector3 awake = WolfPack.BesideChest(chest, 0, (_, _, _) => 64f, (_, _) => false);

            // On the ground at the chest's front.
            if (Flat(awake, chest + new Vector3(0, 0, V(1.6f))) > 0.01f)
                return Say("    the captain wakes somewhere other than before the chest's front");
            // The wake spot stands 0.25 m above the ground's top, which this ground returns as 64.
            if (MathF.Abs(awake.Y - (64f + V(0.25f))) > 0.01f)
                return Say($"    the captain wakes at {awake.Y:F2}, not on the ground");

            // Given water on that side, the captain still wakes on dry land beside the chest.
            Vector3 wide = WolfPack.BesideChest(chest, 0, (_, _, _) => 64f, WaterFarSide);
            if (WaterFarSide(wide.X, wide.Z)) return Say("    the captain wakes in the water");
            // With water on the front, the spot moves round the chest but stays 1.6 m from it.
            return MathF.Abs(Flat(wide, chest) - V(1.6f)) < 0.01f
                   || Say("    the dry side is not beside the chest");
        });

        failures += Check("a save brings the pack back as it was: the cutscene again with the lessons not over, what is left of it with the fight on, nothing before the chest is looted", () =>
        {
            // The pack only exists from the chest's looting on, and how far it has come is read
            // back off where the keeper stands.
            QuestKeeper looks = new QuestKeeper();
            looks.Start(Quests.Shipwrecked);
            if (WolfPack.Restored(looks) != null) return Say("    a pack came back before the chest was looted");

            looks.Complete("loot_the_chest", holdNext: true);
            // The null-forgiving mark only quiets the compiler. The null case is still caught on
            // the next line.
            PackRun waits = WolfPack.Restored(looks)!;
            if (waits == null || waits.Stage != PackStage.Approach)
                return Say("    with the lessons not over, the cutscene does not come again");
            // The restored clock must leave 1.5 s before the 3 s cue. A Clock of 1.5 does that: 3
            // − 1.5 = 1.5.
            if (MathF.Abs(3f - waits.Clock - 1.5f) > 0.0001f)
                return Say("    the cutscene does not come soon after the load");

            // With the objective given and a wolf down, what is left of the fight comes back.
            looks.Give();
            looks.Advance("kill_the_pack");
            PackRun fighting = WolfPack.Restored(looks);
            // Down and Counted are both 1. The returning fight starts from the progress already
            // counted, so kills are not counted twice.
            if (fighting == null || fighting.Stage != PackStage.Returning || fighting.Down != 1 || fighting.Counted != 1)
                return Say("    with the fight on and a wolf down, the two left do not come back");

            looks.Advance("kill_the_pack");
            looks.Advance("kill_the_pack");
            // Three advances finish the objective, and a finished pack has nothing to restore.
            return WolfPack.Restored(looks) == null || Say("    a pack came back after it was all down");
        });

        failures += Check("the pack is counted on its objective only once it is given, and the last one down finishes it", () =>
        {
            QuestKeeper quests = new QuestKeeper();
            quests.Start(Quests.Shipwrecked);
            quests.Complete("loot_the_chest", holdNext: true);

            // Two kills are recorded before the objective is given. CountDown must hold them until
            // Give rather than dropping them.
            PackRun run = new PackRun(PackStage.Approach) { Down = 2 };
            WolfPack.CountDown(run, quests);

            if (run.Counted != 0 || quests.Progress != 0) return Say("    wolves were counted on an objective not given");

            quests.Give();
            WolfPack.CountDown(run, quests);
            // After Give, the two held kills are counted together, and Counted keeps them from
            // being counted again.
            if (run.Counted != 2 || quests.Progress != 2) return Say($"    given, {quests.Progress} of the 2 down were counted");

            // And the last one down finishes the objective, leaving the quest to the skeleton.
            run.Down = 3;
            // Setting Down to 3 lets CountDown count only the difference, which finishes the
            // objective.
            WolfPack.CountDown(run, quests);
            return quests.Objective == null && quests.Active == Quests.Shipwrecked
                   || Say("    the last wolf down did not finish the objective");
        });

        failures += Check("the hand follows the highlight: a weapon equipped from the bag into a cell the highlight was not on is in the hand once the highlight goes to it", () =>
        {
            Player player = new Player();
            ItemDefinition sword = ItemDefinition.NewWeapon(Archetype.Sword);
            sword.Id = "wp_sword";
            player.Inventory.TryAdd(sword);

            // The highlight on a bar cell the sword is not stored in.
            player.UseHotbarSlot(4);
            // The sword goes into the first empty cell, which is not cell 4, so the highlight and
            // the sword's cell differ.
            player.Hotbar.TryStoreInFirstEmpty(sword);

            player.EquipFromInventory(sword);
            // EquipFromInventory must leave the hand empty here, because the hand only holds what
            // the highlight is on.
            if (player.Wielded != null) return Say("    the sword is in the hand with the highlight on an empty cell - the rule this answers moved");

            // Moving the highlight onto the sword's cell is what puts it in the hand.
            player.Hotbar.Select(player.Hotbar.IndexOf(sword));
            return player.Wielded == sword || Say("    with the highlight on its cell the sword is still not in the hand");
        });

        failures += Check("the bag's equip puts the weapon in the hand: pressed from the grid with the highlight on an empty cell, the sword takes a bar cell and the highlight goes to it", () =>
        {
            Player player = new Player();
            ItemDefinition sword = ItemDefinition.NewWeapon(Archetype.Sword);
            sword.Id = "wp_sword_bag";
            player.Inventory.TryAdd(sword);

            // The highlight on an empty bar cell, so the hand is empty.
            player.UseHotbarSlot(4);
            // This guard shows that the setup holds: an empty highlighted cell means an empty hand
            // before the equip.
            if (player.Wielded != null) return Say("    the highlight is on an empty cell and the hand is not empty - the rule this answers moved");

            BagRequests.Verdict pressed = BagRequests.Equip(player, sword);
            if (!pressed.Done) return Say("    the equip was refused: " + pressed.Line);

            int bar = player.Hotbar.IndexOf(sword);
            // Cell 4 was empty and highlighted. The check still wants the sword in some cell, and
            // the highlight on that cell.
            if (bar < 0 || bar == 4)
                return Say($"    the sword took the bar cell {bar}, not a cell of its own");
            if (player.Hotbar.SelectedIndex != bar)
                return Say($"    the highlight is on {player.Hotbar.SelectedIndex}, not on the sword's cell {bar}");

            return player.Wielded == sword || Say("    the sword was put on and is not in the hand");
        });

        failures += Check("the bag's moves keep the hand on the highlight: a weapon dragged from the grid or from another cell onto the highlighted cell is taken up, and the one on the highlight dragged away is let go", () =>
        {
            Player player = new Player();
            ItemDefinition sword = ItemDefinition.NewWeapon(Archetype.Sword);
            sword.Id = "wp_move_sword";
            player.Inventory.TryAdd(sword);

            // The highlight on a bar cell.
            player.UseHotbarSlot(2);

            // Dragged from the grid onto the highlighted cell.
            if (!BagRequests.Move(player, player.Inventory.IndexOf(sword), Inventory.ReserveIndex(2), noMerge: false, follow: true).Done)
                return Say("    the sword was refused the highlighted cell");
            if (player.Wielded != sword) return Say("    a sword dragged from the grid onto the highlighted cell is not in the hand");

            // Dragged off it - the hand is let go.
            if (!BagRequests.Move(player, Inventory.ReserveIndex(2), Inventory.ReserveIndex(5), noMerge: false, follow: true).Done)
                return Say("    the sword was refused another cell");
            // Moving the sword off the highlighted cell must empty the hand, because the highlight
            // stays on cell 2.
            if (player.Wielded != null) return Say("    a sword dragged off the highlighted cell is still in the hand");

            // And dragged onto it again from another cell.
            if (!BagRequests.Move(player, Inventory.ReserveIndex(5), Inventory.ReserveIndex(2), noMerge: false, follow: true).Done)
                return Say("    the sword was refused the highlighted cell from another cell");
            if (player.Wielded != sword || player.Hotbar.IndexOf(sword) != 2)
                return Say("    a sword dragged from another cell onto the highlighted cell is not in the hand");

            // A second sword dragged onto a cell the highlight is not on leaves the hand as it is.
            ItemDefinition spare = ItemDefinition.NewWeapon(Archetype.Sword);
            spare.Id = "wp_move_other";
            player.Inventory.TryAdd(spare);
            // Cell 4 is not highlighted, so this move must not take the hand from the sword on
            // cell 2.
            if (!BagRequests.Move(player, player.Inventory.IndexOf(spare), Inventory.ReserveIndex(4), noMerge: false, follow: true).Done)
                return Say("    the second sword was refused a cell");
            return player.Wielded == sword
                   || Say("    a second sword dragged onto another cell took the hand from the highlighted one");
        });

        failures += Check("the game hands the encounter the keys, the buttons, the view, the tick, the camera, the HUD, the camps, the respawn and the save - and the bag's hand follows its highlight", () =>
        {
            // The checks below read the source text itself. They fail when a hand-off line is
            // renamed or removed, even if it still compiles.
            string root = SourceRoot();
            string game = File.ReadAllText(Path.Combine(root, "Core", "Game.cs"));
            string shore = File.ReadAllText(Path.Combine(root, "Core", "Intro", "GameShore.cs"));
            string bag = File.ReadAllText(Path.Combine(root, "Core", "InventoryScreen.cs"));

            // The seam, line by line - each one a different system handing its say away.
            string[] seams =
            {
                "private bool Paused => !WorldInPlay || LessonHeld;",
                "if (_screen == Screen.None && StoryHoldsControls && key != Key.Escape) return;",
                "LessonPress(button);",
                "if (StoryHoldsControls) return;",
                "if (_screen == Screen.None && StoryHoldsControls) return;",
                "if (LessonHeld) TickLessonHold(dt);",
                "StoryViewBeforeFollow((float)deltaTime);",
                "StoryViewAfterFollow();",
                "|| StoryScenePlaying || StoryHoldsThePlayer;",
                "_music.Update(dt, _worldStarted && (_entities.PlayerInCombat || StoryCallsTheFight),",
                "underground: _dungeons.Inside is not null || StoryHushesTheLand",
                "?? QuestRespawnAnchor() ?? WrensBedAnchor() ?? _world.FindSpawn());",
                "if (StoryScenePlaying) break;",
                "_lessonCard.Draw(_ui, uiWidth, uiHeight);",
                "DrawStoryOverlay(uiWidth, uiHeight);",
                "var verdict = BagRequests.EquipPressed(_player, item, ReportItem);",
                "_pause.StoryHolds = StoryHoldsControls;",
                "else if (!StoryHoldsControls) OpenScreen(Screen.Inventory);",
            };

            // The held view is aimed from the game's own camera.
            if (!File.ReadAllText(Path.Combine(root, "Core", "Intro", "GameLessons.cs"))
                    .Contains("WolfPack.CrosshairOn(CameraPivot, subject, _camera.BoomLength, _camera.ShoulderOffset,"))
                return Say("    the held view is no longer aimed from the camera");

            // The search for a place to stand counts its own time.
            string wolves = File.ReadAllText(Path.Combine(root, "Core", "Intro", "GameWolves.cs"));
            string story = File.ReadAllText(Path.Combine(root, "Core", "Intro", "GameStory.cs"));
            // The old clock rewind must be gone, and both den searches must pass dt, so the search
            // spends its own time.
            if (wolves.Contains("pack.Clock -= 0.5f")
                || !wolves.Contains("FindStoryDen(pack, dt, WolfPack.DenMetres, PackKind)")
                || !wolves.Contains("FindStoryDen(pack, dt, WolfPack.ReturnMetres, PackKind)")
                || !story.Contains("run.Seeking += dt;"))
                return Say("    the pack's search for a place to stand no longer counts its own time");

            // The bite waits for a settling guard, and the cutscene's lens is put back.
            if (!wolves.Contains("if (WolfPack.GuardSettling(_player.Blocking, _player.BlockHeldFor)) return;")
                || !story.Contains("if (_storyLens) _camera.FovDegrees = IntroShots.PlayFov;"))
                return Say("    the bite no longer waits for the guard, or the cutscene's lens can outlive it");

            // The pause menu keeps its six ways out closed over a lesson.
            if (File.ReadAllText(Path.Combine(root, "Core", "PauseMenu.cs")).Split("enabled: !StoryHolds").Length - 1 != 6)
                return Say("    the pause menu still offers SAVE GAME, the bag, SOCIAL, the Portal, the teleport or UNSTUCK over a lesson");

            // The boat's pieces and the chest are hidden while a lesson holds the world.
            if (!File.ReadAllText(Path.Combine(root, "Core", "Intro", "GameIntroDraw.cs")).Contains("if (wreck is not null && !WreckHidden)")
                || !game.Contains("if (!WreckHidden && WreckChestProp() is { } chest)"))
                return Say("    the boat's pieces or the chest are still drawn while a lesson holds the world");

            foreach (string seam in seams)
                if (!game.Contains(seam)) return Say("    Game.cs no longer says: " + seam);

            // The gameplay tick sits right behind the lesson hold, as its else.
            int hold = game.IndexOf("if (LessonHeld) TickLessonHold(dt);", StringComparison.Ordinal);
            // The else must come within 80 characters of the hold, so it stays tied to that if and
            // not to some later one.
            int skipped = hold < 0 ? -1 : game.IndexOf("else UpdateGameplay(dt * StoryTimeScale);", hold, StringComparison.Ordinal);
            if (skipped < 0 || skipped - hold > 80)
                return Say("    the gameplay tick is not skipped while a lesson is held");

            // The story's views come either side of the camera being placed.
            int before = game.IndexOf("StoryViewBeforeFollow((float)deltaTime);", StringComparison.Ordinal);
            int follow = game.IndexOf("_camera.FollowThirdPerson(pivot, IsCameraBlocked, _aimZoom, rideBoom);", StringComparison.Ordinal);
            int after = game.IndexOf("StoryViewAfterFollow();", StringComparison.Ordinal);
            // The order matters: the story view before the follow, then the follow, then the story
            // view after. If either story line is missing, IndexOf gives −1 and the order test
            // fails.
            if (before >= follow || follow >= after)
                return Say("    the wolves' views are not either side of the camera being placed");

            string[] handed =
            {
                "_quests.Complete(Quests.LootTheChestId, holdNext: true)",
                "QueueWolves();",
                "TickWolves(dt);",
                "ResetPack();",
                "RestorePack();",
                "_quests.Progressed += _questCards.ObjectiveProgressed;",
            };
            foreach (string seam in handed)
                if (!shore.Contains(seam)) return Say("    GameShore.cs no longer says: " + seam);

            // The bag's drags go through the move that keeps the hand on the highlight.
            if (!bag.Contains("MoveSquare(player, _dragFrom, Inventory.ReserveIndex(bar));")
                || !bag.Contains("MoveSquare(player, Inventory.ReserveIndex(_dragFromBar), Inventory.ReserveIndex(bar));")
                || !bag.Contains("follow: (flags & ItemFlags.NoFollow) == 0"))
                return Say("    a weapon dragged onto the highlighted cell is no longer handed to the bag's move, with the hand following the highlight");

            // And the pack's howl ships with the game.
            return File.Exists(Path.Combine(Paths.ContentRoot, "sfx", "wolf_howl.wav"))
                   || Say("    the pack's howl does not ship");
        });

        return failures;
    }

    /// <summary>A throwaway world and item database under the temp folder, with no wild spawns.</summary>
    private static (EntityManager Entities, Player Player) Field(string named)
    {
        // The GL context is null, so the world is built with no window. The 4242 seed keeps it the
        // same every run.
        World.VoxelWorld world = new World.VoxelWorld((Silk.NET.OpenGL.GL?)null, 4242);
        // A fresh GUID folder for each call means earlier runs or parallel runs never share the
        // item database.
        string root = Path.Combine(Path.GetTempPath(), "belnozo_" + named + "_" + Guid.NewGuid());
        Items.ItemDatabase items = new Items.ItemDatabase(root);
        return (new EntityManager(world, items, 7) { SuppressWildSpawns = true }, new Player
        {
            Position = new Vector3(200f, 120f, 200f)
        });
    }

    /// <summary>The creature leap clip, loading the animation library first when it is not in yet.</summary>
    private static AnimationClip? LeapClip()
    {
        AnimationClip? clip = AnimationLibrary.TryGet("leap-mob");
        if (clip != null) return clip;
        AnimationLibrary.Load(Path.Combine(Paths.ContentRoot, "animations"), null);
        return AnimationLibrary.TryGet("leap-mob");
    }

    /// <summary>The source folder, found from the solution file above the running program.</summary>
    private static string SourceRoot()
    {
        DirectoryInfo? dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Belnozo.slnx"))) dir = dir.Parent;
        // When no solution file is found, the path falls back to the working folder, and the file
        // reads in that check will throw.
        return Path.Combine(dir?.FullName ?? ".", "src", "Belnozo");
    }

    /// <summary>Prints why a check failed, and fails it.</summary>
    private static bool Say(string why)
    {
        Console.WriteLine(why);
        return false;
    }

    /// <summary>Runs one check, printing pass or FAIL; an exception fails it with where it was thrown.</summary>
    /// <returns>1 when the check failed, otherwise 0.</returns>
    private static int Check(string name, Func<bool> test)
    {
        bool passed;
        try
        {
            // Any exception from a check is turned into a FAIL here, so one broken check does not
            // stop the run.
            passed = test();
        }
        catch (Exception e)
        {
            Console.WriteLine("    threw " + e.GetType().Name + ": " + e.Message);
            // Only the first stack frame inside the game's own namespace is printed, the nearest
            // useful place.
            string? where = (e.StackTrace ?? "").Split(Environment.NewLine)
                .FirstOrDefault(line => line.Contains("Belnozo"))?.Trim();
            if (where != null) Console.WriteLine("    " + where);
            passed = false;
        }
        Console.WriteLine("  " + (passed ? "pass" : "FAIL") + "  " + name);
        return passed ? 0 : 1;
    }

    private sealed class Dummy : ICombatTarget
    {
        public Vector3 Position { get; set; }
        public float MaxHealth => 100f;
        public bool IsAlive => Health > 0f;
        public float Health { get; private set; } = 100f;
        public int Blows { get; private set; }

        public void ApplyDamage(float amount, Vector3 knockback, ICombatTarget? source)
        {
            // Blows counts hits even when the amount is zero, so a bite that lands for nothing
            // still shows.
            Blows++;
            Health -= amount;
        }

        public void Heal(float amount) { }
        public void AddStatus(StatusKind kind, float magnitude, float duration) { }
    }

    /// <summary>
    /// Records each sound with the time in Now. Only Elapse moves that clock.
    /// </summary>
    private sealed class Heard : ISoundSink
    {
        public readonly List<(string Name, float At)> Played = new List<(string, float)>();
        public float Now;

        public void Play(string name, float volume = 1f, float pitch = 1f) => Played.Add((name, Now));
        public void PlayAt(string name, Vector3 position, float volume = 1f, float pitch = 1f) => Played.Add((name, Now));
    }

    /// <summary>Lets <paramref name="seconds"/> run at the card's own tick, keeping the sound's clock up with it.</summary>
    private static void Elapse(float seconds, Heard heard, QuestCards cards)
    {
        // The loop steps a whole tick while t is below seconds, so it can run one tick past the
        // time asked.
        for (float t = 0; t < seconds; t += Step) { heard.Now += Step; cards.Update(Step); }
    }

    private static float Flat(Vector3 a, Vector3 b) => new Vector2(a.X - b.X, a.Z - b.Z).Length();

    private static float Cross(Vector2 a, Vector2 b) => a.X * b.Y - a.Y * b.X;

    /// <summary>
    /// Whether the fight's music plays on the pack's word for one frame, asked the way the game's
    /// tick asks it: the run's stage and its wolves put to <see cref="WolfPack.Near(PackStage, IEnumerable{Vector3}, Vector3?, Vector3)"/>,
    /// and that answer handed to the music's own director while the world's music is on
    /// (<paramref name="socket"/>).
    /// </summary>
    /// <param name="distance">Metres from the player to the <paramref name="count"/> wolves still standing.</param>
    /// <param name="fighting">The run is at its fight: still coming on when <paramref name="ahead"/>, else turned back for home.</param>
    /// <param name="cutscene">The run is at its cutscene; with neither this nor fighting, it is at the lessons.</param>
    /// <param name="close">The last place a wolf was seen is with them; else it is well out of earshot.</param>
    private static bool FightMusicHolds(float distance, int count, bool fighting, bool ahead, bool cutscene, bool close, bool socket = true)
    {
        Vector3 player = new Vector3(200f, 64f, 200f);
        PackStage stage = cutscene ? PackStage.Scene
            : fighting ? (ahead ? PackStage.Fight : PackStage.Returning)
            : PackStage.BlockLesson;
        Vector3 pack = player + new Vector3(V(distance), 0, 0);
        Vector3 lastSeen = close ? pack : player + new Vector3(V(WolfPack.HushMetres + distance), 0, 0);
        bool calls = WolfPack.Near(stage, Enumerable.Repeat(pack, count), lastSeen, player);
        return new MusicDirector().Update(Step, socket && calls) == MusicCategory.Combat;
    }

    /// <summary>
    /// The pounce, timed and performed the way the engine meets it: held in the air at the
    /// moment <paramref name="held"/>, nearing the player - with the player's guard raised or not.
    /// </summary>
    /// <returns>The damage the player took, or -1 with <paramref name="why"/> set when the scene never ran right.</returns>
    private static float Pounce(bool guard, float held, out string why, out bool perfect, bool crowd = false)
    {
        why = "";
        perfect = false;
        FlatGround ground = new FlatGround();
        Vector3 stand = new Vector3(100, 64, 100);
        Player player = new Player { Position = stand };

        // The player with a sword in hand, able to block.
        ItemDefinition sword = ItemDefinition.NewWeapon(Archetype.Sword);
        sword.Id = "wp_guard";
        player.Inventory.TryAdd(sword);
        player.Hotbar.Store(0, sword);
        player.UseHotbarSlot(0);
        if (!player.CanBlock)
        {
            why = "    the check's sword cannot block";
            return -1f;
        }

        Mob wolf = new Mob(MobKind.Wolf, stand + new Vector3(V(4.5f), 0, V(2.2f)),
                           1, new Random(11)) { Scripted = true };

        // A beat of standing off, so the wolf has a ground position to spring from.
        for (int i = 0; i < 30; i++) wolf.Update(ground, Step, player, true);
        // The spring distance is taken after half a second of settling, from where the wolf
        // actually stands.
        float startedAt = WolfPack.FlatMetres(wolf.Feet, stand);

        // The wolf leaps at its aim, and flies until the moment the world is held.
        wolf.LeapToward(WolfPack.LeapTarget(stand, wolf.Feet), held);
        float elapsed = 0f;
        // The loop stops when HoldsForBlock says the world is held, or after 120 ticks. After 120,
        // the tests below decide what happened.
        for (int i = 0; i < 120 && !WolfPack.HoldsForBlock(elapsed, held); elapsed += Step, i++)
            wolf.Update(ground, Step, player, true);

        // Height above the ground's top, in metres, on the file's two-voxels-a-metre scale.
        float height = (wolf.Feet.Y - 64f) / 2f;
        float endedAt = WolfPack.FlatMetres(wolf.Feet, stand);
        if (wolf.OnGround) { why = "    the wolf was on the ground when the world was held"; return -1f; }
        if (height < 0.3f) { why = $"    the wolf was held only {height:F2} m off the ground"; return -1f; }
        // The wolf must be closer than it started and within 3.5 m, so the block meets a wolf
        // coming in, not one still far off.
        if (endedAt >= startedAt || endedAt > 3.5f) { why = $"    the wolf was held {endedAt:F1} m off, not nearing the player (it sprang from {startedAt:F1})"; return -1f; }

        if (crowd)
        {
            // The player stands right against the wolf.
            stand = new Vector3(wolf.Feet.X + V(1f), 64, wolf.Feet.Z);
            player.Position = stand;
            if (!WolfPack.Bites(wolf.Feet, stand, 1.5f)) { why = "    the crowded player is not in the wolf's reach"; return -1f; }
        }

        if (guard) player.HoldBlock(true);

        for (int i = 0; i < 90; i++)
        {
            // The bite lands once the wolf is in reach and no guard is still settling.
            if ((WolfPack.Bites(wolf.Feet, stand, 1.5f)
                    || wolf.OnGround && WolfPack.Bites(wolf.Feet, stand, 2.4f))
                && !WolfPack.GuardSettling(player.Blocking, player.BlockHeldFor))
            {
                float was = player.Health;
                player.ApplyDamage(wolf.Damage, Vector3.UnitX, wolf);
                // This is read straight after the hit, while the flag still shows the block this
                // hit met.
                perfect = player.JustBlockedPerfectly;
                return was - player.Health;
            }
            // The timers tick before the wolf moves, so BlockHeldFor grows the way the game's own
            // tick grows it.
            player.TickTimers(Step);   // the block's own clock, as the tick keeps it
            wolf.Update(ground, Step, player, true);
        }

        why = "    the leap came down and never bit";
        return -1f;
    }

    private sealed class FlatGround : IVoxelSource
    {
        /// <summary>The ground's top, in voxels - flat everywhere.</summary>
        public const float Top = 64;

        /// <summary>
        /// Every block below 64 is stone and everything from 64 up is air, so a standing mob's feet
        /// read 64.
        /// </summary>
        public BlockType GetBlock(int wx, int wy, int wz) => wy < Top ? BlockType.Stone : BlockType.Air;
        public bool IsLoaded(int wx, int wy, int wz) => true;
    }
}
