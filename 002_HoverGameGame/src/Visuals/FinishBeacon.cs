using Godot;

namespace HoverGame.Game.Visuals;

/// <summary>
/// The finish point as a beacon: a glowing ember lamp at the deposit centre, with a cheap HighVfx rim for
/// atmosphere. Reads on every device (the lamp itself costs one emissive unlit draw), while the rim light and
/// two-bar sweeper ring are left out in LowVfx.
/// </summary>
public sealed partial class FinishBeacon : Node3D
{
    private static readonly Color Ember = new(0.95f, 0.30f, 0.08f);

    public bool HighVfx { get; init; }

    private StandardMaterial3D _lampMat = null!;
    private OmniLight3D? _light;
    private Node3D? _sweep;
    private const float BaseLampEnergy = 1.6f;
    private const float BaseLightEnergy = 3.0f;

    public override void _Ready()
    {
        // Lamp: an opaque unlit sphere in deep ember with an emissive glow.
        _lampMat = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.95f, 0.38f, 0.12f),
            EmissionEnabled = true,
            Emission = Ember,
            EmissionEnergyMultiplier = BaseLampEnergy,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded
        };
        var lamp = new MeshInstance3D
        {
            Mesh = new SphereMesh { Radius = 0.6f, Height = 1.2f },
            MaterialOverride = _lampMat
        };
        AddChild(lamp);

        if (HighVfx)
        {
            // Slow "holographic" two-bar sweeper around the lamp.
            _sweep = new Node3D();
            AddChild(_sweep);
            var bar = new StandardMaterial3D
            {
                AlbedoColor = new Color(Ember.R, Ember.G, Ember.B, 0.5f),
                EmissionEnabled = true,
                Emission = Ember,
                EmissionEnergyMultiplier = 1.4f,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                BlendMode = BaseMaterial3D.BlendModeEnum.Add,
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                CullMode = BaseMaterial3D.CullModeEnum.Disabled
            };
            foreach (float sx in new float[] { -1f, 1f })
            {
                var mi = new MeshInstance3D
                {
                    Mesh = new BoxMesh { Size = new Vector3(3.2f, 0.06f, 0.5f) },
                    MaterialOverride = bar,
                    Position = new Vector3(sx * 1.8f, 0, 0)
                };
                _sweep.AddChild(mi);
            }
            // A warm rim light around the lamp.
            _light = new OmniLight3D { LightColor = new Color(1f, 0.45f, 0.15f), LightEnergy = BaseLightEnergy, OmniRange = 16f };
            AddChild(_light);
        }
    }

    public override void _Process(double delta)
    {
        // Organic "breathing" pulse (phase-offset by nothing — every beacon breathes in sync, like a shared tell).
        float t = Time.GetTicksMsec() / 1000f;
        float breath = 0.55f + 0.45f * Mathf.Sin(t * 3.2f);
        _lampMat.EmissionEnergyMultiplier = BaseLampEnergy * (0.7f + 0.6f * breath);
        if (_light != null) _light.LightEnergy = BaseLightEnergy * (0.6f + 0.7f * breath);
        _sweep?.RotateY((float)delta * 1.9f);
    }
}
