using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World.Features;

namespace Belnozo.Core;

public sealed partial class DungeonForgeScreen : IForgeTab
{
    // A room goes out of the dungeon but everything still pointing at it does not:
    // the spawners, chests, bosses, levers and resources hang off an index, so every one of them has
    // to move down a place or the run opens somewhere other than what was laid out.
    internal static void RemoveRoom(DungeonBlueprint open, int index)
    {
        // The index has to be valid here; RemoveAt throws on an index out of range before anything
        // else changes.
        open.Rooms.RemoveAt(index);

        // The rooms' own socket links go first, so the loop below only moves what is left
        foreach (var room in open.Rooms)
            foreach (var socket in room.Sockets.Keys.ToList())
            {
                // Each socket value is a room index, so it gets the same treatment as every other
                // Room field: dropped when it named the removed room, moved down one when it named
                // a later one.
                var target = room.Sockets[socket];
                if (target == index) room.Sockets.Remove(socket);
                else if (target > index) room.Sockets[socket] = target - 1;
            }
        // Everything in the removed room goes before the shifting loops below, so none of it can
        // be moved onto the room that slides down into this index.
        open.Spawners.RemoveAll(s => s.Room == index);
        open.Chests.RemoveAll(c => c.Room == index);
        open.Bosses.RemoveAll(b => b.Room == index);
        open.Levers.RemoveAll(l => l.Room == index);
        open.Resources.RemoveAll(r => r.Room == index);

        foreach (var spawner in open.Spawners) if (spawner.Room > index) spawner.Room--;
        foreach (var chest in open.Chests) if (chest.Room > index) chest.Room--;
        foreach (var boss in open.Bosses) if (boss.Room > index) boss.Room--;
        foreach (var resource in open.Resources) if (resource.Room > index) resource.Room--;
        foreach (var lever in open.Levers)
        {
            if (lever.Room > index) lever.Room--;
            // A lever's door is a room index too. -1 marks it as pointing at no room.
            if (lever.Door == index) lever.Door = -1;       // pulls a door that is no longer there
            else if (lever.Door > index) lever.Door--;
        }

        // Joins the room before the gap to the one that slid into the removed index. This only
        // happens when a room remains on both sides; removing the first or the last room leaves
        // the links as they are.
        if (index > 0 && index < open.Rooms.Count && !open.Rooms[index - 1].Sockets.ContainsKey("north"))
            open.Rooms[index - 1].Sockets["north"] = index;   // re-stitch the seam the room came out of
    }

    private float DrawRoomDetail(float x, float row, float rowW, DungeonBlueprint open)
    {
        if (_selectedRoom < 0 || _selectedRoom >= open.Rooms.Count)
        {
            row = GmTools.Group(_w, x, row, rowW, "THE ROOM");
            return GmTools.Note(_w, x, row + 4f, rowW,
                "PICK A ROOM ON THE LEFT.", null) + 6f;
        }

        var r = open.Rooms[_selectedRoom];
        var room = _rooms.Find(r.Ref);
        row = GmTools.Group(_w, x, row, rowW,
            GmTools.Fit($"ROOM {_selectedRoom} - {(room?.Name ?? r.Ref).ToUpperInvariant()}", 1, rowW - 24f));

        if (room == null)
        {
            row = GmTools.ReadOnly(_w, x, row, rowW, "LIBRARY", "MISSING", "NOT FOUND",
                Widgets.DangerText);
            return GmTools.Note(_w, x, row + 4f, rowW,
                "THAT ROOM IS NOT IN THE LIBRARY.", Widgets.DangerText) + 6f;
        }

        // Rotation runs 0-3. Odd values are a quarter or three-quarter turn, so a 4x6 room shows
        // as 6x4.
        bool turned = (r.Rotation & 1) == 1;       // a quarter turn swaps the X and Z spans
        row = GmTools.ReadOnly(_w, x, row, rowW, "SIZE",
            $"{(turned ? room.InteriorZ : room.InteriorX)}X{(turned ? room.InteriorX : room.InteriorZ)}",
            $"{room.InteriorY} TALL");
        row = GmTools.Action(_w, x, row, rowW, $"TURN - {r.Rotation * 90} DEG", "TURN IT (R)",
            () => TurnRoom(open, _selectedRoom));
        row = GmTools.ReadOnly(_w, x, row, rowW, "SPOTS",
            $"{room.MarkersOf("spawner").Count()}/{room.MarkersOf("chest").Count()}/{room.MarkersOf("resource").Count()}",
            "SPAWN/CHEST/ORE");
        row = GmTools.ReadOnly(_w, x, row, rowW, "FILLED",
            $"{open.Spawners.Count(s => s.Room == _selectedRoom)}/{open.Chests.Count(c => c.Room == _selectedRoom)}/{open.Resources.Count(r => r.Room == _selectedRoom)}",
            "PACK/CHEST/ORE");
        row = GmTools.Action(_w, x, row, rowW, "CONTENTS", "EDIT GEOMETRY",
            () => OpenGeometry(room));
        return row;
    }

    /// <summary>
    /// Turn the room a quarter way and check that it still stands. Put it
    /// back at once if it does not, and SAY it did rather than quietly
    /// refusing.
    /// </summary>
    private void TurnRoom(DungeonBlueprint open, int index)
    {
        if (index < 0 || index >= open.Rooms.Count) return;
        var room = open.Rooms[index];
        int kept = room.Rotation;
        // The & 3 wraps 3 back to 0, keeping Rotation within 0-3.
        room.Rotation = (room.Rotation + 1) & 3;

        // The check runs with the new rotation already set, so it judges the turned layout. On
        // failure the old rotation is restored before the notice goes up.
        string? why = WhyItCannotStand(out _);
        if (why != null)
        {
            room.Rotation = kept;
            _notice.Show($"IT WILL NOT STAND TURNED: {why}", 4f);
        }
        else _notice.Show($"ROOM {index} FACES {room.Rotation * 90} DEG", 1.5f);
    }

    /// <summary>
    /// The marker a chest sits on, or null when its room or its marker is gone.
    /// </summary>
    private RoomMarker? MarkerFor(DungeonBlueprint open, DungeonChest chest)
    {
        if (chest.Room < 0 || chest.Room >= open.Rooms.Count) return null;
        var room = _rooms.Find(open.Rooms[chest.Room].Ref);
        if (room == null || chest.Marker < 0 || chest.Marker >= room.Markers.Count) return null;
        return room.Markers[chest.Marker];
    }

    /// <summary>
    /// The list position of the nth chest marker, found by counting chest markers
    /// rather than by list position.
    /// </summary>
    private static int ChestMarkerIndex(DungeonRoomBlueprint room, int nth)
    {
        int seen = 0;
        for (int i = 0; i < room.Markers.Count; i++)
            if (string.Equals(room.Markers[i].Kind, "chest", StringComparison.OrdinalIgnoreCase))
            {
                // nth counts chest markers only, so nth 1 in a list of spawner, chest, resource,
                // chest gives 3.
                if (seen == nth) return i;
                seen++;
            }
        // When there are fewer than nth+1 chest markers this falls back to 0, which is the first
        // marker in the list whatever its kind.
        return 0;
    }

    /// <summary>
    /// Where each control of a spawner card sits, laid out against the card's width.
    /// </summary>
    internal static IReadOnlyList<(string Id, float X, float Y, float W, float H)> SpawnerCardLayout(float w)
    {
        const float pad = 8f, gap = 6f, h = 20f;
        var full = w - pad * 2f;          // the card's inner width
        var col = full / 2f;
        var left = pad + gap;
        // The right column starts half the inner width in; for a 300 card, full is 284, col is 142
        // and right is 156.
        var right = pad + col + gap;
        // This is the left edge of the 24-wide removal box, sitting gap and pad in from the right
        // edge. The mob button fills the space from left up to 6 short of it.
        var rem = w - pad - gap - 24f;    // the mob's reach up to its removal box

        return
        [
            ("mob",      left,  6f,  rem - left - 6f, h),
            ("remove",   rem,   6f,  24f,             h),
            ("count",    left,  34f, 78f,             16f),
            ("respawn",  right, 32f, w - pad - gap - right, h),
            ("health",   left,  58f, 92f,             14f),
            ("damage",   right, 58f, 92f,             14f),
            ("speed",    left,  76f, 92f,             14f),
            ("size",     right, 76f, 92f,             14f),
            ("attack",   left,  94f, 92f,             14f),
            ("family",   right, 92f, w - pad - gap - right, 18f),

            ("weapon back", left, 114f, 20f,          20f),
            ("weapon",      left + 24f, 114f, w - pad - gap - 24f - (left + 24f), 20f),
            ("weapon on",   w - pad - gap - 20f, 114f, 20f, 20f),
        ];
    }

    private float DrawSpawnerRow(float x, float rowY, float w, DungeonBlueprint open,
                                 DungeonSpawner spawner)
    {
        // The override block is laid out against this card's width
        _w.Frame(x + 8f, rowY, w - 16f, SpawnerCardHeight, Widgets.PanelLight);

        // Keyed by id, so a control can be moved by changing only the layout table; a duplicate id
        // there would throw.
        var c = SpawnerCardLayout(w).ToDictionary(t => t.Id);
        bool foe = SpawnerFamilies.IsFoe(_mobs, spawner.Mob);

        var m = c["mob"];
        _w.Button(x + m.X, rowY + m.Y, m.W, m.H,
            MobLabel(spawner.Mob),
            () => spawner.Mob = SpawnerFamilies.Step(_mobs, spawner.Mob, +1),
            Widgets.PanelLight, true);

        var f = c["family"];
        _w.Button(x + f.X, rowY + f.Y, f.W, f.H,
            foe ? "NPC FOES" : "CREATURES",
            () =>
            {
                var next = SpawnerFamilies.Switch(_mobs, spawner.Mob);
                if (next != null) spawner.Mob = next;
                else _notice.Show("NO NPC FOES YET - MARK A PERSON AS A FOE AT THE MOB FORGE", 4f);
            },
            foe ? Widgets.Warn : Widgets.PanelLight, true);

        var rem = c["remove"];
        _w.Button(x + rem.X, rowY + rem.Y, rem.W, rem.H, "X", () => open.Spawners.Remove(spawner),
            Widgets.Danger, true);

        var cnt = c["count"];
        Step(x + cnt.X, rowY + cnt.Y, $"X{spawner.Count}",
            () => spawner.Count = Math.Max(1, spawner.Count - 1),
            () => spawner.Count = Math.Min(8, spawner.Count + 1));

        var res = c["respawn"];
        _w.Button(x + res.X, rowY + res.Y, res.W, res.H,
            spawner.Respawn == "never" ? "ONCE EVER" : "EACH VISIT",
            () => spawner.Respawn = spawner.Respawn == "never"
                ? "onReEntry" : "never",
            Widgets.PanelLight, true);

        var hp = c["health"];
        OverrideStep(x + hp.X, rowY + hp.Y, "HP", spawner.Override.HealthPoints,
            v => spawner.Override.HealthPoints = v, 10f, 20f);
        var dm = c["damage"];
        OverrideStep(x + dm.X, rowY + dm.Y, "DMG", spawner.Override.DamagePoints,
            v => spawner.Override.DamagePoints = v, 1f, 4f);
        var sp = c["speed"];
        OverrideStep(x + sp.X, rowY + sp.Y, "SPD", spawner.Override.ChaseSpeedMetres,
            v => spawner.Override.ChaseSpeedMetres = v, 0.2f, 0.6f);

        // Foes get a fixed label in place of the size stepper, so their size override is never
        // changed from this card.
        if (foe)
        {
            var sz = c["size"];
            _w.LabelCentred(x + sz.X + sz.W * 0.5f, rowY + sz.Y + 4f, 1, "ONE SIZE", Widgets.Dim);
        }
        else
        {
            var sz = c["size"];
            OverrideStep(x + sz.X, rowY + sz.Y, "SIZE", spawner.Override.SizeMultiplier,
                v => spawner.Override.SizeMultiplier = v, 0.1f, 0.25f);
        }

        var design = CardWeapons.Design(_mobs, spawner.Mob);
        bool heldOne = !string.IsNullOrEmpty(spawner.Override.WeaponItemId);
        bool handed = CardWeapons.CanHold(design);

        var at = c["attack"];
        AttackStep(x + at.X, rowY + at.Y, spawner.Override, design);

        var wback = c["weapon back"];
        _w.Button(x + wback.X, rowY + wback.Y, wback.W, wback.H, "<",
            () => CardWeapons.Walk(_items, spawner.Override, -1), Widgets.PanelLight, true);

        var held = c["weapon"];
        // The middle button has no text of its own and steps forward like the > button. Its label
        // is drawn over it below.
        _w.Button(x + held.X, rowY + held.Y, held.W, held.H, "",
            () => CardWeapons.Walk(_items, spawner.Override, +1), Widgets.PanelLight, true);
        _w.LabelCentred(x + held.X + held.W * 0.5f, rowY + held.Y + 7f, 1,
            "HOLDS " + CardWeapons.Label(_items, spawner.Override, design) + (handed ? "" : " - NO HANDS"),
            heldOne && !handed ? Widgets.WarnText : heldOne ? Widgets.White : Widgets.Dim);

        var won = c["weapon on"];
        _w.Button(x + won.X, rowY + won.Y, won.W, won.H, ">",
            () => CardWeapons.Walk(_items, spawner.Override, +1), Widgets.PanelLight, true);

        return rowY + SpawnerCardHeight + 6f;
    }

    private float DrawChestRow(float x, float rowY, float w, DungeonBlueprint open,
                               DungeonChest chest)
    {
        _w.Frame(x + 8f, rowY, w - 16f, ChestCardHeight, Widgets.PanelLight);

        // The marker may be null when its room or marker is gone. The prefix is stripped only for
        // a shorter name on the card.
        var art = chest.AssetFor(MarkerFor(open, chest))
            .Replace("loot_chest_", "").ToUpperInvariant();
        _w.Label(x + 12f, rowY + 6f, 1, art, Widgets.WarnText);
        DrawLootSummary(x + 14f, rowY + 22f, chest.Loot, "NOTHING LISTED - IT PAYS NOTHING");

        _w.Button(x + 12f, rowY + ChestCardHeight - 26f, w - 40f, 22f,
            LootButtonLabel(chest.Loot),
            () => _lootPanel.Open(chest.Loot, art + " HOLDS"));

        Icons.Draw(_w.Ui, Icon.Bag, x + 20f, rowY + ChestCardHeight - 21f, 12f, Widgets.Dim);
        return rowY + ChestCardHeight + 6f;
    }

    /// <summary>
    /// The first three lines of a loot table, with a note when it is empty or runs
    /// longer. Returns where the next line goes.
    /// </summary>
    private float DrawLootSummary(float x, float y, List<LootEntry> table, string emptyLine)
    {
        foreach (var entry in table.Take(3))
        {
            _w.Label(x, y, 1, LootSummary(entry), Widgets.White);
            y += 13f;
        }
        // The empty note and the overflow note never both apply. Five entries show three lines and
        // then "+2 MORE".
        if (table.Count == 0)
        {
            _w.Label(x, y, 1, emptyLine, Widgets.Dim);
            y += 13f;
        }
        else if (table.Count > 3)
        {
            _w.Label(x, y, 1, $"+{table.Count - 3} MORE", Widgets.Dim);
            y += 13f;
        }
        return y;
    }

    private string LootSummary(LootEntry entry)
    {
        // A single count shows when the max is not above the min, so a max below the min shows
        // only the min.
        string count = entry.CountMax > entry.CountMin
            ? $"X{entry.CountMin}-{entry.CountMax}" : $"X{entry.CountMin}";
        string rarity = LootTable.TakesRarity(entry) && entry.Rarity is { } tier
            ? " - " + LootTable.RarityName(tier) : "";
        return $"{LootLabel(entry.ItemId)}{rarity}  {count}  {entry.Chance:0}%";
    }

    /// <summary>
    /// What the chest's button says - telling whether a table is there is better than
    /// making the table be read to find out.
    /// </summary>
    private static string LootButtonLabel(List<LootEntry> table)
        => table.Count == 0 ? "CHOOSE ITEMS" : $"ITEMS ({table.Count})";

    /// <summary>The playlist in a few words: how many tracks of each kind, or the world's music when none are listed.</summary>
    private static string MusicSummary(DungeonPlaylist playlist)
    {
        // An empty playlist falls back to the world's music rather than showing a blank summary.
        if (playlist.Count == 0) return "WORLD MUSIC";
        var listed = new List<string>();
        if (playlist.Dungeon.Count > 0) listed.Add($"{playlist.Dungeon.Count} UNDER");
        if (playlist.Combat.Count > 0) listed.Add($"{playlist.Combat.Count} FIGHT");
        if (playlist.Boss.Count > 0) listed.Add($"{playlist.Boss.Count} BOSS");
        return string.Join(", ", listed);
    }

    private void DrawDials(float x, float y, float w, float h, DungeonBlueprint open)
    {
        _w.Ui.Rect(x, y, w, h, Widgets.PanelLight);
        _w.Ui.RectOutline(x, y, w, h, 1f, Widgets.Border);

        float rowW = w - 10f;
        float row = GmTools.Group(_w, x, y, rowW, "THE DUNGEON");
        row = GmTools.Field(_w, x, row, rowW, "NAME", open.Name.ToUpperInvariant(),
            () => _renaming = !_renaming, _renaming, "26 MAX", false);
        row = GmTools.Stepper(_w, x, row, rowW, "TIER", open.Tier.ToString(),
            () => open.Tier = Stat.Wrap(open.Tier, Tiering.OverworldMax, -1),
            () => open.Tier = Stat.Wrap(open.Tier, Tiering.OverworldMax, +1), "FOR INSTANCES",
            false, false, true);

        // Clearing the rooms opens the boss door; the override leaves it open regardless.
        row = GmTools.Choice(_w, x, row, rowW, "BOSS DOOR",
            DungeonFeature.BossDoorAlwaysOpen(open) ? "ALWAYS OPEN" : "CLEAR ALL",
            () => open.OpenBossDoor = !DungeonFeature.BossDoorAlwaysOpen(open),
            () => open.OpenBossDoor = !DungeonFeature.BossDoorAlwaysOpen(open),
            "", false, false, true);

        row = GmTools.Choice(_w, x, row, rowW, "ROOMS",
            open.Repopulate == "never" ? "STAY CLEAR" : "REFILL",
            () => open.Repopulate = open.Repopulate == DungeonFeature.ClearedNever
                ? DungeonFeature.ClearedOnEntry : DungeonFeature.ClearedNever,
            () => open.Repopulate = open.Repopulate == DungeonFeature.ClearedNever
                ? DungeonFeature.ClearedOnEntry : DungeonFeature.ClearedNever,
            open.Repopulate == "never" ? "ONCE EVER" : "EACH VISIT",
            false, false, true);

        // Read once before drawing, so both click handlers flip from the same value this frame.
        var before = DungeonFeature.RespawnsBeforeBoss(open);
        // Kept before the row is drawn so checks can find where the death choice sits.
        DeathRowForChecks = row;
        row = GmTools.Choice(_w, x, row, rowW, "DEATH", before ? "BEFORE BOSS" : "AT THE START",
            () => open.RespawnBeforeBoss = !before,
            () => open.RespawnBeforeBoss = !before,
            before ? "ONCE REACHED" : "ANTECHAMBER", false, false, true);

        var theme = DungeonTheme.For(open.Theme);
        ThemeRowForChecks = row;
        row = GmTools.Choice(_w, x, row, rowW, "THEME", theme.Label,
            () => open.Theme = theme.Next.Id,
            () => open.Theme = theme.Next.Id,
            theme == DungeonTheme.Grid ? "NEON ON DARK" : "BARE STONE", false, false, true);
        // How big the run is, read straight off the blueprint
        row = GmTools.ReadOnly(_w, x, row, rowW, "THE RUN",
            $"{open.Rooms.Count} ROOMS", $"{open.Spawners.Count} PACKS");

        row = GmTools.Action(_w, x, row, rowW, "MUSIC", MusicSummary(open.Playlist),
            () => _musicPanel.Open(open.Playlist, "MUSIC"));
        row = DrawRoomDetail(x, row, rowW, open);
        DrawBoss(x, row, rowW, open);

        GmTools.Foot(_w, x, GmTools.FootY, 196f,
            _editingId == null ? "SAVE DUNGEON" : "SAVE CHANGES",
            () => { if (SaveStable()) _notice.Show("DUNGEON SAVED", 1.5f); },
            false, true, Widgets.Good);
        GmTools.HoldFoot(_w, "dungeon_delete", x + 196f + 8f, GmTools.FootY, 204f,
            "HOLD TO DELETE",
            () => { Delete(); ClosePrint(); },
            _editingId != null);
    }

    private static void WalkTeaches(DungeonBoss boss, int step)
    {
        var choices = new List<string> { "" };     // the first choice teaches nothing
        choices.AddRange(SkillsScreen.Abilities());
        int at = choices.FindIndex(c => string.Equals(c, boss.Teaches, StringComparison.OrdinalIgnoreCase));
        // A taught ability no longer in the list is treated as teaching nothing, so stepping
        // starts from the empty choice.
        if (at < 0) at = 0;
        // Adding Count before the modulo keeps a step of -1 from the first choice wrapping to the
        // last instead of going negative.
        boss.Teaches = choices[(at + step + choices.Count) % choices.Count];
    }

    private void WalkBoss(DungeonBoss boss, int step)
    {
        var roster = MobRoster();
        int at = roster.IndexOf(boss.Mob);
        // The double modulo keeps the index non-negative for negative steps. A mob not on the
        // roster gives -1, so +1 lands on the first entry and -1 on the second last.
        boss.Mob = roster[((at + step) % roster.Count + roster.Count) % roster.Count];
    }

    /// <summary>
    /// The last room, or 0 when there are no rooms at all.
    /// </summary>
    private static int BossRoomIndex(DungeonBlueprint open) => Math.Max(0, open.Rooms.Count - 1);

    private string BossRoomLabel(DungeonBlueprint open, DungeonBoss boss)
    {
        // A boss pointing outside the room list is still labelled, with its stale index, so it
        // does not break the list.
        if (boss.Room < 0 || boss.Room >= open.Rooms.Count) return $"{boss.Room}. MISSING";
        var name = (_rooms.Find(open.Rooms[boss.Room].Ref)?.Name ?? open.Rooms[boss.Room].Ref).ToUpperInvariant();
        var label = $"{boss.Room}. {name}";
        // Cut off at BossNameMax characters so long names fit the boss column.
        return label.Length <= BossNameMax ? label : label.Substring(0, BossNameMax);
    }

    /// <summary>
    /// Step the boss through the rooms after the first, wrapping at either end.
    /// </summary>
    private void WalkBossRoom(DungeonBlueprint open, DungeonBoss boss, int step)
    {
        int count = open.Rooms.Count;
        // With fewer than two rooms there is no room after the first to step through, and the span
        // below would be zero.
        if (count < 2) return;
        int span = count - 1;
        // Maps Room 1..count-1 onto 0..span-1, steps with a wrap that stays positive for negative
        // steps, then shifts back. With 5 rooms (span 4), room 1 stepped -1 gives 4 and room 4
        // stepped +1 gives 1. Room 0 is never chosen; an out-of-range Room is clamped into 1..span
        // before stepping.
        int next = ((Math.Clamp(boss.Room, 1, span) - 1 + step) % span + span) % span + 1;
        // Leaves the loot panel open when the step lands back on the same room, as it does
        // whenever only one room is eligible.
        if (next == boss.Room) return;
        _lootPanel.Close();
        boss.Room = next;
    }

    private void Step(float x, float y, string label, Action down, Action up)
    {
        _w.Button(x, y, 16f, 16f, "-", down, Widgets.PanelLight, true);
        _w.LabelCentred(x + 39f, y + 4f, 1, label, null);
        _w.Button(x + 62f, y, 16f, 16f, "+", up, Widgets.PanelLight, true);
    }

    private void AttackStep(float x, float y, MobStatOverride card, MobBlueprint? design)
    {
        float own = CardAttack.DesignInterval(design);
        _w.Button(x, y, 14f, 14f, "-",
            () => card.AttackInterval = CardAttack.Stepped(card.AttackInterval, own, -1),
            Widgets.PanelLight, true);
        _w.LabelCentred(x + 46f, y + 3f, 1, $"ATK {CardAttack.Interval(card, design):0.0}S",
            card.AttackInterval.HasValue ? Widgets.White : Widgets.Dim);
        _w.Button(x + 78f, y, 14f, 14f, "+",
            () => card.AttackInterval = CardAttack.Stepped(card.AttackInterval, own, +1),
            Widgets.PanelLight, true);
    }

    /// <summary>One spawner card drawn for the checks.</summary>
    internal float DrawSpawnerCardForChecks(float x, float y, float w, DungeonBlueprint open, DungeonSpawner spawner)
        => DrawSpawnerRow(x, y, w, open, spawner);

    /// <summary>The boss section drawn for the checks.</summary>
    internal void DrawBossForChecks(float x, float y, float w, DungeonBlueprint open) => DrawBoss(x, y, w, open);

    /// <summary>The whole dial plate drawn for the checks, through the same calls the player's view uses.</summary>
    internal void DrawDialsForChecks(float x, float y, float w, float h, DungeonBlueprint open)
        => DrawDials(x, y, w, h, open);

    /// <summary>The row the death choice was last drawn at, so the check measures exactly what moved.</summary>
    internal float DeathRowForChecks { get; private set; }
    /// <summary>The theme choice's row, kept the same way as the death choice's row.</summary>
    internal float ThemeRowForChecks { get; private set; }
    /// <summary>Where the boss column's list ends - the checks measure from it.</summary>
    internal float BossListBottomForChecks => _bossListRect.Item2 + _bossListRect.Item4;
    /// <summary>The attack stepper's row, so the check can measure the weapon button relative to it.</summary>
    internal float BossAttackRowForChecks { get; private set; }

    /// <summary>Open a saved dungeon's blueprint in the stage the way the screen does, with no button pressed.</summary>
    internal void EditDungeonForChecks(DungeonBlueprint print) => StartEditing(print);

    /// <summary>Start the stage on a fresh blueprint and hand that blueprint back.</summary>
    internal DungeonBlueprint NewDungeonForChecks() { StartNew(); return _open!; }

    /// <summary>The blueprint the stage has open, or null - the checks read names off it after API calls</summary>
    internal DungeonBlueprint? OpenForChecks => _open;

    /// <summary>Open one room's geometry screen on its own - the way picking a room does, through the screen's own entry</summary>
    internal bool EditRoomForChecks(int index)
    {
        var open = _open;
        // Returns false rather than throwing for a missing blueprint, a bad index or a room not in
        // the library.
        if (open == null || index < 0 || index >= open.Rooms.Count) return false;
        var r = _rooms.Find(open.Rooms[index].Ref);
        if (r == null) return false;
        _selectedRoom = index;
        OpenGeometry(r);
        return true;
    }

    /// <summary>Save the open room the way its own save does.</summary>
    internal bool SaveRoomForChecks() => SaveGeometry();

    /// <summary>Rename the open room away from its library name, the way its name button applies it</summary>
    internal bool RenameRoomForChecks(string name)
        => _geom is {} g && RelabelRoom(g, name, g.Type);
    internal void AddToSavedRoomsForChecks() => AddToSavedRooms();
    internal void SwapRoomForChecks(int index) { if (_open is {} o) SwapRoom(o, index); }
    internal string NoticeForChecks => _notice.Text;
}
