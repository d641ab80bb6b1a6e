/*
 * Answers the physics world's downward raycasts against a HeightField. Rays with no downward
 * component miss. Flat terrain is solved in closed form. Other terrain is marched in 48 equal
 * steps, and the first step that ends below the surface is narrowed by 14 bisections.
 */
using System.Numerics;
using HoverGame.Core.Content;
using HoverGame.Core.Ports;

namespace HoverGame.Core.Simulation;






public sealed class HeightFieldWorld : IPhysicsWorld
{
    private readonly HeightField _field;

    public HeightFieldWorld(HeightField field) => _field = field;

    public HeightFieldWorld(TerrainData terrain) : this(new HeightField(terrain)) { }

    public bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, out RayHit hit)
    {
        // Level and rising rays report no hit, even if they would touch a slope ahead.
        if (direction.Y >= 0f) { hit = default; return false; }


        if (_field.IsFlat)
        {
            // An origin at or under the flat surface counts as a hit at distance 0 on the surface
            // directly beneath it.
            if (origin.Y <= _field.BaseHeight)
            {
                hit = new RayHit(new Vector3(origin.X, _field.BaseHeight, origin.Z), Vector3.UnitY, 0f);
                return true;
            }
            float t = (origin.Y - _field.BaseHeight) / -direction.Y;
            if (t < 0f || t > maxDistance) { hit = default; return false; }
            hit = new RayHit(origin + direction * t, Vector3.UnitY, t);
            return true;
        }

        bool Below(Vector3 p) => p.Y - _field.Height(p.X, p.Z) <= 0f;
        if (Below(origin)) { hit = new RayHit(origin, _field.Normal(origin.X, origin.Z), 0f); return true; }

        // Terrain features crossed between two coarse samples, thinner than maxDistance/48 along
        // the ray, can be stepped over undetected.
        const int coarse = 48;
        float step = maxDistance / coarse;
        float prev = 0f;
        for (int i = 1; i <= coarse; i++)
        {
            float t = i * step;
            if (!Below(origin + direction * t)) { prev = t; continue; }


            float lo = prev, hi = t;
            // Fourteen halvings shrink the bracket to 1/16384 of a coarse step.
            for (int k = 0; k < 14; k++)
            {
                float mid = 0.5f * (lo + hi);
                if (Below(origin + direction * mid)) hi = mid; else lo = mid;
            }
            float impact = 0.5f * (lo + hi);
            var p = origin + direction * impact;
            // Snaps the point onto the surface, while the reported distance stays the ray
            // parameter.
            p.Y = _field.Height(p.X, p.Z);
            hit = new RayHit(p, _field.Normal(p.X, p.Z), impact);
            return true;
        }

        hit = default;
        return false;
    }
}
