/*
 * Advances one hover craft by a time step against an IPhysicsWorld. The ground ray feeds a
 * spring-damper support and climb assist, or extra fall gravity when airborne. Thrust, boost and
 * drag are then integrated, velocity first, and the speed is capped. The new position is corrected
 * against the surface, and side probes push the craft off steep ground. Boost, yaw and bank are
 * updated last. The instance holds only tuning and the world, so all per-craft data travels in the
 * CraftState copy.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using HoverGame.Core.Content;
using HoverGame.Core.Ports;

namespace HoverGame.Core.Simulation;




public sealed class HoverCraftSimulation
{
    private static readonly Vector3 Gravity = new(0f, -9.81f, 0f);

    private readonly CraftTuning _tuning;
    private readonly IPhysicsWorld _world;





    /// <summary>
    /// Grade is rise over run, taken from the ground normal as horizontal length over its Y
    /// component. Steeper ground loses climb assist and is treated as a wall.
    /// </summary>
    public const float MaxAssistGrade = 1.2f;






    public const float MaxAssistRise = 12f;

    public HoverCraftSimulation(CraftTuning tuning, IPhysicsWorld world)
    {
        _tuning = tuning;
        _world = world;
    }





    /// <summary>
    /// Each step depends only on its arguments, the tuning and the world, and returns the updated
    /// copy. CraftTuning.Mass must be non-zero.
    /// </summary>
    public CraftState Step(CraftState state, InputIntent input, float dt)
    {


        input = input.Sanitized();
        var forward = Vector3.Transform(Vector3.UnitZ, state.Orientation);
        var up = Vector3.Transform(Vector3.UnitY, state.Orientation);

        var force = Gravity * _tuning.Mass;






        // The ray reaches four times the hover height, but the craft counts as grounded only
        // within one hover height.
        if (_world.Raycast(state.Position, -up, _tuning.HoverHeight * 4f, out var ground))
        {
            state.HoverHeight = ground.Distance;
            state.Grounded = ground.Distance <= _tuning.HoverHeight;
            float compression = _tuning.HoverHeight - ground.Distance;
            float vertical = Vector3.Dot(state.Velocity, up);
            // Example: hover height 2, hit at 1.5, stiffness 40, damping 5 and a descent of 1 give
            // support 0.5·40 + 5 = 25, an upward acceleration of 25.
            float support = compression * _tuning.HoverStiffness - vertical * _tuning.HoverDamping;



            float slopeGrade = MathF.Sqrt(ground.Normal.X * ground.Normal.X + ground.Normal.Z * ground.Normal.Z)
                             / MathF.Max(ground.Normal.Y, 0.05f);
            // Support only pushes, never pulls. On ground steeper than MaxAssistGrade it pushes
            // along the normal, so a wall shoves the craft away instead of holding it up.
            if (support > 0f)
                force += (slopeGrade > MaxAssistGrade ? ground.Normal : up) * (support * _tuning.Mass);
            if (state.Grounded && ground.Normal.Y > 0.05f)
            {
                // (nx, nz) is the ground height's gradient, clamped to MaxAssistGrade in
                // magnitude. Dotting it with the horizontal velocity gives the rate the craft
                // climbs by following the ground, capped at MaxAssistRise.
                float nx = -ground.Normal.X / ground.Normal.Y;
                float nz = -ground.Normal.Z / ground.Normal.Y;
                float slope = MathF.Sqrt(nx * nx + nz * nz);
                if (slope > MaxAssistGrade)
                {
                    float s = MaxAssistGrade / slope;
                    nx *= s; nz *= s;
                }
                float assisted = MathF.Min(state.Velocity.X * nx + state.Velocity.Z * nz, MaxAssistRise);
                if (assisted > 0f) force += up * (assisted * _tuning.ClimbAssist * _tuning.Mass);
            }
        }
        else
        {
            state.Grounded = false;
            state.HoverHeight = float.PositiveInfinity;
            // Extra gravity applies only while falling with no ground within reach. A scale of 1
            // adds nothing.
            if (state.Velocity.Y < 0f) force += Gravity * ((_tuning.FallGravityScale - 1f) * _tuning.Mass);
        }

        // A player boost needs stored charge. A race boost runs from BoostRemaining on its own,
        // and either one raises thrust and the speed cap.
        bool triggered = input.Boost && state.BoostCharge > 0f;
        bool raceBoostActive = state.BoostRemaining > 0f;
        bool boosting = triggered || raceBoostActive;
        state.Boosting = boosting;


        float thrustForce = input.Throttle * _tuning.Thrust;
        if (boosting) thrustForce *= _tuning.BoostMultiplier;
        force += forward * (thrustForce * _tuning.Mass);

        // Braking quadruples the linear drag.
        float drag = _tuning.LinearDrag + (input.Brake ? _tuning.LinearDrag * 3f : 0f);
        force += -state.Velocity * (drag * _tuning.Mass);
        var accel = force / _tuning.Mass;
        state.Velocity += accel * dt;




        // This pre-cap speed is also reused below to scale steering and bank.
        float speed = state.Velocity.Length();
        float cap = boosting ? _tuning.MaxSpeed * _tuning.BoostMultiplier : _tuning.MaxSpeed;
        if (speed > cap) state.Velocity *= cap / speed;


        var previous = state.Position;
        state.Position += state.Velocity * dt;


        // The probe runs from one hover height above the new position down to that position. A hit
        // closer than hover height means the surface is above the craft.
        var probe = state.Position + up * _tuning.HoverHeight;
        if (_world.Raycast(probe, -up, _tuning.HoverHeight, out var contact) && contact.Distance < _tuning.HoverHeight)
        {



            float contactGrade = MathF.Sqrt(contact.Normal.X * contact.Normal.X + contact.Normal.Z * contact.Normal.Z)
                               / MathF.Max(contact.Normal.Y, 0.05f);
            // Gentle ground snaps the craft onto the contact point and removes the velocity into
            // the surface. A zero distance, meaning the probe started inside terrain, skips this
            // branch.
            if (contact.Distance > 0f && contactGrade <= MaxAssistGrade)
            {
                state.Position = contact.Point;
                float into = Vector3.Dot(state.Velocity, contact.Normal);
                if (into < 0f) state.Velocity -= contact.Normal * into;
            }
            else if (IsClearBelow(previous, up))
            {

                // Ten bisections find the furthest fraction of the last move that is still clear
                // below. Velocity along the move direction is then removed, so the craft stops
                // against the steep face.
                var step = state.Position - previous;
                float lo = 0f, hi = 1f;
                for (int i = 0; i < 10; i++)
                {
                    float mid = (lo + hi) * 0.5f;
                    if (IsClearBelow(previous + step * mid, up)) lo = mid; else hi = mid;
                }
                state.Position = previous + step * lo;
                float travelled = step.Length();
                if (travelled > 1e-6f)
                {
                    var travel = step / travelled;
                    float goneInto = Vector3.Dot(state.Velocity, travel);
                    if (goneInto > 0f) state.Velocity -= travel * goneInto;
                }
            }
            else
            {



                // If even the previous position was not clear, the craft is lifted a full hover
                // height and any downward velocity is removed.
                state.Position += up * _tuning.HoverHeight;
                float rising = Vector3.Dot(state.Velocity, up);
                if (rising < 0f) state.Velocity -= up * rising;
            }
            state.Grounded = true;
            state.HoverHeight = 0f;
        }



        // The half-width comes from the collision boxes. A result of 0 disables these side probes.
        float halfWidth = HullHalfWidth();
        if (halfWidth > 0f)
        {
            var right = Vector3.Transform(Vector3.UnitX, state.Orientation);
            right.Y = 0f;
            float rl = right.Length();
            if (rl > 0.0001f)
            {
                right /= rl;
                for (int side = -1; side <= 1; side += 2)
                {
                    var footPos = state.Position + right * (side * halfWidth);
                    // Each side probe is the same hover-height ray as above, taken at the hull
                    // edge. Gentle hits and misses are ignored.
                    if (!_world.Raycast(footPos + up * _tuning.HoverHeight, -up, _tuning.HoverHeight, out var sideHit) || sideHit.Distance >= _tuning.HoverHeight) continue;
                    float sideGrade = MathF.Sqrt(sideHit.Normal.X * sideHit.Normal.X + sideHit.Normal.Z * sideHit.Normal.Z)
                                    / MathF.Max(sideHit.Normal.Y, 0.05f);
                    if (sideGrade <= MaxAssistGrade) continue;
                    var outward = new Vector3(sideHit.Normal.X, 0f, sideHit.Normal.Z);
                    float ol = outward.Length();
                    if (ol <= 0.0001f) continue;
                    outward /= ol;
                    float compression = _tuning.HoverHeight - sideHit.Distance;
                    // Steep ground at an edge pushes the craft horizontally away from the slope by
                    // the penetration depth, and cancels motion toward the slope.
                    state.Position += outward * compression;
                    float moving = Vector3.Dot(state.Velocity, outward);
                    if (moving < 0f) state.Velocity -= outward * moving;
                    state.Grounded = true;
                }
            }
        }
        // Charge drains one unit per second while a boost is triggered. It recharges only while
        // the button is released, so holding it with no charge neither drains nor refills.
        if (triggered) state.BoostCharge = MathF.Max(0f, state.BoostCharge - dt);
        else if (!input.Boost)
            state.BoostCharge = MathF.Min(_tuning.BoostCapacity, state.BoostCharge + _tuning.BoostRecharge * dt);
        if (raceBoostActive) state.BoostRemaining = MathF.Max(0f, state.BoostRemaining - dt);

        // Steering ramps in linearly up to full strength at speed 5, so a stationary craft cannot
        // turn.
        float steerEffectiveness = MathF.Min(1f, speed / 5f);
        float turn = input.Steer * _tuning.SteerRate * steerEffectiveness;
        var yaw = Quaternion.CreateFromAxisAngle(up, -turn * dt);
        state.Orientation = Quaternion.Normalize(yaw * state.Orientation);
        state.AngularVelocity = up * -turn;








        float maxBankRadians = _tuning.MaxBankDegrees * (MathF.PI / 180f);
        float targetBank = -input.Steer * steerEffectiveness * maxBankRadians;
        // The bank moves a fraction BankResponse·dt toward its target each step. That fraction is
        // capped at 1, so a large dt snaps the bank exactly onto the target.
        float bankBlend = MathF.Min(1f, _tuning.BankResponse * dt);
        state.Bank += (targetBank - state.Bank) * bankBlend;

        return state;
    }


    /// <summary>
    /// Returns the largest lateral extent of any collision box from the craft center, or 0 when
    /// there are none.
    /// </summary>
    private float HullHalfWidth()
    {
        IReadOnlyList<CollisionBox> boxes = _tuning.CollisionBoxes;
        float half = 0f;
        for (int i = 0; i < boxes.Count; i++)
            half = MathF.Max(half, MathF.Abs(boxes[i].CenterX) + boxes[i].HalfX);
        return half;
    }




    private bool IsClearBelow(Vector3 p, Vector3 upAxis)
    {
        var probeStart = p + upAxis * 0.01f;
        // Position p counts as clear when a 0.01 ray starting just above it misses, or hits deeper
        // than half that length.
        return !_world.Raycast(probeStart, -upAxis, 0.01f, out var h) || h.Distance > 0.005f;
    }
}
