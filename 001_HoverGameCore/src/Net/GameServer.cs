using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using HoverGame.Core.AI;
using HoverGame.Core.Content;
using HoverGame.Core.Ports;
using HoverGame.Core.Progression;
using HoverGame.Core.Racing;
using HoverGame.Core.Simulation;

namespace HoverGame.Core.Net;

/// <summary>
/// The authoritative side of a multiplayer session — the server half of the Core coupling
/// contract. It owns a <see cref="Race"/> with at least one remote-human entrant, drains each
/// human's client transport into that entrant's <see cref="HumanDriver"/> as the race advances,
/// and broadcasts a <see cref="WorldSnapshot"/> to every connection.
///
/// Core stays window-, GPU-, and network-agnostic: it takes any <see cref="INetTransport"/>
/// per connection and never names a concrete one. Connections and entrants are paired up front
/// via <see cref="AddClient"/>; mid-race arrivals are a front-end lobby concern.
/// </summary>
public sealed class GameServer
{
    private readonly Race _race;
    private readonly List<Connection> _connections = new();
    // Recent authoritative poses, one slot per tick modulo the window — the lag-compensation
    // buffer. ~1 s at 30 Hz: comfortably more than the fire-compensation rewind.
    private readonly (uint Tick, (int Id, Vector3 Pos)[] Positions)[] _history = new (uint, (int, Vector3)[])[32];
    private int _historyCount;

    private readonly RacePhaseTimings _timings;
    private readonly CraftLoadout _loadoutBounds; // optional legality clamp for client loadouts
    private readonly float[] _kindStrengthBounds; // content levers alongside the clamp — see Clamp
    private readonly float[] _perkMagnitudeBounds; // see LoadoutRules.Clamp
    private readonly bool _requireReadyStart;

    /// <summary>See <see cref="SnapshotInterval"/>: snapshot only every Nth tick when clients
    /// extrapolate between snapshots. Phase changes always send.</summary>
    private int _snapshotInterval;

    private readonly int _wardId;          // -1 when there is no escort ward
    private bool _wardWrecked;        // latches for the race once the ward goes down

    // Seconds left of the post-finish beat; negative while it hasn't started.
    private float _postFinish = -1f;

    private bool IsExpedition => _wardId >= 0;

    /// <summary>
    /// The escort arc state. Core owns it outright; the client only reads it off incoming
    /// snapshots. Without an escort ward it stays <see cref="EscortStatus.Ongoing"/>. It is
    /// reset to Ongoing whenever a new race starts.
    /// </summary>
    public EscortStatus Escort { get; private set; } = EscortStatus.Ongoing;

    public GameServer(Race race) : this(race, null, null, null) { }

    public GameServer(Race race, RacePhaseTimings? timings, CraftLoadout? loadoutBounds = null,
        float[]? kindStrengthBounds = null, int wardId = -1, float[]? perkMagnitudeBounds = null,
        int snapshotInterval = 1, bool requireReadyStart = false)
    {
        _race = race;
        _timings = timings;
        _requireReadyStart = requireReadyStart;
        _loadoutBounds = loadoutBounds;
        _kindStrengthBounds = kindStrengthBounds;
        _perkMagnitudeBounds = perkMagnitudeBounds;
        _wardId = wardId;
        _snapshotInterval = Math.Max(1, snapshotInterval);
        // The only-human path (solo-vs-AI) has no phase machine: timings == null starts racing.
        Phase = timings is null ? RacePhase.Racing : RacePhase.Lobby;
        PhaseSeconds = timings?.Lobby ?? 0f;
    }

    /// <summary>The server's tick counter — the clock the client predicts against.</summary>
    public uint ServerTick { get; private set; }

    /// <summary>
    /// Diagnostics: snapshots actually transmitted by the last <see cref="Step"/>
    /// — zero on ticks the interval skips — and their total encoded bytes.
    /// </summary>
    public int SnapshotsSentLastStep { get; private set; }
    /// <summary>See <see cref="SnapshotsSentLastStep"/>.</summary>
    public int SnapshotBytesLastStep { get; private set; }

    /// <summary>
    /// Every how-many ticks a snapshot goes out (default 1 = every tick). With an interval
    /// above 1 each client blends poses between snapshots and extrapolates on starvation.
    /// <see cref="Phase"/> transitions always snapshot immediately; the client state machines
    /// read snapshots and must not hear about a flip late.
    /// </summary>
    public int SnapshotInterval { get => _snapshotInterval; set => _snapshotInterval = Math.Max(1, value); }

    /// <summary>Where the session is in its lifecycle — Lobby/Countdown/Racing/Results.</summary>
    public RacePhase Phase { get; private set; }

    /// <summary>
    /// Seconds left in the current <see cref="Phase"/>; it counts down. With no phase timings
    /// (<c>PhaseSeconds</c> stays 0) there is no lobby machinery at all.
    /// </summary>
    public float PhaseSeconds { get; private set; }

    /// <summary>The server-side race — read-only, for front-ends to discover the human's seat.</summary>
    public Race Race => _race;

    /// <summary>
    /// Pair a connection with a race entrant. The entrant must be driven by a
    /// <see cref="HumanDriver"/> — otherwise the server could never apply its intents.
    /// </summary>
    public void AddClient(INetTransport transport, int entrantId)
    {
        var entrant = _race.Entrants.First(e => e.Id == entrantId);
        if (entrant.Driver is not HumanDriver driver)
            throw new ArgumentException($"Entrant {entrantId} is not driven by a HumanDriver.", nameof(entrantId));

        _connections.Add(new Connection(transport, entrantId, driver));
    }

    /// <summary>
    /// Drop a connection — the player left. Neutral-fills its entrant's driver first (the
    /// disconnect policy: the seat keeps racing on inertia, immediately rather than after a
    /// stale-input timeout) and forgets the connection so <see cref="AdvancePhase"/> stops
    /// waiting on it. Returns false if the transport was never added.
    /// </summary>
    public bool RemoveClient(INetTransport transport)
    {
        int index = _connections.FindIndex(c => ReferenceEquals(c.Transport, transport));
        if (index < 0) return false;
        _connections[index].Driver.SetIntent(InputIntent.Neutral);
        _connections.RemoveAt(index);
        return true;
    }

    /// <summary>
    /// One authoritative tick: drain inbound input into drivers, advance the race,
    /// then broadcast the new world state to every connection.
    /// </summary>
    public void Step(float dt)
    {
        foreach (var connection in _connections)
        {
            while (connection.Transport.TryReceive(out var datagram))
            {
                if (NetProtocol.TryReadInput(datagram, out var command))
                {
                    // Datagrams can arrive out of order; only the highest tick's intent wins.
                    if (command.ClientTick < connection.LastInputTick) continue;
                    connection.LastInputTick = command.ClientTick;
                    connection.LastIntent = command.Intent.Sanitized();
                    connection.LastSeenServerTick = command.LastServerTick;
                }
                else if (NetProtocol.TryReadEquip(datagram, out var loadout))
                {
                    _race.SetLoadout(connection.EntrantId,
                        _loadoutBounds is { } bounds
                            ? LoadoutRules.Clamp(loadout, bounds, _kindStrengthBounds, _perkMagnitudeBounds)
                            : loadout);
                }
                else if (NetProtocol.TryReadJoin(datagram, out var name, out var craftId))
                {
                    if (!string.IsNullOrWhiteSpace(name)) connection.Name = name.Trim();
                    if (!string.IsNullOrWhiteSpace(craftId)) connection.CraftId = craftId.Trim();
                }
                else if (NetProtocol.TryReadReady(datagram, out var ready))
                {
                    connection.Ready = ready;
                }
            }
            // Re-apply every tick so the latest intent holds even when no datagram arrived.
            connection.Driver.SetIntent(connection.LastIntent);
        }

        // Phase transitions happen before the tick executes: the tick that fires the start and
        // the tick that ends the race still run and emit normally (continuous-output rule).
        // Solo-vs-AI (no timings) has no phase machine and always races.
        var phaseBefore = Phase;
        if (_timings is not null) AdvancePhase(dt);
        if (Phase == RacePhase.Racing)
            // Lag compensation only applies when a human is connected.
            _race.Step(dt, _connections.Count == 0 ? null : new Race.RivalPoseLookup(LagCompensatedPose));

        ServerTick++;

        // Capture the just-stepped poses — the ring holds what clients will be reconciled
        // against when they acknowledge this tick.
        var entrantSnapshots = BuildEntrantSnapshots();
        CaptureHistory(entrantSnapshots);

        // Continuous-output rule: events are transient, so a shot recorded during a
        // non-transmitting tick is queued rather than dropped — every connection picks it up
        // on the next transmission.
        _pendingShots.AddRange(_race.ShotsThisTick);
        _pendingPerks.AddRange(_race.PerksThisTick);

        SnapshotsSentLastStep = 0;
        SnapshotBytesLastStep = 0;
        if (ServerTick % (uint)_snapshotInterval == 0 || Phase != phaseBefore)
        {
            var hazards = _race.Hazards.ToArray();
            var projectiles = _race.Projectiles.ToArray();
            var rockfalls = _race.Rockfalls.ToArray();
            var shots = _pendingShots.ToArray();
            _pendingShots.Clear();
            var perks = _pendingPerks.ToArray();
            _pendingPerks.Clear();
            var destroyed = _race.DestroyedObstacles.ToArray();
            foreach (var connection in _connections)
            {
                var snapshot = new WorldSnapshot(
                    ServerTick, connection.LastInputTick, entrantSnapshots, Phase, PhaseSeconds, hazards, projectiles, Escort, rockfalls, shots, perks, destroyed);
                var payload = NetProtocol.WriteSnapshot(in snapshot);
                connection.Transport.Send(payload);
                SnapshotsSentLastStep++;
                SnapshotBytesLastStep += payload.Length;
            }
        }
    }

    // Latest events since the last transmission; each transmission drains them back to zero.
    private readonly List<WeaponShot> _pendingShots = new();
    private readonly List<PerkFired> _pendingPerks = new();

    /// <summary>
    /// Lag compensation (fire/hit lag comp): fresh input tells the server which snapshot the
    /// firer had seen, and the hit is evaluated against that older pose — a client aims at a
    /// pose from the past, so checking the live world rejects real hits.
    /// </summary>
    private const int FireCompensationTicks = 4; // ≈133 ms @ 30 Hz

    private bool LagCompensatedPose(int firerId, int targetId, out Vector3 pos)
    {
        pos = default;
        var firer = _connections.FirstOrDefault(c => c.EntrantId == firerId);
        if (firer is null || _historyCount == 0) return false;
        long desired = (long)firer.LastSeenServerTick - FireCompensationTicks;
        return TryHistoricalPose(desired, targetId, out pos);
    }

    private void CaptureHistory(EntrantSnapshot[] entrants)
    {
        var poses = new (int Id, Vector3 Pos)[entrants.Length];
        for (int i = 0; i < entrants.Length; i++) poses[i] = (entrants[i].Id, entrants[i].State.Position);
        _history[ServerTick % (uint)_history.Length] = (ServerTick, poses);
        if (_historyCount < _history.Length) _historyCount++;
    }

    /// <summary>
    /// The authoritative pose of an entrant at a past server tick. The tick clamps to the
    /// retained window: a desired tick past the window's edge means "keep the oldest pose",
    /// never "project forward".
    /// </summary>
    private bool TryHistoricalPose(long desiredTick, int targetId, out Vector3 pos)
    {
        pos = default;
        if (_historyCount == 0) return false;
        long newest = ServerTick;
        long oldest = newest - _historyCount + 1;
        long tick = Math.Clamp(desiredTick, oldest, newest);
        var slot = _history[(ulong)tick % (ulong)_history.Length];
        if ((long)slot.Tick != tick || slot.Positions is null) return false; // slot doesn't hold that tick
        foreach (var (id, entrantPos) in slot.Positions)
        {
            if (id == targetId) { pos = entrantPos; return true; }
        }
        return false;
    }

    private void AdvancePhase(float dt)
    {
        var timings = _timings!;
        int humans = _connections.Count;
        switch (Phase)
        {
            case RacePhase.Lobby:
            {
                if (humans == 0) { PhaseSeconds = timings.Lobby; break; } // wait for someone to join
                PhaseSeconds -= dt;
                if (AllConnectedReady() || (!_requireReadyStart && PhaseSeconds <= 0f))
                    Enter(RacePhase.Countdown, timings.Countdown);
                break;
            }
            case RacePhase.Countdown:
            {
                if (humans == 0) { Enter(RacePhase.Lobby, timings.Lobby); break; } // nobody left
                if ((PhaseSeconds -= dt) <= 0f) { Phase = RacePhase.Racing; PhaseSeconds = 0f; _postFinish = -1f; _wardWrecked = false; Escort = EscortStatus.Ongoing; }
                break;
            }
            case RacePhase.Racing:
            {
                if (IsExpedition)
                {
                    // Expeditions end on the escort's outcome rather than on everyone finishing.
                    UpdateEscort();
                    if (Escort != EscortStatus.Ongoing)
                        Enter(RacePhase.Results, timings.Results);
                }
                else if (_race.AllFinished)
                {
                    Enter(RacePhase.Results, timings.Results);
                }
                else if (AnyFinished())
                {
                    // Some have crossed but not everyone. Don't freeze rivals the instant one
                    // finish registers — give the rest a beat: the post-finish grace once every
                    // human is done, the abandon grace otherwise. A running beat never grows.
                    float grace = AllHumansFinished() ? timings.PostFinishGrace : timings.AbandonGrace;
                    _postFinish = _postFinish < 0f ? grace : MathF.Min(_postFinish, grace);
                    if ((_postFinish -= dt) <= 0f) Enter(RacePhase.Results, timings.Results);
                }
                break;
            }
            case RacePhase.Results:
            {
                // Timed hold on the results beat, then the next round's countdown (or the lobby
                // if nobody's left).
                if ((PhaseSeconds -= dt) <= 0f)
                {
                    _race.ResetToGrid();
                    foreach (var c in _connections) c.Ready = false; // everyone re-readies for the next round
                    Enter(humans > 0 ? RacePhase.Countdown : RacePhase.Lobby,
                          humans > 0 ? timings.Countdown : timings.Lobby);
                }
                break;
            }
        }
    }

    private void Enter(RacePhase phase, float seconds)
    {
        Phase = phase;
        PhaseSeconds = seconds;
    }

    private bool AnyFinished()
    {
        foreach (var entrant in _race.Entrants)
            if (entrant.Progress.Finished) return true;
        return false;
    }

    private bool AllHumansFinished()
    {
        if (_connections.Count == 0) return false;
        foreach (var conn in _connections)
            if (!EntrantFinished(conn.EntrantId)) return false;
        return true;
    }

    private bool EntrantFinished(int entrantId)
    {
        foreach (var entrant in _race.Entrants)
            if (entrant.Id == entrantId) return entrant.Progress.Finished;
        return false;
    }

    private void UpdateEscort()
    {
        RaceEntrant? ward = null;
        bool hasRivals = false;
        bool rivalsAllDone = true; // vacuous-true when there are no rivals; gated by hasRivals anyway

        // One pass, not a method chain: hasRivals/rivalsAllDone both want every non-ward
        // entrant (humans and NPCs alike), and nothing else here cares about identity.
        foreach (var entrant in _race.Entrants)
        {
            if (entrant.Id == _wardId)
                ward = entrant;
            else
            {
                hasRivals = true;
                if (!entrant.Progress.Finished) rivalsAllDone = false;
            }
        }

        if (ward is not { } w) return; // no entrant carries the ward id

        // Once wrecked, the ward stays wrecked for the rest of the race.
        if (EscortRules.WardWreckedNow(w)) _wardWrecked = true;

        Escort = EscortRules.Evaluate(hasRivals && rivalsAllDone, w.Progress.Finished, _wardWrecked);
    }

    private bool AllConnectedReady()
    {
        if (_connections.Count == 0) return false;
        foreach (var conn in _connections)
            if (!conn.Ready) return false;
        return true;
    }

    /// <summary>
    /// The lobby manifest: one row per entrant, AI or human.
    /// </summary>
    public RosterMessage BuildRoster()
    {
        var entries = new RosterEntry[_race.Entrants.Count];
        for (int i = 0; i < _race.Entrants.Count; i++)
        {
            var e = _race.Entrants[i];
            bool isAi = e.Driver is not HumanDriver;
            var conn = _connections.FirstOrDefault(c => c.EntrantId == e.Id);
            bool hasPilot = conn is not null;
            string name = isAi ? e.Name : hasPilot ? conn!.Name : e.Name;
            bool ready = isAi || (hasPilot && conn!.Ready);
            string craftId = hasPilot ? conn!.CraftId : "";
            entries[i] = new RosterEntry(e.Id, name, isAi, hasPilot, ready,
                Content.VisualKit.From(e.Loadout), e.Tuning.Mass, e.Tuning.CollisionRadius, craftId);
        }
        return new RosterMessage(entries);
    }

    private EntrantSnapshot[] BuildEntrantSnapshots()
    {
        var entrants = _race.Entrants;
        var snapshots = new EntrantSnapshot[entrants.Count];
        for (int i = 0; i < entrants.Count; i++)
        {
            var entrant = entrants[i];
            snapshots[i] = new EntrantSnapshot(entrant.Id, entrant.State, ProgressSnapshot.From(entrant.Progress));
        }
        return snapshots;
    }

    private sealed class Connection
    {
        public Connection(INetTransport transport, int entrantId, HumanDriver driver)
        {
            Transport = transport;
            EntrantId = entrantId;
            Driver = driver;
        }

        public INetTransport Transport { get; }
        public int EntrantId { get; }
        public HumanDriver Driver { get; }
        public InputIntent LastIntent { get; set; } = InputIntent.Neutral;
        public uint LastInputTick { get; set; }
        public string Name { get; set; } = "Player";
        public string CraftId { get; set; } = ""; // empty until the human picks a ship
        public bool Ready { get; set; }
        public uint LastSeenServerTick { get; set; }
    }
}
