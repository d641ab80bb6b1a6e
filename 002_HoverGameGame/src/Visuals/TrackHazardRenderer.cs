/*
 * Draws track hazards as Godot nodes that are built once and then animated from the simulation's
 * world tick. The first Sync call runs Build. Build creates a pad mesh for each drawable hazard,
 * plus any plume, particles or magnet parts, parents them under this node and records them in a
 * Visual entry. Rockfall and volcano hazards get nothing here. Every later Sync walks those
 * entries, asks each stored hazard whether it is active or telegraphing at the given tick, and
 * then moves, scales, recolours or toggles its nodes. Because state is derived from tick and dt
 * rather than from frame time, the visuals follow the simulation's phases exactly.
 */
using System.Collections.Generic;
using Godot;
using HoverGame.Core.Content;
using HoverGame.Core.Racing;

namespace HoverGame.Game.Visuals;

/// <summary>
/// Draws terrain hazards as physically styled slabs. Everything is keyed off the deterministic
/// world tick, so the authority's warning, ignition and cooldown phases are preserved.
/// </summary>
public sealed partial class TrackHazardRenderer : Node3D
{
    /// <summary>
    /// One entry per drawn hazard, filled by Build in list order. Sync iterates this list rather
    /// than the hazards argument it is given.
    /// </summary>
    private readonly List<Visual> _visuals = new();
    /// <summary>
    /// Set at the start of Build so the node tree is created only once. After that, the hazards
    /// captured on the first call keep driving the visuals, whatever list later Sync calls pass in.
    /// </summary>
    private bool _built;

    private static readonly Color Ice = new(0.62f, 0.78f, 0.95f);
    private static readonly Color Vent = new(0.18f, 0.15f, 0.14f);
    private static readonly Color Steam = new(0.93f, 0.95f, 0.98f);
    private static readonly Color Deck = new(0.34f, 0.31f, 0.28f);
    /// <summary>
    /// Emission colour that every telegraphing pad switches on during its warning phase.
    /// </summary>
    private static readonly Color Warn = new(1f, 0.42f, 0.18f);
    /// <summary>
    /// Loaded once as statics and shared by every renderer instance. Each lava pool or magnet disc
    /// wraps its shader in its own ShaderMaterial.
    /// </summary>
    private static readonly Shader LavaPoolShader = ResourceLoader.Load<Shader>(
        "res://shaders/lavapool.gdshader", cacheMode: ResourceLoader.CacheMode.Reuse);
    private static readonly Shader MagnetFieldShader = ResourceLoader.Load<Shader>(
        "res://shaders/magnetfield.gdshader", cacheMode: ResourceLoader.CacheMode.Reuse);
    /// <summary>
    /// Channels above 1 make surfaces that use this as emission glow brighter than a plain colour
    /// could.
    /// </summary>
    private static readonly Color MagnetGlow = new(0.45f, 0.85f, 1.9f);
    private static readonly Color EmberHot = new(1.7f, 0.55f, 0.12f, 1f);
    private static readonly Mesh EmberBit = new QuadMesh { Size = new Vector2(0.5f, 0.5f) };
    /// <summary>
    /// Embers fade in over the first 30% of their life, peak at EmberHot, then fade out to a
    /// transparent deep orange.
    /// </summary>
    private static readonly Gradient EmberFade = new() { Offsets = new[] { 0f, 0.3f, 1f },
        Colors = new[] { new Color(1.6f, 0.7f, 0.2f, 0f), EmberHot, new Color(1.1f, 0.22f, 0.04f, 0f) } };
    /// <summary>
    /// Shared by every lava zone's embers. Vertex colour drives albedo so that the EmberFade ramp
    /// controls each particle's colour and alpha, and billboarding keeps each quad facing the
    /// camera.
    /// </summary>
    private static readonly StandardMaterial3D EmberMat = new()
    {
        AlbedoColor = EmberHot, Emission = EmberHot, EmissionEnabled = true, EmissionEnergyMultiplier = 2.5f,
        Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
        BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
        VertexColorUseAsAlbedo = true, AlbedoTexture = ParticleSprite.Soft,
        CullMode = BaseMaterial3D.CullModeEnum.Disabled
    };
    private static readonly Mesh GustPuff = new QuadMesh { Size = new Vector2(2.2f, 2.2f) };
    /// <summary>
    /// Dust puffs reach 0.42 alpha at 20% of their life and are fully transparent at both ends.
    /// </summary>
    private static readonly Gradient GustFade = new() { Offsets = new[] { 0f, 0.2f, 1f },
        Colors = new[] { new Color(0.82f, 0.72f, 0.54f, 0f), new Color(0.82f, 0.72f, 0.54f, 0.42f),
                         new Color(0.78f, 0.7f, 0.55f, 0f) } };
    private static readonly Curve GustGrow = MakeGustGrow();

    /// <summary>
    /// Size multiplier over a particle's lifetime, rising from 0.6 at birth to 1.8 at the end, so
    /// gust puffs swell as they cross the lane.
    /// </summary>
    private static Curve MakeGustGrow()
    {
        var c = new Curve();
        c.AddPoint(new Vector2(0f, 0.6f));
        c.AddPoint(new Vector2(1f, 1.8f));
        return c;
    }

    /// <summary>
    /// Call once per rendered frame with the simulation tick and its step length; worldTick * dt is
    /// simulated seconds. Ice patches and lava zones have no case here, so they stay as Build left
    /// them.
    /// </summary>
    public void Sync(IReadOnlyList<TrackHazard> hazards, long worldTick, float dt, TrackData track)
    {
        if (!_built) Build(hazards, track);

        foreach (var visual in _visuals)
        {
            var hazard = visual.Hazard;
            switch (hazard.Type)
            {
                case TrackHazardType.Geyser:
                {
                    bool active = hazard.ActiveAt(worldTick, dt),
                         warning = hazard.TelegraphingAt(worldTick, dt);
                    // Active takes precedence over warning. An active geyser gets a 14-unit
                    // column, a telegraphing one a 2.5-unit half-width wisp, and an idle one is
                    // hidden.
                    float height = active ? 14f : warning ? 2.5f : 0f;
                    if (visual.Plume != null && visual.PlumeMat != null)
                    {
                        visual.Plume.Visible = height > 0.01f;
                        // The plume cylinder is 1 unit tall and centred on its origin. Scaling Y
                        // by height and raising it by height / 2 keeps its base at PadBaseY, so an
                        // active plume spans from the base to base + 14.
                        visual.Plume.Scale = new Vector3(active ? 1f : 0.5f, height, active ? 1f : 0.5f);
                        visual.Plume.Position = new Vector3(
                            hazard.At.X, visual.PadBaseY + height * 0.5f, hazard.At.Z);
                        visual.PlumeMat.AlbedoColor = new Color(Steam, active ? 0.7f : 0.4f);
                        visual.PlumeMat.EmissionEnabled = active;
                    }
                    // Emission is rewritten every call, so the pad stops glowing the tick the
                    // telegraph ends.
                    visual.PadMat.EmissionEnabled = warning;
                    visual.PadMat.Emission = Warn;
                    break;
                }
                case TrackHazardType.Crumble:
                {
                    bool collapsed = hazard.ActiveAt(worldTick, dt), warning = hazard.TelegraphingAt(worldTick, dt);
                    // A collapsed slab sinks 2.2 units and darkens to half brightness. It snaps
                    // back once ActiveAt turns false again.
                    visual.Pad.Position = new Vector3(hazard.At.X, visual.PadBaseY - (collapsed ? 2.2f : 0f), hazard.At.Z);
                    visual.PadMat.EmissionEnabled = warning;
                    visual.PadMat.Emission = Warn;
                    visual.PadMat.AlbedoColor = collapsed ? new Color(Deck.R * 0.5f, Deck.G * 0.5f, Deck.B * 0.5f) : Deck;
                    break;
                }
                case TrackHazardType.CrossJet:
                {
                    bool active = hazard.ActiveAt(worldTick, dt), warning = hazard.TelegraphingAt(worldTick, dt);
                    // The gust only blows while the jet is active, so each shove
                    // reads as a distinct burst.
                    if (visual.Gust != null) visual.Gust.Emitting = active;
                    visual.PadMat.EmissionEnabled = warning;
                    visual.PadMat.Emission = Warn;
                    break;
                }
                case TrackHazardType.Magnet:
                    // Yaw grows at 0.9 radians per simulated second; for example, tick 600 at dt
                    // 1/60 is 10 s, giving 9 radians. Only the halo ring node turns, while the
                    // coil and orb stay still.
                    if (visual.Coil != null)
                        visual.Coil.Rotation = new Vector3(0f, worldTick * dt * 0.9f, 0f);
                    break;
            }
        }
    }

    /// <summary>
    /// Creates nodes for every hazard once, using the track only to find cross-jet push directions.
    /// </summary>
    private void Build(IReadOnlyList<TrackHazard> hazards, TrackData track)
    {
        _built = true;
        for (int i = 0; i < hazards.Count; i++)
        {
            var hazard = hazards[i];
            // These two types get neither nodes nor a Visual entry, so Sync never touches them.
            if (hazard.Type is TrackHazardType.Rockfall or TrackHazardType.Volcano)
                continue;
            // Sync measures geyser plume height and crumble sinking from this resting height.
            var visual = new Visual { Hazard = hazard, PadBaseY = hazard.At.Y };
            var basePosition = new Vector3(hazard.At.X, hazard.At.Y, hazard.At.Z);

            switch (hazard.Type)
            {
                case TrackHazardType.IcePatch:
                    visual.PadMat = new StandardMaterial3D
                    {
                        AlbedoColor = new Color(Ice, 0.55f), Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                        Roughness = 0.08f, Metallic = 0.3f
                    };
                    // The disc is centred on its origin, so raising it by half its 0.12 thickness
                    // rests it on the hazard point instead of half-burying it. The other thin pads
                    // use the same half-thickness offset.
                    visual.Pad = Disc(hazard.Radius, 0.12f, visual.PadMat);
                    visual.Pad.Position = basePosition + new Vector3(0f, 0.06f, 0f);
                    break;
                case TrackHazardType.Geyser:
                    visual.PadMat = new StandardMaterial3D { AlbedoColor = Vent, Roughness = 1f };
                    // The vent covers only 60% of the hazard radius, leaving room around it for
                    // the plume's wider base.
                    visual.Pad = Disc(hazard.Radius * 0.6f, 0.1f, visual.PadMat);
                    visual.Pad.Position = basePosition + new Vector3(0f, 0.05f, 0f);
                    visual.PlumeMat = new StandardMaterial3D
                    {
                        AlbedoColor = new Color(Steam, 0.6f),
                        Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                        Emission = Steam, Roughness = 1f, ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded
                    };
                    // Created hidden; Sync shows it and sets its scale and position once the
                    // geyser telegraphs or fires.
                    visual.Plume = new MeshInstance3D
                    {
                        Mesh = new CylinderMesh
                        {
                            TopRadius = hazard.Radius * 0.25f, BottomRadius = hazard.Radius * 0.5f, Height = 1f
                        },
                        MaterialOverride = visual.PlumeMat,
                        Visible = false,
                        Position = basePosition
                    };
                    AddChild(visual.Plume);
                    break;
                case TrackHazardType.Crumble:
                    visual.PadMat = new StandardMaterial3D { AlbedoColor = Deck, Roughness = 0.9f };
                    // The 0.5-thick slab is centred on the hazard point, so half of it sits below
                    // the ground until it collapses.
                    visual.Pad = Disc(hazard.Radius, 0.5f, visual.PadMat);
                    visual.Pad.Position = basePosition;
                    break;
                case TrackHazardType.LavaZone:
                    visual.LavaMat = new ShaderMaterial { Shader = LavaPoolShader };
                    visual.Pad = new MeshInstance3D
                    {
                        Mesh = new PlaneMesh { Size = new Vector2(hazard.Radius * 2f, hazard.Radius * 2f) },
                        MaterialOverride = visual.LavaMat,
                        CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
                    };
                    visual.Pad.Position = basePosition + new Vector3(0f, 0.05f, 0f);
                    // With world-space particles, embers already emitted stay where they are. They
                    // rise from a box 70% of the radius wide and fall back under -5 gravity.
                    visual.Embers = new CpuParticles3D
                    {
                        Amount = 22, Lifetime = 1.5, LocalCoords = false,
                        Direction = new Vector3(0f, 1f, 0f), Spread = 22f,
                        InitialVelocityMin = 1.6f, InitialVelocityMax = 3.6f,
                        Gravity = new Vector3(0f, -5f, 0f),
                        ScaleAmountMin = 0.4f, ScaleAmountMax = 1f, ColorRamp = EmberFade,
                        EmissionShape = CpuParticles3D.EmissionShapeEnum.Box,
                        EmissionBoxExtents = new Vector3(hazard.Radius * 0.7f, 0.05f, hazard.Radius * 0.7f),
                        Mesh = EmberBit, MaterialOverride = EmberMat, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                        Position = basePosition + new Vector3(0f, 0.15f, 0f)
                    };
                    AddChild(visual.Embers);
                    break;
                case TrackHazardType.CrossJet:
                    visual.PadMat = new StandardMaterial3D
                    {
                        AlbedoColor = new Color(0.2f, 0.17f, 0.14f), Metallic = 0.4f, Roughness = 0.5f
                    };
                    visual.Pad = Disc(hazard.Radius, 0.1f, visual.PadMat);
                    visual.Pad.Position = basePosition + new Vector3(0f, 0.05f, 0f);
                    // Sandstorm-style gust blown across the lane along the jet's
                    // push direction.
                    var push = CraftFeatures.CrossJetPushDir(track, hazard);
                    visual.GustDir = new Vector3(push.X, 0f, push.Z);
                    // Atan2(x, z) is the yaw that turns local +Z onto the push. For example, a
                    // push of (1, 0, 0) gives π/2, which aims the emitter's (0, 0.15, 1) direction
                    // along +X.
                    float gustYaw = Mathf.Atan2(push.X, push.Z);
                    var gustMat = new StandardMaterial3D
                    {
                        AlbedoColor = new Color(0.8f, 0.7f, 0.52f, 1f),
                        Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                        BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
                        VertexColorUseAsAlbedo = true, AlbedoTexture = ParticleSprite.Soft,
                        CullMode = BaseMaterial3D.CullModeEnum.Disabled
                    };
                    // Velocity scales with the hazard size, so puffs take about the same time to
                    // cross any jet. A radius of 5 gives 11 to 17 units per second.
                    visual.Gust = new CpuParticles3D
                    {
                        // Shoves land in bursts, not a wall of wind — an empty lane
                        // between bursts is what makes each one readable.
                        Emitting = false, Amount = 60,
                        Lifetime = 0.9, LocalCoords = false,
                        Direction = new Vector3(0f, 0.15f, 1f), Spread = 16f,
                        // Snappy and dusty: fast puffs that clear the lane quickly.
                        InitialVelocityMin = hazard.Radius * 2.2f, InitialVelocityMax = hazard.Radius * 3.4f,
                        Gravity = new Vector3(0f, -3.5f, 0f),
                        ScaleAmountMin = 0.8f, ScaleAmountMax = 2.1f, ScaleAmountCurve = GustGrow,
                        ColorRamp = GustFade,
                        EmissionShape = CpuParticles3D.EmissionShapeEnum.Box,
                        EmissionBoxExtents = new Vector3(hazard.Radius * 0.85f, 0.2f, 0.4f),
                        Mesh = GustPuff, MaterialOverride = gustMat,
                        CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                        Position = basePosition + new Vector3(0f, 0.5f, 0f), Rotation = new Vector3(0f, gustYaw, 0f)
                    };
                    AddChild(visual.Gust);
                    break;
                case TrackHazardType.Magnet:
                    // The magnetic field: a shader disc on the ground, a dark metal
                    // coil, a glowing orb on top and two crossed halo rings that
                    // spin in Sync.
                    visual.LavaMat = new ShaderMaterial { Shader = MagnetFieldShader };
                    visual.Pad = new MeshInstance3D
                    {
                        Mesh = new PlaneMesh { Size = new Vector2(hazard.Radius * 2f, hazard.Radius * 2f) },
                        MaterialOverride = visual.LavaMat,
                        CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
                    };
                    visual.Pad.Position = basePosition + new Vector3(0f, 0.05f, 0f);
                    visual.PadMat = new StandardMaterial3D { AlbedoColor = MagnetGlow };
                    var coilMat = new StandardMaterial3D
                    {
                        AlbedoColor = new Color(0.1f, 0.12f, 0.16f), Metallic = 0.85f, Roughness = 0.35f
                    };
                    // The tapered coil is 3.2 tall and centred 1.6 up, so its base rests on the
                    // hazard point.
                    AddChild(new MeshInstance3D
                    {
                        Mesh = new CylinderMesh { TopRadius = 0.45f, BottomRadius = 1.5f, Height = 3.2f, RadialSegments = 16 },
                        MaterialOverride = coilMat, Position = basePosition + new Vector3(0f, 1.6f, 0f),
                        CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
                    });
                    var orbMat = new StandardMaterial3D
                    {
                        AlbedoColor = MagnetGlow, Emission = MagnetGlow, EmissionEnabled = true,
                        EmissionEnergyMultiplier = 2.6f, ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded
                    };
                    float orbHeight = 4.2f;
                    AddChild(new MeshInstance3D
                    {
                        Mesh = new SphereMesh { Radius = 0.9f, Height = 1.8f, RadialSegments = 16, Rings = 10 },
                        MaterialOverride = orbMat,
                        Position = basePosition + new Vector3(0f, orbHeight, 0f),
                        CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
                    });
                    var haloMat = new StandardMaterial3D
                    {
                        AlbedoColor = MagnetGlow, Emission = MagnetGlow, EmissionEnabled = true,
                        EmissionEnergyMultiplier = 1.8f, ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded
                    };
                    // Both tori stand upright, and the second is turned a further 55° about Z so
                    // the two cross. They share this parent so Sync can spin them together through
                    // Coil.
                    var ring = new Node3D { Position = basePosition + new Vector3(0f, orbHeight, 0f) };
                    ring.AddChild(new MeshInstance3D
                    {
                        Mesh = new TorusMesh { InnerRadius = 1.5f, OuterRadius = 1.7f, Rings = 24, RingSegments = 8 },
                        MaterialOverride = haloMat, RotationDegrees = new Vector3(90f, 0f, 0f),
                        CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
                    });
                    ring.AddChild(new MeshInstance3D
                    {
                        Mesh = new TorusMesh { InnerRadius = 1.5f, OuterRadius = 1.7f, Rings = 24, RingSegments = 8 },
                        MaterialOverride = haloMat, RotationDegrees = new Vector3(90f, 0f, 55f),
                        CastShadow = GeometryInstance3D.ShadowCastingSetting.Off
                    });
                    AddChild(ring);
                    visual.Coil = ring;
                    break;
            }

            // Each case above parents its extras itself; the pad is parented here, after them.
            AddChild(visual.Pad);
            _visuals.Add(visual);
        }
    }

    /// <summary>
    /// Flat cylinder used as a hazard pad.
    /// </summary>
    private static MeshInstance3D Disc(float radius, float height, Material mat)
        => new()
        {
            Mesh = new CylinderMesh { TopRadius = radius, BottomRadius = radius, Height = height, RadialSegments = 20 },
            MaterialOverride = mat
        };

    /// <summary>
    /// Per-hazard bundle of nodes and materials. Sync reads only the members set for its hazard's
    /// type, and the nullable ones stay null for other types.
    /// </summary>
    private sealed class Visual
    {
        public TrackHazard Hazard;
        public MeshInstance3D Pad;
        public MeshInstance3D? Plume;
        public CpuParticles3D? Gust;
        public CpuParticles3D? Embers;
        public StandardMaterial3D PadMat;
        public StandardMaterial3D? PlumeMat;
        public ShaderMaterial? LavaMat;
        public Node3D? Coil;
        /// <summary>
        /// Copy of the hazard point's Y, taken at build time.
        /// </summary>
        public float PadBaseY;
        /// <summary>
        /// Holds the flattened push direction for cross jets; every other type keeps Forward.
        /// </summary>
        public Vector3 GustDir = Vector3.Forward;
    }
}
