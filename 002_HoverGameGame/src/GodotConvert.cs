using System.Numerics;
using Godot;
using Quaternion = System.Numerics.Quaternion;
using Vector3 = System.Numerics.Vector3;

namespace HoverGame.Game;

/// <summary>
/// Conversion glue between the Godot <see cref="Godot.Vector3"/> /
/// <see cref="Godot.Quaternion"/> types (used in <c>Transform3D</c>, etc.) and
/// the sim's <see cref="System.Numerics.Vector3"/> /
/// <see cref="System.Numerics.Quaternion"/> (ADR 0009). Same axis convention
/// in both (-Z forward, +Y up), so only the type changes.
/// </summary>
public static class GodotConvert
{
    public static Godot.Vector3 ToGodot(this Vector3 v) => new Godot.Vector3(v.X, v.Y, v.Z);

    public static Vector3 ToNumerics(this Godot.Vector3 v) => new Vector3(v.X, v.Y, v.Z);

    public static Godot.Quaternion ToGodot(this Quaternion q) => new Godot.Quaternion(q.X, q.Y, q.Z, q.W);
}
