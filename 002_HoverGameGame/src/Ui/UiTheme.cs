/*
 * Supplies the common look for menus built in code: fixed colours, app strings, a type scale, and
 * factories that return freshly styled boxes and controls. Every font size goes through Scaled,
 * which reads the player's text scale at call time, so each caller gets the value that is current
 * when it builds its control. The Theme for ordinary buttons is built once and cached. NeonPanel,
 * GoalProgress and both IconButton overloads create new objects on each call, and the two
 * IconButton overloads share one frame from StyledIconButton.
 */
using Godot;

namespace HoverGame.Game.Ui;

/// <summary>
/// Tiny shared style source for the runtime-built menus. Keeps the menu, pause,
/// and completion panels visually consistent with the Hud.
/// </summary>
public static class UiTheme
{
    /// <summary>
    /// Used as the preview panel border, the hover and pressed border of themed buttons, the hover
    /// glow of icon buttons and the default progress fill.
    /// </summary>
    public static readonly Color Accent = new(0.55f, 0.85f, 1f, 1f);
    public static readonly Color Gold   = new(1f, 0.9f, 0.5f, 1f);
    public static readonly Color Ember  = new(1f, 0.42f, 0.2f, 1f);   // high-score / heat
    public static readonly Color Ink    = new(0.043f, 0.055f, 0.078f, 1f);   // near-black slate for panel fills

    public const string AppName = "TERATORN";
    public const string Tagline = "The track fights back.";

    // Type scale — one place to tune, so every panel's text agrees. "Display" is the
    // hero/logo size, "Title" section headings, "Body" normal copy, "Caption" the
    // smallest text. All scaled by the player's Text size setting.
    public static int Display => Scaled(64);
    /// <summary>
    /// These properties are recomputed on every read, so they follow the current text size. At a
    /// scale of 1.5, Title gives 72 and Body gives 27.
    /// </summary>
    public static int Title => Scaled(48);
    public static int Subtitle => Scaled(24);
    public static int Body => Scaled(18);
    public static int Caption => Scaled(15);

    // Accessibility: every baked pixel font size is multiplied by this, so the
    // "Text size" setting makes all handwritten UI text bigger at
    // once. 1.0 = the original size.
    public static int Scaled(int baseSize) => Mathf.RoundToInt(baseSize * Session.Settings.TextScale);

    /// <summary>
    /// Cache behind Shared. It stays null until the first read, after which every caller receives
    /// this same Theme instance.
    /// </summary>
    private static Theme? _shared;

    /// <summary>
    /// One shared flat-coloured theme so every button across every panel and menu
    /// agrees — Control's built-in theme is the plain platform default, which looks
    /// nothing like the rest of the UI. Assign to a panel root and its children pick
    /// it up.
    /// </summary>
    public static Theme Shared => _shared ??= Build();

    /// <summary>
    /// Every Button state gets its own box from ButtonBox, differing only in fill and border
    /// colour. Hover, pressed and focus share the Accent border. No font size is set here, so the
    /// cached theme never holds a scaled size that could go stale.
    /// </summary>
    private static Theme Build()
    {
        var t = new Theme();
        t.SetStylebox("normal", "Button", ButtonBox(new Color(0.12f, 0.16f, 0.22f, 0.85f), new Color(0.3f, 0.45f, 0.6f, 0.7f)));
        t.SetStylebox("hover", "Button", ButtonBox(new Color(0.18f, 0.26f, 0.36f, 0.95f), Accent));
        t.SetStylebox("pressed", "Button", ButtonBox(new Color(0.1f, 0.3f, 0.42f, 0.95f), Accent));
        // The focus box has a fully transparent fill and is drawn over the button's current state
        // box, so focus shows only as an accent outline.
        t.SetStylebox("focus", "Button", ButtonBox(new Color(0.16f, 0.22f, 0.3f, 0f), Accent));
        t.SetStylebox("disabled", "Button", ButtonBox(new Color(0.1f, 0.11f, 0.13f, 0.6f), new Color(0.3f, 0.3f, 0.34f, 0.5f)));
        t.SetColor("font_color", "Button", new Color(0.92f, 0.96f, 1f, 1f));
        t.SetColor("font_hover_color", "Button", Colors.White);
        t.SetColor("font_pressed_color", "Button", Colors.White);
        t.SetColor("font_disabled_color", "Button", new Color(0.6f, 0.62f, 0.66f, 1f));
        return t;
    }

    /// <summary>
    /// Shared geometry for every button state: 8 px corners, a 2 px border and an 8 px inner
    /// margin, so buttons keep the same size when they change state.
    /// </summary>
    private static StyleBoxFlat ButtonBox(Color bg, Color border)
    {
        var box = new StyleBoxFlat { BgColor = bg, BorderColor = border };
        box.SetCornerRadiusAll(8);
        box.SetBorderWidthAll(2);
        box.SetContentMarginAll(8);
        return box;
    }

    /// <summary>Translucent neon card — faint glass fill, luminous border with a soft
    /// outer glow — the shared surface for panels and menus.</summary>
    public static StyleBoxFlat NeonPanel(Color border, float fill = 0.62f)
    {
        // The fill is Ink at the given alpha, so the default 0.62 lets the background show
        // through. The glow is the border colour at half alpha, spread over 10 px.
        var box = new StyleBoxFlat
        {
            BgColor = new Color(Ink.R, Ink.G, Ink.B, fill),
            BorderColor = border,
            ShadowColor = new Color(border.R, border.G, border.B, 0.5f),
            ShadowSize = 10,
        };
        box.SetCornerRadiusAll(6);
        box.SetBorderWidthAll(2);
        box.SetContentMarginAll(12);
        return box;
    }

    /// <summary>Progress toward a target — a fill bar under a small "x / n" label,
    /// like a game's XP-to-next-level strip. Shared by the mission and achievement
    /// cards so both read identically.</summary>
    public static Control GoalProgress(long current, long target, Color? fill = null)
    {
        // A target of zero or less becomes 1 so the bar's range is never empty, and current is
        // clamped into 0..t. With current 7 and target 5 the bar is full and reads "5 / 5"; with
        // current -3 and target 10 the bar is empty and reads "0 / 10".
        var t = target <= 0 ? 1L : target;
        var c = System.Math.Clamp(current, 0L, t);
        var col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", 2);

        var bar = new ProgressBar();
        bar.MinValue = 0; bar.MaxValue = t; bar.Value = c;
        bar.ShowPercentage = false;
        bar.CustomMinimumSize = new Vector2(0, 14);
        var fillBox = new StyleBoxFlat { BgColor = fill ?? Accent };
        fillBox.SetCornerRadiusAll(4);
        var backBox = new StyleBoxFlat { BgColor = new Color(0.1f, 0.12f, 0.14f, 1f) };
        backBox.SetCornerRadiusAll(4);
        bar.AddThemeStyleboxOverride("fill", fillBox);
        bar.AddThemeStyleboxOverride("background", backBox);
        col.AddChild(bar);

        // The label shows the clamped count over the caller's target.
        var count = new Label { Text = $"{c} / {target}", HorizontalAlignment = HorizontalAlignment.Right };
        // A base size of 12 before scaling, smaller than Caption, so the count stays secondary to
        // the card's own text.
        count.AddThemeFontSizeOverride("font_size", UiTheme.Scaled(12));
        count.AddThemeColorOverride("font_color", new Color(1f, 1f, 1f, 0.6f));
        col.AddChild(count);
        return col;
    }

    /// <summary>A styled icon button — an emoji glyph in Godot's colour-emoji font,
    /// for glanceable actions (options, sound, controls, close).
    /// Some emoji can fall back to a blank box where the colour-emoji font isn't
    /// available — IconButton(Texture2D) takes handmade art to be safe.</summary>
    public static Button IconButton(string glyph, int fontSize = 26, int side = 48)
    {
        // The glyph size goes through Scaled, while side only sets a minimum square for the
        // button.
        var btn = StyledIconButton(side);
        btn.Text = glyph;
        btn.AddThemeFontSizeOverride("font_size", Scaled(fontSize));
        return btn;
    }

    /// <summary>A styled icon button with a Texture2D icon instead of a glyph —
    /// the reliable path where emoji can't be trusted to render (the full
    /// colour-emoji font isn't bundled). Shares the same frame/hover style as
    /// IconButton(glyph) above.</summary>
    public static Button IconButton(Texture2D icon, int side = 48, int iconSize = 26)
    {
        var btn = StyledIconButton(side);
        btn.Icon = icon;
        btn.IconAlignment = HorizontalAlignment.Center;
        // ExpandIcon lets the texture scale with the button, and icon_max_width then caps its
        // width at iconSize. That cap is not passed through Scaled.
        btn.ExpandIcon = true;
        btn.AddThemeConstantOverride("icon_max_width", iconSize);
        return btn;
    }

    private static Button StyledIconButton(int side)
    {
        // FocusMode None keeps these buttons out of keyboard and gamepad focus, so they respond
        // only to pointer input.
        var btn = new Button { CustomMinimumSize = new Vector2(side, side), FocusMode = Control.FocusModeEnum.None };
        // The idle state draws nothing: a transparent fill and no border, leaving only the glyph
        // or icon visible.
        var box = new StyleBoxFlat { BgColor = new Color(0, 0, 0, 0f) };
        box.SetCornerRadiusAll(8);
        box.SetBorderWidthAll(0);
        box.SetContentMarginAll(4);
        // Hover gets a faint accent tint, an accent border and a soft accent glow. It is reused
        // for the pressed and focus states as well.
        var hover = new StyleBoxFlat
        {
            BgColor = new Color(UiTheme.Accent.R, UiTheme.Accent.G, UiTheme.Accent.B, 0.18f),
            BorderColor = UiTheme.Accent,
            ShadowColor = new Color(UiTheme.Accent.R, UiTheme.Accent.G, UiTheme.Accent.B, 0.55f),
            ShadowSize = 8,
        };
        hover.SetCornerRadiusAll(8);
        hover.SetBorderWidthAll(2);
        hover.SetContentMarginAll(4);
        // Overrides set on the button itself take precedence over any theme it inherits, including
        // Shared, so icon buttons keep this look inside a themed panel.
        btn.AddThemeStyleboxOverride("normal", box);
        btn.AddThemeStyleboxOverride("hover", hover);
        btn.AddThemeStyleboxOverride("pressed", hover);
        btn.AddThemeStyleboxOverride("focus", hover);
        return btn;
    }
}
