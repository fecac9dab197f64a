using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace RaltaFen.Tests;

/// <summary>One run of the host, started the way README starts it, in a copy of the project folder
/// with its own user:// folder.</summary>
public sealed class HostRun
{
    public int ExitCode;
    public string Out = "", Err = "";
    public required string ProjectDir, UserDir;

    public string User(string rel) => Path.Combine(UserDir, rel);
    public string Res(string rel) => Path.Combine(ProjectDir, rel);
    public override string ToString() => $"exit {ExitCode}\n--- stdout\n{Out}\n--- stderr\n{Err}";
}

public static class Host
{
    /// <summary>
    /// The test output folder, where GodotHost.dll is expected.
    /// </summary>
    static readonly string Bin = AppContext.BaseDirectory;
    public static readonly string RepoRoot = FindRoot();

    static string FindRoot()
    {
        var d = new DirectoryInfo(Bin);
        while (d != null && !File.Exists(Path.Combine(d.FullName, "project.godot"))) d = d.Parent;
        return d?.FullName ?? throw new InvalidOperationException("project.godot not found");
    }

    /// <summary>A fresh project folder: project.godot, shaders/ and assets/ copied, nothing generated.</summary>
    public static string NewProject()
    {
        // A new unique temporary folder for each call; nothing here deletes it afterwards.
        var dir = Directory.CreateTempSubdirectory("raltafen-res-").FullName;
        File.Copy(Path.Combine(RepoRoot, "project.godot"), Path.Combine(dir, "project.godot"));
        foreach (var sub in new[] { "shaders", "assets" })
            CopyDir(Path.Combine(RepoRoot, sub), Path.Combine(dir, sub));
        return dir;
    }

    static void CopyDir(string from, string to)
    {
        // A missing source folder is skipped quietly rather than failing the copy.
        if (!Directory.Exists(from)) return;
        Directory.CreateDirectory(to);
        foreach (var f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
        foreach (var d in Directory.GetDirectories(from)) CopyDir(d, Path.Combine(to, Path.GetFileName(d)));
    }

    /// <summary>Runs GodotHost with the given host arguments (scene or --script, then -- user args).</summary>
    public static HostRun Run(string args, string[]? input = null, IDictionary<string, string>? env = null,
        string? project = null, string? xdg = null, int timeoutSeconds = 240)
    {
        project ??= NewProject();
        xdg ??= Directory.CreateTempSubdirectory("raltafen-xdg-").FullName;
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        psi.ArgumentList.Add(Path.Combine(Bin, "GodotHost.dll"));
        psi.ArgumentList.Add("--path"); psi.ArgumentList.Add(project);
        psi.ArgumentList.Add("--headless");
        if (input != null)
        {
            var f = Path.Combine(xdg, "input.txt");
            File.WriteAllLines(f, input);
            psi.ArgumentList.Add("--input"); psi.ArgumentList.Add(f);
        }
        // The user arguments follow --path, --headless and --input, in the order given.
        foreach (var a in Split(args)) psi.ArgumentList.Add(a);
        psi.Environment["XDG_DATA_HOME"] = xdg;
        // Removed before env is applied, so a key from the test runner's own environment can never
        // leak into a run.
        foreach (var k in new[] { "TRIPO_API_KEY", "WLT_API_KEY", "PIXVERSE_API_KEY", "GEMINI_API_KEY", "AI_OFFLINE",
                     "TRIPO_BASE_URL", "WLT_BASE_URL", "PIXVERSE_BASE_URL", "GEMINI_BASE_URL" })
            psi.Environment.Remove(k);
        if (env != null) foreach (var (k, v) in env) psi.Environment[k] = v;
        using var p = Process.Start(psi)!;
        // Both pipes are read asynchronously before waiting, so a child that fills one pipe cannot
        // stall while the test waits for it to exit.
        var so = p.StandardOutput.ReadToEndAsync();
        var se = p.StandardError.ReadToEndAsync();
        // On timeout the whole process tree is killed and awaited, so the two stream reads can
        // complete.
        if (!p.WaitForExit(timeoutSeconds * 1000)) { p.Kill(true); p.WaitForExit(); }
        var run = new HostRun
        {
            ExitCode = p.HasExited ? p.ExitCode : -1, Out = so.Result, Err = se.Result,
            ProjectDir = project, UserDir = Path.Combine(xdg, "godot", "app_userdata", "RaltaFen"),
        };
        return run;
    }

    static IEnumerable<string> Split(string args)
    {
        // Arguments are space-separated; a part in double quotes may hold spaces.
        var parts = new List<string>();
        var cur = new System.Text.StringBuilder();
        bool quoted = false;
        foreach (var ch in args)
        {
            // Quotes are dropped rather than kept, runs of spaces yield no empty parts, and an
            // unclosed quote keeps the rest as one part; a b "c d" splits into a, b and "c d"
            // without its quotes.
            if (ch == '"') { quoted = !quoted; continue; }
            if (ch == ' ' && !quoted) { if (cur.Length > 0) parts.Add(cur.ToString()); cur.Clear(); continue; }
            cur.Append(ch);
        }
        if (cur.Length > 0) parts.Add(cur.ToString());
        return parts;
    }
}

/// <summary>The AI vendors' stand-in, started once for the tests that talk to it.</summary>
public class AiServer : IDisposable
{
    readonly Process _p;
    public readonly string Url;

    public AiServer() : this(null) { }

    /// <summary>polls: AI_STUB_POLLS, the status reads a task takes to finish (the stand-in's default when null).</summary>
    protected AiServer(string? polls)
    {
        int port;
        // Binding port 0 lets the OS pick a free loopback port, which is released again before the
        // server binds it.
        using (var l = new TcpListener(IPAddress.Loopback, 0)) { l.Start(); port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); }
        Url = $"http://127.0.0.1:{port}";
        var dll = Path.Combine(Host.RepoRoot, "stubs", "AiServices", "bin", "Debug", "net10.0", "AiServices.dll");
        var psi = new ProcessStartInfo("dotnet") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(dll); psi.ArgumentList.Add("--urls"); psi.ArgumentList.Add(Url);
        if (polls != null) psi.Environment["AI_STUB_POLLS"] = polls;
        _p = Process.Start(psi)!;
        // Empty handlers keep both pipes drained so the server never blocks on a full buffer.
        _p.OutputDataReceived += (_, _) => { }; _p.ErrorDataReceived += (_, _) => { };
        _p.BeginOutputReadLine(); _p.BeginErrorReadLine();
        using var http = new HttpClient();
        for (int i = 0; i < 100; i++)
        {
            // Any HTTP response, whatever its status, ends the wait; only a connection failure
            // throws, and it is retried up to 100 times at 200 ms, about 20 seconds.
            try { http.GetAsync(Url + "/").Wait(); return; } catch { Thread.Sleep(200); }
        }
        throw new InvalidOperationException("the AI stand-in did not start");
    }

    /// <summary>Keys and base URLs that point the clients at this server.</summary>
    public Dictionary<string, string> Env(bool keys = true)
    {
        // All four vendors share this one server and are told apart by their path prefix.
        var e = new Dictionary<string, string>
        {
            ["TRIPO_BASE_URL"] = Url + "/tripo/v2/openapi",
            ["WLT_BASE_URL"] = Url + "/worldlabs/marble/v1",
            ["PIXVERSE_BASE_URL"] = Url + "/pixverse/openapi/v2",
            ["GEMINI_BASE_URL"] = Url + "/gemini/v1beta/models",
        };
        if (keys)
            foreach (var k in new[] { "TRIPO_API_KEY", "WLT_API_KEY", "PIXVERSE_API_KEY", "GEMINI_API_KEY" }) e[k] = "test-key";
        return e;
    }

    /// <summary>
    /// Errors from Kill are ignored, which covers a server that has already exited.
    /// </summary>
    public void Dispose() { try { _p.Kill(true); } catch { } _p.Dispose(); }
}

/// <summary>The AI vendors' stand-in answering every task on its first status read.</summary>
public sealed class QuickAiServer() : AiServer("0");
