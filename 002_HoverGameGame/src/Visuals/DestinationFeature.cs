using Godot;
using HoverGame.Core.Content;
using HoverGame.Core.Settings;
using HoverGame.Core.Simulation;

namespace HoverGame.Game.Visuals;

/// <summary>
/// The open-course terminus — a wall-less garage bay beyond the centreline's end
/// (<c>AppliesTo</c> = the course is open and has an end). The garage prop is used when its
/// mesh loads; otherwise a hand-built bay stands in for it.
/// </summary>
public sealed class DestinationFeature : IWorldFeature
{
    public bool AppliesTo(TrackData track) => !track.Loop && track.Waypoints.Count >= 2;

    public void Build(in WorldBuildContext ctx)
    {
        var (parent, track, quality) = (ctx.Parent, ctx.Track, ctx.Quality);
        if (track.Loop || track.Waypoints.Count < 2) return;
        var field = new HeightField(track.Terrain);

        // The geometric end of the centreline and the run direction into it (its last step).
        var end = track.Waypoints[track.Waypoints.Count - 1];
        var prev = track.Waypoints[track.Waypoints.Count - 2];
        var runDir = new Vector3(end.X - prev.X, 0, end.Z - prev.Z);
        runDir = runDir.LengthSquared() > 1e-6f ? runDir.Normalized() : Vector3.Forward;
        var aside = new Vector3(-runDir.Z, 0, runDir.X);             // across-run, flattened
        var pos = new Vector3(end.X, 0, end.Z)
                  + runDir * 26f + aside * (track.Width * 0.5f + 4f);   // 26 m past, off to the side
        pos.Y = track.RoadIsCollider ? end.Y : field.Height(pos.X, pos.Z);

        var root = new Node3D                                   // yawed along the run
        { Position = pos, Rotation = new Vector3(0, Mathf.Atan2(runDir.X, runDir.Z), 0) };
        parent.AddChild(root);

        // The garage prop when its mesh loads (via PropLibrary), else the hand-built
        // fallback below.
        if (new PropLibrary().TryGet("garage", out var gMesh, out var gCal))
        {
            // Scaled to the bay's footprint, then the prop's own calibration.
            root.AddChild(RaceSceneBuilder.Cull(new MeshInstance3D
            { Mesh = gMesh,
              Transform = new Transform3D(Basis.Identity.Scaled(new Vector3(16.0f, 5.5f, 12.0f)),
                               new Vector3(0f, 3.15f, 0f)) * gCal }, quality));
        }
        else
        {
        // A big industrial garage bay: concrete apron and walls, a dark steel roof and an amber
        // sensor bar over the exit — clearly "THE END", clearly NOT a checkpoint.
        var concrete = new StandardMaterial3D
        { AlbedoColor = new Color(0.34f, 0.33f, 0.31f, 1), Roughness = 0.95f };
        var steel = new StandardMaterial3D
        { AlbedoColor = new Color(0.20f, 0.20f, 0.21f, 1), Roughness = 0.8f, Metallic = 0.3f };
        var steelDark = new StandardMaterial3D
        { AlbedoColor = new Color(0.16f, 0.17f, 0.19f, 1), Roughness = 0.85f, Metallic = 0.25f };
        var asphalt = new StandardMaterial3D
        { AlbedoColor = new Color(0.26f, 0.26f, 0.25f, 1), Roughness = 0.98f };
        var amber = new StandardMaterial3D
        { AlbedoColor = new Color(0.95f, 0.38f, 0.12f, 1), EmissionEnabled = true,
          Emission = new Color(0.95f, 0.30f, 0.08f, 1), EmissionEnergyMultiplier = 1.6f,
          ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded };

        // Apron + parking recess.
        Part(new Vector3(17, 0.4f, 13), new Vector3(0, 0.2f, 0), concrete);
        Part(new Vector3(19, 0.25f, 6), new Vector3(0, 0.12f, -9.5f), asphalt);

        // U-wall (open toward the track, -Z): back wall + two side walls, raised to 5.5 m.
        float h = 5.5f;
        float top = h + 0.4f;
        Part(new Vector3(0.5f, h, 12), new Vector3(-7.75f, h / 2f + 0.4f, 0),
             concrete);
        Part(new Vector3(0.5f, h, 12), new Vector3(7.75f, h / 2f + 0.4f, 0), concrete);
        Part(new Vector3(16, h, 0.5f), new Vector3(0, h / 2f + 0.4f, 5.75f), concrete);

        // Corner posts.
        foreach (float sx in new float[] { -1, 1 })
            foreach (float sz in new float[] { -1, 1 })
                Part(new Vector3(0.7f, 6f, 0.7f), new Vector3(sx * 8f, 3.4f, sz * 6f), steel);
        // Dark steel pitched roof over the whole bay.
        root.AddChild(RaceSceneBuilder.Cull(new MeshInstance3D
        { Mesh = new PrismMesh { Size = new Vector3(17.4f, 2.4f, 13.4f) },
          MaterialOverride = steelDark,
          Position = new Vector3(0, top + 1.2f, 0) }, quality));
        // Lintel over the exit with the amber sensor tube beneath it.
        Part(new Vector3(16, 1.1f, 0.5f), new Vector3(0, 5.35f, -5.75f), concrete);         // lintel
        Part(new Vector3(15, 0.18f, 0.18f), new Vector3(0, 4.65f, -5.95f), amber);          // sensor tube
        // Big "FINISH" wordmark above the open side, facing the inbound cars.
        root.AddChild(new Label3D
        {
            Text = "FINISH",
            FontSize = 128,
            Modulate = new Color(1.0f, 0.55f, 0.18f, 1),
            OutlineModulate = new Color(0, 0, 0, 0.9f), OutlineSize = 24,
            PixelSize = 0.012f,
            Position = new Vector3(0, top + 0.8f, -7.4f),
            RotationDegrees = new Vector3(0, 180, 0),   // face the inbound cars
            DoubleSided = true,
        });

        // Beacon mast with the finish beacon on top.
        float mastH = 10f;
        Part(new Vector3(0.35f, mastH, 0.35f), new Vector3(9.6f, mastH / 2f + 0.4f, -6.5f), steel);
        root.AddChild(new FinishBeacon
        {
            Position = new Vector3(9.6f, mastH + 0.4f, -6.5f), HighVfx = quality == VfxQuality.High,
        });
        }   // end fallback prop art

        // Warm interior glow marks the garage as the end of the course; it shows on both the
        // prop and the fallback bay.
        if (quality == VfxQuality.High)
            root.AddChild(new OmniLight3D
            {
                Position = new Vector3(0, 3.2f, 0),
                LightColor = new Color(1.0f, 0.75f, 0.45f, 1), LightEnergy = 2.2f, OmniRange = 22,
            });

        // One box of the bay, parented to the bay root.
        void Part(Vector3 size, Vector3 at, Material mat)
            => root.AddChild(RaceSceneBuilder.Cull(new MeshInstance3D
            { Mesh = new BoxMesh { Size = size }, MaterialOverride = mat, Position = at }, quality));
    }
}
