/*
 * A full-screen touch overlay that holds one TouchInputScheme child (tank or stick, chosen from
 * Session.Settings) and three hidden ability buttons anchored to a bottom corner. Throttle, steer,
 * boost and brake pass straight through from the scheme. Each ability flag is true only while its
 * button is both visible and held. RefreshSettings re-reads the scheme's values and re-lays the
 * buttons, but a change of scheme type is picked up only by BuildScheme.
 */
using Godot;
using HoverGame.Core.Settings;

namespace HoverGame.Game.Input;

/// <summary>
/// Thumb-UI overlay: an input scheme plus fire/smoke/perk buttons, re-laid out
/// when settings change. Outputs Throttle/Steer/Boost/Brake + ability taps.
/// </summary>
public partial class TouchControls : Control
{
    /// <summary>
    /// Assigned in _Ready through BuildScheme. The null-conditional getters return 0 or false until
    /// then.
    /// </summary>
    private TouchInputScheme _scheme = null!;
    private Button? _weaponButton, _distractionButton, _perkButton;

    /// <summary>
    /// The overlay also appears when the project's mouse-to-touch emulation setting is on, not only
    /// on real touchscreens.
    /// </summary>
    public static bool ShouldShow => DisplayServer.IsTouchscreenAvailable()
        || (bool)ProjectSettings.GetSetting("input_devices/pointing/emulate_touch_from_mouse", false);

    public float Throttle => _scheme?.Throttle ?? 0f;
    public float Steer => _scheme?.Steer ?? 0f;
    public bool Boost => _scheme?.Boost ?? false;
    public bool Brake => _scheme?.Brake ?? false;
    public bool UseWeapon => _weaponButton is { Visible: true, ButtonPressed: true };
    public bool UseDistraction => _distractionButton is { Visible: true, ButtonPressed: true };
    public bool UsePerk => _perkButton is { Visible: true, ButtonPressed: true };

    public override void _Ready()
    {
        SetAnchorsPreset(LayoutPreset.FullRect);
        // Ignore stops the full-rect overlay itself from consuming input. The ability buttons set
        // Stop on themselves so they still receive presses.
        MouseFilter = MouseFilterEnum.Ignore;
        Visible = ShouldShow;
        BuildScheme();
        BuildAbilityButtons();
    }

    /// <summary>Shows/hides ability buttons and sets their labels (per vehicle).</summary>
    public void ShowAbilities(bool weapon, bool distraction, string distractionLabel = "SMOKE",
        bool perk = false, string perkLabel = "PERK")
    {
        if (_weaponButton != null) _weaponButton.Visible = weapon;
        if (_distractionButton != null)
        {
            _distractionButton.Visible = distraction;
            _distractionButton.Text = distractionLabel;
        }
        if (_perkButton != null)
        {
            _perkButton.Visible = perk;
            _perkButton.Text = perkLabel;
        }
    }

    // Ability buttons: bottom corner, mirrored by handedness, re-laid out with
    // settings so they follow the touch scale.
    private const float AbilityW = 172f;
    private const float AbilityH = 90f;

    private void BuildAbilityButtons()
    {
        _weaponButton = MakeAbilityButton("FIRE");
        _distractionButton = MakeAbilityButton("SMOKE");
        _perkButton = MakeAbilityButton("PERK");
        LayoutAbilityButtons();
    }

    private Button MakeAbilityButton(string label)
    {
        var b = new Button { Text = label, Visible = false, MouseFilter = MouseFilterEnum.Stop };
        AddChild(b);
        return b;
    }

    private void LayoutAbilityButtons()
    {
        // Example: a scale of 1.5 gives 258×135 buttons, a 48 inset, a 24 gap and a font size of
        // 42. Scale is clamped to 0.7..2.
        float scale = Mathf.Clamp(Session.Settings.TouchScale, 0.7f, 2f);
        float aw = AbilityW * scale, ah = AbilityH * scale, inset = 32f * scale, gap = 16f * scale;
        int font = Mathf.RoundToInt(28f * scale);
        // A LeftHanded setting places the buttons in the bottom-right corner.
        bool onRight = Session.Settings.TouchHandedness == Handedness.LeftHanded;
        // Fire and perk sit side by side; smoke stacks above fire.
        static void Place(Button? b, float inset, float bottom, bool onRight,
            float w, float h, int font)
        {
            if (b == null) return;
            b.SetAnchorsPreset(onRight ? LayoutPreset.BottomRight : LayoutPreset.BottomLeft);
            if (onRight)
            {
                b.OffsetRight = -inset;
                b.OffsetLeft = -inset - w;
            }
            else
            {
                b.OffsetLeft = inset;
                b.OffsetRight = inset + w;
            }
            // Offsets are measured from the bottom anchor, so they are negative. The button's
            // bottom edge sits "bottom" pixels up and its top edge a further h pixels above that.
            b.OffsetBottom = -bottom;
            b.OffsetTop = -bottom - h;
            b.AddThemeFontSizeOverride("font_size", font);
        }
        Place(_weaponButton, inset, inset, onRight, aw, ah, font);
        Place(_distractionButton, inset, inset + ah + gap, onRight, aw, ah, font);
        // The perk button is pushed inward from the corner by one button width plus the gap, so it
        // sits beside the fire button.
        Place(_perkButton, inset + aw + gap, inset, onRight, aw, ah, font);
    }

    public void BuildScheme()
    {
        // QueueFree defers removal, so the old scheme stays in the tree until the end of the frame
        // while the new one is added at once.
        _scheme?.QueueFree();
        _scheme = Session.Settings.TouchScheme == TouchScheme.Tank
            ? new TankScheme()
            : new StickScheme();
        AddChild(_scheme);
    }

    public void RefreshSettings()
    {
        _scheme?.RefreshSettings();
        // The layout is rerun because TouchScale or handedness may have changed.
        LayoutAbilityButtons();
    }
}
