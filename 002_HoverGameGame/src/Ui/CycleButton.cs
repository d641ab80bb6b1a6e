using Godot;

namespace HoverGame.Game.Ui;

/// <summary>A value selector button: a click steps forward, and ←/→ step back or forward as well. The
/// forward `step(+1)` rides the press; left-arrow steps back instead.</summary>
public partial class CycleButton : Button
{
	private Action<int> _step = _ => { };

	public static CycleButton Make(string text, Action<int> step)
	{
		var b = new CycleButton { Text = text, _step = step };
		b.AddThemeFontSizeOverride("font_size", UiTheme.Scaled(24));
		b.CustomMinimumSize = new Vector2(0f, 44f);
		b.Pressed += () => b._step(1);
		return b;
	}

	public override void _GuiInput(InputEvent @event)
	{
		if (@event.IsActionPressed("ui_left")) { _step(-1); AcceptEvent(); }
		else if (@event.IsActionPressed("ui_right")) { _step(1); AcceptEvent(); }
	}
}
