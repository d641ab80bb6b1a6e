namespace HoverGame.Core.Progression;

/// <summary>One badge on a pilot's record. Achievements are quiet history, not power:
/// earning one pays a small chunk of crintz and shows on the public profile, but the badge
/// itself changes no stat and unlocks nothing in the shop. A win is what makes you strong;
/// this is just proof you've done the thing.
/// <para>
/// <see cref="Earns"/> judges a single just-completed race (a signature move, a first
/// victory) and is asked once, the instant the race ends. Count-based badges carry a
/// <see cref="Count"/> that reads your running lifetime tallies instead (a hundred kills),
/// and CANNOT be judged per-race; the race judges skip them, and the profile checks them at
/// save time. Either way the racer keeps at most one copy of any badge, whatever its bounty.
/// </para>
/// </summary>
public sealed record Achievement(
    string Id,
    string Name,
    string Description,
    int Bounty,
    Func<RaceOutcome, PlayerProfile, bool> Earns,
    // Count-based badges read a lifetime tally instead of one race. They can't be judged from a
    // single outcome, so the race judge skips them and the profile checks them at save time.
    Func<PublicProfile, long>? Count = null,
    long CountTarget = 0);
