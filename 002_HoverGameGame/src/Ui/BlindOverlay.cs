using System.Runtime.CompilerServices;
using Godot;

namespace HoverGame.Game.Ui;

/// <summary>
/// The hit while dazed: a white flash that fades from strong to none over the early part of the blind, plus a dark
/// dim held at full through roughly the first half of the hit and lifting as the player recovers. A pulse renews it,
/// resetting both curves. The <see cref="HudLost"/> flag lets the caller hide the HUD too.
/// </summary>
public sealed partial class BlindOverlay : CanvasLayer
{
    private ColorRect _flash = null!;
    private ColorRect _vignette = null!;
    private float _duration = 1f;
    private float _last;
    public bool HudLost { get; private set; }

    public override void _Ready()
    {
        this.Layer = 90;
        _vignette = new ColorRect { Color = new Color(0, 0, 0, 0), MouseFilter = Control.MouseFilterEnum.Ignore };
        _vignette.SetAnchorsPreset(Control.LayoutPreset.FullRect, false);
        AddChild(_vignette);
        _flash = new ColorRect { Color = new Color(1, 1, 1, 0), MouseFilter = Control.MouseFilterEnum.Ignore };
        _flash.SetAnchorsPreset(Control.LayoutPreset.FullRect, false);
        AddChild(_flash);
    }

    /// <summary>Track the player's remaining blind time (seconds); renews the curve when the timer is topped up.</summary>
    public void Update(float blindTimer)
    {
        if (blindTimer > _last + 0.25f) _duration = Mathf.Max(blindTimer, 0.25f); // pulse renewed - restart the curve
        _last = blindTimer;

        if (blindTimer <= 0f)
        {
            _flash.Color = new Color(1, 1, 1, 0);
            _vignette.Color = new Color(0, 0, 0, 0);
            HudLost = false;
            return;
        }

        float t = Mathf.Clamp(blindTimer / _duration, 0f, 1f); // 1 at hit, 0 clear
        bool reduced = Session.Settings.ReduceMotion;
        // Flash: strong for the first ~35% of the hit, fading to nothing.
        float flash = reduced ? 0f : Mathf.Clamp((t - 0.65f) / 0.35f, 0f, 1f) * 0.95f;
        _flash.Color = new Color(1, 1, 1, flash);
        // Dim: full for the first ~55% of the hit, then lifting as the player recovers.
        float v = Mathf.Clamp(t * 2.2f, 0f, 1f) * (reduced ? 0.65f : 0.8f);
        _vignette.Color = new Color(0, 0, 0, v);
        HudLost = true;
    }
}
