// Stand-in for Godot's engine API (stubs/GodotSharp): GD, OS, ProjectSettings, Time, Performance, RenderingServer, Error and the script attributes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Godot;

public static class GD
{
    /// <summary>The global random generator (fixed seed, so runs repeat).</summary>
    internal static Random Rng = new(20240611);

    public static void Print(string what) => Console.Out.WriteLine(what);
    public static void PrintErr(string what) => Console.Error.WriteLine(what);
    public static void PushError(string message) => Console.Error.WriteLine("ERROR: " + message);
    public static void PushWarning(string message) => Console.Error.WriteLine("WARNING: " + message);
    public static T Load<T>(string path) where T : class => ResourceLoader.Load<T>(path);
    /// <summary>
    /// Draws from the fixed-seed generator, so every run gives the same numbers, unlike Godot,
    /// whose global generator is seeded randomly at startup.
    /// </summary>
    public static float Randf() => (float)Rng.NextDouble();
    public static uint Randi() => (uint)Rng.NextInt64(0, 1L << 32);
    public static double RandRange(double from, double to) => from + (to - from) * Rng.NextDouble();
}

public static class OS
{
    /// <summary>Set by the host: the engine's arguments, and the user arguments after "--".</summary>
    internal static string[] CmdlineArgs = System.Array.Empty<string>();
    internal static string[] CmdlineUserArgs = System.Array.Empty<string>();

    public static string[] GetCmdlineArgs() => (string[])CmdlineArgs.Clone();
    public static string[] GetCmdlineUserArgs() => (string[])CmdlineUserArgs.Clone();
}

public static class ProjectSettings
{
    private static string? _appName;

    /// <summary>The project folder (res://); set by the host, the current directory otherwise.</summary>
    internal static string ProjectDir { get; set; } = Directory.GetCurrentDirectory();

    /// <summary>application/config/name; read from project.godot when the host hasn't set it.</summary>
    internal static string AppName
    {
        get => _appName ??= ReadAppName() ?? "RaltaFen";
        set => _appName = value;
    }

    private static string? ReadAppName()
    {
        var file = Path.Combine(ProjectDir, "project.godot");
        if (!File.Exists(file)) return null;
        var m = Regex.Match(File.ReadAllText(file), "^config/name=\"([^\"]*)\"", RegexOptions.Multiline);
        return m.Success ? m.Groups[1].Value : null;
    }

    internal static string UserDir
    {
        get
        {
            // The user folder always follows the XDG layout under the home profile on any
            // platform, unlike Godot, which uses each platform's own application-data folder.
            var data = System.Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            if (string.IsNullOrEmpty(data))
                data = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".local", "share");
            return Path.Combine(data, "godot", "app_userdata", AppName);
        }
    }

    public static string GlobalizePath(string path)
    {
        if (path.StartsWith("res://", StringComparison.Ordinal)) return Join(ProjectDir, path[6..]);
        if (path.StartsWith("user://", StringComparison.Ordinal)) return Join(UserDir, path[7..]);
        return path;
    }

    private static string Join(string root, string rest) =>
        rest.Length == 0 ? root : root.TrimEnd('/') + "/" + rest.TrimStart('/');
}

/// <summary>
/// Ticks here count simulated frames at the fixed step, unlike Godot, where GetTicksMsec reads the
/// real clock since engine start.
/// </summary>
public static class Time
{
    /// <summary>Simulated milliseconds: the fixed frame step times the frames run so far.</summary>
    public static ulong GetTicksMsec() => (ulong)Math.Round(EngineLoop.Elapsed * 1000.0);
}

public static class Performance
{
    public enum Monitor
    {
        TimeFps, TimeProcess, TimePhysicsProcess, TimeNavigationProcess, MemoryStatic, MemoryStaticMax,
        MemoryMessageBufferMax, ObjectCount, ObjectResourceCount, ObjectNodeCount, ObjectOrphanNodeCount,
        RenderTotalObjectsInFrame, RenderTotalPrimitivesInFrame, RenderTotalDrawCallsInFrame,
    }

    /// <summary>Wall-clock seconds of the last frame's process and physics steps (set by the loop).</summary>
    internal static double ProcessTime, PhysicsTime;

    /// <summary>
    /// The FPS value is the configured frame rate rather than a measured one. Every monitor not
    /// listed gives 0 in this stub, unlike Godot, which reports real memory, object and render
    /// counts.
    /// </summary>
    public static double GetMonitor(Monitor monitor) => monitor switch
    {
        Monitor.TimeFps => EngineLoop.FramesPerSecond,
        Monitor.TimeProcess => ProcessTime,
        Monitor.TimePhysicsProcess => PhysicsTime,
        Monitor.ObjectNodeCount => Node.LiveCount,
        _ => 0,
    };
}

public static class RenderingServer
{
    public class SignalName
    {
        public static readonly StringName FramePostDraw = "frame_post_draw";
    }

    internal static readonly Dictionary<string, Variant> GlobalShaderParameters = new();

    public static RenderingServerInstance Singleton { get; } = new();

    public static void GlobalShaderParameterSet(StringName name, Variant value) => GlobalShaderParameters[name.ToString()] = value;
}

/// <summary>The rendering server as an object (the source of the frame_post_draw signal).</summary>
public sealed class RenderingServerInstance : GodotObject
{
    internal RenderingServerInstance() { }
}

public enum Error
{
    Ok, Failed, Unavailable, Unconfigured, Unauthorized, ParameterRangeError, OutOfMemory, FileNotFound,
    FileBadDrive, FileBadPath, FileNoPermission, FileAlreadyInUse, FileCantOpen, FileCantWrite, FileCantRead,
    FileUnrecognized, FileCorrupt, FileMissingDependencies, FileEof, CantOpen, CantCreate, QueryFailed,
    AlreadyInUse, Locked, Timeout, CantConnect, CantResolve, ConnectionError, CantAcquireResource, CantFork,
    InvalidData, InvalidParameter, AlreadyExists, DoesNotExist, DatabaseCantRead, DatabaseCantWrite,
    CompilationFailed, MethodNotFound, LinkFailed, ScriptFailed, CyclicLink, InvalidDeclaration,
    DuplicateSymbol, ParseError, Busy, Skip, Help, Bug, PrinterOnFire,
}

public enum PropertyHint { None, Range, Enum }

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public sealed class ExportAttribute : Attribute
{
    public ExportAttribute(PropertyHint hint = PropertyHint.None, string hintString = "") { }
}

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property, AllowMultiple = true)]
public sealed class ExportGroupAttribute : Attribute
{
    public ExportGroupAttribute(string name, string prefix = "") { }
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class GlobalClassAttribute : Attribute { }
