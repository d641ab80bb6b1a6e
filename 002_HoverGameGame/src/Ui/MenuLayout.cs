using Godot;

namespace HoverGame.Game.Ui;

/// <summary>
/// Shared builder for the vertically scrollable, centered menu layout used by the title and pause
/// screens: a full-coverage ScrollContainer holding a CenterContainer holding a fixed-width VBox.
/// </summary>
public static class MenuLayout
{
    public static VBoxContainer CenteredScroll(Node parent, float width, int separation, out ScrollContainer scroll)
    {
        scroll = new ScrollContainer { HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        scroll.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        parent.AddChild(scroll);

        var center = new CenterContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill, SizeFlagsVertical = Control.SizeFlags.ExpandFill };
        scroll.AddChild(center);

        var box = new VBoxContainer { CustomMinimumSize = new Vector2(width, 0) };
        box.AddThemeConstantOverride("separation", separation);
        center.AddChild(box);
        return box;
    }
}
