/*
 * Reduces a craft loadout to two flag bytes plus cosmetic ids so that kits compare by value,
 * rebuilds a placeholder loadout from those flags, and holds a course's water tuning and waterfall
 * boxes. VisualKit.From packs the loadout into Slots and Perf, the Has and Perf properties decode
 * those bits, and ToStub writes values that From reads back as the same bits.
 * WaterfallVolume.Contains moves a world point into the volume's yawed frame before testing it
 * against a box.
 */
using System.Numerics; using HoverGame.Core.Racing;
namespace HoverGame.Core.Content;

/// <summary>Cosmetic state projected off a racer's <see cref="CraftLoadout"/>
/// for on-track readability. Equipping mutates the loadout's stat effects,
/// but only the decoration id and active ability footprint should change what
/// a rival reads from a distance.</summary>
public readonly record struct VisualKit(
    byte Slots,
    byte Perf,
    string Decoration,
    string Paint = "",
    string Underglow = "",
    string Decal = "",
    uint PaintColor = 0,
    string PaintFinish = "",
    byte Research = 0)
{
    /// <summary>
    /// Null ids become empty strings here, so record equality never tells a null id apart from an
    /// empty one.
    /// </summary>
    public string Decoration { get; init; } = Decoration ?? "";
    public string Paint { get; init; } = Paint ?? "";
    public string Underglow { get; init; } = Underglow ?? "";
    public string Decal { get; init; } = Decal ?? "";
    public string PaintFinish { get; init; } = PaintFinish ?? "";

    /// <summary>
    /// Bits 0 to 5 of Slots are these flags; bits 6 and 7 hold the distraction kind.
    /// </summary>
    const byte WeaponBit = 1 << 0;
    const byte ProjectileBit = 1 << 1;
    const byte HomingBit = 1 << 2;
    const byte BlastBit = 1 << 3;
    const byte ShieldBit = 1 << 4;
    const byte DistractionBit = 1 << 5;
    // Distraction.Kind packs into the two high bits (shift 6).

    const byte ThrustBit = 1 << 0;
    const byte SteerBit = 1 << 1;
    const byte SpeedBit = 1 << 2;
    const byte BoostBit = 1 << 3;
    /// <summary>
    /// Has no slots, no perf bits and empty ids.
    /// </summary>
    public static readonly VisualKit None = new(0, 0, "");

    public static VisualKit From(CraftLoadout lo)
    {
        byte slots = 0;
        if (lo.Weapon != null) slots |= WeaponBit;
        if (lo.Projectile != null)
        {
            slots |= ProjectileBit;
            // The homing and blast bits are only set when a projectile exists, so they never
            // appear without ProjectileBit.
            if (lo.Projectile.TurnRate > 0) slots |= HomingBit;
            if (lo.Projectile.BlastRadius > 0) slots |= BlastBit;
        }
        if (lo.Shield != null) slots |= ShieldBit;
        if (lo.Distraction != null)
        {
            slots |= DistractionBit;
            // Only the low two bits of Kind are kept: Kind 1 packs to 0x40 and Kind 2 to 0x80,
            // read back by DistractionKind.
            slots |= (byte)(((int)lo.Distraction.Kind & 0x3) << 6);
        }

        byte perf = 0;
        // A multiplier must be above 1.01 to count as a boost, so 1.005 sets no bit. ToStub's 1.1
        // clears this threshold, so From(ToStub()) sets the same perf bits.
        if (lo.Perf.ThrustMul > 1.01f) perf |= ThrustBit;
        if (lo.Perf.SteerMul > 1.01f) perf |= SteerBit;
        if (lo.Perf.MaxSpeedMul > 1.01f) perf |= SpeedBit;
        if (lo.Perf.BoostMul > 1.01f) perf |= BoostBit;

        return new VisualKit(slots, perf, lo.DecorationId ?? "", lo.PaintId ?? "",
            lo.UnderglowId ?? "", lo.DecalId ?? "", lo.PaintColor,
            lo.PaintFinish ?? "", (byte)lo.Research.Tier);
    }

    public bool HasWeapon => (Slots & WeaponBit) != 0;
    public bool HasProjectile => (Slots & ProjectileBit) != 0;
    public bool ProjectileHoming => (Slots & HomingBit) != 0;
    public bool ProjectileBlast => (Slots & BlastBit) != 0;
    public bool HasShield => (Slots & ShieldBit) != 0;
    public bool HasDistraction => (Slots & DistractionBit) != 0;
    /// <summary>
    /// Shifts the two high bits back down: Slots 0xA1 gives Kind 2.
    /// </summary>
    public HazardKind DistractionKind => (HazardKind)((Slots >> 6) & 0x3);
    public bool PerfThrust => (Perf & ThrustBit) != 0;
    public bool PerfSteer => (Perf & SteerBit) != 0;
    public bool PerfSpeed => (Perf & SpeedBit) != 0;
    public bool PerfBoost => (Perf & BoostBit) != 0;

    /// <summary>Minimal <see cref="CraftLoadout"/> with zero-cost placeholder
    /// effects matching this kit's slot + perf shape. Only which slots are
    /// populated matters, not exact values; <c>DecorationId</c> carries the
    /// visual id through.</summary>
    public CraftLoadout ToStub() => new()
    {
        Weapon = HasWeapon ? new WeaponEffect(1, 1, 0, 1, 0) : null,
        Projectile = HasProjectile
            ? new ProjectileEffect(1, 1, 1, 0, 1, 0,
                TurnRate: ProjectileHoming ? 1f : 0f,
                BlastRadius: ProjectileBlast ? 1f : 0f)
            : null,
        Shield = HasShield ? new ShieldEffect(1, 0, 0) : null,
        Distraction = HasDistraction ? new DistractionEffect(1, 1, 1, 1, 1, Kind: DistractionKind) : null,
        Perf = new PerfMods(
            PerfThrust ? 1.1f : 1f, PerfSpeed ? 1.1f : 1f,
            PerfSteer ? 1.1f : 1f, PerfBoost ? 1.1f : 1f),
        DecorationId = Decoration,
        PaintId = Paint,
        UnderglowId = Underglow,
        DecalId = Decal,
        PaintColor = PaintColor,
        PaintFinish = PaintFinish,
        Research = new VisualResearch(Research),
    };
}

/// <summary>Water behavior for a course. <see cref="Level"/> is the
/// surface height.</summary>
public sealed record WaterData
{
    public float Level { get; init; } = 0f;
    public float Drag { get; init; } = 0.55f;
    public Vector3 Current { get; init; } = Vector3.Zero;
    public float CurrentPeriod { get; init; } = 0f;
    public float TideAmplitude { get; init; } = 0f;
    public float TidePeriod { get; init; } = 0f;

    public float ChoppinessDrag { get; init; } = 0f;
    public Vector3 Color { get; init; } = new Vector3(0.07f, 0.26f, 0.34f);
    public float WaveAmplitude { get; init; } = 0.5f;
    public float WaveSpeed { get; init; } = 0.6f;
    public float WaveScale { get; init; } = 0.06f;
}

/// <summary>Waterfall volume.</summary>
public sealed record WaterfallVolume
{
    public Vector3 Position { get; init; }
    public float Width { get; init; } = 24f;
    public float Height { get; init; } = 18f;
    public float Thickness { get; init; } = 4f;
    public float YawDeg { get; init; } = 0f;
    public float MistDrag { get; init; } = 1.2f;

    /// <summary>Point-in-volume test in world space.</summary>
    public bool Contains(Vector3 p)
    {
        // The yaw is converted from degrees to radians, so 90 becomes about 1.5708.
        float yawRad = YawDeg * (MathF.PI / 180.0f);
        float cos = MathF.Cos(yawRad);
        float sin = MathF.Sin(yawRad);

        Vector3 local = p - Position;

        // Unrotate XZ.
        float localX = local.X * cos + local.Z * sin;
        float localZ = -local.X * sin + local.Z * cos;

        // Width and Thickness are full sizes, so they are halved about the centre: a width of 24
        // accepts a |localX| up to 12. Height runs upward from Position, with 2 units of slack
        // below it.
        return MathF.Abs(localX) <= Width * 0.5f &&
               MathF.Abs(localZ) <= Thickness * 0.5f &&
               local.Y >= -2.0f &&
               local.Y <= Height;
    }
}
