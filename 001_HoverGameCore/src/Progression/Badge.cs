/*
 * Badge definitions are evaluated against a PublicProfile and hold no state of their own. IsEarned
 * checks whether the Id is in the achievements list for an achievement badge; otherwise it needs a
 * Progress function whose value reaches Target. Current caps that progress at Target, and
 * Progress01 divides the result by Target, so progress 12 against target 50 gives Current 12 and
 * 0.24, while 70 gives Current 50 and 1. With no Progress function, or with Target 0 or below, the
 * bar falls back to IsEarned and reads full or empty.
 */
using System;
using System.Collections.Generic;

namespace HoverGame.Core.Progression;

/// <summary>
/// A one-shot achievement with a fixed GP reward. Where a <see cref="Challenge"/> is the in-run spark, a badge
/// is collected once and kept: either an "Achievements" unlock, or a lifetime stat crossing a target
/// (global progression — wins, podiums, laps, distance, streak, level, coins, GP).
/// A badge is a pure, immutable definition: its progress is evaluated against a <see cref="PublicProfile"/>, so
/// the badge itself — and the whole catalogue — is unit-testable with no device and no official profile. Badges
/// use <see cref="Id"/>s disjoint from <see cref="Challenges"/>, so their GP bounties never collide.
/// </summary>
public sealed record Badge(
    string Id,
    string Name,
    string Description,
    BadgeTier Tier,
    BadgeKind Kind,
    Func<PublicProfile, long>? Progress,
    long Target,
    int Bounty)
{
    /// <summary>Has the player earned this badge? An <see cref="BadgeKind.Achievement"/> badge is earned by its id being in
    /// the achievements list; a stat badge once its (capped) progress reaches the target.</summary>
    public bool IsEarned(PublicProfile p) =>
        Kind == BadgeKind.Achievement ? Contains(p.Achievements, Id)
        : Progress is not null && Progress(p) >= Target;

    /// <summary>Progress toward this badge as an absolute value: the counter capped at the target (an earned badge reads
    /// "target / target"); an achievement badge reads 1 or 0. Useful to show "12 / 50 wins".</summary>
    public long Current(PublicProfile p) =>
        Progress is not null ? Math.Min(Progress(p), Target) : (IsEarned(p) ? Target : 0);

    /// <summary>Progress toward this badge as a 0..1 fraction (a bar that also fills once earned). 0 for a stat badge
    /// with no usable target.</summary>
    public float Progress01(PublicProfile p) =>
        Progress is not null && Target > 0 ? Math.Clamp((float)Current(p) / Target, 0f, 1f)
        : (IsEarned(p) ? 1f : 0f);

    /// <summary>
    /// Linear scan using ordinal string equality, so "Win" and "win" do not match.
    /// </summary>
    private static bool Contains(IReadOnlyList<string> ids, string id)
    {
        foreach (var existing in ids)
            if (existing == id) return true;
        // Reached only when nothing matched, which includes an empty achievements list, so the
        // badge stays unearned.
        return false;
    }
}
