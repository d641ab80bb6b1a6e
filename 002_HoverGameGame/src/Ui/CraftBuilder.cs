/*
 * Interactive editor for the per-socket position, rotation and scale overrides of a craft, shown
 * live in a 3D sub-viewport. _Ready builds the scene and UI, then LoadCraft reads the craft's
 * SocketOverrides into the _pos/_rot/_scale dictionaries and BuildCraft rebuilds a CraftVisual
 * from the tuning with those overrides applied. Mouse drags, key presses and spin-box typing all
 * write into the same dictionaries, set _dirty and _needRebuild, and call SyncSelection. _Process
 * then does at most one rebuild per frame and reprojects every socket marker label. Save turns the
 * dictionaries into arrays through OverridePayload and patches them into the craft's JSON file.
 */
using System.Collections.Generic;
using System.Linq;
using Godot;
using FileAccess = Godot.FileAccess;
using HoverGame.Core.Content;
using HoverGame.Core.Settings;
using HoverGame.Game.Visuals;
using SysVector3 = System.Numerics.Vector3;

namespace HoverGame.Game.Ui;

/// <summary>
/// Dev-only socket-transform editor. Launch with <c>--craft &lt;id&gt;</c> (defaults to "default").
/// Loads the craft's SocketOverrides, lets you orbit/zoom a live preview, drag the socket markers
/// or nudge the selected marker with the arrow keys / PageUp-PageDown (Q/E yaw, Z/X pitch, ,/. roll,
/// -/= scale, [/] step, Tab cycles, R resets the socket). Enter / Save writes socketOverrides back into
/// content/craft/&lt;id&gt;.json through CraftJsonEditor, leaving every other field untouched.
/// </summary>
public partial class CraftBuilder : Control
{
    private string _craftId = "default";
    private SubViewport _vp = null!;
    private Camera3D _cam = null!;
    private Node3D _pivot = null!;
    private CraftVisual _craft = null!;
    private CraftTuning _tuning = null!;
    /// <summary>
    /// Holds a position only for sockets that have one; a missing key means the kit's own value is
    /// used, through CurrentPos. _rot and _scale follow the same rule.
    /// </summary>
    private readonly Dictionary<string, SysVector3> _pos = new();
    private readonly Dictionary<string, SysVector3> _rot = new();
    private readonly Dictionary<string, SysVector3> _scale = new();
    /// <summary>
    /// Socket ids in ordinal order. The same index is used by _labels, _markerScreenPos,
    /// _markerOnScreen and the part picker items, so all of them are rebuilt together in
    /// BuildCraft.
    /// </summary>
    private List<string> _names = new();
    /// <summary>
    /// Index into _names of the socket being edited.
    /// </summary>
    private int _sel;
    /// <summary>
    /// Metres per arrow/PageUp nudge. The bracket keys halve or double it within [0.01, 0.5].
    /// </summary>
    private float _step = 0.05f;
    /// <summary>
    /// Degrees added per Q/E/Z/X/comma/period press.
    /// </summary>
    private const float RotStep = 15f;
    private readonly SpinBox[] _spinPos = new SpinBox[3];
    private readonly SpinBox[] _spinRot = new SpinBox[3];
    private readonly SpinBox[] _spinScale = new SpinBox[3];
    private OptionButton _partPicker = null!;
    /// <summary>
    /// Set while SyncSelection writes values into the widgets, so their change handlers do not
    /// treat those writes as user edits.
    /// </summary>
    private bool _syncing;
    private readonly List<Label> _labels = new();
    private Vector2[] _markerScreenPos = System.Array.Empty<Vector2>();
    private bool[] _markerOnScreen = System.Array.Empty<bool>();
    private Label _status = null!;
    private Label _title = null!;
    /// <summary>
    /// Orbit angles in radians and the camera's distance from the origin, where the recentred craft
    /// sits.
    /// </summary>
    private float _yaw = 0.7f, _pitch = 0.3f, _dist = 8f;
    /// <summary>
    /// Half the diagonal of the craft's combined mesh bounds. It sets the zoom limits and the
    /// starting distance.
    /// </summary>
    private float _fitRadius = 3f;
    /// <summary>
    /// _needRebuild defers the costly CraftVisual rebuild to _Process, so several edits in one
    /// frame cause a single rebuild.
    /// </summary>
    private bool _orbiting, _movingSocket, _dirty, _needRebuild;
    private bool _ortho;
    private int _view; // 0 free, 1 top, 2 front, 3 side

    /// <summary>
    /// Friendly names shown next to known socket ids in the picker, status line and marker labels.
    /// Sockets not listed here show their id only.
    /// </summary>
    private static readonly Dictionary<string, string> PartName = new()
    {
        ["weapon_0"] = "Cannon",
        ["launcher_0"] = "Launcher",
        ["shield_mast"] = "Shield Emitter",
        ["dispenser_rear"] = "Dispenser",
        ["perf_intake"] = "Intake Scoop",
        ["perf_fin"] = "Tail Fin",
        ["perf_cone"] = "Nose Cone",
        ["perf_exhaust"] = "Exhaust Ring",
        ["engine_0"] = "Engine",
        ["branding"] = "Livery Stripe",
    };

    // --- Upgrade picker. Weapon/shield/thrust/steer/top/boost are plain toggles; launcher and
    // dispenser are one-of-N OptionButtons (None + each variant).
    private bool _tWeapon = true, _tShield = true, _tThrust = true, _tSteer = true, _tTop = true, _tBoost = true;
    private int _tLauncher = 2; // None / Bolt / Seeker / Cluster
    private int _tDispenser = 2; // None / Smoke / Mine / EMP / Vortex
    public override void _Ready()
    {
        // The background and viewport container ignore the mouse, so clicks and drags reach this
        // control's _GuiInput.
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        var bg = new ColorRect { Color = new Color(0.06f, 0.07f, 0.09f) };
        bg.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        bg.MouseFilter = MouseFilterEnum.Ignore;
        AddChild(bg);

        var vpc = new SubViewportContainer { Stretch = true, MouseFilter = MouseFilterEnum.Ignore };
        vpc.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(vpc);
        // OwnWorld3D keeps the preview's lights, environment and camera apart from any other 3D
        // world in the scene.
        _vp = new SubViewport { RenderTargetUpdateMode = SubViewport.UpdateMode.Always, OwnWorld3D = true };
        vpc.AddChild(_vp);

        var sun = new DirectionalLight3D { RotationDegrees = new Vector3(-45, -35, 0), LightEnergy = 1.1f };
        _vp.AddChild(sun);
        var fill = new DirectionalLight3D { RotationDegrees = new Vector3(-20, 150, 0), LightEnergy = 0.5f, LightColor = new Color(0.7f, 0.8f, 1f) };
        _vp.AddChild(fill);
        _vp.AddChild(new WorldEnvironment { Environment = new Godot.Environment
        {
            BackgroundMode = Godot.Environment.BGMode.Color, BackgroundColor = new Color(0.1f, 0.12f, 0.16f),
            AmbientLightColor = new Color(0.4f, 0.42f, 0.48f), AmbientLightEnergy = 0.6f,
        } });

        _cam = new Camera3D { Fov = 40f };
        _vp.AddChild(_cam);
        _pivot = new Node3D();
        _vp.AddChild(_pivot);

        // Only user arguments are searched, and "--craft" counts only if a value follows it;
        // otherwise the "default" id stays.
        string[] args = OS.GetCmdlineUserArgs();
        int i = System.Array.IndexOf(args, "--craft");
        if (i >= 0 && i + 1 < args.Length) _craftId = args[i + 1];

        _title = new Label { Text = "CRAFT BUILDER", OffsetLeft = 16, OffsetTop = 10 };
        _title.AddThemeFontSizeOverride("font_size", 18);
        AddChild(_title);

        // FocusMode None on this and the other widgets stops them taking keyboard focus. Tab,
        // Enter and the arrow keys then fall through to _UnhandledKeyInput rather than driving
        // focus navigation.
        var picker = new OptionButton { Position = new Vector2(16, 40), CustomMinimumSize = new Vector2(180, 32), FocusMode = FocusModeEnum.None };
        foreach (string id in CraftIds()) picker.AddItem(id);
        // When the requested id has no JSON file, IndexOf gives -1 and the picker keeps its first
        // item. LoadCraft below still tries the requested id.
        int pick = CraftIds().IndexOf(_craftId);
        if (pick >= 0) picker.Selected = pick;
        picker.ItemSelected += (idx) => LoadCraft(picker.GetItemText((int)idx));
        AddChild(picker);

        var save = new Button { Text = "SAVE socketOverrides", Position = new Vector2(206, 40), CustomMinimumSize = new Vector2(190, 32), FocusMode = FocusModeEnum.None };
        save.Pressed += Save;
        AddChild(save);

        var reset = new Button { Text = "reset socket", Position = new Vector2(404, 40), CustomMinimumSize = new Vector2(120, 32), FocusMode = FocusModeEnum.None };
        reset.Pressed += ResetSelected;
        AddChild(reset);

        _status = new Label { Position = new Vector2(16, 78) };
        _status.Modulate = new Color(0.75f, 0.9f, 0.75f);
        AddChild(_status);

        // The panels must be built before LoadCraft, because it clears _partPicker and writes
        // _status and _title.
        BuildUpgradePanel();
        BuildInspectorPanel();
        BuildViewPanel();

        var help = new Label
        {
            Text = "drag = orbit · wheel = zoom · click marker = select · drag marker = move · "
                 + "arrows/PgUp-Dn = nudge X/Z/Y\nQ/E = yaw · Z/X = pitch · ,/. = roll · -/= = scale "
                 + "· [ ] = step · Tab = next · R = reset · Enter = save  (or type in the TRANSFORM panel)",
            AnchorLeft = 0, AnchorRight = 1, AnchorTop = 1, AnchorBottom = 1,
            OffsetLeft = 16, OffsetRight = -16, OffsetTop = -50, OffsetBottom = -10,
            VerticalAlignment = VerticalAlignment.Bottom, MouseFilter = MouseFilterEnum.Ignore,
        };
        help.AddThemeColorOverride("font_color", new Color(0.82f, 0.87f, 0.95f));
        help.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0));
        help.AddThemeConstantOverride("outline_size", 4);
        AddChild(help);

        LoadCraft(_craftId);
    }

    private static List<string> CraftIds()
    {
        var ids = new List<string>();
        using var dir = DirAccess.Open("res://content/craft");
        if (dir != null)
        {
            foreach (string file in dir.GetFiles())
                if (file.EndsWith(".json")) ids.Add(file.Substring(0, file.Length - 5));
        }
        ids.Sort(System.StringComparer.Ordinal);
        return ids;
    }

    // --- Upgrade panel -------------------------------------------------------

    private void BuildUpgradePanel()
    {
        var anchor = new PanelContainer();
        anchor.SetAnchorsPreset(LayoutPreset.TopRight);
        anchor.OffsetLeft = -250; anchor.OffsetRight = -8; anchor.OffsetTop = 8;
        AddChild(anchor);
        var col = new VBoxContainer { CustomMinimumSize = new Vector2(242, 0) };
        anchor.AddChild(col);
        var head = new Label { Text = "UPGRADES" };
        head.AddThemeFontSizeOverride("font_size", 14);
        col.AddChild(head);
        // Every upgrade toggle only records its choice and flags a rebuild; BuildLoadout reads
        // these fields when the next preview is built.
        col.AddChild(Check("Weapon (cannon)", _tWeapon, (on) => { _tWeapon = on; _needRebuild = true; }));
        col.AddChild(Pick("Launcher", new[] { "None", "Bolt", "Seeker", "Cluster" }, _tLauncher, (i) => { _tLauncher = i; _needRebuild = true; }));
        col.AddChild(Check("Shield", _tShield, (on) => { _tShield = on; _needRebuild = true; }));
        col.AddChild(Pick("Dispenser", new[] { "None", "Smoke", "Mine", "EMP", "Vortex" }, _tDispenser, (i) => { _tDispenser = i; _needRebuild = true; }));
        col.AddChild(Check("Intake (thrust)", _tThrust, (on) => { _tThrust = on; _needRebuild = true; }));
        col.AddChild(Check("Tail fin (steer)", _tSteer, (on) => { _tSteer = on; _needRebuild = true; }));
        col.AddChild(Check("Nose cone (top speed)", _tTop, (on) => { _tTop = on; _needRebuild = true; }));
        col.AddChild(Check("Exhaust (boost)", _tBoost, (on) => { _tBoost = on; _needRebuild = true; }));
    }

    /// <summary>
    /// Builds a toggle whose pressed state is forwarded to the given setter on each change.
    /// </summary>
    private static CheckButton Check(string text, bool on, System.Action<bool> set)
    {
        var cb = new CheckButton { Text = text, ButtonPressed = on, FocusMode = FocusModeEnum.None };
        cb.Toggled += (pressed) => set(pressed);
        return cb;
    }

    /// <summary>
    /// Builds a labelled drop-down. The selected index, which maps to the items' order (0 is
    /// "None"), is passed to the setter.
    /// </summary>
    private static Control Pick(string label, string[] items, int sel, System.Action<int> set)
    {
        var row = new HBoxContainer();
        row.AddChild(new Label { Text = label, CustomMinimumSize = new Vector2(72, 0) });
        var ob = new OptionButton { FocusMode = FocusModeEnum.None };
        foreach (var s in items) ob.AddItem(s);
        ob.Selected = sel;
        ob.ItemSelected += (idx) => set((int)idx);
        row.AddChild(ob);
        return row;
    }

    // --- Transform inspector ---------------------------------------------------

    private void BuildInspectorPanel()
    {
        var anchor = new PanelContainer { Position = new Vector2(8, 112), CustomMinimumSize = new Vector2(272, 0) };
        AddChild(anchor);
        var col = new VBoxContainer { CustomMinimumSize = new Vector2(264, 0) };
        col.AddThemeConstantOverride("separation", 4);
        anchor.AddChild(col);
        var head = new Label { Text = "TRANSFORM" };
        head.AddThemeFontSizeOverride("font_size", 14);
        col.AddChild(head);

        _partPicker = new OptionButton { FocusMode = FocusModeEnum.None, CustomMinimumSize = new Vector2(258, 0) };
        // Selecting a part moves the edit target and refreshes the spin boxes. The guard ignores
        // selections made by SyncSelection itself.
        _partPicker.ItemSelected += (idx) => { if (!_syncing) { _sel = (int)idx; SyncSelection(); } };
        col.AddChild(_partPicker);

        // Ranges: position ±25 in 0.05 steps, rotation ±360 degrees in 1-degree steps, scale 0.05
        // to 8. Each row edits one of the three stores through Edit.
        col.AddChild(SpinRow("Pos", _spinPos, -25, 25, 0.05, (a, v) => Edit(_pos, CurrentPos, a, (float)v)));
        col.AddChild(SpinRow("Rot°", _spinRot, -360, 360, 1, (a, v) => Edit(_rot, CurrentRot, a, (float)v)));
        col.AddChild(SpinRow("Scale", _spinScale, 0.05, 8, 0.05, (a, v) => Edit(_scale, CurrentScale, a, (float)v)));
    }

    private void BuildViewPanel()
    {
        var anchor = new PanelContainer();
        anchor.SetAnchorsPreset(LayoutPreset.BottomLeft);
        anchor.OffsetLeft = 8; anchor.OffsetTop = -94; anchor.OffsetBottom = -58;
        AddChild(anchor);
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 4);
        anchor.AddChild(row);
        var head = new Label { Text = "VIEW" };
        head.AddThemeColorOverride("font_color", new Color(0.72f, 0.82f, 0.95f));
        row.AddChild(head);
        // Only the flag is stored here; _Process switches the camera's projection every frame.
        var cb = new CheckButton { Text = "Ortho", FocusMode = FocusModeEnum.None };
        cb.Toggled += (on) => _ortho = on;
        row.AddChild(cb);
        foreach ((string name, int idx) in new[] { ("Free", 0), ("Top", 1), ("Front", 2), ("Side", 3) })
        {
            // Copied into a local so each button's handler keeps its own view index.
            int view = idx;
            var b = new Button { Text = name, FocusMode = FocusModeEnum.None };
            b.Pressed += () => _view = view;
            row.AddChild(b);
        }
    }

    /// <summary>
    /// Adds three spin boxes (X, Y, Z) to the row and stores them in target. Each reports its axis
    /// and new value to set unless _syncing is on.
    /// </summary>
    private Control SpinRow(string label, SpinBox[] target, double min, double max, double step, System.Action<int, double> set)
    {
        var row = new HBoxContainer();
        row.AddThemeConstantOverride("separation", 3);
        var l = new Label { Text = label, CustomMinimumSize = new Vector2(40, 0) };
        l.AddThemeColorOverride("font_color", new Color(0.72f, 0.82f, 0.95f));
        row.AddChild(l);
        for (int a = 0; a < 3; a++)
        {
            // Per-iteration copy of the loop counter; without it, every handler would capture the
            // one shared variable and see 3.
            int axis = a;
            var spin = new SpinBox { MinValue = min, MaxValue = max, Step = step, CustomMinimumSize = new Vector2(70, 0), Alignment = HorizontalAlignment.Right };
            spin.ValueChanged += (v) => { if (!_syncing) set(axis, v); };
            target[a] = spin;
            row.AddChild(spin);
        }
        return row;
    }

    /// <summary>
    /// Replaces one axis of the selected socket's vector and keeps the other two from its current
    /// value. On a seeded socket, the first edit therefore creates a full override from the kit's
    /// value, e.g. typing 1.5 into Pos Y with a kit position of (0.2, 0.4, -1) stores (0.2, 1.5,
    /// -1).
    /// </summary>
    private void Edit(Dictionary<string, SysVector3> store, System.Func<string, SysVector3> current, int axis, float v)
    {
        if (_names.Count == 0) return;
        string n = _names[_sel];
        store[n] = WithAxis(current(n), axis, v);
        _dirty = true;
        _needRebuild = true;
        SyncSelection();
    }

    /// <summary>
    /// Axis 0 is X, 1 is Y, and any other value is Z. Comp below follows the same mapping.
    /// </summary>
    private static SysVector3 WithAxis(SysVector3 a, int axis, float v) => axis switch
    {
        0 => new SysVector3(v, a.Y, a.Z),
        1 => new SysVector3(a.X, v, a.Z),
        _ => new SysVector3(a.X, a.Y, v),
    };

    private static float Comp(SysVector3 a, int axis) => axis switch { 0 => a.X, 1 => a.Y, _ => a.Z };

    /// <summary>
    /// Copies the selected socket's values into the picker and the nine spin boxes. Setting
    /// SpinBox.Value fires ValueChanged, so _syncing is raised first; without it each write would
    /// call Edit, mark the craft dirty and recurse back here.
    /// </summary>
    private void SyncSelection()
    {
        if (_names.Count == 0) { RefreshStatus(); return; }
        _syncing = true;
        // The picker index is set only when its item list matches _names, so the index is valid
        // for it.
        if (_partPicker.ItemCount == _names.Count) _partPicker.Selected = _sel;
        string n = _names[_sel];
        SysVector3 p = CurrentPos(n), r = CurrentRot(n), s = CurrentScale(n);
        for (int a = 0; a < 3; a++)
        {
            _spinPos[a].Value = Comp(p, a);
            _spinRot[a].Value = Comp(r, a);
            _spinScale[a].Value = Comp(s, a);
        }
        _syncing = false;
        RefreshStatus();
    }

    /// <summary>One of each picked modifier type, plus the Perf multipliers. Only one launcher and one
    /// dispenser variant is filled at a time — the panel offers exactly one None|variant choice per type.</summary>
    private CraftLoadout BuildLoadout()
    {
        // Launcher and dispenser indices follow the item order passed to Pick, where 0 is None.
        // PerfMods uses 1 for an upgrade that is switched off.
        return new CraftLoadout
        {
            Weapon = _tWeapon ? new WeaponEffect(18f, 40f, 22f, 0.6f, 6f) : null,
            Projectile = _tLauncher switch
            {
                1 => new ProjectileEffect(60f, 1f, 4f, 20f, 0.5f, 15f, 0f, 0f), // bolt
                2 => new ProjectileEffect(60f, 1f, 4f, 20f, 0.5f, 15f, 2.5f, 0f), // seeker
                3 => new ProjectileEffect(60f, 1f, 4f, 20f, 0.5f, 15f, 0f, 6f), // cluster
                _ => null,
            },
            Shield = _tShield ? new ShieldEffect(0.6f, 0f, 0f) : null,
            Distraction = _tDispenser switch
            {
                0 => null,
                1 => new DistractionEffect(8f, 12f, 2.2f, 2.5f, -12f, -1, Core.Racing.HazardKind.Smoke),
                2 => new DistractionEffect(8f, 12f, 2.2f, 2.5f, -12f, -1, Core.Racing.HazardKind.Mine),
                3 => new DistractionEffect(8f, 12f, 2.2f, 2.5f, -12f, -1, Core.Racing.HazardKind.Emp),
                4 => new DistractionEffect(8f, 12f, 2.2f, 2.5f, -12f, -1, Core.Racing.HazardKind.Vortex),
                _ => null,
            },
            Perf = new PerfMods(_tThrust ? 1.2f : 1f, _tTop ? 1.18f : 1f, _tSteer ? 1.15f : 1f, _tBoost ? 1.2f : 1f),
        };
    }

    // ---- Preview ----------------------------------------------------------

    private void LoadCraft(string id)
    {
        // Clears every piece of per-craft state, including the marker labels. Clearing _names
        // makes the next BuildCraft reseed the socket list and reframe the camera.
        _craftId = id;
        foreach (var l in _labels) l.QueueFree();
        _labels.Clear();
        _names.Clear();
        _pos.Clear(); _rot.Clear(); _scale.Clear();
        _partPicker.Clear();
        _sel = 0;
        _dirty = false;
        // When loading fails, the status shows the error and _tuning keeps its previous value, but
        // no preview is rebuilt for the new id.
        try { _tuning = GameContent.LoadCraft(_craftId); }
        catch (System.Exception ex) { _status.Text = "load failed: " + ex.Message; return; }
        // Each override is an array of 3 (position), 6 (plus rotation in degrees) or 9 (plus
        // scale) floats. Null or shorter arrays are skipped, and a 4- or 5-long array yields a
        // position only.
        foreach (var (n, o) in _tuning.SocketOverrides)
        {
            if (o == null || o.Length < 3) continue;
            _pos[n] = new SysVector3(o[0], o[1], o[2]);
            if (o.Length >= 6) _rot[n] = new SysVector3(o[3], o[4], o[5]);
            if (o.Length >= 9) _scale[n] = new SysVector3(o[6], o[7], o[8]);
        }
        _title.Text = "CRAFT BUILDER — " + _craftId;
        BuildCraft();
    }

    /// <summary>
    /// Replaces the preview with a CraftVisual built from the loaded tuning, the current overrides
    /// and the chosen upgrades. It then recentres and, after a fresh load, seeds the socket list.
    /// </summary>
    private void BuildCraft()
    {
        _craft?.QueueFree();
        // A copy of the tuning with the edited overrides, so the preview shows unsaved changes
        // while _tuning keeps what was loaded.
        var preview = _tuning with { SocketOverrides = OverridePayload() };
        _craft = CraftVisual.Build(new Color(0.62f, 0.65f, 0.7f), preview, VfxQuality.High, BuildLoadout());
        _pivot.AddChild(_craft);
        // Recentre on the mesh, then frame the fit radius.
        Aabb total = default;
        bool any = false;
        foreach (MeshInstance3D m in Meshes(_craft))
        {
            if (m.Mesh == null) continue;
            // Brings each mesh's local AABB into the craft's own space, so the merged box
            // describes the whole craft regardless of how deep each mesh is nested.
            Aabb a = _craft.GlobalTransform.AffineInverse() * m.GlobalTransform * m.Mesh.GetAabb();
            total = any ? total.Merge(a) : a;
            any = true;
        }
        if (any)
        {
            // Moving the craft by minus the box centre puts that centre at the origin, which the
            // camera orbits and looks at.
            _craft.Position = -total.GetCenter();
            Vector3 s = total.Size;
            // Half the box diagonal, at least 0.5. Example: a 4 × 2 × 4 box has diagonal sqrt(16 +
            // 4 + 16) = 6, giving a radius of 3.
            _fitRadius = Mathf.Max(0.5f, 0.5f * Mathf.Sqrt(s.X * s.X + s.Y * s.Y + s.Z * s.Z));
            // The distance is reset only after a fresh load, so rebuilds caused by edits keep the
            // user's zoom. With a 40° FOV and a radius of 3: 3 / tan(20°) ≈ 8.24, times 1.3 ≈
            // 10.7, which lies inside the clamp [1.8, 18].
            if (_names.Count == 0)
                _dist = Mathf.Clamp(_fitRadius / Mathf.Tan(Mathf.DegToRad(_cam.Fov * 0.5f)) * 1.3f, _fitRadius * 0.6f, _fitRadius * 6f);
        }
        if (_names.Count == 0)
        {
            // Socket ids come from the built craft's KitSockets, sorted ordinally, and a label and
            // picker entry are made for each in the same order.
            _names = _craft.KitSockets.Keys.OrderBy(k => k, System.StringComparer.Ordinal).ToList();
            _markerScreenPos = new Vector2[_names.Count];
            _markerOnScreen = new bool[_names.Count];
            foreach (string n in _names)
            {
                var l = new Label { ZIndex = 10, MouseFilter = MouseFilterEnum.Ignore };
                l.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0));
                l.AddThemeConstantOverride("outline_size", 4);
                AddChild(l);
                _labels.Add(l);
                _partPicker.AddItem(PartName.TryGetValue(n, out string friendly) ? n + "  (" + friendly + ")" : n);
            }
            SyncSelection();
        }
        else SyncSelection();
    }

    /// <summary>
    /// Builds the socketOverrides payload for every socket with any override, using the shortest
    /// array that loses nothing. Example: rotation (0, 15, 0) with unit scale gives 6 floats; any
    /// non-unit scale gives all 9, with zero rotation filled in. A socket overridden only in
    /// rotation or scale takes its position from the current kit value.
    /// </summary>
    private Dictionary<string, float[]> OverridePayload()
    {
        var o = new Dictionary<string, float[]>();
        foreach (string n in _pos.Keys.Union(_rot.Keys).Union(_scale.Keys))
        {
            var p = _pos.TryGetValue(n, out var pp) ? pp : CurrentPos(n);
            var r = _rot.TryGetValue(n, out var rr) ? rr : SysVector3.Zero;
            var s = _scale.TryGetValue(n, out var ss) ? ss : SysVector3.One;
            bool hasRot = r.X != 0f || r.Y != 0f || r.Z != 0f;
            bool hasScale = s.X != 1f || s.Y != 1f || s.Z != 1f;
            o[n] = hasScale ? new[] { p.X, p.Y, p.Z, r.X, r.Y, r.Z, s.X, s.Y, s.Z }
                : hasRot ? new[] { p.X, p.Y, p.Z, r.X, r.Y, r.Z } : new[] { p.X, p.Y, p.Z };
        }
        return o;
    }

    /// <summary>
    /// The override if one exists, else the built craft's kit value, else zero. Rotation follows
    /// the same rule; scale falls back to one.
    /// </summary>
    private SysVector3 CurrentPos(string name)
        => _pos.TryGetValue(name, out var p) ? p : _craft is null || !_craft.KitSockets.TryGetValue(name, out var v) ? default : new SysVector3(v.X, v.Y, v.Z);

    private SysVector3 CurrentRot(string name)
        => _rot.TryGetValue(name, out var r) ? r : _craft is null || !_craft.KitSocketRot.TryGetValue(name, out var v) ? default : new SysVector3(v.X, v.Y, v.Z);

    private SysVector3 CurrentScale(string name)
        => _scale.TryGetValue(name, out var s) ? s : _craft is null || !_craft.KitSocketScale.TryGetValue(name, out var v) ? SysVector3.One : new SysVector3(v.X, v.Y, v.Z);

    /// <summary>
    /// Example line: "socket [3/10]  perf_fin (Tail Fin)  overridden   step 0.05 m   ·  4
    /// override(s)   *unsaved*". "seeded" means the socket uses its kit values.
    /// </summary>
    private void RefreshStatus()
    {
        if (_names.Count == 0) { _status.Text = "—"; return; }
        string n = _names[_sel];
        string friendly = PartName.TryGetValue(n, out var f) && f != n ? " (" + f + ")" : "";
        bool overridden = _pos.ContainsKey(n) || _rot.ContainsKey(n) || _scale.ContainsKey(n);
        int count = _pos.Keys.Union(_rot.Keys).Union(_scale.Keys).Count();
        _status.Text = $"socket [{_sel + 1}/{_names.Count}]  {n}{friendly}  {(overridden ? "overridden" : "seeded")}   step {_step:0.00} m   ·  {count} override(s){(_dirty ? "   *unsaved*" : "")}";
    }

    public override void _Process(double delta)
    {
        if (_needRebuild) { _needRebuild = false; BuildCraft(); }

        _cam.Projection = _ortho ? Camera3D.ProjectionType.Orthogonal : Camera3D.ProjectionType.Perspective;
        // Matches the ortho view height to the perspective frustum height at the orbit distance,
        // so switching projection keeps roughly the same framing. At a distance of 8 that is 2 · 8
        // · tan(20°) ≈ 5.82.
        if (_ortho) _cam.Size = Mathf.Max(0.2f, 2f * _dist * Mathf.Tan(Mathf.DegToRad(_cam.Fov * 0.5f)));
        Vector3 dir; Vector3 up = Vector3.Up;
        switch (_view)
        {
            // The top view looks straight down, so Back is used as the up vector; LookAt cannot
            // use Up when it is parallel to the view direction.
            case 1: dir = Vector3.Up; up = Vector3.Back; break;
            case 2: dir = Vector3.Back; break;
            case 3: dir = Vector3.Right; break;
            // Free view places the camera on a sphere from yaw and pitch. Pitch is clamped to
            // about ±83° so the view never lines up with the Up vector passed to LookAt.
            default: _pitch = Mathf.Clamp(_pitch, -1.45f, 1.45f); dir = new Vector3(Mathf.Cos(_pitch) * Mathf.Sin(_yaw), Mathf.Sin(_pitch), Mathf.Cos(_pitch) * Mathf.Cos(_yaw)); break;
        }
        _cam.Position = dir * _dist;
        _cam.LookAt(Vector3.Zero, up);

        if (_craft is null) return;
        for (int i = 0; i < _names.Count; i++)
        {
            // Markers read socket positions from the rebuilt craft, so they follow the preview
            // rather than the raw dictionaries.
            Vector3 lp = _craft.KitSockets.TryGetValue(_names[i], out var v) ? v : default;
            Vector3 wp = _craft.ToGlobal(lp);
            // A point behind the camera still projects to a screen position, so its marker is
            // hidden and kept out of hit testing.
            bool behind = _cam.IsPositionBehind(wp);
            Vector2 p = _cam.UnprojectPosition(wp);
            _markerScreenPos[i] = p;
            _markerOnScreen[i] = !behind;
            Label l = _labels[i];
            l.Visible = !behind;
            l.Position = p + new Vector2(8, -8);
            bool selected = i == _sel;
            string part = PartName.TryGetValue(_names[i], out var f) && f != _names[i] ? "  " + f : "";
            l.Text = (selected ? "◆ " : "• ") + _names[i] + part;
            // Yellow for the selected socket, green for one with any override, pale blue for one
            // on kit values.
            l.Modulate = selected ? new Color(1f, 0.9f, 0.3f)
                : (_pos.ContainsKey(_names[i]) || _rot.ContainsKey(_names[i]) || _scale.ContainsKey(_names[i]))
                    ? new Color(0.5f, 1f, 0.6f) : new Color(0.8f, 0.85f, 0.95f);
            l.AddThemeFontSizeOverride("font_size", selected ? 16 : 12);
        }
    }

    // ---- Interaction ------------------------------------------------------

    public override void _GuiInput(InputEvent ev)
    {
        if (ev is InputEventMouseButton mb)
        {
            if (mb.ButtonIndex == MouseButton.Left)
            {
                if (mb.Pressed)
                {
                    // Clicking within 26 pixels of a visible marker selects it and starts a drag.
                    // Otherwise a drag orbits, but only in free view, because the fixed views
                    // ignore yaw and pitch.
                    int p = NearestMarker(mb.Position, 26f);
                    if (p >= 0) { _sel = p; _movingSocket = true; SyncSelection(); }
                    else if (_view == 0) _orbiting = true;
                }
                else { _orbiting = false; _movingSocket = false; }
            }
            else if (mb.ButtonIndex == MouseButton.WheelUp) _dist = Mathf.Max(_fitRadius * 0.5f, _dist * 0.9f);
            else if (mb.ButtonIndex == MouseButton.WheelDown) _dist = Mathf.Min(_fitRadius * 8f, _dist * 1.1f);
        }
        else if (ev is InputEventMouseMotion mm)
        {
            if (_movingSocket && _names.Count > 0) DragMove(mm.Relative);
            else if (_orbiting) { _yaw -= mm.Relative.X * 0.01f; _pitch += mm.Relative.Y * 0.01f; }
        }
    }

    /// <summary>
    /// Returns the index of the visible marker nearest to p within px pixels, or -1. Squared
    /// distances are compared, so 26 pixels becomes a threshold of 676.
    /// </summary>
    private int NearestMarker(Vector2 p, float px)
    {
        int best = -1;
        float bestD = px * px;
        for (int i = 0; i < _names.Count; i++)
        {
            if (!_markerOnScreen[i]) continue;
            float d = _markerScreenPos[i].DistanceSquaredTo(p);
            if (d < bestD) { bestD = d; best = i; }
        }
        return best;
    }

    /// <summary>
    /// Moves the selected socket in the camera's screen plane by the mouse motion. Pixels are
    /// converted to metres using the frustum height at the orbit distance; with a distance of 8 and
    /// a 720-pixel viewport that is about 5.82 / 720 ≈ 0.008 m per pixel.
    /// </summary>
    private void DragMove(Vector2 dPx)
    {
        float viewH = _vp.Size.Y > 0 ? _vp.Size.Y : GetViewportRect().Size.Y;
        float worldPerPixel = 2f * _dist * Mathf.Tan(Mathf.DegToRad(_cam.Fov * 0.5f)) / Mathf.Max(1f, viewH);
        Basis b = _cam.GlobalTransform.Basis;
        // Screen Y grows downward while the camera's Y basis points up, hence the minus sign.
        Vector3 delta = (b.X * dPx.X - b.Y * dPx.Y) * worldPerPixel;
        string n = _names[_sel];
        _pos[n] = CurrentPos(n) + new SysVector3(delta.X, delta.Y, delta.Z);
        _dirty = true;
        _needRebuild = true;
        SyncSelection();
    }

    public override void _UnhandledKeyInput(InputEvent ev)
    {
        if (_craft is null || _names.Count == 0) return;
        if (ev is not InputEventKey k || !k.Pressed) return;
        // Arrow keys move along X and Z, PageUp/PageDown along Y. Rotation keys add RotStep
        // degrees about X (Z/X), Y (Q/E) or Z (comma/period).
        switch (k.Keycode)
        {
            case Key.Left: Nudge(-_step, 0, 0); break;
            case Key.Right: Nudge(_step, 0, 0); break;
            case Key.Down: Nudge(0, 0, -_step); break;
            case Key.Up: Nudge(0, 0, _step); break;
            case Key.Pageup: Nudge(0, _step, 0); break;
            case Key.Pagedown: Nudge(0, -_step, 0); break;
            case Key.Q: Rotate(0, -RotStep, 0); break;
            case Key.E: Rotate(0, RotStep, 0); break;
            case Key.Z: Rotate(-RotStep, 0, 0); break;
            case Key.X: Rotate(RotStep, 0, 0); break;
            case Key.Comma: Rotate(0, 0, -RotStep); break;
            case Key.Period: Rotate(0, 0, RotStep); break;
            // Minus and equals scale all three axes by 1/1.1 and 1.1, so one press of each returns
            // to about the starting size.
            case Key.Minus: ScaleBy(1f / 1.1f); break;
            case Key.Equal: ScaleBy(1.1f); break;
            // Halving from 0.05 goes 0.025, 0.0125, then stops at 0.01. Doubling goes 0.1, 0.2,
            // 0.4, then stops at 0.5.
            case Key.Bracketleft: _step = Mathf.Max(0.01f, _step * 0.5f); RefreshStatus(); break;
            case Key.Bracketright: _step = Mathf.Min(0.5f, _step * 2f); RefreshStatus(); break;
            // Wraps to the first socket after the last one, e.g. index 9 of 10 becomes 0.
            case Key.Tab: _sel = (_sel + 1) % _names.Count; SyncSelection(); break;
            case Key.R: ResetSelected(); break;
            case Key.Enter: case Key.KpEnter: Save(); break;
        }
    }

    /// <summary>
    /// Adds a position offset to the selected socket, starting from its current value, so the first
    /// nudge turns a seeded socket into an override.
    /// </summary>
    private void Nudge(float dx, float dy, float dz)
    {
        string n = _names[_sel];
        _pos[n] = CurrentPos(n) + new SysVector3(dx, dy, dz);
        _dirty = true; _needRebuild = true;
        SyncSelection();
    }

    /// <summary>
    /// Adds degrees to the selected socket's rotation, starting from its current value.
    /// </summary>
    private void Rotate(float dxDeg, float dyDeg, float dzDeg)
    {
        string n = _names[_sel];
        _rot[n] = CurrentRot(n) + new SysVector3(dxDeg, dyDeg, dzDeg);
        _dirty = true; _needRebuild = true;
        SyncSelection();
    }

    /// <summary>
    /// Multiplies all three scale axes of the selected socket, starting from its current scale (one
    /// when no scale is set).
    /// </summary>
    private void ScaleBy(float f)
    {
        if (_names.Count == 0) return;
        string n = _names[_sel];
        _scale[n] = CurrentScale(n) * f;
        _dirty = true; _needRebuild = true;
        SyncSelection();
    }

    private void ResetSelected()
    {
        if (_names.Count == 0) return;
        string n = _names[_sel];
        // The non-short-circuit | runs all three Remove calls, so position, rotation and scale are
        // all cleared. The craft is marked dirty only if something was removed.
        if (_pos.Remove(n) | _rot.Remove(n) | _scale.Remove(n)) { _dirty = true; _needRebuild = true; SyncSelection(); }
    }

    /// <summary>Writes only the socketOverrides block back into the craft JSON, leaving every other
    /// field untouched.</summary>
    private void Save()
    {
        string path = ProjectSettings.GlobalizePath("res://content/craft/" + _craftId + ".json");
        try
        {
            using var f = FileAccess.Open(path, FileAccess.ModeFlags.Read);
            if (f is null) { _status.Text = "open failed: " + path; return; }
            string text = f.GetAsText();
            f.Dispose();
            Dictionary<string, float[]> overrides = OverridePayload();
            // The file is read whole and patched as text, and the write happens only after
            // patching succeeds. A false result leaves the file unchanged and reports this in the
            // status line.
            if (!CraftJsonEditor.WriteSocketOverrides(text, overrides, out string patched)) { _status.Text = "no root object?"; return; }
            using var o = FileAccess.Open(path, FileAccess.ModeFlags.Write);
            o.StoreString(patched);
            o.Dispose();
            // Only a successful write clears _dirty. Any exception leaves it set and shows the
            // message instead.
            _dirty = false;
            _status.Text = $"saved {overrides.Count} socketOverride(s) → {_craftId}.json";
            GD.Print($"[craftbuild] saved {overrides.Count} overrides to {path}");
            RefreshStatus();
        }
        catch (System.Exception e) { _status.Text = "save error: " + e.Message; }
    }

    /// <summary>
    /// Yields every MeshInstance3D in the subtree depth-first, including n itself; BuildCraft uses
    /// this to measure the craft.
    /// </summary>
    private static IEnumerable<MeshInstance3D> Meshes(Node n)
    {
        if (n is MeshInstance3D m) yield return m;
        foreach (Node c in n.GetChildren()) foreach (MeshInstance3D x in Meshes(c)) yield return x;
    }
}
