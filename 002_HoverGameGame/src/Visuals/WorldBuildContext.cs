using Godot;
using HoverGame.Core.Content;
using HoverGame.Core.Settings;

namespace HoverGame.Game.Visuals;

/// <summary>
/// Immutable snapshot of the inputs a visual provider needs to rebuild its track or zone geometry.
/// </summary>
/// <param name="Parent">Node under which the builder creates its children.</param>
/// <param name="Track">The track data geometry is generated from.</param>
/// <param name="Quality">Scene quality flags read by the builders.</param>
/// <param name="Materials">Shared material library, or null.</param>
public readonly record struct WorldBuildContext(Node Parent, TrackData Track, VfxQuality Quality, MaterialLibrary? Materials = null);
