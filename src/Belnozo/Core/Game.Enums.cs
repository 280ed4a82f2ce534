/*
 * Private enums and data structs nested in the partial Game class. They name the footage stages,
 * cast steps, impact kinds, ally stages, fishing prompts and screens, and hold per-item fields for
 * world boss impacts and shards. Three small enums are internal rather than private.
 */
using System;
using System.Numerics;

namespace Belnozo.Core;

public sealed partial class Game : IDisposable
{
    private enum FootageStage
    {
        /// <summary>
        /// Waiting is the first member, so a default FootageStage is Waiting.
        /// </summary>
        Waiting, Loading, Building, Settling, Staging, Lead, Run, Done
    }

    private enum CastStep
    {
        Go, Wait, Cancel
    }

    private enum ImpactKind
    {
        Hide, Face, Flyer
    }

    private enum AllyStage
    {
        Waiting, OnIsle
    }

    private enum FishAsk
    {
        None, Asking, Accepted
    }

    private enum Screen
    {
        /// <summary>
        /// None is the first member, so an unset Screen field reads as None.
        /// </summary>
        None, Pause, Inventory, Portal, Forge, ArmourForge, BuildingForge, Settlements, MobForge, AssetForge, DungeonForge, PoiForge, Vehicles, Map, MainMenu, Dialogue, Trade, HomeDeed, HomeForge, BiomeForge, Properties, Levels, Jobs, TownBoard, QuestForge, Skills, JobBench, Oven, Character, Journal, Loading, Intro, Mill, BedNote, UpdateNotes, Social, QuestParty, Settler, Mayor, Storage, Homestead, Furnace, Altar
    }

    /// <summary>
    /// A mutable struct: changing a copy read from a list or a property does not update the stored
    /// item unless it is written back.
    /// </summary>
    private struct WorldBossImpact
    {
        public Vector3 At;

        public float Age;

        public ImpactKind Kind;

        public int Seed;

        public bool Burst;
    }

    private struct WorldBossShard
    {
        public Vector3 Position;

        public Vector3 Velocity;

        public Vector3 Colour;

        public float Size;

        public float Age;

        public float Life;

        public float Spin;
    }

    internal enum BotRefusalKind
    {
        Waits, NeedsRelease, ChangesHand
    }

    internal enum ForgeExit
    {
        World, Portal
    }

    internal enum ForgeMove
    {
        CloseScreen, OpenPortal, Nothing
    }
}
