namespace HoverGame.Core.Simulation;

/// <summary>
/// One tick of a driver's controls. Throttle and Steer run -1..1 (negative throttle reverses);
/// the rest are buttons. Mutable so an assist can correct a copy field by field.
/// </summary>
public record struct InputIntent(float Throttle, float Steer, bool Boost = false, bool Brake = false,
                                 bool FireWeapon = false, bool DropDistraction = false, bool UsePerk = false)
{
    /// <summary>No throttle, no steer, no buttons.</summary>
    public static InputIntent Neutral => default;

    /// <summary>
    /// A copy with Throttle and Steer clamped to -1..1 and NaN / infinity read as 0, so summed device
    /// axes and untrusted wire input stay in range.
    /// </summary>
    public readonly InputIntent Sanitized() => this with { Throttle = Axis(Throttle), Steer = Axis(Steer) };

    private static float Axis(float v) => float.IsFinite(v) ? Math.Clamp(v, -1f, 1f) : 0f;
}
