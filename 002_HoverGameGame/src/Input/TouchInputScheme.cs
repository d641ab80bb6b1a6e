using Godot;
using HoverGame.Core.Settings;

namespace HoverGame.Game.Input;

/// <summary>
/// Base for one touch control scheme: turns touches into
/// Throttle/Steer/Boost/Brake and holds the shared touch settings.
/// </summary>
public abstract partial class TouchInputScheme : Control
{
    public float Throttle { get; protected set; }
    public float Steer { get; protected set; }
    public bool Boost { get; protected set; }
    public bool Brake { get; protected set; }

    protected bool PrimaryOnLeft = true;
    protected float Sensitivity = 1f, Deadzone = 0.12f, UiScale = 1f;

    public override void _Ready()
    {
        SetAnchorsPreset(LayoutPreset.FullRect);
        MouseFilter = MouseFilterEnum.Ignore;
        RefreshSettings();
    }

    /// <summary>Re-reads Session.Settings (called when the user changes them).</summary>
    public void RefreshSettings()
    {
        var s = Session.Settings;
        PrimaryOnLeft = s.TouchHandedness == Handedness.LeftHanded;
        Sensitivity = s.SteerSensitivity;
        Deadzone = s.ThrottleDeadzone;
        UiScale = s.TouchScale;
        OnSettingsChanged();
        QueueRedraw();
    }

    protected virtual void OnSettingsChanged() { }

    protected Vector2 Area => GetViewportRect().Size;

    /// <summary>Deadzone + rescale: |v| within deadzone → 0, else rescaled to ±1.</summary>
    protected float Deadzoned(float v)
    {
        float a = Mathf.Abs(v);
        if (a <= Deadzone) return 0f;
        return Mathf.Sign(v) * (a - Deadzone) / (1f - Deadzone);
    }
}
