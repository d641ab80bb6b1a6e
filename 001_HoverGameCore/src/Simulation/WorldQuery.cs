using System.Numerics;
using HoverGame.Core.Content;
using HoverGame.Core.Ports;

namespace HoverGame.Core.Simulation
{
    /// <summary>
    /// Tick-side ground queries: one downward probe from well above the ground.
    /// </summary>
    public static class WorldQuery
    {
        // Start the probe well above the ground and cast straight down.
        private const float ProbeHeight = 1000f;

        /// <summary>
        /// Ground height at world (x, z): one downward probe from well above the level.
        /// Falls back if the probe misses.
        /// </summary>
        public static float GroundHeight(IPhysicsWorld world, float x, float z, float fallback = 0f)
        {
            Vector3 from = new Vector3(x, ProbeHeight, z);
            return world.Raycast(from, -Vector3.UnitY, 2000f, out RayHit hit) ? hit.Point.Y : fallback;
        }

        /// <summary>
        /// Whether this track has anywhere to stand that must be queried: a road
        /// collider, a water plane, or terrain with amplitude or a heightmap.
        /// </summary>
        public static bool NeedsGroundSample(TrackData track) =>
            track.RoadIsCollider || track.Water is not null || track.Terrain is { Amplitude: > 0f } or { Heightmap: not null };
    }
}
