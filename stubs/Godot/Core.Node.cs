/*
 * Stand-in for the Godot engine: Node, the scene tree's element. Children in order with unique names, paths,
 * groups, process modes and pause, and the engine's callback order: _EnterTree parent first, _Ready children
 * first and once, _ExitTree children first; QueueFree frees at the end of the frame.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Godot.Collections;

namespace Godot
{
    public partial class Node : GodotObject
    {
        public enum ProcessModeEnum : long { Inherit, Pausable, WhenPaused, Always, Disabled }
        public enum InternalMode : long { Disabled, Front, Back }
        public new partial class MethodName : GodotObject.MethodName
        {
            public static readonly StringName AddChild = "add_child";
        }
        public delegate void ChildEnteredTreeEventHandler(Node node);
        public delegate void ChildExitingTreeEventHandler(Node node);

        internal static readonly ConcurrentQueue<Node> FreeQueue = new();
        static long _autoName;
        static readonly ConcurrentDictionary<Type, int> Overrides = new();
        Node _parent;
        readonly List<Node> _kids = new();
        System.Collections.Generic.Dictionary<string, Node> _byName;
        HashSet<string> _groups;
        int _front, _back;
        InternalMode _internal;
        StringName _name = "";
        bool _readyDone, _readyNotified, _process = true, _physics = true, _input = true, _unhandled = true;
        internal SceneTree StubTree;

        public event Action Ready, TreeEntered, TreeExiting, TreeExited;
        public event ChildEnteredTreeEventHandler ChildEnteredTree;
        public event ChildExitingTreeEventHandler ChildExitingTree;

        /// <summary>
        /// Any node is accepted as owner here; the engine rejects an owner that is not an ancestor
        /// of this node.
        /// </summary>
        public Node Owner { get; set; }
        public ProcessModeEnum ProcessMode { get; set; }
        public MultiplayerApi Multiplayer => StubTree?.GetMultiplayer();

        public StringName Name
        {
            get => _name;
            // The name is taken as given; the engine replaces characters it does not allow in node
            // names, such as '/', ':' or '%', with underscores.
            set
            {
                string n = value ?? "";
                if (_parent == null) { _name = n; return; }
                _parent._byName.Remove(_name);
                _parent._byName[_name = _parent.Unique(n, this, true)] = this;
            }
        }

        public override string ToString() => $"{_name}:{base.ToString()}";

        /// <summary>A name no other child has: readable ones get a number, others "@Name@N" like the engine.</summary>
        string Unique(string n, Node node, bool readable)
        {
            _byName ??= new();
            if (n.Length == 0 && readable) n = node.GetClass();
            if (n.Length > 0 && (!_byName.TryGetValue(n, out var o) || o == node)) return n;
            if (!readable) return $"@{(n.Length > 0 ? n : node.GetClass())}@{System.Threading.Interlocked.Increment(ref _autoName)}";
            string stem = n.TrimEnd("0123456789".ToCharArray());
            int i = stem.Length < n.Length ? int.Parse(n[stem.Length..]) + 1 : 2;
            while (_byName.ContainsKey(stem + i)) i++;
            return stem + i;
        }

        public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
        {
            if (node == null || node._parent != null || node == this || !IsInstanceValid(node))
            {
                GD.PushError($"Can't add child '{node?.Name}' to '{Name}': null, freed or already has a parent.");
                return;
            }
            node._name = Unique(node._name, node, forceReadableName);
            _byName[node._name] = node;
            node._internal = @internal;
            int at = @internal == InternalMode.Front ? _front++ : @internal == InternalMode.Back ? _kids.Count : _kids.Count - _back;
            if (@internal == InternalMode.Back) _back++;
            _kids.Insert(at, node);
            node._parent = this;
            if (StubTree != null)
            {
                node.Enter(StubTree);
                if (_readyNotified) node.ReadyUp();
            }
        }

        public void RemoveChild(Node node)
        {
            if (node?._parent != this) { GD.PushError($"Can't remove child '{node?.Name}': not a child of '{Name}'."); return; }
            bool inTree = node.StubTree != null;
            if (inTree) node.Exit();
            _kids.Remove(node);
            _byName.Remove(node._name);
            if (node._internal == InternalMode.Front) _front--;
            if (node._internal == InternalMode.Back) _back--;
            node._parent = null;
            if (inTree) node.Exited();
        }

        internal void Enter(SceneTree t)
        {
            StubTree = t;
            Try(_StubEnterTree);
            Try(_EnterTree);
            Emit(TreeEntered);
            if (_parent?.ChildEnteredTree is { } ce) Try(() => ce(this));
            foreach (var k in _kids.ToArray())
                if (k._parent == this && k.StubTree != t) k.Enter(t);
        }

        internal void ReadyUp()
        {
            _readyNotified = true;
            foreach (var k in _kids.ToArray())
                if (k._parent == this && k.StubTree != null && !k._readyNotified) k.ReadyUp();
            if (_readyDone || StubTree == null) return;
            _readyDone = true;
            Try(_Ready);
            Emit(Ready);
        }

        void Exit()
        {
            for (int i = _kids.Count - 1; i >= 0; i--)
                if (i < _kids.Count && _kids[i].StubTree != null) _kids[i].Exit();
            Try(_ExitTree);
            Emit(TreeExiting);
            Try(_StubExitTree);
            if (_parent?.ChildExitingTree is { } ce) Try(() => ce(this));
            StubTree = null;
            _readyNotified = false;
        }

        void Exited()
        {
            foreach (var k in _kids.ToArray()) k.Exited();
            Emit(TreeExited);
        }

        /// <summary>As the engine does, an exception in a callback is printed and the frame goes on.</summary>
        internal static void Try(Action a)
        {
            try { a(); }
            catch (Exception e) { GD.PushError(e.ToString()); }
        }

        /// <summary>Raises an event handler by handler, so that one that throws does not stop the others.</summary>
        internal static void Emit(Action ev)
        {
            if (ev != null) foreach (Action a in ev.GetInvocationList()) Try(a);
        }

        internal override void StubFree()
        {
            if (StubFreed) return;
            if (_parent != null) _parent.RemoveChild(this);
            else if (StubTree != null) { Exit(); Exited(); }
            foreach (var k in _kids.ToArray()) { k._parent = null; k.StubFree(); }
            _kids.Clear();
            _byName = null;
            StubFreed = true;
        }

        public void QueueFree()
        {
            if (StubQueued || StubFreed) return;
            StubQueued = true;
            FreeQueue.Enqueue(this);
        }

        /// <summary>Hooks for the stand-in's physics: run right before _EnterTree and right after _ExitTree.</summary>
        internal virtual void _StubEnterTree() { }
        internal virtual void _StubExitTree() { }

        public virtual void _EnterTree() { }
        public virtual void _ExitTree() { }
        public virtual void _Ready() { }
        public virtual void _Process(double delta) { }
        public virtual void _PhysicsProcess(double delta) { }
        public virtual void _Input(InputEvent @event) { }
        public virtual void _UnhandledInput(InputEvent @event) { }

        /// <summary>Bit 1: the class overrides _Process, bit 2: _PhysicsProcess (the engine only calls those).</summary>
        internal int StubOverrides => Overrides.GetOrAdd(GetType(), t =>
            (t.GetMethod(nameof(_Process))!.DeclaringType != typeof(Node) ? 1 : 0)
            | (t.GetMethod(nameof(_PhysicsProcess))!.DeclaringType != typeof(Node) ? 2 : 0));

        internal bool StubWants(bool physics) => (StubOverrides & (physics ? 2 : 1)) != 0 && (physics ? _physics : _process);

        public bool IsInsideTree() => StubTree != null;
        public SceneTree GetTree() => StubTree;
        public Node GetParent() => _parent;
        public Viewport GetViewport() => StubTree == null ? null : Up<Viewport>();
        public Window GetWindow() => StubTree == null ? null : Up<Window>();
        T Up<T>() where T : Node
        {
            for (var n = this; n != null; n = n._parent) if (n is T t) return t;
            return null;
        }

        List<Node> Kids(bool includeInternal) => includeInternal || _front + _back == 0 ? _kids : _kids.GetRange(_front, _kids.Count - _front - _back);
        public int GetChildCount(bool includeInternal = false) => includeInternal ? _kids.Count : _kids.Count - _front - _back;
        public Array<Node> GetChildren(bool includeInternal = false) => new(Kids(includeInternal));
        /// <summary>
        /// An index out of range gives null here without the error the engine prints.
        /// </summary>
        public Node GetChild(int idx, bool includeInternal = false)
        {
            var k = Kids(includeInternal);
            if (idx < 0) idx += k.Count;
            return idx >= 0 && idx < k.Count ? k[idx] : null;
        }
        public T GetChild<T>(int idx, bool includeInternal = false) where T : class => (T)(object)GetChild(idx, includeInternal);
        public int GetIndex(bool includeInternal = false) => _parent == null ? -1 : _parent._kids.IndexOf(this) - (includeInternal ? 0 : _parent._front);

        /// <summary>
        /// A node that is not a child is ignored, and an index out of range is clamped, silently
        /// here; the engine prints an error in both cases.
        /// </summary>
        public void MoveChild(Node childNode, int toIndex)
        {
            if (childNode?._parent != this) return;
            _kids.Remove(childNode);
            if (toIndex < 0) toIndex += _kids.Count + 1;
            _kids.Insert(Math.Clamp(toIndex + (childNode._internal == InternalMode.Disabled ? _front : 0), 0, _kids.Count), childNode);
        }

        public Node GetNodeOrNull(NodePath path)
        {
            // Each path element is looked up as a plain child name, so a "%" unique name or a ":"
            // property subpath is not resolved as the engine resolves it.
            string s = path;
            if (string.IsNullOrEmpty(s)) return null;
            Node n = this;
            var parts = s.Split('/', StringSplitOptions.RemoveEmptyEntries);
            int i = 0;
            if (s[0] == '/')
            {
                n = StubTree?.Root;
                if (n == null || parts.Length == 0 || parts[0] != n.Name) return null;
                i = 1;
            }
            for (; i < parts.Length && n != null; i++)
                n = parts[i] == "." ? n : parts[i] == ".." ? n._parent
                    : n._byName != null && n._byName.TryGetValue(parts[i], out var c) ? c : null;
            return n;
        }

        public Node GetNode(NodePath path)
        {
            var n = GetNodeOrNull(path);
            if (n == null) GD.PushError($"Node not found: \"{path}\" (relative to \"{Name}\").");
            return n;
        }
        public T GetNode<T>(NodePath path) where T : class => (T)(object)GetNode(path);
        public T GetNodeOrNull<T>(NodePath path) where T : class => GetNodeOrNull(path) as T;

        public Node FindChild(string pattern, bool recursive = true, bool owned = true)
            => Find(pattern, "", recursive, owned).FirstOrDefault();
        public Array<Node> FindChildren(string pattern, string type = "", bool recursive = true, bool owned = true)
            => new(Find(pattern, type, recursive, owned));
        IEnumerable<Node> Find(string pattern, string type, bool recursive, bool owned)
        {
            foreach (var k in _kids.ToArray())
            {
                if ((!owned || k.Owner != null) && ((string)k._name).Match(pattern) && (type == "" || k.IsClass(type))) yield return k;
                if (recursive) foreach (var d in k.Find(pattern, type, true, owned)) yield return d;
            }
        }

        /// <summary>
        /// The persistent flag is ignored here; in the engine it marks the group to be saved with
        /// the scene.
        /// </summary>
        public void AddToGroup(StringName group, bool persistent = false) => (_groups ??= new()).Add(group);
        public void RemoveFromGroup(StringName group) => _groups?.Remove(group);
        public bool IsInGroup(StringName group) => _groups?.Contains(group) ?? false;

        /// <summary>
        /// These flags start true for every node here; the engine switches processing on at ready,
        /// and only for nodes that override the matching callback, so IsProcessing and the others
        /// read false otherwise.
        /// </summary>
        public void SetProcess(bool enable) => _process = enable;
        public bool IsProcessing() => _process;
        public void SetPhysicsProcess(bool enable) => _physics = enable;
        public bool IsPhysicsProcessing() => _physics;
        public void SetProcessInput(bool enable) => _input = enable;
        public bool IsProcessingInput() => _input;
        public void SetProcessUnhandledInput(bool enable) => _unhandled = enable;
        public bool IsProcessingUnhandledInput() => _unhandled;
        public double GetProcessDeltaTime() => StubTree?.StubDelta ?? 0;
        public double GetPhysicsProcessDeltaTime() => 1.0 / Engine.PhysicsTicksPerSecond;

        /// <summary>Whether the node runs now: its own or inherited process mode against the tree's pause.</summary>
        public bool CanProcess()
        {
            if (StubTree == null) return false;
            var n = this;
            while (n.ProcessMode == ProcessModeEnum.Inherit && n._parent != null) n = n._parent;
            return n.ProcessMode switch
            {
                ProcessModeEnum.Always => true,
                ProcessModeEnum.Disabled => false,
                ProcessModeEnum.WhenPaused => StubTree.Paused,
                _ => !StubTree.Paused,
            };
        }

        /// <summary>This node and its descendants in tree order, for the frame loop and group queries.</summary>
        internal void StubCollect(List<Node> into)
        {
            into.Add(this);
            foreach (var k in _kids) k.StubCollect(into);
        }
    }
}
