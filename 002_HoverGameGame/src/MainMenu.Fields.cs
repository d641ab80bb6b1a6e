/*
 * Holds the main menu's track and craft id lists, rival ghost metadata, the level to restore on
 * unmute, and the fixed step tables used when cycling input and display settings. The rest are
 * thin handlers that switch scenes, run a boot probe, or show or hide an overlay screen. Handlers
 * that leave an overlay hide it first and then start the race, host, join or quick play flow.
 */
using System;
using System.Collections.Generic;
using Godot;
using System.Text.Json;
using HoverGame.Core.Racing;
using HoverGame.Core.Settings;
using HoverGame.Game.Adapters;
using HoverGame.Game.Ui;

namespace HoverGame.Game;

// Entry screen: pick a track, a craft, and a mode, then launch the race.
public partial class MainMenu : Control
{
    readonly List<string> _tracks = [];
    readonly List<string> _craft = [];
    IReadOnlyList<HoverGame.Core.Discovery.GhostMeta> _rivalMetas =
        Array.Empty<HoverGame.Core.Discovery.GhostMeta>();
    // Remembered level for the mute toggle.
    float _preMuteVolume = 0.8f;

    /// <summary>
    /// The Step helper snaps the saved value to the nearest entry, then moves one entry and wraps.
    /// For example, 1.1 with dir +1 snaps to 1.0 and lands on 1.25.
    /// </summary>
    static readonly float[] SensitivitySteps = [0.75f, 1.0f, 1.25f, 1.5f, 2.0f];
    static readonly float[] DeadzoneSteps = [0.05f, 0.10f, 0.15f, 0.20f, 0.30f];
    static readonly float[] TextScaleSteps = [0.8f, 1.0f, 1.2f, 1.4f, 1.6f];
    static readonly float[] TouchScaleSteps = [0.7f, 1.0f, 1.3f, 1.5f];
    /// <summary>
    /// Case-insensitive matching lets the server roster JSON bind to ServerInfo whatever the
    /// property casing.
    /// </summary>
    static readonly JsonSerializerOptions QuickPlayJson = new() { PropertyNameCaseInsensitive = true };

    Godot.Error ChangeToServerScene() => GetTree().ChangeSceneToFile("res://scenes/Server.tscn");

    void RunKitPerf() => KitPerfBoot.Run(this);

    void RunRoadFit() => RoadFitBoot.Run(this);

    void RunTrackLint() => TrackLintBoot.Run(this);

    Godot.Error ChangeToOnlineScene() => GetTree().ChangeSceneToFile("res://scenes/Online.tscn");

    Godot.Error ChangeToMainScene() => GetTree().ChangeSceneToFile("res://scenes/Main.tscn");

    Godot.Error ChangeToSpectatorScene() => GetTree().ChangeSceneToFile("res://scenes/Spectator.tscn");

    Godot.Error ChangeToOnlineSceneFromJoin() => GetTree().ChangeSceneToFile("res://scenes/Online.tscn");

    void CloseBrowser() => ShowBrowser(false);

    void HostFromBrowser()
    {
        ShowBrowser(false);
        StartHost();
    }

    void JoinOnlineFromBrowser()
    {
        ShowBrowser(false);
        StartOnline();
    }

    void QuickPlayFromBrowser()
    {
        ShowBrowser(false);
        QuickPlay();
    }

    void CloseProfile() => ShowProfile(false);

    /// <summary>
    /// The stored player id makes PrepareRivalThenLaunch fetch that player's ghost and then clear
    /// it. The forced settings apply before StartRace saves them.
    /// </summary>
    void RaceProfileRival(string track, string playerId)
    {
        _pendingRivalPlayerId = playerId;
        Session.Settings = Session.Settings with
        {
            Mode = RaceMode.Standard,
            TimeTrial = true,
            Direction = TrackDirection.Forward
        };
        SelectTrackById(track);
        ShowProfile(false);
        StartRace();
    }

    void CloseGarage() => ShowGarage(false);

    void CloseGraph() => ShowGraph(false);

    void PickGraphTrack(string id)
    {
        SelectTrackById(id);
        ShowGraph(false);
    }

    void RaceGraphTrack(string id)
    {
        SelectTrackById(id);
        ShowGraph(false);
        StartRace();
    }

    void OpenBrowser() => ShowBrowser(true);

    void OpenProfileDemo()
    {
        // Seeding must come first, because the profile screen caches its source when it opens.
        SeedMasteryDemo();
        ShowProfile(true);
    }

    void OpenProfile() => ShowProfile(true);

    void OpenGaragePaint()
    {
        ShowGarage(true);
        // The call is deferred so the garage is shown before its paint picker opens.
        Callable.From(() => _garageScreen.OpenPaintForTesting()).CallDeferred();
    }

    void OpenGarageDemo()
    {
        SeedGarageDemo();
        ShowGarage(true);
        // This does nothing without --garage-scroll. With it, the garage scrolls after a 0.3 s
        // timer so layout can finish first.
        DeferGarageScroll();
    }

    void OpenGarage()
    {
        ShowGarage(true);
        DeferGarageScroll();
    }

    void OpenGraph() => ShowGraph(true);

    void OpenRaceSetup() => ShowRaceSetup(true);
}
