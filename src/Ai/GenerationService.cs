using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Godot;

namespace RaltaFen.Ai;

/// <summary>One remote generation task, shown in the loading UI.</summary>
public sealed class AiJob
{
    public string Name { get; init; } = "";
    public string Service { get; init; } = "";

    /// <summary>0..1.</summary>
    public float Progress { get; set; }

    public AiJobState State { get; set; } = AiJobState.Running;
    public string Detail { get; set; } = "";
    public DateTime StartedAt { get; } = DateTime.UtcNow;
    public DateTime? EndedAt { get; set; }

    /// <summary>
    /// Still grows while the job runs. Once EndedAt is set, it stays fixed.
    /// </summary>
    public double Seconds => ((EndedAt ?? DateTime.UtcNow) - StartedAt).TotalSeconds;
}

/// <summary>
/// Global autoload that owns all remote generation. UI and world systems
/// talk to this, never to API clients directly.
///
/// Everything here is best-effort on purpose: the game is complete without
/// it, so failures are logged and swallowed rather than propagated.
/// </summary>
public partial class GenerationService : Node
{
    public static GenerationService? Instance { get; private set; }

    /// <summary>True when AI_OFFLINE=1 or --ai-offline. Cache + fallbacks only.</summary>
    public bool Offline { get; private set; }

    public TripoClient Tripo { get; } = new(null);
    public WorldLabsClient WorldLabs { get; } = new();
    public PixVerseClient PixVerse { get; } = new();

    private readonly List<AiJob> _jobs = new();
    private readonly CancellationTokenSource _shutdown = new();
    private string _logPath = "";

    public IReadOnlyList<AiJob> Jobs => _jobs;
    public CancellationToken ShutdownToken => _shutdown.Token;

    public override void _EnterTree()
    {
        Instance = this;
        // Either the environment variable or the flag enables offline mode. The flag counts in
        // user args (after "--") or in the engine args.
        Offline = System.Environment.GetEnvironmentVariable("AI_OFFLINE") == "1"
                  || Array.IndexOf(OS.GetCmdlineUserArgs(), "--ai-offline") >= 0
                  || Array.IndexOf(OS.GetCmdlineArgs(), "--ai-offline") >= 0;
        _logPath = ProjectSettings.GlobalizePath("user://ai_log.txt");
        Log("service", Offline ? "AI offline mode: using cache and fallbacks only" : "AI online");
    }

    /// <summary>
    /// Cancels every Run still in flight, through its linked token.
    /// </summary>
    public override void _ExitTree() => _shutdown.Cancel();

    public void Log(string service, string message)
    {
        var line = $"{DateTime.Now:HH:mm:ss} [{service}] {message}";
        GD.Print(line);
        try
        {
            File.AppendAllText(_logPath, line + System.Environment.NewLine);
        }
        catch
        {
            // Logging must never take down a generation.
        }
    }

    /// <summary>Run one named task with a timeout, tracking it for the overlay.</summary>
    public async Task<T?> Run<T>(string name, string service,
        Func<AiJob, CancellationToken, Task<T>> work, TimeSpan timeout, bool allowOffline = false)
    {
        var job = new AiJob { Name = name, Service = service };
        // Added before the offline check, so skipped jobs still appear in the overlay.
        _jobs.Add(job);
        if (Offline && !allowOffline)
        {
            job.State = AiJobState.Skipped;
            job.Detail = "offline";
            job.EndedAt = DateTime.UtcNow;
            Log(service, $"{name}: skipped (offline)");
            return default;
        }

        // Linked to shutdown, so either the app exiting or the timeout cancels the work.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(_shutdown.Token);
        cts.CancelAfter(timeout);
        Log(service, $"{name}: started");
        try
        {
            // This is awaited without ConfigureAwait(false), so the job updates resume on the
            // caller's context.
            var result = await work(job, cts.Token);
            job.State = AiJobState.Done;
            job.Progress = 1f;
            Log(service, $"{name}: done in {job.Seconds:0.0}s");
            return result;
        }
        catch (OperationCanceledException)
        {
            job.State = AiJobState.Failed;
            // The shutdown token tells exit apart from the job's own timeout. A cancellation
            // inside the work is reported the same way.
            job.Detail = _shutdown.IsCancellationRequested ? "shutdown" : $"timeout after {timeout.TotalSeconds:0}s";
            Log(service, $"{name}: {job.Detail}");
            return default;
        }
        catch (Exception e)
        {
            job.State = AiJobState.Failed;
            job.Detail = e.Message;
            Log(service, $"{name}: FAILED {e.Message}");
            return default;
        }
        finally
        {
            // Runs for every outcome, so Seconds stops counting even for failed jobs.
            job.EndedAt = DateTime.UtcNow;
        }
    }
}
