/*
 * Builds a fixed pool of waterspout nodes once, then on each Sync shows and moves them to the
 * simulated spout positions. Build must run first, because Sync only touches the nodes that Build
 * created. Every spout holds a vortex cylinder and, at High quality, a particle emitter, and the
 * quad mesh, grain material, colour ramp and scale curve are shared by all spouts.
 */
using Godot;
using System.Collections.Generic;
using HoverGame.Core.Settings;

namespace HoverGame.Game.Visuals;

/// <summary>
/// Draws the simulated waterspouts: a tapering cylinder with the vortex shader for each
/// spout. At high quality a small droplet burst rises from its base; the droplets are
/// world-space so a moving spout leaves a misty streak instead of carrying them along.
/// </summary>
public sealed partial class WaterspoutRenderer : Node3D
{
    /// <summary>
    /// Static field, so the shader is loaded once for the class and shared by every spout's
    /// ShaderMaterial.
    /// </summary>
    private static readonly Shader VortexShader = GD.Load<Shader>("res://shaders/waterspout.gdshader");

    /// <summary>
    /// Pool filled by Build; entry i is driven by positions[i] in Sync.
    /// </summary>
    private readonly List<Node3D> _spouts = new();

    /// <summary>
    /// Appends to the pool without clearing it, so a second call adds more spouts instead of
    /// replacing them.
    /// </summary>
    public void Build(int count, float radius, VfxQuality quality)
    {
        var mesh = new QuadMesh { Size = new Vector2(1.7f, 1.7f) };
        var grainMat = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.92f, 0.96f, 0.95f, 0.85f),
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
        };
        // Fades grain alpha from 0.85 to 0 over each particle's life; the curve below scales it
        // from 0.4 to 1.6.
        var grainRamp = new Gradient();
        grainRamp.SetColor(0, new Color(1f, 1f, 1f, 0.85f));
        grainRamp.SetColor(1, new Color(0.85f, 0.9f, 0.92f, 0f));
        var grow = new Curve();
        grow.AddPoint(new Vector2(0f, 0.4f));
        grow.AddPoint(new Vector2(1f, 1.6f));

        for (var i = 0; i < count; i++)
        {
            var node = new Node3D();
            AddChild(node);

            // Height 46 raised by 23 puts the cylinder's narrow bottom at the node origin. For
            // radius 2, the bottom radius is 0.44 and the top is 2.4.
            var vortex = new MeshInstance3D
            {
                Mesh = new CylinderMesh { TopRadius = radius * 1.2f, BottomRadius = radius * 0.22f, Height = 46f, RadialSegments = 24, Rings = 6 },
                Position = new Vector3(0f, 23f, 0f),
                MaterialOverride = new ShaderMaterial { Shader = VortexShader },
                CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
            };
            node.AddChild(vortex);

            if (quality == VfxQuality.High)
            {
                var grains = new CpuParticles3D
                {
                    Amount = 48,
                    Lifetime = 1.2,
                    LocalCoords = false,
                    Direction = Vector3.Up,
                    Spread = 62f,
                    InitialVelocityMin = 6f,
                    InitialVelocityMax = 12f,
                    Gravity = new Vector3(0f, -4f, 0f),
                    ScaleAmountMin = 0.6f,
                    ScaleAmountMax = 1.5f,
                    ScaleAmountCurve = grow,
                    ColorRamp = grainRamp,
                    EmissionShape = CpuParticles3D.EmissionShapeEnum.Ring,
                    EmissionRingRadius = radius * 0.5f,
                    EmissionRingInnerRadius = 0f,
                    EmissionRingHeight = 0.5f,
                    EmissionRingAxis = Vector3.Up,
                    Mesh = mesh,
                    MaterialOverride = grainMat,
                    CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
                    Position = new Vector3(0f, 0.8f, 0f),
                };
                node.AddChild(grains);
            }

            _spouts.Add(node);
        }
    }

    public void Sync(IReadOnlyList<System.Numerics.Vector3> positions)
    {
        // Spouts past positions.Count are hidden, and extra positions are ignored. With 3 spouts
        // and 2 positions, the third spout is hidden.
        for (var i = 0; i < _spouts.Count; i++)
        {
            var active = i < positions.Count;
            _spouts[i].Visible = active;
            if (active)
            {
                var p = positions[i];
                // Copies the numerics vector component by component into the node's position
                // relative to this renderer.
                _spouts[i].Position = new Godot.Vector3(p.X, p.Y, p.Z);
            }
        }
    }
}
