/*
 * Renders three remote players offscreen through a software rasteriser and saves the result as a
 * PNG, printing each player's pixel count and screen box. Run loads item, mob, hairstyle and
 * wardrobe data, then Cast builds a Scene holding a camera and three posed RemotePlayers. Write
 * calls DrawFigures, which paints sky, ground and bodies into a SoftRaster whose Part value tags
 * every pixel with the index of the player that drew it, then counts those tags. Write then draws
 * HUD world overlays and a caption over that picture and saves it. While each rig draws,
 * DrawFigures hooks the static VoxelModel.DrawObserver and clears it again afterwards.
 */
using System.Numerics;
using System.Text.Json;
using Belnozo.Animation;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core
{
    /// <summary>
    /// Draws stand-in players the way the game draws them, and saves what came out as a picture.
    ///
    /// Run it:  Belnozo remoteshot [out.png] [width height] [speaking]
    /// </summary>
    internal static class RemoteShot
    {
        public static int Run(string[] args)
        {
            // Going by the usage line, args[0] is the command word, so the output path is args[1].
            string output = args.Length > 1 ? args[1] : "remoteshot.png";
            // Width and height are read only when both are given; either one that fails to parse
            // falls back alone. Values are clamped, so 5000 becomes 3840 and 100 becomes 320.
            int width  = args.Length > 3 && int.TryParse(args[2], out var w) ? Math.Clamp(w, 320, 3840) : 1920;
            int height = args.Length > 3 && int.TryParse(args[3], out var h) ? Math.Clamp(h, 200, 2160) : 1080;

            var items = new ItemDatabase(Paths.Items, true);
            items.Load();
            var mobs = new MobDatabase(Paths.Mobs);
            mobs.Load();
            Hairstyles.Load(Paths.Hairstyles);
            var wardrobe = new CharacterWardrobe();
            wardrobe.Load(mobs);

            var scene = Cast(items, wardrobe, width, height, out var cast);
            Console.WriteLine(cast);
            // This can match any argument, and it sets Players[1] (BRAMBLE), which relies on Cast
            // building at least two players.
            if (args.Contains("speaking"))
                scene.Players[1].Speaking = true;

            // seen is filled in the same order as scene.Players, so seen[i] belongs to player i.
            Write(scene, output, out var seen);
            for (int i = 0; i < scene.Players.Count; i++)
            {
                var player = scene.Players[i];
                Console.WriteLine($"  {player.Name,-10} LVL {player.Level,-3} {seen[i].Pixels,6} px  box {seen[i].X0},{seen[i].Y0} to {seen[i].X1},{seen[i].Y1}");
            }
            Console.WriteLine("wrote " + output);
            return 0;
        }

        /// <summary>Three remote players: one on the default body with nothing, one in armour with
        /// a sword, one with other hair and a bow drawn.</summary>
        internal static Scene Cast(ItemDatabase items, CharacterWardrobe wardrobe, int width, int height, out string cast)
        {
            // The second look falls back from the active wardrobe entry, to the first one owned,
            // to the starting "settler", to any starting look. It may end up null.
            var starting = wardrobe.Starting.ToList();
            var second = wardrobe.Active ?? wardrobe.Mine.FirstOrDefault()
                      ?? starting.FirstOrDefault(m => m.Id == "settler") ?? starting.FirstOrDefault();

            // The third look prefers "wren" and otherwise takes any starting look that differs
            // from the second. It is null when only one starting look exists.
            var third = starting.FirstOrDefault(m => m.Id != second?.Id && m.Id == "wren")
                     ?? starting.FirstOrDefault(m => m.Id != second?.Id);
            if (third != null)
            {
                // A JSON round trip gives a separate object, so the hair changes below leave the
                // wardrobe's own blueprint untouched.
                third = Clone(third);
                // With no styles this yields ""; with one style, that style; with two or more, the
                // entry at index 1.
                third.HairStyle = Hairstyles.All.Count <= 1
                    ? Hairstyles.All.FirstOrDefault()?.Id ?? ""
                    : Hairstyles.All[1].Id;
                third.HairColour = "HairGinger";
            }

            ItemDefinition? Find(string id) => items.Find(id);

            // Each brass piece falls back to the first armour item for its slot. Missing ones are
            // dropped by OfType, so the list holds 0 to 4 items.
            var armour = new (string Id, EquipSlot Slot)[]
                {
                    ("brass_helm", EquipSlot.Head),
                    ("brass_cuirass", EquipSlot.Chest),
                    ("brass_greaves", EquipSlot.Legs),
                    ("brass_boots", EquipSlot.Feet),
                }
                .Select(piece => Find(piece.Id) ?? items.Armour.FirstOrDefault(i => i.Slot == piece.Slot))
                .OfType<ItemDefinition>()
                .ToList();
            var sword = Find("copper_bladed_sword") ?? items.Weapons.FirstOrDefault(i => i.Archetype == Archetype.Sword);
            var bow   = Find("copper_nocked_bow") ?? items.Weapons.FirstOrDefault(i => i.Archetype == Archetype.Bow);

            // The armour list is copied so that armour.Count in the cast text still counts armour
            // pieces only.
            var armed = new List<ItemDefinition>(armour);
            if (sword != null)
                armed.Add(sword);
            var archer = new List<ItemDefinition>();
            if (bow != null)
                archer.Add(bow);

            // The order matters: Place, the speaking flag and the raster Part all refer to players
            // by their index here.
            var players = new List<RemotePlayer>
            {
                Remote(1, "WREN_2", 3, null, new List<ItemDefinition>(), width),
                Remote(2, "BRAMBLE", 17, second, armed, width),
                Remote(3, "Ashfell-9", 42, third, archer, width),
            };

            // The camera sits 1.55 m up and pitched slightly down. Every player stands about 3.5 m
            // along X, spread up to 1.45 m to either side along Z.
            var camera = new Camera
            {
                Position    = new Vector3(0f, WorldScale.ToVoxels(1.55f), 0f),
                Yaw         = 0f,
                Pitch       = -0.06f,
                AspectRatio = width / (float)height,
            };
            float distance = WorldScale.ToVoxels(3.5f);
            // Facings are π−0.35 and π+0.35 for the outer players and π for the middle one, which
            // also stands 0.45 m closer.
            Place(players[0], new Vector3(distance, 0f, -WorldScale.ToVoxels(1.45f)), 2.7915928f, walking: true);
            Place(players[1], new Vector3(distance - WorldScale.ToVoxels(0.45f), 0f, 0f), MathF.PI, walking: false);
            Place(players[2], new Vector3(distance, 0f, WorldScale.ToVoxels(1.45f)), 3.4915926f, walking: false, aiming: bow != null);

            // A one-line summary of the looks and gear that were actually found, printed by Run.
            cast = $"cast: default body | {second?.Name ?? "default"} + {armour.Count} armour pieces + {sword?.Id ?? "no weapon"} | {third?.Name ?? "default"} + hair {third?.HairStyle} + {bow?.Id ?? "no weapon"}";
            return new Scene(camera, players, width, height);
        }

        private static MobBlueprint Clone(MobBlueprint print) =>
            JsonSerializer.Deserialize<MobBlueprint>(JsonSerializer.Serialize(print))!;

        /// <summary>
        /// Players are made visible; one marked not visible would be skipped in DrawFigures.
        /// </summary>
        private static RemotePlayer Remote(int id, string name, int level, MobBlueprint? look, List<ItemDefinition> gear, int width) =>
            new RemotePlayer
            {
                NetId   = id,
                Name    = name,
                Level   = level,
                Look    = look,
                Gear    = gear,
                Version = 1,
                Visible = true,
            };

        /// <summary>
        /// Builds the full CharacterState. Walking sets three small non-zero motion values, and the
        /// held archetype is left null when the main hand is a shield.
        /// </summary>
        private static void Place(RemotePlayer player, Vector3 feet, float facing, bool walking, bool aiming = false)
        {
            var outfit = RemoteFigures<object>.OutfitOf(player.Gear);
            var main = outfit.MainHand;
            player.State = new CharacterState(
                feet, facing,
                walking ? 0.05f : 0f, walking ? 1.1f : 0f, walking ? 1f : 0f,
                false, 0f, SwingStyle.Stab, 0f, aiming,
                Shields.IsShield(main) ? null : main?.Archetype,
                0f, 0f, 0f, Guns.IsPistol(main), CharacterRig.ChestBulgeOf(outfit, Player.Height), 0f,
                RidePose.None, 0f, 0f, default(AnimationOverlay), 0f, 0f,
                Sheaths.SlotFor(main), false, 0f, 1f, false, 0f,
                Repose.Standing, 0f, default(SwingCue), false, default(SwimPose),
                DualPairs.IsBladePair(main), 1f, Shields.CarriedBy(main) != null);
        }

        /// <summary>
        /// The figures are rasterised first, and their RGB is handed to UiShot.Write along with the
        /// UI drawn on top.
        /// </summary>
        internal static void Write(Scene scene, string path, out Seen[] seen)
        {
            var figures = DrawFigures(scene, out seen);
            var ui = new UiRenderer();
            var hud = new Hud(ui);
            // This throwaway entity manager, with its own voxel world and an item database at a
            // fresh temporary path, exists only to satisfy the overlay call. Wild spawns are
            // switched off for it.
            var entities = new EntityManager(
                new VoxelWorld(null!, 4242),
                new ItemDatabase(Path.Combine(Path.GetTempPath(), "belnozo_remoteshot_" + Guid.NewGuid()), true),
                7, null)
            {
                SuppressWildSpawns = true,
            };

            ui.Begin(scene.Width, scene.Height);
            // No villagers are passed, so the players and the empty entity manager are the only
            // overlay sources.
            hud.DrawWorldOverlays(scene.Width, scene.Height, scene.Camera, entities, Array.Empty<Villager>(), scene.Players, null);
            ui.TextShadowed(24f, scene.Height - 34f, 2, Widgets.Dim, "OTHER PLAYERS - EACH ON A BODY OF THEIR OWN");
            UiShot.Write(ui, scene.Width, scene.Height, path, figures.Rgb);
        }

        /// <summary>Sky, a chequered field, then every visible player with what he carries, each
        /// body on a part of its own so its pixels can be counted afterwards.</summary>
        internal static SoftRaster DrawFigures(Scene scene, out Seen[] seen)
        {
            int width = scene.Width, height = scene.Height;
            var raster = new SoftRaster(width, height);
            var viewProjection = scene.Camera.ViewProjection;
            // W is floored at 0.0001 to avoid dividing by zero or by a negative value. Y is
            // flipped because screen rows grow downward, and Z keeps W as depth. For example, clip
            // X/W = 0 lands at width/2.
            Vector3 Project(Vector3 p)
            {
                var clip  = Vector4.Transform(new Vector4(p, 1f), viewProjection);
                var depth = MathF.Max(clip.W, 0.0001f);
                return new Vector3((clip.X / depth * 0.5f + 0.5f) * width,
                                   (1f - (clip.Y / depth * 0.5f + 0.5f)) * height, clip.W);
            }

            // The sky shades from the darker blue at the top to the lighter one. Because k*1.7
            // reaches 1 at about 59% of the height, everything below that is flat light blue.
            for (int y = 0; y < height; y++)
            {
                float k = y / (float)height;
                raster.Rect(0, y, width, y + 1,
                            Vector3.Lerp(new Vector3(0.4f, 0.6f, 0.86f), new Vector3(0.76f, 0.86f, 0.95f), MathF.Min(1f, k * 1.7f)),
                            true);
            }

            // The ground grid covers X from 1 to 37 and Z from −28 to 28 in the same units as the
            // player positions, in 2-unit squares of alternating green.
            const float tile = 2f;
            for (int row = 0; row < 18; row++)
            {
                for (int column = -14; column < 14; column++)
                {
                    var colour = ((row + column) & 1) == 0 ? new Vector3(0.34f, 0.52f, 0.26f) : new Vector3(0.38f, 0.57f, 0.29f);
                    var a = Project(new Vector3((0.5f + row) * tile, 0f, column * tile));
                    var b = Project(new Vector3((1.5f + row) * tile, 0f, column * tile));
                    var c = Project(new Vector3((1.5f + row) * tile, 0f, (column + 1) * tile));
                    var d = Project(new Vector3((0.5f + row) * tile, 0f, (column + 1) * tile));
                    // Part 255 marks ground pixels so they never match a player index in Count.
                    raster.Part = 255;
                    raster.Triangle(a, b, c, 1f, 1f, 1f, colour);
                    raster.Triangle(a, c, d, 1f, 1f, 1f, colour);
                }
            }

            var results = new Seen[scene.Players.Count];
            var models  = new int[scene.Players.Count];
            var carried = new int[scene.Players.Count];
            for (int i = 0; i < scene.Players.Count; i++)
            {
                var player = scene.Players[i];
                if (!player.Visible)
                    continue;

                var rig = CharacterRig.Headless(Player.Height, RemoteLook.AvatarOf(player), true);
                var outfit = RemoteFigures<CharacterRig>.OutfitOf(player.Gear);
                var state = player.State;
                var middle = state.Position + new Vector3(0f, Player.Height * 0.5f, 0f);
                // This is the direction from the body's mid-height to the camera, passed with each
                // mesh of this player.
                var toViewer = Vector3.Normalize(scene.Camera.Position - middle);
                raster.Part = (byte)i;
                int drawn = 0;

                // The observer counts every model the rig draws and rasterises it with the block
                // palette under this player's Part. The finally block removes it even if Draw
                // throws.
                VoxelModel.DrawObserver = (model, at, matrix) =>
                {
                    drawn++;
                    if (model.Mesh is { } mesh)
                    {
                        raster.Mesh(mesh, matrix, at, Project, toViewer,
                                    block => Blocks.Palette[block], Vector3.Zero, 0f);
                    }
                };
                try
                {
                    rig.Draw(null, state, outfit, RemoteHold.Holding(in state, outfit));
                }
                finally { VoxelModel.DrawObserver = null; }

                var pieces = new List<RemoteHold.Piece>();
                var cache = new Dictionary<ItemDefinition, VoxelModel>();
                // Held items are collected and drawn separately. Weapon models are cached per item
                // for this player, and every player shares the single Arrow model.
                RemoteHold.Pieces(rig, in state, outfit,
                                  item => cache.TryGetValue(item, out var found) ? found : (cache[item] = HeadlessModels.Weapon(item)),
                                  Arrow, pieces);
                foreach (var piece in pieces)
                {
                    if (piece.Model.Mesh is { } mesh)
                    {
                        raster.Mesh(mesh, piece.Transform, state.Position, Project, toViewer,
                                    PaintOf(piece.Item), Vector3.Zero, 0f);
                    }
                }

                models[i]  = drawn;
                carried[i] = pieces.Count;
            }

            // Counting happens after all drawing, so each figure reflects the pixels a player
            // still owns in the final raster.
            for (int i = 0; i < scene.Players.Count; i++)
                results[i] = Count(raster, i, width, height) with { Models = models[i], Carried = carried[i] };

            seen = results;
            return raster;
        }

        /// <summary>
        /// Scans every pixel for the given owner and keeps an inclusive bounding box. With no
        /// pixels it returns 0 and a box running from (width, height) to (−1, −1).
        /// </summary>
        private static Seen Count(SoftRaster raster, int part, int width, int height)
        {
            int count = 0, left = width, top = height, right = -1, bottom = -1;
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    if (raster.OwnerAt(x, y) == part)
                    {
                        count++;
                        left   = Math.Min(left, x);
                        top    = Math.Min(top, y);
                        right  = Math.Max(right, x);
                        bottom = Math.Max(bottom, y);
                    }

            return new Seen(count, left, top, right, bottom);
        }

        /// <summary>
        /// Items with a Forge or ArmourForge keep the plain block palette. For all others, blocks
        /// 48, 49 and 50 are recoloured with the item's primary, secondary and accent hex colours.
        /// </summary>
        private static Func<int, Vector3> PaintOf(ItemDefinition item)
        {
            if (item.Forge != null || item.ArmourForge != null)
                return block => Blocks.Palette[block];

            var primary   = SceneRenderer.ParseHex(item.Visual.Primary);
            var secondary = SceneRenderer.ParseHex(item.Visual.Secondary);
            var accent    = SceneRenderer.ParseHex(item.Visual.Accent);
            return block => block switch
            {
                48 => primary,
                49 => secondary,
                50 => accent,
                _  => Blocks.Palette[block],
            };
        }

        /// <summary>
        /// Built once when the class is first used, from a 1×1×1 canvas.
        /// </summary>
        private static readonly VoxelModel Arrow = VoxelModel.Headless(VoxelModel.Bake(canvas =>
            ModelLibrary.Arrow(canvas.SoleChunk), 1, 1, 1), 32, WorldScale.ToVoxels(0.8f));

        internal sealed record Scene(Camera Camera, List<RemotePlayer> Players, int Width, int Height);

        /// <summary>
        /// Pixels and the inclusive box come from Count. Models and Carried default to 0 and are
        /// filled in afterwards with `with`.
        /// </summary>
        internal readonly record struct Seen(int Pixels, int X0, int Y0, int X1, int Y1, int Models = 0, int Carried = 0);
    }
}
