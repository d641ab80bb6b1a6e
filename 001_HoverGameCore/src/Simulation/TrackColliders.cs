using System.Numerics;
using HoverGame.Core.Content;
using HoverGame.Core.Ports;

namespace HoverGame.Core.Simulation;

/// <summary>
/// Builds the per-track collider layers and stacks them on whatever <see cref="IPhysicsWorld"/> the host
/// hands the simulation: the water plane and, when <c>RoadIsCollider</c> is set, the road surface, each as
/// a layer over the base world. No dependency on the render layer, so the collider contract is unit-tested
/// on the Core side, the way <see cref="RoadRibbon"/> is.
/// </summary>
/// <remarks>
/// Tracks with a <c>Water</c> block float on a lake, which is a <i>level</i>, not a surface — there's no
/// thickness to it, so it isn't meaningfully describable as an AABB. <see cref="WaterWorld"/> tests the
/// plane beside the base world instead.
/// </remarks>
public static class TrackColliders
{
    /// <summary>
    /// Compose every per-track emitter, innermost-first: the water plane <b>under</b> the road surface.
    /// </summary>
    public static IPhysicsWorld For(TrackData track, IPhysicsWorld baseWorld)
    {
        var world = baseWorld;
        if (track.Water is { } water) world = new WaterWorld(world, water.Level);
        if (track.RoadIsCollider)
        {
            // All the road's travel surfaces at once, so there's no second source of truth about where
            // the road actually is.
            world = new LayeredWorld(world, RoadRibbon.Surface(track.Waypoints, track.Width, track.Loop));
        }
        return world;
    }
}

/// <summary>
/// <see cref="IPhysicsWorld"/> that adds a water plane—a horizontal level—on top of whatever base world is
/// given, without adding a collider of its own. <see cref="Raycast"/> answers downward rays only: it asks
/// the base world, tests the plane, and reports the nearer hit; a ray that is not moving down reports no
/// hit.
/// </summary>
public sealed class WaterWorld : IPhysicsWorld
{
    private readonly IPhysicsWorld _base;

    /// <summary>World height of the water surface (<c>WaterData.Level</c>); settable.</summary>
    public float Level { get; set; }

    /// <summary>The adapted base world.</summary>
    public IPhysicsWorld Base => _base;

    public WaterWorld(IPhysicsWorld baseWorld, float level)
    {
        _base = baseWorld;
        Level = level;
    }

    /// <summary>
    /// The nearest <see cref="WaterWorld"/> anywhere in the wrapper chain under
    /// <paramref name="world"/> — walks through every <see cref="LayeredWorld"/>'s
    /// <see cref="LayeredWorld.Base"/>, the shape this pair of adapters stacks in.
    /// Null when no water layer is there.
    /// </summary>
    public static WaterWorld? FindIn(IPhysicsWorld world)
    {
        while (true)
        {
            if (world is WaterWorld water) return water;
            if (world is LayeredWorld layered) { world = layered.Base; continue; }
            return null;
        }
    }

    public bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out RayHit hit)
    {
        if (direction.Y >= 0f)
        {
            hit = default;
            return false;
        }

        var found = _base.Raycast(origin, direction, maxDistance, out var baseHit);

        // An origin already at or below the waterline has struck the plane at distance 0 — a downward
        // cast would otherwise walk straight through it. Gated on the base hit lying below the level, so
        // a ray that meets real ground at or above the waterline keeps reporting that hit.
        if (origin.Y <= Level && (!found || baseHit.Point.Y < Level))
        {
            hit = new RayHit(origin, Vector3.UnitY, 0f);
            return true;
        }

        var planeDistance = (origin.Y - Level) / (-direction.Y);
        var planeHit = planeDistance >= 0f && planeDistance <= maxDistance
            ? new RayHit(origin + (direction * planeDistance), Vector3.UnitY, planeDistance)
            : default;

        if (found && planeHit.Normal != default)
        {
            hit = baseHit.Distance <= planeHit.Distance ? baseHit : planeHit;
            return true;
        }

        if (found)
        {
            hit = baseHit;
            return true;
        }
        if (planeHit.Normal != default)
        {
            hit = planeHit;
            return true;
        }

        hit = default;
        return false;
    }
}
