using System.Numerics;
using HoverGame.Core.Ports;

namespace HoverGame.Core.Simulation;

/// <summary>
/// One triangle of a collision surface (the road ribbon, a deck). The winding is free, so the
/// reported normal is turned to face the side the ray came from: up for the top face, down for
/// the underside.
/// </summary>
public readonly record struct Triangle(Vector3 A, Vector3 B, Vector3 C)
{
    /// <summary>Hit on the top face: a ray travelling downward through the triangle within <paramref name="maxDistance"/>.</summary>
    public bool RaycastDown(Vector3 origin, Vector3 direction, float maxDistance, out RayHit hit)
        => Cast(origin, direction, maxDistance, fromAbove: true, out hit);

    /// <summary>Hit on the underside: a ray travelling upward (a deck or bridge overhead).</summary>
    public bool RaycastUp(Vector3 origin, Vector3 direction, float maxDistance, out RayHit hit)
        => Cast(origin, direction, maxDistance, fromAbove: false, out hit);

    private bool Cast(Vector3 origin, Vector3 direction, float maxDistance, bool fromAbove, out RayHit hit)
    {
        hit = default;
        var n = Vector3.Cross(B - A, C - A);
        if (n.Y < 0f) n = -n;
        float len = n.Length();
        if (len < 1e-9f || n.Y < 1e-6f * len) return false;   // degenerate or vertical: no face to land on
        n /= len;
        float approach = Vector3.Dot(direction, n);
        if (fromAbove ? approach >= 0f : approach <= 0f) return false;
        float t = Vector3.Dot(A - origin, n) / approach;
        if (t < 0f || t > maxDistance) return false;
        var p = origin + direction * t;
        if (!ContainsXZ(p)) return false;
        hit = new RayHit(p, fromAbove ? n : -n, t);
        return true;
    }

    private bool ContainsXZ(Vector3 p)
    {
        float d1 = EdgeSide(p, A, B), d2 = EdgeSide(p, B, C), d3 = EdgeSide(p, C, A);
        bool neg = d1 < 0f || d2 < 0f || d3 < 0f;
        bool pos = d1 > 0f || d2 > 0f || d3 > 0f;
        return !(neg && pos);
    }

    private static float EdgeSide(Vector3 p, Vector3 a, Vector3 b)
        => (p.X - b.X) * (a.Z - b.Z) - (a.X - b.X) * (p.Z - b.Z);
}
