/*
 * Godot's native host calls this exported entry point at startup. It routes the core API
 * assembly's native imports through the supplied library handle, stores the unmanaged callback
 * table, fills the managed callback table and registers this assembly's script types. Any
 * exception is written to standard error and reported as false.
 */
#pragma warning disable IDE1006 // Naming rule violation

using System;
using System.Runtime.InteropServices;
using Godot;
using Godot.Bridge;
using Godot.NativeInterop;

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
                DllImportResolver dllImportResolver = new GodotDllImportResolver(godotDllHandle).OnResolveDllImport;
                var coreApiAssembly = typeof(GodotObject).Assembly;
                // The resolver is set before any other step so that later native imports in the
                // core assembly bind to the given handle.
                NativeLibrary.SetDllImportResolver(coreApiAssembly, dllImportResolver);

                NativeFuncs.Initialize(unmanagedCallbacks, unmanagedCallbacksSize);
                ManagedCallbacks.Create(outManagedCallbacks);

                ScriptManagerBridge.LookupScriptsInAssembly(typeof(Main).Assembly);

                return godot_bool.True;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
                return godot_bool.False;
            }
        }
    }
}
