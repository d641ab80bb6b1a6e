namespace HoverGame.Core.Progression;

/// <summary>
/// The ordinal play-day: whole UTC days since the Unix epoch, counted from 1.
/// Non-positive times read 0.
/// </summary>
public static class DayId
{
    private const long SecondsPerDay = 86_400;

    public static int FromUnixSeconds(long unixSeconds)
        => unixSeconds <= 0 ? 0 : (int)(unixSeconds / SecondsPerDay) + 1;
}
