using System.Numerics;

namespace HoverGame.Core.Racing;

/// <summary>A single weapon shot: where it started, where it aimed, how far it could reach,
/// who fired it, and whether and where it hit.</summary>
public readonly record struct WeaponShot(
    Vector3 Origin,
    Vector3 Direction,
    float Range,
    int FirerId,
    bool Hit,
    Vector3 HitPoint);
