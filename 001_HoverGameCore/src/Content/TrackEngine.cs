/*
 * Stores a track hazard's declared settings and works out, from a fixed tick count and step
 * length, where the hazard sits in its repeating cycle, whether it is on, and whether it is in its
 * warning window. CyclePos feeds both ActiveAt and TelegraphingAt. A Period of zero or less marks
 * a static hazard that never activates or telegraphs. The on-window is the last ActiveTime seconds
 * of each cycle, and TelegraphLead seconds of warning come just before it.
 */
using System;
using System.Numerics;

namespace HoverGame.Core.Content;

/// <summary>
/// A hazard as the track data declares it. Every per-type field lives here so one pool entry
/// describes the whole hazard.
/// </summary>
public sealed record TrackHazard
{
    public TrackHazardType Type { get; init; }
    public Vector3 At { get; init; }
    public float Radius { get; init; } = 7f;
    public float TelegraphLead { get; init; } = 1.2f;
    /// <summary>Cycle length; 0 = static.</summary>
    public float Period { get; init; }
    public float PhaseOffset { get; init; }
    /// <summary>Seconds ON per cycle.</summary>
    public float ActiveTime { get; init; } = 0.7f;
    public float Damage { get; init; }
    /// <summary>Impulse scale.</summary>
    public float Impulse { get; init; }
    /// <summary>Turbine/wind absolute heading, degrees.</summary>
    public float HeadingDeg { get; init; }
    /// <summary>How the desired heading is derived.</summary>
    public HeadingDir HeadingMode { get; init; }
    public float Drag { get; init; }
    /// <summary>Elevator activation radius.</summary>
    public float TriggerRadius { get; init; } = 14f;
    /// <summary>Boulder respawn point.</summary>
    public Vector3 Spawn { get; init; }
    /// <summary>Rain count.</summary>
    public int Count { get; init; } = 3;
    /// <summary>Rain spread.</summary>
    public float Spread { get; init; } = 9f;
    /// <summary>Generated boulder sphere radius.</summary>
    public float BoulderRadius { get; init; } = 2f;
    /// <summary>Boulder lifetime.</summary>
    public float ArcSeconds { get; init; }
    /// <summary>Geyser footprint center.</summary>
    public Vector3 LavaFoot { get; init; }

    /// <summary>Cycle position ∈[0, Period).</summary>
    public float CyclePos(long worldTick, float dt)
    {
        if (Period <= 0f) return 0f;  // static
        // Ticks times step length gives elapsed seconds. PhaseOffset shifts that time, so hazards
        // with the same Period can fire at different moments.
        var t = worldTick * dt + PhaseOffset;
        // Floor-based wrapping keeps the result in [0, Period) even when t is negative, which C#'s
        // % would not. For example, Period 4 and t = -1 give -1 - (-1 × 4) = 3.
        return t - MathF.Floor(t / Period) * Period;
    }

    /// <summary>True while the hazard is ON.</summary>
    public bool ActiveAt(long worldTick, float dt) =>
        Period > 0f && CyclePos(worldTick, dt) >= Period - ActiveTime;

    /// <summary>True during the telegraph window before activation.</summary>
    public bool TelegraphingAt(long worldTick, float dt)
    {
        if (Period <= 0f) return false;
        var cp = CyclePos(worldTick, dt);
        // The strict upper bound keeps this window apart from the active one. With defaults and
        // Period 4, telegraphing covers [2.1, 3.3) and active covers [3.3, 4).
        return cp >= Period - ActiveTime - TelegraphLead && cp < Period - ActiveTime;
    }
}
