using Godot;

namespace HoverGame.Game.Input;

/// <summary>
/// Cockpit tank controls: one thumb on the left pad, one on the right, each one a track. Both pushed up drives
/// straight, a difference turns in place, dragging a pad down reverses that track, both dragged well down brakes, and
/// pushing both nearly fully forward boosts.
///
/// The screen is halved, and whichever finger first lands on a half, level with its pad, owns that pad until it
/// lifts (Godot gives every finger the same index between press and release, which is what makes "first down owns
/// it" workable).
/// </summary>
public partial class TankScheme : TouchInputScheme
{
	private const float BasePadHalfHeight = 150f;
	private const float BasePadWidth = 96f;
	private const float BaseKnobRadius = 34f;
	private float PadHalfHeight = BasePadHalfHeight, PadWidth = BasePadWidth, KnobRadius = BaseKnobRadius;
	private const float BoostLevel = 0.9f, BrakeLevel = -0.6f;

	private int _leftFinger = -1, _rightFinger = -1;
	private float _left, _right;   // each side's track, -1 (dragged back) .. +1 (dragged forward)

	protected override void OnSettingsChanged()
	{
		PadHalfHeight = BasePadHalfHeight * UiScale;
		PadWidth = BasePadWidth * UiScale;
		KnobRadius = BaseKnobRadius * UiScale;
	}

	public override void _Input(InputEvent @event)
	{
		if (!Visible)
		{
			return;
		}

		switch (@event)
		{
			case InputEventScreenTouch touch:
				HandleTouch(touch);
				break;

			case InputEventScreenDrag drag when drag.Index == _leftFinger:
				SetTrack(left: true, drag.Position);
				break;

			case InputEventScreenDrag drag when drag.Index == _rightFinger:
				SetTrack(left: false, drag.Position);
				break;
		}
	}

	private void HandleTouch(InputEventScreenTouch touch)
	{
		var onLeft = touch.Position.X < Area.X * 0.5f;
		var inPad = Mathf.Abs(touch.Position.Y - PadCentre(onLeft).Y) <= PadHalfHeight;

		if (touch.Pressed)
		{
			if (onLeft && inPad && _leftFinger == -1)
			{
				_leftFinger = touch.Index;
				SetTrack(left: true, touch.Position);
			}
			else if (!onLeft && inPad && _rightFinger == -1)
			{
				_rightFinger = touch.Index;
				SetTrack(left: false, touch.Position);
			}
		}
		else if (touch.Index == _leftFinger)
		{
			_leftFinger = -1;
			_left = 0f;
			Recompute();
		}
		else if (touch.Index == _rightFinger)
		{
			_rightFinger = -1;
			_right = 0f;
			Recompute();
		}
	}

	/// <summary>
	/// Push up to drive that track forward, pull down to drag it back.
	/// </summary>
	private void SetTrack(bool left, Vector2 pos)
	{
		var centre = PadCentre(left);
		var track = Deadzoned(Mathf.Clamp((centre.Y - pos.Y) / PadHalfHeight, -1f, 1f));

		if (left)
		{
			_left = track;
		}
		else
		{
			_right = track;
		}

		Recompute();
	}

	/// <summary>
	/// The two tracks are turned into a sum and a difference: throttle is their average, steer their scaled
	/// difference.
	/// </summary>
	private void Recompute()
	{
		Throttle = (_left + _right) * 0.5f;
		Steer = Mathf.Clamp((_left - _right) * 0.5f * Sensitivity, -1f, 1f);
		Boost = _left > BoostLevel && _right > BoostLevel;
		Brake = _left < BrakeLevel && _right < BrakeLevel;

		QueueRedraw();
	}

	private Vector2 PadCentre(bool left)
	{
		var area = Area;
		return new Vector2(left ? area.X * 0.22f : area.X * 0.78f, area.Y * 0.6f);
	}

	public override void _Draw()
	{
		DrawPad(true, _left, _leftFinger != -1);
		DrawPad(false, _right, _rightFinger != -1);

		var font = ThemeDB.FallbackFont;
		var shadow = new Color(0, 0, 0, 0.35f);

		var area = Area;
		var tall = PadHalfHeight;
		var label = Boost ? "BOOST" : Brake ? "BRAKE" : "both up = boost   both down = brake";
		var labelCol = Boost ? new Color(0.55f, 0.92f, 1f, 0.95f) :
			Brake ? new Color(1f, 0.65f, 0.45f, 0.95f) : new Color(1, 1, 1, 0.6f);

		DrawLabel(font, new Vector2(area.X * 0.5f, area.Y * 0.6f - tall - 16f), label, 20, labelCol, shadow);
	}

	private void DrawPad(bool left, float value, bool held)
	{
		var font = ThemeDB.FallbackFont;
		var shadow = new Color(0, 0, 0, 0.35f);

		var centre = PadCentre(left);
		var tall = PadHalfHeight;
		var padRect = new Rect2(centre.X - PadWidth * 0.5f, centre.Y - tall, PadWidth, tall * 2f);

		DrawRect(padRect, new Color(0, 0, 0, held ? 0.3f : 0.22f), true);
		DrawRect(padRect, new Color(1, 1, 1, held ? 0.75f : 0.5f), false, 3f);

		// Centre line, so it is obvious where zero is without having to let go first.
		DrawLine(new Vector2(padRect.Position.X, centre.Y), new Vector2(padRect.End.X, centre.Y),
			new Color(1, 1, 1, 0.4f), 2f);

		var knob = new Vector2(centre.X, centre.Y - value * tall);
		DrawCircle(knob, KnobRadius + 2f, shadow);
		DrawCircle(knob, KnobRadius, new Color(1, 1, 1, held ? 0.85f : 0.5f));

		DrawLabel(font, new Vector2(centre.X, padRect.Position.Y - 10f), left ? "L" : "R", 22, new Color(1, 1, 1, held ? 0.85f : 0.6f), shadow);
	}

	private void DrawLabel(Font font, Vector2 centre, string text, int size, Color col, Color outline)
	{
		var at = new Vector2(centre.X - 140f, centre.Y);

		for (var dx = -1; dx <= 1; dx++)
		{
			for (var dy = -1; dy <= 1; dy++)
			{
				if (dx != 0 || dy != 0)
				{
					DrawString(font, at + new Vector2(dx, dy), text, HorizontalAlignment.Center, 280, size, outline);
				}
			}
		}

		DrawString(font, at, text, HorizontalAlignment.Center, 280, size, col);
	}
}
