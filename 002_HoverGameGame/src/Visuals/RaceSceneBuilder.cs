using System;
using System.Collections.Generic;
using Godot;
using HoverGame.Core.Content;
using HoverGame.Core.Racing;
using HoverGame.Core.Settings;
using HoverGame.Core.Simulation;

namespace HoverGame.Game.Visuals;

/// <summary>
/// Builds the visual scene for a race: ground, track, boost pads, hazards,
/// and environment. Everything is plain geometry with real-time vertex colour
/// so the tracks render well on any machine without extra art assets.
///
/// Terrain splat and the foliage wind shader live in
/// <see cref="MaterialLibrary"/> — this class builds meshes and asks it for
/// materials rather than constructing its own.
/// </summary>
public static class RaceSceneBuilder
{
    /// <summary>
    /// Visual wave height as a multiple of the gameplay height.
    /// </summary>
    internal const float SeaVisualGain = 3.0f;

    private const float GerstnerSteep = 0.55f;

    /// <summary>Height the draped road floats above the terrain mesh.</summary>
    internal const float DrapeClearance = 0.1f;

    // ------------------------------------------------------------------
    static readonly Shader FeatureShader =
        ResourceLoader.Load<Shader>("res://shaders/feature.gdshader", null,
            ResourceLoader.CacheMode.Reuse);
    static readonly Shader SeaShader =
        ResourceLoader.Load<Shader>("res://shaders/sea.gdshader", null,
            ResourceLoader.CacheMode.Reuse);
    static readonly Shader WaterfallShader =
        ResourceLoader.Load<Shader>("res://shaders/waterfall.gdshader", null,
            ResourceLoader.CacheMode.Reuse);
    static readonly Shader SkyShader =
        ResourceLoader.Load<Shader>("res://shaders/sky.gdshader", null,
            ResourceLoader.CacheMode.Reuse);

    internal static readonly BoxMesh UnitBox = new() { Size = Vector3.One };
    static readonly SphereMesh UnitSphere = new() { Radius = 0.5f, Height = 1.0f };
    static readonly CylinderMesh UnitCylinder = new() { TopRadius = 0.5f, BottomRadius = 0.5f, Height = 1f };

    /// <summary>A cone standing on its disc, apex up.</summary>
    internal static readonly CylinderMesh UnitCone = new() { TopRadius = 0f, BottomRadius = 0.5f, Height = 1f, RadialSegments = 5 };

    static readonly ArrayMesh FoliageRound = FoliageMesh(rounded: true);
    static readonly ArrayMesh FoliageConifer = FoliageMesh(rounded: false);
    static readonly ArrayMesh BonePile = BoneMesh();
    static readonly ArrayMesh WreckHull = WreckMesh();

    // ------------------------------------------------------------------
    // Environment: low-key directional key + flat-ish dome sky + weak
    // fog for atmospheric perspective. Cheap and runs everywhere.
    // ------------------------------------------------------------------

    // Per-time-of-day look banks: sun rotation, light, sky colours, ambient and fog.
    private readonly record struct ComposedLook(float SunEnergy, Color SunColor, Color SkyTop, Color SkyHorizon, float Ambient, Color Fog);
    internal readonly record struct DayLook(Vector3 SunRot, Color SunColor, float Energy, Color SkyTop, Color SkyHorizon, float Ambient, Color Fog);

    /// <summary>
    /// Weather lighting held between frames. The rig keeps the sun, sky, fog,
    /// rain and rainbow it built so it can re-drive them as the weather moves.
    /// </summary>
    public sealed class RaceWeatherRig
    {
        private readonly DirectionalLight3D _sun;
        private readonly ShaderMaterial _sky;
        private readonly Godot.Environment _env;
        private readonly DayLook _look;
        private readonly float _baseOvercast;
        private readonly float _baseFog;
        private readonly GpuParticles3D? _rain;
        private readonly MeshInstance3D? _rainbow;
        private readonly StandardMaterial3D? _rainbowMat;
        private ShaderMaterial? _sea;
        private long _lastTick = long.MinValue;
        private readonly bool _live;

        /// <summary>
        /// True when this rig has per-tick work to do — a rainbow with weather
        /// spells, or a live timeline track whose clouds move under the player.
        /// A static track with no spells needs nothing per frame.
        /// </summary>
        public bool Animates => _rainbow != null || _live;

        internal RaceWeatherRig(DirectionalLight3D sun, ShaderMaterial sky, Godot.Environment env, DayLook look, float baseOvercast, float baseFog, GpuParticles3D? rain, MeshInstance3D? rainbow, bool live = false)
        {
            _sun = sun;
            _sky = sky;
            _env = env;
            _look = look;
            _baseOvercast = baseOvercast;
            _baseFog = baseFog;
            _rain = rain;
            _rainbow = rainbow;
            _rainbowMat = rainbow?.MaterialOverride as StandardMaterial3D;
            _live = live;
        }

        /// <summary>The sea shader, once the water has been built after the rig.</summary>
        public void BindSea(ShaderMaterial sea) => _sea = sea;

        /// <summary>
        /// Where the current bolt is, for the cloud shader's glow. Kept apart
        /// from <see cref="Apply"/>, which only runs once per tick.
        /// </summary>
        public void SetCloudFlash(Vector3 dir, float energy)
        {
            _sky.SetShaderParameter("flash_dir", dir);
            _sky.SetShaderParameter("flash_energy", energy);
        }

        /// <summary>
        /// Re-drive lighting, rain and the rainbow for this tick's weather.
        /// Called once per tick, not once per frame — it touches nothing that
        /// needs to be smooth within a tick.
        /// </summary>
        public void Apply(WeatherData weather, long worldTick, float dt)
        {
            if (_rainbow == null && !_live) return;
            if (worldTick == _lastTick) return;
            _lastTick = worldTick;

            var (oc, clear) = WorldFields.StormPhase(weather, worldTick, dt);
            float k = weather.Overcast * oc;

            _sky.SetShaderParameter("superstorm", weather.Superstorm);

            var look = RaceSceneBuilder.Compose(_look, k);
            _sun.LightEnergy = look.SunEnergy;
            _sun.LightColor = look.SunColor;
            _sky.SetShaderParameter("sky_top", look.SkyTop);
            _sky.SetShaderParameter("sky_horizon", look.SkyHorizon);
            _sky.SetShaderParameter("cloud_coverage", Mathf.Lerp(0.12f, 1.04f, k));
            _sky.SetShaderParameter("storm_dark", weather.LightningPeriod > 0 ? k : 0f);
            _env.AmbientLightEnergy = look.Ambient;
            _env.FogLightColor = look.Fog;
            _env.FogDensity = Mathf.Lerp(_baseFog * 0.3f, _baseFog, oc);

            // Rain falls while the storm phase is up and stops with it.
            if (_rain != null)
                _rain.Emitting = oc > 0.35f && weather.RainIntensity > 0.05f;

            // A rainbow opens out of the clearing that follows a squall and
            // fades again as the clear window closes.
            if (_rainbowMat != null)
            {
                _rainbow!.Visible = clear > 0.01f;
                var c = _rainbowMat.AlbedoColor;
                c.A = clear * 0.9f;
                _rainbowMat.AlbedoColor = c;
            }

            // The water follows the same storm as the sky.
            _sea?.SetShaderParameter("overcast", k);
            _sea?.SetShaderParameter("sky_top", look.SkyTop);
            _sea?.SetShaderParameter("sky_horizon", look.SkyHorizon);
        }
    }

    public static RaceWeatherRig BuildEnvironment(Node parent, TrackData track, VfxQuality quality, TimeOfDay timeOfDay = default)
    {
        var weather = track.Weather;
        float overcast = weather?.Overcast ?? 0f;
        var look = LookFor(timeOfDay);
        var composed = Compose(look, overcast);

        var sun = new DirectionalLight3D
        {
            RotationDegrees = look.SunRot,
            ShadowEnabled = true,
            LightEnergy = composed.SunEnergy,
            LightColor = composed.SunColor
        };
        parent.AddChild(sun);

        var sky = new ShaderMaterial { Shader = SkyShader };
        sky.SetShaderParameter("sky_top", composed.SkyTop);
        sky.SetShaderParameter("sky_horizon", composed.SkyHorizon);
        sky.SetShaderParameter("ground_horizon", new Color(0.55f, 0.58f, 0.62f));
        sky.SetShaderParameter("ground_bottom", new Color(0.2f, 0.22f, 0.26f));
        sky.SetShaderParameter("cloud_coverage", Mathf.Lerp(0.12f, 1.04f, overcast));
        float windSpeed = weather != null
            ? MathF.Sqrt(weather.Wind.X * weather.Wind.X + weather.Wind.Z * weather.Wind.Z)
            : 0f;
        sky.SetShaderParameter("cloud_wind", 1f + windSpeed * 0.6f);
        sky.SetShaderParameter("storm_dark", weather != null && weather.LightningPeriod > 0f ? overcast : 0f);
        sky.SetShaderParameter("superstorm", weather?.Superstorm ?? 0f);
        sky.SetShaderParameter("night", NightFactor(timeOfDay));
        sky.SetShaderParameter("sky_realtime", quality == VfxQuality.High ? 1f : 0f);

        float fogDensity = weather != null && weather.FogDensity >= 0f ? weather.FogDensity : 0.006f;
        var env = new Godot.Environment
        {
            BackgroundMode = Godot.Environment.BGMode.Sky,
            Sky = new Sky
            {
                SkyMaterial = sky,
                ProcessMode = quality == VfxQuality.High ? Sky.ProcessModeEnum.Realtime : Sky.ProcessModeEnum.Quality
            },
            AmbientLightSource = Godot.Environment.AmbientSource.Sky,
            AmbientLightEnergy = composed.Ambient,
            TonemapMode = Godot.Environment.ToneMapper.Filmic,
            GlowEnabled = true,
            GlowIntensity = 0.8f,
            GlowBloom = 0.15f,
            GlowHdrThreshold = 1f,
            FogEnabled = true,
            FogLightColor = composed.Fog,
            FogDensity = fogDensity,
            FogSkyAffect = 0.2f,
            FogAerialPerspective = 0.7f
        };
        parent.AddChild(new WorldEnvironment { Environment = env });

        BuildBackdrop(parent, track);

        // Rain is built for the wettest moment the track ever reaches.
        GpuParticles3D? rain = null;
        float rainPeak = weather?.RainIntensity ?? 0f;
        foreach (var key in track.WeatherTimeline)
            rainPeak = Mathf.Max(rainPeak, key.Weather.RainIntensity);
        if (rainPeak > 0f && quality == VfxQuality.High)
        {
            rain = BuildRain(track, rainPeak);
            rain.Emitting = (weather?.RainIntensity ?? 0f) > 0.05f;
            parent.AddChild(rain);
        }

        MeshInstance3D? rainbow = null;
        if (weather != null && weather.ClearSpellDuration > 0f && NightFactor(timeOfDay) < 0.5f)
        {
            rainbow = BuildRainbow(track, look.SunRot);
            parent.AddChild(rainbow);
        }

        return new RaceWeatherRig(sun, sky, env, look, overcast, fogDensity, rain, rainbow, track.WeatherTimeline.Count > 0);
    }

    private static ComposedLook Compose(DayLook look, float overcast)
        => new(
            Mathf.Lerp(look.Energy, 0.45f, overcast),
            look.SunColor.Lerp(new Color(0.78f, 0.8f, 0.86f), overcast),
            look.SkyTop.Lerp(new Color(0.4f, 0.43f, 0.48f), overcast),
            look.SkyHorizon.Lerp(new Color(0.55f, 0.57f, 0.6f), overcast),
            Mathf.Lerp(look.Ambient, 0.4f, overcast),
            look.Fog.Lerp(new Color(0.55f, 0.57f, 0.62f), overcast));

    public static void BuildBackdrop(Node parent, TrackData track)
    {
        var feature = new BackdropFeature();
        var ctx = new WorldBuildContext(parent, track, VfxQuality.High, null);
        if (feature.AppliesTo(track))
            feature.Build(in ctx);
    }

    // ---------------------------------------------------------------------------
    // Backdrop mountain ring
    //
    // Two concentric arcs of jagged ridge outside the terrain, between the cliffs
    // and the sky — the silhouette skyline. Built once per track.
    // ---------------------------------------------------------------------------

    /// <param name="centre">Inland reference point.</param>
    /// <param name="seaSide">(angle) => true where that direction is open water.</param>
    internal static void BuildMountainRange(Node parent, Vector3 centre, float ring, System.Func<float, bool> seaSide)
    {
        const int segs = 180;
        for (int layer = 0; layer < 2; layer++)
        {
            var r = ring * (0.92f + layer * 0.16f);
            float baseY = -30f - layer * 6f;
            // Lowest ridge height — rolling hummocks, no vertical needles.
            float minH = 80f + layer * 55f;
            // Highest ridge height.
            float topH = 200f + layer * 60f;
            // Distant silhouettes: back layer lighter, but kept dim so they
            // do not compete with the sky.
            var low = new Color(0.300f, 0.340f, 0.420f).Lerp(new Color(0.52f, 0.57f, 0.66f), layer * 0.55f);
            var high = new Color(0.60f, 0.65f, 0.74f).Lerp(new Color(0.70f, 0.74f, 0.82f), layer * 0.55f);

            var st = new SurfaceTool();
            st.Begin(Mesh.PrimitiveType.Triangles);
            bool any = false;
            for (int i = 0; i < segs; i++)
            {
                var a0 = i / (float)segs * Mathf.Pi * 2;
                var a1 = (i + 1) / (float)segs * Mathf.Pi * 2;
                // Leave the open-sea arc unoccluded — the coast falls away to water there.
                if (seaSide(a0) || seaSide(a1)) continue;
                var p0 = centre + new Vector3(Mathf.Cos(a0) * r, baseY, Mathf.Sin(a0) * r);
                var p1 = centre + new Vector3(Mathf.Cos(a1) * r, baseY, Mathf.Sin(a1) * r);
                var t0 = p0 + new Vector3(0, Mathf.Lerp(minH, topH, RidgeNoise(a0, layer)), 0);
                var t1 = p1 + new Vector3(0, Mathf.Lerp(minH, topH, RidgeNoise(a1, layer)), 0);

                // Two triangles per segment from the baseline (low) up to the ridge (high).
                // Per-vertex color gives the silhouette a lighter rim against the sky
                // without any lighting setup.
                AddV(st, p0, low); AddV(st, p1, low); AddV(st, t1, high);
                AddV(st, p0, low); AddV(st, t1, high); AddV(st, t0, high);
                any = true;
            }
            if (!any) continue;
            st.GenerateNormals();
            parent.AddChild(new MeshInstance3D
            {
                Mesh = st.Commit(),
                MaterialOverride = new StandardMaterial3D
                {
                    VertexColorUseAsAlbedo = true,
                    Roughness = 1f,
                    CullMode = BaseMaterial3D.CullModeEnum.Disabled
                }
            });
        }
    }

    static void AddV(SurfaceTool st, Vector3 v, Color c) { st.SetColor(c); st.AddVertex(v); }

    /// <summary>Four-octave ridge noise, 0..1, varying per angle and layer.</summary>
    static float RidgeNoise(float a, int layer)
    {
        int[] seeds = { 3, 7, 13, 27 };
        float n = 0, amp = 1, tot = 0;
        for (int o = 0; o < seeds.Length; o++)
        {
            float ph = Hash01(layer * 31 + o * 7 + 1) * Mathf.Tau;
            float ridge = 1 - Mathf.Abs(Mathf.Sin(seeds[o] * a + ph + layer * 2.1f));
            n += ridge * amp; tot += amp; amp *= 0.55f;
        }
        return Mathf.Clamp(n / tot, 0, 1);
    }

    internal static float Hash01(int seed)
    {
        unchecked
        {
            int h = seed * (int)0x9E3779B1;
            h = (h ^ (h >>> 15)) * (int)0x85EBCA77;
            return (uint)((h ^ (h >>> 13)) & 0x00FF_FFFF) / 16777216f;
        }
    }

    internal static float NightFactor(TimeOfDay tod) => tod == TimeOfDay.Night ? 1f : 0f;

    /// <summary>Night, heavy overcast or dense fog: viewing distance collapses.</summary>
    internal static bool LowVisibility(TimeOfDay tod, WeatherData? w)
        => tod == TimeOfDay.Night || (w != null && (w.Overcast >= 0.6f || w.FogDensity >= 0.011f));

    // Sea surface comes from Core (WorldFields) so the renderer and gameplay share it.

    /// <summary>
    /// Visual wave crest at (x, z), above the tide: the gameplay sea surface
    /// scaled up to what the mesh draws.
    /// </summary>
    internal static float SeaVisualCrest(WaterData water, float x, float z, long tick, float dt)
        => WorldFields.SeaSurface(water, new System.Numerics.Vector3(x, 0f, z), tick, dt) * SeaVisualGain;

    /// <summary>
    /// Horizontal Gerstner displacement of one vertex — the same direction,
    /// frequency and per-wave phase terms as the sea vertex shader, evaluated
    /// CPU-side. Returned X/Z are the gameplay-scale displacement vector.
    /// </summary>
    private static System.Numerics.Vector2 SeaGerstnerDisp(WaterData water, float x, float z, long tick, float dt)
    {
        System.Numerics.Vector2 N(float dx, float dz)
        {
            var v = new System.Numerics.Vector2(dx, dz);
            return System.Numerics.Vector2.Normalize(v);
        }
        if (water.WaveAmplitude <= 0f || water.WaveSpeed <= 0f) return System.Numerics.Vector2.Zero;

        float t = tick * dt * water.WaveSpeed;
        float scale = water.WaveScale;
        float p0 = (x + z) * scale + t;
        float p1 = (x * 1.3f - z * 0.7f) * scale * 1.7f + t * 1.3f;
        float p2 = (x * 0.4f + z * 1.6f) * scale * 2.6f + t * 0.7f;
        float Q = GerstnerSteep / MathF.Max(scale, 0.0001f) * water.WaveAmplitude;
        var d0 = N(1f, 1f) * (Q * 1.00f * MathF.Cos(p0));
        var d1 = N(1.3f, -0.7f) * (Q * 0.60f * MathF.Cos(p1));
        var d2 = N(0.4f, 1.6f) * (Q * 0.35f * MathF.Cos(p2));
        return -(d0 + d1 + d2);
    }

    /// <summary>
    /// Fixed-point inversion of the Gerstner horizontal displacement: source (x,z)
    /// doesn't land where the vertex draws, so iterate to find the source under
    /// the query point and return the drawn surface height there.
    /// </summary>
    internal static float SeaSurfaceDrawn(WaterData water, float x, float z, long tick, float dt)
    {
        float sx = x, sz = z;
        for (int i = 0; i < 3; i++)
        {
            var d = SeaGerstnerDisp(water, sx, sz, tick, dt) * SeaVisualGain;
            sx = x - d.X;
            sz = z - d.Y;
        }
        return WorldFields.Tide(water, tick, dt)
             + SeaVisualCrest(water, sx, sz, tick, dt);
    }

    /// <summary>Extra visual lift for a craft riding the drawn waves; zero off the water.</summary>
    internal static float WaterRideLift(WaterData? water, HeightField field, System.Numerics.Vector3 pos, long tick, float dt)
    {
        if (!IsOverWater(water, field, pos, tick, dt)) return 0f;
        return Mathf.Max(0f, WorldFields.SeaSurface(water!, pos, tick, dt) * SeaVisualGain);
    }

    /// <summary>True when the ground under pos is below the tide and pos is near the surface.</summary>
    internal static bool IsOverWater(WaterData? water, HeightField field, System.Numerics.Vector3 pos, long tick, float dt)
    {
        if (water == null) return false;
        float tide = WorldFields.Tide(water, tick, dt);
        if (field.Height(pos.X, pos.Z) >= tide) return false;
        return pos.Y <= tide + 4f;
    }

    /// <summary>How far pos (plus lift) sits above the drawn sea surface, never negative.</summary>
    internal static float WaterSurfaceDrop(WaterData? water, System.Numerics.Vector3 pos, float lift, long tick, float dt)
    {
        if (water == null) return 0f;
        float surface = WorldFields.Tide(water, tick, dt) + WorldFields.SeaSurface(water, pos, tick, dt) * SeaVisualGain;
        return Mathf.Max(0f, pos.Y + lift - surface);
    }

    private static DayLook LookFor(TimeOfDay tod)
    {
        switch (tod)
        {
            case TimeOfDay.Dawn:
                return new DayLook(new Vector3(-16f, -108f, 0f), new Color(1f, 0.86f, 0.72f), 0.9f,
                    new Color(0.3f, 0.37f, 0.58f), new Color(0.96f, 0.74f, 0.58f), 0.55f, new Color(0.86f, 0.74f, 0.68f));
            case TimeOfDay.Dusk:
                return new DayLook(new Vector3(-13f, 64f, 0f), new Color(1f, 0.64f, 0.4f), 0.85f,
                    new Color(0.22f, 0.22f, 0.44f), new Color(0.96f, 0.54f, 0.34f), 0.5f, new Color(0.72f, 0.5f, 0.44f));
            case TimeOfDay.Night:
                return new DayLook(new Vector3(-34f, -120f, 0f), new Color(0.46f, 0.56f, 0.84f), 0.18f,
                    new Color(0.03f, 0.04f, 0.1f), new Color(0.07f, 0.09f, 0.17f), 0.16f, new Color(0.07f, 0.09f, 0.17f));
            default:
                return new DayLook(new Vector3(-55f, -130f, 0f), new Color(1f, 1f, 1f), 1.1f,
                    new Color(0.16f, 0.32f, 0.62f), new Color(0.62f, 0.72f, 0.86f), 0.6f, new Color(0.62f, 0.7f, 0.82f));
        }
    }

    /// <summary>Fade scenery out past the quality's cull distance.</summary>
    internal static T Cull<T>(T node, VfxQuality quality) where T : GeometryInstance3D
    {
        node.VisibilityRangeEnd = LodBudget.SceneryCullDistance(quality);
        node.VisibilityRangeEndMargin = 110f;
        node.VisibilityRangeFadeMode = GeometryInstance3D.VisibilityRangeFadeModeEnum.Self;
        return node;
    }

    #region TRACK

    public static void BuildBranches(Node parent, TrackData track, VfxQuality quality)
    {
        var feature = new BranchesFeature();
        var ctx = new WorldBuildContext(parent, track, quality, null);
        if (feature.AppliesTo(track))
            feature.Build(in ctx);
    }

    public static void BuildDestination(Node parent, TrackData track, VfxQuality quality)
    {
        var feature = new DestinationFeature();
        var ctx = new WorldBuildContext(parent, track, quality, null);
        if (feature.AppliesTo(track))
            feature.Build(in ctx);
    }

    public static void BuildTrack(Node parent, TrackData track, VfxQuality quality, MaterialLibrary materials)
    {
        var accents = Palette.Current;
        var field = new HeightField(track.Terrain);
        bool draped = !track.RoadIsCollider && track.Terrain != null && !field.IsFlat;

        // A draped road follows the terrain mesh with a small clearance.
        Func<float, float, float>? roadHeight = draped
            ? (x, z) => TerrainMeshBuilder.MeshHeight(field, x, z) + DrapeClearance
            : null;
        float GroundY(float x, float z, float authoredY) => track.RoadIsCollider ? authoredY : field.Height(x, z);

        List<Vector3> centers;
        List<float> fracs;
        if (draped)
        {
            centers = DrapedRoadCenters(track, field, out fracs);
        }
        else
        {
            centers = new List<Vector3>(track.Waypoints.Count);
            fracs = new List<float>(track.Waypoints.Count);
            for (int i = 0; i < track.Waypoints.Count; i++)
            {
                var wp = track.Waypoints[i];
                centers.Add(new Vector3(wp.X, GroundY(wp.X, wp.Z, wp.Y), wp.Z));
                fracs.Add(i);
            }
        }

        float[]? widthScale = null;
        if (track.WidthSections.Count > 0 && track.Width > 0.001f)
        {
            widthScale = new float[centers.Count];
            for (int i = 0; i < centers.Count; i++)
                widthScale[i] = track.WidthAtFrac(fracs[i]) / track.Width;
        }

        // Segments whose both ends sit under water are left as gaps in the road.
        bool[]? gap = null;
        if (!track.RoadIsCollider)
        {
            var water = track.Water;
            if (water != null)
            {
                gap = new bool[centers.Count];
                for (int i = 0; i < centers.Count; i++)
                {
                    var p = centers[i];
                    var q = centers[(i + 1) % centers.Count];
                    gap[i] = field.Height(p.X, p.Z) < water.Level - 0.2f && field.Height(q.X, q.Z) < water.Level - 0.2f;
                }
                ExtendGapsAcrossCliffs(centers, gap, track.Loop);
            }
        }

        if (track.RoadIsCollider)
            BuildBridgePillars(parent, track, field, centers, quality);

        if (track.RoadIsCollider)
        {
            var underside = new MeshInstance3D
            {
                Mesh = TrackMeshBuilder.Underside(centers, track.Width, track.Loop, true, widthScale),
                MaterialOverride = new StandardMaterial3D { AlbedoColor = new Color(0.07f, 0.08f, 0.1f), Roughness = 0.95f }
            };
            parent.AddChild(Cull(underside, quality));
        }

        parent.AddChild(new MeshInstance3D
        {
            Mesh = TrackMeshBuilder.Road(centers, track.Width, gap, roadHeight, track.Loop, true, widthScale),
            MaterialOverride = (Material?)materials.RoadSurface() ?? materials.Get("road", true)
        });

        if (draped)
        {
            bool customGround = !string.IsNullOrEmpty(track.GroundMaterial);
            Material? skirtMat = customGround ? null : materials.TerrainSplat(track.Water?.Level, track.Weather?.Overcast ?? 0f);
            skirtMat ??= materials.Get(customGround ? track.GroundMaterial : "terrain", false);
            parent.AddChild(new MeshInstance3D
            {
                Mesh = TrackMeshBuilder.Skirt(centers, track.Width, (x, z) => TerrainMeshBuilder.MeshHeight(field, x, z), gap, roadHeight, track.Loop, true, widthScale),
                MaterialOverride = skirtMat
            });
        }

        parent.AddChild(new MeshInstance3D
        {
            Mesh = TrackMeshBuilder.CentreLine(centers, gap, roadHeight, track.Loop, true, widthScale),
            MaterialOverride = new StandardMaterial3D
            {
                AlbedoColor = new Color(0.85f, 0.84f, 0.6f),
                EmissionEnabled = true,
                Emission = new Color(0.7f, 0.68f, 0.4f),
                EmissionEnergyMultiplier = 0.6f,
                CullMode = BaseMaterial3D.CullModeEnum.Disabled
            }
        });

        if (track.RoadIsCollider)
        {
            parent.AddChild(new MeshInstance3D
            {
                Mesh = TrackMeshBuilder.GuardRail(centers, track.Width, gap, roadHeight, track.Loop, true, widthScale),
                MaterialOverride = new StandardMaterial3D
                {
                    AlbedoColor = new Color(0.55f, 0.57f, 0.59f),
                    Metallic = 0.55f,
                    Roughness = 0.6f,
                    CullMode = BaseMaterial3D.CullModeEnum.Disabled
                }
            });
        }

        foreach (var pad in track.BoostPads)
            parent.AddChild(FeatureDecal(pad, accents.Boost, 1.6f, 2f, GroundY(pad.Position.X, pad.Position.Z, pad.Position.Y)));
        foreach (var hazard in track.Hazards)
            parent.AddChild(FeatureDecal(hazard, accents.Hazard, -2.4f, 6f, GroundY(hazard.Position.X, hazard.Position.Z, hazard.Position.Y)));
        foreach (var fuel in track.FuelZones)
            parent.AddChild(FeatureDecal(fuel, accents.Fuel, 1.2f, 2.4f, GroundY(fuel.Position.X, fuel.Position.Z, fuel.Position.Y)));
        foreach (var repair in track.RepairZones)
            parent.AddChild(FeatureDecal(repair, accents.Repair, 1.2f, 2.4f, GroundY(repair.Position.X, repair.Position.Z, repair.Position.Y)));
    }

    public static CheckpointRenderer BuildCheckpoints(Node parent, TrackData track, RouteGraph route)
        => new CheckpointBuilder().Build(parent, track, route);

    public static PickupRenderer BuildPickups(Node parent, TrackData track)
        => new PickupBuilder().Build(parent, track);

    /// <summary>
    /// Widens each water gap across the steep segments next to it (up to eight
    /// each way), so the road does not hang down a cliff into the sea.
    /// </summary>
    internal static void ExtendGapsAcrossCliffs(IReadOnlyList<Vector3> centers, bool[] gap, bool loop)
    {
        int n = gap.Length;
        bool Steep(int i)
        {
            int next = loop ? (i + 1) % n : i + 1;
            if (next >= n) return false;
            return Mathf.Abs(centers[next].Y - centers[i].Y) > 2.5f;
        }
        if (n < 3) return;

        var original = (bool[])gap.Clone();
        for (int i = 0; i < n; i++)
        {
            if (!original[i]) continue;

            int prev = loop ? (i - 1 + n) % n : i - 1;
            if (prev >= 0 && !original[prev])
            {
                for (int s = 1; s <= 8; s++)
                {
                    int j = loop ? ((i - s) % n + n) % n : i - s;
                    if (j < 0 || gap[j] || !Steep(j)) break;
                    gap[j] = true;
                }
            }

            int next = loop ? (i + 1) % n : i + 1;
            if (next < n && !original[next])
            {
                for (int s = 1; s <= 8; s++)
                {
                    int j = loop ? (i + s) % n : i + s;
                    if (j >= n || gap[j] || !Steep(j)) break;
                    gap[j] = true;
                }
            }
        }
    }

    /// <summary>
    /// Spline-resampled road centres (about every 4 m) laid on the terrain mesh,
    /// with the waypoint fraction of each sample.
    /// </summary>
    private static List<Vector3> DrapedRoadCenters(TrackData track, HeightField field, out List<float> fracs)
    {
        var wps = track.Waypoints;
        int n = wps.Count;
        var centers = new List<Vector3>(n * 4);
        fracs = new List<float>(n * 4);
        int segCount = track.Loop ? n : n - 1;
        for (int i = 0; i < segCount; i++)
        {
            var p1 = wps[i];
            var p2 = wps[(i + 1) % n];
            var p0 = track.Loop ? wps[(i - 1 + n) % n] : wps[Mathf.Max(i - 1, 0)];
            var p3 = track.Loop ? wps[(i + 2) % n] : wps[Mathf.Min(i + 2, n - 1)];
            float len = Mathf.Sqrt((p2.X - p1.X) * (p2.X - p1.X) + (p2.Z - p1.Z) * (p2.Z - p1.Z));
            int steps = Mathf.Max(1, Mathf.CeilToInt(len / 4f));
            for (int s = 0; s < steps; s++)
            {
                float t = (float)s / steps;
                var q = Spline.Segment(p0, p1, p2, p3, t);
                centers.Add(new Vector3(q.X, TerrainMeshBuilder.MeshHeight(field, q.X, q.Z) + DrapeClearance, q.Z));
                fracs.Add(i + t);
            }
        }
        if (!track.Loop && n > 0)
        {
            var last = wps[n - 1];
            centers.Add(new Vector3(last.X, TerrainMeshBuilder.MeshHeight(field, last.X, last.Z) + DrapeClearance, last.Z));
            fracs.Add(n - 1);
        }
        return centers;
    }

    /// <summary>Posts under both road edges wherever the deck stands 3 m or more above the ground.</summary>
    private static void BuildBridgePillars(Node parent, TrackData track, HeightField field, List<Vector3> centers, VfxQuality quality)
    {
        int n = centers.Count;
        float half = track.Width * 0.5f;
        var xforms = new List<Transform3D>();
        for (int i = 0; i < n; i++)
        {
            var c = centers[i];
            var prev = centers[track.Loop ? (i - 1 + n) % n : Mathf.Max(i - 1, 0)];
            var next = centers[track.Loop ? (i + 1) % n : Mathf.Min(i + 1, n - 1)];
            var tangent = new Vector3(next.X - prev.X, 0f, next.Z - prev.Z);
            var side = tangent.LengthSquared() > 1e-6f ? new Vector3(tangent.Z, 0f, -tangent.X).Normalized() : new Vector3(1f, 0f, 0f);
            for (int s = -1; s <= 1; s += 2)
            {
                float x = c.X + side.X * half * s;
                float z = c.Z + side.Z * half * s;
                float ground = field.Height(x, z);
                float h = c.Y - ground;
                if (h < 3f) continue;
                xforms.Add(Scaled(new Vector3(1f, h, 1f), new Vector3(x, ground + h * 0.5f, z)));
            }
        }
        if (xforms.Count == 0) return;
        var mat = new StandardMaterial3D { AlbedoColor = new Color(0.3f, 0.32f, 0.36f), Roughness = 0.9f };
        parent.AddChild(Cull(Batch(UnitBox, mat, xforms), quality));
    }

    #endregion
    #region WORLD OBJECTS

    // Cheap geometry with no texture budget: props are built from primitive meshes.

    /// <summary>
    /// Leafy clusters of sphere lobes. Two forms share this builder — rounded
    /// deciduous crowns and tapering conifer tiers.
    /// </summary>
    private static ArrayMesh FoliageMesh(bool rounded)
    {
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        // (radius, y, x, z) per lobe.
        var lobes = rounded
            ? new (float r, float y, float x, float z)[]
            {
                (0.34f, -0.2f, 0f, 0f), (0.26f, 0.1f, 0.22f, 0.1f), (0.26f, 0.06f, -0.2f, -0.14f),
                (0.24f, -0.32f, 0.06f, -0.24f), (0.22f, 0.18f, -0.08f, 0.18f)
            }
            : new (float r, float y, float x, float z)[]
            {
                (0.4f, -0.22f, 0f, 0f), (0.3f, 0.02f, 0.05f, 0.04f), (0.2f, 0.22f, -0.04f, -0.03f), (0.11f, 0.4f, 0.02f, 0.02f)
            };
        foreach (var (r, y, x, z) in lobes)
        {
            var lobe = new SphereMesh { Radius = r, Height = r * 2f, RadialSegments = 6, Rings = 4 };
            st.AppendFrom(lobe, 0, new Transform3D(Basis.Identity, new Vector3(x, y, z)));
        }
        st.GenerateNormals();
        return st.Commit();
    }

    /// <summary>
    /// Scattered bone shafts with knobbed ends, plus a skull.
    /// </summary>
    private static ArrayMesh BoneMesh()
    {
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        // (length, radius, yaw, pitch, x, y, z) per bone.
        var bones = new (float len, float rad, float yaw, float pitch, float x, float y, float z)[]
        {
            (0.9f, 0.06f, 0.3f, 0.08f, 0f, -0.4f, 0f),
            (0.8f, 0.052f, -0.6f, 0.05f, 0.12f, -0.44f, -0.1f),
            (0.72f, 0.05f, 1.1f, 0.1f, -0.14f, -0.42f, 0.1f),
            (0.6f, 0.046f, 2f, 0.04f, 0.06f, -0.46f, 0.18f),
            (0.54f, 0.05f, -1.4f, 0.06f, -0.06f, -0.45f, -0.18f)
        };
        var knob = new SphereMesh { Radius = 0.075f, Height = 0.15f, RadialSegments = 6, Rings = 4 };
        foreach (var (len, rad, yaw, pitch, x, y, z) in bones)
        {
            var shaft = new CylinderMesh { TopRadius = rad, BottomRadius = rad, Height = len, RadialSegments = 6 };
            var basis = new Basis(Vector3.Up, yaw) * new Basis(Vector3.Right, Mathf.Pi / 2f + pitch);
            var pos = new Vector3(x, y, z);
            st.AppendFrom(shaft, 0, new Transform3D(basis, pos));
            var axis = basis * Vector3.Up;
            st.AppendFrom(knob, 0, new Transform3D(Basis.Identity, pos + axis * (len * 0.5f)));
            st.AppendFrom(knob, 0, new Transform3D(Basis.Identity, pos - axis * (len * 0.5f)));
        }
        var skull = new SphereMesh { Radius = 0.13f, Height = 0.26f, RadialSegments = 7, Rings = 5 };
        st.AppendFrom(skull, 0, new Transform3D(Basis.Identity, new Vector3(-0.24f, -0.36f, 0.06f)));
        st.GenerateNormals();
        return st.Commit();
    }

    /// <summary>
    /// A heap of tumbled hull slabs that reads as wreckage.
    /// </summary>
    private static ArrayMesh WreckMesh()
    {
        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        // (size x, y, z, yaw, roll, position x, y, z) per slab.
        var slabs = new (float sx, float sy, float sz, float yaw, float roll, float x, float y, float z)[]
        {
            (0.78f, 0.42f, 0.54f, 0.2f, 0.16f, 0f, -0.2f, 0f),
            (0.4f, 0.28f, 0.34f, -0.8f, -0.24f, 0.34f, -0.06f, 0.2f),
            (0.22f, 0.5f, 0.16f, 1.2f, 0.34f, -0.3f, 0.02f, -0.2f),
            (0.26f, 0.18f, 0.46f, 2.4f, -0.1f, -0.12f, -0.36f, 0.28f)
        };
        foreach (var (sx, sy, sz, yaw, roll, x, y, z) in slabs)
        {
            var box = new BoxMesh { Size = new Vector3(sx, sy, sz) };
            var basis = new Basis(Vector3.Up, yaw) * new Basis(Vector3.Forward, roll);
            st.AppendFrom(box, 0, new Transform3D(basis, new Vector3(x, y, z)));
        }
        st.GenerateNormals();
        return st.Commit();
    }

    /// <summary>
    /// Transform placing a unit mesh as a box of
    /// <paramref name="size"/> centred at <paramref name="pos"/>.
    /// </summary>
    internal static Transform3D Scaled(Vector3 size, Vector3 pos)
        => new(Basis.Identity.Scaled(size), pos);

    /// <summary>
    /// Folds many per-instance transforms into one draw call.
    /// </summary>
    internal static MultiMeshInstance3D Batch(Mesh mesh, Material? material, List<Transform3D> xforms)
    {
        var mm = new MultiMesh
        {
            TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
            Mesh = mesh,
            InstanceCount = xforms.Count
        };
        for (int i = 0; i < xforms.Count; i++)
            mm.SetInstanceTransform(i, xforms[i]);
        var node = new MultiMeshInstance3D { Multimesh = mm };
        if (material != null)
            node.MaterialOverride = material;
        return node;
    }

    #endregion
    #region OBSTACLE PROPS

    // Obstacles use hand-built meshes unless the PropLibrary holds a model for the kind.

    private static MultiMeshInstance3D? BatchObstacleKind(Node parent, PropLibrary props, string kind, Mesh fallbackMesh, Material material, List<Transform3D> xforms)
    {
        if (xforms.Count == 0) return null;
        MultiMeshInstance3D node;
        if (props.TryGet(kind, out Mesh propMesh, out Transform3D propFix))
        {
            var fixedXforms = new List<Transform3D>(xforms.Count);
            foreach (var xf in xforms)
                fixedXforms.Add(xf * propFix);
            node = Batch(propMesh, material, fixedXforms);
        }
        else
        {
            node = Batch(fallbackMesh, material, xforms);
        }
        parent.AddChild(node);
        return node;
    }

    /// <summary>Foliage sway material driven by the track's wind.</summary>
    private static Material FoliageMaterial(TrackData track, MaterialLibrary materials)
    {
        var wind = track.Weather?.Wind ?? System.Numerics.Vector3.Zero;
        float speed = MathF.Sqrt(wind.X * wind.X + wind.Z * wind.Z);
        var dir = speed > 0.01f ? new Vector2(wind.X / speed, wind.Z / speed) : new Vector2(1f, 0f);
        float sway = Mathf.Clamp(0.045f + speed * 0.04f, 0.045f, 0.18f);
        return materials.Foliage(dir, sway);
    }

    public static ObstacleField BuildObstacles(Node parent, TrackData track, VfxQuality quality, MaterialLibrary materials)
    {
        var result = new ObstacleField(track.Obstacles.Count);
        if (track.Obstacles.Count == 0) return result;

        var heights = new HeightField(track.Terrain);
        var props = new PropLibrary();
        var rocks = new List<Transform3D>();
        var buildings = new List<Transform3D>();
        var trunks = new List<Transform3D>();
        var canopyRound = new List<Transform3D>();
        var canopyConifer = new List<Transform3D>();
        var bones = new List<Transform3D>();
        var wrecks = new List<Transform3D>();
        var parts = new List<(string Kind, int Index)>[track.Obstacles.Count];
        var positions = new Vector3[track.Obstacles.Count];

        for (int i = 0; i < track.Obstacles.Count; i++)
        {
            var obstacle = track.Obstacles[i];
            var mine = parts[i] = new List<(string Kind, int Index)>(2);
            float groundY = heights.Height(obstacle.Position.X, obstacle.Position.Z);
            var pos = new Vector3(obstacle.Position.X, groundY, obstacle.Position.Z);
            positions[i] = pos;
            float diameter = obstacle.Radius * 2f;
            switch (obstacle.Kind)
            {
                case "tree":
                {
                    float trunkH = obstacle.Height * 0.45f;
                    float crownH = obstacle.Height - trunkH;
                    trunks.Add(Scaled(new Vector3(obstacle.Radius * 0.9f, trunkH, obstacle.Radius * 0.9f), pos + new Vector3(0f, trunkH * 0.5f, 0f)));
                    mine.Add(("trunk", trunks.Count - 1));
                    var crown = Scaled(new Vector3(diameter, crownH, diameter), pos + new Vector3(0f, trunkH + crownH * 0.5f, 0f));
                    if (TreeVariant(obstacle.Position))
                    {
                        canopyConifer.Add(crown);
                        mine.Add(("canopyConifer", canopyConifer.Count - 1));
                    }
                    else
                    {
                        canopyRound.Add(crown);
                        mine.Add(("canopyRound", canopyRound.Count - 1));
                    }
                    break;
                }
                case "building":
                    buildings.Add(Scaled(new Vector3(diameter, obstacle.Height, diameter), pos + new Vector3(0f, obstacle.Height * 0.5f, 0f)));
                    mine.Add(("building", buildings.Count - 1));
                    break;
                case "bones":
                    bones.Add(Scaled(new Vector3(diameter, obstacle.Height, diameter), pos + new Vector3(0f, obstacle.Height * 0.5f, 0f)));
                    mine.Add(("bones", bones.Count - 1));
                    break;
                case "wreckage":
                    wrecks.Add(Scaled(new Vector3(diameter, obstacle.Height, diameter), pos + new Vector3(0f, obstacle.Height * 0.5f, 0f)));
                    mine.Add(("wreckage", wrecks.Count - 1));
                    break;
                default:
                    // Rocks sink partly into the ground.
                    rocks.Add(Scaled(new Vector3(diameter, obstacle.Height, diameter), pos + new Vector3(0f, obstacle.Height * 0.35f, 0f)));
                    mine.Add(("rock", rocks.Count - 1));
                    break;
            }
        }

        var byKind = new Dictionary<string, MultiMesh>();
        void Keep(string kind, MultiMeshInstance3D? node)
        {
            if (node?.Multimesh is { } m) byKind[kind] = m;
        }

        Keep("rock", BatchObstacleKind(parent, props, "rock", UnitSphere, materials.Get("rock", false), rocks));
        Keep("building", BatchObstacleKind(parent, props, "building", UnitBox, materials.Get("building", false), buildings));
        Keep("bones", BatchObstacleKind(parent, props, "bones", BonePile, materials.Get("bones", false), bones));
        Keep("wreckage", BatchObstacleKind(parent, props, "wreckage", WreckHull, materials.Get("wreckage", false), wrecks));
        if (trunks.Count > 0)
        {
            var node = Batch(UnitCylinder, materials.Get("bark", false), trunks);
            parent.AddChild(node);
            Keep("trunk", node);
        }
        var foliage = FoliageMaterial(track, materials);
        if (canopyRound.Count > 0)
        {
            var node = Batch(FoliageRound, foliage, canopyRound);
            parent.AddChild(node);
            Keep("canopyRound", node);
        }
        if (canopyConifer.Count > 0)
        {
            var node = Batch(FoliageConifer, foliage, canopyConifer);
            parent.AddChild(node);
            Keep("canopyConifer", node);
        }

        for (int i = 0; i < parts.Length; i++)
        {
            result.SetMeta(i, track.Obstacles[i].Kind, positions[i]);
            foreach (var (kind, index) in parts[i])
            {
                if (byKind.TryGetValue(kind, out var mm))
                    result.Register(i, mm, index);
            }
        }
        return result;
    }

    public static void BuildScenery(Node parent, TrackData track, VfxQuality quality, MaterialLibrary materials)
    {
        var feature = new SceneryFeature();
        var ctx = new WorldBuildContext(parent, track, quality, materials);
        if (feature.AppliesTo(track))
            feature.Build(in ctx);
    }

    /// <summary>Built-in mesh used for a scenery kind that has no prop model.</summary>
    internal static Mesh SceneryFallbackMesh(string kind) => kind switch
    {
        "bones" => BonePile,
        "wreckage" => WreckHull,
        "building" => UnitBox,
        "tree" => FoliageRound,
        _ => UnitSphere
    };

    /// <summary>Deterministic per-position pick: true gives a conifer crown, false a round one.</summary>
    private static bool TreeVariant(System.Numerics.Vector3 pos)
        => ((Mathf.RoundToInt(pos.X * 7.3f) * 73856093 ^ Mathf.RoundToInt(pos.Z * 7.3f) * 19349663) & 1) == 0;

    /// <param name="groundY">Ground height under the feature — the decal rides it.</param>
    static MeshInstance3D FeatureDecal(TrackFeature feature, Color color, float ringSpeed, float pulseSpeed, float groundY)
    {
        var mat = new ShaderMaterial
        {
            Shader = FeatureShader
        };
        mat.SetShaderParameter("base_color", color);
        mat.SetShaderParameter("ring_speed", ringSpeed);
        mat.SetShaderParameter("pulse_speed", pulseSpeed);
        mat.SetShaderParameter("intensity", 1.7f);
        return new MeshInstance3D
        {
            Mesh = new PlaneMesh { Size = new Vector2(feature.Radius * 2, feature.Radius * 2) },
            MaterialOverride = mat,
            // Just above the road surface (ground + 0.08) so PlaneMesh never
            // coincides with the mesh and produces Z-fighting at distance.
            Position = new Vector3(feature.Position.X, groundY + 0.08f, feature.Position.Z)
        };
    }

    static MeshInstance3D BuildRainbow(TrackData track, Vector3 sunRotDeg)
    {
        const int ArcSegs = 48;
        var (cx, cz, _) = WaterExtent(track);

        Vector3 Vtx(int ai, int ri)
        {
            float a = Mathf.Lerp(0f, Mathf.Pi, ai / (float)ArcSegs);
            float r = Mathf.Lerp(85f, 118f, ri / 10f);
            return new Vector3(Mathf.Cos(a) * r, Mathf.Sin(a) * r, 0f);
        }

        Color Col(int ri)
        {
            float t = ri / 10f;
            var c = Color.FromHsv(Mathf.Lerp(0.78f, 0.0f, t), 0.9f, 1f, 1f);
            c.A = Mathf.Sin(t * Mathf.Pi);
            return c;
        }

        var st = new SurfaceTool();
        void Emit(int a, int r)
        { st.SetColor(Col(r)); st.SetNormal(Vector3.Back); st.AddVertex(Vtx(a, r)); }

        st.Begin(Mesh.PrimitiveType.Triangles);
        for (int ai = 0; ai < ArcSegs; ai++)
            for (int ri = 0; ri < 10; ri++)
            {
                Emit(ai, ri); Emit(ai + 1, ri); Emit(ai, ri + 1);
                Emit(ai + 1, ri); Emit(ai + 1, ri + 1); Emit(ai, ri + 1);
            }

        var mat = new StandardMaterial3D
        {
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
            VertexColorUseAsAlbedo = true,
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            BillboardMode = BaseMaterial3D.BillboardModeEnum.Enabled,  // always faces camera
            AlbedoColor = new Color(1f, 1f, 1f, 0f)  // starts invisible; shown on spell
        };

        // Set the bow 130 m out along the sun's horizontal heading from the water centre.
        float ay = Mathf.DegToRad(sunRotDeg.Y);
        var sunFwd = new Vector3(-Mathf.Sin(ay), 0f, -Mathf.Cos(ay));
        var placement = sunFwd * 130f;

        var mesh = st.Commit();
        var node = new MeshInstance3D { Mesh = mesh, MaterialOverride = mat };
        node.Position = new Vector3(cx + placement.X, -2f, cz + placement.Z);
        node.Visible = false;
        node.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        // Wide cull margin so the billboarded bow is never culled by its
        // small mesh bounds.
        node.ExtraCullMargin = 4096f;
        return node;
    }

    #endregion
    #region TERRAIN SURFACE

    // ------------------------------------------------------------------
    // Waterfall ribbons, built by WaterfallFeature.
    // ------------------------------------------------------------------
    public static void BuildWaterfalls(Node parent, TrackData track, VfxQuality quality)
    {
        var feature = new WaterfallFeature();
        var ctx = new WorldBuildContext(parent, track, quality, null);
        if (feature.AppliesTo(track))
            feature.Build(in ctx);
    }

    // -------------------------------------------------------------------------
    // Tunnel sections, built by TunnelFeature.
    // -------------------------------------------------------------------------
    public static void BuildTunnelSections(Node parent, TrackData track, VfxQuality quality)
    {
        var feature = new TunnelFeature();
        var ctx = new WorldBuildContext(parent, track, quality, null);
        if (feature.AppliesTo(track))
            feature.Build(in ctx);
    }

    /// <summary>
    /// A flat ribbon of the given widths along <paramref name="pts"/>, lifted
    /// off the ground along its normal; UV.y runs 0..1 along its length.
    /// </summary>
    internal static MeshInstance3D BuildLavaRibbon(
        System.Collections.Generic.IReadOnlyList<Vector3> pts, System.Collections.Generic.IReadOnlyList<float> widths, Material mat)
    {
        var n = pts.Count;
        var verts = new Vector3[n * 2];
        var uvs = new Vector2[n * 2];
        var normals = new Vector3[n * 2];

        float totalLen = 0f;
        for (int i = 1; i < n; i++) totalLen += pts[i].DistanceTo(pts[i - 1]);
        totalLen = Mathf.Max(totalLen, 0.001f);

        float accum = 0f;
        for (int i = 0; i < n; i++)
        {
            if (i > 0) accum += pts[i].DistanceTo(pts[i - 1]);
            var fwd = i == 0 ? pts[1] - pts[0] : i == n - 1 ? pts[n - 1] - pts[n - 2] : pts[i + 1] - pts[i - 1];
            fwd = fwd.LengthSquared() > 1e-6f ? fwd.Normalized() : Vector3.Forward;
            var side = Vector3.Up.Cross(fwd);
            side = side.LengthSquared() > 0.0001f ? side.Normalized() : Vector3.Right;
            var nor = side.Cross(fwd).Normalized(); if (nor.Y < 0f) nor = -nor;
            // Lift the ribbon off the ground so it never z-fights the river
            // carve or the terrain.
            var lift = nor * 0.4f;

            float t = accum / totalLen;
            float hw = widths[i] * 0.5f;

            verts[i * 2] = pts[i] - side * hw + lift;
            uvs[i * 2] = new Vector2(0f, t);
            normals[i * 2] = nor;
            verts[i * 2 + 1] = pts[i] + side * hw + lift;
            uvs[i * 2 + 1] = new Vector2(1f, t);
            normals[i * 2 + 1] = nor;
        }

        var idx = new System.Collections.Generic.List<int>((n - 1) * 6);
        for (int i = 0; i < n - 1; i++)
        {
            int a = i * 2, b = i * 2 + 1, c = (i + 1) * 2, d = (i + 1) * 2 + 1;
            idx.Add(a); idx.Add(c); idx.Add(b);
            idx.Add(b); idx.Add(c); idx.Add(d);
        }

        var arr = new Godot.Collections.Array();
        arr.Resize((int)Mesh.ArrayType.Max);
        arr[(int)Mesh.ArrayType.Vertex] = verts;
        arr[(int)Mesh.ArrayType.Normal] = normals;
        arr[(int)Mesh.ArrayType.TexUV] = uvs;
        arr[(int)Mesh.ArrayType.Index] = idx.ToArray();
        var mesh = new ArrayMesh();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arr);

        var inst = new MeshInstance3D { Mesh = mesh, MaterialOverride = mat };
        inst.CastShadow = GeometryInstance3D.ShadowCastingSetting.Off;
        return inst;
    }

    /// <summary>
    /// Mean meander of the lava channel, as an angle offset at height fraction hf.
    /// Both the ribbon and the cut in BuildVolcanoMesh use this exact curve so they
    /// stay in registration along the whole channel.
    /// </summary>
    internal static float LavaMeander(float hf)
        => 0.20f * Mathf.Sin(hf * 6.3f) + 0.06f * Mathf.Sin(hf * 12.6f);

    /// <summary>
    /// A broken cone with a summit crater and a meandering lava channel cut
    /// down one flank. Per-vertex grey rock with an orange glow near the crown.
    /// </summary>
    internal static MeshInstance3D BuildVolcanoMesh(float baseRadius, float height, Vector2 flowDir, Material mat)
    {
        var profile = new (float r, float h)[]
        {
            (1.06f, -0.05f),   // small foundation skirt below ground so it never
                               // floats when terrain dips under the mesh
            (1.00f, 0f),
            (0.80f, 0.28f), (0.58f, 0.55f), (0.40f, 0.78f),
            (0.30f, 0.93f), (0.26f, 1.00f),
            (0.21f, 0.95f), (0.15f, 0.86f)
        };
        const int segs = 48;
        var rings = new System.Collections.Generic.List<(float r, float h)>();
        for (int k = 0; k < profile.Length - 1; k++)
            for (int j = 0; j < 5; j++)
            {
                float s = j / 5f;
                rings.Add((Mathf.Lerp(profile[k].r, profile[k + 1].r, s),
                           Mathf.Lerp(profile[k].h, profile[k + 1].h, s)));
            }
        rings.Add(profile[profile.Length - 1]);
        int rowCount = rings.Count;

        // flowAngle is the angle in the XZ plane that the lava travels towards.
        bool hasFlow = flowDir.LengthSquared() > 0.0001f;
        float flowAngle = hasFlow ? Mathf.Atan2(flowDir.Y, flowDir.X) : 0f;

        // Colour palette: dark grey rock + lighter rock highlight + orange lava
        var rockDark = new Color(0.38f, 0.32f, 0.29f, 1f);
        var rockLight = new Color(0.80f, 0.72f, 0.64f, 1f);
        var lavaCol = new Color(0.82f, 0.42f, 0.20f, 1f);

        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);

        for (int ri = 0; ri < rowCount; ri++)
        {
            var (rMul, h) = rings[ri];
            for (int i = 0; i < segs; i++)
            {
                float a = Mathf.Tau * i / segs;
                float n1 = Mathf.Cos(a * 10f);   // 10-lobed crown radial noise
                float n2 = Mathf.Sin(a * 3f + 1.3f); // 3-lobed drape
                float baseJag = baseRadius * 0.05f * (1f - h) * (0.5f + 0.5f * rMul);  // ragged mostly near the base
                float r = rMul * baseRadius + n1 * baseJag + n2 * baseRadius * 0.03f * (1f - h);
                float y = h * height;

                // ----------------------------------------------------------------
                // Lava channel: pull this panel's radius inward when its angular
                // position falls within the channel aperture, on top of the
                // procedural noise so the channel reads as a purposeful cut.
                // ----------------------------------------------------------------
                if (hasFlow && h < 0.95f)
                {
                    // The channel azimuth wavers over height using the exact curve the
                    // ribbon uses (LavaMeander), so the lava never runs off its own cut.
                    float effAngle = flowAngle + LavaMeander(h);
                    // Angular distance from the channel's meandering centre to this segment.
                    float angDiff = Mathf.Abs(Mathf.AngleDifference(a, effAngle));

                    // Half-width of the channel aperture (~19° each side).
                    const float ChannelHalfRad = 0.34f;
                    // Maximum inward cut as a fraction of baseRadius.
                    const float ChannelFlareMax = 0.13f;

                    float flare = Mathf.Max(0f, 1f - angDiff / ChannelHalfRad);
                    // Smooth S-curve (Hermite) for a soft trough wall.
                    flare = flare * flare * (3f - 2f * flare);

                    r -= baseRadius * ChannelFlareMax * flare;

                    // Sink the channel floor a little so it reads as a trough.
                    const float ChannelDepthFrac = 0.025f; // 2.5 % of total height
                    y -= height * ChannelDepthFrac * flare;
                }

                var pos = new Vector3(Mathf.Cos(a) * r, y, Mathf.Sin(a) * r);

                // Rock tone from the radial noise, warming to molten glow near the crown.
                float noiseF = 0.5f + 0.5f * n1; // 0..1 rock-noise factor
                var col = rockDark.Lerp(rockLight, noiseF * 0.90f);
                col = col.Lerp(lavaCol, Mathf.SmoothStep(0.8f, 1f, h) * 0.65f); // molten glow near crown

                st.SetColor(col);
                st.SetUV(new Vector2(i / (float)segs, ri / (float)(rowCount - 1)));
                st.AddVertex(pos);
            }
        }

        // Apex vertex — just below the last profile ring, the crater floor.
        int apexIdx = rowCount * segs;
        st.SetColor(lavaCol.Darkened(0.3f));
        st.SetUV(new Vector2(0.5f, 1f));
        st.AddVertex(new Vector3(0f, rings[rowCount - 1].h * height - height * 0.04f, 0f));

        // Triangulate rings.
        for (int ri = 0; ri < rowCount - 1; ri++)
            for (int i = 0; i < segs; i++)
            {
                int nextI = (i + 1) % segs;
                int vTL = ri * segs + i, vTR = ri * segs + nextI;
                int vBL = (ri + 1) * segs + i, vBR = (ri + 1) * segs + nextI;
                st.AddIndex(vBL); st.AddIndex(vTR); st.AddIndex(vBR);
                st.AddIndex(vBL); st.AddIndex(vTL); st.AddIndex(vTR);
            }

        // Close the top ring (rim of the summit crater) to the apex.
        int lastRingStart = (rowCount - 1) * segs;
        for (int i = 0; i < segs; i++)
        {
            int nextI = (i + 1) % segs;
            st.AddIndex(apexIdx);
            st.AddIndex(lastRingStart + i);
            st.AddIndex(lastRingStart + nextI);
        }

        st.GenerateNormals();
        st.GenerateTangents();

        var mesh = st.Commit();
        return new MeshInstance3D { Mesh = mesh, MaterialOverride = mat };
    }

    // -------------------------------------------------------------------------
    // Crag peak silhouette
    //
    // A faceted, low-poly mountain horn. Variant ∈ {0,1,2} changes the
    // radial-noise frequency and phase of the jagged flanks so the peaks read
    // as different mountains.
    // -------------------------------------------------------------------------
    private static ArrayMesh CragPeakMesh(int variant)
    {
        // 12 height rows × 30 radial segments = thin, faceted horn.
        // Profile y in [-0.5, +0.5], radius up to 0.5 at the base.
        const int rows = 12;
        const int segs = 30;
        int noiseFreq = 8 + variant * 2;   // 8, 10, 12 — distinct silhouettes
        float noisePhase = variant * 1.7f;

        var ink = new Color(0.035f, 0.035f, 0.05f, 1f);
        var rose = new Color(0.1f, 0.095f, 0.12f, 1f);

        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);

        for (int i = 0; i < rows; i++)
        {
            float t = i / (float)rows;
            // Profile: narrow at top, wider at base.
            float y = -0.5f + t;
            float r = 0.5f * Mathf.Pow(1f - t, 1.12f);
            for (int j = 0; j < segs; j++)
            {
                float a = Mathf.Tau * j / segs;
                float nA = Mathf.Cos(noiseFreq * a + noisePhase);
                float nB = Mathf.Sin(3f * a + noisePhase * 1.3f);
                float rr = r * (1f + 0.13f * nA) + 0.018f * nB * (1f - t);
                float palt = 0.5f + 0.5f * nA;
                st.SetColor(ink.Lerp(rose, palt * 0.85f));
                st.SetUV(new Vector2(j / (float)segs, t));
                st.AddVertex(new Vector3(Mathf.Cos(a) * rr, y, Mathf.Sin(a) * rr));
            }
        }

        // Apex (top) fan.
        int apexIdx = rows * segs;
        st.SetColor(ink.Lerp(rose, 0.4f));
        st.SetUV(new Vector2(0.5f, 1f));
        st.AddVertex(new Vector3(0f, 0.5f, 0f));

        for (int i = 0; i < rows - 1; i++)
            for (int j = 0; j < segs; j++)
            {
                int jn = (j + 1) % segs;
                int vT0 = i * segs + j, vT1 = i * segs + jn;
                int vB0 = (i + 1) * segs + j, vB1 = (i + 1) * segs + jn;
                st.AddIndex(vB0); st.AddIndex(vT1); st.AddIndex(vB1);
                st.AddIndex(vB0); st.AddIndex(vT0); st.AddIndex(vT1);
            }

        int topRingStart = (rows - 1) * segs;
        for (int j = 0; j < segs; j++)
        {
            int jn = (j + 1) % segs;
            st.AddIndex(apexIdx);
            st.AddIndex(topRingStart + jn);
            st.AddIndex(topRingStart + j);
        }

        st.GenerateNormals();
        return st.Commit();
    }

    /// <summary>
    /// The first surface of <paramref name="src"/>, placed by <paramref name="xf"/>,
    /// with every triangle that touches the bore box removed, so the mound opens
    /// onto the bore.
    ///
    /// <paramref name="boreYaw"/> turns world offsets from <paramref name="boreOrigin"/>
    /// into the bore's frame, where the box spans X in (aLo, aHi), Y in (floor, top)
    /// and Z in (-hz, hz).
    /// </summary>
    internal static MeshInstance3D TrimmedMound(
        ArrayMesh src, Transform3D xf, float boreYaw, Vector3 boreOrigin,
        float hz, float top, float floor, float aLo, float aHi, StandardMaterial3D mat)
    {
        var a = src.SurfaceGetArrays(0);
        var verts = (Vector3[])a[(int)Mesh.ArrayType.Vertex];
        var cols = (Color[])a[(int)Mesh.ArrayType.Color];
        var idx = (int[])a[(int)Mesh.ArrayType.Index];

        var placed = new Basis(Vector3.Up, boreYaw);
        bool In(Vector3 w)
        {
            var q = placed * (w - boreOrigin);
            return q.X > aLo && q.X < aHi && q.Y > floor && q.Y < top && q.Z > -hz && q.Z < hz;
        }

        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);
        for (int t = 0; t < idx.Length; t += 3)
        {
            var p0 = xf * verts[idx[t]];
            var p1 = xf * verts[idx[t + 1]];
            var p2 = xf * verts[idx[t + 2]];
            if (In(p0) || In(p1) || In(p2)) continue;
            st.SetColor(cols[idx[t]]); st.AddVertex(p0);
            st.SetColor(cols[idx[t + 1]]); st.AddVertex(p1);
            st.SetColor(cols[idx[t + 2]]); st.AddVertex(p2);
        }
        st.GenerateNormals();
        return new MeshInstance3D { Mesh = st.Commit(), MaterialOverride = mat };
    }

    /// <summary>
    /// A lobed dome, one unit high with its base at the origin, closed with a
    /// summit fan and a base cap. The variant changes the lobe count and phase.
    /// Per-vertex two-tone colour.
    /// </summary>
    internal static ArrayMesh MoundMesh(int variant)
    {
        const int rows = 11, segs = 34;
        int lobes = 9 + variant;
        float ph = variant * 1.9f;

        var ink = new Color(0.03f, 0.03f, 0.045f, 1f);
        var dark = new Color(0.1f, 0.095f, 0.12f, 1f);

        var st = new SurfaceTool();
        st.Begin(Mesh.PrimitiveType.Triangles);

        for (int i = 0; i < rows; i++)
        {
            float t = i / (float)rows;
            // Cosine dome: radius falls towards the summit with a soft top
            // rather than a straight cone wall.
            float theta = t * Mathf.Pi * 0.5f;
            float r = Mathf.Pow(Mathf.Cos(theta), 1.3f);
            float y = Mathf.Pow(Mathf.Sin(theta), 0.92f);

            for (int j = 0; j < segs; j++)
            {
                float a = Mathf.Tau * j / segs;
                // Lobed shoulders.
                float nL = Mathf.Cos(lobes * a + ph);
                // Extra radial roughness.
                float s = 0.1f * Mathf.Cos(3f * a - ph * 0.7f) + 0.04f * Mathf.Sin(17f * a + ph);
                float rr = r * (1f + 0.17f * nL * (1f - 0.25f * t) + s * (1f - 0.4f * t));
                float yy = y + 0.025f * Mathf.Cos(lobes * a + ph) * t;

                float palt = 0.5f + 0.5f * nL;
                st.SetColor(ink.Lerp(dark, palt * 0.85f));
                st.SetUV(new Vector2(j / (float)segs, t));
                st.AddVertex(new Vector3(Mathf.Cos(a) * rr, yy, Mathf.Sin(a) * rr));
            }
        }

        // Peak fan shares the ink->dark tone pair (two palette colours only).
        int peakIdx = rows * segs;
        st.SetColor(ink.Lerp(dark, 0.4f));
        st.SetUV(new Vector2(0.5f, 1f));
        st.AddVertex(new Vector3(0f, 1f, 0f));

        // Base centre vertex shares ink (two palette colours only — no third tone).
        int baseCentreIdx = peakIdx + 1;
        st.SetColor(ink);
        st.SetUV(new Vector2(0.5f, 0f));
        st.AddVertex(new Vector3(0f, 0f, 0f));

        // Main dome body.
        for (int i = 0; i < rows - 1; i++)
            for (int j = 0; j < segs; j++)
            {
                int jn = (j + 1) % segs;
                int vT0 = i * segs + j, vT1 = i * segs + jn;
                int vB0 = (i + 1) * segs + j, vB1 = (i + 1) * segs + jn;
                st.AddIndex(vB0); st.AddIndex(vT1); st.AddIndex(vB1);
                st.AddIndex(vB0); st.AddIndex(vT0); st.AddIndex(vT1);
            }

        // Peak fan — triangles from the peak vertex to the top ring.
        int summitRingStart = (rows - 1) * segs;
        for (int j = 0; j < segs; j++)
        {
            int jn = (j + 1) % segs;
            st.AddIndex(peakIdx);
            st.AddIndex(summitRingStart + jn);
            st.AddIndex(summitRingStart + j);
        }

        // Base cap: fan the bottom ring to the centre.
        int baseRingStart = 0;
        for (int j = 0; j < segs; j++)
        {
            int jn = (j + 1) % segs;
            st.AddIndex(baseCentreIdx);
            st.AddIndex(baseRingStart + j);
            st.AddIndex(baseRingStart + jn);
        }

        st.GenerateNormals();
        return st.Commit();
    }

    // -------------------------------------------------------------------------
    // Volcano landmarks, built by VolcanoFeature
    // -------------------------------------------------------------------------

    public static void BuildVolcanoes(Node parent, TrackData track, VfxQuality quality)
    {
        var feature = new VolcanoFeature();
        var ctx = new WorldBuildContext(parent, track, quality, null);
        if (feature.AppliesTo(track))
            feature.Build(in ctx);
    }

    #endregion
    #region GROUND AND WATER

    public static void BuildGround(Node parent, TrackData track, MaterialLibrary materials)
    {
        bool customGround = !string.IsNullOrEmpty(track.GroundMaterial);
        var field = new HeightField(track.Terrain);
        if (!field.IsFlat)
        {
            Material? terrainMat = customGround ? null : materials.TerrainSplat(track.Water?.Level, track.Weather?.Overcast ?? 0f);
            if (terrainMat == null)
            {
                var standard = materials.Get(customGround ? track.GroundMaterial : "terrain", false);
                standard.VertexColorUseAsAlbedo = true;
                terrainMat = standard;
            }
            parent.AddChild(new MeshInstance3D
            {
                Mesh = TerrainMeshBuilder.Build(track, field),
                MaterialOverride = terrainMat
            });
            return;
        }

        Material? groundMat = customGround ? null : materials.TerrainSplat(track.Water?.Level, track.Weather?.Overcast ?? 0f);
        if (groundMat == null)
        {
            var standard = materials.Get(customGround ? track.GroundMaterial : "ground-flat", false);
            standard.VertexColorUseAsAlbedo = true;
            groundMat = standard;
        }
        parent.AddChild(new MeshInstance3D
        {
            Mesh = TerrainMeshBuilder.FlatGround(1200f, 40f),
            MaterialOverride = groundMat
        });
    }

    public static MeshInstance3D? BuildWater(Node parent, TrackData track, VfxQuality quality = VfxQuality.High, TimeOfDay timeOfDay = default)
    {
        var water = track.Water;
        if (water == null) return null;

        var (cx, cz, size) = WaterExtent(track);
        var mat = new ShaderMaterial { Shader = SeaShader };
        mat.SetShaderParameter("water_color", new Color(water.Color.X, water.Color.Y, water.Color.Z, 1f));
        mat.SetShaderParameter("wave_amplitude", water.WaveAmplitude);
        mat.SetShaderParameter("wave_speed", water.WaveSpeed);
        mat.SetShaderParameter("wave_scale", water.WaveScale);
        mat.SetShaderParameter("overcast", track.Weather?.Overcast ?? 0f);
        mat.SetShaderParameter("night", NightFactor(timeOfDay));

        var composed = Compose(LookFor(timeOfDay), track.Weather?.Overcast ?? 0f);
        mat.SetShaderParameter("sky_top", composed.SkyTop);
        mat.SetShaderParameter("sky_horizon", composed.SkyHorizon);

        var look = LookFor(timeOfDay);
        var sunDir = (Basis.FromEuler(new Vector3(
                Mathf.DegToRad(look.SunRot.X), Mathf.DegToRad(look.SunRot.Y), Mathf.DegToRad(look.SunRot.Z)),
            EulerOrder.Yxz) * Vector3.Forward).Normalized();
        mat.SetShaderParameter("sun_dir", sunDir);

        float current = MathF.Sqrt(water.Current.X * water.Current.X + water.Current.Z * water.Current.Z);
        var windDir = current > 0.01f
            ? new Vector2(water.Current.X / current, water.Current.Z / current)
            : new Vector2(0.70710677f, 0.70710677f);
        mat.SetShaderParameter("wind_dir", windDir);

        var wind = track.Weather?.Wind ?? System.Numerics.Vector3.Zero;
        float windSpeed = MathF.Sqrt(wind.X * wind.X + wind.Z * wind.Z);
        mat.SetShaderParameter("wind_strength", Mathf.Clamp(windSpeed / 3f, 0f, 1f));
        mat.SetShaderParameter("sun_tint", look.SunColor);
        mat.SetShaderParameter("glint_strength", 5f);
        mat.SetShaderParameter("glint_sharpness", 70f);

        int subdiv = quality == VfxQuality.High ? 256 : 160;
        var node = new MeshInstance3D
        {
            Mesh = new PlaneMesh { Size = new Vector2(size, size), SubdivideWidth = subdiv, SubdivideDepth = subdiv },
            MaterialOverride = mat,
            Position = new Vector3(cx, water.Level, cz)
        };
        parent.AddChild(node);
        return node;
    }

    /// <summary>
    /// Up to <paramref name="max"/> shoreline points at water level: low land
    /// next to deep water, spaced at least three grid cells apart.
    /// </summary>
    public static List<Vector3> ShorePoints(TrackData track, int max)
    {
        var points = new List<Vector3>();
        var water = track.Water;
        if (water == null) return points;
        var field = new HeightField(track.Terrain);
        if (field.IsFlat) return points;

        var (cx, cz, size) = WaterExtent(track);
        float level = water.Level;
        float cell = size / 28f;
        float half = size * 0.5f;
        float minGap = cell * 3f;
        for (int ix = 0; ix < 28 && points.Count < max; ix++)
        {
            for (int iz = 0; iz < 28 && points.Count < max; iz++)
            {
                float x = cx - half + (ix + 0.5f) * cell;
                float z = cz - half + (iz + 0.5f) * cell;
                float h = field.Height(x, z);
                if (h < level - 0.2f || h > level + 1f) continue;
                bool nearDeep = field.Height(x + cell, z) < level - 0.5f
                             || field.Height(x - cell, z) < level - 0.5f
                             || field.Height(x, z + cell) < level - 0.5f
                             || field.Height(x, z - cell) < level - 0.5f;
                if (!nearDeep) continue;
                var p = new Vector3(x, level, z);
                bool crowded = false;
                foreach (var q in points)
                {
                    if (p.DistanceTo(q) < minGap)
                    {
                        crowded = true;
                        break;
                    }
                }
                if (!crowded) points.Add(p);
            }
        }
        return points;
    }

    public static void BuildShoreSpray(Node parent, TrackData track, VfxQuality quality)
    {
        var feature = new ShoreSprayFeature();
        var ctx = new WorldBuildContext(parent, track, quality, null);
        if (feature.AppliesTo(track))
            feature.Build(in ctx);
    }

    /// <summary>Centre X, centre Z and square size covering the start and all waypoints plus 400 m.</summary>
    internal static (float, float, float) WaterExtent(TrackData track)
    {
        float minX = track.StartPosition.X, maxX = minX;
        float minZ = track.StartPosition.Z, maxZ = minZ;
        foreach (var wp in track.Waypoints)
        {
            minX = Mathf.Min(minX, wp.X);
            maxX = Mathf.Max(maxX, wp.X);
            minZ = Mathf.Min(minZ, wp.Z);
            maxZ = Mathf.Max(maxZ, wp.Z);
        }
        float size = Mathf.Max(maxX - minX, maxZ - minZ) + 400f;
        return ((minX + maxX) * 0.5f, (minZ + maxZ) * 0.5f, size);
    }

    private static GpuParticles3D BuildRain(TrackData track, float intensity)
    {
        var (cx, cz, size) = WaterExtent(track);
        float half = size * 0.5f;
        var process = new ParticleProcessMaterial
        {
            EmissionShape = ParticleProcessMaterial.EmissionShapeEnum.Box,
            EmissionBoxExtents = new Vector3(half, 1f, half),
            Direction = new Vector3(0.15f, -1f, 0.05f),
            Spread = 4f,
            Gravity = new Vector3(2f, -40f, 1f),
            InitialVelocityMin = 30f,
            InitialVelocityMax = 38f,
            ScaleMin = 0.6f,
            ScaleMax = 1f
        };
        var drop = new QuadMesh
        {
            Size = new Vector2(0.04f, 1.4f),
            Material = new StandardMaterial3D
            {
                AlbedoColor = new Color(0.7f, 0.78f, 0.9f, 0.5f),
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                BillboardMode = BaseMaterial3D.BillboardModeEnum.Enabled
            }
        };
        return new GpuParticles3D
        {
            Amount = Mathf.Clamp(Mathf.RoundToInt(2000f * intensity), 200, 4000),
            Lifetime = 1.4f,
            ProcessMaterial = process,
            DrawPass1 = drop,
            Position = new Vector3(cx, 55f, cz),
            Visible = true
        };
    }

    #endregion
}
