/*
 * Registers every game action in Godot's InputMap once, using saved key codes from ClientSettings
 * where present and the defaults in Binds otherwise, with pause on Escape and the two mouse
 * buttons always fixed. Keys are bound by physical position, and KeyName turns them into the
 * current keyboard layout's label for display. Rebind and ResetAll call Ensure first, replace an
 * action's events through Set, record the code in ClientSettings.Keys and save the settings.
 */
using Godot;

namespace ZaltaNia;

/// <summary>Every control the game uses, in one place: the bindings, their defaults and the remapping too.
/// Reload and rotate both default to R; inventory is Tab.</summary>
public static class InputSetup
{
    public const string Forward = "move_forward";
    public const string Back = "move_back";
    public const string Left = "move_left";
    public const string Right = "move_right";
    public const string Jump = "jump";
    public const string Sprint = "sprint";
    public const string Crouch = "crouch";
    public const string Interact = "interact";
    public const string Primary = "primary";
    public const string Secondary = "secondary";
    public const string Inventory = "inventory";
    public const string Drop = "drop";
    public const string BuildMenu = "build_menu";
    public const string Rotate = "rotate";
    public const string Pause = "pause";
    public const string LookBack = "look_back";
    public const string HotbarPrefix = "hotbar_";

    /// <summary>The controls the settings screen lists: action, label and the shipped default.
    /// Pause and the mouse buttons stay fixed.</summary>
    public static readonly (string Action, string Label, Key Default)[] Binds =
    {
        (Forward, "Move forward", Godot.Key.W), (Back, "Move back", Godot.Key.S), (Left, "Move left", Godot.Key.A), (Right, "Move right", Godot.Key.D),
        (Jump, "Jump", Godot.Key.Space), (Sprint, "Sprint", Godot.Key.Shift), (Crouch, "Crouch", Godot.Key.Ctrl),
        ("roll", "Roll", Godot.Key.X), (Interact, "Interact / pick up", Godot.Key.E), (LookBack, "Look behind you (hold)", Godot.Key.C),
        ("push_to_talk", "Push to talk (voice chat)", Godot.Key.V), ("chat", "Chat", Godot.Key.T), ("free_look", "Free look (hold)", Godot.Key.Alt),
        ("reload", "Reload gun", Godot.Key.R),
        (Inventory, "Inventory", Godot.Key.Tab), ("map", "Map", Godot.Key.M), (Drop, "Drop item", Godot.Key.Q),
        (BuildMenu, "Build menu", Godot.Key.B), (Rotate, "Rotate piece", Godot.Key.R),
        ("hotbar_1", "Hotbar 1", Godot.Key.Key1), ("hotbar_2", "Hotbar 2", Godot.Key.Key2), ("hotbar_3", "Hotbar 3", Godot.Key.Key3),
        ("hotbar_4", "Hotbar 4", Godot.Key.Key4), ("hotbar_5", "Hotbar 5", Godot.Key.Key5), ("hotbar_6", "Hotbar 6", Godot.Key.Key6),
    };

    /// <summary>
    /// Set before the work in Ensure, so bindings are only added once per process.
    /// </summary>
    static bool _done;

    public static void Ensure()
    {
        if (_done) return;
        _done = true;
        // A saved code of 0 counts as unset and falls back to the default; keys are added beside
        // any events the action already has.
        foreach (var (act, _, def) in Binds)
            Key(act, ClientSettings.Keys.TryGetValue(act, out int code) && code != 0 ? (Key)code : def);
        Key(Pause, Godot.Key.Escape);
        Mouse(Primary, MouseButton.Left);
        Mouse(Secondary, MouseButton.Right);
    }

    /// <summary>The action's key, by physical position.</summary>
    public static Key KeyOf(string action)
    {
        // Returns the physical keycode of the first key event bound to the action, or Key.None
        // when the action or a key event is missing.
        if (InputMap.HasAction(action))
            foreach (var ev in InputMap.ActionGetEvents(action))
                if (ev is InputEventKey k) return k.PhysicalKeycode;
        return Godot.Key.None;
    }

    /// <summary>
    /// Shows "-" for no key, otherwise the key the layout puts at that physical position, falling
    /// back to the physical key's own name when that string is empty.
    /// </summary>
    public static string KeyName(Key key) =>
        key == Godot.Key.None ? "-"
        : OS.GetKeycodeString(DisplayServer.KeyboardGetKeycodeFromPhysical(key)) is { Length: > 0 } n
            ? n : OS.GetKeycodeString(key);

    /// <summary>Rebind an action to a key. Another control on that key moves to this action's old key, so
    /// no two actions share a position (reload and rotate excepted). Returns the action it swapped with (null if none).</summary>
    public static string Rebind(string action, Key key)
    {
        Ensure();
        // The action's current key is what a clashing action receives, so two controls trade
        // places instead of one being left unbound.
        Key old = KeyOf(action);
        string swapped = null;
        // Every clashing action is moved, not just the first; the last one found is returned.
        // Moving jump's Space onto sprint, for example, puts jump on sprint's old Shift and
        // returns "jump".
        foreach (var (other, _, _) in Binds)
        {
            if (other == action) continue;
            // Reload and rotate may share a key, so neither is moved off it when the other is
            // rebound there.
            bool reloadRotate = (action == "reload" && other == Rotate) || (action == Rotate && other == "reload");
            if (KeyOf(other) != key || reloadRotate) continue;
            Set(other, old);
            swapped = other;
        }
        Set(action, key);
        // A control moved onto the old key must not end up sharing it with the other of reload and
        // rotate, so that one follows this action to the new key.
        string partner = action == "reload" ? Rotate : action == Rotate ? "reload" : null;
        if (swapped != null && partner != null && KeyOf(partner) == old) Set(partner, key);
        ClientSettings.Save();
        return swapped;
    }

    public static void ResetAll()
    {
        Ensure();
        foreach (var (act, _, def) in Binds) Set(act, def);
        // Clearing the saved codes after setting the defaults leaves no overrides, so the next
        // Ensure falls back to the defaults in Binds.
        ClientSettings.Keys.Clear();
        ClientSettings.Save();
    }

    /// <summary>
    /// Erases every event on the action first, so it ends up with exactly one key; the action has
    /// to exist, which Ensure makes sure of.
    /// </summary>
    static void Set(string action, Key key)
    {
        InputMap.ActionEraseEvents(action);
        InputMap.ActionAddEvent(action, new InputEventKey { PhysicalKeycode = key });
        ClientSettings.Keys[action] = (int)key;
    }

    static void Key(string action, Key key)
    {
        // New actions get a deadzone of 0.2.
        if (!InputMap.HasAction(action)) InputMap.AddAction(action, 0.2f);
        InputMap.ActionAddEvent(action, new InputEventKey { PhysicalKeycode = key });
    }

    static void Mouse(string action, MouseButton b)
    {
        if (!InputMap.HasAction(action)) InputMap.AddAction(action, 0.2f);
        InputMap.ActionAddEvent(action, new InputEventMouseButton { ButtonIndex = b });
    }
}
