using Godot;

namespace HoverGame.Game.Ui;

/// <summary>
/// Boost-cooldown reticle drawn over the lock marker: corner brackets around a small plus sign,
/// tinted by whether the boost is ready; when ready and animated the whole thing spins and
/// pulses, an eye-catching tell.
/// </summary>
public sealed partial class LockReticle : Node2D
{
    private static readonly Color ReadyColor = new(0.4f, 1f, 0.9f, 1f);
    private static readonly Color ReloadColor = new(1f, 0.78f, 0.35f, 1f);

    private bool _ready;
    private bool _animate;
    private float _clock;

    private const float Half = 22f;
    private const float Arm = 9f;
    private const float Thick = 3f;

    public void Set(bool ready, bool animate)
    {
        _ready = ready;
        _animate = animate;
        QueueRedraw(); // triggers a draw so the drawn glyph matches the new ready/animate state
    }

    /// <summary>Inert while the marker is hidden; spins and pulses while the boost is ready-and-active.</summary>
    public override void _Process(double delta)
    {
        if (!Visible)
            return;
        if (_animate && _ready)
        {
            _clock += (float)delta;
            Rotation = _clock * 0.9f;
            float p = 1f + (0.08f * Mathf.Sin(_clock * 6f));
            Scale = new Vector2(p, p);
            QueueRedraw();
        }
        else
        {
            Rotation = 0f;
            Scale = Vector2.One;
        }
    }

    public override void _Draw()
    {
        Color col = _ready ? ReadyColor : ReloadColor;
        (int sx, int sy)[] corners =
        [
            (-1, -1),
            (1, -1),
            (1, 1),
            (-1, 1),
        ];
        foreach ((int sx, int sy) in corners)
        {
            Vector2 c = new(sx * Half, sy * Half);
            DrawLine(c, c - new Vector2(sx * Arm, 0), col, Thick, false);
            DrawLine(c, c - new Vector2(0, sy * Arm), col, Thick, false);
        }

        DrawLine(new Vector2(-4f, 0f), new Vector2(4f, 0f), col, 2f, false);
        DrawLine(new Vector2(0f, -4f), new Vector2(0f, 4f), col, 2f, false);
    }
}
