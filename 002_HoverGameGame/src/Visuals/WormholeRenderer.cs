using Godot;
using HoverGame.Core.Content;

namespace HoverGame.Game.Visuals;

/// <summary>
/// Wormhole portal. The entry is a closed event horizon: a shader-driven disk
/// facing the exit, framed by a thin violet ring. The exit carries a glowing
/// ring that strobes when a ship arrives.
///
/// <see cref="Build"/> is one-time node and material construction,
/// <see cref="Sync"/> every frame flips visibility and drives the exit strobe.
/// </summary>
public sealed partial class WormholeRenderer : Node3D
{
    private static readonly Godot.Shader RiftShader = GD.Load<Godot.Shader>("res://shaders/wormhole.gdshader");

    private static readonly Color Violet = new(0.85f, 0.50f, 1.90f);

    private Node3D _entry;
    private MeshInstance3D _exitGlow;
    private float _exitPulse;

    /// <summary>
    /// Build both portals. The entry is a quad turned toward the exit and sized
    /// to twice the entry radius; the exit glow is a ring on the exit's floor —
    /// it only carries the arrival strobe.
    /// </summary>
    public void Build(WormholeData wh)
    {
        _entry = new Node3D { Position = new Vector3(wh.Entry.X, wh.Entry.Y + wh.EntryRadius, wh.Entry.Z) };
        Vector3 along = new Vector3(wh.Exit.X - wh.Entry.X, 0, wh.Exit.Z - wh.Entry.Z);
        if (along.LengthSquared() > 0.001f)
            _entry.LookAtFromPosition(_entry.Position, _entry.Position + along.Normalized(), Vector3.Up);
        AddChild(_entry);

        float d = wh.EntryRadius * 2f;
        var disk = new MeshInstance3D
        {
            Mesh = new QuadMesh { Size = new Vector2(d, d) },
            MaterialOverride = new ShaderMaterial { Shader = RiftShader },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        _entry.AddChild(disk);
        // The limnus: a thin violet torus at the throat's boundary, so the
        // figure reads against dark ground.
        var limnus = new MeshInstance3D
        {
            Mesh = new TorusMesh
            {
                InnerRadius = wh.EntryRadius * 0.92f,
                OuterRadius = wh.EntryRadius,
                RingSegments = 10,
                Rings = 32,
            },
            MaterialOverride = new StandardMaterial3D
            {
                AlbedoColor = Violet,
                EmissionEnabled = true,
                Emission = Violet,
                EmissionEnergyMultiplier = 2.4f,
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            },
            RotationDegrees = new Vector3(90, 0, 0),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        _entry.AddChild(limnus);

        _exitGlow = new MeshInstance3D
        {
            Mesh = new TorusMesh
            {
                InnerRadius = 3.0f,
                OuterRadius = 5.0f,
                RingSegments = 8,
                Rings = 24,
            },
            Position = new Vector3(wh.Exit.X, wh.Exit.Y + 0.5f, wh.Exit.Z),
            RotationDegrees = new Vector3(0, 0, 0),
            MaterialOverride = new StandardMaterial3D
            {
                AlbedoColor = Violet,
                EmissionEnabled = true,
                Emission = Violet,
                EmissionEnergyMultiplier = 1.4f,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            },
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        AddChild(_exitGlow);
        Visible = false;
    }

    /// <summary>
    /// Drive the exit strobe. A transit stamps it to 1.0 on arrival; the
    /// MoveToward tail keeps it briefly lit after the ship lands, then it settles
    /// back to its base glow.
    /// </summary>
    public void Sync(bool present, bool warped, float dt)
    {
        Visible = present;
        if (warped) _exitPulse = 1f;
        _exitPulse = Mathf.MoveToward(_exitPulse, 0, dt * 1.5f);
        if (_exitGlow?.MaterialOverride is StandardMaterial3D m)
            m.EmissionEnergyMultiplier = 1.4f + _exitPulse * 4f;
    }
}
