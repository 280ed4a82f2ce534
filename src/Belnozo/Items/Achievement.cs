/*
 * One achievement: its id, book group, name, how-to line, icon and difficulty.
 */
using Belnozo.Rendering;

namespace Belnozo.Items;

public sealed record Achievement(string Id, AchievementGroup Group, string Name, string How, Icon Mark, int Difficulty);
