/*
 * Holds init-only data records for decorative wildlife and a warp gate. The only logic is the
 * gate's presence test, which passes only when both enabled rules pass. With default flags, laps =
 * 3 and a storm, lap 2 or higher gives true and lap 1 gives false. Without a storm, every lap
 * gives false. Turning a flag off drops its rule.
 */
using System.Numerics;
namespace HoverGame.Core.Content;
// Plain-old data records for content concepts. Each is a terse `init` POCO.
/// <summary>Deterministic spectacle actors. Flocks are an over-scene drift of
/// bird stand-ins; herds are a horizon line of grazers.
///
/// Holds the flock/herd counts, members per flock/herd, flock altitude, drift speed,
/// member scale, whether the members are emissive (off by default) and the herd
/// offset.</summary>
public sealed record WildlifeConfig
{
    /// <summary>
    /// No range checks exist in this record, so zero or negative counts, speeds and scales are
    /// stored exactly as given.
    /// </summary>
    public int FlockCount { get; init; } = 2;
    public int HerdCount { get; init; } = 1;
    /// <summary>
    /// With the defaults, 2 flocks of 14 give 28 birds, alongside 1 herd of 8 animals.
    /// </summary>
    public int BirdsPerFlock { get; init; } = 14;
    public int AnimalsPerHerd { get; init; } = 8;
    public float FlockAltitude { get; init; } = 32f;
    public float DriftSpeed { get; init; } = 7f;
    public float MemberScale { get; init; } = 1f;
    public bool Emissive { get; init; } = false;
    /// <summary>
    /// A default of zero leaves the herd unshifted unless content sets an offset.
    /// </summary>
    public float HerdOffset { get; init; } = 0f;
}

/// <summary>Bright passage between worlds (the wormhole). Entering warps the
/// racer from the gate's <see cref="Entry"/> to its <see cref="Exit"/>. By default it
/// only exists on the finishing lap and only during a storm, so it is a finale beat
/// rather than a recurring shortcut.</summary>
public sealed record WormholeData
{
    /// <summary>Centre of the entrance gate, on the circuit.</summary>
    public Vector3 Entry { get; init; }
    /// <summary>Detection radius (metres) for boosting through the gate.</summary>
    public float EntryRadius { get; init; } = 10f;
    /// <summary>Where the racer emerges (far along, on/near the route).</summary>
    public Vector3 Exit { get; init; }
    /// <summary>Heading (degrees, XZ) the racer leaves on.</summary>
    public float ExitHeadingDeg { get; init; }
    /// <summary>When true, spawn the gate only on the final lap (default true).</summary>
    public bool FinalLapOnly { get; init; } = true;
    /// <summary>When true, the gate is only present during a storm (default true).</summary>
    public bool RequiresSuperstorm { get; init; } = true;

    /// <summary>True when the gate should exist this encounter (lap/storm rules).</summary>
    public bool Present(int lap, int laps, bool superstorm)
        => (!FinalLapOnly || lap >= laps - 1) && (!RequiresSuperstorm || superstorm);
}
