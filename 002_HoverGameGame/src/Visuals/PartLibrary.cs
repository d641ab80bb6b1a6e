using Godot;
using System.Collections.Generic;

namespace HoverGame.Game.Visuals;

/// <summary>
/// Authored-part registry. A part kind resolves to an optional authored model at
/// res://assets/craft/parts/&lt;kind&gt;.glb|.tscn; when none exists the caller falls back to its own geometry.
///
/// Authored models are normalised into a unit volume (-0.5..0.5 per axis) by the returned fit
/// transform, so they merge and scale like the primitive part boxes.
/// </summary>
public sealed class PartLibrary
{
    private readonly Dictionary<string, (Mesh mesh, Transform3D fit)?> _cache = [];

    public bool TryGet(string kind, out Mesh? mesh, out Transform3D fit)
    {
        if (!_cache.TryGetValue(kind, out var r))
        {
            r = Load(kind);
            _cache[kind] = r;
        }
        if (r.HasValue) { mesh = r.Value.mesh; fit = r.Value.fit; return true; }
        mesh = null; fit = Transform3D.Identity; return false;
    }

    private static (Mesh mesh, Transform3D fit)? Load(string kind)
    {
        foreach (var ext in new[] { ".glb", ".tscn" })
        {
            var path = "res://assets/craft/parts/" + kind + ext;
            if (!ResourceLoader.Exists(path)) continue;
            var node = ResourceLoader.Load<PackedScene>(path, null, ResourceLoader.CacheMode.Reuse)?.Instantiate();
            if (node == null) continue;
            var mesh = FindMesh(node)?.Mesh;
            node.QueueFree();
            if (mesh != null) return (mesh, NormalizeToUnit(mesh.GetAabb()));
        }
        return null;
    }

    /// <summary>Depth-first search for the first MeshInstance3D that carries a mesh.</summary>
    private static MeshInstance3D? FindMesh(Node node)
    {
        if (node is MeshInstance3D mi && mi.Mesh != null) return mi;
        foreach (var child in node.GetChildren())
        {
            var found = FindMesh(child);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>Scales and centres an AABB into the unit box (degenerate axes keep scale 1).</summary>
    private static Transform3D NormalizeToUnit(Aabb aabb)
    {
        var size = aabb.Size;
        var inv = new Vector3(
            size.X > 0.0001f ? 1f / size.X : 1f,
            size.Y > 0.0001f ? 1f / size.Y : 1f,
            size.Z > 0.0001f ? 1f / size.Z : 1f);
        var center = aabb.Position + size * 0.5f;
        var basis = Basis.Identity.Scaled(inv);
        var origin = new Vector3(-center.X * inv.X, -center.Y * inv.Y, -center.Z * inv.Z);
        return new Transform3D(basis, origin);
    }
}
