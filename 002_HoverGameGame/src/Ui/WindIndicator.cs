using Godot;

namespace HoverGame.Game.Ui;

/// <summary>
/// Ground-frame wind arrow on the HUD donut: shaft pointing the way the current
/// is blowing, length + colour blend from calm (short, cool) to a sustained/gusty gale (long, warm).
/// </summary>
public partial class WindIndicator : Control
{
    private float _strength01;   // magnitude (0·calm … 1·gale)
    private float _gust01;       // gust ramp (0·hover … 1·full gust)

    private const float Radius = 30f;

    public WindIndicator()
    {
        CustomMinimumSize = new Vector2(60, 78);
        MouseFilter = MouseFilterEnum.Ignore;
    }

    /// <summary>Feed the ground-frame wind as (dir x,z, strengths). dir need not be unit.</summary>
    public void Set(Vector2 dir, float strength01, float gust01)
    {
        _dir = dir.LengthSquared() > 1e-6f ? dir.Normalized() : Vector2.Right;
        _strength01 = Mathf.Clamp(strength01, 0f, 1f);
        _gust01 = Mathf.Clamp(gust01, 0f, 1f);
        QueueRedraw();
    }

    private Vector2 _dir = Vector2.Right;

    public override void _Draw()
    {
        var centre = new Vector2(Radius, 48f);
        DrawString(ThemeDB.FallbackFont, new Vector2(12, 12), "WIND", HorizontalAlignment.Left, -1, 14,
            new Color(1, 1, 1, 0.8f));
        DrawArc(centre, Radius, 0, Mathf.Tau, 40, new Color(1, 1, 1, 0.22f), 2f, true);

        // Wind with speed/gust blend to a hotter, longer arrow.
        var wind = _dir;
        float mag = Radius * (0.35f + 0.60f * _strength01);
        var cool = new Color(0.55f, 0.80f, 1f);
        var warm = new Color(1f, 0.55f, 0.25f);
        var col = cool.Lerp(warm, _gust01);
        var tip = centre + wind * mag;
        DrawLine(centre, tip, col, 3 + 2f * _gust01, true);
        // arrow head
        var back = -wind;
        var perp = new Vector2(-wind.Y, wind.X);
        float hs = 8f + 3f * _strength01;
        var head = new[] { tip, tip + (back + perp * 0.6f) * hs, tip + (back - perp * 0.6f) * hs };
        DrawColoredPolygon(head, col);
    }
}
