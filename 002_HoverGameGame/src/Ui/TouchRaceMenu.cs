/*
 * Builds touch race controls in code: a corner pause button, a full-screen pause overlay and a
 * bottom bar for after the finish. Presses only invoke the public Action fields, and the host
 * drives what is shown through SetPaused and ShowFinished. When touch controls are not to be
 * shown, the layer is hidden, nothing is built and both public methods return early.
 */
using System;
using Godot;
using HoverGame.Game.Input;

namespace HoverGame.Game.Ui;

/// <summary>
/// Touch-mode race HUD controls: a pause button, the pause overlay, and the
/// post-finish menu bar. Only built when touch controls are shown — otherwise the
/// layer stays hidden. The host wires the actions.
/// </summary>
public partial class TouchRaceMenu : CanvasLayer
{
    /// <summary>
    /// The button lambdas read these fields at press time, so the host may assign them after
    /// _Ready, and a null action makes its press do nothing.
    /// </summary>
    public Action? PauseRequested;
    public Action? ResumeRequested;
    public Action? RestartRequested;
    public Action? MenuRequested;

    Button _pauseButton = null!;
    Control _pauseOverlay = null!;
    Control _finishBar = null!;

    public override void _Ready()
    {
        Visible = TouchControls.ShouldShow;
        // Returning here leaves the three control fields null, which is why the public methods
        // check Visible first.
        if (!Visible) return;

        _pauseButton = new Button { Text = "II", TooltipText = "Pause" };
        _pauseButton.AddThemeFontSizeOverride("font_size", 26);
        _pauseButton.SetAnchorsPreset(Control.LayoutPreset.TopRight);
        // With top-right anchors this puts the 72 px wide button 96 px in from the right edge and
        // 20 px down.
        _pauseButton.Position = new Vector2(-96, 20);
        _pauseButton.CustomMinimumSize = new Vector2(72, 56);
        _pauseButton.Pressed += () => PauseRequested?.Invoke();
        AddChild(_pauseButton);

        _pauseOverlay = BuildPauseOverlay();
        AddChild(_pauseOverlay);
        _finishBar = BuildFinishBar();
        AddChild(_finishBar);
    }

    public void SetPaused(bool paused)
    {
        if (!Visible) return;
        _pauseOverlay.Visible = paused;
        // The finish bar is left as it is here.
        _pauseButton.Visible = !paused;
    }

    public void ShowFinished()
    {
        if (!Visible) return;
        _pauseButton.Visible = false;
        // Clears any paused state so only the restart and menu bar remains.
        _pauseOverlay.Visible = false;
        _finishBar.Visible = true;
    }

    Control BuildPauseOverlay()
    {
        var root = new Control { Visible = false };
        root.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        root.AddChild(new ColorRect
        {
            Color = new Color(0.03f, 0.05f, 0.08f, 0.78f),
            AnchorRight = 1, AnchorBottom = 1,
        });
        var center = new CenterContainer();
        center.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        root.AddChild(center);
        var box = new VBoxContainer { CustomMinimumSize = new Vector2(360, 0) };
        box.AddThemeConstantOverride("separation", 16);
        center.AddChild(box);

        var title = new Label { Text = "PAUSED", HorizontalAlignment = HorizontalAlignment.Center };
        title.AddThemeFontSizeOverride("font_size", 48);
        title.AddThemeColorOverride("font_color", new Color(1f, 0.95f, 0.6f, 1f));
        box.AddChild(title);

        box.AddChild(BigButton("RESUME", () => ResumeRequested?.Invoke()));
        box.AddChild(BigButton("RESTART", () => RestartRequested?.Invoke()));
        box.AddChild(BigButton("MAIN MENU", () => MenuRequested?.Invoke()));
        return root;
    }

    Control BuildFinishBar()
    {
        var root = new Control { Visible = false };
        root.SetAnchorsPreset(Control.LayoutPreset.BottomWide);
        var box = new HBoxContainer();
        box.AddThemeConstantOverride("separation", 16);
        box.SetAnchorsPreset(Control.LayoutPreset.Center);
        // Places the box 88 px above the bottom-anchored root so the 60 px tall buttons clear the
        // screen edge.
        box.Position = new Vector2(0, -88);
        root.AddChild(box);
        box.AddChild(BigButton("RESTART", () => RestartRequested?.Invoke()));
        box.AddChild(BigButton("MENU", () => MenuRequested?.Invoke()));
        return root;
    }

    static Button BigButton(string text, Action onPressed)
    {
        var button = new Button { Text = text };
        button.AddThemeFontSizeOverride("font_size", 26);
        button.CustomMinimumSize = new Vector2(240, 60);
        button.Pressed += onPressed;
        return button;
    }
}
