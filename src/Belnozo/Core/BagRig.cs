using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>
/// The inventory bag's own harness: the one widget tree, the screen's pointer routing, and the
/// readback, shared by the shots and checks so each draws the same widget tree the game draws,
/// at a canvas size it chooses (<see cref="CanvasWidth"/>, <see cref="CanvasHeight"/>).
/// </summary>
internal sealed class BagRig
{
    /// <summary>The reference frame every fixture shot and check lays out against.</summary>
    public const int Width = 1920;
    /// <summary>
    /// The reference height, paired with Width.
    /// </summary>
    public const int Height = 1080;

    /// <summary>
    /// The canvas's size, the reference frame unless a shot sets it - chosen before the frame is drawn.
    /// </summary>
    public int CanvasWidth { get; set; } = Width;
    public int CanvasHeight { get; set; } = Height;

    /// <summary>The canvas's draw list, shot through UiShot - the screen never sees a renderer.</summary>
    public UiRenderer Ui { get; } = new();

    public Widgets Widgets { get; }
    public InventoryScreen Screen { get; }
    public Player Player { get; }

    /// <summary>The items the player dropped at their feet, where the game's drops come down.</summary>
    public List<ItemDefinition> Floor { get; } = [];

    public BagRig(Player player = null)
    {
        Widgets = new Widgets(Ui);
        Screen = new InventoryScreen(Widgets);
        Player = player ?? new Player { Position = new Vector3(0f, 64f, 0f) };
        // Items the player drops are collected into Floor rather than lost.
        Player.Ground = Floor.Add;
    }

    /// <summary>
    /// One frame, laid out against <see cref="CanvasWidth"/>x<see cref="CanvasHeight"/> with the pointer
    /// where a shot parks it.
    /// </summary>
    public void Frame(Vector2? mouse = null)
    {
        Ui.Begin(CanvasWidth, CanvasHeight);
        // An off-canvas pointer hovers nothing, so no hover state enters a shot by accident.
        Widgets.BeginFrame(mouse ?? new Vector2(-1f, -1f)); // off-canvas: route nothing, assert nothing
        Screen.Draw(CanvasWidth, CanvasHeight, Player);
    }

    /// <summary>
    /// One full press: the screen's pointer down, the widgets built this frame, then the pointer up.
    /// True when a widget took it.
    /// </summary>
    public bool Click(Vector2 at, bool ctrl = false)
    {
        // Down, widget click, up, in the order the game routes a press, so the screen sees the
        // press around the widget's response.
        Screen.OnPointerDown(at, Player);
        bool taken = Widgets.Click(at, ctrl);
        Screen.OnPointerUp(at, Player);
        return taken;
    }

    /// <summary>Right-click, routed to the widget tree.</summary>
    public bool ClickRight(Vector2 at)
    {
        return Widgets.ClickRight(at);
    }

    /// <summary>
    /// Press on <paramref name="from"/>, move halfway and on to <paramref name="to"/>, drawing a
    /// frame at each step, then release unless <paramref name="release"/> is false.
    /// </summary>
    public void Drag(Vector2 from, Vector2 to, bool release = true)
    {
        // A frame at the start point first, so the widget under the pointer exists when it is
        // pressed.
        Frame(from);
        Screen.OnPointerDown(from, Player);
        Widgets.Click(from, false);
        // One midpoint step, with a frame, so the screen sees movement before arriving at the
        // target.
        Vector2 mid = Vector2.Lerp(from, to, 0.5f);
        Screen.OnPointerMove(mid);
        Frame(mid);
        Screen.OnPointerMove(to);
        Frame(to);
        // Without release the drag stays held, for shots of an item lifted over a target.
        if (!release) return;
        Screen.OnPointerUp(to, Player);
        // A frame after release draws the state the drop left.
        Frame(to);
    }

    /// <summary>Shoot the canvas's frame to <paramref name="path"/>.</summary>
    public void Save(string path)
    {
        UiShot.Write(Ui, CanvasWidth, CanvasHeight, path);
    }
}
