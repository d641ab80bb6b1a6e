using System;
using System.Collections.Generic;
using System.Linq;
using HoverGame.Core.AI;
using HoverGame.Core.Content;
using HoverGame.Core.Ports;
using HoverGame.Core.Progression;
using HoverGame.Core.Racing;
using HoverGame.Core.Replay;
using HoverGame.Core.Settings;
using HoverGame.Core.Simulation;
using HoverGame.Game.Input;
using HoverGame.Game.Net;
using HoverGame.Game.Ui;
using HoverGame.Game.Visuals;
using Godot;

namespace HoverGame.Game;

/// <summary>The run of the single-player race: countdown, GO, racing and the finish with its results.</summary>
public partial class Main : Node3D
{
    private enum Phase { Countdown, Go, Racing, Finished }

    private static readonly Color TutorialBlue = new(0.6f, 0.85f, 1f);
    /// <summary>Seconds standing still before the idle cue.</summary>
    private const float IdleQuipSeconds = 8f;

    // Route key of this run (direction-aware): records, the rival and the kept ghost live under it.
    private string _trackKey = "";
    // QA loadout overrides; no documented flag sets them, so they stay off.
    private string _armHazard = "";
    private string _armPerk = "";
    private string _armPart = "";
    private string _paintFinish = "";
    private string _captureDir = "";
    private int _distractionAmmoBaseline = -1;
    private readonly List<TeratornRenderer> _teratorns = new();
    private AssistTuning _assistTuning = AssistTuning.Default;
    private bool _assistsOn;
    // Per track hazard: the player was inside it while it fired, so its cue is not repeated.
    private bool[] _hazardCaught = Array.Empty<bool>();
    // Artifact pickups not yet collected this run.
    private readonly List<TrackPickup> _artifacts = new();
    private readonly GhostRecorder _recorder = new();

    // Run phasing.
    private float _countdown = CountdownSeconds;
    private float _goHold;

    /// <summary>
    /// The flags Main's header names that the race overrides in _Ready don't read:
    /// --autodrive (read before the field is built, so a scripted run keeps the adaptive floor at 0)
    /// and --captureframe &lt;dir&gt; &lt;t1,t2,…&gt; (frames saved at those race ticks).
    /// </summary>
    private void ParseCaptureArgs(string[] args)
    {
        _autoDrive = Array.IndexOf(args, "--autodrive") >= 0;
        int cfi = Array.IndexOf(args, "--captureframe");
        if (cfi < 0 || cfi + 2 >= args.Length) return;
        var ticks = args[cfi + 2].Split(',')
            .Select(t => int.TryParse(t, out int tick) ? tick : -1)
            .Where(tick => tick >= 0).OrderBy(tick => tick).ToArray();
        if (ticks.Length == 0) return;
        _captureDir = args[cfi + 1];
        _captureTicks = ticks;
    }

    /// <summary>QA: one catalog part fitted over the loadout, replacing what its own slot held.</summary>
    private static CraftLoadout ApplyArmPart(CraftLoadout loadout, string partId)
    {
        if (Session.Upgrades.ById(partId) is not { } node) return loadout;
        var part = LoadoutRules.SinglePartLoadout(node);
        return loadout with
        {
            Weapon = part.Weapon ?? loadout.Weapon,
            Projectile = part.Projectile ?? loadout.Projectile,
            Shield = part.Shield ?? loadout.Shield,
            Distraction = part.Distraction ?? loadout.Distraction,
            Perf = part.Perf == PerfMods.Identity ? loadout.Perf : part.Perf,
            DecorationId = part.DecorationId.Length > 0 ? part.DecorationId : loadout.DecorationId,
        };
    }

    private static AssistConfig AssistsFromSettings() =>
        new(Session.Settings.SteeringAssist, Session.Settings.AutoAccelerate, Session.Settings.BrakingAssist);

    /// <summary>The aids the player chose, while the in-race toggle has them on.</summary>
    private void RecomputeAssists()
    {
        _activeAssists = _assistsOn ? AssistsFromSettings() : AssistConfig.None;
        _hud.SetAssist(_activeAssists.Any);
    }

    public override void _UnhandledInput(InputEvent @event)
    {
        if (@event.IsActionPressed(InputActions.Pause))
            SetPaused(!_paused);
        else if (@event.IsActionPressed(InputActions.Restart))
            RestartRace();
        else if (@event.IsActionPressed(InputActions.Menu))
            ToMenu();
        else if (@event.IsActionPressed(InputActions.ToggleAssists))
        {
            _assistsOn = !_assistsOn;
            RecomputeAssists();
        }
    }

    public override void _PhysicsProcess(double delta)
    {
        // A requested capture holds the run on its tick until that frame is written.
        if (_paused || _pendingCapturePath is not null) return;
        var intent = InputIntent.Neutral;
        switch (_phase)
        {
            case Phase.Countdown:
                int shown = Mathf.CeilToInt(_countdown);
                _countdown -= Dt;
                if (_countdown <= 0f)
                {
                    _phase = Phase.Go;
                    _goHold = GoHoldSeconds;
                    _hud.SetBanner("GO!");
                    _audio.PlayOneShot(AudioCues.Ui);
                    Session.Stats.RecordStart();
                    Session.SaveStats();
                }
                else
                {
                    if (Mathf.CeilToInt(_countdown) != shown) _audio.PlayOneShot(AudioCues.Ui);
                    _hud.SetBanner(Mathf.CeilToInt(_countdown).ToString());
                }
                break;
            case Phase.Go:
                if ((_goHold -= Dt) <= 0f)
                {
                    _phase = Phase.Racing;
                    _hud.SetBanner("");
                }
                intent = StepRace();
                break;
            case Phase.Racing:
                intent = StepRace();
                break;
            case Phase.Finished:
                _postRaceAmbient += Dt;
                intent = StepRace();
                _hud.ShowResults(_race.Standings(), _race.AllFinished, _resultNote);
                break;
        }
        SyncVisuals();
        UpdateAudio(intent);
        UpdateCamera();
        UpdateHud();
        RequestCapture();
    }

    /// <summary>One race tick: the player's intent (autodriver, or input with the assists) to its
    /// driver, the race and the ghost stepped, then the tick's cues, the tutorial and the finish.</summary>
    private InputIntent StepRace()
    {
        var player = _race.Player;
        bool live = !player.Progress.Finished;
        var intent = InputIntent.Neutral;
        if (live && _autoDriver is not null)
            intent = _autoDriver.Drive(player.State, DriverContext.None, Dt);
        else if (live)
            intent = DrivingAssists.Apply(_activeAssists, _track.Waypoints, player.State, _input.Sample(),
                _track.Loop, _assistTuning);
        _player.SetIntent(intent);
        if (live) _recorder.Record(intent);

        var clock = System.Diagnostics.Stopwatch.StartNew();
        _race.Step(Dt);
        _stepMs = clock.Elapsed.TotalMilliseconds;
        _ghost?.Race.Step(Dt);
        if (live) _playerDistance += player.State.Velocity.Length() * Dt;

        CueRaceEvents(intent);
        TickTutorial(intent);
        if (_phase != Phase.Finished)
            CheckFinish();
        return intent;
    }

    private void TickTutorial(in InputIntent intent)
    {
        var player = _race.Player;
        if (_tutorial?.Tick(player.Progress.CheckpointsPassed, player.State.Velocity.Length(), intent,
                player.Progress.Finished) is not { } cleared)
            return;
        _toast.Show(cleared.Cleared, TutorialBlue);
        var next = _tutorial.Current;
        _hud.SetCoach(next?.Prompt ?? "");
        if (next is not null) _toast.Show(next.Prompt, TutorialBlue);
    }

    /// <summary>Standard races end on the player's finish, the expedition on the escort's outcome.</summary>
    private void CheckFinish()
    {
        var player = _race.Player;
        if (_ward is not { } ward)
        {
            if (player.Progress.Finished) AwardResult(escorted: false);
            return;
        }
        // Once wrecked, the ward stays wrecked for the rest of the run.
        if (EscortRules.WardWreckedNow(ward)) _wardWrecked = true;
        switch (EscortRules.Evaluate(player.Progress.Finished, ward.Progress.Finished, _wardWrecked))
        {
            case EscortStatus.Succeeded:
                AwardResult(escorted: true);
                break;
            case EscortStatus.Failed:
                ExpeditionFailed();
                break;
            default:
                if (player.Progress.Finished) _hud.SetBanner("Wait for Fledge…");
                UpdateWardHud(ward);
                break;
        }
    }

    private int FieldSize() => _race.Entrants.Count(e => !e.IsWard);

    private void EnterFinished()
    {
        _phase = Phase.Finished;
        _touchMenu.ShowFinished();
        _hud.SetWardPanel(false, 0f, 0f, 0f);
        _hud.SetCoach("");
    }

    /// <summary>
    /// Results and rewards, in the order the online race pays them: the record under the route key,
    /// the purse, stats and the adaptive streak, research, engineering, the reward toasts, consumables
    /// and the profile publish; a run on the standard configuration keeps its ghost when it is the best.
    /// </summary>
    private void AwardResult(bool escorted)
    {
        EnterFinished();
        var player = _race.Player;
        int fieldSize = FieldSize();
        int place = escorted ? 1 : player.Progress.FinishPlace > 0 ? player.Progress.FinishPlace : 1;
        double elapsed = player.Progress.ElapsedSeconds;
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        // A run on a custom configuration (route length, weather, opponents, class) isn't comparable.
        bool newRecord = !escorted && !_customConfig && Session.Records.SubmitRace(_trackKey, elapsed,
            WeekId.FromUnixSeconds(now));
        if (newRecord)
            Session.SaveRecords();

        var survival = player.EffectiveSurvival;
        var outcome = new RaceOutcome(_track.Id, place, fieldSize, newRecord, Session.Settings.Difficulty, _track.Laps)
        {
            Complexity = EconomyRules.ComplexityOf(_track),
            Escorted = escorted,
            HeardCreature = _heardCreature,
            SawCreature = _sawCreature,
            SurvivedRoost = _heardCreature && _sawCreature && player.Respawns == 0,
            WeekId = WeekId.FromUnixSeconds(now),
            DayId = DayId.FromUnixSeconds(now),
            DamageFraction = survival is { MaxIntegrity: > 0f } ? 1f - player.State.Integrity / survival.MaxIntegrity : 0f,
            IsFreeTier = _track.Unlock == null,
        };

        var reward = OnlineMain.PayOut(_toast, _hud, outcome);

        Session.Stats.RecordFinish(outcome, _playerDistance, elapsed, WeekId.FromUnixSeconds(now));
        // The easy-win streak tunes the next field; an escort has no field and a scripted run doesn't count.
        if (_ward is null && !_autoDrive)
        {
            var runnerUp = _race.Standings().Where(s => s.Position == 2)
                .Select(s => _race.Entrants.First(e => e.Id == s.EntrantId)).FirstOrDefault();
            Session.Stats.RecordAdaptiveResult(AdaptiveDifficulty.IsEasyWin(place, fieldSize,
                runnerUp is null ? 0f : _race.Progress01(runnerUp)));
            Session.SuggestedSpeedClass = AdaptiveDifficulty.SuggestSpeedClass(Session.Stats.EasyWinStreak,
                Session.Settings.SpeedClass);
        }
        Session.SaveStats();

        OnlineMain.TickWorkshop(_toast, Session.Research, () => Session.Upgrades,
            new ResearchTick(elapsed, _playerDistance, escorted ? 0 : 1));

        if (!escorted && !_customConfig)
            KeepGhost(elapsed);
        SettleConsumables();
        ProfilePublisher.Publish(this, (ok, msg) => GD.Print("[profile] auto-publish: " + msg));

        var lines = OnlineMain.RewardLines(escorted, newRecord, reward);
        _resultNote = string.Join("\n", lines);
        _hud.ShowResults(_race.Standings(), _race.AllFinished, _resultNote);
        GD.Print("[result] " + (escorted ? "expedition" : $"place {place}/{fieldSize}") + "  " + string.Join("  ", lines));
    }

    private void ExpeditionFailed()
    {
        EnterFinished();
        _resultNote = "EXPEDITION FAILED\nFledge was lost on the way home.";
        _audio.PlayOneShot(AudioCues.Hazard);
        SettleConsumables();
        _hud.ShowResults(_race.Standings(), _race.AllFinished, _resultNote);
        GD.Print("[result] expedition FAILED — Fledge lost.");
    }

    /// <summary>The run's recording is kept as the route's ghost when it beats the stored one, and shared.</summary>
    private void KeepGhost(double elapsed)
    {
        if (_recorder.Count == 0) return;
        var run = _recorder.Build(_trackKey, Session.SelectedCraftId, elapsed);
        if (GhostStore.Load(Session.Storage, _trackKey) is { } kept && kept.Time <= elapsed) return;
        GhostStore.Save(Session.Storage, run);
        GhostClient.Upload(this, run);
    }

    /// <summary>Time Trial, and Standard with the ghost overlay on, race the run the menu cached
    /// under the route's rival key — or, with "Personal best" chosen (the menu caches no rival then),
    /// the run kept here — driven through its own race from the player's grid pose.</summary>
    private void SetupGhost(IPhysicsWorld world, bool soloMode)
    {
        var s = Session.Settings;
        if (!soloMode && !(s.Mode == RaceMode.Standard && s.GhostInStandard)) return;
        IReadOnlyList<InputIntent> frames;
        string craftId, name;
        if (GhostClient.LoadRival(_trackKey) is { Frames.Count: > 0 } rival)
            (frames, craftId, name) = (rival.Frames, rival.CraftId, rival.Name);
        else if (s.GhostRival == RaceGhostRival.PersonalBest && GhostStore.Load(Session.Storage, _trackKey) is { FrameCount: > 0 } own)
            (frames, craftId, name) = (own.Frames, own.CraftId, "Personal best");
        else return;
        var tuning = Session.LoadCraftOrDefault(craftId);
        _ghost = RaceFactory.CreateGhost(_track, world, tuning, frames, _race.Player.State);
        var accents = Palette.Current;
        _ghostVisual = CraftVisual.Build(accents.Ghost, tuning, s.VfxQuality);
        _ghostVisual.MakeGhost(Palette.PaceGhost(accents));
        _ghostVisual.AddNameplate(name, s.TextScale);
        AddChild(_ghostVisual);
    }

    private void SettleConsumables()
    {
        if (_race is null) return;
        int ammoLeft = _race.Player.State.DistractionAmmo;
        Session.SettleConsumables(Session.SelectedCraftId, _distractionAmmoBaseline, ammoLeft);
        _distractionAmmoBaseline = ammoLeft;
    }

    private void SetPaused(bool paused)
    {
        if (_phase == Phase.Finished) return;
        _paused = paused;
        _touchMenu.SetPaused(paused);
        _hud.SetBanner(paused ? "PAUSED" : _phase == Phase.Go ? "GO!" : "");
        if (paused) _audio.SetEngineIntensity(0f);
    }

    /// <summary>After the finish a restart is the next race; mid-race it throws the run away, so it asks.</summary>
    private void RestartRace()
    {
        if (_phase == Phase.Finished)
        {
            Reload();
            return;
        }
        if (_restartConfirm is null)
        {
            _restartConfirm = new ConfirmationDialog { DialogText = "Restart the race?", Theme = UiTheme.Shared };
            _restartConfirm.Confirmed += Reload;
            _restartConfirm.Canceled += () => SetPaused(false);
            AddChild(_restartConfirm);
        }
        SetPaused(true);
        _restartConfirm.PopupCentered();
    }

    /// <summary>A restart is a new start: the track's entry fee is charged as the menu charges it.</summary>
    private void Reload()
    {
        int fee = EconomyRules.EntryFee(_track, Session.Profile);
        if (fee > 0)
        {
            if (!Session.Profile.TrySpend(fee))
            {
                _toast.Show($"Entry fee {fee} coins — not enough coins", UiTheme.Ember);
                return;
            }
            Session.SaveProfile();
        }
        GetTree().ReloadCurrentScene();
    }

    private void ToMenu() => GetTree().ChangeSceneToFile("res://scenes/MainMenu.tscn");

    /// <summary>Marks the frame of the next listed capture tick once the race reaches it.</summary>
    private void RequestCapture()
    {
        if (_captureTicks is not { } ticks || _captureIndex >= ticks.Length || _race.WorldTick < ticks[_captureIndex])
            return;
        string dir = ProjectSettings.GlobalizePath(_captureDir);
        DirAccess.MakeDirRecursiveAbsolute(dir);
        _pendingCapturePath = $"{dir.TrimEnd('/', '\\')}/frame-{ticks[_captureIndex]:00000}.png";
    }

    /// <summary>Saves the marked frame once the viewport has drawn it, then lets the run go on.</summary>
    private void OnFramePostDraw()
    {
        if (_pendingCapturePath is not { } path) return;
        var image = GetViewport().GetTexture().GetImage();
        var err = image is null || image.GetWidth() == 0 ? Error.Failed : image.SavePng(path);
        GD.Print(err == Error.Ok ? $"[capture] → {path}" : $"[capture] save failed ({err})");
        _pendingCapturePath = null;
        if (++_captureIndex >= _captureTicks!.Length && _quitAfterCapture)
            GetTree().Quit();
    }
}
