using Godot;
using System.Collections.Generic;
using HoverGame.Core.Content;

namespace HoverGame.Game.Visuals;

/// <summary>
/// Renders track pickups as distinctive floating gems: a bright glow plus a slow hover and spin so
/// they catch the eye and pop against the terrain colours.
///
/// Boost gems are emissive yellow crystals, distinct from the cool-blue shield and magenta artifact
/// pickups at a glance as well as from the terrain. When collected they shrink away and burst in
/// their own colour.
/// </summary>
public sealed partial class PickupRenderer : Node3D
{
    // Per-type palette (HDR so the glow blooms).
    private static readonly Color Boost = new(1.7f, 0.95f, 0.25f);
    private static readonly Color Shield = new(0.30f, 0.95f, 1.7f);
    private static readonly Color Artifact = new(1.25f, 0.50f, 1.7f);

    // Float a little above the ground so the gem catches the eye and avoids terrain clipping.
    private const float GemUp = 2.7f;

    // Re-arm window: a grabbed gem regrows over this many seconds of the gameplay cooldown.
    private const float Cooldown = 5.0f;

    // Shared, immutable gem meshes (low-facet orbs) used by every instance. Relics use the sphere
    // at a reduced facet count.
    private static readonly SphereMesh GemMesh = new() { Radius = 1f, Height = 2f, RadialSegments = 6, Rings = 3 };
    private static readonly SphereMesh RelicMesh = new() { Radius = 1f, Height = 2f, RadialSegments = 4, Rings = 2 };
    // Soft halo ring around a relic gem, and the tall vertical light pillar marking a collectible.
    private static readonly TorusMesh HaloMesh = new() { InnerRadius = 1.5f, OuterRadius = 1.7f, Rings = 18, RingSegments = 5 };
    private static readonly CylinderMesh BeamMesh = new() { TopRadius = 0.32f, BottomRadius = 0.5f, Height = 1f, RadialSegments = 8 };

    // Wide ring at the base of each pickup so it reads as a collectible rather than scenery; each
    // instance gets its own material so fading one out doesn't fade every pickup at once.
    private static readonly TorusMesh RingMesh = new() { InnerRadius = 4.4f, OuterRadius = 5.2f, Rings = 20, RingSegments = 6 };

    private sealed class Pickup
    {
        public Vector3 Pos;
        public float Radius;
        public float Phase;            // per-instance phase so gems don't all bob in lockstep
        public PickupKind Kind;        // mirrors the gameplay track entry's kind
        public bool Collected;         // artifacts only: set once the artifact has been collected
        public MeshInstance3D Gem = null!;
        public Node3D? Halo;           // halo ring for relics (nothing extra for boosts)
        public StandardMaterial3D GemMat = null!;
        public StandardMaterial3D BeamMat = null!;
        public StandardMaterial3D RingMat = null!;
        public CpuParticles3D Burst = null!;
        public Vector3 GemScale;       // per-kind gem proportions (boosts taller and narrower)
        public Color Color;
    }

    private readonly List<Pickup> _pickups = [];
    private float _prevCooldown = 0f;
    private int _grabbed = -1;

    /// <summary>
    /// Adds one pickup's gem, halo, light pillar, ring, and collect burst at a ground position. Relics
    /// wear the halo ring and use the lower-facet gem.
    /// </summary>
    public void AddPickup(Vector3 ground, PickupKind kind, float radius)
    {
        var relic = kind == PickupKind.Artifact;
        var c = kind switch { PickupKind.Shield => Shield, PickupKind.Artifact => Artifact, _ => Boost };
        var p = new Pickup
        {
            Pos = ground,
            Radius = radius,
            Phase = _pickups.Count * 1.7f,
            Kind = kind,
            Color = c,
            GemScale = relic ? new Vector3(1.15f, 1.15f, 1.15f) : new Vector3(0.95f, 1.35f, 0.95f),
            GemMat = new StandardMaterial3D
            {
                AlbedoColor = new Color(c.R * 0.3f, c.G * 0.3f, c.B * 0.3f),
                EmissionEnabled = true,
                Emission = c,
                EmissionEnergyMultiplier = 2.6f,
                Metallic = 0.4f,
                Roughness = 0.25f,
            },
        };
        var gem = new MeshInstance3D { Mesh = relic ? RelicMesh : GemMesh };
        gem.MaterialOverride = p.GemMat;
        gem.Scale = p.GemScale;
        gem.Position = ground + new Vector3(0f, GemUp, 0f);
        gem.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        p.Gem = gem;
        AddChild(p.Gem);

        if (relic)
        {
            // Free-floating halo ring around the gem, in the relic colour — nothing extra for boosts.
            p.Halo = new Node3D { Position = ground + new Vector3(0f, GemUp, 0f), RotationDegrees = new Vector3(70f, 0f, 0f) };
            var halo = new MeshInstance3D { Mesh = HaloMesh };
            halo.MaterialOverride = new StandardMaterial3D
            {
                AlbedoColor = c,
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                EmissionEnabled = true,
                Emission = c,
                EmissionEnergyMultiplier = 2.0f,
                CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            };
            halo.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
            p.Halo.AddChild(halo);
            AddChild(p.Halo);
        }

        p.BeamMat = new StandardMaterial3D
        {
            AlbedoColor = new Color(c.R, c.G, c.B, 0.18f),
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            BlendMode = BaseMaterial3D.BlendModeEnum.Add,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            EmissionEnabled = true,
            Emission = c,
        };
        var beam = new MeshInstance3D { Mesh = BeamMesh };
        beam.MaterialOverride = p.BeamMat;
        beam.Position = ground + new Vector3(0f, 7f, 0f);
        beam.Scale = new Vector3(1f, 14f, 1f);
        beam.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        AddChild(beam);

        p.RingMat = new StandardMaterial3D
        {
            AlbedoColor = c,
            EmissionEnabled = true,
            Emission = c,
            EmissionEnergyMultiplier = 1.4f,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
        };
        var ring = new MeshInstance3D { Mesh = RingMesh };
        ring.MaterialOverride = p.RingMat;
        ring.Position = ground + new Vector3(0f, 0.2f, 0f);
        ring.RotationDegrees = new Vector3(90f, 0f, 0f);
        ring.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        AddChild(ring);

        var burst = new CpuParticles3D
        {
            Emitting = false,
            OneShot = true,
            Amount = 26,
            Lifetime = 0.7,
            Explosiveness = 0.9f,
            LocalCoords = false,
            Direction = Vector3.Up,
            Spread = 70f,
            InitialVelocityMin = 6f,
            InitialVelocityMax = 12f,
            Gravity = new Vector3(0f, -6f, 0f),
            ScaleAmountMin = 0.3f,
            ScaleAmountMax = 0.7f,
            Mesh = GemMesh,    // re-use the (tiny) gem mesh as a little confetti polyhedron
        };
        burst.Position = ground + new Vector3(0f, GemUp, 0f);
        burst.MaterialOverride = new StandardMaterial3D
        {
            AlbedoColor = c,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            EmissionEnabled = true,
            Emission = c,
        };
        p.Burst = burst;
        AddChild(p.Burst);

        _pickups.Add(p);
    }

    /// <summary>
    /// Per frame: when the cooldown jumps up, marks the nearest non-artifact pickup in reach as grabbed
    /// and fires its burst; then bobs/spins every gem and keeps a grabbed gem shrunk and dimmed until
    /// the cooldown runs out. Returns the kind grabbed this frame (for the pop sound), else null.
    /// </summary>
    public PickupKind? Sync(Vector3 playerPos, float cooldown)
    {
        PickupKind? collected = null;

        if (cooldown > _prevCooldown + 0.01f)
        {
            int bi = -1;
            float bd2 = float.MaxValue;
            for (int i = 0; i < _pickups.Count; i++)
            {
                if (_pickups[i].Kind == PickupKind.Artifact) continue; // relics are collected via CollectArtifact
                var hd = playerPos - _pickups[i].Pos;
                hd.Y = 0f;
                float r = _pickups[i].Radius + 2f;
                float d2 = hd.LengthSquared();
                if (d2 <= r * r && d2 < bd2) { bd2 = d2; bi = i; }
            }
            if (bi >= 0)
            {
                _grabbed = bi;
                _pickups[bi].Burst.Restart();
                collected = _pickups[bi].Kind;
            }
        }
        _prevCooldown = cooldown;

        float t = (float)Time.GetTicksMsec() / 1000f;
        for (int i = 0; i < _pickups.Count; i++)
        {
            var p = _pickups[i];
            // Artifacts stay shrunk once collected; a grabbed gem regrows as the cooldown runs out.
            float rise = p.Kind == PickupKind.Artifact ? (p.Collected ? 0f : 1f) : (i == _grabbed ? Mathf.Clamp(1f - cooldown / Cooldown, 0f, 1f) : 1f);
            bool relic = p.Kind == PickupKind.Artifact;
            float glowPulse = relic ? 0.7f + 0.3f * Mathf.Sin(t * 2.2f + p.Phase)
                                    : 0.85f + 0.15f * Mathf.Sin(t * 3.0f + p.Phase);
            float bob = Mathf.Sin(t * (relic ? 1.3f : 2.0f) + p.Phase) * (relic ? 0.45f : 0.30f);
            p.Gem.Position = p.Pos + new Vector3(0f, GemUp + bob, 0f);
            p.Gem.RotationDegrees = new Vector3(0f, t * (relic ? 45.0f : 90.0f) + p.Phase * 30f, 0f);
            p.Gem.Scale = p.GemScale * Mathf.Lerp(0.12f, 1f, rise);
            if (p.Halo is { } halo)
            {
                halo.Position = p.Pos + new Vector3(0f, GemUp + bob, 0f);
                halo.RotationDegrees = new Vector3(70f, -t * 70f, 0f);
                halo.Scale = Vector3.One * Mathf.Lerp(0.12f, 1f, rise);
            }
            p.GemMat.EmissionEnergyMultiplier = Mathf.Lerp(0.4f, 2.6f, rise) * glowPulse;
            p.BeamMat.AlbedoColor = new Color(p.Color.R, p.Color.G, p.Color.B, 0.18f * rise);
            p.RingMat.EmissionEnergyMultiplier = Mathf.Lerp(0.4f, 1.4f, rise) * glowPulse;
        }
        return collected;
    }

    /// <summary>Collects the nearest uncollected artifact to the given position and fires its burst.</summary>
    public void CollectArtifact(Vector3 pos)
    {
        int bi = -1;
        float bd2 = float.MaxValue;
        for (int i = 0; i < _pickups.Count; i++)
        {
            if (_pickups[i].Kind != PickupKind.Artifact || _pickups[i].Collected) continue;
            var hd = pos - _pickups[i].Pos; hd.Y = 0f;
            float d2 = hd.LengthSquared();
            if (d2 < bd2) { bd2 = d2; bi = i; }
        }
        if (bi >= 0) { _pickups[bi].Collected = true; _pickups[bi].Burst.Restart(); }
    }
}
