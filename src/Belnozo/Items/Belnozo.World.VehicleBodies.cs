using Belnozo.Rendering;
using Belnozo.World;
// BELNOZO · VEHICLE BODIES
//
// Blueprint data for machines, and the folder of JSON files they are kept in.
using System.Text.Json;
using System.Text.Json.Serialization;

#nullable enable

namespace Belnozo.Items
{
	/// One block of a powered body, matching a blueprint cell.
	public sealed class VehicleCellData
	{
		public int X { get; set; }
		public int Y { get; set; }
		public int Z { get; set; }
		/// <summary>
		/// A cell given no block in the file reads as Dark.
		/// </summary>
		public BlockType Block { get; set; } = BlockType.Dark;
	}

	/// One wheel of a body.
	public sealed class VehicleWheelData
	{
		public WheelStyle Style { get; set; }
		// The wheel centre in the body's own frame, so a car's wheels
		// arrive with the car.
		public int X { get; set; }
		public int Y { get; set; }
		public int Z { get; set; }
		public int Radius { get; set; } = 3;
		public int Width { get; set; } = 2;
	}

	/// The propeller of a body.
	public sealed class VehiclePropellerData
	{
		public PropellerStyle Style { get; set; }
		public int X { get; set; }
		public int Y { get; set; }
		public int Z { get; set; }
		public int Radius { get; set; } = 6;
	}

	/// The sail of a body: mast, boom and cloth.
	public sealed class VehicleSailData
	{
		public SailStyle Style { get; set; }
		public int X { get; set; }
		public int Y { get; set; }
		public int Z { get; set; }
		public int MastHeight { get; set; } = 46;
		public int BoomHeight { get; set; } = 12;
		public int Boom { get; set; } = 38;
		public BlockType Cloth { get; set; } = BlockType.LinenCream;
	}

	/// A lantern hung from a body on a chain.
	public sealed class VehicleLanternData
	{
		public int X { get; set; }
		public int Y { get; set; }
		public int Z { get; set; }
		public int Chain { get; set; } = 2;
	}

	/// A whole machine as it is stored on disk.
	public sealed class VehicleBlueprint
	{
		public const int MaxLanterns = 4;
		public const float BurnerReach = 0.9f;

		public VehicleKind Kind { get; set; }
		public VehiclePropellerData? Propeller { get; set; }
		public VehicleSailData? Sail { get; set; }
		public int SeatX { get; set; }
		public int SeatY { get; set; }
		public int SeatZ { get; set; }
		public int VentX { get; set; }
		public int VentY { get; set; }
		public int VentZ { get; set; }
		public bool Burner { get; set; }
		public int TipLeftX { get; set; }
		public int TipLeftY { get; set; }
		public int TipLeftZ { get; set; }
		public int TipRightX { get; set; }
		public int TipRightY { get; set; }
		public int TipRightZ { get; set; }
		public int TipLowLeftX { get; set; }
		public int TipLowLeftY { get; set; }
		public int TipLowLeftZ { get; set; }
		public int TipLowRightX { get; set; }
		public int TipLowRightY { get; set; }
		public int TipLowRightZ { get; set; }
		public int EngineX { get; set; }
		public int EngineY { get; set; }
		public int EngineZ { get; set; }
		public bool Flies { get; set; }
		public float ClimbMetres { get; set; }
		public string Id { get; set; } = "";
		public string Name { get; set; } = "Machine";
		public List<VehicleCellData> Cells { get; set; } = new List<VehicleCellData>();
		public List<VehicleWheelData> Wheels { get; set; } = new List<VehicleWheelData>();
		public List<VehicleLanternData> Lanterns { get; set; } = new List<VehicleLanternData>();
		public int SpanX { get; set; } = 32;
		public int SpanY { get; set; } = 24;
		public int SpanZ { get; set; } = 16;
		public float SpeedMultiplier { get; set; } = 2.4f;
		public string LoopSound { get; set; } = "car_idle";
		public string StartSound { get; set; } = "car_start";
		public string StopSound { get; set; } = "car_stop";
	}

	/// The folder of blueprints, one JSON file per machine.
	public sealed class VehicleDatabase
	{
		private string _directory;
		private readonly List<VehicleBlueprint> _all;

		public VehicleDatabase(string directory)
		{
			_directory = directory;
			_all = new List<VehicleBlueprint>();
		}

		public IReadOnlyList<VehicleBlueprint> All => _all;

		// Reads every blueprint in name order; a file that fails to load is
		// reported and skipped. A blueprint without an id takes its file name.
		public void Load()
		{
			_all.Clear();
			if (Directory.Exists(_directory))
			{
				// Files are read in ordinal name order, so when two files share a kind, ForKind
				// returns the earlier one.
				foreach (var file in Directory.EnumerateFiles(_directory, "*.json").OrderBy(f => f, StringComparer.Ordinal))
				{
					try
					{
						var machine = JsonSerializer.Deserialize<VehicleBlueprint>(File.ReadAllText(file), JsonOptions);
						if (machine == null) continue;
						// A file with no id is named after its file, so "car.json" gives the id
						// "car". The file is not rewritten with that id.
						if (machine.Id.Length == 0) machine.Id = Path.GetFileNameWithoutExtension(file);
						_all.Add(machine);
					}
					catch (Exception e)
					{
						Console.WriteLine("Vehicle '" + Path.GetFileName(file) + "' failed to load: " + e.Message);
					}
				}
			}
			// Seeding runs after loading, so it only adds kinds and the warbird that no file
			// supplied. It also runs when the folder is missing, and it writes the defaults to
			// disk.
			Seed();
		}

		public VehicleBlueprint? Find(string id) =>
			_all.FirstOrDefault(v => string.Equals(v.Id, id, StringComparison.OrdinalIgnoreCase));

		public VehicleBlueprint? ForKind(VehicleKind kind) =>
			_all.FirstOrDefault(v => v.Kind == kind);

		public void Save(VehicleBlueprint machine)
		{
			var fileName = FileNameOf(machine.Id);
			// An id unusable as a file name is not saved at all, and the in-memory list is left
			// unchanged too.
			if (fileName == null) return;
			// Replacement matches ids ignoring case, but sorting is ordinal, so "Car" sorts before
			// "boat".
			_all.RemoveAll(v => string.Equals(v.Id, machine.Id, StringComparison.OrdinalIgnoreCase));
			_all.Add(machine);
			_all.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));
			Directory.CreateDirectory(_directory);
			// The file name uses the trimmed id, but the blueprint keeps the id it was given, so "
			// car " saves as "car.json" while the list holds " car ".
			File.WriteAllText(Path.Combine(_directory, fileName), JsonSerializer.Serialize(machine, JsonOptions));
		}

		// An id that cannot be a plain file name in the folder is not saved.
		private static string? FileNameOf(string id)
		{
			// Trimming stops a padded id from making a file name that differs only by spaces.
			var name = id.Trim();
			if (name.Length == 0) return null;
			if (name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return null;
			// Bare dot names would point at the folder itself or its parent.
			if (name is "." or "..") return null;
			return name + ".json";
		}

		// Every kind of machine gets a default body, and the warbird is made
		// from the plane.
		private void Seed()
		{
			foreach (var kind in VehicleBodies.All)
			{
				// Every kind in VehicleBodies.All gets one default. A kind that is already
				// present, even under another id, is left alone.
				if (ForKind(kind) == null)
					Save(VehicleBodies.Factory(kind));
			}
			// The warbird needs a blueprint with the id "plane" to exist, which may come from a
			// file or from the seeding above. Without one, no warbird is made.
			if (Find("warbird") == null)
			{
				var plane = Find("plane");
				if (plane != null)
					Save(WorldBossSeeds.Gunship(Copy(plane)));
			}
		}

		public static string ToJson(VehicleBlueprint machine) =>
			JsonSerializer.Serialize(machine, JsonOptions);

		public static VehicleBlueprint? FromJson(string json) =>
			JsonSerializer.Deserialize<VehicleBlueprint>(json, JsonOptions);

		/// <summary>
		/// The copy is made by round-tripping through JSON, so it shares no lists or part objects
		/// with the source. Only properties the serializer writes survive the copy.
		/// </summary>
		public static VehicleBlueprint Copy(VehicleBlueprint machine) =>
			JsonSerializer.Deserialize<VehicleBlueprint>(JsonSerializer.Serialize(machine, JsonOptions), JsonOptions)!;

		private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
		{
			PropertyNameCaseInsensitive = true,
			PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
			WriteIndented = true,
			DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
			Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true) },
		};

		/// <summary>
		/// By default nothing resolves, and every lookup returns null until a resolver is assigned.
		/// </summary>
		public static Func<string, VehicleBlueprint?> Resolve { get; set; } = _ => null;
	}
}
