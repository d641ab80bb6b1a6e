using System.Numerics;
using HoverGame.Core.Content;
using HoverGame.Core.Simulation;
namespace HoverGame.Core.AI;
/// <summary>A 16-float fixed-size observation of the craft and the world ahead of it.</summary>
/// <remarks>
///   Every reading is in the craft's own yaw frame, stored as (forward, right) pairs.
///   Layout, in Features:
///     [0]      speed (u/s)
///     [1..2]   local velocity forward, right
///     [3..8]   look-ahead points on the racing line at 8, 18 and 32 units (forward, right)
///     [9]      flag: is a rival ahead within the corridor?   [10..11] that rival, forward, right
///     [12]     gap to the race leader
///     [13..14] position of the nearest circuit obstacle ahead, forward, right; both 0 when none
///     [15]     fuel fraction [0,1]
/// </remarks>
public readonly struct Observation
{
    public const int LookAheadCount = 3;
    public const int Length = 16;

    private const float RivalRange = 26f;       // how far ahead counts as "on my wing"
    private const float RivalCorridor = 7f;     // how far to either side
    // How close ahead a circuit obstacle must be to matter.
    private const float ObstacleRange = 36f;
    private const float ObstacleMargin = 3.5f;  // craft body + headroom

    /// <summary>How far ahead the three look-ahead points reach.</summary>
    public static readonly float[] LookAheadDistances = { 8f, 18f, 32f };

    public float[] Features { get; }

    public Observation(float[] features) => Features = features;

    // --- Named accessors (zero-allocation views over Features) -------------------------

    public float Speed => Features[0];
    public Vector2 LocalVelocity => new(Features[1], Features[2]);
    public Vector2 LookAhead(int i) => new(Features[3 + (i * 2)], Features[4 + (i * 2)]);
    public bool HasRivalAhead => Features[9] != 0f;
    public Vector2 RivalAhead => new(Features[10], Features[11]);
    public float GapToLeader => Features[12];
    public Vector2 ObstacleAhead => new(Features[13], Features[14]);
    public bool HasObstacleAhead => Features[13] != 0f || Features[14] != 0f;
    public float FuelFraction => Features[15];

    /// <summary>
    ///   Build an observation with no obstacles, no height field and a full tank.
    /// </summary>
    public static Observation Build(IReadOnlyList<Vector3> line, in CraftState self, in DriverContext ctx)
        => Build(line, in self, in ctx, System.Array.Empty<ObstacleData>(), null, 1f);

    /// <summary>
    ///   Build the 16-float observation: local-frame kinematics, look-ahead points on the
    ///   racing line, the nearest rival in a forward corridor, the nearest circuit obstacle
    ///   ahead, and the current fuel fraction.
    /// </summary>
    public static Observation Build(
        IReadOnlyList<Vector3> line,
        in CraftState self,
        in DriverContext ctx,
        IReadOnlyList<ObstacleData> obstacles,
        HeightField? field,
        float fuelFraction)
    {
        // Craft's yaw frame (drop pitch & roll so slopes read consistently).
        Vector3 fwd = Vector3.Transform(Vector3.UnitZ, self.Orientation);
        fwd.Y = 0;
        fwd = fwd.LengthSquared() > 1e-6f ? Vector3.Normalize(fwd) : Vector3.UnitZ;
        Vector3 right = new(fwd.Z, 0, -fwd.X);

        float[] f = new float[Length];
        f[0] = self.Velocity.Length();
        Vector2 localVel = ToLocal(self.Velocity, fwd, right);
        f[1] = localVel.X;
        f[2] = localVel.Y;

        for (int i = 0; i < LookAheadCount; i++)
        {
            Vector3 pt = SampleLine(line, self.Position, LookAheadDistances[i]);
            Vector2 local = ToLocal(pt - self.Position, fwd, right);
            f[3 + (i * 2)] = local.X;
            f[4 + (i * 2)] = local.Y;
        }

        // Nearest rival inside a forward corridor.
        float bestDist = float.MaxValue;
        Vector2 bestLocal = Vector2.Zero;
        bool hasRival = false;
        foreach (RivalView rival in ctx.Rivals)
        {
            Vector2 local = ToLocal(rival.Position - self.Position, fwd, right);
            if (local.X <= 0 || local.X > RivalRange)
            {
                continue; // behind, or too far
            }
            if (MathF.Abs(local.Y) > RivalCorridor)
            {
                continue; // too far to the side
            }
            if (local.X < bestDist)
            {
                bestDist = local.X;
                bestLocal = local;
                hasRival = true;
            }
        }

        f[9] = hasRival ? 1f : 0f;
        f[10] = bestLocal.X;
        f[11] = bestLocal.Y;
        f[12] = ctx.GapToLeader;

        // Nearest circuit obstacle in the forward corridor. An obstacle the craft is already
        // above is not ahead of it, so a ramp can be driven over.
        float bestObstacle = float.MaxValue;
        Vector2 obstacleLocal = Vector2.Zero;
        for (int i = 0; i < obstacles.Count; i++)
        {
            ObstacleData ob = obstacles[i];
            float under = field?.Height(ob.Position.X, ob.Position.Z) ?? 0f;
            if (self.Position.Y >= under + ob.Height)
            {
                continue; // we are on top of it, not in front of it
            }
            Vector2 local = ToLocal(ob.Position - self.Position, fwd, right);
            if (local.X <= 0 || local.X > ObstacleRange || MathF.Abs(local.Y) > ob.Radius + ObstacleMargin)
            {
                continue;
            }
            if (local.X < bestObstacle)
            {
                bestObstacle = local.X;
                obstacleLocal = local;
            }
        }

        f[13] = obstacleLocal.X;
        f[14] = obstacleLocal.Y;
        f[15] = System.Math.Clamp(fuelFraction, 0f, 1f);

        return new Observation(f);
    }

    /// <summary>
    ///   The point at the given arc-length ahead along the polyline, starting from the
    ///   nearest point on the line. Wraps around a closed racing line.
    /// </summary>
    private static Vector3 SampleLine(IReadOnlyList<Vector3> line, Vector3 position, float distance)
    {
        int n = line.Count;
        if (n == 1)
        {
            return line[0];
        }

        // Nearest segment start to the craft.
        float best = float.MaxValue;
        int bestIdx = 0;
        Vector3 nearestPoint = line[0];
        for (int i = 0; i < n; i++)
        {
            Vector3 c = ClosestOnSegment(position, line[i], line[(i + 1) % n]);
            Vector3 d = position - c;
            d.Y = 0;
            float score = d.LengthSquared();
            if (score < best)
            {
                best = score;
                bestIdx = i;
                nearestPoint = c;
            }
        }

        // Walk forward from that point along the polyline.
        Vector3 current = nearestPoint;
        int idx = bestIdx;
        float remaining = distance;
        for (int step = 0; step <= n; step++)
        {
            Vector3 next = line[(idx + 1) % n];
            Vector3 seg = next - current;
            seg.Y = 0;
            float len = seg.Length();
            if (len >= remaining)
            {
                return current + (len > 1e-6f ? (seg / len) * remaining : Vector3.Zero);
            }
            remaining -= len;
            current = next;
            idx = (idx + 1) % n;
        }
        return current;
    }

    private static Vector3 ClosestOnSegment(Vector3 p, Vector3 a, Vector3 b)
    {
        Vector3 ab = b - a;
        ab.Y = 0;
        Vector3 ap = p - a;
        ap.Y = 0;
        float t = ab.LengthSquared() > 1e-6f
            ? Math.Clamp(Vector3.Dot(ap, ab) / ab.LengthSquared(), 0f, 1f)
            : 0f;
        return a + (ab * t);
    }

    /// <summary>Express a world-space offset in the craft's local (forward, right) frame.</summary>
    private static Vector2 ToLocal(Vector3 worldDelta, Vector3 fwd, Vector3 right)
    {
        worldDelta.Y = 0;
        return new Vector2(Vector3.Dot(worldDelta, fwd), Vector3.Dot(worldDelta, right));
    }
}
