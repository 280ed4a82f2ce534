/*
 * Main is the process entry point: it runs one command-line tool, runs the self-test suites, or
 * starts the game, and returns the exit code. Before any dispatch it strips a few global flags
 * (--no-layouts, --farlands, --farlandspalette, --poilib and, for three commands, --landform) and
 * turns them into process-wide settings, so every tool that later builds its own generator sees
 * them. Dispatch then tests args[0] branch by branch, and the first match returns. A branch that
 * also needs numbers matches only if they parse; otherwise the arguments keep falling through and
 * may reach the game launch at the bottom. The self-test branch adds every suite's returned count
 * into one total, and Gate lets one named suite become the starting point. Exit codes are mostly 0
 * for success, 1 for a failure or crash and 2 for a usage error, while many tools return their
 * own.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime;
using System.Text;
using Belnozo.Core;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Farlands;
using Belnozo.World.Features;

internal partial class Program
{
    /// <summary>
    /// Returns the process exit code. Branches are tried top to bottom and each one returns, so
    /// order decides which branch wins. When a branch's numeric arguments fail to parse, the branch
    /// does not match and the arguments fall on to later branches. They can end at the game launch
    /// at the bottom, where a non-numeric first argument leaves the seed null.
    /// </summary>
    private static int Main(string[] args)
    {
        // Called ahead of every branch, including the update installer, so every path out of Main
        // runs after it.
        Belnozo.Core.ParentConsole.Attach();
        // Kept as given, before any global flag below is stripped, so a relaunched child sees the
        // same flags.
        string[] launchArgs = args;
        // The update installer is checked before any flag is stripped and receives the untouched
        // array, so none of the global flags below are applied in an install run. A --no-layouts
        // or --farlands placed after --apply-update reaches the installer as given.
        if (args.Length != 0 && args[0] == "--apply-update")
            return Belnozo.Core.UpdateInstaller.Run(args);
        // The flag may sit anywhere in the list, but this branch is skipped when args[0] is
        // --selftest, so a self-test run never gets the temporary settlements folder and the flag
        // stays in its args. The Guid in the folder name makes each run's folder different from
        // every other run's, and the folder is not created here.
        if (args.Length != 0 && args[0] != "--selftest" && args.Contains("--no-layouts"))
        {
            // Before anything loads: settlements go to a fresh temp folder,
            // so this run's layouts are never seen by another.
            Belnozo.Core.Paths.SettlementsOverride =
                Path.Combine(Path.GetTempPath(), "belnozo_no_layouts_" + Guid.NewGuid());
            // Removes every copy of the flag, so tools that read arguments by position, such as
            // --spot or --poielev, see the same indices as they would without it.
            args = args.Where(a => a != "--no-layouts").ToArray();
        }
        // Turned on either by the flag or by a file named farlands.on beside the running
        // executable; the file only has to exist. If the process path has no directory, the empty
        // string makes Path.Combine yield a bare farlands.on, which is looked up relative to the
        // current directory.
        if (args.Contains("--farlands") || (Environment.ProcessPath is { Length: > 0 } processPath
            && File.Exists(Path.Combine(Path.GetDirectoryName(processPath) ?? "", "farlands.on"))))
        {
            // Global, so every generator sees it. Set before any tool runs,
            // because they each build their own generator.
            FarlandsRules.UseForTest(true);
            // When only the marker file turned the rules on, this filter changes nothing.
            // UseForTest is only ever called with true here, so nothing in Main turns the rules
            // off.
            args = args.Where(a => a != "--farlands").ToArray();
        }
        // --farlandspalette takes one value: b in any case passes true, and any other value passes
        // false. A trailing --farlandspalette with no value after it is left in args, and
        // BuildStyle is not called.
        int palette = Array.IndexOf(args, "--farlandspalette");
        if (palette >= 0 && palette + 1 < args.Length)
        {
            BuildStyle.UseLavenderForTest(args[palette + 1].Equals("b", StringComparison.OrdinalIgnoreCase));
            // Drops the flag and its value together, so [--shot, --farlandspalette, B, 1, 2, 3]
            // becomes [--shot, 1, 2, 3]. IndexOf finds the first occurrence, so only that one is
            // handled.
            args = [.. args.Take(palette), .. args.Skip(palette + 2)];
        }
        // Same shape as the palette flag: one value, removed together with the flag once the
        // library is accepted.
        int poiLibrary = Array.IndexOf(args, "--poilib");
        if (poiLibrary >= 0 && poiLibrary + 1 < args.Length)
        {
            // Before anything that reads the library.
            if (FarlandsPoiTools.UseLibrary(args[poiLibrary + 1]) is { } reason)
            {
                // A non-null result from UseLibrary is a message for the user. It is printed and
                // the run stops with exit code 2 before any tool or the game starts, with args
                // left as they were.
                Console.WriteLine(reason);
                return 2;
            }
            args = [.. args.Take(poiLibrary), .. args.Skip(poiLibrary + 2)];
        }
        // The landform is only parsed for --relief, --elevation and --shot. Every other branch
        // that passes landform, such as --poishot and --poielev, gets Terraced.
        var landform = LandformKind.Terraced;
        if (args.Length != 0
            && (args[0] == "--relief" || args[0] == "--elevation" || args[0] == "--shot"))
        {
            // rest collects every argument that is not a landform option, in its original order,
            // including args[0] itself.
            var rest = new List<string>();
            for (int i = 0; i < args.Length; i++)
            {
                string? value = null;
                // Accepts both --landform legacy and --landform=legacy. A --landform that is the
                // last argument has no value to take, so it falls to the final else and stays in
                // rest as an ordinary argument.
                if (args[i] == "--landform" && i + 1 < args.Length) { value = args[++i]; }
                else if (args[i].StartsWith("--landform=")) { value = args[i]["--landform=".Length..]; }
                else { rest.Add(args[i]); continue; }
                // Enum.TryParse also accepts numeric text such as 1 or 7, so text that parses as
                // an int is rejected first, and IsDefined then rules out combined or out-of-range
                // values. Case is ignored, so Legacy and TERRACED both pass.
                if (!int.TryParse(value, out _) && Enum.TryParse<LandformKind>(value, true, out var parsed)
                    && Enum.IsDefined(parsed))
                {
                    landform = parsed;
                }
                else
                {
                    // Any other value, including the empty one left by --landform=, prints the
                    // value and ends the run with exit code 2.
                    Console.WriteLine($"--landform {value}: expected legacy or terraced");
                    return 2;
                }
            }
            // When the option appears more than once, the last valid value wins, but an invalid
            // one anywhere stops the run before this point.
            args = rest.ToArray();
        }

        // Self-test mode. Every tuning file is loaded from the content root once, ahead of the
        // child entry points and every suite. The exit code at the end is 0 when the summed count
        // is zero and 1 otherwise.
        if (args.Length != 0 && args[0] == "--selftest")
        {
            CombatTuning.Load(Paths.ContentRoot);
            WeatherTuning.Load(Paths.ContentRoot);
            StorageDials.Load(Paths.ContentRoot);
            FishingTuning.Load(Paths.ContentRoot);
            FarmingTuning.Load(Paths.ContentRoot);
            MiningTuning.Load(Paths.ContentRoot);
            SmithingTuning.Load(Paths.ContentRoot);
            LifeSkillTuning.Load(Paths.ContentRoot);
            // The optional suite name. With no name every suite runs. With a name, Gate skips
            // suites until the one with that name (case ignored), then runs it and every suite
            // after it, because a match clears only. A name that matches no gate that is reached
            // runs Physics alone.
            string? only = args.Length > 1 ? args[1] : null;
            // The child processes of two suites, before the gate.
            if (only == "Online homes (child)")
                return OnlineHomesSelfTest.RunChild(args);
            // Like the check above, this compares exactly, including case, unlike Gate, and the
            // whole argument list is handed to the child runner, which supplies the exit code.
            if (only == "Village twins (child)")
                return VillageTwinsSelfTest.RunChild(args);
            // Physics is not behind any gate, so it runs on every self-test invocation, and its
            // count is the starting value of bad.
            Console.WriteLine("Physics:");
            int bad = PhysicsSelfTest.Run();
            Console.WriteLine();
            // Every gated block follows one pattern: print a header, then add the suite's returned
            // count to bad. The blank line between blocks is written whether or not the block ran.
            if (Gate("Item pickup", ref only))
            {
                Console.WriteLine("Item pickup:");
                // Two check sets share the Item pickup gate, so naming Item pickup runs both of
                // them, and neither can be chosen alone by name; the other multi-call gates below
                // work the same way.
                bad += PhysicsSelfTest.RunPickupChecks();
                bad += PhysicsSelfTest.RunFullBagChecks();
            }
            Console.WriteLine();
            if (Gate("Item stats", ref only))
            {
                Console.WriteLine("Item stats:");
                bad += PhysicsSelfTest.RunItemStatsChecks();
            }
            Console.WriteLine();
            if (Gate("Held armour", ref only))
            {
                Console.WriteLine("Held armour:");
                bad += PhysicsSelfTest.RunHeldArmourChecks();
            }
            Console.WriteLine();
            if (Gate("The Forge", ref only))
            {
                Console.WriteLine("The Forge:");
                bad += PhysicsSelfTest.RunForgeChecks();
            }
            Console.WriteLine();
            if (Gate("The Armour Forge", ref only))
            {
                Console.WriteLine("The Armour Forge:");
                bad += PhysicsSelfTest.RunArmourForgeChecks();
            }
            Console.WriteLine();
            if (Gate("Swimming", ref only))
            {
                Console.WriteLine("Swimming:");
                bad += PhysicsSelfTest.RunSwimmingChecks();
            }
            Console.WriteLine();
            if (Gate("Day cycle", ref only))
            {
                Console.WriteLine("Day cycle:");
                bad += PhysicsSelfTest.RunDayCycleChecks();
            }
            Console.WriteLine();
            if (Gate("Save/load", ref only))
            {
                Console.WriteLine("Save/load:");
                bad += PhysicsSelfTest.RunSaveLoadChecks();
            }
            Console.WriteLine();
            if (Gate("Combat", ref only))
            {
                Console.WriteLine("Combat:");
                bad += PhysicsSelfTest.RunCombatChecks();
            }
            Console.WriteLine();
            // The Armour build gate sits inside Sheathing and is only reached once Sheathing's
            // gate has opened, by which point only is null. Armour build therefore runs whenever
            // Sheathing does, ahead of SheathSelfTest. Named on its own, Armour build matches no
            // gate that is reached.
            if (Gate("Sheathing", ref only))
            {
                Console.WriteLine("Sheathing:");
                Console.WriteLine();
                if (Gate("Armour build", ref only))
                {
                    Console.WriteLine("Armour build:");
                    bad += ArmourBuildSelfTest.Run();
                }
                bad += SheathSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Pose sheet", ref only))
            {
                Console.WriteLine("Pose sheet:");
                bad += PoseSheetSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Music", ref only))
            {
                Console.WriteLine("Music:");
                bad += PhysicsSelfTest.RunMusicChecks();
            }
            Console.WriteLine();
            if (Gate("Footsteps", ref only))
            {
                Console.WriteLine("Footsteps:");
                bad += FootstepSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Village banner", ref only))
            {
                Console.WriteLine("Village banner:");
                bad += PhysicsSelfTest.RunVillageBannerChecks();
            }
            Console.WriteLine();
            if (Gate("Doors", ref only))
            {
                Console.WriteLine("Doors:");
                // Doors runs the physics door checks and the door guard suite under one name.
                bad += PhysicsSelfTest.RunDoorChecks();
                bad += DoorGuardSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("NPC doors", ref only))
            {
                Console.WriteLine("NPC doors:");
                bad += NpcDoorsSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Building forge", ref only))
            {
                Console.WriteLine("Building forge:");
                // Building forge and building hold checks share one gate.
                bad += PhysicsSelfTest.RunBuildingForgeChecks();
                bad += PhysicsSelfTest.RunBuildingHoldChecks();
            }
            Console.WriteLine();
            if (Gate("Free-form buildings", ref only))
            {
                Console.WriteLine("Free-form buildings:");
                bad += FreeBuildingSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Building pieces", ref only))
            {
                Console.WriteLine("Building pieces:");
                bad += BuildingPiecesSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Free-form world", ref only))
            {
                Console.WriteLine("Free-form world:");
                bad += FreeBuildingWorldSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Settlement forge", ref only))
            {
                Console.WriteLine("Settlement forge:");
                // Six settlement-related check sets share this gate and run in the order shown.
                bad += PhysicsSelfTest.RunSettlementForgeChecks();
                bad += PhysicsSelfTest.RunPoiWallChecks();
                bad += PhysicsSelfTest.RunPoiTerraceChecks();
                bad += PhysicsSelfTest.RunSettlementHoldChecks();
                bad += PhysicsSelfTest.RunVillagePropChecks();
                bad += PhysicsSelfTest.RunVillageInstanceChecks();
            }
            Console.WriteLine();
            // This suite's child half is dispatched near the top under the name with the (child)
            // suffix; this gate uses the plain name.
            if (Gate("Village twins", ref only))
            {
                Console.WriteLine("Village twins:");
                bad += VillageTwinsSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Mob forge", ref only))
            {
                Console.WriteLine("Mob forge:");
                bad += PhysicsSelfTest.RunMobForgeChecks();
            }
            Console.WriteLine();
            if (Gate("Core Serpent", ref only))
            {
                Console.WriteLine("Core Serpent:");
                bad += SerpentSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Asset forge", ref only))
            {
                Console.WriteLine("Asset forge:");
                // Asset forge also runs the building interior, dungeon and POI tier checks.
                bad += PhysicsSelfTest.RunAssetForgeChecks();
                bad += PhysicsSelfTest.RunBuildingInteriorChecks();
                bad += PhysicsSelfTest.RunDungeonChecks();
                bad += EarthworksSelfTest.RunPoiTierChecks();
            }
            Console.WriteLine();
            if (Gate("Dungeon rooms", ref only))
            {
                Console.WriteLine("Dungeon rooms:");
                bad += PhysicsSelfTest.RunRoomCopyChecks();
            }
            Console.WriteLine();
            if (Gate("Dungeon pits", ref only))
            {
                Console.WriteLine("Dungeon pits:");
                bad += DungeonPitSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Dungeon theme", ref only))
            {
                Console.WriteLine("Dungeon theme:");
                bad += DungeonThemeSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Dungeon traps", ref only))
            {
                Console.WriteLine("Dungeon traps:");
                bad += DungeonTrapsSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Foe spawners", ref only))
            {
                Console.WriteLine("Foe spawners:");
                bad += PhysicsSelfTest.RunFoeSpawnerChecks();
            }
            Console.WriteLine();
            if (Gate("Ranged weapons", ref only))
            {
                Console.WriteLine("Ranged weapons:");
                bad += PhysicsSelfTest.RunRangedChecks();
            }
            Console.WriteLine();
            if (Gate("Bow string", ref only))
            {
                Console.WriteLine("Bow string:");
                bad += BowStringSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Spear throw", ref only))
            {
                Console.WriteLine("Spear throw:");
                bad += SpearThrowSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Spear aim-in", ref only))
            {
                Console.WriteLine("Spear aim-in:");
                bad += SpearAimInSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Animation kit", ref only))
            {
                Console.WriteLine("Animation kit:");
                bad += AnimationSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Blow table", ref only))
            {
                Console.WriteLine("Blow table:");
                bad += BlowTableSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Body frame", ref only))
            {
                Console.WriteLine("Body frame:");
                bad += BodyFrameSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Drawn is struck", ref only))
            {
                Console.WriteLine("Drawn is struck:");
                bad += DrawnStruckSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Swing flow", ref only))
            {
                Console.WriteLine("Swing flow:");
                bad += SwingFlowSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Strike feel", ref only))
            {
                Console.WriteLine("Strike feel:");
                bad += StrikeFeelSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Two hands", ref only))
            {
                Console.WriteLine("Two hands:");
                bad += TwoHandSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("All fours", ref only))
            {
                Console.WriteLine("All fours:");
                bad += AllFoursSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Creature blows", ref only))
            {
                Console.WriteLine("Creature blows:");
                bad += CreatureBlowSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Air smash", ref only))
            {
                Console.WriteLine("Air smash:");
                bad += AirSmashSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Charged attacks", ref only))
            {
                Console.WriteLine("Charged attacks:");
                bad += ChargeSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Dual pairs", ref only))
            {
                Console.WriteLine("Dual pairs:");
                bad += DualPairSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Pair drag", ref only))
            {
                Console.WriteLine("Pair drag:");
                bad += PairDragSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Shields", ref only))
            {
                Console.WriteLine("Shields:");
                bad += ShieldSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Stack drag", ref only))
            {
                Console.WriteLine("Stack drag:");
                bad += StackDragSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Wide sweeps", ref only))
            {
                Console.WriteLine("Wide sweeps:");
                bad += WideSweepSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Dagger set", ref only))
            {
                Console.WriteLine("Dagger set:");
                bad += DaggerSetSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Spear set", ref only))
            {
                Console.WriteLine("Spear set:");
                bad += SpearSetSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Pickaxe set", ref only))
            {
                Console.WriteLine("Pickaxe set:");
                bad += PickaxeSetSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Pickaxe mining", ref only))
            {
                Console.WriteLine("Pickaxe mining:");
                bad += PickaxeMiningSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Relics", ref only))
            {
                Console.WriteLine("Relics:");
                bad += RelicSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Dual blows", ref only))
            {
                Console.WriteLine("Dual blows:");
                bad += DualBlowSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Dual body", ref only))
            {
                Console.WriteLine("Dual body:");
                bad += DualBodySelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Dual strikes", ref only))
            {
                Console.WriteLine("Dual strikes:");
                bad += DualStrikeSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Dual creatures", ref only))
            {
                Console.WriteLine("Dual creatures:");
                bad += DualCreatureSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Title cards", ref only))
            {
                Console.WriteLine("Title cards:");
                bad += MakerNoteSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Merchant counter", ref only))
            {
                Console.WriteLine("Merchant counter:");
                bad += MerchantCounterSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Merchant looks", ref only))
            {
                Console.WriteLine("Merchant looks:");
                bad += MerchantLooksSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Fullscreen", ref only))
            {
                Console.WriteLine("Fullscreen:");
                bad += FullscreenSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Quiet runs", ref only))
            {
                Console.WriteLine("Quiet runs:");
                bad += QuietRunsSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Recording sound", ref only))
            {
                Console.WriteLine("Recording sound:");
                bad += RecordingSoundSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Ambient occlusion", ref only))
            {
                Console.WriteLine("Ambient occlusion:");
                bad += AmbientOcclusionSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Settings tabs", ref only))
            {
                Console.WriteLine("Settings tabs:");
                bad += SettingsTabsSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("DLSS", ref only))
            {
                Console.WriteLine("DLSS:");
                // A gate's name and the class it runs need not match: DLSS runs the upscale
                // self-test from the rendering namespace.
                bad += Belnozo.Rendering.Upscale.UpscaleSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Settings kept", ref only))
            {
                Console.WriteLine("Settings kept:");
                bad += SettingsKeptSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Title screen", ref only))
            {
                Console.WriteLine("Title screen:");
                bad += TitleScreenSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Online UI", ref only))
            {
                Console.WriteLine("Online UI:");
                bad += OnlineUiSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Online sign-in", ref only))
            {
                Console.WriteLine("Online sign-in:");
                bad += OnlineSignInSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Online creatures", ref only))
            {
                Console.WriteLine("Online creatures:");
                bad += OnlineCreaturesSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Wild balance", ref only))
            {
                Console.WriteLine("Wild balance:");
                bad += WildBalanceSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Online red flash", ref only))
            {
                Console.WriteLine("Online red flash:");
                bad += OnlineRedFlashSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Online guards", ref only))
            {
                Console.WriteLine("Online guards:");
                bad += OnlineGuardsSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Online POIs", ref only))
            {
                Console.WriteLine("Online POIs:");
                bad += OnlinePoisSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Online combat", ref only))
            {
                Console.WriteLine("Online combat:");
                bad += OnlineCombatSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Online groups", ref only))
            {
                Console.WriteLine("Online groups:");
                bad += OnlineGroupsSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Online dungeons", ref only))
            {
                Console.WriteLine("Online dungeons:");
                bad += OnlineDungeonsSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Online Gamemaker", ref only))
            {
                Console.WriteLine("Online Gamemaker:");
                bad += OnlineGamemakerSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Online sky", ref only))
            {
                Console.WriteLine("Online sky:");
                bad += OnlineWeatherSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Online vehicles", ref only))
            {
                Console.WriteLine("Online vehicles:");
                bad += OnlineVehiclesSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Storage", ref only))
            {
                Console.WriteLine("Storage:");
                bad += StorageSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Online reconcile", ref only))
            {
                Console.WriteLine("Online reconcile:");
                bad += OnlineReconcileSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Online group quests", ref only))
            {
                Console.WriteLine("Online group quests:");
                bad += OnlineGroupQuestsSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Online items", ref only))
            {
                Console.WriteLine("Online items:");
                bad += OnlineItemsSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Online fishing and cooking", ref only))
            {
                Console.WriteLine("Online fishing and cooking:");
                bad += OnlineFishingSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Online benches", ref only))
            {
                Console.WriteLine("Online benches:");
                bad += OnlineBenchesSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Online graves", ref only))
            {
                Console.WriteLine("Online graves:");
                bad += OnlineGravesSelfTest.Run();
            }
            Console.WriteLine();
            // The (child) form of this name is caught before the gate chain, and Online homes
            // (private) has its own gate right after this one.
            if (Gate("Online homes", ref only))
            {
                Console.WriteLine("Online homes:");
                bad += OnlineHomesSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Online homes (private)", ref only))
            {
                Console.WriteLine("Online homes (private):");
                bad += OnlineHomesPrivateSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Online homesteads", ref only))
            {
                Console.WriteLine("Online homesteads:");
                bad += OnlineHomesteadsSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Online storage", ref only))
            {
                Console.WriteLine("Online storage:");
                bad += OnlineStorageSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Online homestead content", ref only))
            {
                Console.WriteLine("Online homestead content:");
                bad += HomesteadSelfTest.RunOnlineContent();
            }
            Console.WriteLine();
            if (Gate("Online edits", ref only))
            {
                Console.WriteLine("Online edits:");
                // Both edit suites run under the one name.
                bad += OnlineEditsSelfTest.Run();
                bad += OnlineEditsReviewSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Online NPC doors", ref only))
            {
                Console.WriteLine("Online NPC doors:");
                bad += OnlineNpcDoorsSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Online story", ref only))
            {
                Console.WriteLine("Online story:");
                bad += OnlineStorySelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Online story fight xp", ref only))
            {
                Console.WriteLine("Online story fight xp:");
                bad += FightXpSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Online world boss", ref only))
            {
                Console.WriteLine("Online world boss:");
                bad += OnlineWorldBossSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Online progress", ref only))
            {
                Console.WriteLine("Online progress:");
                bad += OnlineProgressSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Online slam", ref only))
            {
                Console.WriteLine("Online slam:");
                bad += OnlineSlamSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Story bot", ref only))
            {
                Console.WriteLine("Story bot:");
                bad += StoryBotSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Online voice", ref only))
            {
                Console.WriteLine("Online voice:");
                bad += Belnozo.Online.Voice.VoiceSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Game update", ref only))
            {
                Console.WriteLine("Game update:");
                bad += GameUpdateSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Test build updates", ref only))
            {
                Console.WriteLine("Test build updates:");
                bad += GameUpdateSelfTest.RunTestBuilds();
            }
            Console.WriteLine();
            if (Gate("Title world", ref only))
            {
                Console.WriteLine("Title world:");
                bad += TitleWorldSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Intro", ref only))
            {
                Console.WriteLine("Intro:");
                bad += IntroSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("First quest", ref only))
            {
                Console.WriteLine("First quest:");
                bad += FirstQuestSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Wolf pack", ref only))
            {
                Console.WriteLine("Wolf pack:");
                bad += WolfPackSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Skeleton", ref only))
            {
                Console.WriteLine("Skeleton:");
                bad += SkeletonSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Shield lesson", ref only))
            {
                Console.WriteLine("Shield lesson:");
                bad += ShieldLessonSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("POI choice stability", ref only))
            {
                Console.WriteLine("POI choice stability:");
                bad += PoiChoiceSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Story farm", ref only))
            {
                Console.WriteLine("Story farm:");
                bad += PhysicsSelfTest.RunStoryFarmChecks();
            }
            Console.WriteLine();
            if (Gate("Story footing", ref only))
            {
                Console.WriteLine("Story footing:");
                bad += StoryFootingSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Unstuck", ref only))
            {
                Console.WriteLine("Unstuck:");
                bad += UnstuckSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Back on your feet", ref only))
            {
                Console.WriteLine("Back on your feet:");
                bad += StoryJourneySelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Flax and mills", ref only))
            {
                Console.WriteLine("Flax and mills:");
                bad += FlaxMillSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Farming", ref only))
            {
                Console.WriteLine("Farming:");
                bad += FarmSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Farming placement", ref only))
            {
                Console.WriteLine("Farming placement:");
                bad += FarmPlacementSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Public farms", ref only))
            {
                Console.WriteLine("Public farms:");
                bad += PublicFarmSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Farming skill", ref only))
            {
                Console.WriteLine("Farming skill:");
                bad += FarmingSkillSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Smithing skill", ref only))
            {
                Console.WriteLine("Smithing skill:");
                bad += SmithingSkillSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Life skills", ref only))
            {
                Console.WriteLine("Life skills:");
                bad += LifeSkillsSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Character tab", ref only))
            {
                Console.WriteLine("Character tab:");
                bad += LevelsScreenSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Bag window", ref only))
            {
                Console.WriteLine("Bag window:");
                bad += InventoryWindowSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Journal window", ref only))
            {
                Console.WriteLine("Journal window:");
                bad += JournalWindowSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Skills window", ref only))
            {
                Console.WriteLine("Skills window:");
                bad += SkillsWindowSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Merchant window", ref only))
            {
                Console.WriteLine("Merchant window:");
                bad += MerchantWindowSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Bank window", ref only))
            {
                Console.WriteLine("Bank window:");
                bad += BankWindowSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Map window", ref only))
            {
                Console.WriteLine("Map window:");
                bad += MapWindowSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("3D thumbnails", ref only))
            {
                Console.WriteLine("3D thumbnails:");
                bad += ItemThumbnailSelfTest.Run();
            }
            Console.WriteLine();
            // The homestead suites below have no blank lines between them, so their output runs
            // together. Each still has its own gate and can be named as the starting point.
            if (Gate("Homesteads (contract)", ref only))
            {
                Console.WriteLine("Homesteads (contract):");
                bad += HomesteadSelfTest.RunContract();
            }
            if (Gate("Homestead wild", ref only))
            {
                Console.WriteLine("Homestead wild:");
                bad += HomesteadSelfTest.RunWild();
            }
            if (Gate("Homestead deed", ref only))
            {
                Console.WriteLine("Homestead deed:");
                bad += HomesteadSelfTest.RunDeed();
            }
            if (Gate("Homestead engine", ref only))
            {
                Console.WriteLine("Homestead engine:");
                bad += HomesteadSelfTest.RunEngine();
            }
            if (Gate("Drafter", ref only))
            {
                Console.WriteLine("Drafter:");
                bad += HomesteadSelfTest.RunDrafter();
            }
            if (Gate("Homestead claim", ref only))
            {
                Console.WriteLine("Homestead claim:");
                bad += HomesteadSelfTest.RunClaim();
            }
            if (Gate("Homestead integration", ref only))
            {
                Console.WriteLine("Homestead integration:");
                bad += HomesteadSelfTest.RunIntegration();
            }
            if (Gate("Homestead edit", ref only))
            {
                Console.WriteLine("Homestead edit:");
                bad += HomesteadSelfTest.RunEdit();
            }
            if (Gate("Homestead buildings", ref only))
            {
                Console.WriteLine("Homestead buildings:");
                bad += HomesteadSelfTest.RunBuildings();
            }
            if (Gate("Homestead roads", ref only))
            {
                Console.WriteLine("Homestead roads:");
                bad += HomesteadSelfTest.RunRoads();
            }
            if (Gate("Homestead plots", ref only))
            {
                Console.WriteLine("Homestead plots:");
                bad += HomesteadSelfTest.RunPlots();
            }
            if (Gate("Homestead walls", ref only))
            {
                Console.WriteLine("Homestead walls:");
                bad += HomesteadSelfTest.RunWalls();
            }
            if (Gate("Drafting table", ref only))
            {
                Console.WriteLine("Drafting table:");
                bad += HomesteadSelfTest.RunDraftingTable();
            }
            if (Gate("Homestead balloon", ref only))
            {
                Console.WriteLine("Homestead balloon:");
                bad += HomesteadSelfTest.RunBalloon();
            }
            if (Gate("Homestead audit", ref only))
            {
                Console.WriteLine("Homestead audit:");
                bad += HomesteadSelfTest.RunAudit();
            }
            if (Gate("Homestead dials", ref only))
            {
                Console.WriteLine("Homestead dials:");
                bad += HomesteadSelfTest.RunDials();
            }
            if (Gate("Homestead special building", ref only))
            {
                Console.WriteLine("Homestead special building:");
                bad += HomesteadSelfTest.RunSpecial();
            }
            Console.WriteLine();
            if (Gate("Autosave", ref only))
            {
                Console.WriteLine("Autosave:");
                bad += AutosaveSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Loading screens", ref only))
            {
                Console.WriteLine("Loading screens:");
                bad += LoadingSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Vehicles", ref only))
            {
                Console.WriteLine("Vehicles:");
                bad += PhysicsSelfTest.RunVehicleChecks();
            }
            Console.WriteLine();
            if (Gate("World rings", ref only))
            {
                Console.WriteLine("World rings:");
                // Seven physics check sets share the World rings gate.
                bad += PhysicsSelfTest.RunRingChecks();
                bad += PhysicsSelfTest.RunTrainingChecks();
                bad += PhysicsSelfTest.RunDropChecks();
                bad += PhysicsSelfTest.RunMobAiChecks();
                bad += PhysicsSelfTest.RunDungeonExitChecks();
                bad += PhysicsSelfTest.RunBossFightChecks();
                bad += PhysicsSelfTest.RunPoiChestChecks();
            }
            Console.WriteLine();
            if (Gate("Raised packs", ref only))
            {
                Console.WriteLine("Raised packs:");
                bad += PhysicsSelfTest.RunRaisedPackChecks();
            }
            Console.WriteLine();
            if (Gate("Great Elderbough", ref only))
            {
                Console.WriteLine("Great Elderbough:");
                bad += PhysicsSelfTest.RunGreatBoughChecks();
            }
            Console.WriteLine();
            if (Gate("Ember Spire", ref only))
            {
                Console.WriteLine("Ember Spire:");
                bad += PhysicsSelfTest.RunEmberSpireChecks();
            }
            Console.WriteLine();
            if (Gate("Bough monkey voices", ref only))
            {
                Console.WriteLine("Bough monkey voices:");
                bad += PhysicsSelfTest.RunMonkeyVoiceChecks();
            }
            Console.WriteLine();
            if (Gate("Loot rarity", ref only))
            {
                Console.WriteLine("Loot rarity:");
                bad += PhysicsSelfTest.RunLootRarityChecks();
            }
            Console.WriteLine();
            if (Gate("Map POIs", ref only))
            {
                Console.WriteLine("Map POIs:");
                bad += PhysicsSelfTest.RunMapPoiChecks();
            }
            Console.WriteLine();
            if (Gate("Resources", ref only))
            {
                Console.WriteLine("Resources:");
                bad += PhysicsSelfTest.RunResourceChecks();
                bad += PhysicsSelfTest.RunBenchChecks();
            }
            Console.WriteLine();
            if (Gate("Wild flax", ref only))
            {
                Console.WriteLine("Wild flax:");
                bad += PhysicsSelfTest.RunWildFlaxChecks();
            }
            Console.WriteLine();
            if (Gate("It was an ambush", ref only))
            {
                Console.WriteLine("It was an ambush:");
                bad += IncidentSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Death and sleep", ref only))
            {
                Console.WriteLine("Death and sleep:");
                bad += DeathSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("A full set of gear", ref only))
            {
                Console.WriteLine("A full set of gear:");
                bad += GearSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Bandit raid", ref only))
            {
                Console.WriteLine("Bandit raid:");
                bad += RaidSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Leather and stone", ref only))
            {
                Console.WriteLine("Leather and stone:");
                bad += LeatherStoneSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Payback", ref only))
            {
                Console.WriteLine("Payback:");
                bad += PaybackSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Payback walls", ref only))
            {
                Console.WriteLine("Payback walls:");
                bad += PaybackWallsSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Fight resume", ref only))
            {
                Console.WriteLine("Fight resume:");
                bad += FightResumeSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Drop dupe", ref only))
            {
                Console.WriteLine("Drop dupe:");
                bad += DropDupeSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Fight commerce", ref only))
            {
                Console.WriteLine("Fight commerce:");
                bad += FightCommerceSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Burned camp", ref only))
            {
                Console.WriteLine("Burned camp:");
                bad += BurnedCampSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("World boss", ref only))
            {
                Console.WriteLine("World boss:");
                bad += WorldBossSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Quest rewards", ref only))
            {
                Console.WriteLine("Quest rewards:");
                bad += QuestRewardSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Update notes", ref only))
            {
                Console.WriteLine("Update notes:");
                bad += UpdateNotesSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Area clearing", ref only))
            {
                Console.WriteLine("Area clearing:");
                bad += AreaClearingSelfTest.Run();
                bad += SettlerGearSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Mill beat", ref only))
            {
                Console.WriteLine("Mill beat:");
                bad += MillBeatSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("POI deaths", ref only))
            {
                Console.WriteLine("POI deaths:");
                bad += PoiDeathSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Play XP", ref only))
            {
                Console.WriteLine("Play XP:");
                bad += PlayXpSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Enraged and swing stamina", ref only))
            {
                Console.WriteLine("Enraged and swing stamina:");
                bad += EnragedSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Mob infighting", ref only))
            {
                Console.WriteLine("Mob infighting:");
                bad += MobInfightSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Fisherman hut", ref only))
            {
                Console.WriteLine("Fisherman hut:");
                bad += FishermanHutSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Area cleared card", ref only))
            {
                Console.WriteLine("Area cleared card:");
                bad += AreaClearedCardSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Quest map marks", ref only))
            {
                Console.WriteLine("Quest map marks:");
                bad += QuestMapMarksSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("No pause", ref only))
            {
                Console.WriteLine("No pause:");
                bad += NoPauseSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Library screens", ref only))
            {
                Console.WriteLine("Library screens:");
                bad += OfficialScreensSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Pause menu", ref only))
            {
                Console.WriteLine("Pause menu:");
                bad += PauseMenuSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Village spawn fence", ref only))
            {
                Console.WriteLine("Village spawn fence:");
                bad += VillageSpawnFenceSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Village siting", ref only))
            {
                Console.WriteLine("Village siting:");
                bad += VillageSitingSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Town boards", ref only))
            {
                Console.WriteLine("Town boards:");
                bad += PhysicsSelfTest.RunTownBoardChecks();
            }
            Console.WriteLine();
            if (Gate("Mayor contract", ref only))
            {
                Console.WriteLine("Mayor contract:");
                bad += MayorContractSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Village edits", ref only))
            {
                Console.WriteLine("Village edits:");
                bad += VillageEditSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Mayor rules", ref only))
            {
                Console.WriteLine("Mayor rules:");
                bad += MayorRulesSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Mayor taxes", ref only))
            {
                Console.WriteLine("Mayor taxes:");
                bad += MayorTaxesSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Village tiers", ref only))
            {
                Console.WriteLine("Village tiers:");
                bad += VillageTiersSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Mayor integration", ref only))
            {
                Console.WriteLine("Mayor integration:");
                bad += MayorIntegrationSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Mayor SP", ref only))
            {
                Console.WriteLine("Mayor SP:");
                bad += MayorSpSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Mayor desk", ref only))
            {
                Console.WriteLine("Mayor desk:");
                bad += MayorDeskSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Mayor assistant", ref only))
            {
                Console.WriteLine("Mayor assistant:");
                bad += MayorAssistantSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Mayor wire", ref only))
            {
                Console.WriteLine("Mayor wire:");
                bad += MayorWireSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Mayor elections", ref only))
            {
                Console.WriteLine("Mayor elections:");
                bad += MayorElectionsSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Online mayor", ref only))
            {
                Console.WriteLine("Online mayor:");
                bad += OnlineMayorSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Achievements", ref only))
            {
                Console.WriteLine("Achievements:");
                bad += PhysicsSelfTest.RunAchievementChecks();
            }
            Console.WriteLine();
            if (Gate("Quest journal", ref only))
            {
                Console.WriteLine("Quest journal:");
                bad += PhysicsSelfTest.RunQuestJournalChecks();
            }
            Console.WriteLine();
            if (Gate("NPC dialogue", ref only))
            {
                Console.WriteLine("NPC dialogue:");
                bad += PhysicsSelfTest.RunDialogueChecks();
            }
            Console.WriteLine();
            if (Gate("NPC babble", ref only))
            {
                Console.WriteLine("NPC babble:");
                bad += BabbleSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Townsfolk", ref only))
            {
                Console.WriteLine("Townsfolk:");
                bad += BystanderSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("NPC gender", ref only))
            {
                Console.WriteLine("NPC gender:");
                bad += PhysicsSelfTest.RunGenderChecks();
            }
            Console.WriteLine();
            // Abilities and Skill tiers print no header line here, and no blank line separates
            // them.
            if (Gate("Abilities", ref only))
            {
                bad += AbilitySelfTest.RunAbilityChecks();
            }
            if (Gate("Skill tiers", ref only))
            {
                bad += PhysicsSelfTest.RunSkillTierChecks();
            }
            Console.WriteLine();
            if (Gate("Ability tiers (ground)", ref only))
            {
                Console.WriteLine("Ability tiers (ground):");
                bad += AbilityTierGroundSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Ability tiers (moves)", ref only))
            {
                Console.WriteLine("Ability tiers (moves):");
                bad += AbilityTierMovesSelfTest.Run();
            }
            // The character creator also prints no header here, and World generation follows it
            // without a blank line.
            if (Gate("The character creator", ref only))
            {
                bad += CharacterSelfTest.RunCharacterChecks();
            }
            if (Gate("World generation", ref only))
            {
                Console.WriteLine("World generation:");
                // World generation also runs the village rim checks from the earthworks suite.
                bad += WorldSelfTest.Run();
                bad += EarthworksSelfTest.RunVillageRimChecks();
            }
            Console.WriteLine();
            if (Gate("World generation: sea ground", ref only))
            {
                Console.WriteLine("World generation: sea ground:");
                bad += SeaGroundSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Landforms", ref only))
            {
                Console.WriteLine("Landforms:");
                bad += LandformSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Water crossings and mountain passes", ref only))
            {
                Console.WriteLine("Water crossings and mountain passes:");
                bad += WorldSelfTest.RunWaterCrossings();
            }
            Console.WriteLine();
            if (Gate("River network", ref only))
            {
                Console.WriteLine("River network:");
                bad += Belnozo.World.Rivers.RiverNetworkSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Far country", ref only))
            {
                Console.WriteLine("Far country:");
                bad += FarCountrySelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Floating islands", ref only))
            {
                Console.WriteLine("Floating islands:");
                bad += FloatingIslandSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Farlands", ref only))
            {
                Console.WriteLine("Farlands:");
                bad += Belnozo.World.Farlands.FarlandsSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Food and the oven", ref only))
            {
                Console.WriteLine("Food and the oven:");
                bad += PhysicsSelfTest.RunFoodChecks();
            }
            Console.WriteLine();
            if (Gate("Fishing", ref only))
            {
                Console.WriteLine("Fishing:");
                bad += FishingSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Fishing skill", ref only))
            {
                Console.WriteLine("Fishing skill:");
                bad += FishingSkillSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Fishing huts", ref only))
            {
                Console.WriteLine("Fishing huts:");
                bad += FisherHutSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Lighting", ref only))
            {
                Console.WriteLine("Lighting:");
                bad += PhysicsSelfTest.RunLightingChecks();
            }
            Console.WriteLine();
            if (Gate("Weather", ref only))
            {
                Console.WriteLine("Weather:");
                bad += WeatherSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Ambient air", ref only))
            {
                Console.WriteLine("Ambient air:");
                bad += AmbientAirSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Nature sounds", ref only))
            {
                Console.WriteLine("Nature sounds:");
                bad += NatureSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("HD water", ref only))
            {
                Console.WriteLine("HD water:");
                bad += WaterSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("River current", ref only))
            {
                Console.WriteLine("River current:");
                bad += RiverCurrentSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Gear shine", ref only))
            {
                Console.WriteLine("Gear shine:");
                bad += GearShineSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Weapon effects", ref only))
            {
                Console.WriteLine("Weapon effects:");
                bad += WeaponEffectSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Flora", ref only))
            {
                Console.WriteLine("Flora:");
                bad += Belnozo.World.Flora.FloraSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("View distance WP8", ref only))
            {
                Console.WriteLine("View distance WP8:");
                bad += ViewDistanceWp8SelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("View distance WP10", ref only))
            {
                Console.WriteLine("View distance WP10:");
                bad += ViewDistanceWp10SelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Smooth view", ref only))
            {
                Console.WriteLine("Smooth view:");
                bad += ViewDistanceSmoothSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("View distance probes", ref only))
            {
                Console.WriteLine("View distance probes:");
                bad += ViewDistanceProbeSelfTest.Run();
            }
            Console.WriteLine();
            if (Gate("Parallel planning", ref only))
            {
                Console.WriteLine("Parallel planning:");
                bad += ParallelPlanningSelfTest.Run();
            }
            // From here to the end, the gates have no blank lines between them.
            if (Gate("View distance WP2", ref only))
            {
                Console.WriteLine("View distance WP2:");
                bad += ViewDistanceWp2SelfTest.Run();
            }
            if (Gate("Terrain arena", ref only))
            {
                Console.WriteLine("Terrain arena:");
                bad += TerrainArenaSelfTest.Run();
            }
            if (Gate("Far country rendering", ref only))
            {
                Console.WriteLine("Far country rendering:");
                bad += Belnozo.World.Lod.LodRenderSelfTest.Run();
            }
            if (Gate("Far country tiles", ref only))
            {
                Console.WriteLine("Far country tiles:");
                // Two LOD suites share the Far country tiles gate.
                bad += LodSelfTest.Run();
                bad += LodTreeSelfTest.Run();
            }
            if (Gate("View distance WP12", ref only))
            {
                Console.WriteLine("View distance WP12:");
                bad += ViewDistanceWp12SelfTest.Run();
            }
            // Exit code 0 only when the summed counts come to zero; any other total gives 1.
            return bad == 0 ? 0 : 1;
        }

        // From here each tool is picked by its first argument. A later branch with the same first
        // argument is only reached when an earlier one's count or numbers did not fit, as with
        // --poishot, --poielev and --makesounds.
        if (args.Length >= 1 && args[0] == "--wild")
            return Belnozo.Core.HomesteadCli.Wild(args);
        if (args.Length >= 1 && args[0] == "--homesteadcost")
            return Belnozo.Core.HomesteadCli.Cost(args);
        if (args.Length >= 1 && args[0] == "--homesteadshot")
            return Belnozo.Core.HomesteadCli.Shot(args);
        if (args.Length >= 1 && args[0] == "--drafters")
            return Belnozo.Core.HomesteadCli.Drafters(args);

        // Tools like this one get the whole array, flag included, and parse their own arguments.
        if (args.Length != 0 && args[0] == "--library")
            return Belnozo.Core.OfficialCli.Run(args);

        if (args.Length != 0 && args[0] == "--remoteshot")
            return Belnozo.Core.RemoteShot.Run(args);

        if (args.Length != 0 && args[0] == "--chatshot")
            return Belnozo.Core.ChatShot.Run(args);

        if (args.Length != 0 && args[0] == "--partyshot")
            return Belnozo.Core.GroupShot.RunParty(args);

        if (args.Length != 0 && args[0] == "--socialshot")
            return Belnozo.Core.GroupShot.RunSocial(args);

        if (args.Length != 0 && args[0] == "--posesheet")
            return Belnozo.Core.PoseSheet.Run(args);

        if (args.Length != 0 && args[0] == "--walksheet")
            return Belnozo.Core.CreatureClipSheet.RunWalk(args);

        if (args.Length != 0 && args[0] == "--serpentsheet")
            return Belnozo.Core.SerpentSheet.Run(args);

        if (args.Length != 0 && args[0] == "--worldprint")
        {
            // The seed defaults to 4242 and the radius to 4. A radius outside 1 to 64 is clamped,
            // so --worldprint 7 500 uses 64, and a non-numeric value falls back to its default
            // rather than failing.
            int seed = args.Length > 1 && int.TryParse(args[1], out int s) ? s : 4242;
            int radius = args.Length > 2 && int.TryParse(args[2], out int r) ? Math.Clamp(r, 1, 64) : 4;
            WorldPrint.Run(seed, radius);
            return 0;
        }

        // All four numbers must parse or the branch is passed over. The last one is clamped to
        // 3..64 before the probe runs, so 2 becomes 3.
        if (args.Length >= 5 && args[0] == "--chunkcost"
            && int.TryParse(args[1], out int chunkcostSeed)
            && int.TryParse(args[2], out int chunkcostCx) && int.TryParse(args[3], out int chunkcostCz)
            && int.TryParse(args[4], out int chunkcostCy))
        {
            StreamProbe.ChunkCost(chunkcostSeed, chunkcostCx, chunkcostCz, Math.Clamp(chunkcostCy, 3, 64));
            return 0;
        }

        if (args.Length >= 5 && args[0] == "--columncost"
            && int.TryParse(args[1], out int columncostSeed)
            && int.TryParse(args[2], out int columncostCx) && int.TryParse(args[3], out int columncostCz)
            && int.TryParse(args[4], out int columncostVisible))
        {
            // An optional pass count, default 3, clamped to 1..20. The visible value is clamped to
            // 3..64, as in --chunkcost.
            int passes = args.Length > 5 && int.TryParse(args[5], out int columncostPasses)
                ? Math.Clamp(columncostPasses, 1, 20) : 3;
            ColumnGenerateProbe.Run(columncostSeed, columncostCx, columncostCz,
                Math.Clamp(columncostVisible, 3, 64), passes);
            return 0;
        }

        if (args.Length >= 5 && args[0] == "--streamcost"
            && int.TryParse(args[1], out int streamcostSeed)
            && int.TryParse(args[2], out int streamcostCx) && int.TryParse(args[3], out int streamcostCz)
            && int.TryParse(args[4], out int streamcostRadius))
        {
            // The worker count defaults to two fewer than the processor count but never below 4:
            // 12 processors give 10, and 4 give 4. An explicit value is clamped to 1..64.
            int jobs = args.Length > 5 && int.TryParse(args[5], out int streamcostJobs)
                ? Math.Clamp(streamcostJobs, 1, 64) : Math.Max(4, Environment.ProcessorCount - 2);
            // The radius is clamped to 1..128, and the run gets a 15-minute limit and writes its
            // report to the console.
            StreamProbe.StreamCost(streamcostSeed, streamcostCx, streamcostCz,
                Math.Clamp(streamcostRadius, 1, 128), jobs, TimeSpan.FromMinutes(15), Console.Out);
            return 0;
        }

        if (args.Length >= 3 && args[0] == "--titlescan"
            && int.TryParse(args[1], out int titlescanSeed) && int.TryParse(args[2], out int titlescanSamples))
        {
            // Returns the scan's own exit code rather than 0.
            return TitleWorldProbe.Scan(titlescanSeed, titlescanSamples, Console.Out);
        }

        if (args.Length >= 3 && args[0] == "--landfallscan"
            && int.TryParse(args[1], out int landfallscanSeed) && int.TryParse(args[2], out int landfallscanSamples))
        {
            return Belnozo.Core.Intro.Landfall.Scan(landfallscanSeed, landfallscanSamples, Console.Out);
        }

        if (args.Length >= 3 && args[0] == "--farmscan"
            && int.TryParse(args[1], out int farmscanSeed) && int.TryParse(args[2], out int farmscanSamples))
            return StoryFarmstead.Scan(farmscanSeed, farmscanSamples, Console.Out);

        // Needs at least one argument after the flag; the flag alone falls through to later
        // branches.
        if (args.Length >= 2 && args[0] == "--farmshot")
            return Belnozo.Core.Intro.FarmShot.Run(args);

        if (args.Length >= 1 && args[0] == "--farlandsmap")
            return FarlandsReport.Run(args);

        if (args.Length >= 1 && args[0] == "--farlandscost")
            return FarlandsCost.Run(args);

        if (args.Length >= 1 && args[0] == "--farlandspois")
            return FarlandsPoiTools.Run(args);

        if (args.Length >= 1 && args[0] == "--farlandsislands")
            return FarlandsIslandTools.Run(args);

        if (args.Length >= 1 && args[0] == "--lodelevation")
            return FarlandsLodTools.Run(args);

        if (args.Length >= 1 && args[0] == "--farlandssurvey")
            return FarlandsLodTools.Survey(args);

        if (args.Length >= 1 && args[0] == "--farlandsarena")
            return FarlandsArenaProbe.Run(args);

        if (args.Length >= 1 && args[0] == "--poiforgeshot")
            return PoiForgeShot.Run(args);

        if (args.Length >= 1 && args[0] == "--poiplaceshot")
            return PoiPlaceShot.Run(args);

        if (args.Length >= 1 && args[0] == "--farlandshash")
            return FarlandsHash.Run(args);

        // --wyngate is --spot with the name fixed, so every later position shifts down by one:
        // --wyngate 8000 3 and --spot Wyngate 8000 3 ask for the same search. Search defaults to
        // 16384 and top to 1, and --spot with no name passes an empty name.
        if (args.Length >= 1 && (args[0] == "--spot" || args[0] == "--wyngate"))
        {
            string name = args[0] == "--wyngate" ? "Wyngate" : (args.Length > 1 ? args[1] : "");
            int search = args.Length > (args[0] == "--wyngate" ? 1 : 2)
                && int.TryParse(args[args[0] == "--wyngate" ? 1 : 2], out int s) ? s : 16384;
            int top = args.Length > (args[0] == "--wyngate" ? 2 : 3)
                && int.TryParse(args[args[0] == "--wyngate" ? 2 : 3], out int t) ? t : 1;
            return TitleSpotProbe.Run(name, search, top, Console.Out);
        }

        if (args.Length >= 2 && args[0] == "--titlepatrol")
        {
            // The defaults span x -40..40 and z -20..40. Each bound is parsed on its own, so a bad
            // one keeps its default while the others still apply.
            return TitlePatrolProbe.Run(args[1],
                args.Length > 2 && int.TryParse(args[2], out int x0) ? x0 : -40,
                args.Length > 3 && int.TryParse(args[3], out int x1) ? x1 : 40,
                args.Length > 4 && int.TryParse(args[4], out int z0) ? z0 : -20,
                args.Length > 5 && int.TryParse(args[5], out int z1) ? z1 : 40,
                Console.Out);
        }

        if (args.Length >= 1 && args[0] == "--titleworld")
        {
            // Kind defaults to a dot, and the seed is passed as null when absent or not a number.
            string kind = args.Length > 1 ? args[1] : ".";
            TextWriter writer = Console.Out;
            int? seed = args.Length > 2 && int.TryParse(args[2], out int seedValue)
                ? seedValue : null;
            return TitleWorldProbe.Run(kind, writer, seed);
        }

        if (args.Length >= 2 && args[0] == "--worldstart"
            && int.TryParse(args[1], out int ws_seed))
        {
            // The start spot defaults to x 0, z -512. Jobs use the same default and 1..64 clamp as
            // --streamcost, and the budget defaults to 200, clamped to 1..100000.
            int wsAt = args.Length > 2 && int.TryParse(args[2], out int wsx) ? wsx : 0;
            int wsAz = args.Length > 3 && int.TryParse(args[3], out int wsz) ? wsz : -512;
            int wsJobs = args.Length > 4 && int.TryParse(args[4], out int wsj)
                ? Math.Clamp(wsj, 1, 64) : Math.Max(4, Environment.ProcessorCount - 2);
            int wsBudget = args.Length > 5 && int.TryParse(args[5], out int wsb)
                ? Math.Clamp(wsb, 1, 100_000) : 200;

            // The report gets a 5-minute limit and writes to the console.
            WorldStartReport.Run(ws_seed, wsAt, wsAz, wsJobs, wsBudget,
                TimeSpan.FromMinutes(5), Console.Out);
            return 0;
        }

        if (args.Length != 0 && args[0] == "--clipsheet")
        {
            return CreatureClipSheet.Run(args);
        }


        if (args.Length != 0 && args[0] == "--villagesites")
        {
            // Parse returns a nullable three-part tuple. Null means the arguments did not fit, and
            // the usage line is printed with exit code 2.
            var call = VillageSitesReport.Parse(args);
            if (call is null)
            {
                Console.WriteLine("usage: Belnozo --villagesites seed [live|none|synthetic] [dump.txt]");
                return 2;
            }
            return VillageSitesReport.Run(call.Value.Item1, call.Value.Item2, call.Value.Item3, Console.Out);
        }

        if (args.Length != 0 && args[0] == "--renderprobe")
        {
            // A null request means the arguments did not parse. The usage text lists the named
            // sites from WorldPrint.Sites, and the run exits with 1, where most usage errors here
            // use 2.
            var probe = RenderProbeRequest.Parse(args);
            if (probe is null)
            {
                Console.WriteLine(
                    "Usage: Belnozo --renderprobe <chunks> [site] [post on|off] [res <WxH|1080p|1440p|4k>] [threads <n>] [supersample <factor>] [opaquerepeat <n>]"
                    + " [pace on|off]; site is x,z or one of: "
                    + string.Join(", ", WorldPrint.Sites.Select(s => s.Name)));
                return 1;
            }
            // The runtime reads DOTNET_GCHeapCount only at startup, so the
            // process is started again with it set (hex, as configuration
            // requires) rather than this one trying to set it too late.
            if (probe.ThreadCap is { } cap)
            {
                // The value from HexFor is compared as text with the current DOTNET_GCHeapCount,
                // case ignored, so a process already started with that value counts as applied.
                string hex = ProbeGcHeaps.HexFor(cap);
                string? exe = Environment.ProcessPath;
                // IsAppHost gets the process path and the entry assembly's name. A relaunch is
                // only attempted when it reports true, because that path is the one started again.
                bool appHost = ProbeGcHeaps.IsAppHost(exe, System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name);
                bool applied = string.Equals(Environment.GetEnvironmentVariable("DOTNET_GCHeapCount"), hex,
                    StringComparison.OrdinalIgnoreCase);
                // The marker makes the single relaunch terminal: a process that
                // was itself relaunched never starts another.
                bool prepared = applied
                    || Environment.GetEnvironmentVariable("BELNOZO_GC_RELAUNCHED") == "1";
                // When not prepared and running as the app host, the same executable is started
                // again with the original launchArgs rather than the stripped args, so the child
                // strips and applies the same global flags itself. Arguments that contain a space
                // are wrapped in quotes when joined.
                if (!prepared && appHost)
                {
                    // Everything is forwarded, and the child writes to this console.
                    var relaunch = new ProcessStartInfo(exe!,
                        string.Join(' ', launchArgs.Select(a => a.Contains(' ') ? $"\"{a}\"" : a)))
                    {
                        // No shell execute and no redirection, so the child writes to this console
                        // and inherits this environment, plus the two variables set below.
                        UseShellExecute = false,
                    };
                    relaunch.EnvironmentVariables["DOTNET_GCHeapCount"] = hex;
                    relaunch.EnvironmentVariables["BELNOZO_GC_RELAUNCHED"] = "1";
                    Console.WriteLine($"threads {cap}: relaunching with DOTNET_GCHeapCount={hex}"
                        + $" (hex for {cap}) so the GC's own heap count is capped as well as the world's job pool");
                    // This process only waits, then passes the child's exit code through; it runs
                    // no probe itself.
                    using var child = Process.Start(relaunch)!;
                    child.WaitForExit();
                    return child.ExitCode;
                }
                // The probe also runs here without a relaunch when already prepared, with no
                // message. Only when the process is not the app host does it print this notice and
                // cap just the world's job pool.
                if (!prepared)
                    Console.WriteLine($"threads {cap}: not started as the game's own executable, so the GC's heap count"
                        + " is left alone and only the world's job pool is capped - the summary says so too");
            }
            try
            {
                // Hitch logging is first read from the environment, and only if that left it off
                // is it switched on with 30, so a setting from the environment wins.
                HitchLog.FromEnvironment();
                if (!HitchLog.Enabled)
                    HitchLog.EnableFor(30);
                // SustainedLowLatency asks the GC to avoid blocking full collections where it can,
                // for the rest of the process.
                GCSettings.LatencyMode = GCLatencyMode.SustainedLowLatency;
                // The probe always runs on seed 4242 at the request's spawn, and the request is
                // handed to the game through its Probe property before Run.
                using var game = new Game(4242, probe.Spawn) { Probe = probe };
                game.Run();
                // Run can return normally with a fault recorded. Both that case and a thrown
                // exception are passed to Crash.Report, and the exit code is 1.
                if (game.Faulted is Exception renderProbeCrash)
                {
                    Crash.Report(renderProbeCrash);
                    return 1;
                }
                return 0;
            }
            catch (Exception e)
            {
                Crash.Report(e);
                return 1;
            }
        }

        if (args.Length >= 6 && args[0] == "--vdcoverage"
            && int.TryParse(args[1], out int visible) && int.TryParse(args[2], out int cx0)
            && int.TryParse(args[3], out int cz0) && int.TryParse(args[4], out int cx1)
            && int.TryParse(args[5], out int cz1))
        {
            // Workers default to the LOD pool's recommended count and rebuilds to 250; neither is
            // clamped.
            int vdWorkers = args.Length > 6 && int.TryParse(args[6], out int parsedWorkers) ? parsedWorkers : Belnozo.World.Lod.LodWorkers.RecommendedWorkerCount;
            int rebuilds = args.Length > 7 && int.TryParse(args[7], out int parsedRebuilds) ? parsedRebuilds : 250;
            Belnozo.World.Lod.LodCoverageProbe.Run(visible, cx0, cz0, cx1, cz1, vdWorkers, rebuilds);
            return 0;
        }

        // args[1] is passed on as text and is not parsed here; only args[2] to args[4] must be
        // integers.
        if (args.Length >= 5 && args[0] == "--lodcost" && int.TryParse(args[2], out int lodx)
            && int.TryParse(args[3], out int lodx0) && int.TryParse(args[4], out int lodz0))
        {
            int batch = args.Length > 5 && int.TryParse(args[5], out int b) ? b : 48;
            int scoutWorkers = args.Length > 6 && int.TryParse(args[6], out int parsedWorkers) ? parsedWorkers : Belnozo.World.Lod.LodWorkers.RecommendedWorkerCount;
            Belnozo.World.Lod.LodProbe.Run(args[1], lodx, lodx0, lodz0, batch, scoutWorkers);
            return 0;
        }

        if (args.Length >= 4 && args[0] == "--lodtile" && int.TryParse(args[1], out int ltSeed)
            && int.TryParse(args[2], out int ltLox) && int.TryParse(args[3], out int ltLoz))
        {
            // Stride defaults to 2. A tile spans 32 columns per stride step, so stride 2 covers
            // 64, and the asked-for corner is put on that grid with FloorDiv: with stride 2, x 100
            // becomes 64.
            int stride = args.Length > 4 && int.TryParse(args[4], out int s) ? s : 2;
            var ltGen = new TerrainGenerator(ltSeed);
            int ltSpan = 32 * stride;
            int box = VoxelWorld.FloorDiv(ltLox, ltSpan) * ltSpan;
            int boz = VoxelWorld.FloorDiv(ltLoz, ltSpan) * ltSpan;
            Console.WriteLine($"--lodtile seed {ltSeed} stride {stride} origin ({box},{boz}) (asked for ({ltLox},{ltLoz}))");
            // The first build's result is discarded so that the timed second build runs warm, as
            // the printed line says.
            _ = Belnozo.World.Lod.LodTileBuilder.Build(ltGen, stride, box, boz, 63);
            var ltSw = Stopwatch.StartNew();
            var ltTile = Belnozo.World.Lod.LodTileBuilder.Build(ltGen, stride, box, boz, 63);
            ltSw.Stop();
            long ltQuads = 0;
            // Counts six indices per quad across the opaque, water and glass index lists of every
            // window.
            foreach (var ltWin in ltTile.Windows)
                ltQuads += ltWin.Mesh.OpaqueIndices.Length / 6 + ltWin.Mesh.WaterIndices.Length / 6
                    + ltWin.Mesh.GlassIndices.Length / 6;
            Console.WriteLine($"built (warm) in {ltSw.Elapsed.TotalMilliseconds:F2} ms, {ltTile.Windows.Count} windows, {ltQuads} quads, "
                + $"minTop {ltTile.MinTopCell} maxTop {ltTile.MaxTopCell}");
            return 0;
        }

        if (args.Length >= 4 && args[0] == "--findcastle" && int.TryParse(args[1], out int fc_seed)
            && int.TryParse(args[2], out int fc_x) && int.TryParse(args[3], out int fc_z))
        {
            // The radius is in planning cells, default 6, and the centre is turned from world
            // coordinates into a cell with FeaturePlanner.CellOf.
            int radiusCells = args.Length > 4 && int.TryParse(args[4], out int r) ? r : 6;
            var gen = new TerrainGenerator(fc_seed);
            var sites = new List<SettlementSite>();
            gen.Settlements.Collect(FeaturePlanner.CellOf(fc_x), FeaturePlanner.CellOf(fc_z), radiusCells, sites);
            Console.WriteLine($"--findcastle: {sites.Count} settlement site(s) within {radiusCells} cells of ({fc_x},{fc_z})");
            var buf = new List<WorldFeature>();
            foreach (var site in sites)
            {
                // buf is reused and cleared for each site, so a site's walled flag reflects only
                // the features collected for its own square.
                buf.Clear();
                // A square around the site's circle: the centre plus and minus the radius on both
                // axes.
                var area = new RectI(site.X - site.Radius, site.Z - site.Radius,
                    site.X + site.Radius, site.Z + site.Radius);
                gen.Features.Collect(area, buf);
                bool walled = buf.Any(f => f is VillageWallFeature);
                Console.WriteLine($"  {site.Name} at ({site.X},{site.Z}), radius {site.Radius}, biome {site.Biome}: {(walled ? "WALLED" : "no wall")}");
            }
            return 0;
        }

        if (args.Length >= 2 && args[0] == "--import")
        {
            string path = args[1];
            // The output folder defaults to Paths.Structures, and the import's result is the exit
            // code.
            string dir = args.Length > 2 ? args[2] : Paths.Structures;
            return StructureImport.Run(path, dir);
        }

        if (args.Length != 0 && args[0] == "--icon")
        {
            // Writes the window icon's images out, one PNG per size.
            string outDir = args.Length > 1 ? args[1] : ".";
            // The folder is created if it does not exist, and each PNG overwrites any file of the
            // same name.
            Directory.CreateDirectory(outDir);
            // Each image is encoded with its size as both width and height, so every file is
            // square.
            foreach (var (size, rgba) in AppIcon.WindowImages())
            {
                string image = Path.Combine(outDir, $"app-icon-{size}.png");
                File.WriteAllBytes(image, AppIcon.Png(rgba, size, size));
                Console.WriteLine("wrote " + image);
            }
            return 0;
        }

        if (args.Length != 0 && args[0] == "--survey")
        {
            // --survey [seed] [range] [step].
            int seed = args.Length > 1 && int.TryParse(args[1], out var s) ? s : 4242;
            // Defaults are seed 4242, range 768 and step 16; each bad value falls back on its own.
            int range = args.Length > 2 && int.TryParse(args[2], out var r) ? r : 768;
            int step = args.Length > 3 && int.TryParse(args[3], out var st) ? st : 16;
            WorldReport.Survey(seed, range, step);
            return 0;
        }

        if (args.Length >= 3 && args[0] == "--walledpoi" && int.TryParse(args[1], out int wpRange))
        {
            // Every argument after the range that parses as an integer is a seed, and other words
            // are skipped silently, so --walledpoi 512 1 x 3 scans seeds 1 and 3.
            var seeds = args.Skip(2).Select(a => int.TryParse(a, out int v) ? (int?)v : null).OfType<int>().ToList();
            int walledTotal = 0, crossedTotal = 0, cellsTotal = 0;
            foreach (var wpSeed in seeds)
            {
                var gen = new TerrainGenerator(wpSeed);
                // Rivers are prepared and waited on before features are collected and before
                // IsRiver and IsLake are asked.
                gen.PrepareRivers().Wait();
                var feats = new List<WorldFeature>();
                gen.Features.Collect(new RectI(-wpRange, -wpRange, wpRange, wpRange), feats);
                foreach (var poi in feats.OfType<PoiFeature>())
                {
                    // Only POIs with walls count. Each wall column sits at the site plus its
                    // offset and is counted wet if it lies on a river or a lake.
                    if (poi.Blueprint.Walls.Count == 0) continue;
                    walledTotal++;
                    int wet = 0;
                    foreach (var w in poi.Blueprint.Walls)
                    {
                        int x = poi.SiteX + w.X, z = poi.SiteZ + w.Z;
                        if (gen.IsRiver(x, z) || gen.IsLake(x, z)) wet++;
                    }
                    // A POI is reported only when at least one column is wet. The three totals run
                    // across all seeds, so each seed's done line shows counts so far, not per
                    // seed.
                    if (wet > 0)
                    {
                        crossedTotal++;
                        cellsTotal += wet;
                        Console.WriteLine($"seed {wpSeed}: {poi.Blueprint.Id} at ({poi.SiteX},{poi.SiteZ}), {wet} wet wall column(s) of {poi.Blueprint.Walls.Count}, footing {poi.Blueprint.Footing}");
                    }
                }
                Console.WriteLine($"seed {wpSeed} done: {walledTotal} walled so far, {crossedTotal} affected so far");
            }
            Console.WriteLine($"TOTAL: {walledTotal} walled POIs, {crossedTotal} with water crossing the wall, {cellsTotal} wall columns total");
            return 0;
        }

        if (args.Length >= 3 && args[0] == "--penbiome"
            && int.TryParse(args[1], out int pbSeed) && int.TryParse(args[2], out int pbRange))
        {
            var gen = new TerrainGenerator(pbSeed);
            gen.PrepareRivers().Wait();
            var pbFeats = new List<WorldFeature>();
            gen.Features.Collect(new RectI(-pbRange, -pbRange, pbRange, pbRange), pbFeats);
            int worst = 0;
            foreach (var poi in pbFeats.OfType<PoiFeature>())
            {
                // Only penned spawners count, with boss spawners left out. worst counts every such
                // pen, whether it keeps its flock or not.
                foreach (var spawner in poi.Blueprint.Spawners.Where(s => s.Harness == MobHarness.Penned
                        && s.Kind != MobKind.SpawnerBoss))
                {
                    worst++;
                    var (wx, wy, wz) = poi.SpawnerWorld(spawner);
                    // The biome is read at the floored spawner position, and a pen keeps its flock
                    // when sheep spawn in that biome.
                    var b = gen.GetBiome((int)MathF.Floor(wx), (int)MathF.Floor(wz));
                    bool keeps = MobKind.SpawnsIn(MobSpecies.Sheep, b);
                    Console.WriteLine($"{poi.Blueprint.Id} at ({poi.SiteX},{poi.SiteZ}): its pen at ({wx:F0},{wz:F0}) on {b} - {(keeps ? "keeps its flock" : "stands empty")}");
                }
            }
            Console.WriteLine($"seed {pbSeed}: {worst} pen(s) within {pbRange} of the middle");
            return 0;
        }

        if (args.Length >= 4 && args[0] == "--slopefind"
            && int.TryParse(args[1], out int sfSeed) && int.TryParse(args[2], out int sfRange) && int.TryParse(args[3], out int sfWin))
        {
            // topN defaults to 10. Centres step across the square by the window size, so range 400
            // with window 100 gives 9 by 9 centres.
            int topN = args.Length > 4 && int.TryParse(args[4], out int sfN) ? sfN : 10;
            var gen = new TerrainGenerator(sfSeed);
            gen.PrepareRivers().Wait();
            var found = new List<(int X, int Z, int Relief, int Low, int High)>();
            for (int z = -sfRange; z <= sfRange; z += sfWin)
            for (int x = -sfRange; x <= sfRange; x += sfWin)
            {
                // min and max of the natural relief over a disc of this size,
                // sampled on a coarse grid
                int low = int.MaxValue, high = int.MinValue;
                bool clean = true;
                // Heights are sampled every 10 voxels across the square around the centre,
                // skipping points outside the disc of radius sfWin; with sfWin 40 the offsets run
                // -40, -30 and so on up to 40. clean appears in both loop conditions because break
                // only leaves the inner loop.
                for (int dz = -sfWin; dz <= sfWin && clean; dz += 10)
                for (int dx = -sfWin; dx <= sfWin && clean; dx += 10)
                {
                    if ((long)dx * dx + (long)dz * dz > (long)sfWin * sfWin) continue;
                    int h = gen.NaturalHeight(x + dx, z + dz);
                    if (h <= 100) { clean = false; break; }           // would sit on water
                    low = Math.Min(low, h);
                    high = Math.Max(high, h);
                }
                if (!clean) continue;
                var biome = gen.NaturalBiome(x, z);
                // A dry disc is still dropped when the centre's own biome is ocean or either
                // mountain biome.
                if (biome is Biome.Ocean or Biome.Mountains or Biome.MegaMountains) continue;
                found.Add((x, z, high - low, low, high));
            }
            // Sorted by relief, highest first. The closing count covers every kept spot, not just
            // the ones printed.
            foreach (var f in found.OrderByDescending(f => f.Relief).Take(topN))
            {
                var b = gen.NaturalBiome(f.X, f.Z);
                Console.WriteLine($"seed {sfSeed}: ({f.X},{f.Z}) - {f.Relief} voxels of relief within {sfWin} (from {f.Low} to {f.High}), biome {b}");
            }
            Console.WriteLine($"{found.Count} dry spot(s) sampled.");
            return 0;
        }

        if (args.Length >= 5 && args[0] == "--poishot"
            && int.TryParse(args[1], out int psSeed) && int.TryParse(args[3], out int psX) && int.TryParse(args[4], out int psZ))
        {
            // args[2] is the POI id to place and is not parsed; the numbers come from args[1],
            // args[3] and args[4].
            string psDim = args[2];
            int psRadius = args.Length > 5 && int.TryParse(args[5], out int psR) ? psR : 110;
            // The sixth optional number is passed where Shot takes its scale, clamped to 1..16
            // with default 3. The default file name is built from the seed, the id and the spot.
            int psStep = args.Length > 6 && int.TryParse(args[6], out int psS) ? Math.Clamp(psS, 1, 16) : 3;
            string psFile = args.Length > 7 ? args[7] : $"poishot_{psSeed}_{psDim}_{psX}_{psZ}.png";
            // The manual placement list is shared state. It is cleared and given this one site
            // under its lock, the shot runs, and the finally block clears it again, so a throwing
            // shot does not leave the site in the list for the rest of the process.
            lock (PoiPlacementSource.Manual)
            {
                PoiPlacementSource.Manual.Clear();
                PoiPlacementSource.Manual.Add((psX, psZ, psDim));
            }
            try { WorldReport.Shot(psSeed, psX, psZ, psRadius, psStep, psFile, landform, null); }
            finally
            {
                lock (PoiPlacementSource.Manual) PoiPlacementSource.Manual.Clear();
            }
            return 0;
        }

        if (args.Length >= 7 && args[0] == "--poielev"
            && int.TryParse(args[1], out int peSeed) && int.TryParse(args[3], out int peX0)
            && int.TryParse(args[4], out int peZ0) && int.TryParse(args[5], out int peX1)
            && int.TryParse(args[6], out int peZ1))
        {
            string peDim = args[2];
            // v is reused for each optional number. The defaults are bottom 70, top 130 and step
            // 10, with scale 4 clamped to 1..16.
            int peMin = args.Length > 7 && int.TryParse(args[7], out int v) ? v : 70;
            int peMax = args.Length > 8 && int.TryParse(args[8], out v) ? v : 130;
            int peStep = args.Length > 9 && int.TryParse(args[9], out v) ? v : 10;
            int peScale = args.Length > 10 && int.TryParse(args[10], out v) ? Math.Clamp(v, 1, 16) : 4;
            string peFile = args.Length > 11 ? args[11] : $"poielev_{peSeed}_{peDim}.png";
            // The site stands at the middle of the crop.
            int cx = (peX0 + peX1) / 2, cz = (peZ0 + peZ1) / 2;
            // The placed site is the integer middle of the crop, so x0 -100 and x1 50 give x -25.
            lock (PoiPlacementSource.Manual)
            {
                PoiPlacementSource.Manual.Clear();
                PoiPlacementSource.Manual.Add((cx, cz, peDim));
            }
            try { WorldReport.Elevation(peSeed, peX0, peZ0, peX1, peZ1, peMin, peMax, peStep, peScale, peFile, landform); }
            finally
            {
                lock (PoiPlacementSource.Manual) PoiPlacementSource.Manual.Clear();
            }
            return 0;
        }

        // Reached when --poishot or --poielev was given but the argument count or numbers did not
        // fit the branches above.
        if (args.Length != 0 && (args[0] == "--poishot" || args[0] == "--poielev"))
        {
            Console.WriteLine("usage: Belnozo --poishot seed poiId x z [radius] [scale] [file]");
            Console.WriteLine("       Belnozo --poielev seed poiId x0 z0 x1 z1 [bottom] [top] [depth] [scale] [file]");
            return 2;
        }

        if (args.Length >= 3 && args[0] == "--poirelief"
            && int.TryParse(args[1], out int prRadius))
        {
            // --top N: how many of the POIs with the most relief to print.
            int restAt = Array.IndexOf(args, "--top");
            // --top is looked for anywhere, and take defaults to 15. Seeds are the integers
            // between the radius and --top, or up to the end without it: --poirelief 512 1 2 3
            // --top 5 reads seeds 1, 2 and 3 and prints five.
            int take = restAt >= 0 && restAt + 1 < args.Length && int.TryParse(args[restAt + 1], out int tk) ? tk : 15;
            int considered = restAt >= 0 ? restAt : args.Length;
            var seeds = args.Skip(2).Take(Math.Max(0, considered - 2))
                .Select(a => int.TryParse(a, out int v) ? (int?)v : null).OfType<int>().ToList();
            var scanned = new List<(int Seed, string Id, int X, int Z, int Relief, int Reach, int Buildings)>();
            foreach (var prSeed in seeds)
            {
                var gen = new TerrainGenerator(prSeed);
                gen.PrepareRivers().Wait();
                var feats = new List<WorldFeature>();
                gen.Features.Collect(new RectI(-prRadius, -prRadius, prRadius, prRadius), feats);
                foreach (var poi in feats.OfType<PoiFeature>())
                {
                    int lo = int.MaxValue, hi = int.MinValue;
                    // Natural height is sampled every 8 voxels inside the disc of the POI's
                    // content reach, and relief is the highest sample minus the lowest.
                    for (int dz = -poi.ContentReach; dz <= poi.ContentReach; dz += 8)
                        for (int dx = -poi.ContentReach; dx <= poi.ContentReach; dx += 8)
                        {
                            if ((long)dx * dx + (long)dz * dz > (long)poi.ContentReach * poi.ContentReach) continue;
                            int h = gen.NaturalHeight(poi.SiteX + dx, poi.SiteZ + dz);
                            lo = Math.Min(lo, h);
                            hi = Math.Max(hi, h);
                        }
                    scanned.Add((prSeed, poi.Blueprint.Id, poi.SiteX, poi.SiteZ, hi - lo,
                        poi.ContentReach, poi.Blueprint.Buildings.Count));
                }
            }
            // The POIs with the most relief are picked from all seeds together, not per seed.
            foreach (var hit in scanned.OrderByDescending(s => s.Relief).Take(take))
                Console.WriteLine($"seed {hit.Seed}: {hit.Id} at ({hit.X},{hit.Z}) - {hit.Relief} voxels of natural relief across a reach of {hit.Reach}, {hit.Buildings} building(s)");
            Console.WriteLine($"{scanned.Count} POI(s) sampled across {seeds.Count} seed(s) within {prRadius} of the origin.");
            return 0;
        }

        if (args.Length >= 3 && args[0] == "--placementaudit")
            return PlacementAudit.Run(args);

        if (args.Length >= 4 && args[0] == "--decision4shot")
            return PlacementAudit.Decision4Shot(args);

        if (args.Length >= 4 && args[0] == "--plot"
            && int.TryParse(args[1], out int plotSeed) && int.TryParse(args[2], out int plotX) && int.TryParse(args[3], out int plotZ))
        {
            int scale = args.Length > 4 && int.TryParse(args[4], out int ps) ? ps : 20;
            WorldReport.Plot(plotSeed, plotX, plotZ, scale);
            return 0;
        }

        if (args.Length >= 4 && args[0] == "--bridges"
            && int.TryParse(args[1], out int brSeed) && int.TryParse(args[2], out int brCx) && int.TryParse(args[3], out int brCz))
        {
            int brRadius = args.Length > 4 && int.TryParse(args[4], out int brR) ? brR : 160;
            WorldReport.Bridges(brSeed, brCx, brCz, brRadius);
            return 0;
        }

        if (args.Length >= 3 && args[0] == "--bridge-bends"
            && int.TryParse(args[1], out int bbRadius))
        {
            // The seed list is every integer after the radius.
            var bbSeeds = args.Skip(2).Select(a => int.TryParse(a, out int v) ? (int?)v : null)
                .OfType<int>().ToList();
            // The radius is clamped to 0..12, and the seeds are every integer after it.
            WorldReport.BridgeBends(Math.Clamp(bbRadius, 0, 12), bbSeeds);
            return 0;
        }

        if (args.Length >= 6 && args[0] == "--elevation"
            && int.TryParse(args[1], out int evSeed) && int.TryParse(args[2], out int evX0)
            && int.TryParse(args[3], out int evZ0) && int.TryParse(args[4], out int evX1)
            && int.TryParse(args[5], out int evZ1))
        {
            int evMin = args.Length > 6 && int.TryParse(args[6], out int evLo) ? evLo : 70;
            int evMax = args.Length > 7 && int.TryParse(args[7], out int evHi) ? evHi : 130;
            int evStep = args.Length > 8 && int.TryParse(args[8], out int evKt) ? evKt : 10;
            int evScale = args.Length > 9 && int.TryParse(args[9], out int evSc) ? Math.Clamp(evSc, 1, 16) : 4;
            // The default file name carries the landform in lower case, so legacy and terraced
            // runs of one seed write different files.
            string evFile = args.Length > 10 ? args[10] : $"elevation_{evSeed}_{landform.ToString().ToLowerInvariant()}.png";
            WorldReport.Elevation(evSeed, evX0, evZ0, evX1, evZ1, evMin, evMax, evStep, evScale, evFile, landform);
            return 0;
        }

        if (args.Length >= 4 && (args[0] == "--parallel" || args[0] == "--bridge-ends" || args[0] == "--shared-crossings")
            && int.TryParse(args[1], out int parSeed) && int.TryParse(args[2], out int parCx) && int.TryParse(args[3], out int parCz))
        {
            // Three commands share one argument shape and a radius default of 3, clamped to 0..12.
            // args[0] picks the report, and anything not --parallel or --shared-crossings is
            // --bridge-ends.
            int parRadius = args.Length > 4 && int.TryParse(args[4], out int parR) ? Math.Clamp(parR, 0, 12) : 3;
            if (args[0] == "--parallel") WorldReport.Parallel(parSeed, parCx, parCz, parRadius);
            else if (args[0] == "--shared-crossings") WorldReport.SharedCrossings(parSeed, parCx, parCz, parRadius);
            else WorldReport.BridgeEnds(parSeed, parCx, parCz, parRadius);
            return 0;
        }

        if (args.Length >= 4 && args[0] == "--relief"
            && int.TryParse(args[1], out int rlfSeed) && int.TryParse(args[2], out int rlfX) && int.TryParse(args[3], out int rlfZ))
        {
            // The half-size defaults to 2048, clamped to 16..16384; the scale defaults to 8,
            // clamped to 1..64.
            int rlfHalf = args.Length > 4 && int.TryParse(args[4], out int rlfH) ? Math.Clamp(rlfH, 16, 16384) : 2048;
            int rlfScale = args.Length > 5 && int.TryParse(args[5], out int rlfS) ? Math.Clamp(rlfS, 1, 64) : 8;
            string rlfFile = args.Length > 6 ? args[6] : $"relief_{rlfSeed}_{rlfX}_{rlfZ}_{landform.ToString().ToLowerInvariant()}.png";
            WorldReport.Relief(rlfSeed, rlfX, rlfZ, rlfHalf, rlfScale, rlfFile, landform);
            return 0;
        }

        // ProbeKit's command set is only checked after every branch above, so a name that an
        // earlier branch handles never reaches it.
        if (args.Length != 0 && ProbeKit.Probes.Contains(args[0]))
            return ProbeKit.Run(args);

        if (args.Length >= 4 && args[0] == "--mountains"
            && int.TryParse(args[1], out int mtSeed) && int.TryParse(args[2], out int mtX) && int.TryParse(args[3], out int mtZ))
        {
            int mtRadius = args.Length > 4 && int.TryParse(args[4], out int mtR) ? Math.Clamp(mtR, 0, 12) : 3;
            WorldReport.Mountains(mtSeed, mtX, mtZ, mtRadius);
            return 0;
        }

        if (args.Length >= 4 && (args[0] == "--tunnels" || args[0] == "--tunnelaudit")
            && int.TryParse(args[1], out int tuSeed) && int.TryParse(args[2], out int tuX) && int.TryParse(args[3], out int tuZ))
        {
            int tuRadius = args.Length > 4 && int.TryParse(args[4], out int tuR) ? Math.Clamp(tuR, 0, 12) : 3;
            // Both commands share parsing: --tunnels lists the tunnels and --tunnelaudit audits
            // them.
            if (args[0] == "--tunnels")
                TunnelInspection.List(tuSeed, tuX, tuZ, tuRadius);
            else
                TunnelInspection.Audit(tuSeed, tuX, tuZ, tuRadius);
            return 0;
        }

        if (args.Length >= 4 && args[0] == "--causeways"
            && int.TryParse(args[1], out int cwSeed) && int.TryParse(args[2], out int cwX) && int.TryParse(args[3], out int cwZ))
        {
            int cwRadius = args.Length > 4 && int.TryParse(args[4], out int cwR) ? Math.Clamp(cwR, 0, 12) : 3;
            WorldReport.Causeways(cwSeed, cwX, cwZ, cwRadius);
            return 0;
        }

        if (args.Length >= 5 && args[0] == "--columns"
            && int.TryParse(args[1], out int colSeed) && int.TryParse(args[2], out int colX) && int.TryParse(args[3], out int colZ)
            && int.TryParse(args[4], out int colCount))
        {
            WorldReport.Columns(colSeed, colX, colZ, colCount);
            return 0;
        }

        if (args.Length >= 4 && args[0] == "--shot"
            && int.TryParse(args[1], out int shotSeed) && int.TryParse(args[2], out int shotX) && int.TryParse(args[3], out int shotZ))
        {
            // The radius defaults to 48 and is not clamped; the scale defaults to 4, clamped to
            // 1..16.
            int shotRadius = args.Length > 4 && int.TryParse(args[4], out int shotR) ? shotR : 48;
            int shotScale = args.Length > 5 && int.TryParse(args[5], out int shotS) ? Math.Clamp(shotS, 1, 16) : 4;
            string shotFile = args.Length > 6 ? args[6] : $"shot_{shotSeed}_{shotX}_{shotZ}_{landform.ToString().ToLowerInvariant()}.png";
            WorldReport.Shot(shotSeed, shotX, shotZ, shotRadius, shotScale, shotFile, landform, null);
            return 0;
        }

        if (args.Length != 0 && args[0] == "--view")
        {
            return ViewReport.Run(args);
        }

        if (args.Length >= 4 && args[0] == "--coastdiag"
            && int.TryParse(args[1], out int coastSeed) && int.TryParse(args[2], out int coastX) && int.TryParse(args[3], out int coastZ))
        {
            // The coast field's build timings and sea census, then a grid of
            // landform samples around the given spot.
            int coastRadius = args.Length > 4 && int.TryParse(args[4], out int cr) ? cr : 256;
            // coastRadius is the spacing between samples and coastStep is the number of samples on
            // each side: the defaults 256 and 5 give an 11 by 11 grid reaching 1280 either way
            // from the centre.
            int coastStep = args.Length > 5 && int.TryParse(args[5], out int cs) ? cs : 5;
            // Always Terraced, since --landform is not parsed for this command.
            var gen = new TerrainGenerator(coastSeed, LandformKind.Terraced);
            // The ring snapshot is taken once and used both for the coast field and for every
            // landform sample.
            var rings = WorldRings.Snapshot;
            var field = CoastDistanceCache.Get(gen, rings);
            var m1 = field.Sea;
            // Retained bytes are shown in megabytes by dividing by 1048576.
            Console.WriteLine(
                $"coast field for seed {coastSeed}: built in {field.BuildMs:0} ms "
                + $"(M1's sea classified in {field.ClassifyMs:0} ms" +
                $" - sample {m1.Stats.SampleMs:0}, sea {m1.Stats.SeaMs:0}, flood {m1.Stats.FloodMs:0}," +
                $" receivers {m1.Stats.ReceiverMs:0}," +
                $" flats {m1.Stats.FlatMs:0}, spill {m1.Stats.SpillMs:0}, coast {m1.Stats.CoastMs:0}; transform {field.TransformMs:0} ms);" +
                $" lattice half {field.Lattice.HalfExtent} step {field.Lattice.Spacing};" +
                $" M1's sea: {m1.Oceans} oceans ({m1.OceanNodes} nodes)," +
                $" {m1.Lagoons} lagoons ({m1.LagoonNodes})," +
                $" {m1.Ponds} ponds ({m1.PondNodes}, not strip sea)," +
                $" {m1.InlandBodies} inland bodies ({m1.InlandNodes}, NOT sea);" +
                $" retains {field.RetainedBytes / 1048576.0:0.0} MB");
            for (int dj = -coastStep; dj <= coastStep; dj++)
            {
                for (int di = -coastStep; di <= coastStep; di++)
                {
                    int x = coastX + di * coastRadius;
                    int z = coastZ + dj * coastRadius;
                    var s = gen.LandformAt(x, z, rings);
                    // Each cell of a row prints the continent, mountain mask, shore distance,
                    // coast keep and height at one sample; rows step in z and cells in x.
                    Console.Write($"({x,6},{z,6}) " +
                        $"c={s.Continent,6:0.000} m={s.MountainMask,5:0.00} " +
                        $"d={field.DistanceToShoreV(x, z),6:0} " +
                        $"keep={s.CoastKeep,5:0.00} h={s.Height,3}  ");
                }
                Console.WriteLine();
            }
            return 0;
        }

        if (args.Length != 0 && args[0] == "--oceanplain")
        {
            return OceanPlainReport.Run(args);
        }

        if (args.Length != 0 && args[0] == "--wall")
        {
            // The size defaults to 81, clamped to 3..161. The word ruin or ruined anywhere in the
            // arguments draws the ruined form.
            int wallCells = args.Length > 1 && int.TryParse(args[1], out int parsedSize) ? Math.Clamp(parsedSize, 3, 161) : 81;
            int wallSeed = args.Length > 2 && int.TryParse(args[2], out int parsedSeed) ? parsedSeed : 0;
            bool ruined = args.Contains("ruin") || args.Contains("ruined");
            WallReport.Draw(wallCells, wallSeed, ruined);
            return 0;
        }

        if (args.Length >= 2 && args[0] == "--village")
        {
            string biome = args[1];
            string output = args.Length > 2 ? args[2] : $"village_{biome}.png";
            // The overview factor defaults to 1.
            float overview = args.Length > 3 && float.TryParse(args[3], out float parsedOverview) ? parsedOverview : 1f;
            return VillageShot.Run(biome, output, overview);
        }

        if (args.Length >= 2 && args[0] == "--storageshot")
        {
            return StorageShot.Run(args[1], args.Length > 2 ? args[2] : $"storage_{args[1]}.png");
        }

        if (args.Length >= 2 && args[0] == "--talk")
        {
            // The defaults are asset greeting, page 1, cursor 120, an empty argument, and an
            // output name built from the speaker and the asset.
            string asset = args.Length > 2 ? args[2] : "greeting";
            int page = args.Length > 3 && int.TryParse(args[3], out int parsedPage) ? parsedPage : 1;
            int cursor = args.Length > 4 && int.TryParse(args[4], out int parsedCursor) ? parsedCursor : 120;
            string argument = args.Length > 5 ? args[5] : "";
            string output = args.Length > 6 ? args[6] : $"talk_{args[1]}_{asset}.png";
            return DialogueShot.Run(args[1], asset, page, cursor, argument, output);
        }

        if (args.Length >= 2 && args[0] == "--fightshot")
        {
            return FightCommerceShot.Run(args[1],
                args.Length > 2 ? args[2] : $"fightshot_{args[1]}.png");
        }

        if (args.Length >= 1 && args[0] == "--babble")
        {
            return BabbleExport.Run(args);
        }

        if (args.Length >= 1 && args[0] == "--questshot")
        {
            string turnIn = args.Length > 1 ? args[1] : "held";
            return QuestShot.Run(turnIn, args.Length > 2 ? args[2] : $"quest_{turnIn}.png");
        }

        if (args.Length >= 1 && args[0] == "--skillshot")
        {
            return SkillsShot.Run(args);
        }

        if (args.Length >= 1 && args[0] == "--skillicons")
        {
            return SkillsShot.RunIcons(args);
        }

        if (args.Length >= 1 && args[0] == "--skillpreview")
        {
            return SkillsShot.RunPreview(args);
        }

        if (args.Length >= 1 && args[0] == "--skillgl")
        {
            return SkillsShot.RunLive(args);
        }

        if (args.Length >= 1 && args[0] == "--journal")
        {
            // The journal's pages, offline: --journal [pageId] [out.png].
            string page = args.Length > 1 ? args[1] : "achievements";
            string output = args.Length > 2 ? args[2] : $"journal_{page}.png";
            return JournalShot.Run(page, output);
        }

        if (args.Length >= 1 && args[0] == "--forgeshot")
        {
            return BuildingForgeShot.Run(args);
        }

        if (args.Length >= 1 && args[0] == "--weaponforge")
        {
            return MicroBladeFixture.ForgeShot(args);
        }

        if (args.Length >= 1 && args[0] == "--npcshot")
        {
            return NpcForgeShot.Run(args);
        }

        if (args.Length >= 1 && args[0] == "--bagshot")
        {
            return BagShot.Run(args);
        }

        if (args.Length >= 1 && args[0] == "--thumbshot")
        {
            return ThumbShot.Run(args);
        }

        if (args.Length >= 1 && args[0] == "--levelsshot")
        {
            return LevelsShot.Run(args);
        }

        if (args.Length >= 1 && args[0] == "--materialshot")
        {
            return MaterialShot.Run(args);
        }

        if (args.Length >= 1 && args[0] == "--mapshot")
        {
            return MapShot.Run(args);
        }

        if (args.Length >= 1 && args[0] == "--tradeshot")
        {
            return TradeShot.Run(args);
        }

        if (args.Length >= 1 && args[0] == "--merchantshot")
        {
            return MerchantLooksShot.Run(args);
        }

        if (args.Length >= 1 && args[0] == "--personshot")
        {
            return PersonShot.Run(args);
        }

        if (args.Length >= 1 && args[0] == "--cropshot")
        {
            return CropShot.Run(args);
        }

        if (args.Length >= 1 && args[0] == "--portalshot")
        {
            return PortalShot.Run(args);
        }

        if (args.Length >= 1 && args[0] == "--libraryshot")
        {
            return OfficialShot.Run(args);
        }

        if (args.Length >= 1 && args[0] == "--farmcardshot")
        {
            return FarmCardShot.Run(args);
        }

        if (args.Length >= 1 && args[0] == "--miningdialshot")
        {
            return MiningDialShot.Run(args);
        }

        if (args.Length >= 1 && args[0] == "--gmshot")
        {
            return GamemakerShot.Run(args);
        }
        if (args.Length >= 1 && args[0] == "--board")
        {
            return TownBoardShot.Run(args.Length > 1 ? args[1] : "town_board.png");
        }
        if (args.Length >= 1 && args[0] == "--mayor")
        {
            return MayorDeskShot.Run(args);
        }

        if (args.Length >= 1 && args[0] == "--podium")
        {
            return PodiumShot.Run(args);
        }

        if (args.Length >= 1 && args[0] == "--loading")
        {
            return LoadingShot.Run(args);
        }

        if (args.Length >= 1 && args[0] == "--notes")
        {
            // The optional number uses int.Parse, so a non-numeric value throws here rather than
            // falling back to 0.
            return NotesShot.Run(args.Length > 1 ? args[1] : "notes.png",
                args.Length > 2 ? int.Parse(args[2]) : 0);
        }

        if (args.Length >= 1 && args[0] == "--menu")
        {
            // --menu [main|pause] [out.png [width height]] . A capture of one
            // menu page.
            string page = args.Length > 1 ? args[1] : "main";
            string output = args.Length > 2 ? args[2] : $"menu_{page}.png";
            // Width and height are read only when both are given. Each falls back on its own when
            // it is not a number or is below 640 or 360, so --menu pause out.png 320 900 renders
            // 1920 by 900.
            int w = args.Length > 4 && int.TryParse(args[3], out int pmw) && pmw >= 640 ? pmw : 1920;
            int h = args.Length > 4 && int.TryParse(args[4], out int pmh) && pmh >= 360 ? pmh : 1080;
            return MenuShot.Run(page, output, w, h);
        }

        if (args.Length >= 1 && args[0] == "--shadercheck")
        {
            return ShaderCheck.Run();
        }

        if (args.Length >= 1 && args[0] == "--settings")
        {
            // --settings [graphics|controls|sound|game] [out.png [width height]]
            // . A capture of one page of the settings screen, no window.
            string page = args.Length > 1 ? args[1] : "graphics";
            string output = args.Length > 2 ? args[2] : $"settings_{page}.png";
            // Same reading as --menu, but with no minimum size.
            int w = args.Length > 4 && int.TryParse(args[3], out int panw) ? panw : 1920;
            int h = args.Length > 4 && int.TryParse(args[4], out int panh) ? panh : 1080;
            return SettingsShot.Run(page, output, w, h);
        }

        if (args.Length >= 1 && args[0] == "--maptime")
        {
            // All three numbers use int.Parse, so a bad one throws; the defaults are a fixed seed
            // and the origin.
            int seed = args.Length > 1 ? int.Parse(args[1]) : 20260821;
            int cx = args.Length > 2 ? int.Parse(args[2]) : 0, cz = args.Length > 3 ? int.Parse(args[3]) : 0;
            var genMap = new TerrainGenerator(seed);
            var sw = Stopwatch.StartNew();
            // The first survey's time is printed as the river network's cost; the timed calls
            // after it then measure surveys on the same generator.
            _ = new MapSurvey(genMap, cx, cz, 8, 16);
            Console.WriteLine($"river network: {sw.ElapsedMilliseconds} ms");
            // Time reports the elapsed time and the bytes allocated on this thread, shifted right
            // by 20 into whole megabytes, so 3.9 MB prints 3.
            void Time(string note, int ax, int az)
            {
                long before = GC.GetAllocatedBytesForCurrentThread();
                var timer = Stopwatch.StartNew();
                _ = new MapSurvey(genMap, ax, az, 8, 16);
                timer.Stop();
                long mb = (GC.GetAllocatedBytesForCurrentThread() - before) >> 20;
                Console.WriteLine($"{note}: {timer.ElapsedMilliseconds} ms, {mb} MB allocated");
            }
            // The sequence is a cold survey and a repeat at the centre, two 4096-voxel moves east,
            // then one move back.
            Time("cold", cx, cz);
            Time("same again", cx, cz);
            Time("drag 4096 east", cx + 4096, cz);
            Time("drag 4096 more", cx + 8192, cz);
            Time("drag back", cx + 4096, cz);
            return 0;
        }

        if (args.Length >= 4 && args[0] == "--map"
            && int.TryParse(args[1], out int mapSeed) && int.TryParse(args[2], out int mapCx) && int.TryParse(args[3], out int mapCz))
        {
            int mapRange = args.Length > 4 && int.TryParse(args[4], out int mapThis) ? mapThis : 80;
            WorldReport.Map(mapSeed, mapCx, mapCz, mapRange);
            return 0;
        }

        if (args.Length != 0 && args[0] == "--larder")
        {
            // The full census, as tsv: every creature with a cut, its height,
            // the cut and the raw and cooked items it becomes.
            var db = new MobDatabase(Paths.Mobs);
            db.Load();
            Console.WriteLine("id\tname\theight_m\tcut\tsource\traw_item\tcooked_item");
            // Creatures are sorted by name, case ignored, and any with no cut is skipped. The
            // output is tab-separated, header first.
            foreach (var m in db.All.OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase))
            {
                if (Meat.CutFrom(m) is not { } cut) continue;
                Console.WriteLine($"{m.Id}\t{m.Name}\t{m.HeightMetres:0.0}\t{cut}\t{m.Source}"
                    + $"\t{Larder.RawIdFor(m.Id)}\t{Larder.CookedIdFor(m.Id)}");
            }
            return 0;
        }

        if (args.Length != 0 && args[0] == "--rings")
        {
            int seed = args.Length > 1 && int.TryParse(args[1], out int rseed) ? rseed : 20260821;
            int ring = args.Length > 2 && int.TryParse(args[2], out int rn) ? rn : 0;
            WorldReport.Rings(seed, ring);
            return 0;
        }

        if (args.Length != 0 && args[0] == "--sites")
        {
            int seed = args.Length > 1 && int.TryParse(args[1], out int sd) ? sd : 20260821;
            int per = args.Length > 2 && int.TryParse(args[2], out int n) ? n : 3;
            WorldReport.Print(seed, per);
            return 0;
        }

        if (args.Length >= 1 && args[0] == "--armourshot") return ArmourShot.Run(args);

        if (args.Length != 0 && args[0] == "--seabridgecensus")
        {
            var tokens = args.Skip(1).ToList();
            int cells = 5;
            // --cells N is taken out of the tokens before the seeds are read, so its number is not
            // taken for a seed; cells defaults to 5.
            int ci = tokens.IndexOf("--cells");
            if (ci >= 0 && ci + 1 < tokens.Count && int.TryParse(tokens[ci + 1], out int cParsed))
            {
                cells = cParsed;
                tokens.RemoveRange(ci, 2);
            }
            var seeds = tokens.Select(a => int.TryParse(a, out int v) ? (int?)v : null).OfType<int>().ToList();
            // Non-integer tokens are dropped. With no seed left, the run stops with exit code 2.
            if (seeds.Count == 0)
            {
                Console.WriteLine("--seabridgecensus needs at least one seed");
                return 2;
            }
            WorldReport.SeaBridgeCensus(seeds, cells);
            return 0;
        }

        if (args.Length >= 3 && args[0] == "--lakeseeds"
            && int.TryParse(args[1], out int lsX) && int.TryParse(args[2], out int lsZ))
        {
            // A fourth argument equal to read passes true; anything else passes false.
            LandformSelfTest.PrintLakeSeeds(lsX, lsZ, args.Length > 3 && args[3] == "read");
            return 0;
        }

        if (args.Length >= 3 && args[0] == "--wateralone"
            && int.TryParse(args[1], out int waX) && int.TryParse(args[2], out int waZ))
        {
            // Water defaults to 3, clamped to 0..12.
            int water = args.Length > 3 && int.TryParse(args[3], out int wv) ? Math.Clamp(wv, 0, 12) : 3;
            WorldSelfTest.PrintWaterAloneSeeds(waX, waZ, water);
            return 0;
        }

        if (args.Length >= 2 && args[0] == "--mountainexits"
            && int.TryParse(args[1], out int meSeed))
        {
            int meRadius = args.Length > 2 && int.TryParse(args[2], out int meR) ? meR : 5;
            WorldReport.MountainExits(meSeed, meRadius);
            return 0;
        }

        if (args.Length >= 4 && args[0] == "--mountaincrossing"
            && int.TryParse(args[1], out int mcSeed) && float.TryParse(args[2], out float mcX) && float.TryParse(args[3], out float mcZ))
        {
            // The coordinates are floats, and water defaults to 2 without a clamp.
            int mcWater = args.Length > 4 && int.TryParse(args[4], out int mcW) ? mcW : 2;
            WorldSelfTest.MountainCrossingReport(mcSeed, mcX, mcZ, mcWater);
            return 0;
        }

        if (args.Length >= 2 && args[0] == "--elevations")
        {
            // A building template's elevations, printed, so it can be checked
            // by reading.
            Console.WriteLine(VillageBuildingImport.Elevations(args[1], BuildStyle.ForBiome(Biome.Plains)));
            return 0;
        }

        if (args.Length != 0 && args[0] == "--reforge")
        {
            // Puts every weapon on the forge's own numbers and prints each one
            // that moved. A dry run until "write" is given.
            bool write = args.Length > 1 && args[1] == "write";
            // Only write as the second argument turns the dry run off. Reforge.Run gets the dry
            // flag and returns each moved weapon's file, name and old and new values.
            var loaded = new ItemDatabase(Paths.Items, true);
            loaded.Load();
            var moved = Reforge.Run(loaded, !write);
            Console.WriteLine(moved.Count == 0
                ? "Every weapon already says what the forge says."
                : $"{moved.Count} weapon(s) {(write ? "rewritten" : "would move")}:");
            foreach (var (file, name, from, to) in moved)
                Console.WriteLine($"  {name,-28} {from,8:0.#} -> {to,6:0.#}   {file}");
            return 0;
        }

        if (args.Length != 0 && args[0] == "--benches")
        {
            // Every bench, full size - optionally one only: --benches furnace.
            foreach (var (use, file) in Benches.All())
            {
                // The optional filter is compared with each bench's use name, case ignored. A name
                // that matches nothing prints nothing and still exits 0.
                if (args.Length > 1 && !string.Equals(args[1], use.ToString(), StringComparison.OrdinalIgnoreCase)) continue;
                var bench = Benches.Build(use, file);
                Console.WriteLine();
                Console.WriteLine($"{bench.Name} [{file}] ({bench.Cells.Count} cells)");
                Console.WriteLine(OrePits.Elevations(bench.Cells));
            }
            return 0;
        }

        if (args.Length != 0 && args[0] == "--jacketblood")
        {
            // The jacket's front view, before and after the stain.
            var loaded = new ItemDatabase(Paths.Items, true);
            loaded.Load();
            // A missing item and an item with no ArmourForge drawing both take this branch and
            // exit 1.
            if (loaded.Find("linen_jacket") is not { ArmourForge: { } jacket })
            {
                Console.WriteLine("No drawing for linen_jacket.");
                return 1;
            }
            var stained = Belnozo.Core.Intro.JacketBlood.Stain(jacket);
            // The plain and stained front views are zipped line by line and printed side by side;
            // Zip stops at the shorter of the two.
            foreach (var (before, after) in Belnozo.Core.Intro.JacketBlood.FrontView(jacket).Zip(Belnozo.Core.Intro.JacketBlood.FrontView(stained)))
                Console.WriteLine(before + "      " + after);
            // Counts the crimson cells in the stained copy.
            int reds = stained.Cells.Count(c => c.Material == ForgeMaterial.VelvetCrimson);
            Console.WriteLine($"{reds} of {stained.Cells.Count} blocks are her blood.");
            return 0;
        }

        if (args.Length != 0 && args[0] == "--pits")
        {
            // With write, the pits, benches, mayor's pieces and relics are ensured in the asset
            // designs and counted; otherwise the pits are only printed.
            if (args.Length > 1 && args[1] == "write")
            {
                var assets = new AssetDatabase(Paths.AssetDesigns);
                assets.Load();
                int wrote = OrePits.Ensure(assets);
                int benches = Benches.Ensure(assets);
                int desks = MayorsDesk.Ensure(assets) + MayorsChest.Ensure(assets);
                int relics = Relics.Ensure(assets);
                Console.WriteLine($"Wrote {wrote} pit(s), {benches} bench(es), {desks} mayor's piece(s)"
                    + $" and {relics} relic(s) to {Paths.AssetDesigns}.");
                return 0;
            }
            foreach (var (kind, shape, anim) in
                     Belnozo.World.ResourceSpots.AllPits())
            {
                // The filter matches either the pit's kind or its shape, case ignored.
                if (args.Length > 1 && !string.Equals(args[1], kind.ToString(), StringComparison.OrdinalIgnoreCase)
                                    && !string.Equals(args[1], shape.ToString(), StringComparison.OrdinalIgnoreCase)) continue;
                var pit = OrePits.Build(kind, shape, anim);
                // Each pit is printed twice, once with its whole cells and once with its spent
                // cells.
                foreach (var (area, cells) in new[] { ("WHOLE", pit.Cells), ("WORKED OUT", pit.SpentCells) })
                {
                    Console.WriteLine();
                    Console.WriteLine($"{pit.Name} - {area} ({cells.Count} cells)");
                    Console.WriteLine(OrePits.Elevations(cells));
                }
            }
            return 0;
        }

        if (args.Length > 2 && args[0] == "--bossshot")
        {
            // Load returns null when no design has that name.
            var mob = Belnozo.Core.BossShot.Load(args[1]);
            if (mob == null)
            {
                Console.WriteLine($"--bossshot: no design '{args[1]}'.");
                return 1;
            }
            // Yaw and pitch are parsed only when both are present, and with int.Parse, so a bad
            // one throws; the defaults are 1800 and 760.
            int yaw = args.Length > 4 ? int.Parse(args[3]) : 1800;
            int pitch = args.Length > 4 ? int.Parse(args[4]) : 760;
            Belnozo.Core.BossShot.Write(mob, args[2], yaw, pitch);
            Console.WriteLine($"--bossshot: {mob.Name}, {mob.Cells.Count} cells, " +
                $"{mob.WeakPoints.Count} weak points -> {args[2]}");
            return 0;
        }

        if (args.Length > 1 && args[0] == "--sculptboss")
        {
            // Regenerate the forged Tempest and write it, printing the pass
            // log and the report. A second path, when given, also gets the
            // tinted preview copy.
            var mob = WorldBossSculpt.Tempest();
            // Enums are written as their names, both in the mob file and in the tinted copy.
            var opts = new System.Text.Json.JsonSerializerOptions
            {
                Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
            };
            System.IO.File.WriteAllText(args[1],
                System.Text.Json.JsonSerializer.Serialize(mob, opts));
            Console.Write(WorldBossSculpt.BuildLog);
            Console.Write(WorldBossSculpt.Report(mob));
            if (args.Length > 2)
            {
                var tinted = WorldBossSculpt.TintedByLimb(mob);
                System.IO.File.WriteAllText(args[2],
                    System.Text.Json.JsonSerializer.Serialize(tinted, opts));
            }
            Console.WriteLine($"--sculptboss: {mob.Cells.Count} cells -> {args[1]}");
            return 0;
        }

        if (args.Length > 1 && args[0] == "--checkboss")
        {
            // Report the design's craft rules. Exit 2 on a failure.
            var mob = Belnozo.Core.BossShot.Load(args[1]);
            if (mob == null)
            {
                Console.WriteLine($"--checkboss: no design '{args[1]}'.");
                return 1;
            }
            var report = WorldBossSculpt.Report(mob);
            Console.Write(report);
            // The drawing print is written as 16 hex digits.
            Console.WriteLine("  drawing print " +
                $"{WorldBossSeeds.DrawingPrint(mob):X16}");
            // The exit code rests on the report text: 0 when it contains RULES: all pass, 2
            // otherwise, and 1 earlier when no design was found.
            return report.Contains("RULES: all pass") ? 0 : 2;
        }

        // The furnace and official forms are checked before the plain --makesounds. In those two
        // the folder is args[2], in the plain form args[1], and all three default to Paths.Sfx.
        if (args.Length != 0 && args[0] == "--makesounds" && args.Length > 1 && args[1] == "furnace")
        {
            string folder = args.Length > 2 ? args[2] : Paths.Sfx;
            var wrote = Belnozo.Audio.SoundSmith.WriteFurnaceSounds(folder);
            Console.WriteLine($"Wrote {wrote.Count} sound(s) into {folder}:");
            foreach (string line in wrote) Console.WriteLine("  " + line);
            return 0;
        }

        if (args.Length != 0 && args[0] == "--makesounds" && args.Length > 1 && args[1] == "official")
        {
            string folder = args.Length > 2 ? args[2] : Paths.Sfx;
            var wrote = Belnozo.Audio.SoundSmith.WriteOfficialSounds(folder);
            Console.WriteLine($"Wrote {wrote.Count} sound(s) into {folder}:");
            foreach (string line in wrote) Console.WriteLine("  " + line);
            return 0;
        }

        // Any second word other than furnace or official is taken as the folder.
        if (args.Length != 0 && args[0] == "--makesounds")
        {
            string folder = args.Length > 1 ? args[1] : Paths.Sfx;
            var wrote = Belnozo.Audio.SoundSmith.WriteVehicleSounds(folder);
            Console.WriteLine($"Wrote {wrote.Count} sound(s) into {folder}:");
            foreach (string line in wrote) Console.WriteLine("  " + line);
            return 0;
        }

        if (args.Length != 0 && args[0] == "--naturesounds")
        {
            // The folder is made absolute first, so the check below compares full paths.
            string folder = Path.GetFullPath(args.Length > 1 ? args[1] : "nature-audition");
            // What to export: the scenes, the calls, the beds, or all three.
            // Default the scenes.
            string kind = args.Length > 2 ? args[2] : "scenes";
            string? filter = args.Length > 3 ? args[3] : null;
            // Trailing slashes of either kind are trimmed and case is ignored, so a folder given
            // with a trailing slash or in other case still counts as the sound folder.
            if (string.Equals(folder.TrimEnd('\\', '/'),
                Path.GetFullPath(Paths.Sfx).TrimEnd('\\', '/'),
                StringComparison.OrdinalIgnoreCase))
            {
                Console.WriteLine($"Not into the sound folder ({folder}): the game would load every file as an effect. Name another folder.");
                return 1;
            }
            try
            {
                var wrote = Belnozo.Audio.Nature.NatureExport.Write(folder, kind, filter);
                Console.WriteLine($"Wrote {wrote.Count} file(s) into {folder}:");
                foreach (string line in wrote) Console.WriteLine("  " + line);
            }
            catch (ArgumentException problem)
            {
                // An ArgumentException from the export is shown with the usage line and exit code
                // 1; other exceptions are not caught here.
                Console.WriteLine(problem.Message);
                Console.WriteLine("Usage: Belnozo --naturesounds [folder] [scenes|calls|beds|all] [name filter]");
                return 1;
            }
            return 0;
        }

        if (args.Length != 0 && args[0] == "--strip-interiors")
        {
            // Clear the interior of every structure that has a door, and
            // report per design what was removed and kept.
            bool dryRun = args.Contains("--dry");
            // --dry anywhere makes a dry run. Each result says whether the design is enclosed and
            // how many blocks were removed and kept.
            var found = InteriorStrip.Run(Paths.Structures, dryRun);

            int removedTotal = 0;
            foreach (var r in found)
            {
                // Designs that are not enclosed are listed but add nothing to the total.
                if (!r.Enclosed) { Console.WriteLine($"  {r.Name,-24} left alone (no door - not an interior)"); continue; }
                removedTotal += r.Removed;
                Console.WriteLine($"  {r.Name,-24} removed {r.Removed,4}, kept {r.Kept,5}");
            }

            Console.WriteLine();
            Console.WriteLine(dryRun
                ? $"{removedTotal} furnishing blocks WOULD be removed. Run without --dry to do it."
                : $"Removed {removedTotal} furnishing blocks. Run --refresh-buildings next.");
            return 0;
        }

        if (args.Length != 0 && args[0] == "--price-homes")
        {
            // Give every street home the price its footprint says it costs,
            // and republish it. A home that already has a price keeps it.
            bool dryRun = args.Contains("--dry");
            var buildings = new BuildingDatabase(Paths.Buildings);
            buildings.Load();
            var wanted = new HashSet<string>(SettlementSource.StreetHomes, StringComparer.OrdinalIgnoreCase);
            int changed = 0;
            foreach (var home in buildings.All.OrderBy(b => b.Id, StringComparer.Ordinal))
            {
                // Only homes whose source file is in the street-home list are priced, matched with
                // case ignored, and a home that already has a price keeps it.
                if (home.Source is not { Length: > 0 } file || !wanted.Contains(file)) continue;
                if (home.Price > 0)
                {
                    Console.WriteLine($"  {home.Id,-26} keeps {home.Price}");
                    continue;
                }
                // A free-form home keeps no foundation: its footprint is the columns its blocks
                // stand on, as --check-buildings measures it, while a plain home counts its
                // foundation cells.
                int cells = home.IsFreeForm
                    ? FreeBuilding.Open(home).BlockCells.Keys.Select(c => (c.x, c.z)).Distinct().Count()
                    : home.Foundation.Count;
                int storeys = home.HasSecondFloor ? 2 : 1;
                // The price is 150, plus half the footprint cells, plus 100 for a second storey,
                // rounded to the nearest 25. 120 cells on two storeys gives 310, which becomes
                // 300; 90 cells on one storey gives 195, which becomes 200.
                int price = 150 + cells / 2 + (storeys - 1) * 100;
                // Adding 12 before the integer division rounds a remainder of 13 or more up and 12
                // or less down: 312 gives 300 and 313 gives 325.
                price = ((price + 12) / 25) * 25;
                Console.WriteLine($"  {home.Id,-26} {cells,5} cells, {storeys} storey -> {price}");
                if (!dryRun)
                {
                    // Each home is saved and republished as soon as it is priced, one at a time.
                    home.Price = price;
                    buildings.Save(home);
                    if (home.IsFreeForm)
                        BuildingExport.Publish(FreeBuilding.Open(home), home.Name);
                    else
                        BuildingExport.Publish(new BuildingDesign(home), home.Name);
                    changed++;
                }
            }
            Console.WriteLine();
            Console.WriteLine(dryRun ? "Dry run; nothing written." : $"Priced {changed} homes and republished them.");
            return 0;
        }

        if (args.Length != 0 && args[0] == "--empty-interiors")
        {
            // Empty every building design's interior. A free-form design is the
            // Gamemaker's own, a design with no roof is a prop, and a special
            // building's own file is its fabric - those are left alone.
            bool dryRun = args.Contains("--dry");
            var buildings = new BuildingDatabase(Paths.Buildings);
            buildings.Load();

            int removedTotal = 0, changedCount = 0;
            foreach (var building in buildings.All.OrderBy(b => b.Id, StringComparer.Ordinal))
            {
                if (building.IsFreeForm)
                {
                    Console.WriteLine($"  {building.Id,-26} left alone (free-form - its blocks are the Gamemaker's own)");
                    continue;
                }
                if (building.Roof == BuildingRoofStyle.None)
                {
                    Console.WriteLine($"  {building.Id,-26} left alone (no roof - a prop, not a room)");
                    continue;
                }
                if (building.Source is { Length: > 0 } fileSource && StructureLibrary.IsSpecial(fileSource))
                {
                    Console.WriteLine($"  {building.Id,-26} left alone (a special building's own file is the "
                        + "original - this copy is never published, and its 'contents' are its fabric)");
                    continue;
                }

                // The interior column sets of the two floors, looked up by x and z.
                var ground = InteriorCells(building.Foundation);
                var upper = InteriorCells(building.UpperFloor);
                // With wall height 5 and upper wall height 4, the ground room covers y below 5,
                // the upper floor is at 6 and its room covers 6..9, so a cell at y 5 over the
                // ground interior is kept.
                int groundTop = building.WallHeight;
                int upperFloorY = building.WallHeight + 1;
                int upperTop = upperFloorY + building.UpperWallHeight;
                // What stands inside a floor's own room is furnishing; the rest stays.
                bool outsideRooms(BuildingExtraCell c) =>
                    !(ground.Contains((c.X, c.Z)) && c.Y < groundTop)
                    && !(upper.Contains((c.X, c.Z)) && c.Y >= upperFloorY && c.Y < upperTop);

                // A cell is removed when it lies in either room's columns and height band.
                // Everything else, including cells outside the rooms' columns, is kept.
                int before = building.Interior.Count;
                var kept = building.Interior.Where(outsideRooms).ToList();
                // A design with nothing to clear is not saved or republished.
                if (kept.Count == before)
                {
                    Console.WriteLine($"  {building.Id,-26} nothing to clear");
                    continue;
                }

                Console.WriteLine($"  {building.Id,-26} cleared {before - kept.Count,5}, kept {kept.Count,5} of the building");
                removedTotal += before - kept.Count;
                changedCount++;
                // A dry run still prints and totals what would change.
                if (!dryRun)
                {
                    building.Interior = kept;
                    buildings.Save(building);
                    BuildingExport.Publish(new BuildingDesign(building), building.Name);
                }
            }

            Console.WriteLine();
            Console.WriteLine(dryRun
                ? $"{removedTotal} blocks in {changedCount} buildings WOULD be cleared. Run without --dry to do it."
                : $"Cleared {removedTotal} blocks from {changedCount} buildings, and republished them.");
            return 0;
        }

        if (args.Length != 0 && args[0] == "--check-buildings")
        {
            // Convert every building design to a structure and count its ops,
            // and print a table: "NO PLAN" = no footprint, "FLAT" = builds to
            // nothing, "BARELY BUILT" = fewer ops than footprint cells.
            var buildings = new BuildingDatabase(Paths.Buildings);
            buildings.Load();

            // trouble counts every note, so a design that is both barely built and flat adds two,
            // and the closing line's count can exceed the number of designs.
            int trouble = 0;
            Console.WriteLine($"{"design",-26} {"plan",6} {"walls",6} {"roof",-8} {"ops",7}  notes");
            foreach (var building in buildings.All.OrderBy(b => b.Id, StringComparer.Ordinal))
            {
                string notes = "";
                try
                {
                    // A free-form design is opened and exported as itself; any other design goes
                    // through BuildingDesign.
                    var free = building.IsFreeForm ? FreeBuilding.Open(building) : null;
                    var structure = free != null
                        ? BuildingExport.ToStructure(free, building.Id)
                        : BuildingExport.ToStructure(new BuildingDesign(building), building.Id);
                    int ops = structure.Ops.Count;
                    // A free-form design keeps no foundation and publishes boxes of many cells: its
                    // plan is the columns its blocks stand on, and it is measured by the cells it builds.
                    int foot = free != null ? free.BlockCells.Keys.Select(c => (c.x, c.z)).Distinct().Count() : building.Foundation.Count;
                    int built = free != null ? StructureCells.Of(structure).Blocks.Count : ops;
                    // NO PLAN and BARELY BUILT exclude each other, while FLAT is checked on its
                    // own, from a structure height of one or less.
                    if (foot == 0) { notes += "NO PLAN "; trouble++; }
                    else if (built < foot) { notes += "BARELY BUILT "; trouble++; }
                    if (structure.SizeY <= 1) { notes += "FLAT "; trouble++; }
                    Console.WriteLine($"{building.Id,-26} {foot,6} {building.WallHeight,6} {building.Roof,-8} {ops,7}  {notes}");
                }
                catch (Exception ex)
                {
                    // A design that throws is counted once and listed with dashes, and the loop
                    // goes on with the next design.
                    trouble++;
                    Console.WriteLine($"{building.Id,-26} {"-",6} {"-",6} {"-",-8} {"-",7}  THREW: {ex.Message}");
                }
            }

            Console.WriteLine();
            Console.WriteLine(trouble == 0 ? $"All {buildings.All.Count()} designs build." : $"{trouble} of {buildings.All.Count()} designs are suspect.");
            // Exit code 1 when any design was suspect.
            return trouble == 0 ? 0 : 1;
        }

        if (args.Length != 0 && args[0] == "--publish-designs")
        {
            // Publish every building design that came from the world back to it.
            // --all also publishes designs that never came from it.
            var buildings = new BuildingDatabase(Paths.Buildings);
            buildings.Load();
            // Without --all, designs with no source are skipped. With it they are published too,
            // and the published file is saved as their source, so a later run without --all
            // includes them.
            bool includeOwn = args.Contains("--all");
            int n = 0;
            foreach (var building in buildings.All.OrderBy(b => b.Id, StringComparer.Ordinal))
            {
                if (!includeOwn && string.IsNullOrEmpty(building.Source)) continue;
                string file = building.IsFreeForm
                    ? BuildingExport.Publish(FreeBuilding.Open(building), building.Name)
                    : BuildingExport.Publish(new BuildingDesign(building), building.Name);
                if (string.IsNullOrEmpty(building.Source))
                {
                    building.Source = file;
                    buildings.Save(building);
                }
                string npc = building.NpcSpawn is { } spawn ? $"npc at {spawn.X},{spawn.Z}" : "no npc spot";
                Console.WriteLine($"  {building.Name,-24} -> {file,-24} {npc}");
                n++;
            }
            Console.WriteLine();
            Console.WriteLine($"Published {n} designs back to the world.");
            return 0;
        }

        if (args.Length >= 2 && args[0] == "--fisherhuts")
        {
            return FisherHutReport.Run(args);
        }
        if (args.Length >= 2 && args[0] == "--villagetwins")
        {
            // The same code the self-test child runs.
            return VillageTwinsSelfTest.Report(args);
        }
        if (args.Length >= 6 && args[0] == "--stamphash")
        {
            // All numbers use int.Parse, so bad input throws. The sixth argument is split on
            // commas into a case-sensitive set.
            return DesignSync.StampHash(int.Parse(args[1]), int.Parse(args[2]), args[3], args[4],
                args[5].Split(',').ToHashSet(StringComparer.Ordinal));
        }
        if (args.Length >= 1 && args[0] == "--sync-designs")
        {
            // dry anywhere makes a dry run, and the other arguments after the flag are passed on
            // as a set.
            return DesignSync.Run(args.Contains("dry"),
                args.Skip(1).Where(a => a != "dry").ToHashSet());
        }

        if (args.Length >= 3 && args[0] == "--design-from-structure")
        {
            var structure = StructureLibrary.Find(args[1]);
            if (structure == null) { Console.WriteLine($"No structure '{args[1]}'."); return 1; }
            var buildings = new BuildingDatabase(Paths.Buildings);
            buildings.Load();

            // The design name defaults to the structure name. A null result means the structure
            // cannot become a design.
            var design = VillageBuildingImport.ConvertFree(structure, args[2], args.Length > 3 ? args[3] : args[1]);
            if (design == null) { Console.WriteLine($"'{args[1]}' cannot be a design (too big for the forge, or no ground course)."); return 1; }
            buildings.Save(design);
            Console.WriteLine($"Wrote design '{design.Id}' ({design.Name}) for structure '{design.Source}'.");
            return 0;
        }

        if (args.Length >= 3 && args[0] == "--refit-design")
        {
            // Replace a design's blueprint with its structure's, keeping the
            // design's own furniture, moved onto the structure's frame. The
            // source is recorded, so DesignSync keeps it.
            var structure = StructureLibrary.Find(args[1]);
            if (structure == null) { Console.WriteLine($"No structure '{args[1]}'."); return 1; }
            var yardAssets = new AssetDatabase(Paths.AssetDesigns);
            yardAssets.Load();
            // ResolveAsset is a static hook. It is pointed at the yard assets before anything
            // below resolves a furniture asset, and it stays that way for the rest of the process.
            BuildingDesign.ResolveAsset = yardAssets.Find;
            var buildings = new BuildingDatabase(Paths.Buildings);
            buildings.Load();
            bool dryRun = args.Contains("dry");
            var existing = buildings.Find(args[2]);
            // The name is args[3] unless that word is dry; otherwise it is the existing design's
            // name, and failing that the structure name.
            string name = args.Length > 3 && args[3] != "dry" ? args[3] : existing?.Name ?? args[1];
            var converted = VillageBuildingImport.ConvertFree(structure, args[2], name);
            if (converted == null)
            { Console.WriteLine($"'{args[1]}' cannot be a design (too big for the forge, or no ground course)."); return 1; }
            var design = FreeBuilding.Open(converted);
            int shiftX = 0, shiftZ = 0;
            // With no existing design, the shift stays 0,0 and there is no furniture to carry
            // over.
            if (existing != null)
            {
                // Where the old design's frame sat against the structure's.
                (shiftX, shiftZ) = BuildingExport.PublishOffset(existing);
            }

            // Shifted copies of the old pieces; the existing design's own list is not changed.
            var pieces = (existing?.Furniture ?? new List<BuildingFurnitureItem>())
                .Select(p => new BuildingFurnitureItem
                {
                    AssetId = p.AssetId, X = p.X + shiftX, Z = p.Z + shiftZ,
                    Rotation = p.Rotation, Upper = p.Upper, Y = p.Y,
                })
                .ToList();
            if (shiftX != 0 || shiftZ != 0)
                Console.WriteLine($"  the old design's frame sat {shiftX},{shiftZ} off the structure's");
            int offspot = 0, stranded = 0;
            foreach (var piece in pieces)
            {
                var asset = BuildingDesign.ResolveAsset(piece.AssetId);
                if (asset == null) continue;
                // Before any piece is placed, every column each old piece covers is cleared of
                // CLIP and GLOW blocks from its floor's base up to 12 above, inclusive. Cell
                // offsets are divided by 4 to get columns, so offsets 0..3 land in the piece's own
                // column and 4..7 in the next.
                int floorBase = design.FurnitureBaseY(piece.Upper);
                foreach (var (x, z) in BuildingDesign
                    .FurnitureCells(asset, piece.Rotation).Select(c => (piece.X + c.Item1 / 4, piece.Z + c.Item3 / 4)).Distinct())
                    for (int y = floorBase; y <= floorBase + 12; y++)
                        if (design.BlockCells.TryGetValue((x, y, z), out string value)
                            && value is "CLIP" or "GLOW" && design.RemoveBlock(x, y, z))
                            stranded++;
            }
            if (stranded > 0)
                Console.WriteLine($"  took up {stranded} baked collision and light blocks under the old furniture");
            // A piece that places gets its old height back on the newly added entry, and offspot
            // counts it. A piece that breaks a rule is printed with the reason.
            foreach (var piece in pieces)
                if (design.PlaceFurniture(piece.AssetId, piece.X, piece.Z, piece.Rotation, piece.Upper, out string refused))
                {
                    // The same spot, at the height it had.
                    design.Furniture[^1].Y = piece.Y;
                    offspot++;
                }
                else
                    Console.WriteLine($"  RULE-BREAK {piece.AssetId} at {piece.X},{piece.Z}"
                        + $"{(piece.Upper ? " upstairs" : "")} turn {piece.Rotation}: {refused}");
            // KeepFurniture gets the whole list, placed or not, which is why the count line below
            // says all pieces are kept.
            design.KeepFurniture(pieces);
            var staying = design.ToBlueprint(args[2], name);
            // The structure's name is recorded as the source on the blueprint that is saved.
            staying.Source = structure.Name;

            {
                Console.WriteLine($"{args[2]}: {offspot} of {pieces.Count} pieces fit the rules (all {pieces.Count} kept)"
                    + (dryRun ? " (dry - nothing saved)" : ""));
                // Exit code 3 when any piece broke a rule, in a dry run too, and 0 when all fit.
                if (dryRun) return offspot == pieces.Count ? 0 : 3;
                buildings.Save(staying);
                // The PNG is republished from the saved blueprint.
                string published = BuildingExport.Publish(FreeBuilding.Open(staying), name);
                // The publish offset is read back from the saved blueprint and printed.
                var (publishedX, publishedZ) = BuildingExport.PublishOffset(staying);
                Console.WriteLine($"  published over {published} (frame offset {publishedX},{publishedZ})");
                return offspot == pieces.Count ? 0 : 3;
            }
        }

        if (args.Length >= 3 && args[0] == "--furnish-design")
        {
            // Stand one piece on a design's floor, and say how: every turn,
            // every spot, scored by how far from the floor's middle it stands,
            // and the chosen one drawn. Not saved when "dry" is given.
            var buildings = new BuildingDatabase(Paths.Buildings);
            buildings.Load();
            var target = buildings.Find(args[1]);
            if (target == null) { Console.WriteLine($"No design '{args[1]}'."); return 1; }
            var asset = BuildingDesign.ResolveAsset(args[2]);
            if (asset == null || asset.Cells.Count == 0) { Console.WriteLine($"No asset '{args[2]}'."); return 1; }
            // upper, dry and at=x,z,turn may come in any order after the asset.
            bool upper = args.Skip(3).Contains("upper");
            bool dryRun = args.Skip(3).Contains("dry");
            var building = FreeBuilding.Open(target);
            // The open columns of the chosen floor. The middle is their average plus half a
            // column, so columns 0..3 give a middle of 2.0.
            var columns = building.FloorColumns(upper).Distinct().ToList();
            if (columns.Count == 0)
            {
                Console.WriteLine("That floor has no open columns.");
                return 1;
            }
            float midX = (float)columns.Average(c => c.Item1) + 0.5f;
            float midZ = (float)columns.Average(c => c.Item2) + 0.5f;
            int minX = columns.Min(c => c.Item1);
            int maxX = columns.Max(c => c.Item1);
            int minZ = columns.Min(c => c.Item2);
            int maxZ = columns.Max(c => c.Item2);
            // Each door is stood for by its X0,Z0 corner alone.
            var doors = building.Doors.SelectMany(d => new[] { (d.X0, d.Z0) }).ToList();
            string? pin = args.Skip(3).FirstOrDefault(a => a.StartsWith("at="));
            // at= pins the search to one spot and turn. Its numbers use int.Parse inside the loop,
            // so bad ones throw.
            string[]? pinned = pin?.Substring(3).Split(',');
            (int X, int Z, int Turn, float Score)? best = null;
            string refusal = "";
            for (int turn = 0; turn < 4; turn++)
            {
                var cells = BuildingDesign.FurnitureCells(asset, turn);
                // Width and depth in columns come from the largest cell offset: a largest x offset
                // of 7 gives width 2.
                int width = cells.Max(c => c.Item1) / 4 + 1;
                int depth = cells.Max(c => c.Item3) / 4 + 1;
                // Spots start up to one width or depth before the floor's low edge, so pieces
                // reaching over the edge are still tried; CanPlaceFurniture decides which spots
                // are allowed.
                for (int z = minZ - depth; z <= maxZ; z++)
                for (int x = minX - width; x <= maxX; x++)
                {
                    if (pinned != null && pinned.Length == 3
                        && !(x == int.Parse(pinned[0]) && z == int.Parse(pinned[1]) && turn == int.Parse(pinned[2])))
                        continue;
                    // refusal keeps the last rejection reason and is only shown when nothing fits.
                    if (!building.CanPlaceFurniture(args[2], x, z, turn, upper, out refusal)) continue;
                    float dx = x + width * 0.5f - midX;
                    float dz = z + depth * 0.5f - midZ;
                    // The score is the squared distance from the piece's centre to the floor's
                    // middle. Lower wins, and because the test below is strictly less, the first
                    // spot found keeps a tie.
                    float score = dx * dx + dz * dz;
                    // doorGap is the smallest Chebyshev distance from any of the piece's columns
                    // to any door corner. With no doors it stays at int.MaxValue, so no penalty
                    // applies.
                    int doorGap = int.MaxValue;
                    foreach (var (px, pz) in cells.Select(c => (x + c.Item1 / 4, z + c.Item3 / 4)).Distinct())
                        foreach (var (doorX, doorZ) in doors)
                            doorGap = Math.Min(doorGap, Math.Max(Math.Abs(px - doorX), Math.Abs(pz - doorZ)));
                    // A ground piece within two columns of a door pays heavily.
                    if (!upper && doorGap < 3) score += 10000f;
                    // A ground piece whose columns overlap the collision columns of existing
                    // ground furniture adds 5000, less than the door penalty. Upstairs pieces get
                    // neither penalty.
                    if (!upper && cells.Select(c => (x + c.Item1 / 4, z + c.Item3 / 4))
                            .Any(column => building.Furniture.Where(f => !f.Upper).SelectMany(building.FurnitureClip)
                                .Any(k => (k.Item1, k.Item3) == column)))
                        score += 5000f;
                    if (best is null || score < best.Value.Score)
                        best = (x, z, turn, score);
                }
            }
            if (best is not { } chosen)
            {
                Console.WriteLine($"'{args[2]}' fits nowhere on that floor (last refusal: {refusal}).");
                return 1;
            }
            var spot = chosen;
            // Placed on the opened copy only so its collision columns can be read back for the
            // drawing; what is saved is target, below.
            building.PlaceFurniture(args[2], spot.X, spot.Z, spot.Turn, upper, out _);
            var placed = building.Furniture
                .Where(f => f.AssetId == args[2] && f.X == spot.X && f.Z == spot.Z && f.Rotation == spot.Turn)
                .SelectMany(building.FurnitureClip)
                .Select(c => (c.Item1, c.Item3))
                .ToHashSet();
            var open = columns.ToHashSet();
            Console.WriteLine($"{args[2]} at {spot.X}, {spot.Z} turned {spot.Turn} (score {spot.Score:0.0}; the floor's middle {midX:0.0}, {midZ:0.0}; x {minX - 2}..{maxX + 2} left to right, z top to bottom):");
            var doorCells = doors.ToHashSet();
            // Rows run from high z to low, each two columns wider than the floor on both sides. #
            // marks the placed piece, D a door corner, . an open column and a space anything else,
            // with # winning over D and D over the dot.
            for (int z = maxZ + 2; z >= minZ - 2; z--)
            {
                var line = new StringBuilder($"  {z,3} ");
                for (int x = minX - 2; x <= maxX + 2; x++)
                    line.Append(placed.Contains((x, z)) ? '#' : doorCells.Contains((x, z)) ? 'D' : open.Contains((x, z)) ? '.' : ' ');
                Console.WriteLine(line);
            }
            if (dryRun) return 0;
            // The saved entry carries no Y, unlike the entries placed by --refit-design.
            target.Furniture.Add(new BuildingFurnitureItem
            {
                AssetId = args[2], X = spot.X, Z = spot.Z, Rotation = spot.Turn, Upper = upper,
            });
            buildings.Save(target);
            Console.WriteLine($"Saved design '{target.Id}'.");
            return 0;
        }

        // --furnishcheck [poi-id]: for every building a site stands, whether
        // each of its pieces stands.
        if (args.Length >= 2 && args[0] == "--furnishcheck")
        {
            var pois = new PoiDatabase(Paths.Pois);
            pois.Load();
            var poi = pois.Find(args[1]);
            if (poi == null)
            {
                Console.WriteLine($"No point of interest '{args[1]}'.");
                return 1;
            }
            int badTotal = 0;
            foreach (var building in poi.Buildings.Where(b => b.Structure is not null))
            {
                // Fit returns null when no design names the building's structure, and every one of
                // its pieces then counts as bad.
                var rows = PoiFurnishing.Fit(building);
                if (rows is null)
                {
                    Console.WriteLine(
                        $"{building.Structure}: NO DESIGN names it - none of its {building.Furniture.Count} pieces is ever stood.");
                    badTotal += building.Furniture.Count;
                    continue;
                }
                Console.WriteLine(
                    $"{building.Structure}: {rows.Count(r => r.Item2 is null)} of {rows.Count} pieces stand.");
                foreach (var (piece, problem) in rows)
                {
                    Console.WriteLine(
                        $"  {(problem is null ? "ok " : "NO ")} {piece.AssetId,-18} x {piece.X,2} z {piece.Z,2} turn {piece.Rotation} {(piece.Upper ? "upstairs" : "downstairs")}{(problem is null ? "" : "  - " + problem)}");
                    // Exit code 1 when any piece fails or any structure has no design.
                    if (problem is not null) badTotal++;
                }
            }
            return badTotal == 0 ? 0 : 1;
        }

        // --weatherwalk [poi-id]: drive a site's own buildings through the
        // weather.
        if (args.Length >= 2 && args[0] == "--weatherwalk")
        {
            return WeatherSelfTest.WalkOne(args[1]);
        }

        if (args.Length >= 2 && args[0] == "--poisync")
        {
            // Writes each listed building's interior chests into the site,
            // and prints where every chest stands.
            var pois = new PoiDatabase(Paths.Pois);
            pois.Load();
            var poi = pois.Find(args[1]);
            if (poi == null) { Console.WriteLine($"No point of interest '{args[1]}'."); return 1; }
            // Chests are synced for every building that names a structure, and the site is saved
            // once after all of them.
            foreach (var building in poi.Buildings.Where(b => b.Structure is not null))
                PoiBindings.SyncInteriorChests(poi, building);
            pois.Save(poi);
            // A chest with an interior building index is described by that building's structure
            // and local spot; otherwise it stands in the open.
            foreach (var chest in poi.Chests)
                Console.WriteLine($"  {chest.Asset,-26} at {chest.X,4}, {chest.Z,4} turn {chest.Rotation} "
                    + (chest.InteriorBuilding is { } index
                        ? $"inside {poi.Buildings[index].Structure} ({chest.InteriorLocalX}, {chest.InteriorLocalZ})"
                        : "in the open") + $", {chest.Loot.Count} loot line(s)");
            return 0;
        }

        // --refresh-buildings: rewrite the village building blueprints from
        // the structure builder, then read them back and print each one's
        // size beside its authored structure's.
        if (args.Length != 0 && args[0] == "--refresh-buildings")
        {
            var buildings = new BuildingDatabase(Paths.Buildings);
            buildings.Load();
            // The count before the import, printed beside the count after a fresh load.
            int before = buildings.All.Count;

            // Written with the plains build style; the return value is the number of buildings
            // written.
            int written = VillageBuildingImport.Into(buildings, BuildStyle.ForBiome(Biome.Plains), true);

            // Read back through a fresh load.
            buildings.Load();

            Console.WriteLine($"Refreshed {written} village buildings ({before} designs before, {buildings.All.Count} after).");
            Console.WriteLine();
            var style = BuildStyle.ForBiome(Biome.Plains);
            // Only designs that are not free-form are measured, sorted by id.
            foreach (var b in buildings.All.Where(b => !b.IsFreeForm).OrderBy(b => b.Id, StringComparer.Ordinal))
            {
                // The building's own bounds.
                var design = new BuildingDesign(b);
                int minX = int.MaxValue, maxX = int.MinValue, maxY = int.MinValue, minZ = int.MaxValue, maxZ = int.MinValue;
                // The bounds come from every cell that Build reports, and the height is printed as
                // maxY plus one.
                design.Build((x, y, z, _) =>
                {
                    minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
                    minZ = Math.Min(minZ, z); maxZ = Math.Max(maxZ, z);
                    maxY = Math.Max(maxY, y);
                }, true);

                // And the authored structure's.
                string sourceIn = b.Id.Substring("village-".Length).Replace('-', '_');
                // The authored structure is looked up from the id with the prefix dropped and
                // dashes turned to underscores: village-stone-hut looks up stone_hut.
                var structure = StructureLibrary.Find(sourceIn);
                string vs = structure != null ? $"vs authored {structure.SizeX,2} x {structure.SizeY,2} x {structure.SizeZ,2}" : "(no source)";

                Console.WriteLine($"  {b.Name,-24} roof {b.Roof,-5} {(b.UpperFloor.Count > 0 ? "2 storeys" : "1 storey ")}  " +
                                  $"forge {maxX - minX + 1,2} x {maxY + 1,2} x {maxZ - minZ + 1,2}  {vs}  " +
                                  $"{(b.Extras.Count > 0 ? $"+{b.Extras.Count} special" : "")}");
            }
            return 0;
        }

        if (args.Length != 0 && args[0] == "--villagers")
        {
            // --villagers [seed] [reach]: the villagers of every settlement in
            // the planning cells around the middle.
            int seed = args.Length > 1 && int.TryParse(args[1], out int vseed) ? vseed : 20260821;
            // Reach 2 scans 5 by 5 planning cells around the origin cell. Cells with no
            // settlement, or with a settlement but no villagers, are skipped.
            int reach = args.Length > 2 && int.TryParse(args[2], out int vreach) ? vreach : 2;
            var gen = new TerrainGenerator(seed);
            var items = new ItemDatabase(Paths.Items, true);
            items.Load();
            var mobs = new MobDatabase(Paths.Mobs);
            mobs.Load();
            var npcTypes = new NpcTypeDatabase(Paths.NpcTypes);
            npcTypes.Load();
            var spawner = new VillagerSpawner(gen, items, mobs, npcTypes);
            int total = 0;
            Console.WriteLine($"Seed {seed}, scanning {reach * 2 + 1} x {reach * 2 + 1} planning cells.");
            Console.WriteLine();
            for (int cz = -reach; cz <= reach; cz++)
            for (int cx = -reach; cx <= reach; cx++)
            {
                if (gen.Settlements.In(cx, cz) is not { } site) continue;
                var villagers = spawner.For(site).ToList();
                if (villagers.Count == 0) continue;
                Console.WriteLine($"{site.Name} ({site.X}, {site.Z})");
                foreach (var villager in villagers)
                {
                    total++;
                    Console.WriteLine($"  {villager.TypeId,-11} {villager.Name,-9} at {(int)villager.Feet.X,6} {(int)villager.Feet.Y,4} {(int)villager.Feet.Z,6}"
                        + $"   wearing {villager.Equipment.Worn.Count()} pieces");
                }
                Console.WriteLine();
            }
            Console.WriteLine($"{total} villagers.");
            return 0;
        }

        // Reached by anything not handled above, including a plain launch: an integer first
        // argument is the seed and two more integers are the spawn. A non-integer first argument
        // gives a null seed, but a spawn is still taken from args[1] and args[2] when they are
        // integers.
        int? startSeed = args.Length != 0 && int.TryParse(args[0], out int startValue) ? startValue : null;
        (int, int)? startSpawn = null;
        if (args.Length >= 3 && int.TryParse(args[1], out int spawnX) && int.TryParse(args[2], out int spawnZ))
            startSpawn = (spawnX, spawnZ);
        try
        {
            HitchLog.FromEnvironment();
            GCSettings.LatencyMode = GCLatencyMode.SustainedLowLatency;
            // The journal is opened before the game and, by using order, disposed after it.
            using var journal = OfficialStartup.Begin(null);
            using var game = new Game(startSeed, startSpawn);
            game.Run();
            // Same crash handling as the render probe: a recorded fault and a thrown exception
            // both go to Crash.Report with exit code 1.
            if (game.Faulted is Exception crash)
            {
                Crash.Report(crash);
                return 1;
            }
            return 0;
        }
        catch (Exception e)
        {
            Crash.Report(e);
            return 1;
        }
    }

    /// <summary>
    /// Decides whether a suite runs. With only null, every suite runs. Otherwise only the suite
    /// whose name matches, case ignored, runs, and the match sets only to null so every later call
    /// returns true. With only Swimming, the gates before Swimming return false, Swimming returns
    /// true, and so does every gate after it.
    /// </summary>
    private static bool Gate(string name, ref string? only)
    {
        if (only is null) return true;
        if (!string.Equals(only, name, StringComparison.OrdinalIgnoreCase)) return false;
        only = null;
        return true;
    }

}
