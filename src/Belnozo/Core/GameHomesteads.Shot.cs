using System.Diagnostics;
using System.Globalization;
using System.Numerics;
using Belnozo.Audio;
using Belnozo.Core.Intro;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;
using Belnozo.World.Lod;
using Silk.NET.Input;
using Silk.NET.OpenGL;
using Silk.NET.Windowing;
using Silk.NET.Maths;


namespace Belnozo.Core;

public sealed partial class Game
{
    /// <summary>
    /// Runs the home pictures' script a step, if one is wanted, until it is done.
    ///
    /// A step yields the seconds to wait before the next one. The wait runs on a clock of the
    /// real time between frames, a long frame counting for a quarter second at most. Nothing
    /// runs before the world is in play or while the player is dead, and a script that throws
    /// ends the run with exit code 1.
    /// </summary>
    private void TickHomesteadShot()
    {
        HomesteadShotRequest? shot = HomeShot;
        if (shot is null || _hsDone)
        {
            return;
        }

        // The script's clock runs on the machine's time between frames, capped at a quarter
        // second a frame; while measuring, each frame's time is kept as well.
        long now = Stopwatch.GetTimestamp();
        // The first frame has no earlier timestamp, so it counts as zero seconds instead of the
        // time since the machine's clock began.
        float frame = _hsLast == 0 ? 0f : (float)Stopwatch.GetElapsedTime(_hsLast, now).TotalSeconds;
        _hsLast = now;
        // The cap stops one long stall from running through several waits at once; a 2-second
        // frame moves the script's clock by only 0.25 s.
        _hsClock += MathF.Min(frame, 0.25f);
        _hsFrames++;
        // Zero-length frames are left out, so the first frame never enters the frame statistics.
        if (_hsMeasure && frame > 0f)
        {
            _hsFrameMs.Add(frame * 1000f);
        }

        // Nothing may run before the world is in play, or while the player is dead.
        if (!WorldInPlay || !_player.IsAlive)
        {
            return;
        }

        // The enumerator is made once, on the first frame in play, and kept; each later step
        // resumes where the script last yielded.
        _hsScript ??= HomesteadShotScript(shot).GetEnumerator();

        // A step that yielded zero seconds lets the next one run on the following frame.
        if (_hsClock < _hsWake)
        {
            return;
        }

        try
        {
            if (!_hsScript.MoveNext())
            {
                _hsDone = true;
                return;
            }

            // The wait is counted on the capped script clock, not on the machine's time.
            _hsWake = _hsClock + _hsScript.Current;
        }
        catch (Exception failure)
        {
            HsSay($"THE SCRIPT FAILED: {failure}");
            // Marking the script done lets CaptureHomesteadShot say the verdict and close the
            // window once no picture is pending.
            _hsDone = true;
            HomeShotExit = 1;
        }
    }

    /// <summary>
    /// Reads back the frame just drawn and keeps it as a PNG, when the script has asked for a
    /// picture. Once the script is done and no picture is pending, the verdict is said and the
    /// window closes.
    /// </summary>
    private void CaptureHomesteadShot()
    {
        HomesteadShotRequest? shot = HomeShot;
        if (shot is null)
        {
            return;
        }

        string? name = _hsPending;
        if (name is not null)
        {
            // The name is cleared before reading, so a read that fails is not tried again every
            // frame.
            _hsPending = null;
            try
            {
                Vector2D<int> framebuffer = _window.FramebufferSize;
                int width = framebuffer.X;
                int height = framebuffer.Y;
                // A zero-sized framebuffer keeps nothing, but the request is still used up.
                if (width > 0 && height > 0)
                {
                    // Three bytes a pixel with a pack alignment of 1 gives unpadded rows; 1001
                    // pixels wide is 3003 bytes a row.
                    byte[] pixels = new byte[width * height * 3];
                    _gl.PixelStore(PixelStoreParameter.PackAlignment, 1);
                    _gl.ReadPixels(0, 0, (uint)width, (uint)height,
                        Silk.NET.OpenGL.PixelFormat.Rgb, PixelType.UnsignedByte,
                        pixels.AsSpan());
                    // The alignment goes back to 4, the OpenGL default, so other reads keep the
                    // row layout they expect.
                    _gl.PixelStore(PixelStoreParameter.PackAlignment, 4);
                    Directory.CreateDirectory(shot.Folder);
                    // OpenGL returns rows bottom first; flipping puts the top row first for the
                    // PNG.
                    Belnozo.World.PngFile.Write(Path.Combine(shot.Folder, name + ".png"),
                        width, height, ProbeShot.FlipRows(pixels, width, height));
                    _hsKept++;
                    HsSay($"kept {name}.png ({width}x{height}) screen {_screen}");
                }
            }
            catch (Exception failure)
            {
                HsSay($"the frame {name} could not be kept: {failure.Message}");
            }
        }

        // Closing waits for the last asked-for picture, so a script that picks a name and then
        // ends still gets that frame.
        if (_hsDone && _hsPending is null)
        {
            HsSay($"VERDICT: {_hsKept} picture(s) kept, exit {HomeShotExit}");
            _window.Close();
        }
    }

    /// <summary>The home pictures' script for the request: <see cref="HsScript"/> run step by
    /// step, each step yielding its wait in seconds.</summary>
    private IEnumerable<float> HomesteadShotScript(HomesteadShotRequest shot) => new eur(-2) { bblp = this };

    private void HsPick(string name)
    {
        // Only one picture can be pending; a second pick before the frame is read replaces the
        // first.
        _hsPending = name;
    }

    private void HsReportFrames(string what)
    {
        // With too few samples no statistics are given and the samples are kept, so they add to
        // the next report.
        if (_hsFrameMs.Count < YardBehind)
        {
            HsSay($"FRAMES {what}: only {_hsFrameMs.Count} measured");
            return;
        }
        float[] sorted = _hsFrameMs.OrderBy(m => m).ToArray();
        // A nearest-rank pick, clamped to the last entry; with 40 frames p50 is index 20, p95
        // index 38 and p99 index 39.
        float At(float q) => sorted[Math.Min(sorted.Length - 1, (int)(q * sorted.Length))];
        double mean = sorted.Average();
        HsSay(string.Create(CultureInfo.InvariantCulture,
            $"FRAMES {what}: {sorted.Length} frames, mean {mean:F2} ms ({1000.0 / mean:F0} fps), "
            + $"p50 {At(0.5f):F2} ms, p95 {At(0.95f):F2} ms, p99 {At(0.99f):F2} ms, "
            + $"worst {sorted[^1]:F2} ms, over 20 ms: {sorted.Count(m => m > SkippedSettleSeconds)}"));
        // Cleared after each report, so every report covers only the frames since the previous
        // one.
        _hsFrameMs.Clear();
        if (_scene.EditPassMs.Count >= YardBehind)
        {
            float[] passes = _scene.EditPassMs.OrderBy(m => m).ToArray();
            HsSay(string.Create(CultureInfo.InvariantCulture,
                $"EDIT PASSES {what}: {passes.Length} frames, mean "
                + $"{passes.Average():F3} ms, p95 {passes[(int)(0.95f * passes.Length)]:F3} ms, "
                + $"worst {passes[^1]:F3} ms of the processor"));
        }
        // The edit pass times are cleared even when there were too few to report.
        _scene.EditPassMs.Clear();
    }

    private static void Drop(HomesteadPlan plan, PlacementFailure failure)
    {
        // Only the one piece the failure names is removed, and only when its index is inside that
        // list.
        switch (failure.Kind)
        {
            case PieceKind.Prop when failure.Index >= 0 && failure.Index < plan.Props.Count:
                plan.Props.RemoveAt(failure.Index);
                return;
            case PieceKind.Building when failure.Index >= 0 && failure.Index < plan.Buildings.Count:
                plan.Buildings.RemoveAt(failure.Index);
                return;
            case PieceKind.Road when failure.Index >= 0 && failure.Index < plan.Roads.Count:
                plan.Roads.RemoveAt(failure.Index);
                return;
            case PieceKind.Plot when failure.Index >= 0 && failure.Index < plan.Plots.Count:
                plan.Plots.RemoveAt(failure.Index);
                return;
            case PieceKind.Wall when failure.Index >= 0 && failure.Index < plan.Walls.Count:
                plan.Walls.RemoveAt(failure.Index);
                return;
        }
        // A kind or index that does not match the plan empties every list, gates included.
        plan.Props.Clear();
        plan.Buildings.Clear();
        plan.Roads.Clear();
        plan.Plots.Clear();
        plan.Walls.Clear();
        plan.WallGates.Clear();
    }

    /// <summary>
    /// The settled Homestead's own plan with pieces added around where the desk will be — the
    /// furniture, a cottage, roads, plots and a wall with a gate — each placed relative to the
    /// founder's cell.
    /// </summary>
    private HomesteadPlan HomesteadShotPlan(HomesteadRecord record, int deskX, int deskZ)
    {
        int fx = record.FounderX;
        int fz = record.FounderZ;
        HomesteadPlan plan = record.Plan.Copy();
        void Prop(string asset, int dx, int dz, int rotation)
        {
            // Props whose asset is not in the database are left out.
            if (_assetDatabase.Find(asset) is null)
            {
                return;
            }
            // Positions are given from the desk but stored from the founder; with the desk at
            // (110, 50), the founder at (100, 40) and dx 6, X is 16.
            plan.Props.Add(new PlacedProp
            {
                Asset = asset, X = deskX - fx + dx, Z = deskZ - fz + dz, Rotation = (byte)rotation,
            });
        }
        // A table with a chair at either end, a candle stand and a bench.
        Prop("table_small", 6, -4, 0);
        Prop("chair_plain", 4, -4, 1);
        Prop("chair_plain", 8, -4, 3);
        Prop("candle_stand", 6, -7, 0);
        Prop("bench_backed", -6, 6, 2);
        // A cottage and a road, so the picture is more than a desk.
        string[] village = { "cottage_small", "cottage_wide", "house_tall", "house_gable" };
        plan.Buildings.Add(new PlacedBuilding
        {
            Plan = village[0],
            X = deskX - fx + 24, Z = deskZ - fz + 14, Rotation = 3,
        });
        for (int i = 2; i <= 4; i++)
        {
            plan.Roads.Add(new CellRun(Z: deskZ - fz + i + 3, X0: deskX - fx + 3, Len: 18));
        }
        for (int i = 0; i < 8; i++)
        {
            plan.Plots.Add(new CellRun(Z: deskZ - fz - 22 + i, X0: deskX - fx - YardBehind, Len: 14));
        }
        // One run of wall, with a gate in it.
        plan.Walls.Add(new CellRun(Z: deskZ - fz + YardBehind, X0: deskX - fx - UndergroundFramesToGate, Len: 24));
        plan.WallGates.Add(new Cell(deskX - fx, deskZ - fz + YardBehind));
        return plan;
    }
}
