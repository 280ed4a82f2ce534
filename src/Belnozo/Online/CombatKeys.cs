namespace Belnozo.Online;

/// <summary>The held state of the combat keys, carried over the network.</summary>
[Flags]
public enum CombatKeys : ushort
{
    None = 0,
    /// <summary>
    /// Each key owns one bit, so any set of held keys fits in one ushort. A new key must take an
    /// unused bit below 1 &lt;&lt; 16.
    /// </summary>
    AttackPress = 1 << 0,
    Dodge = 1 << 1,
    Reload = 1 << 2,
    SkillF = 1 << 3,
    SkillQ = 1 << 4,
    Sheathe = 1 << 5,
    Retrieve = 1 << 6,
    CycleSkill = 1 << 7,
}
