/*
 * Mirrors each snapshot's projectiles as glowing sphere nodes keyed by projectile id. Sync creates
 * a node the first time an id appears, moves and orients it on every call, and frees nodes whose
 * id is absent, leaving a torus ring at the last position of explosive ones. _Process runs each
 * frame independently of Sync: it pulses seeker emission from one shared clock, then grows, fades
 * and frees rings. Bolts share one sphere mesh and rings share one torus mesh, but each node gets
 * its own material so its emission and alpha can change alone.
 */
using System.Collections.Generic;
using Godot;
using Vector3 = Godot.Vector3;
using HoverGame.Core.Racing;

namespace HoverGame.Game.Visuals;

/// <summary>
/// Weapon-projectile visuals, synced to the headless worlds' snapshots
/// (<see cref="Projectile"/>) — <see cref="Sync"/> is called with each snapshot's projectiles.
///
/// Projectiles are emissive bolts aligned along their velocity; homing shots pulse, and
/// explosive shots glow hot until one vanishes, then spawn a quick expanding blast-ring
/// shockwave scaled to its blast radius.
/// </summary>
public sealed partial class ProjectileRenderer : Node3D
{
    /// <summary>
    /// Seconds a blast ring lives; Age/Life gives the 0-to-1 progress that drives its size and fade
    /// in _Process.
    /// </summary>
    private const float RingLife = 0.45f;
    private static readonly Color Ember = new(1.0f, 0.48f, 0.26f);
    private static readonly Color Teal = new(0.32f, 0.95f, 0.85f);
    private static readonly Color Red = new(1.0f, 0.32f, 0.14f);
    /// <summary>
    /// Keyed by projectile id; an entry lives until a Sync call whose snapshot lacks that id.
    /// </summary>
    private readonly Dictionary<int, Bolt> _bolts = [];
    private readonly List<Ring> _rings = [];

    private readonly SphereMesh _mesh = new()
    {
        // 6-ring × 10 sphere
        RadialSegments = 10,
        Rings = 6,
    };

    private readonly TorusMesh _ringMesh = new()
    {
        InnerRadius = 0.78f,
        OuterRadius = 1.0f,
        Rings = 6,
        RingSegments = 24,
    };

    private float _pulseClock;

    public void Sync(IReadOnlyList<Projectile> projectiles)
    {
        // Ids in this snapshot, checked after the update loop to find bolts that disappeared.
        HashSet<int> seen = [.. System.Linq.Enumerable.Select(projectiles, p => p.Id)];
        foreach (Projectile p in projectiles)
        {
            if (!_bolts.TryGetValue(p.Id, out Bolt b))
            {
                bool seeker = p.TurnRate > 0f;
                bool blast = p.BlastRadius > 0f;
                // Blast wins over seeking, so a shot with both a turn rate and a blast radius is
                // red.
                Color c = blast ? Red : seeker ? Teal : Ember;
                MeshInstance3D node = new()
                {
                    Mesh = _mesh,
                    MaterialOverride = new StandardMaterial3D
                    {
                        AlbedoColor = c,
                        EmissionEnabled = true,
                        Emission = c,
                        EmissionEnergyMultiplier = 4f,
                        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                    },
                };
                node.AddChild(new OmniLight3D
                {
                    LightColor = c,
                    LightEnergy = blast ? 3.2f : 2.5f,
                    OmniRange = blast ? 8f : 6f,
                });
                AddChild(node);
                b = new Bolt { Node = node, Seeker = seeker, BlastRadius = p.BlastRadius };
                _bolts[p.Id] = b;
            }

            Vector3 pos = new(p.Position.X, p.Position.Y, p.Position.Z);
            b.Node.Position = pos;
            // Bolt is a class, so this updates the stored entry; a vanished explosive shot's ring
            // is placed at this position.
            b.LastPos = pos;
            // Radius is floored so tiny shots stay visible: radius 0.1 gives 0.4, which is
            // stretched to 0.96 along Z below.
            float size = Mathf.Max(p.Radius, 0.4f);
            Vector3 dir = new(p.Velocity.X, p.Velocity.Y, p.Velocity.Z);
            // Skips LookAt for near-zero or near-vertical velocity, where the default up vector
            // can't form a basis; such bolts get uniform scale and keep their earlier rotation.
            if (dir.LengthSquared() > 0.0001f && Mathf.Abs(dir.Normalized().Y) < 0.98f)
            {
                // bolted forward along the flight vector
                b.Node.LookAt(b.Node.Position + dir.Normalized());
                // LookAt points the node's -Z at the target, so stretching Z elongates the bolt
                // along its flight line.
                b.Node.Scale = new Vector3(size, size, size * 2.4f);
            }
            else
            {
                b.Node.Scale = Vector3.One * size;
            }
        }

        // bolts gone from the snapshot: a blast-ring where an explosive shot died
        List<int> gone = [];
        // Removals are collected first because changing the dictionary while enumerating it
        // throws.
        foreach (KeyValuePair<int, Bolt> kv in _bolts)
        {
            if (!seen.Contains(kv.Key))
            {
                gone.Add(kv.Key);
            }
        }

        foreach (int id in gone)
        {
            Bolt b = _bolts[id];
            if (b.BlastRadius > 0f)
            {
                SpawnRing(b.LastPos, b.BlastRadius);
            }

            b.Node.QueueFree();
            _bolts.Remove(id);
        }
    }

    public override void _Process(double delta)
    {
        float dt = (float)delta;
        _pulseClock += dt;
        // Seekers pulse — a heads-up the eye catches in the periphery.
        float pulse = 4f + 2.5f * Mathf.Sin(_pulseClock * 12f);
        // Emission swings 4 ± 2.5, from 1.5 to 6.5, with a period of about 0.52 s.
        foreach (Bolt b in _bolts.Values)
        {
            if (!b.Seeker)
            {
                continue;
            }

            if (b.Node.MaterialOverride is StandardMaterial3D mat)
            {
                mat.EmissionEnergyMultiplier = pulse;
            }
        }

        // Walks backward so RemoveAt doesn't shift rings not yet visited.
        for (int i = _rings.Count - 1; i >= 0; i--)
        {
            Ring r = _rings[i];
            r.Age += dt;
            float f = r.Age / r.Life;
            if (f >= 1f)
            {
                r.Node.QueueFree();
                _rings.RemoveAt(i);
                continue;
            }

            // Square-root progress expands fast, then slows: at f = 0.25 the ring is at 0.625 of
            // its radius, having started at 0.25.
            float rad = r.Radius * Mathf.Lerp(0.25f, 1f, Mathf.Sqrt(f)); // fast outward burst
            r.Node.Scale = new Vector3(rad, rad, rad);
            if (r.Node.MaterialOverride is StandardMaterial3D mat)
            {
                Color c = mat.AlbedoColor;
                // Alpha and emission fall linearly to zero, replacing the initial 0.9 alpha from
                // the first frame on.
                c.A = 1f - f;
                mat.AlbedoColor = c;
                mat.EmissionEnergyMultiplier = 3.5f * (1f - f);
            }
        }
    }

    /// <summary>Expanding blast-ring shockwave (emissive red torus, fades out ~0.45 s).</summary>
    private void SpawnRing(Vector3 pos, float blastRadius)
    {
        StandardMaterial3D mat = new()
        {
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            AlbedoColor = new Color(Red, 0.9f),
            EmissionEnabled = true,
            Emission = Red,
            EmissionEnergyMultiplier = 3.5f,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
        };
        MeshInstance3D node = new() { Mesh = _ringMesh, MaterialOverride = mat, Position = pos + Vector3.Up * 0.4f };
        node.RotateX(Mathf.Pi * 0.5f); // torus lies in XZ — stand it up
        AddChild(node);
        // Radius is floored at 2, so small blasts still leave a visible ring.
        _rings.Add(new Ring { Node = node, Life = RingLife, Radius = Mathf.Max(blastRadius, 2f) });
    }

    /// <summary>
    /// BlastRadius is copied when the bolt is created and is not refreshed by later snapshots.
    /// </summary>
    private sealed class Bolt
    {
        public MeshInstance3D Node;
        public bool Seeker;
        public Vector3 LastPos;
        public float BlastRadius;
    }

    private sealed class Ring
    {
        public MeshInstance3D Node;
        public float Age;
        public float Life;
        public float Radius;
    }
}
