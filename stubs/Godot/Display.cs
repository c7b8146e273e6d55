/*
 * Stand-in for the Godot engine: DisplayServer (no screen: a window mode and vsync that are only
 * kept, and "headless" as its name under --headless) and the viewport's part of input handling,
 * which sends each parsed event to _Input, the GUI and _UnhandledInput in turn.
 */
using System;
using System.Collections.Generic;

namespace Godot;

public static partial class DisplayServer
{
    public enum VSyncMode : long { Disabled, Enabled, Adaptive, Mailbox }
    public enum WindowMode : long { Windowed, Minimized, Maximized, Fullscreen, ExclusiveFullscreen }

    static WindowMode _mode;
    static VSyncMode _vsync = VSyncMode.Enabled;

    public static string GetName() => OS.Headless ? "headless" : "X11";
    public static WindowMode WindowGetMode(int windowId = 0) => _mode;
    public static void WindowSetMode(WindowMode mode, int windowId = 0) => _mode = mode;
    public static VSyncMode WindowGetVsyncMode(int windowId = 0) => _vsync;
    public static void WindowSetVsyncMode(VSyncMode vsyncMode, int windowId = 0) => _vsync = vsyncMode;
    public static Vector2I ScreenGetSize(int screen = -1) => new(1920, 1080);

    // A US layout: every key is where its physical position says.
    public static Key KeyboardGetKeycodeFromPhysical(Key keycode) => keycode;
}

public partial class Viewport
{
    internal static void Dispatch(InputEvent e)
    {
        if ((Engine.GetMainLoop() as SceneTree)?.Root is not Viewport vp) return;
        vp.StubInputHandled = false;
        var nodes = new List<Node>();
        vp.StubCollect(nodes);
        Each(nodes, vp, n => n._Input(e));
        if (!vp.IsInputHandled()) Control.Gui(e, nodes, vp);
        Each(nodes, vp, n => n._UnhandledInput(e));
    }

    // Last node first, children before their parents, skipping paused ones, until one marks the
    // event handled.
    static void Each(List<Node> nodes, Viewport vp, Action<Node> call)
    {
        for (int i = nodes.Count - 1; i >= 0 && !vp.IsInputHandled(); i--)
            if (GodotObject.IsInstanceValid(nodes[i]) && nodes[i].CanProcess()) call(nodes[i]);
    }
}
