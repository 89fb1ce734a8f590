/*
 * Starts the managed game side when the native host calls in. It sends the core API assembly's
 * DllImports through a resolver built on the host's library handle, sets up native functions from
 * the callback table, and fills in the managed callback table. It then scans this assembly for
 * scripts.
 */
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
        private static godot_bool InitializeFromGameProject(IntPtr godotDllHandle, IntPtr outManagedCallbacks, IntPtr unmanagedCallbacks, int unmanagedCallbacksSize)
        {
            try
            {
                DllImportResolver dllImportResolver = new GodotDllImportResolver(godotDllHandle).OnResolveDllImport;

                var coreApiAssembly = typeof(GodotObject).Assembly;

                NativeLibrary.SetDllImportResolver(coreApiAssembly, dllImportResolver);

                NativeFuncs.Initialize(unmanagedCallbacks, unmanagedCallbacksSize);

                ManagedCallbacks.Create(outManagedCallbacks);

                // Load the main game assembly and look for scripts
                ScriptManagerBridge.LookupScriptsInAssembly(typeof(Main).Assembly);
                return godot_bool.True;
            }
            catch (Exception e)
            {
                // Any failure is printed to stderr and reported as false, so no exception crosses
                // the unmanaged boundary.
                Console.Error.WriteLine(e);
                return godot_bool.False;
            }
        }
    }
}
