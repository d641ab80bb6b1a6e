using System.Numerics;
using Godot;
using HoverGame.Core.Ports;
using HoverGame.Core.Simulation;
using HoverGame.Game.Input;

namespace HoverGame.Game.Adapters;

/// <summary>
/// Reads the input map actions into a gameplay InputIntent.
/// Touch control values, when the touch overlay is visible, are added to
/// the keyboard/gamepad values.
/// </summary>
public sealed class GodotInputAdapter : IInput
{
    private readonly TouchControls? _touch;

    public GodotInputAdapter(TouchControls touch = null)
    {
        _touch = touch;
    }

    public InputIntent Sample()
    {
        // Continuous axes (keyboard keys are analog 0/1; gamepad sticks analog).
        float throttle = Godot.Input.GetActionStrength("throttle")
                       - Godot.Input.GetActionStrength("reverse");
        float steer = Godot.Input.GetActionStrength("steer_right")
                    - Godot.Input.GetActionStrength("steer_left");

        bool boost = Godot.Input.IsActionPressed("boost");
        bool brake = Godot.Input.IsActionPressed("brake");
        bool useWeapon = Godot.Input.IsActionPressed("use_weapon");
        bool useDistraction = Godot.Input.IsActionPressed("use_distraction");
        bool usePerk = Godot.Input.IsActionPressed("use_perk");

        if (_touch is { Visible: true })
        {
            throttle += _touch.Throttle;
            steer += _touch.Steer;
            boost |= _touch.Boost;
            brake |= _touch.Brake;
            useWeapon |= _touch.UseWeapon;
            useDistraction |= _touch.UseDistraction;
            usePerk |= _touch.UsePerk;
        }

        return new InputIntent(
            throttle, steer, boost, brake,
            useWeapon, useDistraction, usePerk).Sanitized();
    }
}
