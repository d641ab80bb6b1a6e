/*
 * Builds and animates the Godot scene for a hover craft, and builds standalone previews of single
 * parts. Build resolves the detail tier and the part groups first. It then either instances an
 * imported model under Body and tints it, or builds the hull procedurally. After that it adds kit,
 * damage effects and headlights, and in debug builds checks the triangle budget. Mesh snapshots
 * taken around AddKit record which meshes are kit, so EnableDistanceLod can cull only those. Each
 * frame Sync places the node from the simulation state and drives motion, effects, shield and the
 * phantom material swap, which saves and restores the original material overrides.
 */
using System;
using System.Collections.Generic;
using Godot;
using HoverGame.Core.Content;
using HoverGame.Core.Settings;

namespace HoverGame.Game.Visuals;

public partial class CraftVisual : Node3D
{
    // Socket hardware reads differently per manufacturer: a flange plate with bolts,
    // a clamp with an emissive ring, or a recessed well with a slanted lip.
    private void AddSocketHardware(Node3D host, Vector3 s, float footprint)
    {
        // _hardware is set from the manufacturer by the Build methods before any kit is added, so
        // all sockets on one craft share a single style; s is the socket position in host-local
        // space and footprint scales every piece.
        switch (_hardware)
        {
            // A dark clamp block sits just below the socket, with a glowing ring in the accent
            // trim colour inside its outline.
            case SocketHardware.Clamp:
                host.AddChild(new MeshInstance3D
                {
                    Mesh = new BoxMesh { Size = new Vector3(footprint * 0.8f, 0.1f, footprint * 0.55f) },
                    MaterialOverride = new StandardMaterial3D { AlbedoColor = new Color(0.13f, 0.14f, 0.16f), Metallic = 0.7f, Roughness = 0.3f },
                    Position = s + new Vector3(0f, -0.05f, 0f),
                });
                host.AddChild(new MeshInstance3D
                {
                    Mesh = Tor(footprint * 0.26f, footprint * 0.3f),
                    MaterialOverride = Emissive(_accent.Trim, 2.5f),
                    Position = s + new Vector3(0f, -0.02f, 0f),
                });
                break;
            // Braces scope the local bolt variable to this case.
            case SocketHardware.Flange:
            {
                AddFlangePlate(host, s, footprint);
                // At lower tiers only the plate is built; the four bolts are skipped to save
                // triangles.
                if (!_tier.FineDetail) break;
                // The loops place bolts at the four corners, each 0.48 of the footprint from the
                // centre, just inside the plate's 0.6 half-width; with a footprint of 0.5 the
                // bolts sit at ±0.24 on X and Z.
                float bolt = footprint * 0.48f;
                foreach (float x in new[] { -1f, 1f })
                    foreach (float z in new[] { -1f, 1f })
                        host.AddChild(new MeshInstance3D
                        {
                            Mesh = Cyl(0.035f, 0.04f, 0.05f),
                            MaterialOverride = new StandardMaterial3D { AlbedoColor = new Color(0.55f, 0.55f, 0.58f), Metallic = 0.85f, Roughness = 0.35f },
                            Position = s + new Vector3(x * bolt, 0.015f, z * bolt),
                        });
                break;
            }
            // The recess is a wide dark floor slightly below the socket, plus a lip and a glowing
            // strip, both tilted 75° about Z and offset to +X so they lean beside the well.
            case SocketHardware.Recessed:
                host.AddChild(new MeshInstance3D
                {
                    Mesh = new BoxMesh { Size = new Vector3(footprint * 1.25f, 0.03f, footprint * 1.25f) },
                    MaterialOverride = new StandardMaterial3D { AlbedoColor = new Color(0.07f, 0.08f, 0.09f), Metallic = 0.4f, Roughness = 0.6f },
                    Position = s + new Vector3(0f, -0.015f, 0f),
                });
                host.AddChild(new MeshInstance3D
                {
                    Mesh = new BoxMesh { Size = new Vector3(footprint * 1.05f, 0.02f, footprint * 1.05f) },
                    MaterialOverride = new StandardMaterial3D { AlbedoColor = new Color(0.2f, 0.21f, 0.24f), Metallic = 0.5f, Roughness = 0.4f },
                    RotationDegrees = new Vector3(0f, 0f, 75f),
                    Position = s + new Vector3(footprint * 0.62f, footprint * 0.38f, 0f),
                });
                host.AddChild(new MeshInstance3D
                {
                    Mesh = new BoxMesh { Size = new Vector3(0.02f, 0.015f, footprint * 0.9f) },
                    MaterialOverride = Emissive(_accent.Trim, 2f),
                    RotationDegrees = new Vector3(0f, 0f, 75f),
                    Position = s + new Vector3(footprint * 0.57f, footprint * 0.4f, 0f),
                });
                break;
        }
    }

    // Flange ships show bare plates on the hardpoints the loadout leaves empty.
    private void AddEmptyHardpoints(CraftLoadout loadout)
    {
        // Only the flange style marks empty hardpoints; the other styles leave unused sockets
        // bare.
        if (_hardware != SocketHardware.Flange) return;
        // Each entry pairs a socket name with the footprint its part would have used, so an empty
        // plate matches the size of a fitted one.
        var empty = new List<(string Socket, float Footprint)>();
        if (loadout.Weapon is null) empty.Add(("weapon_0", 0.5f));
        if (loadout.Projectile is null) empty.Add(("launcher_0", 0.7f));
        if (loadout.Distraction is null) empty.Add(("dispenser_rear", 0.55f));
        foreach (var (socket, footprint) in empty)
        {
            // A hull that defines no such socket gets no plate.
            if (!_sockets.TryGetValue(socket, out var at)) continue;
            var host = HostFor(at);
            AddFlangePlate(host, at, footprint);
            if (!_tier.FineDetail) continue;
            // At fine detail two small rings stand at the plate's front and back edges, rotated
            // 90° about X.
            foreach (float side in new[] { -1f, 1f })
                host.AddChild(new MeshInstance3D
                {
                    Mesh = Tor(0.035f, 0.06f),
                    MaterialOverride = new StandardMaterial3D { AlbedoColor = new Color(0.45f, 0.45f, 0.48f), Metallic = 0.8f, Roughness = 0.4f },
                    RotationDegrees = new Vector3(90f, 0f, 0f),
                    Position = at + new Vector3(0f, 0.02f, side * footprint * 0.42f),
                });
        }
    }

    private void AddFlangePlate(Node3D host, Vector3 s, float footprint)
    {
        // The plate is 0.05 thick and centred 0.025 below the socket, so its top face is level
        // with the socket point.
        host.AddChild(new MeshInstance3D
        {
            Mesh = new BoxMesh { Size = new Vector3(footprint * 1.2f, 0.05f, footprint * 1.2f) },
            MaterialOverride = new StandardMaterial3D { AlbedoColor = new Color(0.22f, 0.22f, 0.24f), Metallic = 0.6f, Roughness = 0.45f },
            Position = s + new Vector3(0f, -0.025f, 0f),
        });
        // Trim strips run along both X edges, at ±0.6 of the footprint, which is the plate's
        // half-width.
        foreach (float side in new[] { -1f, 1f })
            host.AddChild(new MeshInstance3D
            {
                Mesh = new BoxMesh { Size = new Vector3(0.03f, 0.02f, footprint * 1.2f) },
                MaterialOverride = new StandardMaterial3D { AlbedoColor = _accent.Trim, Metallic = 0.2f, Roughness = 0.6f },
                Position = s + new Vector3(side * footprint * 0.6f, 0.005f, 0f),
            });
    }

    /// <summary>
    /// Part groups that Build and AddKit fill; BuildPartPreview shifts Body to centre the preview.
    /// </summary>
    internal Node3D Body { get; private set; }
    internal Node3D Connector { get; private set; }
    internal Node3D Fins { get; private set; }
    internal Node3D Kit { get; private set; }

    /// <summary>
    /// Has to run before any geometry is added, because every builder and HullAabb reads these
    /// groups.
    /// </summary>
    private void BuildPartGroups()
    {
        AddChild(Body = new Node3D { Name = "Body" });
        AddChild(Connector = new Node3D { Name = "Connector" });
        AddChild(Fins = new Node3D { Name = "Fins" });
        AddChild(Kit = new Node3D { Name = "Kit" });
        // Kit is left out of this list, so it keeps its default interpolation mode while Body,
        // Connector and Fins interpolate.
        foreach (var group in new[] { Body, Connector, Fins })
            group.PhysicsInterpolationMode = PhysicsInterpolationModeEnum.On;
    }

    private Node3D AddEngineGroup(Vector3 centre)
    {
        // The name uses the count before the add, so engines are numbered Engine0, Engine1 and so
        // on; Engines and EngineCentres stay index-aligned.
        var group = new Node3D { Name = $"Engine{Engines.Count}", PhysicsInterpolationMode = PhysicsInterpolationModeEnum.On };
        AddChild(group);
        Engines.Add(group);
        EngineCentres.Add(centre);
        return group;
    }

    // The environment variable overrides the quality-derived tier for testing.
    private static DetailTier ResolveTier(VfxQuality quality) =>
        OS.GetEnvironment("HOVERGAME_DETAIL_TIER").ToLowerInvariant() switch
        {
            "low" => DetailTier.Low,
            "medium" or "med" => DetailTier.Medium,
            "high" => DetailTier.High,
            _ => DetailTier.From(quality),
        };

    /// <summary>
    /// Any tier that equals neither High nor Medium is reported as "Low".
    /// </summary>
    private string TierName() =>
        _tier.Equals(DetailTier.High) ? "High" : _tier.Equals(DetailTier.Medium) ? "Medium" : "Low";

    /// <summary>
    /// A segment count of zero or less leaves Godot's default RadialSegments in place, so a tier
    /// can limit only the shapes it cares about.
    /// </summary>
    private CylinderMesh Cyl(float topRadius, float bottomRadius, float height)
    {
        var mesh = new CylinderMesh { TopRadius = topRadius, BottomRadius = bottomRadius, Height = height };
        if (_tier.CylinderSegments > 0) mesh.RadialSegments = _tier.CylinderSegments;
        return mesh;
    }

    private SphereMesh Sph(float radius, float height)
    {
        var mesh = new SphereMesh { Radius = radius, Height = height };
        if (_tier.SphereSegments > 0) mesh.RadialSegments = _tier.SphereSegments;
        if (_tier.SphereRings > 0) mesh.Rings = _tier.SphereRings;
        return mesh;
    }

    /// <summary>
    /// A positive tier value sets the ring count and half as many segments per ring, with a floor
    /// of 3; 12 gives 12 by 6, and 4 gives 4 by 3.
    /// </summary>
    private TorusMesh Tor(float innerRadius, float outerRadius)
    {
        var mesh = new TorusMesh { InnerRadius = innerRadius, OuterRadius = outerRadius };
        if (_tier.TorusSegments > 0)
        {
            mesh.Rings = _tier.TorusSegments;
            mesh.RingSegments = Mathf.Max(3, _tier.TorusSegments / 2);
        }
        return mesh;
    }

    // Debug builds only: the kit (everything but an imported hull) must stay within
    // the tier's triangle budget.
    private void CheckTriBudget()
    {
        // Release builds skip both the triangle count and the log.
        if (!OS.IsDebugBuild()) return;
        int total = CountTriangles(this);
        string tier = TierName();
        // _hullBaselineTris is set only for imported hulls in debug builds, so a procedural hull
        // counts fully as kit. Damage effects and headlights are added after the baseline, so any
        // meshes they contain also count here.
        int kit = total - _hullBaselineTris;
        string hull = _hullBaselineTris > 0 ? $" (+{_hullBaselineTris} hull exempt, total {total})" : "";
        GD.Print($"[craft-tri] {tier}: kit {kit} tris / budget {_tier.TriBudget}{hull}");
        if (kit > _tier.TriBudget)
            GD.PushWarning($"[craft-tri] KIT over budget: {kit} > {_tier.TriBudget} tris ({tier} tier) — see DetailTier / docs/craft-visual-systems.md §4");
    }

    /// <summary>
    /// GetFaces returns three vertices per triangle, so dividing by 3 gives the count; the
    /// recursion visits the whole subtree below the node.
    /// </summary>
    private static int CountTriangles(Node node)
    {
        int tris = 0;
        if (node is MeshInstance3D mi && mi.Mesh is { } mesh)
            tris += mesh.GetFaces().Length / 3;
        foreach (Node child in node.GetChildren())
            tris += CountTriangles(child);
        return tris;
    }

    /// <summary>Triangle and mesh counts of everything under the craft.</summary>
    public (int, int) RenderCost()
    {
        // Same walk as CountTriangles, with a mesh count as well; a local function lets one pass
        // update both totals.
        int tris = 0, meshes = 0;
        void Walk(Node n)
        {
            if (n is MeshInstance3D mi && mi.Mesh is { } mesh)
            {
                tris += mesh.GetFaces().Length / 3;
                meshes++;
            }
            foreach (Node child in n.GetChildren())
                Walk(child);
        }
        Walk(this);
        return (tris, meshes);
    }

    // While the phantom timer runs the opaque hull turns into a pulsing translucent tint.
    private void DrivePhantom(in HoverGame.Core.Simulation.CraftState s)
    {
        // Each frame decides whether the phantom is on; the swap happens only on the edges, when
        // the timer turns positive or reaches zero.
        if (s.PhantomTimer > 0f)
        {
            if (!_phantomOn) BeginPhantom();
            // Sin maps to [-1,1], so pulse stays in [0,1]. That gives alpha 0.2–0.36 and emission
            // 0.7–1.4, and the factor 16 makes it pulse fast as the timer counts down.
            float pulse = 0.5f + 0.5f * Mathf.Sin(s.PhantomTimer * 16f);
            if (_phantomMat is { } mat)
            {
                mat.AlbedoColor = new Color(PhaseTint.R, PhaseTint.G, PhaseTint.B, 0.2f + 0.16f * pulse);
                mat.EmissionEnergyMultiplier = 0.7f + 0.7f * pulse;
            }
        }
        else if (_phantomOn)
            EndPhantom();
    }

    private void BeginPhantom()
    {
        // The list of opaque meshes is collected once and reused on later phantoms. Meshes added
        // after the first phantom are not part of it.
        if (_phantomBody == null)
        {
            var opaque = new List<MeshInstance3D>();
            // Only meshes whose MaterialOverride is a BaseMaterial3D with transparency disabled
            // are picked up. Meshes that are already translucent, or that are coloured through
            // surface overrides, keep their look.
            foreach (Node n in FindChildren("*", "MeshInstance3D", true, false))
                if (n is MeshInstance3D mi && mi.MaterialOverride is BaseMaterial3D m
                    && m.Transparency == BaseMaterial3D.TransparencyEnum.Disabled)
                    opaque.Add(mi);
            _phantomBody = opaque.ToArray();
            _phantomSaved = new Material[_phantomBody.Length];
        }
        // A new material is made on each begin, and DrivePhantom animates this one shared instance
        // on every collected mesh.
        _phantomMat = new StandardMaterial3D
        {
            AlbedoColor = new Color(PhaseTint.R, PhaseTint.G, PhaseTint.B, 0.28f),
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            Emission = PhaseTint,
            EmissionEnabled = true,
            EmissionEnergyMultiplier = 1f,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.PerPixel,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
        };
        for (int i = 0; i < _phantomBody.Length; i++)
        {
            // The current overrides are saved just before the swap, so EndPhantom can put back
            // exactly what was there.
            _phantomSaved[i] = _phantomBody[i].MaterialOverride;
            _phantomBody[i].MaterialOverride = _phantomMat;
        }
        _phantomOn = true;
    }

    private void EndPhantom()
    {
        // If no phantom ever began, there is nothing to restore and only the flag is cleared.
        if (_phantomBody != null && _phantomSaved != null)
            for (int i = 0; i < _phantomBody.Length; i++)
                _phantomBody[i].MaterialOverride = _phantomSaved[i];
        _phantomOn = false;
    }

    /// <summary>Ghost render for input replay: the same hull, no effects, a tint.</summary>
    public void MakeGhost(Color tint)
    {
        // Effect references are dropped first, so the per-frame drivers have no trails, boost,
        // dust, smoke, headlights or integrity to work on in the ghost.
        _trails.Clear();
        _boost = _dust = null; _damageSmoke = null; _maxIntegrity = 0f;
        _headlights.Clear();
        // Park every particle effect and light; meshes get the translucent tint.
        foreach (Node n in FindChildren("*", "", true, false))
        {
            // The "" type filter matches every node type. Particles stop and hide, lights hide,
            // and each mesh gets its own unshaded tint at alpha 0.32, with both faces drawn.
            if (n is CpuParticles3D ghostFx) { ghostFx.Emitting = false; ghostFx.Visible = false; }
            else if (n is Light3D ghostLight) ghostLight.Visible = false;
            else if (n is MeshInstance3D m)
                m.MaterialOverride = new StandardMaterial3D
                {
                    AlbedoColor = new Color(tint.R, tint.G, tint.B, 0.32f),
                    Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                    ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                    CullMode = BaseMaterial3D.CullModeEnum.Disabled,
                };
        }
    }

    /// <summary>
    /// Build a ship's visual. <paramref name="loadout"/> layers the paint and the
    /// installed parts on top.
    /// </summary>
    public static CraftVisual Build(Color color, CraftTuning tuning, VfxQuality quality,
        CraftLoadout? loadout = null, float maxIntegrity = 0f)
    {
        // MaxSpeed is floored at 1 and CollisionRadius at 0.5, which keeps the stored values from
        // reaching zero.
        var visual = new CraftVisual { _maxSpeed = Mathf.Max(1f, tuning.MaxSpeed), _maxIntegrity = maxIntegrity, _collisionRadius = Mathf.Max(0.5f, tuning.CollisionRadius) };
        visual._accent = AccentFor(tuning.Manufacturer, color);
        // A zero colour value means unset, so paint falls back to the given colour and engine
        // paint falls back to the hull colour. ToArgb always sets alpha, so even black stored with
        // it is non-zero. Perf flags switch on only above a 1.01 multiplier. The tier must be
        // resolved before any mesh helper runs, and an engine finish that is null or empty falls
        // back to the hull finish.
        var L = loadout ?? CraftLoadout.None; visual._hardware = HardwareFor(tuning.Manufacturer); var hullColor = L.PaintColor != 0 ? FromArgb(L.PaintColor) : color; var engColor = L.EnginePaintColor != 0 ? FromArgb(L.EnginePaintColor) : hullColor; Color? speckle = L.SpeckleColor != 0 ? FromArgb(L.SpeckleColor) : (Color?)null; Color? flip = L.ChameleonColor2 != 0 ? FromArgb(L.ChameleonColor2) : (Color?)null; visual._perfExhaust = L.Perf.BoostMul > 1.01f; visual._perfIntake = L.Perf.ThrustMul > 1.01f; visual._researchTier = L.Research.Tier; visual._tier = ResolveTier(quality); visual.BuildPartGroups(); if (TryInstanceModel(visual, tuning.ModelPath)) { visual.TintImportedHull(hullColor, L.PaintFinish, speckle, flip); visual._importedHull = visual.HullAabb(); visual.SeedImportedSockets(); visual.ApplySocketOverrides(tuning); var enginePaintFinish = !string.IsNullOrEmpty(L.EnginePaintFinish) ? L.EnginePaintFinish : L.PaintFinish; var engines = visual.AddImportedEngines(tuning, engColor, enginePaintFinish); visual.BuildImportedHullFx(hullColor, quality, tuning, engines); visual.AddImportedAccents(); } else BuildProcedural(visual, hullColor, tuning, quality, L.PaintFinish, speckle, flip); visual.InitMotion(tuning.Manufacturer);
        // An imported hull gets its own baseline for the per-tier budget check, so the
        // hull does not count as kit. Snapshot AFTER build and BEFORE AddKit so the kit
        // hardware doesn't get folded into the baseline.
        if (visual._importedHull is { } _hp)
        {
            // Counted only when the triangle budget check will actually run.
            if (OS.IsDebugBuild()) visual._hullBaselineTris = CountTriangles(visual);
        }
        // Every mesh present now is hull, so any mesh that appears between this snapshot and
        // RecordKitMeshes is kit.
        var before = visual.SnapshotMeshes();
        visual.AddKit(L, hullColor);
        visual.RecordKitMeshes(before);
        // Damage effects and headlights are added after recording, so they stay out of the kit set
        // that distance LOD culls.
        visual.BuildDamageFx(quality);
        visual.AddHeadlights(quality);
        visual.CheckTriBudget();
        return visual;
    }

    /// <summary>
    /// A socketed part as a prop: just its hardware and module, in the given colour,
    /// centred on the part — styling shops preview parts with this. Null for a part
    /// that has nothing to preview.
    /// </summary>
    public static CraftVisual? BuildPartPreview(UpgradeNode node, VfxQuality quality, Color color,
        string manufacturer = "")
    {
        // A part with nothing to show gives null, not an empty node.
        if (!HoverGame.Core.Progression.LoadoutRules.HasPreviewablePart(node)) return null;
        var loadout = HoverGame.Core.Progression.LoadoutRules.SinglePartLoadout(node);
        // No tuning is applied, so speed, integrity and collision radius keep their defaults; only
        // kit is built, with no hull.
        var visual = new CraftVisual();
        visual._accent = AccentFor(manufacturer, color);
        visual._hardware = HardwareFor(manufacturer);
        visual._tier = ResolveTier(quality);
        visual.BuildPartGroups();
        visual.AddKit(loadout, color);
        var aabb = visual.CombinedMeshAabb();
        // Shifting Body by the bounds' centre puts the part at the origin; a zero-size box means
        // no meshes, and then nothing is moved.
        if (aabb.Size != Vector3.Zero) visual.Body.Position -= aabb.GetCenter();
        return visual;
    }

    /// <summary>Union of the hull's mesh AABBs in craft-local space.</summary>
    public Aabb HullAabb()
    {
        // If Body has no meshes the result is the default, zero-size box.
        Aabb box = default;
        bool any = false;
        // Accumulate the full transform chain up to the craft root: parts can be
        // nested under sub-nodes.
        foreach (Node n in Body.FindChildren("*", "MeshInstance3D", true, false))
        {
            if (n is not MeshInstance3D mi || mi.Mesh is null) continue;
            Transform3D ct = mi.Transform;
            // The walk stops at the craft root or at the first parent that isn't a Node3D, so the
            // box ends in the craft's local space.
            for (Node p = mi.GetParent(); p is Node3D n3d && p != this; p = p.GetParent())
                ct = n3d.Transform * ct;
            Aabb wb = ct * mi.Mesh.GetAabb();
            // The first box seeds the union, so the default origin-based box is never merged in.
            box = any ? box.Merge(wb) : wb;
            any = true;
        }
        return box;
    }

    /// <summary>Longest side of the built visual's mesh bounds, for the preview
    /// framing distance (clamped so a tiny visual doesn't frame at zero).</summary>
    public float PartExtent()
    {
        var s = CombinedMeshAabb().Size;
        // Example: bounds of 0.2 × 0.1 × 0.15 give 0.2, which is raised to the 0.3 floor.
        return Mathf.Max(0.3f, Mathf.Max(s.X, Mathf.Max(s.Y, s.Z)));
    }

    private Aabb CombinedMeshAabb()
    {
        Aabb box = default;
        bool any = false;
        foreach (Node n in FindChildren("*", "MeshInstance3D", true, false))
        {
            if (n is not MeshInstance3D mi || mi.Mesh is null) continue;
            Aabb a = mi.Mesh.GetAabb();
            // Only the mesh's own transform is applied, not those of its parents.
            Aabb world = mi.Transform * a;
            box = any ? box.Merge(world) : world;
            any = true;
        }
        return box;
    }

    private HashSet<MeshInstance3D> SnapshotMeshes()
    {
        var set = new HashSet<MeshInstance3D>();
        foreach (Node n in FindChildren("*", "MeshInstance3D", true, false))
            if (n is MeshInstance3D mi) set.Add(mi);
        return set;
    }

    // Anything under the craft added after the snapshot is kit geometry.
    private void RecordKitMeshes(HashSet<MeshInstance3D> before)
    {
        // Runs once, right after AddKit; the kit set grows only here.
        foreach (Node n in FindChildren("*", "MeshInstance3D", true, false))
            if (n is MeshInstance3D mi && !before.Contains(mi)) _kitMeshes.Add(mi);
    }

    public void EnableDistanceLod(VfxQuality quality)
    {
        // Only kit meshes get a range end, so the hull stays visible at any distance. The 20-unit
        // margin with Self mode fades each mesh out rather than popping it.
        float cullEnd = Core.Settings.LodBudget.CraftKitCullDistance(quality);
        foreach (var mi in _kitMeshes)
        {
            mi.VisibilityRangeEnd = cullEnd;
            mi.VisibilityRangeEndMargin = 20f;
            mi.VisibilityRangeFadeMode = GeometryInstance3D.VisibilityRangeFadeModeEnum.Self;
        }
    }

    /// <summary>
    /// Alpha is ignored. Example: 0xFF336699 gives R 0x33/255 = 0.2, G 0x66/255 = 0.4 and B
    /// 0x99/255 = 0.6.
    /// </summary>
    public static Color FromArgb(uint argb) => new(
        (argb >> 16 & 0xFF) / 255f, (argb >> 8 & 0xFF) / 255f, (argb & 0xFF) / 255f);
    /// <summary>
    /// Channels are clamped to [0,1] and rounded, and alpha is forced to 0xFF. Example: R 0.2 gives
    /// 51 = 0x33.
    /// </summary>
    public static uint ToArgb(Color c) =>
        0xFF000000u | (uint)Mathf.RoundToInt(Mathf.Clamp(c.R, 0f, 1f) * 255f) << 16
        | (uint)Mathf.RoundToInt(Mathf.Clamp(c.G, 0f, 1f) * 255f) << 8
        | (uint)Mathf.RoundToInt(Mathf.Clamp(c.B, 0f, 1f) * 255f);

    private static bool TryInstanceModel(CraftVisual root, string modelPath)
    {
        // A missing path or resource returns false, which sends Build to the procedural hull.
        if (string.IsNullOrEmpty(modelPath) || !ResourceLoader.Exists(modelPath)) return false;
        // Reuse shares the loaded PackedScene through the cache, but each call makes its own
        // instance. A root that isn't a Node3D counts as a failure.
        if (ResourceLoader.Load<PackedScene>(modelPath, null, ResourceLoader.CacheMode.Reuse)?.Instantiate() is not Node3D model)
            return false;
        root.Body.AddChild(model);
        return true;
    }

    // Chameleon and glitter get the painted shader; other finishes recolour a copy of
    // each surface's own material.
    private void TintImportedHull(Color color, string finish = "", Color? speckle = null, Color? flip = null)
    {
        // The finish string is matched exactly, with no case folding.
        bool painted = finish == "chameleon" || finish == "glitter";
        foreach (Node n in Body.FindChildren("*", "MeshInstance3D", true, false))
        {
            if (n is not MeshInstance3D mi || mi.Mesh is not { } mesh) continue;
            for (int i = 0; i < mesh.GetSurfaceCount(); i++)
            {
                if (painted)
                {
                    // The painted shader keeps the surface's albedo texture, if its material has
                    // one, so decals and panel lines stay visible under the new paint.
                    var texture = (mi.GetActiveMaterial(i) as BaseMaterial3D)?.AlbedoTexture;
                    mi.SetSurfaceOverrideMaterial(i, PaintedMaterialOver(finish, color, texture, speckle, flip));
                }
                else if (mi.GetActiveMaterial(i) is BaseMaterial3D source)
                {
                    // The material is copied before it is changed, so the loaded resource and any
                    // other hull sharing it are not recoloured. A surface whose material isn't a
                    // BaseMaterial3D keeps its look.
                    var mat = (BaseMaterial3D)source.Duplicate();
                    mat.AlbedoColor = color;
                    switch (finish)
                    {
                        case "gloss":
                            mat.Metallic = 0.1f;
                            mat.Roughness = 0.12f;
                            // The textures are cleared so the scalar metallic and roughness values
                            // take effect and are not scaled by the model's maps. Finishes not
                            // listed here only change the colour.
                            mat.MetallicTexture = null;
                            mat.RoughnessTexture = null;
                            break;
                        case "metallic":
                            mat.Metallic = 0.95f;
                            mat.Roughness = 0.3f;
                            mat.MetallicTexture = null;
                            mat.RoughnessTexture = null;
                            break;
                    }
                    mi.SetSurfaceOverrideMaterial(i, mat);
                }
            }
        }
    }

    /// <summary>
    /// Sync raises the rendered height by this amount, without changing the simulated position.
    /// </summary>
    public float WaterLift { get; set; }
    public bool OverWater { get; set; }
    public float SprayDrop { get; set; }

    public void Sync(in HoverGame.Core.Simulation.CraftState s)
    {
        Quaternion orientation = GodotConvert.ToGodot(s.Orientation);
        // The bank is a roll of s.Bank radians about +Z. It is multiplied on the right, so it acts
        // in the craft's own frame after the orientation.
        var bank = new Quaternion(Vector3.Back, s.Bank);
        Vector3 position = GodotConvert.ToGodot(s.Position);
        GlobalTransform = new Transform3D(new Basis(orientation * bank), position + new Vector3(0f, WaterLift, 0f));
        // The first pose, or a jump past the threshold, snaps instead of interpolating.
        bool snapped = !_posedOnce || position.DistanceSquaredTo(_lastSyncPos) > TeleportThresholdSq;
        // Resetting interpolation stops the engine from blending from the old pose, which would
        // drag the craft across a teleport.
        if (snapped)
        {
            _posedOnce = true;
            ResetPhysicsInterpolation();
        }
        // The raw simulation position is stored, without WaterLift, so a change in water lift
        // alone never counts as a jump.
        _lastSyncPos = position;
        // Motion targets are told about a snap so they can jump as well; the effect drivers then
        // run on the pose that was just set.
        UpdateMotionTargets(in s, orientation, snapped);
        DriveFx(in s);
        DriveShield(in s);
        DrivePhantom(in s);
    }

    /// <summary>
    /// The albedo is darkened by 60%, so most of the colour comes from emission.
    /// </summary>
    private static StandardMaterial3D Emissive(Color color, float energy) => new()
    {
        AlbedoColor = color.Darkened(0.6f),
        EmissionEnabled = true,
        Emission = color,
        EmissionEnergyMultiplier = energy,
    };
}
