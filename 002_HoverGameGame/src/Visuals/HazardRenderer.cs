/*
 * Keeps one mesh node per hazard zone in step with the list handed to Sync, then sets each node's
 * position, scale, spin and transparency from its zone's fields. Sync builds a node when a zone id
 * is new or its kind changed, animates every listed zone, and frees nodes whose id is no longer
 * listed. Build reuses one mesh per kind but gives each node its own material, so the alpha that
 * Animate writes through SetAlbedo fades only that zone. Vortex nodes carry debris children that
 * follow the funnel's transform.
 */
using System.Collections.Generic;
using Godot;
using HoverGame.Core.Racing;

namespace HoverGame.Game.Visuals;

/// <summary>
/// Maintains one MeshInstance3D per active hazard zone id. Reconciled from the zone list passed to Sync.
/// Each kind has a small idle animation so the zone feels alive (mine fuse, field flicker,
/// funnel rotation, cloud fade). Zone materials are Transparent + Unshaded.
/// </summary>
public sealed partial class HazardRenderer : Node3D
{
    /// <summary>
    /// Both dictionaries share keys and are always added to and removed from together, so once
    /// _nodes holds an id, _kinds holds it too.
    /// </summary>
    private readonly Dictionary<int, MeshInstance3D> _nodes = new();
    private readonly Dictionary<int, HazardKind> _kinds = new();

    // Shared meshes per kind — cheap, no allocations per frame after first sync.
    private readonly SphereMesh  _cloudMesh  = new() { RadialSegments = 12, Rings = 8 };
    private readonly SphereMesh  _mineMesh   = new() { RadialSegments = 8, Rings = 6 };
    private readonly CylinderMesh _fieldMesh = new() { TopRadius = 1f, BottomRadius = 1f, Height = 0.5f, RadialSegments = 24 };
    private readonly CylinderMesh _funnelMesh = new() { TopRadius = 1f, BottomRadius = 0.15f, Height = FunnelHeight, RadialSegments = 16 };
    private readonly BoxMesh     _debrisMesh = new() { Size = new Vector3(0.12f, 0.12f, 0.12f) };

    // Height of the funnel mesh; used to lift the centred cone so its narrow end sits near the ground.
    private const float FunnelHeight = 3f;

    public void Sync(IReadOnlyList<HazardZone> zones)
    {
        var live = new HashSet<int>();
        foreach (var z in zones)
        {
            live.Add(z.Id);
            if (!_nodes.TryGetValue(z.Id, out var mi) || _kinds[z.Id] != z.Kind)
            {
                mi?.QueueFree();
                mi = Build(z.Kind);
                AddChild(mi);
                _nodes[z.Id] = mi;
                _kinds[z.Id] = z.Kind;
            }
            // Runs on every Sync for every listed zone, new or existing. An id listed twice is
            // animated twice on the same node, and the last entry wins.
            Animate(mi, in z);
        }
        // Remove nodes whose zone is no longer active.
        var stale = new List<int>();
        // Stale ids are gathered first because removing from _nodes while enumerating its Keys
        // would throw.
        foreach (var id in _nodes.Keys) if (!live.Contains(id)) stale.Add(id);
        foreach (int id in stale) { _nodes[id].QueueFree(); _nodes.Remove(id); _kinds.Remove(id); }
    }

    private MeshInstance3D Build(HazardKind kind)
    {
        Mesh mesh = kind switch
        {
            HazardKind.Mine  => _mineMesh,
            HazardKind.Emp => _fieldMesh,
            HazardKind.Vortex => _funnelMesh,
            _ => _cloudMesh
        };
        // A fresh material per node is needed because SetAlbedo changes alpha per zone. A shared
        // material would make every zone of a kind pulse and fade together.
        var mi = new MeshInstance3D
        {
            Mesh = mesh,
            MaterialOverride = new StandardMaterial3D
            {
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                ShadingMode  = BaseMaterial3D.ShadingModeEnum.Unshaded,
                AlbedoColor  = BaseColor(kind)
            }
        };

        // Funnel debris ring.
        if (kind == HazardKind.Vortex) AddDebris(mi);
        return mi;
    }

    private void AddDebris(MeshInstance3D funnel)
    {
        var debrisMat = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.2f, 0.16f, 0.24f, 1f),
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded
        };
        // 7 chunks at increasing heights, evenly angled around the cone.
        for (int i = 0; i < 7; i++)
        {
            // Worked example: i = 2 gives an angle of 2/7 of a turn, h = 0.35 and r = 0.65. For i
            // = 6, 6 % 3 is 0, so h = 0.75 and r = 0.55.
            float angle = i * Mathf.Tau / 7f;
            float h = 0.15f + 0.1f * i;
            float r = 0.55f + 0.05f * (i % 3); // slight radius variation
            var chunk = new MeshInstance3D
            {
                Mesh = _debrisMesh,
                MaterialOverride = debrisMat,
                Position = new Vector3(Mathf.Cos(angle) * r, h, Mathf.Sin(angle) * r)
            };
            funnel.AddChild(chunk);
        }
    }

    private static Color BaseColor(HazardKind kind) => kind switch
    {
        HazardKind.Mine  => new Color(0.9f, 0.25f, 0.15f, 0.85f),
        HazardKind.Emp => new Color(0.25f, 0.85f, 1.0f, 0.35f),
        HazardKind.Vortex=> new Color(0.65f, 0.40f, 1.0f, 0.45f),
        _ /* Cloud */    => new Color(0.6f, 0.6f, 0.62f, 0.50f)
    };

    private static void Animate(MeshInstance3D mi, in HazardZone z)
    {
        var c = BaseColor(z.Kind);
        switch (z.Kind)
        {
            case HazardKind.Mine:
                mi.Position = new Vector3(z.Position.X, z.Position.Y - 0.6f, z.Position.Z);
                mi.Scale    = new Vector3(0.9f, 0.45f, 0.9f);
                // The fuse factor stays between 0.45 and 1. For the mine's 0.85 base alpha, the
                // shown alpha pulses between about 0.38 and 0.85.
                float fuse  = 0.45f + 0.55f * Mathf.Abs(Mathf.Sin(z.Remaining * 6f));
                SetAlbedo(mi, new Color(c.R, c.G, c.B, c.A * fuse));
                break;
            case HazardKind.Emp:
                mi.Position = new Vector3(z.Position.X, z.Position.Y - 0.4f, z.Position.Z);
                mi.Scale    = new Vector3(z.Radius, 1f, z.Radius);
                float flicker = 0.7f + 0.3f * Mathf.Sin(z.Remaining * 23f);
                // Below a Remaining of 1.5 the alpha scales by Remaining / 1.5, with a floor of
                // 0.2. For example, Remaining 0.75 halves it.
                SetAlbedo(mi, new Color(c.R, c.G, c.B, c.A * flicker * Mathf.Clamp(z.Remaining / 1.5f, 0.2f, 1f)));
                break;
            case HazardKind.Vortex:
                // fh is the vertical scale. The cylinder is centred on its origin, so lifting by
                // half the scaled height puts the narrow end 0.5 below the zone. For Radius 5: fh
                // = 3, ground = 4.5, and the centre sits at Y + 4.0.
                float fh = 1.5f + z.Radius * 0.3f;
                float ground = FunnelHeight * fh * 0.5f;
                mi.Position = new Vector3(z.Position.X, z.Position.Y + ground - 0.5f, z.Position.Z);
                mi.Scale    = new Vector3(z.Radius, fh, z.Radius);
                mi.Rotation = new Vector3(0f, z.Remaining * 4f, 0f);
                SetAlbedo(mi, new Color(c.R, c.G, c.B, c.A * Mathf.Clamp(z.Remaining / 1.5f, 0.2f, 1f)));
                break;
            default:
                mi.Position = new Vector3(z.Position.X, z.Position.Y + 0.5f, z.Position.Z);
                mi.Scale    = Vector3.One * z.Radius;
                // The fade floor here is 0.15, not 0.2.
                SetAlbedo(mi, new Color(0.6f, 0.6f, 0.62f, 0.5f * Mathf.Clamp(z.Remaining / 1.5f, 0.15f, 1f)));
                break;
        }
    }

    /// <summary>
    /// Build always sets a StandardMaterial3D, so the type check passes for every node that Sync
    /// makes.
    /// </summary>
    private static void SetAlbedo(MeshInstance3D mi, Color color)
    { if (mi.MaterialOverride is StandardMaterial3D m) m.AlbedoColor = color; }
}
