namespace Belnozo.Items;

/// <summary>
/// Where a designed creature holds a weapon: the hand cell on its canvas, and the arm that carries
/// it (its order among the arms and its joint's pivot).
/// </summary>
public readonly record struct MobGrip(int ArmOrder, int HandX, int HandY, int HandS, int ArmPivotX, int ArmPivotY);
