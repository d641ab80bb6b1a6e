using System;

namespace HoverGame.Core.Simulation;

/// <summary>
/// Target picks for <see cref="TeratornEncounter"/>. Each returns an index into the targets, or -1
/// when none fits (the strike falls back to a waypoint). Rival picks are seed-only and rank rivals
/// by <see cref="TeratornTarget.Order"/>, so every peer picks the same craft.
/// </summary>
public static partial class TeratornEncounter
{
    private static bool HasWard(ReadOnlySpan<TeratornTarget> targets) => PickWard(targets) >= 0;

    private static int PickWard(ReadOnlySpan<TeratornTarget> targets)
    {
        for (var i = 0; i < targets.Length; i++)
            if (targets[i].IsWard) return i;
        return -1;
    }

    private static int PickPlayer(ReadOnlySpan<TeratornTarget> targets)
    {
        for (var i = 0; i < targets.Length; i++)
            if (targets[i].IsPlayer) return i;
        return -1;
    }

    /// <summary>The window's rival: a seed-only pick among the targets that are neither player nor ward.</summary>
    private static int PickRival(ReadOnlySpan<TeratornTarget> targets, long k, long salt)
    {
        var count = RivalCount(targets);
        return count == 0 ? -1 : NthRival(targets, (int)(Mix64((ulong)(k ^ salt)) % (ulong)count));
    }

    /// <summary>
    /// Following bird <paramref name="n"/>'s own rival: the window picks a start rival from
    /// <paramref name="k"/> alone and each bird takes the n-th after it, so birds hunt different rivals.
    /// </summary>
    private static int PickRivalNth(ReadOnlySpan<TeratornTarget> targets, long k, long salt, int n)
    {
        var count = RivalCount(targets);
        if (count == 0) return -1;
        var start = (int)(Mix64((ulong)k) % (ulong)count);
        return NthRival(targets, (start + Math.Max(0, n)) % count);
    }

    private static bool IsRival(in TeratornTarget t) => !t.IsPlayer && !t.IsWard;

    private static int RivalCount(ReadOnlySpan<TeratornTarget> targets)
    {
        var count = 0;
        for (var i = 0; i < targets.Length; i++)
            if (IsRival(targets[i])) count++;
        return count;
    }

    /// <summary>The rival of rank <paramref name="rank"/> by (Order, index).</summary>
    private static int NthRival(ReadOnlySpan<TeratornTarget> targets, int rank)
    {
        for (var i = 0; i < targets.Length; i++)
        {
            if (!IsRival(targets[i])) continue;
            var below = 0;
            for (var j = 0; j < targets.Length; j++)
                if (j != i && IsRival(targets[j])
                    && (targets[j].Order < targets[i].Order || (targets[j].Order == targets[i].Order && j < i)))
                    below++;
            if (below == rank) return i;
        }
        return -1;
    }
}
