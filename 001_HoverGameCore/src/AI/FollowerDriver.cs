using System.Numerics;
using HoverGame.Core.Content;
using HoverGame.Core.Simulation;

namespace HoverGame.Core.AI;

/// <summary>
/// A line AI that rides the racing line like <see cref="WaypointDriver"/> (the body is composed, not copied),
/// pacing itself against a named leader: once past the leader it stops to let it by, close behind it holds
/// station, approaching it tapers the throttle, and when the leader is <see cref="DroppedDistance"/> or more
/// ahead it boosts to catch up. When the leader isn't in <see cref="DriverContext.Rivals"/> it simply rides the line.
/// </summary>
public sealed class FollowerDriver : IDriver
{
    private readonly WaypointDriver _line;
    private readonly int _leaderId;

    public FollowerDriver(TrackData track, int leaderId, DriverProfile? profile = null, float craftRadius = 1.8f)
    {
        _line = new WaypointDriver(track, profile, craftRadius: craftRadius);
        _leaderId = leaderId;
    }

    /// <summary>Inside this gap to the leader the follower holds station: no throttle, braking down to a crawl.</summary>
    public const float HoldDistance = 10f;
    /// <summary>Up to this gap the line's throttle tapers linearly, reaching none at <see cref="HoldDistance"/>.</summary>
    public const float SlowDistance = 30f;
    /// <summary>The leader this far ahead sets the follower boosting at full throttle to catch up.</summary>
    public const float DroppedDistance = 80f;
    /// <summary>Progress lead over the leader beyond which the follower counts as having passed it.</summary>
    private const float PassMargin = 0.02f;
    /// <summary>Flat speed above which a stopping follower brakes.</summary>
    private const float SettleSpeed = 4f;

    public InputIntent Drive(in CraftState self, in DriverContext ctx, float dt)
    {
        var line = _line.Drive(in self, in ctx, dt);
        RivalView leader = default;
        bool found = false;
        foreach (var r in ctx.Rivals)
            if (r.Id == _leaderId) { leader = r; found = true; break; }
        if (!found) return line;
        // A reversing line is left as it is.
        if (line.Throttle < 0f) return line;

        var d = leader.Position - self.Position;
        d.Y = 0f;
        float gap = d.Length();
        float speed = new Vector3(self.Velocity.X, 0f, self.Velocity.Z).Length();

        // Passed the leader: stop and let it by.
        if (ctx.SelfProgress > leader.Progress + PassMargin)
            return line with { Throttle = 0f, Boost = false, Brake = speed > SettleSpeed };

        // Close behind: hold station.
        if (gap <= HoldDistance)
            return line with { Throttle = 0f, Boost = false, Brake = speed > SettleSpeed };

        // Approaching: ease the line's throttle down over the slow window — a taper, not a cut.
        if (gap <= SlowDistance)
        {
            float f = (gap - HoldDistance) / (SlowDistance - HoldDistance);
            return line with { Throttle = line.Throttle * f, Boost = false };
        }

        // The leader has pulled well clear: boost to catch up, unless the line is braking.
        if (gap >= DroppedDistance && !line.Brake)
            return line with { Throttle = 1f, Boost = true };

        return line;
    }

    InputIntent IDriver.Drive(in CraftState self, in DriverContext ctx, float dt) => Drive(in self, in ctx, dt);
}
