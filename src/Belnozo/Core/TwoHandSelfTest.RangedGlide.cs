using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
namespace Belnozo.Core;

/// <summary>
/// The musket and the bow reach over the shoulder to the back, and the hand's path is the straight line
/// from the fist to the place. This holds that claim. It also holds that the hip glide is unchanged, and
/// that the carried weapon is held still through the walk.
/// </summary>
public static partial class TwoHandSelfTest
{
  private static readonly Dictionary<string, Vector3[]> SolidCache = new();
  private sealed record Kit(string Id, ItemDefinition Item, ItemFrame Frame, float Scale,
    CharacterRig.HeldStyle Style, Equipment Equipment, SheathSlot Sheath, SwingSet Set)
  {
    public CharacterRig.WeaponInHand InHand =>
      new(Frame, Scale, Style, false, 0f, false, null);

    public Archetype Held => Item.Archetype;
  }
  private readonly partial record struct ReachLook(bool InBody, float BodyMetres, float Lowest,
    float? ShoulderMetres, float DepthMetres = 0f);
  private readonly record struct ReachFrame(float Progress, CharacterState State,
    CharacterRig.WeaponInHand InHand);
  private sealed class FlatStone : IVoxelSource
  {
    public const float Top = 64f;
    public BlockType GetBlock(int wx, int wy, int wz) =>
      wy < Top ? BlockType.Stone : BlockType.Air;
    public bool IsLoaded(int wx, int wy, int wz) => true;
  }
  private static readonly Dictionary<string, Kit> Kits = new();
  private static readonly FlatStone Stone = new();

  /// <summary>The corners of the kit's solid voxels in its model's own space, baked once per kit.</summary>
  private static Vector3[] SolidPoints(Kit kit)
  {
    if (SolidCache.TryGetValue(kit.Id, out Vector3[] known)) return known;
    VoxelModel.Baked mesh = HeadlessModels.Weapon(kit.Item).Mesh
      ?? throw new InvalidOperationException(kit.Id + ": no mesh");
    // Faces share their corners, so the set keeps each one once.
    var points = new HashSet<Vector3>();
    foreach (var (part, offset) in mesh.Parts)
      foreach (uint packed in part.OpaqueVertices)
        points.Add(new Vector3(packed & 63u, (packed >> 6) & 63u, (packed >> 12) & 63u) + offset);
    return SolidCache[kit.Id] = points.ToArray();
  }

  /// <summary>The height of the kit's lowest solid point as the rig draws it; MaxValue with no weapon drawn.</summary>
  private static float LowestSolid(Kit kit, CharacterRig.RigMatrices m)
  {
    if (m.Weapon is not Matrix4x4 weapon) return float.MaxValue;
    float lowest = float.MaxValue;
    foreach (Vector3 p in SolidPoints(kit)) lowest = MathF.Min(lowest, (Vector3.Transform(p, weapon) + m.WeaponOrigin).Y);
    return lowest;
  }

  /// <summary>
  /// H8: every axe head through the rig - every blow, its lead-out, a guard raised from the carry and a guard cut
  /// at every point of a blow - stays out of the floor (within H9's 5 cm), and against the same frame with the
  /// guard off only the weapon's own matrix moves: the body, the arms and the grip are where they were.
  /// </summary>
  private static bool HeadStaysOutOfTheFloor()
  {
    var config = CombatTuning.Current;
    var off = System.Text.Json.JsonSerializer.Deserialize<CombatConfig>(System.Text.Json.JsonSerializer.Serialize(config))!;
    off.FloorClearanceMetres = -100f;
    off.SmashBiteMetres = 100f;
    static bool Same(Matrix4x4 a, Matrix4x4 b)
    {
      for (int r = 0; r < 4; r++)
        for (int c = 0; c < 4; c++)
          if (MathF.Abs(a[r, c] - b[r, c]) > 1e-4f) return false;
      return true;
    }
    foreach (var kit in new[] { Shipped("iron_felling_axe"), Shipped("flint_hand_axe"), Stock(Archetype.Axe) })
    {
      var frames = new List<(string What, CharacterState State)>();
      int length = ChainLengths(kit.Set)[0];
      for (int blow = 0; blow < SwingContact.BlowCount(kit.Set); blow++)
      {
        for (int f = 0; f <= 48; f++)
          frames.Add(($"{Name(kit.Set, blow)} at {f / 48f:0.00}", StateOf(kit, BlowCue(kit.Set, blow, length, null), 0f, true, f / 48f)));
        float lead = SwingSets.TwoHanded(kit.Set) ? config.SwingLeadSecondsTwoHand : config.SwingLeadSecondsOneHand;
        for (int f = 0; f <= 24; f++)
          frames.Add(($"{Name(kit.Set, blow)}'s lead-out at {f / 24f:0.00}", StateOf(kit, LeadCue(kit.Set, blow, 1f, lead * f / 24f, lead, 0f))));
        foreach (float cutAt in new[] { 0.1f, 0.4f, 0.7f, 1f })
          for (int f = 0; f <= 12; f++)
            frames.Add(($"{Name(kit.Set, blow)} cut at {cutAt:0.0}, {f / 12f:0.00} of its lead", StateOf(kit,
              LeadCue(kit.Set, blow, cutAt, config.SwingCutLeadSeconds * f / 12f, config.SwingCutLeadSeconds), 0f, false, 0f, 1f)));
      }
      for (int f = 0; f <= 24; f++)
        frames.Add(($"the guard raised {f / 24f:0.00}", StateOf(kit, RaiseCue(kit.Set, MathF.Max(0.0001f, f / 24f)), 0f, false, 0f, f / 24f)));

      float worst = float.MaxValue;
      string worstAt = "";
      foreach (var (what, state) in frames)
      {
        var guarded = Draw(kit, state);
        float lowest = LowestSolid(kit, guarded);
        if (lowest < worst) { worst = lowest; worstAt = what; }
        var saved = CombatTuning.Swap(off);
        CharacterRig.RigMatrices bare;
        try { bare = Draw(kit, state); }
        finally { CombatTuning.Swap(saved); }
        if (!Same(guarded.Body, bare.Body) || !Same(guarded.ArmRight, bare.ArmRight) || !Same(guarded.ArmLeft, bare.ArmLeft)
            || Vector3.Distance(guarded.WeaponOrigin, bare.WeaponOrigin) > 1e-4f)
          return Fail($"{kit.Id}, {what}: the floor guard moved the body, an arm or the grip, not the weapon's pitch alone");
      }
      Console.WriteLine($"    {kit.Id}: the head's lowest solid point over {frames.Count} frames is {worst:0.000} m ({worstAt})");
      if (worst < -0.05f) return Fail($"{kit.Id}: the head sinks {-worst * 100:0.0} cm into the floor ({worstAt})");
    }
    return true;
  }

  /// <summary>
  /// Every back-slung ranged weapon is checked drawn and put away, standing and walking. At each glide
  /// frame the weapon must be the straight glide from the fist to the place, and Route with the ranged
  /// flag must be Between to the bit. The frames with the spine in the torso or head box, and the lowest
  /// solid point, are printed but not held.
  /// </summary>
  private static bool RangedGlideIsTheStraightOne()
  {
    int kits = 0, frames = 0, inBody = 0;
    float worstBody = 0f, lowest = float.MaxValue;
    string closest = "", deepest = "";

    var body = BodyBoxes();
    foreach (var weapon in Library.Weapons.Where(w => Archetypes.IsRanged(w.Archetype)).OrderBy(w => w.Id))
    {
      weapon.Resolve();
      if (Sheaths.SlotFor(weapon) != SheathSlot.Back) continue;
      var kit = Shipped(weapon.Id);
      kits++;
      // Walk 0 stands still and walk 1 walks. Each is run with the weapon being drawn and being
      // put away, so every back-slung kit gets four sequences.
      foreach (float walk in new[] { 0f, 1f })
      foreach (bool drawn in new[] { false, true })
        foreach (var (_, state, inHand) in Reaching(kit, drawn, walk, 0.9f, null, 4))
        {
          // Only frames that are partway through a glide are checked. A frame with no glide value
          // is at the fist or the place and has no line to test.
          if (inHand.Glide is not { } glide) continue;
          var matrices = Rig.Matrices(state, kit.Equipment, true, inHand);
          // The two ends the straight line connects: the fist at 0 and the placement at 1, driven
          // through the same pose the per-frame build uses.
          var fist = Rig.Matrices(state, kit.Equipment, true,
              inHand with { Glide = null }).Weapon.Value;
          // The place is the same state with Stowed set, so the two ends differ only in where the
          // weapon sits.
          var place = Rig.Matrices(state with { Stowed = true }, kit.Equipment, true,
              inHand with { Glide = null }).Weapon.Value;
          var straight = SheathHold.Between(fist, place, kit.Frame.FilledCentre, glide);
          // This is the largest difference over all sixteen matrix entries, translation included.
          // An error of up to 0.01 passes, which the summary reports as a hundredth of a voxel.
          float offLine = 0f;
          for (int r = 0; r < 4; r++) for (int c = 0; c < 4; c++)
            offLine = MathF.Max(offLine, MathF.Abs(matrices.Weapon.Value[r, c] - straight[r, c]));
          if (offLine > 0.01f)
            return Fail($"{kit.Id} {(drawn ? "drawn" : "put away")}, walking {walk}, glide {glide:0.00}: the weapon "
              + $"is {offLine:0.000} off the straight glide - a bow or a musket is routed over the shoulder");

          // And the route itself is the straight glide, through the very production call.
          var trunk = CharacterRig.TrunkTransform(state, CharacterRig.PoseFor(state, true), Rig.HipHeight);
          var buttPoint = CharacterRig.ButtPointOf(kit.Frame);
          // The result is compared for exact equality, not within a tolerance. Route with the
          // ranged flag must give back Between's matrix to the bit.
          if (SheathHold.Route(fist, place, buttPoint, glide, SheathSlot.Back, trunk, kit.Frame, true)
              != straight)
            return Fail($"{kit.Id}: Route with the ranged flag is not Between to the bit");

          var look = LookAt(kit, matrices, body);
          frames++;
          if (look.InBody)
          {
            inBody++;
            if (look.DepthMetres > worstBody) (worstBody, deepest) = (look.DepthMetres,
              $"{kit.Id} {(drawn ? "drawn" : "put away")}, walking {walk}");
          }
          if (look.Lowest < lowest)
          {
            lowest = look.Lowest;
            closest = $"{kit.Id} {(drawn ? "drawn" : "put away")}, walking {walk}";
          }
        }
    }
    Console.WriteLine($"    {kits} back-slung bows and muskets, {frames} glide frames (240 a second), each the straight glide "
      + $"to a hundredth of a voxel; printed, not held (P10's glide, before P7): {inBody} with the spine in the torso or head "
      + $"box, at most {worstBody * 100f:0.0} cm deep ({deepest}); the lowest solid point "
      + $"{lowest:0.000} m ({closest})");
    // There must be at least ten back-slung ranged kits and at least one glide frame. This keeps
    // an empty library or a skipped loop from passing. Body depth and lowest point are only
    // printed.
    return kits >= 10 && frames > 0;
  }

  /// <summary>
  /// The hip glide and the no-slot glide must stay the straight glide on the weapon's middle at every
  /// step. Their ends must be the fist and the place. Three two-handers are checked, at five points each.
  /// </summary>
  private static bool TheHipGlideIsUnchanged()
  {
    var rest = Matrix4x4.CreateScale(0.9f) * Matrix4x4.CreateRotationZ(0.4f)
      * Matrix4x4.CreateTranslation(3f, 20f, -4f);
    var place = Matrix4x4.CreateScale(0.9f) * Matrix4x4.CreateRotationZ(-1.1f)
      * Matrix4x4.CreateRotationY(0.5f) * Matrix4x4.CreateTranslation(-2f, 12f, 5f);
    // HandCeilingMetres is used here only as an angle for the anchor's turn. Any anchor serves,
    // because the hip and no-slot glides must come out the same whichever anchor they are given.
    var anchor = Matrix4x4.CreateRotationY(HandCeilingMetres)
      * Matrix4x4.CreateTranslation(0f, 10f, 0f);   // not the true back rest anchor: the hip glide doesn't read it
    int checks = 0;
    foreach (var kit in TwoHanders().Take(3))
      foreach (var sheath in new[] { SheathSlot.Hip, SheathSlot.None })
      {
        // The butt point of this kit's own frame, not the reference weapon's.
        var butt = CharacterRig.ButtPointOf(kit.Frame);
        foreach (float t in new[] { 0.1f, 0.25f, 0.5f, 0.75f, 0.9f })
        {
          // Passing drawn false and any anchor must not matter for these slots. The result must be
          // the plain Between on the weapon's filled centre.
          if (SheathHold.Route(rest, place, butt, t, sheath, anchor, kit.Frame, false)
              != SheathHold.Between(rest, place, kit.Frame.FilledCentre, t))
            return Fail($"{kit.Id} in the {sheath} slot, {t:0.00} of the way: the glide is not the "
              + "straight glide on the weapon's middle");
          checks++;
        }
        // The ends are checked separately. At 0 the result must be the rest matrix and at 1 the
        // place matrix, both exactly.
        if (SheathHold.Route(rest, place, butt, 0f, sheath, anchor, kit.Frame, false) != rest
            || SheathHold.Route(rest, place, butt, 1f, sheath, anchor, kit.Frame, false) != place)
          return Fail($"{kit.Id} in the {sheath} slot: the glide's ends are not the fist and the place");
      }
    Console.WriteLine($"    {checks} glides (three weapons, the hip and no slot, five points each) are the "
      + "straight glide on the weapon's middle, to the bit");
    // Three kits, two slots and five points give 30 checks. If there are fewer than three
    // two-handers, the count falls short and the check fails.
    return checks == 30;
  }

  /// <summary>
  /// The walk a two-hander must make with its weapon still. Through one stride the holding arm and the
  /// weapon do not move, while the free arm swings. The carry the blows start from (RestPose) must agree
  /// with the drawn carry's arm.
  /// </summary>
  private static bool TheCarryIsHeldStill()
  {
    float worstArm = 0f, worstWeapon = 0f, worstRest = 0f, swingFloor = 0f;
    string at = "";
    int checked_ = 0;
    const int stepsPerStride = 24;
    foreach (var kit in TwoHanders())
    {
      // Frame 0 is the reference every later step is measured against. Its walk phase is set to 0
      // so the stride starts from the same point for every kit.
      var start = StateOf(kit, default, 1f, false, 0f, 0f, 0f, false, null);
      start.WalkPhase = 0f;
      var matrices0 = Draw(kit, start);
      for (int s = 1; s < stepsPerStride; s++)
      {
        var walking = StateOf(kit, default, 1f, false, 0f, 0f, 0f, false, null);
        // There are 24 steps over one turn of 2π, so each step moves the phase by about 0.262 rad.
        // Step 0 is the reference, so the loop starts at 1.
        walking.WalkPhase = s * (MathF.PI * 2f) / stepsPerStride;
        var matrices = Draw(kit, walking);
        float holdArm = MathF.Abs(matrices.Pose.ArmRight - matrices0.Pose.ArmRight);
        float holdWeapon = RotationApart(matrices.Weapon.Value, matrices0.Weapon.Value);
        // The free arm swings through the stride.
        float free = MathF.Abs(matrices.Pose.ArmLeft - matrices0.Pose.ArmLeft);
        // RestPose's arm against the drawn carry's, on the same walk.
        float off = MathF.Abs(CharacterRig.RestPose(walking, true).A - matrices.Pose.ArmRight);
        swingFloor = MathF.Max(swingFloor, free);
        worstRest = MathF.Max(worstRest, off);
        // The label marks the step where either worst value last grew. It can point at the arm or
        // the weapon, whichever moved.
        if (holdArm > worstArm || holdWeapon > worstWeapon)
          at = $"{kit.Id} at stride phase {s}/{stepsPerStride}";
        worstArm = MathF.Max(worstArm, holdArm);
        worstWeapon = MathF.Max(worstWeapon, holdWeapon);
      }
      checked_++;
    }
    // This guard fails if the free arm barely moves, which would mean the walk never really
    // walked. Without it, a frozen pose would pass the stillness checks below for free.
    // HandCeilingMetres is used as the minimum swing in radians.
    if (swingFloor < HandCeilingMetres)
      return Fail($"FLOOR: the free arm swung {swingFloor:0.000} rad through the stride - "
        + "the walk was not walking");
    if (worstArm > 1e-5f)
      return Fail($"the holding arm swings {worstArm:0.0000} rad through the stride ({at}) - it holds the "
        + "weapon on the shoulder still");
    // The weapon is allowed 1e-4 rad, ten times the arm's 1e-5. Its rotation comes from a matrix,
    // which gathers more rounding error.
    if (worstWeapon > 1e-4f)
      return Fail($"the weapon on the shoulder turns {worstWeapon:0.0000} rad through the stride ({at}) - it "
        + "rides still");
    if (worstRest > 1e-5f)
      return Fail($"the carry the blows start from (RestPose) is {worstRest:0.0000} rad from the drawn carry's "
        + "arm on the walk");
    Console.WriteLine($"    {checked_} two-handers walked through a stride in {stepsPerStride} steps: the holding "
      + "arm and the weapon on the shoulder still (arm " + $"{worstArm:0.000000}, weapon {worstWeapon:0.000000} rad), the free arm "
      + $"swinging {swingFloor:0.00} rad, RestPose agreeing");
    return true;
  }
}
