/*
 * Spawns a one-shot particle burst as a child node for each Burst call and frees it after a fixed
 * countdown in _Process. Speed, particle size and emission radius all scale with the given radius,
 * with a floor of 1.
 */
using System.Collections.Generic;
using Godot;

namespace HoverGame.Game.Visuals;

/// One-shot dust/debris burst at an obstacle the instant it shatters. The obstacle's
/// own collapse happens in ObstacleField's MultiMesh; this just sells the impact.
public sealed partial class ObstacleSmashFx : Node3D
{
    private readonly List<(CpuParticles3D Node, float Remaining)> _bursts = new();
    private static readonly Mesh DebrisMesh = new BoxMesh { Size = new Vector3(0.3f, 0.3f, 0.3f) };

    private static StandardMaterial3D DustMat() =>
        new() { AlbedoColor = new Color(0.50f, 0.45f, 0.38f), Roughness = 1f };

    public void Burst(Vector3 pos, float radius)
    {
        // A radius of 0.3 is raised to 1; a radius of 2 gives speeds of 4 to 9, an emission sphere
        // of 1.2 and a start point raised by 1.
        var r = Mathf.Max(radius, 1f);
        var p = new CpuParticles3D
        {
            Emitting = true,
            OneShot = true,
            Explosiveness = 1f,
            Amount = 28,
            Lifetime = 0.9,
            LocalCoords = false,
            Direction = new Vector3(0, 1, 0),
            Spread = 75f,
            InitialVelocityMin = r * 2f,
            InitialVelocityMax = r * 4.5f,
            Gravity = new Vector3(0, -14f, 0),
            ScaleAmountMin = 0.4f * r,
            ScaleAmountMax = 1.1f * r,
            EmissionShape = CpuParticles3D.EmissionShapeEnum.Sphere,
            EmissionSphereRadius = r * 0.6f,
            Mesh = DebrisMesh,
            MaterialOverride = DustMat(),
            Position = pos + Vector3.Up * r * 0.5f,
        };
        AddChild(p);
        // The countdown of 1.3 seconds outlasts the 0.9-second particle lifetime, so particles
        // finish before the node is freed.
        _bursts.Add((p, 1.3f));
    }

    public override void _Process(double delta)
    {
        // Walking backwards keeps RemoveAt from shifting entries that are still to be visited.
        for (var i = _bursts.Count - 1; i >= 0; i--)
        {
            var (node, remaining) = _bursts[i];
            remaining -= (float)delta;
            if (remaining <= 0f)
            {
                node.QueueFree();
                _bursts.RemoveAt(i);
            }
            else
            {
                // Tuple entries are values, so the decreased countdown must be written back into
                // the list.
                _bursts[i] = (node, remaining);
            }
        }
    }
}
