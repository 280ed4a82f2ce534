using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Silk.NET.OpenGL;
using Belnozo.Animation;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// Self-checks for what online play puts on screen, drawn and read back
/// without a connection.
/// </summary>
public static partial class OnlineUiSelfTest
{
    // THE REMOTE PLAYERS: their figures built once and reused, their outfits
    // and looks, their picture, their nameplates in 2D, and the game's wiring
    // of them into every pass.
    private static int RunRemotes()
    {
        int failures = 0;

        // A rig is built once per player and kept until the player CHANGES.
        failures += Check("remote bodies: a rig is built once for a player, rebuilt when their version changes, freed when they leave, kept while they are only hidden, and never shared between two players", () =>
        {
            var built = new List<object>();
            var freed = new List<object>();
            var figures = new RemoteFigures<object>(_ => { var rig = new object(); built.Add(rig); return rig; }, rig => freed.Add(rig));

            var wren = new RemotePlayer { NetId = 1, Name = "WREN", Version = 1, Visible = true };
            var bram = new RemotePlayer { NetId = 2, Name = "BRAM", Version = 1, Visible = true };

            figures.Sweep([wren, bram]);
            var wrenRig = figures.For(wren);
            var wrenRigAgain = figures.For(wren);
            var bramRig = figures.For(bram);
            // Three calls to For over two unchanged players must build only two rigs. The rig is
            // cached, not made on each ask.
            if (figures.Builds != 2) return Say($"    two players, three asks: {figures.Builds} rigs were built, not 2");
            if (wrenRig.Rig != wrenRigAgain.Rig || wrenRig.Outfit != wrenRigAgain.Outfit) return Say("    asking again for an unchanged player built them a new body");
            if (wrenRig.Rig == bramRig.Rig || wrenRig.Outfit == bramRig.Outfit) return Say("    two players were given the same rig or the same outfit");

            // Putting a helm on: the rig is rebuilt and the old one freed.
            wren.Version = 2;
            var wrenWearing = figures.For(wren);
            if (wrenWearing.Rig == wrenRig.Rig) return Say("    a version bump did not rebuild the rig");
            if (figures.Builds != 3 || !freed.Contains(wrenRig.Rig)) return Say($"    after a version bump: {figures.Builds} builds, the old rig freed = {freed.Contains(wrenRig.Rig)}");

            // Range is not quitting: a player who is only hidden for a while
            // keeps their rig.
            bram.Visible = false;
            figures.Sweep([wren, bram]);
            // The hidden player is still in the list handed to Sweep. Only players absent from
            // that list lose their rig.
            if (figures.Count != 2 || freed.Contains(bramRig.Rig)) return Say("    a player who is only hidden lost their rig");

            figures.Sweep([wren]);
            if (!freed.Contains(bramRig.Rig) || freed.Contains(wrenWearing.Rig) || figures.Count != 1) return Say("    a player who left did not have exactly their rig freed");

            // And an old one's id, reused for someone new, is a new rig too.
            var stranger = new RemotePlayer { NetId = 1, Name = "STRANGER", Version = 2, Visible = true };
            // Reusing NetId 1 with a different player must both build a new rig and free the
            // previous holder's rig, so a rig is keyed to more than the id alone.
            if (figures.For(stranger).Rig == wrenWearing.Rig || !freed.Contains(wrenWearing.Rig))
                return Say("    a new player on a reused net id inherited the old player's rig");

            figures.Clear();
            // && binds tighter than ||, so Say runs only when the count or the freed tally is
            // wrong. Clear must free every rig that was ever built, including ones already freed
            // by a rebuild or a sweep.
            return figures.Count == 0 && freed.Count == built.Count || Say($"    after Clear {figures.Count} remain and {freed.Count} of {built.Count} rigs were freed");
        });

        // What the player is wearing is an Equipment of the avatar's own, made
        // from the item references they were sent and from nothing else.
        failures += Check("dress: each remote has an Equipment of their own made from their gear - their own item references, armour in its slots, a weapon in the hand, anything else left off", () =>
        {
            var helm = new ItemDefinition { Id = "check_helm", Name = "Helm", Category = ItemCategory.Armour, Slot = EquipSlot.Head };
            var sword = new ItemDefinition { Id = "check_sword", Name = "Sword", Category = ItemCategory.Weapon, Archetype = Archetype.Sword };
            var ore = new ItemDefinition { Id = "check_ore", Name = "Ore", Category = ItemCategory.Material, Slot = EquipSlot.MainHand };
            var outfit = RemoteFigures<object>.OutfitOf([helm, sword, ore]);
            if (ReferenceEquals(outfit, RemoteFigures<object>.OutfitOf([helm, sword]))) return Say("    two players share one Equipment");
            if (!ReferenceEquals(outfit.Get(EquipSlot.Head), helm) || !ReferenceEquals(outfit.MainHand, sword))
                return Say("    the helm is not on the head or the sword not in the hand");
            // The ore names MainHand as its slot but is a Material, so category decides what is
            // worn, not Slot alone.
            if (outfit.Worn.Count() != 2) return Say($"    a lump of ore was put on: {outfit.Worn.Count()} slots are filled, not 2");
            var neww = new ItemDefinition { Id = "check_helm", Name = "Helm", Category = ItemCategory.Armour, Slot = EquipSlot.Head };
            // A new definition with the same Id must not be taken for the old one. Gear is matched
            // by reference, so replacing an item is seen even when its data is identical.
            return !ReferenceEquals(RemoteFigures<object>.OutfitOf([neww, sword]).Get(EquipSlot.Head), outfit.Get(EquipSlot.Head))
                || Say("    a replaced helm is read as the one before");
        });

        // A remote who was sent no design draws the game's own body, and one who
        // was sent one draws theirs.
        failures += Check("look: a remote with no look is the default body - never the local player's worn design - and one with a design is that design, its hairstyle worn over it in its colour", () =>
        {
            Hairstyles.Load(Paths.Hairstyles);
            var default_ = new RemotePlayer { NetId = 7, Name = "NOBODY", Version = 1 };
            if (!ReferenceEquals(RemoteLook.AvatarOf(default_), VillagerBodies.DefaultPlayerLook()))
                return Say("    no look was not the game's default body");

            // The local player wearing a design must not change how another
            // player's body is drawn.
            try
            {
                VillagerBodies.WearDesign([(0, 10, 0, BlockType.SkinDeep)]);
                // Two conditions are checked: the default body must still be returned, and it must
                // not be the local player's current look with the design on.
                if (!ReferenceEquals(RemoteLook.AvatarOf(default_), VillagerBodies.DefaultPlayerLook()) || ReferenceEquals(RemoteLook.AvatarOf(default_), VillagerBodies.PlayerLook()))
                    return Say("    the local player's worn design leaked into another player's body");
            }
            finally
            {
                // The design is taken off even on failure. Otherwise later checks would draw the
                // local player with a leftover design.
                VillagerBodies.WearDesign(null);
            }

            // A real hairstyle, worn over a design's own cells.
            if (Hairstyles.All.Count == 0) return Say("    the content holds no hairstyles to check with");
            var authored = new MobBlueprint { Id = "check_look", Name = "Look", IsNpc = true, HairStyle = Hairstyles.All[0].Id, HairColour = "HairGinger" };
            authored.Cells.Add(new MobCellData { X = 32, Y = 10, S = 16, Material = MobMaterial.SkinLight });

            var wearer = new RemotePlayer { NetId = 8, Name = "DRESSED", Version = 3, Look = authored };
            var worn = RemoteLook.AvatarOf(wearer);
            if (ReferenceEquals(worn, VillagerBodies.DefaultPlayerLook())) return Say("    a player with a design was drawn as the default body");
            // The key joins the net id and the version, so the same player after a change, or
            // another player, never shares a cache entry.
            if (worn.Key != "remote:8:3") return Say($"    the avatar's key is {worn.Key}");
            if (worn.Parts[VillagerBodies.Part.Hair].Count == 0) return Say("    the hairstyle did not reach the hair part - they would be bald");
            if (worn.Parts[VillagerBodies.Part.Hair].Any(c => c.Item4 != BlockType.HairGinger)) return Say("    the hair is not the colour they chose");

            // A new version is a new key, so the two caches never hand one
            // player's body back for the other.
            wearer.Version = 4;
            return RemoteLook.AvatarOf(wearer).Key == "remote:8:4" || Say("    a new version did not make a new key (the model caches would hand back the old body)");
        });

        // THE THREE, drawn into a picture: each readable, inside the frame and
        // standing, each with the models and the things in hand they should have.
        failures += Check("picture: three players - default body, the wardrobe look in armour with a sword, a worn hairstyle with a bow - are each fully drawn on their own body, in front of the ground, and the armour is only on the one who wears it", () =>
        {
            var database = new ItemDatabase(Paths.Items);
            database.Load();
            var mobs = new MobDatabase(Paths.Mobs);
            mobs.Load();
            Hairstyles.Load(Paths.Hairstyles);
            var wardrobe = new CharacterWardrobe();
            wardrobe.Load(mobs);

            var scene = RemoteShot.Cast(database, wardrobe, 1280, 720, out var detail);
            RemoteShot.DrawFigures(scene, out var seen);
            for (int i = 0; i < seen.Length; i++)
            {
                var s = seen[i];
                var name = scene.Players[i].Name;
                // Below 6000 pixels a figure is taken as too small to read at 1280 x 720.
                if (s.Pixels < 6000) return Say($"    {name} owns only {s.Pixels} pixels of the picture ({detail})");
                // The box must keep a pixel clear of every border. A box that touches the edge may
                // have been cut off by the frame.
                if (s.X0 <= 0 || s.Y0 <= 0 || s.X1 >= scene.Width - 1 || s.Y1 >= scene.Height - 1)
                    return Say($"    {name} runs off the edge of the picture: {s.X0},{s.Y0} to {s.X1},{s.Y1}");
                // A standing figure must be at least half as tall as it is wide. A bounding box of
                // 100 x 49 fails this check.
                if (s.Y1 - s.Y0 < (s.X1 - s.X0) * 0.5f) return Say($"    {name} is wider than tall ({s.X1 - s.X0} x {s.Y1 - s.Y0}) - a figure is not drawn standing");
            }

            // The models are counted, not guessed from the pixels: a bare
            // default body, the armoured one with the suit's own models added,
            // and a third who wears none.
            int bareModels = seen[0].Models;
            if (bareModels < 6) return Say($"    a bare player was drawn with {bareModels} models, not at least 6");
            bool headbound = scene.Players[1].Gear.Any(g => g.Slot == EquipSlot.Head);
            // Expected models for the armoured player: the bare count plus the armour's body and
            // two legs, minus one when a head piece replaces the hair. For example, 6 bare models
            // give 9 without a helm and 8 with one.
            int armouredModels = bareModels + 3 - (headbound ? 1 : 0);
            if (seen[1].Models != armouredModels) return Say($"    the armoured player was drawn with {seen[1].Models} models; {armouredModels} (their body and limbs, the armour's body and two legs, no hair under a helm) were expected");
            if (seen[2].Models != bareModels) return Say($"    the third player wears no armour but was drawn with {seen[2].Models} models, not {bareModels}");

            // And nothing is in a hand that was not put there: bare, sword, bow.
            if (seen[0].Carried != 0) return Say("    the bare-handed player carries something");
            if (seen[1].Carried < 1) return Say("    the sword is not in the armoured player's hand");
            if (seen[2].Carried < 1) return Say("    the bow is not in the third player's hand");
            // Pixel counts only differ between different bodies here. Equal counts are read as the
            // same body drawn twice.
            if (seen[0].Pixels == seen[1].Pixels || seen[1].Pixels == seen[2].Pixels) return Say("    two of the players were drawn as the same body");

            // The same figures written to a file on disk.
            var path = Path.Combine(Path.GetTempPath(), $"bw_remoteshot_{Guid.NewGuid():N}.png");
            try
            {
                RemoteShot.Write(scene, path, out _);
                return File.Exists(path) && new FileInfo(path).Length > 10000 || Say("    the picture was not written, or is empty");
            }
            finally
            {
                // Failing to delete the temp file must not turn a passed check into a failure, so
                // only the IOException is swallowed.
                try { File.Delete(path); } catch (IOException) { }
            }
        });

        // THE NAMEPLATES, read back in 2D: a NAME over a LVL N at 8 m, both
        // present, the name above the level, the name larger than the level;
        // NONE at range, for a body not visible, for the one behind another
        // body - and the old direct call with no players draws none at all.
        failures += Check("plates: NAME above LVL N where a villager's plate hangs, strong near and gone by forty metres, hidden behind another body, absent for a player who is not visible, and the 5-argument call draws none", () =>
        {
            var scratch = Path.Combine(Path.GetTempPath(), $"bw_plates_{Guid.NewGuid():N}");
            try
            {
                var hud = new OnlineUiSelfTest.PlateScope();
                hud.ui = new UiRenderer();
                hud.hud = new Hud(hud.ui);
                // A fixed seed keeps the world the same on every run. Wild spawns are suppressed
                // so that only the players placed here can draw plates or block one another.
                var world = new VoxelWorld(null!, 4242);
                // The item path points into a scratch directory that may never be created. The
                // finally block deletes it only if something made it.
                hud.entities = new EntityManager(world, new ItemDatabase(scratch), 7) { SuppressWildSpawns = true };
                // The eye stands 1 m up with no yaw or pitch, and At places players along +X at
                // ground level. The distances below are therefore straight-line ranges from the
                // eye.
                hud.eye = new Camera { Position = new System.Numerics.Vector3(0, WorldScale.ToVoxels(1f), 0), Yaw = 0f, Pitch = 0f, AspectRatio = Width / (float)Height };

                var near = At(1, "WREN_2", 3, 8f);
                var lines = DrawPlates([near], ref hud);
                if (lines.Count != 2) return Say($"    one player at 8 m drew {lines.Count} lines of text, not NAME and LVL");

                var nameLine = lines.OrderBy(r => r.Y).First();
                var levelLine = lines.OrderBy(r => r.Y).Last();
                if (nameLine.Text != "WREN_2" || levelLine.Text != "LVL 3")
                    return Say($"    the plate reads \"{nameLine.Text}\" over \"{levelLine.Text}\", not WREN_2 over LVL 3");

                // The plate hangs above the HEAD: it is centred on the projected
                // anchor, its level line 20 pixels above the anchor, the name
                // above the level with room between.
                if (!Hud.Project(Hud.RemotePlateAnchor(near.Feet), hud.eye.ViewProjection, Width, Height, out var anchor, out _))
                    return Say("    the plate's anchor does not project");
                if (MathF.Abs(nameLine.X - anchor.X) > 2f || MathF.Abs(levelLine.X - anchor.X) > 2f)
                    return Say($"    the plate is not centred on the head (anchor x {anchor.X:0}, plate {nameLine.X:0}/{levelLine.X:0})");
                // The level line must sit 20 px above the projected anchor, within one pixel.
                if (MathF.Abs(levelLine.Y - (anchor.Y - 20f)) > 1f)
                    return Say($"    the level line stands at y {levelLine.Y:0}, not {20f:0} over the anchor {anchor.Y:0}");
                if (nameLine.Y >= levelLine.Y) return Say("    the name is not above the level");
                // Weight: the name is the larger line, the level the smaller one.
                if (levelLine.Height < 13.5f || nameLine.Height < 20.5f)
                    return Say($"    the plate's text is {nameLine.Height:0} (name) and {levelLine.Height:0} (level) pixels tall - the level wants 14 and the name 21");
                // At least 2 px must separate the bottom of the name from the top of the level
                // line.
                if (levelLine.Y - (nameLine.Y + nameLine.Height) < 2f) return Say("    the name and the level line touch");

                var far = At(1, "WREN_2", 3, 30f);
                if (DrawPlates([far], ref hud).Count != 2) return Say("    a player at 30 m has no plate");

                var gone = At(1, "WREN_2", 3, 45f);
                // 30 m keeps a plate and 45 m does not, so the cut-off lies between them. Only the
                // 40 m range named in the message is claimed.
                if (DrawPlates([gone], ref hud).Count != 0) return Say("    a player at 45 m still has a plate: it should be gone by 40");

                var hidden = At(1, "WREN_2", 3, 8f, visible: false);
                if (DrawPlates([hidden], ref hud).Count != 0) return Say("    a player who is not visible has a plate");

                // In front of another body: only the nearer one's plate is drawn.
                var inFront = At(1, "FRONT", 5, 4f);
                var behind = At(2, "BEHIND", 9, 8f);
                var stacked = DrawPlates([inFront, behind], ref hud);
                if (!stacked.Any(r => r.Text == "FRONT")) return Say("    the player in front lost their own plate");
                if (stacked.Any(r => r.Text == "BEHIND" || r.Text == "LVL 9")) return Say("    a plate is drawn for a player standing behind another one");

                // Side by side at the same distance: one plate each.
                var left = At(1, "LEFT", 5, 6f, -1.5f);
                var right = At(2, "RIGHT", 9, 6f, 1.5f);
                var side = DrawPlates([left, right], ref hud);
                if (!side.Any(r => r.Text == "LEFT") || !side.Any(r => r.Text == "RIGHT")) return Say("    two players side by side do not both have plates");

                // And the old call, with no players at all: no plate is in it.
                hud.ui.Begin(Width, Height);
                hud.hud.DrawWorldOverlays(Width, Height, hud.eye, hud.entities, [], null, null);
                return PlateRows(hud.ui).Count == 0 || Say("    the 5-argument DrawWorldOverlays drew text with no players");
            }
            finally
            {
                // This cleanup also ignores IOException, for the same reason.
                try { if (Directory.Exists(scratch)) Directory.Delete(scratch, recursive: true); } catch (IOException) { }
            }
        });

        // THE WIRING: the game hands the remote players to all three passes,
        // and the world pass draws, casts and sweeps them.
        failures += Check("wiring: the game hands the scene's world pass, its shadow pass and the HUD the other players, and the world pass draws and sweeps them", () =>
        {
            var root = SourceRoot();
            var game = File.ReadAllText(Path.Combine(root, "Core", "Game.cs"));
            var scene = File.ReadAllText(Path.Combine(root, "Rendering", "SceneRenderer.cs"));
            var remote = File.ReadAllText(Path.Combine(root, "Rendering", "SceneRendererRemote.cs"));
            // Split yields one more piece than there are matches, so this counts how many times
            // the exact argument text appears. For example, three occurrences give four pieces and
            // a count of 3.
            int passed = game.Split("remotes: RemotesDrawn", StringSplitOptions.None).Length - 1;
            if (passed < 3) return Say($"    Game.cs passes remotes: RemotesDrawn {passed} times; the world pass, the shadow pass and the HUD each need it");
            if (!scene.Contains("DrawRemotes(world, remotes", StringComparison.Ordinal)) return Say("    RenderWorld does not draw the remote players");
            if (!scene.Contains("DrawRemoteCasters(shadowShader, remotes", StringComparison.Ordinal)) return Say("    RenderCasters does not cast the remote players");
            if (!remote.Contains("Figures.Sweep(remotes)", StringComparison.Ordinal)) return Say("    the world pass never frees the rigs of players who left");
            return remote.Contains("if (!remote.Visible) continue;", StringComparison.Ordinal) || Say("    the world pass does not skip players who are not visible");
        });

        return failures;
    }

    private static string SourceRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Belnozo.slnx"))) dir = dir.Parent;
        var repo = dir?.FullName ?? ".";
        return Path.Combine(repo, "src", "Belnozo");
    }

    // A remote player standing `metres` up the first axis of the eye's view.
    private static RemotePlayer At(int id, string name, int level, float metres, float z = 0f, bool visible = true) => new()
    {
        NetId = id, Name = name, Level = level, Visible = visible, Version = 1,
        State = new CharacterState(
            new System.Numerics.Vector3(WorldScale.ToVoxels(metres), 0f, WorldScale.ToVoxels(z)), MathF.PI,
            0f, 0f, 0f, false, 0f, SwingStyle.Stab, 0f, false, null,
            0f, 0f, 0f, false, 0f, 0f, RidePose.None, 0f, 0f, default(AnimationOverlay),
            0f, 0f, SheathSlot.None, false, 0f, 1f, false, 0f, Repose.Standing, 0f,
            default(SwingCue), false, default(SwimPose), false, 1f, false),
    };

    // The text the 2D pass queued, read back as rows: inked glyph cells grouped
    // by line and split where a gap is wider than three and a half cells, each
    // row with its text, its centre, its line and its height.
    private static List<(string Text, float X, float Y, float Height)> PlateRows(UiRenderer ui)
    {
        // The tab character's cell is left out, and so are quads with no colour or with alpha at
        // or under 0.01, so only visible, coloured glyph ink counts as text.
        var solid = UiRenderer.CellU('\t');
        var glyph = new Dictionary<float, char>();
        foreach (char ink in "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789_-.")
            glyph[UiRenderer.CellU(ink)] = ink;
        var ink0 = ui.QueuedForChecks().Where(q => q.U != solid && q.Colour.X + q.Colour.Y + q.Colour.Z > 0 && q.Colour.W > 0.01f).ToList();

        var rows = new List<(string, float, float, float)>();
        // Glyphs are grouped by their Y rounded to the pixel, so each drawn line of text must
        // share one baseline to be read as one row.
        foreach (var row in ink0.GroupBy(q => (int)MathF.Round(q.Y)))
        {
            var cells = row.OrderBy(q => q.X).ToList();
            // This estimates the horizontal step between glyphs from the glyph height, rounded to
            // whole multiples of 7. For example, a 14 px level line gives 6 * 2 = 12 px per cell,
            // and a 21 px name gives 6 * 3 = 18 px.
            var cellH = 6 * MathF.Round(cells[0].H / 7f);
            var text = new System.Text.StringBuilder();
            int run = 0;
            for (int i = 0; i < cells.Count; i++)
            {
                // A gap of more than 3.5 cells between neighbouring glyphs on one line starts a
                // new row. That is how two plates at the same height, such as LEFT and RIGHT, come
                // back as separate texts.
                if (i > 0 && (cells[i].X - cells[i - 1].X) / cellH > 3.5f)
                {
                    // The row's X is the midpoint between the first glyph's left edge and the last
                    // glyph's right edge, and its height is taken from the first glyph. This is
                    // what the centring and size checks compare against.
                    rows.Add((text.ToString(), (cells[run].X + cells[i - 1].X + cells[i - 1].W) * 0.5f, row.Key, cells[run].H));
                    text.Clear();
                    run = i;
                }
                else if (i > 0)
                {
                    // Smaller gaps become spaces, one for each whole extra cell. For example,
                    // glyphs 24 px apart with a 12 px cell give round(2) - 1 = 1 space, and
                    // adjacent glyphs give none.
                    text.Append(' ', Math.Max(0, (int)MathF.Round((cells[i].X - cells[i - 1].X) / cellH) - 1));
                }
                // A cell that matches no known glyph reads as '?', so an unexpected glyph shows up
                // in the failure message instead of being dropped.
                text.Append(glyph.GetValueOrDefault(cells[i].U, '?'));
            }
            rows.Add((text.ToString(), (cells[run].X + cells[^1].X + cells[^1].W) * 0.5f, row.Key, cells[run].H));
        }
        return rows;
    }
}
