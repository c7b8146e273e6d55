/*
 * Exposes the native entry point the engine calls to start the game's managed side. It sends
 * engine library lookups to the handle passed in, installs the unmanaged callback table, writes
 * managed callbacks back to the engine, and then registers this assembly's scripts.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.Loader;

using Godot.Bridge;
using Godot.NativeInterop;

using ZaltaNia;

namespace GodotPlugins.Game
{
    internal static class Main
    {
        [UnmanagedCallersOnly(EntryPoint = "godotsharp_game_main_init")]
        private static godot_bool InitializeFromGameProject(IntPtr godotDllHandle, IntPtr outManagedCallbacks,
            IntPtr unmanagedCallbacks, int unmanagedCallbacksSize)
        {
            try
            {
                // Inject our resolver to ensure the engine DLL is correctly located by the dotnet runtime
                NativeLibrary.SetDllImportResolver(
                    typeof(Godot.GodotObject).Assembly, 
                    new DllImportResolver(new GodotDllImportResolver(godotDllHandle).OnResolveDllImport));

                // This must run before any interop call that goes through NativeFuncs.
                NativeFuncs.Initialize(unmanagedCallbacks, unmanagedCallbacksSize);

                ManagedCallbacks.Create(outManagedCallbacks);

                ScriptManagerBridge.LookupScriptsInAssembly(typeof(Main).Assembly);

                return godot_bool.True;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                // Any failure is printed to standard error and reported to the engine as false, so
                // no exception crosses the native boundary.
                return false.ToGodotBool();
            }
        }
    }
}
