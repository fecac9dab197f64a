// Stand-in for the `godot` executable (stubs/GodotHost): loads the project and runs its scene tree at a fixed step.
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using Godot;
using Godot.Bridge;
using Godot.NativeInterop;

namespace GodotHost;

/// <summary>
/// Mimics the godot executable's start-up. It parses the flags, reads project.godot, runs the game
/// assembly's exported init entry point, adds the autoloads under the root, and opens the --script,
/// scene or main scene. It then steps frames until a quit is requested or --quit-after frames have
/// passed. When an --input script is loaded, its due steps are played before each frame. While
/// steps remain, frames are slowed to wall-clock time. The exit code is the tree's quit code, or 0.
/// </summary>
internal static class Program
{
    private const string Usage =
        "usage: GodotHost [--path DIR] [--headless] [--fixed-fps N] [--quit-after N] [--input FILE]\n" +
        "                 [res://scenes/X.tscn | --script res://src/.../X.cs] [-- user args]";

    private static int Main(string[] args)
    {
        string dir = Directory.GetCurrentDirectory();
        string? scene = null, script = null, inputFile = null;
        // Frames here always advance by a fixed step, at 60 per second unless --fixed-fps is
        // given. Without an input script they run as fast as they can. The real executable uses
        // measured frame times unless --fixed-fps is passed.
        int fps = 60;
        long quitAfter = 0;
        var engineArgs = new List<string>();
        var userArgs = new List<string>();
        try
        {
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i];
                if (a is "--" or "++") { userArgs.AddRange(args[(i + 1)..]); break; }
                engineArgs.Add(a);
                string Next()
                {
                    if (i + 1 >= args.Length) throw new ArgumentException($"{a} needs a value");
                    engineArgs.Add(args[++i]);
                    return args[i];
                }
                switch (a)
                {
                    case "--path": dir = Next(); break;
                    // The flag is accepted but changes nothing, since no window or renderer exists
                    // here.
                    case "--headless": break;
                    case "--fixed-fps": fps = int.Parse(Next(), CultureInfo.InvariantCulture); break;
                    case "--quit-after": quitAfter = long.Parse(Next(), CultureInfo.InvariantCulture); break;
                    case "--input": inputFile = Next(); break;
                    case "--script": script = Next(); break;
                    case "-h" or "--help": Console.WriteLine(Usage); return 0;
                    default:
                        if (!a.StartsWith('-') && a.EndsWith(".tscn", StringComparison.Ordinal))
                            scene = a.StartsWith("res://", StringComparison.Ordinal) ? a : "res://" + a.TrimStart('/');
                        break;
                }
            }
            if (fps <= 0) throw new ArgumentException("--fixed-fps must be positive");
        }
        catch (Exception e) when (e is ArgumentException or FormatException or OverflowException)
        {
            Console.Error.WriteLine($"GodotHost: {e.Message}\n{Usage}");
            return 2;
        }

        dir = Path.GetFullPath(dir);
        var project = Path.Combine(dir, "project.godot");
        if (!File.Exists(project))
        {
            Console.Error.WriteLine($"GodotHost: no project.godot in {dir}");
            return 1;
        }
        var input = inputFile == null ? null : InputScript.Load(Path.GetFullPath(inputFile));
        if (inputFile != null && input == null) return 1;
        Directory.SetCurrentDirectory(dir);
        ProjectSettings.ProjectDir = dir;
        OS.CmdlineArgs = engineArgs.ToArray();
        OS.CmdlineUserArgs = userArgs.ToArray();
        EngineLoop.FramesPerSecond = fps;

        var settings = new ConfigFile();
        if (settings.Load(project) != Error.Ok)
        {
            Console.Error.WriteLine($"GodotHost: can't read {project}");
            return 1;
        }
        ProjectSettings.AppName = settings.GetValue("application", "config/name", "RaltaFen").AsString();
        Directory.CreateDirectory(ProjectSettings.UserDir); // the engine makes user:// at start

        if (!InitGameAssembly(settings.GetValue("dotnet", "project/assembly_name", ProjectSettings.AppName).AsString()))
            return 1;

        var size = new Vector2I(
            (int)settings.GetValue("display", "window/size/viewport_width", 1152).AsDouble(),
            (int)settings.GetValue("display", "window/size/viewport_height", 648).AsDouble());
        var tree = new SceneTree(size) { SceneResolver = ResolveScene };

        foreach (var key in settings.GetSectionKeys("autoload"))
        {
            var path = settings.GetValue("autoload", key, "").AsString().TrimStart('*');
            var factory = ResolveScene(path);
            if (factory == null) { Console.Error.WriteLine($"GodotHost: autoload {key}: can't load {path}"); continue; }
            EngineLoop.Guard(() =>
            {
                var node = factory();
                node.Name = key;
                tree.Root.AddChild(node);
            });
        }

        var start = script ?? scene ?? settings.GetValue("application", "run/main_scene", "").AsString();
        if (start.Length > 0)
        {
            var factory = ResolveScene(start);
            if (factory == null)
            {
                Console.Error.WriteLine($"GodotHost: can't open '{start}'");
                return 1;
            }
            EngineLoop.Guard(() => tree.SetCurrentScene(factory));
        }

        var wall = System.Diagnostics.Stopwatch.StartNew();
        for (long frame = 0; !tree.QuitRequested && (quitAfter <= 0 || frame < quitAfter); frame++)
        {
            input?.Play(tree, EngineLoop.Elapsed);
            EngineLoop.Iteration();
            // A person at the window: frames keep real time (see InputScript.RealTime).
            double ahead = EngineLoop.Elapsed - wall.Elapsed.TotalSeconds;
            if (input is { RealTime: true } && ahead > 0) Thread.Sleep(TimeSpan.FromSeconds(ahead));
        }

        int code = tree.QuitRequested ? tree.QuitCode : 0;
        // Shutting down frees the tree, so every node gets its _ExitTree as in the engine.
        EngineLoop.Guard(tree.Root.Free);
        Console.Out.Flush();
        Console.Error.Flush();
        return code;
    }

    /// <summary>Loads the game assembly and calls its exported godotsharp_game_main_init, which registers the script classes.</summary>
    private static unsafe bool InitGameAssembly(string assemblyName)
    {
        Assembly game;
        try
        {
            var file = Path.Combine(AppContext.BaseDirectory, assemblyName + ".dll");
            game = File.Exists(file)
                ? System.Runtime.Loader.AssemblyLoadContext.GetLoadContext(typeof(Program).Assembly)!.LoadFromAssemblyPath(file)
                : Assembly.Load(new AssemblyName(assemblyName));
        }
        catch (Exception e)
        {
            Console.Error.WriteLine($"GodotHost: can't load the game assembly '{assemblyName}': {e.Message}");
            return false;
        }
        MethodInfo? init = null;
        foreach (var type in game.GetTypes())
            foreach (var m in type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                if (m.GetCustomAttribute<UnmanagedCallersOnlyAttribute>()?.EntryPoint == "godotsharp_game_main_init")
                    init = m;
        if (init == null)
        {
            Console.Error.WriteLine($"GodotHost: '{assemblyName}' exports no godotsharp_game_main_init");
            return false;
        }
        var entry = (delegate* unmanaged<nint, nint, nint, int, godot_bool>)init.MethodHandle.GetFunctionPointer();
        if (entry(0, 0, 0, 0) != godot_bool.True)
        {
            Console.Error.WriteLine("GodotHost: godotsharp_game_main_init failed");
            return false;
        }
        return true;
    }

    /// <summary>Scene paths to root-node factories: the two scenes stand in for their unwritten .tscn files; a .cs path is that script class.</summary>
    private static Func<Node>? ResolveScene(string path)
    {
        string? className = path switch
        {
            "res://scenes/Title.tscn" => "TitleScreen",
            "res://scenes/Game.tscn" => "GameRoot",
            _ when path.EndsWith(".cs", StringComparison.Ordinal) => null,
            _ => "",
        };
        if (className == "") return null;
        var type = className == null
            ? ScriptManagerBridge.FindScript(path)
            : ScriptManagerBridge.ScriptTypes.FirstOrDefault(t => t.Name == className && !t.IsNested);
        if (type == null || !typeof(Node).IsAssignableFrom(type)) return null;
        return () => (Node)Activator.CreateInstance(type)!;
    }
}
