/*
 * DrainageStats gathers counts, per-phase timings and a few derived ratios, while Drainage is an
 * immutable bundle of per-node arrays and packed course, inlet and sill records. Course points,
 * inlet nodes and sills are each kept in one shared array, and each record names its slice by a
 * start index and a count. The accessor methods turn those slices into spans without copying.
 * RetainedBytes estimates the memory the arrays hold.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;

namespace Belnozo.World.Rivers;

/// <summary>
/// Mutable bag of plain fields with no checks of its own; every value is whatever the code filling
/// it wrote.
/// </summary>
public sealed class DrainageStats
{
	/// <summary>
	/// Each double field whose name ends in Ms holds the time of one phase, and TotalMs is a
	/// separate field, not a sum computed here.
	/// </summary>
	public double SampleMs;
	public double SeaMs;
	public double FloodMs;
	public double ReceiverMs;
	public double FlatMs;
	public double SpillMs;
	public double OrderMs;
	public double AccumulateMs;
	public double CoastMs;
	public double DepressionMs;
	public double CourseMs;
	public double TotalMs;

	public int Nodes;
	public int WallNodes;
	public int SeaNodes;
	public int OceanNodes;
	public int LandNodes;
	public int UnreachableNodes;

	public int SeaBodies;
	public int Oceans;
	public int Lagoons;
	public int Ponds;
	public int InlandBodies;
	public int InlandNodes;
	public int InlandBodiesWithNoSpillway;
	public int CrossedBasinsBelowSeaLevel;
	public int LakesBelowSeaLevel;
	public int BreachesBelowSeaLevel;
	public int BreachesBelowTheRockCeiling;
	public int LakesBelowTheRockCeiling;
	/// <summary>
	/// Starts at int.MaxValue so any recorded floor is lower; a value still at int.MaxValue should
	/// be read as no floor recorded, not as a real height.
	/// </summary>
	public int LowestLakeFloor = int.MaxValue;
	public int LowestBreachFloor = int.MaxValue;

	public int FlatNodes;
	public int FlatLabels;
	public int SinkNodes;

	public int VisibleNodes;
	public int VisibleAfterPrune;
	public int PrunedStubs;
	public int PrunedStubNodes;
	public int PrunePasses;
	public bool PrunesConverged;
	/// <summary>
	/// Holds one entry per prune pass, giving the nodes the stub rule and the sea-fed prune took in that pass.
	/// </summary>
	public readonly List<(int Stub, int SeaFed)> PrunePassTook = new();

	public int SeaFedChains;
	public int SeaFedNodes;
	public int LakeFedChains;
	public int LakeFedNodes;
	public int SeaBodiesWithSeveralWaysOut;
	public int LakesWithSeveralWaysOut;
	public int BasinsWithSeveralWaysOut;
	public int BasinsWithSeveralRiversOut;
	public int LakesWithSeveralRiversOut;
	public int UnchosenSillsCarryingARiver;

	public int LakesWithAChosenWayOut;
	public int LakesWhoseChosenWayOutCarriesARiver;
	public int BasinsWithSills;
	public int BasinsWhoseFirstSillIsTheirSpillway;
	public int BasinsWithAPourNode;
	public int BasinsPouringOverTheirSpillway;

	public int Heads;
	public int HeadsOnHighGround;
	public int HeadsInDesert;
	public int MedianHeadHeight;
	public int MinHeadHeight;
	public int MedianTrunkHeadHeight;
	public int HeadsOnALongCourse;
	public int MinHeadHeightOnALongCourse;
	public int MedianHeadHeightOnALongCourse;
	public int HeadsBelowSeaPlusFour;
	public int HeadsBelowSeaPlusFourOnALongCourse;
	public int HeadsBelowSeaPlusFourOnOpenGround;
	public int HeadsBelowSeaPlusFourInlandOnOpenGround;
	public int HeadsBelowSeaPlusFourTheFloorLeavesLow;
	public int HeadsBelowSeaPlusFourInABasin;
	public int HeadsBelowSeaPlusFourInABreach;
	public int LandNodesBelowSeaPlusFour;
	public int HeadsUnderALakeSurface;
	public int HeadsWhereWaterHadAlreadyArrived;
	public int SeaToSeaTrunks;
	public int HeadsThatReachTheSea;
	public int HeadsThatReachTheSeaOnHighGround;
	public int MedianHeadHeightReachingTheSea;

	public int Depressions;
	public int DepressionsCrossed;
	public int Lakes;
	public int Breaches;
	public int LakesCapped;
	public long LakeAreaVoxels;

	public int Courses;
	public int Trunks;
	public int Tributaries;
	public int RootsOcean;
	public int RootsLagoon;
	public int RootsLake;
	public int RootsPond;
	public int RootsOnBorder;
	public int MouthsMerged;
	public int TrunksShorterThanAStub;
	public int TrunksOfOnePoint;
	public int RootsLagoonWithInlet;
	public int RootsLagoonRootless;
	public int SpareRootsTheInlandFloorWillFill;
	public int InletsBuilt;
	public int InletsTooLong;
	public int InletsNoOceanFound;
	public int LagoonsFed;
	public float InletMedianVoxels;
	public float InletLongestVoxels;
	public float InletWanderMedian;
	public float InletWanderP90;
	public double StraitVoxels;
	public int StraitNodesAboveSeaPlane;
	public int DeepestStraitCutVoxels;
	public int DrownedDryNodes;
	public int TrunksReachingSaltWater;
	public int TrunksEndingAtAPondDownTheLakeChain;
	public int TrunksAtALakeWithNoOutlet;
	public int TrunksInALakeCycle;
	public int TrunksReachingSaltWaterAsTheWorldStands;
	public int DeepestLakeChain;
	/// <summary>
	/// Two open-ended lists with no fixed pairing shown here; any pairing of their entries rests on
	/// the code that fills them.
	/// </summary>
	public readonly List<float> StraitAttempts = new();
	public readonly List<float> StraitStraightLine = new();

	public double CourseLengthVoxels;
	public double MountainFedLengthVoxels;
	public float LongestDesertCrossingVoxels;
	public double BandRunningVoxels;
	public double RingTangentVoxels;
	public long LandAreaVoxels;

	/// <summary>
	/// Takes 4,000,000 voxels as one square kilometre, so 8,000,000 voxels gives 2 km².
	/// </summary>
	public double LandAreaKm2 => LandAreaVoxels / 4_000_000.0;
	/// <summary>
	/// Returns 0 rather than dividing by zero when no land was counted.
	/// </summary>
	public double LakeShareOfLand =>
		LandAreaVoxels == 0 ? 0 : (double)LakeAreaVoxels / LandAreaVoxels;
	/// <summary>
	/// Lakes per square kilometre scaled to 100 km²: 3 lakes on 1.5 km² gives 3 / 1.5 × 100 = 200.
	/// </summary>
	public double LakesPer100Km2 =>
		LandAreaKm2 == 0 ? 0 : Lakes / LandAreaKm2 * 100.0;
	/// <summary>
	/// Divides course length by 2000 voxels per kilometre, then by area: 4000 voxels of course on 1
	/// km² gives 2 km per km².
	/// </summary>
	public double DensityKmPerKm2 =>
		LandAreaKm2 == 0 ? 0 : CourseLengthVoxels / (2000.0 * LandAreaKm2);
	/// <summary>
	/// Both shares return 0 when their denominator is zero.
	/// </summary>
	public double HeadsOnHighGroundShare =>
		Heads == 0 ? 0 : (double)HeadsOnHighGround / Heads;
	public double MountainFedShare =>
		CourseLengthVoxels == 0 ? 0 : MountainFedLengthVoxels / CourseLengthVoxels;

}

/// <summary>
/// Every property is required and init-only, so an instance must be built in one object initializer
/// and its references cannot be swapped afterwards, though array contents stay writable.
/// </summary>
public sealed class Drainage
{
	public required DrainageKey Key { get; init; }
	public required RiverLattice Lattice { get; init; }
	public required RiverDials Dials { get; init; }
	public required short[] H { get; init; }
	public required byte[] Mask { get; init; }
	public required short[] DepId { get; init; }
	public required ushort[] CoastDist { get; init; }
	public required CoursePoint[] Points { get; init; }
	public required Course[] Courses { get; init; }
	public required Depression[] Depressions { get; init; }
	public required SeaBody[] SeaBodies { get; init; }
	public required LagoonInlet[] Inlets { get; init; }
	public required int[] InletNodes { get; init; }
	public required Sill[] Sills { get; init; }
	public required bool[] SaltWaterReach { get; init; }
	public required DrainageStats Stats { get; init; }
	public required ulong Hash { get; init; }

	/// <summary>
	/// Maps the stored byte onto 0 to 1: 255 gives 1.0 and 128 gives about 0.502.
	/// </summary>
	public float MaskAt(int node) => Mask[node] / 255f;

	/// <summary>
	/// Returns a view into the shared Points array without copying; a First or Count past the
	/// array's end throws ArgumentOutOfRangeException.
	/// </summary>
	public ReadOnlySpan<CoursePoint> PointsOf(in Course course) =>
		Points.AsSpan(course.First, course.Count);
	/// <summary>
	/// ToArray copies the slice, so the result stays valid and separate from Points.
	/// </summary>
	public CoursePoint[] CopyCourse(int courseId) => PointsOf(Courses[courseId]).ToArray();
	public ReadOnlySpan<int> NodesOf(in LagoonInlet inlet) =>
		InletNodes.AsSpan(inlet.First, inlet.Count);
	public ReadOnlySpan<Sill> SillsOf(in Depression basin) =>
		Sills.AsSpan(basin.SillFirst, basin.SillCount);
	/// <summary>
	/// Looks up by course.Id, not by the course's position, so SaltWaterReach must be indexed by
	/// Id.
	/// </summary>
	public bool ReachesTheSea(in Course course) => SaltWaterReach[course.Id];

	/// <summary>
	/// Multiplies each array's length by its element size: 2 bytes for short and ushort, 4 for int,
	/// 1 for byte and bool, and the constants below for structs. For example, 1000 heights add 2000
	/// bytes. Stats and object overheads are not counted.
	/// </summary>
	public long RetainedBytes =>
		H.Length * 2L + Mask.Length + DepId.Length * 2L + CoastDist.Length * 2L
		+ Points.Length * (long)CoursePointBytes + Courses.Length * (long)CourseBytes
		+ Depressions.Length * (long)DepressionBytes + SeaBodies.Length * (long)SeaBodyBytes
		+ Inlets.Length * (long)InletBytes + InletNodes.Length * 4L + Sills.Length * (long)SillBytes
		+ SaltWaterReach.Length;

	/// <summary>
	/// Assumed struct sizes, used only by RetainedBytes; if a struct's fields change, these must be
	/// updated by hand or the estimate drifts.
	/// </summary>
	private const int CoursePointBytes = 20;
	private const int CourseBytes = 40;
	private const int DepressionBytes = 52;
	private const int SeaBodyBytes = 28;
	private const int InletBytes = 24;
	private const int SillBytes = 16;
}
