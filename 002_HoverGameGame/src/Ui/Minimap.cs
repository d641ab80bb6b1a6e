using System;
using System.Collections.Generic;
using Godot;
using Vector2 = Godot.Vector2;
using Vector3 = System.Numerics.Vector3;

namespace HoverGame.Game.Ui;

/// <summary>
/// HUD minimap: projects world XZ positions to a small top-down map, draws the spline as a
/// polyline and supports a per-frame dot list for the player, enemies, and gate positions.
/// Built once per level (or once per mode change); call <see cref="Begin"/> + <see cref="AddDot"/>
/// + <see cref="QueueRedraw"/> each frame to update.
/// </summary>
public partial class Minimap : Control
{
    private static readonly Color BranchColor = new(0.95f, 0.7f, 0.35f, 0.7f);

    private Vector2[] _loop = System.Array.Empty<Vector2>();
    private Vector2[][] _branches = System.Array.Empty<Vector2[]>();
    private readonly List<(Vector2 Pos, Color Col, float Radius)> _dots = new();
    private Color _lineColor = new(0.8f, 0.85f, 1f, 0.6f);

    private float _minX;
    private float _minZ;
    private float _scale;
    private float _offX;
    private float _offY;
    private bool _ready;

    private const float Pad = 10f;

    public void SetTrack(IReadOnlyList<Vector3> waypoints, Color lineColor, bool loop = true)
    {
        _lineColor = lineColor;
        if (waypoints.Count < 2)
        {
            _ready = false;
            return;
        }

        // Bounds over x/z only.
        float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
        foreach (Vector3 w in waypoints)
        {
            if (w.X < minX)
                minX = w.X;
            if (w.X > maxX)
                maxX = w.X;
            if (w.Z < minZ)
                minZ = w.Z;
            if (w.Z > maxZ)
                maxZ = w.Z;
        }

        _minX = minX;
        _minZ = minZ;
        float spanX = MathF.Max(0.001f, maxX - minX);
        float spanZ = MathF.Max(0.001f, maxZ - minZ);

        // Fit in the control with padding, preserving aspect ratio.
        float avail = MathF.Max(1f, MathF.Min(Size.X, Size.Y) - (Pad * 2f));
        _scale = MathF.Min(avail / spanX, avail / spanZ);
        _offX = Pad + ((Size.X - (Pad * 2f) - (spanX * _scale)) * 0.5f);
        _offY = Pad + ((Size.Y - (Pad * 2f) - (spanZ * _scale)) * 0.5f);

        var loopPts = new Vector2[loop ? waypoints.Count + 1 : waypoints.Count];
        for (int i = 0; i < waypoints.Count; i++)
            loopPts[i] = Project(waypoints[i]);
        if (loop)
            loopPts[waypoints.Count] = loopPts[0]; // close the loop visually
        _loop = loopPts;
        _ready = true;
        QueueRedraw();
    }

    /// <summary>Draws the off-course gate polylines distinctly from the main track. Call after SetTrack.</summary>
    public void SetBranches(IReadOnlyList<IReadOnlyList<Vector3>> branches)
    {
        if (!_ready || branches.Count == 0)
        {
            _branches = System.Array.Empty<Vector2[]>();
            return;
        }
        var list = new List<Vector2[]>(branches.Count);
        foreach (IReadOnlyList<Vector3> b in branches)
        {
            if (b.Count < 2)
                continue;
            var pts = new Vector2[b.Count];
            for (int i = 0; i < b.Count; i++)
                pts[i] = Project(b[i]);
            list.Add(pts);
        }
        _branches = list.ToArray();
        QueueRedraw();
    }

    public Vector2 Project(Vector3 world) => new(_offX + ((world.X - _minX) * _scale), _offY + ((world.Z - _minZ) * _scale));

    public void Begin() => _dots.Clear();

    public void AddDot(Vector3 world, Color color, float radius)
    {
        if (!_ready)
            return;
        _dots.Add((Project(world), color, radius));
        QueueRedraw();
    }

    public override void _Draw()
    {
        DrawRect(new Rect2(Vector2.Zero, Size), new Color(0, 0, 0, 0.32f), true);
        DrawRect(new Rect2(Vector2.Zero, Size), new Color(1, 1, 1, 0.12f), false, 1f);
        if (!_ready)
            return;

        DrawPolyline(_loop, _lineColor, 2f, true);
        foreach (Vector2[] branch in _branches)
            DrawPolyline(branch, BranchColor, 2f, true);

        foreach ((Vector2 pos, Color col, float radius) in _dots)
        {
            DrawCircle(pos, radius + 1.5f, new Color(0, 0, 0, 0.7f));
            DrawCircle(pos, radius, col);
        }
    }
}
