using System.Collections.Generic;
using Godot;
using HoverGame.Core.Content;
using HoverGame.Core.Settings;

namespace HoverGame.Game.Visuals;

/// Material factory backed by the material catalog and its texture sets.
/// Owns its own shader loads + texture lookups.
public sealed class MaterialLibrary
{
    /// <summary>
    /// Catalog that resolves material keys to definitions holding tint, roughness, metallic, UV
    /// scale, normal strength and texture set name.
    /// </summary>
    private readonly MaterialCatalog _catalog;
    /// <summary>
    /// Quality tier fixed for this library's lifetime, so materials already cached are not rebuilt
    /// when the setting changes elsewhere.
    /// </summary>
    private readonly VfxQuality _quality;
    /// <summary>
    /// Cache of built standard materials, keyed by material key plus an optional sidedness suffix;
    /// entries are never removed and are shared, so changing a returned material changes it for
    /// every caller.
    /// </summary>
    private readonly Dictionary<string, StandardMaterial3D> _cache = new();

    /// <summary>
    /// Loaded once when the type is initialised and shared by all instances; CacheMode.Reuse hands
    /// back an already loaded resource rather than reading the file again.
    /// </summary>
    private static readonly Shader TerrainSplatShader = ResourceLoader.Load<Shader>("res://shaders/terrain_splat.gdshader", null, ResourceLoader.CacheMode.Reuse);
    private static readonly Shader RoadShader = ResourceLoader.Load<Shader>("res://shaders/road.gdshader", null, ResourceLoader.CacheMode.Reuse);
    private static readonly Shader FoliageShader = ResourceLoader.Load<Shader>("res://shaders/foliage.gdshader", null, ResourceLoader.CacheMode.Reuse);

    public MaterialLibrary(MaterialCatalog catalog, VfxQuality quality)
    {
        _catalog = catalog;
        _quality = quality;
    }

    /// Textured StandardMaterial3D cached by key. `doubleSided` is cache-salted
    /// so single- and double-sided variants stay distinct.
    public StandardMaterial3D Get(string key, bool doubleSided = false)
    {
        // For example, Get("grass", true) caches under "grass#ds" and Get("grass") under "grass",
        // so the two cull modes never share one material.
        var cacheKey = doubleSided ? key + "#ds" : key;
        if (_cache.TryGetValue(cacheKey, out var cached)) return cached;
        // The catalog is consulted only on a cache miss, so each key and sidedness pair is built
        // at most once per library.
        var mat = Build(_catalog.Get(key), doubleSided);
        _cache[cacheKey] = mat;
        return mat;
    }

    /// Blended two-material terrain ShaderMaterial — biome ground + continuous-noise
    /// rock veins over ONE landform mesh. Returns null if either set is missing, so
    /// the caller falls back to the vertex-painted texture material.
    public ShaderMaterial? TerrainSplat(float? waterLevel = null, float overcast = 0f)
    {
        var groundDef = _catalog.Get("terrain");
        var rockDef = _catalog.Get("rock");
        var groundAlbedo = LoadTex(groundDef.TextureSet, "albedo");
        var rockAlbedo = LoadTex(rockDef.TextureSet, "albedo");
        // Ground and rock albedo are both required for the blend; without either, nothing is built
        // and the caller gets null.
        if (groundAlbedo == null || rockAlbedo == null) return null;

        var mat = new ShaderMaterial { Shader = TerrainSplatShader };
        // Overcast is clamped to 0..1 and mapped linearly: 0 gives 0.32, 0.5 gives 0.61, 1 or
        // anything above gives 0.90.
        mat.SetShaderParameter("cloud_coverage", Mathf.Lerp(0.32f, 0.90f, Mathf.Clamp(overcast, 0f, 1f)));

        mat.SetShaderParameter("ground_albedo", groundAlbedo);
        mat.SetShaderParameter("rock_albedo", rockAlbedo);
        var groundNormal = LoadTex(groundDef.TextureSet, "normal");
        if (groundNormal != null)
        {
            mat.SetShaderParameter("ground_normal", groundNormal);
            // The catalog normal strength is boosted for this shader, so a definition value of 0.4
            // arrives as 1.0.
            mat.SetShaderParameter("ground_normal_strength", groundDef.NormalStrength * 2.5f);
        }
        else
        {
            // Strength is written as zero explicitly so the shader's normal contribution drops out
            // when no ground normal map exists.
            mat.SetShaderParameter("ground_normal_strength", 0f);
        }
        // ORM sampled raw (R=AO, G=rough, B=metallic): this material does not
        // auto-unpack ORM channels, so the shader applies AO/roughness itself.
        var groundOrm = LoadTex(groundDef.TextureSet, "orm");
        if (groundOrm != null)
        {
            mat.SetShaderParameter("ground_orm", groundOrm);
            // Shader switches are passed as floats, 1 for on and 0 for off, and each branch sets
            // one so the shader never depends on an unset flag.
            mat.SetShaderParameter("ground_orm_on", 1f);
        }
        else
        {
            mat.SetShaderParameter("ground_orm_on", 0f);
        }
        // Quality tier: High adds rock normal and ORM detail; other tiers stay single-albedo.
        if (_quality == VfxQuality.High)
        {
            // Rock normal and ORM detail are looked up only on High; every other tier forces both
            // flags off without touching the files.
            var rockNormal = LoadTex(rockDef.TextureSet, "normal");
            if (rockNormal != null) { mat.SetShaderParameter("rock_normal", rockNormal); mat.SetShaderParameter("rock_normal_on", 1f); }
            else mat.SetShaderParameter("rock_normal_on", 0f);
        }
        else
        {
            mat.SetShaderParameter("rock_normal_on", 0f);
        }
        if (_quality == VfxQuality.High)
        {
            var rockOrm = LoadTex(rockDef.TextureSet, "orm");
            if (rockOrm != null) { mat.SetShaderParameter("rock_orm", rockOrm); mat.SetShaderParameter("rock_orm_on", 1f); }
            else mat.SetShaderParameter("rock_orm_on", 0f);
        }
        else
        {
            mat.SetShaderParameter("rock_orm_on", 0f);
        }
        // Sand blend near the water level (flag-off when unavailable).
        var sandDef = _catalog.Get("sand");
        // Sand needs both a water level from the caller and a sand albedo map; if either is
        // missing, all three sand flags go off so sand normal or ORM can never be enabled without
        // sand itself.
        if (waterLevel.HasValue)
        {
            var sand = LoadTex(sandDef.TextureSet, "albedo");
            if (sand != null)
            {
                mat.SetShaderParameter("sand_albedo", sand);
                mat.SetShaderParameter("sand_on", 1f);
                mat.SetShaderParameter("water_level", waterLevel.Value);
                mat.SetShaderParameter("sand_roughness", sandDef.Roughness);
                // Tints are pulled halfway toward white when a texture is present, so a tint of
                // (0.8, 0.6, 0.4) becomes (0.9, 0.8, 0.7) and the albedo map keeps its own detail.
                mat.SetShaderParameter("sand_tint", new Color(sandDef.Tint.X, sandDef.Tint.Y, sandDef.Tint.Z, 1f).Lerp(Colors.White, 0.5f));
                mat.SetShaderParameter("sand_uv", sandDef.UvScale);
                if (_quality == VfxQuality.High)
                {
                    var n = LoadTex(sandDef.TextureSet, "normal");
                    if (n != null) { mat.SetShaderParameter("sand_normal", n); mat.SetShaderParameter("sand_normal_on", 1f); }
                    else mat.SetShaderParameter("sand_normal_on", 0f);
                }
                else
                {
                    mat.SetShaderParameter("sand_normal_on", 0f);
                }
                if (_quality == VfxQuality.High)
                {
                    var orm = LoadTex(sandDef.TextureSet, "orm");
                    if (orm != null) { mat.SetShaderParameter("sand_orm", orm); mat.SetShaderParameter("sand_orm_on", 1f); }
                    else mat.SetShaderParameter("sand_orm_on", 0f);
                }
                else
                {
                    mat.SetShaderParameter("sand_orm_on", 0f);
                }
            }
            else
            {
                mat.SetShaderParameter("sand_on", 0f);
                mat.SetShaderParameter("sand_normal_on", 0f);
                mat.SetShaderParameter("sand_orm_on", 0f);
            }
        }
        else
        {
            mat.SetShaderParameter("sand_on", 0f);
            mat.SetShaderParameter("sand_normal_on", 0f);
            mat.SetShaderParameter("sand_orm_on", 0f);
        }
        // Tints and UV scales for ground and rock are set on every successful build, whatever the
        // quality tier.
        mat.SetShaderParameter("ground_tint", new Color(groundDef.Tint.X, groundDef.Tint.Y, groundDef.Tint.Z, 1f).Lerp(Colors.White, 0.5f));
        mat.SetShaderParameter("rock_tint", new Color(rockDef.Tint.X, rockDef.Tint.Y, rockDef.Tint.Z, 1f).Lerp(Colors.White, 0.5f));
        mat.SetShaderParameter("ground_uv", groundDef.UvScale);
        mat.SetShaderParameter("rock_uv", rockDef.UvScale);
        return mat;
    }

    /// Road riding surface: asphalt set + the ground set as a dirt blend (soft
    /// dirt over biome terrain so the road reads as carved through, not a stamp).
    /// Returns null when the asphalt set is missing — caller keeps its fallback.
    public ShaderMaterial? RoadSurface()
    {
        var road = _catalog.Get("road");
        var ground = _catalog.Get("terrain");
        var tint = new Color(road.Tint.X, road.Tint.Y, road.Tint.Z, 1f);
        var asphalt = LoadTex(road.TextureSet, "albedo");
        // Only the asphalt albedo is required; the normal and ORM maps below are just left unset
        // when absent, with no flag to turn them off.
        if (asphalt == null) return null;

        var mat = new ShaderMaterial { Shader = RoadShader };
        mat.SetShaderParameter("road_albedo", asphalt);
        var roadNormal = LoadTex(road.TextureSet, "normal");
        if (roadNormal != null) mat.SetShaderParameter("road_normal", roadNormal);
        // ORM sampled raw — the asphalt ORM carries AO/roughness (its metallic
        // channel is dead); the shader applies them itself.
        var roadOrm = LoadTex(road.TextureSet, "orm");
        if (roadOrm != null) mat.SetShaderParameter("road_orm", roadOrm);
        mat.SetShaderParameter("road_tint", tint.Lerp(Colors.White, 0.5f));
        mat.SetShaderParameter("road_uv", road.UvScale);
        mat.SetShaderParameter("road_roughness", road.Roughness);

        // Soft biome-ground blend. Absent terrain set simply
        // leaves the plain asphalt.
        var groundAlbedo = LoadTex(ground.TextureSet, "albedo");
        if (groundAlbedo != null)
        {
            mat.SetShaderParameter("dirt_albedo", groundAlbedo);
            mat.SetShaderParameter("dirt_on", 1f);
            // The dirt tint moves two thirds of the way to white, paler than the other tints: a
            // channel of 0.4 becomes about 0.80.
            mat.SetShaderParameter("dirt_tint", new Color(ground.Tint.X, ground.Tint.Y, ground.Tint.Z, 1f).Lerp(Colors.White, 0.66f));
            mat.SetShaderParameter("dirt_uv", ground.UvScale);
        }
        else
        {
            // A missing ground albedo turns the dirt blend off and leaves plain asphalt rather
            // than failing the whole road material.
            mat.SetShaderParameter("dirt_on", 0f);
        }
        return mat;
    }

    /// Wind-animated foliage ShaderMaterial for the TREE canopy: wind bend + ORM
    /// roughness + alpha-cutout.
    public ShaderMaterial Foliage(Vector2 windDir, float windStrength)
    {
        // Not cached: each call gets its own material carrying the wind direction and strength it
        // was given.
        var def = _catalog.Get("canopy");
        var mat = new ShaderMaterial { Shader = FoliageShader };
        var albedo = LoadTex(def.TextureSet, "albedo");
        var tint = new Color(def.Tint.X, def.Tint.Y, def.Tint.Z, 1f);
        if (albedo != null)
        {
            mat.SetShaderParameter("albedo_tex", albedo);
            mat.SetShaderParameter("albedo_on", 1f);
            mat.SetShaderParameter("tint", tint.Lerp(Colors.White, 0.5f));
        }
        else
        {
            mat.SetShaderParameter("albedo_on", 0f);
            // With no albedo map the raw tint is passed unlightened, because it serves as the flat
            // canopy colour rather than a multiplier over a texture.
            mat.SetShaderParameter("tint", tint);
        }
        var orm = LoadTex(def.TextureSet, "orm");
        if (orm != null)
        {
            mat.SetShaderParameter("orm_tex", orm);
            mat.SetShaderParameter("orm_on", 1f);
        }
        else
        {
            mat.SetShaderParameter("orm_on", 0f);
        }
        mat.SetShaderParameter("roughness_val", def.Roughness);
        mat.SetShaderParameter("uv_scale", def.UvScale);
        mat.SetShaderParameter("wind_dir", windDir);
        mat.SetShaderParameter("wind_strength", windStrength);
        return mat;
    }

    private StandardMaterial3D Build(MaterialDef def, bool doubleSided)
    {
        // Back-face culling is used unless double-sided is asked for, in which case culling is
        // disabled so both faces render.
        var mat = new StandardMaterial3D
        {
            Roughness = def.Roughness,
            Metallic = def.Metallic,
            CullMode = doubleSided ? BaseMaterial3D.CullModeEnum.Disabled : BaseMaterial3D.CullModeEnum.Back,
        };
        var albedo = LoadTex(def.TextureSet, "albedo");
        if (albedo == null)
        {
            // A warning is pushed only when a set name exists but its albedo file does not; an
            // empty set name falls back to the flat tint silently.
            if (!string.IsNullOrEmpty(def.TextureSet))
                GD.PushWarning($"[materials] texture set '{def.TextureSet}' missing — '{def.Key}' falls back to its flat tint");
            mat.AlbedoColor = new Color(def.Tint.X, def.Tint.Y, def.Tint.Z, 1f);
            // Returning here means a flat-tinted material never looks for normal or ORM maps, even
            // if they exist.
            return mat;
        }

        // Textured: white-dominant tint keeps the biome identity over the albedo map.
        mat.AlbedoTexture = albedo;
        mat.AlbedoColor = new Color(def.Tint.X, def.Tint.Y, def.Tint.Z, 1f).Lerp(Colors.White, 0.5f);
        // Only the U and V axes take the catalog scale; the third component stays 1.
        mat.Uv1Scale = new Vector3(def.UvScale, def.UvScale, 1f);
        mat.TextureFilter = _quality == VfxQuality.High
            ? BaseMaterial3D.TextureFilterEnum.LinearWithMipmapsAnisotropic
            : BaseMaterial3D.TextureFilterEnum.LinearWithMipmaps;

        var normal = LoadTex(def.TextureSet, "normal");
        if (normal != null)
        {
            mat.NormalEnabled = true;
            mat.NormalTexture = normal;
            mat.NormalScale = def.NormalStrength;
        }
        // One ORM texture fills three material slots, each reading its own channel: red for
        // occlusion, green for roughness, blue for metallic.
        var orm = LoadTex(def.TextureSet, "orm"); // R=AO, G=rough, B=metallic (linear)
        if (orm != null)
        {
            mat.AOEnabled = true;
            mat.AOTexture = orm;
            mat.AOTextureChannel = BaseMaterial3D.TextureChannel.Red;
            mat.RoughnessTexture = orm;
            mat.RoughnessTextureChannel = BaseMaterial3D.TextureChannel.Green;
            mat.MetallicTexture = orm;
            mat.MetallicTextureChannel = BaseMaterial3D.TextureChannel.Blue;
        }
        return mat;
    }

    private static Texture2D? LoadTex(string set, string map)
    {
        // An empty or null set name short-circuits to null before any path is built.
        if (string.IsNullOrEmpty(set)) return null;
        var path = $"res://content/textures/{set}/{map}.png";
        // Checking Exists first means a missing map yields null and no load error; found textures
        // are reused from Godot's resource cache.
        return ResourceLoader.Exists(path) ? ResourceLoader.Load<Texture2D>(path, null, ResourceLoader.CacheMode.Reuse) : null;
    }
}
