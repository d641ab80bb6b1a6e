/*
 * Builds a heads-up display in code on a Godot CanvasLayer and keeps it in step with the race.
 * _Ready creates every widget once, reading the player's text scale before anything is sized.
 * Callers then push state through the public setters: stats, craft gauges, abilities, ward panel,
 * wind, markers, minimap, banners and rewards. Each frame, _Process moves the corner widgets
 * inside the touchscreen safe area and advances the timed effects: speed-line smoothing, hit-flash
 * fade, the event toast and the confetti position. Most setters use their widgets without null
 * checks, so they must only be called after _Ready has run.
 */
using System.Collections.Generic;
using HoverGame.Core.Content;
using HoverGame.Core.Racing;
using HoverGame.Core.Settings;
using Godot;

namespace HoverGame.Game.Ui;

/// <summary>
/// Runtime HUD (CanvasLayer): readouts, banners, speed lines at speed, directional
/// hit flash, position/lap change events, finish confetti. Replaces Godot's default
/// debug overlay for gameplay. Speed lines and confetti are created only when
/// <see cref="Quality"/> is High — RaceGame drives those gates.
/// </summary>
public partial class Hud : CanvasLayer
{
    /// <summary>
    /// Only BuildOverlays and BuildTopOverlays read this, and both run inside _Ready. It must be
    /// set before the node enters the tree. Changing it later neither adds nor removes the speed
    /// lines or the confetti.
    /// </summary>
    public VfxQuality Quality { get; set; } = VfxQuality.High;
    /// <summary>
    /// Used both when the boost bar is built and in SetBoostCharge, so the bar's ready colour
    /// always matches its starting colour.
    /// </summary>
    static readonly Color BoostBarColor = new(0.30f, 0.85f, 1.00f, 1f);

    /// <summary>
    /// Created in _Ready. The four top-left readouts are repositioned every frame by _Process, and
    /// _abilities stays hidden until SetAbilities finds at least one ability.
    /// </summary>
    Label _speed, _position, _lap, _timer, _banner, _coach, _hint, _debug, _abilities;
    // Matching charge bars beside each ability label: drain fully on use, then
    // refill to full as the cooldown expires — with the word itself brightening
    // when ready, the bar shows at a glance WHEN the next charge is due
    // instead of making you parse a "2.1s" countdown mid-race. Boost has its own
    // sustained-drain bar (below) because it recharges slowly and spends only
    // while the input is held.
    Control _weaponChargeBox, _distractionChargeBox;
    /// <summary>
    /// Each ColorRect is the fill whose width SetCharge scales. Its matching Control is the
    /// container that SetCharge shows or hides as a whole.
    /// </summary>
    ColorRect _weaponCharge, _distractionCharge;
    Control _weapon2ChargeBox; ColorRect _weapon2Charge;
    Control _perkChargeBox; ColorRect _perkCharge;
    Control _boostChargeBox; ColorRect _boostCharge;
    float _boostPeak;
    /// <summary>
    /// Full fill width in pixels for every charge bar. SetCharge multiplies it by the charge
    /// fraction, so a fraction of 0.5 gives a 52 px fill.
    /// </summary>
    const float ChargeBarWidth = 104f;
    Label _assist;
    /// <summary>
    /// Panel and inner column whose label rows ShowRewards frees and rebuilds on each call.
    /// </summary>
    PanelContainer _rewards;
    VBoxContainer _rewardsBox;
    Control _gauges;
    /// <summary>
    /// Fill widths are set by SetSurvival as a fraction of GaugeWidth.
    /// </summary>
    ColorRect _fuelFill, _integrityFill;
    Label _gaugeBanner;
    const float GaugeWidth = 220f;
    WindIndicator _wind;
    Polygon2D _teratornMarker;
    LockReticle _lockReticle;
    Control _wardPanel;
    Label _wardTitle;
    /// <summary>
    /// Fills sized by SetWardPanel against WardBarWidth, each 12 px tall.
    /// </summary>
    ColorRect _wardIntegrityFill, _wardThreatFill;
    const float WardBarWidth = 188f;
    /// <summary>
    /// _speedLines stays null below High quality. _flash is created at every quality level.
    /// </summary>
    ColorRect _speedLines, _flash;
    ShaderMaterial _speedLinesMat;
    /// <summary>
    /// _lineTarget is set by SetSpeedLines. _lineStrength is the shown value, which UpdateOverlays
    /// eases toward the target every frame.
    /// </summary>
    float _lineStrength, _lineTarget;
    Color _flashColor;
    /// <summary>
    /// Runs from 1 down to 0 at 3 per second, so a flash lasts about a third of a second.
    /// </summary>
    float _flashT;
    Label _event;
    /// <summary>
    /// Counts down from EventHold seconds. The toast is fully opaque until 0.45 s remain, then
    /// fades out.
    /// </summary>
    float _eventT;
    const float EventHold = 1.9f;
    CpuParticles2D _confetti;
    Minimap _minimap;
    static readonly Color TeratornMarkerActive = new(1f, 0.42f, 0.18f, 1f);
    static readonly Color TeratornMarkerWarn = new(0.85f, 0.50f, 0.22f, 0.85f);
    /// <summary>
    /// Loaded once, when the class is first used, and shared by every Hud instance.
    /// </summary>
    static readonly Shader SpeedLinesShader =
        ResourceLoader.Load<Shader>("res://shaders/speedlines.gdshader");

    /// <summary>
    /// Stays 1 until _Ready copies the setting in, so any ScaledFontSize call before that ignores
    /// the player's choice.
    /// </summary>
    float _textScale = 1f;   // player setting

    // Scale a font size by the player's text-size setting. Labels with an
    // explicit font_size override bypass the theme's font_scale_multiplier
    // and must be scaled at this call site instead.
    int ScaledFontSize(int size) => Mathf.RoundToInt(size * _textScale);

    /// <summary>
    /// Order matters here. The text scale is read first because every ScaledFontSize call below
    /// depends on it. BuildOverlays runs before the labels are added, so the full-screen speed-line
    /// rect is an earlier child and draws behind them. BuildTopOverlays runs last, so the flash and
    /// confetti draw over everything.
    /// </summary>
    public override void _Ready()
    {
        _textScale = Session.Settings.TextScale;
        BuildOverlays();
        // These positions only hold until the first _Process call, which overwrites them with the
        // same offsets plus the safe-area inset.
        _speed = Corner(new Vector2(24, 20), 30);
        _position = Corner(new Vector2(24, 60), 30);
        _lap = Corner(new Vector2(24, 100), 24);
        _timer = Corner(new Vector2(24, 136), 24);
        _abilities = Corner(new Vector2(24, 172), 20); // hidden until a weapon/distraction exists
        // Corner leaves its labels visible, so the ability line is hidden here explicitly.
        _abilities.Visible = false;
        // The charge bars must exist before SetAbilities or SetBoostCharge is called, because both
        // use them without null checks.
        BuildChargeBars();
        BuildGauges();

        // Anchored across the whole layer, so the text sits centred on screen.
        _banner = new Label { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            AnchorRight = 1, AnchorBottom = 1 };
        _banner.AddThemeFontSizeOverride("font_size", ScaledFontSize(64));
        _banner.AddThemeColorOverride("font_color", new Color(1f, 0.95f, 0.6f));
        AddChild(_banner);

        // The offset goes through ScaledFontSize, so the coach line moves down together with
        // larger text.
        _coach = new Label { HorizontalAlignment = HorizontalAlignment.Center, AnchorRight = 1, OffsetTop = ScaledFontSize(64) };
        _coach.AddThemeFontSizeOverride("font_size", ScaledFontSize(24));
        _coach.AddThemeColorOverride("font_color", new Color(0.6f, 0.85f, 1f));
        AddChild(_coach);

        // Starts hidden. ShowEvent reveals it, and UpdateOverlays hides it again once its timer
        // runs out.
        _event = new Label { HorizontalAlignment = HorizontalAlignment.Center, AnchorRight = 1, OffsetTop = ScaledFontSize(108), Visible = false };
        _event.AddThemeFontSizeOverride("font_size", ScaledFontSize(44));
        _event.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.85f));
        _event.AddThemeConstantOverride("outline_size", ScaledFontSize(6));
        AddChild(_event);

        // Teratorn tracker arrow: points toward the chaser, hugging the screen edge.
        _teratornMarker = new Polygon2D
        {
            Polygon = new[] { new Vector2(0, -16), new Vector2(13, 11), new Vector2(-13, 11) },
            Color = TeratornMarkerActive,
            Visible = false,
            ZIndex = 60,
        };
        // The triangle's tip is at negative y, so with zero rotation it points up the screen.
        // ZIndex 60 draws it above the lock reticle at 58.
        AddChild(_teratornMarker);

        _lockReticle = new LockReticle { Visible = false, ZIndex = 58 };
        AddChild(_lockReticle);

        // The y value of 0 is a placeholder. _Process pins the hint 36 px above the bottom edge.
        _hint = new Label { Position = new Vector2(24, 0) };
        _hint.AddThemeColorOverride("font_color", new Color(1, 1, 1, 0.6f));
        // The text is built once here, so key bindings or touch visibility that change later are
        // not reflected. KeyFor falls back to the action name when an action has no keyboard key.
        _hint.Text = Input.TouchControls.ShouldShow
            ? TouchHint()
            : $"WASD / arrows: drive   {KeyFor("boost")}: boost   {KeyFor("brake")}: brake   " +
              $"{KeyFor("use_weapon")}: fire   {KeyFor("use_distraction")}: smoke   " +
              $"{KeyFor("pause")}: pause   {KeyFor("restart")}: restart   {KeyFor("menu")}: menu   {KeyFor("toggle_assists")}: aids";
        AddChild(_hint);

        // Toggled only through SetAssist. _Process keeps it just above the hint line.
        _assist = new Label { Visible = false };
        _assist.Text = $"⛑ DRIVING AIDS — {KeyFor("toggle_assists")} to toggle";
        _assist.AddThemeFontSizeOverride("font_size", ScaledFontSize(16));
        _assist.AddThemeColorOverride("font_color", new Color(0.6f, 0.9f, 1f));
        _assist.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.8f));
        _assist.AddThemeConstantOverride("outline_size", 4);
        AddChild(_assist);

        // Uses a fixed font size rather than ScaledFontSize. Anchored top-right and growing toward
        // the start, so longer text extends leftward. _Process sets the offsets each frame.
        _debug = new Label { HorizontalAlignment = HorizontalAlignment.Right, Visible = false };
        _debug.AddThemeFontSizeOverride("font_size", 18);
        _debug.AddThemeColorOverride("font_color", new Color(0.55f, 1f, 0.7f));
        _debug.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.8f));
        _debug.AddThemeConstantOverride("outline_size", 4);
        _debug.SetAnchorsPreset(Control.LayoutPreset.TopRight);
        _debug.GrowHorizontal = Control.GrowDirection.Begin;
        AddChild(_debug);

        // Track map — top-right minimap with traffic dots. Hidden until the track
        // hands us waypoints; stays unmapped in casual tests (no track).
        _minimap = new Minimap
        {
            Size = new Vector2(150, 150),
            CustomMinimumSize = new Vector2(150, 150),
            Visible = false,
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        // Stays hidden until SetupMinimap supplies waypoints.
        AddChild(_minimap);

        // Stays hidden until SetWind is called with show set to true.
        _wind = new WindIndicator { Visible = false };
        AddChild(_wind);

        // BuildTopOverlays must stay last so the flash and confetti are the top-most children.
        BuildWardPanel();
        BuildRewardsPanel();
        BuildTopOverlays();
    }

    // ---------- Minimap ----------

    public void SetupMinimap(IReadOnlyList<System.Numerics.Vector3> waypoints, Color lineColor, bool loop = true)
    {
        // Guards against a call made before _Ready has created the minimap.
        if (_minimap == null) return;
        // The track is handed over before the map is made visible, so it never shows empty.
        _minimap.SetTrack(waypoints, lineColor, loop);
        _minimap.Visible = true;
    }

    /// <summary>
    /// The null-conditional calls below silently do nothing before _Ready creates the minimap.
    /// </summary>
    public void SetMinimapBranches(IReadOnlyList<IReadOnlyList<System.Numerics.Vector3>> branches) =>
        _minimap?.SetBranches(branches);

    public void MinimapBegin() => _minimap?.Begin();
    public void MinimapDot(System.Numerics.Vector3 world, Color color, float radius) =>
        _minimap?.AddDot(world, color, radius);

    /// <summary>
    /// Y positions place BOOST at 186 and then FIRE, DROP, FIRE2 and PERK at 16 px steps from 202
    /// to 250. Each bar is 9 px tall, so the stack ends near y 259, just under the ability line at
    /// 172. BOOST is built last but sits first.
    /// </summary>
    void BuildChargeBars()
    {
        // Stacked bars, one per gauge-charged action: fire, drop, fire2, perk, boost.
        // Boost being part of the same panel is the point — it used to be judged by
        // drive feel alone, and charge state is exactly what makes it feel random.
        (_weaponChargeBox, _weaponCharge) = ChargeBar(202, "FIRE", new Color(1f, 0.55f, 0.30f));
        (_distractionChargeBox, _distractionCharge) = ChargeBar(218, "DROP", new Color(0.5f, 0.85f, 1f));
        (_weapon2ChargeBox, _weapon2Charge) = ChargeBar(234, "FIRE2", new Color(1f, 0.72f, 0.2f));
        (_perkChargeBox, _perkCharge) = ChargeBar(250, "PERK", new Color(0.45f, 0.95f, 0.55f));
        (_boostChargeBox, _boostCharge) = ChargeBar(186, "BOOST", BoostBarColor);
    }

    /// <summary>
    /// Reuses the cooldown bar by passing the spent amount as the cooldown. SetCharge computes 1 -
    /// (capacity - charge) / capacity, which equals charge / capacity. For example, charge 30 of
    /// capacity 120 gives 0.25, a dimmed 26 px fill. A full charge gives a bright bar at full
    /// width.
    /// </summary>
    public void SetBoostCharge(float charge, float capacity)
    {
        // Capacity zero means the car runs without a charge meter — hide the bar
        // rather than showing a full (and meaningless) one.
        if (capacity <= 0f)
        {
            _boostChargeBox.Visible = false;
            return;
        }
        SetCharge(_boostChargeBox, _boostCharge, true, capacity - charge, capacity, BoostBarColor);
    }

    (Control, ColorRect) ChargeBar(float y, string label, Color fill)
    {
        // Everything for one bar goes inside this container, so a single Visible toggle hides the
        // tag, track and fill together. Children use layer coordinates because the box stays at
        // the origin.
        var box = new Control { Visible = false, MouseFilter = Control.MouseFilterEnum.Ignore };
        AddChild(box);
        // Raised 4 px so the small caption lines up with the 9 px bar beside it.
        var tag = new Label { Position = new Vector2(24, y - 4) };
        tag.AddThemeFontSizeOverride("font_size", ScaledFontSize(12));
        tag.AddThemeColorOverride("font_color", new Color(1, 1, 1, 0.75f));
        tag.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.7f));
        tag.AddThemeConstantOverride("outline_size", 3);
        tag.Text = label;
        box.AddChild(tag);
        // A dark track at full width stays behind the fill, so the uncharged part of the bar reads
        // as empty.
        box.AddChild(new ColorRect
        {
            Color = new Color(0, 0, 0, 0.45f), Position = new Vector2(66, y),
            Size = new Vector2(ChargeBarWidth, 9), MouseFilter = Control.MouseFilterEnum.Ignore,
        });
        var bar = new ColorRect
        {
            Color = fill, Position = new Vector2(66, y), Size = new Vector2(ChargeBarWidth, 9),
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        box.AddChild(bar);
        // Only the container and the fill are returned. The tag and track never change after this.
        return (box, bar);
    }

    /// <summary>
    /// Shows the bar only when show is true, then sets the fill to the fraction of the cycle
    /// completed. A max of zero or less counts as complete.
    /// </summary>
    static void SetCharge(Control box, ColorRect bar, bool show, float cooldown, float max, Color ready)
    {
        box.Visible = show;
        if (!show) return;
        // Cooldown 1.5 with max 2 gives 1 - 0.75 = 0.25. The clamp keeps negative cooldowns, or
        // ones above max, within 0 to 1.
        float cycle = max > 0f ? Mathf.Clamp(1f - cooldown / max, 0f, 1f) : 1f;
        // Only the width changes. The height keeps the 9 px set in ChargeBar.
        bar.Size = new Vector2(ChargeBarWidth * cycle, bar.Size.Y);
        // Dim until the cycle completes, like the word dims for the same state.
        bar.Color = cycle >= 0.999f ? ready : new Color(ready.R * 0.65f, ready.G * 0.65f, ready.B * 0.65f, 0.9f);
    }

    // ---------- Survival gauges ----------

    void BuildGauges()
    {
        // The gauges are placed relative to this container, which _Process moves to (24, 272) plus
        // the safe inset. The container's visibility is the survival on/off switch.
        _gauges = new Control { Visible = false, MouseFilter = Control.MouseFilterEnum.Ignore };
        AddChild(_gauges);
        // FUEL sits at container y 0 and HULL at y 40. The banner at y 78 sits under both bars.
        _fuelFill = Gauge(0, new Color(0.95f, 0.78f, 0.20f), "FUEL");
        _integrityFill = Gauge(40, new Color(0.30f, 0.85f, 0.45f), "HULL");
        _gaugeBanner = new Label { Position = new Vector2(0, 78) };
        _gaugeBanner.AddThemeFontSizeOverride("font_size", 20);
        _gaugeBanner.AddThemeColorOverride("font_color", new Color(1f, 0.45f, 0.35f));
        _gaugeBanner.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.8f));
        _gaugeBanner.AddThemeConstantOverride("outline_size", 4);
        _gauges.AddChild(_gaugeBanner);
    }

    /// <summary>
    /// Anchored to the top centre, so its children use negative x offsets to sit around the middle
    /// of the screen. The 268 px backing runs from x -140 to 128.
    /// </summary>
    void BuildWardPanel()
    {
        _wardPanel = new Control { Visible = false, MouseFilter = Control.MouseFilterEnum.Ignore };
        _wardPanel.SetAnchorsPreset(Control.LayoutPreset.CenterTop);
        AddChild(_wardPanel);
        _wardPanel.AddChild(new ColorRect
        {
            Color = new Color(0f, 0f, 0f, 0.35f), Position = new Vector2(-140, 12),
            Size = new Vector2(268, 72), MouseFilter = Control.MouseFilterEnum.Ignore,
        });
        // The placeholder title is replaced by SetWardPanel with the distance appended.
        _wardTitle = new Label { Position = new Vector2(-130, 16) };
        _wardTitle.AddThemeFontSizeOverride("font_size", ScaledFontSize(18));
        _wardTitle.AddThemeColorOverride("font_color", new Color(1f, 0.9f, 0.7f));
        _wardTitle.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.8f));
        _wardTitle.AddThemeConstantOverride("outline_size", 4);
        _wardTitle.Text = "FLEDGE";
        _wardPanel.AddChild(_wardTitle);
        // Both bars share a left edge at -130, 20 px apart vertically.
        _wardIntegrityFill = WardBar(-130, 42, new Color(0.3f, 0.85f, 0.45f), "WARD");
        _wardThreatFill = WardBar(-130, 62, new Color(0.95f, 0.3f, 0.2f), "THREAT");
    }

    /// <summary>
    /// The caption sits at x and the bar 56 px to its right. At x -130 the 188 px bar spans -74 to
    /// 114, inside the backing panel.
    /// </summary>
    ColorRect WardBar(float x, float y, Color fill, string caption)
    {
        var tag = new Label { Position = new Vector2(x, y - 2) };
        tag.AddThemeFontSizeOverride("font_size", ScaledFontSize(12));
        tag.AddThemeColorOverride("font_color", new Color(1, 1, 1, 0.85f));
        tag.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.7f));
        tag.AddThemeConstantOverride("outline_size", 3);
        tag.Text = caption;
        _wardPanel.AddChild(tag);
        float barX = x + 56;
        _wardPanel.AddChild(new ColorRect
        {
            Color = new Color(0, 0, 0, 0.5f), Position = new Vector2(barX, y),
            Size = new Vector2(WardBarWidth, 12), MouseFilter = Control.MouseFilterEnum.Ignore,
        });
        var bar = new ColorRect
        {
            Color = fill, Position = new Vector2(barX, y), Size = new Vector2(WardBarWidth, 12),
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        _wardPanel.AddChild(bar);
        return bar;
    }

    /// <summary>
    /// Inputs are clamped to 0 to 1 before sizing. The title turns orange once threat passes 0.6,
    /// and each call replaces the previous colour override.
    /// </summary>
    public void SetWardPanel(bool show, float integrity01, float threat01, float distanceMetres)
    {
        _wardPanel.Visible = show;
        if (!show) return;
        _wardIntegrityFill.Size = new Vector2(WardBarWidth * Mathf.Clamp(integrity01, 0f, 1f), 12);
        _wardThreatFill.Size = new Vector2(WardBarWidth * Mathf.Clamp(threat01, 0f, 1f), 12);
        _wardTitle.Text = $"FLEDGE   {Mathf.RoundToInt(distanceMetres)} m";
        _wardTitle.AddThemeColorOverride("font_color",
            threat01 > 0.6f ? new Color(1f, 0.5f, 0.35f) : new Color(1f, 0.9f, 0.7f));
    }

    /// <summary>
    /// Builds one caption, a dark track and a fill inside _gauges. The bars sit 2 px below their
    /// caption's y and 54 px to the right. The font size is fixed rather than scaled.
    /// </summary>
    ColorRect Gauge(float y, Color fill, string label)
    {
        var tag = new Label { Position = new Vector2(0, y) };
        tag.AddThemeFontSizeOverride("font_size", 16);
        tag.AddThemeColorOverride("font_color", new Color(1, 1, 1, 0.85f));
        tag.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.7f));
        tag.AddThemeConstantOverride("outline_size", 3);
        tag.Text = label;
        _gauges.AddChild(tag);
        _gauges.AddChild(new ColorRect
        {
            Color = new Color(0, 0, 0, 0.45f), Position = new Vector2(54, y + 2),
            Size = new Vector2(GaugeWidth, 16), MouseFilter = Control.MouseFilterEnum.Ignore,
        });
        var bar = new ColorRect
        {
            Color = fill, Position = new Vector2(54, y + 2),
            Size = new Vector2(GaugeWidth, 16), MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        _gauges.AddChild(bar);
        return bar;
    }

    /// <summary>
    /// When quality is below High, nothing is created and _speedLinesMat stays null. SetSpeedLines
    /// and UpdateOverlays both check for that.
    /// </summary>
    void BuildOverlays()
    {
        // Speed lines are a radial-gradient shader rect; skipped below High.
        if (Quality == VfxQuality.High)
        {
            // The material's "strength" shader parameter is updated every frame by UpdateOverlays.
            _speedLinesMat = new ShaderMaterial { Shader = SpeedLinesShader };
            _speedLines = new ColorRect
            {
                Material = _speedLinesMat,
                Color = Colors.White,
                MouseFilter = Control.MouseFilterEnum.Ignore,
            };
            _speedLines.SetAnchorsPreset(Control.LayoutPreset.FullRect);
            AddChild(_speedLines);
        }
    }

    /// <summary>
    /// The flash starts fully transparent and hidden. Flash makes it visible and UpdateOverlays
    /// fades it.
    /// </summary>
    void BuildTopOverlays()
    {
        // Flash stays on every tier — it's the hit-direction affordance.
        _flash = new ColorRect { Color = new Color(1, 1, 1, 0), Visible = false,
            MouseFilter = Control.MouseFilterEnum.Ignore };
        _flash.SetAnchorsPreset(Control.LayoutPreset.FullRect);
        AddChild(_flash);

        // Victory blizzard: pure feel/polish, gated from RaceGame (High only).
        if (Quality != VfxQuality.High) return;
        // A 4x4 white texture lets the colour ramp decide the tint. The 2 to 4.5 scale range gives
        // 8 to 18 px confetti.
        const int px = 4;
        var img = Image.CreateEmpty(px, px, false, Image.Format.Rgba8);
        img.Fill(Colors.White);
        // A one-shot burst of 140 particles, mostly released at once, aimed downward with a
        // 55-degree spread and pulled down by gravity. Rectangle extents are half-sizes, so
        // particles spawn across a strip 680 px wide. UpdateOverlays centres the emitter just
        // above the top edge.
        _confetti = new CpuParticles2D
        {
            Texture = ImageTexture.CreateFromImage(img),
            Emitting = false, OneShot = true, Explosiveness = 0.75f,
            Amount = 140, Lifetime = 2.6, Direction = new Vector2(0, 1), Spread = 55,
            Gravity = new Vector2(0, 340), InitialVelocityMin = 140, InitialVelocityMax = 360,
            ScaleAmountMin = 2f, ScaleAmountMax = 4.5f,
            AngularVelocityMin = -540, AngularVelocityMax = 540,
            EmissionShape = CpuParticles2D.EmissionShapeEnum.Rectangle,
            EmissionRectExtents = new Vector2(340, 4),
            ColorRamp = ConfettiRamp(),
        };
        AddChild(_confetti);
    }

    /// <summary>
    /// Six evenly spaced colour stops across each particle's lifetime. The final stop has zero
    /// alpha, so confetti fades out as it dies.
    /// </summary>
    static Gradient ConfettiRamp()
    {
        var g = new Gradient();
        g.Offsets = new float[] { 0f, 0.2f, 0.4f, 0.6f, 0.8f, 1f };
        g.Colors = new Color[] {
            new Color(1, .3f, .3f), new Color(1, .85f, .3f), new Color(.4f, 1f, .5f),
            new Color(.3f, .8f, 1), new Color(.7f, .5f, 1), new Color(1, .5f, .8f, 0),
        };
        return g;
    }

    /// <summary>0..1 speed-line intensity (smoothed in _Process). Passing 0 off-High.</summary>
    public void SetSpeedLines(float strength)
    {
        // The clamp keeps the shader input within 0 to 1. Without a speed-line rect the target is
        // forced to 0.
        _lineTarget = _speedLines != null ? Mathf.Clamp(strength, 0f, 1f) : 0f;
    }

    /// <summary>
    /// Each call restarts the fade at full strength, even if a flash is already fading.
    /// </summary>
    public void Flash(Color color)
    {
        _flashColor = color;
        _flashT = 1f;
        _flash.Visible = true;
    }

    /// <summary>Short-lived banner used for position/lap change toasts.</summary>
    public void ShowEvent(string text, Color color)
    {
        // Modulate is reset because UpdateOverlays lowers its alpha during the fade. Resetting the
        // timer lets a new toast replace one that is still showing.
        _event.Text = text;
        _event.AddThemeColorOverride("font_color", color);
        _event.Modulate = Colors.White;
        _eventT = EventHold;
        _event.Visible = true;
    }

    /// <summary>
    /// Restart followed by Emitting replays the one-shot burst, even if a previous one is still
    /// falling.
    /// </summary>
    public void Confetti()
    {
        if (_confetti == null) return;          // Low: no blizzard
        _confetti.Restart();
        _confetti.Emitting = true;
    }

    /// <summary>
    /// Repositions the edge-anchored widgets every frame, so viewport resizes and safe-area changes
    /// take effect without a rebuild.
    /// </summary>
    public override void _Process(double delta)
    {
        var vp = GetViewport().GetVisibleRect().Size;
        // On touch devices the HUD lives inside the display safe area, so the
        // Dynamic Island / notch / home bar don't overlap it. 1:1 desktops skip it.
        Vector2 safeInset = Vector2.Zero;
        float bottomInset = 0f;
        float rightInset = 0f;
        if (DisplayServer.IsTouchscreenAvailable())
        {
            // The safe area and window size are in window pixels, so they are scaled to viewport
            // units. For example, a 2532 px window with a 1280 px viewport gives sx ≈ 0.506,
            // turning a 132 px left inset into about 67 px. A zero window size falls back to a
            // ratio of 1 to avoid dividing by zero.
            var safe = DisplayServer.GetDisplaySafeArea();
            var win = DisplayServer.WindowGetSize();
            float sx = win.X > 0 ? vp.X / win.X : 1f;
            float sy = win.Y > 0 ? vp.Y / win.Y : 1f;
            safeInset = new Vector2(Mathf.Max(0, safe.Position.X) * sx,
                                    Mathf.Max(0, safe.Position.Y) * sy);
            // The bottom and right insets are whatever lies between the safe rectangle's far edges
            // and the window edges. They are clamped at zero.
            bottomInset = Mathf.Max(0, win.Y - (safe.Position.Y + safe.Size.Y)) * sy;
            rightInset = Mathf.Max(0, win.X - (safe.Position.X + safe.Size.X)) * sx;
        }
        // HUD block sits below the ability bars (which end at y≈270), so panels never
        // stack on top of each other.
        _speed.Position = new Vector2(24, 20) + safeInset;
        _position.Position = new Vector2(24, 60) + safeInset;
        _lap.Position = new Vector2(24, 100) + safeInset;
        _timer.Position = new Vector2(24, 136) + safeInset;
        // Survival gauges start at 272, just below the charge-bar stack.
        _gauges.Position = new Vector2(24, 272) + safeInset;
        // The hint sits 36 px and the assist label 64 px above the bottom, so the assist line
        // stacks above the hint.
        _hint.Position = new Vector2(24 + safeInset.X, vp.Y - 36 - bottomInset);
        _assist.Position = new Vector2(24 + safeInset.X, vp.Y - 64 - bottomInset);
        _debug.OffsetTop = 20 + safeInset.Y;           // debug readout stays top-right
        _debug.OffsetRight = -(24 + rightInset);
        // The minimap sits 16 px from the right edge at y 50, clear of the debug readout at y 20.
        if (_minimap != null) _minimap.Position = new Vector2(vp.X - _minimap.Size.X - 16 - rightInset, 50 + safeInset.Y);
        // Positioned by CustomMinimumSize rather than Size, keeping the indicator 28 px from the
        // right and 48 px from the bottom.
        _wind.Position = new Vector2(vp.X - _wind.CustomMinimumSize.X - 28 - rightInset,
            vp.Y - _wind.CustomMinimumSize.Y - 48 - bottomInset);
        // Moved only while shown. It is centred vertically but never above 60 px plus the top
        // inset. For example, a 200 px panel on a 720 px viewport lands at y 260.
        if (_rewards.Visible)
            _rewards.Position = new Vector2(vp.X - _rewards.Size.X - 28 - rightInset, Mathf.Max(60 + safeInset.Y, (vp.Y - _rewards.Size.Y) * 0.5f));

        UpdateOverlays(delta, vp);
    }

    void UpdateOverlays(double delta, Vector2 vp)
    {
        // --- juice ---
        float dt = (float)delta;
        // Rises at 8 per second and falls at 4 per second, so a full step from 0 to 1 appears in
        // 1/8 s and fades in 1/4 s.
        if (_speedLinesMat != null)
        {
            _lineStrength = Mathf.MoveToward(_lineStrength, _lineTarget,
                (_lineTarget > _lineStrength ? 8f : 4f) * dt);
            _speedLinesMat.SetShaderParameter("strength", _lineStrength);
            // Hidden near zero so the full-screen shader rect is not drawn while idle.
            _speedLines.Visible = _lineStrength > 0.001f;
        }
        if (_flashT > 0f)
        {
            _flashT = Mathf.Max(0f, _flashT - dt * 3f);
            // The alpha scales the caller's colour alpha by the remaining time. The RGB values
            // stay as given.
            _flash.Color = new Color(_flashColor.R, _flashColor.G, _flashColor.B, _flashColor.A * _flashT);
            if (_flashT <= 0f) _flash.Visible = false;
        }
        if (_eventT > 0f)
        {
            _eventT = Mathf.Max(0f, _eventT - dt);
            // With a 1.9 s hold, the alpha stays at 1 until 0.45 s remain, then falls linearly to
            // 0.
            _event.Modulate = new Color(1, 1, 1, Mathf.Min(1f, _eventT / 0.45f));
            if (_eventT <= 0f) _event.Visible = false;
        }
        // Recomputed each frame so the emitter stays centred if the viewport width changes.
        if (_confetti != null) _confetti.Position = new Vector2(vp.X * 0.5f, -10);
    }

    // Shows the actual bound key (first keyboard binding) for an action, e.g. "Space".
    static string KeyFor(string action)
    {
        // Takes the first keyboard event bound to the action and skips any non-key events. The
        // physical keycode is preferred, with a fallback to the logical one. If there is no key at
        // all, the action name itself is returned.
        if (InputMap.HasAction(action))
            foreach (var e in InputMap.ActionGetEvents(action))
                if (e is InputEventKey k)
                    return OS.GetKeycodeString(k.PhysicalKeycode != Key.None ? k.PhysicalKeycode : k.Keycode);
        return action;
    }

    /// <summary>
    /// Reads the scheme each time it is called. _Ready calls it only once, when the hint is built.
    /// </summary>
    static string TouchHint() => Session.Settings.TouchScheme switch
    {
        TouchScheme.Tank => "Left & right pads: drive each track up/down — both up = boost, both down = brake",
        _ => "Stick half: steer + throttle (pull back to brake)   Other half: hold to boost",
    };

    /// <summary>
    /// Creates a white, outlined, scaled readout label at a starting position that _Process later
    /// replaces.
    /// </summary>
    Label Corner(Vector2 pos, int size)
    {
        var l = new Label { Position = pos };
        l.AddThemeFontSizeOverride("font_size", ScaledFontSize(size));
        l.AddThemeColorOverride("font_color", Colors.White);
        l.AddThemeColorOverride("font_outline_color", new Color(0, 0, 0, 0.7f));
        l.AddThemeConstantOverride("outline_size", 4);
        AddChild(l);
        return l;
    }

    /// <summary>
    /// A position of 0 or less blanks the position readout. A route progress of 0 or more replaces
    /// the lap text. The zero-based lap is shown plus one and capped at the total, so lap 3 of 3
    /// shows "Lap 3/3" rather than "4/3". A progress of 0.427 shows "Route 43%".
    /// </summary>
    public void SetStats(float speedKmh, int position, int fieldSize, int lap, int totalLaps, double seconds,
        float routeProgress01 = -1f)
    {
        _speed.Text = $"{speedKmh:0} km/h";
        _position.Text = position > 0 ? $"P{position}/{fieldSize}" : "";
        _lap.Text = routeProgress01 >= 0f
            ? $"Route {Mathf.RoundToInt(Mathf.Clamp(routeProgress01, 0f, 1f) * 100f)}%"
            : $"Lap {Mathf.Min(lap + 1, totalLaps)}/{totalLaps}";
        _timer.Text = FormatTime(seconds);
    }

    /// <summary>The craft's own gauges in one go: survival (fuel, integrity) when the race has it, the
    /// loadout's abilities with their cooldowns and ammo, and the boost charge.</summary>
    public void SetCraftGauges(SurvivalData? survival, in HoverGame.Core.Simulation.CraftState self, CraftLoadout loadout,
        float boostCapacity)
    {
        // Fractions are computed only for positive capacities. A zero capacity gives 0 instead of
        // a division by zero.
        if (survival != null)
            SetSurvival(true,
                survival.FuelCapacity > 0f ? self.Fuel / survival.FuelCapacity : 0f,
                survival.MaxIntegrity > 0f ? self.Integrity / survival.MaxIntegrity : 0f,
                self.Disabled);
        else
            SetSurvival(false, 0f, 0f, false);

        // Either slot type counts as having the ability. The max cooldown comes from the weapon
        // first, then the projectile, then 0. A max of 0 hides that charge bar in SetAbilities.
        bool primary = loadout.Weapon != null || loadout.Projectile != null;
        bool secondary = loadout.Weapon2 != null || loadout.Projectile2 != null;
        SetAbilities(primary, self.WeaponCooldown,
            loadout.Distraction != null, self.DistractionCooldown, self.DistractionAmmo,
            HazardLabel(loadout.Distraction),
            loadout.Weapon?.Cooldown ?? loadout.Projectile?.Cooldown ?? 0f,
            loadout.Distraction?.Cooldown ?? 0f,
            self.WeaponAmmo,
            secondary, self.WeaponCooldown2, self.WeaponAmmo2,
            loadout.Weapon2?.Cooldown ?? loadout.Projectile2?.Cooldown ?? 0f,
            loadout.Perk != null, self.PerkCooldown, self.PerkAmmo, PerkLabel(loadout.Perk),
            loadout.Perk?.Cooldown ?? 0f);
        SetBoostCharge(self.BoostCharge, boostCapacity);
    }

    /// <summary>
    /// Fuel turns red below 20% and hull below 25%. The banner shows the disabled message first,
    /// then out-of-fuel, otherwise nothing.
    /// </summary>
    public void SetSurvival(bool show, float fuel01, float integrity01, bool disabled)
    {
        _gauges.Visible = show;
        if (!show) return;
        fuel01 = Mathf.Clamp(fuel01, 0f, 1f);
        integrity01 = Mathf.Clamp(integrity01, 0f, 1f);
        _fuelFill.Size = new Vector2(GaugeWidth * fuel01, _fuelFill.Size.Y);
        _integrityFill.Size = new Vector2(GaugeWidth * integrity01, _integrityFill.Size.Y);
        _fuelFill.Color = fuel01 < 0.2f ? new Color(0.95f, 0.30f, 0.20f) : new Color(0.95f, 0.78f, 0.20f);
        _integrityFill.Color = integrity01 < 0.25f ? new Color(0.95f, 0.30f, 0.20f) : new Color(0.30f, 0.85f, 0.45f);
        _gaugeBanner.Text = disabled ? "DISABLED — resetting…" : fuel01 <= 0f ? "OUT OF FUEL" : "";
    }

    /// <summary>
    /// Converts the System.Numerics direction into a Godot vector before handing it to the
    /// indicator.
    /// </summary>
    public void SetWind(bool show, System.Numerics.Vector2 dir, float strength01, float gust01)
    {
        _wind.Visible = show;
        if (show) _wind.Set(new Godot.Vector2(dir.X, dir.Y), strength01, gust01);
    }

    /// <summary>
    /// The caller supplies a screen position and rotation. Only the colour choice happens here,
    /// switching between active and warning.
    /// </summary>
    public void SetTeratornMarker(bool show, Vector2 screenPos, float angleRad, bool active)
    {
        _teratornMarker.Visible = show;
        if (!show) return;
        _teratornMarker.Position = screenPos;
        _teratornMarker.Rotation = angleRad;
        _teratornMarker.Color = active ? TeratornMarkerActive : TeratornMarkerWarn;
    }

    /// <summary>
    /// Nothing is updated while the reticle is hidden. Otherwise the position is set and the ready
    /// and animate flags are forwarded.
    /// </summary>
    public void SetLockReticle(bool show, Vector2 screenPos, bool ready, bool animate)
    {
        _lockReticle.Visible = show;
        if (!show) return;
        _lockReticle.Position = screenPos;
        _lockReticle.Set(ready, animate);
    }

    /// <summary>
    /// A bar appears only when its ability exists, has a positive max cooldown and is not out of
    /// ammo. An ammo of 0 means spent, and negative values show no count. With no abilities at all,
    /// the label and every bar are hidden and nothing else runs.
    /// </summary>
    public void SetAbilities(bool hasWeapon, float weaponCooldown, bool hasDistraction, float distractionCooldown,
        int distractionAmmo = -1, string distractionLabel = "SMOKE",
        float weaponMaxCooldown = 0f, float distractionMaxCooldown = 0f,
        int weaponAmmo = -1,
        bool hasWeapon2 = false, float weaponCooldown2 = 0f, int weaponAmmo2 = -1,
        float weaponMaxCooldown2 = 0f,
        bool hasPerk = false, float perkCooldown = 0f, int perkAmmo = -1,
        string perkLabel = "PERK", float perkMaxCooldown = 0f)
    {
        if (!hasWeapon && !hasDistraction && !hasWeapon2 && !hasPerk)
        {
            _abilities.Visible = _weaponChargeBox.Visible = _distractionChargeBox.Visible
                = _weapon2ChargeBox.Visible = _perkChargeBox.Visible = false;
            return;
        }
        _abilities.Visible = true;
        SetCharge(_weaponChargeBox, _weaponCharge, hasWeapon && weaponMaxCooldown > 0f && weaponAmmo != 0,
            weaponCooldown, weaponMaxCooldown, new Color(1f, 0.55f, 0.30f));
        SetCharge(_weapon2ChargeBox, _weapon2Charge, hasWeapon2 && weaponMaxCooldown2 > 0f && weaponAmmo2 != 0,
            weaponCooldown2, weaponMaxCooldown2, new Color(1f, 0.72f, 0.2f));
        SetCharge(_distractionChargeBox, _distractionCharge,
            hasDistraction && distractionMaxCooldown > 0f && distractionAmmo != 0,
            distractionCooldown, distractionMaxCooldown, new Color(0.5f, 0.85f, 1f));
        SetCharge(_perkChargeBox, _perkCharge, hasPerk && perkMaxCooldown > 0f && perkAmmo != 0,
            perkCooldown, perkMaxCooldown, new Color(0.45f, 0.95f, 0.55f));
        // On touch screens the bracketed key names are dropped. FIRE2 never gets a key prefix.
        bool touch = Input.TouchControls.ShouldShow;
        string fireKey = touch ? "" : "[" + KeyFor("use_weapon") + "] ";
        string smokeKey = touch ? "" : "[" + KeyFor("use_distraction") + "] ";
        string perkKey = touch ? "" : "[" + KeyFor("use_perk") + "] ";
        var parts = new List<string>(4);
        if (hasWeapon) parts.Add(AbilityLabel(fireKey + "FIRE", weaponAmmo, weaponCooldown));
        if (hasWeapon2) parts.Add(AbilityLabel("FIRE2", weaponAmmo2, weaponCooldown2));
        if (hasDistraction) parts.Add(AbilityLabel(smokeKey + distractionLabel, distractionAmmo, distractionCooldown));
        if (hasPerk) parts.Add(AbilityLabel(perkKey + perkLabel, perkAmmo, perkCooldown));
        // Joined with three spaces, for example "[F] FIRE ×3 ●   SMOKE 2.1s".
        _abilities.Text = string.Join("   ", parts);
        // The label turns green when at least one ability has finished cooling down and still has
        // ammo. Otherwise it stays dim white.
        bool anyReady = (hasWeapon && weaponCooldown <= 0f && weaponAmmo != 0)
            || (hasWeapon2 && weaponCooldown2 <= 0f && weaponAmmo2 != 0)
            || (hasDistraction && distractionCooldown <= 0f && distractionAmmo != 0)
            || (hasPerk && perkCooldown <= 0f && perkAmmo != 0);
        _abilities.AddThemeColorOverride("font_color", anyReady ? new Color(0.6f, 1f, 0.7f) : new Color(1, 1, 1, 0.7f));
    }

    /// <summary>
    /// Zero ammo reads OUT whatever the cooldown. A positive count is shown with ×, and a negative
    /// count shows no number.
    /// </summary>
    static string AbilityLabel(string name, int ammo, float cooldown)
    {
        if (ammo == 0) return name + " OUT";               // spent: never coming back
        return ammo > 0 ? $"{name} ×{ammo} {ReadyTag(cooldown)}" : $"{name} {ReadyTag(cooldown)}";
    }

    /// <summary>Label a distraction by its effect: mines read as MINE, EMP bursts as EMP,
    /// vortex slicks as VORTEX, anything else as SMOKE.</summary>
    public static string HazardLabel(DistractionEffect d) => d?.Kind switch
    {
        HazardKind.Mine => "MINE",
        HazardKind.Emp => "EMP",
        HazardKind.Vortex => "VORTEX",
        _ => "SMOKE",
    };

    /// <summary>Label a reward perk by its effect.</summary>
    public static string PerkLabel(PerkEffect p) => p?.Kind switch
    {
        PerkKind.Overdrive => "BOOST",
        PerkKind.Cleanse => "CLEANSE",
        PerkKind.Repair => "REPAIR",
        _ => "PERK",
    };

    // "●" once a pickup is ready — the ability word itself brightens too.
    static string ReadyTag(float cooldown) => cooldown <= 0f ? "●" : $"{cooldown:0.0}s";

    public void SetAssist(bool on)
    {
        // The null check allows calls before _Ready has created the label.
        if (_assist != null) _assist.Visible = on;
    }

    public void SetDebug(string text)
    {
        // Null or empty text hides the readout. Null is stored as an empty string.
        _debug.Visible = !string.IsNullOrEmpty(text);
        _debug.Text = text ?? "";
    }

    public void SetBanner(string text, int size = 64, Color? color = null)
    {
        // The font size is re-applied on every call because ShowResults shrinks the shared banner
        // to 28. The default colour is restored when none is given.
        _banner.AddThemeFontSizeOverride("font_size", ScaledFontSize(size));
        _banner.AddThemeColorOverride("font_color", color ?? new Color(1f, 0.95f, 0.6f));
        _banner.Text = text;
    }

    public void SetCoach(string text) => _coach.Text = text;

    public void ShowResults(IReadOnlyList<RaceStanding> standings, bool allFinished, string note = null)
    {
        // The results reuse the centre banner at a smaller size, which stays until the next
        // SetBanner call.
        _banner.AddThemeFontSizeOverride("font_size", ScaledFontSize(28));
        var sb = new System.Text.StringBuilder();
        sb.AppendLine(allFinished ? "RESULTS" : "FINISHED");
        if (!string.IsNullOrEmpty(note)) sb.AppendLine(note);
        foreach (var s in standings)
        {
            // The player is listed as "You" and marked with "> ". Racers who have not finished
            // show their zero-based lap plus one instead of a time.
            string name = s.IsPlayer ? "You" : s.Name;
            string t = s.Finished ? FormatTime(s.Time) : $"lap {s.Lap + 1}";
            string mark = s.IsPlayer ? "> " : "  ";
            sb.AppendLine($"{mark}{s.Position}. {name}  {t}");
        }
        // These footer keys are fixed text rather than looked up through KeyFor.
        sb.Append("\nR: restart    M: menu");
        _banner.Text = sb.ToString();
    }

    public static string FormatTime(double seconds)
    {
        // Splits the total into whole minutes and remaining seconds. For example, 83.4567 gives 1
        // and 23.4567, formatted as "1:23.457".
        int m = (int)(seconds / 60);
        double s = seconds - m * 60;
        return $"{m}:{s:00.000}";
    }

    void BuildRewardsPanel()
    {
        // Starts hidden. _Process positions it only while it is visible.
        _rewards = new PanelContainer { Visible = false, MouseFilter = Control.MouseFilterEnum.Ignore };
        var sb = new StyleBoxFlat
        {
            BgColor = new Color(0.06f, 0.09f, 0.14f, 0.92f), BorderColor = UiTheme.Accent,
            BorderWidthLeft = 1, BorderWidthTop = 1, BorderWidthRight = 1, BorderWidthBottom = 1,
            CornerRadiusTopLeft = 6, CornerRadiusTopRight = 6, CornerRadiusBottomLeft = 6, CornerRadiusBottomRight = 6,
            ContentMarginLeft = 16, ContentMarginRight = 16, ContentMarginTop = 12, ContentMarginBottom = 12,
        };
        _rewards.AddThemeStyleboxOverride("panel", sb);
        _rewardsBox = new VBoxContainer();
        _rewardsBox.AddThemeConstantOverride("separation", 6);
        _rewards.AddChild(_rewardsBox);
        AddChild(_rewards);
    }

    // rows: each line plus its colour. Pass none to hide the panel.
    public void ShowRewards(string title, IReadOnlyList<(string Text, Color Color)> rows)
    {
        // QueueFree removes the old rows at the end of the frame, so the panel is cleared even
        // when the call only hides it. New rows are appended after the old ones and take their
        // place once those are freed.
        foreach (var child in _rewardsBox.GetChildren()) child.QueueFree();
        // An empty list hides the panel instead of showing a title with no rows.
        if (rows.Count == 0)
        {
            _rewards.Visible = false;
            return;
        }
        var head = new Label { Text = title };
        head.AddThemeFontSizeOverride("font_size", ScaledFontSize(22));
        head.AddThemeColorOverride("font_color", new Color(1f, 0.95f, 0.6f));
        _rewardsBox.AddChild(head);
        foreach (var (text, color) in rows)
        {
            var line = new Label { Text = text };
            line.AddThemeFontSizeOverride("font_size", ScaledFontSize(20));
            line.AddThemeColorOverride("font_color", color);
            _rewardsBox.AddChild(line);
        }
        _rewards.Visible = true;
    }

    /// <summary>
    /// Only hides the panel. The rows stay as children until the next ShowRewards frees them.
    /// </summary>
    public void ClearRewards() => _rewards.Visible = false;
}
