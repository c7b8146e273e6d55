/*
 * Changes the running scene and ends the program. Both go through the engine: Go asks the scene
 * tree to load a scene file, Quit ends the main loop with an exit code. The callers are mid-_Ready
 * or inside a signal, when the tree is busy, so both are deferred to the end of the frame.
 */
using Godot;

namespace ZaltaNia;

public static class Scenes
{
    static SceneTree Tree => (SceneTree)Engine.GetMainLoop();

    public static void Go(string path)
    {
        var tree = Tree;
        Callable.From(() => tree.ChangeSceneToFile(path)).CallDeferred();
    }

    public static void Quit(int code)
    {
        var tree = Tree;
        Callable.From(() => tree.Quit(code)).CallDeferred();
    }
}
