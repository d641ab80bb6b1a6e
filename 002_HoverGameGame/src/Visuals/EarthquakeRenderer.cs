/*
 * Builds one flat crack decal per chasm, plus a ring of dust particles at High quality, and then
 * drives them from per-frame tremor state. Build must run before Sync, and Sync is meant to be
 * called every frame with the frame's delta. Sync eases a single opening value shared by every
 * crack, writes it to each crack material, and starts or stops the dust only when the open flag
 * changes.
 */
using System.Collections.Generic;
using Godot;
using Content = HoverGame.Core.Content;
using Settings = HoverGame.Core.Settings;

namespace HoverGame.Game.Visuals;

/// <summary>Earthquake course events. Ground cracks along the event's
/// chasm lines glow and split open as the tremor builds — the shader
/// owns the dynamic display.</summary>
public sealed partial class EarthquakeRenderer : Node3D
{
    private static readonly Shader CrackShader = GD.Load<Shader>("res://shaders/groundcrack.gdshader");
    private readonly List<ShaderMaterial> _mats = new();
    private readonly List<CpuParticles3D> _dust = new();
    /// <summary>
    /// Current eased crack opening from 0 to 1, applied identically to every chasm's material.
    /// </summary>
    private float _open;
    /// <summary>
    /// Open flag from the previous Sync, kept so dust reacts only to transitions.
    /// </summary>
    private bool _wasOpen;

    public void Build(Content.EarthquakeData eq, Settings.VfxQuality quality)
    {
        foreach (Content.Chasm c in eq.Chasms)
        {
            // Each material is collected in _mats so Sync can push the "open" parameter to it.
            var mat = new ShaderMaterial { Shader = CrackShader };
            var quad = new MeshInstance3D
            {
                Mesh = new QuadMesh { Size = new Vector2(c.Radius * 2f, c.Radius * 2f) },
                MaterialOverride = mat,
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                Position = new Vector3(c.At.X, c.At.Y + 0.15f, c.At.Z),
                RotationDegrees = new Vector3(-90f, 0f, 0f)   // lie flat
            };
            AddChild(quad);
            _mats.Add(mat);
            // Below High quality _dust stays empty, so Sync's dust loops do nothing.
            if (quality == Settings.VfxQuality.High)
            {
                // Created not emitting and non-one-shot; only Sync starts it, and world
                // coordinates keep particles in place as they fall.
                var dust = new CpuParticles3D
                {
                    Amount = 22, Lifetime = 1.6, Emitting = false, OneShot = false,
                    LocalCoords = false,
                    Direction = Vector3.Up, Spread = 55f,
                    InitialVelocityMin = 3f, InitialVelocityMax = 8f,
                    Gravity = new Vector3(0f, -3f, 0f),
                    ScaleAmountMin = 0.8f, ScaleAmountMax = 2.2f,
                    EmissionShape = CpuParticles3D.EmissionShapeEnum.Ring,
                    EmissionRingRadius = c.Radius,
                    EmissionRingInnerRadius = c.Radius * 0.4f,
                    EmissionRingHeight = 0.4f,
                    EmissionRingAxis = Vector3.Up,
                    Mesh = new QuadMesh { Size = new Vector2(2.4f, 2.4f) },
                    MaterialOverride = new StandardMaterial3D
                    {
                        AlbedoColor = new Color(0.32f, 0.27f, 0.22f, 0.7f),
                        Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                        BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles
                    },
                    CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                    Position = new Vector3(c.At.X, c.At.Y + 0.3f, c.At.Z)
                };
                AddChild(dust);
                _dust.Add(dust);
            }
        }
    }

    public void Sync(float tremor01, bool open, float dt)
    {
        // Cracks show most of the warning window; they pry fully open as
        // the event hits (tremor field) and stay while the gap is live.
        float target = open ? 1f : tremor01 * 0.35f;
        // Opening moves at 4 per second, so 0 to 1 takes 0.25 s; closing from 1 to 0.21 at 1.5 per
        // second takes about 0.53 s.
        _open = Mathf.MoveToward(_open, target, dt * (open ? 4f : 1.5f));
        foreach (ShaderMaterial m in _mats)
            m.SetShaderParameter("open", _open);
        // Restart clears leftover particles so each opening starts a fresh burst.
        if (open && !_wasOpen)       // burst of earth as the ground gives
            foreach (CpuParticles3D p in _dust) { p.Emitting = false; p.Restart(); p.Emitting = true; }
        if (!open && _wasOpen)
            foreach (CpuParticles3D p in _dust) p.Emitting = false;
        _wasOpen = open;
    }
}
