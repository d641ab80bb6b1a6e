using HoverGame.Core.AI;
using HoverGame.Core.Content;
using HoverGame.Core.Ports;
using System;
using System.Runtime;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Numerics;
using System.Runtime.CompilerServices;
using HoverGame.Core.Racing;
using HoverGame.Core.Simulation;
namespace HoverGame.Core.Racing;

/// <summary>
/// The balance probe: runs one standard race with the player's craft and loadout driven by a waypoint driver and
/// reports the player's result.
/// </summary>
public static class BalanceProbe
{
    public const float Dt = 1 / 60f; // The fixed-step rate.

    public readonly record struct CellResult(int FinishPlace, int FieldSize, double ElapsedSeconds, bool Finished);

    /// <summary>One race to the finish (or until maxTicks) against refCount reference rivals; the player is
    /// driven by a waypoint driver using the reference profile.</summary>
    public static CellResult Run(
        TrackData track, IPhysicsWorld world, CraftTuning craft, CraftLoadout loadout,
        CraftTuning refCraft, DriverProfile refProfile, int refCount, int maxTicks)
    {
        var (race, ai) = RaceFactory.CreateStandard(
            track, refCraft, world, refCount, new[] { refProfile }, craft, rubberBanding: false, loadout: loadout);
        var driver = new WaypointDriver(track, refProfile);

        int ticks = 0;
        while (!race.AllFinished && ticks < maxTicks)
        {
            ai.SetIntent(driver.Drive(in race.Player.State, DriverContext.None, Dt));
            race.Step(Dt); ticks++;
        }
        var progress = race.Player.Progress;
        return new CellResult(progress.FinishPlace, race.Entrants.Count, progress.ElapsedSeconds, progress.Finished);
    }
}
