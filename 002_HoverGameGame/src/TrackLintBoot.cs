/*
 * Lints race tracks in headless mode and then quits. Requested reports whether the user args
 * contain the lint flag. Run loads the session content and picks either the one track named after
 * --track or every listed track. It lints each one, gathers the results into a single text report,
 * prints it in one call and quits the tree with exit code 0.
 */
using System.Collections.Generic;
using System.Text;
using Godot;
using HoverGame.Core.Content;
namespace HoverGame.Game;

/// <summary>
/// In-app track linter. Launch with <c>Godot --headless -- --tracklint</c> to lint the
/// compiled tracks through the SAME Core as the desktop <c>track-lint</c> tool (no second
/// implementation), print a report, and quit.
/// </summary>
public static class TrackLintBoot
{
    public static bool Requested() => System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--tracklint") >= 0;

    public static void Run(Node host)
    {
        Session.EnsureLoaded();
        var argv = OS.GetCmdlineUserArgs();
        int i = System.Array.IndexOf(argv, "--track");
        // Only the argument right after --track is taken; if --track is the last argument, only
        // stays null and every track is linted.
        string only = i >= 0 && i + 1 < argv.Length ? argv[i + 1] : null;

        var ids = new List<string>();
        if (only != null) ids.Add(only); else ids.AddRange(GameContent.ListTracks());

        var sb = new StringBuilder();
        sb.AppendLine("[tracklint] track geometry linter (TrackLinter / P195 + WDP1053) — authoring defects");
        sb.AppendLine($"           corner-tight < {1f:0.0}×width · off-line > {2f:0.0}×width · obstacle-on-line < {2.5f:0.0}m (damage track)");
        int dirty = 0, total = 0;
        foreach (var id in ids)
        {
            TrackData td;
            // A track that fails to load counts as one with warnings but adds nothing to total,
            // and the loop moves on to the next id.
            try { td = GameContent.LoadTrack(id); }
            catch (System.Exception e) { sb.AppendLine($"\n── {id}  load failed — {e.Message}"); dirty++; continue; }
            var findings = TrackLinter.Lint(td);
            total += findings.Count;
            if (findings.Count == 0) { sb.AppendLine($"\n── {id}  CLEAN"); continue; }
            dirty++;
            sb.AppendLine($"\n── {id}  {findings.Count} warning(s)");
            foreach (var w in findings)
                sb.AppendLine($"   [{w.Code}] {w.Message}");
        }
        // For example, three tracks where one has 2 findings and one fails to load give "3
        // track(s) · 2 with warnings · 2 total".
        sb.AppendLine($"\n[tracklint] {ids.Count} track(s) linted · {dirty} with warnings · {total} total" + (dirty == 0 ? "  — board CLEAN" : "  — fix the geometry at the coords above, then re-run"));

        GD.Print(sb.ToString());
        // The exit code is 0 whatever the findings are, so the report text is the only outcome.
        host.GetTree().Quit(0);
    }
}
