/*
 * Exercises driving assists along a fixed line, the adaptive difficulty rules and bot character
 * lookup. Line runs 100 units along +Z and then turns toward +X. At places a craft on that first
 * leg, moving along +Z at 30.
 */
using System.Numerics;
using HoverGame.Core.AI;
using HoverGame.Core.Content;
using HoverGame.Core.Simulation;

namespace HoverGame.Tests;

public class DrivingTests
{
    static readonly Vector3[] Line = [new(0, 0, 0), new(0, 0, 100), new(100, 0, 100)];

    static CraftState At(float z) => new() { Position = new(0, 0, z), Orientation = Quaternion.Identity, Velocity = new(0, 0, 30) };

    [Fact]
    public void AssistsHelpOnlyWhenAskedAndKeepTheStickInRange()
    {
        var raw = new InputIntent(0.5f, 3f);
        // With no assists, even an out-of-range steer of 3 passes through untouched.
        Assert.Equal(raw, DrivingAssists.Apply(AssistConfig.None, Line, At(50), raw));
        var auto = new AssistConfig(Steering: false, AutoAccelerate: true, Braking: false);
        // Auto-accelerate lifts the 0.5 throttle to 1, and the steer of 3 comes back clamped to 1.
        Assert.Equal(new InputIntent(1f, 1f), DrivingAssists.Apply(auto, Line, At(50), raw));
        Assert.Equal(-1f, DrivingAssists.Apply(auto, Line, At(50), new InputIntent(-1f, 0f)).Throttle);   // reversing stays reversing
    }

    [Fact]
    public void SteeringAndBrakingAssistsFollowTheLine()
    {
        var both = new AssistConfig(Steering: true, AutoAccelerate: false, Braking: true);
        var straight = DrivingAssists.Apply(both, Line, At(50), new InputIntent(1f, 0f));
        Assert.Equal(new InputIntent(1f, 0f), straight);
        // Near the corner the line turns toward +X, which is a negative steer in the craft simulation.
        var corner = DrivingAssists.Apply(both, Line, At(99), new InputIntent(1f, 0f));
        Assert.True(corner.Steer < 0f);
        Assert.True(corner.Brake);
        Assert.Equal(AssistTuning.Default.BrakeThrottle, corner.Throttle);
    }

    [Fact]
    public void EasyWinStreaksToughenTheNextField()
    {
        Assert.True(AdaptiveDifficulty.IsEasyWin(1, 4, 0.8f));
        Assert.False(AdaptiveDifficulty.IsEasyWin(1, 4, 0.9f));   // the runner-up was close
        Assert.False(AdaptiveDifficulty.IsEasyWin(1, 2, 0.1f));   // no real field
        // A Medium field after a streak of 5 steps up to Hard and gains one bot, going from 8 to
        // 9.
        var (profiles, bots) = AdaptiveDifficulty.Adjust(FieldDifficulty.Medium, 8, streak: 5);
        Assert.Equal(DriverProfile.FieldFor(FieldDifficulty.Hard), profiles);
        Assert.Equal(9, bots);   // one more rung per easy win, capped
        Assert.Equal(SpeedClass.Pro, AdaptiveDifficulty.SuggestSpeedClass(2, SpeedClass.Standard));
        // At Expert no higher class is suggested.
        Assert.Null(AdaptiveDifficulty.SuggestSpeedClass(5, SpeedClass.Expert));
    }

    [Fact]
    public void BotCharacterSelectionResolvesANameOrTheMixedField()
    {
        // "old pete" in lower case with a space must match OldPete. The mixed id and an unknown
        // name both return the shared Personalities list itself, not a copy.
        Assert.Equal([BotCharacter.OldPete], BotCharacter.Resolve("old pete"));
        Assert.Same(BotCharacter.Personalities, BotCharacter.Resolve(BotCharacter.MixedId));
        Assert.Same(BotCharacter.Personalities, BotCharacter.Resolve("nobody"));
    }
}
