using Godot;
using HoverGame.Game.Net;

namespace HoverGame.Game.Ui;

/// <summary>
/// The listen host's own load on screen: the <see cref="HostLoadMeter"/> summary of the server this
/// client hosts, refreshed as each measuring window rolls up.
/// </summary>
public partial class HostLoadHud : CanvasLayer
{
    private readonly Server _server;
    private Label _label = null!;

    public HostLoadHud(Server server) => _server = server;

    public override void _Ready()
    {
        Layer = 120;
        _label = new Label
        {
            Position = new Vector2(12, 12),
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        _label.AddThemeFontSizeOverride("font_size", UiTheme.Scaled(14));
        _label.AddThemeColorOverride("font_color", new Color(0.75f, 0.95f, 0.8f));
        AddChild(_label);
    }

    public override void _Process(double delta)
    {
        if (_server.Load.HasSample) _label.Text = _server.Load.Hud();
    }
}
