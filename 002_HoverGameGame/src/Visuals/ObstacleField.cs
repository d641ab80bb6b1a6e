using System;
using System.Collections.Generic;
using Godot;

namespace HoverGame.Game.Visuals;

/// Per-obstacle index table across every rendering backend: obstacle index -> its
/// visual instance slots, so a destroyed/split obstacle collapses exactly once.
public sealed class ObstacleField
{
    /// MultiMesh slot an obstacle is rendered through, with its original transform.
    /// An obstacle may own several slots sharing one gameplay index, so the destroy
    /// pose has to collapse every one of them.
    private sealed class Slot
    {
        public MultiMesh Mm = null!;
        public int Idx;
        public Transform3D Original;
    }

    private static readonly Transform3D Collapsed = new(Basis.Identity.Scaled(Vector3.Zero), Vector3.Zero);
    private static readonly IReadOnlyList<int> NoneNew = Array.Empty<int>();
    private readonly List<Slot>[] _instances;
    private readonly HashSet<int> _hidden = new();
    private readonly HashSet<int> _splitDone = new();
    private readonly string[] _kind;
    private readonly Vector3[] _anchor;
    // Trees fall as a progressive lean-over, NOT a 90° instant pop.
    private const float ToppleSeconds = 0.7f;
    private readonly Dictionary<int, float> _toppling = new();

    public ObstacleField(int obstacleCount)
    {
        _instances = new List<Slot>[obstacleCount];
        _kind = new string[obstacleCount];
        _anchor = new Vector3[obstacleCount];
    }

    public void SetMeta(int index, string kind, Vector3 anchor)
    {
        if (index < 0 || index >= _kind.Length) return;
        _kind[index] = kind;
        _anchor[index] = anchor;
    }

    public void Register(int index, MultiMesh mm, int slot)
    {
        if (index < 0 || index >= _instances.Length) return;
        (_instances[index] ??= new List<Slot>(2)).Add(new Slot
        {
            Mm = mm,
            Idx = slot,
            Original = mm.GetInstanceTransform(slot),
        });
    }

    /// Runs the destruction animation forward. Split obstacles squash once around
    /// their anchor; destroyed non-trees collapse at once; trees lean over
    /// progressively along a radial horizontal axis, then collapse when the fall ends.
    /// Returns the indices newly destroyed this call.
    public IReadOnlyList<int> Sync(IReadOnlyCollection<int> destroyed, IReadOnlyCollection<int> split, float dt)
    {
        foreach (var i in split)
        {
            if (_hidden.Contains(i)) continue;
            if (!_splitDone.Add(i)) continue; // first crossing only
            var refs = Refs(i);
            if (refs == null) continue;
            var a = _anchor[i];
            var sb = Basis.Identity.Scaled(new Vector3(0.72f, 0.45f, 0.72f));
            var squash = new Transform3D(sb, a - (sb * a));
            foreach (var s in refs) s.Mm.SetInstanceTransform(s.Idx, squash * s.Original);
        }

        // Advance the fall: ease-out lean around a radial horizontal axis.
        if (_toppling.Count > 0)
        {
            List<int>? rest = null;
            foreach (var i in new List<int>(_toppling.Keys))
            {
                var t = _toppling[i] + dt / ToppleSeconds;
                var refs = Refs(i);
                if (refs == null || t >= 1f)
                {
                    if (refs != null) foreach (var s in refs) s.Mm.SetInstanceTransform(s.Idx, Collapsed);
                    (rest ??= new List<int>()).Add(i);
                    continue;
                }
                _toppling[i] = t;
                var fall = ToppleFall(i, EaseOut(t));
                foreach (var s in refs) s.Mm.SetInstanceTransform(s.Idx, fall * s.Original);
            }
            if (rest != null) foreach (var i in rest) _toppling.Remove(i);
        }

        if (destroyed.Count == _hidden.Count) return NoneNew;
        List<int>? newly = null;
        foreach (var i in destroyed)
        {
            if (!_hidden.Add(i)) continue;
            (newly ??= new List<int>()).Add(i);
            if (i >= 0 && i < _kind.Length && _kind[i] == "tree") _toppling[i] = 0f;
            else { var refs = Refs(i); if (refs != null) foreach (var s in refs) s.Mm.SetInstanceTransform(s.Idx, Collapsed); }
        }
        return (IReadOnlyList<int>?)newly ?? NoneNew;
    }

    private List<Slot>? Refs(int index) =>
        index >= 0 && index < _instances.Length ? _instances[index] : null;

    private static float EaseOut(float t) => 1f - (1f - t) * (1f - t);
    /// Transform mapping a tree's original xform to its leaned-over position, pivoted
    /// at its anchor, tipping up to 90° about a horizontal axis picked from the index.
    /// Deterministic per index so the whole fall matches across clients.
    private Transform3D ToppleFall(int index, float t)
    {
        var ang = Hash01(index) * Mathf.Tau;
        var radial = new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang));
        var axis = new Vector3(-radial.Z, 0f, radial.X).Normalized();
        var r = new Basis(axis, Mathf.DegToRad(90f) * t);
        var pivot = _anchor[index];
        return new Transform3D(r, pivot - (r * pivot));
    }

    private static float Hash01(int seed)
    {
        var h = unchecked((uint)(seed * -1640531535));
        h = unchecked((h ^ (h >> 15)) * 2246822519u);
        return ((h ^ (h >> 13)) & 0xFFFFFFu) / 16777216f;
    }
}
