/*
 * Builds a track's scene the same way a race does and flies a free camera over it, with optional
 * automatic screenshot runs. _Ready reads command-line flags, builds the camera and UI, plans any
 * capture shots, then builds the world under a single root node. RebuildWorld can tear that root
 * down and rebuild it whenever the track, weather or time of day changes, and those settings are
 * read from Session.Settings. Each frame, _Process advances ambient animation and then does one of
 * three things: runs the capture plan, counts down a manual shot, or applies free-fly input and
 * refreshes the camera readout.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Godot;
using HoverGame.Core.Content;
using HoverGame.Core.Racing;
using HoverGame.Core.Settings;
using HoverGame.Core.Simulation;
using HoverGame.Game.Visuals;

namespace HoverGame.Game;

/// <summary>
/// VISUAL SPECTATOR. Builds the track scene exactly as a race does and flies a free camera
/// over it — no vehicle, no HUD, no race. For evaluating how a track looks and feels.
///
///   godot "res://scenes/Spectator.tscn" -- [--track NN] [--quit-after-capture]
///
/// Controls: W/A/S/D move · R/F up/down · right-drag mouse look · Shift = fast · Esc/Q quit.
/// Shows the camera position as a --capture-cam line, ready to paste.
/// </summary>
public partial class SpectatorScene : Node3D
{
    private string _trackId = "";
    private float _flySpeed = 60f;
    private Camera3D? _cam;
    private Label? _readout;
    private bool _capturing;
    private string _captureDir = "user://spectator";
    private bool _quitAfter;
    /// <summary>
    /// Number of frames each planned shot waits before saving, so animated scenery has time to
    /// settle; --capture-ticks overrides it.
    /// </summary>
    private int _settle = 24;
    /// <summary>
    /// Frames spent on the current planned shot; zero means the camera has not been placed for it
    /// yet.
    /// </summary>
    private int _frame;
    /// <summary>Capture plan — each entry is one still: where the camera sits and what it looks at.</summary>
    private List<(Vector3 Cam, Vector3 Look)> _shots = new();
    private int _shotIx;
    private Node3D? _worldRoot;
    private List<string> _trackIds = new();
    private OptionButton? _trackPick, _weatherPick, _timePick;
    private bool _fogOn = true;
    private int _manualShotIx;
    /// <summary>
    /// Frames left before a manual shot is saved; zero means none is pending.
    /// </summary>
    private int _shotCountdown;
    private Control? _uiPanel;
    private float _yaw, _pitch;
    /// <summary>
    /// Seconds since start, accumulated by DriveAmbient and used for both the sea shader and
    /// wildlife timing.
    /// </summary>
    private float _worldTime;
    private ShaderMaterial? _seaMat;
    private WildlifeRenderer? _wildlife;
    private TrackData? _track;

    public override void _Ready()
    {
        var args = OS.GetCmdlineUserArgs();
        // Fallback order: the --track flag, then the session's selected track, then "track-11".
        _trackId = Arg(args, "--track") ?? Session.SelectedTrackId ?? "track-11";
        // The SELECTED track, not just --track: evaluating a course as the player sees it means
        // carrying every setting they raced with.
        if (Arg(args, "--timeofday") is { } to && Enum.TryParse<TimeOfDay>(to, true, out var tod))
            Session.Settings = Session.Settings with { TimeOfDay = tod };
        if (Arg(args, "--weather") is { } w && Enum.TryParse<WeatherChoice>(w, true, out var wx))
            Session.Settings = Session.Settings with { Weather = wx };
        // Fog is on unless --no-fog is given; ApplyFog enforces this after every rebuild.
        if (Array.IndexOf(args, "--no-fog") >= 0) _fogOn = false;

        _trackIds = new(GameContent.ListTracks());
        // If no tracks are listed, the current id is added so the track picker always has at least
        // one entry.
        if (_trackIds.Count == 0) _trackIds.Add(_trackId);

        BuildCamera();
        PlanCaptures(args);
        RebuildWorld();
        // Both overlays stay hidden while a capture plan runs, so they never appear in saved
        // stills.
        _readout!.Visible = _uiPanel!.Visible = !_capturing;
    }

    private void RebuildWorld()
    {
        // The old world is freed at once rather than queued, so it can't overlap the new one;
        // IsInstanceValid skips a root that is already gone.
        if (_worldRoot is not null && GodotObject.IsInstanceValid(_worldRoot)) _worldRoot.Free();
        _worldRoot = new Node3D();
        AddChild(_worldRoot);
        BuildWorld(_trackId);
        ApplyFog();
    }

    private void ApplyFog()
    {
        // Only direct children of the world root are searched, and only the first WorldEnvironment
        // is changed; if there is none, fog is left as built.
        foreach (Node c in _worldRoot!.GetChildren())
            if (c is WorldEnvironment we && we.Environment is { } env) { env.FogEnabled = _fogOn; return; }
    }

    private void RequestManualShot()
    {
        // Hide the UI for two frames so the frame gets its sky, not the neon panel.
        _uiPanel!.Visible = _readout!.Visible = false;
        _shotCountdown = 2;
    }

    private void BuildWorld(string trackId)
    {
        var settings = Session.Settings;
        var track = GameContent.LoadTrack(trackId);
        // RaceConfig.ApplyTo returns the track adjusted for the chosen laps, weather, fuel and
        // damage modes, so the scenery matches a configured race.
        track = RaceConfig.ApplyTo(track, settings.RaceLaps, settings.Weather, settings.FuelMode, settings.DamageMode);
        var materials = new MaterialLibrary(GameContent.LoadMaterials(), settings.VfxQuality);
        var tod = RaceConfig.ResolveTimeOfDay(settings.TimeOfDay, track.DefaultTimeOfDay);
        var rig = RaceSceneBuilder.BuildEnvironment(_worldRoot!, track, settings.VfxQuality, tod);
        RaceSceneBuilder.BuildGround(_worldRoot!, track, materials);
        var sea = RaceSceneBuilder.BuildWater(_worldRoot!, track, settings.VfxQuality, tod);
        RaceSceneBuilder.BuildShoreSpray(_worldRoot!, track, settings.VfxQuality);
        // The sea's shader material is kept so DriveAmbient can advance its time; it stays null if
        // there is no water or the material is not a ShaderMaterial.
        _seaMat = sea?.MaterialOverride as ShaderMaterial;
        _track = track;
        rig.BindSea(_seaMat);
        RaceSceneBuilder.BuildTrack(_worldRoot!, track, settings.VfxQuality, materials);
        RaceSceneBuilder.BuildBranches(_worldRoot!, track, settings.VfxQuality);
        RaceSceneBuilder.BuildDestination(_worldRoot!, track, settings.VfxQuality);
        RaceSceneBuilder.BuildObstacles(_worldRoot!, track, settings.VfxQuality, materials);
        RaceSceneBuilder.BuildScenery(_worldRoot!, track, settings.VfxQuality, materials);
        RaceSceneBuilder.BuildWaterfalls(_worldRoot!, track, settings.VfxQuality);
        RaceSceneBuilder.BuildTunnelSections(_worldRoot!, track, settings.VfxQuality);
        RaceSceneBuilder.BuildVolcanoes(_worldRoot!, track, settings.VfxQuality);
        // One height field serves both wildlife ground placement and the physics world passed to
        // the race factory.
        var hf = new HeightField(track.Terrain);
        _wildlife = new WildlifeRenderer
        {
            GroundHeight = (x, z) => hf.Height(x, z),
            MemberScale = track.Wildlife?.MemberScale ?? 1f,
            Emissive = track.Wildlife?.Emissive ?? false,
        };
        _worldRoot!.AddChild(_wildlife);
        // RaceFactory so the course is built exactly as a race builds it — same race, same seed.
        try
        {
            var physics = TrackColliders.For(track, new HeightFieldWorld(hf));
            // The default craft is loaded twice, once for each craft argument the factory takes.
            var race = Core.Racing.RaceFactory.CreateStandard(track, GameContent.LoadCraft("default"), physics, 0, null, GameContent.LoadCraft("default"));
            RaceSceneBuilder.BuildCheckpoints(_worldRoot!, track, race.Race.Route);
            RaceSceneBuilder.BuildPickups(_worldRoot!, track);
        }
        catch (Exception ex) { GD.PushWarning($"[spectator] checkpoints/pickups skipped: {ex.Message}"); }
    }

    private void BuildCamera()
    {
        _cam = new Camera3D { Current = true, Fov = 60f, Far = 6000f };
        AddChild(_cam);
        _cam.Position = new Vector3(0, 120, -200);
        // AimAt also records yaw and pitch, so mouse look continues from this starting view rather
        // than snapping.
        AimAt(new Vector3(0, 0, 0));

        var layer = new CanvasLayer();
        AddChild(layer);
        _readout = new Label { Position = new Vector2(14, 12), Modulate = new Color(0.82f, 1f, 0.88f, 1f) };
        _readout.Text = ControlsHelp();
        _readout.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.9f));
        _readout.AddThemeConstantOverride("outline_size", 6);
        _readout.AddThemeFontSizeOverride("font_size", 15);
        layer.AddChild(_readout);

        BuildUi(layer);
    }

    private void BuildUi(CanvasLayer layer)
    {
        var panel = new PanelContainer();
        layer.AddChild(panel);
        // Top RIGHT — well clear of the free-fly readout top-left.
        panel.AnchorLeft = 1; panel.AnchorRight = 1; panel.AnchorTop = 0; panel.AnchorBottom = 0;
        // Anchored to the top-right corner and growing leftward, so the panel keeps a 12-pixel
        // margin from the right and top edges at any width.
        panel.GrowHorizontal = Control.GrowDirection.Begin;
        panel.GrowVertical = Control.GrowDirection.End;
        panel.OffsetRight = -12;
        panel.OffsetTop = 12;

        var col = new VBoxContainer();
        panel.AddChild(col);

        _trackPick = Row(col, "TRACK");
        foreach (var id in _trackIds)
        {
            string label = id;
            try { label = $"{id}  ·  {GameContent.LoadTrack(id).DisplayName}"; } catch { /* design track */ }
            _trackPick.AddItem(label);
        }
        // A current id that is not in the list gives IndexOf -1, which is clamped to the first
        // entry.
        _trackPick.Selected = Mathf.Max(0, _trackIds.IndexOf(_trackId));
        _trackPick.ItemSelected += i => { _trackId = _trackIds[(int)i]; RebuildWorld(); };

        _weatherPick = Row(col, "WEATHER");
        foreach (var w in Enum.GetValues<WeatherChoice>()) _weatherPick.AddItem(w.ToString());
        // Item index and enum value are treated as the same number, which holds only while the
        // enum's values run 0, 1, 2… in declaration order.
        _weatherPick.Selected = (int)Session.Settings.Weather;
        _weatherPick.ItemSelected += i =>
        {
            // BuildWorld reads weather from Session.Settings, so the setting is replaced before
            // the rebuild.
            Session.Settings = Session.Settings with { Weather = (WeatherChoice)(int)i };
            RebuildWorld();
        };

        _timePick = Row(col, "TIME");
        foreach (var t in Enum.GetValues<TimeOfDay>()) _timePick.AddItem(t.ToString());
        _timePick.Selected = (int)Session.Settings.TimeOfDay;
        _timePick.ItemSelected += i =>
        {
            Session.Settings = Session.Settings with { TimeOfDay = (TimeOfDay)(int)i };
            RebuildWorld();
        };

        var bar = new HBoxContainer();
        col.AddChild(bar);
        var fog = new CheckButton { Text = "FOG", ButtonPressed = _fogOn };
        // Fog only changes the existing environment and doesn't rebuild the world.
        fog.Toggled += on => { _fogOn = on; ApplyFog(); };
        bar.AddChild(fog);
        var cap = new Button { Text = "CAPTURE", CustomMinimumSize = new Vector2(120, 0) };
        cap.Pressed += RequestManualShot;
        bar.AddChild(cap);

        _uiPanel = panel;
    }

    private static OptionButton Row(VBoxContainer parent, string title)
    {
        var row = new HBoxContainer();
        parent.AddChild(row);
        row.AddChild(new Label { Text = title, CustomMinimumSize = new Vector2(86, 0),
            VerticalAlignment = VerticalAlignment.Center });
        var pick = new OptionButton { CustomMinimumSize = new Vector2(180, 0) };
        row.AddChild(pick);
        return pick;
    }

    private string ControlsHelp() =>
        "SPECTATOR  ·  " + _trackId + "\n" +
        "──────────────────────────\n" +
        "W A S D    move\n" +
        "R / F      up / down\n" +
        "Right-drag mouse look\n" +
        "Shift      move faster\n" +
        "Esc / Q    quit\n" +
        "──────────────────────────\n" +
        "Top-right: track · weather · time · fog · CAPTURE";

    private void PlanCaptures(string[] a)
    {
        _captureDir = Arg(a, "--capture-dir") ?? _captureDir;
        _quitAfter = Array.IndexOf(a, "--quit-after-capture") >= 0;
        // Only the first comma-separated value is used, and it must be a positive integer; for
        // "30,60" the settle time becomes 30 frames.
        if (Arg(a, "--capture-ticks") is { } ct && int.TryParse(ct.Split(',')[0], out var t) && t > 0) _settle = t;

        // Two ways in, all plain: one shot, or a ring of shots.
        if (TryVec3(Arg(a, "--orbit"), out var center))
        {
            float radius = ArgF(a, "--orbit-radius", 120f), height = ArgF(a, "--orbit-height", 60f);
            // Shots are spaced evenly around the centre; with the default 8 and a radius of 120,
            // shot 2 sits at angle π/2, which is centre plus (0, 60, 120). A count of zero or less
            // plans no shots, so the run simply ends.
            int n = (int)ArgF(a, "--orbit-count", 8f);
            for (int i = 0; i < n; i++)
            {
                float ang = Mathf.Tau * i / n;
                Vector3 cam = center + new Vector3(Mathf.Cos(ang) * radius, height, Mathf.Sin(ang) * radius);
                _shots.Add((cam, center));
            }
            // An orbit run always quits when done and takes precedence over --capture-cam.
            _quitAfter = true; _capturing = true;
            return;
        }
        if (TryVec3(Arg(a, "--capture-cam"), out Vector3 pos))
        {
            // Without --capture-target the camera looks at the world origin.
            Vector3 look = TryVec3(Arg(a, "--capture-target"), out var tgt) ? tgt : Vector3.Zero;
            _shots.Add((pos, look));
            _capturing = true;
        }
    }

    public override void _Process(double delta)
    {
        // Ambient animation runs in every mode, so captured frames show moving water and wildlife.
        DriveAmbient((float)delta);
        if (_capturing) { StepCapture(); return; }
        // While a manual shot is pending, free-fly input is paused so the framing doesn't shift
        // before the save.
        if (_shotCountdown > 0)
        {
            if (--_shotCountdown == 0)
            {
                SaveShot($"shot-{_manualShotIx:00}");
                // A line you can paste straight back in as a capture shot — so a pleasing framing
                // found by hand can be revisited and refined like any other.
                var p = _cam!.GlobalPosition;
                // Look 60 m ahead along the view ray.
                var look = p - _cam.GlobalTransform.Basis.Z * 60f;
                // V's format matches what TryVec3 parses, so this line can be fed back in as
                // capture arguments.
                string line = $"--capture-cam {V(p)} --capture-target {V(look)}";
                DisplayServer.ClipboardSet(line);
                GD.Print($"[spectator] camera: {line}  (copied to clipboard)");
                _manualShotIx++;
                _uiPanel!.Visible = _readout!.Visible = true;
            }
            return;
        }
        FreeFly((float)delta);

        // Godot cameras look along local -Z, so the point 60 m ahead is found by subtracting
        // Basis.Z.
        var pos = _cam!.GlobalPosition;
        var look2 = pos - _cam.GlobalTransform.Basis.Z * 60f;
        _readout!.Text = ControlsHelp() + $"\n--capture-cam {V(pos)}\n--capture-target {V(look2)}";
    }

    private void DriveAmbient(float dt)
    {
        _worldTime += dt;
        _seaMat?.SetShaderParameter("sea_time", _worldTime);
        if (_wildlife is not null && GodotObject.IsInstanceValid(_wildlife) && _track is not null)
        {
            // The showcase has no race, so phase comes off the wall clock alone.
            long tick = (long)Mathf.Round(_worldTime / (1f / 60f));
            _wildlife.Sync(WildlifeCalls.Evaluate(_track, tick, 1f / 60f), _worldTime);
        }
    }

    private void StepCapture()
    {
        // When the plan is used up, the scene quits if asked to; otherwise it returns to
        // interactive mode and shows the UI again.
        if (_shotIx >= _shots.Count)
        {
            if (_quitAfter) GetTree().Quit();
            _capturing = false;
            _uiPanel!.Visible = _readout!.Visible = true;
            return;
        }
        if (_frame == 0)
        {
            var (cam, look) = _shots[_shotIx];
            _cam!.Position = cam;
            AimAt(look);
        }
        _frame++;
        // With the default settle of 24, the camera is placed on the first call and the shot is
        // saved on the 24th, when _frame reaches 24.
        if (_frame < _settle) return;                       // let foliage/water/particles bake in

        SaveShot($"cap-{_shotIx:00}");
        _frame = 0; _shotIx++;
    }

    /// <summary>Writes the CURRENT viewport to <c>_captureDir</c>. Shared by the
    /// automatic capture list and the in-window CAPTURE button.</summary>
    private void SaveShot(string name)
    {
        try
        {
            var dirPath = ProjectSettings.GlobalizePath(_captureDir);
            DirAccess.MakeDirRecursiveAbsolute(dirPath);
            var image = GetViewport().GetTexture().GetImage();
            if (image is null || image.GetWidth() == 0) { GD.PushWarning("[spectator] empty viewport"); return; }
            // Trailing separators are trimmed so the path never has a doubled slash before the
            // file name.
            var path = dirPath.TrimEnd('/', '\\') + "/" + name + ".png";
            var err = image.SavePng(path);
            GD.Print(err == Error.Ok ? $"[spectator] → {path}" : $"[spectator] save failed ({err})");
        }
        catch (Exception e) { GD.PushWarning($"[spectator] {e.Message}"); }
    }

    private void FreeFly(float dt)
    {
        // Speed is 60 m/s, or 240 m/s with Shift, scaled by frame time; keys held together add
        // their directions without normalizing.
        float v = _flySpeed * (Godot.Input.IsKeyPressed(Key.Shift) ? 4f : 1f) * dt;
        Vector3 move = Vector3.Zero;
        var basis = _cam!.GlobalTransform.Basis;
        if (Godot.Input.IsKeyPressed(Key.W)) move -= basis.Z;
        if (Godot.Input.IsKeyPressed(Key.S)) move += basis.Z;
        if (Godot.Input.IsKeyPressed(Key.A)) move -= basis.X;
        if (Godot.Input.IsKeyPressed(Key.D)) move += basis.X;
        // R and F move along world up and down, not camera up, so climbing stays vertical whatever
        // the pitch.
        if (Godot.Input.IsKeyPressed(Key.R)) move += Vector3.Up;
        if (Godot.Input.IsKeyPressed(Key.F)) move += Vector3.Down;
        _cam.Position += move * v;
    }

    public override void _UnhandledInput(InputEvent e)
    {
        // All input, including quitting, is ignored while a capture plan runs.
        if (_capturing) return;
        if (e is InputEventKey { Pressed: true } key && (key.Keycode == Key.Escape || key.Keycode == Key.Q))
        {
            GetTree().Quit();
            return;
        }
        if (e is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Right)
            Godot.Input.MouseMode = mb.Pressed ? Godot.Input.MouseModeEnum.Captured : Godot.Input.MouseModeEnum.Visible;
        if (e is InputEventMouseMotion mm && Godot.Input.MouseMode == Godot.Input.MouseModeEnum.Captured)
        {
            _yaw -= mm.Relative.X * 0.005f;
            // Each pixel turns the view by 0.005 rad; pitch is clamped to ±1.5 rad, just short of
            // straight up or down.
            _pitch = Mathf.Clamp(_pitch - mm.Relative.Y * 0.005f, -1.5f, 1.5f);
            _cam!.Rotation = new Vector3(_pitch, _yaw, 0f);
        }
    }

    private void AimAt(Vector3 look)
    {
        // LookAt can't build a basis when the target equals the camera position, so that case
        // leaves the orientation unchanged.
        if (_cam!.Position.IsEqualApprox(look)) return;
        _cam.LookAt(look, Vector3.Up);
        _yaw = _cam.Rotation.Y; _pitch = _cam.Rotation.X;
    }

    private static string? Arg(string[] a, string flag)
    {
        int i = Array.IndexOf(a, flag);
        // Returns the token after the first occurrence of the flag, or null if the flag is missing
        // or is the last token.
        return i >= 0 && i + 1 < a.Length ? a[i + 1] : null;
    }
    private static float ArgF(string[] a, string flag, float def)
        => (Arg(a, flag) is { } s && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v)) ? v : def;
    private static bool TryVec3(string? s, out Vector3 v)
    {
        v = Vector3.Zero;
        if (s is null) return false;
        var p = s.Split(',');
        var ci = CultureInfo.InvariantCulture;
        // Needs exactly three comma-separated invariant-culture numbers, such as "10,20.5,-3";
        // anything else returns false with v left at zero.
        if (p.Length != 3 || !float.TryParse(p[0], NumberStyles.Float, ci, out float x) || !float.TryParse(p[1], NumberStyles.Float, ci, out float y) || !float.TryParse(p[2], NumberStyles.Float, ci, out float z)) return false;
        v = new Vector3(x, y, z);
        return true;
    }
    /// <summary>
    /// Rounds to at most one decimal, so (12.34, 5, -0.06) becomes "12.3,5,-0.1".
    /// </summary>
    private static string V(Vector3 v) => string.Format(CultureInfo.InvariantCulture, "{0:0.#},{1:0.#},{2:0.#}", v.X, v.Y, v.Z);
}
