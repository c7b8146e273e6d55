/*
 * The stand-in engine's executable (the host's part of the Godot engine, and no more). Arguments as the
 * engine's: --headless, --path DIR (the project folder, default the current one), and the game's own
 * arguments after "--". It reads project.godot, loads the game assembly it names, calls the game's entry
 * point through its unmanaged function pointer as the engine does (that registers the script classes),
 * creates the scene tree with the autoloads and the main scene, and runs the main loop in real time:
 * the due physics ticks, then one process frame, paced to Engine.MaxFps (60 when unset), until Quit(code).
 */
using System.Diagnostics;
using System.Reflection;
using Godot;
using Godot.NativeInterop;

int sep = Array.IndexOf(args, "--");
var engineArgs = sep < 0 ? args : args[..sep];
OS.StubArgs = args;
OS.StubExe = Path.Combine(AppContext.BaseDirectory, "Host");
OS.Headless = engineArgs.Contains("--headless");
int at = Array.IndexOf(engineArgs, "--path");
ProjectSettings.StubResDir = at >= 0 && at + 1 < engineArgs.Length ? engineArgs[at + 1] : Directory.GetCurrentDirectory();

var project = new ConfigFile();
if (project.Load("res://project.godot") != Error.Ok)
{
    Console.Error.WriteLine($"No project.godot in {ProjectSettings.StubResDir}.");
    return 1;
}
var game = Assembly.Load((string)project.GetValue("dotnet", "project/assembly_name", "ZaltaNia"));
var entry = game.GetType("GodotPlugins.Game.Main")!.GetMethod("InitializeFromGameProject", BindingFlags.NonPublic | BindingFlags.Static)!;
unsafe
{
    var init = (delegate* unmanaged<IntPtr, IntPtr, IntPtr, int, godot_bool>)entry.MethodHandle.GetFunctionPointer();
    if (init(IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0) != godot_bool.True) return 1;
}

var tree = new SceneTree();
tree._Initialize();
foreach (var name in project.GetSectionKeys("autoload"))
{
    var script = Path.GetFileNameWithoutExtension(((string)project.GetValue("autoload", name)).TrimStart('*'));
    var node = (Node)Activator.CreateInstance(Godot.Bridge.ScriptManagerBridge.Scripts[script])!;
    node.Name = name;
    tree.Root.AddChild(node);
}
if (tree.ChangeSceneToFile((string)project.GetValue("application", "run/main_scene", "")) != Error.Ok) return 1;
tree.EndOfFrame();

var clock = Stopwatch.StartNew();
double last = 0, pending = 0, next = 0;
while (tree.StubExitCode == null)
{
    double now = clock.Elapsed.TotalSeconds, dt = now - last, step = 1.0 / Engine.PhysicsTicksPerSecond;
    last = now;
    pending += dt;
    for (int i = 0; pending >= step && i < 8; i++, pending -= step)
        tree._PhysicsProcess(step * Engine.TimeScale);
    pending = Math.Min(pending, step);
    Engine.StubFraction = pending / step;
    tree._Process(dt * Engine.TimeScale);
    next = Math.Max(next + 1.0 / (Engine.MaxFps > 0 ? Engine.MaxFps : 60), now);
    double wait = next - clock.Elapsed.TotalSeconds;
    if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
}
tree._Finalize();
return tree.StubExitCode ?? 0;
