using System.Globalization;

namespace HoverGame.Game.Net;

/// <summary>
/// Windowed server-load measurer for the free-for-all host: wall-clock per host step, snapshot
/// fan-out rate + bytes, live peer count. Fed once per physics tick; crossing a window boundary
/// publishes one summary. The HUD line and the CSV line both come from this one meter, so the HUD
/// never disagrees with the dataset. No timing or fan-out happens in here; the host hands over the
/// per-tick samples.
/// </summary>
public sealed class HostLoadMeter
{
    private double _stepMsSum, _stepMsPeak;
    private int _ticks, _snapshots;
    private long _bytes;

    /// <summary>Windowed stats — valid once <see cref="HasSample"/>.</summary>
    public double StepMsAvg { get; private set; }
    public double StepMsPeak { get; private set; }
    public int SnapshotsPerSec { get; private set; }
    public long BytesPerSec { get; private set; }
    public int Peers { get; private set; }
    /// <summary>Snapshot cadence — the adaptive-halving signal: the host steps it when the
    /// window says the fan-out, not the games, is the bottleneck.</summary>
    public int SnapshotInterval { get; private set; } = 1;
    public bool HasSample { get; private set; }

    /// <summary>Record one physics tick; returns true when a window boundary just rolled up.</summary>
    public bool Tick(double stepMs, int snapshotsSent, int snapshotBytes, int peers, int interval,
        int ticksPerWindow = 60)
    {
        _stepMsSum += stepMs;
        if (stepMs > _stepMsPeak) _stepMsPeak = stepMs;
        _snapshots += snapshotsSent;
        _bytes += snapshotBytes;
        _ticks++;
        Peers = peers;
        SnapshotInterval = interval;
        if (_ticks < ticksPerWindow) return false;

        StepMsAvg = _stepMsSum / _ticks;
        StepMsPeak = _stepMsPeak;
        SnapshotsPerSec = _snapshots;
        BytesPerSec = _bytes;
        HasSample = true;
        _stepMsSum = _stepMsPeak = 0;
        _ticks = _snapshots = 0;
        _bytes = 0;
        return true;
    }

    /// <summary>Two-line HUD: the step budget (60 Hz ⇒ 16.7 ms) and the fan-out reality.</summary>
    public string Hud() =>
        $"HOST  step {StepMsAvg.ToString("0.00", CultureInfo.InvariantCulture)}ms avg · " +
        $"{StepMsPeak.ToString("0.00", CultureInfo.InvariantCulture)}ms peak\n" +
        $"send  {SnapshotsPerSec}/s · {(BytesPerSec / 1024.0).ToString("0.0", CultureInfo.InvariantCulture)} KB/s · " +
        $"every {SnapshotInterval} tick(s)\n" +
        $"peers {Peers}";

    /// <summary>One CSV row — the sweep's raw data, same ticking as the HUD.</summary>
    public string CsvLine(ulong tick) =>
        string.Create(CultureInfo.InvariantCulture,
            $"{tick},{Peers},{SnapshotInterval},{StepMsAvg:0.000},{StepMsPeak:0.000},{SnapshotsPerSec},{BytesPerSec}");

    public static string CsvHeader() => "tick,peers,interval,step_ms_avg,step_ms_peak,snaps_per_s,bytes_per_s";
}
