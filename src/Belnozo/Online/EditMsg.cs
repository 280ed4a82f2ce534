using Belnozo.World;
using LiteNetLib.Utils;

namespace Belnozo.Online;

/// <summary>
/// The edit and navigation part of the player protocol: code range, wire model and sanity rules. Shared by client and
/// server so there is one definition of every message and one definition of the limits it is checked against.
/// </summary>
public static class EditMsg
{
	/// <summary>
	/// These messages use codes 170-176 of the 170-179 range that Handles claims.
	/// </summary>
	public const Msg UseDoor = (Msg)170;
	public const Msg Gather = (Msg)171;
	public const Msg Unstuck = (Msg)172;
	public const Msg Result = (Msg)173;
	public const Msg Column = (Msg)174;
	public const Msg Live = (Msg)175;
	public const Msg NpcDoor = (Msg)176;
	public const byte First = 170;
	public const byte Last = 179;
	/// <summary>The longest text one of these messages carries.</summary>
	public const int MaxText = 120;

	/// <summary>How many edits one message may carry.</summary>
	public const int MaxEdits = 4000;
	/// <summary>How many pit keys a snapshot may carry.</summary>
	public const int MaxPits = 2000;
	/// <summary>
	/// Edits are grouped by the chunk-column they land in, so the server can forget a column's worth of them at once.
	/// </summary>
	public const int ColumnSize = 32;
	/// <summary>
	/// Reach is measured in chunks. ForgetChunks leaves a margin of three chunks beyond it.
	/// </summary>
	public const int ReachChunks = 18;
	/// <summary>Past this an edit is forgotten rather than replicated.</summary>
	public const int ForgetChunks = ReachChunks + 3;

	public static bool Handles(Msg msg) => (byte)msg is >= First and <= Last;
	/// <summary>
	/// FloorDiv rounds toward negative infinity, so x = -1 lands in column -1, not 0. With a
	/// ColumnSize of 32, x = 31 lands in column 0 and x = 32 in column 1.
	/// </summary>
	public static int ColumnOf(int coordinate) => VoxelWorld.FloorDiv(coordinate, ColumnSize);
	/// <summary>
	/// cz is cast to uint so a negative cz cannot sign-extend over cx's upper 32 bits. For example,
	/// (1, -1) packs to 0x1_FFFFFFFF.
	/// </summary>
	public static long ColumnKey(int cx, int cz) => ((long)cx << 32) | (uint)cz;
}

/// <summary>
/// One voxel edit: X, Y and Z are world voxel coordinates, Block is what goes there.
/// </summary>
public readonly record struct BlockEdit(int X, int Y, int Z, BlockType Block);
