using System.Text.RegularExpressions;

namespace RaltaFen.Tests;

/// <summary>Job 7: the --dev-* and --gfx-* flags, several to a run where they don't interfere.</summary>
public class DevHookTests
{
    const string Game = "res://scenes/Game.tscn --quit-after 3600 -- --ai-offline ";

    // --dev-follow=top walks the route and quits; the logs, the probe and the shots ride along.
    [Fact]
    public void FollowTopWithLogsProbeAndShots()
    {
        var run = Host.Run(Game + "--dev-follow=top --dev-perf --dev-animlog --dev-lumalog=3 --dev-probe=0,140 --dev-shots=1,2");
        Assert.True(run.ExitCode == 0, run.ToString());
        Assert.Matches(@"\[dev\] follow top: (ARRIVED|STALLED) after", run.Out);
        Assert.Matches(@"\[dev\] probe around \(0,140\)(.*\n){11}", run.Out);
        foreach (var line in new[] { "[perf] fps=", "[anim] t=", "[dev] luma: " }) Assert.Contains(line, run.Out);
        Assert.True(File.Exists(run.User("shots/shot_0.png")) && File.Exists(run.User("shots/shot_1.png")), run.ToString());
    }

    // --dev-leaktest runs the tests --dev-leakonly picks (with --dev-leak-springs) and quits.
    [Fact]
    public void LeakTestRunsTheChosenTestsAndQuits()
    {
        var run = Host.Run(Game + "--dev-leaktest --dev-leakonly=bridge[0] --dev-leak-springs=1");
        Assert.True(run.ExitCode == 0, run.ToString());
        var count = Regex.Match(run.Out, @"\[leak\] (\d+) tests").Groups[1].Value;
        Assert.True(int.Parse(count) > 0, run.ToString());
        Assert.Matches(@$"\[leak\] DONE: \d+ leaks in {count} tests", run.Out);
    }

    // --dev-wander steers the pig until its time, then quits; --dev-skyblend sets the camera's blend.
    [Fact]
    public void WanderQuitsAtItsTime()
    {
        // Grass tiles the pig walked up to are built again with the near tuft: none within 18 m keeps
        // the far one at t=3.9, some 8 m from the start.
        int? farTuftsNear = null;
        using var run = TitleTests.Watch(Game + "--dev-wander=4,1 --dev-skyblend=0.5", null, (t, tree) =>
        {
            if (t < 3.9 || farTuftsNear != null) return false;
            dynamic game = InProcRun.Get(tree, "CurrentScene")!;
            object grass = ((IEnumerable<dynamic>)game.GetChildren()).Single(n => n.Name.ToString() == "GrassField");
            var near = InProcRun.Get(grass, "_tuftNear");
            dynamic pig = game.Pig.GlobalPosition;
            farTuftsNear = 0;
            foreach (dynamic cell in (System.Collections.IEnumerable)InProcRun.Get(grass, "_cells")!)
            {
                (int x, int z) key = cell.Key;
                if (Math.Sqrt(Math.Pow((key.x + 0.5) * 8 - pig.X, 2) + Math.Pow((key.z + 0.5) * 8 - pig.Z, 2)) < 18
                    && cell.Value.Multimesh.Mesh != near) farTuftsNear++;
            }
            return false;
        });
        Assert.True(run.ExitCode == 0, run.ToString());
        Assert.Contains("[dev] wander done t=4", run.Out);
        Assert.Equal(0.5f, (float)run.Static("RaltaFen.Game.GameRoot", "Current")!.Camera.SkyBlend);
        Assert.Equal(0, farTuftsNear);
    }

    // --dev-hold keeps sniff pressed through its window: one press, so one active sniff.
    [Fact]
    public void HoldKeepsSniffPressedForOneSniff()
    {
        int sniffs = 0;
        var was = "";
        using var run = TitleTests.Watch(Game + "--dev-hold=sniff@1-5 --dev-quit=6", null, (t, tree) =>
        {
            if (InProcRun.Get(InProcRun.Get(tree, "CurrentScene")!, "Pig") is not { } pig) return false;
            var state = InProcRun.Get(pig, "State")!.ToString()!;
            if (state == "Sniff" && was != "Sniff") sniffs++;
            was = state;
            return false;
        });
        Assert.True(run.ExitCode == 0, run.ToString());
        Assert.Equal(1, sniffs);
    }

    // --dev-road stands the pig on the main path (here by the summit, whose lookout pulls the
    // camera in: --dev-camlog logs it); --dev-quit quits; --dev-no-models ignores generated models;
    // every --gfx-* flag runs, and those whose part outlives the run's end are checked.
    [Fact]
    public void RoadCamlogQuitNoModelsAndGraphicsFlags()
    {
        var project = Host.NewProject();
        Directory.CreateDirectory(Path.Combine(project, "assets/generated"));
        File.WriteAllText(Path.Combine(project, "assets/generated/friend.glb"), "not a model");
        using var run = InProcRun.Run(Game + "--dev-road=0.99 --dev-camlog --dev-quit=5 --dev-no-models --gfx-hud-hide=minimap "
            + "--gfx-noshadow --gfx-nohud --gfx-nopost --gfx-noglow --gfx-nomsaa --gfx-half --gfx-nosun --gfx-reinhard --gfx-agx "
            + "--gfx-dim --gfx-nofog --gfx-noadjust --gfx-colorambient --gfx-nograss --gfx-nowater --gfx-nofar", project: project);
        Assert.True(run.ExitCode == 0, run.ToString());
        Assert.DoesNotContain("ERROR", run.Out);
        Assert.Contains("[cam] t=", run.Out);
        Assert.Contains("[dev] quit t=5", run.Out);
        dynamic game = run.Static("RaltaFen.Game.GameRoot", "Current")!;
        dynamic main = game.Level.Design.Main.Points;
        var at = main[(int)(0.99 * main.Count)];
        Assert.True(Math.Abs(game.Pig.GlobalPosition.X - at.X) + Math.Abs(game.Pig.GlobalPosition.Z - at.Z) < 1f);
        var assets = ((object)game).GetType().Assembly.GetType("RaltaFen.Game.AssetLibrary")!;
        Assert.False((bool)assets.GetMethod("HasGenerated")!.Invoke(null, new object[] { "friend" })!);

        dynamic env = game.Sky.WorldEnv.Environment;
        Assert.False(game.Sky.Sun.ShadowEnabled || game.Sky.Sun.Visible || game.Hud.Visible || env.GlowEnabled
            || env.FogEnabled || env.AdjustmentEnabled);
        Assert.Equal("Agx", env.TonemapMode.ToString());
        Assert.Equal("Color", env.AmbientLightSource.ToString());
        Assert.Equal(0.7f, (float)game.Sky.EnergyScale);
        Assert.Equal("Disabled", game.GetTree().Root.Msaa3D.ToString());
        Assert.Equal(0.5f, (float)game.GetTree().Root.Scaling3DScale);
        Assert.False(InProcRun.Get(game.Hud, "_minimap")!.Visible);
    }
}
