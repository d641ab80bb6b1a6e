using System.Collections.Generic;
using Godot;
using HoverGame.Game.Visuals;

namespace HoverGame.Game.Ui;

/// Modal wrapper around Godot's ColorPicker: emits
/// Chosen(color, finish, secondary, stock) when the player confirms.
public partial class ColorPickerDialog : ConfirmationDialog
{
    [Signal] public delegate void ChosenEventHandler(Color color, string finish, Color secondary, bool stock);
    /// Emitted whenever either picker's colour changes, so callers can preview
    /// the in-flight finish/secondary before the player confirms.
    [Signal] public delegate void PreviewingEventHandler(Color color, string finish, Color secondary);
    private const string StockAction = "stock";

    private ColorPicker _picker = null!;
    private VBoxContainer _box = null!;
    private Label _finishLabel = null!;
    private HBoxContainer _finishChips = null!;
    private HBoxContainer _secondaryRow = null!;
    private Label _secondaryLabel = null!;
    private ColorPickerButton _secondary = null!;
    private readonly ButtonGroup _finishGroup = new();
    private readonly List<(Button chip, string key)> _chips = [];

    public override void _Ready()
    {
        Title = "Paint colour";
        OkButtonText = "Keep";
        _box = new VBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
        };
        _box.AddThemeConstantOverride("separation", 8);
        _picker = new ColorPicker
        {
            EditAlpha = false,
            DeferredMode = true,
            // The flat wheel, small enough that the finish chips and the
            // Keep/Stock buttons below it fit the dialog at small window sizes.
            PickerShape = ColorPicker.PickerShapeType.HsvWheel,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
        };
        // Palette presets: the looks that read best in flight and repaint on
        // the live dummy like any typed hex.
        foreach (var preset in new[]
                 {
                     CraftVisual.PaintSwatch("ember"), CraftVisual.PaintSwatch("ice"),
                     CraftVisual.PaintSwatch("molt"), CraftVisual.PaintSwatch("storm"),
                 })
            _picker.AddPreset(preset);
        // Live dialog preview: every colour/finish/secondary change goes out
        // via Previewing; Stock/Keep report the final choice via Chosen.
        _picker.ColorChanged += c => EmitSignal(SignalName.Previewing, c, SelectedFinish(), _secondary.Color);
        _box.AddChild(_picker);
        _finishLabel = new Label { Text = "Finish" };
        _finishLabel.AddThemeFontSizeOverride("font_size", UiTheme.Scaled(14));
        _finishLabel.AddThemeColorOverride("font_color", new Color(0.72f, 0.82f, 0.95f, 1f));
        _box.AddChild(_finishLabel);
        _finishChips = new HBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        _finishChips.AddThemeConstantOverride("separation", 6);
        _box.AddChild(_finishChips);
        // Secondary colour (speckle flakes / iridescent flip): its own little
        // picker, shown only for the finishes with a colour role.
        _secondaryRow = new HBoxContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, Visible = false,
        };
        _secondaryRow.AddThemeConstantOverride("separation", 8);
        _secondaryLabel = new Label { Text = "Speckle flakes" };
        _secondaryLabel.AddThemeFontSizeOverride("font_size", UiTheme.Scaled(14));
        _secondaryLabel.AddThemeColorOverride("font_color", new Color(0.72f, 0.82f, 0.95f, 1f));
        _secondaryRow.AddChild(_secondaryLabel);
        _secondary = new ColorPickerButton { EditAlpha = false, CustomMinimumSize = new Vector2(96, 0) };
        _secondary.ColorChanged += c => EmitSignal(
            SignalName.Previewing, _picker.Color, SelectedFinish(), c);
        _secondaryRow.AddChild(_secondary);
        _box.AddChild(_secondaryRow);
        // A scroll wrapper gives the dialog the box's minimum and lets the
        // player scroll at small window sizes.
        var scroll = new ScrollContainer
        {
            SizeFlagsHorizontal = Control.SizeFlags.ExpandFill,
            SizeFlagsVertical = Control.SizeFlags.ExpandFill,
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
        };
        scroll.AddChild(_box);
        AddChild(scroll);
        AddButton("Stock", false, StockAction);
        Confirmed += () => EmitSignal(SignalName.Chosen, _picker.Color, SelectedFinish(),
            _secondary.Color, false);
        CustomAction += action =>
        {
            if (action == StockAction)
            {
                // White = stock's matte grey (BaseColor), not any paint's dark primary.
                EmitSignal(SignalName.Chosen, Colors.White, "", Colors.White, true);
                Hide();
            }
        };
    }

    /// Show, filling most of the viewport with the real picker; the scroll
    /// wrapper keeps smaller windows workable.
    public void Open(Color current, IReadOnlyList<(string key, string label)> finishes,
        string currentFinish, Color? secondary = null)
    {
        _picker.Color = current;
        ConfigSecondary(currentFinish, current, secondary);
        _chips.Clear();
        foreach (var chip in _finishChips.GetChildren()) chip.QueueFree();
        _finishLabel.Visible = _finishChips.Visible = finishes.Count > 0;
        foreach (var (key, label) in finishes)
        {
            var chip = new Button { Text = label, ToggleMode = true, ButtonGroup = _finishGroup,
                ButtonPressed = key == currentFinish };
            chip.AddThemeFontSizeOverride("font_size", UiTheme.Scaled(13));
            chip.Pressed += () =>
            {
                ConfigSecondary(key, _picker.Color, null);
                EmitSignal(SignalName.Previewing, _picker.Color, key, _secondary.Color);
            };
            _finishChips.AddChild(chip);
            _chips.Add((chip, key));
        }
        PopupCentered();            // dialog content height is settled by now
        var viewport = GetTree().Root.GetVisibleRect().Size;
        var height = Mathf.FloorToInt(viewport.Y * 0.92f);
        var width = Mathf.Min(Mathf.Max(Size.X, 480), Mathf.FloorToInt(viewport.X * 0.9f));
        _box.CustomMinimumSize = new Vector2(0, height - 132);
        Size = new Vector2I(width, height);
        PopupCentered(new Vector2I(width, height));
    }

    /// Flake picker for speckle paints; the true-complement flip picker for
    /// iridescent ones (others have no secondary, row hidden).
    private void ConfigSecondary(string finish, Color baseColor, Color? stored)
    {
        bool speckle = finish == "glitter", flip = finish == "chameleon";
        _secondaryRow.Visible = speckle || flip;
        if (!(speckle || flip)) return;
        _secondaryLabel.Text = speckle ? "Speckle flakes" : "Flip colour";
        _secondary.Color = stored ?? (speckle ? AutoSpeckle(baseColor) : Complement(baseColor));
    }

    /// Brightened-toward-white flakes for the current primary (shader adds
    /// the per-fleck hue noise on top).
    private static Color AutoSpeckle(Color b) => new(
        Mathf.Clamp(b.R * 1.5f + 0.35f, 0, 1),
        Mathf.Clamp(b.G * 1.5f + 0.35f, 0, 1),
        Mathf.Clamp(b.B * 1.5f + 0.35f, 0, 1));
    /// Flip picker's starting point: true complement at comparable brightness.
    private static Color Complement(Color b) =>
        Color.FromHsv((b.H + 0.5f) % 1f, Mathf.Max(b.S, 0.6f), Mathf.Max(b.V, 0.7f));

    private string SelectedFinish()
    {
        var pressed = _finishGroup.GetPressedButton();
        foreach (var (chip, key) in _chips) if (chip == pressed) return key;
        return "";
    }
}
