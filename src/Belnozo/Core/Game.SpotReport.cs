using Belnozo.World;

namespace Belnozo.Core;

public sealed partial class Game
{
    /// <summary>
    /// The spot report's CONFIRM: the note, with the ground around the spot captured, goes on the
    /// reports log, and the form closes saying which report it was.
    /// </summary>
    private void FileSpotReport(string kind, string verdict, string note)
    {
        string stamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        TerrainReport report = TerrainReport.Capture(_world, _report.At, _report.Facing, kind, note, stamp, verdict);
        string path = TerrainReport.Append(Paths.Reports, report);
        int filed = TerrainReport.Count(Paths.Reports);
        Console.WriteLine($"Report {filed} filed: {verdict} {kind} at {report.X}, {report.Y}, {report.Z}, into {path}");
        _report.Close();
        Told($"REPORT {filed} FILED");
    }
}
