/*
 * Adapts a driving policy into a per-tick driver. The constructor captures the track's waypoints,
 * obstacles, terrain height field and fuel capacity once; each Drive call turns the craft state
 * into an Observation from them and returns the policy's decision after Sanitized().
 */
using System.Numerics;
using HoverGame.Core.Content;
using HoverGame.Core.Simulation;

namespace HoverGame.Core.AI;

/// <summary>
///   Wraps an <see cref="IDrivingPolicy"/> into an <see cref="IDriver"/>. Builds an
///   <see cref="Observation"/> each tick from a borrowed track line and passes it through.
/// </summary>
public sealed class PolicyDriver : IDriver
{
    private readonly IReadOnlyList<Vector3> _line;
    private readonly IDrivingPolicy _policy;
    private readonly IReadOnlyList<ObstacleData> _obstacles;
    private readonly HeightField _field;
    private readonly float _fuelCapacity;

    public PolicyDriver(TrackData track, IDrivingPolicy policy)
    {
        _line = track.Waypoints;
        _policy = policy;
        _obstacles = track.Obstacles;
        // The height field is built once and reused every tick, so Observation can skip obstacles
        // the craft already sits above.
        _field = new HeightField(track.Terrain);
        // Without survival settings the capacity is 0, and Drive then reports a full tank.
        _fuelCapacity = track.Survival?.FuelCapacity ?? 0f;
    }

    public InputIntent Drive(in CraftState self, in DriverContext ctx, float dt)
    {
        // An empty line leaves no points to sample look-ahead targets from, so the craft gets
        // neutral input.
        if (_line.Count == 0)
        {
            return InputIntent.Neutral;
        }

        // For example, Fuel 30 of capacity 120 gives 0.25. Observation.Build clamps the fraction
        // to [0,1].
        float frac = _fuelCapacity > 0f ? self.Fuel / _fuelCapacity : 1f;
        Observation obs = Observation.Build(_line, in self, in ctx, _obstacles, _field, frac);
        return _policy.Decide(in obs).Sanitized();
    }

    InputIntent IDriver.Drive(in CraftState self, in DriverContext ctx, float dt) => Drive(in self, in ctx, dt);
}
