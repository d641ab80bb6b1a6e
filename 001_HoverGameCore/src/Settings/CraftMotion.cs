using System;

namespace HoverGame.Core.Settings
{
    /// <summary>
    /// Craft motion: pure functions of their inputs and a <see cref="MotionProfile"/>.
    /// </summary>
    public static class CraftMotion
    {
        // Authored amplitudes — tuning choices, not derived from model scale.

        /// <summary>Peak body-axial jolt under full canonical acceleration, meters.</summary>
        public const float SurgeAmp = 0.32f;

        /// <summary>Peak sideways kick under full canonical yaw, meters.</summary>
        public const float ScissorAmp = 0.28f;

        /// <summary>Peak backward sink under full acceleration (the "lag"), meters.</summary>
        public const float BodyLagAmp = 0.16f;

        /// <summary>Peak nose-down dive under full acceleration, radians.</summary>
        public const float PitchAngleRad = 0.14f;

        /// <summary>Peak one-sided aileron angle, radians.</summary>
        public const float FinAngleRad = 0.26f;

        /// <summary>Energy gain at full binder tension.</summary>
        public const float TensionGain = 0.8f;

        /// <summary>Canonical full-acceleration reference per tick.</summary>
        public const float AccelRefPerTick = 0.28f;

        /// <summary>Canonical yaw reference.</summary>
        public const float YawRef = 1.25f;

        /// <summary>Blade spin rate at idle.</summary>
        public const float EngineIdleSpin = 7f;

        /// <summary>Extra spin rate at full Thrust01.</summary>
        public const float EngineSpinGain = 38f;

        /// <summary>Speed reference for the propeller blur fade.</summary>
        public const float SpinSpeedRef = 45f;

        /// <summary>Seconds for blade rotation rate to spool toward its target.</summary>
        public const float SpinSpoolTime = 0.45f;

        /// <summary>Peak propeller-blur opacity (a translucent arc, never a disk).</summary>
        public const float BladeBlurMaxAlpha = 0.5f;

        public static float EngineSurge(float accel01, in MotionProfile p)
            => accel01 * SurgeAmp * p.MassAmp;

        public static float EngineScissor(float yaw01, float sideSign, in MotionProfile p)
            => yaw01 * sideSign * ScissorAmp * p.MassAmp;

        public static float BodyLag(float accel01, in MotionProfile p)
            => -accel01 * BodyLagAmp * p.MassAmp;

        public static float BodyPitch(float accel01, in MotionProfile p)
            => -accel01 * PitchAngleRad * p.MassAmp;

        /// <summary>The blade's spin rate: the idle rate plus the gain scaled by the
        /// clamped thrust.</summary>
        public static float EngineSpinRate(float thrust01)
            => EngineIdleSpin + EngineSpinGain * Math.Clamp(thrust01, 0f, 1f);

        /// <summary>Propeller-blur alpha over [0, BladeBlurMaxAlpha] (a translucent arc that
        /// fades in — never solid, never a disk).</summary>
        public static float BladeBlurAlpha(float spin01)
            => Math.Clamp(spin01, 0f, 1f) * BladeBlurMaxAlpha;

        public static float FinAngle(float fin01, in MotionProfile p)
            => fin01 * FinAngleRad * p.FinAmp;

        /// <summary>Smooth |offset| → [0, 1] (full at |offset| ≥ 0.6).</summary>
        public static float Tension01(float offsetMagnitude)
            => Math.Clamp(offsetMagnitude / 0.6f, 0f, 1f);

        /// <summary>Energy raised by tension: Base × (1 + TensionGain·clamp01).</summary>
        public static float BinderEnergy(float baseEnergy, float tension01)
            => baseEnergy * (1f + TensionGain * Math.Clamp(tension01, 0f, 1f));

        public static float Clamp01Signed(float v) => Math.Clamp(v, -1f, 1f);

        /// <summary>
        /// Critically-damped spring approximation (the SmoothDamp curve).
        /// <paramref name="smoothTime"/> is the catch-up time in seconds.
        /// </summary>
        public static float SmoothDamp(float current, float target, ref float vel, float smoothTime, float dt)
        {
            smoothTime = MathF.Max(0.0001f, smoothTime);
            float omega = 2f / smoothTime;
            float x = omega * dt;
            float exp = 1f / (1f + x + 0.48f * x * x + 0.235f * x * x * x);
            float change = current - target;
            float temp = (vel + omega * change) * dt;
            vel = (vel - omega * temp) * exp;
            return target + (change + temp) * exp;
        }
    }
}
