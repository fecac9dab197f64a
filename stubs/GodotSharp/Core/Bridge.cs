// Stand-in for Godot's engine API (stubs/GodotSharp): Godot.Bridge (script registry) and Godot.NativeInterop (the game's init entry point's plumbing).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Godot.Bridge
{
    public static class ScriptManagerBridge
    {
        private static readonly List<Type> Scripts = new();

        /// <summary>The script classes registered so far (every non-abstract GodotObject subclass of the game).</summary>
        internal static IReadOnlyList<Type> ScriptTypes => Scripts;

        public static void LookupScriptsInAssembly(Assembly assembly)
        {
            foreach (var t in assembly.GetTypes())
                if (!t.IsAbstract && !t.IsGenericTypeDefinition && typeof(GodotObject).IsAssignableFrom(t) && !Scripts.Contains(t))
                    Scripts.Add(t);
        }

        /// <summary>The class of a script path such as res://src/Game/GameState.cs (class name = file name).</summary>
        internal static Type? FindScript(string path)
        {
            var name = Path.GetFileNameWithoutExtension(path);
            Type? nested = null;
            foreach (var t in Scripts)
                if (t.Name == name)
                {
                    if (!t.IsNested) return t;
                    nested ??= t;
                }
            return nested;
        }
    }

    public static class ManagedCallbacks
    {
        public static void Create(nint outManagedCallbacks) { }
    }
}

namespace Godot.NativeInterop
{
    public enum godot_bool : byte { False = 0, True = 1 }

    public sealed class GodotDllImportResolver
    {
        public GodotDllImportResolver(nint internalHandle) { }

        /// <summary>No native engine library here: leaves every import to the default resolution.</summary>
        public nint OnResolveDllImport(string libraryName, Assembly assembly, DllImportSearchPath? searchPath) => 0;
    }

    public static class NativeFuncs
    {
        public static void Initialize(nint unmanagedCallbacks, int unmanagedCallbacksSize) { }
    }
}
