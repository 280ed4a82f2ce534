/*
 * Holds every measurement recorded for one frame of a probe run as public mutable fields. Doubles
 * that a pass may leave unset start as NaN, and the two new-pixel counts start at -1 because an
 * int cannot be NaN. The remaining counters start at zero.
 */
using Belnozo.Rendering;

namespace Belnozo.Core;

/// One frame of a run. Fields a pass does not fill stay NaN rather than being omitted, so a
/// missing measurement is distinguishable from a genuine zero.
public sealed class ProbeFrame
{
    public double Seconds;
    public ProbePhase Phase;
    public double FrameMs;
    public double CpuWorldMs;
    public double CpuSubmitMs;
    public double SubmitOnlyMs;
    public double FenceWaitMs;
    public double ProbeOverheadMs;
    /// <summary>
    /// Has one slot per GpuTimer pass, and each slot stays NaN until that pass reports a time.
    /// </summary>
    public readonly double[] GpuMs = Enumerable.Repeat(double.NaN, GpuTimer.PassCount).ToArray();
    public int Draws;
    public long Triangles;
    public int Uploads;
    public double UploadMs;
    public double ProcessRamMb;
    public double VramUsedMb = double.NaN;
    public double GcPauseMs;
    public int Gen0Collections;
    public int Gen1Collections;
    public int Gen2Collections;
    public long ProcessAllocatedBytes;
    public long MainThreadAllocatedBytes;
    public long ReadyChunks;
    public long WantedChunks;
    public double NobodyDrawnColumns = double.NaN;
    public double DoublyDrawnColumns = double.NaN;
    public double MeanBrightnessLowerHalf = double.NaN;
    public double NearWhiteFractionLowerHalf = double.NaN;
    public double MeanBrightnessHorizonBand = double.NaN;
    public double NearWhiteFractionHorizonBand = double.NaN;
    public bool WhiteFlash;
    public bool HorizonBandFlash;
    public int NewSkyPixelsInHorizonBand = -1;
    public int NewSkyColorPixelsInHorizonBand = -1;
}
