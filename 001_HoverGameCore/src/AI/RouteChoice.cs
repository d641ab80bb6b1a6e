using System.Collections.Generic;
using System.Numerics;
using HoverGame.Core.Racing;

namespace HoverGame.Core.AI;

/// <summary>
///   Decides whether a craft takes the branch at a fork in the circuit.
///
///   The bot share decides <i>which</i> bots are sent down the branch — a stable per-craft
///   number, so the same bot takes the same branch for the whole race.
/// </summary>
public static class RouteChoice
{
    /// <summary>
    ///   Whether the bot at <paramref name="botIndex"/> is one chosen to be sent down the
    ///   branch. <paramref name="botIndex"/> is its index among the bots only, not among
    ///   everything on track.
    ///
    ///   A share that is not positive disposes no one; one that is 1 or more disposes everyone.
    /// </summary>
    public static bool Disposed(int botIndex, int botCount, float botShare)
    {
        if (botCount <= 0)
        {
            return false;
        }
        // (i + 1) / n rather than i / (n - 1): the first bot is not always one of the disposed,
        // which would read as though the share were off by one.
        float u = (botIndex + 1) / (float)botCount;
        return botShare > 0f && u <= Math.Clamp(botShare, 0f, 1f);
    }

    /// <summary>
    ///   Decide whether one craft takes the branch at a fork.
    ///
    ///   <list type="number">
    ///     <item>A hazard on the branch → stay on the main road.</item>
    ///     <item>A hazard ahead on the main road → take the branch.</item>
    ///     <item>A disposed craft, or one in the back half of the field → take the branch.</item>
    ///     <item>Otherwise → main.</item>
    ///   </list>
    /// </summary>
    public static bool TakeBranch(bool disposed, in DriverContext ctx, bool branchHazard, bool mainHazardAhead)
    {
        if (branchHazard)
        {
            return false;
        }
        if (mainHazardAhead)
        {
            return true;
        }
        if (disposed)
        {
            return true;
        }
        // A craft in the back half of the field takes the branch.
        return ctx.FieldSize > 1 && ctx.Position * 2 > ctx.FieldSize + 1;
    }

    /// <summary>
    ///   Whether a hazard stands within its radius plus <paramref name="margin"/> of a route:
    ///   <paramref name="dangers"/> are the hazards found down it, <paramref name="line"/> the
    ///   route's polyline.
    /// </summary>
    public static bool HazardOnLine(
        IReadOnlyList<HazardDanger> dangers, IReadOnlyList<Vector3> line, float margin)
    {
        if (dangers == null || line == null || line.Count == 0)
        {
            return false;
        }
        foreach (var d in dangers)
        {
            float reach = d.Radius + margin;
            if (TrackBranches.CorridorDistanceSq(d.Position, line) <= reach * reach)
            {
                return true;
            }
        }
        return false;
    }
}
