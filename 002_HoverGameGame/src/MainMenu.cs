/*
 * Builds the main menu's control tree in code: a front screen of widgets pinned around a central
 * craft preview and a track minimap, a race settings dialog, and a scrolling settings panel that
 * starts hidden. Each builder creates its nodes, keeps the ones that later code updates in
 * nullable fields, and wires button presses and swipe or tap gestures to handlers such as
 * CycleCraft, CycleTrack, ShowGarage and StartRace. Settings changes replace Session.Settings with
 * a modified copy. Some handlers dereference fields with `!`, so both BuildFrontDoor and
 * BuildRaceSettings must have run before the race settings button is pressed or that dialog is
 * closed. The refresh methods read the selected craft and track from Session and return quietly
 * when their target widget has not been built.
 */
using System;
using Godot;
using HoverGame.Core.Content;
using HoverGame.Core.Settings;
using HoverGame.Game.Adapters;
using HoverGame.Game.Ui;

namespace HoverGame.Game;

public partial class MainMenu : Control
{
    private int _trackIndex;
    private int _craftIndex;
    /// <summary>
    /// Every widget field is nullable because it is only assigned once its builder method runs, and
    /// code that reads these fields either checks for null or relies on that builder having run
    /// first.
    /// </summary>
    private GodotAudio? _audio;
    private Button? _difficulty;
    private Button? _opponents;
    private Button? _botCharacter;
    private Button? _mode;
    private Label? _best;
    private Label? _coins;
    private Label? _lockInfo;
    private Label? _trackLabel;
    private Label? _craftLabel;
    private CraftStage? _craftStage;
    private Minimap? _map;
    private RaceSettingsDialog? _raceSettings;
    private string? _capMenuDir;
    private int _capMenuFrames;
    private VBoxContainer? _settingsBox;
    private Button? _raceButton;

    // Settings widgets.
    private Button? _scheme;
    private Button? _handed, _sensitivity, _deadzone, _haptics, _vfx, _debugBtn;
    private Button? _colorblind, _textScale, _reduceMotion, _touchScale;
    private Button? _steeringAssist, _autoAccel, _brakingAssist, _speedClass;
    private LineEdit? _serverHost;
    private LineEdit? _serverPort;
    private LineEdit? _discoveryUrl;
    private ServerBrowser? _serverBrowser;
    private HttpRequest? _quickPlay;
    private ProfileScreen? _profileScreen;
    private GarageScreen? _garageScreen;
    private GraphScreen? _graphScreen;
    private Button? _master, _musicVol, _sfxVol, _ambVol;
    private ScrollContainer? _settingsScroll;
    private ScrollContainer? _raceSetupScroll;
    private VBoxContainer? _raceSetupBox;
    private Button? _lapsBtn, _directionBtn, _setupChar, _oppCraft;
    private Button? _fuelBtn, _damageBtn, _collisionsBtn, _aidsBtn, _chaseBtn, _ghostOverlayBtn, _browseRivalsBtn;
    private PopupMenu? _rivalPopup;
    private string? _pendingRivalPlayerId;
    private string? _pendingRivalName;
    private string? _pendingRivalKey;
    private Button? _weatherBtn, _todBtn;
    private Control? _frontDoor;
    private Control? _kbSpacer;

    private TextureRect? _bg;
    private Button? _muteBtn;
    private string? _loadingScene;
    private Control? _loadingOverlay;

    /// <summary>
    /// Everything goes under one full-rect container, kept in _frontDoor, so the whole front screen
    /// can be reached through a single node. Its mouse filter is Ignore, so empty areas of the
    /// screen do not swallow clicks meant for the controls beneath it.
    /// </summary>
    private void BuildFrontDoor(bool firstRun)
    {
        _frontDoor = new Control { MouseFilter = MouseFilterEnum.Ignore };
        _frontDoor.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(_frontDoor);

        var banner = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        var mark = GD.Load<Texture2D>("res://assets/brand/mark.png");
        // The brand mark is optional: if the texture does not load, the banner simply starts with
        // the title text.
        if (mark is not null)
            banner.AddChild(new TextureRect
            {
                Texture = mark,
                CustomMinimumSize = new Vector2(0, 54),
                ExpandMode = TextureRect.ExpandModeEnum.FitWidthProportional,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
                SizeFlagsHorizontal = SizeFlags.ShrinkCenter,
                MouseFilter = MouseFilterEnum.Ignore,
            });
        banner.AddChild(Title("TERATORN", 52, UiTheme.Accent));
        banner.AddChild(Title("The track fights back.", 16, UiTheme.Ember));
        // The beginner hint line is only added when the caller passes firstRun, so returning
        // players see just the title and the tagline.
        if (firstRun)
            banner.AddChild(Title("Beginner aids are ON. New here? Try TUTORIAL on the left.", 13,
                new Color(0.6f, 0.9f, 1f, 1f)));
        Pin(banner, 0.5f, 0f, new Vector2(0, 12));
        _frontDoor.AddChild(banner);

        // Centre hero: craft preview with swipe overlay.
        _craftStage = new CraftStage(new Vector2I(520, 440)) { MouseFilter = MouseFilterEnum.Ignore };
        Pin(_craftStage, 0.5f, 0.5f, Vector2.Zero);
        _frontDoor.AddChild(_craftStage);

        var craftGesture = new GestureArea { CustomMinimumSize = new Vector2(360, 300) };
        Pin(craftGesture, 0.5f, 0.5f, Vector2.Zero);
        // A swipe passes its direction value straight to CycleCraft. A tap opens the garage
        // instead, so one area serves both browsing and detail.
        craftGesture.Swiped += d => CycleCraft(d);
        craftGesture.Tapped += () => ShowGarage(true);
        _frontDoor.AddChild(craftGesture);

        // Craft name centred below the hero craft.
        var craftText = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        craftText.AddThemeConstantOverride("separation", 0);
        _craftLabel = Title("", 18, Colors.White);
        craftText.AddChild(_craftLabel);
        craftText.AddChild(Title("swipe to change · tap for garage", 12, new Color(1, 1, 1, 0.5f)));
        Pin(craftText, 0.5f, 0.5f, Vector2.Zero);
        // These offsets are set after Pin, so they replace whatever vertical offsets Pin applied.
        // Setting top and bottom to the same 188 shifts the block 188 pixels below the centre
        // anchor without fixing its height.
        craftText.OffsetTop = 188;
        craftText.OffsetBottom = 188;
        _frontDoor.AddChild(craftText);

        // Track showcase, angled on the right.
        var trackGesture = new GestureArea { CustomMinimumSize = new Vector2(280, 232) };
        var trackStack = new VBoxContainer();
        trackStack.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        trackStack.AddThemeConstantOverride("separation", 4);
        trackStack.MouseFilter = MouseFilterEnum.Ignore;
        _trackLabel = Title("", 18, UiTheme.Ember);
        trackStack.AddChild(_trackLabel);
        _map = new Minimap { SizeFlagsVertical = SizeFlags.ExpandFill, MouseFilter = MouseFilterEnum.Ignore };
        // Redrawing on Resized means the track line is rebuilt whenever the minimap's size
        // changes, such as on its first layout pass, and not only when the track selection
        // changes.
        _map.Resized += RefreshMapLine;
        trackStack.AddChild(_map);
        trackStack.AddChild(Title("swipe to change · tap for track map", 11, new Color(1, 1, 1, 0.5f)));
        trackGesture.AddChild(trackStack);
        trackGesture.Swiped += d => CycleTrack(d);
        trackGesture.Tapped += () => ShowGraph(true);
        // The track frame uses 7 and the left button frame below uses -7, so the two side panels
        // lean in mirrored directions.
        var trackFrame = new AngledFrame(7f, UiTheme.Ember);
        trackFrame.AddChild(trackGesture);
        Pin(trackFrame, 1f, 0.5f, new Vector2(40, 70));
        _frontDoor.AddChild(trackFrame);

        // Best-time readout on the right, under the track showcase.
        _best = Title("", 18, UiTheme.Gold);
        var bestFrame = new PanelContainer();
        bestFrame.AddThemeStyleboxOverride("panel", UiTheme.NeonPanel(UiTheme.Gold, 0.5f));
        bestFrame.AddChild(_best);
        Pin(bestFrame, 1f, 0.5f, new Vector2(40, 0));
        // As with the craft caption, the shared 188 offset puts the best-time panel level with the
        // text under the craft preview.
        bestFrame.OffsetTop = 188;
        bestFrame.OffsetBottom = 188;
        _frontDoor.AddChild(bestFrame);

        // Left box: garage, track map, tutorial.
        var leftBox = new VBoxContainer { CustomMinimumSize = new Vector2(210, 0) };
        leftBox.AddThemeConstantOverride("separation", 8);
        var garageBtn = MenuButton("GARAGE");
        garageBtn.Pressed += () => ShowGarage(true);
        leftBox.AddChild(garageBtn);
        var mapBtn = MenuButton("TRACK MAP");
        mapBtn.Pressed += () => ShowGraph(true);
        leftBox.AddChild(mapBtn);
        var tutorialBtn = MenuButton("TUTORIAL");
        tutorialBtn.Pressed += StartTutorial;
        leftBox.AddChild(tutorialBtn);
        var leftFrame = new AngledFrame(-7f, UiTheme.Accent);
        leftFrame.AddChild(leftBox);
        Pin(leftFrame, 0f, 0.5f, new Vector2(40, 0));
        _frontDoor.AddChild(leftFrame);

        // Cockpit overlay at High VFX quality only.
        if (Session.Settings.VfxQuality == VfxQuality.High)
        {
            var overlay = new CockpitOverlay();
            overlay.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
            _frontDoor.AddChild(overlay);
        }

        // Settings, top-left, upper corner.
        var settingsButton = UiTheme.IconButton(Icon("settings"), 48, 26);
        settingsButton.TooltipText = "Settings";
        settingsButton.Pressed += () => ShowSettings(true);
        Pin(settingsButton, 0f, 0f, new Vector2(16, 16));
        _frontDoor.AddChild(settingsButton);

        // Quit, top-right, upper corner.
        var quitButton = UiTheme.IconButton(Icon("quit"), 48, 26);
        quitButton.TooltipText = "Quit";
        // The quit button calls SceneTree.Quit directly, with no confirmation step.
        quitButton.Pressed += () => GetTree().Quit();
        Pin(quitButton, 1f, 0f, new Vector2(16, 16));
        _frontDoor.AddChild(quitButton);

        // Coins, top-left lower.
        var coinsStack = new VBoxContainer { MouseFilter = MouseFilterEnum.Ignore };
        coinsStack.AddThemeConstantOverride("separation", 0);
        var coinsIcon = new TextureRect
        {
            Texture = Icon("coins"),
            CustomMinimumSize = new Vector2(26, 26),
            ExpandMode = TextureRect.ExpandModeEnum.FitWidthProportional,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            SizeFlagsHorizontal = SizeFlags.ShrinkCenter,
            Modulate = UiTheme.Gold, MouseFilter = MouseFilterEnum.Ignore,
        };
        coinsStack.AddChild(coinsIcon);
        _coins = Title("", 18, UiTheme.Gold);
        coinsStack.AddChild(_coins);
        Pin(coinsStack, 0f, 0f, new Vector2(20, 78));
        _frontDoor.AddChild(coinsStack);

        // Online and mute, bottom-left.
        var socialRow = new HBoxContainer();
        socialRow.AddThemeConstantOverride("separation", 8);
        var browserButton = UiTheme.IconButton(Icon("online"), 48, 26);
        browserButton.TooltipText = "Online game";
        browserButton.Pressed += () => ShowBrowser(true);
        socialRow.AddChild(browserButton);
        _muteBtn = UiTheme.IconButton(Icon("sound-on"), 48, 26);
        _muteBtn.TooltipText = "Mute";
        _muteBtn.Pressed += ToggleMute;
        socialRow.AddChild(_muteBtn);
        Pin(socialRow, 0f, 1f, new Vector2(16, 16));
        _frontDoor.AddChild(socialRow);
        // Called right after _muteBtn is assigned, so the button's first appearance matches the
        // current mute state and not just the default sound-on icon.
        RefreshMuteButton();

        // Profile, bottom-right.
        var profileButton = UiTheme.IconButton(Icon("profile"), 48, 26);
        profileButton.TooltipText = "Profile & badges";
        profileButton.Pressed += () => ShowProfile(true);
        Pin(profileButton, 1f, 1f, new Vector2(16, 16));
        _frontDoor.AddChild(profileButton);

        // Race settings, plus single main RACE action, bottom-center.
        var actionRow = new HBoxContainer();
        actionRow.AddThemeConstantOverride("separation", 10);
        actionRow.Alignment = BoxContainer.AlignmentMode.Center;

        var raceSettingsButton = UiTheme.IconButton(Icon("tune"), 48, 26);
        raceSettingsButton.TooltipText = "Race settings";
        // The `!` assumes BuildRaceSettings has already created the dialog by the time this button
        // can be pressed.
        raceSettingsButton.Pressed += () => _raceSettings!.Open();
        actionRow.AddChild(raceSettingsButton);

        _raceButton = MenuButton("RACE");
        // The font size goes through UiTheme.Scaled, so the main action follows the theme's
        // scaling instead of a fixed 30.
        _raceButton.AddThemeFontSizeOverride("font_size", UiTheme.Scaled(30));
        _raceButton.CustomMinimumSize = new Vector2(220, 56);
        _raceButton.Pressed += StartRace;
        actionRow.AddChild(_raceButton);

        Pin(actionRow, 0.5f, 1f, new Vector2(0, 20));
        _frontDoor.AddChild(actionRow);

        _lockInfo = Title("", 14, new Color(1, 0.6f, 0.55f));
        Pin(_lockInfo, 0.5f, 1f, Vector2.Zero);
        // Equal negative offsets place the lock message 86 pixels above the bottom anchor, just
        // over the action row.
        _lockInfo.OffsetTop = -86;
        _lockInfo.OffsetBottom = -86;
        _frontDoor.AddChild(_lockInfo);
    }

    /// <summary>
    /// Only the dialog and its four cycle buttons are created here. The buttons start with empty
    /// captions, so they show no text until a caption is assigned to them.
    /// </summary>
    private void BuildRaceSettings()
    {
        _raceSettings = new RaceSettingsDialog();
        _raceSettings.MoreOptionsRequested += () => ShowRaceSetup(true);
        // When the dialog closes, focus goes back to the RACE button, so keyboard or gamepad
        // navigation continues from the main action. This needs BuildFrontDoor to have created
        // _raceButton.
        _raceSettings.Closed += () => _raceButton!.GrabFocus();
        AddChild(_raceSettings);

        // Each cycle button forwards its direction value to the matching Cycle method, which is
        // what changes the setting behind it.
        _difficulty = CycleButton.Make("", d => CycleDifficulty(d));
        _raceSettings.Content.AddChild(_difficulty);
        _opponents = CycleButton.Make("", d => CycleOpponents(d));
        _raceSettings.Content.AddChild(_opponents);
        _botCharacter = CycleButton.Make("", d => CycleBotCharacter(d));
        _raceSettings.Content.AddChild(_botCharacter);
        _mode = CycleButton.Make("", d => CycleMode(d));
        _raceSettings.Content.AddChild(_mode);
    }

    /// <summary>
    /// The null-conditional call makes this do nothing when the front screen, and so the stage, has
    /// not been built.
    /// </summary>
    private void RefreshCraftStage() => _craftStage?.SetCraft(Session.SelectedCraftId);

    /// <summary>
    /// This only guards and then delegates, so both entry points draw the track the same way.
    /// </summary>
    private void RefreshMap()
    {
        if (_map is null) return;
        RefreshMapLine();
    }

    private void RefreshMapLine()
    {
        if (_map is null) return;
        // The track is loaded again from its id on every call, including every minimap resize.
        var data = TryLoadTrack(Session.SelectedTrackId);
        // At least two waypoints are needed to draw a line. With a null result or a single
        // waypoint the method returns and leaves whatever line the minimap already showed.
        if (data is null || data.Waypoints.Count < 2) return;
        // The track's Loop flag is passed through, so the minimap can close the path for circuits
        // and leave point-to-point tracks open.
        _map.SetTrack(data.Waypoints, UiTheme.Ember, data.Loop);
    }

    private void RefreshBackground() => ShowBrandBackdrop();

    private void ShowBrandBackdrop()
    {
        // Nothing happens until the background rect exists.
        if (_bg is null) return;
        var backdrop = GD.Load<Texture2D>("res://assets/brand/hero-backdrop.png");
        // If the backdrop texture loads, it is shown and the method returns early. If the load
        // yields null, the background rect is hidden instead of keeping a stale or empty texture.
        if (backdrop is not null) { _bg.Texture = backdrop; _bg.Visible = true; return; }
        _bg.Visible = false;
    }

    private void BuildSettingsBox()
    {
        // CenteredScroll returns the inner box and gives back the scroll container through `out`.
        // The scroll container is hidden at once, so the settings panel is built up front but
        // stays out of view until ShowSettings opens it.
        _settingsBox = MenuLayout.CenteredScroll(this, 440, 14, out _settingsScroll);
        _settingsScroll!.Visible = false;
        _settingsBox.AddChild(Title("SETTINGS", 48, new Color(0.55f, 0.85f, 1f)));
        _settingsBox.AddChild(Title(AppVersion(), 14, new Color(1, 1, 1, 0.45f)));
        var ps = Session.Stats;
        // The stats line is built once, when the panel is built, so it shows the values
        // Session.Stats held at that moment. For example, 12345 metres becomes 12.345 and is shown
        // as "12.3 km driven".
        _settingsBox.AddChild(Title(
            $"Races {ps.RacesFinished}/{ps.RacesStarted}   Wins {ps.Wins}   Podiums {ps.Podiums}\n" +
            $"{ps.DistanceMetres / 1000.0:0.0} km driven   {FormatPlaytime(ps.PlaySeconds)} played",
            14, new Color(1, 1, 1, 0.55f)));

        _settingsBox.AddChild(new HSeparator());

        // Like the race settings buttons, these start with empty captions and get their text
        // separately. Each one forwards its direction value to the matching Cycle or Toggle
        // method.
        _scheme = CycleButton.Make("", d => CycleScheme(d));
        _settingsBox.AddChild(_scheme);
        _handed = CycleButton.Make("", d => CycleHandedness(d));
        _settingsBox.AddChild(_handed);
        _sensitivity = CycleButton.Make("", d => CycleSensitivity(d));
        _settingsBox.AddChild(_sensitivity);
        _deadzone = CycleButton.Make("", d => CycleDeadzone(d));
        _settingsBox.AddChild(_deadzone);
        _haptics = CycleButton.Make("", d => ToggleHaptics(d));
        _settingsBox.AddChild(_haptics);
        _vfx = CycleButton.Make("", d => ToggleVfx(d));
        _settingsBox.AddChild(_vfx);
        _debugBtn = CycleButton.Make("", d => ToggleDebug(d));
        _settingsBox.AddChild(_debugBtn);

        _colorblind = CycleButton.Make("", d => CycleColorblind(d));
        _settingsBox.AddChild(_colorblind);
        _textScale = CycleButton.Make("", d => CycleTextScale(d));
        _settingsBox.AddChild(_textScale);
        _reduceMotion = CycleButton.Make("", d => ToggleReduceMotion(d));
        _settingsBox.AddChild(_reduceMotion);
        _touchScale = CycleButton.Make("", d => CycleTouchScale(d));
        _settingsBox.AddChild(_touchScale);

        _settingsBox.AddChild(new HSeparator());
        _speedClass = CycleButton.Make("", d => CycleSpeedClass(d));
        _settingsBox.AddChild(_speedClass);
        _steeringAssist = CycleButton.Make("", d => ToggleSteeringAssist(d));
        _settingsBox.AddChild(_steeringAssist);
        _autoAccel = CycleButton.Make("", d => ToggleAutoAccelerate(d));
        _settingsBox.AddChild(_autoAccel);
        _brakingAssist = CycleButton.Make("", d => ToggleBrakingAssist(d));
        _settingsBox.AddChild(_brakingAssist);

        // Session.Settings.MasterVolume is read inside the lambda, so each press starts from the
        // current value and not one captured at build time. The setter lambda makes a changed copy
        // with `with` and assigns it back to Session.Settings. The other three volume buttons
        // follow the same pattern for their own field.
        _master = CycleButton.Make("", d => CycleVolume(v => Session.Settings = Session.Settings with { MasterVolume = v }, Session.Settings.MasterVolume, d));
        _settingsBox.AddChild(_master);
        _musicVol = CycleButton.Make("", d => CycleVolume(v => Session.Settings = Session.Settings with { MusicVolume = v }, Session.Settings.MusicVolume, d));
        _settingsBox.AddChild(_musicVol);
        _sfxVol = CycleButton.Make("", d => CycleVolume(v => Session.Settings = Session.Settings with { SfxVolume = v }, Session.Settings.SfxVolume, d));
        _settingsBox.AddChild(_sfxVol);
        _ambVol = CycleButton.Make("", d => CycleVolume(v => Session.Settings = Session.Settings with { AmbienceVolume = v }, Session.Settings.AmbienceVolume, d));
        _settingsBox.AddChild(_ambVol);

        _settingsBox.AddChild(ServerRow());
        _settingsBox.AddChild(DiscoveryRow());

        _settingsBox.AddChild(new HSeparator());
        var back = MenuButton("BACK");
        // Both text fields are committed before the panel is hidden, so values typed into the
        // server and discovery fields are saved on BACK even if they were never confirmed
        // separately.
        back.Pressed += () => { CommitServerField(); CommitDiscoveryField(); ShowSettings(false); };
        _settingsBox.AddChild(back);

        // An empty control is added as the last child and kept in _kbSpacer, so other code can
        // reach the bottom of the scroll content.
        _kbSpacer = new Control();
        _settingsBox.AddChild(_kbSpacer);
    }
}
