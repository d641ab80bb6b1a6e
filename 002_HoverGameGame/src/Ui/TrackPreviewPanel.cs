/*
 * Builds a full-screen track preview modal in code and fills it in again for each track. _Ready
 * creates the node tree once and keeps references to the title, map, text and button nodes. Open
 * then rewrites those nodes from a TrackData, an unlock state, a best time and a hint, and makes
 * the panel visible. The panel reports choices only through its three signals and never hides
 * itself, so hiding it again is left to whoever handles CloseRequested.
 */
using System.Collections.Generic;
using Godot;
using HoverGame.Core.Content;
using HoverGame.Core.Progression;
using Vector3 = System.Numerics.Vector3;

namespace HoverGame.Game.Ui;

/// <summary>
/// Modal overlay on the main menu: click a track card and this opens showing a
/// larger minimap, the blurb, and key details, with the actions you want — let
/// this be the menu's track, or race it straight away.
/// </summary>
public partial class TrackPreviewPanel : Control
{
    [Signal] public delegate void SetAsMenuTrackRequestedEventHandler(string id);
    [Signal] public delegate void RaceNowRequestedEventHandler(string id);
    [Signal] public delegate void CloseRequestedEventHandler();

    private Label _title = null!;
    private Minimap _map = null!;
    private Label _desc = null!;
    private Label _status = null!;
    private Button _setBtn = null!;
    private Button _raceBtn = null!;
    /// <summary>
    /// Id of the track last passed to Open. Both action signals send whatever this holds at the
    /// moment the button is pressed.
    /// </summary>
    private string _trackId = "";
    /// <summary>
    /// Kept from Open so that RefitMap can redraw the map on every resize, not only when the panel
    /// opens.
    /// </summary>
    private IReadOnlyList<Vector3> _waypoints = System.Array.Empty<Vector3>();
    private bool _loop = true;

    public override void _Ready()
    {
        SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // The panel starts hidden, and only Open makes it visible.
        Visible = false;

        // Dimmed backdrop covering the screen. Stop keeps clicks from reaching the menu behind it,
        // and a left-button press on it counts as a close request.
        var dim = new ColorRect { Color = new Color(0, 0, 0, 0.55f), MouseFilter = MouseFilterEnum.Stop };
        dim.SetAnchorsPreset(LayoutPreset.FullRect);
        dim.GuiInput += e => { if (e is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left) EmitSignal(SignalName.CloseRequested); };
        AddChild(dim);

        var center = new CenterContainer { MouseFilter = MouseFilterEnum.Ignore };
        center.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        AddChild(center);

        var panel = new PanelContainer();
        var box = new StyleBoxFlat
        {
            BgColor = new Color(0.09f, 0.12f, 0.17f, 0.98f), BorderColor = UiTheme.Accent,
        };
        box.SetCornerRadiusAll(10); box.SetBorderWidthAll(2); box.SetContentMarginAll(20);
        panel.AddThemeStyleboxOverride("panel", box);
        panel.MouseFilter = MouseFilterEnum.Stop;   // don't let clicks on the panel body close it
        center.AddChild(panel);

        var col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", 12);
        col.CustomMinimumSize = new Vector2(360, 0);
        panel.AddChild(col);

        _title = Title("", 32, UiTheme.Accent);
        col.AddChild(_title);

        _map = new Minimap { CustomMinimumSize = new Vector2(300, 300) };
        // Runs on every size change, so the map is refitted whenever the layout gives it a new
        // size.
        _map.Resized += RefitMap;   // fit once the panel actually has a size (see Minimap.SetTrack)
        col.AddChild(_map);

        _desc = Title("", 16, new Color(0.85f, 0.88f, 0.95f, 1f));
        _desc.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        _desc.CustomMinimumSize = new Vector2(300, 0);
        col.AddChild(_desc);

        _status = Title("", 15, UiTheme.Gold);
        _status.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        col.AddChild(_status);

        var actions = new HBoxContainer { Alignment = BoxContainer.AlignmentMode.Center };
        actions.AddThemeConstantOverride("separation", 10);
        col.AddChild(actions);
        _setBtn = MakeButton("SET AS MENU TRACK");
        _setBtn.Pressed += () => EmitSignal(SignalName.SetAsMenuTrackRequested, _trackId);
        actions.AddChild(_setBtn);
        _raceBtn = MakeButton("RACE NOW");
        _raceBtn.Pressed += () => EmitSignal(SignalName.RaceNowRequested, _trackId);
        actions.AddChild(_raceBtn);
        var closeBtn = MakeButton("CLOSE");
        closeBtn.Pressed += () => EmitSignal(SignalName.CloseRequested);
        col.AddChild(closeBtn);
    }

    public void Open(TrackData td, UnlockState state, double? bestSeconds, string lockHint)
    {
        _trackId = td.Id;
        _title.Text = td.DisplayName;
        _desc.Text = td.Description;
        _desc.Visible = !string.IsNullOrWhiteSpace(td.Description);
        // A missing best time shows a dash instead, for example "Best  —".
        var best = bestSeconds is { } b ? $"Best  {Hud.FormatTime(b)}" : "Best  —";
        var length = td.Loop ? $"{td.Laps} {(td.Laps == 1 ? "lap" : "laps")}" : "Point-to-point route";
        // A looped three-lap track with no best time and no hint reads "3 laps    Best  —". A hint
        // is added on a second line, and a route that is not looped shows "Point-to-point route"
        // in place of the lap count.
        _status.Text = string.IsNullOrEmpty(lockHint) ? $"{length}    {best}" : $"{length}    {best}\n{lockHint}";
        // Only a track in the Unlocked state can be raced. Setting it as the menu track stays
        // enabled whatever the state, and the tooltip explains the disabled button.
        _raceBtn.Disabled = state != UnlockState.Unlocked;
        _raceBtn.TooltipText = _raceBtn.Disabled ? "Unlock this track from the menu first" : "";
        _waypoints = td.Waypoints;
        _loop = td.Loop;
        // Made visible before focusing, because a hidden control cannot take focus. RefitMap is
        // also called here because the map may already have its final size, and then no Resized
        // event would follow.
        Visible = true;
        RefitMap();
        _setBtn.GrabFocus();
    }

    /// <summary>
    /// SetTrack is only called with at least two waypoints, drawing in the accent colour and
    /// passing the track's Loop flag.
    /// </summary>
    private void RefitMap() { if (_waypoints.Count >= 2) _map.SetTrack(_waypoints, UiTheme.Accent, _loop); }

    /// <summary>
    /// Centred label whose size goes through UiTheme.Scaled once, when it is created, so a later
    /// text size change does not resize it.
    /// </summary>
    private static Label Title(string text, int size, Color color)
    {
        var l = new Label { Text = text, HorizontalAlignment = HorizontalAlignment.Center };
        l.AddThemeFontSizeOverride("font_size", UiTheme.Scaled(size));
        l.AddThemeColorOverride("font_color", color);
        return l;
    }

    /// <summary>
    /// Action button at least 44 px tall, with its width following the text.
    /// </summary>
    private static Button MakeButton(string text)
    {
        var b = new Button { Text = text };
        b.AddThemeFontSizeOverride("font_size", UiTheme.Scaled(18));
        b.CustomMinimumSize = new Vector2(0, 44);
        return b;
    }
}
