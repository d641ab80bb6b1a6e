/*
 * Tests a circle against a rectangle that lies square to a rotated pad, and builds that
 * rectangle's four world corners, using the same cos/sin pair in both so the two results agree.
 */
using System;
using System.Numerics;

namespace HoverGame.Core.Simulation;

/// <summary>Pad-local axis-aligned prop footprint for wall collision (pad-local X/Z center and half extents).</summary>
public readonly record struct CollisionBox(float CenterX, float CenterZ, float HalfX, float HalfZ)
{
    /// <param name="cos">cos(−<see cref="PadLayout.RotationY"/>)</param>
    /// <param name="sin">sin(−<see cref="PadLayout.RotationY"/>)</param>
    public bool OverlapsCircle(
        float px,
        float pz,
        float cos,
        float sin,
        float wx,
        float wz,
        float wr)
    {
        float dx = wx - px;
        float dz = wz - pz;
        // Undoes the pad rotation and then shifts the box center to the origin.
        float lx = dx * cos - dz * sin - CenterX;
        float lz = dx * sin + dz * cos - CenterZ;
        // Clamping gives the box point nearest the craft, so a craft centered inside the box is at
        // distance zero.
        float cx = Math.Clamp(lx, -HalfX, HalfX);
        float cz = Math.Clamp(lz, -HalfZ, HalfZ);
        float gapX = lx - cx;
        float gapZ = lz - cz;
        // The comparison is strict, so touching does not count; for example, a unit box with the
        // craft at lx 1.5 and wr 0.6 gives 0.25 < 0.36, which is an overlap.
        return gapX * gapX + gapZ * gapZ < wr * wr;
    }

    /// <summary>Four corners CCW around the tangent/forward axes of the pad, starting at (−HalfX, −HalfZ).</summary>
    public void Corners(Vector2 p, float cos, float sin, Span<Vector2> outFour)
    {
        // These are the pad-local X and Z axes in world space, the inverse of the rotation in
        // OverlapsCircle.
        Vector2 tan = new(cos, -sin);
        Vector2 fw = new(sin, cos);
        Vector2 center = p + tan * CenterX + fw * CenterZ;
        outFour[0] = center - tan * HalfX - fw * HalfZ;
        outFour[1] = center + tan * HalfX - fw * HalfZ;
        outFour[2] = center + tan * HalfX + fw * HalfZ;
        outFour[3] = center - tan * HalfX + fw * HalfZ;
    }
}
