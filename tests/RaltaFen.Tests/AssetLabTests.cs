using System.Buffers.Binary;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace RaltaFen.Tests;

public class AssetLabTests(QuickAiServer ai) : IClassFixture<QuickAiServer>
{
    /// <summary>
    /// With a fixed 10 frames per second and a quit after 300, each run has a bounded length that
    /// does not depend on the machine's speed.
    /// </summary>
    const string Lab = "--fixed-fps 10 --script res://src/Tools/AssetLab.cs -- --dev-quit=300";

    /// <summary>A user:// folder holding the given files (name, text).</summary>
    static string Xdg(params (string Name, string Text)[] files)
    {
        var xdg = Directory.CreateTempSubdirectory("raltafen-xdg-").FullName;
        var user = Path.Combine(xdg, "godot", "app_userdata", "RaltaFen");
        Directory.CreateDirectory(user);
        foreach (var (name, text) in files) File.WriteAllText(Path.Combine(user, name), text);
        return xdg;
    }

    /// <summary>A member of the tool's window (the scene left on the tree after the run).</summary>
    static object? Ui(InProcRun run, params string[] path)
    {
        // Starts at the tool's window, the scene left current after the run, and follows each
        // member name in turn.
        object? o = InProcRun.Get(run.Static("Godot.EngineLoop", "Tree")!, "CurrentScene");
        foreach (var m in path) o = InProcRun.Get(o!, m);
        return o;
    }

    static JsonNode Manifest(InProcRun run) =>
        JsonNode.Parse(File.ReadAllText(Path.Combine(run.ProjectDir, "assets", "baseline_manifest.json")))!;

    [Fact]
    public void AssetLabMakesApprovesAndRigsThePigAndMakesASkyAndAClip()
    {
        var input = new[]
        {
            "0.1 type flat colours, soft light",
            "0.2 select Skies (World Labs)",
            "0.3 click Generate day sky",
            "0.4 select Player pig",
            "0.5 click a cute cartoon pig standing on four legs, side view",
            "0.6 type a pink pig with a scarf",
            "0.7 click Generate 4 concepts",
            "0.8 click concept 1",
            "0.9 click Edit the selected concept (e.g. 'rounder ears, lighter pink')",
            "1.0 type rounder ears",
            "1.1 click Edit → 4 variants",
            "1.2 click concept 2",
            "1.3 click Make 3D from selected",
            "1.4 click Rotate 90°",
            "1.5 click Approve for the game",
            "1.6 select Truffle",
            "1.7 select Player pig",
            "1.8 click Rig + walk (pig)",
            "1.9 select Cinematics (PixVerse)",
            "2.0 click Generate",
            "2.1 click saved",
            "2.2 click Play",
        };
        // The budget file lets Tripo and PixVerse run, and the panorama setting lets the World
        // Labs sky run.
        var xdg = Xdg(("ai_budget.cfg", "[live]\ntripo_per_day=-1\npixverse_per_day=-1\n"),
            ("settings.cfg", "[ai]\nmemory_panorama=true\n"));
        using var run = InProcRun.Run(Lab, input, ai.Env(), xdg: xdg);
        Assert.True(run.ExitCode == 0, run.ToString());

        Assert.Matches(@"^Tripo \d+ · World Labs \d+ · PixVerse \d+$", (string)Ui(run, "_credits", "Text")!);
        // Four concepts, then four variants of the selected one.
        Assert.Equal(8, Regex.Matches(run.Out, @"\[Tripo\] pig concept [1-4]: done").Count);
        // Any "not found" or "[input]" line in the output would mean an input step found no
        // matching control.
        Assert.DoesNotContain("ERROR", run.Out);
        Assert.DoesNotContain("not found", run.Out);
        Assert.DoesNotContain("[input]", run.Out);

        var m = Manifest(run);
        Assert.Equal("flat colours, soft light", (string?)m["style"]);
        var pig = m["slots"]!["pig"]!;
        Assert.Equal("a pink pig with a scarf", (string?)pig["prompt"]);
        // Yaw 90 comes from the one "Rotate 90°" click before the pig was approved.
        Assert.Equal(90, (double)pig["yaw"]!);
        Assert.True((bool)pig["rigged"]!);
        Assert.Equal("sky_day.png", (string?)m["skies"]!["day"]!["file"]);

        // Reselecting the approved slot shows its saved prompt and approved card.
        Assert.Equal("a pink pig with a scarf", (string)Ui(run, "_prompt", "Text")!);
        // The first card shows the approved concept after the slot is selected again.
        var cards = (System.Collections.IList)Ui(run, "_concepts")!;
        Assert.Equal("approved concept", (string)InProcRun.Get(InProcRun.Get(cards[0]!, "Label")!, "Text")!);

        // Each file's first four bytes, read as characters, must match the signature of its
        // format: glTF, PNG or Ogg.
        foreach (var (file, magic) in new[] { ("generated/pig.glb", "glTF"), ("baseline/pig.png", "\u0089PNG"),
                     ("generated/sky_day.png", "\u0089PNG"), ("video/intro.ogv", "OggS") })
        {
            var bytes = File.ReadAllBytes(Path.Combine(run.ProjectDir, "assets", file));
            Assert.Equal(magic, string.Concat(bytes.Take(4).Select(b => (char)b)));
        }
        Assert.NotNull(Ui(run, "_clipPlayer", "Stream"));

        string log = (string)Ui(run, "_log", "Text")!;
        Assert.Contains("Pig rigged with a walk cycle and saved.", log);
        Assert.Contains("[assetlab] Pig rigged with a walk cycle and saved.", File.ReadAllText(run.User("ai_log.txt")));
    }

    [Fact]
    public void RefusedJobsShowTheGuardsMessageAndAFailingServiceShowsNa()
    {
        // No ai_budget.cfg (live caps 0 for Tripo and PixVerse), memory panorama off (World Labs
        // capped), and PixVerse unreachable: its balance fails, and the guard refuses before any call.
        var env = ai.Env();
        // This loopback address answers nothing, so the PixVerse balance fails and shows as n/a.
        env["PIXVERSE_BASE_URL"] = "http://127.0.0.1:9/pixverse/openapi/v2";
        var input = new[]
        {
            "0.1 click Generate 4 concepts",
            "0.2 click failed (see log)",
            "0.3 select Skies (World Labs)",
            "0.4 click Generate day sky",
            "0.5 click failed (see log)",
            "0.6 select Cinematics (PixVerse)",
            "0.7 click Generate",
            "0.8 click failed (see log)",
        };
        using var run = InProcRun.Run(Lab, input, env);
        Assert.True(run.ExitCode == 0, run.ToString());

        Assert.Matches(@"^Tripo \d+ · World Labs \d+ · PixVerse n/a$", (string)Ui(run, "_credits", "Text")!);
        Assert.Contains("concept 1 failed: [Tripo] budget guard", (string)Ui(run, "_log", "Text")!);
        Assert.Contains("Sky panorama (day): FAILED [WorldLabs] budget guard", run.Out);
        Assert.Contains("Clip intro: FAILED [PixVerse] budget guard", run.Out);
        // No sky picture and no video folder means that no file is written for a refused job.
        Assert.False(File.Exists(Path.Combine(run.ProjectDir, "assets", "generated", "sky_day.png")));
        Assert.False(Directory.Exists(Path.Combine(run.ProjectDir, "assets", "video")));
    }

    [Fact]
    public void AModelForASlotNoLongerSelectedIsDropped()
    {
        // Truffle is selected while the pig's model is made; the button comes back when the job ends.
        var input = new[] { "0.1 click Generate 4 concepts", "0.2 click concept 1", "0.3 click Make 3D from selected",
            "0.3 select Truffle", "0.4 click Make 3D from selected" };
        var xdg = Xdg(("ai_budget.cfg", "[live]\ntripo_per_day=-1\n"));
        using var run = InProcRun.Run(Lab, input, ai.Env(), xdg: xdg);
        Assert.True(run.ExitCode == 0, run.ToString());
        Assert.Contains("[Tripo] pig 3D model: done", run.Out);
        // The finished model is dropped rather than shown for Truffle, so there is nothing to
        // approve.
        Assert.Null(Ui(run, "_glb"));
        Assert.True((bool)Ui(run, "_approve", "Disabled")!);
    }

    [Fact]
    public void AFailedClipSubmissionReleasesItsCredits()
    {
        // Two failing clips under a 60-credit cap: the second reaches PixVerse too, as the first one's
        // 45 credits were given back.
        var env = ai.Env();
        env["PIXVERSE_BASE_URL"] = ai.Url + "/no-such-api";
        var input = new[] { "0.1 select Cinematics (PixVerse)", "0.2 click Generate", "0.3 click failed (see log)",
            "0.4 click Generate", "0.5 click failed (see log)" };
        var xdg = Xdg(("ai_budget.cfg", "[live]\npixverse_per_day=60\n"));
        using var run = InProcRun.Run(Lab, input, env, xdg: xdg);
        Assert.True(run.ExitCode == 0, run.ToString());
        // The first clip holds 45 credits and hands them back on failure, so the second one's 45
        // fits under 60; without the release, 90 would pass the cap and the guard would refuse.
        Assert.Equal(2, Regex.Matches(run.Out, @"Clip intro: FAILED \[PixVerse\]").Count);
        Assert.DoesNotContain("budget guard", run.Out);
    }

    [Theory]
    [InlineData("res://scenes/Title.tscn")]
    [InlineData("--script res://src/Tools/AssetLab.cs")]
    public void DevShotSavesWindowShotsAndQuits(string start)
    {
        // --ai-offline keeps the start-up from reaching any service; window shots are taken at 0.2
        // and 0.4, a root shot at 0.3, and the run quits at 0.6.
        var run = Host.Run(start + " -- --ai-offline --dev-shots=0.2,0.4 --dev-root-shots=0.3 --dev-quit=0.6");
        Assert.True(run.ExitCode == 0, run.ToString());
        foreach (var shot in new[] { "shot_0", "shot_1", "root_0" })
        {
            var png = File.ReadAllBytes(run.User($"shots/{shot}.png"));
            // IHDR width and height: the window's default size.
            Assert.Equal((1152, 648), (BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20))));
        }
        // Only the two requested window shots are written.
        Assert.False(File.Exists(run.User("shots/shot_2.png")));
    }
}
