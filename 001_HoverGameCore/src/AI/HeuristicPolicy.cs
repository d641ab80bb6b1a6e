using System.Numerics;
using HoverGame.Core.Simulation;

namespace HoverGame.Core.AI;

/// <summary>
/// A hand-written reference policy: steer toward the racing-line look-ahead target, sidestep bumps ahead,
/// set the throttle by how well the craft points at the target, brake into sharp corners, boost on
/// straights, steer toward a rival ahead as hard as the profile's aggression says, and go easy on low fuel.
/// Its knobs come from a <see cref="DriverProfile"/>: steer gain, throttle scale, the alignment cutoff below
/// which it brakes, <see cref="DriverProfile.Aggression"/>, and whether it uses boost at all.
/// </summary>
public sealed class HeuristicPolicy : IDrivingPolicy
{
    private readonly DriverProfile _profile;

    public HeuristicPolicy(DriverProfile? profile = null) => _profile = profile ?? DriverProfile.Pro;

    public InputIntent Decide(in Observation obs)
    {
        // steer toward the racing-line target, unless a bump ahead calls for a small lateral dodge
        var lookAhead = obs.LookAhead(0);
        if (lookAhead.LengthSquared() < 1e-4f) return InputIntent.Neutral;   // no target, nothing to aim at

        float bumpAvoid = 0f;                                  // 0 clear, 1 bump at point-blank range
        if (obs.HasObstacleAhead)
        {
            var ob = obs.ObstacleAhead;
            float engage = Math.Clamp((ObstacleEngageRange - ob.X) / ObstacleEngageRange, 0f, 1f);
            float avoidSign = ob.Y >= 0f ? -1f : 1f;           // dodge laterally the opposite way
            lookAhead.Y += avoidSign * ObstacleAvoidShove * engage;
            bumpAvoid = engage;
        }

        var dir = Vector2.Normalize(lookAhead);
        float alignment = dir.X;                               // 1 = point dead ahead, <= 0 = behind / broadside
        float steer = -Math.Clamp(dir.Y * _profile.SteerGain, -1f, 1f);

        var beyond = obs.LookAhead(2);
        float beyondAlignment = beyond.LengthSquared() > 1e-4f ? Vector2.Normalize(beyond).X : 1f;
        float throttle = Math.Clamp(alignment, 0.15f, 1f) * _profile.ThrottleScale;
        throttle *= 1f - 0.4f * bumpAvoid;                     // ease off as a bump nears

        bool moving = obs.Speed > 10f;
        bool brake = moving && (alignment < _profile.BrakeAlignment || beyondAlignment < 0.55f);
        bool boost = _profile.UseBoost && moving && alignment > 0.96f && beyondAlignment > 0.9f;

        // rival ahead: steer toward its side, as hard as the profile's aggression says
        if (obs.HasRivalAhead && _profile.Aggression > 0f)
        {
            float aim = (obs.RivalAhead.Y >= 0f ? -1f : 1f) * _profile.Aggression * 0.4f;
            steer = Math.Clamp(steer + aim, -1f, 1f);
        }

        // low fuel: no boost and a gentler throttle
        if (obs.FuelFraction < 0.35f)
        {
            boost = false;
            throttle *= 0.7f;
        }

        return new InputIntent(throttle, steer, boost, brake);
    }

    InputIntent IDrivingPolicy.Decide(in Observation observation) => Decide(in observation);

    /// <summary>Lateral shift added to the look-ahead target to dodge a bump at point-blank range.</summary>
    private const float ObstacleAvoidShove = 9f;
    /// <summary>Metres within which a bump swings the line.</summary>
    private const float ObstacleEngageRange = 36f;
}
