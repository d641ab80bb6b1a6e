/*
 * Builds a standalone Godot screen that loads one .glb model at a time into its own 3D viewport
 * and shows it under an orbiting camera, with view modes for spotting holes, wrong winding and
 * triangle density. _Ready builds the UI, lists the models on disk, reads command-line flags and
 * loads a starting model. Load centres the new model, fits the camera distance to it and rebuilds
 * the wireframe overlays before ApplyView sets its materials. The toggle buttons only flip a flag,
 * relabel their button and call ApplyView. Each frame _Process places the camera from the yaw,
 * pitch and distance that _GuiInput changes, and steps the screenshot sequence when one is
 * running.
 */
using System.Collections.Generic;

using Godot;

namespace HoverGame.Game.Ui;

// A standalone asset viewer: a sandbox room with a Load button per model found under assets/. Shows
// bounds + mesh stats (so the displayed scale is known, not guessed), then view toggles that
// target the two failure symptoms we hit:
//   - "Backface / hole check": a shader that renders culled (back) faces MAGENTA and unculled
//     front faces grey — a hole shows as magenta-through-the-model, inverted normals as a
//     whole-surface inversion. This is a diagnostic, not a pretty mode.
//   - backface culling toggle: off = baked winding is wrong (seams), on = single-sided art.
// A small yaw/pitch/zoom orbit for inspecting from several angles.
public partial class ModelInspector : Control
{
    private SubViewport? _vp;
    private Camera3D? _cam;
    private Node3D? _pivot;
    private Node3D? _model;
    private Label? _title;
    private Label? _stats;
    private Button? _bfButton;
    private Button? _cullButton;
    private Button? _wireButton;
    /// <summary>
    /// Orbit state: yaw and pitch are in radians, _dist is the camera's distance from the origin,
    /// and _fitRadius is the loaded model's half-diagonal, which also bounds the wheel zoom.
    /// </summary>
    private float _yaw = 0.6f;
    private float _pitch = 0.35f;
    private float _dist = 5f;
    private float _fitRadius = 2f;
    private bool _dragging;
    /// <summary>
    /// Capture state: _capStep of -1 means no capture is running; otherwise it indexes CapAngles,
    /// and _capWait counts frames within the current step.
    /// </summary>
    private string _capDir = "";
    private int _capStep = -1;
    private int _capWait;
    private bool _backface;
    private bool _noCull;
    private bool _wireframe;
    /// <summary>
    /// Holds the line instances made for the current model, so ApplyView can tell them apart from
    /// the model's own meshes; they live as children of those meshes and go away with the model.
    /// </summary>
    private readonly List<MeshInstance3D> _wires = new();
    private ShaderMaterial? _bfMat;
    private StandardMaterial3D? _wireMat;

    // Fixed views for --capture <dir>: a handful of angles around the vertical axis plus one from
    // above. Each step waits a few frames so the swapped material/cull has rendered, then saves
    // the viewport to <dir>/<model>_<mode>_<step>.png and quits after the last one.
    private static readonly (float, float)[] CapAngles = new[]
    {
        (20f, 16f), (110f, 16f), (200f, 16f), (290f, 16f), (40f, 68f),
    };

    private static readonly string[] KnownModels =
    {
        "res://assets/craft/hulls/comet.glb",
        "res://assets/craft/hulls/default.glb",
        "res://assets/craft/hulls/juggernaut.glb",
        "res://assets/craft/hulls/phantom.glb",
        "res://assets/craft/parts/dispenser.glb",
        "res://assets/craft/parts/launcher-bolt.glb",
        "res://assets/craft/parts/launcher-cluster.glb",
        "res://assets/craft/parts/launcher-seeker.glb",
        "res://assets/craft/parts/perf-cone.glb",
        "res://assets/craft/parts/perf-fin.glb",
        "res://assets/craft/parts/perf-intake.glb",
        "res://assets/craft/parts/shield-emitter.glb",
        "res://assets/craft/parts/weapon-cannon.glb",
        "res://assets/creatures/teratorn-meshy.glb",
        "res://assets/creatures/teratorn.glb",
        "res://assets/props/bones.glb",
        "res://assets/props/building.glb",
        "res://assets/props/rock.glb",
        "res://assets/props/volcano.glb",
        "res://assets/props/wreckage.glb",
    };

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        var bg = new ColorRect { Color = new Color(0.07f, 0.08f, 0.1f) };
        bg.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // Ignored so mouse events fall through to this Control's _GuiInput, which drives the
        // orbit.
        bg.MouseFilter = MouseFilterEnum.Ignore;
        AddChild(bg);

        // With Stretch on, the SubViewport is resized to the container, so the 3D view fills the
        // window.
        var view = new SubViewportContainer { Stretch = true, MouseFilter = MouseFilterEnum.Ignore };
        view.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(view);
        // The viewport renders every frame, which StepCapture relies on when it reads the texture
        // back.
        _vp = new SubViewport { RenderTargetUpdateMode = SubViewport.UpdateMode.Always };
        // A separate 3D world keeps these lights, this environment and the model out of any other
        // scene that is running.
        _vp.OwnWorld3D = true;
        view.AddChild(_vp);
        _vp.AddChild(new DirectionalLight3D { RotationDegrees = new Vector3(-45f, -35f, 0f), LightEnergy = 1.1f });
        _vp.AddChild(new DirectionalLight3D { RotationDegrees = new Vector3(-20f, 150f, 0f), LightEnergy = 0.5f, LightColor = new Color(0.7f, 0.8f, 1f) });
        _vp.AddChild(new WorldEnvironment { Environment = new Godot.Environment
        {
            BackgroundMode = Godot.Environment.BGMode.Color,
            BackgroundColor = new Color(0.1f, 0.12f, 0.16f),
            AmbientLightColor = new Color(0.4f, 0.42f, 0.48f),
            AmbientLightEnergy = 0.6f,
        }});
        _cam = new Camera3D { Fov = 40f };
        _vp.AddChild(_cam);
        // The camera always looks at the origin, so models hang under this pivot and are shifted
        // so their bounds centre sits there.
        _pivot = new Node3D();
        _vp.AddChild(_pivot);

        // Hole / inside-out detector: prints back faces (the opposite face of front faces) magenta.
        // Works per material, so it's applied to every mesh instance while the mode is on.
        _bfMat = new ShaderMaterial
        {
            Shader = new Shader
            {
                Code = @"    shader_type spatial;
    render_mode cull_disabled, unshaded;
    void fragment() {
        if (FRONT_FACING) { ALBEDO = vec3(0.62, 0.64, 0.68); }
        else { ALBEDO = vec3(1.0, 0.0, 1.0); }   // back faces -> magenta = a hole or an inside-out face
    }",
            },
        };

        _wireMat = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            AlbedoColor = new Color(0.2f, 1f, 0.85f),
        };

        var scroll = new ScrollContainer { CustomMinimumSize = new Vector2(250, 0), OffsetLeft = 8, OffsetTop = 44, OffsetBottom = -8 };
        scroll.SetAnchorsPreset(LayoutPreset.LeftWide);
        AddChild(scroll);
        var list = new VBoxContainer { CustomMinimumSize = new Vector2(234, 0) };
        scroll.AddChild(list);
        foreach (string model in ScanModels())
        {
            // Each button's handler loads its own path.
            string captured = model;
            var b = new Button { Text = model.Replace("res://assets/", ""), Alignment = HorizontalAlignment.Left };
            b.Pressed += () => Load(captured);
            list.AddChild(b);
        }

        _title = new Label { Text = "Model Inspector — pick a model", OffsetLeft = 266, OffsetTop = 10 };
        _title.AddThemeFontSizeOverride("font_size", 18);
        AddChild(_title);
        _stats = new Label { OffsetLeft = 266, OffsetTop = 36 };
        _stats.AddThemeColorOverride("font_color", new Color(0.7f, 0.78f, 0.9f));
        AddChild(_stats);

        var bar = new VBoxContainer { OffsetLeft = -270, OffsetTop = 8, OffsetRight = -8, OffsetBottom = 116 };
        bar.SetAnchorsPreset(LayoutPreset.TopRight, true);
        AddChild(bar);
        _bfButton = new Button { Text = "Backface / hole check: OFF" };
        _bfButton.Pressed += ToggleBackface;
        bar.AddChild(_bfButton);
        _cullButton = new Button { Text = "Backface culling: ON" };
        _cullButton.Pressed += ToggleCull;
        bar.AddChild(_cullButton);
        _wireButton = new Button { Text = "Wireframe: OFF" };
        _wireButton.Pressed += ToggleWire;
        bar.AddChild(_wireButton);
        var help = new Label { Text = "drag = orbit   ·   wheel = zoom   ·   magenta = back-facing (hole / inside-out)   ·   wireframe = tri density", OffsetRight = -8, OffsetBottom = -8 };
        help.SetAnchorsPreset(LayoutPreset.BottomRight);
        help.AddThemeColorOverride("font_color", new Color(0.6f, 0.66f, 0.74f));
        AddChild(help);

        // The tree is walked again here to pick the starting model.
        var ls = ScanModels();
        string[] args = OS.GetCmdlineUserArgs();
        int argIdx = System.Array.IndexOf(args, "--model");
        // Empty when --model is missing or is the last argument.
        string arg = argIdx >= 0 && argIdx + 1 < args.Length ? args[argIdx + 1] : "";
        // The default is the first path in sorted order; --model picks the first path containing
        // its value, so "--model rock" selects assets/props/rock.glb.
        string initial = ls.Count > 0 ? ls[0] : "";
        if (arg != "")
        {
            foreach (string m in ls)
            {
                if (m.Contains(arg))
                {
                    initial = m;
                    break;
                }
            }
        }
        // These flags are set before the first Load, so its ApplyView call already shows the
        // chosen mode.
        if (System.Array.IndexOf(args, "--bfcheck") >= 0)
        {
            _backface = true;
            _bfButton.Text = "Backface / hole check: ON";
        }
        if (System.Array.IndexOf(args, "--nocull") >= 0)
        {
            _noCull = true;
            _cullButton.Text = "Backface culling: OFF";
        }
        if (System.Array.IndexOf(args, "--wireframe") >= 0)
        {
            _wireframe = true;
            _wireButton.Text = "Wireframe: ON";
        }
        int yawIdx = System.Array.IndexOf(args, "--cam-yaw");
        if (yawIdx >= 0 && yawIdx + 1 < args.Length)
        {
            // --cam-yaw and --cam-pitch take degrees; the orbit state is kept in radians.
            _yaw = Mathf.DegToRad((float)args[yawIdx + 1].ToFloat());
        }
        int pitIdx = System.Array.IndexOf(args, "--cam-pitch");
        if (pitIdx >= 0 && pitIdx + 1 < args.Length)
        {
            _pitch = Mathf.DegToRad((float)args[pitIdx + 1].ToFloat());
        }
        // Setting _capStep to 0 turns on the capture steps in _Process.
        int capIdx = System.Array.IndexOf(args, "--capture");
        if (capIdx >= 0 && capIdx + 1 < args.Length)
        {
            _capDir = args[capIdx + 1];
            _capStep = 0;
            _capWait = 0;
        }
        if (initial != "")
        {
            Load(initial);
        }
        // A capture was asked for but nothing loaded (empty list or failed load), so the run exits
        // with status 1.
        if (_capStep >= 0 && _model == null)
        {
            GD.PrintErr("[modelcap] no model loaded, nothing to capture");
            GetTree().Quit(1);
        }
    }

    // Every .glb under assets/ right now, so the list is live — drop in a new sketch and it
    // appears without editing this file. KnownModels is only a fallback for an unreadable tree.
    private static List<string> ScanModels()
    {
        var found = new List<string>();
        // Recursive walk; a directory that DirAccess cannot open is skipped without an error.
        void Walk(string dir)
        {
            using var d = DirAccess.Open(dir);
            if (d == null)
            {
                return;
            }
            foreach (string sub in d.GetDirectories())
            {
                // TrimEnd keeps a trailing slash in dir from producing a double slash.
                Walk(dir.TrimEnd('/') + "/" + sub);
            }
            foreach (string file in d.GetFiles())
            {
                if (file.EndsWith(".glb"))
                {
                    found.Add(dir.TrimEnd('/') + "/" + file);
                }
            }
        }
        Walk("res://assets");
        if (found.Count == 0)
        {
            foreach (string m in KnownModels)
            {
                if (ResourceLoader.Exists(m))
                {
                    found.Add(m);
                }
            }
        }
        // Sorting keeps the button order and the default first model stable from run to run.
        found.Sort();
        return found;
    }

    private void Load(string path)
    {
        // QueueFree frees the old model at the end of the frame; clearing _model first means a
        // failed load leaves no model and ApplyView does nothing.
        _model?.QueueFree();
        _model = null;
        var pack = ResourceLoader.Load<PackedScene>(path, null, ResourceLoader.CacheMode.Reuse);
        if (pack == null)
        {
            _title!.Text = "FAILED to load " + path;
            return;
        }
        var node = pack.Instantiate<Node3D>();
        _pivot!.AddChild(node);
        _model = node;

        // World-space extents & mesh stats — the thing eyeballing hides (is it a hull-scale ship
        // or a scene-prop box?).
        Aabb total = default;
        bool haveBounds = false;
        int tris = 0, verts = 0, surfaces = 0;
        foreach (MeshInstance3D mi in Meshes(node))
        {
            if (mi.Mesh == null)
            {
                continue;
            }
            // Carries each mesh's local box into the model root's space, so the centre and size do
            // not depend on where the root sits under the pivot.
            Aabb box = _model.GlobalTransform.AffineInverse() * mi.GlobalTransform * mi.Mesh.GetAabb();
            // The first box seeds the total; merging into the default box would wrongly stretch
            // the bounds to include the origin.
            total = haveBounds ? total.Merge(box) : box;
            haveBounds = true;
            surfaces += mi.Mesh.GetSurfaceCount();
            for (int si = 0; si < mi.Mesh.GetSurfaceCount(); si++)
            {
                verts += mi.Mesh.SurfaceGetArrays(si)[(int)Mesh.ArrayType.Vertex].AsVector3Array().Length;
            }
            // GetFaces returns three vertices per triangle, so dividing by 3 gives the triangle
            // count.
            tris += mi.Mesh.GetFaces().Length / 3;
        }
        // With no mesh bounds, the model stays unshifted and the camera distance, fit radius and
        // stats text keep their previous values.
        if (haveBounds)
        {
            Vector3 c = total.GetCenter();
            _model.Position = -c;
            Vector3 s = total.Size;
            // Half of the bounds diagonal, never below 0.2; a size of (2, 2, 1) has a diagonal of
            // 3, giving a radius of 1.5.
            _fitRadius = Mathf.Max(0.2f, 0.5f * Mathf.Sqrt(s.X * s.X + s.Y * s.Y + s.Z * s.Z));
            // Distance at which a sphere of that radius fills the vertical field of view, plus 15%
            // margin: 1.5 / tan(20°) × 1.15 ≈ 4.74.
            _dist = _fitRadius / Mathf.Tan(Mathf.DegToRad(_cam!.Fov * 0.5f)) * 1.15f;
            _stats!.Text = $"surfaces {surfaces}   tris {tris:N0}   verts {verts:N0}   "
                + $"bounds ({s.X:0.00}, {s.Y:0.00}, {s.Z:0.00})";
        }
        _title!.Text = path.Replace("res://assets/", "");
        // The overlays must exist before ApplyView so it can recognise them in the mesh walk.
        BuildWireframes();
        ApplyView();
    }

    // Render every triangle a second time as LINEs so a part reads as its mesh at a glance — the
    // "this is a raw box, not a hardpoint-flush component" tell. Index order is triangle-grouped,
    // so consecutive 3s are one tri's edges.
    private void BuildWireframes()
    {
        _wires.Clear();
        if (_model == null)
        {
            return;
        }
        // The meshes are copied into a list first because lines are added as children during the
        // loop, which would change the tree the lazy walk is reading.
        foreach (MeshInstance3D mi in new List<MeshInstance3D>(Meshes(_model)))
        {
            if (mi.Mesh == null)
            {
                continue;
            }
            Vector3[] f = mi.Mesh.GetFaces();
            if (f.Length < 3)
            {
                continue;
            }
            // Each triangle yields three edges of two points, so six points per three face
            // vertices.
            var pts = new List<Vector3>(f.Length * 2);
            for (int i = 0; i + 2 < f.Length; i += 3)
            {
                Vector3 a = f[i], b = f[i + 1], c = f[i + 2];
                pts.Add(a); pts.Add(b);
                pts.Add(b); pts.Add(c);
                pts.Add(c); pts.Add(a);
            }
            var arr = new Godot.Collections.Array();
            // The surface array needs one slot per array type; only the vertex slot is filled.
            arr.Resize((int)Mesh.ArrayType.Max);
            arr[(int)Mesh.ArrayType.Vertex] = pts.ToArray();
            var lines = new ArrayMesh();
            lines.AddSurfaceFromArrays(Mesh.PrimitiveType.Lines, arr);
            var w = new MeshInstance3D { Mesh = lines, MaterialOverride = _wireMat, Visible = _wireframe };
            // GetFaces is in the mesh's local space, so parenting the lines to the mesh instance
            // makes them follow its transform.
            mi.AddChild(w);
            _wires.Add(w);
        }
    }

    private static IEnumerable<MeshInstance3D> Meshes(Node n)
    {
        if (n is MeshInstance3D m)
        {
            yield return m;
        }
        foreach (Node c in n.GetChildren())
        {
            foreach (MeshInstance3D mm in Meshes(c))
            {
                yield return mm;
            }
        }
    }

    private void ToggleBackface()
    {
        _backface = !_backface;
        _bfButton!.Text = "Backface / hole check: " + (_backface ? "ON" : "OFF");
        ApplyView();
    }

    private void ToggleCull()
    {
        _noCull = !_noCull;
        _cullButton!.Text = "Backface culling: " + (_noCull ? "OFF" : "ON");
        ApplyView();
    }

    private void ToggleWire()
    {
        _wireframe = !_wireframe;
        _wireButton!.Text = "Wireframe: " + (_wireframe ? "ON" : "OFF");
        ApplyView();
    }

    private void ApplyView()
    {
        if (_model == null)
        {
            return;
        }
        BaseMaterial3D.CullModeEnum cull = _noCull ? BaseMaterial3D.CullModeEnum.Disabled : BaseMaterial3D.CullModeEnum.Back;
        foreach (MeshInstance3D mi in Meshes(_model))
        {
            // The wireframe's own line instances sit under the mesh instances, so they only
            // follow the wireframe toggle and keep their line material.
            if (_wires.Contains(mi))
            {
                mi.Visible = _wireframe;
                continue;
            }
            if (_backface)
            {
                // In hole-check mode the override replaces every surface material, and the culling
                // toggle has no effect on what is drawn.
                mi.MaterialOverride = _bfMat;
            }
            else
            {
                // Clearing the override brings back the mesh's own materials; the cull mode is
                // then written into each active material itself, so it stays set on that material
                // until the next ApplyView.
                mi.MaterialOverride = null;
                int surfaces = mi.Mesh?.GetSurfaceCount() ?? 0;
                for (int i = 0; i < surfaces; i++)
                {
                    if (mi.GetActiveMaterial(i) is BaseMaterial3D bm)
                    {
                        bm.CullMode = cull;
                    }
                }
            }
        }
    }

    public override void _Process(double delta)
    {
        // Pitch is clamped to about ±83° so the camera never reaches straight above or below the
        // origin, where LookAt with its default up vector breaks down.
        _pitch = Mathf.Clamp(_pitch, -1.45f, 1.45f);
        // Spherical position on a unit sphere: yaw 0 and pitch 0 give (0, 0, 1), so the camera
        // starts on the +Z side.
        var offset = new Vector3(
            Mathf.Cos(_pitch) * Mathf.Sin(_yaw),
            Mathf.Sin(_pitch),
            Mathf.Cos(_pitch) * Mathf.Cos(_yaw));
        _cam!.Position = offset * _dist;
        _cam.LookAt(Vector3.Zero);
        if (_capStep >= 0 && _model != null)
        {
            StepCapture();
        }
    }

    // One window-free screenshot step: pose the fixed camera angle for the current mode, let it
    // render for a few frames, write the PNG, move to the next. Stops the tree at the last angle.
    private void StepCapture()
    {
        // First call of a step: pose the angle and start counting; _Process has already placed the
        // camera this frame, so the new pose shows from the next frame.
        if (_capWait == 0)
        {
            (float yawDeg, float pitDeg) = CapAngles[_capStep];
            _yaw = Mathf.DegToRad(yawDeg);
            _pitch = Mathf.DegToRad(pitDeg);
            _capWait = 1;
            return;
        }
        // The second call only waits; the third call (_capWait reaches 3) saves the image.
        if (++_capWait < 3)
        {
            return;
        }
        var img = _vp!.GetTexture().GetImage();
        // Only one mode name is used even if several modes are on, checked in the order bf,
        // nocull, wire.
        string mode = _backface ? "bf" : _noCull ? "nocull" : _wireframe ? "wire" : "solid";
        // The name comes from the title set by a successful Load, e.g. "craft/hulls/comet.glb"
        // becomes "craft_hulls_comet".
        string model = _title!.Text.Replace(".glb", "").Replace("/", "_");
        DirAccess.MakeDirRecursiveAbsolute(_capDir);
        string path = $"{_capDir}/{model}_{mode}_{_capStep}.png";
        img.SavePng(path);
        GD.Print("[modelcap] " + path);
        _capWait = 0;
        // After the fifth angle the run ends with exit status 0.
        if (++_capStep >= CapAngles.Length)
        {
            GetTree().Quit(0);
        }
    }

    public override void _GuiInput(InputEvent ev)
    {
        if (ev is InputEventMouseButton mb)
        {
            if (mb.ButtonIndex == MouseButton.Left)
            {
                _dragging = mb.Pressed;
            }
            else if (mb.ButtonIndex == MouseButton.WheelUp)
            {
                // Each wheel step zooms by 10%, kept between 0.4 and 8 times the fit radius; for a
                // radius of 1.5 that is 0.6 to 12.
                _dist = Mathf.Max(_fitRadius * 0.4f, _dist * 0.9f);
            }
            else if (mb.ButtonIndex == MouseButton.WheelDown)
            {
                _dist = Mathf.Min(_fitRadius * 8f, _dist * 1.1f);
            }
        }
        else if (ev is InputEventMouseMotion mm && _dragging)
        {
            // 0.01 radians per pixel dragged; pitch is not bounded here but is clamped in _Process
            // before it is used.
            _yaw -= mm.Relative.X * 0.01f;
            _pitch += mm.Relative.Y * 0.01f;
        }
    }
}
