using System.Text;
using Godot;
using HoverGame.Core.Content;

namespace HoverGame.Game;

/// <summary>
/// Headless ROAD↔GROUND FIT check (the RoadGroundProfile walker): for every course,
/// measure how far the heightmap sits from the road's played ribbon in both senses —
/// <b>FLOAT</b> (terrain dips away: the hump a craft flies OVER) and
/// <b>BURY</b> (terrain rises through the ribbon and pokes through the road) — plus the
/// cliff-clinging sections where the road tilts steeply across its width.
///
/// Launch it the same way as --beammanifold / --playback:
///   godot --headless --path src/HoverGame.Game --roadfit [--track track-07]
/// With no --track it checks every track the loader sees. Prints a per-track verdict and the
/// worst spots, then quits.
/// </summary>
public static class RoadFitBoot
{
    public static bool Requested() =>
        System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--roadfit") >= 0;

    public static void Run(Node host)
    {
        Session.EnsureLoaded();
        var args = OS.GetCmdlineUserArgs();
        var ti = System.Array.IndexOf(args, "--track");
        var only = ti >= 0 && ti + 1 < args.Length ? args[ti + 1] : null;
        var ids = new List<string>();
        if (only != null) ids.Add(only);
        else ids.AddRange(GameContent.ListTracks());

        var bad = 0;
        var sb = new StringBuilder();
        sb.AppendLine("[roadfit] road↔ground fit walker (RoadGroundProfile / P931) — where the road floats or buries");
        sb.AppendLine($"          gap>{1.5f:0.0}m = floating · bury>{0.5f:0.0}m = buried · " +
                      $"cross-tilt>{0.8f:0.0} = cliff-clinging");
        foreach (var id in ids)
        {
            TrackData track;
            try { track = GameContent.LoadTrack(id); }
            catch (System.Exception e) { sb.AppendLine($"\n  {id}: load failed — {e.Message}"); continue; }

            var report = RoadGroundProfile.Analyze(track, 2f, 8, 2, 1.5f, 0.5f);
            var type = report.Bridge ? "bridge" : "draped";
            var tag = report.Clean ? (report.CliffFree ? "CLEAN" : "clean (cliff-clinging sections)") : "DEFECT";
            if (!report.Clean) bad++;
            sb.AppendLine($"\n── {id}  ({type}, {report.Samples} samples)  {tag}");
            if (report.GapSamples > 0)
                sb.AppendLine($"   FLOAT  max {report.MaxGap:0.0}m at ({report.MaxGapAt.X:0.#},{report.MaxGapAt.Z:0.#})  " +
                              $"· {report.GapSamples} samples ({report.GapPercent:0.0}%)" + (report.Bridge ? "  [bridge — a gap is by design]" : ""));
            if (report.BurySamples > 0)
                sb.AppendLine($"   BURY   max {report.MaxBury:0.0}m at ({report.MaxBuryAt.X:0.#},{report.MaxBuryAt.Z:0.#})  " +
                              $"· {report.BurySamples} samples ({report.BuryPercent:0.0}%)   ← terrain pokes through the road");
            if (report.CliffSections > 0)
                sb.AppendLine($"   CLIFF  max cross-tilt {report.MaxCrossDrop:0.0}m/width at ({report.MaxCrossDropAt.X:0.#},{report.MaxCrossDropAt.Z:0.#})  " +
                              $"· {report.CliffSections} sections ({report.CliffPercent:0.0}%)");
            if (report.GapSamples == 0 && report.BurySamples == 0 && report.CliffSections == 0)
                sb.AppendLine("   (road hugs the terrain end-to-end — no fix needed)");
        }
        sb.AppendLine($"\n[roadfit] {ids.Count} track(s) walked · {bad} with a float/burial defect"
                      + (bad == 0 ? "  — board CLEAN" : "  — fix the heightmap/waypoints at the coords above, then re-run"));
        GD.Print(sb.ToString());
        host.GetTree().Quit(0);
    }
}
