/*
 * Attaches performance and weapon parts at named sockets, and animates the craft's parts from
 * simulation state. SetSocket fills the socket table from a procedural layout or, through
 * SeedImportedSockets, from an imported hull's bounding box. ApplySocketOverrides then replaces
 * entries, and AddPerfKit and AddWeapon read them through Socket, falling back to fixed positions.
 * Motion runs in two stages: UpdateMotionTargets turns velocity, yaw rate and bank into clamped
 * targets, and _Process eases smoothed values toward them each frame before ApplyMotion poses
 * engines, body, fins, spinners and binder tubes. InitMotion has to run once the engine groups
 * exist, because it sizes the per-engine offset array from Engines.
 */
using System;
using System.Collections.Generic;
using HoverGame.Core.Content;
using HoverGame.Core.Settings;
using HoverGame.Core.Simulation;
using Godot;

namespace HoverGame.Game.Visuals
{
    public partial class CraftVisual : Node3D
    {
        public IReadOnlyDictionary<string, Vector3> KitSockets => _sockets;

        public IReadOnlyDictionary<string, Vector3> KitSocketRot => _socketRot;

        public IReadOnlyDictionary<string, Vector3> KitSocketScale => _socketScale;

        /// <summary>
        /// Returns the host unchanged when the socket has neither a rotation nor a scale override,
        /// so plain sockets add no extra node. Otherwise it adds a pivot whose transform is
        /// translate(s) · rotate-and-scale · translate(-s). Children keep being positioned at s in
        /// host space, but they turn and scale about the socket point rather than the host origin.
        /// </summary>
        private Node3D Mount(string socketName, Vector3 s, Node3D host, bool mirrorX = false)
        {
            // A missing entry leaves the out value at Vector3.Zero, which the checks below read as
            // "no rotation" and "no scale".
            _socketRot.TryGetValue(socketName, out Vector3 rot);
            _socketScale.TryGetValue(socketName, out Vector3 scale);

            bool tilt = rot.X != 0f || rot.Y != 0f || rot.Z != 0f;
            // A zero X component means "unset", because missing scales come back as zero; a stored
            // (1,1,1) also counts as unscaled.
            bool scaled = scale.X != 0f && (scale.X != 1f || scale.Y != 1f || scale.Z != 1f);
            if (!tilt && !scaled)
            {
                return host;
            }

            // Socket rotations are stored in degrees and applied in Y, X, Z order.
            Basis basis = Basis.FromEuler(
                new Vector3(Mathf.DegToRad(rot.X), Mathf.DegToRad(rot.Y), Mathf.DegToRad(rot.Z)),
                EulerOrder.Yxz);
            if (mirrorX)
            {
                // Mirror the whole rotation across the X=0 plane so a mirrored pair keeps its tilt.
                Basis flip = new Basis(new Vector3(-1f, 0f, 0f), new Vector3(0f, 1f, 0f), new Vector3(0f, 0f, 1f));
                // Conjugating by the X reflection leaves a proper rotation: the tilt about X is
                // kept, and the turns about Y and Z change sign.
                basis = flip * basis * flip;
            }

            Vector3 s2 = scaled ? scale : Vector3.One;
            // Multiplying the scale on the right applies it along the pivot's rotated local axes.
            Basis withScale = basis * new Basis(new Vector3(s2.X, 0f, 0f), new Vector3(0f, s2.Y, 0f), new Vector3(0f, 0f, s2.Z));

            // The socket point maps onto itself. For example, with s = (0,1,2) a part centred on s
            // stays put while its extent is rotated and scaled around it.
            var pivot = new Node3D { Transform = new Transform3D(Basis.Identity, s) * new Transform3D(withScale, Vector3.Zero) * new Transform3D(Basis.Identity, -s) };
            host.AddChild(pivot);
            return pivot;
        }

        private void AddPerfKit(PerfMods perf, Color color)
        {
            var dark = new StandardMaterial3D { AlbedoColor = color.Darkened(0.65f), Metallic = 0.55f, Roughness = 0.35f };
            StandardMaterial3D glow = Emissive(_accent.Trim, 2.2f);

            if (perf.ThrustMul > 1.01f)
            {
                // The socket's X is taken as the right-hand copy; the loop below mirrors it to -X
                // for the left one.
                Vector3 s = Socket("perf_intake", new Vector3(1.25f, 0.95f, 1.5f));
                float scale = Mathf.Lerp(0.85f, 1.3f, Tier01(perf.ThrustMul));
                foreach (float side in new[] { -1f, 1f })
                {
                    var p = new Vector3(side * s.X, s.Y, s.Z);
                    // Only the left copy gets mirrorX, so a rotated socket still tilts
                    // symmetrically on both sides.
                    Node3D intakeHost = Mount("perf_intake", p, HostFor(p), side < 0f);
                    if (!TryPart("perf-intake", p, new Vector3(0.25f * scale, 0.18f * scale, 0.85f * scale), intakeHost))
                    {
                        intakeHost.AddChild(new MeshInstance3D
                        {
                            Mesh = new BoxMesh { Size = new Vector3(0.22f * scale, 0.14f * scale, 0.8f * scale) },
                            MaterialOverride = dark,
                            Position = p,
                        });
                    }
                    intakeHost.AddChild(new MeshInstance3D
                    {
                        Mesh = new BoxMesh { Size = new Vector3(0.18f * scale, 0.02f, 0.6f * scale) },
                        MaterialOverride = glow,
                        Position = p + new Vector3(0f, 0.08f * scale, 0f),
                    });
                    // The extra rib only appears on fine-detail tiers and when the thrust tier is
                    // above 0.6.
                    if (_tier.FineDetail && Tier01(perf.ThrustMul) > 0.6f)
                    {
                        intakeHost.AddChild(new MeshInstance3D
                        {
                            Mesh = new BoxMesh { Size = new Vector3(0.02f, 0.16f * scale, 0.7f * scale) },
                            MaterialOverride = dark,
                            Position = p + new Vector3(0f, 0.04f, 0f),
                        });
                    }
                }
            }

            if (perf.SteerMul > 1.01f)
            {
                Vector3 s = Socket("perf_fin", new Vector3(0f, 1.35f, -1.55f));
                float scale = Mathf.Lerp(0.85f, 1.3f, Tier01(perf.SteerMul));
                // The fin mounts under Fins rather than HostFor, so it swings with the fin yaw
                // that ApplyMotion sets.
                Node3D finHost = Mount("perf_fin", s, Fins);
                if (!TryPart("perf-fin", s, new Vector3(0.1f, 0.6f * scale, 0.65f * scale), finHost))
                {
                    finHost.AddChild(new MeshInstance3D
                    {
                        Mesh = new BoxMesh { Size = new Vector3(0.05f, 0.55f * scale, 0.6f * scale) },
                        MaterialOverride = dark,
                        Position = s,
                    });
                }
                finHost.AddChild(new MeshInstance3D
                {
                    Mesh = new BoxMesh { Size = new Vector3(0.06f, 0.5f * scale, 0.035f) },
                    MaterialOverride = glow,
                    Position = s + new Vector3(0f, 0f, -0.29f * scale),
                });
            }

            if (perf.MaxSpeedMul > 1.01f)
            {
                Vector3 s = Socket("perf_cone", new Vector3(0f, 0.42f, 3.0f));
                float scale = Mathf.Lerp(0.85f, 1.3f, Tier01(perf.MaxSpeedMul));
                Node3D coneHost = Mount("perf_cone", s, HostFor(s));
                if (!TryPart("perf-cone", s, new Vector3(0.3f * scale, 0.3f * scale, 0.6f * scale), coneHost))
                {
                    coneHost.AddChild(new MeshInstance3D
                    {
                        Mesh = Cyl(0.01f, 0.14f * scale, 0.5f * scale),
                        MaterialOverride = dark,
                        RotationDegrees = new Vector3(90f, 0f, 0f),
                        Position = s,
                    });
                }
                coneHost.AddChild(new MeshInstance3D
                {
                    Mesh = Cyl(0.17f * scale, 0.19f * scale, 0.12f * scale),
                    MaterialOverride = dark,
                    RotationDegrees = new Vector3(90f, 0f, 0f),
                    Position = s - new Vector3(0f, 0f, 0.22f * scale),
                });
                coneHost.AddChild(new MeshInstance3D
                {
                    Mesh = Sph(0.035f, 0.07f),
                    MaterialOverride = glow,
                    Position = s + new Vector3(0f, 0f, 0.26f * scale),
                });
            }

            if (perf.BoostMul > 1.01f)
            {
                Vector3 s = Socket("perf_exhaust", new Vector3(1.25f, 0.42f, -0.45f));
                float scale = Mathf.Lerp(0.85f, 1.25f, Tier01(perf.BoostMul));
                // The exhaust uses its own fixed orange glow instead of the maker's trim colour.
                StandardMaterial3D exhaustGlow = Emissive(new Color(1f, 0.55f, 0.2f, 1f), 3.0f);
                foreach (float side in new[] { -1f, 1f })
                {
                    var p = new Vector3(side * s.X, s.Y, s.Z);
                    Node3D exhaustHost = Mount("perf_exhaust", p, HostFor(p), side < 0f);
                    // This part has no TryPart variant and is always the torus ring.
                    exhaustHost.AddChild(new MeshInstance3D
                    {
                        Mesh = Tor(0.3f * scale, 0.4f * scale),
                        MaterialOverride = exhaustGlow,
                        RotationDegrees = new Vector3(90f, 0f, 0f),
                        Position = p,
                    });
                }
            }
        }

        private void AddWeapon(Color color)
        {
            Vector3 s = Socket("weapon_0", new Vector3(0f, 0.35f, 1.2f));
            Node3D host = Mount("weapon_0", s, HostFor(s));
            var dark = new StandardMaterial3D { AlbedoColor = color.Darkened(0.6f), Metallic = 0.6f, Roughness = 0.35f };
            if (!TryPart("weapon-cannon", s, new Vector3(0.3f, 0.3f, 1.2f), host, dark))
            {
                host.AddChild(new MeshInstance3D
                {
                    Mesh = Cyl(0.1f, 0.13f, 1.1f),
                    MaterialOverride = dark,
                    RotationDegrees = new Vector3(90f, 0f, 0f),
                    Position = s,
                });
            }
            host.AddChild(new MeshInstance3D
            {
                Mesh = Cyl(0.12f, 0.12f, 0.1f),
                MaterialOverride = Emissive(new Color(1f, 0.5f, 0.3f, 1f), 4.0f),
                RotationDegrees = new Vector3(90f, 0f, 0f),
                Position = s + new Vector3(0f, 0f, 0.58f),
            });
            AddSocketHardware(host, s + new Vector3(0f, -0.13f, 0f), 0.45f);
        }

        /// <summary>
        /// ApplyMotion indexes _engineOffset once per entry in Engines, so this must run after
        /// every engine group has been added.
        /// </summary>
        private void InitMotion(string manufacturer)
        {
            _motion = MotionProfile.For(manufacturer);
            _engineOffset = new Vector3[Engines.Count];
        }

        /// <summary>
        /// Builds a rotor of `blades` bars, each crossing the hub and spanning 1.9·radius, so they
        /// are spread over half a turn; 3 blades sit at 0°, 60° and 120°. A thin disc with alpha 0
        /// is placed at the same spot and orientation, and ApplyMotion fades it in as blade blur.
        /// Physics interpolation is off because the pose is rewritten in _Process.
        /// </summary>
        private void AddSpinner(Node3D parent, Vector3 position, Vector3 axisEulerRad, float radius, int blades, Material mat)
        {
            var rotor = new Node3D
            {
                Name = "Rotor",
                Position = position,
                Rotation = axisEulerRad,
                PhysicsInterpolationMode = Node.PhysicsInterpolationModeEnum.Off,
            };
            for (int i = 0; i < blades; i++)
            {
                rotor.AddChild(new MeshInstance3D
                {
                    Mesh = new BoxMesh { Size = new Vector3(radius * 1.9f, radius * 0.1f, radius * 0.22f) },
                    MaterialOverride = mat,
                    Rotation = new Vector3(0f, Mathf.Pi * i / blades, 0f),
                });
            }
            parent.AddChild(rotor);

            // The blur disc takes the blade colour when the material is a StandardMaterial3D, and
            // white otherwise.
            Color c = mat is StandardMaterial3D s && s != null ? s.AlbedoColor : Colors.White;
            var blurMat = new StandardMaterial3D
            {
                AlbedoColor = new Color(c.R, c.G, c.B, 0f),
                Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
                ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded,
                CullMode = BaseMaterial3D.CullModeEnum.Disabled,
            };
            parent.AddChild(new MeshInstance3D
            {
                Mesh = new CylinderMesh { TopRadius = radius, BottomRadius = radius, Height = 0.012f, RadialSegments = 12, Rings = 0 },
                MaterialOverride = blurMat,
                Position = position,
                Rotation = axisEulerRad,
                PhysicsInterpolationMode = Node.PhysicsInterpolationModeEnum.Off,
            });

            // Rotors left of centre (X below -0.001) turn the opposite way; centred ones count as
            // right-hand.
            float dir = position.X < -0.001f ? -1f : 1f;
            // The rotor's starting basis is kept as the rest pose, so each frame's spin is
            // composed onto its axis tilt instead of replacing it.
            _spinners.Add(new Spinner(rotor, rotor.Basis, dir, blurMat));
        }

        /// <summary>
        /// Keeps each tube's endpoints, rest length and the motion group of each end, so that
        /// UpdateBinders can re-stretch it as those groups move. A group is an engine index or
        /// BodyGroup.
        /// </summary>
        private void AddBinder(Vector3 a, Vector3 b, float radius, Material mat, int groupA, int groupB)
        {
            MeshInstance3D mi = OrientedTube(a, b, radius, mat);
            Connector.AddChild(mi);
            _binders.Add(new Binder(mi, groupA, a, groupB, b, (b - a).Length()));
        }

        private void UpdateMotionTargets(in CraftState s, Quaternion orientation, bool teleported)
        {
            if (Body == null)
            {
                return;
            }
            // Forward is the craft's +Z (Vector3.Back), the direction the layouts treat as the
            // nose.
            Vector3 forward = orientation * Vector3.Back;
            float fwdNow = GodotConvert.ToGodot(s.Velocity).Dot(forward);
            // After a teleport the previous speed is set to the current one, so the jump reads as
            // zero acceleration, and all smoothing is reset.
            if (teleported)
            {
                _prevFwdSpeed = fwdNow;
                SnapMotionToRest();
            }
            // Acceleration is the change in forward speed since the last call, not divided by
            // time. A gain of 0.14 gives a target of 0.5 after the 0.28 normalisation.
            float accelNow = fwdNow - _prevFwdSpeed;
            _prevFwdSpeed = fwdNow;

            _tAccel = CraftMotion.Clamp01Signed(accelNow / 0.28f);
            float yawRateNow = GodotConvert.ToGodot(s.AngularVelocity).Dot(orientation * Vector3.Up);
            _tYaw = CraftMotion.Clamp01Signed(yawRateNow / 1.25f);
            // The fin target blends yaw with bank scaled by 1/0.5. For example, no yaw and a bank
            // of 0.25 gives 0.8 · 0.5 = 0.4.
            _tFin = CraftMotion.Clamp01Signed(0.6f * _tYaw + 0.8f * (s.Bank / 0.5f));
            // Spin follows total speed over 45, clamped to [0,1]; a speed of 22.5 gives 0.5.
            _tSpin = Mathf.Clamp(GodotConvert.ToGodot(s.Velocity).Length() / 45f, 0f, 1f);
        }

        public override void _Process(double delta)
        {
            if (Body == null)
            {
                return;
            }

            // With ReduceMotion on, the craft is held in its rest pose every frame and no easing
            // runs.
            if (Session.Settings.ReduceMotion)
            {
                SnapMotionToRest();
                return;
            }

            float d = (float)delta;
            _mAccel = CraftMotion.SmoothDamp(_mAccel, _tAccel, ref _vAccel, _motion.SmoothTime, d);
            _mYaw = CraftMotion.SmoothDamp(_mYaw, _tYaw, ref _vYaw, _motion.SmoothTime, d);
            // Fins ease with 0.7 of the profile's smooth time, so they react faster than body and
            // engines. Spin uses a fixed 0.45.
            _mFin = CraftMotion.SmoothDamp(_mFin, _tFin, ref _vFin, _motion.SmoothTime * 0.7f, d);
            _mSpin = CraftMotion.SmoothDamp(_mSpin, _tSpin, ref _vSpin, 0.45f, d);

            // The angle is wrapped by a full turn so it stays small over long sessions.
            _spinAngle = (_spinAngle + CraftMotion.EngineSpinRate(_mSpin) * d) % (Mathf.Pi * 2f);

            ApplyMotion();
        }

        private void ApplyMotion()
        {
            // Each engine's Z offset is its surge plus a scissor term signed by which side of
            // centre the engine sits. The group's Position is overwritten outright, so engine
            // geometry has to be placed by the group's children.
            for (int i = 0; i < Engines.Count; i++)
            {
                float sign = Mathf.Sign(EngineCentres[i].X);
                float surge = CraftMotion.EngineSurge(_mAccel, ref _motion);
                float scissor = CraftMotion.EngineScissor(_mYaw, sign, ref _motion);
                _engineOffset[i] = new Vector3(0f, 0f, surge + scissor);
                Engines[i].Position = _engineOffset[i];
            }

            // The body and engine offsets are stored so that binder endpoints can follow them in
            // UpdateBinders.
            _bodyOffset = new Vector3(0f, 0f, CraftMotion.BodyLag(_mAccel, ref _motion));
            Body.Position = _bodyOffset;
            Body.Rotation = new Vector3(CraftMotion.BodyPitch(_mAccel, ref _motion), 0f, 0f);
            Fins.Rotation = new Vector3(0f, CraftMotion.FinAngle(_mFin, ref _motion), 0f);

            float blurAlpha = CraftMotion.BladeBlurAlpha(_mSpin);
            foreach (Spinner sp in _spinners)
            {
                // The spin is applied about the rotor's local Up after its rest basis, so tilted
                // rotors spin about their own axis.
                sp.Rotor.Basis = sp.Rest * new Basis(Vector3.Up, _spinAngle * sp.Dir);
                if (sp.BlurMat is { } bmat)
                {
                    Color c = bmat.AlbedoColor;
                    bmat.AlbedoColor = new Color(c.R, c.G, c.B, blurAlpha);
                }
            }

            UpdateBinders();
        }

        /// <summary>
        /// Moves both ends of every binder by the current offset of its group, then re-aims and
        /// stretches the tube. The largest group offset seen sets a tension value. That tension
        /// raises binder glow energy relative to the base energy recorded at build time, and feeds
        /// the coupling shader's energy together with spin.
        /// </summary>
        private void UpdateBinders()
        {
            float maxOffset = 0f;
            foreach (Binder bnd in _binders)
            {
                Vector3 a = bnd.A + OffsetOf(bnd.GroupA);
                Vector3 b = bnd.B + OffsetOf(bnd.GroupB);
                OrientTube(bnd.Mesh, a, b, bnd.RestLen);
                maxOffset = Mathf.Max(maxOffset, Mathf.Max(OffsetOf(bnd.GroupA).Length(), OffsetOf(bnd.GroupB).Length()));
            }

            if (_binderGlowMat is { } glow)
            {
                glow.EmissionEnergyMultiplier = CraftMotion.BinderEnergy(_binderBaseEnergy, CraftMotion.Tension01(maxOffset));
            }

            if (_couplingMat is { } mat)
            {
                mat.SetShaderParameter("energy", 0.3f + 0.9f * _mSpin + 0.4f * CraftMotion.Tension01(maxOffset));
                float spark = Mathf.Abs(_mYaw);
                // The spark strength is the magnitude of smoothed yaw, so turning either way
                // drives it; particles emit only above 0.3.
                mat.SetShaderParameter("spark", spark);
                if (_couplingSparks is { } sparks)
                {
                    sparks.Emitting = spark > 0.3f;
                }
            }
        }

        /// <summary>
        /// BodyGroup selects the body offset; any other value is used as an index into the
        /// per-engine offsets.
        /// </summary>
        private Vector3 OffsetOf(int group) => group == BodyGroup ? _bodyOffset : _engineOffset[group];

        /// <summary>
        /// Targets, smoothed values and easing velocities are all zeroed so nothing drifts back
        /// afterwards, and the pose is applied at once when a body exists.
        /// </summary>
        private void SnapMotionToRest()
        {
            _mAccel = _mYaw = _mFin = _mSpin = 0f;
            _vAccel = _vYaw = _vFin = _vSpin = 0f;
            _tAccel = _tYaw = _tFin = _tSpin = 0f;
            if (Body != null)
            {
                ApplyMotion();
            }
        }

        /// <summary>
        /// The tube mesh was built at rest length along local Y, so its Y scale is the ratio of
        /// current to rest length; a rest length of 2 stretched to 2.2 gives 1.1. A near-zero span
        /// points the tube up, and a near-zero rest length keeps scale 1.
        /// </summary>
        private static void OrientTube(MeshInstance3D mi, Vector3 a, Vector3 b, float restLen)
        {
            Vector3 axis = b - a;
            float len = axis.Length();
            Basis rot = TubeBasis(len > 1e-4f ? axis / len : Vector3.Up);
            float lenScale = restLen > 1e-4f ? len / restLen : 1f;
            mi.Transform = new Transform3D(rot.Scaled(new Vector3(1f, lenScale, 1f)), (a + b) * 0.5f);
        }

        /// <summary>
        /// Any manufacturer not listed gets no socket hardware.
        /// </summary>
        private static SocketHardware HardwareFor(string manufacturer) => manufacturer switch
        {
            "Aerodyne" => SocketHardware.Clamp,
            "Ironworks" => SocketHardware.Flange,
            "Civic" => SocketHardware.Recessed,
            _ => SocketHardware.None,
        };

        private void SetSocket(string name, Vector3 pos)
        {
            _sockets[name] = pos;
        }

        private Vector3 Socket(string name, Vector3 fallback)
        {
            return _sockets.TryGetValue(name, out Vector3 v) ? v : fallback;
        }

        /// <summary>
        /// Derives socket positions from the imported hull's bounding box and its sampled flank and
        /// deck profiles, and does nothing when no hull was imported. Nose is the box's max Z and
        /// tail its min Z. The reference deck height is the highest deck profile value, or the box
        /// top when there is no deck profile.
        /// </summary>
        private void SeedImportedSockets()
        {
            if (!(_importedHull is { } hull))
            {
                return;
            }
            Vector3 c = hull.GetCenter();
            float deckTop = hull.Position.Y + hull.Size.Y;
            float keel = hull.Position.Y;
            float nose = hull.Position.Z + hull.Size.Z;
            float tail = hull.Position.Z;

            const int Slices = SocketProfileSlices;
            float[] flank = HullFlankProfile(hull, Slices);
            float[] deck = HullDeckProfile(hull, Slices, hull.Size.X * 0.25f);
            float refDeck = deckTop;
            if (deck != null)
            {
                refDeck = float.NegativeInfinity;
                foreach (float h in deck)
                {
                    if (h > refDeck)
                    {
                        refDeck = h;
                    }
                }
            }
            // Without profiles, the deck falls back to the box top and the flank half-width to
            // half the box width.
            float DeckBand(float z) => deck != null ? SampleProfile(deck, hull, z) : deckTop;
            float FlankAt(float z) => flank != null ? SampleProfile(flank, hull, z) : hull.Size.X * 0.5f;
            // Fwd and Aft move a fraction of the way from the centre toward nose or tail. With
            // centre 0 and nose 3, Fwd(0.42) is 1.26.
            float Fwd(float v) => Mathf.Lerp(c.Z, nose, v);
            float Aft(float w) => Mathf.Lerp(c.Z, tail, w);

            // A Z counts as deck only when the deck profile there is within 0.3 of the highest
            // deck value and the surface found on the centreline is within 0.3 of that profile
            // height. No surface hit means no deck.
            bool DeckHere(float z)
            {
                if (DeckBand(z) >= refDeck - 0.3f && HullSurfaceY(c.X, z) is { } y)
                {
                    return y >= DeckBand(z) - 0.3f;
                }
                return false;
            }

            // Searches outward from z0 in 0.12 steps, trying aft before forward at each distance
            // and keeping 0.3 inside tail and nose. It returns z0 unchanged if no deck spot is
            // found.
            float DeckZ(float z0)
            {
                if (DeckHere(z0))
                {
                    return z0;
                }
                for (float off = 0.12f; off <= hull.Size.Z; off += 0.12f)
                {
                    if (z0 - off >= tail + 0.3f && DeckHere(z0 - off))
                    {
                        return z0 - off;
                    }
                    if (z0 + off <= nose - 0.3f && DeckHere(z0 + off))
                    {
                        return z0 + off;
                    }
                }
                return z0;
            }

            float w0z = DeckZ(Fwd(0.42f));
            // Dorsal mounts sit slightly below the deck band so their bases seat into the surface.
            SetSocket("weapon_0", new Vector3(c.X, DeckBand(w0z) - 0.12f, w0z));
            float l0z = DeckZ(Aft(0.12f));
            SetSocket("launcher_0", new Vector3(c.X, DeckBand(l0z) - 0.12f, l0z));
            float ssz = DeckZ(Fwd(0.06f));
            SetSocket("shield_mast", new Vector3(c.X, DeckBand(ssz) - 0.06f, ssz));
            float pfz = DeckZ(Aft(0.60f));
            SetSocket("perf_fin", new Vector3(c.X, DeckBand(pfz), pfz));
            // Lower mounts skip the deck search and sit at a fraction of the way from keel to deck
            // band.
            float disz = Aft(0.78f);
            SetSocket("dispenser_rear", new Vector3(c.X, Mathf.Lerp(keel, DeckBand(disz), 0.4f), disz));

            float coneZ = Fwd(0.92f);
            SetSocket("perf_cone", new Vector3(c.X, Mathf.Lerp(keel, DeckBand(coneZ), 0.28f), coneZ));
            float inZ = Fwd(0.40f);
            float inX = FlankAt(inZ) - 0.05f;
            // Intakes sit 0.05 inside the flank on the right side; AddPerfKit mirrors them to the
            // left.
            SetSocket("perf_intake", new Vector3(c.X + inX, Mathf.Lerp(keel, DeckBand(inZ), 0.62f), inZ));
            float exZ = Aft(0.90f);
            float exX = FlankAt(exZ) - 0.05f;
            SetSocket("perf_exhaust", new Vector3(c.X + exX, Mathf.Lerp(keel, c.Y, 0.55f), exZ));

            // The engine stub is 34% of the half-width, clamped to 0.32–0.6. A hull 2 wide gives
            // 0.34, and one 6 wide is capped at 0.6.
            float stub = Mathf.Clamp(hull.Size.X * 0.5f * 0.34f, 0.32f, 0.6f);
            SetSocket("engine_0", new Vector3(c.X + hull.Size.X * 0.5f + stub, hull.Position.Y + hull.Size.Y * 0.42f, c.Z - hull.Size.Z * 0.3f));
            SetSocket("headlight", new Vector3(c.X + HeadlightX(hull), hull.Position.Y + hull.Size.Y * 0.5f, nose - 0.05f));
        }

        /// <summary>
        /// Never closer to the centreline than 0.25, even on narrow hulls.
        /// </summary>
        internal static float HeadlightX(Aabb hull)
        {
            return Mathf.Max(0.25f, hull.Size.X * 0.5f * 0.34f);
        }

        private static float SampleProfile(float[] prof, Aabb hull, float z)
        {
            float zMin = hull.Position.Z;
            float span = hull.Size.Z;
            // Maps z to a slice by its fraction of the hull length and clamps to valid indices.
            // With 8 slices, mid-length gives index 4, and z exactly at the nose gives 8, clamped
            // to 7.
            int i = Mathf.Clamp((int)((z - zMin) / span * prof.Length), 0, prof.Length - 1);
            return prof[i];
        }

        /// <summary>
        /// Each override is position, then optional rotation in degrees, then optional scale, read
        /// from 3, 6 or 9 values. Arrays shorter than 3 are skipped, and lengths 4–5 or 7–8 set
        /// only the groups that are complete.
        /// </summary>
        private void ApplySocketOverrides(CraftTuning tuning)
        {
            foreach (var (name, vals) in tuning.SocketOverrides)
            {
                if (vals != null && vals.Length >= 3)
                {
                    _sockets[name] = new Vector3(vals[0], vals[1], vals[2]);
                    if (vals.Length >= 6)
                    {
                        _socketRot[name] = new Vector3(vals[3], vals[4], vals[5]);
                    }
                    if (vals.Length >= 9)
                    {
                        _socketScale[name] = new Vector3(vals[6], vals[7], vals[8]);
                    }
                }
            }
        }
    }
}
