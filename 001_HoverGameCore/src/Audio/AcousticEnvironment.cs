/*
 * Defines value types for regional ambient sound: a tone kind, a positioned looping cue with a
 * radius, and a resolved environment that pairs a kind with amounts described as [0, 1] plus a
 * wall distance. These structs store values without clamping. Record equality compares every
 * field.
 */
using System.Collections.Immutable;
using System.Numerics;

namespace HoverGame.Core.Audio;

// ─────────────────────────────────────────────────────────────────────────────
// Per-region acoustic tones: a canyon bed, a crowd hum, a wormhole whoosh and a
// starport hum, modelled as spatialized environmental tones.
// ─────────────────────────────────────────────────────────────────────────────

/// <summary>A positioned ambient loop — a cue id placed in the world with a
/// radius (a canyon wall, a scatter of buildings, a wormhole gate, a starport pad).</summary>
public readonly record struct AmbientLoop(string CueId, Vector3 Position, float Radius);

/// <summary>One resolved acoustic environment — kind + [0, 1] amount, a [0, 1]
/// flange amount and the wall distance in metres.</summary>
public readonly record struct AudioEnvironment(
    AcousticKind Kind, float Amount01, float Flange01, float WallDistance);
