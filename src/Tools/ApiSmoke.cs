/*
 * Runs a one-shot diagnostic when the node enters the tree. It prints whether keys for three
 * generation services are set and whether ffmpeg is available, then queries each service's balance
 * or credits. Test generations run only when their command-line flag is present. Every probe goes
 * through Check, which times it and turns any exception into a FAIL line so later probes still
 * run. The tree then quits with exit code 0 whatever the results.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Godot;
using RaltaFen.Ai;

namespace RaltaFen.Tools;

// Debug-only API spike (key + reachability checks, optional test generations).
public partial class ApiSmoke : Node
{
    public override async void _Ready()
    {
        var args = OS.GetCmdlineUserArgs();
        // Has needs an exact whole-argument match, so a flag such as "--spike-pixverse" counts
        // only as its own user argument.
        bool Has(string a) => Array.IndexOf(args, a) >= 0;

        var gen = GenerationService.Instance;
        GD.Print("=== API smoke test ===");
        GD.Print($"keys: tripo={(gen.Tripo.HasKey ? "set" : "MISSING")} worldlabs={(gen.WorldLabs.HasKey ? "set" : "MISSING")} pixverse={(gen.PixVerse.HasKey ? "set" : "MISSING")}");
        GD.Print("ffmpeg: " + (VideoTranscoder.Available() ? "available" : "MISSING"));

        await Check("Tripo balance", async () => $"{await gen.Tripo.Balance()} credits");
        await Check("WorldLabs credits", async () => $"{await gen.WorldLabs.Credits()} credits");
        await Check("PixVerse credits", async () => $"{await gen.PixVerse.Credits()} credits");

        if (Has("--spike-tripo-image"))
            await Check("Tripo text-to-image", async () =>
            {
                // Sets Tripo's batch cap to 5 before the generation request, so the spend limit
                // applies to this spike.
                SpendGuard.SetBatchCaps(new Dictionary<string, double> { ["Tripo"] = 5 });
                var id = await gen.Tripo.TextToImage("a cute cartoon pig, white background");
                var task = await gen.Tripo.WaitForTask(id);
                return TripoClient.OutputUrl(task) != null ? "image ready" : "no url";
            });

        if (Has("--spike-worldlabs"))
            await Check("WorldLabs draft world", async () =>
            {
                var op = await gen.WorldLabs.GenerateFromText("spike valley", "a bright cartoon valley with a small wooden house and a tall cliff, sunny morning");
                var world = await gen.WorldLabs.WaitForWorld(op, s => GD.Print($"  … {s}"));
                var pano = WorldLabsClient.PanoUrl(world);
                if (pano == null) return "no pano url";
                var bytes = await AiHttp.Download("WorldLabs", pano);
                // The extension comes from a substring search anywhere in the URL: ".png" wins,
                // then ".webp", and anything else is saved as jpg.
                var ext = pano.Contains(".png") ? "png" : pano.Contains(".webp") ? "webp" : "jpg";
                File.WriteAllBytes(ProjectSettings.GlobalizePath($"user://spike_pano.{ext}"), bytes);
                // Integer division, so 150,000 bytes reports "pano 146 KB".
                return $"pano {bytes.Length / 1024} KB";
            });

        if (Has("--spike-pixverse"))
            await Check("PixVerse text-to-video", async () =>
            {
                var id = await gen.PixVerse.TextToVideo("a cute cartoon pig bouncing on springs in a sunny meadow");
                var url = await gen.PixVerse.WaitForVideo(id);
                return url.Length > 0 ? "video ready" : "no url";
            });

        GD.Print("=== done ===");
        // Reached even after failures, because Check catches every exception from each probe.
        GetTree().Quit(0);
    }

    static async Task Check(string name, Func<Task<string>> call)
    {
        // The elapsed time is printed on both the OK and the FAIL path, rounded to one decimal, so
        // 2.34 s shows as "(2.3s)".
        var sw = Stopwatch.StartNew();
        try
        {
            var result = await call();
            GD.Print($"OK   {name}: {result} ({sw.Elapsed.TotalSeconds:0.0}s)");
        }
        catch (Exception e)
        {
            GD.Print($"FAIL {name}: {e.Message} ({sw.Elapsed.TotalSeconds:0.0}s)");
        }
    }
}
