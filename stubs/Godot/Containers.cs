/*
 * Stand-in for the Godot engine: the container controls. There is no layout engine: a container
 * keeps its settings and its children keep the sizes and places the code gives them.
 */
namespace Godot;

public partial class Container : Control
{
    public Container() => MouseFilter = MouseFilterEnum.Pass;
}

public partial class BoxContainer : Container
{
    public enum AlignmentMode : long { Begin, Center, End }
    public AlignmentMode Alignment { get; set; }
}

public partial class VBoxContainer : BoxContainer
{
}

public partial class HBoxContainer : BoxContainer
{
}

public partial class GridContainer : Container
{
    public int Columns { get; set; } = 1;
}

public partial class MarginContainer : Container
{
}

public partial class PanelContainer : Container
{
}

public partial class ScrollContainer : Container
{
    public enum ScrollMode : long { Disabled, Auto, ShowAlways, ShowNever, Reserve }
    public ScrollMode HorizontalScrollMode { get; set; } = ScrollMode.Auto;
}

public partial class SubViewportContainer : Container
{
    public bool Stretch { get; set; }
}
