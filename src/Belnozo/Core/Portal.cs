using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>
/// A headless capture of the character screen: optionally presses the
/// UNLOCK ALL button, hovers a point, writes a PNG and prints whether the
/// character ended up unlocked or locked.
/// </summary>
internal static class PortalShot
{
    /// <summary>Run the captures and print the verdicts.</summary>
    public static int Run(string[] args)
    {
        var weapon = args.Length > 1 ? args[1] : "";
        var unlocked = args.Length > 2 && args[2].Equals("unlocked", StringComparison.OrdinalIgnoreCase);
        // A missing or unparsable coordinate becomes -1, which puts the pointer off the screen.
        var hover = new Vector2(
            args.Length > 3 && float.TryParse(args[3], out var pointerX) ? pointerX : -1f,
            args.Length > 4 && float.TryParse(args[4], out var pointerY) ? pointerY : -1f);
        var out_ = args.Length > 5 ? args[5] : "portal.png";
        // Only the item files, copied to a scratch folder.
        var here = Path.Combine(Path.GetTempPath(), "belnozo_portalshot_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(here);
        try
        {
            // Every item file is copied into the scratch folder, so the database loads only these
            // files and nothing else from the content root.
            foreach (var file in Directory.GetFiles(Path.Combine(Paths.ContentRoot, "items"), "*.json"))
                File.Copy(file, Path.Combine(here, Path.GetFileName(file)));
            // The database is built without keys.
            var items = new ItemDatabase(here, loadKeys: false);
            items.Load();
            var ui = new UiRenderer();
            var widgets = new Widgets(ui);
            var player = new Player();
            var portal = new Portal(items, ui)
            {
                UnlockAll = player.ToggleUnlockAll,
                AllUnlocked = () => player.UnlockedAll,
            };
            // An empty weapon argument opens the screen with no chosen item.
            portal.Open(weapon.Length > 0 ? items.Find(weapon) : null);
            if (unlocked)
            {
                GmTools.Layout(1920, 1080);
                ui.Begin(1920, 1080);
                // The screen must be drawn once before the click so the UNLOCK ALL button has a
                // laid-out rectangle to hit.
                portal.Draw(1920, 1080);
                var (px, py, pw, ph) = Portal.UnlockAllButton;
                // Press and release at the button's centre, as a real click would, so the toggle
                // fires.
                portal.OnClick(new Vector2(px + pw * 0.5f, py + ph * 0.5f));
                portal.OnRelease(new Vector2(px + pw * 0.5f, py + ph * 0.5f));
            }
            // With no delay the tooltip appears on the first drawn frames instead of after a wait.
            Widgets.TipDelay = 0;
            portal.OnMouseMove(hover);
            // The frame is laid out and drawn twice so the tooltip raised by the hover, shown at
            // once because the delay is zero, is in place before the capture.
            for (var pass = 0; pass < 2; ++pass)
            {
                GmTools.Layout(1920, 1080);
                ui.Begin(1920, 1080);
                portal.Draw(1920, 1080);
                widgets.DrawTip(1920, 1080);
            }
            UiShot.Write(ui, 1920, 1080, out_);
            // The button rectangle is read again after drawing, so the printed bounds match the
            // captured frame.
            var (bx, by, bw, bh) = Portal.UnlockAllButton;
            Console.WriteLine(
                $"Wrote {out_}: {portal.Preview.Name} on the bench, UNLOCK ALL at " +
                $"{bx:0},{by:0} {bw:0}x{bh:0}, the character {(player.UnlockedAll ? "unlocked" : "locked")}.");
            return 0;
        }
        finally
        {
            // The scratch folder is removed even when loading or drawing throws; the process then
            // exits by that exception rather than returning.
            Directory.Delete(here, true);
        }
    }
}

/// <summary>
/// Options for exporting one weapon's frame sheet.
/// </summary>
public sealed record SheetOptions
{
    /// <summary>Item id of the weapon to export.</summary>
    public string Weapon { get; init; } = "Sword";
    /// <summary>Style name whose clips feed the rollout; empty is the combo.</summary>
    public string Style { get; init; } = "";
    /// <summary>Export the default combo rollout instead of one style.</summary>
    public bool Combo { get; init; }
    /// <summary>Opt-in style state clip: breathing, strafing, walking or crouch.</summary>
    public string Clip { get; init; } = "";
    /// <summary>Pin the whole character pass to exactly this state clip.</summary>
    public string State { get; init; } = "";
    /// <summary>Frames in the exported sheet.</summary>
    public int Frames { get; init; } = 8;
    /// <summary>Views to export.</summary>
    public string[] Views { get; init; } = ["side", "three"];
    /// <summary>Pixel scale of the export.</summary>
    public float Px { get; init; } = 1f;
    /// <summary>Pin the player's travel speed.</summary>
    public float Moving { get; init; }
    /// <summary>Pin the player's airborne state.</summary>
    public float? Air { get; init; }
    /// <summary>Seconds of locomotion to stage before capture.</summary>
    public float Travel { get; init; } = 6f;
    /// <summary>Force a swim wake around the character.</summary>
    public float Swim { get; init; }
    /// <summary>Pin a camera pitch for the capture.</summary>
    public float Pitch { get; init; }
    /// <summary>Start of the exported rollout range.</summary>
    public float From { get; init; }
    /// <summary>End of the exported rollout range.</summary>
    public float To { get; init; } = 1f;
    /// <summary>Overlay colour setting; empty by default.</summary>
    public string Under { get; init; } = "";
}

/// <summary>Measurements of one exported frame.</summary>
public sealed record FrameReport(
    string Row, int Index, float Progress, float Seconds, CharacterRig.Pose Pose,
    Vector3 HandMetres, Vector3 TipMetres, bool HasWeapon, float GripGapCentimetres,
    float HeightMetres, BlowPose? Blow = null, float LeftSoleCentimetres = float.NaN,
    float RightSoleCentimetres = float.NaN, float LowestSolidMetres = float.NaN,
    Vector3? OffTipMetres = null, float OffGripGapCentimetres = float.NaN,
    float OffLowestSolidMetres = float.NaN);
