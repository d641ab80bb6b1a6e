using System.Collections.Generic;
using Godot;
using HoverGame.Core.Content;
using HoverGame.Core.Settings;
using HoverGame.Core.Simulation;

namespace HoverGame.Game.Visuals;

public partial class CraftVisual
{
    /// <summary>
    /// A player's name above their craft, readable across the circuit.
    /// </summary>
    public void AddNameplate(string name, float textScale = 1f)
    {
        var label = new Label3D
        {
            Text = name,
            Billboard = BaseMaterial3D.BillboardModeEnum.Enabled,
            FontSize = Mathf.RoundToInt(40 * textScale),
            OutlineSize = 10,
            Modulate = new Color(1f, 1f, 1f, 0.92f),
            OutlineModulate = new Color(0f, 0f, 0f, 0.8f),
            PixelSize = 0.012f,
        };
        label.Position = new Vector3(0f, 2.7f, 0f);
        // Fade out before the label vanishes so the edge isn't a hard pop.
        label.VisibilityRangeEnd = 130f;
        label.VisibilityRangeEndMargin = 25f;
        label.VisibilityRangeFadeMode = GeometryInstance3D.VisibilityRangeFadeModeEnum.Self;
        AddChild(label);
    }

    private void BuildDamageFx(VfxQuality quality)
    {
        if (_maxIntegrity <= 0f) return;        // a craft with no integrity takes no damage
        _damageGlow = new OmniLight3D
        {
            LightColor = new Color(1f, 0.4f, 0.15f), LightEnergy = 0f, OmniRange = 5f, Position = new Vector3(0f, 0.5f, 0f),
        };
        AddChild(_damageGlow);
        _damageSmoke = new CpuParticles3D
        {
            Emitting = false, Amount = quality == VfxQuality.High ? 24 : 10, Lifetime = 0.8, LocalCoords = false,
            Direction = new Vector3(0f, 1f, 0f), Spread = 30f,
            InitialVelocityMin = 1f, InitialVelocityMax = 3f, Gravity = new Vector3(0f, 0.6f, 0f),
            ScaleAmountMin = 0.3f, ScaleAmountMax = 0.7f,
            Mesh = new QuadMesh { Size = new Vector2(0.5f, 0.5f) }, MaterialOverride = DustMat(),
            ColorRamp = DamageSmokeFade(),
            Position = new Vector3(0f, 0.5f, 0f),
        };
        AddChild(_damageSmoke);
    }

    /// <summary>Dark translucent smoke that thins out to nothing.</summary>
    private static Gradient DamageSmokeFade() => new()
    {
        Offsets = new[] { 0f, 0.3f, 1f },
        Colors = new[]
        {
            new Color(0.25f, 0.22f, 0.2f, 0.7f),
            new Color(0.18f, 0.16f, 0.15f, 0.5f),
            new Color(0.15f, 0.14f, 0.13f, 0f),
        },
    };

    private void BuildImportedHullFx(Color color, VfxQuality quality, CraftTuning tuning, IReadOnlyList<Vector3> nozzles)
    {
        // Where the exhaust comes from: a named socket if the model has one, else a point just behind the hull.
        var aabb = HullAabb();
        float half = Mathf.Max(0.5f, aabb.Size.X * 0.5f);
        float footprintHalf = Mathf.Max(0.5f, aabb.Size.Z * 0.5f);
        var baseExhaust = new Vector3(0f, aabb.Position.Y + aabb.Size.Y * 0.6f, aabb.Position.Z - 0.2f);
        var bodyExhaust = Socket("perf_exhaust", baseExhaust);
        Vector3? baseDownwash = tuning.Style == CraftStyle.LiftFan
            ? new Vector3(0f, aabb.Position.Y + 0.1f, aabb.GetCenter().Z) : null;
        BuildFx(color, quality, tuning.EngineFamily, nozzles, bodyExhaust, half, half, footprintHalf, baseDownwash);
    }

    /// <summary>
    /// Plume FX — additive particles, not a stretched mesh. Each engine nozzle gets its own trail; the hover
    /// downwash, the boost flame, ground dust and water spray are shared singles.
    /// </summary>
    private void BuildFx(Color color, VfxQuality quality, EngineFamily family, IReadOnlyList<Vector3> nozzles,
        Vector3 bodyExhaust, float spanX, float footHalfW, float footHalfL, Vector3? downwash = null)
    {
        bool high = quality == VfxQuality.High;
        var puff = new QuadMesh { Size = new Vector2(0.6f, 0.6f) };
        var sizeCurve = Ramp01To(0.2f);

        // The family's trail spec, scaled by the craft's performance parts and research tier.
        var spec = ModulateTrail(FamilyTrail(family, color, high));

        // Each nozzle gets its own trail on its engine; with no nozzles, one trail comes off the body exhaust.
        var nozzleExt = Socket("plume", Vector3.Zero);
        SetSocket("plume", Vector3.Zero);
        if (nozzles.Count > 0)
            for (int i = 0; i < nozzles.Count && i < Engines.Count; i++)
                BuildPlume(Engines[i], nozzles[i] + nozzleExt, spec, high);
        else
            BuildPlume(Body ?? (Node3D)this, bodyExhaust + nozzleExt, spec, high);

        // Hover-only under-hull downwash, from the body rather than per nozzle.
        if (downwash.HasValue)
        {
            var downwashExt = Socket("downwash", downwash.Value);
            SetSocket("downwash", downwash.Value);
            BuildDownwash(Body ?? (Node3D)this, downwashExt, high);
        }

        // One shared boost flame at the overridable "boost_emitter" socket, bursting on each boost start.
        _boost = new CpuParticles3D
        {
            Emitting = false, OneShot = true, Explosiveness = 0.9f, Amount = high ? 48 : 20, Lifetime = 0.5,
            LocalCoords = false, Direction = new Vector3(0f, 0f, -1f), Spread = 45f,
            InitialVelocityMin = 9f, InitialVelocityMax = 18f,
            ScaleAmountMin = 0.4f, ScaleAmountMax = 0.8f,
            ScaleAmountCurve = sizeCurve,
            EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere, EmissionSphereRadius = 0.4f,
            Mesh = puff, MaterialOverride = AdditiveParticleMat(),
            ColorRamp = HotToTint(new Color(0.7f, 0.95f, 1f)),
            Position = Socket("boost_emitter", bodyExhaust),
        };
        SetSocket("boost_emitter", bodyExhaust);
        AddChild(_boost);

        // High quality only: ground dust and water spray, shared under the hull.
        if (high)
        {
            _dust = new CpuParticles3D
            {
                Emitting = false, Amount = 24, Lifetime = 0.7, LocalCoords = false,
                Direction = new Vector3(0f, 1f, 0f), Spread = 55f,
                InitialVelocityMin = 1f, InitialVelocityMax = 3f, Gravity = new Vector3(0f, -1.5f, 0f),
                ScaleAmountMin = 0.4f, ScaleAmountMax = 0.9f, ScaleAmountCurve = sizeCurve,
                EmissionShape = CpuParticles3D.EmissionShapeEnum.Box,
                // The hull's own footprint, at the bottom of the craft.
                EmissionBoxExtents = new Vector3(footHalfW, 0.05f, footHalfL),
                Mesh = puff, MaterialOverride = DustMat(), ColorRamp = DustFade(),
                Position = new Vector3(0f, 0.06f, 0f),
            };
            AddChild(_dust);

            // Water spray: a blue-white mist kicked up behind the craft over water.
            _sprayBehindZ = -(footHalfL + 0.8f);
            _spray = new CpuParticles3D
            {
                Emitting = false, Amount = 30, Lifetime = 0.7, LocalCoords = false,
                Direction = new Vector3(0f, 0.85f, -0.5f).Normalized(), Spread = 34f,
                InitialVelocityMin = 2.5f, InitialVelocityMax = 6f, Gravity = new Vector3(0f, -9f, 0f),
                ScaleAmountMin = 0.3f, ScaleAmountMax = 0.75f, ScaleAmountCurve = sizeCurve,
                EmissionShape = CpuParticles3D.EmissionShapeEnum.Box,
                EmissionBoxExtents = new Vector3(footHalfW, 0.05f, 0.25f),
                Mesh = puff, MaterialOverride = DustMat(), ColorRamp = SprayFade(),
                Position = new Vector3(0f, 0f, _sprayBehindZ),
            };
            AddChild(_spray);
        }
    }

    // Trail spec per engine family: the split radiator's tint leans toward a warm grey, the integrated engine runs a short,
    // bright, fast plume, and every other family gets a lightened tint of the craft's colour.
    private static TrailSpec FamilyTrail(EngineFamily family, Color color, bool high) => family switch
    {
        EngineFamily.SplitRadiator => new(
            new Color(0.42f, 0.38f, 0.35f).Lerp(color, 0.35f), high ? 70 : 11, 0.6f, 24f,
            VRestMin: 2f, VRestMax: 4f, VFastMin: 6f, VFastMax: 11f, GravityY: high ? 0.26f : 0.42f,
            ScaleMin: high ? 0.6f : 0.85f, ScaleMax: 2.4f, QuadSize: high ? 0.4f : 0.6f),
        EngineFamily.Integrated => new(
            color.Lightened(0.55f), high ? 60 : 10, 0.3f, 18f,
            VRestMin: 3f, VRestMax: 6f, VFastMin: 8f, VFastMax: 15f, GravityY: high ? 0.16f : 0.3f,
            ScaleMin: high ? 0.34f : 0.5f, ScaleMax: 1.2f, QuadSize: high ? 0.3f : 0.55f),
        _ => new(
            color.Lightened(0.35f), high ? 64 : 10, 0.5f, 9f,
            VRestMin: 3f, VRestMax: 6f, VFastMin: 9f, VFastMax: 20f, GravityY: high ? 0.15f : 0.3f,
            ScaleMin: high ? 0.36f : 0.55f, ScaleMax: 1.5f, QuadSize: high ? 0.32f : 0.6f),
    };

    private TrailSpec ModulateTrail(TrailSpec s)
    {
        float amount = 1f, life = 1f, vel = 1f, size = 1f;
        var tint = s.Tint;
        if (_perfExhaust) { amount *= 1.35f; size *= 1.2f; vel *= 1.05f; tint = tint.Lerp(Colors.White, 0.25f); }
        if (_perfIntake) { amount *= 1.15f; vel *= 0.92f; }

        int tier = Mathf.Clamp(_researchTier, 0, 3);
        if (tier > 0)
        {
            amount *= 1f + 0.12f * tier;
            vel *= 1f + 0.06f * tier;
            life *= 1f + 0.18f * tier;
            tint = tint.Lerp(new Color(0.45f, 0.8f, 1f), 0.22f * tier);
        }
        return s with
        {
            Tint = tint,
            Amount = Mathf.Clamp(Mathf.RoundToInt(s.Amount * amount), 1, 160),
            Lifetime = s.Lifetime * life,
            VRestMin = s.VRestMin * vel, VRestMax = s.VRestMax * vel,
            VFastMin = s.VFastMin * vel, VFastMax = s.VFastMax * vel,
            ScaleMin = s.ScaleMin * size, ScaleMax = s.ScaleMax * size,
        };
    }

    /// <summary>
    /// One engine trail: the particle node plus the rest/fast velocity ranges its drive transition lerps between.
    /// <paramref name="Hot"/> trails whiten with speed and go fully white while boosting; the others keep their
    /// <paramref name="Tint"/> and gain alpha with speed.
    /// </summary>
    private sealed record Plume(CpuParticles3D Node, Color Tint, bool Hot,
        float VRestMin, float VRestMax, float VFastMin, float VFastMax);

    /// <summary>
    /// The per-family trail knobs, scaled by the craft's parts and research tier before a plume is built.
    /// </summary>
    private readonly record struct TrailSpec(
        Color Tint,
        int Amount,
        float Lifetime,
        float Spread,
        float VRestMin,
        float VRestMax,
        float VFastMin,
        float VFastMax,
        float GravityY,
        float ScaleMin,
        float ScaleMax,
        float QuadSize);

    private void BuildPlume(Node3D parent, Vector3 pos, TrailSpec spec, bool high)
    {
        var node = new CpuParticles3D
        {
            Amount = spec.Amount, Lifetime = spec.Lifetime, LocalCoords = false,
            Direction = new Vector3(0f, 0f, -1f), Spread = spec.Spread,
            InitialVelocityMin = spec.VRestMin, InitialVelocityMax = spec.VRestMax, Gravity = new Vector3(0f, spec.GravityY, 0f),
            ScaleAmountMin = spec.ScaleMin, ScaleAmountMax = spec.ScaleMax,
            ScaleAmountCurve = Ramp01To(0.2f),
            EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere,
            EmissionSphereRadius = high ? 0.12f : 0.16f,
            Mesh = new QuadMesh { Size = new Vector2(spec.QuadSize, spec.QuadSize) },
            MaterialOverride = AdditiveParticleMat(), ColorRamp = HotToTint(spec.Tint),
            Position = pos,
        };
        parent.AddChild(node);
        _trails.Add(new Plume(node, spec.Tint, true, spec.VRestMin, spec.VRestMax, spec.VFastMin, spec.VFastMax));
    }

    private void BuildDownwash(Node3D parent, Vector3 pos, bool high)
    {
        var node = new CpuParticles3D
        {
            Amount = high ? 28 : 8, Lifetime = 0.6, LocalCoords = false,
            Direction = new Vector3(0f, -1f, 0f), Spread = 35f,
            InitialVelocityMin = 2f, InitialVelocityMax = 5f, Gravity = new Vector3(0f, -2f, 0f),
            ScaleAmountMin = 0.5f, ScaleAmountMax = 1.1f, ScaleAmountCurve = Ramp01To(0.2f),
            EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere, EmissionSphereRadius = 0.5f,
            Mesh = new QuadMesh { Size = new Vector2(0.7f, 0.7f) },
            MaterialOverride = DustMat(), ColorRamp = DustFade(),
            Position = pos,
        };
        parent.AddChild(node);
        _trails.Add(new Plume(node, new Color(0.55f, 0.52f, 0.47f), false, 2f, 5f, 3f, 7f));
    }

    // Additive, soft-edged billboard material for the engine plumes and the boost flame.
    private static StandardMaterial3D AdditiveParticleMat() => new()
    {
        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
        BlendMode = BaseMaterial3D.BlendModeEnum.Add, VertexColorUseAsAlbedo = true,
        AlbedoTexture = ParticleSprite.Soft,
        BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
        BillboardKeepScale = true,
    };

    // Alpha-blended for dust/spray/smoke clouds so densely overlapping particles stay translucent instead of
    // snapping solid; still vertex-color-driven and billboarded.
    private static StandardMaterial3D DustMat() => new()
    {
        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
        VertexColorUseAsAlbedo = true,
        AlbedoTexture = ParticleSprite.Soft,
        BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
        BillboardKeepScale = true,
    };

    // Colour-A fade doubles as the alpha envelope: flame white → engine tint → invisible.
    private static Gradient HotToTint(Color tint) => new()
    {
        Offsets = new[] { 0f, 0.35f, 1f },
        Colors = new[] { new Color(1f, 1f, 1f), tint with { A = 0.8f }, tint with { A = 0f } },
    };

    private static Gradient DustFade() => new()
    {
        Offsets = new[] { 0f, 1f },
        Colors = new[] { new Color(0.55f, 0.52f, 0.47f, 0.45f), new Color(0.55f, 0.52f, 0.47f, 0f) },
    };

    // Base → whitish-blue mist → invisible, for the water wall.
    private static Gradient SprayFade() => new()
    {
        Offsets = new[] { 0f, 0.4f, 1f },
        Colors = new[]
        {
            new Color(0.92f, 0.96f, 1f, 0.7f),
            new Color(0.78f, 0.88f, 0.96f, 0.45f),
            new Color(0.78f, 0.88f, 0.96f, 0f),
        },
    };

    private static Curve Ramp01To(float end)
    {
        var curve = new Curve();
        curve.AddPoint(new Vector2(0f, 1f));
        curve.AddPoint(new Vector2(1f, end));
        return curve;
    }

    /// <summary>Drives the thruster plumes, boost flame, dust, spray and damage effects from the craft's state.</summary>
    private void DriveFx(in CraftState s)
    {
        if (_trails.Count == 0) return;
        float speed = s.Velocity.Length();
        float drive = Mathf.Clamp(speed / _maxSpeed, 0f, 1f);
        bool boosting = s.Boosting;
        foreach (var p in _trails)
        {
            // Lengthen the plume with speed...
            p.Node.InitialVelocityMin = Mathf.Lerp(p.VRestMin, p.VFastMin, drive);
            p.Node.InitialVelocityMax = Mathf.Lerp(p.VRestMax, p.VFastMax, drive);
            // ...whiten hot trails with speed (full white on boost); the others gain alpha with speed.
            p.Node.Color = p.Hot
                ? boosting ? Colors.White : p.Tint.Lerp(Colors.White, 0.25f * drive)
                : p.Tint with { A = Mathf.Lerp(0.4f, 0.85f, drive) };
        }

        if (boosting && !_prevBoost) _boost?.Restart();
        _prevBoost = boosting;

        if (_dust != null) _dust.Emitting = s.Grounded && speed > 4f && !OverWater;

        // The spray kicks up out back while skimming water fast; its origin drops with the wheel-dip and it
        // throws harder with speed.
        if (_spray != null)
        {
            _spray.Emitting = OverWater && speed > 6f;
            if (_spray.Emitting)
            {
                _spray.Position = new Vector3(0f, -SprayDrop, _sprayBehindZ);
                _spray.InitialVelocityMin = Mathf.Lerp(2f, 4f, drive);
                _spray.InitialVelocityMax = Mathf.Lerp(4.5f, 8f, drive);
            }
        }

        // Damage: smoke trickles once the craft has lost over 35% of its integrity, and the glow comes up past 60%.
        if (_maxIntegrity > 0f && _damageSmoke != null)
        {
            float hurt = Mathf.Clamp(1f - s.Integrity / _maxIntegrity, 0f, 1f);
            _damageSmoke.Emitting = hurt > 0.35f;
            if (_damageGlow != null) _damageGlow.LightEnergy = hurt > 0.6f ? (hurt - 0.6f) * 7.5f : 0f;
        }
    }

    /// <summary>
    /// Headlights: a glowing bulb and a spot light on each side of the nose, placed off the hull's box (or the
    /// collision radius when there is none) unless the model names a "headlight" socket. Both start hidden.
    /// </summary>
    private void AddHeadlights(VfxQuality quality)
    {
        var aabb = HullAabb();
        bool hasAabb = aabb.Size != Vector3.Zero;
        var baseGlow = hasAabb
            ? new Vector3(aabb.GetCenter().X + HeadlightX(aabb), aabb.Position.Y + aabb.Size.Y * 0.5f, aabb.End.Z - 0.05f)
            : new Vector3(_collisionRadius * 0.34f, 0.3f, _collisionRadius);
        var gpos = Socket("headlight", baseGlow);
        float spreadX = hasAabb ? aabb.GetCenter().X : 0f;
        float dx = gpos.X - spreadX;
        var aim = new Vector3(0f, -0.2f, 1f).Normalized();   // nose-forward (+Z), dipped slightly toward the road
        // Warm white-yellow, so the beams read as road lights rather than a stage spotlight.
        var warm = new Color(1f, 0.93f, 0.78f);

        foreach (float side in new[] { -1f, 1f })
        {
            var p = new Vector3(spreadX + side * dx, gpos.Y, gpos.Z);
            var host = Mount("headlight", p, this, side < 0f);
            // A visible bulb, so the light has a source you can see; it toggles with the spot in SetHeadlights.
            var bulb = new MeshInstance3D
            {
                Mesh = new SphereMesh { Radius = 0.12f, Height = 0.24f, RadialSegments = 10, Rings = 5 },
                MaterialOverride = new StandardMaterial3D { AlbedoColor = warm, EmissionEnabled = true, Emission = warm, EmissionEnergyMultiplier = 6f, ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded },
                Position = p,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                Visible = false,
            };
            host.AddChild(bulb);
            _headlights.Add(bulb);
            // The spot sits just ahead of the bulb, aimed along the nose.
            var light = new SpotLight3D
            {
                Position = p + aim * 0.2f,
                Basis = Basis.LookingAt(aim),                            // light forward (-Z) = the nose-forward aim
                LightColor = warm,
                LightEnergy = quality == VfxQuality.High ? 32f : 26f,
                SpotRange = 220f,
                SpotAngle = 26f,
                SpotAngleAttenuation = 1f,
                SpotAttenuation = 0.5f,
                ShadowEnabled = false,
                Visible = false,
            };
            host.AddChild(light);
            _headlights.Add(light);
        }
    }

    /// <summary>Headlight bulbs and beams on or off.</summary>
    public void SetHeadlights(bool on)
    {
        foreach (var light in _headlights) light.Visible = on;
    }
}
