/*
 * Holds every combat dial as a plain get-and-set property with no logic of its own: nothing here
 * checks a range, a sign or an array's length, so each reader takes a value as it comes. The live
 * set is read through CombatTuning.Current, and the self-tests build variants with one dial set to
 * see how the game answers. Each array initialiser runs once per instance, so every new config
 * gets arrays of its own, and writing an entry in one never reaches another built fresh. The blow,
 * band and charge arrays line up index by index with what they describe.
 */
namespace Belnozo.Core;

/// <summary>
/// Every combat dial, loaded from combat.json by <see cref="CombatTuning"/>. The initialisers are
/// the shipped values: a missing key in the file takes them, and a fresh file is written from them.
/// Distances are in metres unless the name says blocks.
/// </summary>
public sealed class CombatConfig
{
    // The hit flash and the mobs' footing round the player.
    public float HitFlashSeconds { get; set; } = 0.13f;
    public float MobStandoffFraction { get; set; } = 0.8f;
    public float MobAttackRangeScale { get; set; } = 1f;
    public float MobHitRangeSlack { get; set; } = 1.2f;

    // Mob strength by ring tier, entry 0 for tier 1. Past the table the curve carries on climbing.
    public float[] MobHealthTierCurve { get; set; } = [1f, 1.6f, 2.5f, 3.8f, 5.5f];
    /// <summary>
    /// Read side by side with the health curve above: a tier-3 mob takes entry 2 of each table, so
    /// 2.5 health, 3 damage and, on the next line, 2.3 experience, against a tier-1 mob's 1, 1 and
    /// 1. The three tables ship with five entries each, tiers 1 to 5.
    /// </summary>
    public float[] MobDamageTierCurve { get; set; } = [1f, 1.5f, 3f, 4.8f, 7.2f];
    public float[] MobXpTierCurve { get; set; } = [1f, 1.5f, 2.3f, 3.2f, 4.3f];
    public float OutOfTierXpFloor { get; set; } = 0.1f;
    public float OutOfTierDurabilityPerTier { get; set; } = 1f;
    public float SingleKillXpFraction { get; set; } = 0.25f;
    public bool EquipTierGate { get; set; } = true;

    // Armour.
    public float ArmourConstant { get; set; } = 100f;
    public float MitigationCap { get; set; } = 0.8f;
    public float ArmourMixCap { get; set; } = 1.75f;
    public float DensityBonusCap { get; set; } = 1.5f;
    public float ReferenceCellsPerPiece { get; set; } = 370f;
    public float ShieldDurabilityScale { get; set; } = 1f;
    /// <summary>
    /// Weight goes by the block: at 0.05 per block, a shield of 40 blocks weighs 2, and the forge's
    /// own per-block dial ships at the same 0.05.
    /// </summary>
    public float ShieldWeightPerBlock { get; set; } = 0.05f;

    // Knockback and the mobs' flinch.
    public float KnockbackBackBlocks { get; set; } = 6f;
    public float KnockbackUpBlocks { get; set; } = 2f;
    public float StaggerKnockbackBlocks { get; set; } = 2f;
    public float MobFlinchChance { get; set; } = 0.5f;
    public float MobFlinchSeconds { get; set; } = 0.5f;
    /// <summary>
    /// Whole numbers, unlike the float dials around them: the flinch cooldown is a count of hits,
    /// and the interrupt limit is a count of interrupts within MobSwingInterruptWindowSeconds, 1 in
    /// 5 s as shipped.
    /// </summary>
    public int MobFlinchCooldownHits { get; set; } = 1;
    public int MobSwingInterruptsMax { get; set; } = 1;
    public float MobSwingInterruptWindowSeconds { get; set; } = 5f;
    /// <summary>
    /// A count of blows, 3 as shipped; the shortest and longest breathers below bound one span of
    /// 0.6 to 1.6 s, so keep the shortest at or under the longest, as nothing here orders them.
    /// </summary>
    public int MobBlowsBeforeBreather { get; set; } = 3;
    public float MobBreatherShortest { get; set; } = 0.6f;
    public float MobBreatherLongest { get; set; } = 1.6f;
    public float MobBreatherSlow { get; set; } = 0.5f;
    /// <summary>The share of its pace a creature keeps while it swings.</summary>
    public float MobSwingPace { get; set; } = 1f;

    // Bosses.
    public float BossStunFraction { get; set; } = 0.08f;
    public float BossStunWindowSeconds { get; set; } = 5f;
    public float BossStunSeconds { get; set; } = 3f;
    public float BossStunCooldownSeconds { get; set; } = 20f;
    public float RetrieveAfterSeconds { get; set; } = 8f;

    // The swing's pace.
    public float SwingSpeedScale { get; set; } = 0.88f;
    public float MaxSwingDurationSeconds { get; set; } = 0.8f;
    public float MinBlowSeconds { get; set; } = 0.22f;
    /// <summary>
    /// Three heights and four speeds: the speeds hold one entry more than the heights, as three cut
    /// points part a swing's height into four bands, running from 1.25 down to 1.1.
    /// </summary>
    public float[] SwingHeightBands { get; set; } = [0.35f, 0.6f, 0.85f];
    public float[] SwingBandSpeeds { get; set; } = [1.25f, 1.2f, 1.15f, 1.1f];
    public float SmallSwingBoost { get; set; } = 1.2f;
    public float SizeSpeedReferenceFraction { get; set; } = 0.5f;
    /// <summary>
    /// The pairs' chain follows this one-handed dial, clamped to between 2 and the set's four
    /// blows: at 4 the dual sets land five strikes, at 3 they walk opener, off blow, finisher, and
    /// a 1 still gives a chain of 2.
    /// </summary>
    public int ComboBlowsOneHand { get; set; } = 4;
    public int ComboBlowsTwoHand { get; set; } = 3;
    public int ComboBlowsDagger { get; set; } = 4;
    public int ComboBlowsPickaxe { get; set; } = 3;
    // The dagger's four blows, opener first: each blow's share of the swing's seconds and of its damage.
    public float[] DaggerTempo { get; set; } = [1f, 0.8f, 0.9f, 1.3f];
    /// <summary>
    /// Four entries each, one per blow of ComboBlowsDagger's four; the last blow is both the
    /// slowest, at 1.3 of the swing's seconds, and the hardest, at 1.25 of its damage.
    /// </summary>
    public float[] DaggerDamage { get; set; } = [1f, 0.85f, 0.9f, 1.25f];
    public float ComboResetSeconds { get; set; } = 0.8f;
    public float SwingBufferSeconds { get; set; } = 0.25f;
    public float SwingLeadSecondsOneHand { get; set; } = 0.35f;
    public float SwingLeadSecondsTwoHand { get; set; } = 0.5f;
    public float SwingCutLeadSeconds { get; set; } = 0.12f;
    public float DodgeCutLeadSeconds { get; set; } = 0.1f;
    public float SwingAirGraceSeconds { get; set; } = 0.15f;
    public float SwingAirSeconds { get; set; } = 0.2f;
    public float DrawGlideSeconds { get; set; } = 0.2f;
    public float SwingWhooshVolume { get; set; } = 0.5f;

    // Where a blow touches.
    public float StabContactAngle { get; set; } = 0.6f;
    public float StabContactHalfArc { get; set; } = 0.35f;
    public float OverheadContactAngle { get; set; } = 1.97f;
    public float SweepContactPadding { get; set; } = 0.15f;
    public float SweepYawArc { get; set; } = 2.4f;
    public float FloorClearanceMetres { get; set; } = 0.05f;
    public float SmashBiteMetres { get; set; } = 0.1f;

    // The body's limits while swinging.
    public float WaistTwistLimit { get; set; } = 0.7f;
    public float WaistBendLimit { get; set; } = 0.5f;
    public float WaistSideLimit { get; set; } = 0.3f;
    public float SwingTurnLimit { get; set; } = 0.6f;
    public float SwingShiftLimitMetres { get; set; } = 0.3f;
    /// <summary>How much of a blow's authored forward shift the body takes: 0 keeps it in place.</summary>
    public float SwingShiftScale { get; set; } = 1f;

    // Holding and carrying.
    public float RestWeaponPitchDegrees { get; set; } = 20f;
    public float AxeRestPitchDegrees { get; set; } = 15f;
    public float AxeCarryForwardMetres { get; set; } = 0.1f;
    public float AxeGripFraction { get; set; } = 0.15f;
    public float GripScootMetres { get; set; } = 0.05f;
    public float GripDepthMetres { get; set; } = 0.04f;
    public float SpearOffHandMetres { get; set; } = 0.45f;
    public float TwoHandOffHandMetres { get; set; } = 0.2f;
    public float TwoHandGripSwordMetres { get; set; } = 0.25f;
    public float TwoHandGripAxeMetres { get; set; } = 0.25f;
    public float TwoHandGripLetGoMetres { get; set; } = 0.35f;
    public float TwoHandCarryArm { get; set; } = 0.6f;
    public float TwoHandCarryYaw { get; set; } = 0.4f;
    public float TwoHandCarryPitch { get; set; } = 0.5f;
    public float TwoHandCarryPitchAxe { get; set; } = 0.8f;
    public float TwoHandCarryGripAxeMetres { get; set; } = 0.3f;
    public float DaggerBladeFraction { get; set; } = 0.2f;
    public float HatchetLengthFraction { get; set; } = 0.2f;

    // Blocking.
    public float BlockMitigation { get; set; } = 0.5f;
    public float ShieldBlock { get; set; } = 0.55f;
    public float BlockStaminaBase { get; set; } = 5f;
    public float BlockStaminaPerDamage { get; set; } = 0.5f;
    /// <summary>
    /// The perfect block window runs from 0.1 to 0.3 s as shipped, 0.2 s wide; keep the earliest
    /// below the latest, as nothing here orders them.
    /// </summary>
    public float PerfectBlockEarliestSeconds { get; set; } = 0.1f;
    public float PerfectBlockLatestSeconds { get; set; } = 0.3f;
    public float GuardRaiseSeconds { get; set; } = 0.15f;
    public float GuardLowerSeconds { get; set; } = 0.2f;
    public float TwoHandGuardGripSeconds { get; set; } = 0.25f;

    // The dodge.
    public float DodgeSpeedMetresPerSecond { get; set; } = 18f;
    public float DodgeHopMetresPerSecond { get; set; } = 3f;
    public float DodgeInvulnerableSeconds { get; set; } = 0.4f;
    public float DodgeStaminaCost { get; set; } = 20f;

    // The finisher and the blade's trail.
    public float FinisherHitStopSeconds { get; set; } = 0.08f;
    public float FinisherCameraKick { get; set; } = 0.35f;
    public float TrailSeconds { get; set; } = 0.18f;
    public float TrailAlpha { get; set; } = 0.5f;

    // The press-and-hold charge, one entry per ChargeStyle in its order. A press held past
    // ChargeHoldSeconds charges; 0 turns charging off, and a held button chains blows instead.
    public float ChargeHoldSeconds { get; set; } = 0.35f;
    /// <summary>
    /// Seven entries in each of the five per-style arrays from here to ChargeKnock, read together
    /// by index: style 0 is a 0.6 s charge, a 0.6 s strike, 25 stamina, 2.2 damage and a knock of
    /// 1. A new ChargeStyle needs an entry in every one of them.
    /// </summary>
    public float[] ChargeSeconds { get; set; } = [0.6f, 0.7f, 0.8f, 0.8f, 1f, 1.1f, 0.9f];
    public float[] ChargeStrikeSeconds { get; set; } = [0.6f, 0.45f, 0.4f, 0.6f, 0.5f, 0.55f, 0.45f];
    public float[] ChargeStamina { get; set; } = [25f, 25f, 30f, 30f, 35f, 40f, 30f];
    public float[] ChargeDamage { get; set; } = [2.2f, 2.4f, 2.6f, 2.5f, 3f, 3.2f, 2f];
    public float[] ChargeKnock { get; set; } = [1f, 1.5f, 1.8f, 2.2f, 2.5f, 2.8f, 1.6f];
    public float ChargeDamageBonus { get; set; } = 0f;
    public float ChargeStaggerSeconds { get; set; } = 0.8f;
    public float ChargeShake { get; set; } = 0.4f;
    public float ChargeVolume { get; set; } = 0.8f;

    // The air smash.
    public float AirSmashMinHeightMetres { get; set; } = 1f;
    public float AirSmashPressGraceSeconds { get; set; } = 0.12f;
    public float AirSmashHoldSeconds { get; set; } = 0.25f;
    public float AirSmashWindUpShare { get; set; } = 0.3f;
    public float AirSmashGatherSeconds { get; set; } = 0.2f;
    public float AirSmashAirKeep { get; set; } = 1f;
    /// <summary>
    /// Left without an initialiser, so it takes the bool default of false, both when the key is
    /// missing and when a fresh file is written.
    /// </summary>
    public bool AirSmashGatherHangs { get; set; }
    public float AirSmashPlungeMetresPerSecond { get; set; } = 18f;
    public float AirSmashStrikeAheadMetres { get; set; } = 0.9f;
    public float AirSmashRadiusMetres { get; set; } = 2.4f;
    public float AirSmashDamageSeconds { get; set; } = 1.5f;
    /// <summary>
    /// The air smash's damage scale spans 1 to 4 between these two dials; keep the minimum at or
    /// under the maximum.
    /// </summary>
    public float AirSmashDamageScaleMin { get; set; } = 1f;
    public float AirSmashDamageScaleMax { get; set; } = 4f;
    public float AirSmashDamageBonus { get; set; } = 0f;
    public float AirSmashKnockbackScale { get; set; } = 1.5f;
    public float AirSmashStaggerSeconds { get; set; } = 0.6f;
    public float AirSmashStaminaCost { get; set; } = 24f;
    public float AirSmashRecoverSeconds { get; set; } = 0.5f;
    public float AirSmashRecoverCommitSeconds { get; set; } = 0.25f;
    public float AirSmashSlideBrake { get; set; } = 12f;
    public float AirSmashTwoHandScale { get; set; } = 1.3f;
    public float AirSmashTwoHandDamageScale { get; set; } = 1.1f;
    public float AirSmashTwoHandPuffScale { get; set; } = 2f;
    public float AirSmashTwoHandSplashScale { get; set; } = 1.6f;
    public float AirSmashShake { get; set; } = 0.5f;
    public float AirSmashThudVolume { get; set; } = 0.9f;
    public int LandStepDownBlocks { get; set; } = 2;

    // The special moves, the player's and the creatures'.
    public float SpecialMoveCooldownSeconds { get; set; } = 6f;
    /// <summary>
    /// At the shipped 1 the multiplier leaves the special moves' stamina costs as they are.
    /// </summary>
    public float SpecialMoveStaminaMultiplier { get; set; } = 1f;
    public float PlayerChainReachMetres { get; set; } = 24f;
    public float PlayerEnrageSeconds { get; set; } = 15f;
    public float PlayerEnrageMoveSpeedBonus { get; set; } = 0.25f;
    public float PlayerEnrageSwingSpeedBonus { get; set; } = 0.25f;
    public int FissureBlocks { get; set; } = 100;
    public float FissureWidthBlocks { get; set; } = 3f;
    public float FissureSeconds { get; set; } = 6f;
    public float FissureDamageScale { get; set; } = 1.5f;
    public float GroundSlamFirstRingMetres { get; set; } = 2f;
    public float GroundSlamRingSeconds { get; set; } = 0.25f;
    public float GroundSlamSpikeSeconds { get; set; } = 2f;
    public float GroundSlamDamageScale { get; set; } = 1.5f;
    public float ShackleRadiusMetres { get; set; } = 10f;
    public float ShackleSeconds { get; set; } = 4f;
    public float ShackleSlow { get; set; } = 0.5f;
    public float ShriekRadiusMetres { get; set; } = 8f;
    public float ShriekSeconds { get; set; } = 3f;
    public float ShriekSlow { get; set; } = 0.4f;
    public float ShriekShoveBlocks { get; set; } = 6f;
    public float ShriekDamageScale { get; set; } = 0.5f;
    public float ShriekLevel2KnockMetresPerSecond { get; set; } = 8f;
    public float ShriekLevel2LiftMetresPerSecond { get; set; } = 4f;
    public float KinSeconds { get; set; } = 30f;
    public float KinSizeScale { get; set; } = 0.5f;
    public float KinDamageScale { get; set; } = 0.5f;
    public float KinHealthScale { get; set; } = 0.25f;
    public float RegeneratePerSecond { get; set; } = 0.05f;
    public float VenomDamageScale { get; set; } = 0.8f;
    public float BoulderDamageScale { get; set; } = 1.6f;
    public float BoulderSpeedMetres { get; set; } = 14f;
    public float BoulderDivotSeconds { get; set; } = 8f;
    public float LeapSlamDamageScale { get; set; } = 1.5f;
    public float WhirlwindDamageScale { get; set; } = 0.8f;

    // A mob's death burst.
    public int DeathBurstCubes { get; set; } = 24;
    public float DeathBurstCubeMetres { get; set; } = 0.12f;
    public float DeathBurstSpeedMetres { get; set; } = 3f;
    public float DeathBurstSeconds { get; set; } = 1.2f;

    // Attributes and levels.
    public int AttributePointsPerLevel { get; set; } = 1;
    public int AttributePointsOnFifth { get; set; } = 2;
    /// <summary>
    /// Five entries, rising from 3 to 5, beside the single-number awards on the two lines above.
    /// </summary>
    public int[] AttributePointsByTenth { get; set; } = [3, 3, 4, 4, 5];
    public float HealthPerPoint { get; set; } = 5f;
    public float RegenPercentPerSecond { get; set; } = 1f;
    public float RegenPercentPerPoint { get; set; } = 0.05f;
    public float StaminaPerPoint { get; set; } = 5f;
    public float StaminaRegenPerPoint { get; set; } = 0.5f;
    public float DamageDpsPerPoint { get; set; } = 0.5f;
    public float CookSecondsPerCookingPoint { get; set; } = 0.25f;

    // The forge.
    public float ForgeDamageScale { get; set; } = 1f;
    public float ForgeDurabilityScale { get; set; } = 1f;
    public float ForgeWeightPerBlock { get; set; } = 0.05f;
    public float ForgeQualityPerPoint { get; set; } = 0.01f;
    public float ForgeQualityMax { get; set; } = 1.3f;
    /// <summary>
    /// Nine ascending levels, from 5 to 98; SalvageForgingLevel, at 15, sits between the second and
    /// the third.
    /// </summary>
    public int[] ForgingDiscountLevels { get; set; } = [5, 10, 20, 30, 40, 55, 70, 85, 98];
    public int SalvageForgingLevel { get; set; } = 15;
    public int SalvageBlocksPerBlock { get; set; } = 2;

    // The bow's string.
    public float BowStringFullFireRate { get; set; } = 0.8f;
    public float BowStringFireRatePerStep { get; set; } = 0.05f;
}
