// Stands in for the Godot engine's native side, which can't be had here: the table of unmanaged
// callbacks that GodotSharp calls, filled only with what starting the game and creating, using and
// disposing SwarmCore/SwarmView reach, and the call to the game's entry as the engine makes it.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Godot;
using Godot.Bridge;
using Godot.NativeInterop;

namespace GodotHost;

public static unsafe class Host
{
    // GodotSharp's own layout of the table, read by field name so the offsets follow the package.
    static readonly Type TableType =
        typeof(GodotObject).Assembly.GetType("Godot.NativeInterop.NativeFuncs+UnmanagedCallbacks", true);
    public static readonly int TableSize = Marshal.SizeOf(TableType);

    static readonly IntPtr _table = BuildTable();
    static readonly IntPtr _managedCallbacks = Marshal.AllocHGlobal(Unsafe.SizeOf<ManagedCallbacks>());
    static readonly List<string> _loadedScripts = new();
    static bool _moduleInitialized;

    // Main sets the DLL import resolver, so it can succeed only once per process: start once, share it.
    static readonly Lazy<bool> _started = new(() => _moduleInitialized = CallGameMain(TableSize));

    public static bool Start() => _started.Value;

    public static IReadOnlyList<string> LoadedScripts
    {
        get { lock (_loadedScripts) return _loadedScripts.ToArray(); }
    }

    // Calls `godotsharp_game_main_init` through its unmanaged function pointer, as the engine does.
    public static bool CallGameMain(int tableSize)
    {
        var main = typeof(SwarmLike.SwarmCore).Assembly.GetType("GodotPlugins.Game.Main", true)!
            .GetMethod("InitializeFromGameProject", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
        var init = (delegate* unmanaged<IntPtr, IntPtr, IntPtr, int, godot_bool>)main.MethodHandle.GetFunctionPointer();
        return init(IntPtr.Zero, _managedCallbacks, _table, tableSize) == godot_bool.True;
    }

    static IntPtr BuildTable()
    {
        var table = Marshal.AllocHGlobal(TableSize);
        new Span<byte>((void*)table, TableSize).Clear(); // the callbacks nothing reaches stay null
        void Set(string name, void* fn) => Marshal.WriteIntPtr(table, (int)Marshal.OffsetOf(TableType, name), (IntPtr)fn);
        Set("godotsharp_dotnet_module_is_initialized", (delegate* unmanaged<godot_bool>)&ModuleIsInitialized);
        Set("godotsharp_string_new_with_utf16_chars", (delegate* unmanaged<IntPtr*, char*, void>)&StringNew);
        Set("godotsharp_string_destroy", (delegate* unmanaged<IntPtr*, void>)&HandleDestroy);
        Set("godotsharp_string_name_new_from_string", (delegate* unmanaged<IntPtr*, IntPtr*, void>)&StringNameNew);
        Set("godotsharp_string_name_destroy", (delegate* unmanaged<IntPtr*, void>)&HandleDestroy);
        Set("godotsharp_get_class_constructor", (delegate* unmanaged<IntPtr*, IntPtr>)&GetClassConstructor);
        Set("godotsharp_method_bind_get_method_with_compatibility", (delegate* unmanaged<IntPtr*, IntPtr*, ulong, IntPtr>)&GetMethodBind);
        Set("godotsharp_internal_script_load", (delegate* unmanaged<IntPtr*, IntPtr*, godot_bool>)&ScriptLoad);
        Set("godotsharp_internal_tie_user_managed_to_unmanaged", (delegate* unmanaged<IntPtr, IntPtr, IntPtr*, godot_bool, void>)&TieUserManagedToUnmanaged);
        Set("godotsharp_internal_object_get_associated_gchandle", (delegate* unmanaged<IntPtr, IntPtr>)&GetAssociatedGCHandle);
        Set("godotsharp_internal_refcounted_disposed", (delegate* unmanaged<IntPtr, IntPtr, godot_bool, void>)&RefCountedDisposed);
        return table;
    }

    [UnmanagedCallersOnly]
    static godot_bool ModuleIsInitialized() => _moduleInitialized ? godot_bool.True : godot_bool.False;

    // A String or StringName here is a GC handle to a managed string: its format is the host's own.
    static string Text(IntPtr handle) => (string)GCHandle.FromIntPtr(handle).Target!;
    static IntPtr NewText(string text) => GCHandle.ToIntPtr(GCHandle.Alloc(text));

    [UnmanagedCallersOnly]
    static void StringNew(IntPtr* dest, char* contents) => *dest = NewText(new string(contents));

    [UnmanagedCallersOnly]
    static void StringNameNew(IntPtr* dest, IntPtr* name) => *dest = NewText(Text(*name));

    [UnmanagedCallersOnly]
    static void HandleDestroy(IntPtr* self)
    {
        GCHandle.FromIntPtr(*self).Free();
        *self = IntPtr.Zero;
    }

    [UnmanagedCallersOnly]
    static IntPtr GetClassConstructor(IntPtr* className) => (IntPtr)(delegate* unmanaged<godot_bool, IntPtr>)&ConstructObject;

    // A native object is one slot: the GC handle of the managed object tied to it.
    [UnmanagedCallersOnly]
    static IntPtr ConstructObject(godot_bool _) => (IntPtr)NativeMemory.AllocZeroed((nuint)IntPtr.Size);

    // Method binds are looked up by every class's static fields but only called by engine methods.
    [UnmanagedCallersOnly]
    static IntPtr GetMethodBind(IntPtr* className, IntPtr* methodName, ulong hash) => 1;

    [UnmanagedCallersOnly]
    static godot_bool ScriptLoad(IntPtr* path, IntPtr* script)
    {
        lock (_loadedScripts)
            if (!_loadedScripts.Contains(Text(*path))) _loadedScripts.Add(Text(*path));
        return godot_bool.True;
    }

    [UnmanagedCallersOnly]
    static void TieUserManagedToUnmanaged(IntPtr gcHandle, IntPtr unmanaged, IntPtr* script, godot_bool refCounted) =>
        *(IntPtr*)unmanaged = gcHandle;

    [UnmanagedCallersOnly]
    static IntPtr GetAssociatedGCHandle(IntPtr unmanaged) => *(IntPtr*)unmanaged;

    // Finalizers call this from their own thread: it touches only the object being released.
    [UnmanagedCallersOnly]
    static void RefCountedDisposed(IntPtr unmanaged, IntPtr gcHandleToFree, godot_bool isFinalizer)
    {
        if (gcHandleToFree != IntPtr.Zero) GCHandle.FromIntPtr(gcHandleToFree).Free();
        NativeMemory.Free((void*)unmanaged);
    }
}
