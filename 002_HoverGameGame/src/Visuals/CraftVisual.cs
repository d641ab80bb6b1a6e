using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using HoverGame.Core;
using HoverGame.Core.Content;

namespace HoverGame.Game.Visuals;

/// <summary>
/// The craft's visual: the hull meshes plus the decoration, paint, underglow, decal, branding and coupling
/// overlays fitted to them. When an imported hull is present the overlays follow its real bounds and flank
/// profile; otherwise they sit on the fixed prototype hull.
/// </summary>
public partial class CraftVisual : Node3D
{
    /// Radius of the engine host cylinder.
    const float EngineHostRadius = 1.1f;

    // Game overlays (live state from the game).
    MeshInstance3D _shieldBubble;
    ShaderMaterial _shieldMat;
    float _shieldHit, _shieldCapacity;

    /// Bounds of the rigged engine meshes, when present.
    Aabb? _engineBounds;

    static readonly Shader FinishShader = GD.Load<Shader>("res://visuals/paint_finish.gdshader");
    static readonly Shader CouplingShader = GD.Load<Shader>("res://visuals/coupling.gdshader");

    /// Mech motion state (accel, yaw, finish).
    float _mAccel, _mYaw, _mFin;
    /// Vehicle and flying-craft motion state (accel, yaw, finish).
    float _vAccel, _vYaw, _vFin, _tAccel, _tYaw, _tFin;
    /// Last frame's forward speed (derived acceleration → attitude).
    float _prevFwdSpeed;

    /// Idle animation phases. Visual only; physics untouched.
    float _mSpin, _vSpin, _tSpin, _spinAngle;

    Vector3 _bodyOffset;

    /// Binder glow and the coupling conduits between fuselage segments.
    StandardMaterial3D _binderGlowMat;
    float _binderBaseEnergy;
    ShaderMaterial _couplingMat;
    CpuParticles3D _couplingSparks;
    /// Body group for per-draw color.
    const int BodyGroup = -1;

    SocketHardware _hardware;
    /// Fuselage loft resolution: this many slices along the barrel's length.
    const int SocketProfileSlices = 12;

    // Phantom fade: each body mesh gets a transparent material copy; off restores the original materials.
    bool _phantomOn;
    MeshInstance3D[] _phantomBody;
    Material[] _phantomSaved;
    StandardMaterial3D _phantomMat;

    // Exhaust, dust and spray emitters.
    CpuParticles3D _boost, _dust, _spray;
    float _sprayBehindZ;
    bool _prevBoost;
    // Performance switches for whole emitter groups.
    bool _perfExhaust, _perfIntake;
    int _researchTier;

    // The imported hull's bounds when a hull .glb is present; null = the prototype hull's fixed build.
    Aabb? _importedHull;
    // Total hull mesh triangles measured at build.
    int _hullBaselineTris;
    float _maxIntegrity;
    // Damage rig: smoke and glow grown in as integrity falls.
    CpuParticles3D _damageSmoke;
    OmniLight3D _damageGlow;
    // Visual interpolation between physics frames.
    Vector3 _lastSyncPos;
    bool _posedOnce;
    // A pose jump larger than this (squared) snaps instead of sliding.
    const float TeleportThresholdSq = 36f;

    /// The manufacturer's accent colors.
    MakerAccent _accent;
    static MakerAccent AccentFor(string manufacturer, Color fallback) => manufacturer switch
    {
        // Electric-blue trim and binder glow.
        "Aerodyne" => new(new Color(0.3f, 0.9f, 1f), new Color(0.3f, 0.9f, 1f), null, true),
        // Orange trim.
        "Ironworks" => new(new Color(1f, 0.6f, 0.2f), null, null, true),
        // White trim with orange flank strips.
        "Civic" => new(new Color(0.85f, 0.88f, 0.95f), null, new Color(1f, 0.42f, 0.2f), true),
        // Everyone else: the builder hue lifted toward white, unbranded.
        _ => new(fallback.Lightened(0.4f), fallback.Lerp(Colors.White, 0.45f), null, false),
    };

    /// DECORATION: a pair of emissive neon flank strips plus a lamp. On an imported hull the strips trace
    /// the hull's flank profile slice by slice; otherwise two straight strips sit on the prototype hull.
    /// Colors come from <see cref="DecorationSwatch"/>.
    public void AddDecoration(string decorationId)
    {
        var c = DecorationSwatch(decorationId);
        // Imported twin: a slim slab at each of 8 slices of the hull's flank, rotated to the flank tangent.
        if (_importedHull is { } iHull)
        {
            var iflank = HullFlankProfile(iHull, 8);
            if (iflank is not null)
            {
                int k = iflank.Length;
                float ixc = iHull.GetCenter().X, zC = iHull.Position.Z, zL = iHull.Size.Z;
                float stripY = iHull.Position.Y + iHull.Size.Y * 0.7f;
                float dz = zL / k;
                for (int i = 0; i < k; i++)
                {
                    // Nudge ~2cm outboard so the strip sits proud of the fairing.
                    float xo = iflank[i] + 0.02f;
                    float heading = Mathf.Atan2((i + 1 < k ? iflank[i + 1] : iflank[i])
                                              - (i > 0 ? iflank[i - 1] : iflank[i]), 2f * dz);
                    // One strip per flank, tilted to its tangent, twinned by mirror.
                    string skey = $"neon_{i}"; var local = new Vector3(ixc + xo, stripY, zC + (i + 0.5f) * dz);
                    SetSocket(skey, local); var p = Socket(skey, local);
                    foreach (float sx in new[] { -1f, 1f })
                    {
                        var s = new MeshInstance3D { Mesh = new BoxMesh { Size = new Vector3(0.06f, 0.06f, dz * 1.06f) },
                            MaterialOverride = Emissive(c, 3.5f) };
                        s.Position = new Vector3(sx > 0 ? p.X : (2f * ixc - p.X), p.Y, p.Z);
                        s.Rotation = new Vector3(0f, sx > 0 ? heading : -heading, 0f);
                        Body.AddChild(s);
                    }
                }
                // The lamp sits at the hull's center.
                var hm = iHull.GetCenter();
                Body.AddChild(new OmniLight3D { LightColor = c, LightEnergy = 2f, OmniRange = 6f,
                    Position = hm });
                return;
            }
        }

        foreach (float sx in new[] { -1f, 1f })
        {
            var s = new MeshInstance3D { Mesh = new BoxMesh { Size = new Vector3(0.06f, 0.06f, 2.6f) },
                                         MaterialOverride = Emissive(c, 3.5f) };
            s.Position = new Vector3(sx * 1.45f, 0.55f, 1.4f);
            Body.AddChild(s);
        }
        Body.AddChild(new OmniLight3D { LightColor = c, LightEnergy = 2f, OmniRange = 6f,
                                        Position = new Vector3(0f, 0.6f, 0f) });
    }

    /// The imported hull's flank profile: for each z-slice, the max |x - centerX| over every mesh vertex
    /// under the body, in the chassis frame. Null when no hull mesh parsed (caller falls back). An empty
    /// slice falls back to size.X/2.
    private float[] HullFlankProfile(Aabb hull, int slices)
    {
        var center = hull.GetCenter();
        float z0 = hull.Position.Z, len = hull.Size.Z;
        if (len < 0.01f || slices < 1) return null;
        var prof = new float[slices];
        bool any = false;
        foreach (Node n in Body.FindChildren("*", "MeshInstance3D", true, false))
        {
            if (n is not MeshInstance3D mi || mi.Mesh is not { } mesh) continue;
            var xf = mi.Transform; Node p = mi.GetParent();
            while (p is Node3D p3 && p != this) { xf = p3.Transform * xf; p = p.GetParent(); }
            foreach (var v in mesh.GetFaces())
            {
                Vector3 q = xf * v;
                int si = Mathf.Clamp((int)((q.Z - z0) / len * slices), 0, slices - 1);
                float w = Mathf.Abs(q.X - center.X);
                if (w > prof[si]) prof[si] = w;
                any = true;
            }
        }
        if (!any) return null;                              // no hull mesh
        float fallback = hull.Size.X * 0.5f;
        for (int i = 0; i < slices; i++)
            if (prof[i] <= 0.01f) prof[i] = fallback;       // empty slice falls back
        return prof;
    }

    /// The imported hull's walkable deck profile per z-slice: the upper (92nd percentile) top-face height
    /// within a center band (|x - center| <= bandHalf), smoothed over a three-slice window.
    private float[] HullDeckProfile(Aabb hull, int slices, float bandHalf)
    {
        float xc = hull.GetCenter().X, z0 = hull.Position.Z, len = hull.Size.Z;
        if (len < 0.01f || slices < 1) return null;
        var top = new List<float>[slices];
        for (int i = 0; i < slices; i++) top[i] = new List<float>();
        bool any = false;
        foreach (Node n in Body.FindChildren("*", "MeshInstance3D", true, false))
        {
            if (n is not MeshInstance3D mi || mi.Mesh is not { } mesh) continue;
            var xf = mi.Transform; Node p = mi.GetParent();
            while (p is Node3D p3 && p != this) { xf = p3.Transform * xf; p = p.GetParent(); }
            var verts = mesh.GetFaces();
            for (int i = 0; i + 2 < verts.Length; i += 3)
            {
                var a = xf * verts[i]; var b = xf * verts[i + 1]; var c = xf * verts[i + 2];
                var cr = (b - a).Cross(c - a);
                if (cr.Y <= 0.3f * cr.Length()) continue;       // top faces only
                Span<Vector3> f = stackalloc[] { a, b, c };
                foreach (var q in f)
                {
                    if (Mathf.Abs(q.X - xc) > bandHalf) continue;   // center band only
                    top[Mathf.Clamp((int)((q.Z - z0) / len * slices), 0, slices - 1)].Add(q.Y);
                    any = true;
                }
            }
        }
        if (!any) return null;
        float fallback = hull.Position.Y + hull.Size.Y;     // empty slice → plane top
        var outer = new float[slices];
        for (int i = 0; i < slices; i++)
        {
            if (top[i].Count == 0) { outer[i] = fallback; continue; }
            top[i].Sort();
            outer[i] = top[i][Mathf.Min(top[i].Count - 1, (int)(top[i].Count * 0.92f))];
        }
        // Median of each slice and its neighbours.
        var smooth = new float[slices];
        for (int i = 0; i < slices; i++)
        {
            float lo = outer[Mathf.Max(0, i - 1)], hi = outer[Mathf.Min(slices - 1, i + 1)];
            smooth[i] = Mathf.Max(Mathf.Min(lo, outer[i]), Mathf.Min(Mathf.Max(lo, outer[i]), hi));
        }
        return smooth;
    }

    /// The imported hull's deck surface as the contact patch sees it: the highest top-face point under
    /// chassis-local (px,pz); null when no top face covers that point.
    private float? HullSurfaceY(float px, float pz)
    {
        float best = float.NegativeInfinity; bool any = false;
        foreach (Node n in Body.FindChildren("*", "MeshInstance3D", true, false))
        {
            if (n is not MeshInstance3D mi || mi.Mesh is not { } mesh) continue;
            var xf = mi.Transform; Node p = mi.GetParent();
            while (p is Node3D p3 && p != this) { xf = p3.Transform * xf; p = p.GetParent(); }
            var verts = mesh.GetFaces();
            for (int i = 0; i + 2 < verts.Length; i += 3)
            {
                var a = xf * verts[i]; var b = xf * verts[i + 1]; var c = xf * verts[i + 2];
                var cr = (b - a).Cross(c - a);
                if (cr.Y <= 0.3f * cr.Length()) continue;   // top faces only
                float d = (b.Z - c.Z) * (a.X - c.X) + (c.X - b.X) * (a.Z - c.Z);
                if (Mathf.Abs(d) < 1e-9f) continue;
                var w0 = ((b.Z - c.Z) * (px - c.X) + (c.X - b.X) * (pz - c.Z)) / d;
                var w1 = ((c.Z - a.Z) * (px - c.X) + (a.X - c.X) * (pz - c.Z)) / d;
                var w2 = 1f - w0 - w1;
                if (w0 < -1e-3f || w1 < -1e-3f || w2 < -1e-3f) continue;
                float h = w0 * a.Y + w1 * b.Y + w2 * c.Y;
                if (h > best) best = h; any = true;
            }
        }
        return any ? best : null;
    }

    /// PAINT: two painted deck stripes in the swatch color, on top of the imported hull when present,
    /// otherwise on the prototype hull.
    public void AddPaint(string paintId)
    {
        var c = PaintSwatch(paintId);
        var mat = new StandardMaterial3D { AlbedoColor = c, Metallic = 0.2f, Roughness = 0.5f };
        // Imported twin: stripes on the hull's top, fore and aft of its center.
        if (_importedHull is { } iHull)
        {
            float topY = iHull.Position.Y + iHull.Size.Y;
            var c2 = iHull.GetCenter();
            foreach (float sx in new[] { -0.35f, 0.35f })
            {
                var s = new MeshInstance3D { Mesh = new BoxMesh { Size = new Vector3(0.7f, 0.05f, 0.9f) },
                                             MaterialOverride = mat };
                s.Position = new Vector3(c2.X, topY + 0.025f, c2.Z + sx * iHull.Size.Z * 0.5f);
                Body.AddChild(s);
            }
            return;
        }

        foreach (float sz in new[] { -0.7f, 0.7f })
        {
            var s = new MeshInstance3D { Mesh = new BoxMesh { Size = new Vector3(0.7f, 0.05f, 0.9f) },
                                         MaterialOverride = mat };
            s.Position = new Vector3(0f, 0.62f, sz);
            Body.AddChild(s);
        }
    }

    /// UNDERGLOW: two emissive runners along the hull's lower sides plus a light beneath it.
    public void AddUnderglow(string underglowId)
    {
        var c = UnderglowSwatch(underglowId);
        if (_importedHull is { } iHull)
        {
            float xc = iHull.Size.X * 0.5f;
            var hc = iHull.GetCenter();
            foreach (float sx in new[] { -1f, 1f })             // two runners along the hull's lower sides
            {
                var r = new MeshInstance3D { Mesh = new BoxMesh { Size = new Vector3(0.05f, 0.04f, iHull.Size.Z * 0.9f) },
                                             MaterialOverride = Emissive(c, 3f) };
                r.Position = new Vector3(hc.X + sx * (xc + 0.03f), iHull.Position.Y + iHull.Size.Y * 0.15f, hc.Z);
                Body.AddChild(r);
            }
            var ulPos = new Vector3(hc.X, iHull.Position.Y - 0.05f, hc.Z);
            SetSocket("underglow", ulPos);
            Body.AddChild(new OmniLight3D { LightColor = c, LightEnergy = 2.2f, OmniRange = 5f,
                Position = Socket("underglow", ulPos) });
            return;
        }

        foreach (float sx in new[] { -1f, 1f })
        {
            var r = new MeshInstance3D { Mesh = new BoxMesh { Size = new Vector3(0.05f, 0.04f, 2.2f) },
                                         MaterialOverride = Emissive(c, 3f) };
            r.Position = new Vector3(sx * 1.2f, 0.16f, 0f);
            Body.AddChild(r);
        }
        Body.AddChild(new OmniLight3D { LightColor = c, LightEnergy = 2.2f, OmniRange = 5f,
                                        Position = new Vector3(0f, 0.25f, 0f) });
    }

    /// DECAL: an emissive marking slab on the port flank.
    public void AddDecal(string decalId)
    {
        var c = DecalSwatch(decalId);
        if (_importedHull is { } iHull)
        {
            var hc = iHull.GetCenter();
            var s = new MeshInstance3D { Mesh = new BoxMesh { Size = new Vector3(0.04f, 0.4f, 0.5f) },
                                         MaterialOverride = Emissive(c, 2.6f) };
            s.Position = new Vector3(hc.X - (iHull.Size.X * 0.5f + 0.03f), hc.Y,
                                     hc.Z + iHull.Size.Z * 0.1f);
            Body.AddChild(s);
            return;
        }

        var t = new MeshInstance3D { Mesh = new BoxMesh { Size = new Vector3(0.04f, 0.4f, 0.5f) },
                                     MaterialOverride = Emissive(c, 2.6f) };
        t.Position = new Vector3(-1.35f, 0.5f, 0.2f);
        Body.AddChild(t);
    }

    /// The paint swatch tints.
    public static Color PaintSwatch(string paintId) => paintId switch
    {
        "ember" => new Color(1f, 0.42f, 0.14f),
        "ice" => new Color(0.62f, 0.82f, 1f),
        "molt" => new Color(0.24f, 0.19f, 0.15f),
        "storm" => new Color(0.45f, 0.52f, 0.62f),
        _ => new Color(0.82f, 0.82f, 0.88f),       // chrome
    };

    /// The underglow swatch tints.
    public static Color UnderglowSwatch(string underglowId) => underglowId switch
    {
        "violet" => new Color(0.7f, 0.3f, 1f),
        "ice" => new Color(0.5f, 0.85f, 1f),
        "bone" => new Color(0.88f, 0.88f, 0.78f),
        _ => new Color(0.3f, 0.85f, 1f),
    };

    /// The decal swatch tints.
    public static Color DecalSwatch(string decalId) => decalId == "raptor" ? new Color(1f, 0.85f, 0.3f)
                                                                           : new Color(0.9f, 0.9f, 0.95f);

    /// The decoration swatch tints: cyan for "neon-trim", warm amber otherwise.
    public static Color DecorationSwatch(string decorationId) => decorationId == "neon-trim"
        ? new Color(0.2f, 1f, 0.9f) : new Color(1f, 0.85f, 0.4f);

    /// Builds a finished surface material: a StandardMaterial3D for "gloss", "metallic" and the default,
    /// the finish ShaderMaterial for "chameleon"/"glitter". «speckle»/«flip»: optional colors for the
    /// glitter speckle and the chameleon flip tone.
    public static Material PaintedMaterial(string finish, Color albedo, float baseMetallic, float baseRoughness,
            Color? speckle = null, Color? flip = null)
    {
        switch (finish)
        {
            case "gloss":
                return new StandardMaterial3D { AlbedoColor = albedo, Metallic = 0.1f, Roughness = 0.12f };
            case "metallic":
                // Real metal: high metallic at low roughness.
                return new StandardMaterial3D { AlbedoColor = albedo, Metallic = 0.95f, Roughness = 0.3f };
            case "chameleon":
            case "glitter":
                var sm = new ShaderMaterial { Shader = FinishShader };
                sm.SetShaderParameter("base_color", albedo);
                sm.SetShaderParameter("mode", finish == "glitter" ? 1f : 0f);
                // The swatch's own colors, when given.
                if (finish == "glitter" && speckle is { } sp)
                {
                    sm.SetShaderParameter("speckle_color", sp);
                    sm.SetShaderParameter("use_speckle", 1f);
                }
                if (finish == "chameleon" && flip is { } fl)
                {
                    sm.SetShaderParameter("flip_color", fl);
                    sm.SetShaderParameter("use_flip", 1f);
                }
                return sm;
            default:
                return new StandardMaterial3D { AlbedoColor = albedo, Metallic = baseMetallic,
                                                Roughness = baseRoughness };
        }
    }

    /// A painted material over a model's own albedo texture: shader finishes sample the texture; the
    /// other finishes are returned unchanged.
    public static Material PaintedMaterialOver(string finish, Color albedo, Texture2D modelAlbedo,
            Color? speckle = null, Color? flip = null)
    {
        var m = PaintedMaterial(finish, albedo, 0f, 0f, speckle, flip);
        if (m is ShaderMaterial sm && modelAlbedo != null)
        {
            sm.SetShaderParameter("albedo_tex", modelAlbedo);
            sm.SetShaderParameter("use_albedo", 1f);
        }
        return m;
    }

    /// BRANDING: an emissive trim plate in the maker's trim color, plus an aura light for branded makers.
    void AddBranding(CraftTuning tuning, Color color)
    {
        if (_importedHull is { } iHull)
        {
            // Imported hulls: the plate sits on top of the hull, mounted at the "branding" socket.
            var hc = iHull.GetCenter();
            var attach = Socket("branding", new Vector3(hc.X, iHull.Position.Y + iHull.Size.Y + 0.02f,
                hc.Z + iHull.Size.Z * 0.3f));
            var holder = Mount("branding", attach, Body, false);
            holder.AddChild(new MeshInstance3D { Mesh = new BoxMesh { Size = new Vector3(0.9f, 0.06f, 0.5f) },
                                                 MaterialOverride = Emissive(_accent.Trim, 2.4f),
                                                 Position = attach });
            if (_accent.Branded)
            {
                Body.AddChild(new OmniLight3D { LightColor = _accent.Trim, LightEnergy = 0.8f, OmniRange = 3.5f,
                                                Position = new Vector3(hc.X, iHull.Position.Y + 0.1f, hc.Z) });
            }
            return;
        }

        Body.AddChild(new MeshInstance3D { Mesh = new BoxMesh { Size = new Vector3(0.9f, 0.06f, 0.5f) },
                                           MaterialOverride = Emissive(_accent.Trim, 2.4f),
                                           Position = new Vector3(0f, 0.6f, 0.7f) });
        if (_accent.Branded)
            Body.AddChild(new OmniLight3D { LightColor = _accent.Trim, LightEnergy = 0.8f, OmniRange = 3.5f,
                                            Position = new Vector3(0f, 0.18f, 0f) });
    }

    /// The maker accents on an imported hull: emissive flank bands tracing the flank profile on both sides,
    /// and glowing coupling conduits across the hull with a spark emitter above them.
    void AddImportedAccents()
    {
        if (_importedHull is not { } iHull) return;
        if (_accent.FlankStrips is { } fs)
        {
            var flank = HullFlankProfile(iHull, 8);
            if (flank is not null)
            {
                int k = flank.Length;
                float xc = iHull.GetCenter().X, z0 = iHull.Position.Z, len = iHull.Size.Z;
                float barY = iHull.Position.Y + iHull.Size.Y * 0.5f;
                float dz = len / k;
                var barMat = Emissive(fs, 3f);
                for (int i = 0; i < k; i++)
                {
                    float xo = flank[i] + 0.015f;
                    // Each band is turned to the flank's tangent.
                    float heading = Mathf.Atan2((i + 1 < k ? flank[i + 1] : flank[i])
                                              - (i > 0 ? flank[i - 1] : flank[i]), 2f * dz);
                    foreach (float sx in new[] { -1f, 1f })
                    {
                        var bar = new MeshInstance3D { Mesh = new BoxMesh { Size = new Vector3(0.04f, 0.05f, dz * 1.06f) },
                                                       MaterialOverride = barMat };
                        // Mirrored by position and heading, not by negative scale.
                        bar.Position = new Vector3(xc + sx * xo, barY, z0 + (i + 0.5f) * dz);
                        bar.Rotation = new Vector3(0f, sx > 0f ? heading : -heading, 0f);
                        Body.AddChild(bar);
                    }
                }
            }
        }

        if (_accent.BinderGlow is { } bg)
        {
            var plasmaMat = new ShaderMaterial { Shader = CouplingShader };
            plasmaMat.SetShaderParameter("plasma_color", bg);
            _couplingMat = plasmaMat;
            var center = iHull.GetCenter();
            float halfX = iHull.Size.X * 0.5f + 0.04f;                 // just outboard of the fuselage line
            float yBand = iHull.Position.Y + iHull.Size.Y * 0.82f;     // raised channel near the top
            foreach (var (nameL, nameR, frac) in new[] {
                ("coupling_fore_l", "coupling_fore_r", 0.28f),        // forward conduit pair
                ("coupling_aft_l", "coupling_aft_r", -0.28f) })       // aft conduit pair
            {
                float zc = center.Z + frac * iHull.Size.Z;
                var pl = new Vector3(center.X - halfX, yBand, zc);
                var pr = new Vector3(center.X + halfX, yBand, zc);
                SetSocket(nameL, pl); SetSocket(nameR, pr);
                AddBinder(Socket(nameL, pl), Socket(nameR, pr), 0.07f, plasmaMat, BodyGroup, BodyGroup);
            }
            // One spark emitter above the hull's center, off until switched on.
            SetSocket("coupling_spark", new Vector3(center.X, yBand + 0.1f, center.Z));
            _couplingSparks = new CpuParticles3D
            {
                Amount = 16, Lifetime = 0.5, Emitting = false, LocalCoords = false,
                Direction = Vector3.Up, Spread = 80f, InitialVelocityMin = 1.5f, InitialVelocityMax = 4f,
                Gravity = new Vector3(0, -6f, 0), ScaleAmountMin = 0.3f, ScaleAmountMax = 0.8f,
            };
            _couplingSparks.Mesh = new QuadMesh { Size = new Vector2(0.25f, 0.25f) };
            _couplingSparks.MaterialOverride = new StandardMaterial3D {
                AlbedoColor = bg, EmissionEnabled = true, Emission = bg, EmissionEnergyMultiplier = 4f,
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                BillboardMode = BaseMaterial3D.BillboardModeEnum.Particles };
            _couplingSparks.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
            _couplingSparks.Position = Socket("coupling_spark", new Vector3(center.X, yBand + 0.1f, center.Z));
            Connector.AddChild(_couplingSparks);
        }
    }
}
