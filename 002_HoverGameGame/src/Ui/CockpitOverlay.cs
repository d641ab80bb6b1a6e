using Godot;

namespace HoverGame.Game.Ui;

/// Full-screen cockpit finish above the HUD (`shaders/cockpit.gdshader`):
/// scanlines plus a dark vignette. A SCREEN colour lifts it off the black bg
/// without hurting the render's contrast; mouse ignored, motion off under
/// reduce-motion (then it's a static vignette), invisible if the shader load
/// ever fails.
public partial class CockpitOverlay : ColorRect
{
    private ShaderMaterial? _mat;
    private float _phase;

    public CockpitOverlay()
    {
        MouseFilter = MouseFilterEnum.Ignore;
        Color = Colors.White;                 // SCREEN blend: more on screen = lifted
        var shader = GD.Load<Shader>("res://shaders/cockpit.gdshader");
        if (shader == null) { Visible = false; return; }
        _mat = new ShaderMaterial { Shader = shader };
        _mat.SetShaderParameter("scanline_strength", 0.05f);
        _mat.SetShaderParameter("vignette_strength", 0.42f);
        Material = _mat;
    }

    public override void _Process(double delta)
    {
        if (_mat == null) return;
        if (!Session.Settings.ReduceMotion) _phase += (float)delta * 0.01f;
        _mat.SetShaderParameter("scanline_phase", _phase);
    }
}
