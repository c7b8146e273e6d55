/*
 * Stand-in for the Godot engine: the pieces of the managed bridge that the game's entry point
 * (GodotPlugins.Game.Main) calls. There is no native side: the callback tables are left alone, and
 * registering the game assembly's scripts records each node class by name, so that scene paths and
 * autoloads can name them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Godot.Bridge
{
    public partial struct ManagedCallbacks
    {
        public static void Create(IntPtr outManagedCallbacks) { }
    }

    public static partial class ScriptManagerBridge
    {
        /// <summary>Script classes by class name, as registered from the game assembly.</summary>
        internal static readonly Dictionary<string, Type> Scripts = new();

        public static void LookupScriptsInAssembly(Assembly assembly)
        {
            foreach (var t in assembly.GetTypes())
                if (!t.IsAbstract && !t.IsGenericTypeDefinition && t.IsSubclassOf(typeof(GodotObject))) Scripts[t.Name] = t;
        }
    }
}

namespace Godot.NativeInterop
{
    public enum godot_bool : byte { False, True }

    public static partial class GodotBoolExtensions
    {
        public static godot_bool ToGodotBool(this bool @bool) => @bool ? godot_bool.True : godot_bool.False;
        public static bool ToBool(this godot_bool godotBool) => godotBool != godot_bool.False;
    }

    public static partial class NativeFuncs
    {
        public static void Initialize(IntPtr unmanagedCallbacks, int unmanagedCallbacksSize) { }
    }

    public partial class GodotDllImportResolver
    {
        readonly IntPtr _handle;
        public GodotDllImportResolver(IntPtr internalHandle) => _handle = internalHandle;
        public IntPtr OnResolveDllImport(string libraryName, Assembly assembly, DllImportSearchPath? searchPath)
            => libraryName == "libgodot" ? _handle : IntPtr.Zero;
    }
}
