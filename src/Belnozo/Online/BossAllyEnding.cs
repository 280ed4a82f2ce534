namespace Belnozo.Online;

/// <summary>A callable ally's end-of-fight report.</summary>
public enum BossAllyEnding : byte { Won = 1, CaptainGone = 2, Left = 3, Ended = 4 }
