using System;
using System.Numerics;
using Belnozo.Items;

namespace Belnozo.Rendering
{
    /// <summary>
    /// How the shoulder arms hold a ranged weapon. Straight down while running, raised forward while
    /// one holds it.
    /// </summary>
    public static class ShootingPose
    {
        /// <summary>"Straight ahead" measured against the limb's own angle, which is not where
        /// forward-and-down sits: the shoulder swings the upper arm about the body's sideways axis,
        /// and the arm runs off at about twenty degrees from straight down (its swing reflections
        /// hang at 1.3 off vertical), so forward-and-down is the arm bent above straight down by that
        /// much again.</summary>
        public const float AimArmLeft = 1.55f;

        /// <summary>Cocked out of the side facing the aim, so the arm crosses the chest instead of
        /// hanging off the shoulder. A little past it, because the weight that reads the weapon
        /// points along the off hand's forearm, which meets the gun at the grip and not at the
        /// shoulder.</summary>
        public const float AimYawLeft = -0.55f;

        /// <summary>The sword hand reaching to its right holds the stock to the musket's resting
        /// side. Fully outstretched, so the short arm is not left hanging by its side while it works
        /// the lock.</summary>
        public const float MusketAimArmRight = 1.4f;
        public const float MusketAimYawRight = -0.12f;

        /// <summary>A pistol drawn to the shoulder, which is how one was fired. Up past the aim
        /// line rather than across it, so the barrel crosses the target instead of the arm.</summary>
        public const float PistolAimArmRight = 1.55f;
        public const float PistolAimYawRight = -0.1f;

        /// <summary>What a shouldered weapon drags the torso round and down by.</summary>
        public const float ShoulderTorsoYaw = -0.16f;
        public const float ShoulderBodyPitch = -0.09f;

        /// <summary>The off arm's share of the fired charge's recoil, a share of that arm's own
        /// forward angle rather than of its weight, so its palm drives back by the same distance the
        /// tip does. Weighting the swing instead was a percentage: the arm's motion was that share
        /// of its own throw, so it cut off dead and grew with the charge.</summary>
        public const float RecoilPullScale = 0.35f;
        public const float SupportRecoilShare = 0.7f;

        /// <summary>The throw's motion through its window: the hand draws back, then lunges
        /// forward, so the jab starts where it can reach.</summary>
        private const float DrawEnd = 0.15f;
        private const float DriveEnd = 0.38f;
        private const float FollowEnd = 0.54f;

        /// <summary>Where the jab is at its full weight, after which it is eased back in rather
        /// than left to snap shut.</summary>
        private const float EaseFrom = 0.68f;

        /// <summary>Where the hand goes during the jab, relative to the body: forward along and up
        /// the cast line, and back across from that hand, so back behind.</summary>
        private const float CarryOver = 0.85f;
        private const float CarryAcross = 0.12f;
        private const float CockAlong = -0.15f;
        private const float DrawnAlong = -0.65f;
        private const float DriveAlong = 0.8f;
        private const float FollowAlong = 0.98f;

        /// <summary>How far under the line the hand finishes, hanging down and forward rather than
        /// heaved up above it. Half the wind-up, so the lunge reads as a continuation of the draw
        /// rather than a fresh throw.</summary>
        private const float FollowOver = -0.15f;

        public const float SpearReleaseProgress = 0.3f;

        /// <summary>Where the spear sits along the stick, nearer the butt, since the butt projects
        /// behind the body and that end is what counterbalances. At the markers' middle the spear
        /// pitched the whole figure head down.</summary>
        public const float SpearGripFraction = 0.33f;

        /// <summary>How far above the palm the shaft rides.</summary>
        public const float SpearShaftAbovePalmMetres = 0.035f;

        /// <summary>Where the front leg reaches at the jab's full stretch.</summary>
        public const float SpearLungeFrontLeg = 0.4f;

        /// <summary>Where the back leg ends up, a little straighter to meet it.</summary>
        public const float SpearLungeRearLeg = -0.25f;

        /// <summary>How high it rises at the head's highest: about ten centimetres, which at the
        /// combat's 0.007 figure scale is a hair under a block, a few times the bob any stride
        /// adds.</summary>
        public const float SpearHopMetres = 0.1f;

        /// <summary>How long a two-handed weapon takes to come across. Half the pistol's, so the shot
        /// lands while the gun is still settling in rather than a beat after.</summary>
        public const float AimInSeconds = 0.1f;

        /// <summary>Past this, a cast has been overtaken rather than followed through, so the arm
        /// crosses back across the body and reaches down instead of past the hip the other way
        /// round. Below the jab's rest and the pistol's straight ahead.</summary>
        public const float SpearArmCut = -0.46f;

        /// <summary>Of the recoil's charge, how far it pulls an arm back: squared, so a tap barely
        /// moves the arm and a full charge pulls it back by the whole scale.</summary>
        public static float RecoilPull(float fireRecoil) => fireRecoil * fireRecoil * RecoilPullScale;

        /// <summary>
        /// Null when the held item reaches forward one-handed: a sword is swung from the wrist, and
        /// raising the arm would throw away what the swing animation looks like. The pistol reaches
        /// forward too, but brings the hand to the shoulder instead (<c>Stance</c>); only the
        /// musket stays back across the body.
        /// </summary>
        public static AimArms? Aim(Archetype held, bool pistol, float aimPitch, float fireRecoil)
        {
            // Every non-ranged archetype returns null here, and Stance relies on that to skip the
            // arm override for melee weapons.
            if (!Archetypes.IsRanged(held)) return null;

            // The recoil throws the arm back by how hard the hand is throwing it forward, capped at
            // what the throw gives it to be thrown from: a share of the angle already swung to
            // rather than of the arm's weight, so it reads the same at every charge.
            float recoil = RecoilPull(fireRecoil);

            // A bow is straight-armed and shot from the eye, and the string is drawn back by the
            // off hand at the face, so the off-hand toward-target half below was the musket's
            // resting arm and nothing the pistol's wants.
            if (held == Archetype.Bow) return new AimArms(
                1.52f, ShootingPose.PistolAimYawRight,
                AimArmLeft, ShootingPose.AimYawLeft,
                0, 0);

            // The pistol leaves the left arm null, so that arm keeps whatever pose it already had.
            if (pistol) return new AimArms(
                ShootingPose.PistolAimArmRight - recoil + aimPitch, ShootingPose.PistolAimYawRight,
                null, null,
                ShootingPose.ShoulderTorsoYaw, ShootingPose.ShoulderBodyPitch);

            return new AimArms(
                ShootingPose.MusketAimArmRight - recoil + aimPitch, ShootingPose.MusketAimYawRight,
                AimArmLeft - recoil * ShootingPose.SupportRecoilShare + aimPitch, ShootingPose.AimYawLeft,
                ShootingPose.ShoulderTorsoYaw, ShootingPose.ShoulderBodyPitch);
        }

        /// <summary>How much of the run and stride pose still shows through on a held weapon: all
        /// of it standing, none at a full run, so a jog still reads as that while carrying one and
        /// only stopping brings the held pose on.</summary>
        public static float SpearStill(float walkIntensity)
            => 1f - Math.Clamp(walkIntensity * 2f, 0f, 1f);

        /// <summary>Eases a revealed fraction in rather than on.</summary>
        public static float AimInWeight(float blend) => Smooth(blend);

        /// <summary>The shared ease step, so the aim's ramps stay comparable.</summary>
        public static float EaseAimIn(float blend, bool aiming, float dt)
        {
            // The ramp is linear in time, and 0.1 s covers the full 0 to 1 range in either
            // direction, with the result clamped to [0, 1].
            if (!aiming) return MathF.Max(0f, blend - dt / AimInSeconds);
            return MathF.Min(1f, blend + dt / AimInSeconds);
        }

        private static float Smooth(float x)
        {
            x = Math.Clamp(x, 0f, 1f);
            // Smoothstep has zero slope at both ends, so every Between ramp starts and stops
            // without a jump in speed. Its midpoint 0.5 maps to 0.5.
            return x * x * (3f - 2f * x);
        }

        private static float Between(float p, float from, float to, float a, float b)
            => p <= from ? a : p >= to ? b : float.Lerp(a, b, Smooth((p - from) / (to - from)));

        /// <summary>The angle at <paramref name="p" />, through a set of keys held in time order. The
        /// pitch needs several, since the swell settles back to rest between the wind-up and the
        /// full stretch instead of going straight through.</summary>
        private static float Keys(float p, params (float at, float angle)[] keys)
        {
            // keys must hold at least one entry, or keys[0] throws an exception.
            if (p <= keys[0].at) return keys[0].angle;
            for (int i = 1; i < keys.Length; i++)
            {
                if (p < keys[i].at)
                    return Between(p, keys[i - 1].at, keys[i].at, keys[i - 1].angle, keys[i].angle);
            }
            // Past the last key, the last angle is held.
            return keys[^1].angle;
        }

        /// <summary>Whether the shaft has left the hand this pass: the same point the spear flies
        /// from, so the figure stops holding it and the throw carries on.</summary>
        public static bool SpearReleased(float throwProgress) => throwProgress >= SpearReleaseProgress;

        /// <summary>
        /// Where the held weapon points at this point of the overarm jab.
        ///
        /// <para>What this models is a thrust and not anything with swing in it, so it runs on the
        /// hand's position rather than on angles worked out and put through Turn. The halt is all
        /// geometry: the hand stops where it stops, and there is no swing left over to bleed past
        /// it, so nothing needs rationing (the pull-back used to, because it was handing the arm to
        /// the free swing and up it came). Placing the hand is also the whole problem: the spear
        /// pendulums from the shoulder like the sword, but the hand rides along the cast line
        /// rather than arcing.</para>
        ///
        /// <para>The progress is measured against the swing's normalised time, 0 at the start of
        /// the step and 1 at the end, as Archetypes.ProgressIn reports it. Sampled, not stepped:
        /// the keys are continuous so the hand's speed is to one side or the other of both, and
        /// sampling at the held stride's rate costs less than a part in a thousand of a degree.</para>
        ///
        /// <para>The forward tilt is what spins the weapon while the hand does nothing. Turning the
        /// hand about its own position would carry the shaft with it, so the wrench reads as the
        /// hand coming back round first and the spear swinging as it goes past.</para>
        /// </summary>
        public static SpearStance Spear(float progress, float aimPitch)
        {
            // Progress outside 0..1 is pinned to the ends, so every key and ease below reads its
            // first or last value there rather than running off the curves.
            float p = Math.Clamp(progress, 0f, 1f);

            // Forward and up the cast line, which leans with the aim. (cos, sin), up being +Y.
            float pitch = aimPitch;
            // Unit vector along the cast line in the X-Y plane; at aimPitch 0 it is (1, 0, 0), and
            // a positive pitch tilts it toward +Y.
            var forward = new Vector3(MathF.Cos(pitch), MathF.Sin(pitch), 0f);
            // Perpendicular to forward in the same plane, turned a quarter toward up; at aimPitch
            // 0 it is (0, 1, 0), so epsilon below lifts the hand off the line.
            var across  = new Vector3(-MathF.Sin(pitch), MathF.Cos(pitch), 0f);

            // One track out and back: the draw, then there and then back under the line as the
            // swing passes it, so the point falls while the tip climbs, which is the whole wrench.
            float along = p < DrawEnd
                ? Between(p, 0f, DrawEnd, CockAlong, DrawnAlong)
                : p < DriveEnd
                    ? Between(p, DrawEnd, DriveEnd, DrawnAlong, DriveAlong)
                    : Between(p, DriveEnd, FollowEnd, DriveAlong, FollowAlong);

            // The hand stays on its own side the whole way. Crossing it instead changed nothing an
            // observer could see, since mirroring the body about its lean axis leaves the weapon
            // where it was computed, while it cost the arm going up to a grip on the middle of the
            // stick: the hand then ran down behind the back on the wind-up and out in front on the
            // jab, so the shaft swung past the body to be struck down at reach rather than rising
            // level with the knee. With the hand held to one side, drawing back brings the shaft
            // across the line of the body and the hand down under the grip, and the jab is the
            // other way round.
            float epsilon = Between(p, DriveEnd, FollowEnd, CarryOver, -0.15f);
            float beside  = Between(p, DriveEnd, FollowEnd, CarryAcross, 0f);

            // The hand's position is the sum of three parts: along the line, off it in the pitch
            // plane, and sideways on Z, which the pitch never turns.
            var cock = across * epsilon + forward * along + new Vector3(0, 0, beside);

            // Keys must stay in rising time order, because Keys stops at the first key later than
            // p. Here the free arm dips to -0.1 at the draw's end and climbs to 1.8 by FollowEnd.
            float freeYaw = Keys(p, (0f, 0f), (DrawEnd, -0.1f), (SpearReleaseProgress, 0.6f), (FollowEnd, 1.8f));

            // The pitch goes up past the wind-up, since lifting the point needs the head over the
            // hand: the hand comes round and down under it and back up, so the shaft swings past
            // level rather than being heaved up above it.
            float aimPitch_ = Keys(p, (0f, SpearReleaseProgress), (SpearReleaseProgress, SpearReleaseProgress), (FollowEnd, 0.05f));

            // The shaft climbs to reach the hand through the forward travel, and is settled back
            // into line with the forearm once it arrives. Offsetting the hand instead let the
            // spear ride along beside the fist and leave the forward travel empty, so the body
            // finished the throw and the weapon was still going.
            float aimYaw      = Keys(p, (0f, MusketAimYawRight), (DrawEnd, -0.2f), (SpearReleaseProgress, -0.04f), (FollowEnd, 0.16f));
            // These three ramps share the window from release (0.3) to FollowEnd (0.54) and stay
            // at 0 until release. At p = 0.42, halfway through, smoothstep gives 0.5, so
            // windUpReach is 0.1, beyondReach 0.05 and lunge 0.5.
            float windUpReach = Between(p, SpearReleaseProgress, FollowEnd, 0f, 0.2f);
            float beyondReach = Between(p, SpearReleaseProgress, FollowEnd, 0f, 0.1f);
            float lunge       = Between(p, SpearReleaseProgress, FollowEnd, 0f, 1f);

            // Eased back in along the hand's path rather than clamped, so the arm does not snap
            // straight the instant the strike finishes.
            float ease = p < EaseFrom ? 1f : 1f - Smooth((p - EaseFrom) / (1f - EaseFrom));

            // throwProgress keeps rising through recovery, so with only the release flag the
            // held-weapon forearm path re-inverted back to the cue pose while the body had already
            // stepped. The window below is how long the pose is still owed: the jab itself, then
            // the settle after it completes.
            float ownedByThrow = p < EaseFrom ? Bump(p, SpearReleaseProgress, FollowEnd) : Bump(p, EaseFrom, 1f);

            // The footwork cues at the same instant as the strike. On the same curve as the hand's
            // reach rather than walked as a Lerp, so the stride's own rate leaves the extension
            // alone: the clamp it cost read as the lunge fading back out while the arm stayed.
            float lunge_ = Between(p, SpearReleaseProgress, 0.44f, 0f, 1f);

            // The argument order must match SpearStance's fields. ShiftMetres takes aimPitch,
            // Lunge takes lunge, BodyCarry takes lunge_ and Hop takes ownedByThrow. InHand is true
            // only before release, which is the same test SpearReleased makes.
            return new SpearStance(cock, MathF.PI / 2 + aimPitch - freeYaw, -aimPitch_, aimPitch, aimYaw, windUpReach, beyondReach, ease, p < SpearReleaseProgress, lunge, lunge_, ownedByThrow);
        }

        /// <summary>One over a progress that starts at zero and ends at one, so the pose is wholly
        /// its throw's in the middle and carries on from where the normals ended at either side.</summary>
        private static float Bump(float p, float from, float to)
        {
            // The bump is zero at and beyond both ends and peaks at 1 in the middle of the window.
            // For the window 0.3 to 0.54, that peak is at p = 0.42.
            if (p <= from || p >= to) return 0f;
            return MathF.Sin(MathF.PI * (p - from) / (to - from));
        }

        /// <summary>
        /// The known limb angle a hand at these shoulder-relative coordinates corresponds to,
        /// measured the way the arm's swing angle is: straight down is 0, forward is positive, back
        /// is negative, so the limb's travel stays positive while it swings and nothing widens past
        /// it on the way through.
        ///
        /// <para>Remapped round after rather than by clamping the angle: the hand comes up carried by
        /// the head, and pressing into the same wall holds the elbow at the full stretch, which ties
        /// the sinew from the elbow through the back of the body down to the foot. The angle the
        /// limb holds is what decides where the hand is, and it has to decide it back, so the
        /// response curve inverts from that angle and not from the current lean of the fist, which
        /// - being the only place the arm has left - leaves the elbow wound up high and the forearm
        /// then has to wind back down while the hand has already gone past it.</para>
        ///
        /// <para>There is nothing above the hand the travel would break as it passes straight up: an
        /// arm angle travels through positions, not poses, so the angle that points straight up is
        /// π/2 either before it lands there or after it has left, and the travel keeps climbing
        /// across it instead of turning back. At this rate the hand crosses that in a handful of
        /// frames rather than standing still. What does count past straight down: reaching behind,
        /// which is why the angle ends at straight down rather than carrying on round and letting
        /// the hand come back the other way.</para>
        /// </summary>
        public static float SpearArmSwing(Vector3 fromShoulder)
        {
            // Atan2 gives 0 pointing forward along +X. Adding π/2 moves that reference to straight
            // down: straight down (0, -1) gives 0, forward (1, 0) gives π/2, and straight up gives
            // π.
            var angle = MathF.PI / 2 + MathF.Atan2(fromShoulder.Y, fromShoulder.X);

            // Past the cut, a full turn on, so an arm that has swung past its angle keeps going the
            // way it was moving rather than snapping across to the other way round.
            if (angle < ShootingPose.SpearArmCut) angle += 2 * MathF.PI;

            return angle;
        }

        /// <summary>
        /// The arm angles that reach a <see cref="Spear"/> stance. The shaft is not measured from
        /// here: it is worked out where it is and laid along the hand, and the shoulder spin earns
        /// the trunk twist. The hand's forearm stays the baked angle whose forearm runs parallel to
        /// the lean axis, so the spear sits in the forearm and runs up it, and the wrench it spins
        /// is the pendulum rather than the forearm's own spin: the trunk's turn is applied only for
        /// the eased fraction of the throw.
        /// </summary>
        public static AimArms SpearArms(in SpearStance s) => new(
            SpearArmSwing(s.Hand), 0,
            s.FreeSwing, s.FreeYaw,
            // As the sword's drive does: the arm carries the hand back across in front, and
            // turning the trunk a touch the same way keeps it in front of the shoulder instead
            // of stopping where it hits the line of the chest.
            s.WaistTwist * 0.5f * s.Ease, 0,
            s);

        /// <summary>
        /// The jab with its ease scaled by how far the aim has come in, so the weapon comes across
        /// as the body does instead of snapping into place.
        /// </summary>
        public static SpearStance AimedIn(in SpearStance s, float blend) => s with { Ease = s.Ease * AimInWeight(blend) };

        /// <summary>The weapon at the step's start, which is where the windup's hold reads it
        /// from.</summary>
        public static AimArms SpearCock(float aimPitch = 0f)
        {
            var s = Spear(0f, aimPitch);
            return SpearArms(in s);
        }

        public static AimArms Throw(float progress, float aimPitch = 0f)
        {
            var s = Spear(progress, aimPitch);
            return SpearArms(in s);
        }

        /// <summary>The arms for a reload. A musket holds one fixed pose; a pistol eases in over the
        /// first part of the reload and back out over the last, with the weight carrying that
        /// ease.</summary>
        public static ReloadArms Reload(bool pistol, float progress)
        {
            // A musket's weight is always 1 and is independent of progress.
            if (!pistol) return new ReloadArms(0.72f, 0f, 0.3f, 0f, 1f);

            // The ease-in and ease-out ramps are linear and each takes 22% of the reload. At
            // progress 0.11 the weight is 0.5, and at 0.89 it is also 0.5. Progress outside 0..1
            // is not clamped, so it gives a weight below 0 or above 1.
            float weight = progress < 0.22f
                ? progress / 0.22f
                : progress > 0.78f ? (1f - progress) / 0.22f : 1f;

            // The left arm's yaw is scaled down with the weight, while both arm pitches stay fixed
            // at 0.95.
            return new ReloadArms(0.95f, 0.55f * weight, 0.95f, AimYawLeft * weight, weight);
        }

        /// <summary>The arm and body angles a held weapon puts the figure in. The left arm's are
        /// null where the weapon leaves that arm alone.</summary>
        public readonly record struct AimArms(
            float ArmRight, float ArmYawRight,
            float? ArmLeft, float? ArmYawLeft,
            float TorsoYaw, float BodyPitch,
            SpearStance? Spear = null);

        /// <summary>Where the hand, the free arm and the body are at one point of the spear jab.</summary>
        public readonly record struct SpearStance(
            Vector3 Hand,
            float FreeSwing, float FreeYaw,
            float AimPitch,
            float WaistTwist, float WaistBend,
            float ShiftMetres,
            float Ease,
            bool InHand,
            float Lunge = 0f,
            float BodyCarry = 0f,
            float Hop = 0f);

        /// <summary>One end of the two-handed reload: the loaded pose a fired musket opens from and
        /// the aimed pose it closes back into, with <paramref name="Weight"/> between them so the
        /// body eases in and out of both instead of snapping.</summary>
        public readonly record struct ReloadArms(
            float ArmRight, float ArmYawRight,
            float ArmLeft, float ArmYawLeft,
            float Weight);

        /// <summary>
        /// Where the held weapon points at this point of the throw. Null while the player is not
        /// holding one, or not aiming it.
        /// </summary>
        public static AimArms? Stance(Archetype? held, bool pistol, bool aiming,
            float aimPitch, float fireRecoil, float throwProgress, float aimBlend = 1f)
        {
            // With nothing held there is no pose, even when aiming.
            if (held is null) return null;

            // The riposte strikes the way a charge's second pass does, but standing, so the
            // cap's wind-up keeps it and the step's two throws never share an arm.
            if (throwProgress > 0f && held == Archetype.Spear)
            {
                var s = Spear(throwProgress, aimPitch);
                return SpearArms(AimedIn(in s, aimBlend));
            }

            // Every held item other than a thrown spear needs aiming to produce any pose.
            if (!aiming) return null;

            // The held pose is what lines the shaft up with where the fist is going rather than
            // with wherever the forearm would leave it: the angle that lands it squarely at that
            // spot lifts as the forearm is the pose's own one. At the cocked end too, so the lift
            // is something the arm is created already at: the throw's bump eases it to zero at
            // the wind-up, but the forearm inverts from whatever it is, so a nose-up pull-back
            // turned the wrist the same way and bent it at throw speed wherever it caught a wall.
            if (held == Archetype.Spear)
            {
                // The aimed spear holds at progress 0, which is the same pose SpearCock gives,
                // eased in by the aim blend.
                var s = Spear(0f, aimPitch);
                return SpearArms(AimedIn(in s, aimBlend));
            }

            return Aim(held.Value, pistol, aimPitch, fireRecoil);
        }
    }
}
