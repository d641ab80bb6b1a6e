/*
 * Turns touches into hover controls: a floating stick on one half of the screen sets Steer,
 * Throttle and Brake, and a touch on the other half holds Boost. _Input routes touch and drag
 * events, HandleTouch claims or releases one finger per role by its index, and HandleDrag maps the
 * stick finger's offset from where it landed into axis values. _Draw renders both controls from
 * the same fields, with radii scaled by UiScale in OnSettingsChanged.
 */
using Godot;
using HoverGame.Game;

namespace HoverGame.Game.Input;

/// <summary>
/// Floating stick: drag from anywhere in the stick's half to set
/// steer/throttle. Other half: BOOST. Pulling the stick hard back brakes.
/// </summary>
public partial class StickScheme : TouchInputScheme
{
    // Base dimensions at UiScale 1.0. The scaled fields below are recomputed
    // in OnSettingsChanged, so the render and input logic can still
    // read one simple radius value.
    private const float BaseStickRadius = 140f;
    private const float BaseKnobRadius = 40f;
    /// <summary>
    /// Brake turns on once the deadzoned throttle falls below -0.6, so only a strong backward pull
    /// brakes.
    /// </summary>
    private const float BrakePull = 0.6f;
    private const float BaseBoostRadius = 78f;

    private float StickRadius = BaseStickRadius;
    private float KnobRadius = BaseKnobRadius;
    private float BoostRadius = BaseBoostRadius;
    // -1 = free
    private int _stickFinger = -1;
    /// <summary>
    /// Each role holds one finger index, so a second finger in an already claimed half is ignored
    /// until that role's finger lifts.
    /// </summary>
    private int _boostFinger = -1;
    /// <summary>
    /// Where the stick finger landed; it serves as the stick centre, which is what makes the stick
    /// float.
    /// </summary>
    private Vector2 _stickOrigin;
    private Vector2 _stickPos;

    protected override void OnSettingsChanged()
    {
        StickRadius = BaseStickRadius * UiScale;
        KnobRadius = BaseKnobRadius * UiScale;
        BoostRadius = BaseBoostRadius * UiScale;
    }

    public override void _Input(InputEvent @event)
    {
        if (!Visible)
            return;

        switch (@event)
        {
            case InputEventScreenTouch touch:
                HandleTouch(touch);
                break;

            case InputEventScreenDrag drag:
                HandleDrag(drag);
                break;
        }
    }

    /// <summary>
    /// The midline belongs to the right half: with Area.X 1920, x = 960 is in the stick half only
    /// when the primary side is on the right.
    /// </summary>
    private bool IsStickHalf(Vector2 p) =>
        PrimaryOnLeft ? p.X < Area.X * 0.5f : p.X >= Area.X * 0.5f;

    private void HandleTouch(InputEventScreenTouch touch)
    {
        if (touch.Pressed)
        {
            // A press in the stick half while the stick is taken fails both branches and is
            // dropped.
            if (_stickFinger == -1 && IsStickHalf(touch.Position))
            {
                _stickFinger = touch.Index;
                _stickOrigin = _stickPos = touch.Position;
                QueueRedraw();
            }
            else if (_boostFinger == -1 && !IsStickHalf(touch.Position))
            {
                _boostFinger = touch.Index;
                Boost = true;
                QueueRedraw();
            }
            return;
        }

        // Lifting the stick finger zeroes every axis so the craft stops steering and braking at
        // once.
        if (touch.Index == _stickFinger)
        {
            _stickFinger = -1;
            Throttle = 0f;
            Steer = 0f;
            Brake = false;
            QueueRedraw();
        }
        else if (touch.Index == _boostFinger)
        {
            _boostFinger = -1;
            Boost = false;
            QueueRedraw();
        }
    }

    private void HandleDrag(InputEventScreenDrag drag)
    {
        // Drags from the boost finger or from unclaimed fingers change nothing.
        if (drag.Index != _stickFinger)
            return;

        _stickPos = drag.Position;
        Vector2 delta = _stickPos - _stickOrigin;
        // Caps the offset at the radius: with radius 140, an offset of (0, 280) becomes (0, 140),
        // so y below is -1 and both axes stay within -1 to 1.
        if (delta.Length() > StickRadius)
            delta = delta.Normalized() * StickRadius;

        float x = delta.X / StickRadius;
        float y = -delta.Y / StickRadius;  // screen-up is positive throttle

        // Only Steer is scaled by Sensitivity, then clamped back to -1..1; Throttle is used
        // unscaled.
        Steer = Mathf.Clamp(Deadzoned(x) * Sensitivity, -1f, 1f);
        Throttle = Deadzoned(y);
        Brake = Throttle < -BrakePull;
        QueueRedraw();
    }

    private Vector2 StickHome()
    {
        Vector2 area = Area;
        float x = PrimaryOnLeft ? area.X * 0.25f : area.X * 0.75f;
        return new Vector2(x, area.Y * 0.72f);
    }

    private Vector2 BoostCentre()
    {
        Vector2 area = Area;
        float x = PrimaryOnLeft ? area.X * 0.78f : area.X * 0.22f;
        return new Vector2(x, area.Y * 0.72f);
    }

    public override void _Draw()
    {
        Font font = ThemeDB.FallbackFont;
        Color outline = new(0f, 0f, 0f, 0.35f);

        // --- stick ---
        bool active = _stickFinger != -1;
        // With no finger down, ring and knob sit together at a fixed home point a quarter of the
        // width in from the primary side.
        Vector2 center = active ? _stickOrigin : StickHome();
        Vector2 knob = active ? _stickPos : StickHome();
        Color faint = new(1f, 1f, 1f, active ? 0.85f : 0.5f);
        Color knobColor = new(1f, 1f, 1f, active ? 0.85f : 0.45f);

        DrawArc(center, StickRadius, 0f, Mathf.Tau, 64, outline, 9f, true);
        DrawArc(center, StickRadius, 0f, Mathf.Tau, 64, faint, 4f, true);
        DrawCircle(center, KnobRadius * 0.45f, faint);

        DrawCircle(knob, KnobRadius + 2f, outline);
        DrawCircle(knob, KnobRadius, knobColor);

        if (!active)
        {
            DrawLabel(font, new Vector2(center.X, center.Y + StickRadius + 30f),
                    "STEER / THROTTLE", 18, faint, outline);
        }

        // --- boost ---
        Vector2 bc = BoostCentre();
        float ringAlpha = Boost ? 0.6f : 0.15f;
        Color boostRing = new(0.55f, 0.92f, 1f, ringAlpha);
        // Fill and ring are brighter while Boost is held.
        DrawCircle(bc, BoostRadius, new Color(0.2f, 0.55f, 0.8f, Boost ? 0.4f : 0.18f));
        DrawArc(bc, BoostRadius, 0f, Mathf.Tau, 48, outline, 8f, true);
        DrawArc(bc, BoostRadius, 0f, Mathf.Tau, 48, boostRing, 4f, true);
        DrawLabel(font, new Vector2(bc.X, bc.Y + 9f), "BOOST", 24, boostRing, outline);
    }

    private void DrawLabel(Font font, Vector2 centre, string text, int size,
                           Color col, Color outline)
    {
        // Text is centred in a 280-pixel box starting 140 left of the centre; the outline colour
        // is drawn at the eight one-pixel offsets first so the coloured text on top gets a border.
        Vector2 pos = new(centre.X - 140f, centre.Y);
        for (int dx = -1; dx <= 1; dx++)
            for (int dy = -1; dy <= 1; dy++)
                if (dx != 0 || dy != 0)
                    DrawString(font, pos + new Vector2(dx, dy), text,
                               HorizontalAlignment.Center, 280, size, outline);

        DrawString(font, pos, text, HorizontalAlignment.Center, 280, size, col);
    }
}
