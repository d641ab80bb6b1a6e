using System;
using System.Collections.Generic;
using System.Numerics;
using Godot;
using GVec2 = Godot.Vector2;
using SVec3 = System.Numerics.Vector3;
using HoverGame.Core.Content;

namespace HoverGame.Game.Ui;

/// <summary>
/// Top-down view of a TrackData, drawn live with Godot's 2D canvas — no materials, no
/// meshes, no frame cost to speak of. The point is to surface one bug class: a bypass
/// corner so tight the car can never clear it. Corner dots
/// are coloured by circumradius against the track width — green when the car fits,
/// through to red (with a red ring) when the arc is too tight and the bypass is undrivable.
/// Drop it into any Control with a top-left anchor; SetTrack feeds it.
/// </summary>
public partial class TrackDebugMap : Control {
    TrackData? _track;
    string _title = "";
    float _minX, _minZ, _scale, _offX, _offY;
    const float Pad = 56f;

    public void SetTrack(TrackData track, string title) {
        _track = track;
        _title = title;
        QueueRedraw();
    }

    void FitTransform(TrackData t) {
        float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
        void Acc(IReadOnlyList<SVec3> ps) {
            foreach (var p in ps) {
                minX = MathF.Min(minX, p.X); maxX = MathF.Max(maxX, p.X);
                minZ = MathF.Min(minZ, p.Z); maxZ = MathF.Max(maxZ, p.Z);
            }
        }
        Acc(t.Waypoints);
        foreach (var b in t.Bypasses) Acc(b);
        _minX = minX; _minZ = minZ;
        float rx = MathF.Max(0.001f, maxX - minX), rz = MathF.Max(0.001f, maxZ - minZ);
        float w = MathF.Max(64f, Size.X), h = MathF.Max(64f, Size.Y);
        _scale = MathF.Min((w - 2 * Pad) / rx, (h - 2 * Pad) / rz);
        _offX = Pad + (w - 2 * Pad - rx * _scale) * 0.5f;
        _offY = Pad + (h - 2 * Pad - rz * _scale) * 0.5f;
    }

    GVec2 P(SVec3 wld) => new(_offX + (wld.X - _minX) * _scale, _offY + (wld.Z - _minZ) * _scale);

    static Color RadiusColor(float r, float width) {
        float t = Math.Clamp((r / width - 1f) / 1.5f, 0f, 1f); // at 1× width → 0 (red); at ≥2.5× → 1 (green)
        return t < 0.5f ? new Color(1f, 2f * t, 0.10f) : new Color(2f * (1f - t), 1f, 0.10f);
    }

    public override void _Draw() {
        DrawRect(new Rect2(GVec2.Zero, Size), new Color(0.06f, 0.07f, 0.09f), true);
        var t = _track;
        if (t == null || t.Waypoints.Count < 2) return;
        FitTransform(t);
        float width = t.Width > 0 ? t.Width : 14f;
        var font = ThemeDB.FallbackFont;

        // Main centreline + closing link.
        var main = new GVec2[t.Waypoints.Count + 1];
        for (int i = 0; i < t.Waypoints.Count; i++) main[i] = P(t.Waypoints[i]);
        main[^1] = main[0];
        DrawPolyline(main, new Color(0.5f, 0.6f, 0.75f, 0.9f), 2.5f, true);

        // Bypasses: polyline + per-interior-waypoint corner dots coloured by radius.
        foreach (var b in t.Bypasses) {
            if (b.Count < 2) continue;
            var pts = new GVec2[b.Count];
            for (int i = 0; i < b.Count; i++) pts[i] = P(b[i]);
            DrawPolyline(pts, new Color(0.95f, 0.70f, 0.35f, 0.85f), 2f, true);
            DrawCorners(b, width, font);
            if (TrackLinter.DistToPolyline(b[0], t.Waypoints) > width * 2f) RedRing(pts[0]);
            if (TrackLinter.DistToPolyline(b[^1], t.Waypoints) > width * 2f) RedRing(pts[^1]);
        }
        foreach (var c in t.Checkpoints) {
            var p = P(c);
            DrawRect(new Rect2(p - new GVec2(3, 3), new GVec2(6, 6)), new Color(0.4f, 0.8f, 1f, 0.9f), true);
            if (TrackLinter.DistToPolyline(c, t.Waypoints) > width * 2f) RedRing(p);
        }
        DrawCircle(P(t.StartPosition), 6f, new Color(1f, 1f, 1f, 0.9f));
        DrawCorners(t.Waypoints, width, font);

        float worst = TrackFlow.TightestCornerRadius(t);
        DrawString(font, new GVec2(Pad, 28f), _title, HorizontalAlignment.Left, -1, 18, new Color(1f, 1f, 1f, 0.95f));
        DrawString(font, new GVec2(Pad, Size.Y - 18f),
            $"width {width:0} m   tightest corner {worst:0.0} m   green=open  red=tight (< {width:0} m = undrivable)",
            HorizontalAlignment.Left, -1, 13, new Color(0.8f, 0.85f, 0.9f, 0.9f));
    }

    void DrawCorners(IReadOnlyList<SVec3> pts, float width, Font font) {
        for (int i = 1; i + 1 < pts.Count; i++) {
            float r = TrackLinter.CircumRadius(pts[i - 1], pts[i], pts[i + 1]);
            var p = P(pts[i]);
            DrawCircle(p, 4.5f, RadiusColor(r, width));
            if (r < width) RedRing(p);
        }
    }

    void RedRing(GVec2 q) => DrawArc(q, 9f, 0f, MathF.PI * 2f, 20, new Color(1f, 0.15f, 0.15f, 1f), 2.5f, true);
}
