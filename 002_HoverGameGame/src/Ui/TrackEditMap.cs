/*
 * An interactive top-down editor for one track: SetTrack copies the track's waypoints, obstacles,
 * scenery and waterfalls into local lists, and _Draw paints them over a cached height-map texture.
 * Mouse input picks the nearest handle within a fixed screen radius and drags it in world X/Z,
 * while keys rotate or delete the current selection and palette buttons add new items at the map
 * centre. Screen and world positions convert through a uniform fit transform that _Draw recomputes
 * every frame, so the view follows the control's size. OnSave reads the track JSON, runs it
 * through TrackJsonEditor calls chosen by the dirty flags, and writes the result back to the same
 * file.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using HoverGame.Core.Content;
using HoverGame.Core.Simulation;
using Godot;
using FileAccess = Godot.FileAccess;
using GColor = Godot.Color;
using Vector3 = System.Numerics.Vector3;

namespace HoverGame.Game.Ui;

/// <summary>
/// Map + height-map track editor (debug). Terrain drawn from the track's height field (darker =
/// canyon, brighter = ridge; water tinted); waypoints (racing line), obstacles, scenery volumes and
/// waterfalls are draggable. On save, edited waypoints, obstacles, scenery and waterfalls write back
/// with TrackJsonEditor while preserving all the other fields.
/// </summary>
public partial class TrackEditMap : Godot.Control
{
    string _id = "";
    HoverGame.Core.Content.TrackData? _track;
    /// <summary>
    /// Working copy of the racing line; the drawing, drags and saves all use this list, not
    /// track.Waypoints.
    /// </summary>
    readonly List<Vector3> _wps = new();
    HeightField? _field;
    /// <summary>
    /// Negative infinity means the track has no water, so no terrain sample ever counts as under
    /// water.
    /// </summary>
    float _waterY = float.NegativeInfinity;
    (Vector3 c, float r)? _volcano;
    (Vector3 c, float r)? _lavaZone;
    /// <summary>
    /// _dirty only drives the "*unsaved*" marker; the three struct flags pick a whole-array rewrite
    /// over position-only moves in OnSave, and _wfDirty is the only path that writes waterfalls at
    /// all.
    /// </summary>
    bool _dirty, _obsStructDirty, _scnStructDirty, _wfDirty;
    readonly List<(Vector3 p, string kind, float radius, float height)> _obstacles = new();
    readonly List<SceneryData> _scenery = new();
    readonly List<WaterfallVolume> _waterfalls = new();
    /// <summary>
    /// World-space X/Z bounds of everything shown, already padded by ComputeExtent; the terrain
    /// texture covers exactly this rectangle.
    /// </summary>
    float _eMinX, _eMaxX, _eMinZ, _eMaxZ;
    /// <summary>
    /// Screen pixels per world metre plus the pixel offset of the extent's min corner, set by
    /// FitTransform.
    /// </summary>
    float _scale, _offX, _offY;
    const float Pad = 40f;
    const float GrabPx = 14f;           // screen px; radii stay WORLD metres (the contract)
    /// <summary>
    /// _drag of -1 means no selection; it stays set after the mouse is released, which is what lets
    /// Delete and [ ] act on the last picked item.
    /// </summary>
    int _drag = -1, _dragKind;            // 0 = waypoint, 1 = obstacle, 2 = scenery, 3 = waterfall

    public void SetTrack(HoverGame.Core.Content.TrackData track, string id)
    {
        // Reloading clears every working list and cached value first, so nothing from a previous
        // track carries over.
        _track = track; _id = id;
        _wps.Clear(); _wps.AddRange(track.Waypoints);
        _field = new HeightField(track.Terrain);
        _waterY = track.Water?.Level ?? float.NegativeInfinity;
        _volcano = null;
        _lavaZone = null;
        // Dropping the cached texture makes the next _Draw rebuild the terrain for the new height
        // field and extent.
        _terrain = null;
        // Only one volcano and one lava zone are kept; a later hazard of the same type replaces an
        // earlier one.
        foreach (var h in track.TrackHazards)
        {
            if (h.Type == TrackHazardType.Volcano)
            {
                var caldera = _field.Height(h.Spawn.X, h.Spawn.Z);
                // The ring scales with how far the spawn sits above the ground under it, with 10 m
                // as a minimum: spawn Y 80 over ground 30 gives 50, drawn as a 30 m ring after the
                // 0.6 factor.
                float visRadius = MathF.Max(10f, h.Spawn.Y - caldera);
                _volcano = (new Vector3(h.Spawn.X, caldera, h.Spawn.Z), visRadius * 0.6f);
            }
            else if (h.Type == TrackHazardType.LavaZone)
                _lavaZone = (h.At, h.Radius);
        }
        _obstacles.Clear();
        foreach (var o in track.Obstacles)
            _obstacles.Add((o.Position, o.Kind, o.Radius, o.Height));
        _scenery.Clear();
        _scenery.AddRange(track.Scenery);
        _waterfalls.Clear();
        _waterfalls.AddRange(track.Waterfalls);
        // Runs after the obstacle, scenery and volcano fields are filled, because ComputeExtent
        // reads those fields rather than the track.
        ComputeExtent(track);
        // Safe to call on every SetTrack; the buttons are created only the first time.
        BuildSaveButton();
        QueueRedraw();
    }

    /// <summary>
    /// Takes the bounding box of waypoints, bypasses, volcano centre, obstacles, scenery and
    /// waterfalls, then pads each axis by 12% of its span plus 20 m; X from 0 to 500 gives padX 80
    /// and an extent of -80 to 580. The lava zone is not included.
    /// </summary>
    void ComputeExtent(HoverGame.Core.Content.TrackData t)
    {
        float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
        void Span(float x, float z)
        {
            minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
            minZ = Math.Min(minZ, z); maxZ = Math.Max(maxZ, z);
        }
        foreach (var w in t.Waypoints) Span(w.X, w.Z);
        foreach (var byp in t.Bypasses) foreach (var w in byp) Span(w.X, w.Z);   // shortcut island stays in view
        if (_volcano is { } v) Span(v.c.X, v.c.Z);
        foreach (var o in _obstacles) Span(o.p.X, o.p.Z);
        foreach (var sc in _scenery) Span(sc.Center.X, sc.Center.Z);
        foreach (var wf in _waterfalls) Span(wf.Position.X, wf.Position.Z);
        float padX = (maxX - minX) * 0.12f + 20f, padZ = (maxZ - minZ) * 0.12f + 20f;
        _eMinX = minX - padX; _eMaxX = maxX + padX; _eMinZ = minZ - padZ; _eMaxZ = maxZ + padZ;
    }

    /// <summary>
    /// Chooses one scale for both axes, so the map is never stretched, and centres the leftover
    /// space; the 0.001 and 64 floors keep the division finite on a degenerate extent or a tiny
    /// control.
    /// </summary>
    void FitTransform()
    {
        float w = MathF.Max(0.001f, _eMaxX - _eMinX), h = MathF.Max(0.001f, _eMaxZ - _eMinZ);
        float vw = MathF.Max(64f, Size.X), vh = MathF.Max(64f, Size.Y);
        // Example: a 1000 x 500 m extent in an 800 x 600 control gives min(720/1000, 520/500) =
        // 0.72 px per metre.
        _scale = MathF.Min((vw - 2 * Pad) / w, (vh - 2 * Pad) / h);
        // Continuing the example, offX = 40 + (720 - 720) / 2 = 40 and offY = 40 + (520 - 360) / 2
        // = 120, so the map is letterboxed vertically.
        _offX = Pad + (vw - 2 * Pad - w * _scale) * 0.5f;
        _offY = Pad + (vh - 2 * Pad - h * _scale) * 0.5f;
    }

    /// <summary>
    /// World X maps to screen x and world Z to screen y; Inv below undoes this and relies on the
    /// _scale from the latest FitTransform done in _Draw.
    /// </summary>
    Godot.Vector2 P(Vector3 wld) => new(_offX + (wld.X - _eMinX) * _scale, _offY + (wld.Z - _eMinZ) * _scale);
    (float x, float z) Inv(Godot.Vector2 s) => (_eMinX + (s.X - _offX) / _scale, _eMinZ + (s.Y - _offY) / _scale);

    ImageTexture? _terrain;
    Vector2I _terrainPx;
    /// <summary>
    /// Rasterises the height field over the padded extent once and caches it; the texture is drawn
    /// into the world rectangle through P, so a resize only rescales it and needs no rebuild.
    /// </summary>
    void BuildTerrain()
    {
        if (_field is null) return;
        float w = _eMaxX - _eMinX, h = _eMaxZ - _eMinZ;
        int pw, ph;
        // The longer world axis gets 640 px and the other keeps the aspect ratio with a 16 px
        // floor, for example 1000 x 500 m gives 640 x 320 px.
        if (w >= h)
        {
            pw = 640;
            ph = Math.Max(16, (int)(640f * h / w));
        }
        else
        {
            ph = 640;
            pw = Math.Max(16, (int)(640f * w / h));
        }
        // A coarse pass over every second pixel finds the height range used to normalise the land
        // shading.
        float minH = float.MaxValue, maxH = float.MinValue;
        for (int py = 0; py < ph; py += 2)
            for (int px = 0; px < pw; px += 2)
            {
                var hh = _field.Height(_eMinX + (px + 0.5f) / pw * w, _eMinZ + (py + 0.5f) / ph * h);
                minH = MathF.Min(minH, hh); maxH = MathF.Max(maxH, hh);
            }
        // Clamping the range to at least 1 m avoids dividing by zero on flat terrain.
        float range = MathF.Max(1f, maxH - minH);
        var img = Image.CreateEmpty(pw, ph, false, Image.Format.Rgba8);
        for (int py = 0; py < ph; py++)
            for (int px = 0; px < pw; px++)
            {
                float wx = _eMinX + (px + 0.5f) / pw * w, wz = _eMinZ + (py + 0.5f) / ph * h;
                float hh = _field.Height(wx, wz);
                GColor col;
                if (hh < _waterY)
                {
                    // Depth is normalised over 12 m, so water 12 m or more deep gets the darkest
                    // blue and shallows stay lighter.
                    float d = Math.Clamp((_waterY - hh) / 12f, 0f, 1f);
                    col = new GColor(0.1f, 0.22f + 0.1f * (1 - d), 0.42f + 0.18f * (1 - d));   // water — blue, deeper = darker
                }
                else
                {
                    float t = (hh - minH) / range;                                             // canyon → ridge darker→brighter
                    col = new GColor(0.16f + 0.55f * t, 0.18f + 0.5f * t, 0.14f + 0.42f * t);
                }
                img.SetPixel(px, py, col);
            }
        _terrain = ImageTexture.CreateFromImage(img);
        _terrainPx = new Vector2I(pw, ph);
    }

    /// <summary>
    /// Paint order sets the layering: background, terrain, volcano and lava, bypasses, scenery,
    /// obstacles, waterfalls, racing line, start marker and text, so later items sit on top.
    /// </summary>
    public override void _Draw()
    {
        DrawRect(new Rect2(Godot.Vector2.Zero, Size), new GColor(0.05f, 0.06f, 0.08f), true);
        var t = _track;
        // With no track or fewer than two waypoints only the background is drawn, so the terrain
        // texture is never built in that case.
        if (t is null || _wps.Count < 2) return;
        FitTransform();
        if (_terrain is null) BuildTerrain();
        if (_terrain is not null)
        {
            // The texture is stretched between the projected extent corners, which lines its
            // pixels up with the world positions it sampled.
            var a = P(new Vector3(_eMinX, 0, _eMinZ)); var b = P(new Vector3(_eMaxX, 0, _eMaxZ));
            DrawTextureRect(_terrain, new Rect2(a, b - a), false, new GColor(1, 1, 1, 0.92f));
        }
        // A missing or non-positive track width falls back to 14 m for the spec check and the
        // footer.
        float width = t.Width > 0 ? t.Width : 14f;
        var font = ThemeDB.FallbackFont;
        if (_volcano is { } volcano)
        {
            // Radii are world metres, so they are multiplied by _scale to get screen pixels.
            DrawArc(P(volcano.c), volcano.r * _scale, 0, Mathf.Tau, 32, new GColor(0.5f, 0.25f, 0.2f, 0.9f), 2f);
            DrawString(font, P(volcano.c) + new Godot.Vector2(4, -6), "▲ volcano", HorizontalAlignment.Left, -1, 12, new GColor(1f, 0.6f, 0.4f));
        }
        if (_lavaZone is { } lava)
        {
            DrawCircle(P(lava.c), lava.r * _scale, new GColor(1f, 0.4f, 0.1f, 0.35f));
            DrawArc(P(lava.c), lava.r * _scale, 0, Mathf.Tau, 28, new GColor(1f, 0.5f, 0.15f, 0.9f), 1.5f);
        }
        // shortcut bypasses
        foreach (var byp in t.Bypasses)
        {
            // A bypass with fewer than two points cannot form a polyline and is skipped.
            if (byp.Count < 2) continue;
            var bpts = new Godot.Vector2[byp.Count];
            for (int i = 0; i < byp.Count; i++) bpts[i] = P(byp[i]);
            DrawPolyline(bpts, new GColor(0.95f, 0.7f, 0.35f, 0.6f), 1.5f);
        }
        // scenery volumes (ring = radius, square = drag handle)
        for (int i = 0; i < _scenery.Count; i++)
        {
            var sc = _scenery[i];
            var p = P(sc.Center);
            var kindColor = KindColor(sc.Kind);
            DrawArc(p, sc.Radius * _scale, 0, Mathf.Tau, 28, new GColor(kindColor.R, kindColor.G, kindColor.B, 0.35f), 1.5f);
            // A selected scenery volume keeps its square handle and gains a white ring.
            bool sHot = _dragKind == 2 && _drag == i;
            DrawRect(new Rect2(p - new Godot.Vector2(4, 4), new Godot.Vector2(8, 8)), kindColor, true);
            if (sHot) DrawArc(p, 9f, 0, Mathf.Tau, 16, Godot.Colors.White, 2f);
        }
        // obstacles (colour by kind)
        for (int i = 0; i < _obstacles.Count; i++)
        {
            var o = _obstacles[i]; var p = P(o.p);
            bool hot = _dragKind == 1 && _drag == i;
            DrawCircle(p, hot ? 6.5f : 4f, KindColor(o.kind));
            if (hot) DrawArc(p, 9f, 0, Mathf.Tau, 16, Godot.Colors.White, 2f);
        }
        var wfc = new GColor(0.4f, 0.95f, 1f);
        for (int i = 0; i < _waterfalls.Count; i++)
        {
            var wf = _waterfalls[i]; var p = P(wf.Position);
            // YawDeg becomes the flow direction in screen space; the face vector is that direction
            // turned 90 degrees, and the rectangle spans width along the face and thickness along
            // the flow.
            float yaw = Godot.Mathf.DegToRad(wf.YawDeg);
            var flow = new Godot.Vector2(Godot.Mathf.Cos(yaw), Godot.Mathf.Sin(yaw));
            var face = new Godot.Vector2(-flow.Y, flow.X);
            // Half sizes are floored at 10 and 4 px so a small waterfall stays visible and
            // grabbable when zoomed out.
            float hw = MathF.Max(10f, wf.Width * 0.5f * _scale), ht = MathF.Max(4f, wf.Thickness * 0.5f * _scale);
            var corners = new[]
            {
                p + face * hw + flow * ht, p - face * hw + flow * ht,
                p - face * hw - flow * ht, p + face * hw - flow * ht,
            };
            bool hot = _dragKind == 3 && _drag == i;
            DrawColoredPolygon(corners, new GColor(wfc.R, wfc.G, wfc.B, hot ? 0.6f : 0.42f));
            DrawPolyline(new[] { corners[0], corners[1], corners[2], corners[3], corners[0] },
                         Godot.Colors.White, hot ? 2.5f : 1.8f);
            DrawLine(p, p + flow * (ht + 12f), Godot.Colors.White, hot ? 2.5f : 1.8f);  // drop direction
            DrawCircle(p, hot ? 5f : 4f, wfc);
        }
        // route line + waypoint dots coloured by IN-SPEC radius vs the track width
        var pts = new Godot.Vector2[_wps.Count + 1];
        for (int i = 0; i < _wps.Count; i++) pts[i] = P(_wps[i]);
        // Repeating the first point closes the racing line into a loop.
        pts[^1] = pts[0];
        DrawPolyline(pts, new GColor(0.55f, 0.65f, 0.8f, 0.95f), 2.5f);
        for (int i = 0; i < _wps.Count; i++)
        {
            var p = P(_wps[i]);
            // The first and last waypoints get an infinite radius and the neutral colour; every
            // other one uses the circle through it and its two neighbours.
            float r = i > 0 && i + 1 < _wps.Count ? TrackLinter.CircumRadius(_wps[i - 1], _wps[i], _wps[i + 1]) : float.PositiveInfinity;
            var col = RadiusColor(r, width);
            bool hot = _dragKind == 0 && _drag == i;
            DrawCircle(p, hot ? 7.5f : 5f, col);
            if (hot) DrawArc(p, 10f, 0, Mathf.Tau, 20, Godot.Colors.White, 2f);
            if (!float.IsInfinity(r) && r < width) DrawArc(p, 11f, 0, Mathf.Tau, 20, new GColor(1f, 0.15f, 0.15f), 2f);  // out-of-spec ring
        }
        DrawCircle(P(t.StartPosition), 6f, new GColor(1, 1, 1, 0.95f));
        TrackFlow.TightestCornerRadius(t);
        DrawString(font, new Godot.Vector2(Pad, 24), $"EDIT {_id}  (drag dots; canyon=dark/blue, water shaded){(_dirty ? "  *unsaved*" : "")}", HorizontalAlignment.Left, -1, 16, new GColor(1, 1, 1, 0.95f));
        DrawString(font, new Godot.Vector2(Pad, Size.Y - 14f), $"width {width:0} m   drag line/obstacle ●/scenery ■ handles · +buttons add an obstacle · Del removes one · SAVE writes JSON", HorizontalAlignment.Left, -1, 12, new GColor(0.8f, 0.85f, 0.9f, 0.9f));
    }

    static GColor KindColor(string kind) => kind switch
    {
        "tree" => new GColor(0.4f, 0.85f, 0.4f),
        "rock" => new GColor(0.75f, 0.7f, 0.6f),
        "bones" => new GColor(0.9f, 0.88f, 0.78f),
        "wreckage" => new GColor(0.85f, 0.55f, 0.3f),
        "building" => new GColor(0.6f, 0.65f, 0.85f),
        _ => new GColor(0.8f, 0.5f, 0.85f),
    };

    /// <summary>
    /// Infinite radius means no corner was measured; otherwise the colour blends from red through
    /// yellow to green as the radius grows from one to 2.5 track widths.
    /// </summary>
    static GColor RadiusColor(float r, float width)
    {
        if (float.IsInfinity(r)) return new GColor(0.6f, 0.7f, 0.85f);
        float t = Math.Clamp((r / width - 1f) / 1.5f, 0f, 1f);   // 0 (out of spec) → 1 (safe)
        // With width 14: r = 14 gives t = 0 (red), r = 24.5 gives t = 0.5 (yellow), r of 35 or
        // more gives t = 1 (green).
        return t < 0.5f ? new GColor(1f, 2f * t, 0.1f) : new GColor(2f * (1f - t), 1f, 0.1f);
    }

    /// <summary>
    /// No input is handled until SetTrack has built a height field.
    /// </summary>
    public override void _GuiInput(Godot.InputEvent e)
    {
        if (_field is null) return;
        if (e is InputEventMouseButton b && b.ButtonIndex == MouseButton.Left)
        {
            // Only a press re-picks; a release just redraws and leaves the selection as it is.
            if (b.Pressed) Pick(b.Position);
            QueueRedraw();
        }
        else if (e is InputEventMouseMotion m && _drag >= 0 && (m.ButtonMask & MouseButtonMask.Left) != 0)
        {
            // Motion moves the selection only while the left button is held, using the world X/Z
            // under the cursor.
            var (wx, wz) = Inv(m.Position);
            switch (_dragKind)
            {
                // A dragged waypoint is snapped to the ground height at its new spot, while the
                // other kinds keep their stored Y.
                case 0: _wps[_drag] = new Vector3(wx, _field.Height(wx, wz), wz); break;
                case 1:
                {
                    var o = _obstacles[_drag];
                    _obstacles[_drag] = (new Vector3(wx, o.p.Y, wz), o.kind, o.radius, o.height);
                    break;
                }
                case 2: _scenery[_drag] = _scenery[_drag] with { Center = new Vector3(wx, _scenery[_drag].Center.Y, wz) }; break;
                // Waterfalls set _wfDirty even for a move, because OnSave has no position-only
                // path for them.
                case 3: _waterfalls[_drag] = _waterfalls[_drag] with { Position = new Vector3(wx, _waterfalls[_drag].Position.Y, wz) }; _wfDirty = true; break;
            }
            _dirty = true;
            QueueRedraw();
        }
    }

    /// <summary>
    /// Keys act on the current selection; a waypoint selection is not removable here.
    /// </summary>
    public override void _UnhandledKeyInput(Godot.InputEvent e)
    {
        if (e is not InputEventKey k || !k.Pressed) return;
        // [ and ] rotate only a selected waterfall, the index check guarding against a stale
        // selection.
        if ((k.Keycode == Godot.Key.Bracketleft || k.Keycode == Godot.Key.Bracketright)
            && _dragKind == 3 && _drag >= 0 && _drag < _waterfalls.Count)
        {
            // Each press turns the waterfall by 15 degrees; the angle is not wrapped.
            float da = k.Keycode == Godot.Key.Bracketleft ? -15f : 15f;
            _waterfalls[_drag] = _waterfalls[_drag] with { YawDeg = _waterfalls[_drag].YawDeg + da };
            _dirty = _wfDirty = true;
            QueueRedraw();
            return;
        }
        // Delete and Backspace remove the selected obstacle, scenery volume or waterfall and clear
        // the selection; any other key is ignored.
        if (k.Keycode != Godot.Key.Delete && k.Keycode != Godot.Key.Backspace) return;
        if (_dragKind == 1 && _drag >= 0 && _drag < _obstacles.Count)
        {
            _obstacles.RemoveAt(_drag);
            // Clearing the selection prevents a second Delete from removing the item that slid
            // into the freed index.
            _drag = -1;
            _dirty = _obsStructDirty = true;
            QueueRedraw();
        }
        else if (_dragKind == 2 && _drag >= 0 && _drag < _scenery.Count)
        {
            _scenery.RemoveAt(_drag);
            _drag = -1;
            _dirty = _scnStructDirty = true;
            QueueRedraw();
        }
        else if (_dragKind == 3 && _drag >= 0 && _drag < _waterfalls.Count)
        {
            _waterfalls.RemoveAt(_drag);
            _drag = -1;
            _dirty = _wfDirty = true;
            QueueRedraw();
        }
    }

    /// <summary>Dev button: add a waterfall at the map centre — drag it, then [ ] rotate.</summary>
    void AddWaterfall()
    {
        // The new item is created already selected, so the next drag moves it straight from the
        // map centre.
        if (_field is null) return;
        float wx = (_eMinX + _eMaxX) * 0.5f, wz = (_eMinZ + _eMaxZ) * 0.5f;
        _waterfalls.Add(new WaterfallVolume
        {
            Position = new Vector3(wx, 0, wz), YawDeg = 0f,
            Width = 28f, Height = 20f, Thickness = 4f, MistDrag = 1.2f,
        });
        _drag = _waterfalls.Count - 1;
        _dragKind = 3;
        _dirty = _wfDirty = true;
        QueueRedraw();
    }

    /// <summary>Dev button: drop a scenery volume at the map centre (drag to place, radius stays world metres).</summary>
    void AddScenery(string kind)
    {
        if (_field is null) return;
        float wx = (_eMinX + _eMaxX) * 0.5f, wz = (_eMinZ + _eMaxZ) * 0.5f;
        // Defaults are a 60 m radius, 14 instances at scale 2 to 3.5, and a seed one above the
        // current count so each new volume gets a distinct seed.
        _scenery.Add(new SceneryData { Center = new Vector3(wx, 0, wz), Radius = 60f, Count = 14, Kind = kind, MinScale = 2f, MaxScale = 3.5f, Seed = _scenery.Count + 1 });
        _drag = _scenery.Count - 1;
        _dragKind = 2;
        _dirty = _scnStructDirty = true;
        QueueRedraw();
    }

    /// <summary>Dev button: drop a new obstacle of the chosen kind at the map centre (drag to place).</summary>
    void AddObstacle(string kind)
    {
        if (_field is null) return;
        float wx = (_eMinX + _eMaxX) * 0.5f, wz = (_eMinZ + _eMaxZ) * 0.5f;
        // Radius and height defaults per kind in metres; any unlisted kind takes the rock values.
        var (r, h) = kind switch
        {
            "tree" => (2.5f, 9f),
            "bones" => (3.0f, 3.2f),
            "wreckage" => (3.5f, 4.0f),
            "building" => (5.0f, 10f),
            _ => (3.0f, 7f), // rock
        };
        // New obstacles start at Y 0; dragging keeps that Y since only X and Z are updated.
        _obstacles.Add((new Vector3(wx, 0, wz), kind, r, h));
        _drag = _obstacles.Count - 1;
        _dragKind = 1;
        _dirty = _obsStructDirty = true;
        QueueRedraw();
    }

    /// <summary>
    /// Finds the closest handle to the click within GrabPx; because the test is strictly less than,
    /// a kind checked earlier keeps a tie, and waypoints, checked last, win only when strictly
    /// nearer.
    /// </summary>
    void Pick(Godot.Vector2 s)
    {
        _drag = -1;
        // obstacles/scenery/waterfalls first (smaller, would be hidden beneath line nodes)
        float best = GrabPx * GrabPx;
        // Starting best at 14² = 196 limits picks to 14 px; if nothing is that close _drag stays
        // -1.
        for (int i = 0; i < _obstacles.Count; i++)
        {
            float d = (P(_obstacles[i].p) - s).LengthSquared();
            if (d < best) { best = d; _drag = i; _dragKind = 1; }
        }
        for (int i = 0; i < _scenery.Count; i++)
        {
            float d = (P(_scenery[i].Center) - s).LengthSquared();
            if (d < best) { best = d; _drag = i; _dragKind = 2; }
        }
        for (int i = 0; i < _waterfalls.Count; i++)
        {
            float d = (P(_waterfalls[i].Position) - s).LengthSquared();
            if (d < best) { best = d; _drag = i; _dragKind = 3; }
        }
        for (int i = 0; i < _wps.Count; i++)
        {
            float d = (P(_wps[i]) - s).LengthSquared();
            if (d < best) { best = d; _drag = i; _dragKind = 0; }
        }
    }

    Label? _status;
    /// <summary>
    /// The status label doubles as the already-built marker, so repeated SetTrack calls do not
    /// stack duplicate buttons.
    /// </summary>
    void BuildSaveButton()
    {
        if (_status is not null) return;
        var btn = new Button { Text = "SAVE", Position = new Godot.Vector2(20, 50), CustomMinimumSize = new Godot.Vector2(96, 34) };
        btn.Pressed += OnSave;
        AddChild(btn);
        _status = new Label { Position = new Godot.Vector2(124, 56) };
        _status.Modulate = new GColor(0.7f, 0.9f, 0.7f);
        AddChild(_status);
        // obstacle palette — drops a new default of the kind at the map centre (then drag + save)
        float bx = 20;
        // Each foreach iteration has its own kind variable, so every lambda adds the kind shown on
        // its own button.
        foreach (var kind in new[] { "rock", "tree", "bones", "wreckage" })
        {
            // FocusMode None keeps a click on these buttons from taking keyboard focus.
            var b = new Button { Text = "+" + kind, Position = new Godot.Vector2(bx, 90), CustomMinimumSize = new Godot.Vector2(90, 28), FocusMode = Godot.Control.FocusModeEnum.None };
            b.Pressed += () => AddObstacle(kind);
            AddChild(b);
            bx += 96;
        }
        bx = 20;
        foreach (var kind in new[] { "rocks", "bones", "wreckage" })
        {
            // The "rocks" scatter button creates scenery of kind "rock", matching the obstacle
            // kind name used by KindColor.
            string k = kind == "rocks" ? "rock" : kind;
            var b = new Button { Text = "+scatter:" + kind, Position = new Godot.Vector2(bx, 122), CustomMinimumSize = new Godot.Vector2(124, 28), FocusMode = Godot.Control.FocusModeEnum.None };
            b.Pressed += () => AddScenery(k);
            AddChild(b);
            bx += 130;
        }
        var wf = new Button { Text = "+waterfall ([ ] rotate)", Position = new Godot.Vector2(20, 154), CustomMinimumSize = new Godot.Vector2(190, 28), FocusMode = Godot.Control.FocusModeEnum.None };
        wf.Pressed += AddWaterfall;
        AddChild(wf);
    }

    /// <summary>
    /// Edits are applied to the text in sequence, each call taking the previous json and producing
    /// the next; the file is written only after every step has run.
    /// </summary>
    void OnSave()
    {
        // Targeted rewrite: waypoints always, obstacles/scenery/waterfalls as edited; everything else preserved verbatim.
        var path = Godot.ProjectSettings.GlobalizePath($"res://content/tracks/{_id}.json");
        try
        {
            using var rf = FileAccess.Open(path, FileAccess.ModeFlags.Read);
            // A null from FileAccess.Open means the file could not be opened; the save stops with
            // a red status.
            if (rf is null)
            {
                Status($"open failed: {path}", ok: false);
                return;
            }

            var original = rf.GetAsText();
            rf.Dispose();
            // The waypoint rewrite is the only step whose failure aborts the save.
            if (!TrackJsonEditor.ReplaceWaypoints(original, _wps, out var json))
            {
                Status("couldn't find waypoints array", ok: false);
                return;
            }

            // Obstacles only moved keep the per-index position update, so a whole-array rewrite
            // happens only after an add or remove.
            if (_obsStructDirty)
            {
                // Whole-array rewrite — only when obstacles were added/removed (draw order == index).
                var list = new List<ObstacleData>(_obstacles.Count);
                foreach (var o in _obstacles)
                    list.Add(new ObstacleData { Position = o.p, Kind = o.kind, Radius = o.radius, Height = o.height });
                TrackJsonEditor.ReplaceObstacles(json, list, out json);
            }
            else if (_obstacles.Count > 0)
            {
                // Position-only action: targeted moves keep each obstacle's hand-set scale/count/tint.
                var moves = new Dictionary<int, Vector3>();
                // Keys are list indices, which match the JSON array order as long as no obstacle
                // was added or removed.
                for (int i = 0; i < _obstacles.Count; i++) moves[i] = _obstacles[i].p;
                TrackJsonEditor.MovePositions(json, "obstacles", "position", moves, out json);
            }

            // Scenery follows the same rule: whole array after an add or remove, otherwise a
            // centre-only move by index.
            if (_scnStructDirty)
                TrackJsonEditor.ReplaceScenery(json, _scenery, out json);
            else if (_scenery.Count > 0)
            {
                var moves = new Dictionary<int, Vector3>();
                for (int i = 0; i < _scenery.Count; i++) moves[i] = _scenery[i].Center;
                TrackJsonEditor.MovePositions(json, "scenery", "center", moves, out json);
            }
            // With _wfDirty clear, waterfalls are left as they are in the file.
            if (_wfDirty)
                TrackJsonEditor.ReplaceWaterfalls(json, _waterfalls, out json);

            // The write reuses the same path, replacing the file that was read.
            using var wf = FileAccess.Open(path, FileAccess.ModeFlags.Write);
            wf.StoreString(json);
            wf.Dispose();
            // All flags reset only after a successful write; any exception skips this and leaves
            // the edits marked unsaved.
            _dirty = _obsStructDirty = _scnStructDirty = _wfDirty = false;
            Status($"saved {_wps.Count} wps · {_obstacles.Count} obs · {_scenery.Count} scn → {_id}.json", ok: true);
            GD.Print($"[trackedit] saved {_wps.Count} wps + {_obstacles.Count} obstacles + {_scenery.Count} scenery to {path}");
            QueueRedraw();
        }
        catch (System.Exception ex) { Status($"save error: {ex.Message}", ok: false); }
    }

    /// <summary>
    /// Green for success and red for failure; it does nothing before BuildSaveButton has created
    /// the label.
    /// </summary>
    void Status(string msg, bool ok)
    {
        if (_status is null) return;
        _status.Text = msg;
        _status.Modulate = ok ? new GColor(0.7f, 0.95f, 0.7f) : new GColor(1f, 0.6f, 0.6f);
    }
}
