/*
 * Turns touch, left-click and wheel input into Swiped and Tapped signals: a press records the
 * start point, the matching release goes to Resolve, which classifies the movement, and wheel
 * notches emit a swipe at once.
 */
using Godot;

namespace HoverGame.Game.Ui;

public partial class GestureArea : Control
{
    [Signal] public delegate void SwipedEventHandler(int dir);
    [Signal] public delegate void TappedEventHandler();

    private Vector2 _start;
    /// <summary>
    /// Set on press and cleared on release, so a release with no recorded press resolves nothing.
    /// </summary>
    private bool _down;
    private const float SwipeThreshold = 40f;

    public GestureArea() { MouseFilter = MouseFilterEnum.Stop; }

    public override void _GuiInput(InputEvent @event)
    {
        if (@event is InputEventScreenTouch t)
        {
            if (t.Pressed) { _start = t.Position; _down = true; }
            else if (_down) { _down = false; Resolve(t.Position); }
            AcceptEvent();
        }
        else if (@event is InputEventMouseButton mb && mb.ButtonIndex == MouseButton.Left)
        {
            if (mb.Pressed) { _start = mb.Position; _down = true; }
            else if (_down) { _down = false; Resolve(mb.Position); }
            AcceptEvent();
        }
        else if (@event is InputEventMouseButton wheel && wheel.Pressed
              && (wheel.ButtonIndex == MouseButton.WheelUp || wheel.ButtonIndex == MouseButton.WheelDown))
        {
            // Desktop fallback: scroll down = +1, scroll up = -1.
            EmitSignal(SignalName.Swiped, wheel.ButtonIndex == MouseButton.WheelDown ? 1 : -1);
            AcceptEvent();
        }
    }

    private void Resolve(Vector2 end)
    {
        float dx = end.X - _start.X, dy = end.Y - _start.Y;
        // Example: start (100,50), end (40,60) gives dx=-60, dy=10, so Swiped(1): a leftward drag
        // matches wheel-down; moves of 40 or less, or mostly vertical, count as taps.
        if (Mathf.Abs(dx) > SwipeThreshold && Mathf.Abs(dx) > Mathf.Abs(dy))
            EmitSignal(SignalName.Swiped, dx < 0 ? 1 : -1);
        else EmitSignal(SignalName.Tapped);
    }
}
