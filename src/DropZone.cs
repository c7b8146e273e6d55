/*
 * A full-screen control that accepts any dictionary drag payload and passes its "c" and "s"
 * integers to the Hud as a drop onto the ground.
 */
using System;
using Godot;
using Godot.Collections;

namespace ZaltaNia;

/// Covers the whole game screen. Dropping an item drag here means outside the window,
/// i.e. onto the ground. Everything that is an actual slot sits above this in paint order and catches the drop there.
public partial class DropZone : Control
{
    private readonly Hud _hud;

    public DropZone(Hud hud)
    {
        _hud = hud;
        // With Ignore, this control would not receive any drag-and-drop events.
        MouseFilter = MouseFilterEnum.Stop;
    }

    public override bool _CanDropData(Vector2 atPosition, Variant data) => data.VariantType == Variant.Type.Dictionary;

    public override void _DropData(Vector2 atPosition, Variant data)
    {
        var d = data.AsGodotDictionary();
        _hud.OnDropToWorld((int)d["c"], (int)d["s"]);
    }
}
