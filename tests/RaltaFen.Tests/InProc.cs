using System.Reflection;
using System.Runtime.Loader;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace RaltaFen.Tests;

/// <summary>
/// Runs the host's own entry point inside this process, in a load context of its own (so every run
/// starts with fresh engine and game statics), then lets a test read the game's state.
/// </summary>
public sealed class InProcRun : IDisposable
{
    readonly AssemblyLoadContext _alc;
    public int ExitCode;
    public string Out = "";
    public required string ProjectDir, UserDir;

    InProcRun(AssemblyLoadContext alc) => _alc = alc;

    public string User(string rel) => Path.Combine(UserDir, rel);
    public override string ToString() => $"exit {ExitCode}\n--- output\n{Out}";

    /// <summary>A static member of a game type, e.g. ("RaltaFen.Game.GameState", "Instance").</summary>
    public dynamic? Static(string type, string member)
    {
        var t = _alc.Assemblies.Select(a => a.GetType(type)).First(t => t != null)!;
        const BindingFlags any = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        return (object?)t.GetProperty(member, any)?.GetValue(null) ?? t.GetField(member, any)?.GetValue(null);
    }

    /// <summary>A member of a game object by name, public or not.</summary>
    public static object? Get(object o, string member)
    {
        const BindingFlags any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        var t = o.GetType();
        return t.GetProperty(member, any)?.GetValue(o) ?? t.GetField(member, any)?.GetValue(o);
    }

    public static InProcRun Run(string args, string[]? input = null, IDictionary<string, string>? env = null,
        string? project = null, string? xdg = null)
    {
        project ??= Host.NewProject();
        xdg ??= Directory.CreateTempSubdirectory("raltafen-xdg-").FullName;
        var list = new List<string> { "--path", project, "--headless" };
        if (input != null)
        {
            var f = Path.Combine(xdg, "input.txt");
            File.WriteAllLines(f, input);
            list.AddRange(new[] { "--input", f });
        }
        list.AddRange(args.Split(' ', StringSplitOptions.RemoveEmptyEntries));

        var vars = new Dictionary<string, string?> { ["XDG_DATA_HOME"] = xdg };
        foreach (var k in new[] { "TRIPO_API_KEY", "WLT_API_KEY", "PIXVERSE_API_KEY", "GEMINI_API_KEY", "AI_OFFLINE",
                     "TRIPO_BASE_URL", "WLT_BASE_URL", "PIXVERSE_BASE_URL", "GEMINI_BASE_URL" })
            vars[k] = null;
        if (env != null) foreach (var (k, v) in env) vars[k] = v;
        var saved = vars.Keys.ToDictionary(k => k, System.Environment.GetEnvironmentVariable);
        var cwd = Directory.GetCurrentDirectory();

        var alc = new HostContext();
        var run = new InProcRun(alc) { ProjectDir = project, UserDir = Path.Combine(xdg, "godot", "app_userdata", "RaltaFen") };
        var host = alc.LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, "GodotHost.dll"));
        var main = host.GetType("GodotHost.Program")!.GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic)!;
        var output = new StringWriter();
        var (stdout, stderr) = (Console.Out, Console.Error);
        foreach (var (k, v) in vars) System.Environment.SetEnvironmentVariable(k, v);
        Console.SetOut(output); Console.SetError(output);
        try
        {
            // A thread of its own: the host installs its main-loop SynchronizationContext on it.
            var thread = new Thread(() => run.ExitCode = (int)main.Invoke(null, new object[] { list.ToArray() })!, 64 * 1024 * 1024);
            thread.Start();
            thread.Join();
        }
        finally
        {
            Console.SetOut(stdout); Console.SetError(stderr);
            foreach (var (k, v) in saved) System.Environment.SetEnvironmentVariable(k, v);
            Directory.SetCurrentDirectory(cwd);
        }
        run.Out = output.ToString();
        return run;
    }

    public void Dispose() => _alc.Unload();

    sealed class HostContext() : AssemblyLoadContext(isCollectible: true)
    {
        protected override Assembly? Load(AssemblyName name)
        {
            var file = Path.Combine(AppContext.BaseDirectory, name.Name + ".dll");
            // The host, the engine stand-in, the game and their packages get fresh copies; the
            // framework and the test runner's assemblies are shared.
            return File.Exists(file) && name.Name is not ("xunit.core" or "xunit.assert" or "xunit.abstractions" or "RaltaFen.Tests")
                ? LoadFromAssemblyPath(file) : null;
        }
    }
}
