using System;
using System.Collections.Generic;
using Godot;
using HoverGame.Core;
using HoverGame.Core.Settings;

namespace HoverGame.Game.Visuals;

/// <summary>
/// One craft, drawn from the DesignIr it was built from — no shared template mesh any more. Every block is its own MeshInstance3D with
/// its own colour, every coupling its own strut. The silhouette is rebuilt from BuildGeometry's cross-sections, so a player's design
/// matches its stats instead of being one of a dozen recoloured prefabs. Visuals only — physics, damage and handling stay in Core.
/// </summary>
public partial class CraftVisual : Node3D
{
    internal readonly List<Node3D> Engines = new();
    internal readonly List<Vector3> EngineCentres = new();

    private readonly List<Plume> _trails = new();
    private readonly List<Node3D> _headlights = new();
    private static readonly PartLibrary Parts = new();
    private float _shieldCharge = 1f;
    private float _shieldLastIntegrity = -1f;
    private static readonly Shader ShieldShader = ResourceLoader.Load<Shader>("res://shaders/shield.gdshader");
    private static readonly Color PhaseTint = new(0.55f, 0.85f, 1.7f, 1f);

    private readonly record struct MakerAccent(Color Trim, Color? BinderGlow, Color? FlankStrips = null, bool Branded = false);

    // Live visual state, rebuilt in Setup
    private MotionProfile _motion = MotionProfile.For("");

    // A rotor or fan blade, spun by ApplyVisuals at an RPM keyed to its throttle. Rest is this mesh's own construction-time basis — every
    // Spinner's Rotor is a direct/indirect child of this CraftVisual, whose transform ApplyVisuals never rotates, so the local basis alone
    // already carries everything body-relative the part was built with (the hover disk's 22.5° squircle tilt, a fan being built upside-down
    // and spun flat by CraftMats.Tipped(...).RotatedX(PI)) — no AddChild-deferred world-basis capture needed.
    private readonly record struct Spinner(Node3D Rotor, Basis Rest, float Dir, StandardMaterial3D BlurMat);
    private readonly List<Spinner> _spinners = new();
    private Vector3[] _engineOffset = Array.Empty<Vector3>();

    private readonly record struct Binder(MeshInstance3D Mesh, int GroupA, Vector3 A, int GroupB, Vector3 B, float RestLen);
    private readonly List<Binder> _binders = new();

    private readonly Dictionary<string, Vector3> _sockets = new();   // WorldPos -> registered Socket_<BlockId>, storing its anchor-local position
    private readonly Dictionary<string, Vector3> _socketRot = new(); // RotationDeg -> same anchor, its rotation
    private readonly Dictionary<string, Vector3> _socketScale = new(); // Scale -> same anchor, its scale
    private DetailTier _tier = DetailTier.High;
    private float _maxSpeed = 1f;
    private float _collisionRadius = 1.8f;

    public CraftVisual() { }
    private readonly List<MeshInstance3D> _kitMeshes = new();
}
