using System.Text.Json;
using System.Text.Json.Serialization;
using Belnozo.Entities;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Items;

/// <summary>
/// The creature designs: one <c>id.json</c> a design in a folder. The shipped designs - a body for each
/// plain species, lifted from its model, a person for each villager trade and the world bosses - are
/// written into the folder once, by the first load that finds them missing, and a file of the same id
/// wins. A bad file is told of and skipped.
/// </summary>
public sealed class MobDatabase
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>The villager trades a person is shipped for.</summary>
    private static readonly string[] ShippedTrades = ["mayor", "carpenter", "blacksmith", "merchant", "armorer", "drafter"];

    private readonly string _folder;
    private readonly Dictionary<string, MobBlueprint> _byId = new(StringComparer.Ordinal);

    public MobDatabase(string folder)
    {
        _folder = folder;
    }

    /// <summary>Every design, by id.</summary>
    public IReadOnlyList<MobBlueprint> All => _byId.Values.OrderBy(b => b.Id, StringComparer.Ordinal).ToList();

    public MobBlueprint? Find(string id) => id is { Length: > 0 } && _byId.TryGetValue(id, out var print) ? print : null;

    /// <summary>The design a plain species spawns from.</summary>
    public MobBlueprint? ForSpecies(MobSpecies species) => Find(species.ToString().ToLowerInvariant());

    /// <summary>The person who fills a villager trade: a design of the player's own for it first, else the one named for the trade.</summary>
    public MobBlueprint? ForVillager(string trade)
    {
        MobBlueprint? shipped = null;
        foreach (var print in All)
        {
            if (!print.IsNpc) continue;
            // A trade's own design serves that trade alone, whatever type it was given since.
            if (string.Equals(print.Id, trade, StringComparison.OrdinalIgnoreCase)) { shipped ??= print; continue; }
            if (ShippedTrades.Contains(print.Id, StringComparer.OrdinalIgnoreCase)
                || !string.Equals(TradeOfSource(print), trade, StringComparison.OrdinalIgnoreCase)) continue;
            return print;
        }
        return shipped;
    }

    /// <summary>Reads the folder, then seeds it with each shipped design it lacks and the world bosses.</summary>
    public void Load()
    {
        _byId.Clear();
        Directory.CreateDirectory(_folder);
        foreach (var file in Directory.GetFiles(_folder, "*.json").OrderBy(f => f, StringComparer.Ordinal))
        {
            try
            {
                var print = JsonSerializer.Deserialize<MobBlueprint>(File.ReadAllText(file), Json);
                if (print == null) continue;
                if (print.Id.Length == 0) print.Id = Path.GetFileNameWithoutExtension(file);
                MobCellPacking.Materialize(print);
                Migrate(print);
                // The old gear line every creature once carried is taken off; a line held to a
                // rarity, or any other line, is the Gamemaker's own and stays.
                print.Loot?.RemoveAll(e => e.Rarity is null && e.Chance == 4f && e.CountMin == 1 && e.CountMax == 1
                    && LootTable.Wildcard(e.ItemId) is { Length: 0 });
                _byId[print.Id] = print;
            }
            catch (Exception ex) when (ex is JsonException or FormatException or IOException or NotSupportedException)
            {
                Console.WriteLine($"Mob design '{Path.GetFileName(file)}' failed to load: {ex.Message}");
            }
        }
        // A shipped design is written once, when the folder has no file of its id.
        foreach (var print in Shipped())
            if (!_byId.ContainsKey(print.Id)) Save(print);
        // The world bosses are seeded add-only: a design that holds a seed's id or carries its
        // source tag keeps its place.
        WorldBossSeeds.SeedInto(this);
    }

    /// <summary>Writes a design to its file and keeps it. A fine canvas's file holds its cells packed.</summary>
    public void Save(MobBlueprint print)
    {
        Directory.CreateDirectory(_folder);
        print.CanvasVersion = Math.Max(print.CanvasVersion, MobBlueprint.CurrentCanvasVersion);
        File.WriteAllText(Path.Combine(_folder, print.Id + ".json"), Serialize(print));
        _byId[print.Id] = print;
    }

    public void Delete(string id)
    {
        string path = Path.Combine(_folder, id + ".json");
        if (File.Exists(path)) File.Delete(path);
        _byId.Remove(id);
    }

    /// <summary>An id made from a name that no design has yet.</summary>
    public string FreeId(string name)
    {
        var stem = new string(name.Trim().ToLowerInvariant().Select(ch => char.IsLetterOrDigit(ch) ? ch : '_').ToArray()).Trim('_');
        if (stem.Length == 0) stem = "creature";
        string id = stem;
        for (int n = 2; _byId.ContainsKey(id) || File.Exists(Path.Combine(_folder, id + ".json")); n++) id = stem + "_" + n;
        return id;
    }

    /// <summary>The text of a design's file.</summary>
    public static string Serialize(MobBlueprint print) => JsonSerializer.Serialize(MobCellPacking.ForFile(print), Json);

    // ── The canvas's history ────────────────────────────────────────────

    /// <summary>
    /// Brings a design drawn on an older canvas up to today's: a plain design of the first canvas is
    /// re-centred, a person's feet are turned to face forward, and the stamp is moved on. A fine
    /// canvas is only stamped; a stamp from a later build is left as it is. Whether anything changed.
    /// </summary>
    public static bool Migrate(MobBlueprint print)
    {
        if (print.CanvasVersion >= MobBlueprint.CurrentCanvasVersion) return false;
        if (print.Detail < 2)
        {
            if (print.CanvasVersion < 1) Shift(print, 16, 11);
            if (print.IsNpc && print.CanvasVersion < MobBlueprint.CurrentCanvasVersion) TurnFeetForward(print);
        }
        print.CanvasVersion = MobBlueprint.CurrentCanvasVersion;
        return true;
    }

    private static void Shift(MobBlueprint print, int dx, int ds)
    {
        foreach (var c in print.Cells) { c.X += dx; c.S += ds; }
        foreach (var m in print.Feet.Concat(print.Hands).Concat(print.WeakPoints)) { m.X += dx; m.S += ds; }
        foreach (var j in print.Joints) { j.X += dx; j.X2 += dx; j.S += ds; }
    }

    /// <summary>
    /// A person's soles drawn the old way ran back from the heel; they are turned round about the
    /// body's middle slice so they reach forward, to the face's side. Whether any cell moved.
    /// </summary>
    public static bool TurnFeetForward(MobBlueprint print)
    {
        const int middle = 16;
        bool moved = false;
        foreach (var cell in print.Cells)
        {
            if (cell.Y > 1 || cell.S == middle) continue;
            cell.S = 2 * middle - cell.S;
            moved = true;
        }
        foreach (var foot in print.Feet)
            if (foot.Y <= 1) foot.S = 2 * middle - foot.S;
        return moved;
    }

    // ── People ──────────────────────────────────────────────────────────

    /// <summary>The trade a person serves: the type it was given, else the trade its source names.</summary>
    public static string TradeOfSource(MobBlueprint print)
    {
        if (print.NpcType.Trim().Length > 0) return print.NpcType.Trim();
        const string villager = "Villager/";
        return print.Source.StartsWith(villager, StringComparison.Ordinal) ? print.Source[villager.Length..] : "";
    }

    /// <summary>The role a person fills, for the roster; empty for one that fills none.</summary>
    public static string RoleOf(MobBlueprint print) => TradeOfSource(print);

    /// <summary>A person to paint over: the stock settler, on the canvas, standing on its soles.</summary>
    public static MobDesign NpcTemplate()
    {
        var design = FromAvatar(VillagerBodies.Settler());
        design.Name = "Person";
        return design;
    }

    private static MobDesign FromAvatar(VillagerBodies.Avatar avatar)
    {
        var design = new MobDesign { IsNpc = true };
        foreach (var (_, cells) in avatar.Parts)
            foreach (var (x, y, z, block) in cells)
                design.Lay(x + 32, y, z + 16, MobDesign.MaterialOf(block) ?? MobMaterial.Cloth);
        foreach (var ((x, y, s), _) in design.Cells.Where(c => c.Key.Y == 0).OrderBy(c => c.Key.X).ThenByDescending(c => c.Key.S))
            design.LayFoot(x, y, s);
        return design;
    }

    /// <summary>A person's cells where its avatar draws them, its hair in the colour it chose.</summary>
    public static IEnumerable<(int X, int Y, int Z, BlockType B)> AvatarCells(MobBlueprint print)
    {
        var chosen = Hairstyles.ChosenColour(print);
        var cells = print.Cells.Count == 0 && print.CellsPacked is { Length: > 0 } packed ? MobCellPacking.Unpack(packed) : print.Cells;
        return cells.Select(c => (c.X - 32, c.Y, c.S - 16, MobDesign.BlockOf(Hairstyles.Recoloured(c.Material, chosen))));
    }

    /// <summary>The cells the named armour pieces show on a person, on the canvas. An id no item has shows nothing.</summary>
    public static IEnumerable<(int, int, int, BlockType)> OutfitCells(IEnumerable<string> armourIds, ItemDatabase items)
    {
        // The leg pieces go down first, so where a body piece shares a block its own is drawn over
        // them, as on the worn rig.
        foreach (var item in armourIds.Select(id => items.Find(id)).OfType<ItemDefinition>()
                     .OrderBy(piece => WornArmour.RidesTheLegs(piece.Slot) ? 0 : 1))
        {
            var shell = item.ArmourForge ?? WornArmour.DefaultShellFor(item, item.Slot);
            if (shell == null) continue;
            // Only what lands on the canvas is the outfit's: a sole under the feet has no cell there.
            foreach (var cell in shell.Cells)
                if (MobDesign.InBounds(cell.X + 32, cell.Y, cell.Z + 16))
                    yield return (cell.X + 32, cell.Y, cell.Z + 16, ForgeMaterials.Get(cell.Material).Block);
        }
    }

    /// <summary>
    /// The weapon a design is handed: the one it names, else a stock piece for the way it shoots. A body
    /// with no hand to hold it gets nothing.
    /// </summary>
    public static ItemDefinition? WeaponFor(MobBlueprint print, ItemDatabase items)
    {
        if (!MobArms.CanHoldWeapon(print)) return null;
        if (print.WeaponItemId.Length > 0 && items.Find(print.WeaponItemId) is { } named) return named;
        return print.RangedWeapon.ToLowerInvariant() switch
        {
            "bow" => ItemDefinition.NewWeapon(Archetype.Bow),
            "musket" => ItemDefinition.NewWeapon(Archetype.Musket),
            "spear" => ItemDefinition.NewWeapon(Archetype.Spear),
            _ => null,
        };
    }

    /// <summary>Puts on a body what a design wears and holds.</summary>
    public static void Dress(Equipment equipment, MobBlueprint print, ItemDatabase items)
    {
        // What the last design put on comes off first, so a slot the new one leaves empty is bare;
        // a design puts on no mount, so the one ridden stays in its slot.
        foreach (var slot in equipment.Worn.Select(w => w.Slot).Where(s => s != EquipSlot.Mount).ToList()) equipment.Unequip(slot);
        var armour = print.ArmourItemIds.ToList();
        if (print.ArmourItemId.Length > 0 && !armour.Contains(print.ArmourItemId)) armour.Add(print.ArmourItemId);
        foreach (var id in armour)
            if (items.Find(id) is { } piece) equipment.Equip(piece);
        if (WeaponFor(print, items) is { } weapon) equipment.Equip(weapon);
    }

    // ── The shipped designs ─────────────────────────────────────────────

    /// <summary>A creature lifted off a model: the model's length runs along the slices, its width across the columns.</summary>
    public static MobDesign LiftDesign(Action<Chunk> paint)
    {
        var chunk = new Chunk(new ChunkPos(0, 0, 0));
        paint(chunk);
        var design = new MobDesign();
        for (int y = 0; y < Chunk.Size; y++)
            for (int z = 0; z < Chunk.Size; z++)
                for (int x = 0; x < Chunk.Size; x++)
                {
                    var block = chunk.Get(x, y, z);
                    if (block == BlockType.Air) continue;
                    // A block only a person's or a world boss's material draws (the sheep's fleece, the
                    // yeti's coat), or none, is the animal's hide.
                    design.Lay(z + 16, y, x, MobDesign.MaterialOf(block) is { } drawn && Array.IndexOf(Animal, drawn) >= 0 ? drawn : MobMaterial.Hide);
                }
        // The feet go on the lowest row the model paints, which need not be the chunk's floor.
        int lowest = design.Cells.Count == 0 ? 0 : design.Cells.Min(c => c.Key.Y);
        foreach (var ((x, y, s), _) in design.Cells.Where(c => c.Key.Y == lowest).OrderBy(c => c.Key.S).ThenBy(c => c.Key.X))
            design.LayFoot(x, y, s);
        return design;
    }

    /// <summary>
    /// A four-footed body's legs hinged where they meet it, so its walk swings them: the rows from
    /// the ground up that hold four pieces apart are the legs, and the first row that does not is
    /// the body they hang from. The walk swings legs of even order against those of odd order, in
    /// the order their joints sort (first column, then slice): the hind right's joint takes only its
    /// outer column, so it sorts after the fore right and the diagonal pairs step together.
    /// </summary>
    private static void JointFourFeet(MobDesign design)
    {
        int top = 0;
        while (LegsOnRow(design, top) is { Count: 4 }) top++;
        if (top == 0) return;
        var legs = LegsOnRow(design, top - 1)!;
        double middle = legs.Average(leg => leg.Average(c => c.S));
        foreach (var leg in legs)
        {
            int left = leg.Min(c => c.X), right = leg.Max(c => c.X), slice = (int)MathF.Round((float)leg.Average(c => c.S));
            bool hindRight = left >= design.CanvasWidth / 2 && leg.Average(c => c.S) < middle;
            design.MarkJoint(MobJointKind.Leg, hindRight ? right : left, top, slice, right, top);
        }
    }

    // The pieces a row of cells falls into, each a set joined side to side or front to back.
    private static List<List<(int X, int S)>>? LegsOnRow(MobDesign design, int y)
    {
        var left = design.Cells.Keys.Where(c => c.Y == y).Select(c => (c.X, c.S)).ToHashSet();
        if (left.Count == 0) return null;
        var pieces = new List<List<(int X, int S)>>();
        while (left.Count > 0)
        {
            var piece = new List<(int X, int S)>();
            var queue = new Queue<(int X, int S)>([left.First()]);
            left.Remove(queue.Peek());
            while (queue.TryDequeue(out var at))
            {
                piece.Add(at);
                foreach (var next in new[] { (at.X + 1, at.S), (at.X - 1, at.S), (at.X, at.S + 1), (at.X, at.S - 1) })
                    if (left.Remove(next)) queue.Enqueue(next);
            }
            pieces.Add(piece);
        }
        return pieces;
    }

    /// <summary>The materials a creature lifted off a model is painted in.</summary>
    private static readonly MobMaterial[] Animal =
    [
        MobMaterial.Fur, MobMaterial.FurDark, MobMaterial.Hide, MobMaterial.Leather, MobMaterial.Flesh, MobMaterial.Bone,
        MobMaterial.Chitin, MobMaterial.SlimeBody, MobMaterial.Eye, MobMaterial.EyeDark, MobMaterial.Claw, MobMaterial.Horn,
        MobMaterial.Tooth, MobMaterial.Frost,
    ];

    private static IEnumerable<MobBlueprint> Shipped()
    {
        (MobKind Kind, Action<Chunk> Model)[] species =
        [
            (MobKind.Slime, ModelLibrary.Slime), (MobKind.Wolf, ModelLibrary.Wolf), (MobKind.Skeleton, ModelLibrary.Skeleton),
            (MobKind.Brute, ModelLibrary.Brute), (MobKind.Sheep, ModelLibrary.Sheep), (MobKind.Boar, ModelLibrary.Boar),
            (MobKind.Stag, ModelLibrary.Stag), (MobKind.Scorpion, ModelLibrary.Scorpion), (MobKind.Vulture, ModelLibrary.Vulture),
            (MobKind.Yeti, ModelLibrary.Yeti),
        ];
        foreach (var (kind, model) in species)
        {
            var design = LiftDesign(model);
            design.Name = kind.Name;
            JointFourFeet(design);
            yield return design.ToBlueprint(kind.Species.ToString().ToLowerInvariant(), new MobBlueprint
            {
                Nature = kind.Temper,
                HealthPoints = kind.BaseHealth,
                DamagePoints = kind.BaseDamage,
                HeightMetres = kind.HeightMetres,
                WalkSpeedMetres = kind.WalkSpeedMetres,
                ChaseSpeedMetres = kind.ChaseSpeedMetres,
                AttackRangeMetres = kind.AttackRangeMetres,
                AttackInterval = kind.AttackInterval,
                AggroRangeMetres = kind.AggroRangeMetres,
                ExperienceReward = kind.ExperienceReward,
                DropChance = kind.DropChance,
                Loot = kind.Loot.ToList(),
                Source = $"{kind.Species}/{kind.Species.ToString().ToLowerInvariant()}",
            });
        }
        foreach (var trade in ShippedTrades)
        {
            var design = FromAvatar(VillagerBodies.For(trade));
            design.Name = char.ToUpperInvariant(trade[0]) + trade[1..];
            yield return design.ToBlueprint(trade, new MobBlueprint
            {
                IsNpc = true,
                NpcType = trade,
                Source = "Villager/" + trade,
                Nature = MobTemper.Peaceful,
                HeightMetres = MobKind.PersonHeightMetres,
                ArmourItemIds = ArmourForgeDesign.VillagerOutfit(trade).ToList(),
                Loot = new List<LootEntry>(),
            });
        }
    }
}
