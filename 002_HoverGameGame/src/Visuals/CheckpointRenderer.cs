/*
 * Builds the 3D markers for race gates and animates them each frame. AddGate places either two
 * ground posts joined by a glowing beam, or two floating buoys on water, and records one lamp
 * material and one finish flag per gate. Sync recolors those lamps from the list of next gate
 * indices. _Process moves buoys with the water level and the sampled sea surface, and tilts them
 * with it. SetSeaTick and SetWaterLevel supply the sea time and water height that _Process reads.
 */
using System;
using System.Collections.Generic;
using Godot;
using HoverGame.Core.Content;

namespace HoverGame.Game.Visuals;

/// <summary>
/// Gateway visualization: post stacks and a glow beam over the gate span. The next gate is green, the
/// other gates are blue, and the finish is gold when it is next and pale green otherwise.
/// Over water, buoys replace the posts.
/// </summary>
public sealed partial class CheckpointRenderer : Node3D
{
    // Shared meshes and materials; each gate creates its own lamp material.
    static readonly CylinderMesh PostMesh = new CylinderMesh
    {
        TopRadius = 0.35f, BottomRadius = 0.55f, Height = 1f, RadialSegments = 8
    };

    static readonly SphereMesh LampMesh = new SphereMesh
    {
        Radius = 0.85f, Height = 1.7f, RadialSegments = 12, Rings = 7
    };

    static readonly BoxMesh BeamMesh = new BoxMesh {Size = Vector3.One};
    static readonly CylinderMesh BuoyMesh = new CylinderMesh
    {
        TopRadius = 0f, BottomRadius = 1.5f, Height = 2.8f, RadialSegments = 12
    };

    static readonly StandardMaterial3D PostMat = new StandardMaterial3D
    {
        AlbedoColor = new Color(0.17f, 0.18f, 0.21f), Metallic = 0.5f, Roughness = 0.5f
    };

    static readonly StandardMaterial3D BuoyMat = new StandardMaterial3D
    {
        AlbedoColor = new Color(0.92f, 0.45f, 0.08f), Roughness = 0.6f
    };

    static readonly Color Green = new Color(0.25f, 1f, 0.45f);
    static readonly Color Gold = new Color(1f, 0.82f, 0.2f);
    static readonly Color Blue = new Color(0.3f, 0.55f, 1f);
    static readonly Color FinishIdle = new Color(0.4f, 0.95f, 0.55f);

    /// <summary>
    /// These two lists are parallel and indexed by the order of AddGate calls. Sync matches gate
    /// indices against them, so gates must be added in course order.
    /// </summary>
    readonly List<StandardMaterial3D> _lights = new List<StandardMaterial3D>();
    readonly List<bool> _finish = new List<bool>();
    readonly List<Buoy> _buoys = new List<Buoy>();

    /// <summary>Set by the scene builder. The same <see cref="WaterData"/> that drives buoancy.</summary>
    public WaterData? Water { get; set; }
    /// <summary>
    /// The sea tick passed to SeaVisualCrest together with SeaDt, so buoy motion follows the tick
    /// set from outside rather than frame time.
    /// </summary>
    long _seaTick;
    const float SeaDt = 1f / 60f;

    // Height of the buoy pivot above the seabed when the water is too shallow to float it.
    const float FloatDraft = 1.5f;
    const float PostHeight = 7.5f;
    const float TiltEps = 2f;
    const float TiltExaggerate = 2.2f;
    const float MaxTilt = 0.2f;

    /// <summary>
    /// NegativeInfinity means not yet set. The first over-water gate seeds it unless SetWaterLevel
    /// has already run.
    /// </summary>
    float _liveWaterLevel = float.NegativeInfinity;

    public void SetSeaTick(long tick)
    {
        _seaTick = tick;
    }

    public void SetWaterLevel(float level)
    {
        _liveWaterLevel = level;
    }

    /// <summary>Adds one centerline gate, already laid out in world space.</summary>
    public void AddGate(
        Vector3 center,
        Vector3 across,
        float halfSpan,
        bool overWater,
        float waterLevel,
        bool isFinish,
        float waveAmp = 0.5f, // Playback only; it tells the buoy the hover-lift amplitude to follow.
        float seabedY = float.NegativeInfinity // The seafloor at this gate; NegativeInfinity means “unknown”.
    )
    {
        // A new material per gate lets Sync color and pulse each gate on its own; the beam and
        // both lamps of a gate share it.
        var lampMat = new StandardMaterial3D
        {
            AlbedoColor = Blue,
            EmissionEnabled = true,
            Emission = Blue,
            EmissionEnergyMultiplier = 0.8f
        };

        Vector3 dir = across.Normalized();

        if (overWater)
        {
            // The two ends of the gate, at ±halfSpan along the normalized across direction, which
            // ignores the across Y component.
            Span<float> side = stackalloc float[] {-halfSpan, halfSpan};
            for (int i = 0; i < side.Length; i++)
            {
                float s = side[i];
                var at = new Vector3(
                    center.X + (dir.X * s), waterLevel, center.Z + (dir.Z * s));

                // --- Buoy: The pivot you want to tilt is in the middle, at the float point. ---
                var buoyPivot = new Node3D {Position = at};
                AddChild(buoyPivot);

                var buoy = new MeshInstance3D {Mesh = BuoyMesh};
                buoy.MaterialOverride = BuoyMat;
                // The mesh sits just below the pivot so the float point stays at the pivot's
                // height, which _Process moves.
                buoy.Position = new Vector3(0f, -0.1f, 0f);
                buoyPivot.AddChild(buoy);

                var stick = new MeshInstance3D {Mesh = PostMesh};
                stick.MaterialOverride = PostMat;
                stick.Position = new Vector3(0f, 2.2f, 0f);
                stick.Scale = new Vector3(0.45f, 3.4f, 0.45f);
                buoyPivot.AddChild(stick);

                var lamp = new MeshInstance3D {Mesh = LampMesh};
                lamp.MaterialOverride = lampMat;
                lamp.Position = new Vector3(0f, 4.2f, 0f);
                buoyPivot.AddChild(lamp);

                // The amplitude is clamped to 0.25..1.2 before it scales the tilt exaggeration in
                // _Process.
                _buoys.Add(new Buoy
                {
                    Pivot = buoyPivot,
                    Base = at,
                    Seabed = seabedY,
                    Amp = Mathf.Clamp(waveAmp, 0.25f, 1.2f)
                });
            }

            if (float.IsNegativeInfinity(_liveWaterLevel))
            {
                _liveWaterLevel = waterLevel;
            }
        }
        else
        {
            Span<float> side = stackalloc float[] {-halfSpan, halfSpan};
            for (int i = 0; i < side.Length; i++)
            {
                float s = side[i];
                var at = new Vector3(
                    center.X + (dir.X * s), center.Y, center.Z + (dir.Z * s));

                var post = new MeshInstance3D {Mesh = PostMesh};
                post.MaterialOverride = PostMat;
                // PostMesh is 1 unit tall and centered, so scaling it by PostHeight and raising it
                // by half puts its base on the ground.
                post.Position = at + new Vector3(0f, PostHeight / 2f, 0f);
                post.Scale = new Vector3(0.7f, PostHeight, 0.7f);
                AddChild(post);

                var lamp = new MeshInstance3D {Mesh = LampMesh};
                lamp.MaterialOverride = lampMat;
                lamp.Position = at + new Vector3(0f, PostHeight + 0.4f, 0f);
                AddChild(lamp);
            }

            // The beam basis stretches the unit box to the full gate width along dir, 0.55 thick
            // vertically and along the track. It is centered at lamp height, so it joins the two
            // lamps.
            Vector3 along = dir.Cross(Vector3.Up).Normalized();
            var basis = new Basis(dir * (2f * halfSpan), Vector3.Up * 0.55f, along * 0.55f);
            var beamPos = new Vector3(center.X, center.Y + PostHeight + 0.4f, center.Z);

            var beam = new MeshInstance3D {Mesh = BeamMesh};
            beam.MaterialOverride = lampMat;
            beam.Transform = new Transform3D(basis, beamPos);
            AddChild(beam);
        }

        _lights.Add(lampMat);
        _finish.Add(isFinish);
    }

    public void Sync(IReadOnlyList<int> nextGates)
    {
        // The pulse swings from 0.35 to 1.05 at 4 rad/s, about once every 1.57 s, so the next
        // gate's energy ranges from about 0.91 to 2.73.
        float pulse = 0.7f + (0.35f * Mathf.Sin((Time.GetTicksMsec() / 1000f) * 4f));
        for (int i = 0; i < _lights.Count; i++)
        {
            bool isNext = false;
            // This is a linear search; more than one gate can be marked as next at once.
            for (int n = 0; n < nextGates.Count; n++)
            {
                if (nextGates[n] == i)
                {
                    isNext = true;
                    break;
                }
            }

            Color color = isNext
                ? (_finish[i] ? Gold : Green)
                : (_finish[i] ? FinishIdle : Blue);
            _lights[i].AlbedoColor = color;
            _lights[i].Emission = color;
            _lights[i].EmissionEnergyMultiplier =
                isNext ? 2.6f * pulse : (_finish[i] ? 1.5f : 0.8f);
        }
    }

    public override void _Process(double delta)
    {
        if (_buoys.Count == 0)
        {
            return;
        }

        float level = _liveWaterLevel;
        // This smoothing factor gives about 0.1 at 60 fps, so the tilt closes 10% of the remaining
        // gap each frame. Frames of 1/6 s or longer snap straight to the target.
        float k = Mathf.Min(1f, (float) delta * 6f);
        foreach (Buoy b in _buoys)
        {
            // With an unknown seabed (NegativeInfinity), floatY is also negative infinity, so the
            // buoy counts as over water whenever the level is finite. The 0.05 margin keeps a buoy
            // resting on the seabed until the water clears its float point.
            float floatY = b.Seabed + FloatDraft;
            bool overWater = level > floatY + 0.05f;

            float targetX = 0f;
            float targetZ = 0f;

            if (overWater)
            {
                float y = 0f;
                WaterData? w = Water;
                if (w != null)
                {
                    y = RaceSceneBuilder.SeaVisualCrest(w, b.Base.X, b.Base.Z, _seaTick, SeaDt);
                    // These are central differences over 2·TiltEps = 4 units. For example, crests
                    // of +0.4 and −0.4 on either side give a slope of 0.8 / 4 = 0.2.
                    float dHx = (RaceSceneBuilder.SeaVisualCrest(w, b.Base.X + TiltEps, b.Base.Z, _seaTick, SeaDt)
                                 - RaceSceneBuilder.SeaVisualCrest(w, b.Base.X - TiltEps, b.Base.Z, _seaTick, SeaDt))
                                / (2f * TiltEps);
                    float dHz = (RaceSceneBuilder.SeaVisualCrest(w, b.Base.X, b.Base.Z + TiltEps, _seaTick, SeaDt)
                                 - RaceSceneBuilder.SeaVisualCrest(w, b.Base.X, b.Base.Z - TiltEps, _seaTick, SeaDt))
                                / (2f * TiltEps);
                    float exag = TiltExaggerate * b.Amp;
                    // Continuing the example with Amp 0.5, exag is 1.1 and 0.2 × 1.1 = 0.22, which
                    // is clamped to 0.2 rad. Slope along Z tips the buoy about X with its sign
                    // flipped, and slope along X tips it about Z.
                    targetX = Mathf.Clamp(-dHz * exag, -MaxTilt, MaxTilt);
                    targetZ = Mathf.Clamp(dHx * exag, -MaxTilt, MaxTilt);
                }

                b.Pivot.Position = new Vector3(b.Base.X, level + y, b.Base.Z);
            }
            else
            {
                // In shallow water the target tilt stays zero, so the buoy eases back upright
                // while it rests at the seabed.
                b.Pivot.Position = new Vector3(b.Base.X, floatY, b.Base.Z);
            }

            b.TiltX = Mathf.Lerp(b.TiltX, targetX, k);
            b.TiltZ = Mathf.Lerp(b.TiltZ, targetZ, k);
            b.Pivot.Basis = Basis.FromEuler(new Vector3(b.TiltX, 0f, b.TiltZ), EulerOrder.Yxz);
        }
    }

    /// <summary>
    /// This holds the per-buoy state; TiltX and TiltZ carry the smoothed angles from one frame to
    /// the next.
    /// </summary>
    sealed class Buoy
    {
        public Node3D Pivot = null!;
        public Vector3 Base;
        public float Seabed;
        public float Amp;

        public float TiltX;
        public float TiltZ;
    }
}
