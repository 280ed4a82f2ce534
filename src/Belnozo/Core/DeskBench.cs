using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;
using Silk.NET.Input;

namespace Belnozo.Core;

/// <summary>
/// A village opened on the desk, with everything a check needs to ask it
/// about: where each control is, how a frame is drawn, and what the desk
/// holds.
/// </summary>
internal sealed class DeskBench : IDisposable
{
    /// <summary>
    /// Canvas size every frame is drawn at and every pointer position refers to.
    /// </summary>
    public readonly int Width, Height;
    public readonly UiRenderer Ui = new();
    public readonly Widgets Widgets;
    public readonly SettlementForgeScreen Desk;
    /// <summary>
    /// A fresh folder per bench so layouts saved by one check never reach another; removed on
    /// Dispose.
    /// </summary>
    public readonly string Folder = Path.Combine(Path.GetTempPath(),
        "belnozo_mayor_desk_" + Guid.NewGuid());
    public Core.FakeMayorHost Host { get; private set; }
    public int Leaves;

    /// <summary>
    /// Keeps the fake host so checks can read its counters; the other constructor leaves Host null.
    /// </summary>
    public DeskBench(Core.FakeMayorHost host, int width = 1920, int height = 1080,
        SettlementLayoutCell seeded = null)
        : this((IMayorHost)host, host.View, width, height, seeded)
        => Host = host;

    public DeskBench(IMayorHost office, MayorSiteView view, int width = 1920, int height = 1080,
        SettlementLayoutCell seeded = null)
    {
        Width = width;
        Height = height;
        Widgets = new Widgets(Ui);
        Desk = new SettlementForgeScreen(Widgets, new SettlementLayoutDatabase(Folder));
        Desk.CloseRequested += () => Leaves++;
        // The canvas is set before opening, since the desk may lay out controls while it opens.
        ForgeChrome.Canvas = new Vector2(width, height);
        // A village the desk refuses to open fails the fixture at once rather than inside a later
        // check.
        if (!Desk.OpenForMayor(office, view, seeded))
            throw new InvalidOperationException("the fixture's village would not open on the desk");
    }

    public MayorDeskSnapshot State => Desk.DeskForChecks();

    /// <summary>Draws one frame; returns the draw items it queued.</summary>
    public int Frame()
    {
        // The canvas is shared, so it is set again in case another bench changed it.
        ForgeChrome.Canvas = new Vector2(Width, Height);
        Ui.Begin(Width, Height);
        Widgets.BeginFrame(Widgets.Mouse);
        Desk.Draw(Width, Height);
        return Ui.QueuedForChecks().Count;
    }

    /// <summary>Where a control was drawn in the latest frame.</summary>
    public Vector2 Where(string name)
    {
        // Positions come from the frame just drawn, so a control must be drawn before it can be
        // found or pressed.
        Frame();
        if (!Desk.SeenForChecks.TryGetValue(name, out var at))
            throw new InvalidOperationException($"the desk drew no control called '{name}'");
        return at;
    }

    public bool Has(string name)
    {
        Frame();
        return Desk.SeenForChecks.ContainsKey(name);
    }

    /// <summary>Whether a plane point is on screen in the latest frame.</summary>
    public bool Visible(int x, int z) => Desk.InViewportForChecks(Desk.ScreenOfForChecks(x, z));

    /// <summary>A place on the plane for a new structure, clear of everything.</summary>
    public (int X, int Z) FreeSpot(string structure, int margin = 14)
    {
        Frame();
        return MayorDeskFixture.FreeSpot(State.Plan, structure, Visible, margin);
    }

    public void PressAt(Vector2 at)
    {
        // A move before the press lets the desk see the pointer over the control first, as a real
        // pointer would.
        Frame();
        Desk.OnPointerMove(at);
        Desk.OnPointerDown(at);
        Desk.OnPointerUp(at);
    }

    public void Press(string name) => PressAt(Where(name));

    public void RightPressAt(Vector2 at)
    {
        Frame();
        Desk.OnPointerMove(at);
        // Only a right press is sent; no matching release follows.
        Desk.OnPointerRightDown(at);
    }

    public void RightClickPlane(int x, int z)
    {
        Frame();
        RightPressAt(OnPlane(x, z));
    }

    private Vector2 OnPlane(int x, int z)
    {
        var screen = Desk.ScreenOfForChecks(x, z);
        // Points off the viewport throw rather than press something else at a clamped position.
        if (!Desk.InViewportForChecks(screen))
            throw new InvalidOperationException(
                $"the plane point ({x}, {z}) is drawn at {screen}, off the viewport");
        return screen;
    }

    public void ClickPlane(int x, int z)
    {
        Frame();
        PressAt(OnPlane(x, z));
    }

    /// <summary>Presses the structure the layout lists at this index.</summary>
    public void ClickBuilding(int index)
    {
        Frame();
        PressAt(Desk.ScreenOfBuildingForChecks(index));
    }

    /// <summary>Walks a pointer along plane points — placement on the plane.</summary>
    public void Drag(params (int X, int Z)[] path)
    {
        Frame();
        // The press starts on the first point and every later point is a move; the release lands
        // on the last point, so a single-point path is a press and release in place.
        var first = OnPlane(path[0].X, path[0].Z);
        Desk.OnPointerMove(first);
        Desk.OnPointerDown(first);
        foreach (var (x, z) in path.Skip(1))
            Desk.OnPointerMove(OnPlane(x, z));
        Desk.OnPointerUp(OnPlane(path[^1].X, path[^1].Z));
    }

    public void Key(Key key, bool control = false)
    {
        Frame();
        Desk.OnKeyDown(key, control);
    }

    /// <summary>Picks a row in the catalogue the way a pointer press does.</summary>
    public void PickRow(string structure) => Press("row_" + structure);

    /// <summary>
    /// Holds a pointer on a control for a while, drawing frames before and
    /// after, then lets go.
    /// </summary>
    public void Hold(string name, bool through = true)
    {
        var at = Where(name);
        Desk.OnPointerMove(at);
        Desk.OnPointerDown(at);
        Frame();
        // 820 ms runs past the hold the desk waits for and 120 ms stays short of it; the frames
        // before and after let the desk notice the time passed.
        Thread.Sleep(through ? 820 : 120);
        Frame();
        Frame();
        Desk.OnPointerUp(at);
        Frame();
    }

    public void Dispose()
    {
        try
        {
            if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        }
        catch (IOException) { }
    }
}
