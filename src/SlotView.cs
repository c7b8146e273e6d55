/*
 * Draws one inventory slot as a panel holding a colour block or picture, a short name, a count
 * and, for hot slots, a number key, and forwards user actions to the hud. The hud pushes content
 * in with Set, which redraws only once the slot is in the tree. _Ready builds the children and
 * calls Apply for whatever was set before. Drags carry the source container and index in a
 * dictionary, and the target slot hands source and target to the hud's OnSlotDrop. Shift or ctrl
 * clicks go to QuickMove instead.
 */
using Godot;

namespace ZaltaNia;

/// <summary>
/// One slot in the inventory screens.
/// </summary>
public partial class SlotView : Panel
{
    /// <summary>
    /// Container and Index identify this slot to the hud in drops and quick moves.
    /// </summary>
    public readonly int Container, Index;
    /// <summary>
    /// Hot is read only in _Ready to choose the key label, so it must be set before the slot enters
    /// the tree.
    /// </summary>
    public bool Hot;
    readonly Hud _hud;
    ColorRect _icon = null!;
    TextureRect _pic = null!;
    Label _short = null!, _count = null!, _key = null!;
    ItemStack _stack = ItemStack.Empty;
    bool _selected;

    public SlotView(int container, int index, Hud hud)
    {
        Container = container; Index = index; _hud = hud;
        CustomMinimumSize = new Vector2(60, 60);
        MouseFilter = MouseFilterEnum.Stop;
    }

    public override void _Ready()
    {
        AddThemeStyleboxOverride("panel", Ui.Flat(new Color(0f, 0f, 0f, 0.5f), Ui.Border));
        _icon = new ColorRect { MouseFilter = MouseFilterEnum.Ignore };
        _icon.SetAnchorsPreset(LayoutPreset.FullRect);
        _icon.OffsetLeft = 10; _icon.OffsetTop = 10; _icon.OffsetRight = -10; _icon.OffsetBottom = -18;
        AddChild(_icon);
        // hand-drawn icon, shown instead of the colour block when the item has one
        _pic = new TextureRect { ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            TextureFilter = CanvasItem.TextureFilterEnum.LinearWithMipmaps, MouseFilter = MouseFilterEnum.Ignore, Visible = false };
        _pic.SetAnchorsPreset(LayoutPreset.FullRect);
        _pic.OffsetLeft = 4; _pic.OffsetTop = 3; _pic.OffsetRight = -4; _pic.OffsetBottom = -9;
        AddChild(_pic);
        _short = Ui.Lbl("", 11, Ui.Text, HorizontalAlignment.Center);
        _short.SetAnchorsPreset(LayoutPreset.FullRect);
        _short.OffsetTop = 14; _short.OffsetBottom = -14; _short.VerticalAlignment = VerticalAlignment.Center;
        _short.MouseFilter = MouseFilterEnum.Ignore;
        AddChild(_short);
        _count = Ui.Lbl("", 12, Ui.Text, HorizontalAlignment.Right);
        _count.SetAnchorsPreset(LayoutPreset.BottomRight);
        _count.OffsetLeft = -56; _count.OffsetTop = -18; _count.OffsetRight = -4; _count.OffsetBottom = -2;
        _count.GrowHorizontal = GrowDirection.Begin; _count.GrowVertical = GrowDirection.Begin;
        _count.MouseFilter = MouseFilterEnum.Ignore;
        AddChild(_count);
        // Only hot slots of container 0 show a key, numbered from one: Index 0 shows 1.
        _key = Ui.Lbl(Hot && Container == 0 ? (Index + 1).ToString() : "", 10, Ui.Muted);
        _key.Position = new Vector2(4, 1);
        _key.MouseFilter = MouseFilterEnum.Ignore;
        AddChild(_key);
        ItemTip.Wire(this, () => _stack);
        // A left click with shift or ctrl on a non-empty slot is consumed and quick-moves the
        // stack. The bool passed is the shift state, so a ctrl click passes false, and shift wins
        // when both are held.
        GuiInput += e =>
        {
            if (e is InputEventMouseButton mb && mb.Pressed && mb.ButtonIndex == MouseButton.Left && (mb.ShiftPressed || mb.CtrlPressed))
            {
                if (!_stack.IsEmpty)
                {
                    AcceptEvent();
                    _hud.QuickMove(Container, Index, mb.ShiftPressed);
                }
            }
        };
        Apply();
        // When the environment variable equals container:index:hot for this slot, for instance
        // 0:3:1, its tooltip opens by itself after 2.5 seconds if the slot is still visible.
        if (System.Environment.GetEnvironmentVariable("ZALTANIA_TIP_TEST") == $"{Container}:{Index}:{(Hot ? 1 : 0)}")
        {
            GetTree().CreateTimer(2.5).Timeout += () => { if (IsVisibleInTree()) { ItemTip.Show(this, _stack); } };
        }
    }

    /// <summary>Called by the hud. Safe to call before the slot has entered the tree.</summary>
    public void Set(ItemStack s, bool selected)
    {
        _stack = s; _selected = selected;
        // Before _Ready the children do not exist yet, so only the fields are stored and the Apply
        // call in _Ready draws them.
        if (IsInsideTree() && _icon != null)
        {
            Apply();
        }
    }

    void Apply()
    {
        var def = Items.Get(_stack.Id);
        // A stack whose id has no item definition is drawn as empty.
        bool empty = _stack.IsEmpty || def == null;
        var tex = empty ? null : ItemIcons.Get(_stack.Id);
        _pic.Texture = tex; _pic.Visible = tex != null;
        _icon.Visible = !empty && tex == null;
        _icon.Color = empty ? Colors.Transparent : def!.Color;
        _short.Text = empty || tex != null ? "" : def!.Short;
        // Counts are hidden for items with MaxStack 1.
        _count.Text = empty || def!.MaxStack == 1 ? "" : _stack.Count.ToString();
        TooltipText = "";
        ItemTip.Refresh(this, _stack);
        // guns and bows get a red frame
        if (!empty && (GunDef.Of(_stack.Id) != null || BowDef.Of(_stack.Id) != null))
        {
            var red = Ui.Flat(new Color(0.78f, 0.1f, 0.1f, 0.22f), _selected ? new Color(1f, 0.42f, 0.36f) : new Color(0.82f, 0.16f, 0.14f, 0.95f));
            red.SetBorderWidthAll(_selected ? 3 : 2);
            AddThemeStyleboxOverride("panel", red);
            return;
        }
        AddThemeStyleboxOverride("panel", Ui.Flat(new Color(0f, 0f, 0f, 0.5f), _selected ? Ui.Accent : Ui.Border));
    }

    public override Variant _GetDragData(Vector2 atPosition)
    {
        // An empty slot returns a default Variant, so no drag begins.
        if (_stack.IsEmpty) return default;
        var tex = ItemIcons.Get(_stack.Id);
        Control prev = tex == null
            ? new ColorRect { Color = Items.Get(_stack.Id).Color, Size = new Vector2(40, 40) }
            : new TextureRect { Texture = tex, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
                StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered, Size = new Vector2(48, 48) };
        SetDragPreview(prev);
        return new Godot.Collections.Dictionary { { "c", Container }, { "s", Index } };
    }

    /// <summary>
    /// Any dictionary is accepted as a drop, matching the c and s dictionary built in _GetDragData.
    /// </summary>
    public override bool _CanDropData(Vector2 atPosition, Variant data) => data.VariantType == Variant.Type.Dictionary;

    public override void _DropData(Vector2 atPosition, Variant data)
    {
        var d = data.AsGodotDictionary();
        // The hud receives the source container and slot from the drag data, and this slot as the
        // target.
        _hud.OnSlotDrop((int)d["c"], (int)d["s"], Container, Index);
    }
}
