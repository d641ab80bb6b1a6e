/*
 * A modal dialog that lets the player choose one upgrade for a slot from a column of toggle-button
 * cards, then reports the choice. _Ready builds the layout once: a hidden 3D preview viewport on
 * top and a scrolling list for the cards below it. Open has to be called for each use; it rebuilds
 * the cards from the given options, presses the one matching the current id and shows the popup
 * centered. Pressing a card enables Equip and swaps the spinning preview part. Confirming finds
 * the pressed button in _rows and emits Picked with the slot and that option's id.
 */
using System.Collections.Generic;
using Godot;
using HoverGame.Core.Content;
using HoverGame.Game.Visuals;

namespace HoverGame.Game.Ui;

/// <summary>
/// Single-choice picker for an upgrade slot, listing the choices as full-size cards
/// instead of an OptionButton's one-liners, with a 3D preview of the picked part.
/// </summary>
public partial class UpgradePickerDialog : ConfirmationDialog
{
    /// <summary>
    /// Swatch wins over Node for a card's leading mark, while Node alone decides whether a preview
    /// model and icon exist.
    /// </summary>
    public readonly record struct Option(string Id, string Name, string Detail, Color? Swatch, UpgradeNode? Node);

    /// <summary>
    /// Raised only from OnConfirmed, carrying the slot string last passed to Open.
    /// </summary>
    [Signal] public delegate void PickedEventHandler(string slot, string upgradeId);

    private VBoxContainer _list = null!;
    /// <summary>
    /// Every card shares this group, so at most one is pressed; its pressed button drives both the
    /// Equip button's state and the confirmed choice.
    /// </summary>
    private readonly ButtonGroup _group = new ButtonGroup();
    /// <summary>
    /// Pairs each card with its option id so the pressed button can be mapped back to an id;
    /// cleared and refilled on every Open.
    /// </summary>
    private readonly List<(Button Row, string Id)> _rows = new List<(Button Row, string Id)>();
    private string _slot = "";
    // Preview box above the rows: whichever card is picked becomes a part that spins
    // slowly, so the 3D meshes can be judged before committing. It needs its own
    // world, a camera, and a pivot to hang the part on.
    private SubViewportContainer _previewBox = null!;
    private Camera3D _previewCam = null!;
    private Node3D _previewPivot = null!;
    private CraftVisual? _previewPart;

    public override void _Ready()
    {
        OkButtonText = "Equip";
        Size = new Vector2I(500, 540);
        var root = new VBoxContainer();
        root.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        // The bottom offset leaves a band below the content for the dialog's own buttons.
        root.OffsetLeft = 12; root.OffsetRight = -12; root.OffsetTop = 8; root.OffsetBottom = -44;
        root.AddThemeConstantOverride("separation", 8);
        AddChild(root);
        BuildPreview(root);
        var scroll = new ScrollContainer
        {
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        root.AddChild(scroll);
        _list = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _list.AddThemeConstantOverride("separation", 6);
        scroll.AddChild(_list);
        // Subscribed once here, so repeated Open calls never stack extra handlers.
        Confirmed += OnConfirmed;
    }

    private void BuildPreview(Control parent)
    {
        _previewBox = new SubViewportContainer
        {
            Stretch = true,
            CustomMinimumSize = new Vector2(0, 170),
            Visible = false,
        };
        // The width is the dialog's 500 minus the 12-pixel side offsets on each side. Its own
        // world keeps the preview part out of the game scene, and constant updates let the spin
        // render every frame.
        var vp = new SubViewport { Size = new Vector2I(476, 170), OwnWorld3D = true, RenderTargetUpdateMode = SubViewport.UpdateMode.Always };
        _previewBox.AddChild(vp);
        vp.AddChild(new WorldEnvironment
        {
            Environment = new Godot.Environment
            {
                BackgroundMode = Godot.Environment.BGMode.Color,
                BackgroundColor = new Color(0.08f, 0.10f, 0.14f, 1f),
                AmbientLightColor = new Color(0.50f, 0.55f, 0.65f, 1f),
                AmbientLightEnergy = 1.0f,
            },
        });
        vp.AddChild(new DirectionalLight3D { RotationDegrees = new Vector3(-50, -40, 0) });
        _previewCam = new Camera3D { Fov = 40f };
        vp.AddChild(_previewCam);
        _previewPivot = new Node3D();
        vp.AddChild(_previewPivot);
        parent.AddChild(_previewBox);
    }

    public void Open(string slot, string header, IReadOnlyList<Option> options, string currentId)
    {
        _slot = slot;
        Title = header;
        _rows.Clear();
        foreach (Node child in _list.GetChildren())
        {
            // QueueFree only frees the node later, so the old button is detached from the group
            // first; otherwise a stale pressed button could still count in the check below.
            if (child is Button old) old.ButtonGroup = null;
            child.QueueFree();
        }
        // If no option matches currentId, this stays default with a null Node, which hides the
        // preview and leaves Equip disabled.
        Option current = default;
        foreach (var opt in options)
        {
            _rows.Add((BuildRow(opt, opt.Id == currentId), opt.Id));
            if (opt.Id == currentId) current = opt;
        }
        ShowPreview(current);
        GetOkButton().Disabled = _group.GetPressedButton() == null;
        PopupCentered();
    }

    // Swap the previewed part; an option without a model hides the preview box.
    private void ShowPreview(Option opt)
    {
        // The previous part is dropped first, so the pivot holds at most one part.
        if (_previewPart != null) { _previewPart.QueueFree(); _previewPart = null; }
        var part = opt.Node == null ? null : CraftVisual.BuildPartPreview(opt.Node, Session.Settings.VfxQuality,
            new Color(0.62f, 0.67f, 0.74f, 1f), opt.Node.Manufacturer);
        if (part == null) { _previewBox.Visible = false; return; }
        _previewPart = part;
        _previewPivot.AddChild(part);
        // Fit the camera to the part's own bounds.
        float reach = part.PartExtent();
        // The camera sits at (1.1, 0.9, 2) times the extent and looks at the pivot at the origin;
        // an extent of 1 puts it about 2.45 units away.
        _previewCam.LookAtFromPosition(new Vector3(reach * 1.1f, reach * 0.9f, reach * 2f), Vector3.Zero, Vector3.Up);
        _previewBox.Visible = true;
    }

    public override void _Process(double delta)
    {
        // At 0.7 radians per second a full turn takes about 9 seconds.
        if (_previewPart != null) _previewPivot.RotateY((float)delta * 0.7f);
    }

    /// <summary>
    /// Builds one card, adds it to the list and returns it so Open can record it in _rows.
    /// </summary>
    private Button BuildRow(Option opt, bool selected)
    {
        var button = new Button
        {
            ToggleMode = true,
            ButtonGroup = _group,
            ButtonPressed = selected,
            Alignment = HorizontalAlignment.Left,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            CustomMinimumSize = new Vector2(0, 66),
        };
        button.AddThemeFontSizeOverride("font_size", UiTheme.Scaled(15));
        // Every child of the card ignores the mouse, so clicks fall through to the button beneath.
        var row = new HBoxContainer
        {
            MouseFilter = Control.MouseFilterEnum.Ignore,
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
        };
        row.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        row.OffsetLeft = 12; row.OffsetRight = -12;
        row.AddThemeConstantOverride("separation", 10);
        // Leading mark: the option's color swatch, else the upgrade's icon, else a blank spacer.
        if (opt.Swatch is Color c)
            row.AddChild(new ColorRect { Color = c, CustomMinimumSize = new Vector2(28, 28), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter, MouseFilter = Control.MouseFilterEnum.Ignore });
        else if (opt.Node is UpgradeNode n)
        {
            var icon = new NodeIcon { CustomMinimumSize = new Vector2(30, 30), SizeFlagsVertical = Control.SizeFlags.ShrinkCenter, MouseFilter = Control.MouseFilterEnum.Ignore };
            row.AddChild(icon);
            icon.Set(NodeIcon.ForUpgrade(n), new Color(0.8f, 0.85f, 0.95f), null);
        }
        else
            row.AddChild(new Control { CustomMinimumSize = new Vector2(30, 0), MouseFilter = Control.MouseFilterEnum.Ignore });
        var text = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, MouseFilter = Control.MouseFilterEnum.Ignore };
        var name = new Label { Text = opt.Name, MouseFilter = Control.MouseFilterEnum.Ignore };
        name.AddThemeFontSizeOverride("font_size", UiTheme.Scaled(16));
        text.AddChild(name);
        // The detail line appears only when non-empty, wrapped to at most two lines with an
        // ellipsis.
        if (opt.Detail.Length > 0)
        {
            var detail = new Label
            {
                Text = opt.Detail,
                AutowrapMode = TextServer.AutowrapMode.WordSmart,
                MaxLinesVisible = 2,
                TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis,
                MouseFilter = Control.MouseFilterEnum.Ignore,
            };
            detail.AddThemeFontSizeOverride("font_size", UiTheme.Scaled(12));
            detail.AddThemeColorOverride("font_color", new Color(0.72f, 0.82f, 0.95f));
            text.AddChild(detail);
        }
        row.AddChild(text);
        button.AddChild(row);
        // The lambda captures this card's option, so pressing it previews that part and enables
        // Equip.
        button.Pressed += () => { GetOkButton().Disabled = false; ShowPreview(opt); };
        _list.AddChild(button);
        return button;
    }

    private void OnConfirmed()
    {
        var picked = _group.GetPressedButton();
        if (picked == null) return;
        // If the pressed button is not among the recorded rows, nothing is emitted.
        foreach (var (row, id) in _rows)
        {
            if (row != picked) continue;
            EmitSignal(SignalName.Picked, _slot, id);
            return;
        }
    }
}
