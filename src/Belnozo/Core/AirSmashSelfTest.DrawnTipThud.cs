using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Core
{
    public static partial class AirSmashSelfTest
    {
        /// <summary>
        /// The strike point rule follows what the drawn weapon shows. At the pose sheet's held impact frame, the weapon's
        /// far end must sit where the tuned reach times the weapon set's strike-ahead puts it, within each weapon's leeway.
        /// </summary>
        static bool TheRuleFollowsTheDrawnTip()
        {
            float reach = CombatTuning.Current.AirSmashStrikeAheadMetres;
            var log = new List<string>();
            foreach (var (weapon, leeway) in new (string Id, float Leeway)[]
            {
                ("stone_shortsword", 0.15f), ("iron_arming_sword", 0.15f), ("flint_hand_axe", 0.15f), ("iron_felling_axe", 0.15f),
                ("steel_tipped_spear", 0.15f), ("micro-sword", 0.15f), ("micro-axe", 0.15f),
                ("copper_bladed_sword", 0.45f),
            })
            {
                // The held impact frame is the first frame of the RECOVER row. A sheet without
                // that frame, or with that frame but no weapon drawn in it, fails as FLOOR instead
                // of being measured.
                FrameReport pause = PoseSheet.Make(new SheetOptions { Weapon = weapon, State = "smash", Frames = 2, Views = ["side"], Px = 0.25f })
                    .Frames.FirstOrDefault(f => f.Row.StartsWith("RECOVER", StringComparison.Ordinal) && f.Index == 0);
                if (pause == null || !pause.HasWeapon) return Say($"FLOOR: {weapon}: the pose sheet's smash has no held-impact frame with the weapon in it");
                // the micro weapons strike with the dagger's set; any other weapon is asked for its own
                float ahead = weapon is "micro-sword" or "micro-axe"
                    ? SwingSets.SmashStrikeAhead(SwingSet.Dagger, null)
                    : SwingSets.SmashStrikeAhead(SwingSets.Of(Weapon(weapon)), Weapon(weapon));
                // The rule's point is reach times strike-ahead, compared on the forward axis only.
                // For example, a reach of 2.0 m and a strike-ahead of 0.6 put the tip 1.2 m ahead,
                // and the drawn tip passes anywhere from 1.05 to 1.35 m for a leeway of 0.15.
                float rule = reach * ahead, drawn = pause.TipMetres.X;
                if (MathF.Abs(rule - drawn) > leeway) return Say($"{weapon}: the rig draws the weapon's far end {drawn:0.00} m ahead of the feet at the held impact, the strike point rule says {rule:0.00} m (within {leeway:0.00} m was owed)");
                log.Add($"{weapon} {drawn:0.00}/{rule:0.00}");
            }
            Console.WriteLine("    drawn tip / rule (m): " + string.Join(", ", log));
            return true;
        }

        /// <summary>
        /// The smash's landing thud, checked where the player meets it. Each variant SoundSmith generates must match
        /// content/sfx's copy sample for sample. It must then be over inside a second and a half and up front in its first
        /// quarter second. Its bands must carry weight, punch and crack, and it must be much louder to the ear than the
        /// earned slam's boom.
        /// </summary>
        static bool TheThudIsMade()
        {
            // Each run writes into its own GUID-named temp folder, so concurrent runs never read
            // one another's files. The finally block removes the folder again.
            string folder = Path.Combine(Path.GetTempPath(), "belnozo-thud-" + Guid.NewGuid().ToString("N"));
            var log = new List<string>();
            try
            {
                var written = SoundSmith.WriteVehicleSounds(folder);
                var generated = new SoundBank(folder);
                var shipped = new SoundBank(Paths.Sfx);
                if (!shipped.Has("smash_thud")) return Say("the sound bank has no smash_thud - content/sfx is missing the landing's thud (Belnozo --makesounds writes it)");

                // two variants, each generated and shipped
                foreach (string name in new[] { "smash_thud_1", "smash_thud_2" })
                {
                    if (!written.Contains(name)) return Say("SoundSmith makes no " + name);
                    if (!File.Exists(Path.Combine(Paths.Sfx, name + ".wav"))) return Say("content/sfx has no " + name + ".wav");
                    var made = generated.Variants("smash_thud").FirstOrDefault(c => c.Name == name) ?? throw new InvalidOperationException("the fresh bank did not decode " + name);
                    var heard = shipped.Variants("smash_thud").FirstOrDefault(c => c.Name == name) ?? throw new InvalidOperationException("the shipped bank did not decode " + name);
                    if (made.Samples.Length != heard.Samples.Length) return Say($"content/sfx/{name}.wav is {heard.Samples.Length} samples, SoundSmith makes {made.Samples.Length} - run --makesounds");
                    float biggestStep = 0;
                    // This is the largest sample-by-sample gap between the fresh clip and the
                    // shipped one. The loop runs only after the lengths were found equal, so both
                    // arrays index alike.
                    for (int i = 0; i < made.Samples.Length; i++) biggestStep = MathF.Max(biggestStep, MathF.Abs(made.Samples[i] - heard.Samples[i]));
                    // A gap of up to 0.001 is allowed, so a small re-encoding rounding still
                    // counts as the same clip.
                    if (biggestStep > 0.001f) return Say($"content/sfx/{name}.wav is {biggestStep:0.0000} off what SoundSmith makes now - run --makesounds");

                    var samples = heard.Samples;
                    int rate = AudioEngine.Format.SampleRate;
                    float seconds = (float)samples.Length / rate;
                    var (sliced, head) = Bands(samples, rate);
                    double total = sliced.Sum(), firstQuarter = 0, energy = 0;
                    // This sums energy only over the first quarter second, or over the whole clip
                    // if the clip is shorter than that. Upfront is then a share between 0 and 1 of
                    // the clip's total energy.
                    for (int i = 0; i < Math.Min(samples.Length, rate / 4); i++) firstQuarter += samples[i] * samples[i];
                    foreach (float x in samples) energy += x * x;
                    // Weight, punch and crack are shares of the summed band energy. Crack is read
                    // from slice 3, the band above 2.5 kHz, and the 600 Hz-2.5 kHz slice is not
                    // held to any floor.
                    float upfront = (float)(firstQuarter / energy), weight = (float)(sliced[0] / total), punch = (float)(sliced[1] / total), crack = (float)(sliced[3] / total);
                    // the slam measured the same way, off the clip SoundBank decodes
                    float slamBoom = shipped.Variants("slam_boom").Select(c => Bands(c.Samples, rate).Head).DefaultIfEmpty(0).Max();
                    if (seconds > 1.5f) return Say($"{name} lasts {seconds:0.00} s - a slam is over inside a second and a half");
                    if (upfront < 0.6f) return Say($"{name} has {upfront:P0} of its sound in its first quarter second - a slam is up front");
                    if (weight < 0.33f) return Say($"{name} has {weight:P0} of its sound under 150 Hz - a slam has weight");
                    if (punch < 0.16f) return Say($"{name} has {punch:P0} of its sound in 150-600 Hz - a slam has a punch small speakers play");
                    if (crack < 0.05f) return Say($"{name} has {crack:P0} of its sound over 2.5 kHz - a slam has a crack");
                    if (!(slamBoom > 0)) return Say("FLOOR: content/sfx has no slam_boom to hold the slam against");
                    // The thud's head must be at least 1.6 times the boom's. For example, a boom
                    // head of 0.050 needs a thud head of at least 0.080.
                    if (head < 1.6f * slamBoom) return Say($"{name} is {head:0.000} to the ear in its first 0.2 s, the earned slam's boom {slamBoom:0.000} - the slam is to be much louder than the weak one was");
                    log.Add($"{name} {seconds:0.00} s, {upfront:P0} in its first 0.25 s; {weight:P0} weight, {punch:P0} punch, {crack:P0} crack; {head / slamBoom:0.0}x the earned slam's boom to the ear");
                }
            }
            finally { try { if (Directory.Exists(folder)) Directory.Delete(folder, true); } catch (IOException) { } }
            Console.WriteLine("    " + string.Join("; ", log));
            return true;
        }

        /// <summary>
        /// The clip's energy in four bands, in this order: under 150 Hz, 150-600 Hz, 600 Hz-2.5 kHz, and the rest. Also the
        /// clip's head: a weighted level over its first fifth of a second.
        /// </summary>
        static (double[] Energy, float Head) Bands(float[] s, int rate)
        {
            // Each cut is a one-pole smoothing coefficient, 1 - e^(-2π·f/rate). At 48000 Hz the
            // 150 Hz cut is about 0.0194, so each sample moves the running level about 2% toward
            // the input.
            var cut = new[] { 150.0, 600, 2500 }.Select(hz => 1 - Math.Exp(-2 * Math.PI * hz / rate)).ToArray();
            var level = new double[3];
            double[] sliced = new double[4], stamp = new double[4];
            int cap = Math.Min(s.Length, rate / 5);
            for (int i = 0; i < s.Length; i++)
            {
                double x = s[i];
                // The three levels are low-passed copies of the signal at rising cut-offs. Each
                // band below is the difference between neighbouring levels, so the four bands add
                // back up to the input sample.
                for (int c = 0; c < 3; c++) level[c] += (x - level[c]) * cut[c];
                // Each band counts as the square of its slice, so the sums are energies. The last
                // slice is whatever lies above the 2.5 kHz level.
                double low = level[0] * level[0], punch = (level[1] - level[0]) * (level[1] - level[0]), crack = (level[2] - level[1]) * (level[2] - level[1]), rest = (x - level[2]) * (x - level[2]);
                sliced[0] += low; sliced[1] += punch; sliced[2] += crack; sliced[3] += rest;
                if (i < cap) { stamp[0] += low; stamp[1] += punch; stamp[2] += crack; stamp[3] += rest; }
            }
            // The head is an RMS over the first fifth of a second. The lowest band counts 0.03 and
            // the punch band 0.3, so a boom made mostly of low rumble scores quiet to the ear.
            // Math.Max(1, cap) keeps an empty clip from dividing by zero.
            return (sliced, (float)Math.Sqrt((0.03 * stamp[0] + 0.3 * stamp[1] + stamp[2] + stamp[3]) / Math.Max(1, cap)));
        }

        /// <summary>
        /// A6: Player.SwingBlockedBy is None exactly when a press starts a blow. A sweep of presses across jumps with each
        /// weapon asks TryAttack and must meet the reasons it is there for. Each single held state must name its own reason.
        /// </summary>
        static bool A6WhyNoBlow()
        {
            int compared = 0, refused = 0;
            var reasons = new HashSet<SwingBlock>();
            int jumps = 0;
            foreach (var (weapon, _) in FourWeapons)
                foreach (int start in new[] { -1, 0, 6, 20 })
                foreach (int stop in new[] { 12, int.MaxValue })
                foreach (int again in new[] { -1, 24 })
                foreach (var lift in new[] { 0f, 5f })
                using (var yard = new Yard(Weapon(weapon), null, lift > 0 ? lift : (float?)null))
                {
                    jumps++;
                    for (int i = 0; i < 150; i++)
                    {
                        string where = $"{weapon}, press at {start}, let go at {(stop == int.MaxValue ? "never" : stop.ToString())}, again at {again}, from {lift:0} m, frame {i}";
                        // Only the frames where a press begins are checked against what
                        // SwingBlockedBy predicted.
                        if (i == start || i == again) { if (!SwingPressIsAnswered(yard, where)) return false; }
                        // A press is held from start until stop, and from again onward with no
                        // end. A value of -1 means that press never happens, and int.MaxValue for
                        // stop means it is never let go.
                        bool held = start >= 0 && i >= start && i < stop || again >= 0 && i >= again;
                        // This is the first frame of a grounded jump, so the press takes off from
                        // the ground; a jump with lift begins in the air.
                        if (!Press(yard, held, lift == 0 && i == 0, where)) return false;
                    }
                }
            // the sweep must reach the states it is there for
            foreach (var reason in new[] { SwingBlock.InABlow, SwingBlock.HoldConsumed, SwingBlock.UnderASmash, SwingBlock.AirPressWaiting })
                if (!reasons.Contains(reason))
                    return Say($"FLOOR: {jumps} jumps and {compared} asks of TryAttack never met the reason {reason} - the sweep is not reaching the states it is there for (met: {string.Join(", ", reasons.OrderBy(r => r))})");

            var sword = Weapon("iron_arming_sword");
            ItemDefinition meal = new() { Id = "check_meal_p9", Name = "Meal", Category = ItemCategory.Food, Slot = EquipSlot.MainHand, Food = new FoodBlueprint() };
            var states = new (string What, SwingBlock[] Must, ItemDefinition Held, Action<Yard> Set)[]
            {
                ("a free hand with a sword", [SwingBlock.None], sword, _ => {}),
                ("the bare hand", [SwingBlock.None], null, _ => {}),
                ("a bow", [SwingBlock.RangedWeapon], Rigs.Stock(Archetype.Bow), _ => {}),
                ("a musket", [SwingBlock.RangedWeapon], Rigs.Stock(Archetype.Musket), _ => {}),
                ("a meal in the hand", [SwingBlock.MealInHand], sword, HandTheMeal),
                ("the mouthful on its way", [SwingBlock.Eating], sword, BiteTheMeal),
                ("a guard raised", [SwingBlock.Guarding], sword, yard => yard.Player.HoldBlock(true)),
                ("a stunned body", [SwingBlock.Senseless], sword, yard => yard.Player.StunForTest(30)),
                ("one dodging", [SwingBlock.Dodging, SwingBlock.UnderAMove], sword, yard => yard.Player.TryDodge(Vector3.Zero, 0f, true)),
                ("a blow running", [SwingBlock.InABlow], sword, yard => yard.Press()),
            };
            foreach (var (what, must, held, set) in states)
                using (var yard = new Yard(held, null, null))
                {
                    set(yard);
                    var said = yard.Player.SwingBlockedBy();
                    if (!must.Contains(said)) return Say($"{what}: Player.SwingBlockedBy said {said}, wanted {string.Join(" or ", must)}");
                    if (!StateIsAnswered(yard, what)) return false;
                    // A state expected to give None must also have started a blow. This separates
                    // "nothing blocked it" from "nothing happened".
                    if (must[0] == SwingBlock.None && yard.Player.SwingId == 0) return Say(what + ": nothing refused it and no blow started");
                }
            Console.WriteLine($"    {jumps} jumps of the five weapons and {compared} asks of TryAttack ({refused} refused, for {reasons.Count} reasons: {string.Join(", ", reasons.OrderBy(r => r))}): Player.SwingBlockedBy is None exactly when the press starts a blow; and {states.Length} single states name what they should");
            return true;

            // A press asked of TryAttack: what SwingBlockedBy said just before it, and whether
            // it started a blow, must agree; each ask and its reason are counted for the floors.
            bool Asked(Yard yard, string where)
            {
                SwingBlock said = yard.Player.SwingBlockedBy();
                int id = yard.Player.SwingId;
                yard.Press();
                bool started = yard.Player.SwingId != id;
                compared++;
                reasons.Add(said);
                if (said != SwingBlock.None) refused++;
                return started == (said == SwingBlock.None)
                    || Say($"{where}: Player.SwingBlockedBy said {said} and the press {(started ? "started a blow" : "started none")}");
            }

            // The frame a press begins in the sweep.
            bool SwingPressIsAnswered(Yard yard, string where) => Asked(yard, where);

            // One frame of the sweep: the yard steps (the smash held while the button is), and a
            // held button asks TryAttack again after it, as the game retries it.
            bool Press(Yard yard, bool held, bool jump, string where)
            {
                yard.Frame(Frame60, false, jump, null, held);
                return !held || Asked(yard, where);
            }

            // A single held state, pressed once.
            bool StateIsAnswered(Yard yard, string what) => Asked(yard, what);

            // The meal taken into the weapon hand.
            void HandTheMeal(Yard yard) => yard.Player.Equipment.Equip(meal);

            // The meal in the hand and a mouthful of it on its way.
            void BiteTheMeal(Yard yard)
            {
                HandTheMeal(yard);
                yard.Player.Eat(meal, content: true);
            }
        }

        /// <summary>The two legs' directions from the hip, as drawn facing <see cref="RigFacing"/> at the origin.</summary>
        static DrawnLegs LegsNow(Yard yard, Kit kit)
        {
            var now = kit;
            var state = CharacterState.Of(yard.Player);
            // The character is drawn at the origin facing RigFacing, so the leg directions compare
            // alike whatever the player's real place and heading.
            state.Position = Vector3.Zero;
            state.Facing = RigFacing;
            var drawn = Draw(now, state);
            // A leg's direction is its matrix applied to straight down, normalized. Translation is
            // ignored because this uses TransformNormal.
            static Vector3 Lean(Matrix4x4 leg) => Vector3.Normalize(Vector3.TransformNormal(-Vector3.UnitY, leg));
            return new DrawnLegs(Lean(drawn.LegLeft), Lean(drawn.LegRight));
        }

        /// <summary>
        /// The dot product is clamped to [-1, 1] so rounding on unit vectors can never make Acos
        /// return NaN. The result is in radians, from 0 to π.
        /// </summary>
        static float Between(Vector3 a, Vector3 b) => MathF.Acos(Math.Clamp(Vector3.Dot(a, b), -1, 1));
    }
}
