/*
 * Builds the procedural craft from its tuning: top speed and mass are mapped to 0..1 factors that
 * size and place engines, and the shared materials are made once. The craft style picks one of
 * four layouts. Each layout adds body meshes, engine groups dressed by engine family, binder
 * struts tied to motion groups, the full set of named sockets, and the exhaust effects with their
 * nozzle positions. The binders use group 0 for the left engine and 1 for the right, which matches
 * the order the engines are added. Tuning socket overrides are applied last so they replace any
 * layout value.
 */
using System;
using Godot;
using HoverGame.Core.Content;
using HoverGame.Core.Settings;

namespace HoverGame.Game.Visuals;

/// <summary>
/// Procedural craft look: the hull silhouette, engine placement and hardpoint
/// sockets follow the <see cref="CraftStyle"/>, and each engine group is
/// dressed after the craft's engine family.
/// </summary>
public partial class CraftVisual : Node3D
{
    // --- procedural ---
    private static void BuildProcedural(CraftVisual root, Color color, CraftTuning tuning,
        VfxQuality quality, string finish = "", Color? speckle = null, Color? flip = null)
    {
        // Performance and durability express through the body itself.
        float sp = Mathf.Clamp((tuning.MaxSpeed - 36f) / 18f, 0f, 1f);
        // Speed 45 gives sp = (45 − 36)/18 = 0.5, and a mass of 825 gives dur = 0.5. Values below
        // 36 or 600 clamp to 0, and values above 54 or 1050 clamp to 1.
        float dur = Mathf.Clamp((tuning.Mass - 600f) / 450f, 0f, 1f);

        // Faster craft get longer engines set further forward, and heavier craft get fatter
        // engines on a wider stance. At sp = 0.5, engZ is 2.6 and L is 1.55.
        float engZ = Mathf.Lerp(2.2f, 3f, sp);
        float r = Mathf.Lerp(0.46f, 0.64f, dur);
        float gap = Mathf.Lerp(1.15f, 1.55f, dur);
        float L = Mathf.Lerp(1.3f, 1.8f, sp);

        var bodyMat = PaintedMaterial(finish, color, 0.5f, 0.32f, speckle, flip);
        var intakeMat = new StandardMaterial3D
        {
            AlbedoColor = color.Darkened(0.7f), Metallic = 0.6f, Roughness = 0.3f,
        };
        // glowMat is the shared trim glow, reused for nozzle cores, hub discs and the Unibody rear
        // band.
        var glowMat = Emissive(color.Lightened(0.2f), 5f);
        var podMat = PaintedMaterial(finish, color.Darkened(0.15f), 0.45f, 0.35f,
            speckle, flip);
        var canopyMat = new StandardMaterial3D
        {
            AlbedoColor = new Color(0.05f, 0.06f, 0.1f, 1f),
            Metallic = 0.2f, Roughness = 0.08f,
        };

        // An engine group: nacelle, intake ring and spinner at the front,
        // glow core at the nozzle behind.
        void AddEngine(Vector3 centre, float len, float rad)
        {
            // Engine pieces are positioned at centre inside the group rather than by moving the
            // group, because ApplyMotion overwrites the group's Position each frame.
            var g = root.AddEngineGroup(centre);
            switch (tuning.EngineFamily)
            {
                case EngineFamily.SplitRadiator:
                    // A wide barrel with two crossed intake slats and an
                    // engine-glow core behind the nozzle.
                    float fw = rad * 1.12f;
                    g.AddChild(new MeshInstance3D
                    {
                        Mesh = root.Cyl(fw * 0.9f, fw, len * 0.9f),
                        MaterialOverride = bodyMat,
                        RotationDegrees = new Vector3(90f, 0f, 0f),
                        Position = centre,
                    });
                    // Two slats crossed at ±35° about Z sit in the intake plane, 0.45 of the
                    // length ahead of centre.
                    foreach (float side in new[] { -35f, 35f })
                    {
                        g.AddChild(new MeshInstance3D
                        {
                            Mesh = new BoxMesh
                            {
                                Size = new Vector3(0.07f, fw * 2.4f, fw * 1.2f),
                            },
                            MaterialOverride = intakeMat,
                            RotationDegrees = new Vector3(0f, 0f, side),
                            Position = centre + new Vector3(0f, 0f, len * 0.45f),
                        });
                    }
                    // Flush intake ring, engine-glow core and the spinner
                    // at the front.
                    g.AddChild(new MeshInstance3D
                    {
                        Mesh = root.Cyl(fw * 0.85f, fw * 0.85f, 0.08f),
                        MaterialOverride = intakeMat,
                        RotationDegrees = new Vector3(90f, 0f, 0f),
                        Position = centre + new Vector3(0f, 0f, len * 0.45f),
                    });
                    // The glow core sits 0.06 behind the barrel's rear end.
                    g.AddChild(new MeshInstance3D
                    {
                        Mesh = root.Cyl(fw * 0.6f, fw * 0.6f, 0.12f),
                        MaterialOverride = glowMat,
                        RotationDegrees = new Vector3(90f, 0f, 0f),
                        Position = centre - new Vector3(0f, 0f, len * 0.45f + 0.06f),
                    });
                    // The spinner is 0.02 ahead of the intake ring, at 0.78 of the barrel radius,
                    // with three blades.
                    root.AddSpinner(g, centre + new Vector3(0f, 0f, len * 0.45f + 0.02f),
                        new Vector3(Mathf.Pi / 2f, 0f, 0f), fw * 0.78f, 3, intakeMat);
                    break;
                case EngineFamily.Integrated:
                    // A short rail shaft with a flush ring and spinner in
                    // front and one wide glow slot behind.
                    float shaftR = rad * 0.9f;
                    // The shaft is only 55% of the engine length, so every front and rear offset
                    // below uses len2.
                    float len2 = len * 0.55f;
                    g.AddChild(new MeshInstance3D
                    {
                        Mesh = root.Cyl(shaftR * 0.9f, shaftR, len2),
                        MaterialOverride = bodyMat,
                        RotationDegrees = new Vector3(90f, 0f, 0f),
                        Position = centre,
                    });
                    g.AddChild(new MeshInstance3D
                    {
                        Mesh = root.Cyl(shaftR * 0.7f, shaftR * 0.7f, 0.06f),
                        MaterialOverride = intakeMat,
                        RotationDegrees = new Vector3(90f, 0f, 0f),
                        Position = centre + new Vector3(0f, 0f, len2 * 0.5f + 0.02f),
                    });
                    // This family's glow is a flat wide slot rather than a round disc.
                    g.AddChild(new MeshInstance3D
                    {
                        Mesh = new BoxMesh
                        {
                            Size = new Vector3(shaftR * 1.7f, shaftR * 0.55f, 0.1f),
                        },
                        MaterialOverride = glowMat,
                        Position = centre - new Vector3(0f, 0f, len2 * 0.5f + 0.06f),
                    });
                    root.AddSpinner(g, centre + new Vector3(0f, 0f, len2 * 0.5f + 0.03f),
                        new Vector3(Mathf.Pi / 2f, 0f, 0f), shaftR * 0.62f, 3, intakeMat);
                    break;
                // Any family other than the two above gets the Liquid nacelle.
                default: // Liquid
                    g.AddChild(new MeshInstance3D
                    {
                        Mesh = root.Cyl(rad * 0.82f, rad, len),
                        MaterialOverride = bodyMat,
                        RotationDegrees = new Vector3(90f, 0f, 0f),
                        Position = centre,
                    });
                    // The intake ring tapers from 0.92 to 0.82 of the radius at the nacelle's
                    // front end.
                    g.AddChild(new MeshInstance3D
                    {
                        Mesh = root.Cyl(rad * 0.92f, rad * 0.82f, 0.3f),
                        MaterialOverride = intakeMat,
                        RotationDegrees = new Vector3(90f, 0f, 0f),
                        Position = centre + new Vector3(0f, 0f, len * 0.5f),
                    });
                    g.AddChild(new MeshInstance3D
                    {
                        Mesh = root.Cyl(rad * 0.6f, rad * 0.6f, 0.12f),
                        MaterialOverride = glowMat,
                        RotationDegrees = new Vector3(90f, 0f, 0f),
                        Position = centre - new Vector3(0f, 0f, len * 0.5f + 0.06f),
                    });
                    // The spinner sits 0.04 inside the front face.
                    root.AddSpinner(g, centre + new Vector3(0f, 0f, len * 0.5f - 0.04f),
                        new Vector3(Mathf.Pi / 2f, 0f, 0f), rad * 0.74f, 3, intakeMat);
                    break;
            }
        }

        // A cockpit pod with a canopy bubble on the body.
        void AddPod(Vector3 pos, float pl, float pw, float pfw, float ph, float pfh, float canopyZ)
        {
            // Pod and canopy both go under Body, so they follow body lag and pitch. The canopy is
            // raised by half the pod height and shifted by canopyZ.
            root.Body.AddChild(new MeshInstance3D
            {
                Mesh = Hull(pl, pw, pfw, ph, pfh, 0.78f),
                MaterialOverride = podMat,
                Position = pos,
            });
            root.Body.AddChild(new MeshInstance3D
            {
                Mesh = root.Sph(0.5f, 1f), MaterialOverride = canopyMat,
                Scale = new Vector3(pfw * 1.5f, ph * 0.7f, pl * 0.9f),
                Position = pos + new Vector3(0f, ph * 0.5f, canopyZ),
            });
        }

        // Binder struts glow in the maker's binder colour when it has one;
        // an emissive binder material and its base energy are remembered.
        Material binderMaterial = root._accent.BinderGlow is { } bg
            ? Emissive(bg, 6f)
            : new StandardMaterial3D
            {
                AlbedoColor = color.Darkened(0.55f),
                Metallic = 0.65f,
                Roughness = 0.4f,
            };
        // The material is kept only when emission is on, so UpdateBinders can scale glow relative
        // to this base energy. A plain binder material is not recorded here.
        if (binderMaterial is StandardMaterial3D binderMat && binderMat.EmissionEnabled)
        {
            root._binderGlowMat = binderMat;
            root._binderBaseEnergy = binderMat.EmissionEnergyMultiplier;
        }

        // --- socket layout ---
        Vector3 torsoDorsal = new(0f, 0.42f, L - engZ * 0.5f - 0.25f);
        switch (tuning.Style)
        {
            case CraftStyle.PodBetween:
            {
                AddEngine(new Vector3(-gap, 0.42f, L), engZ, r);
                AddEngine(new Vector3(gap, 0.42f, L), engZ, r);
                float podLen = engZ * 0.55f, podW = gap * 0.42f, pfw = gap * 0.3f,
                    podH = 0.6f;
                // The pod centre sits slightly behind the engines' centre Z.
                float podZ = L - engZ * 0.05f;
                AddPod(new Vector3(0f, podH, podZ), podLen, podW, pfw, 0.5f, 0.3f, podLen * 0.25f);
                foreach (float xs in new[] { -1f, 1f })
                {
                    // Each strut runs from the pod side to the inner face of one engine (gap −
                    // 0.4r). It links the body to engine 0 on the left or engine 1 on the right,
                    // so it stretches as that engine surges.
                    root.AddBinder(
                        new Vector3(xs * podW * 0.8f, 0.52f, L),
                        new Vector3(xs * (gap - r * 0.4f), 0.42f, L),
                        0.07f, binderMaterial, BodyGroup, xs < 0f ? 0 : 1);
                }
                // Hardpoint sockets around the pod.
                root.SetSocket("weapon_0", new Vector3(0f, podH - 0.05f, podZ + podLen * 0.6f));
                root.SetSocket("launcher_0", new Vector3(0f, podH + 0.55f, podZ - podLen * 0.4f));
                root.SetSocket("shield_mast", new Vector3(0f, podH + 0.62f, podZ + podLen * 0.05f));
                root.SetSocket("dispenser_rear", new Vector3(0f, podH + 0.05f, podZ - podLen - 0.35f));
                // Performance parts: intake on the engine shell, fin behind
                // the pod, cone ahead of the engines and the exhaust behind
                // the pod.
                root.SetSocket("perf_intake", new Vector3(gap, 0.42f + r + 0.08f, L + 0.3f));
                root.SetSocket("perf_fin", new Vector3(0f, podH + 0.75f, podZ - podLen * 0.9f));
                root.SetSocket("perf_cone", new Vector3(0f, 0.42f, L + engZ * 0.5f + 0.28f));
                root.SetSocket("perf_exhaust", new Vector3(gap, podH, podZ - podLen - 0.15f));
                // EngineNozzles places one nozzle behind each engine at ±gap.
                root.BuildFx(color, quality, tuning.EngineFamily, EngineNozzles(0.42f, L, engZ, gap), torsoDorsal,
                    gap + r, gap + r, L + engZ * 0.5f + 0.5f);
                break;
            }
            case CraftStyle.Unibody:
            {
                // This layout adds no engine groups and no binders, so only the body and fins move
                // under ApplyMotion.
                float satZ = Mathf.Lerp(2f, 2.5f, sp);  // body half-length along Z
                float satX = Mathf.Lerp(0.95f, 1.25f, dur); // half-width at bridge
                float tipX = satX * 0.38f;
                float bodyH = Mathf.Lerp(0.78f, 0.95f, dur); // spine height

                // Deck height along Z, sloping from the spine down to the tips.
                float DorsalY(float z) => Mathf.Lerp(bodyH, 0.22f, (z + satZ) / (2f * satZ));

                // Deck hull tapering to narrower tips.
                root.Body.AddChild(new MeshInstance3D
                {
                    Mesh = Hull(satZ, satX, tipX, bodyH, 0.22f, 0.72f),
                    MaterialOverride = bodyMat,
                });
                // Rounded canopy dome on the deck's centreline.
                root.Body.AddChild(new MeshInstance3D
                {
                    Mesh = root.Sph(0.5f, 1f),
                    MaterialOverride = new StandardMaterial3D
                    {
                        AlbedoColor = new Color(0.04f, 0.16f, 0.18f, 1f),
                        Metallic = 0.25f, Roughness = 0.08f,
                    },
                    Scale = new Vector3(satX * 0.52f, bodyH * 0.52f, satZ * 0.5f),
                    Position = new Vector3(0f, bodyH * 0.66f, -satZ * 0.18f),
                });
                // This is the deck slope angle: a rise of 0.58 over a length of 4 gives about
                // 8.2°. Louvres and plates are tilted by it to lie flat on the deck.
                float wingPitch = Mathf.RadToDeg(Mathf.Atan2(bodyH - 0.22f, satZ * 2f));
                // Intake louvres along the pitched deck.
                if (root._tier.FineDetail)
                {
                    foreach (float frac in new[] { -0.45f, 0.05f, 0.5f })
                    {
                        float lz = frac * satZ;
                        float louverY = Mathf.Lerp(bodyH, 0.22f, (lz + satZ) / (2f * satZ));
                        // The louvre width follows the hull's taper from satX at the tail to tipX
                        // at the nose, trimmed to 72%.
                        float louverHalf = Mathf.Lerp(satX, tipX, (lz + satZ) / (2f * satZ)) * 0.72f;
                        root.Body.AddChild(new MeshInstance3D
                        {
                            Mesh = new BoxMesh { Size = new Vector3(louverHalf * 2f, 0.025f, 0.06f) },
                            MaterialOverride = intakeMat,
                            RotationDegrees = new Vector3(wingPitch, 0f, 0f),
                            Position = new Vector3(0f, louverY + 0.005f, lz),
                        });
                    }
                }
                // Twin intake plates pressed onto the rear deck.
                foreach (float xs in new[] { -1f, 1f })
                {
                    // The plates sit at z = −satZ/2, a quarter of the way along the slope, which
                    // matches the 0.25 used for their height.
                    root.Body.AddChild(new MeshInstance3D
                    {
                        Mesh = new BoxMesh { Size = new Vector3(0.34f, 0.07f, 0.8f) },
                        MaterialOverride = intakeMat,
                        RotationDegrees = new Vector3(wingPitch, 0f, 0f),
                        Position = new Vector3(xs * satX * 0.48f,
                            Mathf.Lerp(bodyH, 0.22f, 0.25f) + 0.01f, -satZ * 0.5f),
                    });
                }
                // Side rails along the deck edges.
                if (root._tier.FineDetail)
                {
                    foreach (float xs in new[] { -1f, 1f })
                    {
                        foreach (float fz in new[] { -0.35f, 0.15f })
                        {
                            // Rails follow the tapered half-width at 97%, so they hug the deck
                            // edge at each Z.
                            root.Body.AddChild(new MeshInstance3D
                            {
                                Mesh = new BoxMesh { Size = new Vector3(0.04f, 0.1f, 0.7f) },
                                MaterialOverride = intakeMat,
                                Position = new Vector3(xs * Mathf.Lerp(satX, tipX,
                                    (fz * satZ + satZ) / (2f * satZ)) * 0.97f,
                                    0.22f, fz * satZ),
                            });
                        }
                    }
                }
                // Flank glow strips in the maker's accent colour.
                if (root._accent.FlankStrips is { } flankGlow)
                    foreach (float xs in new[] { -1f, 1f })
                        root.Body.AddChild(new MeshInstance3D
                        {
                            Mesh = new BoxMesh { Size = new Vector3(0.035f, 0.05f, satZ * 1.1f) },
                            MaterialOverride = Emissive(flankGlow, 3f),
                            RotationDegrees = new Vector3(0f, xs * Mathf.RadToDeg(
                                Mathf.Atan2(satX - tipX, satZ * 2f)), 0f),
                            Position = new Vector3(xs * Mathf.Lerp(satX, tipX, 0.5f) * 0.93f,
                                0.42f, 0.1f),
                        });
                // Rear trim band: the shared glow motif, seated on the deck.
                root.Body.AddChild(new MeshInstance3D
                {
                    Mesh = new BoxMesh { Size = new Vector3(satX * 1.15f, 0.14f, 0.08f) },
                    MaterialOverride = glowMat,
                    Position = new Vector3(0f, bodyH * 0.45f, -satZ - 0.03f),
                });
                // Sockets are placed along the deck using DorsalY so dorsal parts sit on the
                // slope.
                root.SetSocket("weapon_0", new Vector3(0f, 0.32f, satZ * 0.78f));
                root.SetSocket("launcher_0", new Vector3(0f, DorsalY(satZ * 0.35f) + 0.12f, satZ * 0.35f));
                root.SetSocket("shield_mast", new Vector3(0f, DorsalY(-satZ * 0.55f) + 0.1f, -satZ * 0.55f));
                root.SetSocket("dispenser_rear", new Vector3(0f, bodyH * 0.22f, -satZ - 0.12f));
                root.SetSocket("perf_intake", new Vector3(satX * 0.52f, DorsalY(-satZ * 0.55f) + 0.08f, -satZ * 0.55f));
                root.SetSocket("perf_fin", new Vector3(0f, bodyH + 0.28f, -satZ * 0.8f));
                root.SetSocket("perf_cone", new Vector3(0f, 0.32f, satZ * 0.85f));
                root.SetSocket("perf_exhaust", new Vector3(satX * 0.52f, bodyH * 0.45f, -satZ - 0.15f));
                // No engine nozzles; the exhaust effect sits behind the rear trim.
                root.BuildFx(color, quality, tuning.EngineFamily, Array.Empty<Vector3>(), new Vector3(0f, bodyH * 0.45f, -satZ - 0.3f),
                    satX * 0.8f, satX, satZ);
                break;
            }
            case CraftStyle.LiftFan:
            { // Ring-wing craft: a dark torus, a flat deck, a central spinner
              // hub, the pod on top and twin engines on struts.
                float hubR = gap * 1.15f;   // hub radius
                float wingR = hubR * 1.18f;
                root.Body.AddChild(new MeshInstance3D
                {
                    Mesh = root.Tor(wingR * 0.76f, wingR),
                    MaterialOverride = new StandardMaterial3D
                    {
                        AlbedoColor = new Color(0.1f, 0.1f, 0.11f, 1f),
                        Metallic = 0f, Roughness = 0.92f,
                    },
                    Scale = new Vector3(1f, 1.55f, 1f),
                    Position = new Vector3(0f, 0.15f, 0f),
                });
                // Deck plate, hub ring, hub cap, spinner and glow disc.
                root.Body.AddChild(new MeshInstance3D
                {
                    Mesh = new BoxMesh { Size = new Vector3(wingR * 1.6f, 0.07f, wingR * 1.8f) },
                    MaterialOverride = new StandardMaterial3D
                    {
                        AlbedoColor = color.Darkened(0.4f), Metallic = 0.4f, Roughness = 0.6f,
                    },
                    Position = new Vector3(0f, 0.56f, 0f),
                });
                root.Body.AddChild(new MeshInstance3D
                {
                    Mesh = root.Tor(hubR * 0.85f, hubR * 1.12f),
                    MaterialOverride = intakeMat,
                    Position = new Vector3(0f, 0.42f, 0f),
                });
                root.Body.AddChild(new MeshInstance3D
                {
                    Mesh = root.Cyl(hubR * 0.82f, hubR * 0.82f, 0.12f),
                    MaterialOverride = bodyMat,
                    Position = new Vector3(0f, 0.44f, 0f),
                });
                // The hub spinner keeps its rest axis, has four blades and sits at X = 0, so it
                // turns in the default direction.
                root.AddSpinner(root.Body, new Vector3(0f, 0.51f, 0f),
                    Vector3.Zero, hubR * 0.8f, 4, intakeMat);
                root.Body.AddChild(new MeshInstance3D
                {
                    Mesh = root.Cyl(hubR * 0.7f, hubR * 0.7f, 0.06f),
                    MaterialOverride = glowMat,
                    Position = new Vector3(0f, 0.28f, 0f),
                });

                AddPod(new Vector3(0f, 0.92f, 0f), 1f, 0.5f, 0.36f, 0.5f, 0.3f, 0.2f);

                // Twin engines on struts, flanking the pod.
                float strutX = gap * 0.7f;
                float engY = 0.92f;
                // The engines sit on struts behind the hub centre, at half the usual engine length
                // and 0.6 of the radius.
                float nacZ = -hubR * 0.6f;
                float nLen = engZ * 0.5f, nRad = r * 0.6f;
                AddEngine(new Vector3(-strutX, engY, nacZ), nLen, nRad);
                AddEngine(new Vector3(strutX, engY, nacZ), nLen, nRad);
                // Struts join the body to each engine's rear part, split into groups 0 and 1 like
                // the other layouts.
                foreach (float xs in new[] { -1f, 1f })
                    root.AddBinder(new Vector3(xs * 0.32f, 0.92f, 0.1f),
                        new Vector3(xs * strutX, engY, nacZ - nLen * 0.4f),
                        0.06f, binderMaterial, BodyGroup, xs < 0f ? 0 : 1);

                // Hardpoints on the deck plate.
                float wBridge = 0.54f + 0.055f;
                root.SetSocket("weapon_0", new Vector3(0f, wBridge + 0.14f, wingR * 0.55f));
                root.SetSocket("launcher_0", new Vector3(wingR * 0.4f, wBridge + 0.11f, -wingR * 0.1f));
                root.SetSocket("shield_mast", new Vector3(-wingR * 0.4f, wBridge + 0.1f, wingR * 0.15f));
                root.SetSocket("dispenser_rear", new Vector3(0f, wBridge + 0.15f, -wingR * 0.62f));
                root.SetSocket("perf_intake", new Vector3(wingR * 0.55f, wBridge + 0.07f, wingR * 0.35f));
                root.SetSocket("perf_fin", new Vector3(0f, wBridge + 0.28f, -wingR * 0.78f));
                root.SetSocket("perf_cone", new Vector3(0f, engY, nacZ + nLen * 0.5f + 0.05f));
                root.SetSocket("perf_exhaust", new Vector3(strutX, 0.52f, -hubR * 0.95f));
                // Nozzles sit 0.2 behind each engine's rear end.
                float engZActual = nacZ - nLen * 0.5f - 0.2f;
                root.BuildFx(color, quality, tuning.EngineFamily, new[]
                {
                    new Vector3(-strutX, engY, engZActual),
                    new Vector3(strutX, engY, engZActual),
                }, new Vector3(0f, engY, engZActual), strutX + nRad, hubR, 1.6f,
                    new Vector3(0f, 0.22f, 0f));
                break;
            }
            default:
            {
                // Twin nacelles either side of a central pod.
                AddEngine(new Vector3(-gap, 0.42f, L), engZ, r);
                AddEngine(new Vector3(gap, 0.42f, L), engZ, r);
                AddPod(new Vector3(0f, 0.78f, -1.5f), 0.95f, 0.62f, 0.4f, 0.6f, 0.32f, 0.19f);
                Vector3 spineTop = new(0f, 0.96f, -0.55f);
                foreach (float xs in new[] { -1f, 1f })
                {  // spine to each nacelle
                    root.AddBinder(spineTop, new Vector3(xs * gap, 0.42f, L - engZ * 0.4f), 0.07f, binderMaterial, BodyGroup, xs < 0f ? 0 : 1);
                }
                // The cross strut links the two engines, not the body, so it stretches only when
                // the engines move apart in Z, for example when they scissor in a turn.
                root.AddBinder(new Vector3(-gap, 0.42f, L + engZ * 0.25f),
                    new Vector3(gap, 0.42f, L + engZ * 0.25f), 0.056f, binderMaterial, 0, 1);

                // These positions equal the fallbacks used in AddPerfKit and AddWeapon.
                root.SetSocket("weapon_0", new Vector3(0f, 0.35f, 1.2f));
                root.SetSocket("launcher_0", new Vector3(0f, 1f, -0.55f));
                root.SetSocket("shield_mast", new Vector3(0f, 1.25f, 0.25f));
                root.SetSocket("dispenser_rear", new Vector3(0f, 0.62f, -2.15f));
                root.SetSocket("perf_intake", new Vector3(1.25f, 0.95f, 1.5f));
                root.SetSocket("perf_fin", new Vector3(0f, 1.35f, -1.55f));
                root.SetSocket("perf_cone", new Vector3(0f, 0.42f, 3f));
                root.SetSocket("perf_exhaust", new Vector3(1.25f, 0.42f, -0.45f));
                root.BuildFx(color, quality, tuning.EngineFamily, EngineNozzles(0.42f, L, engZ, gap), torsoDorsal,
                    gap + r, gap + r, L + engZ * 0.5f + 0.5f);
                break;
            }
        }
        // Runs after every layout branch so tuning overrides replace layout positions.
        root.ApplySocketOverrides(tuning);
    }

    // Engine nozzle layout in body-local coordinates: X positions always come
    // from the stance; Y/Z differ by style.
    private static Vector3[] EngineNozzles(float engY, float engZ, float engLen, float halfStance)
    {
        // Callers pass the engines' centre Z as engZ and their length as engLen. The nozzle sits
        // 0.25 behind the engine's rear end; L = 1.55 and length 2.6 give 1.55 − 1.3 − 0.25 = 0.
        float nozzleZ = engZ - engLen * 0.5f - 0.25f;
        return new[]
        {
            new Vector3(-halfStance, engY, nozzleZ),
            new Vector3(halfStance, engY, nozzleZ),
        };
    }

    /// <summary>
    /// Builds a cylinder as long as the span, at least 0.01, centred on the midpoint and turned to
    /// point from a to b. A near-zero span leaves it pointing up. Its built length is the rest
    /// length that OrientTube later measures stretch against.
    /// </summary>
    private MeshInstance3D OrientedTube(Vector3 a, Vector3 b, float radius,
        Material mat)
    {
        Vector3 delta = b - a;
        float length = delta.Length();
        var tube = new MeshInstance3D
        {
            Mesh = Cyl(radius, radius, Mathf.Max(0.01f, length)),
            MaterialOverride = mat,
        };
        tube.Transform = new Transform3D(TubeBasis(length > 0.0001f
            ? delta / length : Vector3.Up), (a + b) * 0.5f);
        return tube;
    }

    // Minimal-arc basis mapping local +Y onto dir.
    private static Basis TubeBasis(Vector3 dir)
    {
        // Clamping keeps Acos in its domain. Nearly parallel gives identity, and nearly opposite
        // gives a half turn about X, since the cross product would vanish there. Otherwise it
        // rotates about Up × dir; for dir = +X that axis is −Z and the angle π/2, which carries +Y
        // onto +X.
        float dot = Mathf.Clamp(Vector3.Up.Dot(dir), -1f, 1f);
        if (dot > 0.9999f)
            return Basis.Identity;
        if (dot < -0.9999f)
            return new Basis(Vector3.Right, Mathf.Pi);
        Vector3 axis = Vector3.Up.Cross(dir);
        return new Basis(axis.Normalized(), Mathf.Acos(dot));
    }
}
