/*
 * Builds a rock cavern over every tunnel section of a track, placing all of its geometry in a
 * frame turned by the section's yaw and anchored at the terrain height under the section centre.
 * Box and Slab turn an (along, height, lateral) offset into a world position and add a mesh under
 * the context's parent. The hash function Hsh drives every per-rib and per-detail variation, so
 * the same track rebuilds identically. Walls and roof come first, then ribs, buttresses and
 * boulders, then cones for stalactites, stalagmites and crystals, and last three mound massifs
 * trimmed around a clear tube.
 */
using Godot;
using HoverGame.Core.Content;
using HoverGame.Core.Settings;
using HoverGame.Core.Simulation;

namespace HoverGame.Game.Visuals;

/// <summary>
/// Underground caverns around the track tunnels: rock walls and roof, ribs, buttresses and boulders,
/// stalactites, stalagmites and faint crystal glints, flanked by outer mountain massifs.
/// </summary>
public sealed class TunnelFeature : IWorldFeature
{
    /// <summary>
    /// Only tracks with at least one tunnel section get a cavern.
    /// </summary>
    public bool AppliesTo(TrackData track) => track.TunnelSections.Count > 0;

    public void Build(in WorldBuildContext ctx)
    {
        // Deterministic hash noise in [0, 1).
        float Hsh(int seed)
        {
            // Fractional part of a scaled sine, so each integer seed maps to one fixed value; the
            // different offsets added to k at each call site give separate values for different
            // properties of the same rib.
            var t = Mathf.Sin(seed * 12.9898f + 4.1f) * 43758.5453f;
            return t - Mathf.Floor(t);
        }

        Node parent = ctx.Parent;
        TrackData track = ctx.Track;
        VfxQuality quality = ctx.Quality;

        // Repeats the AppliesTo test, so Build adds nothing when called on a track without tunnel
        // sections.
        if (track.TunnelSections.Count == 0) return;
        var field = new HeightField(track.Terrain);
        var rockMat = new StandardMaterial3D { AlbedoColor = new Color(0.10f, 0.10f, 0.13f, 1f), Roughness = 1.0f };
        var deadMat = new StandardMaterial3D { AlbedoColor = new Color(0.06f, 0.06f, 0.08f, 1f), Roughness = 1.0f };

        foreach (TunnelSection sec in track.TunnelSections)
        {
            float surfaceY = field.Height(sec.Position.X, sec.Position.Z);
            float yaw = Mathf.DegToRad(sec.YawDeg);
            float c = Mathf.Cos(yaw), s = Mathf.Sin(yaw);
            Vector3 axis = new(c, 0f, s), across = new(-s, 0f, c);
            // The basis columns are (axis, up, across), so a box's local X runs along the tunnel
            // and its local Z across it; every Size below reads (length along, height, depth
            // across).
            Basis oriented = new(axis, Vector3.Up, across);
            Vector3 origin = new(sec.Position.X, surfaceY, sec.Position.Z);

            // With Width 12, halfW is 6 and span is 8.5, and the walls' inner faces sit at ±span.
            float halfW = sec.Width * 0.5f;
            float span = halfW + 2.5f;                 // cavern half-width
            float ceilY = sec.Ceiling + 12f;           // cavern wall height

            // Offsets are measured from the section centre at its surface height, not from the
            // terrain under each box, so every box of a section shares one base level.
            void Box(Vector3 size, float along, float height, float lateral, StandardMaterial3D mat)
            {
                var mi = new MeshInstance3D
                {
                    Mesh = new BoxMesh { Size = size }, MaterialOverride = mat,
                    Position = origin + axis * along + Vector3.Up * height + across * lateral,
                    Basis = oriented,
                };
                parent.AddChild(RaceSceneBuilder.Cull(mi, quality));
            }
            // Same as Box, plus a roll about the tunnel axis that tilts the block within the
            // cross-section; opposite roll signs mirror the two sides.
            void Slab(Vector3 size, float along, float height, float lateral, float roll, StandardMaterial3D mat)
            {
                var mi = new MeshInstance3D
                {
                    Mesh = new BoxMesh { Size = size }, MaterialOverride = mat,
                    Position = origin + axis * along + Vector3.Up * height + across * lateral,
                    Basis = oriented * new Basis(Vector3.Right, roll),
                };
                parent.AddChild(RaceSceneBuilder.Cull(mi, quality));
            }

            // Cavern walls either side, the roof slab, and two slanted slabs under the roof.
            Box(new Vector3(sec.Length, ceilY, 14f), 0f, ceilY * 0.5f, span + 7f, rockMat);
            // Each 14-deep wall is centred at span+7, so its inner face lies at span and its outer
            // face at span+14; being ceilY tall and centred at ceilY/2, it runs from the base
            // level up to Ceiling+12.
            Box(new Vector3(sec.Length, ceilY, 14f), 0f, ceilY * 0.5f, -(span + 7f), rockMat);
            // The roof runs from Ceiling to Ceiling+10, and its 2*span+28 width reaches exactly to
            // both walls' outer faces.
            Box(new Vector3(sec.Length, 10f, 2f * span + 28f), 0f, sec.Ceiling + 5f, 0f, rockMat);
            Slab(new Vector3(sec.Length, 0.7f, 9.5f), 0f, sec.Ceiling - 2.8f, span - 2.6f, -0.85f, deadMat);
            Slab(new Vector3(sec.Length, 0.7f, 9.5f), 0f, sec.Ceiling - 2.8f, -(span - 2.6f), 0.85f, deadMat);

            // Ceiling ribs, rock buttresses on both walls and the odd boulder on the floor.
            int bridgeCount = Mathf.Max(6, Mathf.RoundToInt(sec.Length / 7f));
            // Length 70 gives round(10) = 10 ribs 7 apart; Length 20 rounds to 3 but is raised to
            // 6, about 3.33 apart. Each rib, buttress pair and boulder is centred in its slot at
            // -Length/2 + (k+0.5)*spacing.
            float bridgeSpacing = sec.Length / bridgeCount;
            // Because span is halfW+2.5, spanLen is always 2, so buttress depths range from 0.8 to
            // 2.
            float spanLen = span - (halfW + 0.5f);
            for (int k = 0; k < bridgeCount; k++)
            {
                float along = -sec.Length * 0.5f + (k + 0.5f) * bridgeSpacing;
                float ribY = sec.Ceiling + 0.6f + Hsh(k + 31) * 2.1f;
                // Ribs are 8% longer than their slot so neighbours overlap, and their width across
                // is cut by up to 5 by hash.
                Box(new Vector3(bridgeSpacing * 1.08f, 0.7f, 2f * (span - 4f) - Hsh(k + 41) * 5f), along, ribY, 0f, deadMat);

                float depthR = (0.4f + 0.6f * Hsh(k)) * spanLen;
                float depthL = (0.4f + 0.6f * Hsh(k + 97)) * spanLen;
                float heightR = sec.Ceiling * (0.4f + 0.55f * Hsh(k + 13));
                float heightL = sec.Ceiling * (0.4f + 0.55f * Hsh(k + 57));
                // A buttress's bottom is Hsh*(Ceiling-height) and its top lies one height above
                // that, so it always stays between the base level and Ceiling.
                float yR = heightR * 0.5f + Hsh(k + 5) * (sec.Ceiling - heightR);
                float yL = heightL * 0.5f + Hsh(k + 71) * (sec.Ceiling - heightL);
                // Centring at span - depth/2 with a box depth+1 deep makes the buttress reach
                // depth inward from the wall line and sink 0.5 into the wall.
                Box(new Vector3(bridgeSpacing * 1.06f, heightR, depthR + 1f), along, yR, span - depthR * 0.5f, deadMat);
                Box(new Vector3(bridgeSpacing * 1.06f, heightL, depthL + 1f), along, yL, -(span - depthL * 0.5f), deadMat);

                // A boulder appears only where this hash exceeds 0.55; even k puts it on the
                // +across side and odd k on the other, 1.2 inside the wall line.
                if (Hsh(k + 23) > 0.55f)
                {
                    float bside = k % 2 == 0 ? 1f : -1f;
                    float bh = 1.2f + Hsh(k + 29) * 1.6f;
                    Box(new Vector3(bridgeSpacing * 0.5f, bh, 1.2f + Hsh(k + 37) * 1.6f), along, bh * 0.5f, bside * (span - 1.2f), deadMat);
                }
            }
            // One glowing material is created per section and shared by all of its crystals.
            var glowMat = new StandardMaterial3D { AlbedoColor = new Color(0.45f, 0.62f, 0.72f, 1f),
                Emission = new Color(0.30f, 0.55f, 0.72f, 1f), EmissionEnabled = true, EmissionEnergyMultiplier = 2.6f };

            // Cave details — stalactites, stalagmites and glowing crystals.
            int stalCount = Mathf.Max(3, Mathf.RoundToInt(sec.Length / 11f));
            for (int k = 0; k < stalCount; k++)
            {
                // Detail slots are spaced by Length/stalCount, independent of the rib spacing;
                // Length 70 gives max(3, round(6.36)) = 6 slots.
                float along = -sec.Length * 0.5f + (k + 0.5f) * (sec.Length / stalCount);
                int side = k % 2 == 0 ? 1 : -1;
                // Stalactites alternate sides and hang 3 to 5 inside the wall line.
                float lat = side * (span - 3f - Hsh(k + 0) * 2f);

                // Stalactite — inverted cone hanging from the cavern roof.
                var stal = new MeshInstance3D
                {
                    Mesh = RaceSceneBuilder.UnitCone, MaterialOverride = deadMat,
                    Position = origin + axis * along + Vector3.Up * (sec.Ceiling - 0.2f) + across * lat,
                    Basis = (oriented * new Basis(Vector3.Right, Mathf.Pi)).Scaled(new Vector3(
                        1.1f + Hsh(k + 0), 2.6f + Hsh(k + 0 + 7) * 2.4f, 1.1f + Hsh(k + 0)))
                };
                // The π roll about the tunnel axis in the basis above turns the cone upside down,
                // and Hsh(k) sets both horizontal scales alike, so each stalactite keeps a round
                // cross-section.
                parent.AddChild(RaceSceneBuilder.Cull(stal, quality));

                // A stalagmite on the opposite wall.
                float latOpp = -side * (span - 1.6f);
                // The stalagmite is shifted along by 0.4 of the rib spacing rather than the slot
                // spacing, and has no height term, so it stands at the section's base level.
                var stgmt = new MeshInstance3D
                {
                    Mesh = RaceSceneBuilder.UnitCone, MaterialOverride = deadMat,
                    Position = origin + axis * (along + bridgeSpacing * 0.4f) + across * latOpp,
                    Basis = oriented.Scaled(new Vector3(1.3f + Hsh(k + 3), 2.3f + Hsh(k + 5) * 2f, 1.3f + Hsh(k + 3))),
                };
                parent.AddChild(RaceSceneBuilder.Cull(stgmt, quality));

                // Crystal accents on the walls — alternating sides.
                int cside = k % 2 == 0 ? 1 : -1;
                // cside always equals side, so each crystal is on the stalactite's wall, 0.7
                // inside it, at 34% to 64% of the ceiling height.
                var crystal = new MeshInstance3D
                {
                    Mesh = RaceSceneBuilder.UnitCone, MaterialOverride = glowMat,
                    Position = origin + axis * (along + bridgeSpacing * 0.25f) +
                               Vector3.Up * (sec.Ceiling * (0.34f + Hsh(k + 11) * 0.3f)) +
                               across * (cside * (span - 0.7f)),
                    Basis = oriented.Scaled(new Vector3(0.5f, 1.0f, 0.5f))
                };
                parent.AddChild(RaceSceneBuilder.Cull(crystal, quality));
            }

            // Outer mountain massifs around the caverns, trimmed clear of a tube around the tunnel.
            var massifMat = new StandardMaterial3D { VertexColorUseAsAlbedo = true, Roughness = 1.0f };
            // Three mound variants are generated for each section, one per massif below.
            ArrayMesh[] moundVariants = new[] { RaceSceneBuilder.MoundMesh(0), RaceSceneBuilder.MoundMesh(1), RaceSceneBuilder.MoundMesh(2) };
            // The clear tube reaches span+18 across, from Ceiling-independent heights -40 to 250,
            // and extends 55 beyond each end of the section; these bounds, the yaw and the origin
            // are passed to TrimmedMound with every mound.
            float tubeHz = span + 14f + 4f;       // clear zone beyond the cavern walls
            float tubeTop = 250f;
            float tubeFloor = -40f;
            float tubeALo = -(sec.Length * 0.5f + 55f), tubeAHi = sec.Length * 0.5f + 55.0f;

            void OuterMound(int variant, float along, float lateral, float baseY, Vector3 scale, float extraYaw)
            {
                // The transform applies the scale first, then the extra yaw about up, then the
                // section orientation, so scale.X stretches along the tunnel before the extra
                // twist.
                var xf = new Transform3D(oriented * new Basis(Vector3.Up, extraYaw) * Basis.FromScale(scale), origin + axis * along + Vector3.Up * baseY + across * lateral);
                parent.AddChild(RaceSceneBuilder.TrimmedMound(moundVariants[variant], xf, yaw, origin, tubeHz, tubeTop, tubeFloor, tubeALo, tubeAHi, massifMat));
            }
            float wide = sec.Length * 0.5f + 14f, narrow = sec.Length * 0.5f - 6f;
            // The side massifs sit 82 to either side with their bases 22 below the surface; the
            // third sits over the tunnel, 24 above it, with an along-scale 20 smaller than the
            // side ones.
            OuterMound(0, 0f, 82f, -22f, new Vector3(wide, 142f, 58f), 0.000f);
            OuterMound(1, 0f, -82f, -22f, new Vector3(wide, 148f, 60f), 0.4f);
            OuterMound(2, 0f, 0f, 24f, new Vector3(narrow, 104f, 72f), 0.8f);
        }
    }
}
