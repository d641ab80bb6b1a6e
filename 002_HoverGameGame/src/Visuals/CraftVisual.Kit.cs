/*
 * Builds the craft's procedural geometry and equipment: a hull mesh made from eight corners,
 * imported engine nacelles, a missile launcher, a shield emitter with its bubble, and a rear
 * dispenser. Each piece follows the same pattern. It takes a socket position, falling back to a
 * default when the model exports none, and mounts on the host that HostFor picks. It then tries a
 * catalogue model through TryPart and builds primitive meshes when that fails. AddImportedEngines
 * records _engineBounds, which AddShieldEmitter later merges into the bubble. DriveShield then
 * animates the bubble each frame through the charge, hit and last-integrity fields that
 * AddShieldEmitter sets up.
 */
using System;
using Godot;
using HoverGame.Core.Content;
using HoverGame.Core.Racing;
using HoverGame.Core.Simulation;

namespace HoverGame.Game.Visuals;

public partial class CraftVisual : Node3D
{
    /// <summary>
    /// Wedge-like box with its bottom at y=0, running from z=-l2 (rear) to z=+l2 (front). The rear
    /// half-width is bw2 and the front half-width is fw2. The top sits at height bh at the rear and
    /// fh at the front, pulled inward by tw; for example, bw2=1 and tw=0.8 put the top rear corners
    /// at x=±0.8. All six faces go into one surface, each flat-shaded by Quad.
    /// </summary>
    private static ArrayMesh Hull(float l2, float bw2, float fw2, float bh, float fh, float tw)
    {
        var bl = new Vector3(-bw2, 0, -l2);
        var br = new Vector3(bw2, 0, -l2);
        var fr = new Vector3(fw2, 0, l2);
        var fl = new Vector3(-fw2, 0, l2);
        var tbl = new Vector3(-bw2 * tw, bh, -l2);
        var tbr = new Vector3(bw2 * tw, bh, -l2);
        var tfr = new Vector3(fw2 * tw, fh, l2);
        var tfl = new Vector3(-fw2 * tw, fh, l2);
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        Quad(st, bl, br, fr, fl);       // bottom
        Quad(st, tfl, tfr, tbr, tbl);   // top
        Quad(st, fl, fr, tfr, tfl);     // front
        Quad(st, br, bl, tbl, tbr);     // rear
        Quad(st, bl, fl, tfl, tbl);     // left
        Quad(st, tbr, tfr, fr, br);     // right
        return st.Commit();
    }

    /// <summary>
    /// Emits triangles (a,c,b) and (a,d,c) and gives every vertex the single normal (b−a)×(c−a), so
    /// each face is flat. The corner order therefore sets both the winding and the normal
    /// direction, and reordering a quad's corners flips the face.
    /// </summary>
    private static void Quad(SurfaceTool st, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
    {
        var n = ((b - a).Cross(c - a)).Normalized();
        foreach (var v in new[] { a, c, b, a, d, c })
        {
            st.SetNormal(n);
            st.AddVertex(v);
        }
    }

    /// <summary>
    /// Returns no exhaust points when there is no imported hull box or when the family is
    /// Integrated. In that case it builds no nacelles and leaves _engineBounds unset.
    /// </summary>
    private Vector3[] AddImportedEngines(CraftTuning tuning, Color color, string finish = "")
    {
        if (_importedHull is not Aabb hull || tuning.EngineFamily is EngineFamily.Integrated)
            return Array.Empty<Vector3>();
        var centre = hull.GetCenter();
        // In the clear band between the sled deck and the top sockets: the
        // tallest hull geometry carries the mast and brushes the wingtips.
        var halfW = hull.Size.X * 0.5f;
        // Radius is 34% of the hull half-width, clamped to 0.32..0.6; a hull 2.4 wide gives halfW
        // 1.2 and a radius of 0.408. Length is 34% of the hull length, clamped to 1.2..2.4, so a
        // hull 4 long gives 1.36.
        var nacelleR = Mathf.Clamp(halfW * 0.34f, 0.32f, 0.6f);
        var nacelleLen = Mathf.Clamp(hull.Size.Z * 0.34f, 1.2f, 2.4f);
        // The default places each nacelle just outside the hull side, 42% up the hull and 30% of
        // its length behind centre.
        var offX = halfW + nacelleR;
        var offY = hull.Position.Y + hull.Size.Y * 0.42f;
        var offZ = centre.Z - hull.Size.Z * 0.3f;
        var engSocket = Socket("engine_0", new Vector3(centre.X + offX, offY, offZ));
        // An "engine_0" socket replaces the default. Its offset from the hull centre is then
        // mirrored to both sides, so one socket positions both nacelles.
        offX = engSocket.X - centre.X;
        offY = engSocket.Y;
        offZ = engSocket.Z;
        var kit = tuning.EngineFamily == EngineFamily.SplitRadiator
            ? "engine-splitradiator"
            : "engine-turbine";
        var fanMat = new StandardMaterial3D
        {
            AlbedoColor = color.Darkened(0.7f),
            Metallic = 0.6f,
            Roughness = 0.3f,
        };
        // Holds exactly two entries, one per side, filled in the order −X then +X.
        var centres = new Vector3[2];
        var n = 0;
        foreach (var dir in new[] { -1f, 1f })
        {
            var c = new Vector3(centre.X + dir * offX, offY, offZ);
            var eng = AddEngineGroup(c);
            var socket = Mount("engine_0", c, eng, dir < 0);
            var tint = PaintedMaterial(finish, color, 0.45f, 0.35f);
            // Turns off back-face culling on the painted material when it is a BaseMaterial3D, so
            // inside faces of the model still render.
            if (tint is BaseMaterial3D bm) bm.CullMode = BaseMaterial3D.CullModeEnum.Disabled;
            // The size is given as (length, diameter, diameter), and the 90° turn about Up carries
            // the model's X length onto the craft's Z axis.
            if (!TryPart(kit, c, new Vector3(nacelleLen, nacelleR * 2, nacelleR * 2),
                socket, tint, new Basis(Vector3.Up, Mathf.Pi / 2)))
                // Missing asset: a plain cylinder nacelle.
                BuildFallbackNacelle(socket, c, nacelleLen, nacelleR, color, tuning.EngineFamily, finish);
            // Spinning fan near the nacelle's +Z end.
            AddSpinner(socket, c + new Vector3(0, 0, nacelleLen * 0.5f - 0.04f),
                new Vector3(Mathf.Pi / 2, 0, 0), nacelleR * 0.7f, 3, fanMat);
            // Returned centre sits just past the nacelle's -Z end.
            centres[n++] = c - new Vector3(0, 0, nacelleLen * 0.5f + 0.1f);
        }

        // Bounds enclosing both nacelles.
        var rHalf = offX + nacelleR;
        // Box enclosing both nacelles; with offX 1.608 and radius 0.408, it spans ±2.016 around
        // the hull centre in X.
        var lo = new Vector3(centre.X - rHalf, offY - nacelleR, offZ - nacelleLen * 0.5f);
        var hi = new Vector3(centre.X + rHalf, offY + nacelleR, offZ + nacelleLen * 0.5f);
        _engineBounds = new Aabb(lo, hi - lo);
        return centres;
    }

    /// <summary>Plain nacelles built from cylinders if the asset was missing.</summary>
    private void BuildFallbackNacelle(Node3D eng, Vector3 centre, float len, float rad,
        Color color, EngineFamily family, string finish = "")
    {
        // A CylinderMesh stands along Y; the callers' 90° X rotation lays it along Z with the top
        // radius at the +Z end.
        static CylinderMesh NacelleCyl(float top, float bot, float height) => new()
        {
            TopRadius = top,
            BottomRadius = bot,
            Height = height,
            RadialSegments = 16,
            Rings = 1,
        };
        // Tapered painted cylinder along the nacelle, a dark rim and a glowing exhaust.
        Material nacelleMat = PaintedMaterial(finish, color, 0.45f, 0.35f);
        var dark = new StandardMaterial3D
        {
            AlbedoColor = color.Darkened(0.4f), Metallic = 0.6f, Roughness = 0.3f
        };
        var glow = Emissive(color.Lightened(0.2f), 3.2f);
        var rotate90 = new Vector3(90f, 0f, 0f);
        // SplitRadiator gets a squat pod 12% fatter and 10% shorter, with two fins rolled ±35° and
        // a dark ring, all at the +Z end.
        if (family == EngineFamily.SplitRadiator)
        {
            // Squat pod nacelle, side stabiliser fins and a jet nozzle.
            var rr = rad * 1.12f;
            eng.AddChild(new MeshInstance3D
            {
                Mesh = NacelleCyl(rr * 0.9f, rr, len * 0.9f),
                MaterialOverride = nacelleMat,
                RotationDegrees = rotate90,
                Position = centre,
            });
            foreach (var roll in new[] { -35f, 35f })
                eng.AddChild(new MeshInstance3D
                {
                    Mesh = new BoxMesh { Size = new Vector3(0.07f, rr * 2.4f, rr * 1.2f) },
                    MaterialOverride = dark,
                    RotationDegrees = new Vector3(0f, 0f, roll),
                    Position = centre + new Vector3(0f, 0f, len * 0.45f),
                });
            eng.AddChild(new MeshInstance3D
            {
                Mesh = NacelleCyl(rr * 0.85f, rr * 0.85f, 0.08f),
                MaterialOverride = dark,
                RotationDegrees = rotate90,
                Position = centre + new Vector3(0f, 0f, len * 0.45f),
            });
            // The glowing exhaust disc sits 0.06 past the −Z end.
            eng.AddChild(new MeshInstance3D
            {
                Mesh = NacelleCyl(rr * 0.6f, rr * 0.6f, 0.12f),
                MaterialOverride = glow,
                RotationDegrees = rotate90,
                Position = centre - new Vector3(0f, 0f, len * 0.45f + 0.06f),
            });
            // Stops here so the split-radiator pod doesn't also receive the default nacelle below.
            return;
        }
        // Default nacelle tapers from rad at −Z down to 82% of rad at +Z, capped by a dark lip at
        // +Z and a glowing disc at −Z.
        eng.AddChild(new MeshInstance3D
        {
            Mesh = NacelleCyl(rad * 0.82f, rad, len),
            MaterialOverride = nacelleMat,
            RotationDegrees = rotate90,
            Position = centre,
        });
        eng.AddChild(new MeshInstance3D
        {
            Mesh = NacelleCyl(rad * 0.92f, rad * 0.82f, 0.3f),
            MaterialOverride = dark,
            RotationDegrees = rotate90,
            Position = centre + new Vector3(0f, 0f, len * 0.5f),
        });
        eng.AddChild(new MeshInstance3D
        {
            Mesh = NacelleCyl(rad * 0.6f, rad * 0.6f, 0.12f),
            MaterialOverride = glow,
            RotationDegrees = rotate90,
            Position = centre - new Vector3(0f, 0f, len * 0.5f + 0.06f),
        });
    }

    /// <summary>Builds the hover rig from the pilot's equipped effect kit.</summary>
    public void AddKit(CraftLoadout loadout, Color color)
    {
        // Each optional slot is built only when present. Perf parts are always passed on, and
        // empty or null cosmetic IDs are skipped. Hardpoints left unfilled by the loadout are
        // handled last, once everything else is placed.
        if (loadout.Weapon is not null)
            AddWeapon(color);
        // A positive turn rate selects the homing launcher look, and a positive blast radius
        // selects the cluster look.
        if (loadout.Projectile is { } proj)
            AddLauncher(color, proj.TurnRate > 0, proj.BlastRadius > 0);
        if (loadout.Shield is { } shield)
            AddShieldEmitter(shield.Capacity);
        if (loadout.Distraction is { } distract)
            AddDispenser(distract.Kind);
        AddPerfKit(loadout.Perf, color);
        if (!string.IsNullOrEmpty(loadout.DecorationId))
            AddDecoration(loadout.DecorationId);
        if (!string.IsNullOrEmpty(loadout.PaintId))
            AddPaint(loadout.PaintId);
        if (!string.IsNullOrEmpty(loadout.UnderglowId))
            AddUnderglow(loadout.UnderglowId);
        if (!string.IsNullOrEmpty(loadout.DecalId))
            AddDecal(loadout.DecalId);
        AddEmptyHardpoints(loadout);
    }

    /// <summary>
    /// Places the named socket model; returns false when the asset is
    /// missing so the caller can keep its plain-geometry fallback.
    /// </summary>
    private bool TryPart(string kind, Vector3 centre, Vector3 size, Node3D host,
        Material tint = null, Basis? rotate = null)
    {
        // Returns false without adding anything when the catalogue has no entry for this kind.
        if (!Parts.TryGet(kind, out var mesh, out var fit))
            return false;
        // Fit after rotating so footprint and length land on the right axes.
        var basis = (rotate ?? Basis.Identity) * Basis.Identity.Scaled(size);
        host.AddChild(new MeshInstance3D
        {
            Mesh = mesh,
            MaterialOverride = tint,
            Transform = new Transform3D(basis, centre) * fit,
        });
        return true;
    }

    /// <summary>
    /// The engine a socket bolts to: the one whose collision ring the socket
    /// lies in, else the hull body.
    /// </summary>
    private Node3D HostFor(Godot.Vector3 socketLocal)
    {
        // Starting bestD at the squared host radius means only sockets strictly inside that radius
        // can pick an engine. The nearest engine wins, and on a tie the lower index is kept. With
        // radius 1, a socket 0.8 from engine 0 gives 0.64 < 1, so it mounts on engine 0.
        // EngineCentres and Engines are indexed together.
        var best = -1;
        var bestD = EngineHostRadius * EngineHostRadius;
        for (var i = 0; i < EngineCentres.Count; i++)
        {
            var d = (EngineCentres[i] - socketLocal).LengthSquared();
            if (d < bestD) { bestD = d; best = i; }
        }
        return best < 0 ? Body : Engines[best];
    }

    /// <summary>Extra brightness 0..1 a catalogue part shows over tier 0.</summary>
    private static float Tier01(float mul) => Mathf.Clamp((mul - 1.01f) / 0.25f, 0f, 1f);

    private void AddLauncher(Color color, bool homing, bool blast)
    {
        // Take a hull socket when the build exports one; otherwise the
        // default position.
        var slot = Socket("launcher_0", new Vector3(0f, 1.0f, -0.55f));
        // Hosting by HostFor lets a launcher placed over a nacelle mount on that engine instead of
        // the hull body.
        var rail = Mount("launcher_0", slot, HostFor(slot), false);
        var body = new StandardMaterial3D
        {
            AlbedoColor = color.Darkened(0.55f), Metallic = 0.6f, Roughness = 0.3f
        };
        // Blast takes precedence over homing, so a projectile with both a turn rate and a blast
        // radius gets the cluster model.
        var kit = blast ? "launcher-cluster" : homing ? "launcher-seeker" : "launcher-bolt";
        if (!TryPart(kit, slot + new Vector3(0f, 0.12f, 0f),
            new Vector3(0.6f, 0.5f, 0.7f), rail, body))
        {
            // Fallback only: a base block plus a shape for the variant, either a cluster pod, twin
            // probe rails or a plain tube.
            rail.AddChild(new MeshInstance3D
            {
                Mesh = new BoxMesh { Size = new Vector3(0.5f, 0.22f, 0.7f) },
                MaterialOverride = body,
                Position = slot,
            });
            if (blast)
            {
                // Cluster pod housing a stack of warheads.
                rail.AddChild(new MeshInstance3D
                {
                    Mesh = Cyl(0.16f, 0.19f, 0.6f),
                    MaterialOverride = body,
                    RotationDegrees = new Vector3(70f, 0f, 0f),
                    Position = slot + new Vector3(0f, 0.22f, 0.1f),
                });
            }
            else if (homing)
            {
                // Twin guide rails with probe tubes, tips and tail fins.
                var probe = new StandardMaterial3D
                {
                    AlbedoColor = new Color(0.78f, 0.78f, 0.80f),
                    Metallic = 0.4f, Roughness = 0.45f,
                };
                // Each of the two rails carries a guide bar, a probe tube, a tapered tip at the
                // front and a cross of two tail fins at the rear.
                foreach (var ox in new[] { -0.16f, 0.16f })
                {
                    rail.AddChild(new MeshInstance3D
                    {
                        Mesh = new BoxMesh { Size = new Vector3(0.05f, 0.04f, 0.95f) },
                        MaterialOverride = body,
                        Position = slot + new Vector3(ox, 0.2f, 0.18f),
                    });
                    rail.AddChild(new MeshInstance3D
                    {
                        Mesh = Cyl(0.05f, 0.05f, 0.62f),
                        MaterialOverride = probe,
                        RotationDegrees = new Vector3(90f, 0f, 0f),
                        Position = slot + new Vector3(ox, 0.13f, 0.22f),
                    });
                    rail.AddChild(new MeshInstance3D
                    {
                        Mesh = Cyl(0.005f, 0.05f, 0.16f),
                        MaterialOverride = probe,
                        RotationDegrees = new Vector3(90f, 0f, 0f),
                        Position = slot + new Vector3(ox, 0.13f, 0.61f),
                    });
                    foreach (var roll in new[] { 0f, 90f })
                        rail.AddChild(new MeshInstance3D
                        {
                            Mesh = new BoxMesh { Size = new Vector3(0.16f, 0.02f, 0.12f) },
                            MaterialOverride = body,
                            RotationDegrees = new Vector3(0f, 0f, roll),
                            Position = slot + new Vector3(ox, 0.13f, -0.05f),
                        });
                }
            }
            else
            {
                // Plain tube.
                rail.AddChild(new MeshInstance3D
                {
                    Mesh = Cyl(0.07f, 0.08f, 0.9f),
                    MaterialOverride = body,
                    RotationDegrees = new Vector3(90f, 0f, 0f),
                    Position = slot + new Vector3(0f, 0.12f, 0.25f),
                });
            }
        }
        // The seeker head and the loading hatch are added whether the catalogue model loaded or
        // not.
        if (homing)
        {
            // Glowing seeker head.
            rail.AddChild(new MeshInstance3D
            {
                Mesh = Cyl(0.18f, 0.02f, 0.1f),
                MaterialOverride = Emissive(new Color(0.5f, 1f, 0.6f), 2.5f),
                RotationDegrees = new Vector3(-50f, 0f, 0f),
                Position = slot + new Vector3(0f, 0.3f, -0.3f),
            });
        }
        // Loading bay: a lit hatch at the breech.
        rail.AddChild(new MeshInstance3D
        {
            Mesh = Cyl(0.085f, 0.085f, 0.06f),
            MaterialOverride = Emissive(new Color(1f, 0.6f, 0.25f), 4f),
            RotationDegrees = new Vector3(90f, 0f, 0f),
            Position = slot + new Vector3(0f, blast ? 0.32f : 0.12f, blast ? 0.2f : 0.73f),
        });
        // Hardware is placed just under the launcher slot.
        AddSocketHardware(rail, slot + new Vector3(0f, -0.11f, 0f), 0.6f);
    }

    /// <summary>
    /// Stores the capacity that DriveShield uses to choose between following the server's charge
    /// and running the local recharge model.
    /// </summary>
    private void AddShieldEmitter(float capacity)
    {
        _shieldCapacity = capacity;
        var slot = Socket("shield_mast", new Vector3(0f, 1.25f, 0.25f));
        var mast = Mount("shield_mast", slot, HostFor(slot), false);
        var bowl = new Color(0.35f, 0.75f, 1f);
        if (!TryPart("shield-emitter", slot, new Vector3(0.45f, 0.35f, 0.45f), mast))
        {
            // Glowing ring.
            mast.AddChild(new MeshInstance3D
            {
                Mesh = Tor(0.12f, 0.2f),
                MaterialOverride = Emissive(bowl, 3f),
                Position = slot,
            });
        }
        AddSocketHardware(mast, slot + new Vector3(0f, -0.08f, 0f), 0.4f);
        // Bubble stretched around the hull and, when present, the engines.
        var box = HullAabb();
        // The bubble covers the engines only if _engineBounds was set before this call.
        if (_engineBounds is Aabb eb) box = box.Merge(eb);
        // Each half-extent is 1.4× the box's half-size, with a minimum. A box of 2.4×1.0×4.0 gives
        // 1.68 wide (above its 1.5 minimum), 1.1 high (the minimum, since 0.7 is below it) and 2.8
        // long.
        var halfW = Mathf.Max(1.5f, box.Size.X * 0.5f * 1.4f);
        var halfH = Mathf.Max(1.1f, box.Size.Y * 0.5f * 1.4f);
        var halfL = Mathf.Max(2.2f, box.Size.Z * 0.5f * 1.4f);
        var bubbleC = box.GetCenter();
        _shieldMat = new ShaderMaterial { Shader = ShieldShader };
        _shieldMat.SetShaderParameter("shield_color", bowl);
        _shieldMat.SetShaderParameter("charge", _shieldCharge);
        // The bubble hangs off Kit rather than the mast host, and its unit sphere is stretched by
        // Scale into the ellipsoid.
        Kit.AddChild(_shieldBubble = new MeshInstance3D
        {
            Mesh = new SphereMesh { Radius = 1f, Height = 2f, RadialSegments = 28, Rings = 16 },
            MaterialOverride = _shieldMat,
            Position = bubbleC,
            Scale = new Vector3(halfW, halfH, halfL),
        });
    }

    /// <summary>Recharges the bubble and fires the impact ripple client-side.</summary>
    private void DriveShield(in CraftState s)
    {
        // Does nothing for a craft without a shield emitter.
        if (_shieldMat is null) return;
        // Per render frame, not per server tick: the speed must not scale
        // with the tick rate.
        var dt = (float)GetProcessDeltaTime();
        // With a battery, charge tracks the server's ShieldCharge/capacity ratio. A hit ripple
        // fires when that ratio falls by more than 0.005, when integrity falls by more than 0.01,
        // or when a collision is reported.
        if (_shieldCapacity > 0)
        {
            var target = Mathf.Clamp(s.ShieldCharge / _shieldCapacity, 0f, 1f);
            // A negative _shieldLastIntegrity means no previous frame yet, so the first frame
            // never counts as an integrity drop.
            if (target < _shieldCharge - 0.005f ||
                (_shieldLastIntegrity >= 0 && s.Integrity < _shieldLastIntegrity - 0.01f) ||
                s.Collided)
                _shieldHit = 1f;
            _shieldCharge = target;
        }
        else
        {
            // No battery: the bubble drops on every hit and recharges slowly.
            if ((_shieldLastIntegrity >= 0 && s.Integrity < _shieldLastIntegrity - 0.01f) || s.Collided)
            {
                // Each hit removes 0.3 of the charge, floored at 0. At 0.14 per second, an empty
                // bubble refills in about 7.1 seconds.
                _shieldCharge = Mathf.Max(0f, _shieldCharge - 0.3f);
                _shieldHit = 1f;
            }
            _shieldCharge = Mathf.Min(1f, _shieldCharge + 0.14f * dt);
        }
        // Stored after the comparisons so the next frame measures damage against this frame's
        // integrity.
        _shieldLastIntegrity = s.Integrity;
        _shieldHit = Mathf.Max(0f, _shieldHit - 3.5f * dt); // ripple fades in ~0.3s
        _shieldMat.SetShaderParameter("charge", _shieldCharge);
        _shieldMat.SetShaderParameter("hit", _shieldHit);
    }

    /// <summary>
    /// Sets the status light's colour by hazard kind: red for mines, cyan for EMP, violet for
    /// vortex and grey for anything else.
    /// </summary>
    private void AddDispenser(HazardKind kind)
    {
        var slot = Socket("dispenser_rear", new Vector3(0f, 0.62f, -2.15f));
        var tube = Mount("dispenser_rear", slot, HostFor(slot), false);
        var lit = kind switch
        {
            HazardKind.Mine => new Color(0.9f, 0.25f, 0.15f),
            HazardKind.Emp => new Color(0.25f, 0.85f, 1f),
            HazardKind.Vortex => new Color(0.65f, 0.4f, 1f),
            _ => new Color(0.7f, 0.7f, 0.72f),
        };
        // Fallback housing is a dark box when the catalogue lacks a dispenser model.
        if (!TryPart("dispenser", slot, new Vector3(0.45f, 0.35f, 0.6f), tube))
        {
            tube.AddChild(new MeshInstance3D
            {
                Mesh = new BoxMesh { Size = new Vector3(0.45f, 0.3f, 0.5f) },
                MaterialOverride = new StandardMaterial3D
                {
                    AlbedoColor = new Color(0.16f, 0.17f, 0.19f), Metallic = 0.5f, Roughness = 0.4f
                },
                Position = slot,
            });
        }
        // Chute and a status light facing rearward.
        tube.AddChild(new MeshInstance3D
        {
            Mesh = Cyl(0.11f, 0.11f, 0.06f),
            MaterialOverride = Emissive(lit, 3.5f),
            RotationDegrees = new Vector3(90f, 0f, 0f),
            Position = slot + new Vector3(0f, 0f, -0.29f),
        });
        // Hardware is placed 0.15 below the dispenser slot.
        AddSocketHardware(tube, slot + new Vector3(0f, -0.15f, 0f), 0.55f);
    }
}
