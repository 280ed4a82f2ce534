/*
 * Shows either a shelf of saved machines or, once one is opened, an editor that paints block cells
 * into a copy of that machine one Z slice at a time. Open deep-copies a blueprint into _open and
 * records its fingerprint. Edits touch only that copy until Save writes it into Library, which is
 * the player's own database during a bench session and the shared one otherwise. Each Draw
 * rebuilds a list of projected cube faces, sorts them by depth, and registers click actions only
 * on the face under the mouse, so input acts on what the previous frame drew. Wheels, propeller,
 * burner vent, sail rig and lanterns are fixture: they are drawn in their own colours and their
 * cells are refused for building.
 */
using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Silk.NET.Input;

namespace Belnozo.Core;

/// <summary>
/// The machine forge: a shelf of machines, and an editor that builds a
/// machine's body slice by slice around its running gear. The running gear
/// is fixture, drawn grey, and the cells it needs are kept clear.
/// </summary>
public sealed class VehicleForgeScreen : IForgeTab
{
    /// <summary>
    /// The paints on offer. _material indexes into this array, and each swatch colour is looked up
    /// in Blocks.Palette by the block's byte value.
    /// </summary>
    static readonly (BlockType Block, string Name)[] Palette =
    [
        (BlockType.Dark, "BLACK"), (BlockType.ForgeIron, "IRON"), (BlockType.Metal, "ALUMINUM"),
        (BlockType.ForgeWood, "WOOD"), (BlockType.Brass, "BRASS"), (BlockType.Canvas, "CANVAS"),
        (BlockType.Leather, "LEATHER"), (BlockType.Glass, "GLASS"), (BlockType.LinenCream, "CREAM"),
        (BlockType.AwningRed, "RED"), (BlockType.White, "WHITE"),
    ];

    /// <summary>
    /// Cloths the SAIL CLOTH swatch cycles through. A rig whose cloth is not listed is shown as the
    /// first entry, because FindIndex's -1 is clamped to 0 when drawing.
    /// </summary>
    static readonly (BlockType Block, string Name)[] Cloths =
    [
        (BlockType.LinenCream, "CREAM"), (BlockType.White, "WHITE"), (BlockType.Canvas, "CANVAS"),
        (BlockType.AwningRed, "RED"), (BlockType.Dark, "BLACK"),
    ];

    /// <summary>Every block a craft's body can wear - the whole palette, since
    /// a craft's body can be built of anything on the bench.</summary>
    public static IEnumerable<BlockType> CraftableBlocks => Palette.Select(paint => paint.Block);

    /// <summary>
    /// The shared database handed in by the owner. FreeId also checks it during a bench session, so
    /// a new id never collides with it.
    /// </summary>
    readonly VehicleDatabase _machines;
    /// <summary>
    /// Every list, find and save goes through this property, so whether a bench session is active
    /// at the moment of the call decides which database is read or written.
    /// </summary>
    private VehicleDatabase Library => BenchSession.Active ? _mine : _machines;
    readonly Widgets _w;
    /// <summary>
    /// Null means the shelf is showing. Otherwise it holds a private copy made by Copy, never the
    /// database's own object, so edits reach a database only through Save.
    /// </summary>
    VehicleBlueprint? _open; // is the editor up.
    readonly VehicleDatabase _mine; // the craft you have built - the library shown on the bench
    /// <summary>
    /// Compared with Fingerprint(_open) for the UNSAVED header and for HasUnsavedWork. StartVariant
    /// empties it so a fresh chassis counts as unsaved at once.
    /// </summary>
    string _savedPrint;            // fingerprint of the machine as last saved or opened
    /// <summary>
    /// The Z index being edited. The key, scroll and button handlers keep it within 0 to span
    /// height minus 1, and only cells whose Z equals it accept paint and erase.
    /// </summary>
    int _slice;            // working slice
    /// <summary>
    /// Index into Palette; the paint swatch steps it modulo Palette.Length.
    /// </summary>
    int _material;         // painter
    /// <summary>
    /// While this is not None, a click on a cell sets that mark or runs the mast or lantern handler
    /// instead of painting, and a right-click does nothing.
    /// </summary>
    Mark _marking;         // which mark the next touch puts down
    /// <summary>
    /// Camera angles in radians, read by ToView. Drags change both, and pitch is clamped to plus or
    /// minus 1.2.
    /// </summary>
    float _yaw;
    float _pitch;
    /// <summary>
    /// Index of the first visible shelf row. DrawList clamps it against the list length every
    /// frame, so OnScroll only has to stop it going below zero.
    /// </summary>
    int _listScroll;
    Vector2? _dragFrom;    // a drag over the void turns the machine
    bool _orbiting;        // this drag is turning the machine
    /// <summary>
    /// A single message line; each Show replaces the previous text, and Update ticks its timer.
    /// </summary>
    readonly TimedNotice _notice;
    /// <summary>
    /// Thickness of the rim band MarkWheel draws for a wheel.
    /// </summary>
    const float HubRadius = 2.6f;
    /// <summary>
    /// New lanterns take this chain. Open resets it from the first lantern, and TryChain moves it
    /// only when every lantern fits.
    /// </summary>
    int _lanternChain = 2;             // the working chain a lantern is hung with

    /// <summary>
    /// What the next click on the machine sets; None is paint mode. DrawPaints offers Engine only
    /// for cars, the four tips only for planes, Mast only when a sail exists, and Lantern only for
    /// boats.
    /// </summary>
    enum Mark
    {
        None,
        Seat,
        Engine,
        TipLeft,
        TipRight,
        TipLowLeft,
        TipLowRight,
        Mast,
        Lantern,
    }

    /// <summary>
    /// Save looks this id up to choose between writing over an entry in place and adding a new one.
    /// </summary>
    string _openedAs = "";             // the id of the machine the editor was handed

    /// <summary>
    /// Opens the player's database from Paths.PlayerVehicles, separately from the shared one passed
    /// in, and starts the camera at a yaw of 0.7 and a pitch of 0.3 radians.
    /// </summary>
    public VehicleForgeScreen(Widgets widgets, VehicleDatabase machines)
    {
        _machines = machines;
        _w = widgets;
        _mine = new VehicleDatabase(Paths.PlayerVehicles);
        _savedPrint = "";
        _yaw = 0.7f;              // three quarter view
        _pitch = 0.3f;
        _notice = new TimedNotice();
    }

    /// <summary>Asked of the owner when the open machine has been saved and
    /// is to be crafted.</summary>
    public event Action<VehicleBlueprint>? CraftRequested;

    /// <summary>Asked of the owner after a save, so the machine stands in the
    /// workroom ready to run - the work done one room over is there to be
    /// tried, not only brought back.</summary>
    public event Action<VehicleBlueprint>? SpawnRequested;

    /// <summary>Asked of the owner when the work is put down - the forge
    /// is a room the craft is put down in, and the portal is the way back
    /// out.</summary>
    public event Action? CloseRequested;

    /// <summary>Asked of the owner when the work is put down without
    /// leaving - back to the shelf, with the editor closed.</summary>
    public event Action? BackRequested;

    /// <summary>
    /// True for any armed mark, not only the seat. While it holds, the empty build quads are hidden
    /// and every body cell is clickable, not just those in the working slice.
    /// </summary>
    bool _seating => _marking != Mark.None;

    /// <summary>Back to the shelf, editor put down - used by the host when
    /// the window asked to close elsewhere, so the next open does not meet
    /// a machine somebody walked away from.</summary>
    public void ReturnToList()
    {
        // Dropping the copy is enough to show the shelf. Nothing is saved, and HasUnsavedWork then
        // reads false because it needs an open machine.
        _open = null;
    }

    /// <summary>The host is told a machine was rebuilt, so a machine carried in
    /// the hand can be refilled rather than going on floating as factory
    /// parts.</summary>
    public event Action<string>? Rebuilt;

    /// <summary>True while a machine is open and unsaved - the host asks
    /// before letting the window close under it.</summary>
    public bool HasUnsavedWork => _open != null && Fingerprint(_open) != _savedPrint;

    /// <summary>Save the open machine if it is worth keeping - the host
    /// calls this when the window is closing, so work in the editor is
    /// not lost. The save can refuse - a boat without a proper bottom is
    /// not worth keeping - in which case false is returned and the machine is
    /// left open for the owner to mend.</summary>
    public bool TrySaveWork()
    {
        // Returns true when nothing is open, because Save's first branch does. It returns false
        // only when BoatRules reports a problem.
        return Save();
    }

    /// <summary>The editor put down without keeping the work - a craft
    /// left that cannot be kept, so the next open does not meet a machine
    /// somebody walked away from.</summary>
    public void DiscardWork()
    {
        _open = null;
    }

    /// <summary>What was in front of the owner, reduced to something a later
    /// check can be done against.</summary>
    static string Fingerprint(VehicleBlueprint machine)
    {
        // Sorts cells by Y, then Z, then X before joining, so the same cells in a different list
        // order give the same string. Each cell becomes "x,y,z:byte"; for example, a cell at
        // (1,0,2) whose block byte is 5 gives "1,0,2:5".
        string cells = string.Join(';',
            machine.Cells.OrderBy(c => c.Y).ThenBy(c => c.Z).ThenBy(c => c.X)
                .Select(c => $"{c.X},{c.Y},{c.Z}:{(byte)c.Block}"));
        // A sail adds its position, heights, boom and cloth byte, and no sail adds an empty
        // string. Each lantern then appends ";Lx,y,z,chain" in list order.
        string rig = machine.Sail is { } r
            ? $"{r.X},{r.Y},{r.Z},{r.MastHeight},{r.BoomHeight},{r.Boom},{(byte)r.Cloth}"
            : "";
        rig += string.Concat(machine.Lanterns.Select(
            l => $";L{l.X},{l.Y},{l.Z},{l.Chain}"));

        // Name, seat, engine and the four tips are joined with pipes ahead of the rig and the
        // cells. Wheels, propeller, vent and the flight and sound fields are not part of the
        // string.
        return $"{machine.Name}|{machine.SeatX},{machine.SeatY},{machine.SeatZ}|{machine.EngineX},{machine.EngineY},{machine.EngineZ}|" +
               $"{machine.TipLeftX},{machine.TipLeftY},{machine.TipLeftZ}|{machine.TipRightX},{machine.TipRightY},{machine.TipRightZ}|" +
               $"{machine.TipLowLeftX},{machine.TipLowLeftY},{machine.TipLowLeftZ}|{machine.TipLowRightX},{machine.TipLowRightY},{machine.TipLowRightZ}|{rig}|{cells}";
    }

    /// <summary>
    /// Each entry through the portal closes the editor, scrolls the shelf to the top and clears any
    /// message, so the room always opens on the shelf.
    /// </summary>
    public void OpenedFromPortal()
    {
        _open = null;
        _listScroll = 0;
        _notice.Clear();
    }

    /// <summary>
    /// Tells whether a cell lies in the clearance kept for running gear, checking wheels,
    /// propeller, burner vent, sail rig and lanterns in that order. Buildable refuses every cell
    /// for which this is true.
    /// </summary>
    static bool Fixture(VehicleBlueprint machine, int x, int y, int z)
    {
        foreach (var wheel in machine.Wheels)
        {
            // The width is clamped to 1 through 6, the same as in MarkWheel. A wheel at Z 3 with
            // width 2 guards slices 3 and 4.
            int width = Math.Clamp(wheel.Width, 1, 6);
            if (z < wheel.Z || z > wheel.Z + width - 1)
            {
                continue;
            }
            // Squared distance from the axle in the XY plane. The guarded ring runs from just past
            // 2.6 out to radius plus one, so the cells at the hub centre stay buildable. With
            // radius 4, squared distances from over 6.76 up to 25 are kept clear: a cell 3 away
            // (9) is refused, and one 2 away (4) is allowed.
            float r = x - wheel.X, u = y - wheel.Y;
            float d = r * r + u * u;
            if (d > 2.6f * 2.6f && d <= (wheel.Radius + 1f) * (wheel.Radius + 1f))
            {
                return true;
            }
        }
        if (machine.Propeller is { } prop)
        {
            // A propeller guards a slab three cells thick in X around its shaft, out to radius
            // plus one in the YZ plane. With radius 5, squared YZ distances up to 36 are kept
            // clear.
            if (x >= prop.X - 1 && x <= prop.X + 1)
            {
                float r = y - prop.Y, u = z - prop.Z;
                if (r * r + u * u <= ((prop.Radius + 1f) * (prop.Radius + 1f)))
                {
                    return true;
                }
            }
        }
        // The burner vent keeps a single column at VentX, VentZ clear, from VentY up to 90 percent
        // of SpanY. With SpanY 20, that is up to y 18.
        if (machine.Burner && x == machine.VentX && z == machine.VentZ
            && y >= machine.VentY && y <= machine.SpanY * 0.9f)
        {
            return true;
        }
        // The rig's clearance is whatever SailFrame.KeepOut reports, and lantern cells come from
        // ShipLantern.Occupies.
        if (machine.Sail is { } rig && SailFrame.Of(rig).KeepOut(x, y, z))
        {
            return true;
        }
        if (ShipLantern.Occupies(machine, x, y, z))
        {
            return true;
        }
        return false;
    }

    /// <summary>Would this rig strike the hull? Checked against what the owner
    /// is about to set, so the edit never gets as far as the world.</summary>
    internal static string? RigProblem(VehicleBlueprint machine, VehicleSailData sail)
    {
        // Returns the first message that applies, or null. The checks run in order: a boom
        // reaching past the stern (AftX below zero), a mast step below zero, any hull cell in the
        // keep-out, then any lantern cell in it. TryRig and StepMast both call this on a candidate
        // rig before assigning it.
        var frame = SailFrame.Of(sail);
        if (frame.AftX < 0)
        {
            return "THE BOOM WOULD REACH PAST THE STERN OF THE BENCH";
        }

        if (frame.StepY < 0)
        {
            return "THE MAST NEEDS SOMETHING UNDER IT";
        }

        foreach (var cell in machine.Cells)
        {
            if (frame.KeepOut(cell.X, cell.Y, cell.Z))
            {
                return "THE SAIL WOULD SWING THROUGH THE BOAT - CLEAR THE WAY FIRST";
            }
        }
        foreach (var lantern in machine.Lanterns)
        {
            if (ShipLantern.Cells(lantern).Any(c => frame.KeepOut(c.X, c.Y, c.Z)))
            {
                return "THE SAIL WOULD SWING THROUGH A LANTERN - MOVE IT FIRST";
            }
        }

        return null;
    }

    /// <summary>Hang a lantern under a hull block, or take down the one already
    /// there.</summary>
    void HangLantern(VehicleBlueprint machine, int x, int y, int z)
    {
        // A lantern is identified by the hull block it hangs from, so clicking that block again
        // takes it down instead of adding a second. Removal is checked before the limit, so a full
        // boat can still lose one.
        var existing = machine.Lanterns.FirstOrDefault(l => l.X == x && l.Y == y && l.Z == z);
        if (existing != null)
        {
            machine.Lanterns.Remove(existing);
            _notice.Show("LANTERN TAKEN DOWN", 1.6f);
            return;
        }

        // Four lanterns at most; the paints column shows the same limit as "OF 4".
        if (machine.Lanterns.Count >= 4)
        {
            _notice.Show("A BOAT CARRIES 4 LANTERNS AT MOST", 2f);
            return;
        }

        // The new lantern uses the current working chain. ShipLantern.Room decides whether it
        // fits, and its message is shown as written on refusal.
        var lantern = new VehicleLanternData { X = x, Y = y, Z = z, Chain = _lanternChain };
        string? problem = ShipLantern.Room(machine, lantern);
        if (problem != null)
        {
            _notice.Show(problem, 2f);
            return;
        }

        machine.Lanterns.Add(lantern);
        _notice.Show($"LANTERN HUNG AT {x}, {y}, {z} - IT SWINGS WITH THE BOAT", 2f);
    }

    /// <summary>Change the working chain, and the lanterns already hung at it -
    /// a lantern hangs at one chain length, so moving this moves them all. A
    /// chain that goes through the world is refused and everything is put
    /// back.</summary>
    void TryChain(VehicleBlueprint machine, int by)
    {
        // The chain stays within 1 through 6. At either end a further step clamps back to the
        // current value and returns before any lantern is touched; for example, chain 6 with by =
        // +1 stays 6.
        int chain = Math.Clamp(_lanternChain + by, 1, 6);
        if (chain == _lanternChain)
        {
            return;
        }

        // The old chains are kept by index, so a refusal can restore each lantern exactly; the
        // list must not be reordered between here and the restore.
        var was = machine.Lanterns.Select(l => l.Chain).ToList();
        foreach (var lantern in machine.Lanterns)
        {
            lantern.Chain = chain;
        }

        // Every lantern is checked at the new length, and the first non-null message is the one
        // shown.
        string? problem = machine.Lanterns.Select(l => ShipLantern.Room(machine, l))
            .FirstOrDefault(p => p != null);
        if (problem != null)
        {
            for (int i = 0; i < machine.Lanterns.Count; i++)
            {
                machine.Lanterns[i].Chain = was[i];
            }

            _notice.Show(problem, 2f);
            return;
        }

        // Updated only when every lantern fits, so the stepper readout and the hung lanterns
        // always agree.
        _lanternChain = chain;
    }

    /// <summary>A copy of the rig's dimensions - the editor never writes into the
    /// live machine, so a refused edit needs nothing put back.</summary>
    static VehicleSailData CopyRig(VehicleSailData from) => new()
    {
        Style = from.Style,
        X = from.X,
        Y = from.Y,
        Z = from.Z,
        MastHeight = from.MastHeight,
        BoomHeight = from.BoomHeight,
        Boom = from.Boom,
        Cloth = from.Cloth,
    };

    /// <summary>Set the rig with one of its dimensions changed, refusing it if
    /// the result would put the boom through the hull. The editor works on a
    /// copy, so a refused move needs no rolling back.</summary>
    void TryRig(VehicleBlueprint machine, Action<VehicleSailData> change)
    {
        // Does nothing when the machine has no sail. The change is applied to a copy, so a refused
        // edit leaves machine.Sail as it was, and only the notice shows.
        if (machine.Sail is not { } rig)
        {
            return;
        }

        var copy = CopyRig(rig);
        change(copy);

        if (RigProblem(machine, copy) is { } problem)
        {
            _notice.Show(problem, 2.2f);
            return;
        }

        // The accepted copy replaces the Sail reference outright.
        machine.Sail = copy;
    }

    /// <summary>
    /// Escape backs out one level per press: it first disarms a mark, then, with a machine open,
    /// asks to go back to the shelf, and otherwise asks to close the forge. It returns early, so it
    /// never reaches the slice keys.
    /// </summary>
    public void OnKeyDown(Key key, bool control = false)
    {
        if (key == Key.Escape)
        {
            if (_marking != Mark.None)
            {
                _marking = Mark.None;
            }
            else if (_open != null)
            {
                BackRequested?.Invoke();
            }
            else
            {
                CloseRequested?.Invoke();
            }

            return;
        }

        if (_open == null)
        {
            return;
        }

        switch (key)
        {
            case Key.Right:
                // Right and Left move one slice and clamp at the ends. With height 12, Right at
                // slice 11 stays at 11.
                _slice = Math.Min(Span(_open).Height - 1, _slice + 1);
                break;
            case Key.Left:
                _slice = Math.Max(0, _slice - 1);
                break;
        }
    }

    /// <summary>
    /// On the shelf, each scroll event moves the list one row by the sign of delta, with positive
    /// delta moving toward the top. DrawList applies the upper bound later. In the editor, the
    /// slice moves one step instead; a delta of zero moves nothing.
    /// </summary>
    public void OnScroll(float delta)
    {
        if (_open == null)
        {
            _listScroll = Math.Max(0, _listScroll - Math.Sign(delta));
            return;
        }

        _slice = Math.Clamp(_slice + Math.Sign(delta), 0, Span(_open).Height - 1);
    }

    public void OnPointerDown(Vector2 position)
    {
        // Every press and release is passed to GmHold, and OnPointerUp makes the matching call.
        GmHold.PointerDown(position);
        _dragFrom = position;
        // OverMachine reads the facets built in the last Draw. A press over a face with an action
        // does not orbit; a press anywhere else starts turning the machine. The click then goes to
        // the widgets either way.
        _orbiting = !OverMachine();
        _w.Click(position);
    }

    public void OnPointerMove(Vector2 position)
    {
        // Only a drag that began off the machine turns it.
        if (_dragFrom is not { } from || !_orbiting)
        {
            return;
        }

        // 0.01 radians per pixel, so dragging 100 pixels right adds 1 radian of yaw. Dragging down
        // lowers pitch, within plus or minus 1.2. The start point moves each call, so each move
        // adds only its own delta.
        _yaw += (position.X - from.X) * 0.01f;
        _pitch = Math.Clamp(_pitch - (position.Y - from.Y) * 0.01f, -1.2f, 1.2f);
        _dragFrom = position;
    }

    public void OnPointerUp(Vector2 position)
    {
        // A release ends both the drag and any orbit.
        GmHold.PointerUp();
        _dragFrom = null;
        _orbiting = false;
    }

    public void OnPointerRightDown(Vector2 position)
    {
        // Right-clicks go only to the widgets; erasing happens through the right-click quad
        // EmitFacets registers.
        _w.ClickRight(position);
    }

    /// <summary>
    /// True when the mouse is over any facet that carries an action, including empty build quads,
    /// whether or not that facet is the topmost one.
    /// </summary>
    bool OverMachine()
    {
        foreach (var facet in _facets)
        {
            if ((facet.Click != null || facet.RightClick != null)
                && Widgets.InQuad(facet.Quad, _w.Mouse))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Only the notice timer advances here; everything else changes on draw and input.
    /// </summary>
    public void Update(float dt)
    {
        _notice.Tick(dt);
    }

    /// <summary>
    /// While a machine is open, the bench session is handed the current block list every frame,
    /// before the shelf or editor is drawn. The notice is drawn last, near the bottom, over both.
    /// </summary>
    public void Draw(int width, int height)
    {
        if (_open != null)
        {
            BenchSession.Tally(_open.Cells.Select(c => c.Block));
        }

        if (_open == null)
        {
            DrawList(width, height);
        }
        else
        {
            DrawEditor(width, height);
        }

        if (_notice.Showing)
        {
            _w.LabelCentred(width * 0.5f, height - 34, 2, _notice.Text,
                Widgets.Fade(Widgets.WarnText, _notice.Alpha));
        }
    }

    void DrawList(int width, int height)
    {
        // Shell returns a horizontal offset that is added to every x position in this layout.
        float at = GmTools.Shell(_w, width, height);
        // Library is chosen fresh each frame, and machines are ordered by Kind.
        var all = Library.All.OrderBy(m => m.Kind).ToList();
        float x = GmTools.LibX + at;
        GmTools.Heading(_w, x, GmTools.HeadY, GmTools.LibW, "LIBRARY", all.Count == 1 ? "1 MACHINE" : $"{all.Count} MACHINES");
        // The search box only shows "n OF n"; no filtering is done here.
        GmTools.Search(_w, x, GmTools.SearchY, GmTools.LibW, "BUILD THE BODY", $"{all.Count} OF {all.Count}");
        GmTools.ListGround(_w, x, GmTools.ListY, GmTools.LibW, GmTools.ListH);

        // Rows are 28 pixels tall, and visible is the number of whole rows that fit; a list 300
        // pixels high shows 10.
        int visible = (int)(GmTools.ListH / 28f);
        // The clamp keeps the last page full. With 15 machines and 10 rows, the scroll is at most
        // 5; with fewer machines than rows, it is 0.
        _listScroll = Math.Clamp(_listScroll, 0, Math.Max(0, all.Count - visible));
        for (int i = 0; i < visible && i + _listScroll < all.Count; i++)
        {
            var machine = all[i + _listScroll];
            float rowY = GmTools.ListY + i * 28f;
            // A wheel count takes precedence over a propeller in the row's description.
            string meta = machine.Wheels.Count > 0
                ? $"{machine.Wheels.Count} WHEELS"
                : machine.Propeller != null ? "PROPELLER" : "NO GEAR";
            GmTools.ListRow(_w, x, rowY, GmTools.LibW - 10f, Icon.Craft,
                machine.Name.ToUpperInvariant(), $"{machine.Cells.Count} BLOCKS - {meta}");
            // Each row opens its own machine. Open copies it, so the database entry itself is not
            // edited.
            _w.Hot(x, rowY, GmTools.LibW - 10f, 28f, () => Open(machine));
        }

        GmTools.Track(_w, x + GmTools.LibW - 10f, GmTools.ListY, GmTools.ListH - 2f,
            visible, all.Count, _listScroll);
        if (all.Count == 0)
        {
            _w.LabelCentred(x + GmTools.LibW * 0.5f, GmTools.ListY + 20f, 1,
                "NOTHING ON YOUR SHELF YET", Widgets.Dim);
        }

        // The buttons for new chassis sit along the footer under the list.
        DrawNewVariants(x, GmTools.FootY, GmTools.LibW);

        GmTools.Hint(_w, GmTools.CanvasX + at, GmTools.HeadY, GmTools.CanvasW,
            "PICK A MACHINE ON THE LEFT - THE RUNNING GEAR IS ALREADY FITTED");
        GmTools.CanvasFrame(_w, GmTools.ViewX + at, GmTools.ViewY, GmTools.ViewW, GmTools.ViewH);
        _w.LabelCentred(GmTools.ViewX + at + GmTools.ViewW * 0.5f, GmTools.ViewY + GmTools.ViewH * 0.5f - 4f,
            1, "NOTHING ON THE BENCH", Widgets.Fade(Widgets.Dim, 0.55f));

        float fx = GmTools.FormX + at;
        GmTools.Heading(_w, fx, GmTools.HeadY, GmTools.FormW, "THE SHELF", "");
        _w.Ui.Rect(fx, GmTools.FormY, GmTools.FormW, GmTools.FormH, Widgets.PanelLight);
        _w.Ui.RectOutline(fx, GmTools.FormY, GmTools.FormW, GmTools.FormH, 1f, Widgets.Border);
        float y = GmTools.Group(_w, fx, GmTools.FormY, GmTools.FormW - 10f, "WHAT IS BUILT");
        y = GmTools.ReadOnly(_w, fx, y, GmTools.FormW - 10f, "MACHINES", all.Count.ToString());
        y = GmTools.ReadOnly(_w, fx, y, GmTools.FormW - 10f, "ON WHEELS", all.Count(m => m.Wheels.Count > 0).ToString());
        y = GmTools.ReadOnly(_w, fx, y, GmTools.FormW - 10f, "ON A PROPELLER", all.Count(m => m.Propeller != null).ToString());
        y = GmTools.Group(_w, fx, y, GmTools.FormW - 10f, "WHAT IS FIXED");
        y += 4f;
        y = GmTools.Note(_w, fx, y, GmTools.FormW - 10f, "WHEELS AND PROPELLERS ARE FIXTURE,");
        y = GmTools.Note(_w, fx, y, GmTools.FormW - 10f, "NOT CONTENT - THEY HAVE TO WORK, AND");
        GmTools.Note(_w, fx, y, GmTools.FormW - 10f, "THEIR CLEARANCE IS KEPT.");
        // DONE asks the owner to close the forge.
        GmTools.Foot(_w, fx + GmTools.FormW - 130f, GmTools.FootY, 130f, "DONE",
            () => CloseRequested?.Invoke());
    }

    void DrawNewVariants(float x, float y, float w)
    {
        // Only kinds that Trainings.MayMake allows get a button. With none allowed, no buttons are
        // drawn.
        var made = Enum.GetValues<VehicleKind>().Where(Trainings.MayMake).ToArray();
        if (made.Length == 0)
        {
            return;
        }

        // The buttons split w evenly with 8-pixel gaps; three kinds across 300 pixels are (300 -
        // 16) / 3, about 94.7 each.
        float bw = (w - 8f * (made.Length - 1)) / made.Length;
        for (int i = 0; i < made.Length; i++)
        {
            var kind = made[i];
            // kind is a fresh local each iteration, so each button starts its own kind.
            GmTools.Foot(_w, x + i * (bw + 8f), y, bw, "NEW " + kind.ToString().ToUpperInvariant(),
                () => StartVariant(kind), tint: Widgets.Good);
        }
    }

    void StartVariant(VehicleKind kind)
    {
        // A factory body for the kind gets a free id, and its name starts with MY during a bench
        // session or NEW otherwise.
        var machine = VehicleBodies.Factory(kind);
        machine.Id = FreeId(kind);
        machine.Name = BenchSession.Active ? "MY " + kind.ToString().ToUpperInvariant() : "NEW " + kind.ToString().ToUpperInvariant();
        Open(machine);
        // Open has just set the fingerprint of the fresh machine; emptying it afterwards makes the
        // chassis count as unsaved straight away.
        _savedPrint = "";
        _notice.Show("FACTORY CHASSIS - BUILD THE BODY, THEN SAVE DESIGN", 3f);
    }

    string FreeId(VehicleKind kind)
    {
        // Tries kind_1, kind_2 and so on until neither Library nor the shared database has the id;
        // with boat_1 and boat_2 taken, boat_3 is returned. The loop has no upper bound.
        string root = kind.ToString().ToLowerInvariant();
        for (int n = 1; ; n++)
        {
            string candidate = $"{root}_{n}";
            if (Library.Find(candidate) == null && _machines.Find(candidate) == null)
            {
                return candidate;
            }
        }
    }

    void Open(VehicleBlueprint machine)
    {
        // Editing works on a deep copy, and the database id is kept separately so Save can find
        // the entry again.
        _open = Copy(machine);
        _openedAs = machine.Id;
        _savedPrint = Fingerprint(_open); // what the owner was handed
        _marking = Mark.None;
        // Editing starts in the middle slice; with height 9, integer division gives slice 4.
        _slice = Span(_open).Height / 2;
        // The working chain comes from the first lantern, or is 2 when there are no lanterns.
        _lanternChain = _open.Lanterns.FirstOrDefault()?.Chain
                        ?? 2;
    }

    /// <summary>
    /// Writes the editable parts back into the stored object in place: name, cells, seat, vent,
    /// engine, tips, sail and lanterns. Id, Kind, wheels, propeller and the flight and sound fields
    /// keep the stored values. Cells, sail and lanterns are fresh objects, so the stored entry and
    /// the editor copy share none of them.
    /// </summary>
    static void CopyInto(VehicleBlueprint from, VehicleBlueprint live)
    {
        live.Name = from.Name;
        live.Cells = from.Cells
            .Select(c => new VehicleCellData { X = c.X, Y = c.Y, Z = c.Z, Block = c.Block })
            .ToList();
        live.SeatX = from.SeatX;
        live.SeatY = from.SeatY;
        live.SeatZ = from.SeatZ;
        live.VentX = from.VentX;
        live.VentY = from.VentY;
        live.VentZ = from.VentZ;
        live.EngineX = from.EngineX;
        live.EngineY = from.EngineY;
        live.EngineZ = from.EngineZ;
        live.TipLeftX = from.TipLeftX;
        live.TipLeftY = from.TipLeftY;
        live.TipLeftZ = from.TipLeftZ;
        live.TipRightX = from.TipRightX;
        live.TipRightY = from.TipRightY;
        live.TipRightZ = from.TipRightZ;
        live.TipLowLeftX = from.TipLowLeftX;
        live.TipLowLeftY = from.TipLowLeftY;
        live.TipLowLeftZ = from.TipLowLeftZ;
        live.TipLowRightX = from.TipLowRightX;
        live.TipLowRightY = from.TipLowRightY;
        live.TipLowRightZ = from.TipLowRightZ;
        live.Sail = from.Sail is { } r ? CopyRig(r) : null;
        live.Lanterns = CopyLanterns(from.Lanterns);
    }

    static List<VehicleLanternData> CopyLanterns(List<VehicleLanternData> from)
        => from.Select(l => new VehicleLanternData { X = l.X, Y = l.Y, Z = l.Z, Chain = l.Chain }).ToList();

    /// <summary>
    /// A full copy that also carries gear, spans, flight and sound fields. Every cell, wheel,
    /// propeller, sail and lantern is a new object, so edits to _open never reach the stored entry
    /// before Save.
    /// </summary>
    static VehicleBlueprint Copy(VehicleBlueprint from)
    {
        var machine = new VehicleBlueprint { Id = from.Id, Name = from.Name, Kind = from.Kind };
        foreach (var cell in from.Cells)
        {
            machine.Cells.Add(new VehicleCellData { X = cell.X, Y = cell.Y, Z = cell.Z, Block = cell.Block });
        }

        foreach (var wheel in from.Wheels)
        {
            machine.Wheels.Add(new VehicleWheelData
            {
                Style = wheel.Style, X = wheel.X, Y = wheel.Y, Z = wheel.Z,
                Radius = wheel.Radius, Width = wheel.Width,
            });
        }

        if (from.Propeller is { } prop)
        {
            machine.Propeller = new VehiclePropellerData
            {
                Style = prop.Style, X = prop.X, Y = prop.Y, Z = prop.Z, Radius = prop.Radius,
            };
        }

        machine.Sail = from.Sail is { } rig ? CopyRig(rig) : null;
        machine.Lanterns = CopyLanterns(from.Lanterns);

        machine.SeatX = from.SeatX;
        machine.SeatY = from.SeatY;
        machine.SeatZ = from.SeatZ;
        machine.VentX = from.VentX;
        machine.VentY = from.VentY;
        machine.VentZ = from.VentZ;
        machine.EngineX = from.EngineX;
        machine.EngineY = from.EngineY;
        machine.EngineZ = from.EngineZ;
        machine.TipLeftX = from.TipLeftX;
        machine.TipLeftY = from.TipLeftY;
        machine.TipLeftZ = from.TipLeftZ;
        machine.TipRightX = from.TipRightX;
        machine.TipRightY = from.TipRightY;
        machine.TipRightZ = from.TipRightZ;
        machine.TipLowLeftX = from.TipLowLeftX;
        machine.TipLowLeftY = from.TipLowLeftY;
        machine.TipLowLeftZ = from.TipLowLeftZ;
        machine.TipLowRightX = from.TipLowRightX;
        machine.TipLowRightY = from.TipLowRightY;
        machine.TipLowRightZ = from.TipLowRightZ;
        machine.Burner = from.Burner;
        machine.SpanX = from.SpanX;
        machine.SpanY = from.SpanY;
        machine.SpanZ = from.SpanZ;
        machine.SpeedMultiplier = from.SpeedMultiplier;
        machine.Flies = from.Flies;
        machine.ClimbMetres = from.ClimbMetres;
        machine.LoopSound = from.LoopSound;
        machine.StartSound = from.StartSound;
        machine.StopSound = from.StopSound;

        return machine;
    }

    /// <summary>
    /// Width, depth and height come from VehicleBodies. Height is the number of Z slices and bounds
    /// every slice clamp here.
    /// </summary>
    static (int Width, int Depth, int Height) Span(VehicleBlueprint machine)
        => VehicleBodies.Span(machine);

    bool Save()
    {
        // Nothing open counts as a successful save, so a closing window has nothing to wait on.
        if (_open is not { } machine)
        {
            return true;
        }

        // A boat with no keel underneath can hold nothing up, and the bench
        // has no business calling it a boat - the owner is shown why and can
        // build the bottom in instead.
        if (BoatRules.Problem(machine) is { } problem)
        {
            // The message stays for 3.2 seconds, and the editor stays open for mending.
            _notice.Show(problem, 3.2f);
            return false;
        }

        // A machine already on the shelf is written over in place; a new one
        // is added.
        if (Library.Find(_openedAs) is { } mine)
        {
            // The stored object is updated in place rather than replaced.
            CopyInto(machine, mine);
        }
        else
        {
            Library.Save(machine);
        }

        Library.Save(Library.Find(_openedAs) ?? machine);

        // The fingerprint is taken from the editor copy, which now matches what was written, so
        // the UNSAVED header clears.
        _savedPrint = Fingerprint(machine);
        SaveSound.Kept();
        // Fires with the editor copy's id after the write.
        Rebuilt?.Invoke(machine.Id);
        _notice.Show(BenchSession.Active
            ? "DESIGN SAVED - IT IS YOURS TO MAKE AGAIN"
            : "SAVED", 2f);
        return true;
    }

    void DrawEditor(int width, int height)
    {
        float x = GmTools.Shell(_w, width, height);
        // Draw calls this only when a machine is open.
        var machine = _open!;
        var span = Span(machine);
        DrawPaints(GmTools.LibX + x, machine);
        GmTools.Hint(_w, GmTools.CanvasX + x, GmTools.HeadY, GmTools.CanvasW,
            "LEFT CLICK PAINTS - RIGHT CLICK TAKES AWAY - DRAG THE VOID TO TURN IT");
        GmTools.Rail(_w, GmTools.RailX + x, GmTools.RailY, GmTools.RailH);
        float xx, yy;
        (xx, yy) = GmTools.RailSlot(GmTools.RailX + x, GmTools.RailY, 0);
        // The paint tool always returns to paint mode, while the seat tool toggles its mark.
        GmTools.RailTool(_w, xx, yy, Icon.Material,
            new Widgets.TipText("PAINT", "LEFT CLICK PAINTS THE MACHINE - RIGHT CLICK TAKES AWAY."),
            _marking == Mark.None, () => _marking = Mark.None);
        (xx, yy) = GmTools.RailSlot(GmTools.RailX + x, GmTools.RailY, 1);
        GmTools.RailTool(_w, xx, yy, Icon.Character,
            new Widgets.TipText("MARK THE SEAT", "CLICK THE MACHINE WHERE THE RIDER SITS."),
            _marking == Mark.Seat, () => _marking = _marking == Mark.Seat ? Mark.None : Mark.Seat);
        // DrawViewport rebuilds the facet list that input reads until the next draw; the brackets
        // are drawn over it afterwards.
        DrawViewport(GmTools.ViewX + x, GmTools.ViewY, GmTools.ViewW, GmTools.ViewH, machine, span);
        GmTools.Brackets(_w, GmTools.ViewX + x, GmTools.ViewY, GmTools.ViewW, GmTools.ViewH);
        float ry = GmTools.ViewY + GmTools.ViewH - 32f;
        float rx = GmTools.ViewX + x + 12f;
        // Readout returns the width it used, so the next readout follows on the same line. Slices
        // are shown counting from 1.
        rx += GmTools.Readout(_w, rx, ry, $"SLICE {_slice + 1} OF {span.Height}");
        rx += GmTools.Readout(_w, rx, ry, $"{machine.Cells.Count} BLOCKS");
        if (_marking != Mark.None)
        {
            GmTools.Readout(_w, rx, ry, "CLICK THE MACHINE", accent: true);
        }

        float nx = GmTools.CanvasX + x;
        // These buttons mirror the arrow keys. First and last are disabled when already there, and
        // the middle button is only a label.
        GmTools.Foot(_w, nx, GmTools.FootY, 120f, "FIRST SLICE", () => _slice = 0,
            enabled: _slice != 0);
        GmTools.Foot(_w, nx + 128f, GmTools.FootY, 120f, "PREVIOUS", () => _slice = Math.Max(0, _slice - 1),
            selected: _slice > 0);
        GmTools.Foot(_w, nx + 256f, GmTools.FootY, 120f, $"{_slice + 1} OF {span.Height}", () => { },
            enabled: false);
        GmTools.Foot(_w, nx + 384f, GmTools.FootY, 120f, "NEXT",
            () => _slice = Math.Min(span.Height - 1, _slice + 1),
            selected: _slice < span.Height - 1);
        GmTools.Foot(_w, nx + 512f, GmTools.FootY, 120f, "LAST SLICE", () => _slice = span.Height - 1,
            enabled: _slice != span.Height - 1);
        // Offered only outside a bench session. It saves first and stops if the save is refused,
        // then spawns the entry stored under the opened id, or the editor copy if there is none.
        if (!BenchSession.Active)
        {
            GmTools.Foot(_w, GmTools.CanvasX + x + GmTools.CanvasW - 150f,
                GmTools.FootY, 150f, "SPAWN IT", () =>
                {
                    if (!Save()) { return; }
                    SpawnRequested?.Invoke(Library.Find(_openedAs) ?? machine);
                }, tint: Widgets.Good);
        }

        DrawTools(GmTools.FormX + x, GmTools.FormY, GmTools.FormW, GmTools.FormH, machine, span);
    }

    void DrawPaints(float libX, VehicleBlueprint machine)
    {
        GmTools.Heading(_w, libX, GmTools.HeadY, GmTools.LibW, "PAINTS",
            $"{Palette.Length} COLOURS");
        GmTools.Search(_w, libX, GmTools.SearchY, GmTools.LibW, machine.Name.ToUpperInvariant(),
            Palette[_material].Name);
        GmTools.ListGround(_w, libX, GmTools.ListY, GmTools.LibW, GmTools.ListH);
        // Each paint takes a 28-pixel row from ListY. Picking one also disarms any mark, so the
        // next click paints.
        for (int i = 0; i < Palette.Length; i++)
        {
            float rowY = GmTools.ListY + i * 28f;
            bool on = _material == i;
            // pick copies i because a for-loop variable is shared across iterations; without the
            // copy every handler would see the final value of i.
            int pick = i;
            GmTools.ListRow(_w, libX, rowY, GmTools.LibW - 10f, null, Palette[i].Name, "", on);
            _w.Ui.Rect(libX + GmTools.LibW - 10f - 44f, rowY + 6f, 32f, 16f,
                new Vector4(Blocks.Palette[(byte)Palette[i].Block], 1f));
            _w.Ui.RectOutline(libX + GmTools.LibW - 10f - 44f, rowY + 6f, 32f, 16f, 1f,
                on ? Widgets.Accent : Widgets.Border);
            _w.Hot(libX, rowY, GmTools.LibW - 10f, 28f, () =>
            {
                _material = pick;
                _marking = Mark.None;
            });
        }

        // The MARKS group starts just below the last paint row; eleven rows put it 308 pixels
        // below ListY.
        float y = GmTools.ListY + Palette.Length * 28f;
        y = GmTools.Group(_w, libX, y, GmTools.LibW - 10f, "MARKS");
        // The seat row is labelled for the kind and shows the current seat coordinates.
        y = MarkRow(libX, y, machine.Kind == VehicleKind.Boat ? "CAPTAIN'S SEAT" : "SEAT", Mark.Seat,
            $"{machine.SeatX},{machine.SeatY},{machine.SeatZ}");
        if (machine.Sail is { } mastRig)
        {
            y = MarkRow(libX, y, "MAST", Mark.Mast,
                $"{mastRig.X},{mastRig.Y},{mastRig.Z}");
        }

        // The lantern row toggles lantern mode and shows how many of the four lanterns are hung.
        if (machine.Kind == VehicleKind.Boat)
        {
            y = GmTools.Group(_w, libX, y, GmTools.LibW - 10f, "SPECIAL - BOATS ONLY");
            bool hanging = _marking == Mark.Lantern;
            GmTools.ListRow(_w, libX, y, GmTools.LibW - 10f, Icon.Lantern,
                hanging ? "HANGING LANTERN - CLICK A BLOCK" : "HANGING LANTERN",
                $"{machine.Lanterns.Count} OF 4", selected: hanging);
            _w.Hot(libX, y, GmTools.LibW - 10f, 28f,
                () => _marking = _marking == Mark.Lantern ? Mark.None : Mark.Lantern);
            y += 28f;
        }

        if (machine.Kind == VehicleKind.Car)
        {
            y = MarkRow(libX, y, "ENGINE BLOCK", Mark.Engine,
                $"{machine.EngineX},{machine.EngineY},{machine.EngineZ}");
        }

        if (machine.Kind == VehicleKind.Plane)
        {
            y = MarkRow(libX, y, "UPPER LEFT TIP", Mark.TipLeft,
                $"{machine.TipLeftX},{machine.TipLeftY},{machine.TipLeftZ}");
            y = MarkRow(libX, y, "UPPER RIGHT TIP", Mark.TipRight,
                $"{machine.TipRightX},{machine.TipRightY},{machine.TipRightZ}");
            y = MarkRow(libX, y, "LOWER LEFT TIP", Mark.TipLowLeft,
                $"{machine.TipLowLeftX},{machine.TipLowLeftY},{machine.TipLowLeftZ}");
            y = MarkRow(libX, y, "LOWER RIGHT TIP", Mark.TipLowRight,
                $"{machine.TipLowRightX},{machine.TipLowRightY},{machine.TipLowRightZ}");
        }

        // Drops the editor copy; nothing is saved.
        GmTools.Foot(_w, libX, GmTools.FootY, 148f, "BACK TO THE SHELF",
            () => _open = null);
    }

    /// <summary>A row for one mark - lit while that mark is armed; a click arms
    /// or disarms it.</summary>
    float MarkRow(float x, float rowY, string label, Mark mark, string at)
    {
        // Clicking an armed mark disarms it, and clicking any other mark switches to that one. The
        // return value is the y of the next row.
        bool lit = _marking == mark;
        Mark chosen = mark;
        GmTools.ListRow(_w, x, rowY, GmTools.LibW - 10f, Icon.Equip,
            lit ? label + " - CLICK IT" : label, at, selected: lit);
        _w.Hot(x, rowY, GmTools.LibW - 10f, 28f, () => _marking = _marking == chosen ? Mark.None : chosen);
        return rowY + 28f;
    }

    void DrawTools(float x, float y, float w, float h, VehicleBlueprint machine, (int Width, int Depth, int Height) span)
    {
        _w.Ui.Rect(x, y, w, h, Widgets.PanelLight);
        _w.Ui.RectOutline(x, y, w, h, 1f, Widgets.Border);
        float cw = w - 10f;
        GmTools.Heading(_w, x, GmTools.HeadY, w, machine.Name.ToUpperInvariant(),
            Fingerprint(machine) == _savedPrint ? "" : "UNSAVED",
            Widgets.Accent, Widgets.WarnText);
        float gy = GmTools.Group(_w, x, y, cw, "THE MACHINE");
        gy = GmTools.ReadOnly(_w, x, gy, cw, "KIND", machine.Kind.ToString().ToUpperInvariant());
        gy = GmTools.ReadOnly(_w, x, gy, cw, "BODY", $"{machine.Cells.Count}", "BLOCKS");
        gy = GmTools.ReadOnly(_w, x, gy, cw, "EXTENT", $"{span.Width}X{span.Depth}X{span.Height}", "CELLS");
        gy = GmTools.Stepper(_w, x, gy, cw, "WORKING SLICE", $"{_slice + 1}",
            () => _slice = Math.Max(0, _slice - 1), () => _slice = Math.Min(span.Height - 1, _slice + 1),
            unit: $"OF {span.Height}");
        // Each click steps to the next paint, wrapping from the eleventh back to the first.
        gy = GmTools.Swatch(_w, x, gy, cw, "PAINT",
            new Vector4(Blocks.Palette[(byte)Palette[_material].Block], 1f),
            Palette[_material].Name,
            () => _material = (_material + 1) % Palette.Length);
        gy = GmTools.Group(_w, x, gy, cw, "RUNNING GEAR");
        if (machine.Wheels.Count > 0)
        {
            gy = GmTools.ReadOnly(_w, x, gy, cw, "WHEELS", $"{machine.Wheels.Count}", "ON THE FRAME");
        }

        if (machine.Propeller != null)
        {
            gy = GmTools.ReadOnly(_w, x, gy, cw, "PROPELLER", "TWO BLADE", "ON THE SHAFT");
        }

        if (machine.Sail is { } rig)
        {
            // Mast height moves in steps of 2 within 20 to 96. Boom height moves in steps of 1
            // from 2 up to mast height minus 12, and boom length in steps of 2 within 10 to 80.
            // Each change goes through TryRig, so RigProblem can refuse it; with a 40-cell mast,
            // boom height tops out at 28.
            gy = GmTools.Stepper(_w, x, gy, cw, "MAST HEIGHT", $"{rig.MastHeight}",
                () => TryRig(machine, sail => sail.MastHeight = Math.Max(20, sail.MastHeight - 2)),
                () => TryRig(machine, sail => sail.MastHeight = Math.Min(96, sail.MastHeight + 2)),
                unit: "CELLS");
            gy = GmTools.Stepper(_w, x, gy, cw, "BOOM HEIGHT", $"{rig.BoomHeight}",
                () => TryRig(machine, sail => sail.BoomHeight = Math.Max(2, sail.BoomHeight - 1)),
                () => TryRig(machine, sail => sail.BoomHeight = Math.Min(sail.MastHeight - 12, sail.BoomHeight + 1)),
                unit: "CELLS");
            gy = GmTools.Stepper(_w, x, gy, cw, "BOOM", $"{rig.Boom}",
                () => TryRig(machine, sail => sail.Boom = Math.Max(10, sail.Boom - 2)),
                () => TryRig(machine, sail => sail.Boom = Math.Min(80, sail.Boom + 2)),
                unit: "CELLS");
            // An unknown cloth is read as index 0. A click sets the next cloth in the list,
            // wrapping at the end.
            int cloth = Math.Max(0, Array.FindIndex(Cloths, c => c.Block == rig.Cloth));
            gy = GmTools.Swatch(_w, x, gy, cw, "SAIL CLOTH",
                new Vector4(Blocks.Palette[(byte)Cloths[cloth].Block], 1f), Cloths[cloth].Name,
                () => TryRig(machine, sail => sail.Cloth = Cloths[(cloth + 1) % Cloths.Length].Block));
        }

        // Only boats get the chain stepper.
        if (machine.Kind == VehicleKind.Boat)
        {
            gy = GmTools.Stepper(_w, x, gy, cw, "LANTERN CHAIN", $"{_lanternChain}",
                () => TryChain(machine, -1), () => TryChain(machine, 1), unit: "CELLS");
        }

        // A machine with no wheels, propeller or sail shows NONE.
        if (machine.Wheels.Count == 0 && machine.Propeller == null && machine.Sail == null)
        {
            gy = GmTools.ReadOnly(_w, x, gy, cw, "NONE", "IT FLOATS");
        }

        gy = GmTools.ReadOnly(_w, x, gy, cw, "FLIES", machine.Flies ? "YES" : "NO",
            machine.Flies ? $"{machine.ClimbMetres:0} M CLIMB" : "");
        GmTools.Note(_w, x, gy + 4f, cw, "FIXED, AND THEIR CLEARANCE IS KEPT.");
        // FindBottom gives the keel or null, and SeatAboard is asked only when a keel exists, so
        // no keel also reads as NOT ON BOARD.
        if (machine.Kind == VehicleKind.Boat)
        {
            gy += 22f;
            gy = GmTools.Group(_w, x, gy, cw, "WHAT MAKES IT A BOAT");
            var keel = BoatRules.FindBottom(machine);
            bool seventy = keel != null && BoatRules.SeatAboard(machine, keel.Value);
            gy = GmTools.ReadOnly(_w, x, gy, cw, "FLAT BOTTOM", keel != null ? "YES" : "NOT YET",
                "3 BY 6 BLOCKS",
                keel != null ? Widgets.Good : Widgets.WarnText);
            gy = GmTools.ReadOnly(_w, x, gy, cw, "CAPTAIN'S SEAT", seventy ? "ON BOARD" : "NOT ON BOARD", "",
                seventy ? Widgets.Good : Widgets.WarnText);
            gy = GmTools.Note(_w, x, gy + 4f, cw,
                "12 CELLS ACROSS BY 24 NOSE TO TAIL, SOLID.");
            GmTools.Note(_w, x, gy, cw, "THE WATER COMES UP TO THE TOP OF THE BOTTOM.");
        }

        // The stock panel sits above the footer, sized for two columns.
        BenchStock.Draw(_w, x, GmTools.FootY - BenchStock.Height(2) - 10f, w, columns: 2);
        if (BenchSession.Active)
        {
            // During a bench session, a short ledger is refused before any save. After a
            // successful save, CraftRequested gets the stored entry under the opened id, or the
            // editor copy if there is none.
            GmTools.Foot(_w, x, GmTools.FootY, 196f, "CRAFT", () =>
            {
                if (BenchSession.Ledger.Short)
                {
                    _notice.Show("NOT ENOUGH MATERIAL - THE BILL IS IN THE HEADER", 2.5f);
                    return;
                }

                if (!Save())
                {
                    return; // the craft is not worth carrying away - mend it first
                }

                CraftRequested?.Invoke(Library.Find(_openedAs) ?? machine);
            }, tint: Widgets.Good);
        }
        else
        {
            // The result of Save is not used here; a refusal shows through its notice.
            GmTools.Foot(_w, x, GmTools.FootY, 196f, "SAVE",
                () => Save(), tint: Widgets.Good);
        }

        // Replaces the editor copy with a fresh factory body that keeps the same id. It is not
        // saved, and _openedAs is unchanged, so a later Save writes over the same entry.
        GmTools.HoldFoot(_w, "vehicle_reset", x + 196f + 8f, GmTools.FootY, 204f,
            "HOLD TO START OVER", () =>
            {
                var fresh = VehicleBodies.Factory(machine.Kind);
                fresh.Id = machine.Id;
                _open = fresh;
                _marking = Mark.None;
                _slice = Span(fresh).Height / 2;
                _notice.Show("FACTORY MACHINE LOADED - SAVE TO KEEP IT", 2.8f);
            });
    }

    /// <summary>The whole body must stop short of the propeller, in x and
    /// behind it - nothing has to spin inside the boat.</summary>
    static int BuildCeilingX(VehicleBlueprint machine)
        => machine.Propeller is { } prop ? prop.X - 2 : int.MaxValue;

    /// <summary>
    /// A cell is buildable when its coordinates are non-negative, X is at most the propeller's X
    /// minus 2 (with no X limit when there is no propeller), and it is not fixture. With a
    /// propeller at X 20, X up to 18 is allowed.
    /// </summary>
    static bool Buildable(VehicleBlueprint machine, int x, int y, int z)
        => x <= BuildCeilingX(machine) && x >= 0 && y >= 0 && z >= 0 && !Fixture(machine, x, y, z);

    /// <summary>
    /// One projected quad. A larger Depth is nearer the viewer; Click and RightClick are null for
    /// decoration.
    /// </summary>
    readonly record struct Facet(
        float Depth,
        Vector2[] Quad,
        Vector4 Colour,
        Action? Click,
        Action? RightClick);

    /// <summary>
    /// Rebuilt on every draw and read by OverMachine between draws.
    /// </summary>
    readonly List<Facet> _facets = [];
    (float X, float Y, float W, float H) _viewport;
    /// <summary>
    /// The centre of the span box, which the view rotates around; _viewScale is pixels per cell.
    /// </summary>
    Vector3 _viewCentre;
    float _viewScale = 1f;

    void DrawViewport(float x, float y, float w, float h, VehicleBlueprint machine, (int Width, int Depth, int Height) span)
    {
        _w.Frame(x, y, w, h);
        _viewport = (x, y, w, h);
        // The hint follows the armed mode; any mark other than mast or lantern gets the seat text.
        _w.LabelCentred(x + w * 0.5f, y + 10f, 1,
            _marking == Mark.Mast ? "CLICK A BLOCK TO STEP THE MAST ON IT"
                : _marking == Mark.Lantern ? "CLICK A BLOCK TO HANG A LANTERN UNDER IT - CLICK ITS HOOK AGAIN TO TAKE IT DOWN"
                : _seating ? "CLICK A BLOCK TO SEAT THE RIDER ON IT"
                : "CLICK TO BUILD - RIGHT CLICK TO TAKE AWAY - GREY IS THE RUNNING GEAR",
            Widgets.Dim);

        // Reach is half the span diagonal, rounded up to a multiple of 4, plus 3. A 10x8x12 span
        // has a diagonal of about 17.55; half is 8.77, which rounds up to 12, giving 15. With w
        // 600 and h 424, the scale is 400 / 36, about 11.1 pixels per cell. Small span changes
        // leave the scale alone until the half-diagonal crosses a multiple of 4.
        _viewCentre = new Vector3(span.Width * 0.5f, span.Depth * 0.5f, span.Height * 0.5f);
        float reach = MathF.Ceiling(
            MathF.Sqrt(span.Width * span.Width + span.Depth * span.Depth + span.Height * span.Height) * 0.5f
            / 4f) * 4f + 3f;
        _viewScale = MathF.Min(w, h - 24f) / (reach * 2.4f);
        // Cleared first so faces from the last frame do not linger.
        _facets.Clear();

        // Facets are built in any order; EmitFacets sorts them by depth and draws them.
        BuildFacets(machine, span);
        EmitFacets();
    }

    Vector3 ToView(Vector3 cell)
    {
        // Turns by yaw about the up (Y) axis, then by pitch about X. The result's Z is depth,
        // larger toward the viewer; at yaw and pitch 0 the offset comes back unchanged.
        var relative = cell - _viewCentre;
        float cy = MathF.Cos(_yaw), sy = MathF.Sin(_yaw);
        float cp = MathF.Cos(_pitch), sp = MathF.Sin(_pitch);
        var turned = new Vector3(relative.X * cy + relative.Z * sy,
            relative.Y, -relative.X * sy + relative.Z * cy);
        return new Vector3(turned.X, turned.Y * cp - turned.Z * sp, turned.Y * sp + turned.Z * cp);
    }

    Vector2 Project(Vector3 view)
    {
        // Orthographic: view Y grows upward, so it is subtracted for the screen, and the picture
        // sits 12 pixels below centre under the hint label.
        return new Vector2(_viewport.X + _viewport.W * 0.5f + view.X * _viewScale,
            _viewport.Y + _viewport.H * 0.5f + 12f - view.Y * _viewScale);
    }

    /// <summary>
    /// ToView subtracts the centre first, so the difference of two rotated points turns a direction
    /// without moving it. Only its Z sign is used, for culling.
    /// </summary>
    Vector3 RotateDir(Vector3 normal) => ToView(_viewCentre + normal) - ToView(_viewCentre);

    /// <summary>
    /// Corner indices follow AddCell's bits: bit 0 is +X, bit 1 is +Y, bit 2 is +Z, so corner 7 is
    /// (1,1,1).
    /// </summary>
    static readonly (Vector3 Normal, int A, int B, int C, int D)[] BoxFaces =
    [
        (new Vector3(0, 0, -1), 0, 2, 3, 1),
        (new Vector3(0, 0, 1), 4, 5, 7, 6),
        (new Vector3(0, -1, 0), 0, 1, 5, 4),
        (new Vector3(0, 1, 0), 2, 6, 7, 3),
        (new Vector3(-1, 0, 0), 0, 4, 6, 2),
        (new Vector3(1, 0, 0), 1, 3, 7, 5),
    ];

    /// <summary>
    /// Top faces get 1, bottoms 0.55, X sides 0.78 and Z sides 0.88. The shading uses the model
    /// normal, so it does not change as the machine turns.
    /// </summary>
    static float FaceShade(Vector3 normal)
        => normal.Y > 0.5f ? 1f : normal.Y < -0.5f ? 0.55f : MathF.Abs(normal.X) > 0.5f ? 0.78f : 0.88f;

    void BuildFacets(VehicleBlueprint machine, (int Width, int Depth, int Height) span)
    {
        // The set of body cells, used both to skip ground squares and to hide faces between body
        // cells.
        var filled = new HashSet<(int, int, int)>();
        foreach (var cell in machine.Cells)
        {
            filled.Add((cell.X, cell.Y, cell.Z));
        }

        // Ground squares at Y 0 reach two cells past the span on each side, skipping squares under
        // body blocks at Y 0. Their depth is pulled back by 0.1, so a face at the same depth is
        // drawn after them. They carry no actions.
        for (int z = -2; z <= span.Height + 1; z++)
        {
            for (int x = -2; x <= span.Width + 1; x++)
            {
                if (filled.Contains((x, 0, z)))
                {
                    continue;
                }

                var a = ToView(new Vector3(x, 0, z));
                var b = ToView(new Vector3(x + 1, 0, z));
                var cc = ToView(new Vector3(x + 1, 0, z + 1));
                var d = ToView(new Vector3(x, 0, z + 1));
                _facets.Add(new Facet((a.Z + b.Z + cc.Z + d.Z) * 0.25f - 0.1f,
                    [Project(a), Project(b), Project(cc), Project(d)],
                    new Vector4(0.13f, 0.16f, 0.13f, 1f), null, null));
            }
        }

        // Cells in the working slice are brightened and can be painted and erased. With a mark
        // armed, every cell takes the mark click, but only cells in the slice can be erased.
        foreach (var cell in machine.Cells)
        {
            var colour = new Vector4(Blocks.Palette[(byte)cell.Block], 1f);
            bool inPlane = cell.Z == _slice;
            AddCell(cell.X, cell.Y, cell.Z, colour, inPlane, c => filled.Contains(c),
                inPlane || _seating ? () => Touch(machine, cell.X, cell.Y, cell.Z) : null,
                inPlane ? () => Erase(machine, cell.X, cell.Y, cell.Z) : null);
        }

        // Gear goes into one set, so cells where wheels, propeller and mast overlap are drawn once
        // and hide their shared faces.
        var gear = new HashSet<(int, int, int)>();
        foreach (var wheel in machine.Wheels)
        {
            MarkWheel(gear, wheel);
        }

        if (machine.Propeller is { } prop)
        {
            MarkPropeller(gear, prop);
        }

        // Cloth is kept apart from gear, so it can be drawn translucent in the sail's colour.
        var cloth = new HashSet<(int, int, int)>();
        if (machine.Sail is { } rig)
        {
            MarkSail(gear, cloth, rig);
        }

        foreach (var (gx, gy, gz) in gear)
        {
            // Gear is grey, never brightened, and has no actions.
            AddCell(gx, gy, gz, new Vector4(0.34f, 0.36f, 0.4f, 1f), active: false,
                filled: c => gear.Contains(c));
        }

        if (machine.Sail is { } sailRig)
        {
            // Sail alpha is 0.55, and cloth faces that touch cloth or gear are hidden.
            var sailColour = new Vector4(Blocks.Palette[(byte)sailRig.Cloth], 0.55f);
            foreach (var (cx, cy, cz) in cloth)
            {
                AddCell(cx, cy, cz, sailColour, active: false,
                    filled: c => cloth.Contains(c) || gear.Contains(c));
            }
        }

        // The lantern, hull cells and chain alike - one colour map, so the same
        // cell is not drawn twice where the hook and the hull meet.
        var lanternCells = new Dictionary<(int, int, int), BlockType>();
        // A later lantern overwrites an earlier entry at the same cell.
        foreach (var lantern in machine.Lanterns)
        {
            foreach (var (cx, cy, cz, cell) in ShipLantern.Cells(lantern))
            {
                lanternCells[(cx, cy, cz)] = cell;
            }
        }

        foreach (var ((cx, cy, cz), cell) in lanternCells)
        {
            AddCell(cx, cy, cz, new Vector4(Blocks.Palette[(byte)cell], 1f),
                active: false, filled: c => lanternCells.ContainsKey(c));
        }

        // Empty build quads appear only when no mark is armed, and only for cells in the working
        // slice within span width and depth that are unfilled and buildable.
        if (!_seating)
        {
            for (int gy = 0; gy < span.Depth; gy++)
            {
                for (int gx = 0; gx < span.Width; gx++)
                {
                    if (filled.Contains((gx, gy, _slice)))
                    {
                        continue;
                    }

                    if (Buildable(machine, gx, gy, _slice))
                    {
                        AddPlaneCell(machine, gx, gy);
                    }
                }
            }
        }

        // Marks are drawn as translucent, brightened cubes with every visible face, since filled
        // is always false; they have no actions.
        AddCell(machine.SeatX, machine.SeatY, machine.SeatZ, new Vector4(0.35f, 0.9f, 0.45f, 0.65f),
            active: true, filled: _ => false);
        if (machine.Kind == VehicleKind.Car)
        {
            AddCell(machine.EngineX, machine.EngineY, machine.EngineZ, new Vector4(0.95f, 0.62f, 0.25f, 0.65f),
                active: true, filled: _ => false);
        }

        if (machine.Sail is { } rigMark)
        {
            AddCell(rigMark.X, rigMark.Y, rigMark.Z, new Vector4(0.98f, 0.78f, 0.3f, 0.65f),
                active: true, filled: _ => false);
        }

        if (machine.Kind == VehicleKind.Plane)
        {
            AddCell(machine.TipLeftX, machine.TipLeftY, machine.TipLeftZ, new Vector4(0.45f, 0.72f, 0.98f, 0.65f),
                active: true, filled: _ => false);
            AddCell(machine.TipRightX, machine.TipRightY, machine.TipRightZ, new Vector4(0.45f, 0.72f, 0.98f, 0.65f),
                active: true, filled: _ => false);
            AddCell(machine.TipLowLeftX, machine.TipLowLeftY, machine.TipLowLeftZ, new Vector4(0.45f, 0.72f, 0.98f, 0.65f),
                active: true, filled: _ => false);
            AddCell(machine.TipLowRightX, machine.TipLowRightY, machine.TipLowRightZ, new Vector4(0.45f, 0.72f, 0.98f, 0.65f),
                active: true, filled: _ => false);
        }
    }

    /// <summary>Every cell a wheel occupies - the rim and the hub - marked as
    /// running gear.</summary>
    static void MarkWheel(HashSet<(int, int, int)> into, VehicleWheelData wheel)
    {
        // Width is clamped to 1 through 6 and radius to 2 through 12. A cell is kept if it lies
        // within radius and either in the outer band (further than radius minus 2.6) or in the hub
        // (nearer than 2.2). With radius 6, the rim runs from 3.4 to 6 and the hub is under 2.2,
        // so a cell 3 away is left as a gap.
        int width = Math.Clamp(wheel.Width, 1, 6);
        int radius = Math.Clamp(wheel.Radius, 2, 12);
        for (int z = wheel.Z; z < wheel.Z + width; z++)
        {
            for (int dy = -radius; dy <= radius; dy++)
            {
                for (int dx = -radius; dx <= radius; dx++)
                {
                    float d = MathF.Sqrt(dx * dx + dy * dy);
                    if (d <= radius && (d > radius - HubRadius || d < 2.2f))
                    {
                        into.Add((wheel.X + dx, wheel.Y + dy, z));
                    }
                }
            }
        }
    }

    /// <summary>Every cell the rig occupies - mast and boom as gear, the cloth the
    /// mast and boom carry as a face alone.</summary>
    static void MarkSail(HashSet<(int, int, int)> gear, HashSet<(int, int, int)> cloth, VehicleSailData sail)
    {
        // The mast column runs from the step to one above the masthead, with the four side
        // neighbours added up to the jaw. For u from 1 to Boom, the boom is two cells thick at
        // XAt(u); the gaff is added up to PeakU; and cloth fills the cells between boom and peak
        // wherever frame.Cloth says so.
        var frame = SailFrame.Of(sail);
        for (int y = frame.StepY; y <= frame.Masthead + 1; y++)
        {
            gear.Add((frame.MastX, y, frame.MastZ));
            if (y <= frame.JawY)
            {
                gear.Add((frame.MastX + 1, y, frame.MastZ));
                gear.Add((frame.MastX - 1, y, frame.MastZ));
                gear.Add((frame.MastX, y, frame.MastZ + 1));
                gear.Add((frame.MastX, y, frame.MastZ - 1));
            }
        }

        for (int u = 1; u <= frame.Boom; u++)
        {
            gear.Add((frame.XAt(u), frame.BoomY, frame.MastZ));
            gear.Add((frame.XAt(u), frame.BoomY - 1, frame.MastZ));
            if (u <= frame.PeakU)
            {
                gear.Add((frame.XAt(u), frame.GaffY(u), frame.MastZ));
            }

            for (int y = frame.BoomY + 1; y < frame.PeakY; y++)
            {
                if (frame.Cloth(u, y))
                {
                    cloth.Add((frame.XAt(u), y, frame.MastZ));
                }
            }
        }
    }

    static void MarkPropeller(HashSet<(int, int, int)> into, VehiclePropellerData prop)
    {
        // Radius is clamped to 2 through 16. Two blades point opposite ways in Y, sampled every
        // 0.4 from 1.5 out to radius. Each sample adds a cell in the shaft plane and one offset in
        // Z by taper times 1.6; with radius 8, that offset is about 1.47 at the root and 0.89 at
        // the tip, and both round to 1.
        int radius = Math.Clamp(prop.Radius, 2, 16);
        for (int side = 0; side < 2; side++)
        {
            float s = side == 0 ? 1f : -1f;
            for (float t = 1.5f; t <= radius; t += 0.4f)
            {
                float taper = 1f - (t / radius) * 0.45f;
                into.Add((prop.X, prop.Y + (int)MathF.Round(s * t), prop.Z + (int)MathF.Round(s * taper * 1.6f)));
                into.Add((prop.X, prop.Y + (int)MathF.Round(s * t), prop.Z));
            }
        }

        // A hub disc of radius 2 in the YZ plane at the propeller's X, covering 13 cells.
        for (int dy = -2; dy <= 2; dy++)
        {
            for (int dz = -2; dz <= 2; dz++)
            {
                if (dy * dy + dz * dz <= 4)
                {
                    into.Add((prop.X, prop.Y + dy, prop.Z + dz));
                }
            }
        }
    }

    /// <summary>A cell is a cube - of its six faces, those that point at the
    /// camera and are not covered by a neighbour are drawn, each shaded by its
    /// normal.</summary>
    void AddCell(int cx, int cy, int cz, Vector4 colour, bool active,
        Func<(int, int, int), bool> filled, Action? click = null, Action? rightClick = null)
    {
        // Corner i takes +1 on X, Y and Z according to bits 0, 1 and 2. A face is skipped if it
        // points away from the viewer or if a filled neighbour covers it. Its depth is the mean
        // corner Z. Active faces are brightened by 18% plus 0.05, capped at 1; a 0.5 channel on an
        // X side becomes 0.39, then about 0.51.
        Span<Vector3> corners = stackalloc Vector3[8];
        for (int i = 0; i < 8; i++)
        {
            corners[i] = ToView(new Vector3(cx + ((i & 1) == 0 ? 0f : 1f),
                cy + ((i & 2) == 0 ? 0f : 1f), cz + ((i & 4) == 0 ? 0f : 1f)));
        }

        foreach (var (normal, a, b, c, d) in BoxFaces)
        {
            var inView = RotateDir(normal);
            if (inView.Z <= 0f)
            {
                continue; // back face of the cube
            }

            // The normal's components are whole numbers, so they give the neighbouring cell
            // directly.
            var neighbour = (cx + (int)normal.X, cy + (int)normal.Y, cz + (int)normal.Z);
            if (filled(neighbour))
            {
                continue;
            }

            float light = FaceShade(normal);
            var lit = new Vector4(colour.X * light, colour.Y * light, colour.Z * light, colour.W);
            if (active)
            {
                lit = new Vector4(MathF.Min(1f, lit.X * 1.18f + 0.05f),
                    MathF.Min(1f, lit.Y * 1.18f + 0.05f), MathF.Min(1f, lit.Z * 1.18f + 0.05f), lit.W);
            }

            _facets.Add(new Facet((corners[a].Z + corners[b].Z + corners[c].Z + corners[d].Z) * 0.25f,
                [Project(corners[a]), Project(corners[b]), Project(corners[c]), Project(corners[d])],
                lit, click, rightClick));
        }
    }

    /// <summary>An empty cell of the working slice, offered for building - a
    /// flat quad standing where it would be.</summary>
    void AddPlaneCell(VehicleBlueprint machine, int gx, int gy)
    {
        // The quad sits at the middle of the slice's depth and is translucent. A click builds
        // there, and a right-click erases at the same spot.
        var a = ToView(new Vector3(gx, gy, _slice + 0.5f));
        var b = ToView(new Vector3(gx + 1, gy, _slice + 0.5f));
        var cc = ToView(new Vector3(gx + 1, gy + 1, _slice + 0.5f));
        var d = ToView(new Vector3(gx, gy + 1, _slice + 0.5f));
        _facets.Add(new Facet((a.Z + b.Z + cc.Z + d.Z) * 0.25f,
            [Project(a), Project(b), Project(cc), Project(d)],
            new Vector4(0.3f, 0.42f, 0.55f, 0.18f),
            () => Touch(machine, gx, gy, _slice),
            () => Erase(machine, gx, gy, _slice)));
    }

    /// <summary>
    /// With a mark armed, the clicked cell's coordinates become that mark and a notice such as
    /// "SEAT AT 3, 2, 5" follows. Mast and lantern hand off to their own handlers.
    /// </summary>
    void Touch(VehicleBlueprint machine, int x, int y, int z)
    {
        if (_marking != Mark.None)
        {
            switch (_marking)
            {
                case Mark.Seat:
                    machine.SeatX = x; machine.SeatY = y; machine.SeatZ = z;
                    break;
                case Mark.Engine:
                    machine.EngineX = x; machine.EngineY = y; machine.EngineZ = z;
                    break;
                case Mark.TipLeft:
                    machine.TipLeftX = x; machine.TipLeftY = y; machine.TipLeftZ = z;
                    break;
                case Mark.TipRight:
                    machine.TipRightX = x; machine.TipRightY = y; machine.TipRightZ = z;
                    break;
                case Mark.TipLowLeft:
                    machine.TipLowLeftX = x; machine.TipLowLeftY = y; machine.TipLowLeftZ = z;
                    break;
                case Mark.TipLowRight:
                    machine.TipLowRightX = x; machine.TipLowRightY = y; machine.TipLowRightZ = z;
                    break;
                case Mark.Mast:
                    StepMast(machine, x, y, z);
                    return; // it reports itself
                case Mark.Lantern:
                    HangLantern(machine, x, y, z);
                    return; // it reports itself
            }

            _notice.Show($"{_marking.ToString().ToUpperInvariant()} AT {x}, {y}, {z}", 1.6f);
            return;
        }

        // Painting first checks that the cell is buildable.
        if (!Buildable(machine, x, y, z))
        {
            _notice.Show("THE RUNNING GEAR NEEDS THAT SPACE", 1.8f);
            return;
        }

        var existing = machine.Cells.FirstOrDefault(c => c.X == x && c.Y == y && c.Z == z);
        var block = Palette[_material].Block;
        // Material is taken only when the block changes: repainting a cell with the same block
        // costs nothing, while a new cell or a different block asks BenchSession.Take.
        if (existing?.Block != block && !BenchSession.Take(block))
        {
            _notice.Show("NOT ENOUGH MATERIAL", 1.8f);
            return;
        }

        // An existing cell is repainted in place; otherwise a new cell is added.
        if (existing != null)
        {
            existing.Block = block;
        }
        else
        {
            machine.Cells.Add(new VehicleCellData { X = x, Y = y, Z = z, Block = block });
        }
    }

    /// <summary>Move the mast step. The cells the mast and its partners would
    /// stand in are cleared, and a lantern hung from one of them comes down with
    /// it; if the rig would still strike the boat, everything is put back.</summary>
    void StepMast(VehicleBlueprint machine, int x, int y, int z)
    {
        // Does nothing when the machine has no sail.
        if (machine.Sail is not { } rig)
        {
            return;
        }

        // A click on a hull block steps the mast one cell above it, and a click on an empty cell
        // steps it there. Clicking a block at (4,2,6) puts the step at (4,3,6).
        bool occupied = machine.Cells.Any(c => c.X == x && c.Y == y && c.Z == z);
        var moved = CopyRig(rig);
        moved.X = x;
        moved.Y = occupied ? y + 1 : y;
        moved.Z = z;
        var frame = SailFrame.Of(moved);

        // Clear the cells the mast and its partners stand in, from the step to
        // just above the masthead.
        bool InMast(VehicleCellData c) =>
            Math.Abs(c.X - frame.MastX) <= 1 && Math.Abs(c.Z - frame.MastZ) <= 1
            && c.Y >= frame.StepY && c.Y <= frame.Masthead + 1;

        // The cleared cells are kept both for restoring and for the count in the message.
        var through = machine.Cells
            .Where(InMast)
            .ToList();
        machine.Cells.RemoveAll(InMast);

        // A lantern hung from a cleared cell comes down with it.
        var hungWas = machine.Lanterns.ToList();
        // Lanterns hung from a cleared block are removed, and the count feeds the message.
        int hung = machine.Lanterns.RemoveAll(
            l => through.Any(c => c.X == l.X && c.Y == l.Y && c.Z == l.Z));

        // On refusal, the cells are appended back, ending up at the end of the list; Fingerprint
        // sorts cells, so this does not show as a change. The lanterns are restored from the
        // snapshot in their old order.
        if (RigProblem(machine, moved) is { } problem)
        {
            machine.Cells.AddRange(through);
            machine.Lanterns.Clear();
            machine.Lanterns.AddRange(hungWas);
            _notice.Show(problem, 2.2f);
            return;
        }

        machine.Sail = moved;
        string tidy = through.Count > 0
            ? $" - {through.Count} BLOCKS CLEARED FOR IT"
            : "";
        if (hung > 0)
        {
            tidy += hung == 1 ? ", AND THE LANTERN HUNG THERE" : $", AND {hung} LANTERNS HUNG THERE";
        }

        // For example: "MAST STEPPED AT 4, 3, 6 - 5 BLOCKS CLEARED FOR IT, AND THE LANTERN HUNG
        // THERE".
        _notice.Show($"MAST STEPPED AT {x}, {moved.Y}, {z}{tidy}", 2.2f);
    }

    /// <summary>
    /// Ignored while a mark is armed. Removing a cell that is not there changes nothing.
    /// </summary>
    void Erase(VehicleBlueprint machine, int x, int y, int z)
    {
        if (_marking != Mark.None)
        {
            return;
        }

        machine.Cells.RemoveAll(c => c.X == x && c.Y == y && c.Z == z);

        // A lantern hung from this block comes down with it - taking the block
        // away must not leave a lantern swinging in the air.
        if (machine.Lanterns.RemoveAll(l => l.X == x && l.Y == y && l.Z == z) > 0)
        {
            _notice.Show("THE LANTERN HUNG FROM THAT BLOCK - IT CAME DOWN WITH IT", 2f);
        }
    }

    void EmitFacets()
    {
        // Facets are sorted far to near and drawn in that order, so nearer faces cover farther
        // ones.
        _facets.Sort((a, b) => a.Depth.CompareTo(b.Depth));
        int hot = -1;
        // The hot facet is the last one in draw order that has an action and contains the mouse.
        for (int i = _facets.Count - 1; i >= 0; i--)
        {
            if ((_facets[i].Click == null && _facets[i].RightClick == null)
                || !Widgets.InQuad(_facets[i].Quad, _w.Mouse))
            {
                continue;
            }

            hot = i;
            break;
        }

        for (int i = 0; i < _facets.Count; i++)
        {
            var facet = _facets[i];
            var colour = facet.Colour;
            if (i == hot)
            {
                // The hot face is lifted in colour, and its alpha is raised to at least 0.7 so
                // translucent build quads stand out.
                colour = new Vector4(MathF.Min(1f, colour.X * 1.35f + 0.22f),
                    MathF.Min(1f, colour.Y * 1.35f + 0.26f), MathF.Min(1f, colour.Z * 1.35f + 0.22f),
                    MathF.Max(colour.W, 0.7f));
            }

            _w.Ui.Polygon(facet.Quad[0], facet.Quad[1], facet.Quad[2], facet.Quad[3], colour);
        }

        if (hot < 0)
        {
            return;
        }

        // Only the hot facet's actions are registered as hot quads, so a click or right-click
        // reaches just that one face.
        var pick = _facets[hot];
        if (pick.Click is { } click)
        {
            _w.HotQuad(pick.Quad, click);
        }

        if (pick.RightClick is { } right)
        {
            _w.HotQuadRight(pick.Quad, right);
        }
    }
}
