namespace GodotPlugins.Game;

using global::System;
using global::System.Reflection;
using global::System.Runtime.InteropServices;
using global::System.Runtime.Loader;
using global::Godot;
using global::Godot.Bridge;
using global::Godot.NativeInterop;

internal static class Main
{
    // [UnmanagedCallersOnly] methods are not inherited, so we cannot put this method in the base class.
    [UnmanagedCallersOnly(EntryPoint = "godotsharp_game_main_init")]
    private static godot_bool InitializeFromGameProject(IntPtr godotDllHandle, IntPtr outManagedCallbacks, IntPtr unmanagedCallbacks, int unmanagedCallbacksSize)
    {
        try
        {
            // The resolver is bound to the Godot DLL handle so the core API assembly's native
            // imports resolve against that already-loaded library.
            DllImportResolver dllImportResolver = new GodotDllImportResolver(godotDllHandle).OnResolveDllImport;

            var coreApiAssembly = typeof(GodotObject).Assembly;

            NativeLibrary.SetDllImportResolver(coreApiAssembly, dllImportResolver);

            // Native functions must be set up before managed callbacks are created or any Godot
            // call is made.
            NativeFuncs.Initialize(unmanagedCallbacks, unmanagedCallbacksSize);

            ManagedCallbacks.Create(outManagedCallbacks);

            // For some reason, the game's assembly is not being loaded through 'AssemblyLoadContext.Default',
            // so we need to use the type's assembly here to make sure all project assemblies are loaded.
            ScriptManagerBridge.LookupScriptsInAssembly(typeof(Main).Assembly);

            return godot_bool.True;
        }
        catch (Exception e)
        {
            // Exceptions must not escape an unmanaged entry point, so any failure is logged and
            // reported to the engine as false.
            System.Console.Error.WriteLine(e);
            return godot_bool.False;
        }
    }
}
