using System.Collections.Generic;
using Godot;

namespace HoverGame.Game.Visuals;

/// <summary>
/// The prop bank: the first <see cref="MeshInstance3D"/> with a mesh inside
/// res://assets/props/&lt;kind&gt;.glb (.tscn too), with a fit transform that maps its AABB onto
/// the unit cube, no matter how the model was exported. Unmapped kinds return false, and the
/// caller falls back to a procedural primitive.
/// </summary>
public sealed class PropLibrary
{
    // kind -> (mesh, fit transform); a null entry is a cached miss
    private readonly Dictionary<string, (Mesh Mesh, Transform3D Fit)?> _cache = [];

    /// <summary>Mesh and unit fit transform for a prop kind, or false (caller falls back to a primitive).</summary>
    public bool TryGet(string kind, out Mesh mesh, out Transform3D fit)
    {
        if (!_cache.TryGetValue(kind, out (Mesh Mesh, Transform3D Fit)? entry))
        {
            entry = Load(kind);
            _cache[kind] = entry;
            if (entry == null)
            {
                GD.PushWarning($"[props] no mesh at res://assets/props/{kind}.glb — falling back to the procedural primitive");
            }
        }

        if (entry == null)
        {
            mesh = null;
            fit = Transform3D.Identity;
            return false;
        }

        (Mesh Mesh, Transform3D Fit) value = entry.Value;
        mesh = value.Mesh;
        fit = value.Fit;
        return true;
    }

    private static (Mesh Mesh, Transform3D Fit)? Load(string kind)
    {
        foreach (string ext in new[] { ".glb", ".tscn" })
        {
            string path = $"res://assets/props/{kind}{ext}";
            if (!ResourceLoader.Exists(path))
            {
                continue;
            }

            PackedScene scene = ResourceLoader.Load<PackedScene>(path, cacheMode: ResourceLoader.CacheMode.Reuse);
            Node root = scene?.Instantiate();
            if (root == null)
            {
                continue;
            }

            Mesh mesh = FindMesh(root)?.Mesh;
            root.QueueFree();
            if (mesh != null)
            {
                return (mesh, NormalizeToUnit(mesh.GetAabb()));
            }
        }

        return null;
    }

    private static MeshInstance3D FindMesh(Node node)
    {
        if (node is MeshInstance3D mi && mi.Mesh != null)
        {
            return mi;
        }

        foreach (Node child in node.GetChildren())
        {
            MeshInstance3D hit = FindMesh(child);
            if (hit != null)
            {
                return hit;
            }
        }

        return null;
    }

    // Fit = scale each axis by 1/size, then move the AABB center to the origin.
    private static Transform3D NormalizeToUnit(Aabb aabb)
    {
        Vector3 size = aabb.Size;
        Vector3 scale = new(
            size.X > 0.0001f ? 1f / size.X : 1f,
            size.Y > 0.0001f ? 1f / size.Y : 1f,
            size.Z > 0.0001f ? 1f / size.Z : 1f);
        Vector3 center = aabb.Position + size * 0.5f;
        Basis basis = Basis.Identity.Scaled(scale);
        Vector3 origin = new(-center.X * scale.X, -center.Y * scale.Y, -center.Z * scale.Z);
        return new Transform3D(basis, origin);
    }
}
