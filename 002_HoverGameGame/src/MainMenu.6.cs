using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using HoverGame.Core.Content;
using HoverGame.Core.Discovery;
using HoverGame.Core.Records;
using HoverGame.Core.Save;
using HoverGame.Game.Neon;
using HoverGame.Game.Net;
using HoverGame.Game.Persistence;
using HoverGame.Game.Profile;
using HoverGame.Game.Routing;
using FileAccess = Godot.FileAccess;

namespace HoverGame.Game;

/// <summary>
/// First screen: design tokens (actual CONTENT.TrackIds/Crafts). Track select initializes a race and
/// switches to the game scene; Settings edits controls, volume and accessibility.
/// </summary>
public partial class MainMenu : Control
{
    static readonly string[] CapMenuFrames =
    {
        "p_01.png", "p_02.png", "p_03.png", "p_04.png", "p_05.png", "p_06.png", "p_07.png", "p_08.png"
    };

    static readonly RaceSettings[] SpeedClasses =
    {
        Race.Cruiser(), Race.Interceptor(), Race.Scout()
    };

    // Practice/Quick Race selections; line up the _opt dropdowns.
    static readonly int[] OppCounts = { 0, 1, 2, 3, 5 };
    static readonly int[] LapCounts = { 1, 2, 3, 5 };

    // Race Setup "Laps: Track best" option. -1 is the sentinel; it appends "(Best: Clean)" at runtime.
    const int LapsTrackBest = -1;

    // ---------------------------------------------------------------- nodes / state
    int _trackIndex;
    int _craftIndex;

    FrontDoor _frontDoor;
    Control _kbSpacer;

    MenuMap _map = null!;
    AudioSettings _audio = null!;
    Control _lockInfo = null!;
    Control _settingsBox = null!;
    Control _raceButton = null!;
    Label _trackLabel = null!;
    Label _craftLabel = null!;
    Control _craftStage = null!;
    OptionButton _scheme = null!;
    OptionButton _handed = null!;
    int _capMenuDir = 1;
    List<Texture2D> _capMenuFrames = null!;
    HSlider _sensitivity = null!;
    HSlider _deadzone = null!;
    bool _haptics;
    bool _vfx;
    Button _debugBtn = null!;
    OptionButton _colorblind = null!;
    HSlider _textScale = null!;
    bool _reduceMotion;
    Label _touchScale = null!;

    // Gameplay assists.
    bool _steeringAssist;
    bool _autoAccel;
    bool _brakingAssist;
    OptionButton _speedClass = null!;

    OptionButton _difficulty = null!;
    OptionButton _opponents = null!;
    OptionButton _botCharacter = null!;
    Button _mode = null!;
    Button _best = null!;
    Label _coins = null!;

    LineEdit _serverHost = null!;
    LineEdit _serverPort = null!;
    LineEdit _discoveryUrl = null!;
    Button _serverBrowser = null!;
    Button _quickPlay = null!;

    CampaignMap _raceSettings = null!;

    EconomyService _economy = null!;

    ProfileScreen _profileScreen = null!;
    GarageScreen _garageScreen = null!;
    ResearchScreen _graphScreen = null!;

    // Audio bus sliders (0..100). Updated directly together with `_preMuteVolume` when muting.
    HSlider _master = null!;
    HSlider _musicVol = null!;
    HSlider _sfxVol = null!;
    HSlider _ambVol = null!;

    ScrollContainer _settingsScroll = null!;
    ScrollContainer _raceSetupScroll = null!;

    VBoxContainer _raceSetupBox = null!;
    OptionButton _lapsBtn = null!;
    OptionButton _directionBtn = null!;
    OptionButton _setupChar = null!;
    OptionButton _oppCraft = null!;
    Button _fuelBtn = null!;
    Button _damageBtn = null!;
    Button _collisionsBtn = null!;
    Button _aidsBtn = null!;
    Button _chaseBtn = null!;
    Button _ghostOverlayBtn = null!;
    Button _browseRivalsBtn = null!;

    PopupMenu _rivalPopup = null!;
    string? _pendingRivalPlayerId;
    string? _pendingRivalName;
    string? _pendingRivalKey;

    Button _weatherBtn = null!;
    Button _todBtn = null!;

    // The game scene currently loading in the background.
    PackedScene? _loadingScene;
    // Spinner shown while `_loadingScene` loads.
    Control _loadingOverlay = null!;

    // The mute button toggles between 0 and the volume that was there.
    Button _muteBtn = null!;
    int _preMuteVolume = 80;

    // The race launches on a journey graph (Phase E): MenuMap → SelectionService →
    // cutscene → game scene. The front door's Quick Race stays here; Career/Daily/Duel
    // start from their own screens.
    JourneyBook _book = null!;
    CampaignClient _campaign = null!;
    CampaignCache _cache = null!;
    Background _bg = null!;

    /// <summary>The profile's journey map: seed as played, overlays from the deltas.</summary>
    WorldMap EffectiveMap()
        => MapCodec.Decode(MapCodec.Encode(_book.Seed), _profile.Map.Deltas);

    static bool HostDiffers(IReadOnlySet<string?> held, string? host)
        => held.Any(k => k != host);

    void AfterRaceResult(IReadOnlySet<string?> before)
    {
        (MultiRaceController? mc, RaceController? race) = ResolveForUpload();
        if (mc == null)
        {
            return;
        }

        if (mc.IsDaily && mc.RaceType != null)
        {
            DailyService.Complete(_profile, mc.RaceType, mc.LastTicksUsed);
        }

        SaveProfile();

        string? host = CampaignClient.HostKey();
        if (_refreshIdentityAfterUpload
            || !_profile.PlayerId.StartsWith(BrowserClient.LocalIdPrefix, StringComparison.Ordinal)
            || HostDiffers(before, host))
        {
            _refreshIdentityAfterUpload = false;
            _ = _browser.RefreshPlayerIdAsync(_profile);
        }

        if (mc.HasCompletedEveryRace)
        {
            ulong total = RaceTimer.ToMilliseconds(mc.TotalRaceTicks);
            if (mc.RaceConfig is AngryGhostConfig ag)
            {
                GhostUploader.UploadAngryGhostNow(ag, true, total, _browser, AngryGhostMeta(), mc.PbWrites.Count > 0);
            }
            else if (race != null)
            {
                UploadDriven(race, total);
            }
        }
        else if (race != null)
        {
            UploadDriven(race, RaceTimer.ToMilliseconds(race.Race.TicksUsed));
        }
    }
}
