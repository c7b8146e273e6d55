/*
 * Stand-in for the Godot engine: the scene tree and its main loop, viewports and windows. Each physics tick
 * emits PhysicsFrame then runs _PhysicsProcess in tree order; each process frame polls the network, emits
 * ProcessFrame, runs _Process, advances timers; both end by running deferred calls (with the continuations
 * posted to the main thread's synchronization context), then queued frees, then a pending scene change.
 * A scene path res://scenes/NAME.tscn stands for the registered script class NAME.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Godot.Collections;

namespace Godot
{
    public partial class SceneTree : MainLoop
    {
        internal static SceneTree Current;
        internal double StubDelta;
        internal int? StubExitCode;
        internal event Action<double> StubPoll;
        readonly List<Node> _walk = new();
        readonly List<SceneTreeTimer> _timers = new();
        MultiplayerApi _mp;
        Node _nextScene;
        bool _changing;
        long _frame;

        public Window Root { get; private set; }
        public Node CurrentScene { get; set; }
        public bool Paused { get; set; }
        public event Action ProcessFrame, PhysicsFrame;

        public override void _Initialize()
        {
            Current = this;
            SynchronizationContext.SetSynchronizationContext(new MainThreadContext());
            Root = new Window { Name = "root", World3D = new World3D() };
            _mp = new SceneMultiplayer();
            Root.Enter(this);
            Root.ReadyUp();
        }

        public override bool _PhysicsProcess(double delta)
        {
            Engine.PhysicsFrames++;
            Node.Emit(PhysicsFrame);
            Run(true, delta);
            Tick(delta, true);
            EndOfFrame();
            return StubExitCode != null;
        }

        public override bool _Process(double delta)
        {
            Engine.CountFrame();
            _frame++;
            StubDelta = delta;
            if (StubPoll != null) Node.Try(() => StubPoll(delta));
            Node.Emit(ProcessFrame);
            Run(false, delta);
            Tick(delta, false);
            EndOfFrame();
            return StubExitCode != null;
        }

        public override void _Finalize()
        {
            EndOfFrame();
            Root?.Free();
            if (Current == this) Current = null;
        }

        void Run(bool physics, double delta)
        {
            _walk.Clear();
            Root.StubCollect(_walk);
            foreach (var n in _walk)
            {
                if (n.StubTree != this || !n.StubWants(physics) || !n.CanProcess()) continue;
                try
                {
                    if (physics) n._PhysicsProcess(delta); else n._Process(delta);
                }
                catch (Exception e) { GD.PushError(e.ToString()); }
            }
        }

        void Tick(double delta, bool physics)
        {
            foreach (var t in _timers.ToArray())
            {
                if (t.InPhysics != physics || Paused && !t.Always) continue;
                t.TimeLeft -= t.IgnoreTimeScale && Engine.TimeScale > 0 ? delta / Engine.TimeScale : delta;
                if (t.TimeLeft > 0) continue;
                _timers.Remove(t);
                t.Fire();
            }
        }

        /// <summary>Deferred calls until none are left, then queued frees, then a pending scene change.</summary>
        internal void EndOfFrame()
        {
            while (GodotObject.Deferred.TryDequeue(out var a)) Node.Try(a);
            while (Node.FreeQueue.TryDequeue(out var n)) n.Free();
            if (!_changing) return;
            _changing = false;
            var next = _nextScene;
            _nextScene = null;
            CurrentScene = next;
            Root.AddChild(next);
            EndOfFrame();
        }

        /// <summary>The main thread's context, as the engine installs one: a continuation posted from any
        /// thread (an await's) runs on the main thread with the frame's deferred calls.</summary>
        sealed class MainThreadContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state) => GodotObject.Deferred.Enqueue(() => d(state));
            public override SynchronizationContext CreateCopy() => this;
        }

        public Error ChangeSceneToFile(string path)
        {
            var name = Path.GetFileNameWithoutExtension(path);
            if (!Bridge.ScriptManagerBridge.Scripts.TryGetValue(name, out var type))
            {
                GD.PushError($"Cannot open file '{path}'.");
                return Error.CantOpen;
            }
            if (Activator.CreateInstance(type) is not Node scene) return Error.CantCreate;
            scene.Name = name;
            if (CurrentScene != null && IsInstanceValid(CurrentScene))
            {
                CurrentScene.GetParent()?.RemoveChild(CurrentScene);
                CurrentScene.QueueFree();
            }
            CurrentScene = null;
            _nextScene?.Free();
            _nextScene = scene;
            _changing = true;
            return Error.Ok;
        }

        public void Quit(int exitCode = 0) => StubExitCode = exitCode;
        public long GetFrame() => _frame;
        /// <summary>
        /// The forPath argument is ignored and every node gets the one API made in _Initialize;
        /// Godot returns the multiplayer API set for that path with SetMultiplayer, if there is
        /// one.
        /// </summary>
        public MultiplayerApi GetMultiplayer(NodePath forPath = null) => _mp;

        public Array<Node> GetNodesInGroup(StringName group)
        {
            var all = new List<Node>();
            Root.StubCollect(all);
            return new Array<Node>(all.FindAll(n => n.IsInGroup(group)));
        }

        public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false, bool ignoreTimeScale = false)
        {
            var t = new SceneTreeTimer { TimeLeft = timeSec, Always = processAlways, InPhysics = processInPhysics, IgnoreTimeScale = ignoreTimeScale };
            _timers.Add(t);
            return t;
        }
    }

    public partial class SceneTreeTimer : RefCounted
    {
        internal bool Always, InPhysics, IgnoreTimeScale;
        public double TimeLeft { get; set; }
        public event Action Timeout;
        internal void Fire() => Node.Emit(Timeout);
    }

    public partial class Viewport : Node
    {
        public enum Msaa : long { Disabled, Msaa2X, Msaa4X, Msaa8X, Max }
        World3D _own;
        ViewportTexture _tex;
        internal bool StubInputHandled;

        public World3D World3D { get; set; }
        public bool OwnWorld3D { get; set; }
        public Msaa Msaa3D { get; set; }
        public bool GuiDisableInput { get; set; }
        public bool HandleInputLocally { get; set; } = true;
        public float Scaling3DScale { get; set; } = 1;
        public bool TransparentBg { get; set; }
        public event Action SizeChanged;

        /// <summary>Its own world if set, else the enclosing viewport's (as a sub-viewport shares its parent's).</summary>
        public World3D FindWorld3D() => World3D ?? (OwnWorld3D ? _own ??= new World3D() : GetParent()?.GetViewport()?.FindWorld3D());
        public World3D GetWorld3D() => World3D;
        public ViewportTexture GetTexture() => _tex ??= new ViewportTexture { Source = this };
        public void SetInputAsHandled() => StubInputHandled = true;
        public bool IsInputHandled() => StubInputHandled;
        public Vector2 GetMousePosition() => Input.MousePosition;

        public Rect2 GetVisibleRect()
        {
            var s = this switch { Window w => w.Size, SubViewport v => v.Size, _ => default };
            return new Rect2(0, 0, s.X, s.Y);
        }

        /// <summary>The current camera of this viewport: the one marked current, else the first in tree order.</summary>
        public Camera3D GetCamera3D()
        {
            Camera3D first = null;
            var stack = new Stack<Node>();
            stack.Push(this);
            while (stack.Count > 0)
            {
                var n = stack.Pop();
                if (n is Camera3D c) { if (c.Current) return c; first ??= c; }
                if (n != this && n is Viewport) continue;
                for (int i = n.GetChildCount(true) - 1; i >= 0; i--) stack.Push(n.GetChild(i, true));
            }
            return first;
        }
    }

    public partial class Window : Viewport
    {
        public enum ModeEnum : long { Windowed, Minimized, Maximized, Fullscreen, ExclusiveFullscreen }
        public Vector2I Size { get; set; } = new(
            (int)ProjectSettings.GetSetting("display/window/size/viewport_width", 1152),
            (int)ProjectSettings.GetSetting("display/window/size/viewport_height", 648));
        public string Title { get; set; } = "";
        public ModeEnum Mode { get; set; }
        public bool Visible { get; set; } = true;
        /// <summary>
        /// This only shows the window: it is not centred and minsize is ignored, so Size keeps its
        /// value; Godot centres the window and enlarges it to at least minsize.
        /// </summary>
        public void PopupCentered(Vector2I? minsize = null) => Visible = true;
    }
}
