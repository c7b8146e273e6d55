/*
 * Stand-in for the Godot engine: Input, InputMap, the input events and the key and mouse button
 * codes. There is no keyboard or mouse: events come only from Input.ParseInputEvent, which updates
 * key, button and action state and hands the event to _Input, the GUI and _UnhandledInput.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Godot;

public enum Key : long
{
    None = 0, Special = 4194304, Escape = 4194305, Tab = 4194306, Backtab = 4194307, Backspace = 4194308, Enter = 4194309,
    KpEnter = 4194310, Insert = 4194311, Delete = 4194312, Pause = 4194313, Print = 4194314, Sysreq = 4194315, Clear = 4194316,
    Home = 4194317, End = 4194318, Left = 4194319, Up = 4194320, Right = 4194321, Down = 4194322, Pageup = 4194323,
    Pagedown = 4194324, Shift = 4194325, Ctrl = 4194326, Meta = 4194327, Alt = 4194328, Capslock = 4194329, Numlock = 4194330,
    Scrolllock = 4194331, F1 = 4194332, F2 = 4194333, F3 = 4194334, F4 = 4194335, F5 = 4194336, F6 = 4194337, F7 = 4194338,
    F8 = 4194339, F9 = 4194340, F10 = 4194341, F11 = 4194342, F12 = 4194343, F13 = 4194344, F14 = 4194345, F15 = 4194346,
    F16 = 4194347, F17 = 4194348, F18 = 4194349, F19 = 4194350, F20 = 4194351, F21 = 4194352, F22 = 4194353, F23 = 4194354,
    F24 = 4194355, F25 = 4194356, F26 = 4194357, F27 = 4194358, F28 = 4194359, F29 = 4194360, F30 = 4194361, F31 = 4194362,
    F32 = 4194363, F33 = 4194364, F34 = 4194365, F35 = 4194366, KpMultiply = 4194433, KpDivide = 4194434, KpSubtract = 4194435,
    KpPeriod = 4194436, KpAdd = 4194437, Kp0 = 4194438, Kp1 = 4194439, Kp2 = 4194440, Kp3 = 4194441, Kp4 = 4194442, Kp5 = 4194443,
    Kp6 = 4194444, Kp7 = 4194445, Kp8 = 4194446, Kp9 = 4194447, Menu = 4194370, Hyper = 4194371, Help = 4194373, Back = 4194376,
    Forward = 4194377, Stop = 4194378, Refresh = 4194379, Volumedown = 4194380, Volumemute = 4194381, Volumeup = 4194382,
    Mediaplay = 4194388, Mediastop = 4194389, Mediaprevious = 4194390, Medianext = 4194391, Mediarecord = 4194392,
    Homepage = 4194393, Favorites = 4194394, Search = 4194395, Standby = 4194396, Openurl = 4194397, Launchmail = 4194398,
    Launchmedia = 4194399, Launch0 = 4194400, Launch1 = 4194401, Launch2 = 4194402, Launch3 = 4194403, Launch4 = 4194404,
    Launch5 = 4194405, Launch6 = 4194406, Launch7 = 4194407, Launch8 = 4194408, Launch9 = 4194409, Launcha = 4194410,
    Launchb = 4194411, Launchc = 4194412, Launchd = 4194413, Launche = 4194414, Launchf = 4194415, Globe = 4194416,
    Keyboard = 4194417, JisEisu = 4194418, JisKana = 4194419, Unknown = 8388607, Space = 32, Exclam = 33, Quotedbl = 34,
    Numbersign = 35, Dollar = 36, Percent = 37, Ampersand = 38, Apostrophe = 39, Parenleft = 40, Parenright = 41, Asterisk = 42,
    Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47, Key0 = 48, Key1 = 49, Key2 = 50, Key3 = 51, Key4 = 52, Key5 = 53, Key6 = 54,
    Key7 = 55, Key8 = 56, Key9 = 57, Colon = 58, Semicolon = 59, Less = 60, Equal = 61, Greater = 62, Question = 63, At = 64, A = 65,
    B = 66, C = 67, D = 68, E = 69, F = 70, G = 71, H = 72, I = 73, J = 74, K = 75, L = 76, M = 77, N = 78, O = 79, P = 80, Q = 81, R = 82, S = 83,
    T = 84, U = 85, V = 86, W = 87, X = 88, Y = 89, Z = 90, Bracketleft = 91, Backslash = 92, Bracketright = 93, Asciicircum = 94,
    Underscore = 95, Quoteleft = 96, Braceleft = 123, Bar = 124, Braceright = 125, Asciitilde = 126, Yen = 165, Section = 167
}

public enum MouseButton : long { None, Left, Right, Middle, WheelUp, WheelDown, WheelLeft, WheelRight, Xbutton1, Xbutton2 }

[Flags]
public enum MouseButtonMask : long { Left = 1, Right = 2, Middle = 4, MbXbutton1 = 128, MbXbutton2 = 256 }

public partial class InputEvent : Resource
{
    internal InputEvent() { }
    public virtual bool IsPressed() => false;
    public virtual bool IsEcho() => false;
    /// <summary>
    /// exactMatch is ignored and modifier keys never count, where Godot compares the event's
    /// modifiers with those of the bound event.
    /// </summary>
    public bool IsAction(StringName action, bool exactMatch = false) => InputMap.EventIsAction(this, action, exactMatch);
    public bool IsActionPressed(StringName action, bool allowEcho = false, bool exactMatch = false) =>
        IsAction(action, exactMatch) && IsPressed() && (allowEcho || !IsEcho());
    public virtual string AsText() => "";
    // Whether this event stands for the same key or button as a bound event.
    internal virtual bool Matches(InputEvent bound) => false;
}

public partial class InputEventFromWindow : InputEvent
{
    internal InputEventFromWindow() { }
}

public partial class InputEventWithModifiers : InputEventFromWindow
{
    internal InputEventWithModifiers() { }
    public bool AltPressed { get; set; }
    public bool ShiftPressed { get; set; }
    public bool CtrlPressed { get; set; }
    protected string Mods(string s) => (CtrlPressed ? "Ctrl+" : "") + (AltPressed ? "Alt+" : "") + (ShiftPressed ? "Shift+" : "") + s;
}

public partial class InputEventKey : InputEventWithModifiers
{
    public bool Pressed { get; set; }
    public Key Keycode { get; set; }
    public Key PhysicalKeycode { get; set; }
    public long Unicode { get; set; }
    public bool Echo { get; set; }
    public override bool IsPressed() => Pressed;
    public override bool IsEcho() => Echo;
    public Key GetKeycodeWithModifiers() =>
        Keycode | (ShiftPressed ? (Key)(1 << 25) : 0) | (AltPressed ? (Key)(1 << 26) : 0) | (CtrlPressed ? (Key)(1 << 28) : 0);
    public override string AsText() => Mods(OS.GetKeycodeString(Keycode != Key.None ? Keycode : PhysicalKeycode));
    internal override bool Matches(InputEvent bound) => bound is InputEventKey b &&
        (b.PhysicalKeycode != Key.None ? b.PhysicalKeycode == PhysicalKeycode : b.Keycode != Key.None && b.Keycode == Keycode);
}

public partial class InputEventMouse : InputEventWithModifiers
{
    internal InputEventMouse() { }
    public MouseButtonMask ButtonMask { get; set; }
    public Vector2 Position { get; set; }
    public Vector2 GlobalPosition { get; set; }
    // A copy with the position (in the window) made local to a control at the given origin.
    internal InputEventMouse At(Vector2 origin)
    {
        var e = (InputEventMouse)MemberwiseClone();
        e.GlobalPosition = Position;
        e.Position = Position - origin;
        return e;
    }
}

public partial class InputEventMouseButton : InputEventMouse
{
    public MouseButton ButtonIndex { get; set; }
    public bool Pressed { get; set; }
    public override bool IsPressed() => Pressed;
    public override string AsText() => Mods(ButtonIndex + " Mouse Button");
    internal override bool Matches(InputEvent bound) => bound is InputEventMouseButton b && b.ButtonIndex == ButtonIndex;
}

public partial class InputEventMouseMotion : InputEventMouse
{
    public Vector2 Relative { get; set; }
}

public static partial class InputMap
{
    sealed class Action
    {
        public float Deadzone;
        public readonly List<InputEvent> Events = new();
    }

    static readonly Dictionary<string, Action> _actions = new();

    /// <summary>
    /// A missing action throws here, so every method built on Get throws where Godot prints an
    /// error and returns a default.
    /// </summary>
    static Action Get(StringName action) =>
        _actions.TryGetValue(action, out var a) ? a : throw new ArgumentException($"The InputMap action \"{action}\" doesn't exist.");

    public static bool HasAction(StringName action) => _actions.ContainsKey(action);

    public static Godot.Collections.Array<StringName> GetActions()
    {
        var r = new Godot.Collections.Array<StringName>();
        foreach (var n in _actions.Keys) r.Add(n);
        return r;
    }

    /// <summary>
    /// Godot reports an error and keeps the existing action when the name is taken. This stub
    /// replaces it, dropping its events and deadzone.
    /// </summary>
    public static void AddAction(StringName action, float deadzone = 0.2f) => _actions[action] = new Action { Deadzone = deadzone };
    public static void ActionSetDeadzone(StringName action, float deadzone) => Get(action).Deadzone = deadzone;
    public static float ActionGetDeadzone(StringName action) => Get(action).Deadzone;
    /// <summary>
    /// Godot skips an event that the action already has. This stub adds duplicates.
    /// </summary>
    public static void ActionAddEvent(StringName action, InputEvent @event) => Get(action).Events.Add(@event);
    public static void ActionEraseEvents(StringName action) => Get(action).Events.Clear();

    public static Godot.Collections.Array<InputEvent> ActionGetEvents(StringName action)
    {
        var r = new Godot.Collections.Array<InputEvent>();
        foreach (var e in Get(action).Events) r.Add(e);
        return r;
    }

    public static bool EventIsAction(InputEvent @event, StringName action, bool exactMatch = false) =>
        _actions.TryGetValue(action, out var a) && a.Events.Any(@event.Matches);

    internal static IEnumerable<string> ActionsOf(InputEvent e) => _actions.Where(p => p.Value.Events.Any(e.Matches)).Select(p => p.Key);
}

public static partial class Input
{
    public enum MouseModeEnum : long { Visible, Hidden, Captured, Confined, ConfinedHidden, Max }

    /// <summary>
    /// Only stored: the cursor is not hidden, captured or confined as it is in Godot.
    /// </summary>
    public static MouseModeEnum MouseMode { get; set; }

    sealed class State
    {
        public bool Down;
        public ulong Frame;
        public float Strength;
    }

    static readonly Dictionary<string, State> _state = new();
    static readonly HashSet<Key> _keys = new(), _physical = new();
    static readonly HashSet<MouseButton> _buttons = new();
    // The pointer's place in the window, from the last mouse event (for Viewport.GetMousePosition).
    internal static Vector2 MousePosition;

    static State S(StringName action) => _state.TryGetValue(action, out var s) ? s : null;

    // True during the process frame in which the change happened and the one after it.
    static bool Recent(State s) => s != null && Engine.GetProcessFrames() - s.Frame <= 1;

    /// <summary>
    /// An action that was never pressed or released reads as not pressed, even a name missing from
    /// InputMap, where Godot reports an error for an unknown action.
    /// </summary>
    public static bool IsActionPressed(StringName action, bool exactMatch = false) => S(action)?.Down == true;
    /// <summary>
    /// Godot reports just pressed or released only in the frame of the change. The window in Recent
    /// here also covers the next process frame, and physics frames play no part.
    /// </summary>
    public static bool IsActionJustPressed(StringName action, bool exactMatch = false) => S(action) is { Down: true } s && Recent(s);
    public static bool IsActionJustReleased(StringName action, bool exactMatch = false) => S(action) is { Down: false } s && Recent(s);
    public static float GetActionStrength(StringName action, bool exactMatch = false) => S(action) is { Down: true } s ? s.Strength : 0;
    public static float GetAxis(StringName negativeAction, StringName positiveAction) =>
        GetActionStrength(positiveAction) - GetActionStrength(negativeAction);

    public static Vector2 GetVector(StringName negativeX, StringName positiveX, StringName negativeY, StringName positiveY, float deadzone = -1)
    {
        var v = new Vector2(GetAxis(negativeX, positiveX), GetAxis(negativeY, positiveY));
        if (deadzone < 0)
            deadzone = new[] { negativeX, positiveX, negativeY, positiveY }.Average(a => InputMap.HasAction(a) ? InputMap.ActionGetDeadzone(a) : 0f);
        float len = v.Length();
        return len <= deadzone ? Vector2.Zero : v / len * Math.Min(1f, (len - deadzone) / (1f - deadzone));
    }

    public static bool IsKeyPressed(Key keycode) => _keys.Contains(keycode);
    public static bool IsPhysicalKeyPressed(Key keycode) => _physical.Contains(keycode);
    public static bool IsMouseButtonPressed(MouseButton button) => _buttons.Contains(button);

    public static void ActionPress(StringName action, float strength = 1) => Set(action, true, strength);
    public static void ActionRelease(StringName action) => Set(action, false, 0);

    static void Set(string action, bool down, float strength)
    {
        if (!_state.TryGetValue(action, out var s)) _state[action] = s = new State();
        if (s.Down != down) s.Frame = Engine.GetProcessFrames();
        s.Down = down;
        s.Strength = strength;
    }

    public static void ParseInputEvent(InputEvent @event)
    {
        // Godot buffers the event and handles it when the main loop flushes input. This stub
        // updates state and dispatches at once, so every handler runs before ParseInputEvent
        // returns.
        switch (@event)
        {
            case InputEventKey k:
                Track(_keys, k.Keycode, k.Pressed);
                Track(_physical, k.PhysicalKeycode, k.Pressed);
                break;
            case InputEventMouseButton b:
                Track(_buttons, b.ButtonIndex, b.Pressed);
                break;
        }
        if (@event is InputEventMouse mouse) MousePosition = mouse.Position;
        if (@event is InputEventKey or InputEventMouseButton && !@event.IsEcho())
            foreach (var a in InputMap.ActionsOf(@event)) Set(a, @event.IsPressed(), 1);
        Viewport.Dispatch(@event);
    }

    static void Track<T>(HashSet<T> set, T code, bool down)
    {
        if (down) set.Add(code);
        else set.Remove(code);
    }
}
