/*
 * Shows one shared hover card for inventory slots; the card is built lazily on first use and
 * reused by every slot. Wire hooks a slot's mouse, tree and visibility signals to Show and Hide.
 * Show fills the card from the item table, the Describe text and the icon cache, and then Place
 * positions it. Once the card exists, Place also runs every frame, so the card follows the cursor
 * and hides itself when its slot goes away. All state is static, and _owner records which slot the
 * card currently speaks for, so one slot's exit cannot hide a card that another slot has just
 * shown.
 */
using Godot;
using System;

namespace ZaltaNia;

/// <summary>The on-screen item tips.
/// A small card that follows the cursor from a slot, with the item's icon, name, kind,
/// what it is for and how many are in the stack.</summary>
public static class ItemTip
{
    /// <summary>
    /// Built once by Ensure and cleared when its layer leaves the tree; every slot shares this card
    /// and its labels.
    /// </summary>
    private static PanelContainer _card;
    private static TextureRect _pic;
    private static Label _name, _kind, _text, _count;
    private static ColorRect _bar;
    /// <summary>
    /// The slot the visible card describes, or null when no slot owns it. Refresh acts only for
    /// this slot, and Hide acts only for this slot or when it is null.
    /// </summary>
    private static Control _owner;

    /// <summary>What the card says about each thing: the one line of purpose, with the
    /// weapon numbers added by GunText / BowText.</summary>
    public static (string, string) Describe(ItemId id)
    {
        // The first string is the kind, shown upper-cased under the name; the second is the body.
        // Ids without a case get ("Item", ""), and Show then hides the empty body label.
        return id switch
        {
            ItemId.Wood => ("Resource", "From trees. The main building material: foundations, walls, doors and chests are made of it. A hatchet gets five times more per swing than bare hands."),
            ItemId.Stone => ("Resource", "From rocks. A tougher building material. A pickaxe gets five times more per swing than bare hands."),
            ItemId.MetalOre => ("Resource", "Raw metal, from the dark rocks with orange chunks in them. Mine it with a pickaxe: it also knocks loose some stone."),
            ItemId.Hatchet => ("Tool", "For chopping trees: 25 wood a swing. It can break rock too, slowly."),
            ItemId.Pickaxe => ("Tool", "For mining: 20 stone a swing from rock, 12 ore from an ore rock. Poor on trees."),
            ItemId.Hammer => ("Tool", "For building. Hold it and open the build menu, pick a piece, then click to place it. Right-click a piece to take it down."),
            ItemId.Wren => ("Pistol", GunText(id, "The basic sidearm. Quick, light and easy to keep on target.")),
            ItemId.Deadwood => ("Heavy revolver", GunText(id, "Six big rounds. Slow to fire and it kicks hard, but each hit counts.")),
            ItemId.Wolfram => ("Rifle", GunText(id, "Full-auto all-rounder. Accurate for the first shots, then it climbs: fire in bursts.")),
            ItemId.Hornet => ("SMG", GunText(id, "Very fast and light on recoil. Best up close; the spread opens up at range.")),
            ItemId.Longwatch => ("Sniper rifle", GunText(id, "Hold right mouse to look through the scope. One slow, very heavy shot. Wild from the hip.")),
            ItemId.Ammo => ("Ammunition", "The one kind of round every gun takes. A reload fills the magazine from these."),
            ItemId.Bow => ("Bow", BowText(id, "Hold left mouse to draw, let go to loose. The longer the draw, the faster and harder the arrow. Arrows drop: aim high at range.")),
            ItemId.Arrow => ("Ammunition", "Arrows for a bow. Each shot looses one."),
            _ => ("Item", ""),
        };
    }

    private static string BowText(ItemId id, string text)
    {
        var d = BowDef.Of(id);
        // With no bow definition the text is returned unchanged. Otherwise a stats line is
        // appended, with damage as whole numbers, the head multiplier to at most one decimal (2.0
        // prints x2, 1.5 prints x1.5) and draw time to one decimal.
        return d == null ? text : $"{text}\nDamage {d.DamageMin:0} to {d.DamageMax:0} (head x{d.HeadMult:0.#})  ·  full draw {d.DrawTime:0.0} s  ·  {d.SpeedMax:0} m/s";
    }

    private static string GunText(ItemId id, string text)
    {
        var d = GunDef.Of(id);
        // Appends one stats line from the gun definition: damage, rounds a minute, magazine size,
        // then "automatic" or "one shot a click" from the Auto flag.
        return $"{text}\nDamage {d.Damage}   ·   {d.Rpm} rounds a minute   ·   {d.Mag} in the magazine   ·   {(d.Auto ? "automatic" : "one shot a click")}";
    }

    /// <summary>Wire one slot. `stack` is called each time the slot is hovered, so the
    /// tip always shows what is in the slot then, not what was there when it was wired.</summary>
    public static void Wire(Control slot, Func<ItemStack> stack)
    {
        slot.MouseEntered += () => Show(slot, stack());
        slot.MouseExited += () => Hide(slot);
        slot.TreeExiting += () => Hide(slot);
        // VisibilityChanged fires both when the slot is shown and when it is hidden, and only
        // hiding matters. The test covers the whole tree, so a hidden parent panel counts too.
        slot.VisibilityChanged += () => { if (!slot.IsVisibleInTree()) Hide(slot); };
    }

    /// <summary>Update a visible tip with the stack now in the slot, so it does not keep
    /// describing what had been there.</summary>
    public static void Refresh(Control slot, ItemStack stack)
    {
        // Slots that are not hovered are ignored. Show may itself hide the card if the new stack
        // is empty, for example after the last item has been moved out.
        if (_owner == slot) Show(slot, stack);
    }

    public static void Show(Control slot, ItemStack stack)
    {
        var def = Items.Get(stack.Id);
        // An empty stack, an id with no definition, or a slot already out of the tree hides the
        // card instead of leaving stale text up.
        if (stack.IsEmpty || def == null || !slot.IsInsideTree()) { Hide(slot); return; }
        // Must come before any label is touched, because the labels are created there on first
        // use.
        Ensure(slot);
        // Set before Place, which hides the card at once when its owner is no longer valid or
        // visible.
        _owner = slot;
        var (kind, doc) = Describe(stack.Id);
        var tex = ItemIcons.Get(stack.Id);
        _pic.Texture = tex;
        // An item with no cached icon collapses the picture instead of leaving a blank 56-pixel
        // square.
        _pic.Visible = tex != null;
        _name.Text = def.Name;
        _bar.Color = def.Color;
        _kind.Text = kind.ToUpperInvariant();
        _text.Text = doc;
        _text.Visible = doc.Length > 0;
        // The count line appears only for stackable items. 40 wood reads "40 in this stack · holds
        // up to 1000", while a hatchet (MaxStack 1) gets no count line.
        _count.Text = def.MaxStack > 1 ? $"{stack.Count} in this stack   ·   holds up to {def.MaxStack}" : "";
        _count.Visible = _count.Text.Length > 0;
        _card.Visible = true;
        // Shrinks the card to the new content, so Place works with this item's size rather than
        // the previous, possibly larger, one.
        _card.ResetSize();
        Place();
    }

    public static void Hide(Control slot)
    {
        if (_owner == slot || _owner == null)
        {
            _owner = null;
            // IsInstanceValid covers a card reference that no longer points at a live object.
            if (_card != null && GodotObject.IsInstanceValid(_card)) _card.Visible = false;
        }
    }

    /// <summary>What is actually on screen, for the headless checks.</summary>
    public static string Debug()
    {
        // Reports the card as one line of key=value pairs, or "no card" before the first Show has
        // built it.
        return _card != null
            ? $"visible={_card.Visible} inTree={_card.IsInsideTree()} pos={_card.Position} size={_card.Size} global={_card.GetGlobalRect()} owner={_owner != null} parent={_card.GetParent()?.Name} modulate={_card.Modulate}"
            : "no card";
    }

    /// <summary>Just under the cursor, clamped to the window. A card that wants to leave the
    /// window is moved up the screen rather than squeezed.</summary>
    private static void Place()
    {
        // Runs every frame from ProcessFrame, so it returns at once while the card is hidden.
        if (_card == null || !GodotObject.IsInstanceValid(_card) || !_card.Visible) return;
        // The slot under the cursor can be freed or hidden mid-hover, without a MouseExited
        // to follow. No valid, visible owner: hide and stop.
        if (_owner == null || !GodotObject.IsInstanceValid(_owner) || !_owner.IsVisibleInTree())
        {
            _owner = null;
            _card.Visible = false;
            return;
        }
        var vp = _card.GetViewport();
        var view = vp.GetVisibleRect().Size;
        var m = vp.GetMousePosition();
        // Test seam: with ZALTANIA_TIP_TEST set, the card is placed from the centre of its
        // slot instead of from the mouse.
        if ((System.Environment.GetEnvironmentVariable("ZALTANIA_TIP_TEST") ?? "").Length > 0)
        {
            var r = _owner.GetGlobalRect();
            m = r.GetCenter();
        }
        var sz = _card.Size;
        // The default spot is 18 px right of the cursor, with the card's bottom 14 px above it.
        // For a cursor at (500, 400) and a 330 by 160 card, that gives (518, 226).
        var p = m + new Vector2(18, -sz.Y - 14);
        // Too close to the right edge, the card flips to the cursor's left. In a 1280-wide window,
        // a cursor at x 1000 with a 330-wide card reaches 1348 > 1272, so x becomes 1000 - 330 -
        // 18 = 652.
        if (p.X + sz.X > view.X - 8) p.X = m.X - sz.X - 18;
        // With no room above, the card drops to 22 px below the cursor.
        if (p.Y < 8) p.Y = m.Y + 22;
        // Keeps an 8 px margin. Mathf.Max(8, ...) stops the upper bound falling below the lower
        // one when the card is larger than the window, which pins the card at the top-left margin.
        _card.Position = new Vector2(Mathf.Clamp(p.X, 8, Mathf.Max(8, view.X - sz.X - 8)),
                                     Mathf.Clamp(p.Y, 8, Mathf.Max(8, view.Y - sz.Y - 8)));
    }

    private static void Ensure(Control slot)
    {
        // Later calls return at once while the card is alive. A new card is built only after the
        // old one has left the tree or been freed.
        if (_card != null && GodotObject.IsInstanceValid(_card)) return;
        var tree = slot.GetTree();
        // Its own CanvasLayer over the world.
        var ui = new CanvasLayer { Layer = 100, Name = "ItemTipLayer" };
        // Mouse filter Ignore on the card and on every child lets hover and clicks pass through to
        // the slots beneath.
        _card = new PanelContainer { Visible = false, MouseFilter = Control.MouseFilterEnum.Ignore, Theme = Ui.Theme };
        var box = Ui.Flat(new Color(0.045f, 0.070f, 0.055f, 0.97f), Ui.Accent, 8, 0);
        box.SetBorderWidthAll(1);
        box.ShadowColor = new Color(0, 0, 0, 0.55f); box.ShadowSize = 10;
        box.ContentMarginLeft = box.ContentMarginRight = 14; box.ContentMarginTop = box.ContentMarginBottom = 12;
        _card.AddThemeStyleboxOverride("panel", box);
        var col = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        col.AddThemeConstantOverride("separation", 8);
        _card.AddChild(col);
        var head = new HBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore };
        head.AddThemeConstantOverride("separation", 12);
        col.AddChild(head);
        // The item's own icon next to what it is called, so what the card says agrees
        // with what the slot shows.
        _pic = new TextureRect
        {
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            CustomMinimumSize = new Vector2(56, 56),
            MouseFilter = Control.MouseFilterEnum.Ignore,
        };
        head.AddChild(_pic);
        var text = new VBoxContainer { MouseFilter = Control.MouseFilterEnum.Ignore, SizeFlagsVertical = Control.SizeFlags.ShrinkCenter };
        text.AddThemeConstantOverride("separation", 2);
        head.AddChild(text);
        _name = Ui.Lbl("", 21, Ui.Text); text.AddChild(_name);
        _kind = Ui.Lbl("", 11, Ui.Accent); text.AddChild(_kind);
        _bar = new ColorRect { CustomMinimumSize = new Vector2(0, 2), MouseFilter = Control.MouseFilterEnum.Ignore };
        col.AddChild(_bar);
        _text = Ui.Lbl("", 14, new Color(0.82f, 0.84f, 0.78f)); _text.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        // A minimum width of 300 px gives the autowrapped body a line length to wrap at.
        _text.CustomMinimumSize = new Vector2(300, 0);
        col.AddChild(_text);
        _count = Ui.Lbl("", 12, Ui.Muted); col.AddChild(_count);
        foreach (var l in new[] { _name, _kind, _text, _count }) l.MouseFilter = Control.MouseFilterEnum.Ignore;
        ui.AddChild(_card);
        // The layer hangs from the tree root rather than the slot's scene, so the card is not tied
        // to any one inventory panel.
        tree.Root.AddChild(ui);
        // Captured locally so the exit handler can tell whether the static field still points at
        // this card or at a newer one.
        var card = _card;
        Action follow = Place;
        // Place is subscribed once per card and runs every frame for the card's life.
        tree.ProcessFrame += follow;
        card.TreeExiting += () =>
        {
            // Unsubscribing stops a dead card from being placed each frame. Clearing the statics
            // makes the next Show build a fresh card through Ensure.
            tree.ProcessFrame -= follow;
            if (_card == card) { _card = null; _owner = null; }
        };
    }
}
