using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;
using Silk.NET.Input;

namespace Belnozo.Core;

/// <summary>
/// Pick a room to put in the dungeon being edited. The choice is either a saved room or a new
/// blank one. Edits to a saved room that is picked stay in this dungeon.
/// </summary>
public sealed class RoomPickPanel
{
    private DungeonRoomDatabase _rooms;
    private readonly Widgets _w;
    private Action<string>? _chosen;
    private string _title;
    private int _scroll;
    private readonly HashSet<string> _standing;

    public RoomPickPanel(Widgets widgets, DungeonRoomDatabase rooms)
    {
        _rooms = rooms;
        _w = widgets;
        _title = "";
        _standing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The panel counts as open exactly while a callback is held, so Close and Take both end it by
    /// clearing it.
    /// </summary>
    public bool IsOpen => _chosen != null;

    /// <summary>
    /// <paramref name="standing"/> lists the rooms that this dungeon already holds. They are marked in the list.
    /// </summary>
    public void Open(string title, IEnumerable<string> standing, Action<string> chosen)
    {
        _title = title;
        _chosen = chosen;
        _scroll = 0;
        // Marks from an earlier opening are dropped. The set ignores case, so ids that differ only
        // in case are marked alike.
        _standing.Clear();
        foreach (var id in standing)
            _standing.Add(id);
    }

    public void Close()
    {
        _chosen = null;
        _standing.Clear();
    }

    public bool OnKeyDown(Key key)
    {
        if (_chosen == null)
            return false;
        if (key == Key.Escape)
            Close();
        return true; // A dialog holds the keyboard over the rest of the screen
    }

    public bool OnScroll(float delta)
    {
        if (_chosen == null)
            return false;
        // A positive delta moves the list up by one row. The upper bound is applied in DrawRooms,
        // since only it knows how many rows fit.
        _scroll = Math.Max(0, _scroll + -MathF.Sign(delta));
        return true;
    }

    private List<DungeonRoomBlueprint> Offered() => Offer(_rooms.All);

    /// <summary>The rooms that the panel offers out of a library. Only saved copies are offered, and
    /// antechambers are left out. The list is sorted by name in alphabetical order.</summary>
    internal static List<DungeonRoomBlueprint> Offer(IEnumerable<DungeonRoomBlueprint> library) =>
        RoomCopies.Saved(library)
            .Where(r => !string.Equals(r.Type, "antechamber", StringComparison.OrdinalIgnoreCase))
            .OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

    public void Draw(int width, int height)
    {
        if (_chosen == null)
            return;
        _w.Dimmer(width, height);
        // Both mouse buttons are caught across the whole screen, so nothing behind the dialog
        // reacts while it is open.
        _w.Hot(0, 0, width, height, () => { }); // Modal: swallows clicks behind it
        _w.HotRight(0, 0, width, height, () => { });

        float panelW = Math.Min(720f, width - 80f);
        float panelH = Math.Min(600f, height - 80f);
        float x = (width - panelW) * 0.5f;
        float y = (height - panelH) * 0.5f;
        _w.Frame(x, y, panelW, panelH);
        _w.LabelCentred(x + panelW * 0.5f, y + 18, 2, _title.ToUpperInvariant(), Widgets.Accent);

        var offered = Offered();
        _w.LabelCentred(x + panelW * 0.5f, y + 44, 1, offered.Count == 1 ? "1 SAVED ROOM" : $"{offered.Count} SAVED ROOMS", Widgets.Dim);

        // The list ends above the button row.
        const float rowsBottomFromBottom = 62f;
        float rowsY = y + panelH - rowsBottomFromBottom;
        float listY = y + 64f;
        DrawRooms(x + 12f, listY, panelW - 24f, rowsY - listY, offered);

        _w.Button(x + 12f, y + panelH - 50f, 220f, 34f, "NEW BLANK ROOM", () => Take(null), Widgets.Good);
        _w.Label(x + 244f, y + panelH - 42f, 1, "PICK A SAVED ROOM - EDITS TO IT STAY IN THIS DUNGEON.", Widgets.Dim);
        _w.Button(x + panelW - 132f, y + panelH - 50f, 120f, 34f, "CANCEL", Close);
    }

    private void Take(string? id)
    {
        var chosen = _chosen;
        Close();
        // The callback is read before Close clears it. Passing null here means a new blank room is
        // wanted, not a saved one.
        chosen?.Invoke(id!);
    }

    private void DrawRooms(float x, float y, float w, float h, List<DungeonRoomBlueprint> offered)
    {
        _w.Frame(x, y, w, h, new Vector4(0.07f, 0.08f, 0.11f, 0.99f));
        if (offered.Count == 0)
        {
            _w.LabelCentred(x + w * 0.5f, y + h * 0.5f - 10f, 1, "NO SAVED ROOMS YET - ADD ONE FROM THE ROOM EDITOR", Widgets.Dim);
            _w.LabelCentred(x + w * 0.5f, y + h * 0.5f + 6f, 1, "OR START A BLANK ONE BELOW", Widgets.Dim);
            return;
        }
        const float row = 26f;
        float top = y + 10f;
        // This is at least one row even in a tiny panel, which keeps the scroll clamp and the loop
        // from working with zero rows. Example: with h = 300, (300 - 26 - 10) / 26 gives 10 rows.
        int visible = Math.Max(1, (int)((y + h - 26f - top) / row));
        // This pulls back a scroll that is past the end, such as after wheel input or a shorter
        // list. With 12 rooms and 10 visible rows the scroll stays between 0 and 2.
        _scroll = Math.Clamp(_scroll, 0, Math.Max(0, offered.Count - visible));
        for (int i = _scroll; i < Math.Min(offered.Count, _scroll + visible); i++)
        {
            var blueprint = offered[i];
            string id = blueprint.Id;
            if (_w.Hovered(x + 8, top, w - 16, row))
                _w.Ui.Rect(x + 8, top, w - 16, row, Widgets.PanelLight);
            bool standing = _standing.Contains(id); // Already in this dungeon
            // A room with an empty name is shown by its id, and the text is cut to 30 characters
            // to keep it clear of the right-hand label.
            string name = (blueprint.Name.Length > 0 ? blueprint.Name : id).ToUpperInvariant();
            if (name.Length > 30)
                name = name[..30];
            _w.Label(x + 14, top + 8, 1, name, standing ? Widgets.Accent : Widgets.White);
            string type = blueprint.Type.Length > 0 ? blueprint.Type.ToUpperInvariant() : "-";
            _w.LabelRight(x + w - 14, top + 8, 1,
                $"{type}   {blueprint.InteriorX}x{blueprint.InteriorY}x{blueprint.InteriorZ}   {blueprint.Cells.Count} BLOCKS" + (standing ? "   IN THIS ONE" : ""),
                standing ? Widgets.Accent : Widgets.Dim);
            _w.Hot(x + 8, top, w - 16, row, () => Take(id));
            top += row;
        }
        if (offered.Count > visible)
            _w.LabelRight(x + w - 10, y + h - 18, 1, $"{_scroll + 1}-{Math.Min(offered.Count, _scroll + visible)} OF {offered.Count}", Widgets.Dim);
    }
}
