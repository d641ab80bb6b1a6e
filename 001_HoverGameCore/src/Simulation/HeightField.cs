/*
 * Returns terrain height and normal at any (x, z). The height is the base height, plus an optional
 * bilinear heightmap, plus seeded sine-cosine octaves, minus every usable depression. The
 * constructor validates the heightmap, filters the depressions and builds the per-octave tables
 * once, so Height and Normal only read fields. IsFlat lets callers skip sampling when none of
 * these parts applies.
 */
using System;
using System.Numerics;
using HoverGame.Core.Content;

namespace HoverGame.Core.Simulation;





public sealed class HeightField
{
    private readonly TerrainData _terrain;
    private readonly HeightmapData _heightmap;


    private readonly TerrainDepression[] _depressions;


    private readonly float[] _cos, _sin, _phaseX, _phaseZ, _freq, _amp;
    private readonly float _weightSum;


    public bool IsFlat { get; }

    public float BaseHeight => _terrain.BaseHeight;

    public HeightField(TerrainData terrain)
    {
        _terrain = terrain ?? new TerrainData();
        var hm = _terrain.Heightmap;
        // A heightmap is used only when its sample count equals Width × Depth. Otherwise it is
        // treated as absent, and indexing in SampleHeightmap stays in bounds.
        _heightmap = hm is not null && hm.Width > 0 && hm.Depth > 0
            && hm.Samples.Length == hm.Width * hm.Depth ? hm : null;

        var src = _terrain.Depressions;
        int live = 0;
        // The first pass counts the depressions with positive depth and wall so the array can be
        // sized exactly. The second pass copies them, dropping the rest.
        for (int i = 0; i < src.Count; i++)
            if (src[i].Depth > 0f && src[i].Wall > 0f) live++;
        _depressions = live == 0 ? [] : new TerrainDepression[live];
        for (int i = 0, o = 0; i < src.Count; i++)
            if (src[i].Depth > 0f && src[i].Wall > 0f) _depressions[o++] = src[i];

        IsFlat = _heightmap is null && (_terrain.Amplitude <= 0f || _terrain.Octaves <= 0) && _depressions.Length == 0;

        // At least one octave is allocated even when Octaves is 0. The tables are still built, but
        // ParametricUndulation returns 0 in that case.
        int n = Math.Max(1, _terrain.Octaves);
        _cos = new float[n]; _sin = new float[n];
        _phaseX = new float[n]; _phaseZ = new float[n];
        _freq = new float[n]; _amp = new float[n];


        float w = 0f;
        for (int o = 0; o < n; o++)
        {
            float angle = Hash01(_terrain.Seed, o * 3 + 0) * MathF.Tau;
            _cos[o] = MathF.Cos(angle);
            _sin[o] = MathF.Sin(angle);
            _phaseX[o] = Hash01(_terrain.Seed, o * 3 + 1) * MathF.Tau;
            _phaseZ[o] = Hash01(_terrain.Seed, o * 3 + 2) * MathF.Tau;
            // Each octave doubles the frequency and halves the weight. With 3 octaves the weights
            // are 1, 0.5 and 0.25, summing to 1.75.
            _freq[o] = _terrain.Frequency * MathF.Pow(2f, o);
            _amp[o] = MathF.Pow(0.5f, o);
            w += _amp[o];
        }
        // Dividing by the weight sum keeps the undulation within ±Amplitude, because each sin·cos
        // term is at most 1 in magnitude.
        _weightSum = w > 0f ? w : 1f;
    }



    public float Height(float x, float z)
    {
        float h;
        if (_heightmap != null)
            h = _terrain.BaseHeight + SampleHeightmap(x, z) + ParametricUndulation(x, z);
        else if (_terrain.Amplitude <= 0f || _terrain.Octaves <= 0)
            h = _terrain.BaseHeight;
        else
            h = _terrain.BaseHeight + ParametricUndulation(x, z);

        for (int i = 0; i < _depressions.Length; i++)
            h -= _depressions[i].DepthAt(x, z);
        return h;
    }

    private float ParametricUndulation(float x, float z)
    {
        if (_terrain.Amplitude <= 0f || _terrain.Octaves <= 0) return 0f;
        float sum = 0f;
        for (int o = 0; o < _freq.Length; o++)
        {

            // Rotates the sample point by the octave's seeded angle, so ridges of different
            // octaves do not line up with the axes or with each other.
            float u = x * _cos[o] - z * _sin[o];
            float v = x * _sin[o] + z * _cos[o];
            sum += _amp[o] * MathF.Sin(_freq[o] * u + _phaseX[o]) * MathF.Cos(_freq[o] * v + _phaseZ[o]);
        }
        return _terrain.Amplitude * (sum / _weightSum);
    }







    private float SampleHeightmap(float x, float z)
    {
        var hm = _heightmap;
        // Clamping extends the edge samples outward, so positions off the grid read the nearest
        // border value. Example: origin 0, spacing 2 and x = 3 give fx 1.5, which blends columns 1
        // and 2 at dx 0.5.
        float fx = Math.Clamp((x - hm.OriginX) / hm.Spacing, 0f, hm.Width - 1f);
        float fz = Math.Clamp((z - hm.OriginZ) / hm.Spacing, 0f, hm.Depth - 1f);

        int ix = (int)MathF.Floor(fx), iz = (int)MathF.Floor(fz);
        int ix1 = Math.Min(ix + 1, hm.Width - 1), iz1 = Math.Min(iz + 1, hm.Depth - 1);
        float dx = fx - ix, dz = fz - iz;

        var s = hm.Samples; int w = hm.Width;
        float h00 = s[iz * w + ix], h10 = s[iz * w + ix1], h01 = s[iz1 * w + ix], h11 = s[iz1 * w + ix1];

        float bx0 = h00 + (h10 - h00) * dx;
        float bx1 = h01 + (h11 - h01) * dx;
        return bx0 + (bx1 - bx0) * dz;
    }



    /// <summary>
    /// Uses central differences one unit apart, so hx and hz are the slopes per unit, and (-hx, 1,
    /// -hz) is perpendicular to the surface.
    /// </summary>
    public Vector3 Normal(float x, float z)
    {
        if (IsFlat) return Vector3.UnitY;
        float hx = Height(x + 0.5f, z) - Height(x - 0.5f, z);
        float hz = Height(x, z + 0.5f) - Height(x, z - 0.5f);
        return Vector3.Normalize(new Vector3(-hx, 1f, -hz));
    }

    private static float Hash01(uint seed, int i)
    {
        uint x = seed * 747796405u + (uint)(i * unchecked((int)2891336453u));
        x ^= x >> 15; x *= 0x85EBCA77u;
        x ^= x >> 13; x *= 0xC2B2AE3Du;
        x ^= x >> 16;
        return (x & 0xFFFFFFu) / 16777216f;
    }
}
