using Belnozo.Items;
using Belnozo.Entities;
using Belnozo.World;

namespace Belnozo.Items
{
    public sealed class MobCellData
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int S { get; set; }
        public MobMaterial Material { get; set; }
    }

    public sealed class MobJointData
    {
        public MobJointKind Kind { get; set; }
        public int X { get; set; }
        public int Y { get; set; }
        public int S { get; set; }

        // (X2, Y2) is the corner opposite the placed one
        public int X2 { get; set; }
        public int Y2 { get; set; }
    }

    // A joint as an operation, not a file row: what a limb test actually wants to ask.
    public readonly record struct MobJoint(
        MobJointKind Kind, int X, int Y, int S, int X2, int Y2)
    {
        public int MinX => Math.Min(X, X2);
        public int MaxX => Math.Max(X, X2);
        public int MinY => Math.Min(Y, Y2);
        public int MaxY => Math.Max(Y, Y2);

        public bool Covers(int x, int y) =>
            x >= MinX && x <= MaxX && y >= MinY && y <= MaxY;

        /// <summary>
        /// Yields rows from MinY upward, and left to right within each row.
        /// </summary>
        public IEnumerable<(int X, int Y)> Cells()
        {
            for (int y = MinY; y <= MaxY; y++)
                for (int x = MinX; x <= MaxX; x++)
                    yield return (x, y);
        }
    }

    public sealed class MobMarkData
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int S { get; set; }
    }

    public sealed class MobBlueprint
    {
        public string Id { get; set; } = "";

        public string Name { get; set; } = "Creature";

        // Public spawn name used for vendor spawn and nameplate lookup.  NpcType and Name remain
        // editor selection/naming data.
        public string PersonName { get; set; } = "";

        // The civilian model to show.
        public string NpcType { get; set; } = "";

        // Kept because it is what files and older code say; Nature falls back to it
        // when no Temper is set.
        public bool Aggressive { get; set; } = true;

        // How it carries itself. Nullable so it is known whether it was set; setting
        // Nature also sets Aggressive, which keeps the two saying the same thing.
        public MobTemper? Temper { get; set; }

        [System.Text.Json.Serialization.JsonIgnore]
        public MobTemper Nature
        {
            // An explicit Temper always wins; Aggressive is only consulted when Temper is null.
            get => Temper ?? (Aggressive ? MobTemper.Aggressive : MobTemper.Peaceful);
            // Aggressive is true only for MobTemper.Aggressive, so every other temper saves as not
            // aggressive.
            set { Temper = value; Aggressive = value == MobTemper.Aggressive; }
        }

        // What gets dropped when it dies.
        public List<LootEntry> Loot { get; set; } = new();

        // Present for world bosses; normal mobs leave it null.
        public WorldBossCard WorldBoss { get; set; }

        /// <summary>
        /// A blueprint counts as a boss exactly when a WorldBossCard is present.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public bool IsWorldBoss => WorldBoss != null;

        // How the limbs step. Defaults to the two-feet walk; "AllFours" opts back into
        // the older quadruped lateral-pair gait without changing normal bipeds.
        public const string AllFoursGait = "AllFours";

        public bool BigLeaps { get; set; }

        /// <summary>
        /// A null Gait is left out of the file and means the default two-feet walk.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore(
            Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public string Gait { get; set; }

        /// <summary>
        /// Matching ignores case, so "allfours" also selects the quadruped gait.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public bool WalksOnAllFours =>
            string.Equals(Gait, AllFoursGait, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Null for ordinary mobs, and then left out of the file.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore(
            Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public SerpentPlan Serpent { get; set; }

        public Gender Gender { get; set; }

        public bool Hostile { get; set; }

        /// <summary>
        /// A type that is empty or only spaces leaves Source as it was.
        /// </summary>
        public void AssignType(string type)
        {
            NpcType = type;
            // A civilian's model comes from its type alone, so the provenance label is cleared.
            if (type.Trim().Length > 0) Source = "";
        }

        // Monster, vendor/trader role, or other provenance label.
        public string Source { get; set; } = "";

        // The canvas version this blueprint was built on.
        public const int CurrentCanvasVersion = 4;
        public int CanvasVersion { get; set; }

        /// <summary>
        /// One backing field sits behind both Detail and DetailOnFile, and either may write any raw
        /// value into it.
        /// </summary>
        private int _detail;

        [System.Text.Json.Serialization.JsonIgnore]
        public int Detail
        {
            // Any raw value below 2, including 0 and negatives, reads as 1, and anything 2 or more
            // reads as 2.
            get => _detail >= 2 ? Math.Min(_detail, 2) : 1; set => _detail = value;
        }

        // On file the detail is 0 or 2, and left out when 0
        [System.Text.Json.Serialization.JsonPropertyName("Detail")]
        [System.Text.Json.Serialization.JsonIgnore(
            Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault)]
        public int DetailOnFile
        {
            // Any raw value below 2 saves as 0, which the WhenWritingDefault condition then drops
            // from the file; 2 or more saves as 2.
            get => _detail >= 2 ? Math.Min(_detail, 2) : 0; set => _detail = value;
        }

        /// <summary>
        /// The lists, dictionary, card and serpent plan stay shared with the original, so a change
        /// to the copy's Cells or Loot also shows in the original.
        /// </summary>
        internal MobBlueprint ShallowCopy() => (MobBlueprint)MemberwiseClone();

        public bool IsNpc { get; set; }

        /// <summary>
        /// A null value is left out of the file.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore(
            Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public string CellsPacked { get; set; }

        public List<MobCellData> Cells { get; set; } = new();

        public List<MobMarkData> Feet { get; set; } = new();

        public List<MobMarkData> Hands { get; set; } = new();

        // Made with the Joint tool, or left empty to have an arm or a leg attach itself
        // where it sits.
        public List<MobJointData> Joints { get; set; } = new();

        public List<MobMarkData> WeakPoints { get; set; } = new();

        public float HealthPoints { get; set; } = 30;
        public float DamagePoints { get; set; } = 6;

        public float HeightMetres { get; set; } = 1.2f;
        public float WalkSpeedMetres { get; set; } = 1.6f;
        public float ChaseSpeedMetres { get; set; } = 3.2f;
        public float AttackRangeMetres { get; set; } = 2.0f;
        public float AttackInterval { get; set; } = 1.3f;
        public float AggroRangeMetres { get; set; } = 16f;
        public int ExperienceReward { get; set; } = 12;
        public float DropChance { get; set; } = 0.2f;

        public List<MobSpecialAttack> SpecialAttacks { get; set; } = new();

        public string Voice { get; set; } = "";

        /// <summary>
        /// Keyed by string rather than by MobSpecialAttack, so the key format has to match whatever
        /// reads it.
        /// </summary>
        public Dictionary<string, AbilityTuning> AbilityTuning { get; set; } = new();

        // What a humanoid is equipped with.
        public string WeaponItemId { get; set; } = "";

        public List<string> ArmourItemIds { get; set; } = new();

        public string OffHandItemId { get; set; } = "";

        public string HairStyle { get; set; } = "";

        public string HairColour { get; set; } = "";

        public string RangedWeapon { get; set; } = "";

        public float RangedRangeMetres { get; set; } = 18f;

        public float RangedInterval { get; set; } = 2.4f;

        public string ArmourItemId { get; set; } = "";
    }
}
