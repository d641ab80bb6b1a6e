/*
 * Builds a full-screen modal entirely in code when the node is ready, and keeps it hidden until
 * Open is called. Callers add their own controls to Content, and Open focuses the first one. A tap
 * or click on the dimmed backdrop, the CLOSE button and the MORE OPTIONS button all go through
 * Close, which hides the dialog and emits Closed. MORE OPTIONS then also emits
 * MoreOptionsRequested.
 */
namespace HoverGame.Game.Ui;

using Godot;
using Godot.Collections;
using HoverGame.Core.Progression;

/// <summary>
/// Pre-game settings modal. Callers fill <see cref="Content"/> with the
/// questions to ask before a run; MORE OPTIONS hands off to the full options
/// screen with its other sections.
/// </summary>
public partial class RaceSettingsDialog : Control
{
    /// <summary>
    /// Content is only created in _Ready, so it is null until the node enters the tree. Callers
    /// must add controls after that point.
    /// </summary>
    public VBoxContainer Content { get; private set; }

    [Signal] public delegate void ClosedEventHandler();
    [Signal] public delegate void MoreOptionsRequestedEventHandler();

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        Visible = false;

        // Stop makes the backdrop consume clicks so nothing behind the dialog reacts. The panel is
        // added later, so it draws on top and receives its own clicks first.
        var dim = new ColorRect { Color = new Color(0, 0, 0, 0.55f), MouseFilter = MouseFilterEnum.Stop };
        dim.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        dim.GuiInput += e =>
        {
            // Only presses count, not releases, and both mouse and touch are handled.
            if ((e is InputEventMouseButton { Pressed: true }) || (e is InputEventScreenTouch { Pressed: true }))
                Close();
        };
        AddChild(dim);

        var center = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
        center.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(center);

        var panel = new PanelContainer { CustomMinimumSize = new Vector2(440, 0) };
        panel.AddThemeStyleboxOverride("panel", UiTheme.NeonPanel(UiTheme.Accent, 0.62f));
        center.AddChild(panel);

        var col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", 12);
        panel.AddChild(col);

        col.AddChild(Title("RACE SETTINGS", 28, UiTheme.Accent));
        Content = new VBoxContainer();
        Content.AddThemeConstantOverride("separation", 10);
        col.AddChild(Content);

        col.AddChild(new HSeparator());
        var more = Button("MORE OPTIONS…");
        // Close runs first, so listeners see Closed and the dialog is already hidden when
        // MoreOptionsRequested arrives.
        more.Pressed += () => { Close(); EmitSignal(SignalName.MoreOptionsRequested); };
        col.AddChild(more);
        var close = Button("CLOSE");
        close.Pressed += Close;
        col.AddChild(close);
    }

    public void Open()
    {
        Visible = true;
        // Focus only goes to the first child, and only if it is a Control. An empty Content leaves
        // focus where it was.
        if (Content.GetChildCount() > 0 && Content.GetChild(0) is Control first)
            first.GrabFocus();
    }

    private void Close()
    {
        Visible = false;
        EmitSignal(SignalName.Closed);
    }

    private static Label Title(string text, int size, Color color)
    {
        var l = new Label { Text = text, HorizontalAlignment = HorizontalAlignment.Center };
        // The requested size is passed through UiTheme.Scaled, so a size of 28 is not the final
        // pixel size.
        l.AddThemeFontSizeOverride("font_size", UiTheme.Scaled(size));
        l.AddThemeColorOverride("font_color", color);
        return l;
    }

    private static Button Button(string text)
    {
        var b = new Button { Text = text };
        b.AddThemeFontSizeOverride("font_size", UiTheme.Scaled(20));
        b.CustomMinimumSize = new Vector2(0, 44);
        return b;
    }
}
