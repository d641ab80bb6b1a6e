using Godot;
using System.Collections.Generic;
using Content = HoverGame.Core.Content;
using Settings = HoverGame.Core.Settings;
using Sim = HoverGame.Core.Simulation;

namespace HoverGame.Game.Visuals;

/// <summary>Distant backdrop around the course: a mountain ring, left open
/// toward the sea on coast tracks, and a cluster of background towers
/// otherwise.</summary>
public sealed class BackdropFeature : IWorldFeature
{
    private const int HeadingProbes = 32;

    public bool AppliesTo(Content.TrackData track) =>
        track.Waypoints.Count > 0 && track.Backdrop != Content.BackdropStyle.None;

    public void Build(in WorldBuildContext ctx)
    {
        Node parent = ctx.Parent; Content.TrackData track = ctx.Track;
        if (track.Waypoints.Count == 0 || track.Backdrop == Content.BackdropStyle.None) return;

        // Centered on the course, just outside its footprint.
        System.Numerics.Vector3 first = track.Waypoints[0];
        float minX = first.X, maxX = first.X, minZ = first.Z, maxZ = first.Z;
        foreach (System.Numerics.Vector3 w in track.Waypoints)
        { minX = Mathf.Min(minX, w.X); maxX = Mathf.Max(maxX, w.X);
          minZ = Mathf.Min(minZ, w.Z); maxZ = Mathf.Max(maxZ, w.Z); }
        var center = new Vector3((minX + maxX) * 0.5f, 0f, (minZ + maxZ) * 0.5f);
        float extent = Mathf.Max(maxX - minX, maxZ - minZ) * 0.5f + 230f;

        // A coast faces the sea: the wall is omitted over an arc centred
        // on the bearing where the ground at the ring is lowest.
        const float seaArc = 1.4f; // half-width of the omitted arc, radians
        bool coast = track.Backdrop == Content.BackdropStyle.Coast;
        float seaward = 0f;
        if (coast)
        {
            var field = new Sim.HeightField(track.Terrain);
            float best = float.MaxValue;
            for (int i = 0; i < HeadingProbes; i++)
            {
                float a = i / (float)HeadingProbes * Mathf.Tau;
                float h = field.Height(center.X + Mathf.Cos(a) * extent,
                    center.Z + Mathf.Sin(a) * extent);
                if (h < best) { best = h; seaward = a; }
            }
        }
        RaceSceneBuilder.BuildMountainRange(parent, center, extent,
            bearing => coast && Mathf.Abs(Mathf.AngleDifference(bearing, seaward)) < seaArc);
        if (coast) return;
        // A cluster of background towers near the ring — the far
        // silhouette the player reads the course against.
        var towers = new List<Transform3D>();
        Vector3 towerCentre = center + new Vector3(Mathf.Cos(0.7f), 0f, Mathf.Sin(0.7f)) * extent * 0.95f;
        for (int i = 0; i < 16; i++)
        {
            float dx = (i % 4 - 1.5f) * 26f + (RaceSceneBuilder.Hash01(i * 7 + 3) - 0.5f) * 14f;
            float dz = (i / 4 - 1.5f) * 26f + (RaceSceneBuilder.Hash01(i * 9 + 13) - 0.5f) * 14f;
            float height = Mathf.Lerp(45f, 150f, RaceSceneBuilder.Hash01(i * 11 + 1));
            float diam = Mathf.Lerp(12f, 22f, RaceSceneBuilder.Hash01(i * 13 + 7));
            towers.Add(RaceSceneBuilder.Scaled(
                new Vector3(diam, height, diam),
                towerCentre + new Vector3(dx, height * 0.5f - 8f, dz)));
        }
        parent.AddChild(RaceSceneBuilder.Batch(RaceSceneBuilder.UnitBox,
            new StandardMaterial3D { AlbedoColor = new Color(0.34f, 0.37f, 0.45f, 1f),
                Roughness = 0.85f, Metallic = 0.15f }, towers));
    }
}
