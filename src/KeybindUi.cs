/*
 * Builds a self-contained settings panel and returns its root. All state lives in locals captured
 * by the button handlers, so each built page tracks its own armed action. The listening variable
 * names the one action waiting for a key. Refresh redraws every button from that variable and from
 * InputSetup's current bindings.
 */
using Godot;
using System.Collections.Generic;

namespace ZaltaNia;

/// <summary>Key binding settings page: every rebindable action with its current key, and a way
/// to assign a new one.
///
/// Clicking a key button arms it, the next key press is taken as the new binding
/// (InputSetup.Rebind), Escape cancels. Persists straight away.</summary>
public static class KeybindUi
{
    public static Control Build()
    {
        InputSetup.Ensure();
        var col = new VBoxContainer();
        col.AddThemeConstantOverride("separation", 8);
        var hint = Ui.Lbl("Click a key, then press the new one. Esc cancels. Changes save straight away.", 14, Ui.Muted);
        hint.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        hint.CustomMinimumSize = new Vector2(440, 0);
        col.AddChild(hint);
        var scroll = new ScrollContainer { CustomMinimumSize = new Vector2(480, 470), HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled };
        col.AddChild(scroll);
        var list = new VBoxContainer { SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        list.AddThemeConstantOverride("separation", 4);
        scroll.AddChild(list);
        var buttons = new Dictionary<string, Button>();
        // Null when nothing is armed. At most one action listens at a time, since arming one
        // replaces whatever was armed before.
        string listening = null;
        void Refresh()
        {
            foreach (var kv in buttons)
                kv.Value.Text = kv.Key == listening ? "Press a key…" : InputSetup.KeyName(InputSetup.KeyOf(kv.Key));
        }
        foreach (var (act, lbl, _def) in InputSetup.Binds)
        {
            var action = act;
            var row = new HBoxContainer();
            row.AddThemeConstantOverride("separation", 10);
            var name = Ui.Lbl(lbl, 16, Ui.Muted);
            name.CustomMinimumSize = new Vector2(280, 0);
            row.AddChild(name);
            Button b = null;
            // Clicking the armed button again disarms it; clicking another button moves the arming
            // there.
            b = Ui.Btn("", () => { listening = listening == action ? null : action; Refresh(); }, 16, 170, 34);
            b.GuiInput += (e) =>
            {
                // Only key presses reaching the armed action's button count; releases,
                // auto-repeats and mouse events fall through.
                if (listening != action || !(e is InputEventKey k) || !k.Pressed || k.Echo) return;
                // Marks the key as handled, so it goes no further through GUI input.
                b.AcceptEvent();
                // A physical keycode binds the key by position, not by layout letter. Escape only
                // disarms and keeps the old key, and a key with no physical code is also ignored.
                if (k.PhysicalKeycode != Key.Escape && k.PhysicalKeycode != Key.None) InputSetup.Rebind(action, k.PhysicalKeycode);
                listening = null;
                Refresh();
            };
            // Losing focus, for example by clicking elsewhere, also disarms, so no button is left
            // waiting for a key it will never receive.
            b.FocusExited += () => { if (listening == action) { listening = null; Refresh(); } };
            buttons[action] = b;
            row.AddChild(b);
            list.AddChild(row);
        }
        // Disarms first, so a pending capture does not survive the reset.
        col.AddChild(Ui.Btn("Reset all keys to default", () => { listening = null; InputSetup.ResetAll(); Refresh(); }, 16, 260, 36));
        // Fills in every label once, before the page is shown.
        Refresh();
        return col;
    }
}
