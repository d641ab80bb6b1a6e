/*
 * Encodes LAN messages into byte arrays and decodes them back, with one Write/TryRead pair per
 * message kind: join, ready, roster, welcome, input, equip and world snapshot. Each writer puts
 * the private Tag byte first and then writes fields through BinaryWriter in a fixed order. Each
 * reader checks that tag, reads the same fields in the same order, and returns false when the tag
 * differs or the payload runs short. Newer fields are appended at the end of a message, and
 * readers test the stream position before reading them, so shorter payloads still decode with
 * defaults. Shared helpers lay out intents, craft state, progress, vectors and quaternions, so the
 * input and snapshot frames use one layout for them.
 */
using System;
using System.IO;
using HoverGame.Core.Racing;
using HoverGame.Core.Simulation;

namespace HoverGame.Core.Net
{
    /// <summary>
    /// Framed wire format for LAN play. One datagram holds exactly one message: a one-byte type
    /// tag followed by a little-endian layout. Hand-rolled rather than serialized through
    /// <c>System.Text.Json</c> on purpose — snapshots go out continuously, and every byte counts.
    ///
    /// Each writer allocates one stream and returns its array (the transport owns the frame once
    /// it's sent); <see cref="WriteInput"/> fits in 18 bytes.
    /// </summary>
    public static class NetProtocol
    {
        /// <summary>
        /// Values are the first byte of each frame; every TryRead rejects a payload whose first
        /// byte is not its own tag, so these numbers must match on both ends.
        /// </summary>
        private enum Tag : byte
        {
            Input = 1,
            Snapshot = 2,
            Welcome = 3,
            Equip = 4,
            // Client duelist identity, sent once right after transport connect so the server can name
            // its world slot.
            Join = 5,
            // Lobby messages. Ready toggles this client's own rank-race readiness; Roster is the
            // server's broadcast of who's racing, who's ready and bot seats.
            Ready = 6,
            Roster = 7,
        }

        public static byte[] WriteJoin(string name, string craftId = "")
        {
            // 48 is only the initial capacity, and the stream grows for longer names. Strings go
            // out length-prefixed, so the name "Pilot" with an empty craft id makes 1 + 6 + 1 = 8
            // bytes.
            using var stream = new MemoryStream(48);
            using var w = new BinaryWriter(stream);
            w.Write((byte)Tag.Join);
            // Null becomes an empty string, so the reader always finds a length-prefixed name.
            w.Write(name ?? "");
            w.Write(craftId ?? "");
            return stream.ToArray();
        }

        public static bool TryReadJoin(byte[] payload, out string name, out string craftId)
        {
            // Outs are set before parsing, so a rejected or short payload leaves empty strings
            // rather than partial values.
            name = "";
            craftId = "";
            try
            {
                using var stream = new MemoryStream(payload);
                using var r = new BinaryReader(stream);
                // The tag check runs first, and a payload of any other message kind is rejected
                // without reading further.
                if (r.ReadByte() != (byte)Tag.Join) return false;
                name = r.ReadString();
                // The craft id is optional on read: a payload that ends right after the name still
                // parses, with craftId empty.
                craftId = stream.Position < stream.Length ? r.ReadString() : "";
                return true;
            }
            catch (EndOfStreamException) { return false; }
        }

        /// <summary>One byte of truth: this client's rank-race readiness.</summary>
        public static byte[] WriteReady(bool ready)
        {
            // Tag byte plus BinaryWriter's one-byte bool, so the frame is 2 bytes.
            using var stream = new MemoryStream(2);
            using var w = new BinaryWriter(stream);
            w.Write((byte)Tag.Ready);
            w.Write(ready);
            return stream.ToArray();
        }

        public static bool TryReadReady(byte[] payload, out bool ready)
        {
            ready = false;
            try
            {
                using var stream = new MemoryStream(payload);
                using var r = new BinaryReader(stream);
                if (r.ReadByte() != (byte)Tag.Ready) return false;
                // BinaryReader treats any nonzero byte as true.
                ready = r.ReadBoolean();
                return true;
            }
            catch (EndOfStreamException) { return false; }
        }

        /// <summary>Small: one entry per lobby seat.</summary>
        public static byte[] WriteRoster(in RosterMessage roster)
        {
            using var stream = new MemoryStream(64);
            using var w = new BinaryWriter(stream);
            w.Write((byte)Tag.Roster);
            // The entry count goes out as a single byte, so the roster must hold 255 entries or
            // fewer for the count to match the entries that follow.
            w.Write((byte)roster.Entries.Length);
            foreach (var e in roster.Entries)
            {
                w.Write(e.Id);
                w.Write(e.Name ?? "");
                // Three bools pack into one byte: bot is bit 1, connected is bit 2 and ready is
                // bit 4. A connected, ready human writes 2 | 4 = 6.
                w.Write((byte)((e.IsBot ? 1 : 0) | (e.Connected ? 2 : 0) | (e.Ready ? 4 : 0)));
                // Authed silhouette: a remote pilot's build reads off this slot's roster, not local disk.
                w.Write(e.Kit.Slots);
                // TryReadRoster takes Slots and Perf back with ReadByte each, and Research further
                // down the same way, so these values must fit one byte for the layout to line up.
                w.Write(e.Kit.Perf);
                w.Write(e.Kit.Decoration ?? "");
                w.Write(e.Kit.Paint ?? "");
                w.Write(e.Kit.Underglow ?? "");
                w.Write(e.Kit.Decal ?? "");
                // Read back as a UInt32, four bytes.
                w.Write(e.Kit.PaintColor);
                w.Write(e.Kit.PaintFinish ?? "");
                w.Write(e.Kit.Research);
                // Mass and collision radius are read back as floats. The craft id closes each
                // entry and, unlike in Join, is not optional here.
                w.Write(e.Mass);
                w.Write(e.CollisionRadius);
                w.Write(e.CraftId ?? "");
            }
            return stream.ToArray();
        }

        public static bool TryReadRoster(byte[] payload, out RosterMessage roster)
        {
            // Stays Empty unless the whole roster parses, because entries go into a local array
            // that is published only at the end.
            roster = RosterMessage.Empty;
            try
            {
                using var stream = new MemoryStream(payload);
                using var r = new BinaryReader(stream);
                if (r.ReadByte() != (byte)Tag.Roster) return false;
                // The count is an unsigned byte from 0 to 255, and zero gives an empty entries
                // array.
                int count = r.ReadByte();
                var entries = new RosterEntry[count];
                for (int i = 0; i < count; i++)
                {
                    int id = r.ReadInt32();
                    string name = r.ReadString();
                    byte flags = r.ReadByte();
                    // Argument order mirrors the writer: slots, perf, decoration, paint,
                    // underglow, decal, colour, finish, research.
                    var kit = new HoverGame.Core.Content.VisualKit(
                        r.ReadByte(), r.ReadByte(),
                        r.ReadString(), r.ReadString(), r.ReadString(), r.ReadString(),
                        r.ReadUInt32(), r.ReadString(), r.ReadByte());
                    float mass = r.ReadSingle();
                    float radius = r.ReadSingle();
                    string craftId = r.ReadString();
                    // Flags unpack with the same masks the writer used: 1 bot, 2 connected, 4
                    // ready.
                    entries[i] = new RosterEntry(id, name, (flags & 1) != 0, (flags & 2) != 0, (flags & 4) != 0, kit, mass, radius, craftId);
                }
                roster = new RosterMessage(entries);
                return true;
            }
            catch (EndOfStreamException) { return false; }
        }

        public static byte[] WriteWelcome(in WelcomeMessage msg)
        {
            // Layout is tag, int32 entrant id, length-prefixed track id, mode byte and int32 ward
            // id, so an empty track id gives 11 bytes.
            using var stream = new MemoryStream(16);
            using var w = new BinaryWriter(stream);
            w.Write((byte)Tag.Welcome);
            w.Write(msg.EntrantId);
            w.Write(msg.TrackId);
            // Mode is narrowed to a byte, and TryReadWelcome casts that byte straight back to
            // RaceMode.
            w.Write((byte)msg.Mode);
            w.Write(msg.WardId);
            return stream.ToArray();
        }

        public static bool TryReadWelcome(byte[] payload, out WelcomeMessage msg)
        {
            // Stays default when the tag mismatches or the payload is short.
            msg = default;
            try
            {
                using var stream = new MemoryStream(payload);
                using var r = new BinaryReader(stream);
                if (r.ReadByte() != (byte)Tag.Welcome) return false;
                int id = r.ReadInt32();
                string track = r.ReadString();
                var mode = (HoverGame.Core.Settings.RaceMode)r.ReadByte();
                int ward = r.ReadInt32();
                msg = new WelcomeMessage(id, track, mode, ward);
                return true;
            }
            catch (EndOfStreamException) { return false; }
        }

        public static byte[] WriteInput(in InputCommand cmd)
        {
            // Wire order is tag, client tick, acknowledged server tick, then the intent as two
            // floats and a flag byte.
            using var stream = new MemoryStream(20);
            using var w = new BinaryWriter(stream);
            w.Write((byte)Tag.Input);
            w.Write(cmd.ClientTick);
            w.Write(cmd.LastServerTick);
            WriteIntent(w, cmd.Intent);
            return stream.ToArray();
        }

        public static bool TryReadInput(byte[] payload, out InputCommand cmd)
        {
            cmd = default;
            try
            {
                using var stream = new MemoryStream(payload);
                using var r = new BinaryReader(stream);
                if (r.ReadByte() != (byte)Tag.Input) return false;
                uint tick = r.ReadUInt32();
                uint ack = r.ReadUInt32();
                // The constructor takes the intent before the ack, while the ack precedes the
                // intent on the wire; both ticks are already read into locals above, so the stream
                // is consumed in wire order.
                cmd = new InputCommand(tick, ReadIntent(r), ack);
                return true;
            }
            catch (EndOfStreamException) { return false; }
        }

        /// <summary>
        /// A client's equip: perf mods, combat effects and cosmetics of its craft loadout. The perf
        /// mods are always present; every effect is optional, flagged by a leading bool.
        /// </summary>
        public static byte[] WriteEquip(HoverGame.Core.Content.CraftLoadout loadout)
        {
            using var stream = new MemoryStream(48);
            using var w = new BinaryWriter(stream);
            w.Write((byte)Tag.Equip);
            // The four perf multipliers always lead as floats, with no presence flag.
            var perf = loadout.Perf;
            w.Write(perf.ThrustMul);
            w.Write(perf.MaxSpeedMul);
            w.Write(perf.SteerMul);
            w.Write(perf.BoostMul);

            // Each optional effect is a bool presence flag, followed by its fields only when true;
            // the reader branches on the same flag to stay aligned.
            w.Write(loadout.Weapon is not null);
            if (loadout.Weapon is { } wpn)
            {
                // The first weapon's ammo is not in this block; it travels in the trailing ammo
                // field further down.
                w.Write(wpn.Range);
                w.Write(wpn.ConeDegrees);
                w.Write(wpn.Impulse);
                w.Write(wpn.Cooldown);
                w.Write(wpn.Damage);
            }
            w.Write(loadout.Shield is not null);
            if (loadout.Shield is { } shd)
            {
                w.Write(shd.DamageScale);
                w.Write(shd.Capacity);
                w.Write(shd.Recharge);
            }
            w.Write(loadout.Distraction is not null);
            if (loadout.Distraction is { } dst)
            {
                w.Write(dst.Radius);
                w.Write(dst.Lifetime);
                w.Write(dst.SlowFactor);
                w.Write(dst.Cooldown);
                w.Write(dst.SpawnOffset);
                w.Write(dst.Ammo);
                // Kind is narrowed to a byte and read back as HazardKind.
                w.Write((byte)dst.Kind);
            }
            w.Write(loadout.Projectile is not null);
            if (loadout.Projectile is { } prj)
            {
                // Eight floats; the projectile's ammo is likewise sent in the trailing block.
                w.Write(prj.Speed);
                w.Write(prj.Radius);
                w.Write(prj.Lifetime);
                w.Write(prj.Impulse);
                w.Write(prj.Cooldown);
                w.Write(prj.Damage);
                w.Write(prj.TurnRate);
                w.Write(prj.BlastRadius);
            }
            // Cosmetics ride after the combat effects so an old reader still resolves weapon/shield
            // cleanly.
            w.Write(loadout.DecorationId ?? "");
            w.Write(loadout.PaintId ?? "");
            w.Write(loadout.UnderglowId ?? "");
            w.Write(loadout.DecalId ?? "");
            w.Write(loadout.PaintColor);
            w.Write(loadout.PaintFinish ?? "");
            // Only the research tier goes out, as one byte, and the reader rebuilds VisualResearch
            // from it.
            w.Write((byte)loadout.Research.Tier);
            // The dual-mount ammo rides last, so a one-weapon build writes the same bytes it always
            // did and an old reader sees a loadout it already knows. The first mount's pool is keyed
            // to the weapon, or else to the projectile.
            w.Write(loadout.Weapon?.Ammo ?? loadout.Projectile?.Ammo ?? -1);
            // Unlike the first weapon, the second mount carries its own ammo inline, as an int32
            // after its five floats.
            w.Write(loadout.Weapon2 is not null);
            if (loadout.Weapon2 is { } wpn2)
            {
                w.Write(wpn2.Range);
                w.Write(wpn2.ConeDegrees);
                w.Write(wpn2.Impulse);
                w.Write(wpn2.Cooldown);
                w.Write(wpn2.Damage);
                w.Write(wpn2.Ammo);
            }
            w.Write(loadout.Projectile2 is not null);
            if (loadout.Projectile2 is { } prj2)
            {
                w.Write(prj2.Speed);
                w.Write(prj2.Radius);
                w.Write(prj2.Lifetime);
                w.Write(prj2.Impulse);
                w.Write(prj2.Cooldown);
                w.Write(prj2.Damage);
                w.Write(prj2.TurnRate);
                w.Write(prj2.BlastRadius);
                w.Write(prj2.Ammo);
            }
            // The perk block ends the frame, and the reader tests for remaining bytes before
            // reading its flag.
            w.Write(loadout.Perk is not null);
            if (loadout.Perk is { } perk)
            {
                w.Write(perk.Magnitude);
                w.Write(perk.Cooldown);
                w.Write(perk.Ammo);
                w.Write((byte)perk.Kind);
            }
            // With no effects and empty cosmetics the frame is 38 bytes: tag 1, perf 16, four
            // flags 4, four empty strings 4, colour 4, finish 1, research 1, ammo 4 and the three
            // later flags 3.
            return stream.ToArray();
        }

        public static bool TryReadEquip(byte[] payload, out HoverGame.Core.Content.CraftLoadout loadout)
        {
            // CraftLoadout.None is what callers get on any false return, because the loadout is
            // assigned only after a full parse.
            loadout = HoverGame.Core.Content.CraftLoadout.None;
            try
            {
                using var stream = new MemoryStream(payload);
                using var r = new BinaryReader(stream);
                if (r.ReadByte() != (byte)Tag.Equip) return false;
                var perf = new HoverGame.Core.Content.PerfMods(
                    r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
                // Effects decoded here get -1 ammo, which the trailing ammo block may overwrite.
                HoverGame.Core.Content.WeaponEffect? weapon = r.ReadBoolean()
                    ? new HoverGame.Core.Content.WeaponEffect(
                        r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), -1)
                    : null;
                HoverGame.Core.Content.ShieldEffect? shield = r.ReadBoolean()
                    ? new HoverGame.Core.Content.ShieldEffect(r.ReadSingle(), r.ReadSingle(), r.ReadSingle())
                    : null;
                HoverGame.Core.Content.DistractionEffect? distraction = r.ReadBoolean()
                    ? new HoverGame.Core.Content.DistractionEffect(
                        r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle(),
                        r.ReadInt32(), (HoverGame.Core.Racing.HazardKind)r.ReadByte())
                    : null;
                HoverGame.Core.Content.ProjectileEffect? projectile = r.ReadBoolean()
                    ? new HoverGame.Core.Content.ProjectileEffect(
                        r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle(),
                        r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), -1)
                    : null;
                string decoration = r.ReadString();
                // Each cosmetic after decoration is gated on remaining bytes, so a payload that
                // ends early fills the rest with empty strings, colour 0 and research 0.
                string paint = MoreToRead(r) ? r.ReadString() : "";
                string underglow = MoreToRead(r) ? r.ReadString() : "";
                string decal = MoreToRead(r) ? r.ReadString() : "";
                uint paintColor = MoreToRead(r) ? r.ReadUInt32() : 0u;
                string paintFinish = MoreToRead(r) ? r.ReadString() : "";
                // Old clients never wrote research; it reads as zero.
                int research = MoreToRead(r) ? r.ReadByte() : 0;
                // Trailing ammo block — an older client never wrote it, and that stream reads "no
                // limit": the carried effects keep the -1 they were deserialized with.
                if (MoreToRead(r))
                {
                    int ammo = r.ReadInt32();
                    // Same priority as the writer: the pool goes to the weapon if there is one,
                    // otherwise to the projectile, and with neither the value is dropped.
                    if (weapon is not null) weapon = weapon with { Ammo = ammo };
                    else if (projectile is not null) projectile = projectile with { Ammo = ammo };
                    // Second mount, same trailing block: present only when the sender armed one.
                    HoverGame.Core.Content.WeaponEffect? weapon2 = r.ReadBoolean()
                        ? new HoverGame.Core.Content.WeaponEffect(
                            r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadInt32())
                        : null;
                    // Once the ammo field is present, both second-mount flags are read without a
                    // further length check; only the perk below is gated again.
                    HoverGame.Core.Content.ProjectileEffect? projectile2 = r.ReadBoolean()
                        ? new HoverGame.Core.Content.ProjectileEffect(
                            r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle(),
                            r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadInt32())
                        : null;
                    // Short-circuit: when the stream has ended, ReadBoolean is never called and
                    // the perk is null.
                    HoverGame.Core.Content.PerkEffect? perk = MoreToRead(r) && r.ReadBoolean()
                        ? new HoverGame.Core.Content.PerkEffect(
                            r.ReadSingle(), r.ReadSingle(), r.ReadInt32(), (HoverGame.Core.Racing.PerkKind)r.ReadByte())
                        : null;
                    // This path is for payloads that reached the ammo block and carries both
                    // second mounts and the perk.
                    loadout = new HoverGame.Core.Content.CraftLoadout
                    {
                        Perf = perf, Weapon = weapon, Shield = shield, Distraction = distraction,
                        Projectile = projectile, Weapon2 = weapon2, Projectile2 = projectile2,
                        DecorationId = decoration, PaintId = paint, UnderglowId = underglow, DecalId = decal,
                        PaintColor = paintColor, PaintFinish = paintFinish,
                        Research = new HoverGame.Core.Content.VisualResearch(research),
                        Perk = perk,
                    };
                    return true;
                }
                // The payload ended before the ammo block, so first-mount effects keep -1 ammo and
                // no second mount or perk is set.
                loadout = new HoverGame.Core.Content.CraftLoadout
                {
                    Perf = perf, Weapon = weapon, Shield = shield, Distraction = distraction,
                    Projectile = projectile, Weapon2 = null, Projectile2 = null,
                    DecorationId = decoration, PaintId = paint, UnderglowId = underglow, DecalId = decal,
                    PaintColor = paintColor, PaintFinish = paintFinish,
                    Research = new HoverGame.Core.Content.VisualResearch(research),
                    Perk = null,
                };
                return true;
            }
            catch (EndOfStreamException) { return false; }
        }

        // Readers ride along the stream in order, so an older field is simply the gate — no per-field
        // sentinel byte.
        private static bool MoreToRead(BinaryReader r) => r.BaseStream.Position < r.BaseStream.Length;

        public static byte[] WriteSnapshot(in WorldSnapshot snap)
        {
            // 64 is only a starting capacity; a single entrant takes 171 bytes, so the stream
            // grows as needed.
            using var stream = new MemoryStream(64);
            using var w = new BinaryWriter(stream);
            w.Write((byte)Tag.Snapshot);
            // The header is tag, server tick, acknowledged input tick, phase byte, phase seconds
            // and entrant count, 15 bytes in all.
            w.Write(snap.ServerTick);
            w.Write(snap.AckInputTick);
            w.Write((byte)snap.Phase);
            w.Write(snap.PhaseSeconds);
            // Every roster count in the snapshot is a single byte, so each array must hold 255
            // items or fewer.
            w.Write((byte)snap.Entrants.Length);
            foreach (var e in snap.Entrants)
            {
                w.Write(e.Id);
                // Each entrant is id 4 + craft 142 + progress 25 = 171 bytes, as the reader
                // consumes them.
                WriteCraft(w, e.State);
                WriteProgress(w, e.Progress);
            }
            w.Write((byte)snap.Zones.Length);
            foreach (var z in snap.Zones)
            {
                w.Write(z.Id);
                w.Write(z.OwnerId);
                // Each zone is 33 bytes: two int32 ids, the kind byte, a 12-byte position and
                // three floats.
                w.Write((byte)z.Kind);
                WriteVec3(w, z.Position);
                w.Write(z.Radius);
                w.Write(z.Strength);
                w.Write(z.Remaining);
            }
            w.Write((byte)snap.Projectiles.Length);
            foreach (var p in snap.Projectiles)
            {
                // Each projectile is 56 bytes: two ids, position and velocity at 12 bytes each,
                // then six floats.
                w.Write(p.Id);
                w.Write(p.OwnerId);
                WriteVec3(w, p.Position);
                WriteVec3(w, p.Velocity);
                w.Write(p.Radius);
                w.Write(p.Impulse);
                w.Write(p.Damage);
                w.Write(p.Remaining);
                w.Write(p.TurnRate);
                w.Write(p.BlastRadius);
            }
            // Trailing field: older readers stop at the projectiles above and ignore what follows.
            w.Write((byte)snap.Escort);
            // Hazard-wave rocks: id, position, radius, telegraph, settled.
            w.Write((byte)snap.Rockfalls.Length);
            foreach (var rock in snap.Rockfalls)
            {
                // Each rock is 25 bytes. Velocity and the two last FallingRock values are not
                // sent, and the reader fills them with zero.
                w.Write(rock.Id);
                WriteVec3(w, rock.Position);
                w.Write(rock.Radius);
                w.Write(rock.Telegraph);
                w.Write(rock.Settled);
            }
            // Weapon shots: origin, direction, range, firer, hit, hit point.
            w.Write((byte)snap.Shots.Length);
            foreach (var shot in snap.Shots)
            {
                // Each shot is 45 bytes: origin, direction and hit point at 12 each, then range,
                // firer id and hit flag.
                WriteVec3(w, shot.Origin);
                WriteVec3(w, shot.Direction);
                w.Write(shot.Range);
                w.Write(shot.FirerId);
                w.Write(shot.Hit);
                WriteVec3(w, shot.HitPoint);
            }
            // Perk-use roster: firer stable id, kind. Trailing again — old clients stop at the
            // reads above and ignore what follows.
            w.Write((byte)snap.Perks.Length);
            foreach (var p in snap.Perks)
            {
                // 5 bytes per perk use: an int32 craft id and a kind byte.
                w.Write(p.CraftId);
                w.Write((byte)p.Kind);
            }
            // Destroyed track obstacles (gate indices). Trailing like the other rosters.
            w.Write((byte)snap.DestroyedObstacles.Length);
            // Indices go out as int32, 4 bytes each. A snapshot with no entrants and empty rosters
            // ends at 22 bytes: the 15-byte header plus seven one-byte counts and the escort byte.
            foreach (int obstacleIndex in snap.DestroyedObstacles) w.Write(obstacleIndex);
            return stream.ToArray();
        }

        public static bool TryReadSnapshot(byte[] payload, out WorldSnapshot snap)
        {
            // Stays default on any false return; arrays are built into locals and the snapshot is
            // assembled only once everything has been read.
            snap = default;
            try
            {
                using var stream = new MemoryStream(payload);
                using var r = new BinaryReader(stream);
                if (r.ReadByte() != (byte)Tag.Snapshot) return false;
                uint serverTick = r.ReadUInt32();
                uint ack = r.ReadUInt32();
                // Phase comes back by casting the byte to RacePhase.
                var phase = (RacePhase)r.ReadByte();
                float phaseSeconds = r.ReadSingle();
                // A count larger than the remaining bytes can supply ends in EndOfStreamException,
                // and the method returns false.
                int entrantCount = r.ReadByte();
                var entrants = new EntrantSnapshot[entrantCount];
                for (int i = 0; i < entrantCount; i++)
                {
                    int id = r.ReadInt32();
                    var state = ReadCraft(r);
                    var progress = ReadProgress(r);
                    entrants[i] = new EntrantSnapshot(id, state, progress);
                }
                // Hazard zones: id, owner, kind, position, radius, strength, remaining. Read after
                // the entrants so the two arrays stay independently countable.
                int zoneCount = r.ReadByte();
                var zones = new HazardZone[zoneCount];
                for (int i = 0; i < zoneCount; i++)
                {
                    int zid = r.ReadInt32();
                    int zowner = r.ReadInt32();
                    var kind = (HazardKind)r.ReadByte();
                    var pos = ReadVec3(r);
                    float radius = r.ReadSingle();
                    float strength = r.ReadSingle();
                    float remaining = r.ReadSingle();
                    zones[i] = new HazardZone(zid, zowner, kind, pos, radius, strength, remaining);
                }
                // Live projectiles: id, firer, position, velocity, radius, impulse, damage, remaining,
                // turn rate, blast radius.
                int projectileCount = r.ReadByte();
                var projectiles = new Projectile[projectileCount];
                for (int i = 0; i < projectileCount; i++)
                {
                    int pid = r.ReadInt32();
                    int firer = r.ReadInt32();
                    var pos = ReadVec3(r);
                    var vel = ReadVec3(r);
                    float projRadius = r.ReadSingle();
                    float imp = r.ReadSingle();
                    float damage = r.ReadSingle();
                    float rem = r.ReadSingle();
                    float turn = r.ReadSingle();
                    float blast = r.ReadSingle();
                    projectiles[i] = new Projectile(pid, firer, pos, vel, projRadius, imp, damage, rem, turn, blast);
                }
                // Trailing old format: a payload that stops here is a snapshot from a pre-escort
                // server, which reads back as "no escort".
                var escort = r.BaseStream.Position < r.BaseStream.Length
                    ? (EscortStatus)r.ReadByte()
                    : EscortStatus.Ongoing;
                // Trailing rock roster: old streams simply have nothing left to read.
                var rockfalls = System.Array.Empty<FallingRock>();
                // These and the rock array above start as empty arrays, so a payload that stops
                // early still yields non-null rosters.
                var shots = System.Array.Empty<WeaponShot>();
                var perks = System.Array.Empty<PerkFired>();
                var destroyed = System.Array.Empty<int>();
                // Rocks and shots share one presence check: once the rock count is there, the shot
                // count is read unconditionally.
                if (r.BaseStream.Position < r.BaseStream.Length)
                {
                    int rockCount = r.ReadByte();
                    rockfalls = new FallingRock[rockCount];
                    for (int i = 0; i < rockCount; i++)
                    {
                        int rid = r.ReadInt32();
                        var rpos = ReadVec3(r);
                        float rradius = r.ReadSingle();
                        float rtele = r.ReadSingle();
                        bool rsettled = r.ReadBoolean();
                        // Velocity and the last two values are not on the wire and are filled with
                        // zero.
                        rockfalls[i] = new FallingRock(rid, rpos, System.Numerics.Vector3.Zero, rradius, rtele, rsettled, 0f, 0f);
                    }
                    // Weapon-shot roster: always follows the rocks.
                    int shotCount = r.ReadByte();
                    shots = new WeaponShot[shotCount];
                    for (int i = 0; i < shotCount; i++)
                    {
                        var origin = ReadVec3(r);
                        var dir = ReadVec3(r);
                        float range = r.ReadSingle();
                        int firer = r.ReadInt32();
                        bool hit = r.ReadBoolean();
                        var hitPoint = ReadVec3(r);
                        shots[i] = new WeaponShot(origin, dir, range, firer, hit, hitPoint);
                    }
                    // Trailing perk use: stable craft id + kind.
                    if (r.BaseStream.Position < r.BaseStream.Length)
                    {
                        // Perks and destroyed obstacles each sit behind their own check, nested so
                        // a later block is read only when the earlier one was present.
                        int perkCount = r.ReadByte();
                        perks = new PerkFired[perkCount];
                        for (int i = 0; i < perkCount; i++)
                        {
                            int craftId = r.ReadInt32();
                            var kind = (PerkKind)r.ReadByte();
                            perks[i] = new PerkFired(craftId, kind);
                        }
                        // Destroyed-obstacle roster (gate indices). Trailing again: an older
                        // snapshot simply has nothing left to read.
                        if (r.BaseStream.Position < r.BaseStream.Length)
                        {
                            int destroyedCount = r.ReadByte();
                            destroyed = new int[destroyedCount];
                            for (int i = 0; i < destroyedCount; i++) destroyed[i] = r.ReadInt32();
                        }
                    }
                }
                // Constructor order differs from wire order here; entrants come before phase.
                snap = new WorldSnapshot(serverTick, ack, entrants, phase, phaseSeconds, zones, projectiles, escort, rockfalls, shots, perks, destroyed);
                return true;
            }
            catch (EndOfStreamException) { return false; }
        }

        private static void WriteIntent(BinaryWriter w, in InputIntent i)
        {
            // Throttle and steer are raw floats. The five buttons pack into one byte: boost 1,
            // brake 2, fire 4, drop distraction 8, use perk 16, so boost plus fire gives 5.
            w.Write(i.Throttle);
            w.Write(i.Steer);
            w.Write((byte)((i.Boost ? 1 : 0) | (i.Brake ? 2 : 0) | (i.FireWeapon ? 4 : 0) | (i.DropDistraction ? 8 : 0) | (i.UsePerk ? 16 : 0)));
        }

        private static InputIntent ReadIntent(BinaryReader r)
        {
            float throttle = r.ReadSingle();
            float steer = r.ReadSingle();
            byte flags = r.ReadByte();
            // Masks match WriteIntent bit for bit, and any higher bits are ignored.
            return new InputIntent(throttle, steer, (flags & 1) != 0, (flags & 2) != 0,
                                   (flags & 4) != 0, (flags & 8) != 0, (flags & 16) != 0);
        }

        private static void WriteCraft(BinaryWriter w, in CraftState s)
        {
            // Field order here and in ReadCraft must match exactly. None of these fields is gated
            // on remaining length, so both ends must agree on the whole block.
            WriteVec3(w, s.Position);
            WriteQuat(w, s.Orientation);
            WriteVec3(w, s.Velocity);
            WriteVec3(w, s.AngularVelocity);
            w.Write(s.HoverHeight);
            w.Write(s.Grounded);
            w.Write(s.BoostRemaining);
            w.Write(s.Bank);
            w.Write(s.Fuel);
            w.Write(s.Integrity);
            w.Write(s.WeaponCooldown);
            w.Write(s.DistractionCooldown);
            w.Write(s.DistractionAmmo);
            w.Write(s.BlindTimer);
            w.Write(s.EmpTimer);
            w.Write(s.WreckTimer);
            w.Write(s.WeaponAmmo);
            // Second-mount state trails the first block.
            w.Write(s.WeaponCooldown2);
            w.Write(s.WeaponAmmo2);
            // Perk state trails again.
            w.Write(s.PerkCooldown);
            w.Write(s.PerkAmmo);
            w.Write(s.InvulnTimer);
            w.Write(s.BoostCharge);
            w.Write(s.Boosting);
            // Perk-expansion state trails again.
            w.Write(s.GrabTimer);
            w.Write(s.ShieldCharge);
            w.Write(s.PickupCooldown);
            w.Write(s.PhantomTimer);
        }

        /// <summary>
        /// Object initializer members are evaluated in textual order, so the reads follow
        /// WriteCraft's sequence: 52 bytes of vectors and quaternion, then 90 bytes of scalars, 142
        /// in all.
        /// </summary>
        private static CraftState ReadCraft(BinaryReader r) => new()
        {
            Position = ReadVec3(r), Orientation = ReadQuat(r),
            Velocity = ReadVec3(r), AngularVelocity = ReadVec3(r),
            HoverHeight = r.ReadSingle(), Grounded = r.ReadBoolean(),
            BoostRemaining = r.ReadSingle(), Bank = r.ReadSingle(),
            Fuel = r.ReadSingle(), Integrity = r.ReadSingle(),
            WeaponCooldown = r.ReadSingle(), DistractionCooldown = r.ReadSingle(), DistractionAmmo = r.ReadInt32(),
            BlindTimer = r.ReadSingle(), EmpTimer = r.ReadSingle(), WreckTimer = r.ReadSingle(),
            WeaponAmmo = r.ReadInt32(),
            WeaponCooldown2 = r.ReadSingle(), WeaponAmmo2 = r.ReadInt32(),
            PerkCooldown = r.ReadSingle(), PerkAmmo = r.ReadInt32(),
            InvulnTimer = r.ReadSingle(), BoostCharge = r.ReadSingle(), Boosting = r.ReadBoolean(),
            GrabTimer = r.ReadSingle(), ShieldCharge = r.ReadSingle(), PickupCooldown = r.ReadSingle(),
            PhantomTimer = r.ReadSingle(),
        };

        private static void WriteProgress(BinaryWriter w, in ProgressSnapshot p)
        {
            // Three int32 values, a bool, an int32 and the elapsed time, 25 bytes in all.
            w.Write(p.Lap);
            w.Write(p.CurrentGate);
            w.Write(p.CheckpointsPassed);
            w.Write(p.Finished);
            w.Write(p.FinishPlace);
            w.Write(p.ElapsedSeconds);
        }

        /// <summary>
        /// Constructor arguments evaluate left to right, matching WriteProgress; elapsed seconds
        /// come back as an 8-byte double.
        /// </summary>
        private static ProgressSnapshot ReadProgress(BinaryReader r) => new(
            r.ReadInt32(), r.ReadInt32(), r.ReadInt32(), r.ReadBoolean(), r.ReadInt32(), r.ReadDouble());

        /// <summary>
        /// Vectors are three little-endian floats in X, Y, Z order, 12 bytes.
        /// </summary>
        private static void WriteVec3(BinaryWriter w, System.Numerics.Vector3 v) { w.Write(v.X); w.Write(v.Y); w.Write(v.Z); }
        private static System.Numerics.Vector3 ReadVec3(BinaryReader r) => new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        /// <summary>
        /// Four floats in X, Y, Z, W order, which is also the Quaternion constructor's argument
        /// order, so ReadQuat round-trips.
        /// </summary>
        private static void WriteQuat(BinaryWriter w, System.Numerics.Quaternion q) { w.Write(q.X); w.Write(q.Y); w.Write(q.Z); w.Write(q.W); }
        private static System.Numerics.Quaternion ReadQuat(BinaryReader r) => new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
    }
}
