using Godot;

namespace HoverGame.Game.Ui;

/// <summary>
/// A PanelContainer that tilts its children as a single unit, pivoting about its
/// own center. This is how a tilted Holo window is built: the frame rotates and
/// everything inside — header, content, rows — is laid out axis-aligned within
/// the rotated rect, so text stays horizontal. The angle is the container's own
/// RotationDegrees ("rotation: 2deg").
/// </summary>
public partial class AngledFrame : PanelContainer
{
    public AngledFrame(float angleDeg, Color border)
    {
        AddThemeStyleboxOverride("panel", UiTheme.NeonPanel(border, 0.62f));
        RotationDegrees = angleDeg;

        // Pivot about the center so the tilt swings both ends evenly.
        Resized += () => PivotOffset = Size / 2;
    }
}
