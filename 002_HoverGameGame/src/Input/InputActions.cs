/*
 * Names each gameplay action as a string constant and fills Godot's InputMap with keyboard,
 * gamepad-button and left-stick events for them; EnsureRegistered has to run before any code
 * queries these actions.
 */
using Godot;

namespace HoverGame.Game.Input;

/// Canonical gameplay input actions, registered at runtime from a default keyboard +
/// gamepad map, replacing any existing action of the same name. Gameplay goes through
/// these action names rather than polling raw keys, so rebinding stays a data change.
public static class InputActions
{
	public const string Throttle = "throttle";
	public const string Reverse = "reverse";
	public const string SteerLeft = "steer_left";
	public const string SteerRight = "steer_right";
	public const string Boost = "boost";
	public const string Brake = "brake";
	public const string UseWeapon = "use_weapon";
	public const string UseDistraction = "use_distraction";
	public const string UsePerk = "use_perk";
	public const string Pause = "pause";
	public const string Restart = "restart";
	public const string Menu = "menu";
	public const string ToggleAssists = "toggle_assists";

	/// <summary>
	/// All Bind calls must come before the stick axes are added, because Bind erases and recreates
	/// its action and would drop them; calling this again rebuilds the same map without duplicating
	/// events.
	/// </summary>
	public static void EnsureRegistered()
	{
		Bind(Throttle, new[] { Key.W, Key.Up }, JoyButton.Y);
		Bind(Reverse, new[] { Key.S, Key.Down }, JoyButton.A);
		Bind(SteerLeft, new[] { Key.A, Key.Left }, JoyButton.DpadLeft);
		Bind(SteerRight, new[] { Key.D, Key.Right }, JoyButton.DpadRight);
		Bind(Boost, new[] { Key.Shift, Key.Space }, JoyButton.RightShoulder);
		Bind(Brake, new[] { Key.Ctrl }, JoyButton.LeftShoulder);
		Bind(UseWeapon, new[] { Key.E, Key.F }, JoyButton.B);
		Bind(UseDistraction, new[] { Key.Q }, JoyButton.DpadUp);
		Bind(UsePerk, new[] { Key.C }, JoyButton.RightStick);
		Bind(Pause, new[] { Key.Escape, Key.P }, JoyButton.Start);
		Bind(Restart, new[] { Key.R, Key.Enter }, JoyButton.Back);
		Bind(Menu, new[] { Key.M }, JoyButton.X);
		Bind(ToggleAssists, new[] { Key.T }, JoyButton.DpadDown);

		// Left stick — analog magnitudes.
		AddJoyAxis(SteerRight, JoyAxis.LeftX, +1f);
		AddJoyAxis(SteerLeft, JoyAxis.LeftX, -1f);
		// Pushing the stick up gives a negative LeftY in Godot, so up maps to Throttle at -1 and
		// down maps to Reverse at +1.
		AddJoyAxis(Throttle, JoyAxis.LeftY, -1f);
		AddJoyAxis(Reverse, JoyAxis.LeftY, +1f);
	}

	private static void Bind(string action, Key[] keys, JoyButton pad)
	{
		if (InputMap.HasAction(action)) InputMap.EraseAction(action);
		// Analog input weaker than 0.2 on this action's events is ignored, so a resting stick does
		// not steer.
		InputMap.AddAction(action, deadzone: 0.2f);
		// Physical keycodes follow key position, so the WASD cluster stays in place on other
		// keyboard layouts.
		foreach (Key k in keys) InputMap.ActionAddEvent(action, new InputEventKey { PhysicalKeycode = k });
		InputMap.ActionAddEvent(action, new InputEventJoypadButton { ButtonIndex = pad });
	}

	/// <summary>
	/// Only appends an event, so the action must already exist from Bind.
	/// </summary>
	private static void AddJoyAxis(string action, JoyAxis axis, float dir) =>
		InputMap.ActionAddEvent(action, new InputEventJoypadMotion { Axis = axis, AxisValue = dir });
}
