namespace Belnozo.Core;

/// <summary>One goal on a quest's list - what to do, and for how many where it is counted.</summary>
public sealed record QuestObjective(string Id, string Text, int Count = 0);
