/*
 * Holds one craft's whole simulation state as a mutable value type. HoverCraftSimulation.Step
 * takes a copy, updates its ground, motion, boost, orientation and bank fields, and returns the
 * new copy.
 */
using System.Numerics;

namespace HoverGame.Core.Simulation;


public struct CraftState
{

    public Vector3 Position;


    public Quaternion Orientation;

    public Vector3 Velocity;

    public Vector3 AngularVelocity;

    /// <summary>
    /// Distance to the ground from Step's downward ray. It is positive infinity when the ray misses
    /// and 0 after Step pushes the craft out of the surface.
    /// </summary>
    public float HoverHeight;

    public bool Grounded;

    public bool Collided;

    public float BoostRemaining;

    public float BoostCharge;

    public bool Boosting;

    public float Fuel;

    public float Integrity;

    public bool Disabled;

    public float WeaponCooldown;



    public int WeaponAmmo;

    public float WeaponCooldown2;


    public int WeaponAmmo2;


    public float DistractionCooldown;



    public int DistractionAmmo;

    public float PerkCooldown;


    public int PerkAmmo;

    public float BlindTimer;

    public float EmpTimer;

    public float WreckTimer;

    public float SlickTimer;

    public float InvulnTimer;

    public float PhantomTimer;


    public float GrabTimer;

    public float ShieldCharge;
    public float PickupCooldown;

    public float Bank;

    public float SpinKick;



    /// <summary>
    /// Gives a level, identity-oriented state with zero motion. Every unlisted field keeps its
    /// default, but the four ammo counters start at -1 instead of 0.
    /// </summary>
    public static CraftState AtRest(Vector3 position) => new()
    {
        Position = position,
        Orientation = Quaternion.Identity,
        Velocity = Vector3.Zero,
        AngularVelocity = Vector3.Zero,
        HoverHeight = default,
        Grounded = default,
        Bank = default,
        BoostRemaining = default,
        DistractionAmmo = -1,
        WeaponAmmo = -1,
        WeaponAmmo2 = -1,
        PerkAmmo = -1,
    };

    public static CraftState AtRest(Vector3 position, float yawRadians)
    {
        var state = AtRest(position);
        // Replaces the identity orientation with a turn about world Y, and keeps every other field
        // from the single-argument overload.
        state.Orientation = Quaternion.CreateFromAxisAngle(Vector3.UnitY, yawRadians);
        return state;
    }
}
