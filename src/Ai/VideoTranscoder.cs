namespace RaltaFen.Ai;

/// <summary>
/// Transcodes an MP4 into Ogg Theora, the video format Godot plays natively, via the ffmpeg CLI.
/// Best-effort everywhere; a missing binary just means no clip this run.
/// </summary>
public static class VideoTranscoder
{
    /// <summary>Is ffmpeg on PATH right now? Probed per call, not cached.</summary>
    public static bool Available()
    {
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        // Splits on ':' only, so Windows-style PATH lists are not probed.
        foreach (var dir in path.Split(':', StringSplitOptions.RemoveEmptyEntries))
            if (File.Exists(System.IO.Path.Combine(dir, "ffmpeg"))) return true;
        return false;
    }

    public static async Task<string?> ToOgv(string mp4Path, string ogvPath, CancellationToken ct = default)
    {
        if (!Available()) return null;
        // The output goes to a temp name first so a failed run never leaves a partial file at
        // ogvPath.
        var tmp = ogvPath + ".tmp.ogv"; // .ogv so ffmpeg infers the Theora muxer
        var psi = new System.Diagnostics.ProcessStartInfo("ffmpeg")
        {
            UseShellExecute = false,
            RedirectStandardError = true,
            RedirectStandardOutput = true,
        };
        foreach (var arg in new[] { "-y", "-loglevel", "error", "-i", mp4Path, "-c:v", "libtheora", "-q:v", "7", "-c:a", "libvorbis", "-q:a", "4", tmp })
            psi.ArgumentList.Add(arg);
        using var process = System.Diagnostics.Process.Start(psi);
        if (process is null) return null;
        // stderr is drained while waiting so a full pipe cannot stall ffmpeg; stdout is redirected
        // but never read.
        var stderr = process.StandardError.ReadToEndAsync(ct);
        try { await process.WaitForExitAsync(ct).ConfigureAwait(false); }
        catch (OperationCanceledException)
        {
            // A cancel stops ffmpeg too, and its partial output goes with it.
            process.Kill(true);
            process.WaitForExit();
            File.Delete(tmp);
            throw;
        }
        await stderr.ConfigureAwait(false);
        if (process.ExitCode != 0 || !File.Exists(tmp)) return null;
        // Overwrites any earlier clip only after ffmpeg succeeded.
        File.Move(tmp, ogvPath, overwrite: true);
        return ogvPath;
    }
}
