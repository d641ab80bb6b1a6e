/*
 * Turns a TeratornState snapshot into scene nodes each time Sync is called. Build runs once, from
 * _Ready or from the first Sync, and creates a procedural block bird under _bird. When
 * LoadHeroBody returns a GLB body, that body replaces the block bird, and Build also adds a ground
 * shadow and two telegraph rings as siblings of _bird. Sync then places and turns the bird and
 * blends it onto a pin above a grabbed craft. It moves the wings by clip, by pivot rotation or by
 * a basis scissor, depending on which body exists, and sizes the shadow and rings from the
 * GroundHeight callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using HoverGame.Core.Simulation;

namespace HoverGame.Game.Visuals;

/// <summary>
/// Draws the teratorn: a procedural block bird, or a GLB hero mesh when
/// one is available, plus its ground shadow and the telegraph rings of
/// its sweep and swoop attacks. While grabbing, the body is pinned above
/// the held craft.
/// </summary>
public sealed partial class TeratornRenderer : Node3D
{
    private static readonly Color Ink = new(0.06f, 0.06f, 0.08f);
    private static readonly Color Ember = new(1.0f, 0.42f, 0.18f);
    private static readonly Color EmberCoal = new(0.55f, 0.18f, 0.06f);
    private static readonly Color ShadowCol = new(0.0f, 0.0f, 0.0f);
    private const float Wingspan = 24f;
    private const string LocalMeshPath = "res://assets/creatures/teratorn.glb";
    private const string MeshyMeshPath = "res://assets/creatures/teratorn-meshy.glb";

    /// <summary>
    /// Returns ground height at (x, z). Until a caller replaces it, the shadow and rings sit on a
    /// flat plane at y = 0.
    /// </summary>
    public Func<float, float, float> GroundHeight { get; set; } =
        static (_, _) => 0f;

    private Node3D _bird = null!;
    private Node3D _proc = null!;
    private Node3D? _hero;
    /// <summary>
    /// Name of the clip last started on _heroAnim. It is empty until the first switch, so the first
    /// Sync always requests a clip.
    /// </summary>
    private string _heroClip = "";
    /// <summary>
    /// Holder basis saved by LoadHeroBody, including its scale and any X tilt. The static-mesh
    /// branch of Sync multiplies onto it so that rewriting _hero.Basis keeps both.
    /// </summary>
    private Basis _heroOrient = Basis.Identity;
    private AnimationPlayer? _heroAnim;
    private Node3D _leftWing = null!, _rightWing = null!;
    private MeshInstance3D _shadow = null!, _sweepRing = null!, _swoopRing = null!;
    private bool _built;
    /// <summary>
    /// Runs from 0 (simulation position) to 1 (fully on _grabPinPos). It changes only in Syncs
    /// where the bird is active.
    /// </summary>
    private float _grabBlend;
    /// <summary>Pin position just above the grabbed craft; the bird is
    /// blended towards it while grabbing.</summary>
    private Vector3 _grabPinPos;
    /// <summary>
    /// Step per Sync call, not per second: going from 0 to 1 takes 17 calls (16 × 0.06 = 0.96).
    /// </summary>
    private const float GrabBlendRate = 0.06f;
    const float GrabTalonClearance = 3.5f;

    public override void _Ready() => Build();

    private void Build()
    {
        // Sync may run before _Ready. This flag keeps a second call from adding a duplicate set of
        // children.
        if (_built) return;
        _built = true;

        _bird = new Node3D();
        AddChild(_bird);
        _proc = new Node3D();
        _bird.AddChild(_proc);

        // One material instance is shared by torso, tail and both wings.
        var body = Plumage();
        var torso = new MeshInstance3D
        {
            Mesh = new BoxMesh { Size = new Vector3(2.4f, 1.6f, 7.5f) },
            MaterialOverride = body,
        };
        _proc.AddChild(torso); // hunch body
        var head = new MeshInstance3D
        {
            Mesh = new BoxMesh { Size = new Vector3(1.2f, 0.8f, 1.4f) },
            MaterialOverride = Emissive(Ember),
            Position = new Vector3(0, 0.2f, 4.4f),
        };
        _proc.AddChild(head);
        // The left pivot gets sign +1 and the right gets -1, which places the wing boxes on
        // mirrored offsets. Sync also negates the right wing's rotation so the two beat
        // symmetrically.
        _leftWing = WingPivot(new Vector3(-1, 0.3f, 0.2f), +1f, body);
        _rightWing = WingPivot(new Vector3(+1, 0.3f, 0.2f), -1f, body);
        _proc.AddChild(_leftWing);
        _proc.AddChild(_rightWing);
        var tail = new MeshInstance3D
        {
            Mesh = new BoxMesh { Size = new Vector3(2.0f, 0.4f, 2.6f) },
            MaterialOverride = body,
            Position = new Vector3(0, 0.1f, -4.6f),
        };
        _proc.AddChild(tail);

        _hero = LoadHeroBody();
        if (_hero is not null)
        {
            _bird.AddChild(_hero);
            // The procedural wings are still built and kept in fields, but Sync only rotates them
            // when there is no hero body.
            _proc.Visible = false;
        }

        // Ground shadow — flat spread-wing blob (reads as the bird, not an
        // oval under a soaring animal).
        _shadow = new MeshInstance3D
        {
            Mesh = WingedShadow(),
            MaterialOverride = ShadowMat(),
            CastShadow = GeometryInstance3D.ShadowCastingSetting.Off,
        };
        // The shadow and rings are children of the renderer, not of _bird. They don't inherit the
        // bird's height or yaw, and Sync sets them on the ground on their own.
        AddChild(_shadow);

        // Telegraph rings on the ground: sweep (ink) and swoop (ember)
        _sweepRing = TelegraphRing(new Color(Ink.R, Ink.G, Ink.B, 1f));
        _swoopRing = TelegraphRing(Ember);
        AddChild(_sweepRing);
        AddChild(_swoopRing);
    }

    public void Sync(in TeratornState t, Vector3? grabbedCraftPos = null)
    {
        if (!_built) Build();
        // An inactive bird hides every child and returns early. _grabBlend and the pin stay frozen
        // until it is active again.
        Visible = t.Active;
        if (!t.Active) return;

        Vector3 baseRaw = new(t.Position.X, t.Position.Y, t.Position.Z);
        // Sky-walk: while grabbing, pin the bird just above the held craft
        // and blend towards that pose.
        bool pinToCraft = grabbedCraftPos.HasValue
            && t.Action == TeratornAction.TalonGrab
            && Godot.OS.GetEnvironment("HOVERGAME_NO_TALONPIN").Length == 0;
        if (pinToCraft)
        {
            Vector3 cc = grabbedCraftPos!.Value;
            // The pin is refreshed only while pinning. Once the grab ends, the last pin remains
            // the lerp target while _grabBlend drains back to 0.
            _grabPinPos = new Vector3(cc.X, cc.Y + GrabTalonClearance, cc.Z);
        }
        _grabBlend = Godot.Mathf.MoveToward(_grabBlend,
            pinToCraft ? 1f : 0f, GrabBlendRate);
        // Below 0.001 the raw position is used directly. At blend 0.5 the bird sits halfway
        // between the simulation position and the pin.
        Vector3 basePos = _grabBlend > 0.001f
            ? baseRaw.Lerp(_grabPinPos, _grabBlend)
            : baseRaw;
        _bird.Position = basePos;
        // Yaw is -Heading + π/2, so heading 0 turns the model's +Z nose to face +X. The shadow
        // uses the same formula to stay aligned.
        _bird.Rotation = new Vector3(0f, -t.Heading + Mathf.Pi * 0.5f, 0f);
        float flap = Mathf.Sin(t.WingPhase * Mathf.Tau);
        bool dip = t.Action is TeratornAction.Swoop or TeratornAction.TalonGrab;
        if (_heroAnim is not null)
        {
            // Armature flight clips
            string want = dip
                ? (t.Grab && t.Telegraph > 0.55f ? "grab" : "dive")
                : (t.Action is TeratornAction.Circling or TeratornAction.Swoop
                    ? "flap"
                    : "glide");
            // A clip the model lacks is skipped without updating _heroClip. The previous clip
            // keeps playing and the switch is retried every Sync.
            if (want != _heroClip && _heroAnim.HasAnimation(want))
            {
                // The 0.35 is a cross-fade time in seconds from the current clip.
                _heroAnim.Play(want, 0.35);
                _heroClip = want;
            }
        }
        else if (_hero is null)
        {
            // With flap in [-1, 1], gliding wings swing between 0.10 and 0.80 rad about Z. Diving
            // wings swing between -0.20 and 0.50 rad.
            float wingDrop = dip ? 0.15f : 0.45f;
            _leftWing.Rotation = new Vector3(0f, 0f,
                wingDrop + 0.35f * flap);
            _rightWing.Rotation = new Vector3(0f, 0f,
                -(wingDrop + 0.35f * flap));
        }
        else
        {
            // static hero mesh: a small beat scissor, plus the dive pitch
            // (how the pilot reads "dive" from the silhouette)
            float scis = 0.12f * flap + (dip ? 0.5f * t.Telegraph : 0f);
            _hero.Basis = _heroOrient
                * new Basis(Vector3.Forward, scis);
        }
        // Shadow: flat "winged" blob shrinks + fades as the bird climbs;
        // it rotates with the heading
        float groundY = GroundHeight(basePos.X, basePos.Z);
        // Altitude is floored at 1 so the ratio stays positive right at ground level.
        float alt = Mathf.Max(1f, basePos.Y - groundY);
        // prox falls from about 1 at the ground to its 0.05 floor at altitude 152 (1 - 152/160 =
        // 0.05).
        float prox = Mathf.Clamp(1f - alt / 160f, 0.05f, 1f);
        // The fan mesh spans ±1 in X. Near the ground, blobR ≈ 12 gives a 24-wide shadow, and at
        // altitude 80, prox = 0.5 gives blobR = 24 × 0.725 × 0.5 = 8.7.
        float blobR = Wingspan * (0.45f + 0.55f * prox) * 0.5f;
        float aspect = dip ? 0.62f : 1f; // wings pulled in on the dive
        // The shadow is lifted 0.3 above the ground and the rings 0.15, so the shadow draws over a
        // ring it overlaps.
        _shadow.Position = new Vector3(basePos.X, groundY + 0.3f, basePos.Z);
        _shadow.Rotation = new Vector3(0f, -t.Heading + Mathf.Pi * 0.5f, 0f);
        _shadow.Scale = new Vector3(blobR * aspect, 1f, blobR);
        if (_shadow.MaterialOverride is StandardMaterial3D sm)
        {
            // Alpha runs from 0.60 near the ground to 0.20 at the floor. At prox 0.5 it is 0.18 +
            // 0.21 = 0.39.
            sm.AlbedoColor = new Color(0, 0, 0, 0.18f + 0.42f * prox);
        }

        PlaceRing(_swoopRing, t.Swoop, Ember);
        PlaceRing(_sweepRing, t.Sweep, new Color(Ink.R, Ink.G, Ink.B, 1f));
    }

    private void PlaceRing(MeshInstance3D ring, TeratornZone z, Color col)
    {
        ring.Visible = z.Live;
        if (!z.Live) return;
        float h = GroundHeight(z.Center.X, z.Center.Z);
        ring.Position = new Vector3(z.Center.X, h + 0.15f, z.Center.Z);
        // The ring mesh has radius 1, so the X/Z scale equals the zone radius.
        ring.Scale = new Vector3(z.Radius, 1f, z.Radius);
        // A live but not yet active zone pulses alpha between 0.2 and 0.4, with |sin| repeating
        // about every 393 ms (π / 0.008). An active zone holds steady at 0.5.
        float pulse = z.Active ? 1f : 0.4f + 0.4f * Mathf.Abs(
            Mathf.Sin(Time.GetTicksMsec() * 0.008f));
        if (ring.MaterialOverride is StandardMaterial3D m)
        {
            m.Emission = col;
            m.AlbedoColor = new Color(col.R, col.G, col.B, 0.5f * pulse);
        }
    }

    private Node3D? LoadHeroBody()
    {
        // local mesh vs Meshy export; override via HOVERGAME_TERATORN_MESH=
        // (proc = procedural body only, local = prefer the local mesh)
        string mode = Godot.OS.GetEnvironment("HOVERGAME_TERATORN_MESH")
            .ToLowerInvariant();
        // "proc" gives an empty search list, so the block bird stays. "local" tries LocalMeshPath
        // first, and any other value, including unset, tries MeshyMeshPath first. The comparison
        // ignores case.
        string[] order = mode == "proc"
            ? Array.Empty<string>()
            : mode == "local"
                ? new[] { LocalMeshPath, MeshyMeshPath }
                : new[] { MeshyMeshPath, LocalMeshPath };
        string? chosen = order.FirstOrDefault(p => ResourceLoader.Exists(p));
        if (chosen is null) return null;
        var packed = ResourceLoader.Load<PackedScene>(chosen);
        var inst = packed?.Instantiate() as Node3D;
        if (inst is null) return null;
        var mi = FindMesh(inst);
        // An instance with no mesh is freed and the block bird is used instead.
        if (mi?.Mesh is null) { inst.QueueFree(); return null; }
        // Bounds come from the first mesh's own geometry only. They set both the centring offset
        // and the scale of the whole instance.
        Aabb bounds = mi.Mesh.GetAabb();
        Vector3 size = bounds.Size;
        // Clamped so a flat or degenerate mesh can't cause division by zero. A mesh 2 units wide
        // in X gets scale 24 / 2 = 12.
        float longAxis = MathF.Max(0.01f, size.X); // wingspan axis
        if (chosen == LocalMeshPath)
        {
            // local mesh: ink with ember emission, double-sided
            var inkMat = new StandardMaterial3D
            {
                AlbedoColor = Ink,
                Roughness = 0.9f,
                EmissionEnabled = true,
                Emission = EmberCoal,
                EmissionEnergyMultiplier = 0.5f,
                CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            };
            // Every mesh instance in the local model shares one replacement material.
            foreach (var m in AllMeshes(inst))
            {
                m.MaterialOverride = inkMat;
            }
        }
        else
        {
            // Meshy: keep its own materials, but make them double-sided.
            foreach (var m in AllMeshes(inst))
            {
                if (m.Mesh is null) continue;
                for (int s = 0; s < m.Mesh.GetSurfaceCount(); s++)
                {
                    // Only BaseMaterial3D surfaces are changed; any other material type is left as
                    // imported.
                    if (m.GetActiveMaterial(s) is not BaseMaterial3D bm) continue;
                    // The duplicate lets the cull change leave the imported resource itself
                    // untouched.
                    if (bm.Duplicate() is BaseMaterial3D dm)
                    {
                        dm.CullMode = BaseMaterial3D.CullModeEnum.Disabled;
                        m.SetSurfaceOverrideMaterial(s, dm);
                    }
                }
            }
        }
        // center in the holder, scale wingspan (X) to the bird
        inst.Position = -(bounds.Position + size * 0.5f);
        var holder = new Node3D
        {
            Scale = Vector3.One * (Wingspan / longAxis),
            RotationDegrees = new Vector3(
                chosen == LocalMeshPath ? 90f : 0f, 0f, 0f),
        };
        holder.AddChild(inst);
        _heroOrient = holder.Basis;
        _heroAnim = FindAnim(inst);
        if (_heroAnim is not null)
            foreach (string clipName in new[] { "glide", "flap" })
                if (_heroAnim.HasAnimation(clipName))
                    _heroAnim.GetAnimation(clipName).LoopMode =
                        Animation.LoopModeEnum.Linear;
        return holder;
    }

    private static MeshInstance3D? FindMesh(Node node)
    {
        // A depth-first, pre-order search: the first MeshInstance3D with a mesh wins, and meshless
        // instances are skipped.
        if (node is MeshInstance3D mi && mi.Mesh is not null) return mi;
        foreach (var child in node.GetChildren())
        {
            var f = FindMesh(child);
            if (f is not null) return f;
        }
        return null;
    }

    /// <summary>
    /// The same depth-first order as FindMesh, but it yields every MeshInstance3D that has a mesh,
    /// lazily.
    /// </summary>
    private static IEnumerable<MeshInstance3D> AllMeshes(Node node)
    {
        if (node is MeshInstance3D mi && mi.Mesh is not null) yield return mi;
        foreach (var child in node.GetChildren())
            foreach (var m in AllMeshes(child)) yield return m;
    }

    private static AnimationPlayer? FindAnim(Node node)
    {
        if (node is AnimationPlayer ap) return ap;
        foreach (var child in node.GetChildren())
        {
            var f = FindAnim(child);
            if (f is not null) return f;
        }
        return null;
    }

    private static Node3D WingPivot(Vector3 at, float sign, Material mat)
    {
        var pivot = new Node3D { Position = at };
        var wing = new MeshInstance3D
        {
            Mesh = new BoxMesh { Size = new Vector3(12f, 0.25f, 4f) },
            MaterialOverride = mat,
            Position = new Vector3(sign * Wingspan * 0.25f, 0f, -0.4f),
        };
        pivot.AddChild(wing);
        return pivot;
    }

    private MeshInstance3D TelegraphRing(Color col)
    {
        var ring = new MeshInstance3D
        {
            Mesh = new CylinderMesh
            {
                TopRadius = 1f, BottomRadius = 1f, Height = 0.05f,
                RadialSegments = 28,
            },
            MaterialOverride = new StandardMaterial3D
            {
                AlbedoColor = new Color(col.R, col.G, col.B, 0.4f),
                EmissionEnabled = true,
                Emission = col,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            },
        };
        // Hidden until PlaceRing sees a live zone. PlaceRing also overwrites the initial 0.4
        // alpha.
        ring.Visible = false;
        return ring;
    }

    private static StandardMaterial3D Unshaded(Color c) => new()
    {
        AlbedoColor = c,
        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
    };

    private static StandardMaterial3D Plumage() => new()
    {
        AlbedoColor = Ink,
        EmissionEnabled = true,
        Emission = EmberCoal,
        EmissionEnergyMultiplier = 0.5f,
        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
    };

    private static StandardMaterial3D Emissive(Color c) => new()
    {
        AlbedoColor = c, EmissionEnabled = true, Emission = c,
        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
    };

    /// <summary>
    /// The 0.3 alpha is replaced every Sync, and disabled culling keeps the flat blob visible from
    /// either side.
    /// </summary>
    private static StandardMaterial3D ShadowMat() => new()
    {
        AlbedoColor = new Color(0f, 0f, 0f, 0.3f),
        Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
        ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
        CullMode = BaseMaterial3D.CullModeEnum.Disabled,
    };

    /// <summary>Flat spread-wing ground blob, built as a triangle fan
    /// around the body centre.</summary>
    private static ArrayMesh WingedShadow()
    {
        var verts = new[]
        {
            new Vector3(0f, 0f, 1.0f),     // nose (+Z)
            new Vector3(0.16f, 0f, 0.18f),
            new Vector3(1.0f, 0f, -0.12f), // wingtip +X
            new Vector3(0.34f, 0f, -0.5f),
            new Vector3(0.16f, 0f, -0.62f),
            new Vector3(0.0f, 0f, -1.12f), // tail (-Z)
            new Vector3(-0.16f, 0f, -0.62f),
            new Vector3(-0.34f, 0f, -0.50f),
            new Vector3(-1.0f, 0f, -0.12f),// wingtip -X
            new Vector3(-0.16f, 0f, 0.18f),
        };
        const int N = 10;
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        // The fan centre lies on the wingtip line (z = -0.12), so each wingtip spoke is a straight
        // line to the tips.
        Vector3 center = new(0f, 0f, -0.12f);
        for (int i = 0; i < N; i++)
        {
            st.SetNormal(Vector3.Up);
            st.AddVertex(center);
            st.AddVertex(verts[i]);
            // Wrapping with % N makes the last triangle join the final vertex back to the nose,
            // closing the outline in 10 triangles.
            st.AddVertex(verts[(i + 1) % N]);
        }
        return st.Commit();
    }
}
