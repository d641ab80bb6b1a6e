namespace HoverGame.Core.Progression;

/// <summary>
/// Week numbering for global-racer resets (decompiled GMWin_TeamBuilding_EventLogic:GCo:
/// rng seeds <c>week*999+1</c> — the same Newgrounds-esque week the online leaderboards
/// reset on: 604800-second weeks since the unix epoch, <c>floor(unix/604800)+1</c>).
/// </summary>
public static class WeekId
{
    private const long SecondsPerWeek = 604800L;

    /// <summary>The current week for a unix timestamp (0 before the epoch → no week).</summary>
    public static int FromUnixSeconds(long unixSeconds) =>
        unixSeconds <= 0 ? 0 : (int)(unixSeconds / SecondsPerWeek) + 1;
}
