/*
 * Stand-in for the Godot engine: CanvasItem, CanvasLayer, Control and the plain controls (labels,
 * buttons, text fields, lists, ranges, pictures, 2D shapes, dialogs). Nothing is drawn. A control
 * keeps what the code sets, works out its rect from its anchors and offsets, and raises its signals
 * when its state changes through its own members or through input handed to it by the GUI.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public partial class CanvasItem : Node
{
    public enum TextureFilterEnum : long
    {
        ParentNode, Nearest, Linear, NearestWithMipmaps, LinearWithMipmaps, NearestWithMipmapsAnisotropic,
        LinearWithMipmapsAnisotropic, Max
    }

    internal CanvasItem() { }
    public class SignalName { }
    bool _visible = true, _drawing;

    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value) return;
            _visible = value;
            Changed(this);
        }
    }

    // VisibilityChanged reaches the item and every shown canvas item below it; a hidden control
    // loses the focus.
    internal static void Changed(Node n)
    {
        if (n is CanvasItem c) c.VisibilityChanged?.Invoke();
        if (n is Control f && f.HasFocus() && !f.IsVisibleInTree()) f.ReleaseFocus();
        foreach (var k in n.GetChildren())
            if (k is CanvasItem { Visible: true }) Changed(k);
    }

    public Color Modulate { get; set; } = new(1, 1, 1);
    public Color SelfModulate { get; set; } = new(1, 1, 1);
    public int ZIndex { get; set; }
    public bool TopLevel { get; set; }
    public TextureFilterEnum TextureFilter { get; set; }
    public Material Material { get; set; }
    public event Action Draw, VisibilityChanged;
    public virtual void _Draw() { }
    public void Show() => Visible = true;
    public void Hide() => Visible = false;
    public Rect2 GetViewportRect() => GetViewport().GetVisibleRect();

    // Visible itself and up through the parent canvas items to the canvas layer, if any.
    public bool IsVisibleInTree()
    {
        if (!IsInsideTree()) return false;
        for (Node n = this; n != null; n = n.GetParent())
        {
            if (n is CanvasItem c && !c.Visible) return false;
            if (n is CanvasLayer l) return l.Visible;
        }
        return true;
    }

    // Nothing is rendered: a redraw runs the drawing code once, at once.
    public void QueueRedraw()
    {
        if (_drawing || !IsInsideTree()) return;
        _drawing = true;
        try { _Draw(); Draw?.Invoke(); }
        finally { _drawing = false; }
    }
}

public partial class CanvasLayer : Node
{
    bool _visible = true;
    public int Layer { get; set; } = 1;
    public Vector2 Offset { get; set; }

    public bool Visible
    {
        get => _visible;
        set
        {
            if (_visible == value) return;
            _visible = value;
            VisibilityChanged?.Invoke();
            CanvasItem.Changed(this);
        }
    }

    public event Action VisibilityChanged;
    public void Show() => Visible = true;
    public void Hide() => Visible = false;
}

public partial class Control : CanvasItem
{
    public enum CursorShape : long
    {
        Arrow, Ibeam, PointingHand, Cross, Wait, Busy, Drag, CanDrop, Forbidden, Vsize, Hsize, Bdiagsize, Fdiagsize, Move,
        Vsplit, Hsplit, Help
    }

    public enum FocusModeEnum : long { None, Click, All }
    public enum GrowDirection : long { Begin, End, Both }

    public enum LayoutPreset : long
    {
        TopLeft, TopRight, BottomLeft, BottomRight, CenterLeft, CenterTop, CenterRight, CenterBottom, Center, LeftWide,
        TopWide, RightWide, BottomWide, VcenterWide, HcenterWide, FullRect
    }

    public enum LayoutPresetMode : long { Minsize, KeepWidth, KeepHeight, KeepSize }
    public enum MouseFilterEnum : long { Stop, Pass, Ignore }

    [Flags]
    public enum SizeFlags : long { ShrinkBegin = 0, Fill = 1, Expand = 2, ExpandFill = 3, ShrinkCenter = 4, ShrinkEnd = 8 }

    public delegate void GuiInputEventHandler(InputEvent @event);
    public new class SignalName : CanvasItem.SignalName { }

    /// <summary>
    /// Focus, hover and the drag preview are each one control shared by every viewport in this
    /// stub, whereas Godot keeps a focus owner and a hovered control per viewport.
    /// </summary>
    internal static Control Focused, Hovered, DragPreview;
    readonly Dictionary<string, object> _overrides = new();

    public float AnchorLeft { get; set; }
    public float AnchorTop { get; set; }
    public float AnchorRight { get; set; }
    public float AnchorBottom { get; set; }
    public float OffsetLeft { get; set; }
    public float OffsetTop { get; set; }
    public float OffsetRight { get; set; }
    public float OffsetBottom { get; set; }
    public GrowDirection GrowHorizontal { get; set; } = GrowDirection.End;
    public GrowDirection GrowVertical { get; set; } = GrowDirection.End;
    public Vector2 CustomMinimumSize { get; set; }
    public bool ClipContents { get; set; }
    public float Rotation { get; set; }
    public Vector2 Scale { get; set; } = new(1, 1);
    public Vector2 PivotOffset { get; set; }
    public SizeFlags SizeFlagsHorizontal { get; set; } = SizeFlags.Fill;
    public SizeFlags SizeFlagsVertical { get; set; } = SizeFlags.Fill;
    public string TooltipText { get; set; } = "";
    public FocusModeEnum FocusMode { get; set; }
    public MouseFilterEnum MouseFilter { get; set; }
    public CursorShape MouseDefaultCursorShape { get; set; }
    public Theme Theme { get; set; }
    public event Action Resized, MouseEntered, MouseExited, FocusEntered, FocusExited;
    public event GuiInputEventHandler GuiInput;

    Vector2 ParentSize() =>
        GetParent() is Control p ? p.Size : IsInsideTree() ? GetViewport().GetVisibleRect().Size : Vector2.Zero;

    Vector2 Raw(Vector2 p) =>
        new((AnchorRight - AnchorLeft) * p.X + OffsetRight - OffsetLeft, (AnchorBottom - AnchorTop) * p.Y + OffsetBottom - OffsetTop);

    public Vector2 Size
    {
        get
        {
            Vector2 r = Raw(ParentSize()), m = GetCombinedMinimumSize();
            return new(Math.Max(r.X, m.X), Math.Max(r.Y, m.Y));
        }
        set
        {
            Vector2 old = Size, r = Raw(ParentSize());
            OffsetRight += value.X - r.X;
            OffsetBottom += value.Y - r.Y;
            // Resized comes only from this setter here; changing the offsets, the anchors or the
            // parent's size changes Size without raising it, while Godot raises resized whenever
            // the control's size changes.
            if (Size != old) Resized?.Invoke();
        }
    }

    // Where the anchors and offsets put the top-left corner; a control held wider by its minimum
    // size grows the way its grow directions say.
    public Vector2 Position
    {
        get
        {
            Vector2 p = ParentSize(), r = Raw(p), s = Size;
            return new(AnchorLeft * p.X + OffsetLeft - Grow(GrowHorizontal, s.X - r.X), AnchorTop * p.Y + OffsetTop - Grow(GrowVertical, s.Y - r.Y));
        }
        set
        {
            var d = value - Position;
            OffsetLeft += d.X;
            OffsetRight += d.X;
            OffsetTop += d.Y;
            OffsetBottom += d.Y;
        }
    }

    static float Grow(GrowDirection g, float extra) => g == GrowDirection.Begin ? extra : g == GrowDirection.Both ? extra / 2 : 0;

    public Vector2 GlobalPosition
    {
        // Only the parents' positions add up here; Godot takes the global position from the full
        // canvas transform, so a parent's Rotation or Scale, or a CanvasLayer Offset, would move
        // the control there but not here.
        get => GetParent() is Control p && !TopLevel ? p.GlobalPosition + Position : Position;
        set => Position += value - GlobalPosition;
    }

    public Rect2 GetRect() => Rect(Position);
    public Rect2 GetGlobalRect() => Rect(GlobalPosition);
    Rect2 Rect(Vector2 p) => new(p.X, p.Y, Size.X, Size.Y);
    public virtual Vector2 _GetMinimumSize() => Vector2.Zero;
    public Vector2 GetMinimumSize() => _GetMinimumSize();

    public Vector2 GetCombinedMinimumSize()
    {
        var m = GetMinimumSize();
        return new(Math.Max(m.X, CustomMinimumSize.X), Math.Max(m.Y, CustomMinimumSize.Y));
    }

    public void ResetSize() => Size = Vector2.Zero;

    static readonly float[] PL = { 0, 1, 0, 1, 0, .5f, 1, .5f, .5f, 0, 0, 1, 0, .5f, 0, 0 },
        PT = { 0, 0, 1, 1, .5f, 0, .5f, 1, .5f, 0, 0, 0, 1, 0, .5f, 0 },
        PR = { 0, 1, 0, 1, 0, .5f, 1, .5f, .5f, 0, 1, 1, 1, .5f, 1, 1 },
        PB = { 0, 0, 1, 1, .5f, 0, .5f, 1, .5f, 1, 0, 1, 1, 1, .5f, 1 };

    // Only the anchors move; the offsets stay as they are.
    public void SetAnchorsPreset(LayoutPreset preset, bool keepOffsets = false)
    {
        int i = (int)preset;
        (AnchorLeft, AnchorTop, AnchorRight, AnchorBottom) = (PL[i], PT[i], PR[i], PB[i]);
    }

    public void SetAnchorsAndOffsetsPreset(LayoutPreset preset, LayoutPresetMode resizeMode = LayoutPresetMode.Minsize, int margin = 0)
    {
        var s = resizeMode == LayoutPresetMode.Minsize ? GetCombinedMinimumSize() : Size;
        SetAnchorsPreset(preset);
        (OffsetLeft, OffsetRight) = Place(AnchorLeft, AnchorRight, s.X, margin);
        (OffsetTop, OffsetBottom) = Place(AnchorTop, AnchorBottom, s.Y, margin);
    }

    static (float, float) Place(float a, float b, float size, int m) =>
        a != b ? (m, -m) : a == 0 ? (m, m + size) : a == 1 ? (-m - size, -m) : (-size / 2, size / 2);

    public bool HasFocus() => Focused == this;

    /// <summary>
    /// Any control takes the focus here, whatever its FocusMode and even outside the tree, while
    /// Godot's GrabFocus does nothing for a control whose FocusMode is None or that is not inside
    /// the tree.
    /// </summary>
    public void GrabFocus()
    {
        if (Focused == this) return;
        var old = Focused;
        Focused = this;
        old?.FocusExited?.Invoke();
        FocusEntered?.Invoke();
    }

    public void ReleaseFocus()
    {
        if (Focused != this) return;
        Focused = null;
        FocusExited?.Invoke();
    }

    public void AddThemeColorOverride(StringName name, Color color) => _overrides["color/" + name] = color;
    public void AddThemeConstantOverride(StringName name, int constant) => _overrides["constant/" + name] = constant;
    public void AddThemeFontSizeOverride(StringName name, int fontSize) => _overrides["font_size/" + name] = fontSize;
    public void AddThemeFontOverride(StringName name, Font font) => _overrides["font/" + name] = font;
    public void AddThemeStyleboxOverride(StringName name, StyleBox stylebox) => _overrides["stylebox/" + name] = stylebox;
    public Color GetThemeColor(StringName name, StringName themeType = null) => Look("color", name, themeType, new Color());
    public int GetThemeConstant(StringName name, StringName themeType = null) => Look("constant", name, themeType, 0);
    public int GetThemeFontSize(StringName name, StringName themeType = null) => Look("font_size", name, themeType, 16);
    public Font GetThemeFont(StringName name, StringName themeType = null) => Look<Font>("font", name, themeType, null);
    public StyleBox GetThemeStylebox(StringName name, StringName themeType = null) => Look<StyleBox>("stylebox", name, themeType, null);

    // The control's own override, else the nearest theme up the tree for the type (the class by default).
    T Look<T>(string kind, string name, string type, T fallback)
    {
        if (type == null && _overrides.TryGetValue(kind + "/" + name, out var o)) return (T)o;
        type ??= GetClass();
        for (Node n = this; n != null; n = n.GetParent())
            if (n is Control { Theme: { } t } && t.Items.TryGetValue($"{kind}/{type}/{name}", out var v)) return (T)v;
        // With no override and no theme item up the tree, the caller's fallback comes back: 16 for
        // a font size, 0 for a constant, a color with every channel 0, and null for a font or
        // stylebox. Godot would go on to the project and built-in default themes.
        return fallback;
    }

    public virtual void _GuiInput(InputEvent @event) { }
    public virtual Variant _GetDragData(Vector2 atPosition) => default;
    public virtual bool _CanDropData(Vector2 atPosition, Variant data) => false;
    public virtual void _DropData(Vector2 atPosition, Variant data) { }
    public void SetDragPreview(Control control) => DragPreview = control;

    public void AcceptEvent()
    {
        if (IsInsideTree()) GetViewport().SetInputAsHandled();
    }

    // The GUI part of input handling: key events go to the focused control, mouse events to the
    // topmost control under the pointer; a control gets GuiInput, then _GuiInput, and the event
    // passes up to the parents until one accepts it, and for the mouse until a control stops it.
    internal static void Gui(InputEvent e, List<Node> nodes, Viewport vp)
    {
        Control c;
        if (e is InputEventMouse m)
        {
            c = nodes.OfType<Control>().LastOrDefault(k => k.MouseFilter != MouseFilterEnum.Ignore && k.Hit(m.Position));
            if (e is InputEventMouseMotion && c != Hovered)
            {
                var old = Hovered;
                Hovered = c;
                if (IsInstanceValid(old)) old.MouseExited?.Invoke();
                c?.MouseEntered?.Invoke();
            }
            if (e is InputEventMouseButton { Pressed: true } && c != null && c.FocusMode != FocusModeEnum.None) c.GrabFocus();
        }
        else c = IsInstanceValid(Focused) && Focused.IsVisibleInTree() ? Focused : null;
        for (; c != null && !vp.IsInputHandled(); c = c.GetParent() as Control)
        {
            var ev = e is InputEventMouse mm ? mm.At(c.GlobalPosition) : e;
            c.GuiInput?.Invoke(ev);
            if (!vp.IsInputHandled()) c._GuiInput(ev);
            if (e is InputEventMouse && c.MouseFilter == MouseFilterEnum.Stop)
            {
                vp.SetInputAsHandled();
                break;
            }
        }
    }

    bool Hit(Vector2 p)
    {
        if (!IsVisibleInTree()) return false;
        // The hit box is the unrotated, unscaled rect at GlobalPosition, so Rotation and Scale do
        // not change what the pointer hits here, as they do in Godot.
        Vector2 o = GlobalPosition, s = Size;
        return p.X >= o.X && p.Y >= o.Y && p.X < o.X + s.X && p.Y < o.Y + s.Y;
    }
}

public partial class Panel : Control
{
}

public partial class HSeparator : Separator
{
}

public partial class Separator : Control
{
    internal Separator() { }
}

public partial class Label : Control
{
    public Label() => MouseFilter = MouseFilterEnum.Ignore;
    public string Text { get; set; } = "";
    public HorizontalAlignment HorizontalAlignment { get; set; }
    public VerticalAlignment VerticalAlignment { get; set; }
    public TextServer.AutowrapMode AutowrapMode { get; set; }
}

public partial class BaseButton : Control
{
    public delegate void ToggledEventHandler(bool toggledOn);

    public new class SignalName : Control.SignalName
    {
        public static readonly StringName Pressed = "pressed", Toggled = "toggled";
    }

    bool _pressed;
    public BaseButton() => FocusMode = FocusModeEnum.All;
    public bool Disabled { get; set; }
    public bool ToggleMode { get; set; }
    public event Action Pressed, ButtonDown, ButtonUp;
    public event ToggledEventHandler Toggled;
    public bool IsPressed() => _pressed;

    // Only a toggle button keeps a pressed state; changing it raises Toggled.
    public bool ButtonPressed
    {
        get => _pressed;
        set
        {
            if (!ToggleMode || _pressed == value) return;
            _pressed = value;
            Toggled?.Invoke(value);
        }
    }

    // A left click (on release) presses the button; Enter or Space does when it has the focus.
    public override void _GuiInput(InputEvent @event)
    {
        bool click = @event is InputEventMouseButton { ButtonIndex: MouseButton.Left } b;
        bool key = @event is InputEventKey { Keycode: Key.Enter or Key.KpEnter or Key.Space, Echo: false };
        if (Disabled || !(click || key)) return;
        AcceptEvent();
        if (@event.IsPressed())
        {
            ButtonDown?.Invoke();
            return;
        }
        ButtonUp?.Invoke();
        ButtonPressed = !_pressed;
        Pressed?.Invoke();
    }
}

public partial class Button : BaseButton
{
    public new class SignalName : BaseButton.SignalName { }
    public string Text { get; set; } = "";
    public HorizontalAlignment Alignment { get; set; } = HorizontalAlignment.Center;
}

public partial class CheckBox : Button
{
    public CheckBox() => ToggleMode = true;
}

public partial class LineEdit : Control
{
    public delegate void TextChangedEventHandler(string newText);
    public delegate void TextSubmittedEventHandler(string newText);

    public new class SignalName : Control.SignalName
    {
        public static readonly StringName TextChanged = "text_changed", TextSubmitted = "text_submitted";
    }

    bool _editing;
    public LineEdit() => FocusMode = FocusModeEnum.All;
    public string Text { get; set; } = "";
    public string PlaceholderText { get; set; } = "";
    public int MaxLength { get; set; }
    public bool Editable { get; set; } = true;
    public bool Secret { get; set; }
    public string SecretCharacter { get; set; } = "•";
    public bool ContextMenuEnabled { get; set; } = true;
    public int CaretColumn { get; set; }
    public event TextChangedEventHandler TextChanged;
    public event TextSubmittedEventHandler TextSubmitted;
    public bool IsEditing() => _editing;

    public void Edit()
    {
        GrabFocus();
        _editing = true;
    }

    public void Clear()
    {
        Text = "";
        CaretColumn = 0;
        TextChanged?.Invoke(Text);
    }

    public void InsertTextAtCaret(string text)
    {
        int at = Math.Clamp(CaretColumn, 0, Text.Length);
        if (MaxLength > 0) text = text[..Math.Max(0, Math.Min(text.Length, MaxLength - Text.Length))];
        if (text.Length == 0) return;
        Text = Text.Insert(at, text);
        CaretColumn = at + text.Length;
        TextChanged?.Invoke(Text);
    }

    // Typing at the caret, Backspace, and Enter to submit.
    public override void _GuiInput(InputEvent @event)
    {
        // Only Enter, Backspace and printable keys are handled; the arrow keys, Delete, selection
        // and Ctrl shortcuts pass unaccepted here, whereas Godot's LineEdit acts on them.
        if (!Editable || @event is not InputEventKey { Pressed: true } k) return;
        _editing = true;
        int at = Math.Clamp(CaretColumn, 0, Text.Length);
        if (k.Keycode is Key.Enter or Key.KpEnter) TextSubmitted?.Invoke(Text);
        else if (k.Keycode == Key.Backspace && at > 0)
        {
            Text = Text.Remove(at - 1, 1);
            CaretColumn = at - 1;
            TextChanged?.Invoke(Text);
        }
        else if (k.Unicode >= 32 && !k.CtrlPressed) InsertTextAtCaret(char.ConvertFromUtf32((int)k.Unicode));
        else return;
        AcceptEvent();
    }
}

public partial class OptionButton : Button
{
    public delegate void ItemSelectedEventHandler(long index);

    public new class SignalName : Button.SignalName
    {
        public static readonly StringName ItemSelected = "item_selected";
    }

    readonly List<(string Text, int Id)> _items = new();
    int _selected = -1;
    public event ItemSelectedEventHandler ItemSelected;
    public int ItemCount => _items.Count;

    // Selecting by code shows the item's text and raises nothing.
    public int Selected
    {
        get => _selected;
        set => Select(value);
    }

    public void AddItem(string label, int id = -1)
    {
        _items.Add((label, id < 0 ? _items.Count : id));
        if (_selected < 0) Select(0);
    }

    public void Select(int idx)
    {
        _selected = idx >= 0 && idx < _items.Count ? idx : -1;
        Text = _selected < 0 ? "" : _items[_selected].Text;
    }

    public string GetItemText(int idx) => _items[idx].Text;
    public int GetSelectedId() => _selected < 0 ? -1 : _items[_selected].Id;

    public void Clear()
    {
        _items.Clear();
        Select(-1);
    }
}

public partial class ItemList : Control
{
    public enum SelectModeEnum : long { Single, Multi, Toggle }
    public delegate void ItemSelectedEventHandler(long index);
    public delegate void ItemActivatedEventHandler(long index);

    public new class SignalName : Control.SignalName
    {
        public static readonly StringName ItemSelected = "item_selected", ItemActivated = "item_activated";
    }

    sealed class Item
    {
        public string Text;
        public bool Selectable, Selected;
        public Variant Meta;
    }

    readonly List<Item> _items = new();
    public ItemList() => FocusMode = FocusModeEnum.All;
    public SelectModeEnum SelectMode { get; set; }
    public int ItemCount => _items.Count;
    public event ItemSelectedEventHandler ItemSelected;
    public event ItemActivatedEventHandler ItemActivated;

    public int AddItem(string text, Texture2D icon = null, bool selectable = true)
    {
        _items.Add(new Item { Text = text, Selectable = selectable });
        return _items.Count - 1;
    }

    public void Clear() => _items.Clear();
    public string GetItemText(int idx) => _items[idx].Text;
    public void SetItemMetadata(int idx, Variant metadata) => _items[idx].Meta = metadata;
    public Variant GetItemMetadata(int idx) => _items[idx].Meta;
    public bool IsSelected(int idx) => _items[idx].Selected;
    public int[] GetSelectedItems() => Enumerable.Range(0, _items.Count).Where(i => _items[i].Selected).ToArray();
    public void Deselect(int idx) => _items[idx].Selected = false;

    public void DeselectAll()
    {
        foreach (var i in _items) i.Selected = false;
    }

    // Selecting by code raises nothing.
    public void Select(int idx, bool single = true)
    {
        if (single || SelectMode == SelectModeEnum.Single) DeselectAll();
        _items[idx].Selected = true;
    }

    // Up and Down move the selection (raising ItemSelected), Enter activates the selected item.
    public override void _GuiInput(InputEvent @event)
    {
        // Only key presses act here, and a click on an item selects nothing, whereas Godot's
        // ItemList selects the clicked item and raises ItemSelected, or ItemActivated on a double
        // click.
        if (@event is not InputEventKey { Pressed: true } k || _items.Count == 0) return;
        int cur = GetSelectedItems().DefaultIfEmpty(-1).First();
        if (k.Keycode is Key.Enter or Key.KpEnter)
        {
            if (cur >= 0) ItemActivated?.Invoke(cur);
        }
        else if (k.Keycode is Key.Up or Key.Down)
        {
            int n = Math.Clamp(cur + (k.Keycode == Key.Up ? -1 : 1), 0, _items.Count - 1);
            if (n == cur || !_items[n].Selectable) return;
            Select(n);
            ItemSelected?.Invoke(n);
        }
        else return;
        AcceptEvent();
    }
}

public partial class Range : Control
{
    public delegate void ValueChangedEventHandler(double value);

    public new class SignalName : Control.SignalName
    {
        public static readonly StringName ValueChanged = "value_changed";
    }

    double _min, _max = 100, _value;
    public double Step { get; set; } = 0.01;
    public event ValueChangedEventHandler ValueChanged;
    public event Action Changed;

    public double MinValue
    {
        get => _min;
        set { _min = value; _value = Fit(_value); Changed?.Invoke(); }
    }

    public double MaxValue
    {
        get => _max;
        set { _max = value; _value = Fit(_value); Changed?.Invoke(); }
    }

    // Snapped to the step and kept within the range; a change raises ValueChanged.
    public double Value
    {
        get => _value;
        set
        {
            value = Fit(value);
            if (value == _value) return;
            _value = value;
            ValueChanged?.Invoke(value);
        }
    }

    double Fit(double v)
    {
        if (Step > 0) v = Math.Round((v - _min) / Step) * Step + _min;
        return Math.Max(_min, Math.Min(v, _max));
    }
}

public partial class Slider : Range
{
    internal Slider()
    {
        Step = 1;
        FocusMode = FocusModeEnum.All;
    }
}

public partial class HSlider : Slider
{
}

public partial class ProgressBar : Range
{
    public bool ShowPercentage { get; set; } = true;
}

public partial class TextureProgressBar : Range
{
    public enum FillModeEnum : long
    {
        LeftToRight, RightToLeft, TopToBottom, BottomToTop, Clockwise, CounterClockwise, BilinearLeftAndRight,
        BilinearTopAndBottom, ClockwiseAndCounterClockwise
    }

    public int FillMode { get; set; }
    public Texture2D TextureUnder { get; set; }
    public Texture2D TextureProgress { get; set; }
}

public partial class TextureRect : Control
{
    public enum ExpandModeEnum : long { KeepSize, IgnoreSize, FitWidth, FitWidthProportional, FitHeight, FitHeightProportional }
    public enum StretchModeEnum : long { Scale, Tile, Keep, KeepCentered, KeepAspect, KeepAspectCentered, KeepAspectCovered }

    public Texture2D Texture { get; set; }
    public ExpandModeEnum ExpandMode { get; set; }
    public StretchModeEnum StretchMode { get; set; }
}

public partial class ColorRect : Control
{
    public Color Color { get; set; } = new(1, 1, 1);
}

public partial class Node2D : CanvasItem
{
    public Vector2 Position { get; set; }
    public float Rotation { get; set; }
    public Vector2 Scale { get; set; } = new(1, 1);

    public Vector2 GlobalPosition
    {
        // As with Control, only the parents' positions are summed; Godot applies a parent's
        // Rotation and Scale when it works out the global position.
        get => GetParent() is Node2D p && !TopLevel ? p.GlobalPosition + Position : Position;
        set => Position += value - GlobalPosition;
    }
}

public partial class Polygon2D : Node2D
{
    public Color Color { get; set; } = new(1, 1, 1);
    public Vector2[] Polygon { get; set; } = Array.Empty<Vector2>();
    public bool Antialiased { get; set; }
}

public partial class Line2D : Node2D
{
    public Vector2[] Points { get; set; } = Array.Empty<Vector2>();
    public float Width { get; set; } = 10;
    public Color DefaultColor { get; set; } = new(1, 1, 1);
    public bool Antialiased { get; set; }
}

public partial class AcceptDialog : Window
{
    Button _ok;
    public string DialogText { get; set; } = "";
    public event Action Confirmed;

    // Pressing the OK button confirms the dialog.
    public Button GetOkButton()
    {
        if (_ok != null) return _ok;
        _ok = new Button { Text = "OK" };
        // The button only raises Confirmed here; Godot's dialog also hides itself on OK, because
        // its hide-on-OK setting is on by default.
        _ok.Pressed += () => Confirmed?.Invoke();
        return _ok;
    }
}

public partial class ConfirmationDialog : AcceptDialog
{
}
