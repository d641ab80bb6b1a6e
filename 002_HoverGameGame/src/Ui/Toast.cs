/*
 * Shows short notices as coloured, bordered panels stacked at the top centre of the screen, each
 * fading out and freeing itself after a fixed delay. Show adds into the container built by _Ready,
 * so _Ready must run first.
 */
using Godot;

namespace HoverGame.Game.Ui;

/// <summary>Fade-in toast stack for short coloured notices.</summary>
public partial class Toast : CanvasLayer
{
    VBoxContainer _stack = null!;

    public override void _Ready()
    {
        // Draws the toasts above canvas layers with a lower Layer value.
        Layer = 128;
        _stack = new VBoxContainer
        {
            AnchorLeft = 0.5f, AnchorRight = 0.5f, AnchorTop = 0f,
            OffsetTop = 24,
            GrowHorizontal = Control.GrowDirection.Both,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        _stack.AddThemeConstantOverride("separation", 6);
        AddChild(_stack);
    }

    public void Show(string text, Color color)
    {
        var panel = new PanelContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        var style = new StyleBoxFlat
        {
            BgColor = new Color(0.06f, 0.09f, 0.14f, 0.92f),
            BorderColor = color,
        };
        style.SetCornerRadiusAll(8);
        style.SetBorderWidthAll(2);
        style.SetContentMarginAll(10);
        panel.AddThemeStyleboxOverride("panel", style);

        var label = new Label { Text = text, HorizontalAlignment = HorizontalAlignment.Center };
        label.AddThemeFontSizeOverride("font_size", UiTheme.Scaled(20));
        label.AddThemeColorOverride("font_color", color);
        panel.AddChild(label);
        _stack.AddChild(panel);
        // Moving the new panel to index 0 puts the newest toast at the top and pushes older ones
        // down.
        _stack.MoveChild(panel, 0);

        bool reduce = Session.Settings.ReduceMotion;
        if (!reduce)
        {
            panel.Modulate = new Color(1, 1, 1, 0);
            CreateTween().TweenProperty(panel, "modulate:a", 1f, 0.18);
        }
        var hide = CreateTween();
        // Both tweens start together: normally the toast fades in over 0.18 s and fades out from
        // 2.0 s to 2.5 s, while with reduce motion it appears fully opaque and fades from 2.2 s to
        // 2.7 s, after which QueueFree removes it.
        hide.TweenInterval(reduce ? 2.2 : 2.0);
        hide.TweenProperty(panel, "modulate:a", 0f, 0.5);
        hide.TweenCallback(Callable.From(panel.QueueFree));
    }
}
