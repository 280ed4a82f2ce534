/*
 * Helper types for Game's callbacks: a class of cached static delegate slots, and small scope
 * objects that each pair the state a callback needs with the method that uses it. The delegate
 * slots are static, so every Game shares them, and each starts null until something assigns it.
 * The single Instance supplies instance methods whose shapes match several slots, such as board,
 * mob and vector accessors. Some scopes chain into others: StoryLayoutScope reaches the Game
 * through SpawnScope and then ArrivalScope, and FighterScope reads the load table of a
 * RaidAssignScope. The outer scope's fields must therefore be set before an inner scope's methods
 * run, or those lookups meet null references.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Numerics;
using System.Linq;
using System.Text.Json;
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.Online;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.Windowing;
using Belnozo.World;
using Belnozo.World.Homesteads;
using Belnozo.World.Features;
using Belnozo.Core.Intro;
using Belnozo.Core.WorldBoss;

namespace Belnozo.Core;

public sealed partial class Game : IDisposable
{
    /// <summary>
    /// Holds one static delegate field per callback shape used across Game, plus a few instance
    /// methods on a shared Instance that fit some of those shapes. The class has no state of its
    /// own, so one instance serves every caller.
    /// </summary>
    private sealed class Lambdas
    {
        /// <summary>
        /// Each field below is a static slot that starts null. A caller has to check or fill a slot
        /// before it invokes it. The name suffixes only tell apart slots of the same delegate type
        /// and say nothing about order.
        /// </summary>
        internal static Func<(int Index, byte[] Pixels), Silk.NET.Core.RawImage> ToRawImage;
        internal static Func<SavedTravelPoint, (int, int, string)> TravelPointEntry;
        internal static Func<SavedHome, (int, int)> HomeCell1;
        internal static Func<Villager, string> VillagerText1;
        internal static Func<(ForgeMaterial Material, int Stock, int Max), ForgeMaterial> ForgeMaterialOf1;
        internal static Func<(ForgeMaterial Material, int Stock, int Max), ForgeMaterial> ForgeMaterialOf2;
        internal static Func<(ForgeMaterial Material, int Stock, int Max), ForgeMaterial> ForgeMaterialOf3;
        internal static Action Callback1;
        internal static Action Callback2;
        internal static Action Callback3;
        internal static Action<FloraSetting> FloraCallback;
        internal static Action Callback4;
        internal static Action Callback5;
        internal static Action Callback6;
        internal static Action Callback7;
        internal static Action<int, int> CellCallback;
        internal static Func<ItemDefinition, bool> ItemFilter1;
        internal static Func<ItemDefinition, bool> ItemFilter2;
        internal static Func<ItemDefinition, bool> ItemFilter3;
        internal static Func<AssetCellData, int> AssetCellValue1;
        internal static Func<AssetCellData, int> AssetCellValue2;
        internal static Func<AssetCellData, int> AssetCellValue3;
        internal static Func<AssetCellData, int> AssetCellValue4;
        internal static Func<AssetCellData, int> AssetCellValue5;
        internal static Func<AssetCellData, int> AssetCellValue6;
        internal static Func<AssetCellData, int> AssetCellValue7;
        internal static Func<DroppedItem, (ItemDefinition Item, Vector3 Position)> DroppedItemEntry;
        internal static Func<SavedHome, (int, int)> HomeCell2;
        internal static Func<(ForgeMaterial Material, int Stock, int Max), ForgeMaterial> ForgeMaterialOf4;
        internal static Func<(ForgeMaterial Material, int Stock, int Max), ForgeMaterial> ForgeMaterialOf5;
        internal static Func<(EquipSlot Slot, ItemDefinition Item), ItemDefinition> EquippedItem;
        internal static Func<SavedTownBoard, bool> BoardFilter1;
        internal static Func<SavedTownBoard, bool> BoardFilter2;
        internal static Func<AssetCellData, int> AssetCellValue8;
        internal static Func<AssetCellData, int> AssetCellValue9;
        internal static Func<AssetCellData, int> AssetCellValue10;
        internal static Func<AssetCellData, int> AssetCellValue11;
        internal static Func<AssetCellData, int> AssetCellValue12;
        internal static Func<AssetCellData, int> AssetCellValue13;
        internal static Func<AssetCellData, int> AssetCellValue14;
        internal static Func<AssetCellData, int> AssetCellValue15;
        internal static Func<AssetCellData, int> AssetCellValue16;
        internal static Func<AssetCellData, int> AssetCellValue17;
        internal static Func<AssetCellData, int> AssetCellValue18;
        internal static Func<Grave, (int, int)> GraveCell;
        internal static DataReceivedEventHandler OutputReceived;
        internal static Func<Belnozo.Online.GraveEntry, bool> GraveFilter1;
        internal static Func<Belnozo.Online.GraveEntry, bool> GraveFilter2;
        internal static Func<ItemDefinition, bool> ItemFilter4;
        internal static Func<Belnozo.Online.GraveEntry, bool> GraveFilter3;
        internal static Func<Belnozo.Online.GraveEntry, bool> GraveFilter4;
        internal static Func<Belnozo.World.Homesteads.HomesteadRecord, bool> HomesteadFilter1;
        internal static Func<Belnozo.World.Homesteads.HomesteadRecord, HomesteadStation> HomesteadStationOf;
        internal static Func<HomesteadStation, bool> StationFilter;
        internal static Func<HomesteadStation, (int, int, string, string)> StationEntry;
        internal static Func<Belnozo.World.Homesteads.HomesteadRecord, bool> HomesteadFilter2;
        internal static Func<LandRow, bool> LandRowFilter;
        internal static Func<(string Name, string Text, bool Mayor), string> BoardNameOf;
        internal static Func<float, float> FloatMap1;
        internal static Func<float, bool> FloatFilter;
        internal static Func<float, float> FloatMap2;
        internal static Func<ItemDefinition, string> ItemText1;
        internal static Func<(EquipSlot Slot, ItemDefinition Item), string> EquippedText1;
        internal static Func<AssetCellData, int> AssetCellValue19;
        internal static Func<FloatingText, string> FloatingTextText;
        internal static Func<Villager, string> VillagerText2;
        internal static Func<Belnozo.Online.FurnitureLine, SavedFurniture> ToSavedFurniture;
        internal static Func<Belnozo.Online.HomeRecord, SavedHome> ToSavedHome;
        internal static Func<Belnozo.Online.JobLine, SavedTownJob> ToSavedJob1;
        internal static Func<Belnozo.Online.TravelStop, (int, int, string)> TravelStopEntry;
        internal static Func<Belnozo.Online.JobLine, SavedTownJob> ToSavedJob2;
        internal static Func<Belnozo.Online.JobLine, SavedTownJob> ToSavedJob3;
        internal static Func<Belnozo.Online.TableLine, int> TableLineValue;
        internal static Func<Belnozo.Online.TableLine, JobTrade> ToJobTrade;
        internal static Func<Belnozo.Online.HsSummary, string> SummaryText;
        internal static Func<bool> Condition;
        internal static Func<Belnozo.Online.RemotePlayer, bool> RemotePlayerFilter1;
        internal static Func<Mob, bool> MobFilter1;
        internal static Func<Mob, bool> MobFilter2;
        internal static Func<Mob, bool> MobFilter3;
        internal static Func<Belnozo.Online.RemotePlayer, bool> RemotePlayerFilter2;
        internal static Func<Belnozo.Online.QuestStateEntry, bool> QuestStateFilter;
        internal static Func<(int X, int Y, int Z, BlockType Value), (int, int, int)> EditCell1;
        internal static Func<(int X, int Y, int Z), (int, int, int, BlockType)> CellEdit1;
        internal static Func<int, int, int> Combine;
        internal static Func<ProbePhase, bool> ProbePhaseFilter;
        internal static Func<Belnozo.Online.StChestInfo, string> ChestText;
        internal static Func<(DialogueScreen.Choice C, float Y), string> ChoiceText1;
        internal static Func<ItemDefinition, string> ItemKey1;
        internal static Func<ItemDefinition, int> ItemOrder1;
        internal static Func<IGrouping<string, ItemDefinition>, string> GroupKey1;
        internal static Func<string, string> TextMap1;
        internal static Func<ItemDefinition, string> ItemKey2;
        internal static Func<ItemDefinition, int> ItemOrder2;
        internal static Func<IGrouping<string, ItemDefinition>, string> GroupKey2;
        internal static Func<string, string> TextMap2;
        internal static Func<ItemDefinition, string> ItemKey3;
        internal static Func<ItemDefinition, int> ItemOrder3;
        internal static Func<IGrouping<string, ItemDefinition>, string> GroupKey3;
        internal static Func<string, string> TextMap3;
        internal static Func<ItemDefinition, string> ItemKey4;
        internal static Func<ItemDefinition, int> ItemOrder4;
        internal static Func<IGrouping<string, ItemDefinition>, string> GroupKey4;
        internal static Func<string, string> TextMap4;
        internal static Func<ItemDefinition, bool> ItemFilter5;
        internal static Func<ItemDefinition, bool> ItemFilter6;
        internal static Func<(float Cap, string Town), bool> CapFilter;
        internal static Func<(float Cap, string Town), string> CapText;
        internal static Func<ItemDefinition, bool> ItemFilter7;
        internal static Func<(int, int), int> PairValue1;
        internal static Func<(int, int), int> PairValue2;
        internal static Func<KeyValuePair<(int X, int Z), (Vector2 Normal, bool Up, bool Door)>, bool> EdgeFilter1;
        internal static Func<KeyValuePair<(int X, int Z), (Vector2 Normal, bool Up, bool Door)>, (int X, int Z)> EdgeCell;
        internal static Func<KeyValuePair<(int X, int Z), (Vector2 Normal, bool Up, bool Door)>, bool> EdgeFilter2;
        internal static Func<KeyValuePair<(int X, int Z), (Vector2 Normal, bool Up, bool Door)>, bool> EdgeFilter3;
        internal static Func<ItemDefinition, bool> ItemFilter8;
        internal static Func<(int Count, ItemDefinition Item), string> HaulText;
        internal static Func<(DialogueScreen.Choice C, float Y), string> ChoiceText2;
        internal static Func<KeyValuePair<(int X, int Z), (Vector2 Normal, bool Up, bool Door)>, bool> EdgeFilter4;
        internal static Func<KeyValuePair<(int X, int Z), (Vector2 Normal, bool Up, bool Door)>, bool> EdgeFilter5;
        internal static Func<KeyValuePair<(int X, int Z), (Vector2 Normal, bool Up, bool Door)>, bool> EdgeFilter6;
        internal static Func<(int Count, ItemDefinition Item), bool> HaulFilter;
        internal static Func<(string S, int I, Vector4 R), int> LabelIndex;
        internal static Func<(string S, int I, Vector4 R), float> LabelValue;
        internal static Func<HomesteadPlans.Listing, string> ListingText;
        internal static Func<SettlementLayout, bool> LayoutFilter;
        internal static Func<SettlementLayoutBuilding, bool> LayoutBuildingFilter;
        internal static Func<Game.Flyer, bool> FlyerFilter1;
        internal static Func<Game.Flyer, bool> FlyerFilter2;
        internal static Func<Game.Flyer, bool> FlyerFilter3;
        internal static Func<Game.Flyer, bool> FlyerFilter4;
        internal static Func<UpdateNote, string> UpdateNoteText;
        internal static Func<WorldBossFight.WeakPoint, bool> WeakPointFilter1;
        internal static Func<WorldBossFight.WeakPoint, bool> WeakPointFilter2;
        internal static Func<(int X, int Y, int Z, BlockType Value), (int, int, int)> EditCell2;
        internal static Func<ItemDefinition, string> ItemText2;
        internal static Func<(int X, int Y, int Z), (int X, int Y, int Z, BlockType Value)> CellEdit2;
        internal static Func<WorldBossFight.WeakPoint, bool> WeakPointFilter3;
        internal static Func<Mob, bool> MobFilter4;
        internal static Func<Mob, string> MobKey1;
        internal static Func<IGrouping<string, Mob>, string> MobGroupKey;
        internal static Func<MobBlueprint, bool> BlueprintFilter;
        internal static Predicate<WorldBossFight.WeakPoint> WeakPointMatch;
        internal static Func<WorldBossFight.Flyer, bool> BossFlyerFilter;
        internal static Func<string, int, (float R, string Kind)> ToRangeEntry;
        internal static Func<Mob, bool> MobFilter5;
        internal static Func<RoadFeature, bool> RoadFilter;
        internal static Func<RoadFeature, IReadOnlyList<Vector2>> RoadPoints;
        internal static Func<(RoadFeature R, (float Px, float Py, float Along)), bool> RoadHitFilter;
        internal static Func<(RoadFeature R, (float Px, float Py, float Along)), float> RoadHitDistance;
        internal static Func<Mob, bool> MobFilter6;
        internal static Func<Mob, Vector3> MobPosition1;
        internal static Func<Vector3, Vector3, Vector3> VectorSum1;
        internal static Func<VehicleCellData, int> VehicleCellValue1;
        internal static Func<VehicleCellData, int> VehicleCellValue2;
        internal static Func<VehicleCellData, int> VehicleCellValue3;
        internal static Func<VehicleCellData, int> VehicleCellValue4;
        internal static Func<VehicleCellData, int> VehicleCellValue5;
        internal static Func<Mob, bool> MobFilter7;
        internal static Func<Mob, Vector3> MobPosition2;
        internal static Func<ArmourCellData, bool> ArmourCellFilter;
        internal static Func<Mob, bool> MobFilter8;
        internal static Func<(int X, int Z, string Name), string> PlaceName;
        internal static Func<Mob, (Vector3 At, float Height)> MobBounds1;
        internal static Func<Vector3, Mob, Vector3> MobAccumulate1;
        internal static Func<ItemDefinition, bool> ItemFilter9;
        internal static Func<(int I, Mob Kin), Mob> KinMob;
        internal static Func<(int I, Mob Kin), (Vector3 At, float Height)> KinBounds;
        internal static Func<AssetCellData, (int X, int Z)> AssetCellColumn;
        internal static Func<PoiCell, (int X, int Z)> PoiCellColumn;
        internal static Func<Mob, bool> MobFilter9;
        internal static Func<StructureFeature, bool> StructureFilter;
        internal static Func<Mob, (Vector3 At, float Height)> MobBounds2;
        internal static Func<Vector3, Vector3, Vector3> VectorSum2;
        internal static Func<Mob, (Vector3 At, float Height)> MobBounds3;
        internal static Func<Mob, bool> MobFilter10;
        internal static Func<Mob, bool> MobFilter11;
        internal static Func<Mob, (Vector3 At, float Height)> MobBounds4;
        internal static Func<Vector3, Mob, Vector3> MobAccumulate2;
        internal static Func<Mob, Vector3> MobPosition3;
        internal static Func<Vector3, Vector3, Vector3> VectorSum3;
        internal static Func<Mob, (Vector3 At, float Height)> MobBounds5;
        internal static Func<Mob, (Vector3 At, float Height)> MobBounds6;
        internal static Func<Mob, Vector3> MobPosition4;
        internal static Func<RaidWay, string> RaidWayName;
        internal static Func<Mob, bool> MobFilter12;
        internal static Func<Mob, bool> MobFilter13;
        internal static Func<Mob, bool> MobFilter14;
        internal static Func<Vector3, Mob, Vector3> MobAccumulate3;
        internal static Func<Mob, Vector3> MobPosition5;
        internal static Func<Mob, bool> MobFilter15;
        internal static Func<Mob, (Vector3 At, float Height)> MobBounds7;
        internal static Func<Mob, bool> MobFilter16;
        internal static Func<Mob, bool> MobFilter17;
        internal static Func<Mob, bool> MobFilter18;
        internal static Func<Mob, Mob> MobSelf;
        internal static Func<Mob, int> MobOrder;
        internal static Func<Mob, bool> MobFilter19;
        internal static Func<Mob, bool> MobFilter20;
        internal static Func<Mob, bool> MobFilter21;
        internal static Func<Mob, bool> MobFilter22;
        internal static Func<Mob, bool> MobFilter23;
        internal static Func<Mob, bool> MobFilter24;
        internal static Func<Mob, bool> MobFilter25;
        internal static Func<Mob, Vector3> MobPosition6;
        internal static Func<Mob, bool> MobFilter26;
        internal static Func<ItemDefinition, bool> ItemFilter10;
        internal static Func<ItemDefinition, string> ItemText3;
        internal static Func<DroppedItem, ItemDefinition> DroppedItemOf;
        internal static Func<SavedStorySite, bool> StorySiteFilter1;
        internal static Func<SavedStorySite, bool> StorySiteFilter2;
        internal static Func<SavedStorySite, bool> StorySiteFilter3;
        internal static Predicate<SavedStorySite> StorySiteMatch;
        internal static Func<SavedDrop, (ItemDefinition Item, Vector3 Position)> SavedDropEntry;
        internal static Func<ItemDefinition, bool> ItemFilter11;
        internal static Func<OvenUnit, bool> OvenFilter;
        internal static Func<Mob, bool> MobFilter27;
        internal static Func<Mob, bool> MobFilter28;
        internal static Func<Vector3, Mob, Vector3> MobAccumulate4;
        internal static Func<Mob, bool> MobFilter29;
        internal static Func<Mob, bool> MobFilter30;
        internal static Func<Mob, string> MobKey2;
        internal static Func<Mob, Vector3> MobPosition7;
        internal static Func<Vector3, Vector3, Vector3> VectorSum4;
        internal static Func<Mob, bool> MobFilter31;
        internal static Func<KeyValuePair<string, int>, int> CountValue1;
        internal static Func<KeyValuePair<string, int>, string> CountKey1;
        internal static Func<(EquipSlot Slot, ItemDefinition Item), string> EquippedText2;
        internal static Func<KeyValuePair<string, int>, int> CountValue2;
        internal static Func<KeyValuePair<string, int>, string> CountKey2;
        internal static Func<KeyValuePair<string, int>, string> CountKey3;
        internal static Func<StackFrame, string> FrameText1;
        internal static Func<StackFrame, string> FrameText2;
        internal static Func<Mob, bool> MobFilter32;
        internal static Func<Vector2, int, bool> PointFilter;
        internal static Func<Vector2, string> Vector2Text;
        internal static Func<Vector3, string> Vector3Text;
        internal static Func<(int X, int Y, int Z), int> CellValue1;
        internal static Func<(int X, int Y, int Z), int> CellValue2;
        internal static Func<(int X, int Y, int Z), int> CellValue3;
        internal static Func<(int X, int Y, int Z), int> CellValue4;
        internal static Func<(int X, int Y, int Z), int> CellValue5;
        internal static Func<ItemDefinition, bool> ItemFilter12;
        internal static Func<(EquipSlot Slot, ItemDefinition Item), string> EquippedText3;
        internal static Func<KeyValuePair<string, Oven>, string> OvenKey;
        internal static Func<(string Text, Vector2 At), string> LabelText1;
        internal static Func<(string Text, Vector2 At), string> LabelText2;
        internal static Func<(DialogueScreen.Choice C, float Y), bool> ChoiceFilter;
        internal static Func<(DialogueScreen.Choice C, float Y), (string Text, Vector2 At)> ChoiceLabel;
        internal static Func<(string Text, Vector2 At), string> LabelText3;
        internal static Func<(string Text, Vector2 At), string> LabelText4;
        internal static Func<Mob, bool> MobFilter33;
        internal static Func<(float Low, float High), float> RangeValue1;
        internal static Func<(float Low, float High), float> RangeValue2;
        /// <summary>
        /// Created once when the class is first used. Its instance methods read only their
        /// arguments, so sharing the object carries no state between callers.
        /// </summary>
        internal static readonly Game.Lambdas Instance = new Game.Lambdas();
        /// <summary>
        /// Returns the board's Mayor flag unchanged, which gives a Func&lt;SavedTownBoard, bool&gt;
        /// shape for filtering boards.
        /// </summary>
        internal bool IsMayor(SavedTownBoard b)
        {
            return b.Mayor;
        }
        /// <summary>
        /// Returns the board's Visited flag unchanged, so it can filter boards the same way IsMayor
        /// does.
        /// </summary>
        internal bool IsVisited(SavedTownBoard b)
        {
            return b.Visited;
        }
        /// <summary>
        /// Picks the Name element out of a (Name, Text, Mayor) tuple and ignores the other two
        /// elements.
        /// </summary>
        internal string NameOf((string Name, string Text, bool Mayor) p)
        {
            return p.Name;
        }
        /// <summary>
        /// Reports the mob's own IsAlive value, so a mob sequence can be narrowed to living mobs.
        /// </summary>
        internal bool IsAlive(Mob r)
        {
            return r.IsAlive;
        }
        /// <summary>
        /// Plain vector addition with two parameters, so it can serve as the folding step when
        /// summing positions, e.g. (1,0,2) + (3,1,0) = (4,1,2).
        /// </summary>
        internal Vector3 Add(Vector3 a, Vector3 b)
        {
            return a + b;
        }
        /// <summary>
        /// Pairs a mob's Feet position with its Height in one tuple. A caller can then work out a
        /// vertical extent, such as feet plus height for the top, without holding the mob.
        /// </summary>
        internal (Vector3 At, float Height) FeetAndHeight(Mob g)
        {
            return (g.Feet, g.Height);
        }
        /// <summary>
        /// Returns its argument unchanged, giving an identity selector of type Func&lt;Mob,
        /// Mob&gt;.
        /// </summary>
        internal Mob Same(Mob f)
        {
            return f;
        }
        /// <summary>
        /// Returns 0 for every mob and never reads the argument. Used as a key, it gives every mob
        /// the same rank.
        /// </summary>
        internal int Zero(Mob a)
        {
            return 0;
        }
    }
    /// <summary>
    /// Keeps the online session and the world position together so that a pit gather can be sent
    /// later from a parameterless call.
    /// </summary>
    private sealed class PitGatherScope
    {
        internal Belnozo.Online.OnlineSession session;
        internal Vector3 at;
        internal void SendPitGather()
        {
            // MathF.Floor runs before the int cast, so a negative coordinate moves down to the
            // cell that contains it rather than toward zero. For example, X = -0.3 gives cell -1,
            // where a bare cast would give 0.
            this.session.SendGather(Belnozo.Online.GatherKind.Pit, (int)(MathF.Floor(this.at.X)), (int)(MathF.Floor(this.at.Y)), (int)(MathF.Floor(this.at.Z)));
        }
        /// <summary>
        /// Sends the gather and then returns true whatever the send did. That makes it fit a
        /// bool-returning callback that should report the action as handled.
        /// </summary>
        internal bool GatherPit()
        {
            this.SendPitGather();
            return true;
        }
    }
    /// <summary>
    /// Holds a settlement, the terrain generator and a step direction (dx, dz) from a starting
    /// plate cell. Its methods test routes back to the village and walk plate cells along that
    /// direction.
    /// </summary>
    private sealed class VillagePlateScope
    {
        internal Belnozo.World.Features.SettlementSite village;
        internal Belnozo.World.TerrainGenerator generator;
        internal (int X, int Z) plate;
        internal float dx;
        internal float dz;
        /// <summary>
        /// Walks the straight line from (px, pz) toward the village centre, sampling every 4 blocks
        /// from 8 blocks out. It returns true only if 20 samples in a row, 80 blocks, lie in the
        /// farlands with terrain height below 0. Any other sample resets the run to zero.
        /// </summary>
        internal bool CrossesFarlands(int px, int pz)
        {
            // Euclidean distance to the village. For example, from (0,0) to a village at (100,0)
            // it is 100, which gives samples at 8, 12, …, 96, 23 in all.
            float range = MathF.Sqrt((float)(village.X - px) * (float)(village.X - px) + (float)(village.Z - pz) * (float)(village.Z - pz));
            var open = 0;
            // When range is 8 or less, the loop body never runs and the method returns false. This
            // also means the division by range below is never reached with range 0.
            for (float s = 8f; s < range; s += 4f)
            {
                // Scales the offset by s/range to land s blocks along the line, then rounds to a
                // cell. In the 100-block example, s = 12 gives x = px + 12 and z = pz.
                var x = px + (int)MathF.Round((village.X - px) * s / range);
                var z = pz + (int)MathF.Round((village.Z - pz) * s / range);
                // A qualifying sample adds 4 blocks to the open stretch; a sample that does not
                // qualify starts the count again, so only one unbroken stretch can trigger the
                // result.
                open = generator.InTheFarlands(x, z) && generator.GetHeight(x, z) < 0 ? open + 4 : 0;
                if (open >= 80) { return true; }
            }
            return false;
        }
        /// <summary>
        /// Returns the cell s steps from the plate along (dx, dz). For example, with dx = 0.6, dz =
        /// 0.8 and s = 5, it is plate + (3, 4). MathF.Round rounds halves to even, so 2.5 becomes 2
        /// and 3.5 becomes 4.
        /// </summary>
        internal (int X, int Z) PlateAt(int s)
        {
            return (plate.X + (int)MathF.Round(dx * s), plate.Z + (int)MathF.Round(dz * s));
        }
    }
    /// <summary>
    /// Gathers what the boss's draw callbacks share: the game for its scene and world, the heart
    /// position, a fallback glow table and the fight used for face levels.
    /// </summary>
    private sealed class BossDrawScope
    {
        internal Game game;
        internal Vector3 heart;
        internal float[] moonlit;
        internal WorldBossFight fight;
        internal void DrawLoose(Belnozo.Rendering.VoxelModel model, Vector3 at, System.Numerics.Matrix4x4 m)
        {
            // Draws the model through the game's scene with the world, passing heart as a non-null
            // Vector3 and 0 as the final argument on every call.
            this.game._scene.DrawLoose(this.game._world, model, at, m, new System.Nullable<System.Numerics.Vector3>(this.heart), 0f);
        }
        internal void UseGlow(float[] table)
        {
            // A null table falls back to moonlit, so callers can pass null to get the default glow
            // rather than passing null into the scene.
            this.game._scene.UseGlow(table ?? this.moonlit);
        }
        /// <summary>
        /// Passes the face index straight to Game.WorldBossFaceLevel together with the captured
        /// fight.
        /// </summary>
        internal float FaceLevel(int face)
        {
            return Game.WorldBossFaceLevel(this.fight, face);
        }
    }
    /// <summary>
    /// Resolves track names, preferring a file that exists under musicRoot and falling back to the
    /// library's resolver.
    /// </summary>
    private sealed class MusicScope
    {
        internal string musicRoot;
        internal MusicLibrary library;
        internal string ResolveTrack(string name)
        {
            // Turns '/' into the platform separator before combining, so a name like
            // "battle/theme.ogg" becomes musicRoot\battle\theme.ogg on Windows.
            var pinned = Path.Combine(musicRoot, name.Replace('/', Path.DirectorySeparatorChar));
            // The library fallback gets the original name, not the converted path, so its lookup
            // follows its own rules.
            return File.Exists(pinned) ? pinned : library.Resolve(name);
        }
    }
    /// <summary>
    /// Records a ground level so that column lookups can be made with only x and z.
    /// </summary>
    private sealed class SurfaceScope
    {
        internal float ground;
        internal Game game;
        internal int SurfaceTop(int x, int z)
        {
            // Samples the column at the cell centre (x + 0.5, z + 0.5) and passes ground + 2 as
            // the third argument. The int cast truncates toward zero, so -3.7 becomes -3 while 3.7
            // becomes 3.
            return (int)this.game.SurfaceTopAt(x + 0.5f, z + 0.5f, this.ground + 2f);
        }
    }
    /// <summary>
    /// Ties the arrival sequence to its game so that stage changes can be logged and applied from a
    /// single-argument callback.
    /// </summary>
    private sealed class ArrivalScope
    {
        internal Arrival arrival;
        internal Game game;
        internal void ReachStage(Arrival.Stage next)
        {
            // The log runs before Reach, so it reports the stage being left and how long it
            // lasted, to two decimals. Putting it after Reach would read the values as they stand
            // after the transition.
            Console.WriteLine($"Arrival: {arrival.Now} took {arrival.StageSeconds:F2} s.");
            arrival.Reach(next);
        }
    }
    /// <summary>
    /// Carries the world and save data for spawning, plus a link to the ArrivalScope, which is the
    /// route to the Game used by StoryLayoutScope.
    /// </summary>
    private sealed class SpawnScope
    {
        internal VoxelWorld world;
        internal SaveData saved;
        internal Game.ArrivalScope stageScope;
        internal Vector3 SpawnAt()
        {
            // Passes a null cell, so SpawnPoint works from the world alone and the saved data is
            // not consulted here.
            return Game.SpawnPoint(this.world, default(System.Nullable<System.ValueTuple<int, int>>));
        }
    }
    /// <summary>
    /// Holds what laying out the story needs: village town records, story sites, the saved story
    /// town and an x, z used for PlanRound. It reaches the world, save and game through spawnScope.
    /// </summary>
    private sealed class StoryLayoutScope
    {
        internal IReadOnlyList<VillageTownRecord> villageTowns;
        internal List<SavedStorySite> sites;
        internal Belnozo.Core.Intro.SavedStoryTown town;
        internal int x;
        internal int z;
        internal Game.SpawnScope spawnScope;
        /// <summary>
        /// Runs the story layout steps in dependency order and stores each result on the game. The
        /// farm feeds the town, and the town feeds both the mills and the camp. Reordering these
        /// calls would hand later steps fields that have not been set yet.
        /// </summary>
        internal void LayStory()
        {
            // Village edits go in first, ahead of every story placement below.
            Game.InstallVillageEdits(this.spawnScope.world, this.villageTowns);
            StoryFarm sitey = Game.RelayStory(spawnScope.world, this.sites);
            // Stored before KeepTheStoryTown is called, which also receives the same farm value
            // directly.
            this.spawnScope.stageScope.game._arrivalFarm = sitey;
            this.spawnScope.stageScope.game._arrivalTown = Game.KeepTheStoryTown(this.spawnScope.world, sitey, this.town);
            // Reads _arrivalTown, which was set on the line above, so this call must stay after
            // it.
            this.spawnScope.stageScope.game._arrivalMills = Game.LayTheMills(this.spawnScope.world, this.spawnScope.stageScope.game._arrivalTown, this.sites);
            Game.PlanRound(this.spawnScope.world, this.x, this.z);
            // The last argument is true only when the game has no online session. The returned
            // pair is split into the camp site and its CampState.
            ValueTuple<SavedStorySite, CampState> valueTuple = Game.LayTheStoryCamp(this.spawnScope.world, this.spawnScope.stageScope.game._arrivalTown, this.sites, this.spawnScope.saved.Quests, this.spawnScope.stageScope.game._online == null);
            this.spawnScope.stageScope.game._arrivalCamp = valueTuple.Item1;
            this.spawnScope.stageScope.game._arrivalCampLaid = valueTuple.Item2;
            // Homesteads are installed last, after the town, mills and camp have been laid.
            this.spawnScope.stageScope.game.InstallHomesteads(this.spawnScope.world);
        }
    }
    /// <summary>
    /// Shared state for matching raid fighters to foes. load counts assignments per mob, assigned
    /// maps mobs that are already placed, and cap is the per-mob limit. The four delegate fields
    /// start null until assigned.
    /// </summary>
    private sealed class RaidAssignScope
    {
        internal RaidRun run;
        internal Dictionary<Mob, int> load;
        internal Dictionary<Mob, Mob> assigned;
        internal int cap;
        internal Func<Mob, bool> hasLoadedFoe;
        internal Func<Mob, float> foeDistance;
        internal Func<Mob, bool> isUnassigned;
        internal Func<Mob, bool> hasRoom;
        /// <summary>
        /// True only when the fighter has a foe in run.FoeOf and that foe is a key in load. A
        /// fighter without a foe entry gives false instead of throwing.
        /// </summary>
        internal bool HasLoadedFoe(Mob f)
        {
            Mob quarry;
            return this.run.FoeOf.TryGetValue(f, out quarry) && this.load.ContainsKey(quarry);
        }
        /// <summary>
        /// Uses squared distance, which keeps comparisons in the same order without a square root.
        /// The indexer throws KeyNotFoundException when f has no foe entry, so callers should
        /// filter first, for example with HasLoadedFoe.
        /// </summary>
        internal float FoeDistance(Mob f)
        {
            return System.Numerics.Vector3.DistanceSquared(f.Feet, this.run.FoeOf[f].Feet);
        }
        /// <summary>
        /// A mob counts as unassigned as long as it is absent from the assigned keys; the mapped
        /// value is never read.
        /// </summary>
        internal bool IsUnassigned(Mob f)
        {
            return !this.assigned.ContainsKey(f);
        }
        /// <summary>
        /// With cap 3, a load of 2 still has room and a load of 3 does not. A mob missing from load
        /// makes the indexer throw, so only tracked mobs may be tested.
        /// </summary>
        internal bool HasRoom(Mob f)
        {
            return this.load[f] < this.cap;
        }
    }
    /// <summary>
    /// Fixes one fighter so that candidate mobs can be scored against it, using the load table of
    /// the linked RaidAssignScope.
    /// </summary>
    private sealed class FighterScope
    {
        internal Mob fighter;
        internal Game.RaidAssignScope assign;
        /// <summary>
        /// Adds flat distance to 6 per unit of load, so each assignment weighs the same as 6
        /// metres. For example, a mob 10 m away with load 2 scores 22, and one 5 m away with load 3
        /// scores 23.
        /// </summary>
        internal float Score(Mob f)
        {
            return WolfPack.FlatMetres(f.Feet, this.fighter.Feet) + (float)(this.assign.load[f] * 6);
        }
    }
    /// <summary>
    /// Keeps the game and a wreck chest so that the shipwreck quest can start from a parameterless
    /// callback.
    /// </summary>
    private sealed class WreckScope
    {
        internal Game game;
        internal WreckChest chest;
        internal void StartShipwrecked()
        {
            // The quest target moves to the chest only when Start returns true. Otherwise the
            // existing target stays as it was.
            if (this.game._quests.Start(Quests.Shipwrecked, false))
            {
                this.game._quests.Target = new System.Nullable<Vector3>(this.chest.Position);
            }
        }
    }
    /// <summary>
    /// State for a vigil's dialogue: the run, the current speaker and the game, whose _vigilRandom
    /// supplies timings.
    /// </summary>
    private sealed class VigilScope
    {
        internal VigilRun vigil;
        internal Mob speaker;
        internal Game game;
        /// <summary>
        /// Compares with != against the vigil's LastSpeaker, so a caller can skip whoever spoke
        /// most recently.
        /// </summary>
        internal bool NotLastSpeaker(Mob m)
        {
            return m != this.vigil.LastSpeaker;
        }
        /// <summary>
        /// Compares with != against the captured speaker, so the current speaker can be left out of
        /// a selection.
        /// </summary>
        internal bool NotSpeaker(Mob m)
        {
            return m != this.speaker;
        }
        /// <summary>
        /// Scales NextSingle into the span from low to high. With low 2, high 5 and a draw of 0.5,
        /// the result is 3.5. If NextSingle returns a value in [0, 1), as System.Random's does,
        /// high itself is never reached. Each call also advances the game's _vigilRandom.
        /// </summary>
        internal float Between(float low, float high)
        {
            return low + (high - low) * this.game._vigilRandom.NextSingle();
        }
    }
    private sealed partial class PoiSiteScope
    {
        /// <summary>
        /// Pairs a point-of-interest site with the game and a containment test that takes two float
        /// coordinates. The test starts null until assigned.
        /// </summary>
        internal PoiFeature site;
        internal Game game;
        internal Func<float, float, bool> contains;
    }
}
