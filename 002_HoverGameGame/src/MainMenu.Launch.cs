using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using HoverGame.Core.Audio;
using HoverGame.Core.Content;
using HoverGame.Core.Discovery;
using HoverGame.Core.Progression;
using HoverGame.Core.Racing;
using HoverGame.Core.Settings;
using HoverGame.Game.Adapters;
using HoverGame.Game.Input;
using HoverGame.Game.Net;
using HoverGame.Game.Ui;
using HoverGame.Game.Visuals;
using Godot;
using Godot.Collections;

// Title / track-select screen. Starts the race but never runs it.
namespace HoverGame.Game;

public partial class MainMenu : Control
{
    // Settings reads like outcomes, not an engine sheet. Wrapping the enum keeps the
    // value and the readout in the one place that knows both.
    private void CycleSpeedClass(int dir)
    {
        var vals = (SpeedClass[])System.Enum.GetValues(typeof(SpeedClass));
        var i = Wrap(System.Array.IndexOf(vals, Session.Settings.SpeedClass) + dir, vals.Length);
        Session.Settings = Session.Settings with { SpeedClass = vals[i] };
        Session.SuggestedSpeedClass = null; // acting on it (or overriding) ends the nudge; picker opens at the saved class
        Session.SaveSettings();
        RefreshSettings();
    }

    // Ten-percent steps wrapping 0..100 — adjusting a volume has to be one tap, and the bus
    // shows the truth immediately so the player can hear where they landed.
    private void CycleVolume(System.Action<float> set, float current, int dir)
    {
        var v = Mathf.Round(current * 10) / 10f + 0.1f * dir;   // snap onto the grid
        if (v > 1.001f) v = 0f;                    // past full wraps to silent
        else if (v < -0.001f) v = 1f;              // and back again the other way
        set(v);
        Session.SaveSettings();
        ApplyVolumes();
        RefreshSettings();
    }

    private static int Wrap(int i, int n) => ((i % n) + n) % n;

    // Nearest step first, then one onward — so a nudge always moves the readout by one
    // step, even when the saved value landed between steps.
    private static float Step(float[] steps, float current, int dir)
    {
        var best = 0;
        for (var i = 1; i < steps.Length; i++)
            if (Mathf.Abs(steps[i] - current) < Mathf.Abs(steps[best] - current)) best = i;
        return steps[Wrap(best + dir, steps.Length)];
    }

    // Re-label from Session after anything may have changed.
    private void RefreshSettings()
    {
        if (_handed == null) return; // buttons not built yet
        var s = Session.Settings;
        _scheme.Text = "Touch controls:  " + (s.TouchScheme == TouchScheme.Tank ? "Tank" : "Stick");
        _handed.Text = "Stick side:  " + (s.TouchHandedness == Handedness.LeftHanded ? "Left" : "Right");
        _sensitivity.Text = $"Steer sensitivity:  {s.SteerSensitivity:0.00}";
        _deadzone.Text = $"Dead-zone:  {s.ThrottleDeadzone:0.00}";
        _haptics.Text = "Haptics:  " + (s.HapticsEnabled ? "On" : "Off");
        _vfx.Text = "VFX quality:  " + (s.VfxQuality == VfxQuality.High ? "High" : "Low");
        _debugBtn.Text = "Debug overlay:  " + (s.DebugMode ? "On" : "Off");
        _colorblind.Text = "Colour-blind:  " + ColorblindName(s.Colorblind);
        _textScale.Text = $"Text size:  {s.TextScale:0.0}×";
        _reduceMotion.Text = "Reduce motion:  " + (s.ReduceMotion ? "On" : "Off");
        _touchScale.Text = $"Touch size:  {s.TouchScale:0.0}×";
        // The nudge wears the class the game says would fit, until accepted or changed.
        var nudging = Session.SuggestedSpeedClass is { } sc && sc != s.SpeedClass;
        _speedClass.Text = nudging ? $"Speed class:  {s.SpeedClass}   ⟵ try {Session.SuggestedSpeedClass}"
            : $"Speed class:  {s.SpeedClass}";
        _speedClass.SelfModulate = nudging ? UiTheme.Accent : Colors.White;
        _steeringAssist.Text = "Steering assist:  " + (s.SteeringAssist ? "On" : "Off");
        _autoAccel.Text = "Auto-accelerate:  " + (s.AutoAccelerate ? "On" : "Off");
        _brakingAssist.Text = "Braking assist:  " + (s.BrakingAssist ? "On" : "Off");
        _master.Text = $"Master volume:  {s.MasterVolume * 100f:0}%";
        _musicVol.Text = $"Music volume:  {s.MusicVolume * 100f:0}%";
        _sfxVol.Text = $"SFX volume:  {s.SfxVolume * 100f:0}%";
        _ambVol.Text = $"Ambience volume:  {s.AmbienceVolume * 100f:0}%";
    }

    public override void _Ready()
    {
        if (ServerBoot.IsServerMode())
        {
            // Headless listen server: own the run, never reach the UI.
            Callable.From(() => GetTree().ChangeSceneToFile("res://scenes/Server.tscn")).CallDeferred();
            return;
        }
        if (KitPerfBoot.Requested())
        {
            // Kit-scale budget probe — boots straight into the measurement.
            Callable.From(() => KitPerfBoot.Run(this)).CallDeferred();
            return;
        }
        if (RoadFitBoot.Requested())
        {
            // Road-fit verification — dresses the test track, writes the picture + numbers.
            Callable.From(() => RoadFitBoot.Run(this)).CallDeferred();
            return;
        }
        if (TrackLintBoot.Requested())
        {
            // Track-wellformedness sweep — the shippable set, every track, every direction.
            Callable.From(() => TrackLintBoot.Run(this)).CallDeferred();
            return;
        }
        if (System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--online") >= 0)
        {
            // Auto-test shortcut: straight into the server browser.
            Callable.From(() => GetTree().ChangeSceneToFile("res://scenes/Online.tscn")).CallDeferred();
            return;
        }
        if (System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--autodrive") >= 0)
        {
            // Auto-test shortcut: straight into a scripted full lap, no input needed.
            Callable.From(() => GetTree().ChangeSceneToFile("res://scenes/Main.tscn")).CallDeferred();
            return;
        }
        if (System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--spectator") >= 0)
        {
            Callable.From(() => GetTree().ChangeSceneToFile("res://scenes/Spectator.tscn")).CallDeferred();
            return;
        }
        if (System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--host") >= 0)
        {
            // Launched with --host: set up the server and run online so the desktop can host.
            Session.EnsureLoaded();
            Session.PendingHost = new ServerBoot.ServerArgs(Session.Settings.ServerPort,
                Session.SelectedTrackId, 8, Session.Settings.BotCount, "", Session.Profile.DisplayName + "'s Game",
                RaceMode.Standard, Session.Settings.Difficulty);
            Callable.From(() => GetTree().ChangeSceneToFile("res://scenes/Online.tscn")).CallDeferred();
            return;
        }

        InputActions.EnsureRegistered();
        Session.EnsureLoaded();

        GraphicsProbe.EnsureQualityDefault();

        // First launch only: offer the full rig. On relaunch it must sit exactly where it was saved.
        var firstLaunch = !Session.Settings.TutorialSeen;
        if (firstLaunch)
        {
            Session.Settings = Session.Settings with { TutorialSeen = true, SteeringAssist = true, AutoAccelerate = true };
            Session.SaveSettings();
        }

        Theme = UiTheme.Shared;

        // The main menu's music bed plus menu/UI SFX, on its own audio bus so the settings
        // volume sliders can drive levels live.
        _audio = new GodotAudio();
        AddChild(_audio);
        ApplyVolumes();
        _audio.PlayMusic("music-menu");

        LoadTrackList();
        LoadCraftList();

        // Background (part of the UI scene per Control rules).
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(new ColorRect { Color = new Godot.Color(0.06f, 0.08f, 0.12f), AnchorRight = 1, AnchorBottom = 1 });

        // The hover-craft image, faded to a dim backdrop behind everything. Hidden until a texture
        // lands (RefreshBackground), so building / headless runs with no gfx behave as before.
        _bg = new TextureRect { StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
            MouseFilter = MouseFilterEnum.Ignore, Visible = false };
        _bg.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(_bg);
        var dim = new ColorRect { Color = new Godot.Color(0.06f, 0.08f, 0.12f, 0.62f),
            MouseFilter = MouseFilterEnum.Ignore };
        dim.SetAnchorsPreset(LayoutPreset.FullRect);
        AddChild(dim);

        BuildFrontDoor(firstLaunch);
        BuildSettingsBox();
        BuildRaceSetupBox();
        BuildRaceSettings();

        _serverBrowser = new ServerBrowser();
        _serverBrowser.JoinRequested += OnJoinServer;
        _serverBrowser.BackRequested += () => ShowBrowser(false);
        _serverBrowser.HostRequested += () => { ShowBrowser(false); StartHost(); };
        _serverBrowser.DirectRequested += () => { ShowBrowser(false); StartOnline(); };
        _serverBrowser.QuickPlayRequested += () => { ShowBrowser(false); QuickPlay(); };
        AddChild(_serverBrowser);

        // Profile screen — built now, shown when the player taps the profile chip.
        _profileScreen = new ProfileScreen();
        _profileScreen.BackRequested += () => ShowProfile(false);
        // The ghost chooser hands back a track and the player whose run it is.
        _profileScreen.RaceGhostRequested += (track, playerId) =>
        {
            _pendingRivalPlayerId = playerId;
            Session.Settings = Session.Settings with
            {
                Mode = RaceMode.TimeTrial, TimeTrial = true, Direction = TrackDirection.Forward
            };
            SelectTrackById(track);
            ShowProfile(false);
            StartRace();
        };
        AddChild(_profileScreen);

        // Garage screen — built now, shown on request.
        _garageScreen = new GarageScreen();
        _garageScreen.BackRequested += () => ShowGarage(false);
        AddChild(_garageScreen);

        // Development-graph full-screen page.
        _graphScreen = new GraphScreen();
        _graphScreen.BackRequested += () => ShowGraph(false);
        // Picking a track in the graph map selects it and closes the overlay.
        _graphScreen.TrackChosen += id => { SelectTrackById(id); ShowGraph(false); };
        // The graph map's primary action: that track, and go racing.
        _graphScreen.RaceRequested += id => { SelectTrackById(id); ShowGraph(false); StartRace(); };
        AddChild(_graphScreen);

        _quickPlay = new HttpRequest();
        AddChild(_quickPlay);
        _quickPlay.RequestCompleted += OnQuickPlayServers;

        Refresh();
        RefreshSettings();
        RefreshBackground();
        RefreshMap();
        RefreshCraftStage();
        _raceButton.GrabFocus();

        // Auto-test shortcut: land on the server browser.
        if (System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--browse") >= 0)
            Callable.From(() => ShowBrowser(true)).CallDeferred();
        // Auto-test shortcut: land on the profile screen (loaded with demo data).
        else if (System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--profile-demo") >= 0)
            Callable.From(() => { SeedMasteryDemo(); ShowProfile(true); }).CallDeferred();
        else if (System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--profile") >= 0)
            Callable.From(() => ShowProfile(true)).CallDeferred();
        // Auto-test shortcuts: land on the garage.
        else if (System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--garage-pick") is var gp and >= 0)
        {
            // Open the picker over the screen (arg: which part — weapon|paint|...).
            Callable.From(() => { ShowGarage(true);
                var args = OS.GetCmdlineUserArgs();
                var slot = gp + 1 < args.Length ? args[gp + 1] : "weapon";
                Callable.From(() => _garageScreen.OpenPickerForTesting(slot)).CallDeferred(); }).CallDeferred();
        }
        // Auto-test shortcut: open the paint picker in the live dialog.
        else if (System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--garage-paint") >= 0)
        {
            Callable.From(() => { ShowGarage(true);
                Callable.From(() => _garageScreen.OpenPaintForTesting()).CallDeferred(); }).CallDeferred();
        }
        else if (System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--garage-demo") >= 0)
        {
            Callable.From(() => { SeedGarageDemo(); ShowGarage(true); DeferGarageScroll(); }).CallDeferred();
        }
        // Same verification path with the saved profile untouched.
        else if (System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--garage") >= 0)
            Callable.From(() => { ShowGarage(true); DeferGarageScroll(); }).CallDeferred();
        else if (System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--trackmap") >= 0)
            Callable.From(() => ShowGraph(true)).CallDeferred();
        else if (System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--racesetup") >= 0)
            Callable.From(() => ShowRaceSetup(true)).CallDeferred();
        else if (System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--trackpreview") >= 0)
        {
            // Capture aid: open the standalone TrackPreview over the track named by --track.
            var args = OS.GetCmdlineUserArgs();
            var id = System.Array.IndexOf(args, "--track") is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : Session.SelectedTrackId;
            Callable.From(() => { _frontDoor.Visible = false; _graphScreen.PreviewTrack(id); }).CallDeferred();
        }
        else if (System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--upgradepreview") >= 0)
        {
            // Capture aid: open the standalone UpgradePreview with a live upgrade.
            var args = OS.GetCmdlineUserArgs();
            var id = System.Array.IndexOf(args, "--id") is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : "";
            Callable.From(() => { _frontDoor.Visible = false; _graphScreen.PreviewUpgrade(id); }).CallDeferred();
        }
        else if (System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--researchpreview") >= 0)
        {
            var args = OS.GetCmdlineUserArgs();
            var id = System.Array.IndexOf(args, "--id") is var i && i >= 0 && i + 1 < args.Length ? args[i + 1] : "";
            Callable.From(() => { _frontDoor.Visible = false; _graphScreen.PreviewResearch(id); }).CallDeferred();
        }

        // Verification aid: --capture-menu <dir> grabs one frame of this menu to <dir>/menu.png
        // — options built above, theming applied, nothing obscuring it — then quits.
        var cm = System.Array.IndexOf(OS.GetCmdlineUserArgs(), "--capture-menu");
        if (cm >= 0)
        {
            var args = OS.GetCmdlineUserArgs();
            _capMenuDir = cm + 1 < args.Length ? args[cm + 1] : "user://menu-shots";
            _capMenuFrames = 40;
        }

    }
    // Static capture of the assembled menu, taken once enough frames have rendered after _Ready.
    private void CaptureMenuTo(string dir)
    {
        try
        {
            var abs = ProjectSettings.GlobalizePath(dir);
            DirAccess.MakeDirRecursiveAbsolute(abs);
            var img = GetViewport().GetTexture().GetImage();
            if (img == null || img.GetWidth() == 0) { GD.PushWarning("[capture-menu] empty viewport"); return; }
            var path = abs.TrimEnd('/', '\\') + "/menu.png";
            var err = img.SavePng(path);
            GD.Print(err == Error.Ok ? $"[capture-menu] → {path}" : $"[capture-menu] save failed ({err})");
        }
        catch (System.Exception e) { GD.PushWarning("[capture-menu] " + e.Message); }
    }

    // The garage screen lays out asynchronously, so a synchronous scroll races it; give Godot
    // time to do the layout first. No-op without --garage-scroll.
    private void DeferGarageScroll()
    {
        var args = OS.GetCmdlineUserArgs();
        var idx = System.Array.IndexOf(args, "--garage-scroll");
        if (idx < 0) return;
        var frac = idx + 1 < args.Length && float.TryParse(args[idx + 1], System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var f) ? f : 0f;
        GetTree().CreateTimer(0.3).Timeout += () => _garageScreen.ScrollToForTesting(frac);
    }

    // Build mastery on every track so the profile screen's demo verification has several
    // tiers showing. The profile screen caches its source, so it must open after this.
    private void SeedMasteryDemo()
    {
        var p = Session.Profile;
        p.AddCoins(5_000);
        var ids = GameContent.ListTracks();
        for (var i = 0; i < ids.Count; i++)
        {
            var races = i == 0 ? 12 : i == 1 ? 6 : i == 2 ? 3 : i % 3;
            for (var r = 0; r < races; r++) p.RecordTrackRace(ids[i]);
        }
        if (ids.Count > 0)
            for (var t = 0; t < 5; t++) MasteryRules.Claim(p, ids[0]);
        if (ids.Count > 1) MasteryRules.Claim(p, ids[1]);
    }

    // Auto-test only: a seeded player with every craft, a few engine upgrades bought / copied,
    // two research items done and one engine part-way through its install, so a screenshot
    // shows upgrades bought, copies and work in progress. Runs before the screen.
    private void SeedGarageDemo()
    {
        var p = Session.Profile;
        p.AddCoins(40_000);
        foreach (var c in GameContent.ListCraft()) p.OwnCraft(c);
        p.PurchaseUpgrade("engine-1");   // owned (not equipped — engine-2 is)
        p.AddUpgradeCopy("engine-1");    // ×2 and the gauge's Spare count reads it
        p.PurchaseUpgrade("engine-2");   // equipped — the row reads "Equipped"
        p.PurchaseUpgrade("engine-3");
        p.Research("res-munitions");
        p.Research("res-plasma");
        // One mid-install (auto-test: screenshot of the card with its progress).
        p.BeginEngineering("engine-4", 3);
    }

    // What this build actually shipped. Godot's version feature tags are populated only for
    // exported builds, so read the assembly's own informational version instead, dropping
    // the SourceLink commit SHA: the player needs a version, not a SHA.
    internal static string AppVersion()
    {
        var info = System.Reflection.CustomAttributeExtensions
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>(typeof(MainMenu).Assembly)
            ?.InformationalVersion;
        if (string.IsNullOrEmpty(info)) info = typeof(MainMenu).Assembly.GetName().Version?.ToString() ?? "?";
        var plus = info.IndexOf('+');
        return "v" + (plus >= 0 ? info[..plus] : info);
    }

    private static void Pin(Control c, float ax, float ay, Godot.Vector2 margin)
    {
        c.AnchorLeft = c.AnchorRight = ax; c.AnchorTop = c.AnchorBottom = ay;
        c.GrowHorizontal = ax < 0.5f ? GrowDirection.End : ax > 0.5f ? GrowDirection.Begin : GrowDirection.Both;
        c.GrowVertical = ay < 0.5f ? GrowDirection.End : ay > 0.5f ? GrowDirection.Begin : GrowDirection.Both;
        c.OffsetLeft = c.OffsetRight = ax < 0.5f ? margin.X : ax > 0.5f ? -margin.X : 0;
        c.OffsetTop = c.OffsetBottom = ay < 0.5f ? margin.Y : ay > 0.5f ? -margin.Y : 0;
    }

    // Line icons from assets/icons. Loaded per call: these are deduplicated resources.
    private static Texture2D? Icon(string name) =>
        GD.Load<Texture2D>("res://assets/icons/" + name + ".svg");

    private void StartRace()
    {
        var track = TryLoadTrack(Session.SelectedTrackId);
        if (track is not null)
        {
            switch (UnlockRules.Evaluate(track, Session.Profile))
            {
                case UnlockState.Purchasable:
                    if (UnlockRules.TryPurchase(track, Session.Profile))
                    {
                        Session.SaveProfile();
                        Refresh();
                    }
                    return; // purchasing is one action, not also a race start
                case UnlockState.Locked or UnlockState.Visible:
                    return; // not earned yet
            }
            // Charged at the moment of decision — the countdown runs on knowing you paid.
            var fee = EconomyRules.EntryFee(track, Session.Profile);
            if (fee > 0)
            {
                if (!Session.Profile.TrySpend(fee))
                {
                    Refresh(); // stale balance on screen: correct it, charge nothing
                    return;
                }
                Session.SaveProfile();
                Refresh();
            }
        }
        Session.SaveSettings();
        PrepareRivalThenLaunch(() => BeginLoad("res://scenes/Main.tscn"));
    }

    private void StartTutorial()
    {
        // Idempotent: make sure saved settings are in before the tutorial rig overrides them.
        Session.EnsureLoaded();
        SelectTrackById("track-01");
        Session.Settings = Session.Settings with
        {
            Mode = RaceMode.Standard, TimeTrial = false, Direction = TrackDirection.Forward,
            SteeringAssist = true, AutoAccelerate = true, BrakingAssist = true
        };
        Session.TutorialActive = true;
        StartRace();
    }

    // Time Trial, and Standard when the toggle is on, race a recorded run of the effective
    // (mirror-aware) route. The entry is written under the per-track rival key
    // (GhostClient.RivalKey) before the run opens, so the replay is Main's only input.
    private void PrepareRivalThenLaunch(System.Action launch)
    {
        var s = Session.Settings;
        var trackKey = TrackRoutes.EffectiveId(Session.SelectedTrackId, s.Direction);
        var picked = _pendingRivalPlayerId;
        if (picked is not null)
        {
            ClearPendingRival();
            // A rival the player actually picked.
            GhostClient.FetchPlayer(this, trackKey, picked, _ => launch());
            return;
        }
        var ghostRace = s.Mode == RaceMode.TimeTrial
            || (s.Mode == RaceMode.Standard && s.GhostInStandard);
        if (!ghostRace) { launch(); return; }

        switch (s.GhostRival)
        {
            case RaceGhostRival.SecondPlace or RaceGhostRival.ThirdPlace:
                var rank = s.GhostRival == RaceGhostRival.SecondPlace ? 1 : 2;
                GhostClient.FetchTop(this, trackKey, rank + 1, ranked =>
                {
                    if (ranked is null || ranked.Count <= rank)
                        // Rank unfilled: the player's own best.
                        GhostClient.FetchBest(this, trackKey,
                            ok => { if (!ok) Session.Storage.Save(GhostClient.RivalKey(trackKey), ""); launch(); });
                    else
                        // The ranked rival's own ghost, cached under the rival key.
                        GhostClient.FetchPlayer(this, trackKey, ranked[rank].PlayerId,
                            ok => { if (!ok) Session.Storage.Save(GhostClient.RivalKey(trackKey), ""); launch(); });
                });
                return;
            case RaceGhostRival.PersonalBest:
                // No downloaded rival: an empty entry so nothing stale is replayed.
                Session.Storage.Save(GhostClient.RivalKey(trackKey), "");
                launch();
                return;
        }
        // The player's own best; nothing fetchable clears the entry.
        GhostClient.FetchBest(this, trackKey,
            ok => { if (!ok) Session.Storage.Save(GhostClient.RivalKey(trackKey), ""); launch(); });
    }

    private void StartOnline()
    {
        CommitServerField();
        Session.SaveSettings();
        BeginLoad("res://scenes/Online.tscn");
    }

    private void StartHost()
    {
        Session.PendingHost = new ServerBoot.ServerArgs(Session.Settings.ServerPort,
            Session.SelectedTrackId, 8, Session.Settings.BotCount, "", Session.Profile.DisplayName + "'s Game",
            RaceMode.Standard, Session.Settings.Difficulty);
        Session.SaveSettings();
        BeginLoad("res://scenes/Online.tscn");
    }

    // Fetch the live roster and join the most-populated open server. No usable server falls
    // back to the online screen.
    private void QuickPlay()
    {
        var url = Session.Settings.DiscoveryUrl.TrimEnd('/');
        if (string.IsNullOrWhiteSpace(url)) { StartOnline(); return; }
        // A request that cannot start also falls back to the online screen.
        if (_quickPlay.Request(url + "/servers") != Error.Ok) StartOnline();
    }

    // Most players first, name as the tie-break; a full room is skipped.
    private void OnQuickPlayServers(long result, long code, string[] headers, byte[] body)
    {
        if (result != (long)HttpRequest.Result.Success || code != 200L) { StartOnline(); return; }
        ServerInfo[]? servers;
        try { servers = JsonSerializer.Deserialize<ServerInfo[]>(Encoding.UTF8.GetString(body), QuickPlayJson); }
        catch (JsonException) { servers = null; }
        ServerInfo? pick = null;
        foreach (var s in servers ?? [])
            if (s.Players < s.MaxPlayers && (pick is null || s.Players > pick.Players
                || (s.Players == pick.Players && string.CompareOrdinal(s.Name, pick.Name) < 0))) pick = s;
        if (pick is not null) OnJoinServer(pick.Host, pick.Port);
        else StartOnline();
    }

    private void BeginLoad(string scenePath)
    {
        if (_loadingScene != null) return;
        _loadingScene = scenePath;
        ShowLoadingOverlay();
        if (ResourceLoader.LoadThreadedRequest(scenePath, "", false, ResourceLoader.CacheMode.Reuse) != Error.Ok)
        {
            GetTree().ChangeSceneToFile(scenePath);
            _loadingScene = null;
        }
    }

    public override void _Process(double delta)
    {
        // Android: the race scene stalls the main thread on load, which Android flags as "does not respond" and kills.
        // Loading it on a background thread keeps the UI responsive (the overlay stays animated and ANR detection passes).
        if (_capMenuDir != null && --_capMenuFrames <= 0) { var d = _capMenuDir; _capMenuDir = null; CaptureMenuTo(d); GetTree().Quit(); return; }
        if (_loadingScene == null) return;
        var status = ResourceLoader.LoadThreadedGetStatus(_loadingScene);
        switch (status)
        {
            case ResourceLoader.ThreadLoadStatus.Loaded:
                var scene = (PackedScene)ResourceLoader.LoadThreadedGet(_loadingScene);
                _loadingScene = null;
                GetTree().ChangeSceneToPacked(scene);
                break;
            case ResourceLoader.ThreadLoadStatus.Failed:
            case ResourceLoader.ThreadLoadStatus.InvalidResource:
                var failed = _loadingScene;
                _loadingScene = null;
                GetTree().ChangeSceneToFile(failed);
                break;
        }
    }

    private void ShowLoadingOverlay()
    {
        _loadingOverlay = new ColorRect { Color = new Godot.Color(0.04f, 0.05f, 0.08f, 0.85f) };
        _loadingOverlay.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _loadingOverlay.MouseFilter = MouseFilterEnum.Stop; // swallow taps while loading
        var t = Title("LOADING…", 40, new Godot.Color(0.7f, 0.85f, 1f));
        t.SetAnchorsAndOffsetsPreset(LayoutPreset.Center);
        _loadingOverlay.AddChild(t);
        AddChild(_loadingOverlay);
    }
}
