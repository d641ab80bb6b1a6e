namespace HoverGame.Core.Racing;

// a race entrant's progression state: lap, gate, timing, finish. It holds no world
// reference; Tick/CrossGate/Reset/Capture/Restore are its whole mutation surface.
public sealed class RaceState
{
    internal readonly record struct Snapshot(int Lap, int CurrentGate, double ElapsedSeconds, bool Finished, int FinishPlace);

    private readonly int _totalLaps;
    private RouteGraph _graph;

    public int Lap { get; private set; }
    public double ElapsedSeconds { get; private set; }
    public bool Finished { get; private set; }
    public int FinishPlace { get; private set; }
    public int CheckpointsPassed => Lap * _graph.StagesPerLap + _graph.StageAfter(CurrentGate);
    public int StagesThisLap => _graph.StageAfter(CurrentGate);
    public int StagesPerLap => _graph.StagesPerLap;
    public int CurrentGate { get; private set; } = -1;

    public RaceState(int totalLaps, int checkpointCount)
    {
        _totalLaps = Math.Max(1, totalLaps);
        _graph = RouteGraph.Linear(checkpointCount);
    }

    // Swap the route topology without resetting progress.
    internal void UseGraph(RouteGraph graph) => _graph = graph;

    // once finished, the clock holds.
    public void Tick(float dt) { if (!Finished) ElapsedSeconds += dt; }

    // a gate advances only along a graph edge from the held gate (so cutting past or
    // re-crossing a gate is inert), and a wrap node advances the lap. Returns true only
    // on the crossing that finishes the race.
    public bool CrossGate(int node)
    {
        if (Finished) return false;
        bool success = false;
        foreach (int s in _graph.Successors(CurrentGate))
            if (s == node) { success = true; break; }
        if (!success) return false;

        CurrentGate = node;
        if (_graph.IsLapWrapNode(node))
        {
            CurrentGate = -1;
            Lap++;
            if (Lap >= _totalLaps) { Finished = true; return true; }
        }
        return false;
    }

    public void SetFinishPlace(int place) { if (FinishPlace == 0) FinishPlace = place; }

    public void Reset()
    {
        Lap = 0;
        CurrentGate = -1;
        ElapsedSeconds = 0.0;
        Finished = false;
        FinishPlace = 0;
    }

    internal Snapshot Capture() => new(Lap, CurrentGate, ElapsedSeconds, Finished, FinishPlace);

    internal void Restore(Snapshot s)
    {
        Lap = s.Lap;
        CurrentGate = s.CurrentGate;
        ElapsedSeconds = s.ElapsedSeconds;
        Finished = s.Finished;
        FinishPlace = s.FinishPlace;
    }
}
