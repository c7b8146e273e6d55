/*
 * Stand-in for the Godot engine: the object model. GodotObject (instance ids, metadata, calls and signals by
 * name through reflection, deferred calls), RefCounted, Resource, MainLoop, StringName, NodePath, Rid,
 * Callable and the Error codes. Deferred calls from any thread queue up and run at the end of a frame.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

[assembly: InternalsVisibleTo("Host")]
[assembly: InternalsVisibleTo("ZaltaNia.Tests")]

namespace Godot
{
    public partial class GodotObject : IDisposable
    {
        static readonly Dictionary<ulong, WeakReference<GodotObject>> Ids = new();
        static ulong _lastId = 1 << 20;
        internal static readonly ConcurrentQueue<Action> Deferred = new();
        ulong _id;
        internal bool StubFreed;
        Dictionary<string, Variant> _meta;

        public ulong GetInstanceId()
        {
            if (_id == 0)
                lock (Ids) { if (_id == 0) Ids[_id = ++_lastId] = new WeakReference<GodotObject>(this); }
            return _id;
        }

        public static GodotObject InstanceFromId(ulong instanceId)
        {
            lock (Ids) return Ids.TryGetValue(instanceId, out var w) && w.TryGetTarget(out var o) && !o.StubFreed ? o : null;
        }

        public static bool IsInstanceValid(GodotObject instance) => instance != null && !instance.StubFreed;

        public void Free()
        {
            StubFree();
            lock (Ids) Ids.Remove(_id);
        }

        internal virtual void StubFree() => StubFreed = true;
        public void Dispose() { Dispose(true); GC.SuppressFinalize(this); }
        protected virtual void Dispose(bool disposing) { if (this is not Node) StubFreed = true; }

        /// <summary>The engine class name: the nearest class of the engine library in the inheritance chain.</summary>
        public string GetClass()
        {
            var t = GetType();
            while (t.Assembly != typeof(GodotObject).Assembly) t = t.BaseType;
            return t.Name;
        }

        public bool IsClass(string @class)
        {
            // Walks the C# types, so the name of a script class, or of any C# base class below the
            // engine classes, matches here too; Godot's IsClass checks only the engine class
            // hierarchy and ignores script class names.
            for (var t = GetType(); t != null; t = t.BaseType) if (t.Name == @class) return true;
            return false;
        }

        public override string ToString() => $"<{GetClass()}#{GetInstanceId()}>";

        public void SetMeta(StringName name, Variant value) => (_meta ??= new())[name] = value;
        public Variant GetMeta(StringName name, Variant @default = default)
            => _meta != null && _meta.TryGetValue(name, out var v) ? v : @default;
        public bool HasMeta(StringName name) => _meta?.ContainsKey(name) ?? false;
        public void RemoveMeta(StringName name) => _meta?.Remove(name);

        public Variant Call(StringName method, params Variant[] args)
        {
            var ms = GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .Where(m => Norm(m.Name) == Norm(method) && m.GetParameters().Length >= args.Length
                    && m.GetParameters().Skip(args.Length).All(p => p.HasDefaultValue));
            var mi = ms.FirstOrDefault(m => m.GetParameters().Length == args.Length) ?? ms.FirstOrDefault();
            if (mi == null) { GD.PushError($"Method '{method}' not found on {this}."); return default; }
            var ps = mi.GetParameters();
            var a = ps.Select((p, i) => i < args.Length ? args[i].To(p.ParameterType) : p.DefaultValue).ToArray();
            return Variant.Of(mi.Invoke(this, BindingFlags.DoNotWrapExceptions, null, a, null));
        }

        public Variant CallDeferred(StringName method, params Variant[] args)
        {
            Deferred.Enqueue(() => { if (IsInstanceValid(this)) Call(method, args); });
            return default;
        }

        /// <summary>Raises the C# event named like the signal, with the arguments converted to its parameters.</summary>
        public Error EmitSignal(StringName signal, params Variant[] args)
        {
            FieldInfo f = null;
            for (var t = GetType(); f == null && t != null; t = t.BaseType)
                f = t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => Norm(x.Name) == Norm(signal) && typeof(Delegate).IsAssignableFrom(x.FieldType));
            if (f?.GetValue(this) is Delegate d) foreach (var one in d.GetInvocationList()) Invoke(one, args);
            return f == null ? Error.DoesNotExist : Error.Ok;
        }

        /// <summary>Calls a delegate with Variant arguments converted to its parameter types.</summary>
        internal static object Invoke(Delegate d, Variant[] args)
        {
            var ps = d.Method.GetParameters();
            try { return d.DynamicInvoke(ps.Select((p, i) => args[i].To(p.ParameterType)).ToArray()); }
            catch (TargetInvocationException e) { ExceptionDispatchInfo.Throw(e.InnerException!); throw; }
        }

        /// <summary>Engine names ("add_child") and C# names ("AddChild") compare equal.</summary>
        static string Norm(string s) => s.Replace("_", "").ToLowerInvariant();

        public partial class MethodName { }

        internal void StubFresh()
        {
            _id = 0;
            if (_meta != null) _meta = new(_meta);
        }

        public bool IsQueuedForDeletion() => StubQueued;
        internal bool StubQueued;
    }

    public partial class RefCounted : GodotObject { }

    public partial class Resource : RefCounted
    {
        public string ResourcePath { get; set; } = "";
        public string ResourceName { get; set; } = "";

        /// <summary>A field-by-field copy with its own id and metadata (virtual here only, so that resources
        /// holding lists can copy them).</summary>
        public virtual Resource Duplicate(bool subresources = false)
        {
            // The subresources argument is ignored, so the copy is always shallow and shares every
            // nested resource and every other reference-type field with the original; Godot's
            // Duplicate(true) also duplicates the nested resources.
            var r = (Resource)MemberwiseClone();
            r.StubFresh();
            return r;
        }
    }

    public partial class MainLoop : GodotObject
    {
        public virtual void _Initialize() { }
        public virtual bool _PhysicsProcess(double delta) => false;
        public virtual bool _Process(double delta) => false;
        public virtual void _Finalize() { }
    }

    public sealed partial class StringName : IDisposable, IEquatable<StringName>
    {
        readonly string _s;
        public StringName() => _s = "";
        public StringName(string name) => _s = name ?? "";
        public bool IsEmpty => _s.Length == 0;
        public static implicit operator StringName(string from) => from == null ? null : new StringName(from);
        public static implicit operator string(StringName from) => from?._s;
        public static bool operator ==(StringName left, StringName right) => left?._s == right?._s;
        public static bool operator !=(StringName left, StringName right) => !(left == right);
        public bool Equals(StringName other) => other?._s == _s;
        public override bool Equals(object obj) => obj is StringName s && s._s == _s;
        public override int GetHashCode() => _s.GetHashCode();
        public override string ToString() => _s;
        public void Dispose() { }
    }

    public sealed partial class NodePath : IDisposable, IEquatable<NodePath>
    {
        readonly string _s;
        public NodePath() => _s = "";
        public NodePath(string path) => _s = path ?? "";
        public bool IsAbsolute() => _s.StartsWith('/');
        public bool IsEmpty => _s.Length == 0;
        public static implicit operator NodePath(string from) => from == null ? null : new NodePath(from);
        public static implicit operator string(NodePath from) => from?._s;
        public static bool operator ==(NodePath left, NodePath right) => left?._s == right?._s;
        public static bool operator !=(NodePath left, NodePath right) => !(left == right);
        public bool Equals(NodePath other) => other?._s == _s;
        public override bool Equals(object obj) => obj is NodePath s && s._s == _s;
        public override int GetHashCode() => _s.GetHashCode();
        public override string ToString() => _s;
        public void Dispose() { }
    }

    public readonly partial struct Rid : IEquatable<Rid>
    {
        static long _last;
        internal Rid(ulong id) => Id = id;
        internal static Rid StubNew() => new((ulong)System.Threading.Interlocked.Increment(ref _last));
        public ulong Id { get; }
        public bool IsValid => Id != 0;
        public static bool operator ==(Rid left, Rid right) => left.Id == right.Id;
        public static bool operator !=(Rid left, Rid right) => left.Id != right.Id;
        public bool Equals(Rid other) => Id == other.Id;
        public override bool Equals(object obj) => obj is Rid r && r.Id == Id;
        public override int GetHashCode() => Id.GetHashCode();
        public override string ToString() => $"RID({Id})";
    }

    public readonly partial struct Callable
    {
        public Callable(GodotObject target, StringName method) { Target = target; Method = method; Delegate = null; }
        Callable(Delegate d) { Delegate = d; Target = d.Target as GodotObject; Method = null; }
        public GodotObject Target { get; }
        public StringName Method { get; }
        public Delegate Delegate { get; }
        public static Callable From(Action action) => new(action);
        public static Callable From<T0>(Action<T0> action) => new(action);
        public static Callable From<TResult>(Func<TResult> func) => new(func);

        public Variant Call(params Variant[] args)
            => Delegate == null ? Target.Call(Method, args) : Variant.Of(GodotObject.Invoke(Delegate, args));

        public void CallDeferred(params Variant[] args)
        {
            var c = this;
            GodotObject.Deferred.Enqueue(() => c.Call(args));
        }
    }

    public enum Error : long
    {
        Ok, Failed, Unavailable, Unconfigured, Unauthorized, ParameterRangeError, OutOfMemory, FileNotFound, FileBadDrive,
        FileBadPath, FileNoPermission, FileAlreadyInUse, FileCantOpen, FileCantWrite, FileCantRead, FileUnrecognized,
        FileCorrupt, FileMissingDependencies, FileEof, CantOpen, CantCreate, QueryFailed, AlreadyInUse, Locked, Timeout,
        CantConnect, CantResolve, ConnectionError, CantAcquireResource, CantFork, InvalidData, InvalidParameter,
        AlreadyExists, DoesNotExist, DatabaseCantRead, DatabaseCantWrite, CompilationFailed, MethodNotFound, LinkFailed,
        ScriptFailed, CyclicLink, InvalidDeclaration, DuplicateSymbol, ParseError, Busy, Skip, Help, Bug, PrinterOnFire
    }
}
