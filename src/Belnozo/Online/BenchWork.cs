namespace Belnozo.Online;

/// <summary>Which bench is being used. Bytes on the wire.</summary>
public enum BenchWork : byte { Weapon = 1, Armour = 2, Asset = 3, Machine = 4, Salvage = 5, Lesson = 6 }
