using HoverGame.Core.AI;

namespace HoverGame.Core.Progression;

/// <summary>
/// A catalogue of authored in-game achievements.
/// These are one-time events—awarded once when earned, never again. The persistent milestone statistics that accrue
/// over a player's career—races run, wins, distance travelled, play time, podiums, tracks completed—live in <see
/// cref="Badges"/>, not here; <see cref="Badges"/> carries milestone badges alongside these achievements so a player
/// has one place to look for the whole tower of progress. Keep the two lists in mind when adding new honours: this
/// class is for bespoke rules about a single race and <see cref="Badges"/> is for counted accumulation. Every entry
/// is data rather than a hierarchy of classes so the list reads as one table and grows without ceremony.
/// </summary>
public static class Achievements
{
    /// <summary>How many different tracks a player must complete for the <c>road-tripper</c> honour.</summary>
    public const int RoadTripperTracks = 3;

    /// <summary>All achievements the client may display or award, in catalogue order. <see cref="Badges"/> builds on this list for the badge collection, so changes here carry through both screens.</summary>
    public static readonly Achievement[] All =
    {
        new("first-finish", "First Finish", "Cross the line for the first time.", 25, (o, _) => true),
        new("first-win", "First Win", "Finish a race in first place.", 75, (o, _) => o.FinishPlace == 1),
        new("podium", "On the Podium", "Finish top three in a full field.", 40,
            (o, _) => o.FinishPlace <= 3 && o.FieldSize >= 3),
        new("hard-win", "Hard Charger", "Win a race on Hard difficulty.", 120,
            (o, _) => o.FinishPlace == 1 && o.Difficulty == FieldDifficulty.Hard),
        new("flawless", "Flawless", "Win and set a new track record in the same race.", 100,
            (o, _) => o.FinishPlace == 1 && o.NewRecord),
        new("road-tripper", "Road Tripper", $"Complete {RoadTripperTracks} different tracks.", 90,
            (_, p) => p.CompletedCount >= RoadTripperTracks, p => p.TracksCompleted, RoadTripperTracks),
        new("first-cry", "Something Out There", "Finish a race after hearing a distant cry.", 50,
            (o, _) => o.HeardCreature),
        new("safe-home", "Safe Home", "Lead a friend all the way to the destination.", 80,
            (o, _) => o.Escorted),
        new("first-sighting", "It Saw You Back", "Finish a race where the shadow showed itself.", 100,
            (o, _) => o.SawCreature),
        new("survived-the-roost", "Out of the Roost", "Reach the end of the boss run in one piece.", 200,
            (o, _) => o.SurvivedRoost),
    };

    /// <summary>Looks an achievement up by id, or null for an unknown one.</summary>
    public static Achievement? ById(string id)
    {
        foreach (var achievement in All)
        {
            if (achievement.Id == id)
            {
                return achievement;
            }
        }

        return null;
    }
}
